// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.ScriptGenerator): names of the script runtime's functions and types.
namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    /// <summary>
    /// Functions of the script object "Script".
    /// </summary>
    public static class ScriptFunctions
    {
        /// <summary>Script.ProgressUpdate([percent,] message): updates the progress dialog.</summary>
        public const string ProgressUpdate = nameof(ProgressUpdate);

        /// <summary>Script.ProgressShow(title, message, caption, maximum): opens the progress dialog.</summary>
        public const string ProgressShow = nameof(ProgressShow);

        /// <summary>Script.SetStepStatus(address, status): shows a status next to the step.</summary>
        public const string SetStepStatus = nameof(SetStepStatus);

        /// <summary>Script.UpdateStatusBar(message): shows a message in the status bar.</summary>
        public const string UpdateStatusBar = nameof(UpdateStatusBar);
    }

    /// <summary>
    /// Script objects provided by the host.
    /// </summary>
    public static class ScriptInstruments
    {
        /// <summary>
        /// Functions of the results viewer (called on "Script" or on a report).
        /// </summary>
        public static class ResultViewerFunctions
        {
            /// <summary>Creates a table from a MeasurementResults.</summary>
            public const string CreateTable = nameof(CreateTable);

            /// <summary>Creates a chart.</summary>
            public const string CreateChart = nameof(CreateChart);

            /// <summary>Creates a results tab with a grid of columns and rows.</summary>
            public const string CreateResultsTab = nameof(CreateResultsTab);

            /// <summary>Shows a report tab and returns the report.</summary>
            public const string ShowReport = nameof(ShowReport);

            /// <summary>Appends text to a report.</summary>
            public const string AppendText = nameof(AppendText);
        }
    }

    /// <summary>
    /// Names of the enumerations known to scripts.
    /// </summary>
    public static class ScriptEnums
    {
        /// <summary>Column data types.</summary>
        public const string DataType = nameof(DataType);

        /// <summary>Results tab type.</summary>
        public const string ResultsTab = nameof(ResultsTab);

        /// <summary>Current or voltage excitation.</summary>
        public const string ExcitationType = nameof(ExcitationType);

        /// <summary>Chart line styles.</summary>
        public const string LineStyle = nameof(LineStyle);

        /// <summary>Chart point shapes.</summary>
        public const string PointShape = nameof(PointShape);
    }
}
