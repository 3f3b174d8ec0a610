/*
 * Generates the text of a script function in the builder's Subroutines buffer. The function
 * performs a contact check and returns its result. Settings on the hall node are turned into
 * literal script text: a setup object filled in a With block, a call to the hall instrument's
 * contact check, a conversion into the measurement results collection, and a raw data report. The
 * builder's indent level is shared state, so every Indent must be matched by an UnIndent before
 * the matching End line.
 */
using System;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

namespace PrisaDex.MeasurementNodes;
public static partial class HallMeasurementScriptExtensions
{
    
    /// <summary>
    /// Generates the contact check subroutine, which sets up and performs the contact check measurement, converts the results and adds the raw data report. There's also additional logic to update the node's progress message.
    /// </summary>
    private static void GenerateContactCheckSubroutine(
        IHallMeasurementNode hallNode, 
        IScriptBuilder scriptBuilder, 
        string loopVarSignature, 
        string loopVarParams, 
        VariableInfo rawContactCheckReport, 
        VariableInfo contactCheckResult, 
        VariableInfo contactCheckMeasurementResultsCollection)
    {
        // A blank line separates this function from subroutines that were emitted before it.
        scriptBuilder.Subroutines.AppendLine();
        var contactCheckFunctionName = hallNode.ContactCheckFunctionName;
        // The loop variable signature becomes the function's parameter list, so the caller can
        // pass in the current loop values. The return type comes from the result variable.
        scriptBuilder.Subroutines.AppendLine($"Function {contactCheckFunctionName}({loopVarSignature}) As {contactCheckResult.Type}");
        // Raises the indent for the function body. The UnIndent just before End Function restores
        // it.
        scriptBuilder.Indent();
        
        hallNode.UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Performing contact check");
        
        var contactCheckSetup = new VariableInfo("setup", "ContactCheckMeasurementSetup", null, null, true);
        scriptBuilder.Subroutines.Append(contactCheckSetup.BuildCode(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckSetup.Name} = {contactCheckSetup.Type}.{"Create"}({"SampleType"}.{hallNode.SampleGeometry})", scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.AppendLine();

        // Opens a With block so that each following property line can start with "." and bind to
        // the setup object. The extra indent lasts until the UnIndent before End With.
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{"With"} {contactCheckSetup.Name}", scriptBuilder.CurrentIndent));
        scriptBuilder.Indent();
        
        // An auto range emits SpecialDouble.Auto. Otherwise it emits Create(value) with invariant
        // formatting, so the decimal point is always "." whatever the machine's culture. For
        // example, auto off with a range of 0.5 gives ".MeasurementRange =
        // SpecialDouble.Create(0.5)".
        var voltageRange = hallNode.ContactCheckVoltageAutoRange ? "Auto" : FormattableString.Invariant($"{"Create"}({hallNode.ContactCheckVoltageRange})");
        var currentRange = hallNode.ContactCheckCurrentAutoRange ? "Auto" : FormattableString.Invariant($"{"Create"}({hallNode.ContactCheckCurrentRange})");
        
        
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{"DebounceTimeInSeconds"} = {"SpecialDouble"}.{"Create"}(1)", scriptBuilder.CurrentIndent));
        
        // High resistance mode excites with voltage and measures current. That is why it takes its
        // compliance from CurrentLimit and uses the current range as the measurement range. The
        // other branch excites with current and uses the voltage range.
        if (hallNode.MeasurementMode == HallMeasurementMode.HighResistance)
        {
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(".ExcitationType = ExcitationType.Voltage", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{"ComplianceLimit"} = {hallNode.CurrentLimit}"), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{"ExcitationValueStart"} = {hallNode.ContactCheckStartExcitationVoltage}"), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{"ExcitationValueEnd"} = {hallNode.ContactCheckEndExcitationVoltage}"), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{"MeasurementRange"} = {"SpecialDouble"}.{currentRange}", scriptBuilder.CurrentIndent));
        }
        else
        {
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(".ExcitationType = ExcitationType.Current", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{"ComplianceLimit"} = {hallNode.ComplianceLimit}"), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{"ExcitationValueStart"} = {hallNode.ContactCheckStartExcitation}"), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{"ExcitationValueEnd"} = {hallNode.ContactCheckEndExcitation}"), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{"MeasurementRange"} = {"SpecialDouble"}.{voltageRange}", scriptBuilder.CurrentIndent));            
        }
        
        // The voltage excitation measurement range is written only in high resistance mode, and
        // never for an M91FastHallMeasurementNode.
        if (hallNode is not M91FastHallMeasurementNode && hallNode.MeasurementMode == HallMeasurementMode.HighResistance)
        {
            var voltageMeasurementRange = hallNode.ContactCheckVoltageExcitationMeasurementAutoRange ? "Auto" : FormattableString.Invariant($"{"Create"}({hallNode.ContactCheckVoltageExcitationMeasurementRange})");

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{"VoltageExcitationMeasurementRange"} = {"SpecialDouble"}.{voltageMeasurementRange}", scriptBuilder.CurrentIndent));
        }

        // The excitation range is fixed to Auto here, whatever the node's settings.
        var excitationRange = "Auto";
        
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{"ExcitationRange"} = {"SpecialDouble"}.{excitationRange}", scriptBuilder.CurrentIndent));
        
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{"BlankingTimeInSeconds"} = {"SpecialDouble"}.{"Create"}({hallNode.BlankingTime})"), scriptBuilder.CurrentIndent));
        
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{"NumberOfPoints"} = {"SpecialInteger"}.{"Create"}({hallNode.ContactCheckNumberOfPoints})", scriptBuilder.CurrentIndent));
        
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{"MinimumRSquared"} = {"SpecialDouble"}.{"Create"}({hallNode.ContactCheckMinimumRSquared})"), scriptBuilder.CurrentIndent));
        
        // Unindents first so that End With lines up with its With.
        scriptBuilder.UnIndent();

        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End With", scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.AppendLine();
        
        // These node hooks write their script after the setup object is fully configured and
        // before the measurement call.
        hallNode.AddContactCheckDeviceSetupScript(scriptBuilder);
        hallNode.AddContactCheckPreMeasurementScript(scriptBuilder);

        // Builds the declaration at depth zero and then applies the current indent once, which
        // avoids indenting it twice.
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(contactCheckResult.BuildCode(depth: 0), scriptBuilder.CurrentIndent));

        // With no gate bias instrument, only the setup is passed. Otherwise the address of the
        // gate bias compliance subroutine is passed as a second argument.
        if (hallNode.HallGateBiasInstrument == null)
        {
            scriptBuilder.Subroutines.AppendLine(
            ScriptHelpers.Indent($"{contactCheckResult.Name} = {hallNode.HallInstrumentName}.{"MeasureContactCheck"}({contactCheckSetup.Name})", scriptBuilder.CurrentIndent));
        }
        else
        {
            scriptBuilder.Subroutines.AppendLine(
                ScriptHelpers.Indent($"{contactCheckResult.Name} = {hallNode.HallInstrumentName}.{"MeasureContactCheck"}({contactCheckSetup.Name}, {"AddressOf"} {hallNode.CheckGateBiasDeviceComplianceSubroutineName})", scriptBuilder.CurrentIndent));

        }

        // The post-measurement script follows the measurement call and comes before the results
        // are converted.
        hallNode.AddPostMeasurementScript(scriptBuilder);

        // A comma is needed only when there are loop parameters. With none the call is
        // "result.ConvertToMeasurementResults(collection)". With "i, j" it becomes "(collection,
        // i, j)".
        var trailingComma = loopVarParams == string.Empty ? string.Empty : ", ";
        var convertToMesurementResult = $"{contactCheckResult.Name}.{"ConvertToMeasurementResults"}({contactCheckMeasurementResultsCollection.Name}{trailingComma}{loopVarParams})";
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(convertToMesurementResult, scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.AppendLine();
        
        // Returns the name of the report variable that the lines below append to.
        var contactCheckResultsVar = BuildContactCheckResults(hallNode, scriptBuilder, rawContactCheckReport, contactCheckMeasurementResultsCollection, contactCheckResult);
        
        scriptBuilder.Subroutines.AppendLine();
        // The header is first stored in a local rawHeader variable in the generated script. Then
        // it is appended as HTML, followed by the instrument's result JSON as formatted text.
        var rawHeader = BuildRawDataHeaderString(hallNode, scriptBuilder, "contact check");
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim rawHeader As String = {rawHeader}", scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckResultsVar}.{"AppendHtml"}(rawHeader)", scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
            $"{contactCheckResultsVar}.{"AppendText"}({"Script"}.{"FormatJson"}({hallNode.HallInstrumentName}.{"GetContactCheckMeasurementResultsJson"}))", scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.AppendLine();
        
        // The closing progress message is emitted after the report is written, just before the
        // return.
        hallNode.UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Contact check complete");

        // UnIndent then brings the indent back to the function's level, so End Function is
        // appended directly without indentation.
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"return {contactCheckResult.Name}", scriptBuilder.CurrentIndent));
        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.AppendLine("End Function");
    }
}
