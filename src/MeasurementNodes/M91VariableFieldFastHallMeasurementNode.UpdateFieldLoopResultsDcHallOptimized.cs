/*
 * Generates, as script text, the subroutine that records one field-loop data point in DC Hall
 * optimized mode, plus the call that writes that point into a results table. On a call where its
 * tab variable is unset, the generated subroutine builds a results tab of three tables and a set
 * of field-dependent charts. It then optionally advances every chart series and uses the loop
 * counter to decide whether the point belongs to the first or second half of the field list.
 * First-half points go to the positive-field table. Second-half points go to the negative-field
 * table and then trigger averaging. Both methods emit nothing unless RunDcHallOptimized is set,
 * and both depend on the builder's indent level matching the blocks they write.
 */
using PrisaDex.MCSPlatform.Sequence;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Model for M91 Variable-Field Fast Hall measurement node.
    /// </summary>
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        #region Private Methods

        /// <summary>
        /// Generates the script subroutine that adds a data point to the loop results data structure in DC Hall Optimized or Full Optimized execution mode.
        /// </summary>
        /// <param name="scriptBuilder">The script builder object to add the subroutine to.</param>
        private void GenerateUpdateFieldLoopResultsForDcHallOptimizedSubroutine(
            IScriptBuilder scriptBuilder,
            string loopVarSignatureWithField,
            string loopVarParamsWithField,
            string loopVarParamsWithoutField,
            VariableInfo fieldLoopResults,
            VariableInfo fieldLoopResultsBp,
            VariableInfo fieldLoopResultsBm,
            VariableInfo resistivityResult,
            VariableInfo dcHallResult)
        {
            // When DC Hall optimized mode is off, nothing is written, so the script contains no
            // definition under UpdateFieldLoopResultsSubroutineName from this method.
            if (!RunDcHallOptimized)
            {
                return;
            }
            // Separates the new subroutine from text already in the subroutine buffer.
            scriptBuilder.Subroutines.AppendLine();

            // These three parameters exist only in the generated script; they are described here
            // so the signature and the body use the same names and types.
            VariableInfo incrementSeries = new VariableInfo("incrementSeries", "Boolean", isNonEditable: true);
            VariableInfo fieldValues = new VariableInfo("fieldValues", "List(Of Double)", isNonEditable: true);
            VariableInfo loopCounter = new VariableInfo("loopCounter", "Integer", isNonEditable: true);

            #region subroutine signature
            // subroutine signature
            string subroutineName = UpdateFieldLoopResultsSubroutineName;
            var signature = new StringBuilder();
            // Callers of the generated subroutine must pass arguments in this order: resistivity
            // result, DC Hall result, increment flag, field list, loop counter, then any outer
            // loop variables.
            signature.Append($"Sub {subroutineName}(");
            signature.Append($"{resistivityResult.Name} As {resistivityResult.Type}");
            signature.Append($", {dcHallResult.Name} As {dcHallResult.Type}");
            signature.Append($", {incrementSeries.Name} As {incrementSeries.Type}");
            signature.Append($", {fieldValues.Name} As {fieldValues.Type}");
            signature.Append($", {loopCounter.Name} As {loopCounter.Type}");

            // Outer loop variables are appended only when the signature text is not empty, so a
            // measurement without them gets no trailing comma.
            if (loopVarSignatureWithField != string.Empty)
                signature.Append($", {loopVarSignatureWithField}");

            signature.Append(")");

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(signature.ToString(), scriptBuilder.CurrentIndent));
            // Each Indent must be matched by an UnIndent before End Sub, because every emitted
            // line reads CurrentIndent at the moment it is appended, and a mismatch shifts all
            // later lines.
            scriptBuilder.Indent();
            #endregion subroutine signature

            #region create field loop results tab if needed
            // create the results tab if necessary

            VariableInfo chartSeriesList = new VariableInfo("chartSeriesList", "List(Of ChartSeries)", isNonEditable: true);
            // Static keeps the series list alive across calls of the generated subroutine, so the
            // list handed to each chart call below is the same one the increment loop walks on
            // later calls.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Static {chartSeriesList.Name} As New {chartSeriesList.Type}", scriptBuilder.CurrentIndent));

            var fieldLoopResultsTab = new VariableInfo("fieldLoopResultsTab", "ResultsTab", isNonEditable: true);
            scriptBuilder.Subroutines.AppendLine(fieldLoopResultsTab.BuildCode(scriptBuilder.CurrentIndent, true));

            // The tables, tab and charts are created only while the tab variable is Nothing; once
            // it holds a tab, this whole block is skipped and only the series and table updates
            // run.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If {fieldLoopResultsTab.Name} Is Nothing Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            var fieldLoopResultsTableBp = new VariableInfo("fieldLoopResultsTableBp", "Table", isNonEditable: true);
            scriptBuilder.Subroutines.Append(fieldLoopResultsTableBp.BuildCode(scriptBuilder.CurrentIndent, false));
            // Each table is bound to one of the result structures passed in: positive-field here,
            // then negative-field and field-reversed.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{fieldLoopResultsTableBp.Name} = Script.CreateTable({fieldLoopResultsBp.Name})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{fieldLoopResultsTableBp.Name}.Title = \"Positive-field Results\"", scriptBuilder.CurrentIndent));

            var fieldLoopResultsTableBm = new VariableInfo("fieldLoopResultsTableBm", "Table", isNonEditable: true);
            scriptBuilder.Subroutines.Append(fieldLoopResultsTableBm.BuildCode(scriptBuilder.CurrentIndent, false));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{fieldLoopResultsTableBm.Name} = Script.CreateTable({fieldLoopResultsBm.Name})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{fieldLoopResultsTableBm.Name}.Title = \"Negative-field Results\"", scriptBuilder.CurrentIndent));

            var fieldLoopResultsTable = new VariableInfo("fieldLoopResultsTable", "Table", isNonEditable: true);
            scriptBuilder.Subroutines.Append(fieldLoopResultsTable.BuildCode(scriptBuilder.CurrentIndent, false));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{fieldLoopResultsTable.Name} = Script.CreateTable({fieldLoopResults.Name})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{fieldLoopResultsTable.Name}.Title = \"Field-reversed Results\"", scriptBuilder.CurrentIndent));

            // The tab is created with arguments 1 and 3, and the three tables are added at
            // positions (0,0), (0,1) and (0,2) in positive, negative, reversed order before the
            // tab is shown.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{fieldLoopResultsTab.Name} = Script.CreateResultsTab(\"Field Loop Results\", 1, 3)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{fieldLoopResultsTab.Name}.Add({fieldLoopResultsTableBp.Name}, 0, 0)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{fieldLoopResultsTab.Name}.Add({fieldLoopResultsTableBm.Name}, 0, 1)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{fieldLoopResultsTab.Name}.Add({fieldLoopResultsTable.Name}, 0, 2)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{fieldLoopResultsTab.Name}.Show()", scriptBuilder.CurrentIndent));



            // Adds a leading comma only when there are loop parameters without the field, so each
            // chart call stays well formed when there are none; for example "a, b" becomes ", a,
            // b" and an empty value stays empty.
            string sptrLoopVarParamsWithoutField = string.IsNullOrEmpty(loopVarParamsWithoutField) ? string.Empty : $", {loopVarParamsWithoutField}";
            // Bulk samples get volume quantity titles and other samples get sheet quantity titles;
            // the numeric arguments are identical in both branches.
            if (IsBulk)
            {
                // Each chart is emitted only when its plot option is on and the measurement it
                // depends on is enabled; the resistivity chart needs EnableResistivity, while the
                // Hall coefficient and carrier concentration charts need EnableHall.
                if (PlotFieldVsResistivity && EnableResistivity)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}(14, 12, \"Resistivity vs. Field\", {chartSeriesList.Name}{sptrLoopVarParamsWithoutField})", scriptBuilder.CurrentIndent));
                }
                if (PlotFieldVsHallCoefficient && EnableHall)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}(14, 11, \"Hall Coefficient vs. Field\", {chartSeriesList.Name}{sptrLoopVarParamsWithoutField})", scriptBuilder.CurrentIndent));
                }
                if (PlotFieldVsCarrierConcentration && EnableHall)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}(14, 10, \"Carrier Concentration vs. Field\", {chartSeriesList.Name}{sptrLoopVarParamsWithoutField})", scriptBuilder.CurrentIndent));
                }
            }
            else
            {
                if (PlotFieldVsResistivity && EnableResistivity)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}(14, 12, \"Sheet Resistivity vs. Field\", {chartSeriesList.Name}{sptrLoopVarParamsWithoutField})", scriptBuilder.CurrentIndent));
                }
                if (PlotFieldVsHallCoefficient && EnableHall)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}(14, 11, \"Sheet Hall Coefficient vs. Field\", {chartSeriesList.Name}{sptrLoopVarParamsWithoutField})", scriptBuilder.CurrentIndent));
                }
                if (PlotFieldVsCarrierConcentration && EnableHall)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}(14, 10, \"Sheet Carrier Concentration vs. Field\", {chartSeriesList.Name}{sptrLoopVarParamsWithoutField})", scriptBuilder.CurrentIndent));
                }
            }
            // Mobility is emitted only when both resistivity and Hall are enabled; this chart and
            // the Hall voltage chart do not depend on IsBulk.
            if (PlotFieldVsMobility && EnableResistivity && EnableHall)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}(14, 8, \"Mobility vs. Field\", {chartSeriesList.Name}{sptrLoopVarParamsWithoutField})", scriptBuilder.CurrentIndent));
            }
            if (PlotFieldVsHallVoltage && EnableHall)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Call {AddFieldLoopResultsChartSubroutineName}(14, 13, \"Hall Voltage vs. Field\", {chartSeriesList.Name}{sptrLoopVarParamsWithoutField})", scriptBuilder.CurrentIndent));
            }

            // Closes the block that runs only while the tab is unset.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            #endregion create field loop results tab if needed

            #region add series if needed

            // increment the chart series if requested
            var series = new VariableInfo("series", "ChartSeries", isNonEditable: true);
            // The series title is computed once at generation time and embedded as text in the
            // script.
            string pannelTitle = GenerateFieldLoopResultsChartSeriesName(scriptBuilder);

            // Only when the caller passes True for the increment flag is every series in the
            // static list advanced with that title.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If {incrementSeries.Name} Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"For Each {series.Name} As {series.Type} In {chartSeriesList.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // The title is wrapped in double quotes and preceded by a literal $, so a title X
            // produces series.Increment($"X") in the script.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{series.Name}.Increment(${"\"{0}\"".Replace("{0}", pannelTitle)})", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Next", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            #endregion add series if needed

            // Declares the loop field absolute value variable inside the subroutine body using its
            // own BuildCode output.
            scriptBuilder.Subroutines.AppendLine(LoopFieldAbsoluteValue.BuildCode(scriptBuilder.CurrentIndent, false));

            // The factor is 1 with SI units and 100 otherwise, and it is passed to both the table
            // update and the averaging calls below.
            VariableInfo factor = UseSiUnits ? new VariableInfo("factor", "Integer", "1", isNonEditable: true) : new VariableInfo("factor", "Integer", "100", isNonEditable: true);
            scriptBuilder.Subroutines.Append(factor.BuildCode(scriptBuilder.CurrentIndent, false));
            // Splits the field list into two passes by position: with 10 field values Count / 2 is
            // 5, so counters up to 5 give pass 1 and counters 6 to 10 give pass 2. With 7 values
            // the split falls after counter 3, whether or not the division truncates.
            VariableInfo loopPass = new VariableInfo("loopPass", "Integer", $"IIf({loopCounter.Name} > {fieldValues.Name}.Count / 2, 2, 1)", isNonEditable: true);
            scriptBuilder.Subroutines.AppendLine(loopPass.BuildCode(scriptBuilder.CurrentIndent, false));

            #region update the field loop results table and chart
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Select Case {loopPass.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            // Pass 1 records the point only in the positive-field table.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Case {1}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            GenerateUpdateFieldLoopResultsTableCallForDcHallOptimized(scriptBuilder, loopVarParamsWithField, factor, fieldLoopResultsBp, dcHallResult, resistivityResult);
            scriptBuilder.UnIndent();

            // Pass 2 records the point in the negative-field table.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Case {2}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            GenerateUpdateFieldLoopResultsTableCallForDcHallOptimized(scriptBuilder, loopVarParamsWithField, factor, fieldLoopResultsBm, dcHallResult, resistivityResult);

            // Averaging runs only in pass 2, after the negative-field row is written. It takes the
            // loop parameters without the field plus the same factor.
            GeneratePerformAveragingForDcHallOptimizedSubroutineCall(scriptBuilder, loopVarParamsWithoutField, factor);
            scriptBuilder.UnIndent();

            // Two UnIndents are needed here: one for the Case body and one for the Select Case
            // block.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"End Select", scriptBuilder.CurrentIndent));
            #endregion update the field loop results table and chart

            // end subroutine
            scriptBuilder.UnIndent();
            // Ends the subroutine at the indent level that was current before the signature was
            // written.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Sub", scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Generates the script code call to the update Field Loop Results Table subroutine for a Dc Hall Optimized mode execution.
        /// </summary>
        /// <param name="scriptBuilder">The script builder object to generate code into.</param>
        private void GenerateUpdateFieldLoopResultsTableCallForDcHallOptimized(IScriptBuilder scriptBuilder, string loopVarParamsWithField, VariableInfo factor, VariableInfo fieldLoopResults, VariableInfo dcHallResult, VariableInfo resistivityResult)
        {
            // Like the subroutine generator, this method writes nothing outside DC Hall optimized
            // mode.
            if (!RunDcHallOptimized)
            {
                return;
            }
            // Generate a call to the 'UpdateFieldLoopResultsTable' subroutine
            if (FullOptimization)
            {
                // Under full optimization the generated script tests the Hall result at run time.
                // It emits a resistivity-only call when the result is Nothing and a combined
                // resistivity and Hall call otherwise; without full optimization only the combined
                // call is emitted.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If {dcHallResult.Name} Is Nothing Then", scriptBuilder.CurrentIndent));

                // Indents the resistivity-only call inside the If branch so it lines up with the
                // surrounding script.
                scriptBuilder.Indent();
                // There aren't valid Hall results, so generate a call without any Hall results
                GenerateUpdateFieldLoopResultsTableCallWithNoHallResults(scriptBuilder, loopVarParamsWithField, factor, fieldLoopResults, resistivityResult);
                scriptBuilder.UnIndent();

                // The Else branch sits at the same indent as its If because the UnIndent above
                // restored the level.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Else", scriptBuilder.CurrentIndent));

                scriptBuilder.Indent();
                // There are Hall results, so generate a call with valid Hall results for the DC Hall Optimized execution mode
                GenerateUpdateFieldLoopResultsTableCallForResistivityAndDcHall(scriptBuilder, loopVarParamsWithField, factor, fieldLoopResults, resistivityResult, dcHallResult);
                scriptBuilder.UnIndent();

                // Closes the runtime test, leaving the indent where it was when this method was
                // entered.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"End If", scriptBuilder.CurrentIndent));
            }
            else
            {
                // There are Hall results, so generate a call with valid Hall results for the DC Hall Optimized execution mode
                GenerateUpdateFieldLoopResultsTableCallForResistivityAndDcHall(scriptBuilder, loopVarParamsWithField, factor, fieldLoopResults, resistivityResult, dcHallResult);
            }
        }
        #endregion Private Methods
    }
}
