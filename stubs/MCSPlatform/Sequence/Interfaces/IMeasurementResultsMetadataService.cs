// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.Interfaces): rebuilds results metadata.
namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    /// <summary>
    /// The host service that keeps the results metadata of a script up to date.
    /// </summary>
    public interface IMeasurementResultsMetadataService
    {
        /// <summary>Rebuilds the results metadata of the script <paramref name="scriptGroupId"/>.</summary>
        void RebuildMetadata(string scriptGroupId);
    }
}
