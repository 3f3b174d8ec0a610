/*
 * Emits, as text appended to scriptBuilder.Subroutines, the script that measures a sample while
 * the magnet sweeps continuously from a start field to an end field. GenerateContinuousFieldLoop
 * declares the script variables, may ramp to the start field, starts one ramp toward the end field
 * and then writes a For loop. Each pass of that loop takes measurements, records results, and then
 * waits either for the next field step or for the next time interval. GenerateLoopMeasurements
 * writes the measurement calls inside that loop body. Both methods rely on the builder's shared
 * CurrentIndent, so every Indent they call must be matched by an UnIndent.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;
using M91FastHallDriverModule.Plugin;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Container node for a variable field fast hall measurement.
    /// </summary>
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        /// <summary>
        /// Helper function to generate the script code for a (variable field) field loop.
        /// </summary>
        /// <param name="scriptBuilder">The script builder reference.</param>
        /// <param name="loopVarParams">The list of loop var script function parameters.</param>
        /// <param name="loopVarParamsWithoutField">The list of loop var script function parameters (excluding loop field itself).</param>
        /// <param name="contactCheckResult">The variable containing the contact check result.</param>
        /// <param name="resistivityResult">The variable containing the resistivity result.</param>
        /// <param name="fastHallResult">The variable containing the fast hall result or null if not available.</param>
        /// <param name="dcHallResult">The variable containing the dc hall result or null if not available.</param>
        /// <param name="zeroFieldResistivity">The variable containing the zero field resistivity.</param>
        /// <param name="reportContents">The variable containing the report contents string.</param>
        /// <param name="summaryReport">The summary report variable info.</param>
        /// <param name="qmsaWriter">The variable signifying the QMSA input generator instance.</param>
        /// <param name="qmsaStartingRowIndex">The variable signifying the QMSA input file starting row index.</param>
        private void GenerateContinuousFieldLoop(
            IScriptBuilder scriptBuilder,
            string loopVarParams,
            string loopVarParamsWithoutField,
            VariableInfo contactCheckResult,
            VariableInfo resistivityResult,
            VariableInfo fastHallResult,
            VariableInfo dcHallResult,
            VariableInfo zeroFieldResistivity,
            VariableInfo reportContents,
            VariableInfo summaryReport,
            VariableInfo qmsaWriter,
            VariableInfo qmsaStartingRowIndex)
        {
            // Starts the loop with a blank line, which separates it from whatever script text came
            // before it in Subroutines.
            scriptBuilder.Subroutines.AppendLine();

            // Declare variables.
            var loopFieldDescription = new VariableInfo(
                "loopFieldDescription",
                "String",
                useVarDeclaration: true);

            // The description is filled once per iteration from the loop field's text. It is
            // passed as the last or first argument of every measurement and report call, so each
            // result is labelled with the field at which it was taken.
            scriptBuilder.Subroutines.Append(loopFieldDescription.BuildCode(scriptBuilder.CurrentIndent));

            // The initial value is a script expression made from the standard field type name, the
            // preferred unit member and the start field converted to those units.
            // FormattableString.Invariant keeps the decimal separator a period on any culture. The
            // null-forgiving operator means a conversion that yields no value fails here, at
            // generation time.
            var startField = new VariableInfo(
                "startField",
                "Field",
                FormattableString.Invariant($"{M91FastHallSourceBuilder.StandardTypeNames.Field}.{UserPreferences.PreferredFieldUnits}") +
                FormattableString.Invariant($"({FieldLoopStartField.ConvertTo(UserPreferences.PreferredFieldUnits)!.Value})"),
                useVarDeclaration: true);

            // Appended at the current indent, so it lands at the same nesting level as the other
            // declarations.
            scriptBuilder.Subroutines.Append(startField.BuildCode(scriptBuilder.CurrentIndent));

            // Built the same way as startField. The script compares against it to choose the sweep
            // direction, and it is the target of the continuous ramp.
            var endField = new VariableInfo(
                "endField",
                "Field",
                FormattableString.Invariant($"{M91FastHallSourceBuilder.StandardTypeNames.Field}.{UserPreferences.PreferredFieldUnits}") +
                FormattableString.Invariant($"({FieldLoopEndField.ConvertTo(UserPreferences.PreferredFieldUnits)!.Value})"),
                useVarDeclaration: true);

            // Declared before the loop, so the ramp call and the direction test can both refer to
            // it by name.
            scriptBuilder.Subroutines.Append(endField.BuildCode(scriptBuilder.CurrentIndent));

            // No initial value is needed here, because the loop body assigns DateTime.Now at the
            // top of every iteration before anything reads it.
            var startTime = new VariableInfo(
                "startTime",
                M91FastHallSourceBuilder.StandardTypeNames.DateTime,
                useVarDeclaration: true);

            // Only the time-interval wait reads this variable, but it is declared for both
            // interval types.
            scriptBuilder.Subroutines.Append(startTime.BuildCode(scriptBuilder.CurrentIndent));

            // With a fixed number of points the For loop runs exactly that many times. For every
            // other behavior the upper bound is 10,000,000, so the loop ends either at that count
            // or through the Exit For emitted for CollectForever.
            double loopIterationsCount =
                FieldLoopDataCollectionBehavior == FieldLoopDataCollectionBehavior.CollectDataForNumberOfPoints
                    ? FieldLoopDataCollectionNumberOfPoints
                    : 10_000_000;

            // The count is written with invariant formatting. For example, 25 points gives an
            // initializer of 25, which becomes the upper bound of the For loop.
            var fieldPoints = new VariableInfo(
                "fieldPoints",
                "Integer",
                initializationExpression: FormattableString.Invariant($"{loopIterationsCount}"),
                useVarDeclaration: true);

            // Declared before the For loop, because the loop header uses it as its upper bound.
            scriptBuilder.Subroutines.Append(fieldPoints.BuildCode(scriptBuilder.CurrentIndent));

            // A plain Double and not a Field, because the field-interval waits compare it against
            // the loop field's Value.
            var nextField = new VariableInfo(
                "nextField",
                "Double",
                useVarDeclaration: true);

            // AppendLine adds a blank line after the declaration block.
            scriptBuilder.Subroutines.AppendLine(nextField.BuildCode(scriptBuilder.CurrentIndent));

            // Start ramping the field to the start if starting in an initial ramp.
            if (FieldLoopRampBehavior == FieldLoopRampBehavior.GoToHold)
            {
                // The message shows the start field converted to the preferred units, so the
                // status bar uses the same units as the rest of the script.
                var stepMessage = $"Ramping to start field, {FieldLoopStartField.ConvertTo(UserPreferences.PreferredFieldUnits)}...";
                // A progress increment of 0 reports the step without advancing the computed
                // progress.
                IncrementProgress(scriptBuilder, stepMessage, 0);
                // The message is placed between quotes in the script, so the emitted call shows
                // the same text as the progress step.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Script.UpdateStatusBar(\"{stepMessage}\")", scriptBuilder.CurrentIndent));
                // Emitted only for GoToHold. With any other ramp behavior, the sweep starts from
                // whatever field the controller holds at that moment.
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{FieldControllerInstrumentName}.GoToField({startField.Name})", scriptBuilder.CurrentIndent));
            }

            // Declare the loop field.
            scriptBuilder.Subroutines.Append(LoopField.BuildCode(scriptBuilder.CurrentIndent));
            // Reads the controller's present field and converts it to the preferred units. The
            // direction test that follows therefore compares the real field, taken after any ramp
            // to the start field, with the end field.
            string script = $"{LoopField.Name} = {FieldControllerInstrumentName}.{M91FastHallSourceBuilder.StandardTypeNames.Field}.{nameof(Field.ConvertTo)}({M91FastHallSourceBuilder.CommonVariableNames.FieldUnits}.{UserPreferences.PreferredFieldUnits})";
            // The same assignment is emitted again later to refresh the field after each wait.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(script, scriptBuilder.CurrentIndent));

            // Declare the sweep direction.
            var direction = new VariableInfo(
                "direction",
                "String",
                initializationExpression: $"IIF({LoopField.Name}.Value < {endField.Name}.Value, \"Ascending\", \"Descending\")",
                useVarDeclaration: true);

            // IIF picks Ascending only when the current value is strictly below the end value. For
            // example, a current field of 0 and an end of 2 gives Ascending, while equal values
            // give Descending.
            scriptBuilder.Subroutines.AppendLine(direction.BuildCode(scriptBuilder.CurrentIndent));

            // Start the continuous ramp.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Script.UpdateStatusBar(\"Start continuous ramp...\")", scriptBuilder.CurrentIndent));
            
            // Convert field/min to field/s.
            double? rampRateInTeslaPerSecond = RampRateInFieldPerMinute.ConvertTo(UserPreferences.PreferredFieldUnits)!.Value / 60;
            // The rate is the per-minute rate in preferred units divided by 60, written with five
            // decimals. For example, 0.6 per minute becomes 0.01000 per second. StartGoToField
            // begins the ramp, and the loop below samples while it runs.
            scriptBuilder.Subroutines.AppendLine(
                ScriptHelpers.Indent(
                    FormattableString.Invariant($"{FieldControllerInstrumentName}.{nameof(IFieldController.StartGoToField)}({endField.Name}, {rampRateInTeslaPerSecond:F5})"),
                    scriptBuilder.CurrentIndent));

            // Loop conditions.
            var incrementSeries = new VariableInfo("incrementSeries", "Boolean", useVarDeclaration: true);
            // The extra true argument changes how BuildCode writes this declaration, unlike the
            // other declarations, which use the one-argument overload. The flag is passed to the
            // field-loop results call on every iteration.
            scriptBuilder.Subroutines.Append(incrementSeries.BuildCode(scriptBuilder.CurrentIndent, true));

            // Used only for QMSA output. It counts the points in this sweep, so the next file's
            // starting row can be moved past them.
            var pointCount = new VariableInfo("pointCount", "Integer", useVarDeclaration: true);

            // The declaration, the increment and the row-index update of pointCount are all
            // guarded by the same condition, so the script never refers to the variable unless it
            // has been declared.
            if (SaveQmsaInputDataRequirementsMet)
            {
                scriptBuilder.Subroutines.Append(pointCount.BuildCode(scriptBuilder.CurrentIndent));
            }

            // The Type of this variable is written directly into the For header, which declares i
            // inline, so the variable is never declared through BuildCode.
            var iterationVariable = new VariableInfo("i", "Integer", useVarDeclaration: true);

            // The script loop counts from 1 to fieldPoints inclusive. The Indent that follows is
            // undone just before Next.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"For {iterationVariable.Name} As {iterationVariable.Type} = 1 To {fieldPoints.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            // Resetting the time at the top of each iteration makes the time interval measure from
            // the start of the iteration, measurement time included. For example, with a 30 s
            // interval and 12 s of measuring, the wait lasts about 18 s.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{startTime.Name} = DateTime.Now", scriptBuilder.CurrentIndent));

            // The tripled braces produce a script interpolation of the counter. For example, with
            // 40 expected steps the script contains $"[{i}/40 (estimated)]", shown against
            // CurrentAddress.
            script = $"Script.SetStepStatus(\"{CurrentAddress}\", $\"[{{{iterationVariable.Name}}}/{progressCalculator.ExpectedLoopSteps} (estimated)]\")";
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent(script, scriptBuilder.CurrentIndent));
            // The field label is captured once per iteration, before the measurements, so every
            // result in the iteration carries the same label even though the field keeps moving.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{loopFieldDescription.Name} = {LoopField.Name}.ToString", scriptBuilder.CurrentIndent));

            // Writes the contact check, resistivity and Hall calls for this point, in that order
            // and depending on the node settings.
            GenerateLoopMeasurements(
                scriptBuilder,
                loopVarParams,
                contactCheckResult,
                resistivityResult,
                fastHallResult,
                dcHallResult,
                zeroFieldResistivity,
                reportContents,
                summaryReport,
                loopFieldDescription);

            // Follows the measurements, so the QMSA update sees this iteration's results.
            GenerateUpdateQmsaLoopResultsSubroutineCall(
                scriptBuilder,
                loopVarParams,
                resistivityResult,
                fastHallResult,
                dcHallResult);

            // Receives incrementSeries, which is True on the first pass after the loop is restored
            // and False afterward, because the line below clears it.
            GenerateUpdateFieldLoopResultsSubroutineCall(
                scriptBuilder,
                loopVarParams,
                incrementSeries,
                resistivityResult,
                fastHallResult,
                dcHallResult);

            // Cleared after the first results update, so later iterations of the same sweep pass
            // False.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{incrementSeries.Name} = False", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Built as script interpolation text, so the running value of i appears at run time.
            // For example, with 40 expected steps the script holds $"Waiting for next measurement
            // interval (on {i} of estimated 40)".
            var idleStatusMessage = $"$\"Waiting for next measurement interval (on {{{iterationVariable.Name}}} of estimated {progressCalculator.ExpectedLoopSteps})\"";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Script.UpdateStatusBar({idleStatusMessage})", scriptBuilder.CurrentIndent));
            // The same text goes to both the status bar and the progress display.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Script.ProgressUpdate({idleStatusMessage})", scriptBuilder.CurrentIndent));

            // This choice is made at generation time. Only one kind of wait is written into the
            // script.
            switch (FieldLoopIntervalType)
            {
                case FieldLoopIntervalType.Field:
                {
                    // Calculate the next field.
                    var fieldIntervalValue = FieldLoopFieldInterval.ConvertTo(UserPreferences.PreferredFieldUnits)!.Value;
                    // The target is one interval beyond the current value in the sweep direction.
                    // For example, ascending from 1.0 with an interval of 0.25 gives 1.25, and
                    // descending from 1.0 gives 0.75.
                    scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent(FormattableString.Invariant($"{nextField.Name} = IIF({direction.Name} = \"Ascending\", {LoopField.Name}.{nameof(Field.Value)} + {fieldIntervalValue}, {LoopField.Name}.{nameof(Field.Value)} - {fieldIntervalValue})"), scriptBuilder.CurrentIndent));

                    // Get the current field.
                    script = $"{LoopField.Name} = {FieldControllerInstrumentName}.{M91FastHallSourceBuilder.StandardTypeNames.Field}.{nameof(Field.ConvertTo)}({M91FastHallSourceBuilder.CommonVariableNames.FieldUnits}.{UserPreferences.PreferredFieldUnits})";
                    // Reads the field again right after computing the target, so the wait begins
                    // from a current value.
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(script, scriptBuilder.CurrentIndent));

                    // Wait for the next interval, depending on if the field loop is ascending or descending.
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If {direction.Name} = \"Ascending\" Then", scriptBuilder.CurrentIndent));
                    scriptBuilder.Indent();
                    // Polls every 0.05 s until the field reaches the target. The IsFieldRamping
                    // term ends the wait if the ramp stops short of the target, which prevents an
                    // endless loop at the end field.
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"While {LoopField.Name}.Value < {nextField.Name} And {FieldControllerInstrumentName}.IsFieldRamping", scriptBuilder.CurrentIndent));
                    scriptBuilder.Indent();
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Wait(0.05)", scriptBuilder.CurrentIndent));
                    script = $"{LoopField.Name} = {FieldControllerInstrumentName}.{M91FastHallSourceBuilder.StandardTypeNames.Field}.{nameof(Field.ConvertTo)}({M91FastHallSourceBuilder.CommonVariableNames.FieldUnits}.{UserPreferences.PreferredFieldUnits})";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(script, scriptBuilder.CurrentIndent));
                    scriptBuilder.UnIndent();
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End While", scriptBuilder.CurrentIndent));
                    // Both branches must leave the indent where it started, so the Else and End If
                    // line up with the If.
                    scriptBuilder.UnIndent();
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Else", scriptBuilder.CurrentIndent));
                    scriptBuilder.Indent();
                    // The mirror of the ascending wait. It waits while the field is still above
                    // the target.
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"While {LoopField.Name}.Value > {nextField.Name} And {FieldControllerInstrumentName}.IsFieldRamping", scriptBuilder.CurrentIndent));
                    scriptBuilder.Indent();
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Wait(0.05)", scriptBuilder.CurrentIndent));
                    script = $"{LoopField.Name} = {FieldControllerInstrumentName}.{M91FastHallSourceBuilder.StandardTypeNames.Field}.{nameof(Field.ConvertTo)}({M91FastHallSourceBuilder.CommonVariableNames.FieldUnits}.{UserPreferences.PreferredFieldUnits})";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(script, scriptBuilder.CurrentIndent));
                    scriptBuilder.UnIndent();
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End While", scriptBuilder.CurrentIndent));
                    scriptBuilder.UnIndent();
                    // AppendLine leaves a blank line after the If block.
                    scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));

                    break;
                }

                case FieldLoopIntervalType.Time:
                {
                    // Wait until the time interval has passed.
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($"While DateDiff(\"s\", {startTime.Name}, Now) < {FieldLoopTimeInterval}"), scriptBuilder.CurrentIndent));
                    scriptBuilder.Indent();
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Wait(0.1)", scriptBuilder.CurrentIndent));
                    scriptBuilder.UnIndent();
                    scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End While", scriptBuilder.CurrentIndent));

                    // Update the field loop after the time interval.
                    script = $"{LoopField.Name} = {FieldControllerInstrumentName}.{M91FastHallSourceBuilder.StandardTypeNames.Field}.{nameof(Field.ConvertTo)}({M91FastHallSourceBuilder.CommonVariableNames.FieldUnits}.{UserPreferences.PreferredFieldUnits})";
                    // In time mode the loop field is refreshed only after the wait, so the next
                    // iteration labels its results with the field at that moment.
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(script, scriptBuilder.CurrentIndent));

                    break;
                }

                default:
                    // Thrown at generation time for an interval type that neither case handles, so
                    // no partial loop body is used.
                    throw new ArgumentOutOfRangeException();
            }

            // Increment the point count.
            if (SaveQmsaInputDataRequirementsMet)
            {
                // Runs once per iteration after the wait, so after the loop pointCount equals the
                // number of completed iterations.
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{pointCount.Name} += 1", scriptBuilder.CurrentIndent));
            }

            // Stop measuring the loop when the instrument is idle (for continuous ramps).
            if (FieldLoopDataCollectionBehavior == FieldLoopDataCollectionBehavior.CollectForever)
            {
                // Emitted only for CollectForever, where the loop ends once the ramp stops. With a
                // fixed number of points the loop keeps running after the ramp ends, and the field
                // waits then return at once.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not {FieldControllerInstrumentName}.IsFieldRamping Then", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Exit For", scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            }

            // Matches the Indent after the For header, so Next aligns with For.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("Next", scriptBuilder.CurrentIndent));

            // Save the QMSA input file.
            if (SaveQmsaInputDataRequirementsMet)
            {
                // Two forms avoid a dangling comma. The extra loop parameters are passed only when
                // there are some.
                scriptBuilder.Subroutines.Append(string.IsNullOrEmpty(loopVarParamsWithoutField)
                    ? ScriptHelpers.Indent($"{qmsaWriter.Name}.WriteQmsaInputFile(\"QMSA File\", {qmsaStartingRowIndex.Name})", scriptBuilder.CurrentIndent)
                    : ScriptHelpers.Indent($"{qmsaWriter.Name}.WriteQmsaInputFile(\"QMSA File\", {qmsaStartingRowIndex.Name}, {loopVarParamsWithoutField})", scriptBuilder.CurrentIndent));

                // Moves the starting row past the rows just written. For example, a start of 0
                // with 25 points leaves 25 for the next file.
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{qmsaStartingRowIndex.Name} = {qmsaStartingRowIndex.Name} + {pointCount.Name}", scriptBuilder.CurrentIndent));
            }

            // Reset variables to prepare for the next progress update.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{incrementSeries.Name} = True", scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Helper function to generate the script code that runs measurements in a loop (continuously or at regular intervals).
        /// </summary>
        /// <param name="scriptBuilder">The script builder reference.</param>
        /// <param name="loopVarParams">The list of loop var script function parameters.</param>
        /// <param name="contactCheckResult">The variable containing the contact check result.</param>
        /// <param name="resistivityResult">The variable containing the resistivity result.</param>
        /// <param name="fastHallResult">The variable containing the fast hall result.</param>
        /// <param name="dcHallResult">The variable containing the dc hall result.</param>
        /// <param name="zeroFieldResistivity">The variable containing the zero field resistivity.</param>
        /// <param name="reportContents">The variable containing the report contents string.</param>
        /// <param name="summaryReport">The summary report variable info.</param>
        /// <param name="loopFieldDescription">The loop field description.</param>
        private void GenerateLoopMeasurements(
            IScriptBuilder scriptBuilder,
            string loopVarParams,
            VariableInfo contactCheckResult,
            VariableInfo resistivityResult,
            VariableInfo fastHallResult,
            VariableInfo dcHallResult,
            VariableInfo zeroFieldResistivity,
            VariableInfo reportContents,
            VariableInfo summaryReport,
            VariableInfo loopFieldDescription)
        {
            // Declared through BuildCode inside the resistivity branch, so the script declares it
            // in each loop iteration that measures resistivity.
            var loopResistivity = new VariableInfo(
                "loopResistivity",
                "Double",
                useVarDeclaration: true);

            // Runs the contact check inside the loop only when it is both enabled and set to run
            // in the loop.
            if (EnableContactCheck && RunContactCheckInLoop)
            {
                scriptBuilder.Subroutines.AppendLine();
                IncrementProgress(scriptBuilder, "Performing contact check", progressCalculator.ContactCheckIncrement);

                // Determine the contact check function to call.
                string contactCheckFunctionName = FullOptimization ? OptimizationFunctionName : ContactCheckFunctionName;

                StringBuilder script = new StringBuilder();
                script.Append($"{contactCheckResult.Name} = {contactCheckFunctionName}(");
                // The separator stays empty when there are no loop parameters. For example,
                // loopVarParams "temp" gives Fn(temp, loopFieldDescription), and an empty value
                // gives Fn(loopFieldDescription).
                string parameterSeparator = string.Empty;

                if (!string.IsNullOrEmpty(loopVarParams))
                {
                    script.Append(loopVarParams);
                    parameterSeparator = ", ";
                }

                script.Append($"{parameterSeparator}{loopFieldDescription.Name})");
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(script.ToString(), scriptBuilder.CurrentIndent));

                // Generate the report.
                if ((ShowSummaryReports || SaveSummaryReports) && summaryReport is not null)
                {
                    var title = FullOptimization ? "Contact Check Results (Optimized)" : "Contact Check Results";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportContents.Name} = {ContactCheckSummaryReportName}({contactCheckResult.Name}, \"{title}\", {loopFieldDescription.Name})", scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{summaryReport.Name}.AppendText({reportContents.Name})", scriptBuilder.CurrentIndent));
                }
            }

            // Like the contact check, the resistivity measurement runs in the loop only when it is
            // both enabled and set to run in the loop.
            if (EnableResistivity && RunResistivityInLoop)
            {
                scriptBuilder.Subroutines.AppendLine();
                IncrementProgress(scriptBuilder, "Performing resistivity measurement", progressCalculator.ResistivityIncrement);

                scriptBuilder.Subroutines.Append(loopResistivity.BuildCode(scriptBuilder.CurrentIndent));

                StringBuilder script = new StringBuilder();
                // The arguments are built the same way as for the contact check: loop parameters
                // first, then the field description.
                script.Append($"{resistivityResult.Name} = {ResistivityFunctionName}(");
                string parameterSeparator = string.Empty;

                if (!string.IsNullOrEmpty(loopVarParams))
                {
                    script.Append(loopVarParams);
                    parameterSeparator = ", ";
                }

                script.Append($"{parameterSeparator}{loopFieldDescription.Name})");
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(script.ToString(), scriptBuilder.CurrentIndent));

                // Bulk samples take the average resistivity in ohm-meters. Other samples take the
                // sheet resistivity average in ohms per square.
                scriptBuilder.Subroutines.Append(IsBulk
                    ? ScriptHelpers.Indent($"{loopResistivity.Name} = {resistivityResult.Name}.{nameof(ResistivityMeasurementResult.ResistivityAverageInOhmMeters)}", scriptBuilder.CurrentIndent)
                    : ScriptHelpers.Indent($"{loopResistivity.Name} = {resistivityResult.Name}.{nameof(ResistivityMeasurementResult.SheetResistivityAverageInOhmsPerSquare)}", scriptBuilder.CurrentIndent));

                if ((ShowSummaryReports || SaveSummaryReports) && summaryReport is not null)
                {
                    var title = FullOptimization ? "Resistivity Results (Optimized)" : "Resistivity Results";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportContents.Name} = {ResistivitySummaryReportName}({resistivityResult.Name}, \"{title}\", {loopFieldDescription.Name})", scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{summaryReport.Name}.AppendText({reportContents.Name})", scriptBuilder.CurrentIndent));
                }
            }

            if (EnableHall)
            {
                scriptBuilder.Subroutines.AppendLine();

                // These guards open an If block around the Hall call. The condition checked after
                // the Hall switch must match them exactly, or the If and indent are left
                // unbalanced.
                if (EnableResistivity && RunResistivityZeroField)
                {
                    if (FullOptimization)
                    {
                        // With full optimization, a negative zero-field resistivity skips the Hall
                        // measurement. The indent opened here is closed after the switch.
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If {zeroFieldResistivity.Name} >= 0# Then", scriptBuilder.CurrentIndent));
                        scriptBuilder.Indent();
                    }
                    else
                    {
                        // Without optimization, a negative zero-field resistivity is clamped to 0
                        // before the Hall call, which then always runs.
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If {zeroFieldResistivity.Name} < 0# Then", scriptBuilder.CurrentIndent));
                        scriptBuilder.Indent();
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{zeroFieldResistivity.Name} = 0", scriptBuilder.CurrentIndent));
                        scriptBuilder.UnIndent();
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
                        scriptBuilder.Subroutines.AppendLine();
                    }
                }

                string hallType;

                // The sample mode chooses which Hall function is called. It also sets hallType,
                // which is used in the text of the skip message.
                switch (SelectedHallSampleMode)
                {
                    case HallSampleMode.FastHall:
                    {
                        IncrementProgress(scriptBuilder, "Performing FastHall measurement", progressCalculator.HallIncrement);
                        hallType = "FastHall";

                        StringBuilder script = new StringBuilder();
                        // The Hall argument order is the field description first, then the
                        // zero-field resistivity, then the loop parameters. This differs from the
                        // contact check and resistivity calls.
                        script.Append($"{fastHallResult.Name} = {FastHallFunctionName}({loopFieldDescription.Name}");

                        if (EnableResistivity)
                        {
                            script.Append($", {zeroFieldResistivity.Name}");
                        }

                        if (loopVarParams != string.Empty)
                        {
                            script.Append($", {loopVarParams}");
                        }

                        script.Append(")");
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(script.ToString(), scriptBuilder.CurrentIndent));

                        // Generate the report.
                        if (ShowSummaryReports || SaveSummaryReports)
                        {
                            if (summaryReport != null)
                            {
                                // Only fills reportContents here. It is appended to the summary
                                // after the optional Else branch, so one append covers both the
                                // measured case and the skipped case.
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportContents.Name} = {FastHallSummaryReportName}({fastHallResult.Name}, {loopFieldDescription.Name})", scriptBuilder.CurrentIndent));
                            }
                        }

                        break;
                    }

                    // Every DC Hall mode takes the DC Hall path here, so only the DC Hall result
                    // is produced inside the loop.
                    case HallSampleMode.DcHall:
                    case HallSampleMode.DcHallNoReversal:
                    case HallSampleMode.DcHallOptimized:
                    {
                        IncrementProgress(scriptBuilder, "Performing DC Hall measurement", progressCalculator.HallIncrement);
                        hallType = "DC Hall";

                        StringBuilder script = new StringBuilder();
                        script.Append($"{dcHallResult.Name} = {DcHallFunctionName}({loopFieldDescription.Name}");

                        // The contact check result is passed whenever a contact check or
                        // optimization produced it.
                        if (EnableContactCheck || FullOptimization)
                        {
                            script.Append($", {contactCheckResult.Name}");
                        }

                        if (EnableResistivity)
                        {
                            script.Append($", {zeroFieldResistivity.Name}");
                        }

                        if (loopVarParams != string.Empty)
                        {
                            script.Append($", {loopVarParams}");
                        }

                        script.Append(")");
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(script.ToString(), scriptBuilder.CurrentIndent));

                        // Generate the report.
                        if (ShowSummaryReports || SaveSummaryReports)
                        {
                            if (summaryReport != null)
                            {
                                // Like the FastHall case, this only assigns the report text. The
                                // shared append follows the switch.
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportContents.Name} = {DcHallSummaryReportName}({dcHallResult.Name}, {loopFieldDescription.Name})", scriptBuilder.CurrentIndent));
                            }
                        }

                        break;
                    }

                    default:
                        // Thrown at generation time for any sample mode not listed, before the
                        // shared If block is closed.
                        throw new ArgumentOutOfRangeException();
                }

                // Check that resistivity is not negative.
                if (EnableResistivity && RunResistivityZeroField && FullOptimization)
                {
                    // Closes the block opened at the zeroFieldResistivity >= 0 test. The skip
                    // message replaces the report text so that the summary records why no Hall
                    // result exists.
                    scriptBuilder.UnIndent();
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Else", scriptBuilder.CurrentIndent));
                    scriptBuilder.Indent();
                    string resistivitySkipComment = $"{reportContents.Name} = $\"<h2>{hallType} skipped, resistivity < 0</h2>\"";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(resistivitySkipComment, scriptBuilder.CurrentIndent));
                    scriptBuilder.UnIndent();
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.AppendLine();
                }

                if (ShowSummaryReports || SaveSummaryReports)
                {
                    if (summaryReport != null)
                    {
                        // Appends whichever text reportContents now holds, the Hall report or the
                        // skip message, and runs once per iteration.
                        scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{summaryReport.Name}.AppendText({reportContents.Name})", scriptBuilder.CurrentIndent));
                    }
                }
            }
        }
    }
}
