/*
 * Writes into the script builder's Subroutines text the source of a VB-style function that, when
 * the generated script runs, builds an HTML contact-check summary as a string. The one method
 * emits, in order, the function header, a setup section formatted through ReportHelper calls, a
 * table with one row per contact pair, start, end and duration lines, and the return. The
 * builder's CurrentIndent is shared state: every Indent opens an emitted block and must be matched
 * by an UnIndent in the same nesting order, or later lines land at the wrong depth. Nothing is
 * written unless summary reports are shown or saved.
 */
using FluentValidation;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;
using System;
using System.Linq;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode, IHallMeasurementNode
    {
	    /// <summary>
	    /// The emitted function takes the contact-check result, a title and a field description,
	    /// and returns the HTML. Its name comes from ContactCheckSummaryReportName, so any
	    /// generated code that calls it must use that same property value.
	    /// </summary>
	    private void GenerateBuildContactCheckSummaryReportSubroutine(IScriptBuilder scriptBuilder)
        {
            // With both flags off this returns before touching the builder, so the script then has
            // no function of this name at all.
            if (!this.ShowSummaryReports && !this.SaveSummaryReports)
            {
                return;
            }

            // Each VariableInfo pairs a script-side name with a script type name; here only Name
            // and Type are read, to spell out the parameter list.
            var contactCheckResult = new VariableInfo("contactCheckResult", "ContactCheckMeasurementResult");
            var reportTitle = new VariableInfo("title", "String");
            var loopFieldDescription = new VariableInfo("loopFieldDescription", "String");

            scriptBuilder.Subroutines.AppendLine();
            string summaryReportName = this.ContactCheckSummaryReportName;
            scriptBuilder.Subroutines.AppendLine( ScriptHelpers.Indent($"Function {summaryReportName}({contactCheckResult.Name} As {contactCheckResult.Type}, {reportTitle.Name} As {reportTitle.Type}, {loopFieldDescription.Name} As {loopFieldDescription.Type}) As String", scriptBuilder.CurrentIndent));
            // Opens the function body level, which is closed by the UnIndent just before "End
            // Function".
            scriptBuilder.Indent();

            var reportText = new VariableInfo("reportText", "String");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(reportText.BuildCode(0), scriptBuilder.CurrentIndent));
            // Doubled braces in the C# interpolation become single braces in the emitted text, so
            // the emitted line is itself an interpolated string: reportText &= $"<h2>{title}
            // [Field = {loopFieldDescription}]</h2>", filled in when the script runs.
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{reportText.Name} &= $\"<h2>{{{reportTitle.Name}}} [Field = {{{loopFieldDescription.Name}}}]</h2>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Each setup line first builds a member path on the result parameter, here
            // "contactCheckResult.Setup.ExcitationValueStart"; nameof keeps the path in step if
            // the C# members are renamed. FullOptimization and MeasurementMode are written in as
            // literals at generation time, while the value and the result are read at script run
            // time.
            string excitationValueStart = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(ContactCheckMeasurementSetup.ExcitationValueStart)}";
            // FormatHighLowChoice gets two labels and two units to pick from; the label order and
            // unit order must stay paired, current with amp and voltage with volt.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"     {{ReportHelper.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResult.Name}, {FullOptimization.ToVb()}, HallMeasurementMode.{MeasurementMode}, {excitationValueStart}, {{\"Start source current\",\"Start source voltage\"}}, {{\"amp\", \"volt\"}})}}\"", scriptBuilder.CurrentIndent));
            string excitationValueEnd = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(ContactCheckMeasurementSetup.ExcitationValueEnd)}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"     {{ReportHelper.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResult.Name}, {FullOptimization.ToVb()}, HallMeasurementMode.{MeasurementMode}, {excitationValueEnd}, {{\"End source current\",\"End source voltage\"}}, {{\"amp\", \"volt\"}})}}\"", scriptBuilder.CurrentIndent));
            // ".Value" is added for BlankingTimeInSeconds, MeasurementRange, NumberOfPoints and
            // MinimumRSquared but not for the excitation values or ComplianceLimit, so changing
            // any of these member types also means changing its path string.
            string blankingTimeInSeconds = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(ContactCheckMeasurementSetup.BlankingTimeInSeconds)}.Value";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"     {{ReportHelper.{nameof(ReportHelper.FormatSimpleWithUnits)}({blankingTimeInSeconds}, 0.0, \"sec\", \"Blanking time\")}}\"", scriptBuilder.CurrentIndent));
            string measurementRange = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(ContactCheckMeasurementSetup.MeasurementRange)}.Value";
            // Unlike the excitation lines, the label pairs here and for compliance list voltage
            // first, with the units in the same voltage-then-current order.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"     {{ReportHelper.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResult.Name}, {FullOptimization.ToVb()}, HallMeasurementMode.{MeasurementMode}, {measurementRange}, {{\"Voltage measurement range\",\"Current measurement range\"}}, {{\"volt\", \"amp\"}})}}\"", scriptBuilder.CurrentIndent));
            string numberOfPoints = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(ContactCheckMeasurementSetup.NumberOfPoints)}.Value";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"     {{ReportHelper.{nameof(ReportHelper.FormatSimple)}({numberOfPoints}, 0.0, \"Number of points\")}}\"", scriptBuilder.CurrentIndent));
            string minimumRSquared = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(ContactCheckMeasurementSetup.MinimumRSquared)}.Value";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"     {{ReportHelper.{nameof(ReportHelper.FormatSimple)}({minimumRSquared}, 0.0, \"Minimum R²\")}}\"", scriptBuilder.CurrentIndent));
            string complianceLimit = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(ContactCheckMeasurementSetup.ComplianceLimit)}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"     {{ReportHelper.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResult.Name}, {FullOptimization.ToVb()}, HallMeasurementMode.{MeasurementMode}, {complianceLimit}, {{\"Compliance voltage\",\"Compliance current\"}}, {{\"volt\", \"amp\"}})}}\"", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine();

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<br/>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // The header row names seven columns, matching the seven cells each data row writes
            // inside the loop; adding a column means changing both places.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<table class='Output' frame='box' rules='all'>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<tr style='vertical-align: baseline;'>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<td style='text-align: center;'><span>Contact</span></td>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<td style='text-align: center;'><span>R²</span></td>\"", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<td style='text-align: center;'><span>Resistance</span></td>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<td style='text-align: center;'><span>Offset</span></td>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<td style='text-align: center;'><span>V.Over</span>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<td style='text-align: center;'><span>I.Over</span></td>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<td style='text-align: center;'><span>Compliance</span></td>\"", scriptBuilder.CurrentIndent));

			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"</tr>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

			// colorString is declared once, before the loop, starting as "color:black;". The
			// If/Else in the loop sets it on every pass, so a red row never carries its colour
			// into the next row.
			var colorString = new VariableInfo("colorString", "String", "\"color:black;\"");
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(colorString.BuildCode(0) ?? "", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine();

			var i = new VariableInfo("i", "Integer");
            string maxContactPairs = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.ContactPairIvResults)}.Count";
			// The emitted loop runs from 0 to Count - 1; with zero contact pairs VB's For runs no
			// passes and the table keeps only its header row.
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"For {i.Name} As {i.Type} = 0 To {maxContactPairs} - 1", scriptBuilder.CurrentIndent));
			// Opens the loop body level, closed by the UnIndent just before "Next".
			scriptBuilder.Indent();

            // pairResults is declared inside the loop and set from ContactPairIvResults(i), using
            // VB's parenthesised indexing.
            var pairResults = new VariableInfo("pairResults", "ContactPairData", $"{contactCheckResult.Name}.ContactPairIvResults({i.Name})");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(pairResults.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

			// A row is red when RSquaredPass is false, or InCompliance or VoltageOverload is true.
			// Otherwise the row stays black.
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If ((Not {pairResults.Name}.RSquaredPass) Or {pairResults.Name}.InCompliance Or {pairResults.Name}.VoltageOverload) Then", scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{colorString.Name} = \"color:red;\"", scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Else", scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{colorString.Name} = \"color:black;\"", scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));

			// slopeString and offsetString are declared on each pass and are always set by one of
			// the two branches below before the row cells read them.
			var slopeString = new VariableInfo("slopeString", "String");
            var offsetString = new VariableInfo("offsetString", "String");
            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(slopeString.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(offsetString.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // The mode check runs at script run time, once per row, with the same arguments each
            // time. In high-resistance mode the fitted slope is inverted, so a slope of 0.002
            // shows as 1 / 0.002 = 500 ohm and the offset carries amp; otherwise the slope is
            // shown as it is in ohm and the offset in volt.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If {nameof(ReportHelper)}.{nameof(ReportHelper.IsHighResistanceMode)}({contactCheckResult.Name}, {FullOptimization.ToVb()}, HallMeasurementMode.{MeasurementMode}) Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{slopeString.Name} = Script.FormatEngineeringWithFullUnits(1 / {pairResults.Name}.Slope, 0.0001, \"ohm\")", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{offsetString.Name} = Script.FormatEngineeringWithFullUnits({pairResults.Name}.Offset, 0.001, \"amp\")", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Else", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{slopeString.Name} = Script.FormatEngineeringWithFullUnits({pairResults.Name}.Slope, 0.0001, \"ohm\")", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{offsetString.Name} = Script.FormatEngineeringWithFullUnits({pairResults.Name}.Offset, 0.001, \"volt\")", scriptBuilder.CurrentIndent)); 
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<tr style='vertical-align: baseline;'>\"", scriptBuilder.CurrentIndent));
			// Each cell's style joins colorString after the alignment, giving for example
			// "text-align: center;color:red;", so the red or black choice applies to every cell in
			// the row.
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<td style='text-align: center;{{{colorString.Name}}}'><span>&nbsp;{{{pairResults.Name}.{nameof(ContactPairData.ContactPair)}}}&nbsp;</span></td>\"", scriptBuilder.CurrentIndent));
			// R² is printed with the F5 format, five decimals, so 0.99876543 shows as 0.99877. The
			// overload and compliance cells print the values in their default string form.
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<td style='text-align: center;{{{colorString.Name}}}'><span>&nbsp;{{{pairResults.Name}.{nameof(ContactPairData.RSquared)}:F5}}&nbsp;</span></td>\"", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<td style='text-align: center;{{{colorString.Name}}}'><span>&nbsp;{{{slopeString.Name}}}&nbsp;</span></td>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<td style='text-align: center;{{{colorString.Name}}}'><span>&nbsp;{{{offsetString.Name}}}&nbsp;</span></td>\"", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<td style='text-align: center;{{{colorString.Name}}}'><span>&nbsp;{{{pairResults.Name}.{nameof(ContactPairData.VoltageOverload)}}}&nbsp;</span></td>\"", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<td style='text-align: center;{{{colorString.Name}}}'><span>&nbsp;{{{pairResults.Name}.{nameof(ContactPairData.CurrentOverload)}}}&nbsp;</span></td>\"", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"<td style='text-align: center;{{{colorString.Name}}}'><span>&nbsp;{{{pairResults.Name}.{nameof(ContactPairData.InCompliance)}}}&nbsp;</span></td>\"", scriptBuilder.CurrentIndent));

			// Closes the loop body before "Next", so the lines after it are emitted at
			// function-body depth.
			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Next", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine();
            // The table is closed once, after the loop, so it wraps every row written by all
            // passes.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"</table>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"</br>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            string startTime = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.StartTime)}";
			// PadRight(30) pads each label to 30 characters so the values line up in a column;
			// "Start" gets 25 trailing spaces.
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"     {{\"Start\".PadRight(30)}} {{{startTime}}}<br/>\"", scriptBuilder.CurrentIndent));
			string endTime = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.EndTime)}";
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"     {{\"End\".PadRight(30)}} {{{endTime}}}<br/>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
			string durationInSeconds = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.DurationInSeconds)}";
			// Runs longer than 3600 seconds get an hours field and shorter ones do not. For
			// example, 4000.5 s shows as 01:06:40.500 and 125.25 s shows as 02:05.250. The doubled
			// backslashes in the C# source become the single backslashes that TimeSpan's custom
			// format needs before ':' and '.'.
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If {contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.DurationInSeconds)} > 3600 Then", scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({durationInSeconds}).ToString(\"hh\\:mm\\:ss\\.fff\")}}<br/>\"", scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Else", scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportText.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({durationInSeconds}).ToString(\"mm\\:ss\\.fff\")}}<br/>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
			// Returns everything appended to reportText; the UnIndent after it brings the builder
			// back to the depth it had before the function header.
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"return {reportText.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
		}
	}
}
