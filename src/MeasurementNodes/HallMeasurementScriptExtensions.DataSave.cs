/*
 * Generates the script text that saves a Hall measurement node's results and that runs its
 * resistivity measurement. The three Build*DataSave methods add save statements for the
 * contact-check, resistivity and Hall phases to the node's DataSaveScript buffer, following the
 * node's DataWriter save option. BuildDataSaveSubroutine then wraps that buffer in a named Sub,
 * adds a call to it at the end of the node, and clears the buffer, so it must run after the other
 * save builders. GenerateResistivitySubroutine writes a separate Function into the shared
 * Subroutines text. That Function configures a setup object, measures, converts the result into a
 * collection, and shows and fills the report. Every method keeps the builder's CurrentIndent
 * balanced by pairing each Indent with an UnIndent.
 */
using System;
using System.Linq;
using System.Windows.Media.Media3D;
using MCSPlatformCommon.Drivers;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

namespace PrisaDex.MeasurementNodes
{
    public static partial class HallMeasurementScriptExtensions
    {
        /// <summary>
        /// Adds the contact-check save statements to DataSaveScript. IndividualFiles emits a loop
        /// that saves each result under its own DataName. BulkOnly saves the raw report.
        /// IndividualAndBulk emits both, and any other option emits nothing.
        /// </summary>
        private static void BuildContactCheckDataSave(IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder,
            VariableInfo dataWriter, string rawContactCheckBaseName, VariableInfo rawContactCheckReport, VariableInfo contactCheckMeasurementResultsCollection)
        {
            // When external saving is off, nothing is appended, and BuildDataSaveSubroutine later
            // emits no Sub at all.
            if (!hallNode.DataWriter.SaveExternalData)
                return;

            if (hallNode.DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualFiles ||
                hallNode.DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualAndBulk)
            {
                // The loop variable is given its own name here so it does not clash with the
                // resistivity loop's variable in the same Sub body.
                var resultVar = "ccResult";

                var loopLine = "For Each " + resultVar + " As MeasurementResults In " +
                               contactCheckMeasurementResultsCollection.Name;
                hallNode.DataSaveScript.Append(loopLine.Indent(scriptBuilder.CurrentIndent));

                // The save line is indented one level inside the For Each. The UnIndent below
                // restores the level before "Next", so the builder's indent ends where it started.
                scriptBuilder.Indent();

                // Save each individual MeasurementResults object
                var saveLine = dataWriter.Name + ".Save(" + resultVar + ".DataName, " +
                               resultVar + ")";
                hallNode.DataSaveScript.Append(saveLine.Indent(scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();

                hallNode.DataSaveScript.AppendLine("Next".Indent(scriptBuilder.CurrentIndent));
            }

            // Bulk saving writes the raw report's Content under the fixed base name passed in,
            // with an ".html" extension, rather than one file per result.
            if (hallNode.DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.BulkOnly ||
                hallNode.DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualAndBulk)
            {
                // Save Raw DataName
                var rawReportSaveLine = dataWriter.Name + ".Save(\"" + rawContactCheckBaseName + "\", " +
                                        rawContactCheckReport.Name + ".Content, \".html\")";
                hallNode.DataSaveScript.Append(rawReportSaveLine.Indent(scriptBuilder.CurrentIndent));
            }
        }

        /// <summary>
        /// Has the same structure and option handling as the contact-check save, but applies to the
        /// resistivity results collection and raw report.
        /// </summary>
        private static void BuildResistivityDataSave(IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder,
            VariableInfo dataWriter, string rawResistivityBaseName, VariableInfo rawResistivityReport, VariableInfo resistivityMeasurementResultsCollection)
        {
            if (!hallNode.DataWriter.SaveExternalData)
                return;

            // The blank line separates this block from whatever was appended before it in the
            // shared DataSaveScript buffer.
            hallNode.DataSaveScript.AppendLine();

            if (hallNode.DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualFiles ||
                hallNode.DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualAndBulk)
            {
                // Uses a loop variable name distinct from "ccResult" so the two loops can sit in
                // the same generated Sub without a conflict.
                var resultVar = "resistivityResult";
                var loopLine = "For Each " + resultVar + " As MeasurementResults In " +
                               resistivityMeasurementResultsCollection.Name;
                hallNode.DataSaveScript.Append(loopLine.Indent(scriptBuilder.CurrentIndent));

                scriptBuilder.Indent();

                // Save each individual MeasurementResults object
                var saveLine = dataWriter.Name + ".Save(" + resultVar + ".DataName, " +
                               resultVar + ")";
                hallNode.DataSaveScript.Append(saveLine.Indent(scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();

                hallNode.DataSaveScript.AppendLine("Next".Indent(scriptBuilder.CurrentIndent));
            }

            if (hallNode.DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.BulkOnly ||
                hallNode.DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualAndBulk)
            {
                // Save Raw DataName
                var rawReportSaveLine = dataWriter.Name + ".Save(\"" + rawResistivityBaseName + "\", " +
                                        rawResistivityReport.Name + ".Content, \".html\")";
                hallNode.DataSaveScript.Append(rawReportSaveLine.Indent(scriptBuilder.CurrentIndent));
            }
        }

        /// <summary>
        /// Adds the Hall-phase save statements. The sample and summary results are saved
        /// individually, and the raw Hall report is saved in bulk. When resistivity and full
        /// optimization are both on, each block is wrapped in a check on the zero-field resistivity
        /// value.
        /// </summary>
        private static void BuildHallDataSave(IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder, VariableInfo dataWriter,
            string rawHallBaseName, VariableInfo rawHallReport, VariableInfo hallSampleResults, VariableInfo hallSummaryResults, VariableInfo zeroFieldResistivity)
        {
            if (!hallNode.DataWriter.SaveExternalData)
                return;

            hallNode.DataSaveScript.AppendLine();

            if (hallNode.DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualFiles ||
                hallNode.DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualAndBulk)
            {
                //If there was no resistivity, the hall script should just dump whatever data it has for sample results.  Otherwise, wait until results are complete.
                if (hallNode.EnableResistivity && hallNode.FullOptimization)
                {
                    // Emits a guard so the saves run only when the zero-field resistivity is
                    // non-negative. "0#" is a VB Double literal. The extra Indent must be undone
                    // by the matching branch below, which tests the same condition.
                    hallNode.DataSaveScript.Append(("If " + zeroFieldResistivity.Name + " >= 0# Then").Indent(scriptBuilder.CurrentIndent));
                    scriptBuilder.Indent();
                }

                // Both result objects are saved under their own DataName. Without the guard, they
                // are saved as they stand.
                var saveLine = dataWriter.Name + ".Save(" + hallSampleResults.Name + ".DataName, " + hallSampleResults.Name + ")";
                hallNode.DataSaveScript.Append(saveLine.Indent(scriptBuilder.CurrentIndent));

                saveLine = dataWriter.Name + ".Save(" + hallSummaryResults.Name + ".DataName, " + hallSummaryResults.Name + ")";
                hallNode.DataSaveScript.Append(saveLine.Indent(scriptBuilder.CurrentIndent));

                // Repeats the opening condition exactly so that "End If" and the UnIndent are
                // emitted only when the If and its Indent were.
                if (hallNode.EnableResistivity && hallNode.FullOptimization)
                {
                    scriptBuilder.UnIndent();
                    hallNode.DataSaveScript.Append("End If".Indent(scriptBuilder.CurrentIndent));
                    hallNode.DataSaveScript.AppendLine();
                }
            }

            if (hallNode.DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.BulkOnly ||
                hallNode.DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualAndBulk)
            {
                // The raw-report save gets the same non-negative resistivity guard as the
                // individual saves. Each block opens and closes its own If.
                if (hallNode.EnableResistivity && hallNode.FullOptimization)
                {
                    hallNode.DataSaveScript.Append(("If " + zeroFieldResistivity.Name + " >= 0# Then").Indent(scriptBuilder.CurrentIndent));
                    scriptBuilder.Indent();
                }

                // Save Raw DataName
                var rawReportSaveLine = dataWriter.Name + ".Save(\"" + rawHallBaseName + "\", " + rawHallReport.Name + ".Content, \".html\")";
                hallNode.DataSaveScript.Append(rawReportSaveLine.Indent(scriptBuilder.CurrentIndent));

                if (hallNode.EnableResistivity && hallNode.FullOptimization)
                {
                    scriptBuilder.UnIndent();
                    hallNode.DataSaveScript.Append("End If".Indent(scriptBuilder.CurrentIndent));
                    hallNode.DataSaveScript.AppendLine();
                }
            }
        }

        /// <summary>
        /// Writes a VB Function that takes the loop variables in loopVarSignature and returns a
        /// ResistivityMeasurementResult. The Function runs one measurement, converts it into
        /// resistivityMeasurementResultsCollection, and on first use creates the result tables,
        /// tabs and raw report. On each call it appends the header and measurement JSON to that
        /// report.
        /// </summary>
        private static void GenerateResistivitySubroutine(IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder, VariableInfo rawResistivityReport,
            string loopVarSignature, string loopVarParams, VariableInfo resistivityMeasurementResultsCollection)
        {
            // Build the function
            scriptBuilder.Subroutines.AppendLine();
            var resistivityFunctionName = hallNode.ResistivityFunctionName;
            var resistivityResultVar = new VariableInfo("result", "ResistivityMeasurementResult", null, null, true);
            scriptBuilder.Subroutines.AppendLine("Function " + resistivityFunctionName + "(" + loopVarSignature + ") As " + resistivityResultVar.Type);
            scriptBuilder.Indent();

            // Emits the progress message as the first statement inside the Function body.
            hallNode.UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Performing resistivity measurement");

            var setup = new VariableInfo("setup", "ResistivityMeasurementSetup", null, null, true);
            scriptBuilder.Subroutines.Append(setup.BuildCode(scriptBuilder.CurrentIndent));

            // Keeps the geometry for the later ConvertToMeasurementResults call, where it is
            // written as "SampleType.<value>".
            SampleType sampleType = hallNode.SampleGeometry;
            // The setup factory receives the VB boolean form of whether the geometry is HallBar.
            scriptBuilder.Subroutines.Append((setup.Name + " = " + setup.Type + ".Create(" + (hallNode.SampleGeometry == SampleType.HallBar).ToVb() + ")").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(("With " + setup.Name).Indent(scriptBuilder.CurrentIndent));
            // Opens the With block's indent level, which is closed by the UnIndent just before
            // "End With".
            scriptBuilder.Indent(); 
            // The Invariant formatting keeps numbers in invariant-culture form, such as "1" or
            // "0.5", so the script text does not depend on the machine's culture. This line yields
            // ".DebounceTimeInSeconds = SpecialDouble.Create(1)".
            scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"DebounceTimeInSeconds"} = {"SpecialDouble"}.{"Create"}({1d})")).Indent(scriptBuilder.CurrentIndent));

            // Without full optimization, every excitation and range setting is written explicitly.
            // With full optimization, only the link to the last contact check is set.
            if (!hallNode.FullOptimization)
            {
                // Each range becomes either "Auto" or "Create(value)", and is later prefixed with
                // "SpecialDouble.". For example, a manual voltage range of 0.1 gives
                // "SpecialDouble.Create(0.1)".
                var voltageRange = (hallNode.ResistivityVoltageAutoRange?"Auto": FormattableString.Invariant($"{"Create"}({hallNode.ResistivityVoltageRange})"));
                var currentRange = (hallNode.ResistivityCurrentAutoRange ? "Auto" : FormattableString.Invariant($"{"Create"}({hallNode.ResistivityCurrentRange})"));

                // High-resistance mode drives voltage, uses CurrentLimit as compliance, and swaps
                // which range applies to excitation and which to measurement. The other modes
                // drive current and use ComplianceLimit.
                if (hallNode.MeasurementMode == HallMeasurementMode.HighResistance)
                {
                    scriptBuilder.Subroutines.Append((".ExcitationType = ExcitationType.Voltage").Indent(scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"ComplianceLimit"} = {hallNode.CurrentLimit}")).Indent(scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"ExcitationValue"} = {hallNode.ResistivityExcitationVoltage}")).Indent(scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"ExcitationMeasurementRange"} = {"SpecialDouble"}.{voltageRange}")).Indent(scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"MeasurementRange"} = {"SpecialDouble"}.{currentRange}")).Indent(scriptBuilder.CurrentIndent));
                }
                else
                {
                    scriptBuilder.Subroutines.Append((".ExcitationType = ExcitationType.Current").Indent(scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"ComplianceLimit"} = {hallNode.ComplianceLimit}")).Indent(scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"ExcitationValue"} = {hallNode.ResistivityExcitation}")).Indent(scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"ExcitationMeasurementRange"} = {"SpecialDouble"}.{currentRange}")).Indent(scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"MeasurementRange"} = {"SpecialDouble"}.{voltageRange}")).Indent(scriptBuilder.CurrentIndent));
                }

                scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"MeasurementMode"} = {"HallMeasurementMode"}.{hallNode.MeasurementMode}")).Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"BlankingTimeInSeconds"} = {"SpecialDouble"}.{"Create"}({hallNode.BlankingTime})")).Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"ExcitationRange"} = {"SpecialDouble"}.{"Auto"}")).Indent(scriptBuilder.CurrentIndent));

                // Only Hall bar geometry emits arm separation and width. Other geometries leave
                // these unset.
                if (hallNode.SampleGeometry == SampleType.HallBar)
                {
                    scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"SampleArmSeparationInMeters"} = {hallNode.HallBarSeparation}")).Indent(scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"SampleWidthInMeters"} = {hallNode.HallBarWidth}")).Indent(scriptBuilder.CurrentIndent));
                }
            }
            else
            {
                scriptBuilder.Subroutines.Append((".LinkToLastContactCheck = True").Indent(scriptBuilder.CurrentIndent));
            }

            // This line uses plain interpolation without Invariant. The sample count is an
            // integer, such as "SpecialInteger.Create(10)".
            scriptBuilder.Subroutines.Append(($".{"MaxNumberOfSamples"} = {"SpecialInteger"}.{"Create"}({hallNode.ResistivityNumberOfSamples})").Indent(scriptBuilder.CurrentIndent));

            // Sample thickness - Handled here because it is needed for results
            double sampleThickness = 0;

            // Thickness is written only when it is requested, present and not negative. Otherwise
            // the setup gets no thickness, and 0 is passed to the result conversion below.
            if (hallNode.SpecifySampleThickness && hallNode.SampleThickness.HasValue && hallNode.SampleThickness >= 0)
            {
                scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"SampleThicknessInMeters"} = {"SpecialDouble"}.{"Create"}({hallNode.SampleThickness})")).Indent(scriptBuilder.CurrentIndent));
                sampleThickness = hallNode.SampleThickness.Value;
            }

            // Without a custom value, the minimum SNR is set to SpecialDouble.Infinity rather than
            // a number.
            scriptBuilder.Subroutines.Append(hallNode.UseCustomResistivitySnrValue ?
                (FormattableString.Invariant($".{"MinimumSnr"} = {"SpecialDouble"}.{"Create"}({hallNode.ResistivitySnrValue})")).Indent(scriptBuilder.CurrentIndent)
                : (FormattableString.Invariant($".{"MinimumSnr"} = {"SpecialDouble"}.{"Infinity"}")).Indent(scriptBuilder.CurrentIndent));

            if (hallNode.UseNplc)
            {
                scriptBuilder.Subroutines.Append((FormattableString.Invariant($".{"Nplc"} = {hallNode.ResistivityNplc}")).Indent(scriptBuilder.CurrentIndent));
            }

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(("End With").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // Device setup and pre-measurement script are emitted after "End With" and before the
            // measurement call, so they can use the configured setup.
            hallNode.AddResistivityDeviceSetupScript(scriptBuilder);
            hallNode.AddResistivityPreMeasurementScript(scriptBuilder);

            scriptBuilder.Subroutines.Append(resistivityResultVar.BuildCode().Indent(scriptBuilder.CurrentIndent));
            // When a gate bias instrument is present, the measurement also receives the address of
            // the gate compliance-check subroutine as a callback. Otherwise only the setup is
            // passed.
            scriptBuilder.Subroutines.AppendLine(
                hallNode.HallGateBiasInstrument is null
                    ? (resistivityResultVar.Name + " = " + hallNode.HallInstrumentName + ".MeasureResistivity(" + setup.Name + ")").Indent(scriptBuilder.CurrentIndent)
                    : (resistivityResultVar.Name + " = " + hallNode.HallInstrumentName + ".MeasureResistivity(" + setup.Name + ", AddressOf " + hallNode.CheckGateBiasDeviceComplianceSubroutineName + ")").Indent(scriptBuilder.CurrentIndent));

            hallNode.AddPostMeasurementScript(scriptBuilder);

            // Convert the result to the array of measurement result
            var loopVarDelimiter = (loopVarParams == string.Empty) ? string.Empty : ", ";
            scriptBuilder.Subroutines.Append((FormattableString.Invariant($"{resistivityResultVar.Name}.{"ConvertToMeasurementResults"}({resistivityMeasurementResultsCollection.Name}, {"SampleType"}.{sampleType}, {sampleThickness}{loopVarDelimiter}{loopVarParams})")).Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // The raw report variable is assigned inside this block, so the tables, tabs and
            // report are created only on the first call. Later calls skip straight to appending
            // data.
            scriptBuilder.Subroutines.Append(("If " + rawResistivityReport.Name + " Is Nothing Then").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            // Create the Results Tabs
            var resistivitySampleTableA = new VariableInfo("tableA", "Table", null, null, true);
            var resistivitySampleTableB = new VariableInfo("tableB", "Table", null, null, true);
            var resistivitySampleTableAvg = new VariableInfo("averagesTable", "Table", null, null, true);
            // TrimEnd strips the trailing whitespace of the declaration so that "=
            // Script.CreateTable(...)" joins it on the same line. The script reads items 0, 1 and
            // 2 of the collection, so the conversion above is expected to have filled at least
            // three.
            scriptBuilder.Subroutines.Append((resistivitySampleTableA.BuildCode().TrimEnd() + " = Script." +
                                             "CreateTable(" + resistivityMeasurementResultsCollection.Name + "(0))").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((resistivitySampleTableA.Name + ".Title = \"Geometry A\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((resistivitySampleTableB.BuildCode().TrimEnd() + " = Script." +
                                             "CreateTable(" + resistivityMeasurementResultsCollection.Name + "(1))").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((resistivitySampleTableB.Name + ".Title = \"Geometry B\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((resistivitySampleTableAvg.BuildCode().TrimEnd() + " = Script." +
                                              "CreateTable(" + resistivityMeasurementResultsCollection.Name +
                                              "(2))").Indent(scriptBuilder.CurrentIndent));

            var resistivitySamplesTab = new VariableInfo("resistivitySamplesTab", "ResultsTab", null, null, true);
            // This tab is created with arguments 2, 1 and holds the two geometry tables at cells
            // (0,0) and (1,0). The averages tab below uses 1, 1 and has a single cell.
            scriptBuilder.Subroutines.Append(("Dim " + resistivitySamplesTab.Name + " As " + resistivitySamplesTab.Type +
                                              " = Script.CreateResultsTab(\"Resistivity Sample Tables\", 2, 1)").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((resistivitySamplesTab.Name + ".Add(" + resistivitySampleTableA.Name +
                                              ", 0, 0)").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((resistivitySamplesTab.Name + ".Add(" + resistivitySampleTableB.Name +
                                              ", 1, 0)").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((resistivitySamplesTab.Name + ".Show()").Indent(scriptBuilder.CurrentIndent));

            var resistivityAveragesTab = new VariableInfo("resistivityAveragesTab", "ResultsTab", null, null, true);
            scriptBuilder.Subroutines.Append(("Dim " + resistivityAveragesTab.Name + " As " + resistivityAveragesTab.Type +
                                              " = Script.CreateResultsTab(\"Resistivity Averages\", 1, 1)").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((resistivityAveragesTab.Name + ".Add(" + resistivitySampleTableAvg.Name +
                                              ", 0, 0)").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((resistivityAveragesTab.Name + ".Show()").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Show raw dump report
            scriptBuilder.Subroutines.Append((rawResistivityReport.Name + " = Script.ShowReport(\"Resistivity Raw Data\")").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(("End If").Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Add html header to the top of the file:
            scriptBuilder.Subroutines.Append(("Dim rawHeader As String = ").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent(); // A bit goofy, but allows additional lines to refer to temporary Dim row above prior to assign
            scriptBuilder.Subroutines.Append(BuildRawDataHeaderString(hallNode, scriptBuilder, "resistivity").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append((rawResistivityReport.Name + ".AppendHtml(rawHeader)").Indent(scriptBuilder.CurrentIndent));
            // Appending runs on every call, outside the If block, so each measurement adds its own
            // header and formatted JSON to the same report.
            scriptBuilder.Subroutines.Append((rawResistivityReport.Name + ".AppendText(Script." +
                                             "FormatJson(" + hallNode.HallInstrumentName + ".GetResistivityMeasurementResultsJson))")
                .Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            hallNode.UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Resistivity measurement complete");
            // The returned result comes after the conversion and report output, so callers receive
            // it only once the collection and report are up to date.
            scriptBuilder.Subroutines.Append(("return " + resistivityResultVar.Name).Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Function");
        }

        /// <summary>
        /// Turns the buffered DataSaveScript into "Sub SaveHallExternalData_&lt;address&gt;()" in
        /// Subroutines and appends a matching "Call" to the end-of-node block. The node address in
        /// the name keeps the Subs of different nodes distinct.
        /// </summary>
        private static void BuildDataSaveSubroutine(IHallMeasurementNode hallNode,
            IScriptBuilder scriptBuilder)
        {
            if (!hallNode.DataWriter.SaveExternalData)
                return;

            // Add the call to the end of Node
            var subName = "SaveHallExternalData_" + hallNode.ScriptFriendlyAddress + "()";
            var callLine = "Call " + subName;
            scriptBuilder.EndOfNodeBlock.AppendLine(callLine.Indent(scriptBuilder.CurrentIndent));

            var sub = scriptBuilder.Subroutines;
            sub.AppendLine();

            var header = "Sub " + subName;
            sub.Append(header.Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // The buffered text is copied into the Sub one level deeper than the header. If
            // DataSaveScript is empty, this yields a Sub with no statements.
            sub.Append(hallNode.DataSaveScript.ToString().Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            header = "End Sub";
            sub.Append(header.Indent(scriptBuilder.CurrentIndent));

            // Clearing happens after the text has been copied. This leaves the buffer empty for
            // the next node's save builders and stops the statements from being emitted twice.
            hallNode.DataSaveScript.Clear();
        }
    }
}
