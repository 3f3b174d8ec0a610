/*
 * Generates script source text for the zero-field contact check of a Hall measurement node and
 * appends it to the builder's Subroutines buffer. One method writes a With block that fills a
 * contact-check optimization setup from the node's optimization properties and hands back its
 * variable so the caller can refer to it. The other writes the script that reports the check's
 * results: a raw-data report, one table and one I-V chart per contact pair, and two grid tabs. The
 * node's ShowRawData, SaveRawData, ShowTables and SampleGeometry settings decide which of these
 * blocks are written. Both methods share the builder's indent level, so every Indent must be
 * matched by an UnIndent before the closing keyword is written.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.ResultsDisplay;
using PrisaDex.ResultsDisplay.Charts;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        /// <summary>
        /// Writes a declaration, a Create assignment and a With block for the setup variable.
        /// Returns that VariableInfo so the caller can pass the setup by name to later script
        /// lines.
        /// </summary>
        private VariableInfo GenerateOptimizationSetup(IScriptBuilder scriptBuilder)
        {
            VariableInfo setup = new VariableInfo("setup", "ContactCheckOptimizationMeasurementSetup");
            // declareOnly is false here, so BuildCode writes whatever full declaration it
            // produces; the Create call on the next line then assigns the instance.
            scriptBuilder.Subroutines.Append(setup.BuildCode(scriptBuilder.CurrentIndent, declareOnly: false));

            scriptBuilder.Subroutines.Append((setup.Name + " = " + setup.Type + ".Create").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(("With " + setup.Name).Indent(scriptBuilder.CurrentIndent));
            // The property lines inside the With block are indented one level deeper; the UnIndent
            // before "End With" restores the level the caller started with.
            scriptBuilder.Indent();

            // FormattableString.Invariant formats the doubles with the invariant culture, so 0.5
            // is written as "0.5" and not "0,5" on a machine with a comma decimal separator, which
            // would break the generated numeric literal.
            scriptBuilder.Subroutines.Append(FormattableString.Invariant($".{nameof(ContactCheckOptimizationMeasurementSetup.MaxCurrentInAmps)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({OptimizationCurrent})")
                .Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(FormattableString.Invariant($".{nameof(ContactCheckOptimizationMeasurementSetup.MaxVoltageInVolts)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({OptimizationVoltage})")
                .Indent(scriptBuilder.CurrentIndent));

            // The point count is an integer, so this line is interpolated without Invariant; the
            // remaining double properties use Invariant.
            scriptBuilder.Subroutines.Append($".{nameof(ContactCheckOptimizationMeasurementSetup.NumberOfPoints)} = {nameof(SpecialInteger)}.{nameof(SpecialInteger.Create)}({OptimizationNumberOfPoints})"
                .Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(FormattableString.Invariant($".{nameof(ContactCheckOptimizationMeasurementSetup.MinimumRSquared)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({OptimizationMinimumRSquared})")
                .Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End With".Indent(scriptBuilder.CurrentIndent));

            // The returned VariableInfo carries only the name and type; the script text has
            // already been appended by this point.
            return setup;
        }

        /// <summary>
        /// Writes the script that displays zero-field contact-check results, using three
        /// caller-declared script variables: the report, the collection of per-pair
        /// MeasurementResults, and the overall result whose ContactPairIvResults are read by index.
        /// Returns the report variable's name whether or not any raw-data code was written.
        /// </summary>
        private string BuildZeroFieldContactCheckResults(IScriptBuilder scriptBuilder, VariableInfo rawZeroFieldContactCheckReport, VariableInfo zeroFieldContactCheckMeasurementResultsCollection, VariableInfo zeroFieldContactCheckResult)
        {           
            // The series variable is declared outside every If block because the final increment
            // loop reuses it as its loop variable.
            VariableInfo chartSeries = new VariableInfo("series", "ChartSeries");
            scriptBuilder.Subroutines.Append(chartSeries.BuildCode(0, declareOnly: false).Indent(scriptBuilder.CurrentIndent));

            // Only the "Fit" series of each chart is added to this list. The loop at the end
            // increments only the series stored here.
            VariableInfo chartSeriesList = new("zeroFieldChartSeriesList", "New List(Of ChartSeries)");
            scriptBuilder.Subroutines.AppendLine(chartSeriesList.BuildCode(0, declareOnly: true).Indent(scriptBuilder.CurrentIndent));

            VariableInfo rawDataDisplayed = new("rawDataDisplayed", MLInfrastructure.Types.DataType.Boolean.ToString(), "False");
            VariableInfo tablesDisplayed = new("tablesDisplayed", MLInfrastructure.Types.DataType.Boolean.ToString(), "False");

            // A display flag is declared only when its matching block below is written, so the
            // script never refers to a flag it has not declared.
            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(rawDataDisplayed.BuildCode(0, true).Indent(scriptBuilder.CurrentIndent));
            }

            if (ShowTables)
            {
                scriptBuilder.Subroutines.AppendLine(tablesDisplayed.BuildCode(0, true).Indent(scriptBuilder.CurrentIndent));
            }

            string reportSetup = null;

            // ShowRawData takes precedence: when both flags are set, the report is shown with a
            // title instead of only being created. When neither flag is set, reportSetup stays
            // null, but it is then never written.
            if (ShowRawData)
            {
                reportSetup = rawZeroFieldContactCheckReport.Name + " = Script.ShowReport(\"Zero-field Contact Check Raw Data\")";
            }
            else if (SaveRawData)
            {
                reportSetup = rawZeroFieldContactCheckReport.Name + " = " + "Script.CreateReport()";
            }

            // The guard lets the report setup run only while the flag is False and then sets it to
            // True, so running the emitted code again does not create a second report.
            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(("If Not " + rawDataDisplayed.Name + " Then").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();

                scriptBuilder.Subroutines.Append(reportSetup.Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append((rawDataDisplayed.Name + " = True").Indent(scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.AppendLine("End If".Indent(scriptBuilder.CurrentIndent));
            }

            // The whole table and chart build-up sits inside an "If Not tablesDisplayed" guard, so
            // it runs only while the flag is False. The series increment loop after "End If" is
            // outside this guard and is written on every run.
            if (ShowTables)
            {
                scriptBuilder.Subroutines.Append(("If Not " + tablesDisplayed.Name + " Then").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();

                VariableInfo tablesArray = new("contactCheckTables", "New List(Of Table)");
                VariableInfo chartsArray = new("contactCheckCharts", "New List(Of Chart)");
                scriptBuilder.Subroutines.Append(tablesArray.BuildCode(0, declareOnly: false).Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(chartsArray.BuildCode(0, declareOnly: false).Indent(scriptBuilder.CurrentIndent));


                string measurementResult = "measurementResult";

                // Each iteration builds one table and one chart for one contact pair's
                // MeasurementResults. Both are appended to lists so they can be placed into the
                // tabs by index after the loop.
                scriptBuilder.Subroutines.Append(("For Each " + measurementResult + " As " + nameof(MeasurementResults) + " In " + zeroFieldContactCheckMeasurementResultsCollection.Name).Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();

                VariableInfo table = new("table", nameof(Table));
                scriptBuilder.Subroutines.Append(table.BuildCode(0, false).Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append((table.Name + " = Script." + nameof(ScriptInstruments.ResultViewerFunctions.CreateTable) + "(" + measurementResult + ")").Indent(scriptBuilder.CurrentIndent));
                // Each table takes its title from the result's DataName, the same text that starts
                // the matching chart's title.
                scriptBuilder.Subroutines.Append((table.Name + "." + nameof(Table.Title) + " = " + measurementResult + ".DataName").Indent(scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append((tablesArray.Name + ".Add" + "(" + table.Name + ")").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();

                VariableInfo chart = new("chart", nameof(Chart));
                scriptBuilder.Subroutines.Append(chart.BuildCode(0, false).Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append((chart.Name + " = Script." + nameof(ScriptInstruments.ResultViewerFunctions.CreateChart) + "()").Indent(scriptBuilder.CurrentIndent));

                // The axis labels and column names are chosen at script run time with IIF on this
                // flag. Current excitation gives X = "Current [A]" from "Measure I" and Y =
                // "Voltage [V]" from "Measure V". Any other excitation type swaps both pairs.
                VariableInfo isStandardResistance = new("isStandardResistance", nameof(Boolean));
                VariableInfo xAxisName = new("xAxisName", nameof(String), "IIF(" + isStandardResistance.Name + ", \"Current [A]\", \"Voltage [V]\")");
                VariableInfo yAxisName = new("yAxisName", nameof(String), "IIF(" + isStandardResistance.Name + ", \"Voltage [V]\", \"Current [A]\")");
                VariableInfo xColumn = new("xColumn", nameof(String), "IIF(" + isStandardResistance.Name + ", \"Measure I\", \"Measure V\")");
                VariableInfo yColumn = new("yColumn", nameof(String), "IIF(" + isStandardResistance.Name + ", \"Measure V\", \"Measure I\")");

                scriptBuilder.Subroutines.Append(isStandardResistance.BuildCode(0, false).Indent(scriptBuilder.CurrentIndent));

                // In the generated script the first "=" assigns and the second compares, so the
                // flag holds whether the setup's excitation type equals ExcitationType.Current.
                string checkStandardResistance = isStandardResistance.Name + " = " + zeroFieldContactCheckResult.Name + ".Setup.ExcitationType = ExcitationType.Current";

                scriptBuilder.Subroutines.Append(checkStandardResistance.Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(xAxisName.BuildCode(0, false).Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(yAxisName.BuildCode(0, false).Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(xColumn.BuildCode(0, false).Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(yColumn.BuildCode(0, false).Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();

                VariableInfo xAxis = new("xAxis", nameof(XAxis));
                VariableInfo yAxis = new("yAxis", nameof(YAxis));

                scriptBuilder.Subroutines.Append(xAxis.BuildCode(0, false).Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(yAxis.BuildCode(0, false).Indent(scriptBuilder.CurrentIndent));
                // Both axes are linear and of type Double; their titles come from the IIF-selected
                // label variables written just above.
                scriptBuilder.Subroutines.Append((xAxis.Name + " = " + chart.Name + "." + nameof(IChartScript.AddXAxis) + "(" + xAxisName.Name + ", " + nameof(DataType) + "." + nameof(DataType.Double) + ", " + nameof(XAxisScale) + "." + nameof(XAxisScale.Linear) + ")").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append((yAxis.Name + " = " + chart.Name + "." + nameof(IChartScript.AddYAxis) + "(" + yAxisName.Name + ", " + nameof(DataType) + "." + nameof(DataType.Double) + ", " + nameof(YAxisScale) + "." + nameof(YAxisScale.Linear) + ")").Indent(scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.AppendLine();

                // The fit series plots the "Fit" column against the chosen X column. Its handle is
                // kept in chartSeriesList so it can be incremented after the tabs are built.
                scriptBuilder.Subroutines.Append((chartSeries.Name + " = " + chart.Name + "." + nameof(IChartScript.AddSeries) + "(" + measurementResult + ", \"Fit\", " + xAxis.Name + ", " + xColumn.Name + ", " + yAxis.Name + ", \"Fit\")").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append((chartSeriesList.Name + ".Add(" + chartSeries.Name + ")").Indent(scriptBuilder.CurrentIndent));
                // This line is written into the script as a comment, placed above the data series
                // that is not added to chartSeriesList.
                scriptBuilder.Subroutines.Append("' This series is not incremented".Indent(scriptBuilder.CurrentIndent));
                VariableInfo dotPen = new("dotPen", nameof(ChartPen));
                // The pen draws black circle markers of size 5 with LineStyle.None, so the
                // measured data appears as dots while the fit series is drawn as a line.
                scriptBuilder.Subroutines.Append(("Dim " + dotPen.Name + " As " + dotPen.Type + " = Script.CreatePen(Colors.Black, PointShape.Circle, 5, LineStyle.None, 0)").Indent(scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append((chart.Name + ".AddSeries" + "(" + measurementResult + ", \"Data\", " + xAxis.Name + ", " + xColumn.Name + ", " + yAxis.Name + ", " + yColumn.Name + ", " + dotPen.Name + ")").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();

                VariableInfo indexOfMeasurementResults = new("indexOfMeasurementResults", nameof(DataType.Integer));
                VariableInfo contactPairResults = new("contactPairResults", "ContactPairData");
               
                // The pair's position in the results collection is used as the index into
                // ContactPairIvResults. The title lookup therefore relies on both collections
                // listing the contact pairs in the same order.
                scriptBuilder.Subroutines.Append(("Dim " + indexOfMeasurementResults.Name + " As " + indexOfMeasurementResults.Type + " = " + zeroFieldContactCheckMeasurementResultsCollection.Name + ".IndexOf(" + measurementResult + ")").Indent(scriptBuilder.CurrentIndent));        
                scriptBuilder.Subroutines.Append(("Dim " + contactPairResults.Name + " As " + contactPairResults.Type + " = " + zeroFieldContactCheckResult.Name + ".ContactPairIvResults(" + indexOfMeasurementResults.Name + ")").Indent(scriptBuilder.CurrentIndent));
                // The title joins DataName, the R-squared pass value and R-squared formatted with
                // "N5". For example, an R-squared of 0.999871234 appears as "(0.99987)".
                scriptBuilder.Subroutines.Append((chart.Name + ".Title = " + measurementResult + ".DataName & \" : \" & " + contactPairResults.Name + ".RSquaredPass & \" (\" & " + contactPairResults.Name + ".RSquared.ToString(\"N5\") & \")\"").Indent(scriptBuilder.CurrentIndent));        
             
                scriptBuilder.Subroutines.Append((chartsArray.Name + ".Add" + "(" + chart.Name + ")").Indent(scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append("Next".Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();

                // The tabs are laid out as a grid with this many rows and 2 columns. A Hall bar
                // needs a third row for its fifth and sixth contact pairs.
                int rows = 2;
                if (SampleGeometry == SampleType.HallBar)
                {
                    rows = 3;
                }
                
                // Appending ScriptFriendlyAddress gives the tab variable a different name for each
                // node address.
                VariableInfo tableTab = new("zeroFieldContactCheckTablesTab_" + ScriptFriendlyAddress, nameof(ResultsTab));
                scriptBuilder.Subroutines.Append(tableTab.BuildCode(0, false).Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append((tableTab.Name + $" = Script.{nameof(ScriptInstruments.ResultViewerFunctions.CreateResultsTab)}(\"Zero-field Contact Check Tables\", {rows}, 2)").Indent(scriptBuilder.CurrentIndent));
                // The first two integers are the row and column, so the grid is filled column by
                // column: items 0 and 1 go down column 0, and items 2 and 3 go down column 1.
                // Indexes 0 to 3 are always written, so the results collection must yield at least
                // four entries, or six for a Hall bar.
                scriptBuilder.Subroutines.Append((tableTab.Name + ".Add(" + tablesArray.Name + "(0), 0, 0, 1, 1)").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append((tableTab.Name + ".Add(" + tablesArray.Name + "(1), 1, 0, 1, 1)").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append((tableTab.Name + ".Add(" + tablesArray.Name + "(2), 0, 1, 1, 1)").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append((tableTab.Name + ".Add(" + tablesArray.Name + "(3), 1, 1, 1, 1)").Indent(scriptBuilder.CurrentIndent));

                // Items 4 and 5 fill row 2, which exists only because rows was set to 3 for a Hall
                // bar.
                if (SampleGeometry == SampleType.HallBar)
                {
                    scriptBuilder.Subroutines.Append((tableTab.Name + ".Add(" + tablesArray.Name + "(4), 2, 0, 1, 1)").Indent(scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append((tableTab.Name + ".Add(" + tablesArray.Name + "(5), 2, 1, 1, 1)").Indent(scriptBuilder.CurrentIndent));
                }

                scriptBuilder.Subroutines.Append((tableTab.Name + ".Show()").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();

                VariableInfo chartTab = new("zeroFieldContactCheckChartsTab_" + ScriptFriendlyAddress, nameof(ResultsTab));
                scriptBuilder.Subroutines.Append(chartTab.BuildCode(0, false).Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append((chartTab.Name + $" = Script.{nameof(ScriptInstruments.ResultViewerFunctions.CreateResultsTab)}(\"Zero-field Contact Check Charts\", {rows}, 2)").Indent(scriptBuilder.CurrentIndent));
                // Charts use the same positions as the tables, so each chart sits in the same cell
                // as its table on the other tab.
                scriptBuilder.Subroutines.Append((chartTab.Name + ".Add(" + chartsArray.Name + "(0), 0, 0, 1, 1)").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append((chartTab.Name + ".Add(" + chartsArray.Name + "(1), 1, 0, 1, 1)").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append((chartTab.Name + ".Add(" + chartsArray.Name + "(2), 0, 1, 1, 1)").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append((chartTab.Name + ".Add(" + chartsArray.Name + "(3), 1, 1, 1, 1)").Indent(scriptBuilder.CurrentIndent));
                if (SampleGeometry == SampleType.HallBar)
                {
                    scriptBuilder.Subroutines.Append((chartTab.Name + ".Add(" + chartsArray.Name + "(4), 2, 0, 1, 1)").Indent(scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append((chartTab.Name + ".Add(" + chartsArray.Name + "(5), 2, 1, 1, 1)").Indent(scriptBuilder.CurrentIndent));
                }
                scriptBuilder.Subroutines.AppendLine((chartTab.Name + ".Show()").Indent(scriptBuilder.CurrentIndent));

                // The flag is set only after both tabs are shown, so a later run skips rebuilding
                // the tabs and charts.
                scriptBuilder.Subroutines.Append((tablesDisplayed.Name + " = True").Indent(scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();

                scriptBuilder.Subroutines.AppendLine("End If".Indent(scriptBuilder.CurrentIndent));

                // This loop is written after "End If", so every run of the emitted code increments
                // each stored fit series. The data series added directly to the charts are not in
                // the list and are not incremented.
                scriptBuilder.Subroutines.Append(("For Each " + chartSeries.Name + " In " + chartSeriesList.Name).Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append((chartSeries.Name + ".Increment()").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append("Next".Indent(scriptBuilder.CurrentIndent));
            }
            // The caller receives the report variable's name even when neither ShowRawData nor
            // SaveRawData caused the report to be assigned.
            return rawZeroFieldContactCheckReport.Name;
        }
    }
}
