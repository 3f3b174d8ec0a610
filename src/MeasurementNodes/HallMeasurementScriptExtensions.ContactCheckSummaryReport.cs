/*
 * Emits the source of a parameterless VB-style script function that returns an HTML report of a
 * contact check. The C# code runs once at generation time and appends text to
 * scriptBuilder.Subroutines, while the emitted code runs later and reads the result object named
 * by contactCheckResult. Braces are doubled in the C# interpolated strings so that the emitted VB
 * interpolated strings keep their own braces and are filled in at script run time. Every Indent
 * call is paired with an UnIndent, and CurrentIndent is read on each append, so the nesting of the
 * output follows the order of these calls.
 */
#nullable disable
using System;
using System.Linq;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;
using Newtonsoft.Json;

namespace PrisaDex.MeasurementNodes
{
    public static partial class HallMeasurementScriptExtensions
    {
        /// <summary>
        /// Builds the contact check summary report subroutine.
        /// </summary>
        /// <param name="hallNode">The Hall measurement node</param>
        /// <param name="scriptBuilder">The script builder</param>
        /// <param name="contactCheckResult">The contact check result variable info</param>
        private static void GenerateBuildContactCheckSummaryReportSubroutine(IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder, VariableInfo contactCheckResult)
        {
            // The check runs before anything is appended, so a null argument leaves Subroutines
            // unchanged.
            if (contactCheckResult == null)
            {
                throw new System.ArgumentNullException("contactCheckResult", "Argument must not be null.");
            }

            // The blank line keeps this function apart from whatever subroutine was emitted before
            // it.
            scriptBuilder.Subroutines.AppendLine();

            string methodName = hallNode.ContactCheckSummaryReportName;
            // The generated function takes no arguments and refers to the result by
            // contactCheckResult.Name, so a variable of that name must be in scope wherever the
            // script defines this function.
            scriptBuilder.Subroutines.AppendLine($"Function {methodName}() As String");
            // Paired with the UnIndent just before End Function, so the body is one level deeper
            // than the header.
            scriptBuilder.Indent();

            // The variable has no initial value, and each later line appends to it with &=.
            VariableInfo reportVar = new ("reportText", "String", null, null, true);
            scriptBuilder.Subroutines.Append($"{reportVar.BuildCode(0)}".Indent(scriptBuilder.CurrentIndent));

            // The choice of heading is made here at generation time, so the emitted script holds
            // only one of the two literals.
            if (hallNode.FullOptimization)
                scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<h2>Contact Check Results (Optimized)</h2>\"".Indent(scriptBuilder.CurrentIndent));
            else
                scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<h2>Contact Check Results</h2>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Report setup parameters (use format helpers based on HallMeasurementMode)
            var excitationStart = $"{contactCheckResult.Name}.Setup.ExcitationValueStart";
            // For example, with a result named cc, optimization on and mode M, this emits a line
            // that appends the value of ReportHelper.FormatHighLowChoice(cc, <VB flag>,
            // HallMeasurementMode.M, cc.Setup.ExcitationValueStart, two labels, two units) at run
            // time. The helper picks one label and unit from each VB array literal.
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResult.Name}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode}, {excitationStart}, {{\"Start source current\",\"Start source voltage\"}}, {{\"amp\", \"volt\"}})}}\"".Indent(scriptBuilder.CurrentIndent));

            var excitationEnd = $"{contactCheckResult.Name}.Setup.ExcitationValueEnd";
            // Uses the same call shape as the start value, but reads ExcitationValueEnd and uses
            // the end labels.
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResult.Name}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode}, {excitationEnd}, {{\"End source current\",\"End source voltage\"}}, {{\"amp\", \"volt\"}})}}\"".Indent(scriptBuilder.CurrentIndent));

            var blankingTime = $"{contactCheckResult.Name}.Setup.BlankingTimeInSeconds.Value";
            // This line calls the helper with no namespace prefix, unlike the nameof form above,
            // so it relies on ReportHelper resolving by that bare name in the script.
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({blankingTime}, 0.0, \"sec\", \"Blanking time\")}}\"".Indent(scriptBuilder.CurrentIndent));

            // Measurement Range - use high/low format helper
            var measRange = $"{contactCheckResult.Name}.Setup.MeasurementRange.Value";
            // The label and unit pairs are in the opposite order to the excitation lines, voltage
            // first and then current.
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResult.Name}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode}, {measRange}, {{\"Voltage measurement range\",\"Current measurement range\"}}, {{\"volt\", \"amp\"}})}}\"".Indent(scriptBuilder.CurrentIndent));

            var numPoints = $"{contactCheckResult.Name}.Setup.NumberOfPoints.Value";
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"     {{ReportHelper.FormatSimple({numPoints}, 0.0, \"Number of points\")}}\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Minimum R-squared
            var rSquared = $"{contactCheckResult.Name}.Setup.MinimumRSquared.Value";
            // The same R² label text is used as the table header below.
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"     {{ReportHelper.FormatSimple({rSquared}, 0.0, \"Minimum R²\")}}\"".Indent(scriptBuilder.CurrentIndent));

            // Compliance limit - use high/low format helper
            var compLimit = $"{contactCheckResult.Name}.Setup.ComplianceLimit";
            // Uses the same pair order as the measurement range, voltage first and then current.
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResult.Name}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode}, {compLimit}, {{\"Compliance voltage\",\"Compliance current\"}}, {{\"volt\", \"amp\"}})}}\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Write contact pair table
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<table class='Output' frame='box' rules='all'>\"".Indent(scriptBuilder.CurrentIndent));
            // This header row fixes the column order, and each data row in the loop must emit its
            // cells in the same order.
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<tr style='vertical-align: baseline;'>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<td style='text-align: center;'><span>Contact</span></td>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<td style='text-align: center;'><span>R²</span></td>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<td style='text-align: center;'><span>Resistance</span></td>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<td style='text-align: center;'><span>Offset</span></td>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<td style='text-align: center;'><span>V.Over</span>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<td style='text-align: center;'><span>I.Over</span></td>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<td style='text-align: center;'><span>Compliance</span></td>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"</tr>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // text color string
            VariableInfo textColorString = new ("colorString", "String", "\"color:black;\"", null, true);
            // This is declared once, before the loop, with black as its starting value. Both
            // branches of the If inside the loop reassign it, so one pair's colour never carries
            // over to the next.
            scriptBuilder.Subroutines.Append($"{textColorString.BuildCode(0, false)}".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            VariableInfo idx = new ("i", "Integer", null, null, true);
            var iPairNumber = $"{contactCheckResult.Name}.ContactPairIvResults.Count";
            // The bounds run from 0 to Count - 1. When ContactPairIvResults is empty, the loop
            // body never runs and the table has only its header row.
            scriptBuilder.Subroutines.Append($"For {idx.Name} As {idx.Type} = 0 To {iPairNumber} - 1".Indent(scriptBuilder.CurrentIndent));
            // Everything up to the UnIndent before Next is emitted inside the loop body.
            scriptBuilder.Indent();

            // Each pass declares a fresh local that holds the current pair's entry from
            // ContactPairIvResults.
            VariableInfo pairResults = new ("pairResults", "ContactPairData", $"{contactCheckResult.Name}.ContactPairIvResults({idx.Name})", null, true);
            scriptBuilder.Subroutines.Append($"{pairResults.BuildCode(0)}".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // determine if text should be red
            scriptBuilder.Subroutines.Append($"If (Not {pairResults.Name}.RSquaredPass) Or {pairResults.Name}.InCompliance Or {pairResults.Name}.VoltageOverload Then".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append($"{textColorString.Name} = \"color:red;\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append($"{textColorString.Name} = \"color:black;\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"End If".Indent(scriptBuilder.CurrentIndent));

            // Both strings are declared inside the loop, so each pair gets its own values before
            // its row is written.
            VariableInfo resistanceString = new ("slopeString", "String", null, null, true);
            VariableInfo offsetString = new ("offsetString", "String", null, null, true);
            scriptBuilder.Subroutines.AppendLine();

            scriptBuilder.Subroutines.Append($"{resistanceString.BuildCode(0)}".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{offsetString.BuildCode(0)}".Indent(scriptBuilder.CurrentIndent));

            // Use ReportHelper to check high resistance mode using HallSetup configuration
            scriptBuilder.Subroutines.AppendLine();
            // The mode test is evaluated in the script at run time on every pass, using the
            // optimization flag and the mode fixed at generation time.
            scriptBuilder.Subroutines.Append($"If {nameof(ReportHelper)}.{nameof(ReportHelper.IsHighResistanceMode)}({contactCheckResult.Name}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode}) Then".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // In this branch the slope is inverted to give ohms, and the offset is labelled in
            // amps. For example, a slope of 0.002 is formatted as 500 ohm.
            scriptBuilder.Subroutines.Append($"{resistanceString.Name} = Script.FormatEngineeringWithFullUnits(1 / {pairResults.Name}.Slope, 0.0001, \"ohm\")".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{offsetString.Name} = Script.FormatEngineeringWithFullUnits({pairResults.Name}.Offset, 0.001, \"amp\")".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // In this branch the slope is shown directly in ohms, and the offset is labelled in
            // volts.
            scriptBuilder.Subroutines.Append($"{resistanceString.Name} = Script.FormatEngineeringWithFullUnits({pairResults.Name}.Slope, 0.0001, \"ohm\")".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{offsetString.Name} = Script.FormatEngineeringWithFullUnits({pairResults.Name}.Offset, 0.001, \"volt\")".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"End If".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<tr style='vertical-align: baseline;'>\"".Indent(scriptBuilder.CurrentIndent));
            // Every cell adds the current colorString to its style, so all cells in a row share
            // the same colour.
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<td style='text-align: center;{{{textColorString.Name}}}'><span>&nbsp;{{pairResults.ContactPair}}&nbsp;</span></td>\"".Indent(scriptBuilder.CurrentIndent));
            // The F5 format shows R² with five decimals, for example 0.99871.
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<td style='text-align: center;{{{textColorString.Name}}}'><span>&nbsp;{{pairResults.RSquared:F5}}&nbsp;</span></td>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<td style='text-align: center;{{{textColorString.Name}}}'><span>&nbsp;{{{resistanceString.Name}}}&nbsp;</span></td>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<td style='text-align: center;{{{textColorString.Name}}}'><span>&nbsp;{{{offsetString.Name}}}&nbsp;</span></td>\"".Indent(scriptBuilder.CurrentIndent));

            // Voltage Overload
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<td style='text-align: center;{{{textColorString.Name}}}'><span>&nbsp;{{pairResults.VoltageOverload}}&nbsp;</span></td>\"".Indent(scriptBuilder.CurrentIndent));

            // Current Overload
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<td style='text-align: center;{{{textColorString.Name}}}'><span>&nbsp;{{pairResults.CurrentOverload}}&nbsp;</span></td>\"".Indent(scriptBuilder.CurrentIndent));

            // Compliance
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"<td style='text-align: center;{{{textColorString.Name}}}'><span>&nbsp;{{pairResults.InCompliance}}&nbsp;</span></td>\"".Indent(scriptBuilder.CurrentIndent));

            // Closes the loop indentation opened after the For line, so Next lines up with For.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"Next".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // The table is closed after the loop, so it holds the header plus one row per contact
            // pair.
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"</table>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"</br>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Append finish stuff
            // start time
            var startTime = $"{contactCheckResult.Name}.StartTime";
            // PadRight(30) runs in the script and pads the label to 30 characters before the
            // timestamp.
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"     {{\"Start\".PadRight(30)}} {{{startTime}}}<br/>\"".Indent(scriptBuilder.CurrentIndent));

            // finish time
            var endTime = $"{contactCheckResult.Name}.EndTime";
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"     {{\"End\".PadRight(30)}} {{{endTime}}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // measurement time
            var durationInSeconds = $"{contactCheckResult.Name}.DurationInSeconds";
            // The threshold of 3600 seconds picks the format. For example, 4000 seconds becomes
            // 01:06:40.000, and 125.5 seconds becomes 02:05.500 with no hours field.
            scriptBuilder.Subroutines.Append($"If {$"{contactCheckResult.Name}.DurationInSeconds"} > 3600 Then".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // The backslashes escape the colons and the dot inside the TimeSpan custom format.
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({durationInSeconds}).ToString(\"hh\\:mm\\:ss\\.fff\")}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append($"{reportVar.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({durationInSeconds}).ToString(\"mm\\:ss\\.fff\")}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"End If".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // return code
            scriptBuilder.Subroutines.Append($"return {reportVar.Name}".Indent(scriptBuilder.CurrentIndent));
            // This undoes the Indent made after the Function line, so End Function lines up with
            // the header.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"End Function".Indent(scriptBuilder.CurrentIndent));
        }
    }
}
