// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Models): the field loop nodes of a sequence.
namespace PrisaDex.MCSPlatform.Models
{
    /// <summary>
    /// A loop over a list of field values; the nodes inside run at each field.
    /// </summary>
    public abstract class DiscreteFieldLoopNode : Node
    {
    }

    /// <summary>
    /// A loop that sweeps the field continuously while the nodes inside run.
    /// </summary>
    public abstract class ContinuousFieldLoopNode : Node
    {
    }
}
