// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.ScriptGenerator): script text helpers.
using System;
using System.Linq;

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
    }
}
