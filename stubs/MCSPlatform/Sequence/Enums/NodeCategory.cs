// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.Enums): categories of sequence nodes.
namespace PrisaDex.MCSPlatform.Sequence.Enums
{
    /// <summary>
    /// Category of a sequence node.
    /// </summary>
    public enum NodeCategory
    {
        Base
    }
}
