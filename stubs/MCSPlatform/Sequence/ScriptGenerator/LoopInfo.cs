// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.ScriptGenerator): a loop around a node in a sequence.
using System.Collections.Generic;

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    /// <summary>
    /// Describes a loop that encloses a node in the sequence.
    /// </summary>
    public class LoopInfo
    {
        /// <summary>The columns the loop adds in front of every results table inside it.</summary>
        public List<ColumnInfo> ResultsColumns { get; } = new List<ColumnInfo>();

        /// <summary>What the loop steps, for example "Temperature".</summary>
        public string LoopDescription { get; set; }

        /// <summary>A short form of <see cref="LoopDescription"/>.</summary>
        public string ShortLoopDescription { get; set; }

        /// <summary>Script expression that gives the loop's current value as text.</summary>
        public string CodeToFormatVariableForDisplay { get; set; }

        /// <summary>The script variable of the value the loop sets.</summary>
        public VariableInfo NominalValueVar { get; set; }
    }
}
