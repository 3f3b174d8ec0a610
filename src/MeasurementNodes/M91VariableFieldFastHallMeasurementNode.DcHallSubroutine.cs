/*
 * Writes the text of a script Function into scriptBuilder.Subroutines that runs one DC Hall
 * measurement at the current loop field and returns its result. The function's parameters depend
 * on the same flags that later decide which of them the body reads. A With block fills a
 * measurement setup in one of three ways: copied from the contact check results, current
 * excitation, or voltage excitation. After the measurement, with an optional field reversal, the
 * body can show or save raw data and tables once. It then fills the caller-supplied sample and
 * summary result variables.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using PrisaDex.MCSPlatform.Sequence;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using static System.FormattableString;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase,
                                                                   IVariableFieldHallMeasurementNode
    {
        /// <summary>
        /// The signature is built from the same flags used in the body, so the function only
        /// declares the parameters its body reads. Within this method, each Indent is matched by an
        /// UnIndent, so CurrentIndent ends where it started.
        /// </summary>
        private void GenerateDcHallSubroutine(
            IScriptBuilder scriptBuilder,
            string loopVarSignature,
            string loopVarParams,
            ScriptGenerator.VariableInfo rawHallReport,
            ScriptGenerator.VariableInfo contactCheckResults,
            ScriptGenerator.VariableInfo zeroFieldResistivity,
            ScriptGenerator.VariableInfo dcHallSampleMeasurementResults,
            ScriptGenerator.VariableInfo dcHallSummaryMeasurementResults)
        {
            // Separates this function from whatever text is already in the subroutines buffer.
            scriptBuilder.Subroutines.AppendLine();

            // Declared here only to supply its name and type to the signature; the script-side
            // variable is emitted just before the measurement call.
            ScriptGenerator.VariableInfo result = new ScriptGenerator.VariableInfo("result", "DcHallMeasurementResult",
                                                    isRequired: true);

            ScriptGenerator.VariableInfo loopFieldDescription = new ScriptGenerator.VariableInfo("loopFieldDescription", "String",
                                                                        isRequired: true);

            StringBuilder subSignature = new StringBuilder();

            // Example with contact check and resistivity enabled and loopVarSignature "i As
            // Integer": "Function <name>(loopFieldDescription As String, <contact>, <resistivity>,
            // i As Integer) As DcHallMeasurementResult". Any call to this function must pass
            // arguments in this order.
            subSignature.Append("Function " +
                                DcHallFunctionName +
                                "(" +
                                loopFieldDescription.Name +
                                " As " + loopFieldDescription.Type);

            // FullOptimization also needs this parameter even when contact checking is off,
            // because its setup branch copies its values from the contact check results' Setup.
            if (EnableContactCheck || FullOptimization)
            {
                subSignature.Append(", " + contactCheckResults.Name + " As " + contactCheckResults.Type);
            }

            // The resistivity body line reads this parameter only under the same flag, so the name
            // is never used undeclared.
            if (EnableResistivity)
            {
                subSignature.Append(", " + zeroFieldResistivity.Name + " As " + zeroFieldResistivity.Type);
            }

            // An empty string means there are no loop variables, so no trailing separator is
            // added.
            if (loopVarSignature != string.Empty)
            {
                subSignature.Append(", " + loopVarSignature);
            }

            subSignature.Append(") As " + result.Type);

            scriptBuilder.Subroutines.AppendLine(
                ScriptGenerator.ScriptHelpers.Indent(subSignature.ToString(), scriptBuilder.CurrentIndent));
            // Opens the function body; the matching UnIndent comes just before "End Function".
            scriptBuilder.Indent();

            ScriptGenerator.VariableInfo fieldValueInTesla = new ScriptGenerator.VariableInfo(
                "fieldValueInTesla",
                "Field",
                isRequired: true);

            // Declares the tesla field variable and then assigns LoopField converted to tesla. Its
            // numeric value is later fed into the setup's user-defined field reading.
            scriptBuilder.Subroutines.Append(fieldValueInTesla.BuildCode(scriptBuilder.CurrentIndent));
            
            scriptBuilder.Subroutines.AppendLine(ScriptGenerator.ScriptHelpers.Indent(
                fieldValueInTesla.Name + " = " + LoopField.Name + ".ConvertTo(FieldUnits.Tesla)",
                scriptBuilder.CurrentIndent));

            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Performing DC Hall measurement");

            // Perform DC Hall measurement
            ScriptGenerator.VariableInfo setup = new ScriptGenerator.VariableInfo("setup", "DcHallMeasurementSetup",
                                                     isRequired: true);

            scriptBuilder.Subroutines.Append(setup.BuildCode(scriptBuilder.CurrentIndent));

            // The enum member name is interpolated straight into the script, producing text such
            // as "SampleType.<member>".
            SampleType sampleType = SampleGeometry;

            scriptBuilder.Subroutines.Append(
                ScriptGenerator.ScriptHelpers.Indent($"{setup.Name} = {setup.Type}.{nameof(DcHallMeasurementSetup.Create)}({nameof(SampleType)}.{sampleType})", scriptBuilder.CurrentIndent));

            // Every assignment until "End With" starts with "." so it targets the setup object;
            // the extra indent below is undone right before "End With".
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent("With " + setup.Name, scriptBuilder.CurrentIndent));

            scriptBuilder.Indent();

            // An auto range gives "SpecialDouble.Auto"; otherwise for example 0.1 becomes
            // "SpecialDouble.Create(0.1)". Invariant culture keeps the decimal point a '.'
            // whatever the machine locale.
            string hallVoltageRangeString = HallVoltageAutoRange ?
                            "Auto" :
                            "Create(" + HallVoltageRange.ToString(CultureInfo.InvariantCulture) + ")";

            string hallCurrentRangeString = HallCurrentAutoRange ?
                            "Auto" :
                            "Create(" + HallCurrentRange.ToString(CultureInfo.InvariantCulture) + ")";

            // FullOptimization copies excitation type, compliance, start excitation value and
            // blanking time from the contact check setup. In this branch no measurement ranges are
            // written.
            if (FullOptimization)
            {
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    "." + nameof(DcHallMeasurementSetup.ExcitationType) + " = " + contactCheckResults.Name + ".Setup.ExcitationType", scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    $".{nameof(DcHallMeasurementSetup.ComplianceLimit)} = {contactCheckResults.Name}.Setup.{nameof(ContactCheckMeasurementSetup.ComplianceLimit)}", scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    $".{nameof(DcHallMeasurementSetup.ExcitationValue)} = {contactCheckResults.Name}.Setup.{nameof(ContactCheckMeasurementSetup.ExcitationValueStart)}", scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    $".{nameof(DcHallMeasurementSetup.BlankingTimeInSeconds)} = {contactCheckResults.Name}.Setup.{nameof(ContactCheckMeasurementSetup.BlankingTimeInSeconds)}", scriptBuilder.CurrentIndent));
            }
            else if (MeasurementMode == HallMeasurementMode.StandardResistance)
            {
                // Current excitation: the Hall voltage range is the measurement range and the
                // current range is the excitation measurement range, with ComplianceLimit bounding
                // the drive.
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                     "." + nameof(DcHallMeasurementSetup.ExcitationType) + " = " + nameof(ExcitationType) + "." + nameof(ExcitationType.Current), scriptBuilder.CurrentIndent));

                // Invariant formats the double with '.' decimals, so the generated script text
                // does not vary with locale.
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                   Invariant($".{nameof(DcHallMeasurementSetup.ComplianceLimit)} = {ComplianceLimit}"), scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                   Invariant($".{nameof(DcHallMeasurementSetup.ExcitationValue)} = {HallExcitationValue}"), scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    $".{nameof(DcHallMeasurementSetup.MeasurementRange)} = {nameof(SpecialDouble)}.{hallVoltageRangeString}", scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                        $".{nameof(DcHallMeasurementSetup.ExcitationMeasurementRange)} = {nameof(SpecialDouble)}.{hallCurrentRangeString}", scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    Invariant($".{nameof(DcHallMeasurementSetup.BlankingTimeInSeconds)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({BlankingTime})"), scriptBuilder.CurrentIndent));

            }
            else
            {
                // Voltage excitation swaps the roles of the ranges. The current range becomes the
                // measurement range and the voltage range the excitation range, and CurrentLimit
                // serves as the compliance.
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    "." + nameof(DcHallMeasurementSetup.ExcitationType) + " = " + nameof(ExcitationType) + "." + nameof(ExcitationType.Voltage), scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    Invariant($".{nameof(DcHallMeasurementSetup.ComplianceLimit)} = {CurrentLimit}"), scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    Invariant($".{nameof(DcHallMeasurementSetup.ExcitationValue)} = {HallExcitationValueVoltage}"), scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                   $".{nameof(DcHallMeasurementSetup.MeasurementRange)} = {nameof(SpecialDouble)}.{hallCurrentRangeString}", scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    $".{nameof(DcHallMeasurementSetup.ExcitationMeasurementRange)} = {nameof(SpecialDouble)}.{hallVoltageRangeString}", scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                   Invariant($".{nameof(DcHallMeasurementSetup.BlankingTimeInSeconds)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({BlankingTime})"), scriptBuilder.CurrentIndent));
            }

            // Thickness is written only when requested and non-negative, so zero is still passed
            // through while negative values are dropped.
            if (SpecifySampleThickness && SampleThickness >= 0)
            {
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    Invariant($".{nameof(DcHallMeasurementSetup.SampleThicknessInMeters)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({SampleThickness})"), scriptBuilder.CurrentIndent));
            }

            // The excitation range is set to Auto in every mode.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                $".{nameof(DcHallMeasurementSetup.ExcitationRange)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Auto)}", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    $".{nameof(DcHallMeasurementSetup.MaxNumberOfSamples)} = {HallMaxNumberOfSamples}", scriptBuilder.CurrentIndent));

            // Without UseNplc no Nplc line is written.
            if (UseNplc)
            {
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    Invariant($".{nameof(DcHallMeasurementSetup.Nplc)} = {HallNplc}"), scriptBuilder.CurrentIndent));
            }

            // A C# bool formats as "True" or "False", which the script takes as a boolean literal.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                $".{nameof(DcHallMeasurementSetup.WithFieldReversal)} = {UseFieldReversal}", scriptBuilder.CurrentIndent));

            if (UseCustomHallSnrValue)
            {
                // A whole SNR is given a ".0" suffix so the script sees a floating value: 10
                // becomes "Create(10.0)" while 2.5 stays "Create(2.5)". Without a custom value the
                // minimum SNR is Infinity.
                scriptBuilder.Subroutines.Append(HallSnrValue.ToString(CultureInfo.InvariantCulture).Contains('.') ?
                ScriptGenerator.ScriptHelpers.Indent(
                    Invariant($".{nameof(DcHallMeasurementSetup.MinimumSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({HallSnrValue})"), scriptBuilder.CurrentIndent) :
                ScriptGenerator.ScriptHelpers.Indent(
                    Invariant($".{nameof(DcHallMeasurementSetup.MinimumSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({HallSnrValue}.0)"), scriptBuilder.CurrentIndent));
            }
            else
            {
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    $".{nameof(DcHallMeasurementSetup.MinimumSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Infinity)}", scriptBuilder.CurrentIndent));
            }


            // With resistivity disabled the setup receives zero instead of the absent parameter.
            if (EnableResistivity)
            {
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    $".{nameof(DcHallMeasurementSetup.Resistivity)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({zeroFieldResistivity.Name})", scriptBuilder.CurrentIndent));
            }
            else
            {
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    $".{nameof(DcHallMeasurementSetup.Resistivity)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}(0)", scriptBuilder.CurrentIndent));
            }

            // Passes the tesla value computed at the top of the function as the setup's
            // user-defined field reading.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                "." + nameof(DcHallMeasurementSetup.UserDefinedFieldReadingInTesla) + " = " +
                fieldValueInTesla.Name +
                ".Value.Value", scriptBuilder.CurrentIndent));

            // Closes the With-block indent before "End With" is written at the function-body
            // level.
            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent("End With", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Null and zero both skip the wait. For example, a value of 5 emits Wait(5) between
            // two progress messages.
            if (AdditionalHallFieldWaitTime != null && AdditionalHallFieldWaitTime != 0)
            {
                UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, Invariant($"Waiting for field settle {AdditionalHallFieldWaitTime} s"));

                scriptBuilder.Subroutines.AppendLine(ScriptGenerator.ScriptHelpers.Indent(Invariant($"Wait({AdditionalHallFieldWaitTime})"), scriptBuilder.CurrentIndent));

                UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Field ramp complete, starting DC Hall measurement");

            }

            // The result variable is declared here so both branches below can assign it.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                result.BuildCode(0, false), scriptBuilder.CurrentIndent));

            // Starts the measurement with the configured setup; its return value is not stored,
            // and the result is fetched by one of the calls below.
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                HallInstrumentName + "." + nameof(MCSPlatform.IHallMeasurementInstrument.MeasureDcHall) + "(" + setup.Name + ")", scriptBuilder.CurrentIndent));

            // With field reversal, GoToField is called on LoopField with true before the
            // measurement continues. Its progress text describes a negative field ramp.
            if (UseFieldReversal)
            {
                // Unlike the settle wait above, zero is passed through here; only a missing wait
                // time becomes NaN.
                if (AdditionalHallFieldWaitTime != null)
                {
                    GoToField(scriptBuilder, LoopField, true, "Negative field ramp complete.  Continuing DC Hall measurement", (double)AdditionalHallFieldWaitTime);
                }
                else
                {
                    GoToField(scriptBuilder, LoopField, true, "Negative field ramp complete.  Continuing DC Hall measurement", double.NaN);
                }
                
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    result.Name + " = " + HallInstrumentName + "." + nameof(MCSPlatform.IHallMeasurementInstrument.MeasureDcHallContinue) + "()", scriptBuilder.CurrentIndent));

            }
            else
            {
                // Without reversal the results are read directly after MeasureDcHall.
                scriptBuilder.Subroutines.AppendLine(ScriptGenerator.ScriptHelpers.Indent(
                    result.Name + " = " + HallInstrumentName + "." + nameof(MCSPlatform.IHallMeasurementInstrument.GetDcHallMeasurementResults) + "()", scriptBuilder.CurrentIndent));
            }

            // Both flags start False and are declared only when the matching output is enabled.
            // They let the "If Not" guards below create the report or tables once and then mark
            // them done.
            ScriptGenerator.VariableInfo rawDataDisplayed = new ScriptGenerator.VariableInfo(
                "rawDataDisplayed",
                "Boolean",
                "False",
                isRequired: true);

            ScriptGenerator.VariableInfo tablesDisplayed = new ScriptGenerator.VariableInfo(
                "tablesDisplayed",
                "Boolean",
                "False",
                isRequired: true);

            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(
                    ScriptGenerator.ScriptHelpers.Indent(rawDataDisplayed.BuildCode(0, true), scriptBuilder.CurrentIndent));
            }

            if (ShowTables)
            {
                scriptBuilder.Subroutines.AppendLine(
                    ScriptGenerator.ScriptHelpers.Indent(tablesDisplayed.BuildCode(0, true), scriptBuilder.CurrentIndent));
            }

            // Stays null unless one of the raw-data options is set; it is only emitted inside the
            // guard that requires one of them. ShowRawData wins over SaveRawData: it shows a
            // titled report instead of only creating one.
            string showReportString = null;

            if (ShowRawData)
            {
                showReportString = rawHallReport.Name + " = Script.ShowReport(\"DC Hall Raw Data\")";
            }
            else if (SaveRawData)
            {
                showReportString = rawHallReport.Name + " = Script.CreateReport()";
            }

            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    "If Not " + rawDataDisplayed.Name + " Then", scriptBuilder.CurrentIndent));
                
                scriptBuilder.Indent();
                
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(showReportString,
                    scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                        rawDataDisplayed.Name + " = True", scriptBuilder.CurrentIndent));


                scriptBuilder.UnIndent();
                
                scriptBuilder.Subroutines.AppendLine(
                    ScriptGenerator.ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            }

            // The two tables are bound to the caller's sample and summary result variables, which
            // are filled further down in the generated function.
            if (ShowTables)
            {
                scriptBuilder.Subroutines.Append(
                    ScriptGenerator.ScriptHelpers.Indent("If Not " + tablesDisplayed.Name + " Then",
                        scriptBuilder.CurrentIndent));
                
                scriptBuilder.Indent();

                AddTable(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, dcHallSampleMeasurementResults, "dcHallSampleResultsTable", "dcHallSampleTab", "DC Hall Samples");

                scriptBuilder.Subroutines.AppendLine();

                AddTable(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, dcHallSummaryMeasurementResults, "dcHallSummaryResultsTable", "dcHallSummaryTab", "DC Hall Results");

                scriptBuilder.Subroutines.AppendLine();

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    tablesDisplayed.Name + " = True", scriptBuilder.CurrentIndent));
                
                scriptBuilder.UnIndent();
                
                scriptBuilder.Subroutines.Append(
                    ScriptGenerator.ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            }

            if (ShowRawData || SaveRawData)
            {
                // The string value of rawHeader is the expression from
                // BuildRawDataLoopHeaderString, emitted one level deeper on the following output.
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    "Dim rawHeader As String = ", scriptBuilder.CurrentIndent));

                scriptBuilder.Indent();

                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    BuildRawDataLoopHeaderString(scriptBuilder, "DC Hall", loopFieldDescription), scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();

                // The HTML header comes first, then the instrument's results JSON formatted as
                // text, so each raw-data block is labelled by its loop position.
                scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent(
                    rawHallReport.Name + ".AppendHtml(rawHeader)", scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.AppendLine(ScriptGenerator.ScriptHelpers.Indent(
                    rawHallReport.Name + ".AppendText(Script.FormatJson(" + HallInstrumentName + ".GetDcHallMeasurementResultsJson))", scriptBuilder.CurrentIndent));
            }

            // Loop values are appended to both conversion calls; for example "i" gives
            // "result.ConvertToSampleMeasurementResults(<samples>, i)". An empty string adds
            // nothing.
            string additionalParams = loopVarParams != string.Empty ? ", " + loopVarParams : string.Empty;

            scriptBuilder.Subroutines.Append(
                ScriptGenerator.ScriptHelpers.Indent(
                    result.Name + ".ConvertToSampleMeasurementResults(" + dcHallSampleMeasurementResults.Name + additionalParams + ")",
                    scriptBuilder.CurrentIndent));

            // UseSiUnits is converted to a script boolean literal by ToVb before being passed as
            // the second argument.
            scriptBuilder.Subroutines.Append(
                ScriptGenerator.ScriptHelpers.Indent(
                    result.Name + ".ConvertToSummaryMeasurementResults(" + dcHallSummaryMeasurementResults.Name + ", " + MCSPlatformCommon.Drivers.ScpiUtilities.ToVb(UseSiUnits) + additionalParams + ")",
                    scriptBuilder.CurrentIndent));

            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "DC Hall measurement complete");

            scriptBuilder.Subroutines.Append(
                ScriptGenerator.ScriptHelpers.Indent("return " + result.Name, scriptBuilder.CurrentIndent));

            // Closes the body indent opened after the signature, so "End Function" lines up with
            // "Function".
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptGenerator.ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
        }
    }
}
