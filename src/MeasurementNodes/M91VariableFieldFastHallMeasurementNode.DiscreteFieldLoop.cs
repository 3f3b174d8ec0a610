/*
 * Emits script text for a discrete magnetic-field loop of Hall measurements into the script
 * builder's Subroutines buffer, plus helpers for progress lines and an external-data save
 * subroutine. Both loop generators build a field list with Script.LoopByPoints or
 * Script.LoopLogSpacing, declare loop variables, and open a For Each that ramps the field, waits,
 * runs the measurements and records results. After the loop they can write a QMSA input file.
 * Emitted lines nest through the builder's shared indent state: Indent after opening a block and
 * UnIndent before closing it, so calls must stay paired. The incrementSeries flag is passed to the
 * results subroutine, set False inside the loop and set True after it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;

using PrisaDex.MCSPlatform.Sequence;
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        #region Script Generation

        /// <summary>
        /// Emits a status-bar update, then a progress line. With progressIncrement 5 and a counter
        /// named p, it emits "p += 5" and "Script.ProgressUpdate(p, status)". With
        /// progressIncrement 0 it emits only the status-text ProgressUpdate and leaves the counter
        /// unchanged.
        /// </summary>
        private void IncrementProgress(IScriptBuilder scriptBuilder, string status, int progressIncrement)
        {
            string update;

            // UpdateStatusBar
            update = $"Script.UpdateStatusBar(\"{status}\")";
            scriptBuilder.Subroutines.Append(update.Indent(scriptBuilder.CurrentIndent));

            // ProgressUpdate
            if (progressIncrement == 0)
            {
                update = $"Script.ProgressUpdate(\"{status}\")";
                scriptBuilder.Subroutines.Append(update.Indent(scriptBuilder.CurrentIndent));
                return;
            }

            // The counter exists only in the generated script, so it accumulates at script run
            // time, not while generating.
            update = $"{progressCounter.Name} += {progressIncrement}";
            scriptBuilder.Subroutines.Append(update.Indent(scriptBuilder.CurrentIndent));

            update = $"Script.ProgressUpdate({progressCounter.Name}, \"{status}\")";
            scriptBuilder.Subroutines.Append(update.Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Emits nothing unless external saving is enabled and at least one of summary reports,
        /// tables or raw data is selected. Otherwise it adds a call to EndOfNodeBlock and defines a
        /// Sub around whatever DataSaveScript holds at this moment.
        /// </summary>
        private void BuildDataSaveSubroutine(IScriptBuilder scriptBuilder)
        {
            // exit early if not saving to file or have no data
            if (!DataWriter.SaveExternalData) return;
            if (!SaveSummaryReports && !SaveTables && !SaveRawData) return;

            // The name ends in "()", so both the Call line and the Sub header carry the
            // parentheses. The ScriptFriendlyAddress suffix gives nodes at different addresses
            // different subroutine names.
            string subName = $"SaveVariableFieldHallExternalData_{ScriptFriendlyAddress}()";

            // Call subroutine in EndOfNodeBlock
            string subCall = $"Call {subName}";
            scriptBuilder.EndOfNodeBlock.AppendLine(subCall.Indent(scriptBuilder.CurrentIndent));

            // Build subroutine
            StringBuilder script = scriptBuilder.Subroutines;
            script.AppendLine();

            // subroutine block
            string subBlock = $"Sub {subName}";
            script.Append(subBlock.Indent(scriptBuilder.CurrentIndent));
            // The body is indented one level deeper than the Sub header. UnIndent must run before
            // End Sub so later output returns to the outer level.
            scriptBuilder.Indent();

            script.Append(DataSaveScript.ToString().Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            subBlock = "End Sub";
            script.Append(subBlock.Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Emits the field loop for every sample mode except DcHallOptimized, which has its own
        /// generator below. Each loop pass sets the field, labels it, runs the measurements and
        /// then calls the QMSA and field-loop result subroutines.
        /// </summary>
        private void GenerateDiscreteFieldLoop(IScriptBuilder scriptBuilder, string loopVarParams, string loopVarParamsWithoutField, VariableInfo contactCheckResult, VariableInfo resistivityResult, VariableInfo fastHallResult, VariableInfo dcHallResult, VariableInfo zeroFieldResistivity, VariableInfo reportContents, VariableInfo summaryReport, VariableInfo qmsaWriter, VariableInfo qmsaStartingRowIndex)
        {
            if (SelectedHallSampleMode == HallSampleMode.DcHallOptimized)
                throw new InvalidOperationException("Invalid operation for HallSampleMode = DcHallOptimized");

            scriptBuilder.Subroutines.AppendLine();

            // Limits are converted to the preferred units so that rebuilding the field with
            // Field.<PreferredFieldUnits>(value) inside the loop matches the numbers in the list.
            Double? start = FieldLoopStartField.ConvertTo(UserPreferences.PreferredFieldUnits).Value;
            Double? end = FieldLoopEndField.ConvertTo(UserPreferences.PreferredFieldUnits).Value;

            // A round trip uses InAndOut travel. Otherwise the list is a single In pass.
            MCSPlatformCommon.Enums.LoopTravel travel = FieldLoopRoundTrip
                ? MCSPlatformCommon.Enums.LoopTravel.InAndOut
                : MCSPlatformCommon.Enums.LoopTravel.In;

            string loopMethod = FieldLoopSpacing == FieldLoopSpacing.Linear
                ? "LoopByPoints"
                : "LoopLogSpacing";

            // The third loop argument means different things. Linear spacing passes the total
            // point count, and log spacing passes points per decade.
            int pointsPerL10 = FieldLoopSpacing == FieldLoopSpacing.Linear
                ? FieldLoopNumberOfPoints
                : FieldLoopPointsPerDecade;

            // FormattableString.Invariant prints the limits with a '.' decimal separator under
            // every culture. With start -1, end 1 and 11 linear points, the emitted expression is
            // Script.LoopByPoints(-1, 1, 11, LoopTravel.In).
            var loopFieldPoints = new VariableInfo(name: "fieldValues", type: "List(Of Double)",
                initialValue: FormattableString.Invariant($"Script.{loopMethod}({start}, {end}, {pointsPerL10}, {nameof(MCSPlatformCommon.Enums.LoopTravel)}.{travel})"));

            scriptBuilder.Subroutines.AppendLine(loopFieldPoints.BuildCode(scriptBuilder.CurrentIndent));

            var loopCounter = new VariableInfo(name: "loopCounter", type: "Integer");
            scriptBuilder.Subroutines.Append(loopCounter.BuildCode(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(LoopField.BuildCode(scriptBuilder.CurrentIndent));

            var loopFieldDescription = new VariableInfo(name: "loopFieldDescription", type: "String");
            scriptBuilder.Subroutines.Append(loopFieldDescription.BuildCode(scriptBuilder.CurrentIndent));

            var incrementSeries = new VariableInfo(name: "incrementSeries", type: "Boolean");
            scriptBuilder.Subroutines.Append(incrementSeries.BuildCode(scriptBuilder.CurrentIndent, initialize: true));
            scriptBuilder.Subroutines.AppendLine();

            // Only the name and type are used, to declare the For Each iteration variable inline.
            // No separate declaration is emitted.
            var loopFieldValue = new VariableInfo(name: "fieldValue", type: "Double");
            scriptBuilder.Subroutines.Append($"For Each {loopFieldValue.Name} As {loopFieldValue.Type} In {loopFieldPoints.Name}"
                .Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.AppendLine(
                $"{LoopField.Name} = Field.{UserPreferences.PreferredFieldUnits}({loopFieldValue.Name})"
                .Indent(scriptBuilder.CurrentIndent));

            // The counter starts its first iteration at 1, which feeds the "[n/total]" step
            // status.
            string statusUpdate = $"{loopCounter.Name} += 1";
            scriptBuilder.Subroutines.AppendLine(statusUpdate.Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine(
                $"{loopFieldDescription.Name} = {LoopField.Name}.ToString"
                .Indent(scriptBuilder.CurrentIndent));
            // The doubled braces become single braces, so the script gets its own interpolated
            // string such as $"[{loopCounter}/N]". N is the fixed ExpectedLoopSteps value taken
            // while generating.
            statusUpdate = $"Script.{nameof(ScriptFunctions.SetStepStatus)}(\"{CurrentAddress}\", " +
                    $"$\"[{{{loopCounter.Name}}}/{progressCalculator.ExpectedLoopSteps}]\")";
            scriptBuilder.Subroutines.Append(statusUpdate.Indent(scriptBuilder.CurrentIndent));
            statusUpdate = $"Script.{nameof(ScriptFunctions.ProgressUpdate)}($\"Ramping to field {{{LoopField.Name}.ToString()}} ({{{loopCounter.Name}}}/{progressCalculator.ExpectedLoopSteps})\")";
            scriptBuilder.Subroutines.Append(statusUpdate.Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"Script.{nameof(ScriptFunctions.UpdateStatusBar)}($\"Ramping to field {{{LoopField.Name}.ToString()}}\")"
                .Indent(scriptBuilder.CurrentIndent));

            // The wait is emitted after GoToField, so the measurements only start after the extra
            // settle time.
            string update = $"{FieldControllerInstrumentName}.GoToField({LoopField.Name})";
            scriptBuilder.Subroutines.Append(update.Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append("Script.UpdateStatusBar(\"Wait for field settle...\")"
                    .Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(FormattableString.Invariant($"Wait({FieldLoopAdditionalWaitTimeInSeconds})")
                    .Indent(scriptBuilder.CurrentIndent));

            // The field description is passed so that results from each point are labelled with
            // the field value.
            GenerateLoopMeasurements(scriptBuilder, loopVarParams, contactCheckResult, resistivityResult, fastHallResult, dcHallResult, zeroFieldResistivity, reportContents, summaryReport, loopFieldDescription);
            // The QMSA results update is emitted before the field-loop results update, inside each
            // iteration.
            GenerateUpdateQmsaLoopResultsSubroutineCall(scriptBuilder, loopVarParams, resistivityResult, fastHallResult, dcHallResult);

            GenerateUpdateFieldLoopResultsSubroutineCall(scriptBuilder, loopVarParams, incrementSeries, resistivityResult, fastHallResult, dcHallResult);

            // After the first point this sets incrementSeries False, so only the first iteration
            // passes the caller's value to the results subroutine.
            scriptBuilder.Subroutines.Append($"{incrementSeries.Name} = False"
                .Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("Next"
                .Indent(scriptBuilder.CurrentIndent));

            // The QMSA file is written once, after all field points. The extra loop variables are
            // appended only when present, which avoids a trailing comma.
            if (SaveQmsaInputDataRequirementsMet)
            {
                scriptBuilder.Subroutines.Append(string.IsNullOrEmpty(loopVarParamsWithoutField)
                    ? $"{qmsaWriter.Name}.WriteQmsaInputFile(\"QMSA File\", {qmsaStartingRowIndex.Name})"
                        .Indent(scriptBuilder.CurrentIndent)
                    : $"{qmsaWriter.Name}.WriteQmsaInputFile(\"QMSA File\", {qmsaStartingRowIndex.Name}, {loopVarParamsWithoutField})"
                        .Indent(scriptBuilder.CurrentIndent));

                // Advances the starting row by one row per field point, so the next write, for
                // example on a later outer-loop pass, starts after these rows.
                scriptBuilder.Subroutines.AppendLine($"{qmsaStartingRowIndex.Name} += {loopFieldPoints.Name}.Count"
                    .Indent(scriptBuilder.CurrentIndent));
            }

            // Restores True after the loop, so the next time this block runs its first point again
            // passes True.
            scriptBuilder.Subroutines.Append($"{incrementSeries.Name} = True"
                .Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Generate HallSampleMode.DcHallOptimized versions of the Field Loop.
        /// Note that the order of the loop variables is the inner loop is swapped for DC Hall Optimized mode. Slowest-changing is Bfield, and fastest changing is sample polarity.
        /// </summary>
        /// <param name="scriptBuilder">The script builder.</param>
        private void GenerateDiscreteFieldLoopForDcHallOptimized(IScriptBuilder scriptBuilder, string loopVarParams, string loopVarParamsWithoutField, VariableInfo contactCheckResult, VariableInfo resistivityResult, VariableInfo fastHallResult, VariableInfo dcHallResult, VariableInfo zeroFieldResistivity, VariableInfo reportContents, VariableInfo summaryReport, VariableInfo qmsaWriter, VariableInfo qmsaStartingRowIndex)
        {
            // Rejects every other sample mode. The DC Hall Optimized results need the direct
            // results call emitted below.
            if (SelectedHallSampleMode != HallSampleMode.DcHallOptimized)
                throw new InvalidOperationException("Operation only valid for HallSampleMode = DcHallOptimized");

            scriptBuilder.Subroutines.AppendLine();

            Double? start = FieldLoopStartField.ConvertTo(UserPreferences.PreferredFieldUnits).Value;
            Double? end = FieldLoopEndField.ConvertTo(UserPreferences.PreferredFieldUnits).Value;

            MCSPlatformCommon.Enums.LoopTravel travel = FieldLoopRoundTrip
                ? MCSPlatformCommon.Enums.LoopTravel.InAndOutAlternating
                : MCSPlatformCommon.Enums.LoopTravel.ForwardThenReverse;  // For DC Hall Optimized, order is swapped from Fast Hall Mode. And don't use InAndOut as it enters the loop twice at the highest field.

            string loopMethod = FieldLoopSpacing == FieldLoopSpacing.Linear
                ? "LoopByPoints"
                : "LoopLogSpacing";

            int pointsPerL10 = FieldLoopSpacing == FieldLoopSpacing.Linear
                ? FieldLoopNumberOfPoints
                : FieldLoopPointsPerDecade;

            var loopFieldPoints = new VariableInfo(name: "fieldValues", type: "List(Of Double)",
                initialValue: FormattableString.Invariant($"Script.{loopMethod}({start}, {end}, {pointsPerL10}, {nameof(MCSPlatformCommon.Enums.LoopTravel)}.{travel})"));

            scriptBuilder.Subroutines.AppendLine(loopFieldPoints.BuildCode(scriptBuilder.CurrentIndent));

            var loopCounter = new VariableInfo(name: "loopCounter", type: "Integer");
            scriptBuilder.Subroutines.Append(loopCounter.BuildCode(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(LoopField.BuildCode(scriptBuilder.CurrentIndent));

            // loopPass records whether the current point lies in the first (B+) or second (B-)
            // half of the field list.
            var loopPass = new VariableInfo(name: "loopPass", type: "Integer");
            scriptBuilder.Subroutines.Append(loopPass.BuildCode(scriptBuilder.CurrentIndent));

            var loopFieldDescription = new VariableInfo(name: "loopFieldDescription", type: "String");
            scriptBuilder.Subroutines.Append(loopFieldDescription.BuildCode(scriptBuilder.CurrentIndent));

            var incrementSeries = new VariableInfo(name: "incrementSeries", type: "Boolean");
            scriptBuilder.Subroutines.Append(incrementSeries.BuildCode(scriptBuilder.CurrentIndent, initialize: true));

            var loopFieldValue = new VariableInfo(name: "fieldValue", type: "Double");
            scriptBuilder.Subroutines.Append($"For Each {loopFieldValue.Name} As {loopFieldValue.Type} In {loopFieldPoints.Name}"
                .Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.AppendLine(
                $"{LoopField.Name} = Field.{UserPreferences.PreferredFieldUnits}({loopFieldValue.Name})"
                .Indent(scriptBuilder.CurrentIndent));

            string statusUpdate = $"{loopCounter.Name} += 1";
            scriptBuilder.Subroutines.AppendLine(statusUpdate.Indent(scriptBuilder.CurrentIndent));
            // 1st half of positions is B+, 2nd half is B-.
            scriptBuilder.Subroutines.Append($"{loopPass.Name} = IIf({loopCounter.Name} > {loopFieldPoints.Name}.Count / 2, 2, 1)"
                .Indent(scriptBuilder.CurrentIndent));
            // In the emitted script, "/" is floating-point division. With 10 points, counters 1-5
            // give pass 1 and the label "(B+)", and counters 6-10 give pass 2 and "(B-)". With 9
            // points the split is at 4.5, so counters 1-4 are B+ and 5-9 are B-.
            scriptBuilder.Subroutines.AppendLine(
                $"{loopFieldDescription.Name} = IIf({loopPass.Name} = 1, $\"{{{LoopField.Name}.ToString}} (B+)\", $\"{{{LoopField.Name}.ToString}} (B-)\")"
                .Indent(scriptBuilder.CurrentIndent));
            // Same step and progress messages as in the other generator, with the total fixed at
            // generation time.
            statusUpdate = $"Script.{nameof(ScriptFunctions.SetStepStatus)}(\"{CurrentAddress}\", " +
                    $"$\"[{{{loopCounter.Name}}}/{progressCalculator.ExpectedLoopSteps}]\")";
            scriptBuilder.Subroutines.Append(statusUpdate.Indent(scriptBuilder.CurrentIndent));
            statusUpdate = $"Script.{nameof(ScriptFunctions.ProgressUpdate)}($\"Ramping to field {{{LoopField.Name}.ToString()}} ({{{loopCounter.Name}}}/{progressCalculator.ExpectedLoopSteps})\")";
            scriptBuilder.Subroutines.Append(statusUpdate.Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"Script.{nameof(ScriptFunctions.UpdateStatusBar)}($\"Ramping to field {{{LoopField.Name}.ToString()}}\")"
                .Indent(scriptBuilder.CurrentIndent));

            string update = $"{FieldControllerInstrumentName}.GoToField({LoopField.Name})";
            scriptBuilder.Subroutines.Append(update.Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append("Script.UpdateStatusBar(\"Wait for field settle...\")"
                    .Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(FormattableString.Invariant($"Wait({FieldLoopAdditionalWaitTimeInSeconds})")
                    .Indent(scriptBuilder.CurrentIndent));

            // Unlike the other generator, no QMSA results call is emitted per point here.
            GenerateLoopMeasurements(scriptBuilder, loopVarParams, contactCheckResult, resistivityResult, fastHallResult, dcHallResult, zeroFieldResistivity, reportContents, summaryReport, loopFieldDescription);

            // In DC Hall Optimized mode, there's no end-of-row calculation. The UpdateFieldLoopResultsDual subroutine must be called directly instead.
            var updateFieldLoopResultsCallSb = new StringBuilder();
            // The argument order is resistivity result, DC Hall result, incrementSeries, the whole
            // field list and the current counter. The extra loop variables are added last, and
            // only when non-empty.
            updateFieldLoopResultsCallSb.Append($"Call {UpdateFieldLoopResultsSubroutineName}(");
            updateFieldLoopResultsCallSb.Append(resistivityResult.Name ?? "");
            updateFieldLoopResultsCallSb.Append($", {dcHallResult.Name}");
            updateFieldLoopResultsCallSb.Append($", {incrementSeries.Name}");
            updateFieldLoopResultsCallSb.Append($", {loopFieldPoints.Name}");
            updateFieldLoopResultsCallSb.Append($", {loopCounter.Name}");
            if (!string.IsNullOrEmpty(loopVarParams))
                updateFieldLoopResultsCallSb.Append($", {loopVarParams}");
            updateFieldLoopResultsCallSb.Append(")");

            scriptBuilder.Subroutines.Append(updateFieldLoopResultsCallSb.ToString().Indent(scriptBuilder.CurrentIndent));

            // Cleared after the first point, as in the other generator, so later points do not
            // start a new series.
            scriptBuilder.Subroutines.Append($"{incrementSeries.Name} = False"
                .Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("Next"
                .Indent(scriptBuilder.CurrentIndent));

            if (SaveQmsaInputDataRequirementsMet)
            {
                scriptBuilder.Subroutines.Append(string.IsNullOrEmpty(loopVarParamsWithoutField)
                    ? $"{qmsaWriter.Name}.WriteQmsaInputFile(\"QMSA File\", {qmsaStartingRowIndex.Name})"
                        .Indent(scriptBuilder.CurrentIndent)
                    : $"{qmsaWriter.Name}.WriteQmsaInputFile(\"QMSA File\", {qmsaStartingRowIndex.Name}, {loopVarParamsWithoutField})"
                        .Indent(scriptBuilder.CurrentIndent));

                // Advances by half the field-list length, matching the B+/B- split of the list
                // into two halves.
                scriptBuilder.Subroutines.AppendLine($"{qmsaStartingRowIndex.Name} += {loopFieldPoints.Name}.Count / 2"
                    .Indent(scriptBuilder.CurrentIndent));
            }

            // Set back to True so a repeated run of this block starts a new series on its first
            // point.
            scriptBuilder.Subroutines.Append($"{incrementSeries.Name} = True"
                .Indent(scriptBuilder.CurrentIndent));
        }
        #endregion
    }
}
