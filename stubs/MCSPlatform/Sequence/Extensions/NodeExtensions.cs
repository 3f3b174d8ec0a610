// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.Extensions): script naming helpers for nodes and loops.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.MCSPlatform.Sequence.Extensions
{
    /// <summary>
    /// Helpers that turn column names and loops into script text.
    /// </summary>
    public static class NodeExtensions
    {
        /// <summary>
        /// The script variable that holds a column's value: letters and digits only, words joined
        /// in camel case, for example "Set Temperature [K]" gives "setTemperatureK".
        /// </summary>
        public static string ColumnNameToVariableName(this string columnName)
        {
            var name = new StringBuilder();
            var startWord = false;
            foreach (var c in columnName)
            {
                if (!char.IsLetterOrDigit(c))
                {
                    startWord = name.Length > 0;
                    continue;
                }

                name.Append(name.Length == 0 ? char.ToLowerInvariant(c) : startWord ? char.ToUpperInvariant(c) : c);
                startWord = false;
            }

            return name.Length > 0 && char.IsDigit(name[0]) ? "_" + name : name.ToString();
        }

        /// <summary>The script type that holds values of <paramref name="dataType"/>.</summary>
        public static string ToType(this DataType dataType)
        {
            switch (dataType)
            {
                case DataType.Boolean:
                case DataType.Bool:
                case DataType.BOOLEAN:
                    return "Boolean";
                case DataType.INT:
                case DataType.Int:
                case DataType.Integer:
                    return "Integer";
                case DataType.Int64:
                    return "Long";
                case DataType.STRING:
                case DataType.String:
                case DataType.ChannelString:
                    return "String";
                case DataType.Field:
                case DataType.FieldQmsaPreference:
                    return "Field";
                default:
                    return "Double";
            }
        }

        /// <summary>
        /// A call of <paramref name="subroutineName"/> with the loop variables of
        /// <paramref name="loops"/> (innermost first; passed outermost first) and then
        /// <paramref name="arguments"/>, for example "Call DoIt(temperature, field)".
        /// </summary>
        public static string AssembleSubCall(this IEnumerable<LoopInfo> loops, string subroutineName, params IVariableInfo[] arguments)
        {
            var loopArguments = loops.Reverse().SelectMany(loop => loop.ResultsColumns).Select(column => column.Name.ColumnNameToVariableName());
            return $"{subroutineName}({string.Join(", ", loopArguments.Concat(arguments.Select(argument => argument.Name)))})";
        }

        /// <summary>
        /// A call of <paramref name="subroutineName"/> that a node declared with the values of
        /// <paramref name="loops"/> (innermost first; passed outermost first): each loop's nominal
        /// value variable and its measured value variable, if any, and then
        /// <paramref name="arguments"/>.
        /// </summary>
        public static string AssembleSubCall(this Node node, IEnumerable<LoopInfo> loops, string subroutineName, params IVariableInfo[] arguments)
        {
            var loopArguments = loops.Reverse().Where(loop => loop.NominalValueVar != null)
                .SelectMany(loop => new[] { loop.NominalValueVar, loop.MeasuredValueVar }.Where(variable => variable != null));
            return $"{subroutineName}({string.Join(", ", loopArguments.Concat(arguments).Select(argument => argument.Name))})";
        }

        /// <summary>Adds <paramref name="items"/> to <paramref name="collection"/>, one after the other.</summary>
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items.ToList())
            {
                collection.Add(item);
            }
        }
    }
}
