// Stand-in for the host application's SDK (PrisaDex.MCSPlatformCommon.Drivers): SCPI and script text helpers.
namespace PrisaDex.MCSPlatformCommon.Drivers
{
    /// <summary>
    /// Formats values as SCPI parameters and as script literals.
    /// </summary>
    public static class ScpiUtilities
    {
        /// <summary>SCPI boolean: "1" or "0".</summary>
        public static string ToScpi(this bool value) => value ? "1" : "0";

        /// <summary>Script (VB) boolean literal: "True" or "False".</summary>
        public static string ToVb(this bool value) => value ? "True" : "False";
    }
}
