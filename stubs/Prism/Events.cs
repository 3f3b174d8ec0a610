// Stand-in for Prism (Prism.Events): the event aggregator the view models receive.
namespace Prism.Events
{
    /// <summary>Passes events between loosely coupled components.</summary>
    public interface IEventAggregator
    {
    }
}
