/*
 * Emits two script functions into the builder's subroutine text: one runs a Fast Hall measurement
 * at the current loop field, and one runs a zero-field resistivity measurement. Each writes a
 * function signature from optional loop-variable fragments, configures a setup object, and calls
 * the Hall instrument. It then optionally opens a raw-data report and result tables, converts the
 * result into caller-supplied collections, reports progress and returns the result. Indentation is
 * tracked on the builder, so every Indent call must be matched by an UnIndent before the next
 * closing keyword. The two signatures order their parameters differently, so call sites in the
 * script must match each one.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using MCSPlatformCommon.Drivers;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MCSPlatform.Sequence.Interfaces;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        #region Script Generation

        /// <summary>
        /// Writes a complete Fast Hall function into scriptBuilder.Subroutines. loopVarSignature
        /// supplies extra declared parameters and loopVarParams the matching argument names passed
        /// on to the result conversions. The report, resistivity and collection variables are used
        /// only by name in the generated text.
        /// </summary>
        private void GenerateFastHallSubroutine(IScriptBuilder scriptBuilder, string loopVarSignature, string loopVarParams, VariableInfo rawHallReport, VariableInfo zeroFieldResistivity, VariableInfo fastHallSampleMeasurementResults, VariableInfo fastHallSummaryMeasurementResults)
        {
            // Generate the Fast Hall measurement results
            scriptBuilder.Subroutines.AppendLine();
            // Only the name and type of this variable are used here; its type doubles as the
            // function's return type.
            var result = new VariableInfo("result", "FastHallMeasurementResult", isDeclaration: true);
            // Always the first parameter of the generated function, and reused below when building
            // the raw-data header.
            var loopFieldDescription = new VariableInfo("loopFieldDescription", "String", isDeclaration: true);
            // Example: with EnableResistivity on and loopVarSignature "index As Integer", the
            // result reads "Function <name>(loopFieldDescription As String, <resistivity name> As
            // <type>, index As Integer) As FastHallMeasurementResult".
            var subroutineSignature = new StringBuilder($"Function {FastHallFunctionName}({loopFieldDescription.Name} As {loopFieldDescription.Type}");
            if (EnableResistivity)
            {
                // The resistivity parameter exists only when resistivity is enabled, which matches
                // the literal "0" used for the setup's Resistivity further down.
                subroutineSignature.Append($", {zeroFieldResistivity.Name} As {zeroFieldResistivity.Type}");
            }
            // An empty signature adds nothing, so no dangling comma appears before the closing
            // parenthesis.
            if (loopVarSignature != string.Empty)
            {
                subroutineSignature.Append($", {loopVarSignature}");
            }
            subroutineSignature.Append($") As {result.Type}");
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent(subroutineSignature.ToString(), scriptBuilder.CurrentIndent));

            // Indent to subroutine body.
            scriptBuilder.Indent();

            // Add a variable called fieldValueInTesla
            var fieldValueInTesla = new VariableInfo("fieldValueInTesla", "Field", isDeclaration: true);
            scriptBuilder.Subroutines.Append(fieldValueInTesla.BuildCode(scriptBuilder.CurrentIndent, false));
            // LoopField is not one of the parameters this method declares, so its name must
            // already be visible inside the generated function.
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{fieldValueInTesla.Name} = {LoopField.Name}.ConvertTo(FieldUnits.Tesla)", scriptBuilder.CurrentIndent));

            // Build and populate the Fast Hall measurement setup structure.
            var fastHallMeasurementSetup = new VariableInfo("setup", "FastHallMeasurementSetup", isDeclaration: true);
            scriptBuilder.Subroutines.Append(fastHallMeasurementSetup.BuildCode(scriptBuilder.CurrentIndent, false));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{fastHallMeasurementSetup.Name} = {fastHallMeasurementSetup.Type}.Create()", scriptBuilder.CurrentIndent));
            // Every property assignment up to End With starts with a dot and targets this setup
            // object; the Indent below is undone just before End With.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"With {fastHallMeasurementSetup.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            // With full optimization, the setup links to the last contact check and resistivity,
            // and excitation, ranges and blanking are not written. Otherwise each of them is set
            // explicitly.
            if (FullOptimization)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".LinkToLastContactCheckAndResistivity = True", scriptBuilder.CurrentIndent));
                // Thickness is written here only when resistivity is not enabled. A negative
                // thickness skips the line in both branches.
                if (SpecifySampleThickness && !EnableResistivity && SampleThickness >= 0.0d)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.SampleThicknessInMeters)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({SampleThickness})"), scriptBuilder.CurrentIndent));
                }
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.NumberOfVoltageCompensationSamplesToAverage)} = {nameof(SpecialInteger)}.{nameof(SpecialInteger.Default)}"), scriptBuilder.CurrentIndent));
            }
            else
            {
                // Both range strings are built before the mode branch because the two modes swap
                // which range is measured and which is excitation. Example: manual range 0.1
                // becomes "Create(0.1)", giving "SpecialDouble.Create(0.1)"; auto range gives
                // "SpecialDouble.Auto".
                var hallVoltageRangeString = !HallVoltageAutoRange ? $"{nameof(SpecialDouble.Create)}({HallVoltageRange.ToString(CultureInfo.InvariantCulture)})" : nameof(SpecialDouble.Auto);
                var hallCurrentRangeString = !HallCurrentAutoRange ? $"{nameof(SpecialDouble.Create)}({HallCurrentRange.ToString(CultureInfo.InvariantCulture)})" : nameof(SpecialDouble.Auto);

                // Standard resistance drives a current with a voltage compliance. The other mode
                // drives a voltage with a current limit, so the measurement range and excitation
                // measurement range strings trade places.
                if (MeasurementMode == HallMeasurementMode.StandardResistance)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".ExcitationType = ExcitationType.Current", scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.ComplianceLimit)} = {ComplianceLimit}"), scriptBuilder.CurrentIndent)); // Volts
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.ExcitationValue)} = {HallExcitationValue}"), scriptBuilder.CurrentIndent)); // Amps
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.MeasurementRange)} = {nameof(SpecialDouble)}.{hallVoltageRangeString}"), scriptBuilder.CurrentIndent)); // Volts
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.ExcitationMeasurementRange)} = {nameof(SpecialDouble)}.{hallCurrentRangeString}"), scriptBuilder.CurrentIndent)); // Amps
                }
                else
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".ExcitationType = ExcitationType.Voltage", scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.ComplianceLimit)} = {CurrentLimit}"), scriptBuilder.CurrentIndent)); // Amps
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.ExcitationValue)} = {HallExcitationValueVoltage}"), scriptBuilder.CurrentIndent)); // Volts
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.MeasurementRange)} = {nameof(SpecialDouble)}.{hallCurrentRangeString}"), scriptBuilder.CurrentIndent)); // Amps
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.ExcitationMeasurementRange)} = {nameof(SpecialDouble)}.{hallVoltageRangeString}"), scriptBuilder.CurrentIndent)); // Volts
                }

                // Blanking time, auto excitation range and a voltage-compensation average of 2
                // apply only to the non-optimized path; the optimized path uses the default
                // average instead.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.BlankingTimeInSeconds)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({BlankingTime})"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.ExcitationRange)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Auto)}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.NumberOfVoltageCompensationSamplesToAverage)} = SpecialInteger.Create(2)", scriptBuilder.CurrentIndent));

                if (SpecifySampleThickness && SampleThickness >= 0.0d)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.SampleThicknessInMeters)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({SampleThickness})"), scriptBuilder.CurrentIndent));
                }
            }

            // Written for both paths, after the mode-specific settings.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.MaxNumberOfSamples)} = {nameof(SpecialInteger)}.{nameof(SpecialInteger.Create)}({HallMaxNumberOfSamples})", scriptBuilder.CurrentIndent));

            if (UseNplc)
            {
                // Nplc is set only when requested; otherwise the setup keeps whatever Create gave
                // it.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.Nplc)} = {HallNplc}"), scriptBuilder.CurrentIndent));
            }

            if (UseCustomHallSnrValue)
            {
                // The value is rendered with invariant culture. When the text has no decimal
                // point, ".0" is added so the script receives a decimal literal: 5 becomes
                // "Create(5.0)" and 5.5 stays "Create(5.5)".
                scriptBuilder.Subroutines.Append(HallSnrValue.ToString(CultureInfo.InvariantCulture).Contains('.') ?
                    ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.MinimumHallVoltageSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({HallSnrValue})"), scriptBuilder.CurrentIndent)
                    : ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.MinimumHallVoltageSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({HallSnrValue}.0)"), scriptBuilder.CurrentIndent));
            }
            else
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.MinimumHallVoltageSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Infinity)}"), scriptBuilder.CurrentIndent)); // This is actually disabled
            }

            // When resistivity is disabled the function has no resistivity parameter, so the
            // literal 0 is passed instead of a name.
            var resistivityToUseAsInput = EnableResistivity ? zeroFieldResistivity.Name : "0";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.Resistivity)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({resistivityToUseAsInput})"), scriptBuilder.CurrentIndent));

            // Produces "fieldValueInTesla.Value.Value", which unwraps the converted field's value
            // and then its nullable double.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.UserDefinedFieldReadingInTesla)} = {fieldValueInTesla.Name}.{nameof(SpecialDouble.Value)}.{nameof(Nullable<double>.Value)}"), scriptBuilder.CurrentIndent));
            // Closes the indent opened for the With block, so that End With lines up with the
            // With.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End With", scriptBuilder.CurrentIndent));

            // Add the blank line before Fast Hall measurement code.
            scriptBuilder.Subroutines.AppendLine();

            // Build the Fast Hall measurement code.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(result.BuildCode(0, false), scriptBuilder.CurrentIndent));
            // The measurement happens here, after the setup is fully populated; everything below
            // only reports and converts this result.
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{result.Name} = {HallInstrumentName}.MeasureFastHall({fastHallMeasurementSetup.Name})", scriptBuilder.CurrentIndent));
            
            // Check if tables and/or raw data should be displayed. Make sure it is not displayed multiple times in the same run.
            var rawDataDisplayed = new VariableInfo("rawDataDisplayed", "Boolean", "False", null, true);
            // These flags guard the report and tables so they are created once per run. This only
            // holds if the declaration emitted by BuildCode with true keeps its value between
            // calls of the function.
            var tablesDisplayed = new VariableInfo("tablesDisplayed", "Boolean", "False", null, true);

            // Each flag is declared under the same condition as the If block that reads it, so no
            // block refers to an undeclared flag.
            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(rawDataDisplayed.BuildCode(0, true), scriptBuilder.CurrentIndent));
            }
            if (ShowTables)
            {
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent(tablesDisplayed.BuildCode(0, true), scriptBuilder.CurrentIndent));
            }

            // Stays null only when neither raw-data option is set, and in that case it is never
            // emitted. Showing takes precedence over saving when both are on.
            var rawReportScript = (string)null;
            if (ShowRawData)
            {
                // Shown reports get a visible title; the saved-only variant creates the report
                // without showing it.
                rawReportScript = $"{rawHallReport.Name} = Script.ShowReport(\"Fast Hall Raw Data\")";
            }
            else if (SaveRawData)
            {
                rawReportScript = $"{rawHallReport.Name} = Script.CreateReport()";
            }

            if (ShowRawData || SaveRawData)
            {
                // Opening the report inside the guard keeps repeated calls from opening a new
                // report each time. The flag is set inside the same block.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not {rawDataDisplayed.Name} Then", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawReportScript}", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawDataDisplayed.Name} = True", scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            }

            if (ShowTables)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not {tablesDisplayed.Name} Then", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                // The sample table comes first and the summary table second, each with its own
                // variable and tab name.
                AddTable(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, fastHallSampleMeasurementResults, "fastHallSampleResultsTable", "fastHallSampleTab", "FastHall Samples");
                scriptBuilder.Subroutines.AppendLine(); // blank line between tables
                AddTable(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, fastHallSummaryMeasurementResults, "fastHallSummaryResultsTable", "fastHallSummaryTab", "FastHall Results");
                scriptBuilder.Subroutines.AppendLine(); // blank line between tables
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{tablesDisplayed.Name} = True", scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"End If", scriptBuilder.CurrentIndent));
            }

            // Populate raw data tab with header and raw measurement data
            if (ShowRawData || SaveRawData)
            {
                // The declaration is split: the header expression follows on the next, further
                // indented, line.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim rawHeader As String = ", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                // The header is labelled "FastHall" and includes the loop field description
                // parameter, so each call's raw data is identified in the report.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(BuildRawDataLoopHeaderString(scriptBuilder, "FastHall", loopFieldDescription), scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawHallReport.Name}.AppendHtml(rawHeader)", scriptBuilder.CurrentIndent));
                // Appends the instrument's results JSON, formatted, after the HTML header for this
                // call.
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{rawHallReport.Name}.AppendText(Script.FormatJson({HallInstrumentName}.GetFastHallMeasurementResultsJson))", scriptBuilder.CurrentIndent));
            }

            // Example: loopVarParams "i, j" yields ", i, j"; empty yields nothing, so the argument
            // list ends after the units flag.
            var loopVar = (loopVarParams != string.Empty) ? $", {loopVarParams}" : string.Empty;
            // UseSiUnits.ToVb() writes the boolean as a script literal. The sample results are
            // converted before the summary.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{result.Name}.ConvertToSampleMeasurementResults({fastHallSampleMeasurementResults.Name}, {(UseSiUnits.ToVb())}{loopVar})", scriptBuilder.CurrentIndent));

            // Create a summary of the Hall measurement results and add it to the collection. This is done immediately after each call to make sure the UI progress bar remains updated.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{result.Name}.ConvertToSummaryMeasurementResults({fastHallSummaryMeasurementResults.Name}, {(UseSiUnits.ToVb())}{loopVar})", scriptBuilder.CurrentIndent));
            // Emitted after both conversions, so progress is reported only once the collections
            // hold this call's data.
            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Hall measurement complete");

            // Add the return statement.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"return {result.Name}", scriptBuilder.CurrentIndent));

            // UnIndent back to subroutine level.
            scriptBuilder.UnIndent();
            // Closes the indent opened for the function body; End Function sits at the signature's
            // level.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"End Function", scriptBuilder.CurrentIndent)); // Add end with no trailing lf for clean appending of next subroutine.
        }

        /// <summary>
        /// Writes the zero-field resistivity function. Unlike the Fast Hall function, loop
        /// parameters come first and loopFieldDescription last, and results are converted before
        /// any tables are built.
        /// </summary>
        private void GenerateZeroFieldResistivitySubroutine(IScriptBuilder scriptBuilder, string loopVarSignature, string loopVarParams, IVariableInfo rawZeroFieldResistivityReport, IVariableInfo zeroFieldResistivityMeasurementResultsCollection)
        {
            // Generate the resistivity measurement results
            scriptBuilder.Subroutines.AppendLine();
            var result = new VariableInfo("result", "ResistivityMeasurementResult", isDeclaration: true);
            var loopFieldDescription = new VariableInfo("loopFieldDescription", "String", isDeclaration: true);
            // The parameter list is opened here and completed below, depending on whether loop
            // parameters exist.
            var subroutineSignatureBuilder = new StringBuilder($"Function {ZeroFieldResistivityFunctionName}(");

            var prependString = string.Empty;
            if (!string.IsNullOrEmpty(loopVarSignature))
            {
                subroutineSignatureBuilder.Append(loopVarSignature);
                // The separator is set only when loop parameters were written, so an empty or null
                // signature gives "(loopFieldDescription As String)".
                prependString = ", ";
            }

            // Example: loopVarSignature "index As Integer" gives "Function <name>(index As
            // Integer, loopFieldDescription As String) As ResistivityMeasurementResult".
            subroutineSignatureBuilder.Append(prependString + $"{loopFieldDescription.Name} As {loopFieldDescription.Type}) As {result.Type}");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(subroutineSignatureBuilder.ToString(), scriptBuilder.CurrentIndent));

            // Indent to subroutine body.
            scriptBuilder.Indent();
            // Add Progress reporting for the zero-field resistivity measurement
            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Performing zero-field resistivity measurement");

            // Emits the resistivity setup code and returns its variable. The out dimension is
            // later passed to ConvertToMeasurementResults together with the sample geometry.
            var resistivityMeasurementSetup = GenerateResistivitySetup(scriptBuilder, out var dimension);

            // Add the blank line before resistivity code.
            scriptBuilder.Subroutines.AppendLine();

            // Build the resistivity measurement code.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(result.BuildCode(0, false), scriptBuilder.CurrentIndent));
            // The measurement is emitted before the conversion and tables, which both read its
            // result or the collection it fills.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{result.Name} = {HallInstrumentName}.MeasureResistivity({resistivityMeasurementSetup.Name})", scriptBuilder.CurrentIndent));

            // Create a summary of the resistivity measurement results and add it to the collection.
            prependString = (loopVarParams == string.Empty) ? string.Empty : ", ";
            // The geometry enum name is written as "SampleType.<value>". The separator is added
            // only when loopVarParams is not empty, the same way as the signature.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($"{result.Name}.{nameof(ResistivityMeasurementResult.ConvertToMeasurementResults)}({zeroFieldResistivityMeasurementResultsCollection.Name}, SampleType.{SampleGeometry}, {dimension}{prependString}{loopVarParams})"), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Check if tables and/or raw data should be displayed. Make sure it is not displayed multiple times in the same run.
            var rawDataDisplayed = new VariableInfo("rawDataDisplayed", "Boolean", "False", null, true);
            // The same once-per-run guard pattern as the Fast Hall function, with its own flags
            // local to this function.
            var tablesDisplayed = new VariableInfo("tablesDisplayed", "Boolean", "False", null, true);

            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(rawDataDisplayed.BuildCode(0, true), scriptBuilder.CurrentIndent));
            }
            if (ShowTables)
            {
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent(tablesDisplayed.BuildCode(0, true), scriptBuilder.CurrentIndent));
            }

            var rawReportScript = (string)null;
            if (ShowRawData)
            {
                // As before, showing wins over saving. This report has its own title and variable,
                // separate from the Fast Hall raw report.
                rawReportScript = $"{rawZeroFieldResistivityReport.Name} = Script.ShowReport(\"Zero-field Resistivity Raw Data\")";
            }
            else if (SaveRawData)
            {
                rawReportScript = $"{rawZeroFieldResistivityReport.Name} = Script.CreateReport()";
            }

            if (ShowRawData || SaveRawData)
            {
                // The report is created only on the first pass that sees the flag as False.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not {rawDataDisplayed.Name} Then", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawReportScript}", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawDataDisplayed.Name} = True", scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            }

            // Populate tables of zero-field resistivity measurement results.
            if (ShowTables)
            {
                // The tables read entries 0 and 1 of the collection, which the conversion emitted
                // above is expected to have filled.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not {tablesDisplayed.Name} Then", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();

                // Create and populate a table with resistance measurement data.
                var tableA = new VariableInfo("tableA", "Table", isDeclaration: true);
                var tableB = new VariableInfo("tableB", "Table", isDeclaration: true);
                // TrimEnd removes trailing whitespace from the declaration so the initializer can
                // follow on the same line.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{tableA.BuildCode(0, false).TrimEnd()} = Script.CreateTable({zeroFieldResistivityMeasurementResultsCollection.Name}(0))", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{tableB.BuildCode(0, false).TrimEnd()} = Script.CreateTable({zeroFieldResistivityMeasurementResultsCollection.Name}(1))", scriptBuilder.CurrentIndent));

                // Create a tab to host the two tables.
                var zeroFieldResistivityTab = new VariableInfo("zeroFieldResistivityTab", "ResultsTab", isDeclaration: true);
                // The tab is created with arguments 2 and 1, and the two tables are added at
                // positions (0, 0) and (1, 0).
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {zeroFieldResistivityTab.Name} As {zeroFieldResistivityTab.Type} = Script.CreateResultsTab(\"Zero-field Resistivity Results Tables\", 2, 1)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{zeroFieldResistivityTab.Name}.Add({tableA.Name}, 0, 0)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{zeroFieldResistivityTab.Name}.Add({tableB.Name}, 1, 0)", scriptBuilder.CurrentIndent));
                // Show the tab.
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{zeroFieldResistivityTab.Name}.Show()", scriptBuilder.CurrentIndent));
                // The flag is set only after the tab is shown, inside the guard.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{tablesDisplayed.Name} = True", scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"End If", scriptBuilder.CurrentIndent));
            }

            // Populate raw data tab with header and raw measurement data
            if (ShowRawData || SaveRawData)
            {
                // The header line continues with an indented expression labelled "zero-field
                // resistivity".
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim rawHeader As String = ", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(BuildRawDataLoopHeaderString(scriptBuilder, "zero-field resistivity", loopFieldDescription), scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawZeroFieldResistivityReport.Name}.AppendHtml(rawHeader)", scriptBuilder.CurrentIndent));
                // Appends this call's resistivity JSON after the header, using the resistivity
                // results JSON rather than the Fast Hall one.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawZeroFieldResistivityReport.Name}.AppendText(Script.FormatJson({HallInstrumentName}.GetResistivityMeasurementResultsJson))", scriptBuilder.CurrentIndent));
            }

            // Reported after the tables and raw data, pairing with the start message emitted at
            // the top of the body.
            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Zero-field resistivity measurement complete");

            // Add the return statement.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"return {result.Name}", scriptBuilder.CurrentIndent));

            // UnIndent back to subroutine level.
            scriptBuilder.UnIndent();
            // Closes the body indent, so End Function aligns with the signature.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"End Function", scriptBuilder.CurrentIndent)); // Add end with no trailing lf for clean appending of next subroutine.
        }
        #endregion
    }
}
