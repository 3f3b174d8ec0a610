// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure.Enums): how the points of a sweep are spaced.
namespace PrisaDex.MLInfrastructure.Enums
{
    /// <summary>
    /// How the points of a sweep are spaced between its start and end.
    /// </summary>
    public enum LoopSpacing
    {
        /// <summary>Equal steps.</summary>
        LinearSpaced,

        /// <summary>Equal ratios (logarithmic).</summary>
        LogSpaced
    }
}
