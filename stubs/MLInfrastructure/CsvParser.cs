// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure): splitting a CSV reply line.
using System.Collections.Generic;
using System.Text;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>Parses comma separated lines.</summary>
    public static class CsvParser
    {
        /// <summary>
        /// Splits <paramref name="line"/> at commas outside double quotes; quotes are removed and a
        /// doubled quote inside a quoted field stands for one.
        /// </summary>
        public static string[] ParseCsvLine(string line)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (c == ',' && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }

            fields.Add(field.ToString());
            return fields.ToArray();
        }
    }
}
