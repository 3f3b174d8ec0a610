// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.ScriptGenerator): a loop around a node in a sequence.
namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    /// <summary>
    /// Describes a loop that encloses a node in the sequence.
    /// </summary>
    public class LoopInfo
    {
    }
}
