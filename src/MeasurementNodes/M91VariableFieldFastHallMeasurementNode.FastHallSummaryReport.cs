/*
 * Generates the text of a VB script function that turns one FastHall measurement result into an
 * HTML summary report, and appends it to the script builder's subroutines. Settings known at
 * generation time (IsBulk, UseSiUnits, FullOptimization, EnableResistivity, MeasurementMode,
 * SampleThickness, the preferred field units) are baked in as fixed property names, conversion
 * factors, labels and literals. Values known only when the script runs are handled by If and
 * Select Case blocks written into the script itself. Every emitted line takes its indentation from
 * the builder's shared CurrentIndent, so each Indent call has a matching UnIndent. The
 * contact-check global is looked up among variables already registered on the builder.
 */
using PrisaDex.MCSPlatform.Sequence;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Models a variable field Fast Hall measurement routine.
    /// </summary>
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        /// <summary>
        /// Builds the FastHall Summary Report subroutine.
        /// </summary>
        /// <param name="scriptBuilder">Script builder.</param>
        private void GenerateBuildFastHallSummaryReportSubroutine(IScriptBuilder scriptBuilder)
        {
            // When reports are neither shown nor saved, nothing is emitted, so no function by this
            // name exists in the script.
            if (!ShowSummaryReports && !SaveSummaryReports)
            {
                return;
            }

            scriptBuilder.Subroutines.AppendLine();

            // Create and add sub routine start method
            var subroutineName = FastHallSummaryReportName;
            // Only the Name and Type of these two variables are used; they become the parameters
            // of the emitted function.
            var result = new VariableInfo("result", "FastHallMeasurementResult", declareAsWithEvents: true);
            var loopFieldDesc = new VariableInfo("loopFieldDescription", "String", declareAsWithEvents: true);

            // The emitted signature is Function <name>(result As FastHallMeasurementResult,
            // loopFieldDescription As String) As String, and it is closed by the End Function
            // written at the end of this method.
            scriptBuilder.Subroutines.AppendLine($"Function {subroutineName}({result.Name} As {result.Type}, {loopFieldDesc.Name} As {loopFieldDesc.Type}) As String".Indent(scriptBuilder.CurrentIndent));

            // Paired with the final UnIndent, so the function body sits one level deeper than its
            // signature.
            scriptBuilder.Indent();

            var reportText = new VariableInfo("reportText", "String", declareAsWithEvents: true);

            // Declares the local string that every later line appends to with &= and that the
            // function finally returns.
            scriptBuilder.Subroutines.Append(reportText.BuildCode().Indent(scriptBuilder.CurrentIndent));

            // The triple braces collapse to a single pair in the generated string, so the emitted
            // heading reads {loopFieldDescription} and is filled in at run time. FullOptimization
            // only changes the fixed heading text.
            scriptBuilder.Subroutines.Append(FullOptimization ? $"{reportText.Name} &= $\"<h2>FastHall Results (Optimized) [Field = {{{loopFieldDesc.Name}}}]</h2>\"".Indent(scriptBuilder.CurrentIndent) : $"{reportText.Name} &= $\"<h2>FastHall Results  [Field = {{{loopFieldDesc.Name}}}]</h2>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Calculated based on results type. Resistance, uses sheet, bulk uses non-sheet
            var hallCoefficient = IsBulk ? "HallCoefficientAverageInMetersCubedPerCoulomb" : "SheetHallCoefficientAverageInMetersSquaredPerCoulomb";
            // Bulk samples use the volume Hall coefficient properties and sheet samples use the
            // sheet properties, so one report serves both geometries.
            var hallCoeffStderr = IsBulk ? "HallCoefficientStandardErrorInMetersCubedPerCoulomb" : "SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb";
            // The results are in SI units, so CGS output is scaled in the script: a bulk Hall
            // coefficient goes from m^3/C to cm^3/C (times 10^6), and a sheet coefficient from
            // m^2/C to cm^2/C (times 10^4). For example, bulk with CGS emits
            // result.HallCoefficientAverageInMetersCubedPerCoulomb * 10^6.
            var conversionFactor = UseSiUnits ? string.Empty : IsBulk ? " * 10^6" : " * 10^4";
            var hallCoeffUnits = UseSiUnits ? IsBulk ? "HallCoefficientUnitsSi" : "SheetHallCoefficientUnitsSi" : IsBulk ? "HallCoefficientUnitsCgs" : "SheetHallCoefficientUnitsCgs";

            var carrierConcentation = IsBulk ? "CarrierConcentrationAveragePerMetersCubed" : "SheetCarrierConcentrationAveragePerMetersSquared";
            var carrierConcStderr = IsBulk ? "CarrierConcentrationStandardErrorPerMetersCubed" : "SheetCarrierConcentrationStandardErrorPerMetersSquared";
            // Concentration is per volume or per area, so the CGS factors are the inverse of the
            // Hall coefficient factors: per m^3 to per cm^3 is times 10^-6, and per m^2 to per
            // cm^2 is times 10^-4.
            var carrierConcConversionFactor = UseSiUnits ? string.Empty : IsBulk ? " * 10^-6" : " * 10^-4";
            var carrierConcUnits = UseSiUnits ? IsBulk ? "CarrierConcentrationUnitsSi" : "SheetCarrierConcentrationUnitsSi" : IsBulk ? "CarrierConcentrationUnitsCgs" : "SheetCarrierConcentrationUnitsCgs";

            var mobilityUnits = UseSiUnits ? "MobilityUnitsSi" : "MobilityUnitsCgs";
            // Mobility goes from m^2/(V s) to cm^2/(V s), which is times 10^4 for both geometries.
            var mobilityConversionFactor = UseSiUnits ? string.Empty : "* 10^4";

            // Setup

            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<strong>Hall Setup </strong><br/><br/>\"".Indent(scriptBuilder.CurrentIndent));

            // The strings built here are script expressions, not values; they are evaluated only
            // when the generated function runs.
            var excitationValue = $"{result.Name}.Setup.ExcitationValue";
            // The lookup only finds the contact-check results if that global was registered before
            // this method runs. If it is missing, the script passes the VB literal Nothing to
            // FormatHighLowChoice instead.
            var contactCheckResults = scriptBuilder.GlobalVariables.FirstOrDefault(gv => gv.Name == "contactCheckResults_" + ScriptFriendlyAddress);
            var varName = contactCheckResults == null ? "Nothing" : contactCheckResults.Name;

            // FullOptimization and MeasurementMode are written in as a VB literal and an enum
            // member. The two inline arrays give the label and unit for each of the two choices
            // FormatHighLowChoice selects between.
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({varName}, {ScpiUtilities.ToVb(FullOptimization)}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {excitationValue}, {{\"Excitation source current\",\"Excitation source voltage\"}}, {{\"amp\", \"volt\"}})}}\"".Indent(scriptBuilder.CurrentIndent));

            var blankingTime = $"{result.Name}.Setup.BlankingTimeInSeconds.Value";
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({blankingTime}, 0.0, \"sec\", \"Blanking time\")}}\"".Indent(scriptBuilder.CurrentIndent));

            if (IsBulk)
            {
                // Invariant formatting makes SampleThickness, a number baked into the script, use
                // a culture-independent number format no matter what culture generates the script.
                scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({SampleThickness}, 0.0, \"meter\", \"Sample thickness\")}}\"").Indent(scriptBuilder.CurrentIndent));
            }

            var maxNumberOfSamples = $"{result.Name}.Setup.MaxNumberOfSamples.Value";
            // Unlike the lines around it, the helper's result is appended directly, without an
            // interpolated string or leading spaces.
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= {nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleInt)}({maxNumberOfSamples}, \"Maximum number of samples\")".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // The branch is picked at run time from the text form of the setup value, because
            // "Default" and "Infinity" need different output from an ordinary number.
            scriptBuilder.Subroutines.Append($"Select Case {result.Name}.Setup.MinimumHallVoltageSnr.ToString".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Indent();

            scriptBuilder.Subroutines.Append($"Case Is = \"Default\"".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Indent();

            // The default case prints a fixed 30 rather than reading a value from the setup.
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}(30, 0, \"Minimum SNR (default)\")}}\"".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();

            // No line follows this case, so an infinite minimum SNR adds nothing to the report.
            scriptBuilder.Subroutines.Append($"Case Is = \"Infinity\"".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append($"Case Else".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Indent();

            var minimumHallVoltageSnr = $"{result.Name}.Setup.MinimumHallVoltageSnr.Value";
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({minimumHallVoltageSnr}, 0, \"Minimum SNR\")}}\"".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();

            // The two UnIndent calls undo the Indent before the case labels and the one before the
            // Case Else body, so End Select lines up with Select Case.
            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.Append($"End Select".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            var userDefinedFieldReading = $"{result.Name}.Setup.UserDefinedFieldReadingInTesla";
            // The field reading is stored in tesla, so the script converts it to the user's
            // preferred units before formatting it.
            var codeLine = $"Dim setupField As Field";
            scriptBuilder.Subroutines.Append(codeLine.Indent(scriptBuilder.CurrentIndent));

            codeLine = $"setupField = Field.Create({userDefinedFieldReading}, FieldUnits.Tesla)";
            // The preference is read now and written into the script as a fixed enum member, so
            // changing the preference later does not affect a script that has already been
            // generated.
            codeLine += $".{nameof(Field.ConvertTo)}({nameof(FieldUnits)}.{UserPreferences.PreferredFieldUnits})";
            scriptBuilder.Subroutines.Append(codeLine.Indent(scriptBuilder.CurrentIndent));

            codeLine = $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}(setupField.ToString(), \"Magnetic field value\")}}<br/>\"";
            scriptBuilder.Subroutines.Append(codeLine.Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Results
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<strong>Hall Results </strong><br/><br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // When the user-defined field reading is 0, the script leaves out mobility, carrier
            // concentration and Hall coefficient.
            scriptBuilder.Subroutines.Append($"If Not {userDefinedFieldReading} = 0 Then".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Indent();
            // This check runs at generation time, so with resistivity disabled the mobility line
            // is never written into the script, whatever the runtime field is.
            if (EnableResistivity)
            {
                var mobilityAverage = $"{result.Name}.MobilityAverageInMetersSquaredPerVoltSecond";
                var mobilityStderr = $"{result.Name}.MobilityStandardErrorInMetersSquaredPerVoltSecond";
                var mobilityAverageFormat = $"{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({mobilityAverage}{mobilityConversionFactor}, {mobilityStderr}{mobilityConversionFactor}, {result.Name}.{mobilityUnits}, \"Mobility\")";
                codeLine = $"{reportText.Name} &= $\"     {{{mobilityAverageFormat}}}\"";
                scriptBuilder.Subroutines.Append(codeLine.Indent(scriptBuilder.CurrentIndent));
            }

            var concentrationAverage = $"{result.Name}.{carrierConcentation}";
            var concentrationStderr = $"{result.Name}.{carrierConcStderr}";
            // Average and standard error are multiplied by the same factor, so both appear in the
            // same units. For example, a sheet sample with CGS emits
            // result.SheetCarrierConcentrationAveragePerMetersSquared * 10^-4 and the matching
            // standard error times 10^-4.
            codeLine = $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({concentrationAverage}{carrierConcConversionFactor}, {concentrationStderr}{carrierConcConversionFactor}, {result.Name}.{carrierConcUnits}, \"Carrier concentration\")}}\"";
            scriptBuilder.Subroutines.Append(codeLine.Indent(scriptBuilder.CurrentIndent));

            var hallCoeffAverage = $"{result.Name}.{hallCoefficient}";
            var hallCoeffAverageStderr = $"{result.Name}.{hallCoeffStderr}";
            codeLine = $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({hallCoeffAverage}{conversionFactor}, {hallCoeffAverageStderr}{conversionFactor}, {result.Name}.{hallCoeffUnits}, \"Hall coefficient\")}}\"";
            scriptBuilder.Subroutines.Append(codeLine.Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.Append($"End If".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Hall resistance has no stderr vlaue.
            var hallResistanceAverage = $"{result.Name}.HallResistanceAverageInOhms";
            // Zero is passed in the standard-error position.
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({hallResistanceAverage}, 0, \"Ohms\", \"Hall Resistance\")}}\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            string averageLabel;
            // In high-resistance mode the report labels the current as measured, and in any other
            // mode as the source current. The formatted value is CurrentAverageInAmps either way.
            if (MeasurementMode == HallMeasurementMode.HighResistance)
            {
                averageLabel = "Average Measured Current";
            }
            else
            {
                averageLabel = "Source Current";
            }
            var currentAverage = $"{result.Name}.CurrentAverageInAmps";
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({currentAverage}, 0, \"amps\", \"{averageLabel}\")}}\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            var hallVoltageAverage = $"{result.Name}.HallVoltageAverageInVolts";
            var hallVoltageStdErr = $"{result.Name}.HallVoltageStandardErrorInVolts";
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({hallVoltageAverage}, {hallVoltageStdErr}, \"volts\", \"Hall Voltage\")}}\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            var hallVoltageSnr = $"{result.Name}.HallVoltageSnr";
            // The SNR line is skipped at run time when the value is NaN.
            scriptBuilder.Subroutines.Append($"If Not Double.IsNaN({hallVoltageSnr}) Then".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({hallVoltageSnr}, 0, \"Hall voltage SNR\")}}</br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Extra range information
            var measurementRange = $"{result.Name}.Setup.MeasurementRange.Value";
            // This reuses the contact-check argument and the FullOptimization and mode literals
            // from the excitation line. Here the label order is voltage first, then current, while
            // the excitation lines list current first.
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({varName}, {ScpiUtilities.ToVb(FullOptimization)}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {measurementRange}, {{\"Voltage measurement range\",\"Current measurement range\"}}, {{\"volt\", \"amp\"}})}}\"".Indent(scriptBuilder.CurrentIndent));
            var excitationRange = $"{result.Name}.Setup.ExcitationMeasurementRange.Value";
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({varName}, {ScpiUtilities.ToVb(FullOptimization)}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {excitationRange}, {{\"Excitation current range\",\"Excitation voltage range\"}}, {{\"amp\", \"volt\"}})}}\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<br/>\"".Indent(scriptBuilder.CurrentIndent));
            var nTypeCount = $"{result.Name}.NTypeCount";
            // PadRight(30) runs in the generated script and pads the label to 30 characters, so
            // the counts line up in one column.
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{\"n-type count\".PadRight(30)}} {{{nTypeCount}.ToString}}</span><br/>\"".Indent(scriptBuilder.CurrentIndent));

            var pTypeCount = $"{result.Name}.PTypeCount";
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{\"p-type count\".PadRight(30)}} {{{pTypeCount}.ToString}}</span><br/>\"".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            var voltageOverload = $"{result.Name}.VoltageOverload";
            // Each result flag is passed with its label to AddResultStatus, which appends to the
            // same reportText through the same builder and indent level.
            AddResultStatus(scriptBuilder, reportText, voltageOverload, "Voltage overload");
            scriptBuilder.Subroutines.AppendLine();

            var currentOverload = $"{result.Name}.CurrentOverload";
            AddResultStatus(scriptBuilder, reportText, currentOverload, "Current overload");
            scriptBuilder.Subroutines.AppendLine();

            var inconsistentGeometries = $"{result.Name}.InconsistentGeometries";
            AddResultStatus(scriptBuilder, reportText, inconsistentGeometries, "Inconsistent geometries");
            scriptBuilder.Subroutines.AppendLine();

            var inCompliance = $"{result.Name}.InCompliance";
            AddResultStatus(scriptBuilder, reportText, inCompliance, "Compliance");
            scriptBuilder.Subroutines.AppendLine();

            // The two breaks separate the status block from the timing block.
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<br/><br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            var startTime = $"{result.Name}.StartTime";
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{\"Start\".PadRight(30)}} {{{startTime}}}<br/>\"".Indent(scriptBuilder.CurrentIndent));

            var endTime = $"{result.Name}.EndTime";
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{\"End\".PadRight(30)}} {{{endTime}}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            var duration = $"{result.Name}.DurationInSeconds";

            // Add duration
            scriptBuilder.Subroutines.Append($"If {duration} > 3600 Then".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // Durations over 3600 seconds include hours; for example, 4000 s prints as
            // 01:06:40.000.
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({duration}).ToString(\"hh\\:mm\\:ss\\.fff\")}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // At 3600 seconds or less, hours are omitted; for example, 90 s prints as 01:30.000.
            scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({duration}).ToString(\"mm\\:ss\\.fff\")}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"End If".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // The caller receives the full HTML text and decides whether to show it or save it.
            scriptBuilder.Subroutines.Append($"return {reportText.Name}".Indent(scriptBuilder.CurrentIndent));

            // This closes the indent level opened right after the signature, so End Function lines
            // up with Function.
            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.Append($"End Function".Indent(scriptBuilder.CurrentIndent));
        }
    }
}
