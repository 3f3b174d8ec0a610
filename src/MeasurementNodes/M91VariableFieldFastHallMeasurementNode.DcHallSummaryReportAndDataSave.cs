/*
 * Generates Visual Basic script text for a variable-field Hall measurement node; it emits code and
 * does not measure anything itself. One generator appends a Function to scriptBuilder.Subroutines
 * that builds an HTML DC Hall summary string from a result object. Another appends a loop-values
 * section to a report. The data-save builders append Save statements to DataSaveScript.
 * Indentation is carried by scriptBuilder.CurrentIndent, so every Indent must be matched by an
 * UnIndent before the closing keyword is written. The save builders first check
 * DataWriter.SaveExternalData. Table saves are then emitted for IndividualFiles or
 * IndividualAndBulk when SaveTables is set, and raw .html saves for BulkOnly or IndividualAndBulk
 * when SaveRawData is set.
 */
using System;
using System.Linq;
using PrisaDex.MCSPlatform.Sequence;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Fast Hall Measurement Node.
    /// </summary>
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        #region DC Hall Summary Report

        /// <summary>
        /// Generate a sub-routine for the main script to build the DC Hall summary report string.
        /// </summary>
        /// <param name="scriptBuilder">Script Builder.</param>
        private void GenerateBuildDcHallSummaryReportSubroutine(IScriptBuilder scriptBuilder)
        {
            // With both report flags off, no Function is written at all, so the generated script
            // then holds no definition named DcHallSummaryReportName.
            if (!ShowSummaryReports && !SaveSummaryReports)
            {
                return;
            }

            scriptBuilder.Subroutines.AppendLine();

            string functionName = DcHallSummaryReportName;
            // These VariableInfo objects only supply the names and types for the emitted
            // signature. The last constructor argument is true for every local and parameter in
            // this file.
            VariableInfo resultParameter = new VariableInfo("result", "DcHallMeasurementResult", null, null, true);
            VariableInfo loopFieldParameter = new VariableInfo("loopFieldDescription", "String", null, null, true);
            // Produces, for example, "Function <name>(result As DcHallMeasurementResult,
            // loopFieldDescription As String) As String". The Indent that follows pushes the body
            // one level deeper and is undone just before "End Function".
            scriptBuilder.Subroutines.AppendLine(("Function " + functionName + "(" + resultParameter.Name + " As " + resultParameter.Type + ", " + loopFieldParameter.Name + " As " + loopFieldParameter.Type + ") As String").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            VariableInfo reportText = new VariableInfo("reportText", "String", null, null, true);
            // Writes the code for the reportText local from its VariableInfo. Every later "&="
            // line in the function appends to this variable.
            scriptBuilder.Subroutines.Append(reportText.BuildCode(0, false).Indent(scriptBuilder.CurrentIndent));
            // The two headings differ only in the "(Optimized)" tag. The braces around
            // loopFieldDescription come from plain concatenation, so they reach the script as a
            // Visual Basic interpolation hole filled at run time.
            scriptBuilder.Subroutines.Append((FullOptimization ? reportText.Name + " &= $\"<h2>DC Hall Results (Optimized) [Field = {" + loopFieldParameter.Name + "}]</h2>\"" : reportText.Name + " &= $\"<h2>DC Hall Results  [Field = {" + loopFieldParameter.Name + "}]</h2>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Bulk samples name the volumetric result members and other samples the sheet members.
            // These strings are member names that are later written after "result.", so they must
            // match the result type exactly.
            string resultsHallCoefficientAverageInMetersCubedPerCoulomb = IsBulk ? "HallCoefficientAverageInMetersCubedPerCoulomb" : "SheetHallCoefficientAverageInMetersSquaredPerCoulomb";
            string resultsHallCoefficientStandardErrorInMetersCubedPerCoulomb = IsBulk ? "HallCoefficientStandardErrorInMetersCubedPerCoulomb" : "SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb";
            // The factor is appended as script text after the member name. For CGS, bulk m^3/C
            // times 10^6 gives cm^3/C, for example 2.5e-3 becomes 2500, and sheet m^2/C times 10^4
            // gives cm^2/C. SI adds nothing.
            string resultsHallCoefficientConversionFactor = UseSiUnits ? string.Empty : IsBulk ? " * 10^6" : " * 10^4";
            string resultsHallCoefficientUnits = UseSiUnits ? IsBulk ? "HallCoefficientUnitsSi" : "SheetHallCoefficientUnitsSi" : IsBulk ? "HallCoefficientUnitsCgs" : "SheetHallCoefficientUnitsCgs";

            string resultsCarrierConcentrationAveragePerMetersCubed = IsBulk ? "CarrierConcentrationAveragePerMetersCubed" : "SheetCarrierConcentrationAveragePerMetersSquared";
            string resultsCarrierConcentrationStandardErrorPerMetersCubed = IsBulk ? "CarrierConcentrationStandardErrorPerMetersCubed" : "SheetCarrierConcentrationStandardErrorPerMetersSquared";
            // Concentrations are inverse areas or volumes, so the CGS factors are negative powers.
            // For example, 1e22 per m^3 times 10^-6 is 1e16 per cm^3, and sheet values use 10^-4.
            string resultsCarrierConcentrationConversionFactor = UseSiUnits ? string.Empty : IsBulk ? " * 10^-6" : " * 10^-4";
            string resultsCarrierConcentrationUnits = UseSiUnits ? IsBulk ? "CarrierConcentrationUnitsSi" : "SheetCarrierConcentrationUnitsSi" : IsBulk ? "CarrierConcentrationUnitsCgs" : "SheetCarrierConcentrationUnitsCgs";

            // Mobility has no sheet variant, so only the unit system picks the units member.
            string resultsMobilityUnits = UseSiUnits ? "MobilityUnitsSi" : "MobilityUnitsCgs";

            // m^2/(V s) times 10^4 gives cm^2/(V s). The factor text is joined directly after the
            // member name in the mobility line below.
            string resultsMobilityConversionFactor = UseSiUnits ? string.Empty : "* 10^4";

            // Setup section
            scriptBuilder.Subroutines.Append(("" + reportText.Name + " &= $\"<strong>Hall Setup </strong><br/><br/>\"").Indent(scriptBuilder.CurrentIndent));

            // Expressions such as this are built as text that points into the generated function's
            // result parameter. They are not read from C# values.
            string setupExcitationValue = resultParameter.Name + ".Setup.ExcitationValue";
            // Looks for a global script variable named contactCheckResults_ plus this node's
            // ScriptFriendlyAddress. When none is registered, the literal Nothing is passed in its
            // place.
            var contactCheckResults = scriptBuilder.GlobalVariables.FirstOrDefault(gv => gv.Name == "contactCheckResults_" + ScriptFriendlyAddress);
            string contactCheckResultsName = contactCheckResults == null ? "Nothing" : contactCheckResults.Name;
            // In a C# interpolated string, "{{{x}}}" yields "{", the value and "}". This wraps the
            // ReportHelper call in a Visual Basic interpolation hole. The two array literals pair
            // the current and voltage labels with the units "amp" and "volt".
            string excitationReportLine = $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResultsName}, {FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {setupExcitationValue}, {{\"Excitation source current\",\"Excitation source voltage\"}}, {{\"amp\", \"volt\"}})}}\"";
            scriptBuilder.Subroutines.Append(excitationReportLine.Indent(scriptBuilder.CurrentIndent));

            string setupBlankingTimeInSeconds = resultParameter.Name + ".Setup.BlankingTimeInSeconds.Value";
            // The 0.0 sits in the slot that the Hall voltage line below fills with a standard
            // error. A setting therefore passes zero there.
            scriptBuilder.Subroutines.Append(($"{reportText.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({setupBlankingTimeInSeconds}, 0.0, \"sec\", \"Blanking time\")}}\"").Indent(scriptBuilder.CurrentIndent));

            if (IsBulk)
            {
                // SampleThickness is baked in as a number at generation time rather than as a
                // script expression. FormattableString.Invariant keeps its decimal separator a
                // period under any culture, so 0.0005 never becomes 0,0005 inside the script.
                scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({SampleThickness}, 0.0, \"meter\", \"Sample thickness\")}}\"").Indent(scriptBuilder.CurrentIndent));
            }

            string setupMaximumNumberOfSamples = resultParameter.Name + ".Setup.MaxNumberOfSamples";
            // Unlike its neighbours, this line appends the helper's return value directly instead
            // of wrapping it in an interpolated string.
            scriptBuilder.Subroutines.Append(($"{reportText.Name} &= ReportHelper.FormatSimpleInt({setupMaximumNumberOfSamples}, \"Maximum number of samples\")").Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Magnetic field section
            string setupUserDefinedFieldReadingInTesla = resultParameter.Name + ".Setup.UserDefinedFieldReadingInTesla";

            // setupField is a local of the generated function. It is declared here so that the
            // conversion and the report line below can use it.
            string setupFieldDeclaration = $"Dim setupField As Field";
            scriptBuilder.Subroutines.Append(setupFieldDeclaration.Indent(scriptBuilder.CurrentIndent));

            string setupFieldAssignment = $"setupField = Field.Create({setupUserDefinedFieldReadingInTesla}, FieldUnits.Tesla)";
            // The preferred field unit is read from UserPreferences when the script is generated.
            // Its enum name becomes part of the script, for example FieldUnits.<preferred>.
            setupFieldAssignment += $".{nameof(Field.ConvertTo)}({nameof(FieldUnits)}.{UserPreferences.PreferredFieldUnits})";
            scriptBuilder.Subroutines.Append(setupFieldAssignment.Indent(scriptBuilder.CurrentIndent));

            // The field is shown as text from setupField.ToString() after the unit conversion, so
            // the value appears in the preferred units.
            string reportLine = $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}(setupField.{nameof(Field.ToString)}(), \"Magnetic field value\")}}<br/>\"";
            scriptBuilder.Subroutines.Append(reportLine.Indent(scriptBuilder.CurrentIndent));

            // Start of results
            scriptBuilder.Subroutines.Append(("" + reportText.Name + " &= $\"<strong>Hall Results </strong><br/><br/>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Wide data section
            scriptBuilder.Subroutines.Append(("If Not " + setupUserDefinedFieldReadingInTesla + " = 0 Then").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            // This choice is made at generation time. Mobility lines are never emitted when
            // resistivity is disabled, whatever the field is at run time.
            if (EnableResistivity)
            {
                string resultsMobilityAverageInMetersSquaredPerVoltSecond = resultParameter.Name + ".MobilityAverageInMetersSquaredPerVoltSecond";
                string resultsMobilityStandardErrorInMetersSquaredPerVoltSecond = resultParameter.Name + ".MobilityStandardErrorInMetersSquaredPerVoltSecond";
                reportLine = $"{reportText.Name} &= $\"     {{ReportHelper.FormatUnits({resultsMobilityAverageInMetersSquaredPerVoltSecond}{resultsMobilityConversionFactor}, {resultsMobilityStandardErrorInMetersSquaredPerVoltSecond}{resultsMobilityConversionFactor}, {resultParameter.Name}.{resultsMobilityUnits}, \"Mobility\")}}\"";
                scriptBuilder.Subroutines.Append(reportLine.Indent(scriptBuilder.CurrentIndent));
            }

            // For example, bulk with CGS produces
            // FormatUnits(result.CarrierConcentrationAveragePerMetersCubed * 10^-6,
            // result.CarrierConcentrationStandardErrorPerMetersCubed * 10^-6,
            // result.CarrierConcentrationUnitsCgs, "Carrier concentration").
            reportLine = $"{reportText.Name} &= $\"     {{ReportHelper.FormatUnits({resultParameter.Name}.{resultsCarrierConcentrationAveragePerMetersCubed}{resultsCarrierConcentrationConversionFactor}, {resultParameter.Name}.{resultsCarrierConcentrationStandardErrorPerMetersCubed}{resultsCarrierConcentrationConversionFactor}, {resultParameter.Name}.{resultsCarrierConcentrationUnits}, \"Carrier concentration\")}}\"";
            scriptBuilder.Subroutines.Append(reportLine.Indent(scriptBuilder.CurrentIndent));

            reportLine = $"{reportText.Name} &= $\"     {{ReportHelper.FormatUnits({resultParameter.Name}.{resultsHallCoefficientAverageInMetersCubedPerCoulomb}{resultsHallCoefficientConversionFactor}, {resultParameter.Name}.{resultsHallCoefficientStandardErrorInMetersCubedPerCoulomb}{resultsHallCoefficientConversionFactor}, {resultParameter.Name}.{resultsHallCoefficientUnits}, \"Hall coefficient\")}}\"";
            scriptBuilder.Subroutines.Append(reportLine.Indent(scriptBuilder.CurrentIndent));
            // UnIndent comes before "End If" so the closing keyword lines up with its "If".
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(("End If").Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Common data section
            string resultsHallVoltageAverageInVolts = resultParameter.Name + ".HallVoltageAverageInVolts";
            string resultsHallVoltageStandardErrorInVolts = resultParameter.Name + ".HallVoltageStandardErrorInVolts";
            // The Hall voltage is written outside the zero-field guard, so it appears in every
            // report. It passes an average and a standard error, both in volts.
            scriptBuilder.Subroutines.Append(($"{reportText.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({resultsHallVoltageAverageInVolts}, {resultsHallVoltageStandardErrorInVolts}, \"volts\", \"Hall Voltage\")}}\"").Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.Append(($"{reportText.Name} &= $\"<br/>\"").Indent(scriptBuilder.CurrentIndent));

            string resultsNtypeVoltage = resultParameter.Name + ".NTypeCount";
            // Labels are padded to 30 characters so the values line up in a column. The count is
            // turned into text at run time with ToString.
            scriptBuilder.Subroutines.Append(($"{reportText.Name} &= $\"     {{\"n-type count\".PadRight(30)}} {{{resultsNtypeVoltage}.ToString}}</span><br/>\"").Indent(scriptBuilder.CurrentIndent));

            string resultsPtypeVoltage = resultParameter.Name + ".PTypeCount";
            scriptBuilder.Subroutines.Append(($"{reportText.Name} &= $\"     {{\"p-type count\".PadRight(30)}} {{{resultsPtypeVoltage}.ToString}}</span><br/>\"").Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            string resultsVoltageOverload = resultParameter.Name + ".VoltageOverload";
            // Each of the three status flags is passed to AddResultStatus as an expression on the
            // result object, together with its display label.
            AddResultStatus(scriptBuilder, reportText, resultsVoltageOverload, "Voltage overload");

            scriptBuilder.Subroutines.AppendLine();

            string resultsCurrentOverload = resultParameter.Name + ".CurrentOverload";
            AddResultStatus(scriptBuilder, reportText, resultsCurrentOverload, "Current overload");

            scriptBuilder.Subroutines.AppendLine();

            string resultsInCompliance = resultParameter.Name + ".InCompliance";
            AddResultStatus(scriptBuilder, reportText, resultsInCompliance, "Compliance");

            scriptBuilder.Subroutines.AppendLine();
            // Two line breaks separate the status block from the timing block.
            scriptBuilder.Subroutines.Append(($"{reportText.Name} &= $\"<br/><br/>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            string resultsStartTime = resultParameter.Name + ".StartTime";
            // Start and end are inserted through interpolation holes, so their text form is
            // decided at run time.
            scriptBuilder.Subroutines.Append(($"{reportText.Name} &= $\"     {{\"Start\".PadRight(30)}} {{{resultsStartTime}}}<br/>\"").Indent(scriptBuilder.CurrentIndent));

            string resultsEndTime = resultParameter.Name + ".EndTime";
            scriptBuilder.Subroutines.Append(($"{reportText.Name} &= $\"     {{\"End\".PadRight(30)}} {{{resultsEndTime}}}<br/>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Format the string result according to the total duration.
            string resultsDurationInSeconds = resultParameter.Name + ".DurationInSeconds";
            // The format is chosen at run time from the duration. For example, 4000.5 s prints as
            // 01:06:40.500 and 125.25 s as 02:05.250. The doubled backslashes in C# become single
            // escapes in the TimeSpan format string.
            scriptBuilder.Subroutines.Append(("If " + resultsDurationInSeconds + " > 3600 Then").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(($"{reportText.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({resultsDurationInSeconds}).ToString(\"hh\\:mm\\:ss\\.fff\")}}<br/>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(("Else").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(($"{reportText.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({resultsDurationInSeconds}).ToString(\"mm\\:ss\\.fff\")}}<br/>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(("End If").Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            // Returns the text built up through every "&=" above. The caller of the generated
            // function receives the whole HTML fragment.
            scriptBuilder.Subroutines.Append(("return " + reportText.Name).Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(("End Function").Indent(scriptBuilder.CurrentIndent));
        }

        #endregion

        #region Data Save Functions

        /// <summary>
        /// Creates a summary of the loops that exist and their column values.
        /// </summary>
        /// <param name="scriptBuilder">The Script Builder.</param>
        /// <param name="report">The variable info for the report.</param>
        private void BuildLoopValuesSummary(IScriptBuilder scriptBuilder, VariableInfo report)
        {
            // With no enclosing loops nothing is emitted, including the AppendText call, so the
            // report gets no Loop Values section.
            if (scriptBuilder.Loops.Count == 0)
            {
                return;
            }

            // AsEnumerable forces the LINQ Reverse, which yields a new sequence and leaves
            // scriptBuilder.Loops in its original order. BuildRawDataLoopHeaderString applies the
            // same reversal, so both list the loops in the same order.
            var loops = scriptBuilder.Loops.AsEnumerable().Reverse().ToList();

            VariableInfo loopValue = new VariableInfo("loopValue", "String", null, null, true);
            VariableInfo loopReportText = new VariableInfo("loopReportText", "String", null, null, true);

            scriptBuilder.Subroutines.AppendLine();
            // The two locals are declared next to the section that uses them. loopValue is reused
            // for every loop, so one declaration is enough.
            scriptBuilder.Subroutines.Append(loopValue.BuildCode(0, false).Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(loopReportText.BuildCode(0, false).Indent(scriptBuilder.CurrentIndent));

            // A plain "=" is used here rather than "&=". Each run of this generated code therefore
            // starts the section fresh instead of adding to earlier text.
            string script = $"{loopReportText.Name} = \"<h2>Loop Values</h2>\"";
            scriptBuilder.Subroutines.Append(script.Indent(scriptBuilder.CurrentIndent));

            foreach (LoopInfo loop in loops)
            {
                // CodeToFormatVariableForDisplay is a script expression evaluated at run time, so
                // loopValue holds the current loop value as text.
                script = $"{loopValue.Name} = {loop.CodeToFormatVariableForDisplay}";
                scriptBuilder.Subroutines.Append(script.Indent(scriptBuilder.CurrentIndent));

                // The description is written in as literal text and only loopValue is
                // interpolated. For example, a description of Temperature produces "
                // Temperature: {loopValue}<br/>".
                script = $"{loopReportText.Name} &= $\"     {loop.LoopDescription}: {{{loopValue.Name}}}<br/>\"";
                scriptBuilder.Subroutines.Append(script.Indent(scriptBuilder.CurrentIndent));
            }

            // Adds the finished section to the report variable passed in by the caller. Only its
            // Name is used here.
            script = $"{report.Name}.AppendText({loopReportText.Name})";
            scriptBuilder.Subroutines.Append(script.Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Build the data save code.
        /// </summary>
        /// <param name="scriptBuilder">The Script Builder being used.</param>
        /// <param name="dataWriter">The variable for the data writer.</param>
        /// <param name="mrName">The measurement results variable name.</param>
        /// <param name="rawContactCheckBaseName">The base name for the raw contact check string.</param>
        /// <param name="rawContactCheckReport">The variable for the raw contact check string.</param>
        /// <param name="contactCheckMeasurementResultsCollection">The variable info for the contact check measurement results collection.</param>
        private void BuildContactCheckDataSave(IScriptBuilder scriptBuilder, VariableInfo dataWriter, string mrName, string rawContactCheckBaseName, VariableInfo rawContactCheckReport, VariableInfo contactCheckMeasurementResultsCollection)
        {
            // DataWriter here is this node's save settings, not the dataWriter parameter. The
            // parameter only supplies the script variable name that the emitted Save calls use.
            if (!DataWriter.SaveExternalData)
            {
                return;
            }

            // IndividualAndBulk saves both tables and raw HTML. IndividualFiles saves tables only,
            // and BulkOnly saves raw HTML only.
            if (DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualAndBulk || DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualFiles)
            {
                if (SaveTables)
                {
                    // mrName becomes the For Each loop variable. Each contact check result is then
                    // saved under its own DataName.
                    string script = $"For Each {mrName} As MeasurementResults In {contactCheckMeasurementResultsCollection.Name}";
                    DataSaveScript.Append(script.Indent(scriptBuilder.CurrentIndent));

                    // Indent only changes how the next line is prefixed. The Save line lands one
                    // level inside the loop, and UnIndent brings "Next" back to the "For Each"
                    // level.
                    scriptBuilder.Indent();
                    script = $"{dataWriter.Name}.Save({mrName}.DataName, {mrName})";
                    DataSaveScript.Append(script.Indent(scriptBuilder.CurrentIndent));

                    scriptBuilder.UnIndent();
                    DataSaveScript.AppendLine("Next".Indent(scriptBuilder.CurrentIndent));
                }
            }

            if (DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualAndBulk || DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.BulkOnly)
            {
                // This return is the method's last step, so it only skips the raw HTML save and
                // leaves any table saves already emitted in place.
                if (!SaveRawData)
                {
                    return;
                }

                // The base name is written as a quoted script literal, so a double quote inside it
                // would end the generated string early. The file is saved with an .html extension.
                string script = $"{dataWriter.Name}.Save(\"{rawContactCheckBaseName}\", {rawContactCheckReport.Name}.Content, \".html\")";
                DataSaveScript.AppendLine(script.Indent(scriptBuilder.CurrentIndent));
            }
        }

        /// <summary>
        /// Build the data save code.
        /// </summary>
        /// <param name="scriptBuilder">The Script Builder being used.</param>
        /// <param name="dataWriter">The variable for the data writer.</param>
        /// <param name="mrName">The measurement results variable name.</param>
        /// <param name="rawResistivityBaseName">The base name for the raw resistivity string.</param>
        /// <param name="rawResistivityReport">The variable for the raw resistivity string.</param>
        /// <param name="resistivityMeasurementResultsCollection">The variable info for the resistivity measurement results collection.</param>
        private void BuildResistivityDataSave(IScriptBuilder scriptBuilder, VariableInfo dataWriter, string mrName, string rawResistivityBaseName, VariableInfo rawResistivityReport, VariableInfo resistivityMeasurementResultsCollection)
        {
            // Follows the same gates and output shape as the contact check save, applied to the
            // resistivity result collection and its raw report.
            if (!DataWriter.SaveExternalData)
            {
                return;
            }

            if (DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualAndBulk || DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualFiles)
            {
                if (SaveTables)
                {
                    // One Save per resistivity result, keyed by each result's DataName inside the
                    // generated loop.
                    string script = $"For Each {mrName} As MeasurementResults In {resistivityMeasurementResultsCollection.Name}";
                    DataSaveScript.Append(script.Indent(scriptBuilder.CurrentIndent));

                    scriptBuilder.Indent();
                    script = $"{dataWriter.Name}.Save({mrName}.DataName, {mrName})";
                    DataSaveScript.Append(script.Indent(scriptBuilder.CurrentIndent));

                    scriptBuilder.UnIndent();
                    DataSaveScript.AppendLine("Next".Indent(scriptBuilder.CurrentIndent));
                }
            }

            if (DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualAndBulk || DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.BulkOnly)
            {
                if (!SaveRawData)
                {
                    return;
                }

                // Saves the raw resistivity report's Content as a single .html file named from the
                // base name.
                string script = $"{dataWriter.Name}.Save(\"{rawResistivityBaseName}\", {rawResistivityReport.Name}.Content, \".html\")";
                DataSaveScript.AppendLine(script.Indent(scriptBuilder.CurrentIndent));
            }
        }

        /// <summary>
        /// Build the data save code.
        /// </summary>
        /// <param name="scriptBuilder">The Script Builder being used.</param>
        /// <param name="dataWriter">The variable for the data writer.</param>
        /// <param name="rawHallBaseName">The base name for the raw Hall string.</param>
        /// <param name="rawHallReport">The variable for the raw Hall string.</param>
        /// <param name="hallSampleResults">The variable info for the hall sample results.</param>
        /// <param name="hallSummaryResults">The variable info for the hall summary results.</param>
        /// <param name="zeroFieldResistivity">The variable info for the zero field resistivity.</param>
        private void BuildHallDataSave(IScriptBuilder scriptBuilder, VariableInfo dataWriter, string rawHallBaseName, VariableInfo rawHallReport, VariableInfo hallSampleResults, VariableInfo hallSummaryResults, VariableInfo zeroFieldResistivity)
        {
            // Follows the same gating as the other save builders. In addition, when zero-field
            // resistivity runs under full optimization, each save is wrapped in a run-time check.
            if (!DataWriter.SaveExternalData)
            {
                return;
            }

            if (DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualAndBulk || DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualFiles)
            {
                if (SaveTables)
                {
                    // Under this combination, the table saves run only if the zero-field
                    // resistivity variable is at least 0 (0# is a Visual Basic Double literal).
                    // The same condition is tested again below to close the block, so the two
                    // tests must stay identical or the If and End If fall out of balance.
                    if (EnableResistivity && RunResistivityZeroField && FullOptimization)
                    {
                        DataSaveScript.Append(("If " + zeroFieldResistivity.Name + " >= 0# Then").Indent(scriptBuilder.CurrentIndent));

                        scriptBuilder.Indent();
                    }

                    // The sample table and the summary table are saved one after the other, each
                    // under its own DataName.
                    string script = $"{dataWriter.Name}.Save({hallSampleResults.Name}.DataName, {hallSampleResults.Name})";
                    DataSaveScript.Append(script.Indent(scriptBuilder.CurrentIndent));

                    script = $"{dataWriter.Name}.Save({hallSummaryResults.Name}.DataName, {hallSummaryResults.Name})";
                    DataSaveScript.Append(script.Indent(scriptBuilder.CurrentIndent));

                    // Closes the guard opened above with UnIndent, then "End If", then a blank
                    // line.
                    if (EnableResistivity && RunResistivityZeroField && FullOptimization)
                    {
                        scriptBuilder.UnIndent();
                        DataSaveScript.Append(("End If").Indent(scriptBuilder.CurrentIndent));
                        DataSaveScript.AppendLine();
                    }
                }
            }

            if (DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualAndBulk || DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.BulkOnly)
            {
                // Skips only the raw HTML save and leaves the table saves in place.
                if (!SaveRawData)
                {
                    return;
                }

                // The raw Hall report gets the same zero-field guard as the tables, so a negative
                // result suppresses both.
                if (EnableResistivity && RunResistivityZeroField && FullOptimization)
                {
                    DataSaveScript.Append(("If " + zeroFieldResistivity.Name + " >= 0# Then").Indent(scriptBuilder.CurrentIndent));

                    scriptBuilder.Indent();
                }

                // Saves the raw Hall report's Content as an .html file under the given base name.
                string script = $"{dataWriter.Name}.Save(\"{rawHallBaseName}\", {rawHallReport.Name}.Content, \".html\")";
                DataSaveScript.Append(script.Indent(scriptBuilder.CurrentIndent));

                if (EnableResistivity && RunResistivityZeroField && FullOptimization)
                {
                    scriptBuilder.UnIndent();
                    DataSaveScript.Append(("End If").Indent(scriptBuilder.CurrentIndent));
                    DataSaveScript.AppendLine();
                }
            }
        }

        /// <summary>
        /// Generate the field loop results data save.
        /// </summary>
        /// <param name="scriptBuilder">The Script Builder being used.</param>
        /// <param name="dataWriter">The variable for the data writer.</param>
        /// <param name="fieldLoopResults">The variable info for the field loop results.</param>
        private void BuildFieldLoopResultsDataSave(IScriptBuilder scriptBuilder, VariableInfo dataWriter, VariableInfo fieldLoopResults)
        {
            if (!DataWriter.SaveExternalData)
            {
                return;
            }

            // Field loop results are saved only as tables. SaveTables is checked before the save
            // option, so BulkOnly emits nothing here.
            if (!SaveTables)
            {
                return;
            }

            if (DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualAndBulk || DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualFiles)
            {
                // A blank line is written before the save to separate it from earlier script.
                string script = $"{dataWriter.Name}.Save({fieldLoopResults.Name}.DataName, {fieldLoopResults.Name})";
                DataSaveScript.AppendLine();
                DataSaveScript.Append(script.Indent(scriptBuilder.CurrentIndent));
            }
        }

        /// <summary>
        /// Generate the DC Hall optimized field loop results data save.
        /// </summary>
        /// <param name="scriptBuilder">The Script Builder being used.</param>
        /// <param name="dataWriter">The variable for the data writer.</param>
        /// <param name="fieldLoopResultsBp">The variable info for the field loop results Bp.</param>
        /// <param name="fieldLoopResultsBm">The variable info for the field loop results Bm.</param>
        /// <param name="fieldLoopResults">The variable info for the field loop results.</param>
        private void BuildFieldLoopResultsDataSaveDcHallOptimized(IScriptBuilder scriptBuilder, VariableInfo dataWriter, VariableInfo fieldLoopResultsBp, VariableInfo fieldLoopResultsBm, VariableInfo fieldLoopResults)
        {
            // This whole block is emitted only for DC Hall optimized runs, and that flag is
            // checked before the general save settings.
            if (!RunDcHallOptimized)
            {
                return;
            }

            if (!DataWriter.SaveExternalData)
            {
                return;
            }

            if (!SaveTables)
            {
                return;
            }

            if (DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualAndBulk || DataWriter.SelectedSaveOption == DataSaveList.DataSaveOption.IndividualFiles)
            {
                // The Bp, Bm and combined field loop tables are saved in that order, each under
                // its own DataName.
                string script = $"{dataWriter.Name}.Save({fieldLoopResultsBp.Name}.DataName, {fieldLoopResultsBp.Name})";
                DataSaveScript.AppendLine();
                DataSaveScript.Append(script.Indent(scriptBuilder.CurrentIndent));

                script = $"{dataWriter.Name}.Save({fieldLoopResultsBm.Name}.DataName, {fieldLoopResultsBm.Name})";
                DataSaveScript.Append(script.Indent(scriptBuilder.CurrentIndent));

                script = $"{dataWriter.Name}.Save({fieldLoopResults.Name}.DataName, {fieldLoopResults.Name})";
                DataSaveScript.Append(script.Indent(scriptBuilder.CurrentIndent));
            }
        }

        /// <summary>
        /// Generate the raw data description label.
        /// </summary>
        /// <param name="scriptBuilder">The Script Builder being used.</param>
        /// <param name="dataDescription">The description of the measurement.</param>
        /// <param name="loopFieldDescription">The loop field description.</param>
        /// <returns>The raw data string.</returns>
        private string BuildRawDataLoopHeaderString(IScriptBuilder scriptBuilder, string dataDescription, VariableInfo loopFieldDescription)
        {
            // Returns the source of a Visual Basic interpolated string literal, from $" to the
            // closing quote, not rendered text. CurrentAddress and the description are fixed when
            // the script is generated.
            var loops = scriptBuilder.Loops.AsEnumerable().Reverse().ToList();
            // With no loops this yields $"<h3><address> Raw Data: <description> [Field =
            // {loopFieldDescription}] </h3>". With loops, ", for" follows and each loop is then
            // appended.
            string rawDataString = $"$\"<h3>" + CurrentAddress + " Raw Data: " + dataDescription + " [Field = {" + loopFieldDescription.Name + "}] " + (loops.Count > 0 ? ", for" : string.Empty);

            // The first loop is preceded by a space and every later loop by ", ". For example, two
            // loops give ", for Temperature: {a}, Gate: {b}".
            string separator = " ";
            foreach (LoopInfo loop in loops)
            {
                // The first results column of each loop names the run-time variable shown. Every
                // loop therefore needs at least one results column, or indexing element 0 throws.
                rawDataString += separator + loop.LoopDescription + ": {" + loop.ResultsColumns[0].Name.ColumnNameToVariableName() + "}";
                separator = ", ";
            }

            // Closes the heading and the string literal, so the result can be placed directly into
            // generated script code.
            rawDataString += "</h3>\"";

            return rawDataString;
        }
        #endregion
    }
}
