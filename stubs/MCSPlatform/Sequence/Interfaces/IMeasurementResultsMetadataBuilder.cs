// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.Interfaces): collects the results tables of a sequence.
using System.Collections.Generic;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    /// <summary>
    /// Collects the results table metadata that nodes declare, inside the loops that enclose them.
    /// </summary>
    public interface IMeasurementResultsMetadataBuilder
    {
        /// <summary>The loops that enclose the node being built, innermost first (a stack).</summary>
        IReadOnlyCollection<LoopInfo> Loops { get; }

        /// <summary>The metadata added so far.</summary>
        List<MeasurementResultsMetadata> MeasurementResultsMetadata { get; }

        /// <summary>Adds a results table.</summary>
        void AddMetadata(MeasurementResultsMetadata metadata);

        /// <summary>Enters <paramref name="loop"/>: the tables added next are inside it.</summary>
        void PushLoop(LoopInfo loop);

        /// <summary>Leaves the <paramref name="count"/> innermost loops.</summary>
        void PopLoop(int count);
    }
}
