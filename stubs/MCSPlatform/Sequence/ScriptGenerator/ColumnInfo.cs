// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.ScriptGenerator): a results column description.
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    /// <summary>
    /// Describes one column of a results table.
    /// </summary>
    public class ColumnInfo
    {
        /// <summary>
        /// Creates a column of the node <paramref name="nodeId"/>.
        /// </summary>
        public ColumnInfo(string nodeId, string name, DataType dataType, string caption = null, string units = null)
        {
            NodeId = nodeId;
            Name = name;
            DataType = dataType;
            Caption = caption;
            Units = units;
        }

        /// <summary>
        /// Creates a column of the node <paramref name="nodeId"/> that holds the values of
        /// <paramref name="loop"/>.
        /// </summary>
        public ColumnInfo(string nodeId, string name, DataType dataType, LoopInfo loop, string caption)
            : this(nodeId, name, dataType, caption)
        {
            Loop = loop;
        }

        /// <summary>The loop whose values the column holds, or null.</summary>
        public LoopInfo Loop { get; }

        /// <summary>Id of the node the column belongs to.</summary>
        public string NodeId { get; }

        /// <summary>Column name.</summary>
        public string Name { get; }

        /// <summary>Column data type.</summary>
        public DataType DataType { get; }

        /// <summary>Optional caption.</summary>
        public string Caption { get; }

        /// <summary>Optional units.</summary>
        public string Units { get; }

        /// <summary>
        /// The script line that adds this column to the results table in
        /// <paramref name="measurementResultsVariableName"/>, indented by <paramref name="indent"/> levels.
        /// </summary>
        public string BuildColumn(string measurementResultsVariableName, int indent)
        {
            return $"{measurementResultsVariableName}.AddColumn(\"{Name}\", DataType.{DataType})".Indent(indent);
        }
    }
}
