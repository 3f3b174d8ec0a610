/*
 * Emits script text for one Hall measurement node: a call statement at the node's position in the
 * main code, a Sub holding the node's measurement sequence, and the helper functions, report
 * builders and data-save code it relies on. The result columns of the enclosing loops become both
 * the parameter list of that call and the signature of the generated routines, so each measurement
 * sees the current loop values. Everything is written into the shared script builder's NodeCode,
 * Subroutines and GlobalVariables buffers at its current indent level, so every Indent has to be
 * paired with an UnIndent before the next block is emitted. The Sub is closed before any helper
 * routine is generated, which keeps the helpers out of its body. Which stages appear depends on
 * the node's contact-check, optimization, resistivity, Hall and field-control switches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.MeasurementNodes
{
    public static partial class HallMeasurementScriptExtensions
    {
        private static void AssembleNodeCode(IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder, VariableInfo dataWriter, VariableInfo rawContactCheckReport, VariableInfo contactCheckResult, VariableInfo contactCheckMeasurementResultsCollection, VariableInfo rawResistivityReport, VariableInfo resistivityMeasurementResultsCollection, VariableInfo rawHallReport, VariableInfo hallMeasurementSampleResults, VariableInfo hallMeasurementSummaryResults, VariableInfo summaryReport, VariableInfo hallResult)
        {
            //// figure out the loop variables for this node and generate a string of the variables
            List<ColumnInfo> loopColumns = scriptBuilder.Loops.Reverse().SelectMany(loop => loop.ResultsColumns).ToList();
            // Seed for the Aggregate below; with no enclosing loops it stays empty, and the
            // generated routines then take no loop arguments.
            string loopVarParams = string.Empty;
            // Each column name is turned into a variable name and followed by ", ", and TrimEnd
            // strips the final separator. For example, columns whose variable names are a and b
            // give "a, b, ", which is trimmed to "a, b".
            loopVarParams = loopColumns.Aggregate(loopVarParams, (current, column) => current + $"{column.Name.ColumnNameToVariableName()}, ").TrimEnd(',', ' ');

            // The node's script-friendly address is part of the name, so several Hall nodes in one
            // script get separate subroutines.
            string subroutineName = $"DoHallMeasurement_{hallNode.ScriptFriendlyAddress}";
            // The loop collection builds the actual call statement from this base text.
            string subCall = scriptBuilder.Loops.AssembleSubCall($"Call {subroutineName}");
            // Only the call goes into NodeCode at the node's position. The subroutine body itself
            // is written into the Subroutines buffer.
            scriptBuilder.NodeCode.Append(ScriptHelpers.Indent(subCall, scriptBuilder.CurrentIndent));

            string loopVarSignature = string.Empty;
            // Uses the same columns in the same order as loopVarParams, so arguments and
            // parameters line up. Each entry becomes "name As type", and the trailing separator is
            // trimmed the same way.
            loopVarSignature = loopColumns.Aggregate(loopVarSignature,
                (current, column) =>
                    current + $"{column.Name.ColumnNameToVariableName()} As {column.DataType.ToType()}, ").TrimEnd(',',
                ' ');

            // The signature text is reused as the parameter list of the contact-check,
            // optimization, resistivity and Hall routines generated further down.
            string functionSignature = $"{subroutineName}({loopVarSignature})";

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Sub {functionSignature}", scriptBuilder.CurrentIndent));

            // Opens the Sub body. It is balanced by the UnIndent just before "End Sub"; any Indent
            // added inside the body must be undone before that point.
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Script.SetRunningStep(\"{hallNode.CurrentAddress}\")", scriptBuilder.CurrentIndent));

            // Declared once and reused: each measurement stage writes its summary text here and
            // then appends it to the summary report.
            VariableInfo reportContents = new VariableInfo("reportContents", "String");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(reportContents.BuildCode(0, false), scriptBuilder.CurrentIndent));

            VariableInfo resistivityResult = new VariableInfo("resistivityResult", "ResistivityMeasurementResult");

            // The address suffix keeps this global distinct when several Hall nodes write into the
            // same script.
            VariableInfo zeroFieldResistivity = new VariableInfo($"zeroFieldResistivity_{hallNode.ScriptFriendlyAddress}", DataType.Double.ToString());

            if (hallNode.EnableResistivity)
            {
                // This variable was declared as a subroutine variable because there is an
                // assumption in other scripting code that the resistivity result is an
                // output of the generated code.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(resistivityResult.BuildCode(0, false), scriptBuilder.CurrentIndent));

                // This variable is a global variable because it is used outside of this
                // subroutine.
                scriptBuilder.GlobalVariables.Add(zeroFieldResistivity);
            }

            // hallResult is declared locally only when a Hall measurement will assign it.
            if (hallNode.EnableHall)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(hallResult.BuildCode(0, false), scriptBuilder.CurrentIndent));
            }

            // The summary report is set up before any stage runs, because every stage below
            // appends its text to it.
            GenerateBuildSummaryReport(hallNode, scriptBuilder, summaryReport);

            if (hallNode.EnableContactCheck || hallNode.EnableResistivity || hallNode.EnableHall)
            {
                // Initialize progress when performing any measurements.
                hallNode.ShowProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent);
            }

            // Both the plain contact check and the optimization function return into
            // contactCheckResult. Here the optimization version is called in place of the plain
            // one only when contact check is also enabled.
            if (hallNode.EnableContactCheck)
            {
                scriptBuilder.Subroutines.AppendLine();
                string contactCheckFunctionName = hallNode.FullOptimization
                    ? hallNode.OptimizationFunctionName
                    : hallNode.ContactCheckFunctionName;
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                    $"{contactCheckResult.Name} = {contactCheckFunctionName}({loopVarParams})",
                    scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                    $"{reportContents.Name} = {hallNode.ContactCheckSummaryReportName}()",
                    scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                    $"{summaryReport.Name}.AppendText({reportContents.Name})", scriptBuilder.CurrentIndent));
            }

            // The resistivity stage stores its result, appends its summary, and then copies one
            // figure into the global zero-field value that the Hall call receives.
            if (hallNode.EnableResistivity)
            {
                scriptBuilder.Subroutines.AppendLine();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                    $"{resistivityResult.Name} = {hallNode.ResistivityFunctionName}({loopVarParams})",
                    scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                    $"{reportContents.Name} = {hallNode.ResistivitySummaryReportName}({resistivityResult.Name})",
                    scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                    $"{summaryReport.Name}.AppendText({reportContents.Name})", scriptBuilder.CurrentIndent));

                // A specified, non-negative thickness means the bulk resistivity in ohm-meters is
                // used. Otherwise the sheet resistance in ohms per square is used.
                if (hallNode.SpecifySampleThickness && hallNode.SampleThickness >= 0)
                {
                    scriptBuilder.Subroutines.Append(
                        ScriptHelpers.Indent(
                            $"{zeroFieldResistivity.Name} = {resistivityResult.Name}.ResistivityAverageInOhmMeters",
                            scriptBuilder.CurrentIndent));
                }
                else
                {
                    scriptBuilder.Subroutines.Append(
                        ScriptHelpers.Indent(
                            $"{zeroFieldResistivity.Name} = {resistivityResult.Name}.SheetResistivityAverageInOhmsPerSquare",
                            scriptBuilder.CurrentIndent));
                }
            }

            if (hallNode.EnableHall)
            {
                scriptBuilder.Subroutines.AppendLine();
                // The zero-field value can be negative. With full optimization the Hall call is
                // guarded by an If whose Else branch writes a skip message. Without it, a negative
                // value is clamped to 0 and the Hall measurement runs anyway.
                if (hallNode.EnableResistivity)
                {
                    if (hallNode.FullOptimization)
                    {
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                            $"If {zeroFieldResistivity.Name} >= 0# Then", scriptBuilder.CurrentIndent));
                        // This indent stays open across the switch and is closed at the Else
                        // emitted further down.
                        scriptBuilder.Indent();
                    }
                    else
                    {
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                            $"If {zeroFieldResistivity.Name} < 0# Then", scriptBuilder.CurrentIndent));
                        scriptBuilder.Indent();
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                            $"{zeroFieldResistivity.Name} = 0", scriptBuilder.CurrentIndent));
                        scriptBuilder.UnIndent();
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                            "End If", scriptBuilder.CurrentIndent));
                        scriptBuilder.Subroutines.AppendLine();
                    }
                }

                // Shared by the local helper and the switch cases. DC and AC cases set it after
                // writing the contact-check argument, so the helper puts ", " before the next
                // argument.
                string comma = string.Empty;

                // Appends the zero-field resistivity (when enabled) and the loop values, then
                // closes the parenthesis, so each case writes only the function name, the opening
                // parenthesis and any leading argument. Example: DC Hall with contact check,
                // resistivity and loop variable t produces "DcFn(contactCheckResult,
                // zeroFieldResistivity_X, t)".
                string HallSubCallCommonHelper()
                {
                    var result = string.Empty;
                    if (hallNode.EnableResistivity)
                    {
                        result = $"{result}{comma}{zeroFieldResistivity.Name}";
                        comma = ", ";
                    }

                    // With resistivity disabled and no contact-check argument, comma is still
                    // empty, so the loop values follow the opening parenthesis directly.
                    if (loopVarParams != string.Empty)
                    {
                        result = $"{result}{comma}{loopVarParams}";
                    }

                    result += ")";

                    return result;
                }

                string subCallFunction;
                string hallSampleModeText;
                // The label chosen here is used only in the skip message. DcHallNoReversal shares
                // the DC function and label, and any mode without a case throws.
                switch (hallNode.SelectedHallSampleMode)
                {
                    case HallSampleMode.FastHall:
                        hallSampleModeText = "FastHall";
                        // The Fast Hall call never receives the contact-check result, only the
                        // arguments added by the helper.
                        subCallFunction = $"{hallNode.FastHallFunctionName}({HallSubCallCommonHelper()}";

                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                            $"{hallResult.Name} = {subCallFunction}", scriptBuilder.CurrentIndent));

                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                            $"{reportContents.Name} = {hallNode.FastHallSummaryReportName}({hallResult.Name})",
                            scriptBuilder.CurrentIndent));
                        break;

                    case HallSampleMode.DcHall:
                    case HallSampleMode.DcHallNoReversal:
                        hallSampleModeText = "DC Hall";
                        subCallFunction = $"{hallNode.DcHallFunctionName}(";
                        // The contact-check result is passed whenever one is produced, either by
                        // the plain check or by the optimization function.
                        if (hallNode.EnableContactCheck || hallNode.FullOptimization)
                        {
                            subCallFunction += contactCheckResult.Name;
                            comma = ", ";
                        }

                        subCallFunction += HallSubCallCommonHelper();

                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                            $"{hallResult.Name} = {subCallFunction}", scriptBuilder.CurrentIndent));

                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                            $"{reportContents.Name} = {hallNode.DcHallSummaryReportName}({hallResult.Name})",
                            scriptBuilder.CurrentIndent));
                        break;
                    
                    case HallSampleMode.AcHall:
                        hallSampleModeText = "AC Hall";
                        subCallFunction = $"{hallNode.AcHallFunctionName}(";
                        if (hallNode.EnableContactCheck || hallNode.FullOptimization)
                        {
                            subCallFunction += contactCheckResult.Name;
                            comma = ", ";
                        }

                        subCallFunction += HallSubCallCommonHelper();

                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                            $"{hallResult.Name} = {subCallFunction}", scriptBuilder.CurrentIndent));

                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                            $"{reportContents.Name} = {hallNode.AcHallSummaryReportName}({hallResult.Name})",
                            scriptBuilder.CurrentIndent));
                        break;
                    default:
                        throw new NotImplementedException();
                }

                // Closes the If opened for full optimization. The Else branch puts an HTML heading
                // into reportContents, so the append below still has text when the Hall
                // measurement is skipped.
                if (hallNode.EnableResistivity && hallNode.FullOptimization)
                {
                    scriptBuilder.UnIndent();
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Else", scriptBuilder.CurrentIndent));
                    scriptBuilder.Indent();
                    var reportText = $"{reportContents.Name} = $\"<h2>{hallSampleModeText} skipped, resistivity < 0</h2>\"";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                        reportText, scriptBuilder.CurrentIndent));
                    scriptBuilder.UnIndent();
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.AppendLine();
                }

                // Placed after the If/Else so that either the Hall summary or the skip message
                // reaches the summary report.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                    $"{summaryReport.Name}.AppendText({reportContents.Name})", scriptBuilder.CurrentIndent));
            }

            scriptBuilder.Subroutines.AppendLine();

            // Returns the field to zero, expressed in the user's preferred field units, after the
            // measurements.
            if (hallNode.EnableFieldControl)
            {
                hallNode.UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Returning to 0T Field");
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                    $"{hallNode.FieldControllerInstrumentName}.{nameof(IFieldController.StartGoToField)}({nameof(Field)}.{hallNode.UserPreferences.PreferredFieldUnits}(0))",
                    scriptBuilder.CurrentIndent));
            }

            hallNode.UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent,
                "Measurement complete");

            scriptBuilder.Subroutines.AppendLine();
            // Switches to the summary tab, then the UnIndent pairs with the Indent that opened the
            // body before "End Sub" is written.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Script.SelectResultsTab(\"Summary Report\")",
                scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Sub", scriptBuilder.CurrentIndent));


            // Called only after the Sub is closed, so nothing it appends can end up inside the
            // body.
            hallNode.BuildSummaryReportDataSave(scriptBuilder, dataWriter, summaryReport);


            // Only one of the two contact-check routines is generated, with optimization taking
            // priority. The summary report and data save below work for either, because both fill
            // contactCheckResult.
            if (hallNode.FullOptimization)
            {
                GenerateOptimizationSubroutine(hallNode, scriptBuilder, loopVarSignature, loopVarParams, rawContactCheckReport, contactCheckResult, contactCheckMeasurementResultsCollection);
            } 
            else if (hallNode.EnableContactCheck)
            {
                GenerateContactCheckSubroutine(hallNode, scriptBuilder, loopVarSignature, loopVarParams, rawContactCheckReport, contactCheckResult, contactCheckMeasurementResultsCollection);
            }

            // Both the summary-report builder and the raw-data save for contact check receive the
            // same result and collection variables that were used by the measuring routine.
            if (hallNode.EnableContactCheck || hallNode.FullOptimization)
            {
                GenerateBuildContactCheckSummaryReportSubroutine(hallNode, scriptBuilder, contactCheckResult);

                BuildContactCheckDataSave(hallNode, scriptBuilder, dataWriter, hallNode.CurrentAddress + " Contact Check raw data", rawContactCheckReport, contactCheckMeasurementResultsCollection);
            }

            // Resistivity gets its measuring function, its summary-report function and its data
            // save, in that order, all sharing the raw report and results collection variables.
            if (hallNode.EnableResistivity)
            {
                GenerateResistivitySubroutine(hallNode, scriptBuilder, rawResistivityReport, loopVarSignature, loopVarParams, resistivityMeasurementResultsCollection);

                GenerateBuildResistivitySummaryReportSubroutine(hallNode, scriptBuilder);

                BuildResistivityDataSave(hallNode, scriptBuilder, dataWriter, hallNode.CurrentAddress + " Resistivity raw data", rawResistivityReport, resistivityMeasurementResultsCollection);
            }

            if (hallNode.EnableHall)
            {
                // Receives the zero-field resistivity global and the contact-check result so the
                // generated Hall routine can accept the arguments the Sub passes to it.
                hallNode.GenerateHallSubroutine(scriptBuilder, loopVarSignature, loopVarParams, contactCheckResult, zeroFieldResistivity, rawHallReport, hallMeasurementSampleResults, hallMeasurementSummaryResults);

                hallNode.GenerateBuildHallSummaryReportSubroutine(scriptBuilder);

                // The label is computed again here because the earlier one is local to the block
                // above. It names the raw-data section; for example, address A1 in DC mode gives
                // "A1 DC Hall raw data".
                string hallSampleModeText;
                switch (hallNode.SelectedHallSampleMode)
                {
                    case HallSampleMode.FastHall:
                        hallSampleModeText = "FastHall";
                        break;
                    case HallSampleMode.DcHall:
                    case HallSampleMode.DcHallNoReversal:
                        hallSampleModeText = "DC Hall";
                        break;
                    case HallSampleMode.AcHall:
                        hallSampleModeText = "AC Hall";
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                BuildHallDataSave(hallNode, scriptBuilder, dataWriter, hallNode.CurrentAddress + " " + hallSampleModeText + " raw data", rawHallReport, hallMeasurementSampleResults, hallMeasurementSummaryResults, zeroFieldResistivity);
            }
        }

        /// <summary>
        /// Emits a Function that runs the contact-check optimization with the node's limits,
        /// converts the result into the measurement-results collection together with the loop
        /// values, writes the raw HTML and JSON report, and returns the result to the caller in the
        /// Sub.
        /// </summary>
        private static void GenerateOptimizationSubroutine(IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder, string loopVarSignature, string loopVarParams, VariableInfo rawContactCheckReport, VariableInfo contactCheckResult, VariableInfo contactCheckMeasurementResultsCollection)
        {
            scriptBuilder.Subroutines.AppendLine();
            // The return type comes from the contact-check result variable, so the Sub can assign
            // the function's value directly to contactCheckResult.
            scriptBuilder.Subroutines.AppendLine($"Function {hallNode.OptimizationFunctionName}({loopVarSignature}) As {contactCheckResult.Type}");
            scriptBuilder.Indent();
            hallNode.UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Performing optimization");
            var setup = new VariableInfo("setup", "ContactCheckOptimizationMeasurementSetup");
            scriptBuilder.Subroutines.Append(setup.BuildCode(scriptBuilder.CurrentIndent, false));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{setup.Name} = {setup.Type}.Create", scriptBuilder.CurrentIndent));
            // Fills the setup object's properties through a With block. The indent opened next is
            // closed before "End With".
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"With {setup.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            // FormattableString.Invariant formats the doubles with a culture-independent decimal
            // point, so the script text stays the same on every system locale. The debounce time
            // is fixed at 1.0 second rather than taken from the node.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(ContactCheckOptimizationMeasurementSetup.DebounceTimeInSeconds)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({1.0})"), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(ContactCheckOptimizationMeasurementSetup.MaxCurrentInAmps)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({hallNode.OptimizationCurrent})"), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(ContactCheckOptimizationMeasurementSetup.MaxVoltageInVolts)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({hallNode.OptimizationVoltage})"), scriptBuilder.CurrentIndent));
            // Integers are written without a culture-specific decimal separator, so this line is
            // built without Invariant.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(ContactCheckOptimizationMeasurementSetup.NumberOfPoints)} = {nameof(SpecialInteger)}.{nameof(SpecialInteger.Create)}({hallNode.OptimizationNumberOfPoints})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(ContactCheckOptimizationMeasurementSetup.MinimumRSquared)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({hallNode.OptimizationMinimumRSquared})"), scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End With", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Declares the result as a local inside the function. Its value is what the return
            // statement below hands back.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(contactCheckResult.BuildCode(0, false), scriptBuilder.CurrentIndent));

            // When a gate-bias instrument is configured, the compliance-check subroutine is passed
            // by AddressOf as a second argument to the optimization call.
            scriptBuilder.Subroutines.Append(hallNode.HallGateBiasInstrument == null
                ? ScriptHelpers.Indent($"{contactCheckResult.Name} = {hallNode.HallInstrumentName}.{nameof(M91FastHallDriver.MeasureContactCheckOptimization)}({setup.Name})", scriptBuilder.CurrentIndent)
                : ScriptHelpers.Indent($"{contactCheckResult.Name} = {hallNode.HallInstrumentName}.{nameof(M91FastHallDriver.MeasureContactCheckOptimization)}({setup.Name}, AddressOf {hallNode.CheckGateBiasDeviceComplianceSubroutineName})", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // The separator is written only when loop values exist. This avoids a trailing comma
            // after the collection argument when there are no enclosing loops.
            var comma = loopVarParams == string.Empty ? string.Empty : ", ";

            // Adds the optimization results, tagged with the current loop values, to the results
            // collection that the contact-check data save later uses.
            string convertToResultsCollection = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.ConvertToMeasurementResults)}({contactCheckMeasurementResultsCollection.Name}{comma}{loopVarParams})";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(convertToResultsCollection, scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Returns the name of the report variable that the raw header and JSON text below are
            // appended to.
            var outputVariable = BuildContactCheckResults(hallNode, scriptBuilder, rawContactCheckReport, contactCheckMeasurementResultsCollection, contactCheckResult);

            scriptBuilder.Subroutines.AppendLine();

            var htmlHeader = BuildRawDataHeaderString(hallNode, scriptBuilder, "optimized contact check");

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim rawHeader As String = {htmlHeader}", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{outputVariable}.AppendHtml(rawHeader)", scriptBuilder.CurrentIndent));
            // Adds the instrument's raw contact-check results as formatted JSON after the HTML
            // header.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{outputVariable}.AppendText(Script.FormatJson({hallNode.HallInstrumentName}.GetContactCheckMeasurementResultsJson))", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            hallNode.UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Optimization complete");
            // The indent opened after the Function header is undone next, before "End Function" is
            // written.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"return {contactCheckResult.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Function");
        }
    }
}
