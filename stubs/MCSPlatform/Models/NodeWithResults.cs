// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Models): a node that produces measurement results tables.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.ResultsDisplay.Tabs;

namespace PrisaDex.MCSPlatform.Models
{
    /// <summary>
    /// A node whose script fills measurement results tables; it declares their layout
    /// (metadata) to the host.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class NodeWithResults : Node
    {
        /// <summary>Whether the node writes a single row per run.</summary>
        public virtual bool IsSingleRowMeasurement => true;

        /// <summary>The host service that rebuilds the results metadata when settings change.</summary>
        public virtual IMeasurementResultsMetadataService MeasurementResultsMetadataService { get; set; }

        /// <summary>The result tabs shown for the node.</summary>
        public ResultsTabCollection ResultsTabCollection { get; set; }

        /// <summary>Adds the metadata of every results table the node fills.</summary>
        public abstract void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder);

        /// <summary>
        /// Describes one results table of this node: the columns of the enclosing loops
        /// (<paramref name="parentLoopStack"/> is innermost first; the table has the outermost
        /// loop's columns first) followed by <paramref name="nodeColumns"/>.
        /// </summary>
        public MeasurementResultsMetadata GetMeasurementResultsMetadata(string address, string measurementResultsName, string mrVariableName, IReadOnlyCollection<LoopInfo> parentLoopStack, params ColumnInfo[] nodeColumns)
        {
            var columns = parentLoopStack.Reverse().SelectMany(loop => loop.ResultsColumns).Concat(nodeColumns);
            var metadata = new MeasurementResultsMetadata(Id, address, measurementResultsName, mrVariableName, columns);
            return metadata;
        }

        /// <summary>
        /// Whether the node sits in a join: its enclosing loop collects the rows of the nodes
        /// inside it in the loop's row variable, so the node declares no table of its own.
        /// </summary>
        public bool IsInJoin(IScriptBuilder scriptBuilder)
        {
            return scriptBuilder.CurrentLoop?.LoopRowTargetVariable != null;
        }

        /// <summary>
        /// Writes the script lines that create the results table of <paramref name="metadata"/>
        /// in its variable, with its columns.
        /// </summary>
        protected void DeclareMeasurementResult(IScriptBuilder scriptBuilder, MeasurementResultsMetadata metadata)
        {
            DeclareMeasurementResult(scriptBuilder, metadata.VariableName, metadata.Name, metadata.Columns);
        }

        /// <summary>
        /// Writes the script lines that create the results table <paramref name="name"/> in the
        /// variable <paramref name="variableName"/>, with <paramref name="columns"/>.
        /// </summary>
        protected void DeclareMeasurementResult(IScriptBuilder scriptBuilder, string variableName, string name, IEnumerable<ColumnInfo> columns)
        {
            scriptBuilder.Subroutines.Append($"{variableName} = Script.CreateMeasurementResults(\"{name}\")".Indent(scriptBuilder.CurrentIndent));
            foreach (var column in columns)
            {
                scriptBuilder.Subroutines.Append(column.BuildColumn(variableName, scriptBuilder.CurrentIndent));
            }
        }
    }
}
