// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure.ReadOnlyCorrectExperimentalResult): what scripts call on a results table.
namespace PrisaDex.MLInfrastructure.ReadOnlyCorrectExperimentalResult
{
    /// <summary>
    /// What scripts call on a results table.
    /// </summary>
    public interface IMeasurementResult
    {
        /// <summary>Adds a row with <paramref name="values"/>, one per column.</summary>
        void AddRow(params object[] values);
    }
}
