using System.Collections.Generic;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// A Hall measurement node as seen by the shared Hall script code and the Hall result classes.
    /// </summary>
    public interface IHallMeasurementNode
    {
        /// <summary>Id of the node.</summary>
        string Id { get; }

        /// <summary>Address of the node in the sequence, for display.</summary>
        string CurrentAddress { get; }

        /// <summary>Address of the node usable in script identifiers.</summary>
        string ScriptFriendlyAddress { get; }

        /// <summary>Resistance range of the measurement.</summary>
        HallMeasurementMode MeasurementMode { get; }

        /// <summary>True when the sample is treated as bulk: resistivity in Ohm m rather than Ohm/sq.</summary>
        bool IsBulk { get; }

        /// <summary>True when results are reported per volume (a sample thickness is given).</summary>
        bool SpecifySampleThickness { get; }

        /// <summary>True when results are reported in SI units, false for CGS.</summary>
        bool UseSiUnits { get; }

        /// <summary>
        /// Builds the metadata of a results table of this node inside the given loops.
        /// </summary>
        MeasurementResultsMetadata GetMeasurementResultsMetadata(string address, string measurementResultsName, string mrVariableName, IReadOnlyCollection<LoopInfo> parentLoopStack, params ColumnInfo[] nodeColumns);
    }
}
