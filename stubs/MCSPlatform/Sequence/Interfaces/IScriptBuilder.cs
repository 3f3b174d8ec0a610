// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.Interfaces): what a node writes its script into.
using System.Collections.Generic;
using System.Text;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    /// <summary>
    /// Collects the generated script in sections while the nodes build it.
    /// </summary>
    public interface IScriptBuilder : IMeasurementResultsMetadataBuilder
    {
        /// <summary>Variables declared at script level.</summary>
        List<VariableInfo> GlobalVariables { get; }

        /// <summary>Code run at the start of the main routine.</summary>
        StringBuilder StartOfMain { get; }

        /// <summary>Functions and subroutines, written after the main routine.</summary>
        StringBuilder Subroutines { get; }

        /// <summary>The code of the node at its place in the sequence.</summary>
        StringBuilder NodeCode { get; }

        /// <summary>Code run when the node's block ends.</summary>
        StringBuilder EndOfNodeBlock { get; }

        /// <summary>The current indent level.</summary>
        int CurrentIndent { get; }

        /// <summary>The innermost loop around the node, or null outside loops.</summary>
        LoopInfo CurrentLoop { get; }

        /// <summary>Writes the subroutine line that starts a new series on <paramref name="chart"/>.</summary>
        void BuildIncrementSeries(VariableInfo chart);

        /// <summary>Goes one indent level deeper.</summary>
        void Indent();

        /// <summary>Goes back one indent level.</summary>
        void UnIndent();
    }
}
