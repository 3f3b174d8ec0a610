/*
 * Builds the text of three script functions for the fast Hall measurement node: one for
 * resistivity and two for contact-check optimization, one with field and one at zero field. Each
 * generator appends its output to scriptBuilder.Subroutines in a fixed order: a Function header
 * whose parameters are the loop-variable signature followed by loopFieldDescription, a progress
 * message, a setup block, the instrument call, a conversion of the result into a results
 * collection, optional raw-data report output, a closing progress message and a return. The
 * builder's indent level is shared state, and each Indent in these methods is paired with an
 * UnIndent so that End Function lines up with its Function line. The resistivity function gets its
 * setup from GenerateResistivitySetup, which also passes back the sample thickness used in the
 * conversion call. Both optimization functions get their setup from GenerateOptimizationSetup.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using FluentValidation;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        /// <summary>
        /// Generates the resistivity subroutine.
        /// </summary>
        /// <param name="scriptBuilder">The script builder.</param>
        /// <param name="loopVarSignature">The loop var signature.</param>
        /// <param name="loopVarParams">The loop var params.</param>
        /// <param name="rawResistivityReport">The raw resistivity report.</param>
        /// <param name="resistivityMeasurementResultsCollection">The resistivity measurement results collection.</param>
        private void GenerateResistivitySubroutine(IScriptBuilder scriptBuilder, string loopVarSignature, string loopVarParams,
            VariableInfo rawResistivityReport, VariableInfo resistivityMeasurementResultsCollection)
        {
            // Function definition
            scriptBuilder.Subroutines.AppendLine();
            // resultVariable's Type becomes the declared return type of the generated function,
            // and its Name is what the function returns at the end.
            var resultVariable = new VariableInfo("result", "ResistivityMeasurementResult", null, null, true);
            var loopFieldDescription = new VariableInfo("loopFieldDescription", "String", null, null, true);
            var signature = new StringBuilder();
            signature.Append("Function " + ResistivityFunctionName + "(");
            // The separator stays empty when there are no loop variables, so the header never
            // starts its parameter list with a comma. With loopVarSignature "field As Double" the
            // header reads "Function …(field As Double, loopFieldDescription As String) As
            // ResistivityMeasurementResult".
            var and = string.Empty;
            if (!string.IsNullOrEmpty(loopVarSignature))
            {
                signature.Append(loopVarSignature);
                and = ", ";
            }

            signature.Append(and + loopFieldDescription.Name + " As " + loopFieldDescription.Type + ") As " + resultVariable.Type);
            // The header is written at the current indent, and then the builder is indented so the
            // body nests under it. The matching UnIndent comes just before End Function.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(signature.ToString(), scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Performing resistivity measurement");

            // Setting up the MeasurementSetup
            var resistivitySetup = GenerateResistivitySetup(scriptBuilder, out var workingSampleThickness);

            // Generating Results
            scriptBuilder.Subroutines.AppendLine();
            // Declares the result variable and then assigns it from the instrument's
            // MeasureResistivity call, which receives the setup variable built just above.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(resultVariable.BuildCode(), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(resultVariable.Name + " = " + HallInstrumentName + ".MeasureResistivity(" + resistivitySetup.Name + ")", scriptBuilder.CurrentIndent));

            // Adding results into the results table and optinoally showing the data
            and = loopVarParams == string.Empty ? string.Empty : ", ";
            // The call passes the collection, the geometry as a SampleType member, the working
            // thickness and then the loop parameters. For example, a Hall bar with no thickness
            // specified and loopVarParams "field" gives "result.ConvertToMeasurementResults(coll,
            // SampleType.HallBar, 0, field)".
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                string.Format(CultureInfo.InvariantCulture, "{0}.{1}({2}, {3}.{4}, {5}{6}{7})", resultVariable.Name,
                    "ConvertToMeasurementResults", resistivityMeasurementResultsCollection.Name, nameof(SampleType),
                    SampleGeometry, workingSampleThickness, and, loopVarParams), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Dealing with displaying data.
            var rawDataDisplayed = new VariableInfo("rawDataDisplayed", nameof(Boolean), bool.FalseString, null, true);
            var tablesDisplayed = new VariableInfo("tablesDisplayed", nameof(Boolean), bool.FalseString, null, true);
            if (ShowRawData || SaveRawData)
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(rawDataDisplayed.BuildCode(isDeclaration: true), scriptBuilder.CurrentIndent));

            if (ShowTables)
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent(tablesDisplayed.BuildCode(isDeclaration: true), scriptBuilder.CurrentIndent));

            // ShowRawData takes precedence. When both options are set, the report is opened with
            // ShowReport. When only SaveRawData is set, it is created with CreateReport and not
            // shown. If neither is set, displayRawData stays null and the block that would write
            // it is skipped.
            string displayRawData = null;
            if (ShowRawData)
            {
                displayRawData = rawResistivityReport.Name + " = Script.ShowReport(\"Resistivity Raw Data\")";
            }
            else if (SaveRawData)
            {
                displayRawData = rawResistivityReport.Name + " = Script.CreateReport()";
            }

            if (ShowRawData || SaveRawData)
            {
                // The report line runs inside "If Not rawDataDisplayed Then", and the flag is set
                // to True right after it.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("If Not " + rawDataDisplayed.Name + " Then", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(displayRawData, scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(rawDataDisplayed.Name + " = True", scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            }

            if (ShowTables)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("If Not " + tablesDisplayed.Name + " Then", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                // The generated code builds tableA and tableB from elements 0 and 1 of the results
                // collection.
                var tabA = new VariableInfo("tableA", "Table", null, null, true);
                var tabB = new VariableInfo("tableB", "Table", null, null, true);
                // TrimEnd strips trailing whitespace from the built declaration, so that the "=
                // Script.CreateTable(...)" assignment can follow on the same line.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(tabA.BuildCode().TrimEnd() + " = Script.CreateTable(" + resistivityMeasurementResultsCollection.Name + "(0))", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(tabB.BuildCode().TrimEnd() + " = Script.CreateTable(" + resistivityMeasurementResultsCollection.Name + "(1))", scriptBuilder.CurrentIndent));
                var resTab = new VariableInfo("resistivityTab", "ResultsTab", null, null, true);
                // The results tab is created with a title and the arguments 2 and 1. The Add calls
                // below place tableA at (0, 0) and tableB at (1, 0), and Show is then called once.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim " + resTab.Name + " As " + resTab.Type + " = Script.CreateResultsTab(\"Resistivity Results Tables\", 2, 1)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(resTab.Name + ".Add(" + tabA.Name + ", 0, 0)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(resTab.Name + ".Add(" + tabB.Name + ", 1, 0)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent(resTab.Name + ".Show()", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(tablesDisplayed.Name + " = True", scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            }

            if (ShowRawData || SaveRawData)
            {
                // The header assignment is split. "Dim rawHeader As String = " is written first,
                // and the expression returned by BuildRawDataLoopHeaderString follows at one
                // deeper indent.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim rawHeader As String = ", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(BuildRawDataLoopHeaderString(scriptBuilder, "resistivity", loopFieldDescription), scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                // The loop header goes into the report as HTML, followed by the instrument's
                // resistivity results JSON, formatted by Script.FormatJson and appended as text.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(rawResistivityReport.Name + ".AppendHtml(rawHeader)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(rawResistivityReport.Name + ".AppendText(Script.FormatJson(" + HallInstrumentName + ".GetResistivityMeasurementResultsJson))", scriptBuilder.CurrentIndent));
            }
            // Writing return value
            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Resistivity measurement complete");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("return " + resultVariable.Name, scriptBuilder.CurrentIndent));
            // Reverses the body indent from the header, so End Function is written at the same
            // level as the Function line.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Generates the resistivity setup.
        /// </summary>
        /// <param name="scriptBuilder">The script builder.</param>
        /// <param name="workingSampleThickness">The working sample thickness.</param>
        /// <returns></returns>
        private VariableInfo GenerateResistivitySetup(IScriptBuilder scriptBuilder, out double workingSampleThickness)
        {
            // Declares setup at the current indent and then assigns it from Create. Create
            // receives the Hall-bar test (true only for SampleType.HallBar) converted by
            // ScpiUtilities.ToVb.
            var setup = new VariableInfo("setup", "ResistivityMeasurementSetup", null, null, true);
            scriptBuilder.Subroutines.AppendLine(setup.BuildCode(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(setup.Name + " = " + setup.Type + ".Create(" + ScpiUtilities.ToVb(SampleGeometry == SampleType.HallBar) + ")", scriptBuilder.CurrentIndent));
            // Every assignment below starts with "." and depends on this With block, which is
            // closed by End With after the matching UnIndent.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("With " + setup.Name, scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // Without full optimization, the excitation, ranges, blanking and Hall-bar geometry
            // are written explicitly. With full optimization, only LinkToLastContactCheck = True
            // is written, and none of those values are emitted.
            if (!FullOptimization)
            {
                // Each range becomes either "Auto" or "Create(value)" and is later prefixed with
                // SpecialDouble. For example, a fixed voltage range of 0.1 gives
                // "SpecialDouble.Create(0.1)".
                var voltageRange = ResistivityVoltageAutoRange ? "Auto" : "Create(" + ResistivityVoltageRange.ToString(CultureInfo.InvariantCulture) + ")";
                var currentRange = ResistivityCurrentAutoRange ? "Auto" : "Create(" + ResistivityCurrentRange.ToString(CultureInfo.InvariantCulture) + ")";
                // StandardResistance uses current excitation: ComplianceLimit is the compliance,
                // the current range goes to ExcitationMeasurementRange and the voltage range goes
                // to MeasurementRange. Every other mode uses voltage excitation, with CurrentLimit
                // as the compliance and the two ranges swapped.
                if (MeasurementMode == HallMeasurementMode.StandardResistance)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(".ExcitationType = ExcitationType.Current", scriptBuilder.CurrentIndent));
                    // nameof(ComplianceLimit) yields the literal text "ComplianceLimit". The
                    // voltage branch therefore writes the same script property name even though
                    // its value comes from CurrentLimit.
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}", nameof(ComplianceLimit), ComplianceLimit), scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}", "ExcitationValue", ResistivityExcitation), scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}.{2}", "ExcitationMeasurementRange", nameof(SpecialDouble), currentRange), scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}.{2}", "MeasurementRange", nameof(SpecialDouble), voltageRange), scriptBuilder.CurrentIndent));
                }
                else
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(".ExcitationType = ExcitationType.Voltage", scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}", nameof(ComplianceLimit), CurrentLimit), scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}", "ExcitationValue", ResistivityExcitationVoltage), scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}.{2}", "ExcitationMeasurementRange", nameof(SpecialDouble), voltageRange), scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}.{2}", "MeasurementRange", nameof(SpecialDouble), currentRange), scriptBuilder.CurrentIndent));
                }
                // The blanking time is always wrapped in SpecialDouble.Create, and ExcitationRange
                // is always set to SpecialDouble.Auto in this branch.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}.{2}({3})", "BlankingTimeInSeconds", nameof(SpecialDouble), "Create", BlankingTime), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}.{2}", "ExcitationRange", nameof(SpecialDouble), "Auto"), scriptBuilder.CurrentIndent));
                // Arm separation and width are written only for Hall-bar geometry. Other
                // geometries get neither line.
                if (SampleGeometry == SampleType.HallBar)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}", "SampleArmSeparationInMeters", HallBarSeparation), scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}", "SampleWidthInMeters", HallBarWidth), scriptBuilder.CurrentIndent));
                }
            }
            else
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(".LinkToLastContactCheck = True", scriptBuilder.CurrentIndent));
            }
            // MaxNumberOfSamples is written in both optimization modes, wrapped as
            // SpecialInteger.Create(value).
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(string.Format(".{0} = {1}.{2}({3})", "MaxNumberOfSamples", nameof(SpecialInteger), "Create", ResistivityMaxNumberOfSamples), scriptBuilder.CurrentIndent));
            if (UseNplc)
            {
                // Nplc is emitted only when UseNplc is set. Otherwise the setup keeps whatever its
                // Create call produced.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}", "Nplc", ResistivityNplc), scriptBuilder.CurrentIndent));
            }

            // The out parameter is assigned on every path. It stays 0.0 unless a thickness is
            // specified and is not negative. With SpecifySampleThickness set and SampleThickness
            // 0.0005, the line ".SampleThicknessInMeters = SpecialDouble.Create(0.0005)" is
            // emitted and 0.0005 is passed back. A value of -1 emits nothing and passes back 0.0.
            workingSampleThickness = 0.0;
            if (SpecifySampleThickness && SampleThickness >= 0.0)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}.{2}({3})", "SampleThicknessInMeters", nameof(SpecialDouble), "Create", SampleThickness), scriptBuilder.CurrentIndent));
                workingSampleThickness = (double)SampleThickness;
            }

            // MinimumSnr is always written: SpecialDouble.Create with the custom value when
            // UseCustomResistivitySnrValue is set, otherwise SpecialDouble.Infinity.
            scriptBuilder.Subroutines.Append(UseCustomResistivitySnrValue
                ? ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}.{2}({3})", "MinimumSnr", nameof(SpecialDouble), "Create", ResistivitySnrValue), scriptBuilder.CurrentIndent)
                : ScriptHelpers.Indent(string.Format(CultureInfo.InvariantCulture, ".{0} = {1}.{2}", "MinimumSnr", nameof(SpecialDouble), "Infinity"), scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End With", scriptBuilder.CurrentIndent));

            // The returned descriptor lets the caller name the setup variable in the
            // MeasureResistivity call.
            return setup;
        }

        /// <summary>
        /// Generates the optimization subroutine.
        /// </summary>
        /// <param name="scriptBuilder">The script builder.</param>
        /// <param name="loopVarSignature">The loop variable signature.</param>
        /// <param name="loopVarParams">The loop variable parameters.</param>
        /// <param name="rawContactCheckReport">The raw contact check report.</param>
        /// <param name="contactCheckMeasurementResultsCollection">The contact check measurement results collection.</param>
        private void GenerateOptimizationSubroutine(IScriptBuilder scriptBuilder, string loopVarSignature, string loopVarParams,
            VariableInfo rawContactCheckReport, VariableInfo contactCheckMeasurementResultsCollection)
        {
            // Function definition
            scriptBuilder.Subroutines.AppendLine();
            // loopFieldDescription is used only for its name and type in the header and as the
            // label source passed to BuildRawDataLoopHeaderString.
            var loopFieldDescription = new VariableInfo("loopFieldDescription", "String", null, null, true);
            var signature = new StringBuilder();
            signature.Append("Function " + OptimizationFunctionName + "(");
            // Same separator rule as the resistivity header: a comma is added only when there is a
            // loop-variable signature.
            var and = string.Empty;
            if (!string.IsNullOrEmpty(loopVarSignature))
            {
                signature.Append(loopVarSignature);
                and = ", ";
            }
            // nameof makes the script's declared return type the same text as the C# type name
            // ContactCheckMeasurementResult.
            signature.Append(and + loopFieldDescription.Name + " As " + loopFieldDescription.Type + ") As " + nameof(ContactCheckMeasurementResult));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(signature.ToString(), scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Performing optimization");

            //Setting up the MeasurementSetup
            var contactCheckOptimizationSetup = GenerateOptimizationSetup(scriptBuilder);

            scriptBuilder.Subroutines.AppendLine();
            // Declares the result and assigns it from MeasureContactCheckOptimization, called on
            // the instrument with the setup produced by GenerateOptimizationSetup.
            var contactCheckMeasurementResult = new VariableInfo("contactCheckMeasurementResult", nameof(ContactCheckMeasurementResult), null, null, true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(contactCheckMeasurementResult.BuildCode(), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(contactCheckMeasurementResult.Name + " = " + HallInstrumentName + ".MeasureContactCheckOptimization(" + contactCheckOptimizationSetup.Name + ")", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            // This conversion passes only the collection and the loop parameters, with no sample
            // type or thickness as in the resistivity case. With loopVarParams "field" it emits
            // "contactCheckMeasurementResult.ConvertToMeasurementResults(coll, field)".
            and = loopVarParams == string.Empty ? string.Empty : ", ";
            var contactCheckMeasurementResultCode = contactCheckMeasurementResult.Name + ".ConvertToMeasurementResults("
                                                    + contactCheckMeasurementResultsCollection.Name + and + loopVarParams + ")";

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(contactCheckMeasurementResultCode, scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // BuildContactCheckResults writes more result-handling code and returns a report name.
            // The raw-data block below appends to that returned name rather than directly to
            // rawContactCheckReport.
            var rawDataReportName = BuildContactCheckResults(scriptBuilder, rawContactCheckReport,
                contactCheckMeasurementResultsCollection, contactCheckMeasurementResult);

            // Same header-plus-JSON pattern as the resistivity raw data, but labelled "optimized
            // contact check" and reading the contact-check results JSON.
            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim rawHeader As String = ", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(BuildRawDataLoopHeaderString(scriptBuilder, "optimized contact check", loopFieldDescription), scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(rawDataReportName + ".AppendHtml(rawHeader)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(rawDataReportName + ".AppendText(Script.FormatJson(" + HallInstrumentName + ".GetContactCheckMeasurementResultsJson))", scriptBuilder.CurrentIndent));

            }
            scriptBuilder.Subroutines.AppendLine();
            // Writing return value
            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Optimization complete");
            // Returns the measured contact-check result, and the UnIndent that follows closes the
            // body indent opened after the header.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("return " + contactCheckMeasurementResult.Name, scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Generates the zero field optimization subroutine.
        /// </summary>
        /// <param name="scriptBuilder">The script builder.</param>
        /// <param name="loopVarSignature">The loop variable signature.</param>
        /// <param name="loopVarParams">The loop variable parameters.</param>
        /// <param name="rawZeroFieldContactCheckReport">The raw zero field contact check report.</param>
        /// <param name="zeroFieldContactCheckMeasurementResultsCollection">The zero field contact check measurement results collection.</param>
        private void GenerateZeroFieldOptimizationSubroutine(IScriptBuilder scriptBuilder, string loopVarSignature, string loopVarParams,
            VariableInfo rawZeroFieldContactCheckReport, VariableInfo zeroFieldContactCheckMeasurementResultsCollection)
        {
            // Function definition
            scriptBuilder.Subroutines.AppendLine();
            // Mirrors the field optimization function. Only the function name, progress texts,
            // target collection, report, result builder and raw-data label differ.
            var loopFieldDescription = new VariableInfo("loopFieldDescription", "String", null, null, true);
            var signature = new StringBuilder();
            signature.Append("Function " + ZeroFieldOptimizationFunctionName + "(");
            var and = string.Empty;
            // A comma separates the loop-variable signature from loopFieldDescription only when a
            // signature is present.
            if (!string.IsNullOrEmpty(loopVarSignature))
            {
                signature.Append(loopVarSignature);
                and = ", ";
            }

            signature.Append(and + loopFieldDescription.Name + " As " + loopFieldDescription.Type + ") As " + nameof(ContactCheckMeasurementResult));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(signature.ToString(), scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Performing zero-field optimization");

            //Setting up the MeasurementSetup
            var contactCheckOptimizationSetup = GenerateOptimizationSetup(scriptBuilder);

            scriptBuilder.Subroutines.AppendLine();
            var contactCheckMeasurementResult = new VariableInfo("contactCheckMeasurementResult", nameof(ContactCheckMeasurementResult), null, null, true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(contactCheckMeasurementResult.BuildCode(), scriptBuilder.CurrentIndent));
            // Uses the same MeasureContactCheckOptimization instrument call and the same setup
            // generator as the field version.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(contactCheckMeasurementResult.Name + " = " + HallInstrumentName + ".MeasureContactCheckOptimization(" + contactCheckOptimizationSetup.Name + ")", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            // Separator placed before loopVarParams; it is empty when there are no loop
            // parameters.
            and = loopVarParams == string.Empty ? string.Empty : ", ";
            var zeroFieldContactCheckMeasurementResult = contactCheckMeasurementResult.Name + ".ConvertToMeasurementResults("
                                                                                             + zeroFieldContactCheckMeasurementResultsCollection.Name + and + loopVarParams + ")";

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(zeroFieldContactCheckMeasurementResult, scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // BuildZeroFieldContactCheckResults takes the place of BuildContactCheckResults here,
            // and its returned report name is what the raw-data lines below append to.
            var rawDataReportName = BuildZeroFieldContactCheckResults(scriptBuilder, rawZeroFieldContactCheckReport,
                zeroFieldContactCheckMeasurementResultsCollection, contactCheckMeasurementResult);

            // Emitted only when raw data is shown or saved. The header is labelled "zero-field
            // optimized contact check" and is followed by the contact-check results JSON.
            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim rawHeader As String = ", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(BuildRawDataLoopHeaderString(scriptBuilder,
                    "zero-field optimized contact check", loopFieldDescription), scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(rawDataReportName + ".AppendHtml(rawHeader)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(rawDataReportName + ".AppendText(Script.FormatJson(" +
                                                                      HallInstrumentName + ".GetContactCheckMeasurementResultsJson))", scriptBuilder.CurrentIndent));
            }

            // Writing return value
            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Zero-field optimization complete");
            // Returns the result and then unindents, so End Function lines up with this function's
            // header.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("return " + contactCheckMeasurementResult.Name, scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
        }
    }
}
