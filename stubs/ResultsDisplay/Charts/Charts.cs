// Stand-in for the host application's SDK (PrisaDex.ResultsDisplay.Charts): the chart types of the results display.
using PrisaDex.MLInfrastructure;

namespace PrisaDex.ResultsDisplay.Charts
{
    /// <summary>
    /// A chart of the results display; scripts create it with Script.CreateChart and fill it
    /// through <see cref="IChartScript"/>.
    /// </summary>
    public class Chart
    {
    }

    /// <summary>
    /// How a chart series is drawn (colour, point shape, line style); scripts create it with
    /// Script.CreatePen.
    /// </summary>
    public class ChartPen
    {
    }

    /// <summary>
    /// An X axis of a chart.
    /// </summary>
    public class XAxis
    {
    }

    /// <summary>
    /// A Y axis of a chart.
    /// </summary>
    public class YAxis
    {
    }

    /// <summary>
    /// What scripts call on a chart.
    /// </summary>
    public interface IChartScript
    {
        /// <summary>Adds an X axis titled <paramref name="title"/>, its labels in <paramref name="format"/>.</summary>
        XAxis AddXAxis(string title, string format, XAxisScale scale);

        /// <summary>Adds a Y axis titled <paramref name="title"/>, its labels in <paramref name="format"/>.</summary>
        YAxis AddYAxis(string title, string format, YAxisScale scale);

        /// <summary>Plots column <paramref name="yColumn"/> of <paramref name="results"/> against column <paramref name="xColumn"/>.</summary>
        void AddSeries(MeasurementResults results, XAxis xAxis, string xColumn, YAxis yAxis, string yColumn, ChartPen pen);
    }

    /// <summary>
    /// Scale of an X axis.
    /// </summary>
    public enum XAxisScale
    {
        /// <summary>Linear.</summary>
        Linear,

        /// <summary>Logarithmic.</summary>
        Log
    }

    /// <summary>
    /// Scale of a Y axis.
    /// </summary>
    public enum YAxisScale
    {
        /// <summary>Linear.</summary>
        Linear
    }

    /// <summary>
    /// Shape of the points of a series.
    /// </summary>
    public enum PointShape
    {
        /// <summary>No points.</summary>
        None
    }

    /// <summary>
    /// Style of the line of a series.
    /// </summary>
    public enum LineStyle
    {
        /// <summary>A solid line.</summary>
        Solid
    }
}
