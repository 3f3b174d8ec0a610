// Stand-in for the host application's SDK (PrisaDex.ResultsDisplay.Tabs): the result tabs of a node.
using System.Collections.ObjectModel;

namespace PrisaDex.ResultsDisplay.Tabs
{
    /// <summary>
    /// The result tabs a node shows.
    /// </summary>
    public class ResultsTabCollection : Collection<object>
    {
    }
}
