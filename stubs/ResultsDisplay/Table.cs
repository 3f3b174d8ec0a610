// Stand-in for the host application's SDK (PrisaDex.ResultsDisplay): a table of the results display.
namespace PrisaDex.ResultsDisplay
{
    /// <summary>
    /// A table of the results display that shows a results table; scripts create it with
    /// Script.CreateTable.
    /// </summary>
    public class Table
    {
        /// <summary>The caption shown above the table.</summary>
        public string Title { get; set; }
    }
}
