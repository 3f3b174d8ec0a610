// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.ScriptGenerator): a loop that a node runs itself.
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    /// <summary>
    /// The direction in which a loop steps through its values.
    /// </summary>
    public enum LoopType
    {
        /// <summary>From the first value to the last.</summary>
        Forward,

        /// <summary>From the last value to the first.</summary>
        Backward
    }

    /// <summary>
    /// A loop that a node runs inside its own script (for example a field loop), described to
    /// the results tables like a loop of the sequence.
    /// </summary>
    public class ManualLoopInfo : LoopInfo
    {
        /// <summary>
        /// Describes a loop of <paramref name="owner"/> over values of <paramref name="dataType"/>.
        /// </summary>
        public ManualLoopInfo(Node owner, LoopType loopType, DataType dataType)
        {
            Owner = owner;
            LoopType = loopType;
            DataType = dataType;
        }

        /// <summary>The node that runs the loop.</summary>
        public Node Owner { get; }

        /// <summary>The direction of the loop.</summary>
        public LoopType LoopType { get; }

        /// <summary>The data type of the loop values.</summary>
        public DataType DataType { get; }
    }
}
