/*
 * Emits into the script builder's Subroutines text a Visual Basic function that takes a
 * DcHallMeasurementResult and returns an HTML string summarising the run. The node's flags
 * (UseFieldReversal, UseSiUnits, IsBulk, EnableResistivity, MeasurementMode) are read while
 * generating, so they pick the heading, the result property names, the unit labels and the scale
 * factors, and those choices are fixed in the emitted source rather than tested when the script
 * runs. Sections go out in a fixed order: setup, field-guarded results, Hall voltages,
 * carrier-type counts and status flags, timing, then the return. Every Append reads the shared
 * scriptBuilder.CurrentIndent, so each Indent must be matched by an UnIndent before the block's
 * closing keyword.
 */
using System;
using System.Linq;
using PrisaDex.MCSPlatformCommon.Drivers;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Extension methods used to help generate VB script code.
    /// </summary>
    public static partial class HallMeasurementScriptExtensions
    {
        /// <summary>
        /// Helper method to generate build dc hall summary report subroutine.
        /// </summary>
        /// <param name="hallNode">Hall Measurement Node.</param>
        /// <param name="scriptBuilder">Script Builder.</param>
        public static void GenerateBuildDcHallSummaryReportSubroutine(this IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder)
        {
            // A blank line keeps this function apart from whatever was already written to
            // Subroutines.
            scriptBuilder.Subroutines.AppendLine();

            // This value is written as the function name in the emitted signature, so it has to be
            // a valid identifier in the generated script.
            var dcHallReportName = hallNode.DcHallSummaryReportName;

            // resultVar is never passed to BuildCode, so no declaration is emitted for it. It only
            // supplies the parameter name and type for the signature and the "result." prefix of
            // every property path below.
            var resultVar = new VariableInfo(
                "result",
                "DcHallMeasurementResult",
                null,
                null,
                byRef: true
            );

            // Create the function definition
            scriptBuilder.Subroutines.AppendLine($"Function {dcHallReportName}({resultVar.Name} As {resultVar.Type}) As String");
            // Opens the function body. It is matched by the UnIndent just before End Function.
            scriptBuilder.Indent();

            // The report accumulator is declared inside the function body from its VariableInfo.
            // Every later report line appends to it with &=, so this declaration must come before
            // them.
            var textReportVar = new VariableInfo(
                "reportText",
                "String",
                null,
                null,
                byRef: true
            );

            scriptBuilder.Subroutines.Append(textReportVar.BuildCode().Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // The heading is chosen here, during generation, so the emitted script contains only
            // one of the two literal headings.
            scriptBuilder.Subroutines.Append(hallNode.UseFieldReversal
                ? $"{textReportVar.Name} &= $\"<h2>DC Hall Results</h2>\"".Indent(scriptBuilder.CurrentIndent)
                : $"{textReportVar.Name} &= $\"<h2>DC Hall Results (no field reversal)</h2>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // These factors are appended as text to VB expressions, so the multiplication happens
            // when the script runs. With SI units they are empty and values print as stored. In
            // CGS a bulk coefficient in m³/C is multiplied by 10^6 to give cm³/C, and a sheet
            // value in m²/C by 10^4 to give cm²/C.
            var hallMultiplier = hallNode.UseSiUnits
                ? string.Empty
                : hallNode.IsBulk ? " * 10^6" : " * 10^4";
            // Carrier concentration is a per-volume or per-area quantity, so its CGS factor has a
            // negative exponent. For example, 1e22 per m³ times 10^-6 prints as 1e16 per cm³.
            var hallMultiplierNegative = hallNode.UseSiUnits
                ? string.Empty
                : hallNode.IsBulk ? " * 10^-6" : " * 10^-4";
            // Mobility in m²/(V·s) times 10^4 gives cm²/(V·s). Unlike the other factors, this one
            // does not depend on IsBulk.
            var hallMultiplierMobilityMultiplier = hallNode.UseSiUnits ? string.Empty : " * 10^4";

            // The stored averages and standard errors are always the SI properties. Only the label
            // property below varies with the unit system, and the factors above do the scaling.
            var hallMeasurementAverageProperty = hallNode.IsBulk ? "HallCoefficientAverageInMetersCubedPerCoulomb" : "SheetHallCoefficientAverageInMetersSquaredPerCoulomb";
            var hallMeasurementStandardErrorProperty = hallNode.IsBulk ? "HallCoefficientStandardErrorInMetersCubedPerCoulomb" : "SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb";
            var hallMeasurementUnitsProperty = hallNode.UseSiUnits
                ? hallNode.IsBulk ? "HallCoefficientUnitsSi" : "SheetHallCoefficientUnitsSi"
                : hallNode.IsBulk ? "HallCoefficientUnitsCgs" : "SheetHallCoefficientUnitsCgs";

            var carrierConcentrationAverageProperty = hallNode.IsBulk ? "CarrierConcentrationAveragePerMetersCubed" : "SheetCarrierConcentrationAveragePerMetersSquared";
            var carrierConcentrationStandardErrorProperty = hallNode.IsBulk ? "CarrierConcentrationStandardErrorPerMetersCubed" : "SheetCarrierConcentrationStandardErrorPerMetersSquared";
            var carrierConcentrationUnitsProperty = hallNode.UseSiUnits
                ? hallNode.IsBulk ? "CarrierConcentrationUnitsSi" : "SheetCarrierConcentrationUnitsSi"
                : hallNode.IsBulk ? "CarrierConcentrationUnitsCgs" : "SheetCarrierConcentrationUnitsCgs";
            
            // Mobility has one unit label per system, because the same property names are used for
            // bulk and sheet samples.
            var mobilityUnitsProperty = hallNode.UseSiUnits ? "MobilityUnitsSi" : "MobilityUnitsCgs";

            // Hall Setup Section
            scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= $\"<strong>Hall Setup </strong><br/><br/>\"".Indent(scriptBuilder.CurrentIndent));

            var excitationValueProperty = $"{resultVar.Name}.Setup.ExcitationValue";
            // The lookup matches a global registered under contactCheckResults_ plus this node's
            // address. If no such global has been added by the time this runs, the VB literal
            // Nothing is passed instead.
            var contactCheckResultsVariable = scriptBuilder.GlobalVariables.FirstOrDefault(gv => gv.Name == $"contactCheckResults_{hallNode.ScriptFriendlyAddress}");
            var hallCheckVariableName = contactCheckResultsVariable == null ? "Nothing" : contactCheckResultsVariable.Name;
            // The first label depends on the mode. The second choice is always labelled as a
            // source voltage.
            var excitationLabel = hallNode.MeasurementMode == HallMeasurementMode.LowResistance ? "\"Excitation RMS current\"" : "\"Excitation source current\"";
            // Doubled braces become single braces in the emitted VB interpolated string, so
            // FormatHighLowChoice runs inside the script. The inner {{...}} pairs become VB array
            // literals holding the label pair and the unit pair. The mode is written as the enum
            // member name, so the script must see the same HallMeasurementMode type.
            var tempCodeLine = $"{textReportVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({hallCheckVariableName}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode}, {excitationValueProperty}, {{{excitationLabel},\"Excitation source voltage\"}}, {{\"amp\", \"volt\"}})}}\"";
            scriptBuilder.Subroutines.Append(tempCodeLine.Indent(scriptBuilder.CurrentIndent));

            var blankingTimeProperty = $"{resultVar.Name}.Setup.BlankingTimeInSeconds.Value";
            // The 0.0 fills the slot that the Hall voltage line further down fills with a standard
            // error.
            scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({blankingTimeProperty}, 0.0, \"sec\", \"Blanking time\")}}\"".Indent(scriptBuilder.CurrentIndent));

            if (hallNode.IsBulk)
            {
                // The thickness is a generation-time number embedded as source text. Invariant
                // formatting keeps a '.' decimal separator, because a culture comma would split
                // the value into two VB arguments.
                scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{textReportVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({hallNode.SampleThickness}, 0.0, \"meter\", \"Sample thickness\")}}\"").Indent(scriptBuilder.CurrentIndent));
            }

            var maxNumberOfSamplesProperty = $"{resultVar.Name}.Setup.MaxNumberOfSamples";
            // Unlike its neighbours, this line is not wrapped in an interpolated string with
            // leading spaces. The helper's return value is appended directly.
            scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= ReportHelper.FormatSimpleInt({maxNumberOfSamplesProperty}, \"Maximum number of samples\")".Indent(scriptBuilder.CurrentIndent));

            var nplcProperty = $"{resultVar.Name}.Setup.Nplc";
            scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= $\"     {{ReportHelper.FormatSimple({nplcProperty}, 0.0, \"NPLC averaging\")}}\"".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            // This reading is used both to build the displayed field and, further down, as the
            // guard around the derived results.
            var fieldReadingInTeslaProperty = $"{resultVar.Name}.Setup.UserDefinedFieldReadingInTesla";
            tempCodeLine = $"Dim setupField As Field";
            scriptBuilder.Subroutines.Append(tempCodeLine.Indent(scriptBuilder.CurrentIndent));

            tempCodeLine = $"setupField = Field.Create({fieldReadingInTeslaProperty}, FieldUnits.Tesla)";
            // The target unit comes from the node's user preferences at generation time. The
            // conversion itself is carried out by Field.ConvertTo in the script.
            tempCodeLine += $".{nameof(Field.ConvertTo)}({nameof(FieldUnits)}.{hallNode.UserPreferences.PreferredFieldUnits})";
            scriptBuilder.Subroutines.Append(tempCodeLine.Indent(scriptBuilder.CurrentIndent));

            // The trailing <br/> adds a break between the setup section and the results heading.
            tempCodeLine = $"{textReportVar.Name} &= $\"     {{ReportHelper.FormatSimple(setupField.ToString(), \"Magnetic field value\")}}<br/>\"";
            scriptBuilder.Subroutines.Append(tempCodeLine.Indent(scriptBuilder.CurrentIndent));

            // Hall Results Section
            scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= $\"<strong>Hall Results </strong><br/><br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // When the user-defined field reading is zero, the script skips mobility, average
            // current, carrier concentration and Hall coefficient. The Hall voltage lines below
            // are outside this block and are always reported.
            scriptBuilder.Subroutines.Append($"If Not {fieldReadingInTeslaProperty} = 0 Then".Indent(scriptBuilder.CurrentIndent));
            // Paired with the UnIndent just before this block's End If.
            scriptBuilder.Indent();
            // The mobility line, and its infinity guard, are emitted only when resistivity is
            // enabled.
            if (hallNode.EnableResistivity)
            {
                var hallMobilityAverageInMetersSquaredPerVoltSecondProperty = $"{resultVar.Name}.MobilityAverageInMetersSquaredPerVoltSecond";
                var hallMobilityStandardErrorInMetersSquaredPerVoltSecondProperty = $"{resultVar.Name}.MobilityStandardErrorInMetersSquaredPerVoltSecond";

                // The mobility line is written only when neither the average nor its standard
                // error is infinite. Otherwise the report simply has no mobility row.
                tempCodeLine = $"If Not Double.IsInfinity({hallMobilityAverageInMetersSquaredPerVoltSecondProperty}) And Not Double.IsInfinity({hallMobilityStandardErrorInMetersSquaredPerVoltSecondProperty}) Then";
                scriptBuilder.Subroutines.Append(tempCodeLine.Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();

                // The same factor is applied to the average and to the error, so both print in the
                // unit named by the label property.
                tempCodeLine = $"{textReportVar.Name} &= $\"     {{ReportHelper.FormatUnits({hallMobilityAverageInMetersSquaredPerVoltSecondProperty}{hallMultiplierMobilityMultiplier}, {hallMobilityStandardErrorInMetersSquaredPerVoltSecondProperty}{hallMultiplierMobilityMultiplier}, {resultVar.Name}.{mobilityUnitsProperty}, \"Mobility\")}}\"";
                scriptBuilder.Subroutines.Append(tempCodeLine.Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();
            }

            // The average measured current is reported only in HighResistance mode, and without an
            // error term.
            if (hallNode.MeasurementMode == HallMeasurementMode.HighResistance)
            {
                var currentAverageInAmpsProperty = $"{resultVar.Name}.CurrentAverageInAmps";
                tempCodeLine = $"{textReportVar.Name} &= $\"     {{ReportHelper.FormatUnits({currentAverageInAmpsProperty}, 0, \"A\", \"Average measured current\")}}\"";

                scriptBuilder.Subroutines.Append(tempCodeLine.Indent(scriptBuilder.CurrentIndent));
            }

            // The concentration uses the negative-exponent factor, and the Hall coefficient line
            // below uses the positive one.
            tempCodeLine = $"{textReportVar.Name} &= $\"     {{ReportHelper.FormatUnits({resultVar.Name}.{carrierConcentrationAverageProperty}{hallMultiplierNegative}, {resultVar.Name}.{carrierConcentrationStandardErrorProperty}{hallMultiplierNegative}, {resultVar.Name}.{carrierConcentrationUnitsProperty}, \"Carrier concentration\")}}\"";
            scriptBuilder.Subroutines.Append(tempCodeLine.Indent(scriptBuilder.CurrentIndent));

            tempCodeLine = $"{textReportVar.Name} &= $\"     {{ReportHelper.FormatUnits({resultVar.Name}.{hallMeasurementAverageProperty}{hallMultiplier}, {resultVar.Name}.{hallMeasurementStandardErrorProperty}{hallMultiplier}, {resultVar.Name}.{hallMeasurementUnitsProperty}, \"Hall coefficient\")}}\"";
            scriptBuilder.Subroutines.Append(tempCodeLine.Indent(scriptBuilder.CurrentIndent));
            // Closes the field guard that was opened on the If line emitted above.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Hall Voltage average and stderr
            var hallVoltageAverageInVoltsProperty = $"{resultVar.Name}.HallVoltageAverageInVolts";
            var hallVoltageStandardErrorInVoltsProperty = $"{resultVar.Name}.HallVoltageStandardErrorInVolts";
            // This line is emitted after the field guard closes, so it appears even when the field
            // reading is zero.
            scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({hallVoltageAverageInVoltsProperty}, {hallVoltageStandardErrorInVoltsProperty}, \"volts\", \"Hall Voltage\")}}\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // LowResistance runs also report the X and Y components separately, after the combined
            // value.
            if (hallNode.MeasurementMode == HallMeasurementMode.LowResistance)
            {
                // Results are two fold, Hall Voltage X average and stderr, and Hall Voltage Y average and stderr
                var hallVoltageXAverageInVoltsProperty = $"{resultVar.Name}.HallVoltageXAverageInVolts";
                var hallVoltageXStandardErrorInVoltsProperty = $"{resultVar.Name}.HallVoltageXStandardErrorInVolts";
                scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({hallVoltageXAverageInVoltsProperty}, {hallVoltageXStandardErrorInVoltsProperty}, \"volts\", \"Average X Voltage\")}}\"".Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();

                // Hall Voltage Y average and stderr
                var hallVoltageYAverageInVoltsProperty = $"{resultVar.Name}.HallVoltageYAverageInVolts";
                var hallVoltageYStandardErrorInVoltsProperty = $"{resultVar.Name}.HallVoltageYStandardErrorInVolts";
                scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({hallVoltageYAverageInVoltsProperty}, {hallVoltageYStandardErrorInVoltsProperty}, \"volts\", \"Average Y Voltage\")}}\"".Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();
            }

            // Additional Results Section
            scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= $\"<br/>\"".Indent(scriptBuilder.CurrentIndent));

            // N and P type information
            var nTypeCount = $"{resultVar.Name}.NTypeCount";
            // PadRight(30) runs in the script and left-aligns each label in a 30-character column
            // before its value.
            scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= $\"     {{\"n-type count\".PadRight(30)}} {{{nTypeCount}.ToString}}</span><br/>\"".Indent(scriptBuilder.CurrentIndent));
            var pTypeCount = $"{resultVar.Name}.PTypeCount";
            scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= $\"     {{\"p-type count\".PadRight(30)}} {{{pTypeCount}.ToString}}</span><br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Voltage Overload
            var voltageOverloadProperty = $"{resultVar.Name}.VoltageOverload";
            // The builder and the report variable are passed so that the status text for this flag
            // lands in this function body, between the counts and the timing section.
            hallNode.AddResultStatus(scriptBuilder, textReportVar, voltageOverloadProperty, "Voltage overload");
            scriptBuilder.Subroutines.AppendLine();

            // Current Overload
            var currentOverloadProperty = $"{resultVar.Name}.CurrentOverload";
            hallNode.AddResultStatus(scriptBuilder, textReportVar, currentOverloadProperty, "Current overload");
            scriptBuilder.Subroutines.AppendLine();

            // Compliance
            var compliance = $"{resultVar.Name}.InCompliance";
            hallNode.AddResultStatus(scriptBuilder, textReportVar, compliance, "Compliance");
            scriptBuilder.Subroutines.AppendLine();

            // Timing Results Section
            scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= $\"<br/><br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            var startTime = $"{resultVar.Name}.StartTime";
            scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= $\"     {{\"Start\".PadRight(30)}} {{{startTime}}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
            var endTime = $"{resultVar.Name}.EndTime";
            scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= $\"     {{\"End\".PadRight(30)}} {{{endTime}}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            var duration = $"{resultVar.Name}.DurationInSeconds";
            // The threshold of 3600 seconds is one hour. Longer runs include an hours field: 4000
            // s prints as 01:06:40.000, while 75.5 s prints as 01:15.500.
            scriptBuilder.Subroutines.Append($"If {duration} > 3600 Then".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // The C# "\\:" becomes "\:" in the VB source. VB does not treat the backslash as an
            // escape, so TimeSpan receives the escaped literal colons and dot that its custom
            // format requires.
            scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({duration}).ToString(\"hh\\:mm\\:ss\\.fff\")}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append($"{textReportVar.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({duration}).ToString(\"mm\\:ss\\.fff\")}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Return statement
            scriptBuilder.Subroutines.Append($"return {textReportVar.Name}".Indent(scriptBuilder.CurrentIndent));
            // Closes the body indent opened after the signature, so End Function lines up with
            // Function.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End Function".Indent(scriptBuilder.CurrentIndent));
        }
    }
}
