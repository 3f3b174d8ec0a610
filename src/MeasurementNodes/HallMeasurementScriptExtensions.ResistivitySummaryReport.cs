/*
 * Generates, as text in the script builder's Subroutines buffer, a script function that takes a
 * resistivity measurement result and returns an HTML report string built up with &=. Choices known
 * at generation time are fixed into the emitted text: bulk or sheet properties, SI or CGS units,
 * and the optional thickness, Hall bar, measured-current and F value lines. Choices that depend on
 * the result are emitted as If and Select Case blocks that run later. Every Indent call has a
 * matching UnIndent, so CurrentIndent is back at its starting level when End Function is written.
 * A second helper joins loop descriptions with placeholders for their first results column.
 */
using System;
using System.Linq;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;


namespace PrisaDex.MeasurementNodes
{
    public static partial class HallMeasurementScriptExtensions
    {
        /// <summary>
        /// Only pResult appears in the emitted signature. pReport is emitted through its own
        /// BuildCode call inside the body, each report line is appended to it, and it is returned
        /// at the end.
        /// </summary>
        private static void GenerateBuildResistivitySummaryReportSubroutine(IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder)
        {
            // Using nameof for the type means renaming ResistivityMeasurementResult breaks this
            // build instead of silently emitting a stale type name.
            VariableInfo pResult = new VariableInfo("result", nameof(ResistivityMeasurementResult), isByRef: true);
            VariableInfo pReport = new VariableInfo("reportText", "String", isByRef: true);
            scriptBuilder.Subroutines.AppendLine();
            string reportFunctionName = hallNode.ResistivitySummaryReportName;
            scriptBuilder.Subroutines.AppendLine($"Function {reportFunctionName}({pResult.Name} As {pResult.Type}) As String");
            // This raises CurrentIndent for every body line; the matching UnIndent is the one just
            // before End Function.
            scriptBuilder.Indent();

            scriptBuilder.Subroutines.Append(pReport.BuildCode(0, false).Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // The heading is picked now from FullOptimization. The emitted line is itself an
            // interpolated string, which is why $\" appears inside the C# literal.
            scriptBuilder.Subroutines.Append(hallNode.FullOptimization ? $"{pReport.Name} &= $\"<h2>Resistivity Results (Optimized)</h2>\"".Indent(scriptBuilder.CurrentIndent) : $"{pReport.Name} &= $\"<h2>Resistivity Results</h2>\"".Indent(scriptBuilder.CurrentIndent));

            // The six names below pick ResistivityMeasurementResult properties for the overall,
            // Geometry A and Geometry B results, each as a value and a standard error. Bulk
            // samples use ohm-metre properties; sheet samples use ohms-per-square properties.
            // Because they come from nameof, a renamed property fails to compile.
            string strIVector = hallNode.IsBulk ? $"{nameof(ResistivityMeasurementResult.ResistivityAverageInOhmMeters)}" : $"{nameof(ResistivityMeasurementResult.SheetResistivityAverageInOhmsPerSquare)}";
            string strIVectorSd = hallNode.IsBulk ? $"{nameof(ResistivityMeasurementResult.ResistivityStandardErrorInOhmMeters)}" : $"{nameof(ResistivityMeasurementResult.SheetResistivityStandardErrorInOhmsPerSquare)}";

            string strIVectorA = hallNode.IsBulk ? $"{nameof(ResistivityMeasurementResult.GeometryAResistivityAverageInOhmMeters)}" : $"{nameof(ResistivityMeasurementResult.GeometryASheetResistivityAverageInOhmsPerSquare)}";
            string strIVectorASd = hallNode.IsBulk ? $"{nameof(ResistivityMeasurementResult.GeometryAResistivityStandardErrorInOhmMeters)}" : $"{nameof(ResistivityMeasurementResult.GeometryASheetResistivityStandardErrorInOhmsPerSquare)}";

            string strIVectorB = hallNode.IsBulk ? $"{nameof(ResistivityMeasurementResult.GeometryBResistivityAverageInOhmMeters)}" : $"{nameof(ResistivityMeasurementResult.GeometryBSheetResistivityAverageInOhmsPerSquare)}";
            string strIVectorBSd = hallNode.IsBulk ? $"{nameof(ResistivityMeasurementResult.GeometryBResistivityStandardErrorInOhmMeters)}" : $"{nameof(ResistivityMeasurementResult.GeometryBSheetResistivityStandardErrorInOhmsPerSquare)}";

            // The units member is ResistivityUnitsSi or ResistivityUnitsCgs for bulk samples and
            // ResistivitySheetUnits otherwise. The two bulk names are plain literals and are not
            // compiler-checked. Only the bulk, non-SI case gets the " * 100.0" suffix below. It is
            // appended to both the average and the error, so both values scale alike.
            string strResistivityVectorUnits = hallNode.IsBulk ? (hallNode.UseSiUnits ? "ResistivityUnitsSi" : "ResistivityUnitsCgs") : $"{nameof(ResistivityMeasurementResult.ResistivitySheetUnits)}";

            // Multiply resistivity by 100 if using cgs units.
            string strCgsDivision = strResistivityVectorUnits == "ResistivityUnitsCgs" ? " * 100.0" : string.Empty;

            // Setup lines follow, each appended as its own statement so the report reads top to
            // bottom in this order.
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"<strong>Resistivity Setup </strong><br/><br/>\"".Indent(scriptBuilder.CurrentIndent));

            // Excitation current/voltage
            string strExcitationValue = $"{pResult.Name}.Setup.{nameof(ResistivityMeasurementSetup.ExcitationValue)}";
            // The lookup matches a global registered under this node's ScriptFriendlyAddress. If
            // none exists, the emitted calls pass the literal Nothing in place of the contact
            // check results.
            VariableInfo gContactCheck = scriptBuilder.GlobalVariables.FirstOrDefault(gv => gv.Name == $"contactCheckResults_{hallNode.ScriptFriendlyAddress}");
            string strContactCheck = gContactCheck == null ? "Nothing" : gContactCheck.Name;

            // LowResistance mode labels the current as RMS current; other modes use the source
            // current label. The voltage label is the same in both modes.
            var strExcitationType = hallNode.MeasurementMode == HallMeasurementMode.LowResistance ? "\"Excitation RMS current\"" : "\"Excitation source current\"";
            // In C#, "{{{" yields one literal brace followed by a C# hole, so the emitted line
            // carries its own interpolation hole around the ReportHelper call. A lone "{{" gives
            // the brace of an emitted array literal, so labels and units reach the helper as
            // two-element arrays.
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({strContactCheck}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode}, {strExcitationValue}, {{{strExcitationType},\"Excitation source voltage\"}}, {{\"amp\", \"volt\"}})}}\"".Indent(scriptBuilder.CurrentIndent));

            // Sample Blanking time
            string strSampleBlankingTime = $"{pResult.Name}.Setup.{nameof(ResistivityMeasurementSetup.BlankingTimeInSeconds)}.Value";
            // .Value is read from the setup at run time. The 0.0 second argument is the same one
            // passed by the other FormatSimpleWithUnits calls.
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({strSampleBlankingTime}, 0.0, \"sec\", \"Blanking time\")}}\"".Indent(scriptBuilder.CurrentIndent));

            // Sample thickness
            if (hallNode.IsBulk)
            {
                // The thickness is written into the script as a literal number.
                // FormattableString.Invariant keeps the decimal point whatever the culture: 0.0005
                // stays "0.0005", not "0,0005", which would read as two arguments.
                scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({hallNode.SampleThickness}, 0.0, \"meter\", \"Sample thickness\")}}\"").Indent(scriptBuilder.CurrentIndent));
            }

            // Hall bar separation/width
            if (hallNode.IsHallBar)
            {
                // The Hall bar dimensions are likewise emitted as invariant-culture literals, so
                // they must be set on the node before generation.
                scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({hallNode.HallBarSeparation}, 0.0, \"meter\", \"Hall bar separation\")}}\"").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({hallNode.HallBarWidth}, 0.0, \"meter\", \"Hall bar width\")}}\"").Indent(scriptBuilder.CurrentIndent));
            }
           
            // Max number of samples
            string strMaxNumberOfSamples = $"{pResult.Name}.Setup.{nameof(ResistivityMeasurementSetup.MaxNumberOfSamples)}.Value";
            // This appends FormatSimpleInt's returned text directly, without the leading spaces
            // and interpolated wrapper used by the neighbouring lines.
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= {nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleInt)}({strMaxNumberOfSamples}, \"Maximum number of samples\")".Indent(scriptBuilder.CurrentIndent));

            // NPLC Averaging
            string strNPLCAveraging = $"{pResult.Name}.Setup.{nameof(ResistivityMeasurementSetup.Nplc)}";
            // Nplc is passed without .Value, unlike the other setup members read here.
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({strNPLCAveraging}, 0.0, \"NPLC averaging\")}}\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Minimum SNR
            string strMinSnrValue = $"{pResult.Name}.Setup.{nameof(ResistivityMeasurementSetup.MinimumSnr)}.ToString";
            // The switch is on the runtime string form of MinimumSnr. "Default" reports 30
            // labelled as the default, and "Infinity" appends nothing. Any other value reports
            // MinimumSnr.Value. Case bodies take one extra Indent, and the two UnIndent calls
            // before End Select undo both levels.
            scriptBuilder.Subroutines.Append($"Select Case {strMinSnrValue}".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append($"Case Is = \"Default\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}(30, 0, \"Minimum SNR (default)\")}}\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            // This case has no statements, so an infinite minimum SNR produces no report line.
            scriptBuilder.Subroutines.Append($"Case Is = \"Infinity\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"Case Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            string strMinSnr = $"{pResult.Name}.Setup.MinimumSnr.Value";
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({strMinSnr}, 0, \"Minimum SNR\")}}\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"End Select".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Excitation range
            string strExcitationRange = $"{pResult.Name}.Setup.{nameof(ResistivityMeasurementSetup.ExcitationMeasurementRange)}.Value";
            // The same helper and arguments as the excitation value are used here, with the
            // excitation range in place of the value.
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({strContactCheck}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode}, {strExcitationRange}, {{\"Excitation current range\",\"Excitation voltage range\"}}, {{\"amp\", \"volt\"}})}}\"".Indent(scriptBuilder.CurrentIndent));

            // Measurement range
            string strMesurementtRange = $"{pResult.Name}.Setup.{nameof(ResistivityMeasurementSetup.MeasurementRange)}.Value";
            // The label and unit arrays are in the opposite order to the excitation ones: voltage
            // and volt come first.
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({strContactCheck}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode}, {strMesurementtRange}, {{\"Voltage measurement range\",\"Current measurement range\"}}, {{\"volt\", \"amp\"}})}}\"".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // The results section opens here. Its values are read from the result itself rather
            // than from Setup.
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"<br/><strong>Resistivity Results</strong> <br/><br/>\"".Indent(scriptBuilder.CurrentIndent));

            // For a bulk sample in CGS this emits FormatUnits(result.ResistivityAverageInOhmMeters
            // * 100.0, result.ResistivityStandardErrorInOhmMeters * 100.0,
            // result.ResistivityUnitsCgs, "Resistivity") inside an interpolation hole.
            string strDetails1 = $"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({pResult.Name}.{strIVector}{strCgsDivision}, {pResult.Name}.{strIVectorSd}{strCgsDivision}, {pResult.Name}.{strResistivityVectorUnits}, \"Resistivity\")}}\"";
            scriptBuilder.Subroutines.Append(strDetails1.Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            
            // SNR
            string strSnr = $"{pResult.Name}.ResistivitySnr";
            // The NaN test runs when the script runs, so an SNR that was not computed leaves no
            // line rather than printing NaN.
            scriptBuilder.Subroutines.Append($"If Not Double.IsNaN({strSnr}) Then".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({strSnr}, 0, \"Resistivity SNR\")}}\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"End If".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Number of samples
            string strNumberOfSamples = $"{pResult.Name}.NumberOfSamples";
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({strNumberOfSamples}, 0, \"Actual number of samples\")}}\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Average measured current
            if (hallNode.MeasurementMode == HallMeasurementMode.HighResistance)
            {
                // This line is emitted only for HighResistance mode; the mode is fixed when the
                // script is generated.
                string strMsc = $"{pResult.Name}.AverageMeasuredCurrent";
                scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({strMsc}, 0, \"amp\",\"Average measured current\")}}\"".Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();
            }

            // Geometry A results

            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"<br><B>    Geometry A Results </B><br><br>\"".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            // strDetails1 is reused with the Geometry A names. The CGS suffix and units member are
            // the same as for the overall result.
            strDetails1 = $"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({pResult.Name}.{strIVectorA}{strCgsDivision}, {pResult.Name}.{strIVectorASd}{strCgsDivision}, {pResult.Name}.{strResistivityVectorUnits}, \"Resistivity\")}}\"";
            scriptBuilder.Subroutines.Append(strDetails1.Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // The F value lines are emitted only for samples that are not Hall bars. Hall bar
            // reports have no F value lines at all.
            if (!hallNode.IsHallBar)
            {
                string strFValueA = $"{pResult.Name}.GeometryAFValueAverage";
                scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({strFValueA}, 0, \"Geometry A F value\")}}\"".Indent(scriptBuilder.CurrentIndent));
            }

            scriptBuilder.Subroutines.AppendLine();

            // Geometry B results
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"<br><B>    Geometry B Results </B><br><br>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            strDetails1 = $"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({pResult.Name}.{strIVectorB}{strCgsDivision}, {pResult.Name}.{strIVectorBSd}{strCgsDivision}, {pResult.Name}.{strResistivityVectorUnits}, \"Resistivity\")}}\"";
            scriptBuilder.Subroutines.Append(strDetails1.Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            if (!hallNode.IsHallBar)
            {
                string strFValueB = $"{pResult.Name}.GeometryBFValueAverage";
                // The F value line and the Hall bar branch below both finish with the same break
                // markup. The status lines therefore start on a fresh line either way.
                scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({strFValueB}, 0, \"Geometry B F value\")}}</br/>\"".Indent(scriptBuilder.CurrentIndent));
            }
            else
            {
                scriptBuilder.Subroutines.Append($"{pReport.Name} &= \"</br/>\"".Indent(scriptBuilder.CurrentIndent));
            }
            scriptBuilder.Subroutines.AppendLine();

            // Results statuses

            // Voltage Overflow 
            string strVoltageOverflow = $"{pResult.Name}.VoltageOverload";
            // Each status is passed to AddResultStatus as a result property expression plus its
            // report label.
            hallNode.AddResultStatus(scriptBuilder, pReport, strVoltageOverflow, "Voltage overload");
            scriptBuilder.Subroutines.AppendLine();

            // Current Overflow 
            string strCurrentOverflow = $"{pResult.Name}.CurrentOverload";
            hallNode.AddResultStatus(scriptBuilder, pReport, strCurrentOverflow, "Current overload");
            scriptBuilder.Subroutines.AppendLine();

            // Compliance
            string strCompliance = $"{pResult.Name}.InCompliance";
            hallNode.AddResultStatus(scriptBuilder, pReport, strCompliance, "Compliance");
            scriptBuilder.Subroutines.AppendLine();

            // FValue < 0.95
            string strFValue = $"{pResult.Name}.FValueLessThanPoint95";
            var strReportLabel = "F value < 0.95";
            // The F value status is written inline. A span opens red when FValueLessThanPoint95 is
            // true and black otherwise, and it is closed after the value. Doubled quotes inside
            // the emitted string become single quotes in the HTML, for example <span
            // style="color:red;">.
            scriptBuilder.Subroutines.Append($"If {strFValue} Then".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"<span style=\"\"color:red;\"\">\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"<span style=\"\"color:black;\"\">\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"End If".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // The label is padded to 30 characters so the values line up with the other padded
            // rows. The flag is interpolated as-is.
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{\"{strReportLabel}\".PadRight(30)}} {{{strFValue}}}</span><br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Inconsistent geometry
            string strInconsistentGeometries = $"{pResult.Name}.InconsistentGeometries";
            hallNode.AddResultStatus(scriptBuilder, pReport, strInconsistentGeometries, "Inconsistent geometries");
            scriptBuilder.Subroutines.AppendLine();

            // Negative resistivity
            string strNegativeResistivity = $"{pResult.Name}.NegativeResistivity";
            hallNode.AddResultStatus(scriptBuilder, pReport, strNegativeResistivity, "Negative resistivity");
            // Two breaks separate the status block from the timing lines.
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"<br/><br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Start and End times
            string strStartTime = $"{pResult.Name}.StartTime";
            // The start and end times use the default interpolation format of the emitted script.
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{\"Start\".PadRight(30)}} {{{strStartTime}}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
            string strEndTime = $"{pResult.Name}.EndTime";
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{\"End\".PadRight(30)}} {{{strEndTime}}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Duration time
            string strDurationTime = $"{pResult.Name}.{nameof(ResistivityMeasurementResult.DurationInSeconds)}";
            // Durations over 3600 seconds include hours. For example, 4000 s gives 01:06:40.000,
            // while 95.5 s gives 01:35.500. The C# "\\:" emits "\:", which TimeSpan custom formats
            // need in order to treat colons and dots as literals.
            scriptBuilder.Subroutines.Append($"If {strDurationTime} > 3600 Then".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({strDurationTime}).ToString(\"hh\\:mm\\:ss\\.fff\")}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append($"{pReport.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({strDurationTime}).ToString(\"mm\\:ss\\.fff\")}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"End If".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // The accumulated report is returned, and the emitted function ends here.
            scriptBuilder.Subroutines.Append($"return {pReport.Name}".Indent(scriptBuilder.CurrentIndent));
            
            // This UnIndent pairs with the Indent after the function header.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"End Function".Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Builds text from the builder's loops, taken in the reverse of the order Loops enumerates
        /// them. Each loop with results columns adds its description (the short one when
        /// buildShortString is set) and a brace-wrapped variable name from its first column. For
        /// two such loops with descriptions D1 and D2, the result is " D1 {v1}, D2 {v2}". The
        /// braces are literal, so inside an emitted interpolated string each one reads that
        /// variable.
        /// </summary>
        private static string BuildLoopScriptVariableString(IScriptBuilder scriptBuilder, bool buildShortString)
        {
            var nestedLoops = scriptBuilder.Loops.Reverse().ToList();
            string loopString = string.Empty;
            string seperator = " ";
            foreach (var loop in nestedLoops)
            {
                // Skipped loops do not consume the separator, so the first included loop still
                // gets the leading space. If no loop has columns, the result is an empty string.
                if (loop.ResultsColumns.Count == 0) continue;
                string loopDescription = buildShortString ? loop.ShortLoopDescription : loop.LoopDescription;
                loopString = $"{loopString}{seperator}{loopDescription} {{{NodeExtensions.ColumnNameToVariableName(loop.ResultsColumns[0].Name)}}}";
                seperator = ", ";
            }
            return loopString;
        }
    }

}
