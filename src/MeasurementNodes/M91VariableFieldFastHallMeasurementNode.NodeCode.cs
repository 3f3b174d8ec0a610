/*
 * Generates Visual Basic–style script text for a variable-field Hall measurement node. It places a
 * call to a per-node Sub at the current loop nesting and writes that Sub's body. The body declares
 * result variables, optionally runs zero-field contact check and resistivity, configures a QMSA
 * writer and then emits the field loop. After the Sub closes, it appends the helper subroutines
 * and data-save code that each enabled measurement needs. All output flows through the shared
 * scriptBuilder: its NodeCode, Subroutines, indent level and loop stack. Each Indent must be
 * matched by an UnIndent, and each PushLoop by a PopLoop, for the surrounding script to stay well
 * formed.
 */
using System;
using System.Linq;
using System.Text;
using PrisaDex.MCSPlatform.Sequence;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Types;
using MCSPlatformCommon.Drivers;
using ValidationResult = FluentValidation.Results.ValidationResult;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        /// <summary>
        /// The VariableInfo arguments are handles to script variables declared by the caller. This
        /// method mostly uses their Name to reference them in generated text. summaryReport is
        /// null-checked before use, so it may be absent even when summary reports are enabled.
        /// </summary>
        private void AssembleNodeCode(IScriptBuilder scriptBuilder,
            VariableInfo dataWriter,
            VariableInfo rawZeroFieldContactCheckReport,
            VariableInfo zeroFieldContactCheckMeasurementResultsCollection,
            VariableInfo rawZeroFieldResistivityReport,
            VariableInfo zeroFieldResistivityMeasurementResultsCollection,
            VariableInfo rawContactCheckReport,
            VariableInfo contactCheckResult,
            VariableInfo contactCheckMeasurementResultsCollection,
            VariableInfo rawResistivityReport,
            VariableInfo resistivityMeasurementResultsCollection,
            VariableInfo rawHallReport,
            VariableInfo hallMeasurementSampleResults,
            VariableInfo hallMeasurementSummaryResults,
            VariableInfo fieldLoopResults,
            VariableInfo fieldLoopResultsBp,
            VariableInfo fieldLoopResultsBm,
            VariableInfo qmsaLoopResults,
            VariableInfo summaryReport,
            VariableInfo zeroFieldResistivity)
        {
            // Empties the accumulated data-save script, so each run of this method starts from
            // nothing rather than appending to the output of an earlier generation.
            DataSaveScript.Clear();

            // Get all loop columns in reverse order (from innermost to outermost)
            var allColumns = scriptBuilder.Loops
                .Reverse()
                .SelectMany(loop => loop.ResultsColumns)
                .ToList();

            // Get column names
            var columnNames = string.Empty;
            // Concatenates each column's variable name followed by ", ". For example, two columns
            // with variable names t and v give "t, v, ", which the next step trims to "t, v". With
            // no enclosing loops the result is an empty string, and the call builders below check
            // for that case.
            columnNames = allColumns.Aggregate(
                columnNames,
                (current, column) => current + $"{column.Name.ColumnNameToVariableName()}, ");
            // Removes the trailing separator left by the Aggregate step. TrimEnd strips any run of
            // commas and spaces at the end, so "t, v, " becomes "t, v".
            columnNames = columnNames.TrimEnd(',', ' ');

            // Get typed column names
            var typedColumnNames = string.Empty;
            // Produces the same list with a type declared for each name, such as "t As <type>, v
            // As <type>". It becomes the parameter list of the generated Sub, so the loop values
            // reach the Sub as typed arguments.
            typedColumnNames = allColumns.Aggregate(
                typedColumnNames,
                (current, column) => current + $"{column.Name.ColumnNameToVariableName()} As {column.DataType.ToType()}, ");
            typedColumnNames = typedColumnNames.TrimEnd(',', ' ');

            // Appending ScriptFriendlyAddress makes the Sub name unique per node, so several
            // instances of this node can coexist in one script.
            var measurementNodeName = $"DoVariableFieldHallMeasurement_{ScriptFriendlyAddress}";
            // The call line goes into NodeCode at the current indent, where the loops run. The
            // Sub's definition goes into Subroutines, which is kept separate from the inline node
            // code.
            var measurementNodeNameCall = scriptBuilder.Loops.AssembleSubCall($"Call {measurementNodeName}");
            scriptBuilder.NodeCode.Append(ScriptHelpers.Indent(measurementNodeNameCall, scriptBuilder.CurrentIndent));

            // Uses the typed list for the Sub's signature. The untyped columnNames is later used
            // to forward those same parameters to helper functions.
            var measurementNodeSubroutineDefinition = $"{measurementNodeName}({typedColumnNames})";

            // Create a Sub for the FieldLoop
            scriptBuilder.Subroutines.AppendLine();
            // The Sub header is written, and then the indent is raised for the body. This indent
            // is matched by the UnIndent just before "End Sub" near the end.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Sub {measurementNodeSubroutineDefinition}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            // Add progress tracking code
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Script.SetRunningStep(\"{this.CurrentAddress}\")", scriptBuilder.CurrentIndent));

            // A single String variable is reused as scratch space. Each summary section formats
            // its text into it and then appends that text to the summary report.
            var reportContentsCounter = new VariableInfo("reportContents", "String", null, null, true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(reportContentsCounter.BuildCode(), scriptBuilder.CurrentIndent));

            // Stored in the instance field rather than a local, so other members of the class can
            // refer to the same script counter variable.
            this.progressCounter = new VariableInfo("progressCounter", "Integer", "0", null, true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(progressCounter.BuildCode(), scriptBuilder.CurrentIndent));

            // The VariableInfo is always created because its name is passed to many generators
            // below. However, the script only declares the variable when resistivity is enabled.
            var resistivityResultVariableInfo = new VariableInfo("resistivityResult", typeof(ResistivityMeasurementResult).Name);
            if (this.EnableResistivity)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(resistivityResultVariableInfo.BuildCode(), scriptBuilder.CurrentIndent));
            }

            // Both Hall result variables are created up front and handed to later generators. Only
            // the one that matches the selected sample mode is actually declared in the Sub.
            var fastHallResult = new VariableInfo("fastHallResult", typeof(FastHallMeasurementResult).Name);
            var dcHallResult = new VariableInfo("dcHallResult", typeof(DcHallMeasurementResult).Name);
            if (EnableHall)
            {
                // FastHall uses its own result type, while the three DC variants share the
                // DcHallMeasurementResult variable. Any other mode value throws at generation
                // time.
                switch (SelectedHallSampleMode)
                {
                    case HallSampleMode.FastHall:
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(fastHallResult.BuildCode(), scriptBuilder.CurrentIndent));
                        break;
                    case HallSampleMode.DcHall:
                    case HallSampleMode.DcHallOptimized:
                    case HallSampleMode.DcHallNoReversal:
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(dcHallResult.BuildCode(), scriptBuilder.CurrentIndent));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // The summary report builder is needed whether the report is only shown, only saved,
            // or both.
            if (this.ShowSummaryReports || this.SaveSummaryReports)
            {
                scriptBuilder.Subroutines.AppendLine();
                this.GenerateBuildSummaryReport(scriptBuilder, summaryReport);
            }

            // The progress dialog is opened with the calculator's total point count. It must be
            // emitted before any IncrementProgress call, and it is closed by ProgressHide at the
            // end of the Sub.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Script.{nameof(ScriptFunctions.ProgressShow)}(\"M91 Variable Field FastHall Measurement\", \"Initializing measurement...\", \"Measurement Progress\", {progressCalculator.TotalProgressPoints})", scriptBuilder.CurrentIndent));

            // The zero-field contact check runs only when contact checking is enabled and its
            // zero-field option is set. Both flags must be true.
            if (EnableContactCheck && RunContactCheckZeroField)
            {
                scriptBuilder.Subroutines.AppendLine();
                IncrementProgress(scriptBuilder, "Running zero-field contact check...", progressCalculator.ContactCheckIncrement);

                // Full optimization swaps in the optimization function in place of the plain
                // contact-check function. The matching function bodies are generated after the
                // Sub, in the FullOptimization branch.
                var runContactCheckFunctionName = this.FullOptimization ? ZeroFieldOptimizationFunctionName : ZeroFieldContactCheckFunctionName;
                {
                    var functionCall = new StringBuilder();
                    // Builds a line such as "<result> = <function>(t, v,
                    // Field.<units>(0.0).ToString)". The loop values are forwarded first, then the
                    // zero field as a string in the user's preferred units.
                    functionCall.Append($"{contactCheckResult.Name} = {runContactCheckFunctionName}(");
                    var separator = string.Empty;
                    // When there are no loop columns, the separator stays empty. This avoids
                    // generating a leading comma, so the call becomes
                    // "<function>(Field.<units>(0.0).ToString)".
                    if (!string.IsNullOrEmpty(columnNames))
                    {
                        functionCall.Append(columnNames);
                        separator = ", ";
                    }

                    functionCall.Append($"{separator}{nameof(Field)}.{UserPreferences.PreferredFieldUnits}(0.0).{nameof(ToString)}");
                    functionCall.Append(")");

                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(functionCall.ToString(), scriptBuilder.CurrentIndent));
                }

                if (this.ShowSummaryReports || this.SaveSummaryReports)
                {
                    if (summaryReport is not null)
                    {
                        // The description shown in the report records whether the optimized check
                        // was used.
                        var description = this.FullOptimization ? "Zero-field Contact Check Results (Optimized)" : "Zero-field Contact Check Results";
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                            $"{reportContentsCounter.Name} = {ContactCheckSummaryReportName}({contactCheckResult.Name}, \"{description}\", {nameof(Field)}.{UserPreferences.PreferredFieldUnits}(0.0).{nameof(ToString)})",
                            scriptBuilder.CurrentIndent));
                        // AppendText accumulates the text, so each section's contents are added
                        // after earlier sections instead of replacing them.
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{summaryReport.Name}.AppendText({reportContentsCounter.Name})", scriptBuilder.CurrentIndent));
                    }
                }
            }

            if (EnableResistivity && RunResistivityZeroField)
            {
                scriptBuilder.Subroutines.AppendLine();
                // Same call pattern as the contact check, but it fills resistivityResult from the
                // zero-field resistivity function.
                IncrementProgress(scriptBuilder, "Running zero-field resistivity measurement...", progressCalculator.ResistivityIncrement);
                var functionCall = new StringBuilder();
                functionCall.Append($"{resistivityResultVariableInfo.Name} = {ZeroFieldResistivityFunctionName}(");
                var separator = string.Empty;
                if (!string.IsNullOrEmpty(columnNames))
                {
                    functionCall.Append(columnNames);
                    separator = ", ";
                }

                functionCall.Append($"{separator}{nameof(Field)}.{UserPreferences.PreferredFieldUnits}(0.0).{nameof(ToString)}");
                functionCall.Append(")");

                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(functionCall.ToString(), scriptBuilder.CurrentIndent));

                // Bulk samples store the volume resistivity in ohm-meters, while other samples
                // store the sheet resistivity in ohms per square. zeroFieldResistivity then holds
                // whichever value applies, and it is reused by the QMSA writer and the Hall
                // subroutines.
                scriptBuilder.Subroutines.Append(IsBulk
                    ? ScriptHelpers.Indent($"{zeroFieldResistivity.Name} = {resistivityResultVariableInfo.Name}.ResistivityAverageInOhmMeters", scriptBuilder.CurrentIndent)
                    : ScriptHelpers.Indent($"{zeroFieldResistivity.Name} = {resistivityResultVariableInfo.Name}.SheetResistivityAverageInOhmsPerSquare", scriptBuilder.CurrentIndent));

                if (this.ShowSummaryReports || this.SaveSummaryReports)
                {
                    if (summaryReport is not null)
                    {
                        var description = this.FullOptimization ? "Zero-field Resistivity Results (Optimized)" : "Zero-field Resistivity Results";
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                            $"{reportContentsCounter.Name} = {ResistivitySummaryReportName}({resistivityResultVariableInfo.Name}, \"{description}\", {nameof(Field)}.{UserPreferences.PreferredFieldUnits}(0.0).{nameof(ToString)})",
                            scriptBuilder.CurrentIndent));
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{summaryReport.Name}.AppendText({reportContentsCounter.Name})", scriptBuilder.CurrentIndent));
                    }
                }
            }

            // Both VariableInfos are created unconditionally because the field-loop generators
            // receive them. They are only declared in the script when the QMSA requirements are
            // met.
            var qmsaWriter = new VariableInfo("qmsaWriter", nameof(QmsaDataWriter), $"{nameof(QmsaDataWriter)}.Create()", null, true);
            var qmsaStartingRowIndex = new VariableInfo("qmsaStartingRowIndex", "Integer", "0", null, true);
            // Build QmsaDataWriter object and additional data required to save QMSA input data
            if (SaveQmsaInputDataRequirementsMet)
            {
                scriptBuilder.Subroutines.AppendLine();
                scriptBuilder.Subroutines.Append(qmsaWriter.BuildCode(scriptBuilder.CurrentIndent, false));
                scriptBuilder.Subroutines.Append(qmsaStartingRowIndex.BuildCode(scriptBuilder.CurrentIndent, true));
                // A With block sets the writer's properties. The indent raised here is lowered
                // again before "End With".
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"With {qmsaWriter.Name}", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(QmsaDataWriter.QmsaLoopResults)} = {qmsaLoopResults.Name}", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(QmsaDataWriter.DataWriter)} = {dataWriter.Name}", scriptBuilder.CurrentIndent));
                // The blanking time and excitation value are read from resistivityResult's Setup.
                // They therefore depend on that variable having been assigned by the zero-field
                // resistivity call above when the script runs.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(QmsaDataWriter.ResistivityBlankingTimeInSeconds)} = {resistivityResultVariableInfo.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.BlankingTimeInSeconds)}.Value", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(QmsaDataWriter.ResistivityExcitationValue)} = {resistivityResultVariableInfo.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.ExcitationValue)}", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(QmsaDataWriter.SheetZeroFieldResistivity)} = {zeroFieldResistivity.Name}", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(QmsaDataWriter.MeasurementMode)} = {nameof(HallMeasurementMode)}.{MeasurementMode}", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(QmsaDataWriter.FieldLoopSpacing)} = {nameof(FieldLoopSpacing)}.{this.FieldLoopSpacing}", scriptBuilder.CurrentIndent));
                // FormattableString.Invariant formats the gauss value with a period as the decimal
                // separator, whatever the current culture. This keeps the generated numeric
                // literal valid.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(QmsaDataWriter.FieldLoopStartFieldInGauss)} = {this.FieldLoopStartField.ConvertTo(FieldUnits.Gauss).Value.Value}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(QmsaDataWriter.FieldLoopEndFieldInGauss)} = {this.FieldLoopEndField.ConvertTo(FieldUnits.Gauss).Value.Value}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(QmsaDataWriter.FieldLoopNumberOfPoints)} = {this.FieldLoopNumberOfPoints}", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(QmsaDataWriter.FieldLoopPointsPerDecade)} = {this.FieldLoopPointsPerDecade}", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(QmsaDataWriter.UseSiUnits)} = {this.UseSiUnits.ToVb()}", scriptBuilder.CurrentIndent));
                // DateTime.Now appears as script text, so the start time is taken when the script
                // executes, not when it is generated.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(QmsaDataWriter.StartTime)} = DateTime.Now", scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End With", scriptBuilder.CurrentIndent));
            }

            // The embedded field loop is pushed only long enough to compute column lists that
            // include the field loop's own columns. These lists use the same ordering rule as
            // allColumns. The loop is popped right after, and the real loop body is written by the
            // field-loop generators.
            scriptBuilder.PushLoop(this.GetEmbeddedFieldLoopInfo());
            var allFieldLoopColumns = scriptBuilder.Loops
                .Reverse()
                .SelectMany(loop => loop.ResultsColumns)
                .ToList();
            var fieldLoopColumnNames = string.Empty;
            fieldLoopColumnNames = allFieldLoopColumns.Aggregate(
                fieldLoopColumnNames,
                (current, column) => current + $"{column.Name.ColumnNameToVariableName()}, ");
            fieldLoopColumnNames = fieldLoopColumnNames.TrimEnd(',', ' ');

            var fieldLoopTypedColumnNames = string.Empty;
            fieldLoopTypedColumnNames = allFieldLoopColumns.Aggregate(
                fieldLoopTypedColumnNames,
                (current, column) => current + $"{column.Name.ColumnNameToVariableName()} As {column.DataType.ToType()}, ");
            fieldLoopTypedColumnNames = fieldLoopTypedColumnNames.TrimEnd(',', ' ');
            // Restores the loop stack to its state before the push. Code that runs later therefore
            // sees the same loops as this method's caller.
            scriptBuilder.PopLoop(1);

            // When RunLoop is false, no field loop is emitted. The Sub then contains only the
            // zero-field steps and the closing commands.
            if (RunLoop)
            {
                switch (this.FieldLoopType)
                {
                    case FieldLoopType.Discrete:
                        // For a discrete loop, RunDcHallOptimized selects the optimized generator.
                        // Otherwise the plain generator is used, unless the mode is
                        // DcHallOptimized, in which case neither generator runs.
                        if (this.RunDcHallOptimized)
                        {
                            GenerateDiscreteFieldLoopForDcHallOptimized(scriptBuilder, fieldLoopColumnNames, columnNames, contactCheckResult, resistivityResultVariableInfo, fastHallResult, dcHallResult, zeroFieldResistivity, reportContentsCounter, summaryReport, qmsaWriter, qmsaStartingRowIndex);
                        }
                        else if (this.SelectedHallSampleMode != HallSampleMode.DcHallOptimized)
                        {
                            GenerateDiscreteFieldLoop(scriptBuilder, fieldLoopColumnNames, columnNames, contactCheckResult, resistivityResultVariableInfo, fastHallResult, dcHallResult, zeroFieldResistivity, reportContentsCounter, summaryReport, qmsaWriter, qmsaStartingRowIndex);
                        }
                        break;
                    // A continuous loop always uses the same generator, regardless of the selected
                    // Hall sample mode.
                    case FieldLoopType.Continuous:
                        GenerateContinuousFieldLoop(scriptBuilder, fieldLoopColumnNames, columnNames, contactCheckResult, resistivityResultVariableInfo, fastHallResult, dcHallResult, zeroFieldResistivity, reportContentsCounter, summaryReport, qmsaWriter, qmsaStartingRowIndex);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // Add progress hide command
            scriptBuilder.Subroutines.AppendLine();
            // Closes the progress dialog that was opened before the measurement steps.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Script.ProgressHide()", scriptBuilder.CurrentIndent));

            // Add step status command.
            var setStepStatusCommand = $"Script.SetStepStatus(\"{this.CurrentAddress}\", Nothing)";

            // Add set step status command to the sub
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(setStepStatusCommand, scriptBuilder.CurrentIndent));
            // After all steps, the field controller is told to go to zero field in the preferred
            // units.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{FieldControllerInstrumentName}.{nameof(IFieldController.StartGoToField)}({nameof(Field)}.{UserPreferences.PreferredFieldUnits}(0))", scriptBuilder.CurrentIndent));

            // End the subroutine
            scriptBuilder.UnIndent();
            // Closes the Sub. Everything appended to Subroutines after this point forms separate
            // subroutines or data-save code outside it.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Sub", scriptBuilder.CurrentIndent));

            // Saving the summary report needs its own data-save code. Merely showing the report
            // does not.
            if (this.SaveSummaryReports)
            {
                this.BuildSummaryReportDataSave(scriptBuilder, dataWriter, summaryReport);
            }

            // This branch is taken whenever FullOptimization is set, even if EnableContactCheck is
            // false. It emits the optimization variants in place of the plain contact-check
            // subroutines.
            if (this.FullOptimization)
            {
                if (this.RunContactCheckInLoop)
                {
                    // In-loop functions take the field-loop column lists because they are called
                    // inside the field loop. Zero-field functions take the outer lists because
                    // they run before the loop.
                    this.GenerateOptimizationSubroutine(scriptBuilder, fieldLoopTypedColumnNames, fieldLoopColumnNames, rawContactCheckReport, contactCheckMeasurementResultsCollection);
                    // The result variable name is passed as a literal here. By contrast, the
                    // resistivity save below takes its name from resistivityResultVariableInfo.
                    BuildContactCheckDataSave(scriptBuilder, dataWriter, "contactCheckResult", $"{this.CurrentAddress} Contact Check raw data", rawContactCheckReport, contactCheckMeasurementResultsCollection);
                }
                if (this.RunContactCheckZeroField)
                {
                    this.GenerateZeroFieldOptimizationSubroutine(scriptBuilder, typedColumnNames, columnNames, rawZeroFieldContactCheckReport, zeroFieldContactCheckMeasurementResultsCollection);
                    BuildContactCheckDataSave(scriptBuilder, dataWriter, "zeroFieldContactCheckResult", $"{this.CurrentAddress} Zero-field Contact Check raw data", rawZeroFieldContactCheckReport, zeroFieldContactCheckMeasurementResultsCollection);
                }
                // The contact-check summary report subroutine is emitted once, regardless of
                // whether the in-loop or zero-field variants were generated.
                this.GenerateBuildContactCheckSummaryReportSubroutine(scriptBuilder);
            }
            else if (this.EnableContactCheck)
            {
                if (this.RunContactCheckInLoop)
                {
                    this.GenerateContactCheckSubroutine(scriptBuilder, fieldLoopTypedColumnNames, fieldLoopColumnNames, rawContactCheckReport, contactCheckMeasurementResultsCollection);
                    BuildContactCheckDataSave(scriptBuilder, dataWriter, "contactCheckResult", $"{this.CurrentAddress} Contact Check raw data", rawContactCheckReport, contactCheckMeasurementResultsCollection);
                }

                if (this.RunContactCheckZeroField)
                {
                    this.GenerateZeroFieldContactCheckSubroutine(scriptBuilder, typedColumnNames, columnNames, rawZeroFieldContactCheckReport, zeroFieldContactCheckMeasurementResultsCollection);
                    BuildContactCheckDataSave(scriptBuilder, dataWriter, "zeroFieldContactCheckResult", $"{this.CurrentAddress} Zero-field Contact Check raw data", rawZeroFieldContactCheckReport, zeroFieldContactCheckMeasurementResultsCollection);
                }
                this.GenerateBuildContactCheckSummaryReportSubroutine(scriptBuilder);
            }

            if (this.EnableResistivity)
            {
                if (this.RunResistivityInLoop)
                {
                    // In-loop resistivity gets the field-loop parameter lists and saves under the
                    // shared resistivityResult name. The zero-field variant uses the outer lists
                    // and a separate result name.
                    this.GenerateResistivitySubroutine(scriptBuilder, fieldLoopTypedColumnNames, fieldLoopColumnNames, rawResistivityReport, resistivityMeasurementResultsCollection);
                    BuildResistivityDataSave(scriptBuilder, dataWriter, resistivityResultVariableInfo.Name, $"{this.CurrentAddress} Resistivity raw data", rawResistivityReport, resistivityMeasurementResultsCollection);
                }
                if (this.RunResistivityZeroField)
                {
                    this.GenerateZeroFieldResistivitySubroutine(scriptBuilder, typedColumnNames, columnNames, rawZeroFieldResistivityReport, zeroFieldResistivityMeasurementResultsCollection);
                    BuildResistivityDataSave(scriptBuilder, dataWriter, "zeroFieldResistivityResult", $"{this.CurrentAddress} Zero-field Resistivity raw data", rawZeroFieldResistivityReport, zeroFieldResistivityMeasurementResultsCollection);
                }
                this.GenerateBuildResistivitySummaryReportSubroutine(scriptBuilder);
            }

            if (this.EnableHall)
            {
                // All three DC variants share one DC Hall subroutine and summary builder. Only
                // that subroutine also receives the contact-check result.
                switch (SelectedHallSampleMode)
                {
                    case HallSampleMode.FastHall:
                        this.GenerateFastHallSubroutine(scriptBuilder, fieldLoopTypedColumnNames, fieldLoopColumnNames, rawHallReport, zeroFieldResistivity, hallMeasurementSampleResults, hallMeasurementSummaryResults);
                        this.GenerateBuildFastHallSummaryReportSubroutine(scriptBuilder);
                        // Raw Hall data is saved with a description that tells FastHall apart from
                        // DC Hall runs.
                        this.BuildHallDataSave(scriptBuilder, dataWriter, $"{this.CurrentAddress} FastHall raw data", rawHallReport, hallMeasurementSampleResults, hallMeasurementSummaryResults, zeroFieldResistivity);
                        break;
                    case HallSampleMode.DcHall:
                    case HallSampleMode.DcHallOptimized:
                    case HallSampleMode.DcHallNoReversal:
                        this.GenerateDcHallSubroutine(scriptBuilder, fieldLoopTypedColumnNames, fieldLoopColumnNames, rawHallReport, contactCheckResult, zeroFieldResistivity, hallMeasurementSampleResults, hallMeasurementSummaryResults);
                        this.GenerateBuildDcHallSummaryReportSubroutine(scriptBuilder);
                        this.BuildHallDataSave(scriptBuilder, dataWriter, $"{this.CurrentAddress} DC Hall raw data", rawHallReport, hallMeasurementSampleResults, hallMeasurementSummaryResults, zeroFieldResistivity);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // Field-loop result tables are needed whenever something produces per-field values,
            // either in-loop resistivity or any Hall mode.
            if ((this.EnableResistivity && this.RunResistivityInLoop) || this.EnableHall)
            {
                if (this.EnableHall)
                {
                    switch (SelectedHallSampleMode)
                    {
                        case HallSampleMode.FastHall:
                        case HallSampleMode.DcHall:
                        case HallSampleMode.DcHallNoReversal:
                            this.GenerateUpdateFieldLoopResultsSubroutine(scriptBuilder, fieldLoopTypedColumnNames, fieldLoopColumnNames, columnNames, fieldLoopResults, resistivityResultVariableInfo, fastHallResult, dcHallResult);
                            this.GenerateAddFieldLoopResultsChartSubroutine(scriptBuilder, typedColumnNames, fieldLoopResults);
                            this.BuildFieldLoopResultsDataSave(scriptBuilder, dataWriter, fieldLoopResults);
                            break;
                        // DcHallOptimized keeps separate positive-field and negative-field result
                        // sets, which are then averaged into fieldLoopResults. The charts and data
                        // saves cover all three sets.
                        case HallSampleMode.DcHallOptimized:
                            // Only calling DcHallOptimized Functions and not the Functions above.
                            this.GenerateUpdateFieldLoopResultsForDcHallOptimizedSubroutine(scriptBuilder, fieldLoopTypedColumnNames, fieldLoopColumnNames, columnNames, fieldLoopResults, fieldLoopResultsBp, fieldLoopResultsBm, resistivityResultVariableInfo, dcHallResult);
                            this.GeneratePerformAveragingForDcHallOptimizedSubroutine(scriptBuilder, typedColumnNames, columnNames, fieldLoopResults, fieldLoopResultsBp, fieldLoopResultsBm);
                            this.GenerateAddFieldLoopResultsChartDcHallOptimizedSubroutine(scriptBuilder, typedColumnNames, fieldLoopResultsBp, fieldLoopResultsBm, fieldLoopResults);
                            this.BuildFieldLoopResultsDataSaveDcHallOptimized(scriptBuilder, dataWriter, fieldLoopResultsBp, fieldLoopResultsBm, fieldLoopResults);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                else
                {
                    // Using only ResistivityOnly Functions.
                    this.GenerateUpdateFieldLoopResultsSubroutine(scriptBuilder, fieldLoopTypedColumnNames, fieldLoopColumnNames, columnNames, fieldLoopResults, resistivityResultVariableInfo, fastHallResult, dcHallResult);
                    // With Hall disabled, the same update, chart and save routines as the
                    // non-optimized Hall modes are used, driven only by resistivity results.
                    this.GenerateAddFieldLoopResultsChartSubroutine(scriptBuilder, typedColumnNames, fieldLoopResults);
                    this.BuildFieldLoopResultsDataSave(scriptBuilder, dataWriter, fieldLoopResults);
                }
            }

            // This switch is not gated on EnableHall. An unexpected sample mode therefore throws
            // here even when Hall is disabled.
            switch (SelectedHallSampleMode)
            {
                case HallSampleMode.FastHall:
                case HallSampleMode.DcHall:
                case HallSampleMode.DcHallNoReversal:
                    // The standard modes check the combined QMSA requirements flag and pass the
                    // field-loop column lists.
                    if (this.SaveQmsaInputDataRequirementsMet)
                    {
                        this.GenerateUpdateQmsaLoopResultsSubroutine(scriptBuilder, fieldLoopTypedColumnNames, fieldLoopColumnNames, qmsaLoopResults, resistivityResultVariableInfo, fastHallResult, dcHallResult);
                    }
                    break;
                case HallSampleMode.DcHallOptimized:
                    if (SaveQmsaInputData)
                    {
                        // The optimized mode checks only SaveQmsaInputData and passes the outer
                        // column lists. This matches its averaging subroutine, which also takes
                        // the outer lists.
                        this.GenerateUpdateQmsaLoopResultsDcHallOptimizedSubroutine(scriptBuilder, typedColumnNames, columnNames, qmsaLoopResults);
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
