// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence): the script object of generated scripts.
namespace PrisaDex.MCSPlatform.Sequence
{
    /// <summary>
    /// The object generated scripts call as "Script"; what they call on it is
    /// <see cref="Interfaces.IScript"/>.
    /// </summary>
    public class Script
    {
    }
}
