/*
 * Generates the source text of a script function, in a Visual Basic-like syntax, that runs one DC
 * Hall measurement, and appends it to the script builder's subroutine buffer.
 * GenerateDcHallSubroutine emits, in this order: the signature, a measurement setup object filled
 * in a With block, device setup and pre-measurement script, any field ramps, and the measurement
 * call. It then emits the post-measurement script, report output, and the conversion into
 * caller-supplied result variables. Indentation lives on the builder, so every Indent here is
 * matched by an UnIndent before the function closes. BuildRawDataHeaderString supplies the HTML
 * heading line for the raw-data report.
 */
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using System;
using System.Globalization;
using System.Linq;
using ScpiUtilities = MCSPlatformCommon.Drivers.ScpiUtilities;

namespace PrisaDex.MeasurementNodes
{
    public static partial class HallMeasurementScriptExtensions
    {
        /// <summary>
        /// Writes one complete Function into scriptBuilder.Subroutines. The VariableInfo arguments
        /// only lend their names and types to the emitted text, and loopVarSignature and
        /// loopVarParams are pasted in verbatim. The builder's indent must be at the subroutine's
        /// base level on entry, because End Function is written without indentation after the final
        /// UnIndent.
        /// </summary>
        public static void GenerateDcHallSubroutine(this IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder, string loopVarSignature, string loopVarParams, VariableInfo contactCheckResults, VariableInfo zeroFieldResistivity, VariableInfo rawHallReport, VariableInfo dcHallSampleMeasurementResults, VariableInfo dcHallSummaryMeasurementResults)
        {
            // Separates this function from whatever the subroutine buffer already holds.
            scriptBuilder.Subroutines.AppendLine();

            string functionName = hallNode.DcHallFunctionName;
            // Describes the script-side result variable. It is declared later, just before the
            // measurement call, and the function returns it.
            VariableInfo dcHallResults = new VariableInfo("result", "DcHallMeasurementResult", null, null, true);


            // Parameters are added only for the inputs this configuration uses. For example, with
            // contact check off, resistivity on and a non-empty loop signature, the result is
            // "Function Name(rhoName As rhoType, loopVarSignature) As DcHallMeasurementResult".
            string signatureString = $"Function {functionName}(";
            // Stays empty until a parameter has been written, so the first parameter gets no
            // leading comma.
            string inputDelimiter = string.Empty;
            // FullOptimization also requires the contact-check parameter, because the
            // FullOptimization branch below copies excitation settings from that variable's Setup.
            if (hallNode.EnableContactCheck || hallNode.FullOptimization)
            {
                signatureString += $"{contactCheckResults.Name} As {contactCheckResults.Type}";
                inputDelimiter = ", ";
            }

            if (hallNode.EnableResistivity)
            {
                signatureString += $"{inputDelimiter}{zeroFieldResistivity.Name} As {zeroFieldResistivity.Type}";
                inputDelimiter = ", ";
            }

            // No delimiter update is needed afterward, because the loop signature is always the
            // last parameter.
            if (loopVarSignature != string.Empty)
            {
                signatureString += $"{inputDelimiter}{loopVarSignature}";
            }

            signatureString += $") As {dcHallResults.Type}";


            scriptBuilder.Subroutines.AppendLine(signatureString);
            // First indent level, for the function body. It is undone just before End Function.
            scriptBuilder.Indent();

            hallNode.UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Performing DC Hall measurement");

            VariableInfo toReturn = new VariableInfo("setup", "DcHallMeasurementSetup", null, null, true);

            // Declares the setup variable; it is then created for the node's sample geometry and
            // filled through the With block.
            scriptBuilder.Subroutines.Append(toReturn.BuildCode(scriptBuilder.CurrentIndent));
            SampleType currentSampleGeometry = hallNode.SampleGeometry;

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{toReturn.Name} = {toReturn.Type}.{nameof(DcHallMeasurementSetup.Create)}(SampleType.{currentSampleGeometry})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"With {toReturn.Name}", scriptBuilder.CurrentIndent));
            // Second indent level, for the With block members. It is undone just before End With.
            scriptBuilder.Indent();

            // The ranges are turned into source fragments to follow "SpecialDouble.": "Auto"
            // selects auto-ranging, otherwise "Create(value)" is used. The invariant culture keeps
            // the decimal point, so a range of 0.1 becomes "SpecialDouble.Create(0.1)".
            string hallVoltageRange = hallNode.HallVoltageAutoRange ? "Auto" : FormattableString.Invariant($"{nameof(SpecialDouble.Create)}({hallNode.HallVoltageRange})");
            string hallCurrentRange = hallNode.HallCurrentAutoRange ? "Auto" : FormattableString.Invariant($"{nameof(SpecialDouble.Create)}({hallNode.HallCurrentRange})");

            // The debounce time is always written as a fixed one second.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.DebounceTimeInSeconds)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({1})"), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(DcHallMeasurementSetup.MeasurementMode)} = {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode}", scriptBuilder.CurrentIndent));
            // Excitation settings come from one of three sources: the contact-check result's setup
            // (full optimization), voltage excitation (high-resistance mode), or current
            // excitation (all other modes).
            if (hallNode.FullOptimization)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(DcHallMeasurementSetup.ExcitationType)} = {contactCheckResults.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(DcHallMeasurementSetup.ExcitationType)}", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.ComplianceLimit)} = {contactCheckResults.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(DcHallMeasurementSetup.ComplianceLimit)}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.ExcitationValue)} = {contactCheckResults.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(ContactCheckMeasurementSetup.ExcitationValueStart)}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.BlankingTimeInSeconds)} = {contactCheckResults.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(DcHallMeasurementSetup.BlankingTimeInSeconds)}"), scriptBuilder.CurrentIndent));
            }
            else if(hallNode.MeasurementMode == HallMeasurementMode.HighResistance)
            {
                // With voltage excitation the measured quantity is current. The measurement range
                // therefore takes the current range, and the excitation measurement range takes
                // the voltage range, which is the reverse of the current-excitation branch below.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(DcHallMeasurementSetup.ExcitationType)} = {nameof(ExcitationType)}.{nameof(ExcitationType.Voltage)}", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.ComplianceLimit)} = {hallNode.CurrentLimit}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.ExcitationValue)} = {hallNode.HallExcitationValueVoltage}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.MeasurementRange)} = {nameof(SpecialDouble)}.{hallCurrentRange}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.ExcitationMeasurementRange)} = {nameof(SpecialDouble)}.{hallVoltageRange}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.BlankingTimeInSeconds)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({hallNode.BlankingTime})"), scriptBuilder.CurrentIndent));
            }
            else
            {
                // With current excitation the measurement range uses the Hall voltage range, and
                // the excitation is measured with the current range.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(DcHallMeasurementSetup.ExcitationType)} = {nameof(ExcitationType)}.{nameof(ExcitationType.Current)}", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.ComplianceLimit)} = {hallNode.ComplianceLimit}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.ExcitationValue)} = {hallNode.HallExcitationValue}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.MeasurementRange)} = {nameof(SpecialDouble)}.{hallVoltageRange}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.ExcitationMeasurementRange)} = {nameof(SpecialDouble)}.{hallCurrentRange}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.BlankingTimeInSeconds)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({hallNode.BlankingTime})"), scriptBuilder.CurrentIndent));
            }

            // Thickness is written only when it is requested and non-negative. Otherwise no
            // thickness line is emitted at all.
            if (hallNode.SpecifySampleThickness)
            {
                if (hallNode.SampleThickness >= 0.0)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.SampleThicknessInMeters)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({hallNode.SampleThickness})"), scriptBuilder.CurrentIndent));
                }
            }

            // The excitation range is always written as auto, in every branch.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.ExcitationRange)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Auto)}"), scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(DcHallMeasurementSetup.MaxNumberOfSamples)} = {hallNode.HallNumberOfSamples}", scriptBuilder.CurrentIndent));
            // A C# bool interpolates as True or False, which the generated syntax accepts as a
            // literal.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(DcHallMeasurementSetup.WithFieldReversal)} = {hallNode.UseFieldReversal}", scriptBuilder.CurrentIndent));

            if (hallNode.UseCustomHallSnrValue)
            {
                // Forces a floating-point literal inside Create. The invariant text of 5 has no
                // '.', so it becomes "Create(5.0)", while 2.5 is written unchanged as
                // "Create(2.5)".
                scriptBuilder.Subroutines.Append(hallNode.HallSnrValue.ToString(CultureInfo.InvariantCulture).Contains('.')
                    ? ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.MinimumSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({hallNode.HallSnrValue})"), scriptBuilder.CurrentIndent)
                    : ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.MinimumSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({hallNode.HallSnrValue}.0)"), scriptBuilder.CurrentIndent)
                    );
            }
            else
            {
                // When no custom value is set, the minimum SNR is written as infinity.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.MinimumSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Infinity)}"), scriptBuilder.CurrentIndent));
            }

            if (hallNode.EnableResistivity)
            {
                // Passes the zero-field resistivity parameter by name, so the value is supplied
                // when the script runs. Without resistivity, a literal 0 is written.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.Resistivity)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({zeroFieldResistivity.Name})"), scriptBuilder.CurrentIndent));
            }
            else
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.Resistivity)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({0})"), scriptBuilder.CurrentIndent));
            }

            // The setup wants tesla whatever unit the node uses, and the reading is written only
            // when the converted field has a value.
            Field fieldForDriver = hallNode.HallField.ConvertTo(FieldUnits.Tesla);
            if (fieldForDriver.Value != null)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.UserDefinedFieldReadingInTesla)} = {fieldForDriver.Value.Value}"), scriptBuilder.CurrentIndent));
            }

            if (hallNode.UseNplc)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(DcHallMeasurementSetup.Nplc)} = {hallNode.HallNplc}"), scriptBuilder.CurrentIndent));
            }

            // Closes the With block's indent level before writing End With.
            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End With", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Device setup and the pre-measurement script are emitted after the setup object is
            // complete and before any field ramp or measurement.
            hallNode.AddDcHallDeviceSetupScript(scriptBuilder);

            hallNode.AddDcHallPreMeasurementScript(scriptBuilder);

            scriptBuilder.Subroutines.AppendLine();

            // The ramp target stays in the node's preferred units, unlike the tesla value given to
            // the setup. Its text also appears in the progress messages.
            Field fieldToGoTo = hallNode.HallFieldInPreferredUnits;
            // Only this node type ramps the field inside this function. The other node types take
            // a single measurement call with no ramp here.
            if (hallNode is M91FastHallMeasurementNode)
            {
                if (hallNode.IncludeProgressDialog)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Script.{nameof(ScriptFunctions.ProgressUpdate)}(\"Ramping Field to {fieldToGoTo}...\")", scriptBuilder.CurrentIndent));
                }

                // The extra settle time is passed to GoToField only when one is configured.
                if (hallNode.AdditionalHallFieldWaitTime != null)
                {
                    hallNode.GoToField(scriptBuilder, fieldToGoTo, "Field ramp complete, starting DC Hall measurement", hallNode.AdditionalHallFieldWaitTime.Value);
                }
                else
                {
                    hallNode.GoToField(scriptBuilder, fieldToGoTo, "Field ramp complete, starting DC Hall measurement");
                }

                if (hallNode.IncludeProgressDialog)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Script.{nameof(ScriptFunctions.ProgressUpdate)}(55, \"Ramp to {fieldToGoTo} complete. Starting DC Hall measurement...\")", scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.AppendLine();
                }
            }

            // Declares the result variable. BuildCode is asked for no indent so that
            // ScriptHelpers.Indent applies the current level.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(dcHallResults.BuildCode(0), scriptBuilder.CurrentIndent));
            if (hallNode is M91FastHallMeasurementNode)
            {
                // Starts the measurement without assigning a result. The result is collected
                // later, either by MeasureDcHallContinue after the negative-field ramp or by
                // GetDcHallMeasurementResults.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{hallNode.HallInstrumentName}.MeasureDcHall({toReturn.Name})", scriptBuilder.CurrentIndent));
                if (hallNode.IncludeProgressDialog)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Script.ProgressUpdate(65)", scriptBuilder.CurrentIndent));
                }

                if (hallNode.UseFieldReversal)
                {
                    // A reversal ramp needs a field value to negate. Without one, the results are
                    // fetched straight away, as in the no-reversal case.
                    if (fieldToGoTo.Value != null)
                    {
                        if (hallNode.IncludeProgressDialog)
                        {
                            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Script.{nameof(ScriptFunctions.ProgressUpdate)}(\"Ramping to -{fieldToGoTo}...\")", scriptBuilder.CurrentIndent));
                        }

                        if (hallNode.AdditionalHallFieldWaitTime != null)
                        {
                            // The second half of the measurement runs at the same magnitude with
                            // the opposite sign, in the same units. For example, 0.5 T becomes
                            // -0.5 T.
                            hallNode.GoToField(scriptBuilder, new Field(-fieldToGoTo.Value, fieldToGoTo.Units), "Negative field ramp complete.  Continuing DC Hall measurement", hallNode.AdditionalHallFieldWaitTime.Value);
                        }
                        else
                        {
                            hallNode.GoToField(scriptBuilder, new Field(-fieldToGoTo.Value, fieldToGoTo.Units), "Negative field ramp complete.  Continuing DC Hall measurement");
                        }

                        if (hallNode.IncludeProgressDialog)
                        {
                            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Script.{nameof(ScriptFunctions.ProgressUpdate)}(90, \"Ramp to -{fieldToGoTo} complete. Continuing DC Hall measurement...\")", scriptBuilder.CurrentIndent));
                        }

                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{dcHallResults.Name} = {hallNode.HallInstrumentName}.MeasureDcHallContinue()", scriptBuilder.CurrentIndent));
                    }
                    else
                    {
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{dcHallResults.Name} = {hallNode.HallInstrumentName}.GetDcHallMeasurementResults()", scriptBuilder.CurrentIndent));
                    }
                }
                else
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{dcHallResults.Name} = {hallNode.HallInstrumentName}.GetDcHallMeasurementResults()", scriptBuilder.CurrentIndent));
                }
            }
            else
            {
                // When a gate bias instrument is present, the compliance-check subroutine is
                // passed by AddressOf as a callback to the measurement call.
                scriptBuilder.Subroutines.AppendLine(hallNode.HallGateBiasInstrument == null
                    ? ScriptHelpers.Indent($"{dcHallResults.Name} = {hallNode.HallInstrumentName}.MeasureDcHall({toReturn.Name})", scriptBuilder.CurrentIndent)
                    : ScriptHelpers.Indent($"{dcHallResults.Name} = {hallNode.HallInstrumentName}.MeasureDcHall({toReturn.Name}, AddressOf {hallNode.CheckGateBiasDeviceComplianceSubroutineName})", scriptBuilder.CurrentIndent));
            }


            // The post-measurement script runs once the result variable holds the measurement, and
            // before anything is reported.
            hallNode.AddPostMeasurementScript(scriptBuilder);

            // The report and its two tables are created only while the report variable is Nothing.
            // When the variable is already set, the existing report is reused, no tables are added
            // again, and only the raw data below is appended.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If {rawHallReport.Name} Is Nothing Then", scriptBuilder.CurrentIndent));

            // Third indent level, for the If body. It is undone before End If.
            scriptBuilder.Indent();

            hallNode.AddTable(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, dcHallSummaryMeasurementResults, "dcHallSummaryResultsTable", "dcHallSummaryTab", "DC Hall Results");
            scriptBuilder.Subroutines.AppendLine();
            hallNode.AddTable(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, dcHallSampleMeasurementResults, "dcHallSampleResultsTable", "dcHallSampleTab", "DC Hall Samples");

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawHallReport.Name} = Script.ShowReport(\"DC Hall Raw Data\")", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // The header expression is written on the following line, one level deeper, to
            // complete this assignment.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim rawHeader As String = ", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(hallNode.BuildRawDataHeaderString(scriptBuilder, "DC Hall"), scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawHallReport.Name}.AppendHtml(rawHeader)", scriptBuilder.CurrentIndent));
            // The instrument's raw JSON results are appended under the header, formatted by the
            // script.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawHallReport.Name}.AppendText(Script.FormatJson({hallNode.HallInstrumentName}.GetDcHallMeasurementResultsJson))", scriptBuilder.CurrentIndent));

            // Loop parameters follow the required argument with a comma, or are omitted when the
            // list is empty.
            string loopVariablesToPass = loopVarParams != string.Empty ? $", {loopVarParams}" : string.Empty;
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{dcHallResults.Name}.{nameof(DcHallMeasurementResult.ConvertToSampleMeasurementResults)}({dcHallSampleMeasurementResults.Name}{loopVariablesToPass})", scriptBuilder.CurrentIndent));
            // ScpiUtilities.ToVb turns the node's unit choice into a literal for the generated
            // call.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{dcHallResults.Name}.{nameof(DcHallMeasurementResult.ConvertToSummaryMeasurementResults)}({dcHallSummaryMeasurementResults.Name}, {ScpiUtilities.ToVb(hallNode.UseSiUnits)}{loopVariablesToPass})", scriptBuilder.CurrentIndent));

            hallNode.UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "DC Hall measurement complete");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("return " + dcHallResults.Name, scriptBuilder.CurrentIndent));
            // Closes the function body level, so End Function is written at the base position.
            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.AppendLine("End Function");
        }

        /// <summary>
        /// Returns source text, not the heading itself: a $-prefixed string literal for the
        /// generated script. The node's address is fixed at generation time. " for" is added only
        /// when the builder has loops, followed by whatever BuildLoopScriptVariableString returns
        /// when called with false, and the heading closes with "&lt;/h3&gt;".
        /// </summary>
        public static string BuildRawDataHeaderString(this IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder, string dataDescription)
        {
            return "$\"<h3>" + hallNode.CurrentAddress + $" Raw {dataDescription} data" + (scriptBuilder.Loops.Count > 0 ? " for" : string.Empty) + BuildLoopScriptVariableString(scriptBuilder, false) + "</h3>\"";
        }
    }
}
