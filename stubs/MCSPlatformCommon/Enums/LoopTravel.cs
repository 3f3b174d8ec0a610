// Stand-in for the host application's SDK (PrisaDex.MCSPlatformCommon.Enums): how a loop travels through its values.
namespace PrisaDex.MCSPlatformCommon.Enums
{
    /// <summary>
    /// How the script's loop functions (Script.LoopByPoints, Script.LoopLogSpacing) travel
    /// through the values from the start to the end.
    /// </summary>
    public enum LoopTravel
    {
        /// <summary>From the start to the end, once.</summary>
        In,

        /// <summary>From the start to the end and back again.</summary>
        InAndOut,

        /// <summary>Out and back, alternating; each value twice.</summary>
        InAndOutAlternating,

        /// <summary>From the start to the end, then in reverse; each value twice.</summary>
        ForwardThenReverse
    }
}
