// Stand-in for the host application's SDK (PrisaDex.ResultsDisplay): a results tab of the results display.
namespace PrisaDex.ResultsDisplay
{
    /// <summary>
    /// A tab of the results display that shows tables and charts in a grid; scripts create it with
    /// Script.CreateResultsTab and use it through <see cref="MCSPlatform.Sequence.Interfaces.IProtocolScript"/>.
    /// </summary>
    public class ResultsTab
    {
    }
}
