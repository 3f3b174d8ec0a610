/*
 * Builds script text for a results loop and appends it to scriptBuilder.Subroutines: subroutines
 * that add one row per loop pass to a "QMSA Loop Results" table, the call to the non-optimized
 * one, and the opening of a summary report. Nesting in the emitted text comes from
 * scriptBuilder.CurrentIndent, so each Indent is paired with an UnIndent before the matching "End
 * Sub" or "End If". The row subroutine comes in two shapes, chosen by SelectedHallSampleMode: one
 * takes whole resistivity and Hall result objects, and the DcHallOptimized one takes already
 * computed scalar values. Both call GenerateQmsaTab first so the results tab exists before AddRow
 * runs. The call generator lists arguments in the same order as the first signature: resistivity
 * result, Hall result, then loop variables.
 */
using System;
using System.Linq;
using System.Text;
using PrisaDex.MLInfrastructure;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode
    {
        /// <summary>
        /// Emits nothing when SaveQmsaInputDataRequirementsMet is false. Otherwise the parameters
        /// are the resistivity result (if EnableResistivity), then the Hall result picked by mode
        /// (if EnableHall), then the loop-variable signature; the body declares factor and
        /// sheetHallCoefficient and adds one row.
        /// </summary>
        private void GenerateUpdateQmsaLoopResultsSubroutine(
            IScriptBuilder scriptBuilder,
            string loopVarSignatureWithField,
            string loopVarParamsWithField,
            VariableInfo qmsaLoopResults,
            VariableInfo resistivityResult,
            VariableInfo fastHallResult,
            VariableInfo dcHallResult)
        {
            if (!SaveQmsaInputDataRequirementsMet)
            {
                return;
            }

            // DcHallOptimized rows are written by
            // GenerateUpdateQmsaLoopResultsDcHallOptimizedSubroutine, so this mode is rejected
            // before any text is appended.
            if (SelectedHallSampleMode == HallSampleMode.DcHallOptimized)
            {
                throw new InvalidOperationException("Invalid operation for HallSampleMode = DcHallOptimized");
            }

            scriptBuilder.Subroutines.AppendLine();
            var sb = new StringBuilder();
            sb.Append($"Sub {UpdateQmsaLoopResultsSubroutineName}(");
            // The separator starts empty so the first parameter gets no leading comma, and becomes
            // ", " after it; e.g. resistivity off, FastHall on gives "Sub Name(fastHallResult As
            // Type, loopSig)".
            var separator = string.Empty;
            if (EnableResistivity)
            {
                sb.Append($"{separator}{resistivityResult.Name} As {resistivityResult.Type}");
                separator = ", ";
            }

            if (EnableHall)
            {
                switch (SelectedHallSampleMode)
                {
                    case HallSampleMode.FastHall:
                        sb.Append($"{separator}{fastHallResult.Name} As {fastHallResult.Type}");
                        break;
                    case HallSampleMode.DcHall:
                    case HallSampleMode.DcHallNoReversal:
                        sb.Append($"{separator}{dcHallResult.Name} As {dcHallResult.Type}");
                        break;
                    case HallSampleMode.DcHallOptimized:
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                separator = ", ";
            }

            // An empty loop signature adds nothing, so no trailing ", " is left before the closing
            // parenthesis.
            if (!string.Equals(loopVarSignatureWithField, string.Empty))
            {
                sb.Append($"{separator}{loopVarSignatureWithField}");
            }

            sb.Append(")");
            scriptBuilder.Subroutines.AppendLine(sb.ToString().Indent(scriptBuilder.CurrentIndent));
            // Body lines nest one level under the Sub header; the matching UnIndent comes just
            // before "End Sub".
            scriptBuilder.Indent();

            GenerateQmsaTab(scriptBuilder, qmsaLoopResults);

            // factor is 1 for SI and 100 otherwise; squared, it turns m² into cm², so a
            // coefficient of 0.5 m²/C becomes 0.5 × 100² = 5000 cm²/C.
            var factor = UseSiUnits ? new VariableInfo("factor", "Integer", "1") : new VariableInfo("factor", "Integer", "100");
            scriptBuilder.Subroutines.Append(factor.BuildCode(scriptBuilder.CurrentIndent, false));
            VariableInfo sheetHallCoefficient;

            switch (SelectedHallSampleMode)
            {
                case HallSampleMode.FastHall:
                    // IIf negates the coefficient when CarrierType is N, so N-type rows carry a
                    // negative Hall coefficient and other carrier types keep the reported sign.
                    sheetHallCoefficient = new VariableInfo("sheetHallCoefficient", "Double", $"IIf({fastHallResult.Name}.CarrierType = CarrierType.N, -{fastHallResult.Name}.SheetHallCoefficientAverageInMetersSquaredPerCoulomb * {factor.Name}^2, {fastHallResult.Name}.SheetHallCoefficientAverageInMetersSquaredPerCoulomb * {factor.Name}^2)");
                    break;
                case HallSampleMode.DcHall:
                case HallSampleMode.DcHallNoReversal:
                    sheetHallCoefficient = new VariableInfo("sheetHallCoefficient", "Double", $"IIf({dcHallResult.Name}.CarrierType = CarrierType.N, -{dcHallResult.Name}.SheetHallCoefficientAverageInMetersSquaredPerCoulomb * {factor.Name}^2, {dcHallResult.Name}.SheetHallCoefficientAverageInMetersSquaredPerCoulomb * {factor.Name}^2)");
                    break;
                case HallSampleMode.DcHallOptimized:
                default:
                    throw new ArgumentOutOfRangeException();
            }

            scriptBuilder.Subroutines.AppendLine(sheetHallCoefficient.BuildCode(scriptBuilder.CurrentIndent, false));

            sb = new StringBuilder();
            // The text ".Value" is added directly after loopVarParamsWithField, so that string is
            // the leading term of the row, followed by the result columns.
            sb.Append($"{qmsaLoopResults.Name}.AddRow({loopVarParamsWithField}.Value, ");
            // Result columns are appended only when resistivity is enabled, run at zero field and
            // in the loop, a resistivity result was given, and EnableHall is set; if any of these
            // fails, nothing more is added to the AddRow text.
            if (EnableResistivity && RunResistivityZeroField && RunResistivityInLoop && resistivityResult != null)
            {
                if (EnableHall)
                {
                    switch (SelectedHallSampleMode)
                    {
                        case HallSampleMode.FastHall:
                            // Column order: sheet resistivity, signed sheet Hall coefficient,
                            // carrier type, sheet concentration divided by factor² (per m² to per
                            // cm²), and mobility multiplied by factor².
                            sb.Append($"{resistivityResult.Name}.SheetResistivityAverageInOhmsPerSquare, ");
                            sb.Append($"{sheetHallCoefficient.Name}, ");
                            sb.Append($"{fastHallResult.Name}.CarrierType, ");
                            sb.Append($"{fastHallResult.Name}.SheetCarrierConcentrationAveragePerMetersSquared / {factor.Name}^2, ");
                            sb.Append($"{fastHallResult.Name}.MobilityAverageInMetersSquaredPerVoltSecond * {factor.Name}^2)");
                            break;
                        case HallSampleMode.DcHall:
                        case HallSampleMode.DcHallNoReversal:
                            sb.Append($"{resistivityResult.Name}.SheetResistivityAverageInOhmsPerSquare, ");
                            sb.Append($"{sheetHallCoefficient.Name}, ");
                            sb.Append($"{dcHallResult.Name}.CarrierType, ");
                            sb.Append($"{dcHallResult.Name}.SheetCarrierConcentrationAveragePerMetersSquared / {factor.Name}^2, ");
                            sb.Append($"{dcHallResult.Name}.MobilityAverageInMetersSquaredPerVoltSecond * {factor.Name}^2)");
                            break;
                        case HallSampleMode.DcHallOptimized:
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }

            scriptBuilder.Subroutines.Append(sb.ToString().Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End Sub".Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Emits nothing unless RunDcHallOptimized. Here the script passes field and five measured
        /// values as plain arguments, with the loop-variable signature after them; in the row, the
        /// loop values come first.
        /// </summary>
        private void GenerateUpdateQmsaLoopResultsDcHallOptimizedSubroutine(
            IScriptBuilder scriptBuilder,
            string loopVarSignatureWithoutField,
            string loopVarParamsWithoutField,
            VariableInfo qmsaLoopResults)
        {
            if (!RunDcHallOptimized)
            {
                return;
            }

            scriptBuilder.Subroutines.AppendLine();
            // These VariableInfo objects only supply names and types for the emitted signature and
            // row text.
            var field = new VariableInfo("field", "Field");
            var sheetResistivityAverage = new VariableInfo("sheetResistivityAverage", "Double");
            var hallCoefficient = new VariableInfo("hallCoefficient", "Double");
            var carrierType = new VariableInfo("carrierType", "String");
            var carrierConcentration = new VariableInfo("carrierConcentration", "Double");
            var mobility = new VariableInfo("mobility", "Double");

            var sb = new StringBuilder();
            sb.Append($"Sub {UpdateQmsaLoopResultsSubroutineName}(");
            sb.Append($"{field.Name} As {field.Type}");
            sb.Append($", {sheetResistivityAverage.Name} As {sheetResistivityAverage.Type}");
            sb.Append($", {hallCoefficient.Name} As {hallCoefficient.Type}");
            sb.Append($", {carrierType.Name} As {carrierType.Type}");
            sb.Append($", {carrierConcentration.Name} As {carrierConcentration.Type}");
            sb.Append($", {mobility.Name} As {mobility.Type}");
            if (!string.Equals(loopVarSignatureWithoutField, string.Empty))
            {
                sb.Append($", {loopVarSignatureWithoutField}");
            }
            sb.Append(")");
            scriptBuilder.Subroutines.Append(sb.ToString().Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            GenerateQmsaTab(scriptBuilder, qmsaLoopResults);

            // For bulk samples, the script turns sheet quantities into volume quantities with the
            // thickness baked in as a constant when the script is generated: resistivity and Hall
            // coefficient are multiplied by it, and concentration is divided by it. For example,
            // SampleThickness 0.0005 in non-SI mode writes 0.05.
            if (IsBulk)
            {
                // Here the non-SI factor is 100, as in the other subroutine, converting metres
                // to centimetres.
                var factor = UseSiUnits ? 1 : 100;
                // FormattableString.Invariant keeps "." as the decimal separator in the written
                // constant, whatever the current culture is.
                scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{sheetResistivityAverage.Name} = {sheetResistivityAverage.Name} * {SampleThickness * factor}").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{hallCoefficient.Name} = {hallCoefficient.Name} * {SampleThickness * factor}").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine(FormattableString.Invariant($"{carrierConcentration.Name} = {carrierConcentration.Name} / {SampleThickness * factor}").Indent(scriptBuilder.CurrentIndent));
            }

            sb = new StringBuilder();
            sb.Append($"{qmsaLoopResults.Name}.AddRow(");
            // A null or empty loop-parameter string is left out, so the row then starts at the
            // field value.
            if (!string.IsNullOrEmpty(loopVarParamsWithoutField))
            {
                sb.Append($"{loopVarParamsWithoutField}, ");
            }
            // Row order: loop values, field value, resistivity, Hall coefficient, carrier type,
            // concentration, mobility.
            sb.Append($"{field.Name}.Value, ");
            sb.Append($"{sheetResistivityAverage.Name}, ");
            sb.Append($"{hallCoefficient.Name}, ");
            sb.Append($"{carrierType.Name}, ");
            sb.Append($"{carrierConcentration.Name}, ");
            sb.Append($"{mobility.Name})");
            scriptBuilder.Subroutines.Append(sb.ToString().Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End Sub".Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Declares a tab variable and wraps its creation in an "If ... Is Nothing Then" block.
        /// Inside, a table is built from qmsaLoopResults and a tab titled "QMSA Loop Results" is
        /// created; the table is added to the tab and the tab is shown. The inner lines run only
        /// while the tab variable is Nothing.
        /// </summary>
        private void GenerateQmsaTab(IScriptBuilder scriptBuilder, VariableInfo qmsaLoopResults)
        {
            var qmsaLoopResultsTab = new VariableInfo("qmsaLoopResultsTab", "ResultsTab");
            scriptBuilder.Subroutines.AppendLine(qmsaLoopResultsTab.BuildCode(scriptBuilder.CurrentIndent, true));
            scriptBuilder.Subroutines.Append($"If {qmsaLoopResultsTab.Name} Is Nothing Then".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            var qmsaLoopResultsTable = new VariableInfo("qmsaLoopResultsTable", "Table");
            scriptBuilder.Subroutines.Append(qmsaLoopResultsTable.BuildCode(scriptBuilder.CurrentIndent, false));
            scriptBuilder.Subroutines.AppendLine($"{qmsaLoopResultsTable.Name} = Script.CreateTable({qmsaLoopResults.Name})".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{qmsaLoopResultsTab.Name} = Script.CreateResultsTab(\"QMSA Loop Results\", 1, 1)".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append($"{qmsaLoopResultsTab.Name}.Add({qmsaLoopResultsTable.Name})".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{qmsaLoopResultsTab.Name}.Show()".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End If".Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Emits a "Call" to the non-optimized row subroutine, e.g. "Call Name(resistivityResult,
        /// fastHallResult, i, j)". The resistivity result is always passed first, the Hall result
        /// is added by mode when EnableHall is set, and loop parameters go last if non-empty.
        /// </summary>
        private void GenerateUpdateQmsaLoopResultsSubroutineCall(
            IScriptBuilder scriptBuilder,
            string loopVarParams,
            VariableInfo resistivityResult,
            VariableInfo fastHallResult,
            VariableInfo dcHallResult)
        {
            if (!SaveQmsaInputDataRequirementsMet)
            {
                return;
            }

            var scb = $"{UpdateQmsaLoopResultsSubroutineName}(";
            var separator = string.Empty;
            var parms = string.Empty;
            parms += $"{separator}{resistivityResult.Name}";
            separator = ", ";

            if (EnableHall)
            {
                switch (SelectedHallSampleMode)
                {
                    case HallSampleMode.FastHall:
                        parms += $"{separator}{fastHallResult.Name}";
                        break;
                    case HallSampleMode.DcHall:
                    case HallSampleMode.DcHallNoReversal:
                        parms += $"{separator}{dcHallResult.Name}";
                        break;
                    // This mode gets a specific InvalidOperationException; any unlisted mode gets
                    // ArgumentOutOfRangeException.
                    case HallSampleMode.DcHallOptimized:
                        throw new InvalidOperationException("Invalid operation for HallSampleMode = DcHallOptimized");
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                separator = ", ";
            }

            if (!string.Equals(loopVarParams, string.Empty))
            {
                parms += $"{separator}{loopVarParams}";
            }

            parms += ")";

            scriptBuilder.Subroutines.Append($"Call {scb}{parms}".Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Report creation is guarded by "If report Is Nothing". ShowSummaryReports takes priority
        /// over SaveSummaryReports; with neither set, script stays null and interpolates to an
        /// empty line.
        /// </summary>
        private void GenerateBuildSummaryReport(IScriptBuilder scriptBuilder, VariableInfo report)
        {
            scriptBuilder.Subroutines.Append($"If {report.Name} Is Nothing Then".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            string script = null;
            if (ShowSummaryReports)
            {
                script = $"{report.Name} = Script.ShowReport(\"Summary Report\")";
            }
            else if (SaveSummaryReports)
            {
                script = $"{report.Name} = Script.CreateReport()";
            }

            scriptBuilder.Subroutines.Append($"{script}".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // The header is emitted as one statement continued over several lines, each ending in
            // "&" except the last; a line added here must keep that pattern.
            scriptBuilder.Subroutines.Append("Dim header As String = ".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // The leading U+FEFF byte-order mark and the UTF-8 meta tag set the encoding of the
            // HTML header.
            scriptBuilder.Subroutines.Append("ChrW(&HFEFF) &".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append("\"<meta charset=\"\"UTF-8\"\"/>\" &".Indent(scriptBuilder.CurrentIndent));
            // The logo path is resolved from CommonDocuments on the machine generating the script
            // and embedded as a literal.
            var logoPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                "MeasureLINK\\Pre-installed Scripts\\prisadex-logo.png");
            scriptBuilder.Subroutines.Append($"\"<img src=\"\"{logoPath}\"\"/> \"  &".Indent(scriptBuilder.CurrentIndent));

            var summaryReportHeader = $"\"<h1>M91 Summary Report {SampleGeometry.GetDescription()}";
            // A missing instrument or device counts as not simulated; a simulated device adds a
            // red "Simulated" marker to the heading.
            if (HallInstrument?.Device?.IsSimulated ?? false)
            {
                summaryReportHeader += " - <span style=\'color:red;\'>Simulated</span>";
            }

            summaryReportHeader += "</h1>\"";
            scriptBuilder.Subroutines.Append(summaryReportHeader.Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.Append($"{report.Name}.ShowHtml(header)".Indent(scriptBuilder.CurrentIndent));

            // This UnIndent closes the If block opened above; the previous one ended the header
            // continuation.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));

            // The loop-values summary is appended outside the If, so it is written on every run,
            // including when the report already exists.
            BuildLoopValuesSummary(scriptBuilder, report);

            // With contact check, resistivity and Hall all disabled, the report states that no
            // measurements were selected.
            if (!EnableContactCheck && !EnableResistivity && !EnableHall)
            {
                scriptBuilder.Subroutines.AppendLine();
                scriptBuilder.Subroutines.Append($"{report.Name}.AppendText(\"<h2>No measurements selected.</h2>\")".Indent(scriptBuilder.CurrentIndent));
            }
        }
    }
}
