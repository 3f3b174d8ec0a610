// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Models): the description of one results table.
using System.Collections.Generic;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

namespace PrisaDex.MCSPlatform.Models
{
    /// <summary>
    /// Describes one results table that a node fills: its id, display name, script variable and columns.
    /// </summary>
    public class MeasurementResultsMetadata
    {
        /// <summary>
        /// Creates the metadata of a results table.
        /// </summary>
        public MeasurementResultsMetadata(string id, string address, string name, string variableName, IEnumerable<ColumnInfo> columns)
        {
            Id = id;
            Address = address;
            Name = name;
            VariableName = variableName;
            Columns = new List<ColumnInfo>(columns);
        }

        /// <summary>Unique id of the table.</summary>
        public string Id { get; set; }

        /// <summary>Address of the node that owns the table.</summary>
        public string Address { get; }

        /// <summary>Display name.</summary>
        public string Name { get; }

        /// <summary>Name of the script variable that holds the table.</summary>
        public string VariableName { get; }

        /// <summary>The columns, loop columns first.</summary>
        public List<ColumnInfo> Columns { get; }
    }
}
