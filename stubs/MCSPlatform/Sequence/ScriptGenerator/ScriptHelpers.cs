// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.ScriptGenerator): script text helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    /// <summary>
    /// Helpers for writing script text.
    /// </summary>
    public static class ScriptHelpers
    {
        /// <summary>Spaces per indent level.</summary>
        public const int SpacesPerLevel = 4;

        /// <summary>
        /// Indents every line of <paramref name="code"/> by <paramref name="indent"/> levels and
        /// ends the text with one line break.
        /// </summary>
        public static string Indent(this string code, int indent)
        {
            var prefix = new string(' ', SpacesPerLevel * Math.Max(0, indent));
            var lines = code.TrimEnd('\r', '\n').Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            return string.Join(Environment.NewLine, lines.Select(line => line.Length == 0 ? line : prefix + line)) + Environment.NewLine;
        }

        /// <summary>
        /// The parameters that hand the values of <paramref name="loops"/> (innermost first) to a
        /// subroutine, outermost loop first: one per results column of each loop, named as
        /// <see cref="NodeExtensions.AssembleSubCall(IEnumerable{LoopInfo}, string, IVariableInfo[])"/> passes them.
        /// </summary>
        public static IEnumerable<IVariableInfo> BuildParameterListFromLoopNames(IEnumerable<LoopInfo> loops)
        {
            return loops.Reverse().SelectMany(loop => loop.ResultsColumns)
                .Select(column => new VariableInfo(column.Name.ColumnNameToVariableName(), column.DataType.ToType()));
        }

        /// <summary>
        /// The script variables that hold the values of <paramref name="loops"/>, in the order of
        /// <see cref="BuildParameterListFromLoopNames"/>; a results row starts with them.
        /// </summary>
        public static IEnumerable<string> BuildArgumentListFromLoopInfo(this IEnumerable<LoopInfo> loops)
        {
            return BuildParameterListFromLoopNames(loops).Select(parameter => parameter.Name);
        }

        /// <summary>
        /// Script text to append to a run label that names the loop values, for example
        /// <c> &amp; " " &amp; temperatureK</c>; empty outside loops.
        /// </summary>
        public static string GetLoopIdentificationString(IEnumerable<LoopInfo> loops)
        {
            var values = BuildArgumentListFromLoopInfo(loops).ToList();
            return values.Count == 0 ? string.Empty : " & \" \" & " + string.Join(" & \", \" & ", values);
        }

        /// <summary>
        /// The script function Script.RelativeError: the standard error relative to the value.
        /// </summary>
        public static double RelativeError(double value, double standardError)
        {
            return FormatEngineeringHelper.RelativeError(value, standardError);
        }
    }
}
