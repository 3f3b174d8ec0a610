// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.ScriptGenerator): what a data writer saves.
namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    /// <summary>
    /// The data-save choices of a data writer.
    /// </summary>
    public static class DataSaveList
    {
        /// <summary>
        /// What is saved, in the order of the data writer's save options ("Tables and raw data",
        /// "Only tables", "Only raw data").
        /// </summary>
        public enum DataSaveOption
        {
            /// <summary>Every results table as its own file, and the raw data report.</summary>
            IndividualAndBulk,

            /// <summary>Every results table as its own file.</summary>
            IndividualFiles,

            /// <summary>Only the raw data report.</summary>
            BulkOnly
        }
    }
}
