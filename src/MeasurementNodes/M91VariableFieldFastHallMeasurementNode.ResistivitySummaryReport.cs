/*
 * Writes a script-language function into the script builder's Subroutines text. When the script
 * runs, that function turns a resistivity measurement result into an HTML summary report. Nothing
 * is measured or computed here. The C# code only decides which property names, unit labels,
 * conversion factor and optional lines go into the emitted source, based on IsBulk, IsHallBar and
 * UseSiUnits. Every emitted line is placed at scriptBuilder.CurrentIndent, so each Indent call
 * must be matched by an UnIndent before End Function. The contact check global has to be
 * registered in GlobalVariables before this runs, or the report is generated without it.
 */
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Performs a variable field fast hall measurement.
    /// </summary>
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {        
        #region Helper methods

        /// <summary>
        /// Returns before writing anything when summary reports are neither shown nor saved, so the
        /// function is emitted only if at least one of those flags is set.
        /// </summary>
        private void GenerateBuildResistivitySummaryReportSubroutine(IScriptBuilder scriptBuilder)
        {
            if (!ShowSummaryReports && !SaveSummaryReports)
            {
                return;
            }

            scriptBuilder.Subroutines.AppendLine();

            // Each VariableInfo pairs a name with a script type. These three become the emitted
            // function's parameters, and their Name values are spliced into every later line that
            // reads them.
            var result = new ScriptGenerator.VariableInfo("result", "ResistivityMeasurementResult");
            var testTitle = new ScriptGenerator.VariableInfo("title", "String");
            var loopFieldDescription = new ScriptGenerator.VariableInfo("loopFieldDescription", "String");

            var functionName = ResistivitySummaryReportName;

            // The emitted header reads like Function <name>(result As
            // ResistivityMeasurementResult, title As String, loopFieldDescription As String) As
            // String. The Indent that follows nests the body, and the UnIndent just before End
            // Function undoes it.
            scriptBuilder.Subroutines.AppendLine(ScriptGenerator.ScriptHelpers.Indent(
                $"Function {functionName}({result.Name} As {result.Type}, {testTitle.Name} As {testTitle.Type}, {loopFieldDescription.Name} As {loopFieldDescription.Type}) As String",
                scriptBuilder.CurrentIndent));

            scriptBuilder.Indent();

            // reportText is the accumulator in the emitted function. It is declared through
            // BuildCode, every later emitted statement appends to it with &=, and it is returned
            // at the end.
            var resultString = new ScriptGenerator.VariableInfo("reportText", "String");

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(resultString.BuildCode(),
                scriptBuilder.CurrentIndent));

            string scpiString;

            // The tripled braces produce a single literal brace pair in the emitted text. The
            // result is reportText &= $"<h2>{title} [Field = {loopFieldDescription}]</h2>", so
            // title and field are filled in when the script runs, not now.
            scriptBuilder.Subroutines.AppendLine(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"<h2>{{{testTitle.Name}}} [Field = {{{loopFieldDescription.Name}}}]</h2>\"",
                scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // IsBulk chooses between bulk resistivity names (ohm meters) and sheet resistivity
            // names (ohms per square). These six strings are pasted as member accesses on the
            // result parameter, so they must match member names of the result type exactly.
            string resistivityResultsPropertyName = IsBulk ? "ResistivityAverageInOhmMeters" : "SheetResistivityAverageInOhmsPerSquare";
            string resistivityResultStandardErrorPropertyName = IsBulk ? "ResistivityStandardErrorInOhmMeters" : "SheetResistivityStandardErrorInOhmsPerSquare";
            string resistivityResultsAPropertyName = IsBulk ? "GeometryAResistivityAverageInOhmMeters" : "GeometryASheetResistivityAverageInOhmsPerSquare";
            string resistivityResultStandardErrorAPropertyName = IsBulk ? "GeometryAResistivityStandardErrorInOhmMeters" : "GeometryASheetResistivityStandardErrorInOhmsPerSquare";
            string resistivityResultsBPropertyName = IsBulk ? "GeometryBResistivityAverageInOhmMeters" : "GeometryBSheetResistivityAverageInOhmsPerSquare";
            string resistivityResultStandardErrorBPropertyName = IsBulk ? "GeometryBResistivityStandardErrorInOhmMeters" : "GeometryBSheetResistivityStandardErrorInOhmsPerSquare";
            // Appended to each bulk value and its standard error when CGS units are used, so both
            // are scaled the same way. For example, 0.02 ohm meters becomes 2 in the report. SI
            // bulk values and sheet values are left unscaled.
            string bulkResultsConversionSnippet = IsBulk && !UseSiUnits ? " * 100.0" : string.Empty;
            // Nested conditional. Bulk with SI gives ResistivityUnitsSi, bulk without SI gives
            // ResistivityUnitsCgs, and sheet samples always use ResistivitySheetUnits whatever
            // UseSiUnits is.
            string resistivityUnitsPropertyName = IsBulk ? UseSiUnits ? "ResistivityUnitsSi" : "ResistivityUnitsCgs" : "ResistivitySheetUnits";

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"<strong>Resistivity Setup </strong><br/><br/>\"",
                scriptBuilder.CurrentIndent));

            // These strings are expressions in the emitted code. They are evaluated against the
            // result argument when the report function runs.
            var excitationNic = $"{result.Name}.Setup.ExcitationValue";

            // Looks up the global named contactCheckResults_ followed by this node's
            // ScriptFriendlyAddress. If no such global has been added yet, the literal Nothing is
            // passed to the helper instead.
            var contactCheck = scriptBuilder.GlobalVariables.FirstOrDefault(gv => gv.Name == $"contactCheckResults_{ScriptFriendlyAddress}");
            string contactCheckString = contactCheck == null ? "Nothing" : contactCheck.Name;

            // FormatHighLowChoice receives the contact check results, the FullOptimization flag as
            // a script literal via ToVb, and the measurement mode fixed at generation time as
            // HallMeasurementMode.<mode>. It also gets the excitation value plus two-element label
            // and unit arrays, ordered current first, then voltage.
            scpiString = $"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckString}, {FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {excitationNic}, {{\"Excitation source current\",\"Excitation source voltage\"}}, {{\"amp\", \"volt\"}})}}\"";

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(scpiString,
                scriptBuilder.CurrentIndent));

            var blankingTime = $"{result.Name}.Setup.BlankingTimeInSeconds.Value";

            // The blanking time is read from the result's setup at run time, with 0.0 passed as
            // the second argument.
            scpiString = $"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({blankingTime}, 0.0, \"sec\", \"Blanking time\")}}\"";            
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(scpiString,
                scriptBuilder.CurrentIndent));

            if (IsBulk)
            {
                // FormattableString.Invariant keeps the decimal point in SampleThickness
                // independent of the machine's culture. Under a comma-decimal culture a thickness
                // of 0.0005 would otherwise be written as 0,0005 and split into two arguments. The
                // thickness is a generation-time constant, not read from the result.
                scpiString = FormattableString.Invariant($"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({SampleThickness}, 0.0, \"meter\", \"Sample thickness\")}}\"");
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(scpiString,
                    scriptBuilder.CurrentIndent));
            }

            // Hall bar samples add separation and width lines. Both are node constants formatted
            // invariantly for the same reason as the thickness.
            if (IsHallBar)
            {
                scpiString = FormattableString.Invariant($"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({HallBarSeparation}, 0.0, \"meter\", \"Hall bar separation\")}}\"");
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(scpiString,
                    scriptBuilder.CurrentIndent));
                scpiString = FormattableString.Invariant($"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({HallBarWidth}, 0.0, \"meter\", \"Hall bar width\")}}\"");
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(scpiString,
                    scriptBuilder.CurrentIndent));
            }

            var maxNumberOfSamples = $"{result.Name}.Setup.MaxNumberOfSamples.Value";

            // This call is emitted as a direct expression appended to reportText, not wrapped in
            // an interpolated string like its neighbours.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= {nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleInt)}({maxNumberOfSamples}, \"Maximum number of samples\")",            
                scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Branches on the text form of MinimumSnr. "Default" prints a fixed 30 labelled as
            // default, "Infinity" prints nothing, and any other value prints MinimumSnr.Value. The
            // two Indents opened here are closed by the UnIndent after the Default body and the
            // pair after Case Else.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"Select Case {result.Name}.Setup.MinimumSnr.ToString",                
                scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"Case Is = \"Default\"",                
                scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}(30, 0, \"Minimum SNR (default)\")}}\"",                
                scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();

            // Case "Infinity" is emitted with no statements before Case Else, so an infinite
            // minimum SNR adds no line to the report.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"Case Is = \"Infinity\"",                
                scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"Case Else",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.Indent();

            var minimumSnr = $"{result.Name}.Setup.MinimumSnr.Value";

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({minimumSnr}, 0, \"Minimum SNR\")}}\"",                
                scriptBuilder.CurrentIndent));
            // The first UnIndent leaves the Case Else body and the second leaves the Select body,
            // so End Select lines up with Select Case.
            scriptBuilder.UnIndent();
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"End Select",                
                scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            var excitationMeasurementRange = $"{result.Name}.Setup.ExcitationMeasurementRange.Value";

            // Same helper as the excitation line, with range labels. Its arrays are still ordered
            // current first, then voltage.
            scpiString = $"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckString}, {FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {excitationMeasurementRange}, {{\"Excitation current range\",\"Excitation voltage range\"}}, {{\"amp\", \"volt\"}})}}\"";
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(scpiString,
                scriptBuilder.CurrentIndent));

            var measurementRange = $"{result.Name}.Setup.MeasurementRange.Value"; ;

            // The label and unit order is swapped here (voltage, then current), so the measured
            // quantity is labelled opposite to the excitation quantity the helper picks.
            scpiString = $"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckString}, {FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {measurementRange}, {{\"Voltage measurement range\",\"Current measurement range\"}}, {{\"volt\", \"amp\"}})}}\"";
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(scpiString,
                scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"<br/><strong>Resistivity Results</strong> <br/><br/>\"",                
                scriptBuilder.CurrentIndent));
            // Average and standard error each get the conversion snippet. In bulk CGS the argument
            // becomes, for example, result.ResistivityAverageInOhmMeters * 100.0, and the same
            // applies to the error.
            scpiString = $"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({result.Name}.{resistivityResultsPropertyName}{bulkResultsConversionSnippet}, {result.Name}.{resistivityResultStandardErrorPropertyName}{bulkResultsConversionSnippet}, {result.Name}.{resistivityUnitsPropertyName}, \"Resistivity\")}}\"";

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(scpiString,
                scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            var resistivitySnr = $"{result.Name}.ResistivitySnr";

            // The SNR line is emitted inside a run-time NaN check, so a result without an SNR
            // value simply omits the line.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"If Not Double.IsNaN({resistivitySnr}) Then",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.Indent();

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({resistivitySnr}, 0, \"Resistivity SNR\")}}\"",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent("End If",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            var numberOfSamples = $"{result.Name}.NumberOfSamples";

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({numberOfSamples}, 0, \"Actual number of samples\")}}\"",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Geometry A and Geometry B sections repeat the overall resistivity line using the
            // geometry-specific property names, with a lowercase label.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"<br><B>    Geometry A Results </B><br><br>\"",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            scpiString = $"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({result.Name}.{resistivityResultsAPropertyName}{bulkResultsConversionSnippet}, {result.Name}.{resistivityResultStandardErrorAPropertyName}{bulkResultsConversionSnippet}, {result.Name}.{resistivityUnitsPropertyName}, \"resistivity\")}}\"";
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(scpiString,
                scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Only non-Hall-bar samples report the per-geometry F value average.
            if (!IsHallBar)
            {
                var fFactorAverageForLeftGeometryVariableName = $"{result.Name}.GeometryAFValueAverage";

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({fFactorAverageForLeftGeometryVariableName}, 0, \"Geometry A F value\")}}\"",                    
                    scriptBuilder.CurrentIndent));
            }

            scriptBuilder.Subroutines.AppendLine();

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"<br><B>    Geometry B Results </B><br><br>\"",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            scpiString = $"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({result.Name}.{resistivityResultsBPropertyName}{bulkResultsConversionSnippet}, {result.Name}.{resistivityResultStandardErrorBPropertyName}{bulkResultsConversionSnippet}, {result.Name}.{resistivityUnitsPropertyName}, \"resistivity\")}}\"";
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(scpiString,
                scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            if (!IsHallBar)
            {
                var fFactorAverageForRightGeometryVariableName = $"{result.Name}.GeometryBFValueAverage";

                // The Geometry B F value line ends with the closing break markup. The Hall bar
                // branch below emits that markup alone, so both layouts close the section the same
                // way.
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({fFactorAverageForRightGeometryVariableName}, 0, \"Geometry B F value\")}}</br/>\"",                    
                    scriptBuilder.CurrentIndent));
            }
            else
            {
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{ resultString.Name} &= \"</br/>\"",
                    scriptBuilder.CurrentIndent));
            }

            scriptBuilder.Subroutines.AppendLine();

            var voltageOverload = $"{result.Name}.VoltageOverload";
            // Each status flag is written through AddResultStatus, passing the builder, the report
            // variable, a result member expression and the label shown in the report.
            AddResultStatus(scriptBuilder, resultString, voltageOverload, "Voltage overload");

            scriptBuilder.Subroutines.AppendLine();

            var currentOverload = $"{result.Name}.CurrentOverload";
            AddResultStatus(scriptBuilder, resultString, currentOverload, "Current overload");

            scriptBuilder.Subroutines.AppendLine();

            var inCompliance = $"{result.Name}.InCompliance";
            AddResultStatus(scriptBuilder, resultString, inCompliance, "Compliance");

            scriptBuilder.Subroutines.AppendLine();

            var fValue = $"{result.Name}.FValueLessThanPoint95";
            var fValueUserFriendlyName = $"F value < 0.95";

            // The F value flag is handled inline instead: a red span opens when the flag is true
            // and a black one otherwise. The doubled quotes are the emitted language's escape for
            // a quote inside a string.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"If {fValue} Then",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.Indent();

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"<span style=\"\"color:red;\"\">\"",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"Else",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.Indent();

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"<span style=\"\"color:black;\"\">\"",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent("End If",                
                scriptBuilder.CurrentIndent));

            // PadRight(30) aligns labels at run time. For example "F value < 0.95" has 14
            // characters and gets 16 spaces before the flag value, after which the span is closed.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"     {{\"{fValueUserFriendlyName}\".PadRight(30)}} {{{fValue}}}</span><br/>\"",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            var inconsistentGeometries = $"{result.Name}.InconsistentGeometries";
            AddResultStatus(scriptBuilder, resultString, inconsistentGeometries, "Inconsistent geometries");

            scriptBuilder.Subroutines.AppendLine();

            var negativeResistivity = $"{result.Name}.NegativeResistivity";
            AddResultStatus(scriptBuilder, resultString, negativeResistivity, "Negative resistivity");

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"<br/><br/>\"",                
                scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            var startTime = $"{result.Name}.StartTime";

            // Start and end times are inserted using their default string conversion.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"     {{\"Start\".PadRight(30)}} {{{startTime}}}<br/>\"",                
                scriptBuilder.CurrentIndent));

            var endTime = $"{result.Name}.EndTime";

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"     {{\"End\".PadRight(30)}} {{{endTime}}}<br/>\"",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            var durationInSeconds = $"{result.Name}.DurationInSeconds";

            // The duration format is chosen at run time: more than 3600 seconds uses hh:mm:ss.fff,
            // otherwise mm:ss.fff. For example 4000 seconds gives 01:06:40.000 and 75.5 seconds
            // gives 01:15.500. The backslashes mark the colon and dot as literals in the custom
            // TimeSpan format.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"If {durationInSeconds} > 3600 Then",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.Indent();

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({durationInSeconds}).ToString(\"hh\\:mm\\:ss\\.fff\")}}<br/>\"",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"Else",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.Indent();

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"{resultString.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({durationInSeconds}).ToString(\"mm\\:ss\\.fff\")}}<br/>\"",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent("End If",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // The accumulated HTML is returned. The UnIndent that follows drops End Function back
            // to the header's level.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"return {resultString.Name}",                
                scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"End Function",
                scriptBuilder.CurrentIndent));
        }

        #endregion Helper methods
    }    
}
