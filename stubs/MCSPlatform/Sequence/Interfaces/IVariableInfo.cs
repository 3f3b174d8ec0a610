// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.Interfaces): what every script variable has.
namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    /// <summary>
    /// A variable of the generated script.
    /// </summary>
    public interface IVariableInfo
    {
        /// <summary>Script identifier.</summary>
        string Name { get; }

        /// <summary>Script type name.</summary>
        string Type { get; }
    }
}
