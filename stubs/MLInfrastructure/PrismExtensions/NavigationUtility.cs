// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure.PrismExtensions): the shared navigation callback.
using System;
using Prism.Regions;

namespace PrisaDex.MLInfrastructure.PrismExtensions
{
    /// <summary>Helpers for Prism navigation.</summary>
    public static class NavigationUtility
    {
        /// <summary>Navigation callback: a failed navigation is thrown.</summary>
        public static void Callback(NavigationResult result)
        {
            if (result?.Error != null)
            {
                throw new InvalidOperationException("Navigation failed.", result.Error);
            }
        }
    }
}
