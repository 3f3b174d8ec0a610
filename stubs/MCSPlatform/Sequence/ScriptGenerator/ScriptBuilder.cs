// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.ScriptGenerator): collects a generated script.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    /// <summary>
    /// Collects the script that nodes generate, section by section, and the results tables they
    /// declare; <see cref="ToString"/> joins the sections into the whole script.
    /// </summary>
    public class ScriptBuilder : IScriptBuilder
    {
        private readonly Stack<LoopInfo> loops = new Stack<LoopInfo>();

        /// <summary>
        /// A builder for nodes inside <paramref name="enclosingLoops"/> (outermost first).
        /// </summary>
        public ScriptBuilder(params LoopInfo[] enclosingLoops)
        {
            foreach (var loop in enclosingLoops)
            {
                loops.Push(loop);
            }
        }

        /// <inheritdoc />
        public IReadOnlyCollection<LoopInfo> Loops => loops;

        /// <inheritdoc />
        public List<MeasurementResultsMetadata> MeasurementResultsMetadata { get; } = new List<MeasurementResultsMetadata>();

        /// <inheritdoc />
        public List<VariableInfo> GlobalVariables { get; } = new List<VariableInfo>();

        /// <inheritdoc />
        public StringBuilder StartOfMain { get; } = new StringBuilder();

        /// <inheritdoc />
        public StringBuilder Subroutines { get; } = new StringBuilder();

        /// <inheritdoc />
        public StringBuilder NodeCode { get; } = new StringBuilder();

        /// <inheritdoc />
        public StringBuilder EndOfNodeBlock { get; } = new StringBuilder();

        /// <inheritdoc />
        public int CurrentIndent { get; private set; }

        /// <inheritdoc />
        public LoopInfo CurrentLoop => loops.Count > 0 ? loops.Peek() : null;

        /// <inheritdoc />
        public void BuildIncrementSeries(VariableInfo chart)
        {
            Subroutines.Append($"{chart.Name}.IncrementSeries()".Indent(CurrentIndent));
        }

        /// <inheritdoc />
        public void AddMetadata(MeasurementResultsMetadata metadata)
        {
            MeasurementResultsMetadata.Add(metadata);
        }

        /// <inheritdoc />
        public void Indent()
        {
            CurrentIndent++;
        }

        /// <inheritdoc />
        public void UnIndent()
        {
            CurrentIndent--;
        }

        /// <inheritdoc />
        public void PushLoop(LoopInfo loop)
        {
            loops.Push(loop);
        }

        /// <inheritdoc />
        public void PopLoop(int count)
        {
            for (var i = 0; i < count; i++)
            {
                loops.Pop();
            }
        }

        /// <summary>
        /// The whole script: the global variables (each name once), the main routine (start of
        /// main, node code, end of the node block) and then the subroutines.
        /// </summary>
        public override string ToString()
        {
            var script = new StringBuilder();
            foreach (var variable in GlobalVariables.GroupBy(v => v.Name).Select(g => g.First()))
            {
                script.Append(variable.BuildCode());
            }

            script.AppendLine();
            script.AppendLine("Sub Main()");
            foreach (var section in new[] { StartOfMain, NodeCode, EndOfNodeBlock })
            {
                if (section.Length > 0)
                {
                    script.Append(section.ToString().Indent(1));
                }
            }

            script.AppendLine("End Sub");
            script.Append(Subroutines);
            return script.ToString();
        }
    }
}
