/*
 * Generates, as text, a script subroutine that records one step of a magnetic-field loop. It
 * writes a signature whose parameters depend on the enabled measurements. The body creates and
 * shows a "Field Loop Results" tab with its charts only while the tab is Nothing, can rename the
 * collected chart series, and adds one table row built from the resistivity result, the Hall
 * result, or both. Each piece of output goes into scriptBuilder.Subroutines at the builder's
 * current indent, so every Indent call must be matched by an UnIndent before "End Sub" is written.
 */
using System;
using System.Text;
using PrisaDex.MCSPlatform.Sequence;
using PrisaDex.MCSPlatform.Sequence.Interfaces;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        /// <summary>
        /// Writes one whole Sub … End Sub block and returns the builder to the indent it started
        /// at. The VariableInfo arguments are used only for their Name and Type when building the
        /// generated text. It throws InvalidOperationException for DcHallOptimized and
        /// ArgumentOutOfRangeException for an unknown mode whenever Hall is enabled.
        /// </summary>
        private void GenerateUpdateFieldLoopResultsSubroutine(
            IScriptBuilder scriptBuilder,
            string loopVarSignatureWithField,
            string loopVarParamsWithField,
            string loopVarParamsWithoutField,
            ScriptGenerator.VariableInfo fieldLoopResults,
            ScriptGenerator.VariableInfo resistivityResult,
            ScriptGenerator.VariableInfo fastHallResult,
            ScriptGenerator.VariableInfo dcHallResult)
        {
            // The blank line separates this Sub from whatever text is already in the subroutines
            // buffer.
            scriptBuilder.Subroutines.AppendLine();
            // This describes only the Boolean parameter of the generated Sub; no separate
            // declaration of it is written.
            var incrementSeries = new ScriptGenerator.VariableInfo("incrementSeries", "Boolean", isLocalVar: true);
            StringBuilder signatureBuilder = new StringBuilder();
            signatureBuilder.Append($"Sub {UpdateFieldLoopResultsSubroutineName}(");
            // The separator stays empty until the first parameter is written and is then set to ",
            // ", so the list never starts with a comma.
            string sep = string.Empty;
            if (EnableResistivity)
            {
                signatureBuilder.Append($"{sep}{resistivityResult.Name} As {resistivityResult.Type}");
                sep = ", ";
            }

            if (EnableHall)
            {
                // The signature takes exactly one Hall result, chosen by mode. DcHallOptimized is
                // rejected here, so that mode throws before any signature text is written.
                switch (SelectedHallSampleMode)
                {
                    case HallSampleMode.FastHall:
                        signatureBuilder.Append($"{sep}{fastHallResult.Name} As {fastHallResult.Type}");
                        break;
                    case HallSampleMode.DcHall:
                    case HallSampleMode.DcHallNoReversal:
                        signatureBuilder.Append($"{sep}{dcHallResult.Name} As {dcHallResult.Type}");
                        break;
                    case HallSampleMode.DcHallOptimized:
                        throw new InvalidOperationException($"Invalid operation for HallSampleMode = {SelectedHallSampleMode}");
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                sep = ", ";
            }

            // The Boolean flag is always part of the signature. With both measurements on in
            // FastHall mode, the result reads "Sub <name>(<res> As <type>, <fast> As <type>,
            // incrementSeries As Boolean, <loop vars>)".
            signatureBuilder.Append($"{sep}{incrementSeries.Name} As {incrementSeries.Type}");
            // Loop-variable parameters are added only when the caller supplies some.
            if (loopVarSignatureWithField != string.Empty)
            {
                signatureBuilder.Append($"{sep}{loopVarSignatureWithField}");
            }
            signatureBuilder.Append(")");
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(signatureBuilder.ToString(), scriptBuilder.CurrentIndent));
            // This indents the Sub body one level; the matching UnIndent comes just before "End
            // Sub".
            scriptBuilder.Indent();
            var chartSeriesList = new ScriptGenerator.VariableInfo("chartSeriesList", "List(Of ChartSeries)", isLocalVar: true);
            // In the generated script this list is declared Static, so it keeps its ChartSeries
            // across calls. That lets later calls increment the series gathered on the first call.
            scriptBuilder.Subroutines.Append(
                ScriptGenerator.ScriptHelpers.Indent($"Static {chartSeriesList.Name} As New {chartSeriesList.Type}", scriptBuilder.CurrentIndent));
            var fieldLoopResultsTab = new ScriptGenerator.VariableInfo("fieldLoopResultsTab", "ResultsTab", isLocalVar: true);
            scriptBuilder.Subroutines.AppendLine(fieldLoopResultsTab.BuildCode(scriptBuilder.CurrentIndent, withVal: true));
            // The tab, table and charts are created inside this generated If, so the script builds
            // them only while the tab variable is Nothing.
            scriptBuilder.Subroutines.Append(
                ScriptGenerator.ScriptHelpers.Indent($"If {fieldLoopResultsTab.Name} Is Nothing Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            var fieldLoopResultsTable = new ScriptGenerator.VariableInfo("fieldLoopResultsTable", "Table", isLocalVar: true);
            scriptBuilder.Subroutines.Append(fieldLoopResultsTable.BuildCode(scriptBuilder.CurrentIndent));
            // The table is built from the field-loop results variable, placed on a new tab titled
            // "Field Loop Results", and shown.
            scriptBuilder.Subroutines.AppendLine(
                ScriptGenerator.ScriptHelpers.Indent($"{fieldLoopResultsTable.Name} = Script.CreateTable({fieldLoopResults.Name})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(
                ScriptGenerator.ScriptHelpers.Indent($"{fieldLoopResultsTab.Name} = Script.CreateResultsTab(\"Field Loop Results\", 1, 1)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(
                ScriptGenerator.ScriptHelpers.Indent($"{fieldLoopResultsTab.Name}.Add({fieldLoopResultsTable.Name})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine(
                    ScriptGenerator.ScriptHelpers.Indent($"{fieldLoopResultsTab.Name}.Show()", scriptBuilder.CurrentIndent));

            // These numbers are passed as the first two arguments of each chart call, and chart1
            // is always the first. They stay zero when no branch matches, for example when only
            // resistivity is enabled and RunResistivityInLoop is off.
            int chart1 = 0, chart2 = 0, chart3 = 0, chart4 = 0, chart5 = 0, chart6 = 0;
            if (EnableHall && EnableResistivity)
            {
                // With both measurements enabled, the resistivity chart is called with (14, 12),
                // the mobility chart with (14, 8), and the Hall voltage chart with (14, 13).
                chart1 = 14; chart2 = 13; chart3 = 12; chart4 = 11; chart5 = 10; chart6 = 8;
            }
            else if (!EnableHall && EnableResistivity && RunResistivityInLoop)
            {
                // In this configuration only the resistivity chart can be emitted, because every
                // other chart needs Hall enabled. Only chart1 and chart3 are therefore used.
                chart1 = 8; chart2 = 0; chart3 = 7; chart4 = 0; chart5 = 0; chart6 = 0;
            }
            else if (EnableHall && !EnableResistivity)
            {
                // With Hall only, the resistivity and mobility charts are never emitted, so the
                // zero chart3 and chart6 values are not used.
                chart1 = 11; chart2 = 10; chart3 = 0; chart4 = 9; chart5 = 8; chart6 = 0;
            }

            // Loop parameters "a, b" become ", a, b", which is appended after the series list
            // argument. Empty or null input adds nothing, and the call ends at the list.
            var loopVarParams = string.IsNullOrEmpty(loopVarParamsWithoutField) ? string.Empty : $", {loopVarParamsWithoutField}";

            // Bulk and sheet mode pass the same arguments to each chart call and differ only in
            // the chart titles. Sheet titles carry a "Sheet" prefix.
            if (IsBulk)
            {
                if (PlotFieldVsResistivity && EnableResistivity)
                {
                    scriptBuilder.Subroutines.Append(
                        ScriptGenerator.ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}({chart1}, {chart3}, \"Resistivity vs. Field\", {chartSeriesList.Name}{loopVarParams})",
                            scriptBuilder.CurrentIndent));
                }
                if (PlotFieldVsHallCoefficient && EnableHall)
                {
                    scriptBuilder.Subroutines.Append(
                        ScriptGenerator.ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}({chart1}, {chart4}, \"Hall Coefficient vs. Field\", {chartSeriesList.Name}{loopVarParams})",
                            scriptBuilder.CurrentIndent));
                }
                if (PlotFieldVsCarrierConcentration && EnableHall)
                {
                    scriptBuilder.Subroutines.Append(
                        ScriptGenerator.ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}({chart1}, {chart5}, \"Carrier Concentration vs. Field\", {chartSeriesList.Name}{loopVarParams})",
                            scriptBuilder.CurrentIndent));
                }
            }
            else
            {
                if (PlotFieldVsResistivity && EnableResistivity)
                {
                    scriptBuilder.Subroutines.Append(
                        ScriptGenerator.ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}({chart1}, {chart3}, \"Sheet Resistivity vs. Field\", {chartSeriesList.Name}{loopVarParams})",
                            scriptBuilder.CurrentIndent));
                }
                if (PlotFieldVsHallCoefficient && EnableHall)
                {
                    scriptBuilder.Subroutines.Append(
                        ScriptGenerator.ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}({chart1}, {chart4}, \"Sheet Hall Coefficient vs. Field\", {chartSeriesList.Name}{loopVarParams})",
                            scriptBuilder.CurrentIndent));
                }
                if (PlotFieldVsCarrierConcentration && EnableHall)
                {
                    scriptBuilder.Subroutines.Append(
                        ScriptGenerator.ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}({chart1}, {chart5}, \"Sheet Carrier Concentration vs. Field\", {chartSeriesList.Name}{loopVarParams})",
                            scriptBuilder.CurrentIndent));
                }
            }
            // The mobility chart needs both measurements and has the same title in bulk and sheet
            // mode.
            if (PlotFieldVsMobility && EnableResistivity && EnableHall)
            {
                scriptBuilder.Subroutines.Append(
                    ScriptGenerator.ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}({chart1}, {chart6}, \"Mobility vs. Field\", {chartSeriesList.Name}{loopVarParams})",
                        scriptBuilder.CurrentIndent));
            }
            // The Hall voltage chart is the only one whose second argument is chart2.
            if (PlotFieldVsHallVoltage && EnableHall)
            {
                scriptBuilder.Subroutines.Append(
                    ScriptGenerator.ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}({chart1}, {chart2}, \"Hall Voltage vs. Field\", {chartSeriesList.Name}{loopVarParams})",
                        scriptBuilder.CurrentIndent));
            }
            // This closes the "Is Nothing" block that holds the chart calls, so the charts are
            // added only on calls where the tab was still Nothing.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine(ScriptGenerator.ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));

            var series = new ScriptGenerator.VariableInfo("series", "ChartSeries", isLocalVar: true);
            // The series name is placed inside a $"..." string in the generated script, so any
            // braces it contains are evaluated there when the script runs.
            string seriesName = GenerateFieldLoopResultsChartSeriesName(scriptBuilder);
            // Whenever the caller passes True, every series in the static list is incremented with
            // the generated name, on every such call.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent($"If {incrementSeries.Name} Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(
                ScriptGenerator.ScriptHelpers.Indent($"For Each {series.Name} As {series.Type} In {chartSeriesList.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(
                ScriptGenerator.ScriptHelpers.Indent($"{series.Name}.Increment($\"{seriesName}\")", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent("Next", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine(ScriptGenerator.ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));

            // With non-SI units the factor is 100. For example, a bulk resistivity of 0.02 Ω·m
            // becomes 2 (Ω·cm), a bulk Hall coefficient is multiplied by 100^3 = 1,000,000, and a
            // bulk carrier concentration is divided by 1,000,000. Sheet quantities use 100^2
            // instead.
            var factor = UseSiUnits
                ? new ScriptGenerator.VariableInfo("factor", "Integer", "1", isLocalVar: true)
                : new ScriptGenerator.VariableInfo("factor", "Integer", "100", isLocalVar: true);
            // The factor declaration is emitted in every configuration, even when the row written
            // afterwards does not use it.
            scriptBuilder.Subroutines.Append(factor.BuildCode(scriptBuilder.CurrentIndent));

            // This buffer collects the text of a single AddRow call in the branches that build the
            // row inline.
            var tableResults = new StringBuilder();

            // This branch needs a non-null resistivity result. If both measurements are enabled
            // but resistivityResult is null, none of the three branches matches and no row-writing
            // code is emitted.
            if (EnableResistivity && resistivityResult != null && EnableHall)
            {
                // Every AddRow ends with the absolute loop-field value, so each row branch
                // declares it first.
                scriptBuilder.Subroutines.AppendLine(LoopFieldAbsoluteValue.BuildCode(scriptBuilder.CurrentIndent));
                switch (SelectedHallSampleMode)
                {
                    case HallSampleMode.FastHall:
                        // With FullOptimization, the generated script checks at run time whether
                        // the Hall result is Nothing. It writes a resistivity-only row in that
                        // case and the combined row otherwise. Without FullOptimization, the
                        // combined row is written unconditionally.
                        if (FullOptimization)
                        {
                            scriptBuilder.Subroutines.Append(
                                ScriptGenerator.ScriptHelpers.Indent($"If {fastHallResult.Name} Is Nothing Then", scriptBuilder.CurrentIndent));
                            scriptBuilder.Indent();
                            GenerateUpdateFieldLoopResultsTableCallWithNoHallResults(scriptBuilder, loopVarParamsWithField, factor, fieldLoopResults, resistivityResult);
                            scriptBuilder.UnIndent();
                            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent("Else", scriptBuilder.CurrentIndent));
                            scriptBuilder.Indent();
                            GenerateUpdateFieldLoopResultsTableCallForResistivityAndFastHall(scriptBuilder, loopVarParamsWithField, factor, fieldLoopResults, resistivityResult, fastHallResult);
                            scriptBuilder.UnIndent();
                            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
                        }
                        else
                        {
                            GenerateUpdateFieldLoopResultsTableCallForResistivityAndFastHall(scriptBuilder, loopVarParamsWithField, factor, fieldLoopResults, resistivityResult, fastHallResult);
                        }
                        break;
                    // Both DC modes follow the FastHall layout, using the DC Hall result variable.
                    case HallSampleMode.DcHall:
                    case HallSampleMode.DcHallNoReversal:
                        if (FullOptimization)
                        {
                            scriptBuilder.Subroutines.Append(
                                ScriptGenerator.ScriptHelpers.Indent($"If {dcHallResult.Name} Is Nothing Then", scriptBuilder.CurrentIndent));
                            scriptBuilder.Indent();
                            GenerateUpdateFieldLoopResultsTableCallWithNoHallResults(scriptBuilder, loopVarParamsWithField, factor, fieldLoopResults, resistivityResult);
                            scriptBuilder.UnIndent();
                            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent("Else", scriptBuilder.CurrentIndent));
                            scriptBuilder.Indent();
                            GenerateUpdateFieldLoopResultsTableCallForResistivityAndDcHall(scriptBuilder, loopVarParamsWithField, factor, fieldLoopResults, resistivityResult, dcHallResult);
                            scriptBuilder.UnIndent();
                            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
                        }
                        else
                        {
                            GenerateUpdateFieldLoopResultsTableCallForResistivityAndDcHall(scriptBuilder, loopVarParamsWithField, factor, fieldLoopResults, resistivityResult, dcHallResult);
                        }
                        break;
                    case HallSampleMode.DcHallOptimized:
                        throw new InvalidOperationException($"Invalid operation for HallSampleMode = {SelectedHallSampleMode}");
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            else if (!EnableHall && RunResistivityInLoop && resistivityResult != null)
            {
                scriptBuilder.Subroutines.AppendLine(LoopFieldAbsoluteValue.BuildCode(scriptBuilder.CurrentIndent));

                tableResults.Clear();
                // Row order is: loop variables with field, resistivity, measurement range,
                // excitation, voltage overload, current overload, compliance flag, and absolute
                // field.
                tableResults.Append($"{fieldLoopResults.Name}.AddRow({loopVarParamsWithField}, ");
                // Bulk resistivity in Ω·m is scaled by the factor. Sheet resistivity in ohms per
                // square is written unscaled.
                tableResults.Append(IsBulk
                    ? $"{resistivityResult.Name}.ResistivityAverageInOhmMeters * {factor.Name}, "
                    : $"{resistivityResult.Name}.SheetResistivityAverageInOhmsPerSquare, ");
                tableResults.Append($"{resistivityResult.Name}.Setup.MeasurementRange.Value, ");
                tableResults.Append($"{resistivityResult.Name}.Setup.ExcitationValue, ");
                tableResults.Append($"{resistivityResult.Name}.VoltageOverload, ");
                tableResults.Append($"{resistivityResult.Name}.CurrentOverload, ");
                tableResults.Append($"{resistivityResult.Name}.InCompliance, ");
                tableResults.Append($"{LoopFieldAbsoluteValue.Name})");

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(tableResults.ToString(), scriptBuilder.CurrentIndent));
            }
            else if (!EnableResistivity && EnableHall)
            {
                scriptBuilder.Subroutines.AppendLine(LoopFieldAbsoluteValue.BuildCode(scriptBuilder.CurrentIndent));
                // The Hall-only row has the same column order for FastHall and DC modes; only the
                // source variable differs.
                switch (SelectedHallSampleMode)
                {
                    case HallSampleMode.FastHall:
                        tableResults.Clear();
                        // Row order is: loop variables, Hall voltage, Hall coefficient, carrier
                        // concentration, carrier type, range, excitation, overload flags,
                        // compliance flag, and absolute field.
                        tableResults.Append($"{fieldLoopResults.Name}.AddRow({loopVarParamsWithField}, ");
                        tableResults.Append($"{fastHallResult.Name}.HallVoltageAverageInVolts, ");
                        if (IsBulk)
                        {
                            // Here ^ is exponentiation in the generated script, not C# XOR. With
                            // factor 100, the Hall coefficient in m³/C is multiplied by 1,000,000
                            // and the carrier concentration is divided by 1,000,000.
                            tableResults.Append($"{fastHallResult.Name}.HallCoefficientAverageInMetersCubedPerCoulomb * {factor.Name}^3, ");
                            tableResults.Append($"{fastHallResult.Name}.CarrierConcentrationAveragePerMetersCubed / {factor.Name}^3, ");
                        }
                        else
                        {
                            // Sheet values use the square of the factor. With factor 100, the
                            // sheet Hall coefficient is multiplied by 10,000 and the sheet carrier
                            // concentration is divided by 10,000.
                            tableResults.Append($"{fastHallResult.Name}.SheetHallCoefficientAverageInMetersSquaredPerCoulomb * {factor.Name}^2, ");
                            tableResults.Append($"{fastHallResult.Name}.SheetCarrierConcentrationAveragePerMetersSquared / {factor.Name}^2, ");
                        }
                        tableResults.Append($"{fastHallResult.Name}.CarrierType, ");
                        tableResults.Append($"{fastHallResult.Name}.Setup.MeasurementRange.Value, ");
                        tableResults.Append($"{fastHallResult.Name}.Setup.ExcitationValue, ");
                        tableResults.Append($"{fastHallResult.Name}.VoltageOverload, ");
                        tableResults.Append($"{fastHallResult.Name}.CurrentOverload, ");
                        tableResults.Append($"{fastHallResult.Name}.InCompliance, ");
                        tableResults.Append($"{LoopFieldAbsoluteValue.Name})");
                        scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(tableResults.ToString(), scriptBuilder.CurrentIndent));
                        break;
                    case HallSampleMode.DcHall:
                    case HallSampleMode.DcHallNoReversal:
                    case HallSampleMode.DcHallOptimized:
                        tableResults.Clear();
                        // This builds the same column list as the FastHall case, drawing every
                        // value from the DC Hall result.
                        tableResults.Append($"{fieldLoopResults.Name}.AddRow({loopVarParamsWithField}, ");
                        tableResults.Append($"{dcHallResult.Name}.HallVoltageAverageInVolts, ");
                        if (IsBulk)
                        {
                            tableResults.Append($"{dcHallResult.Name}.HallCoefficientAverageInMetersCubedPerCoulomb * {factor.Name}^3, ");
                            tableResults.Append($"{dcHallResult.Name}.CarrierConcentrationAveragePerMetersCubed / {factor.Name}^3, ");
                        }
                        else
                        {
                            tableResults.Append($"{dcHallResult.Name}.SheetHallCoefficientAverageInMetersSquaredPerCoulomb * {factor.Name}^2, ");
                            tableResults.Append($"{dcHallResult.Name}.SheetCarrierConcentrationAveragePerMetersSquared / {factor.Name}^2, ");
                        }
                        tableResults.Append($"{dcHallResult.Name}.CarrierType, ");
                        tableResults.Append($"{dcHallResult.Name}.Setup.MeasurementRange.Value, ");
                        tableResults.Append($"{dcHallResult.Name}.Setup.ExcitationValue, ");
                        tableResults.Append($"{dcHallResult.Name}.VoltageOverload, ");
                        tableResults.Append($"{dcHallResult.Name}.CurrentOverload, ");
                        tableResults.Append($"{dcHallResult.Name}.InCompliance, ");
                        tableResults.Append($"{LoopFieldAbsoluteValue.Name})");
                        scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(tableResults.ToString(), scriptBuilder.CurrentIndent));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // This undoes the body indent added after the signature, so "End Sub" lines up with
            // the "Sub" line.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent("End Sub", scriptBuilder.CurrentIndent));
        }
    }
}
