// Stand-in for the host application's SDK (PrisaDex.MCSPlatformCommon.Interfaces): the user's preferences.
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.MCSPlatformCommon.Interfaces
{
    /// <summary>
    /// Preferences the user set in the host application.
    /// </summary>
    public interface IUserPreferences
    {
        /// <summary>Units fields are shown and set in.</summary>
        FieldUnits PreferredFieldUnits { get; }
    }
}
