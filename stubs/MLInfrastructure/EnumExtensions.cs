// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure): enum helpers.
using System;
using System.ComponentModel;
using System.Linq;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>
    /// Helpers for enum values.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>The value's [Description] text, or its name when it has none.</summary>
        public static string GetDescription(this Enum value)
        {
            var member = value.GetType().GetField(value.ToString());
            var description = member?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault();
            return description?.Description ?? value.ToString();
        }
    }
}
