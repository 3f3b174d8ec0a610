// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure): a results table of rows.
using System.Collections.Generic;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>
    /// A results table: named columns and rows of values.
    /// </summary>
    public class MeasurementResults
    {
        /// <summary>
        /// Index of the first column that rows fill; the host keeps no leading columns of its own here.
        /// </summary>
        public const int FirstUserColumnIndex = 0;

        private readonly List<object[]> rows = new List<object[]>();

        /// <summary>
        /// Creates a table with the given column names.
        /// </summary>
        public MeasurementResults(params string[] columnNames)
        {
            Columns = new List<object>(columnNames);
        }

        /// <summary>The columns.</summary>
        public List<object> Columns { get; }

        /// <summary>Number of rows.</summary>
        public int RowCount => rows.Count;

        /// <summary>Adds a copy of the values as a row.</summary>
        public void AddRow(params object[] values)
        {
            rows.Add((object[])values.Clone());
        }

        /// <summary>Returns row <paramref name="index"/> (an object[]).</summary>
        public object GetRow(int index)
        {
            return rows[index];
        }
    }
}
