/*
 * Builds the script text that turns each field-loop point into a row of the field loop results
 * table. The averaging generator writes a whole script Sub. That Sub reads the newest rows of the
 * positive-field (Bp) and negative-field (Bm) tables and averages them. It derives Hall
 * coefficient, carrier concentration, carrier type and mobility, scales them by its factor
 * argument and adds the row. The other generators each write one line at the builder's current
 * indent: a call to that Sub, an AddRow with a fixed order of values after the loop variables, or
 * a Call to the update subroutine. The AddRow builders share one column order, so a change in one
 * has to be matched in the others.
 */
using System;
using System.Linq;
using System.Text;
using System.Xaml;
using MathNet.Numerics;

using Newtonsoft.Json;


using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.ResultsDisplay;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode, IHallMeasurementNode
    {
        /// <summary>
        /// Writes nothing unless RunDcHallOptimized is set. loopVarSignatureWithoutField feeds the
        /// Sub's parameter list and loopVarParamsWithoutField feeds the AddRow and QMSA arguments,
        /// so both must describe the same loop variables in the same order.
        /// </summary>
        private void GeneratePerformAveragingForDcHallOptimizedSubroutine(IScriptBuilder scriptBuilder,
            string loopVarSignatureWithoutField,
            string loopVarParamsWithoutField, 
            VariableInfo fieldLoopResults,
            VariableInfo fieldLoopResultsBp,
            VariableInfo fieldLoopResultsBm)
        {
            if (!RunDcHallOptimized)
            {
                return;
            }

            scriptBuilder.Subroutines.AppendLine();
            var name = PerformAveragingForDcHallOptimizedSubroutineName;
            var factor = new VariableInfo("factor", "Integer", isRequired: true);
            // The factor parameter comes first, matching the call written by
            // GeneratePerformAveragingForDcHallOptimizedSubroutineCall, which passes factor and
            // then the loop variables. With a loop signature "x As Double" the result is "Sub
            // Name(factor As Integer, x As Double)".
            var subSignature = $"Sub {name}({factor.Name} As {factor.Type}";
            if (loopVarSignatureWithoutField != string.Empty)
            {
                subSignature = $"{subSignature}, {loopVarSignatureWithoutField}";
            }

            subSignature += ")";

            scriptBuilder.Subroutines.AppendLine(subSignature);
            // Each Indent in this method is paired with an UnIndent before End If or End Sub; an
            // unmatched call would shift all later script text.
            scriptBuilder.Indent();

            // Example: Bp with 5 rows and Bm with 3 rows gives rowIndexBp = 2 and rowIndexBm = 2,
            // while Bp with 4 rows and Bm with 3 gives 1 and 2.
            var rowIndexBp = new VariableInfo("rowIndexBp", "Integer", $"{fieldLoopResultsBp.Name}.RowCount - {fieldLoopResultsBm.Name}.RowCount", isRequired: true);
            scriptBuilder.Subroutines.Append(rowIndexBp.BuildCode(scriptBuilder.CurrentIndent));

            var rowIndexBm = new VariableInfo("rowIndexBm", "Integer", $"{fieldLoopResultsBm.Name}.RowCount - 1", isRequired: true);
            scriptBuilder.Subroutines.AppendLine(rowIndexBm.BuildCode(scriptBuilder.CurrentIndent));

            // Every column read below, including those from Bm, counts back from the Bp table's
            // column count, so both tables must share the same trailing layout. Offsets -14
            // (field), -13 (Hall voltage), -12 (sheet resistivity), -7 (range) and -6 to -2 line
            // up with the order of the values AddRow writes later.
            var columnCount = new VariableInfo("columnCount", "Integer", $"{fieldLoopResultsBp.Name}.Columns.Count", isRequired: true);
            scriptBuilder.Subroutines.AppendLine(columnCount.BuildCode(scriptBuilder.CurrentIndent));

            var loopField = new VariableInfo("loopField", "Field", $"{fieldLoopResultsBp.Name}.GetRow({rowIndexBp.Name})({columnCount.Name} - 14)", isRequired: true);
            scriptBuilder.Subroutines.Append(loopField.BuildCode(scriptBuilder.CurrentIndent));

            // The signed field value feeds the Hall coefficient; only its absolute value goes into
            // the last AddRow column.
            var fieldValue = new VariableInfo("fieldValue", "Double", $"{loopField.Name}.Value.Value", isRequired: true);
            scriptBuilder.Subroutines.AppendLine(fieldValue.BuildCode(scriptBuilder.CurrentIndent));

            var hallVoltageBp = new VariableInfo("hallVoltageBp", "Double", $"{fieldLoopResultsBp.Name}.GetRow({rowIndexBp.Name})({columnCount.Name} - 13)", isRequired: true);
            scriptBuilder.Subroutines.Append(hallVoltageBp.BuildCode(scriptBuilder.CurrentIndent));

            var hallVoltageBm = new VariableInfo("hallVoltageBm", "Double", $"{fieldLoopResultsBm.Name}.GetRow({rowIndexBm.Name})({columnCount.Name} - 13)", isRequired: true);
            scriptBuilder.Subroutines.AppendLine(hallVoltageBm.BuildCode(scriptBuilder.CurrentIndent));

            var sheetResistivityBp = new VariableInfo("sheetResistivityBp", "Double", $"{fieldLoopResultsBp.Name}.GetRow({rowIndexBp.Name})({columnCount.Name} - 12)", isRequired: true);
            scriptBuilder.Subroutines.Append(sheetResistivityBp.BuildCode(scriptBuilder.CurrentIndent));

            var sheetResistivityBm = new VariableInfo("sheetResistivityBm", "Double", $"{fieldLoopResultsBm.Name}.GetRow({rowIndexBm.Name})({columnCount.Name} - 12)", isRequired: true);
            scriptBuilder.Subroutines.Append(sheetResistivityBm.BuildCode(scriptBuilder.CurrentIndent));

            // Sheet resistivity is averaged outside the If, so the row carries it even when a Hall
            // voltage is NaN.
            var sheetResistivityAverage = new VariableInfo("sheetResistivityAverage", "Double", $"({sheetResistivityBp.Name} + {sheetResistivityBm.Name}) / 2", isRequired: true);
            scriptBuilder.Subroutines.AppendLine(sheetResistivityAverage.BuildCode(scriptBuilder.CurrentIndent));

            // These results start as NaN or "N/A" and are overwritten only inside the If below. A
            // NaN Hall voltage on either side therefore leaves placeholders in the row instead of
            // stopping the script.
            var hallVoltageAverage = new VariableInfo("hallVoltageAverage", "Double", "Double.NaN", isRequired: true);
            scriptBuilder.Subroutines.Append(hallVoltageAverage.BuildCode(scriptBuilder.CurrentIndent));

            var hallCoefficient = new VariableInfo("hallCoefficient", "Double", "Double.NaN", isRequired: true);
            scriptBuilder.Subroutines.Append(hallCoefficient.BuildCode(scriptBuilder.CurrentIndent));

            var hallVoltageMeasurementRange = new VariableInfo("hallVoltageMeasurementRange", "Double", "Double.NaN", isRequired: true);
            scriptBuilder.Subroutines.Append(hallVoltageMeasurementRange.BuildCode(scriptBuilder.CurrentIndent));

            var carrierConcentration = new VariableInfo("carrierConcentration", "Double", "Double.NaN", isRequired: true);
            scriptBuilder.Subroutines.Append(carrierConcentration.BuildCode(scriptBuilder.CurrentIndent));

            var carrierType = new VariableInfo("carrierType", "String", "\"N/A\"", isRequired: true);
            scriptBuilder.Subroutines.Append(carrierType.BuildCode(scriptBuilder.CurrentIndent));

            var mobility = new VariableInfo("mobility", "Double", "Double.NaN", isRequired: true);
            scriptBuilder.Subroutines.AppendLine(mobility.BuildCode(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not Double.IsNaN({hallVoltageBp.Name}) And Not Double.IsNaN({hallVoltageBm.Name}) Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // Half the difference: Bp 3e-3 V and Bm -1e-3 V give an average of 2e-3 V. An offset
            // present equally in both readings cancels out.
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{hallVoltageAverage.Name} = ({hallVoltageBp.Name} - {hallVoltageBm.Name}) / 2", scriptBuilder.CurrentIndent));

            // Excitation is read from the Bp row only; the Bm row's excitation column is not used.
            var excitation = new VariableInfo("excitation", "Double", $"{fieldLoopResultsBp.Name}.GetRow({rowIndexBp.Name})({columnCount.Name} - 5)", isRequired: true);
            scriptBuilder.Subroutines.AppendLine(excitation.BuildCode(scriptBuilder.CurrentIndent));

            // With an average of 2e-3 V, excitation 1e-3 and field 0.5, the coefficient is 2e-3 /
            // (1e-3 × 0.5) = 4.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{hallCoefficient.Name} = {hallVoltageAverage.Name} / ({excitation.Name} * {fieldValue.Name})", scriptBuilder.CurrentIndent));
            // 1.60217662e-19 is the elementary charge in coulombs. The concentration is |1 / (R ×
            // q)|, so R = 4 gives about 1.56e18.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{carrierConcentration.Name} = Math.Abs(1 / ({hallCoefficient.Name} * 1.60217662e-19))", scriptBuilder.CurrentIndent));
            // A negative average voltage marks N type; zero or positive gives P.
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{carrierType.Name} = IIf({hallVoltageAverage.Name} < 0, \"N\", \"P\")", scriptBuilder.CurrentIndent));
            // Mobility is taken from the unscaled coefficient and resistivity; the factor scaling
            // below then adjusts each value on its own.
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{mobility.Name} = Math.Abs({hallCoefficient.Name} / {sheetResistivityAverage.Name})", scriptBuilder.CurrentIndent));

            // Bulk scales the coefficient and concentration by factor cubed, sheet by factor
            // squared; mobility is multiplied by factor squared either way. With factor 2 and
            // bulk: coefficient ×8, concentration ÷8, mobility ×4.
            if (IsBulk)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{hallCoefficient.Name} = {hallCoefficient.Name} * {factor.Name}^3", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{carrierConcentration.Name} = {carrierConcentration.Name} / {factor.Name}^3", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{mobility.Name} = {mobility.Name} * {factor.Name}^2", scriptBuilder.CurrentIndent));
            }
            else
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{hallCoefficient.Name} = {hallCoefficient.Name} * {factor.Name}^2", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{carrierConcentration.Name} = {carrierConcentration.Name} / {factor.Name}^2", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{mobility.Name} = {mobility.Name} * {factor.Name}^2", scriptBuilder.CurrentIndent));
            }

            // The Hall range is set only when both Hall voltages are valid; otherwise it stays
            // NaN.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{hallVoltageMeasurementRange.Name} = {fieldLoopResultsBp.Name}.GetRow({rowIndexBp.Name})({columnCount.Name} - 7)", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));

            // Argument order must match the other AddRow builders: loop variables, field, Hall
            // voltage, resistivity, coefficient, concentration, carrier type, mobility and Hall
            // range. Five copied columns and the absolute field follow.
            var functionCallString = new StringBuilder();
            functionCallString.Append($"{fieldLoopResults.Name}.AddRow(");
            if (!string.IsNullOrEmpty(loopVarParamsWithoutField))
            {
                functionCallString.Append($"{loopVarParamsWithoutField}, ");
            }
            functionCallString.Append($"{loopField.Name}, ");
            functionCallString.Append($"{hallVoltageAverage.Name}, ");
            functionCallString.Append($"{sheetResistivityAverage.Name}, ");
            functionCallString.Append($"{hallCoefficient.Name}, ");
            functionCallString.Append($"{carrierConcentration.Name}, ");
            functionCallString.Append($"{carrierType.Name}, ");
            functionCallString.Append($"{mobility.Name}, ");
            functionCallString.Append($"{hallVoltageMeasurementRange.Name}, ");
            // Copies Bp columns -6 down to -2 unchanged, five values in all. They fill the slots
            // the other builders use for resistivity range, excitation and the overload and
            // compliance flags.
            for (var i = 6; i >= 2; i--)
            {
                functionCallString.Append($"{fieldLoopResultsBp.Name}.GetRow({rowIndexBp.Name})({columnCount.Name} - {i}), ");
            }
            // The absolute field is built in the preferred field units. Its declaration is written
            // to the script before the AddRow line, so the variable exists when the row is added,
            // even though it is named last in the argument list.
            var fieldAbsoluteValue = new VariableInfo("fieldAbsoluteValue", "Field", 
                $"{nameof(Field)}.{UserPreferences.PreferredFieldUnits}(Math.Abs({fieldValue.Name}))", isRequired: true);
            scriptBuilder.Subroutines.AppendLine(fieldAbsoluteValue.BuildCode(scriptBuilder.CurrentIndent));
            functionCallString.Append($"{fieldAbsoluteValue.Name})");

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(functionCallString.ToString(), scriptBuilder.CurrentIndent));

            // The QMSA call receives the values after factor scaling, or the NaN placeholders.
            // Loop parameters are appended only when the signature is non-empty, which keeps the
            // two lists in step.
            if (SaveQmsaInputData)
            {
                functionCallString = new StringBuilder();
                functionCallString.Append($"Call {UpdateQmsaLoopResultsSubroutineName}(");
                functionCallString.Append(loopField.Name);
                functionCallString.Append($", {sheetResistivityAverage.Name}");
                functionCallString.Append($", {hallCoefficient.Name}");
                functionCallString.Append($", {carrierType.Name}");
                functionCallString.Append($", {carrierConcentration.Name}");
                functionCallString.Append($", {mobility.Name}");
                if (loopVarSignatureWithoutField != string.Empty)
                {
                    functionCallString.Append($", {loopVarParamsWithoutField}");
                }
                functionCallString.Append(")");
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(functionCallString.ToString(), scriptBuilder.CurrentIndent));
            }
            
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Sub", scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Writes nothing unless RunDcHallOptimized is set. The call has no "Call" prefix and gives
        /// "Name(factor)" or "Name(factor, a, b)", matching the Sub's parameter order.
        /// </summary>
        private void GeneratePerformAveragingForDcHallOptimizedSubroutineCall(IScriptBuilder scriptBuilder, string loopVarParamsWithoutField, VariableInfo factor)
        {
            if (!RunDcHallOptimized)
            {
                return;
            }

            var functionCallString = new StringBuilder();
            var name = PerformAveragingForDcHallOptimizedSubroutineName;

            functionCallString.Append($"{name}({factor.Name}");
            if (!string.IsNullOrEmpty(loopVarParamsWithoutField))
            {
                functionCallString.Append($", {loopVarParamsWithoutField}");
            }

            functionCallString.Append($")");

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(functionCallString.ToString(), scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Adds a row for a point where only resistivity is available: Hall values are NaN, carrier
        /// type is "N/A" and the three flags are False.
        /// </summary>
        private void GenerateUpdateFieldLoopResultsTableCallWithNoHallResults(IScriptBuilder scriptBuilder, string loopVarParamsWithField, VariableInfo factor,
            VariableInfo fieldLoopResults, VariableInfo resistivityResult)
        {
            var functionCallString = new StringBuilder();

            functionCallString.Append($"{fieldLoopResults.Name}.AddRow({loopVarParamsWithField}, ");
            functionCallString.Append($"Double.NaN, ");
            // Bulk rows store resistivity times factor in ohm-metres; sheet rows store the sheet
            // resistivity unscaled.
            functionCallString.Append(IsBulk ? $"{resistivityResult.Name}.ResistivityAverageInOhmMeters * {factor.Name}, " :
                $"{resistivityResult.Name}.SheetResistivityAverageInOhmsPerSquare, ");
            functionCallString.Append($"Double.NaN, ");
            functionCallString.Append($"Double.NaN, ");
            functionCallString.Append($"\"N/A\", ");
            functionCallString.Append($"Double.NaN, ");
            // This NaN fills the Hall range slot; the resistivity range follows, and excitation
            // after it is also NaN.
            functionCallString.Append($"Double.NaN, ");
            functionCallString.Append($"{resistivityResult.Name}.Setup.MeasurementRange.Value, ");
            functionCallString.Append($"Double.NaN, ");
            functionCallString.Append($"False, ");
            functionCallString.Append($"False, ");
            functionCallString.Append($"False, ");
            // Uses the member LoopFieldAbsoluteValue, whereas the optimized Sub builds its own
            // absolute field variable.
            functionCallString.AppendLine($"{LoopFieldAbsoluteValue.Name})");

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(functionCallString.ToString(), scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Adds one row from a Fast Hall result and a resistivity result, in the same value order
        /// as the other builders after loopVarParamsWithField.
        /// </summary>
        private void GenerateUpdateFieldLoopResultsTableCallForResistivityAndFastHall(IScriptBuilder scriptBuilder, string loopVarParamsWithField, VariableInfo factor,
            VariableInfo fieldLoopResults, VariableInfo resistivityResult, VariableInfo fastHallResult)
        {
            var functionCallString = new StringBuilder();

            functionCallString.Append($"{fieldLoopResults.Name}.AddRow({loopVarParamsWithField}, ");
            functionCallString.Append($"{fastHallResult.Name}.HallVoltageAverageInVolts, ");
            // Bulk: resistivity ×factor, coefficient ×factor³, concentration ÷factor³. Sheet:
            // sheet values, coefficient ×factor², concentration ÷factor². With factor 3, bulk
            // gives ×27 and ÷27, and sheet gives ×9 and ÷9.
            if (IsBulk)
            {
                functionCallString.Append($"{resistivityResult.Name}.ResistivityAverageInOhmMeters * {factor.Name}, ");
                functionCallString.Append($"{fastHallResult.Name}.HallCoefficientAverageInMetersCubedPerCoulomb * {factor.Name}^3, ");
                functionCallString.Append($"{fastHallResult.Name}.CarrierConcentrationAveragePerMetersCubed / {factor.Name}^3, ");
            }
            else
            {
                functionCallString.Append($"{resistivityResult.Name}.SheetResistivityAverageInOhmsPerSquare, ");
                functionCallString.Append($"{fastHallResult.Name}.SheetHallCoefficientAverageInMetersSquaredPerCoulomb * {factor.Name}^2, ");
                functionCallString.Append($"{fastHallResult.Name}.SheetCarrierConcentrationAveragePerMetersSquared / {factor.Name}^2, ");
            }
            functionCallString.Append($"{fastHallResult.Name}.CarrierType, ");
            // Mobility is written only when RunResistivityZeroField is set; otherwise the literal
            // 0.0 is stored, not NaN.
            functionCallString.Append(RunResistivityZeroField ? 
                $"{fastHallResult.Name}.MobilityAverageInMetersSquaredPerVoltSecond * {factor.Name}^2, " : "0.0, ");
            functionCallString.Append($"{fastHallResult.Name}.Setup.MeasurementRange.Value, ");
            functionCallString.Append($"{resistivityResult.Name}.Setup.MeasurementRange.Value, ");
            // Excitation, overload and compliance come from the Hall result, not from the
            // resistivity result.
            functionCallString.Append($"{fastHallResult.Name}.Setup.ExcitationValue, ");
            functionCallString.Append($"{fastHallResult.Name}.VoltageOverload, ");
            functionCallString.Append($"{fastHallResult.Name}.CurrentOverload, ");
            functionCallString.Append($"{fastHallResult.Name}.InCompliance, ");
            functionCallString.AppendLine($"{LoopFieldAbsoluteValue.Name})");

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(functionCallString.ToString(), scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Same layout as the Fast Hall builder but reads the DC Hall result; when
        /// EnableResistivity is off, no row is written for the point.
        /// </summary>
        private void GenerateUpdateFieldLoopResultsTableCallForResistivityAndDcHall(IScriptBuilder scriptBuilder, string loopVarParamsWithField, VariableInfo factor,
            VariableInfo fieldLoopResults, VariableInfo resistivityResult, VariableInfo dcHallResult)
        {
            if (!EnableResistivity)
            {
                return;
            }

            var functionCallString = new StringBuilder();

            functionCallString.Append($"{fieldLoopResults.Name}.AddRow({loopVarParamsWithField}, ");
            functionCallString.Append($"{dcHallResult.Name}.HallVoltageAverageInVolts, ");
            if (IsBulk)
            {
                functionCallString.Append($"{resistivityResult.Name}.ResistivityAverageInOhmMeters * {factor.Name}, ");
                functionCallString.Append($"{dcHallResult.Name}.HallCoefficientAverageInMetersCubedPerCoulomb * {factor.Name}^3, ");
                functionCallString.Append($"{dcHallResult.Name}.CarrierConcentrationAveragePerMetersCubed / {factor.Name}^3, ");
            }
            else
            {
                functionCallString.Append($"{resistivityResult.Name}.SheetResistivityAverageInOhmsPerSquare, ");
                functionCallString.Append($"{dcHallResult.Name}.SheetHallCoefficientAverageInMetersSquaredPerCoulomb * {factor.Name}^2, ");
                functionCallString.Append($"{dcHallResult.Name}.SheetCarrierConcentrationAveragePerMetersSquared / {factor.Name}^2, ");
            }
            functionCallString.Append($"{dcHallResult.Name}.CarrierType, ");
            // As in the Fast Hall builder, mobility falls back to 0.0 when the zero-field
            // resistivity run is off.
            functionCallString.Append(RunResistivityZeroField ?
                $"{dcHallResult.Name}.MobilityAverageInMetersSquaredPerVoltSecond * {factor.Name}^2, " : "0.0, ");
            functionCallString.Append($"{dcHallResult.Name}.Setup.MeasurementRange.Value, ");
            functionCallString.Append($"{resistivityResult.Name}.Setup.MeasurementRange.Value, ");
            functionCallString.Append($"{dcHallResult.Name}.Setup.ExcitationValue, ");
            functionCallString.Append($"{dcHallResult.Name}.VoltageOverload, ");
            functionCallString.Append($"{dcHallResult.Name}.CurrentOverload, ");
            functionCallString.Append($"{dcHallResult.Name}.InCompliance, ");
            functionCallString.AppendLine($"{LoopFieldAbsoluteValue.Name})");

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(functionCallString.ToString(), scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Writes a Call only when resistivity runs in the loop or Hall is enabled. The arguments
        /// are the resistivity result if enabled, the Hall result for the selected mode, the
        /// increment series, then the loop variables.
        /// </summary>
        private void GenerateUpdateFieldLoopResultsSubroutineCall(IScriptBuilder scriptBuilder, string loopVarParams, VariableInfo incrementSeries, 
            VariableInfo resistivityResult, VariableInfo fastHallResult, VariableInfo dcHallResult)
        {
            if ((EnableResistivity && RunResistivityInLoop) || EnableHall)
            {
                var functionCallString = $"{UpdateFieldLoopResultsSubroutineName}(";

                var separatorString = string.Empty;
                var extraParams = string.Empty;
                // resistivityResult is passed whenever EnableResistivity is set, even when
                // RunResistivityInLoop is false and Hall alone triggered the call.
                if (EnableResistivity)
                {
                    extraParams += separatorString + $"{resistivityResult.Name}";
                    separatorString = ", ";
                }
                if (EnableHall)
                {
                    switch (SelectedHallSampleMode)
                    {
                        case HallSampleMode.FastHall:
                            extraParams += separatorString + $"{fastHallResult.Name}";
                            break;
                        case HallSampleMode.DcHall:
                        case HallSampleMode.DcHallNoReversal:
                            extraParams += separatorString + $"{dcHallResult.Name}";
                            break;
                        // The optimized mode is rejected with an exception while the script is
                        // generated, and any unlisted mode throws ArgumentOutOfRangeException.
                        case HallSampleMode.DcHallOptimized:
                            throw new InvalidOperationException("Invalid operation for HallSampleMode = DcHallOptimized");
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    separatorString = ", ";
                }

                // The outer condition ensures at least one result was added, so the separator is
                // ", " by now. Resistivity plus Fast Hall with loop parameters "a, b" gives "Call
                // Name(res, fast, inc, a, b)".
                extraParams += separatorString + $"{incrementSeries.Name}";
                if (loopVarParams != string.Empty)
                {
                    extraParams = extraParams + separatorString + $"{loopVarParams}";
                }
               
                functionCallString += extraParams + ")";

                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Call {functionCallString}", scriptBuilder.CurrentIndent));
            }
        }   
    }
}
