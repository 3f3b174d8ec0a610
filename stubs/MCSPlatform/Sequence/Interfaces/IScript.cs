// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.Interfaces): what generated scripts call on Script and on results tabs.
using PrisaDex.ResultsDisplay;
using PrisaDex.ResultsDisplay.Charts;

namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    /// <summary>
    /// What scripts call on the script object "Script".
    /// </summary>
    public interface IScript
    {
        /// <summary>Marks the step at <paramref name="address"/> as the running one.</summary>
        void SetRunningStep(string address);

        /// <summary>Creates a results tab captioned <paramref name="caption"/> with a grid of rows and columns.</summary>
        ResultsTab CreateResultsTab(string caption, int rows, int columns);

        /// <summary>Creates a chart.</summary>
        Chart CreateChart();

        /// <summary>Creates a pen for chart series.</summary>
        ChartPen CreatePen(object color, PointShape pointShape, int pointSize, LineStyle lineStyle, int lineWidth);
    }

    /// <summary>
    /// What scripts call on a results tab.
    /// </summary>
    public interface IProtocolScript
    {
        /// <summary>Shows the tab.</summary>
        void Show();

        /// <summary>Places <paramref name="item"/> (a table or chart) in the tab's grid.</summary>
        void Add(object item, int row, int column);
    }
}
