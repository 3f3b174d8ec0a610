/*
 * Writes VB-style script text into the script builder's Subroutines buffer, which builds
 * result-viewer reports for a Hall measurement node, and separately describes the columns of that
 * node's average-resistivity results for a metadata builder. The contact-check generator creates
 * one table and one fit chart per contact-check result, lays them out on two tabs and opens a
 * raw-data report, all only while the report variable is still Nothing. It then emits an Increment
 * call for every collected fit series. The summary generator writes an HTML header once and then
 * appends loop values on every run. All emitters share scriptBuilder.CurrentIndent, so each Indent
 * must be matched by an UnIndent before the following lines are written.
 */
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrisaDex.MeasurementNodes
{
    public static partial class HallMeasurementScriptExtensions
    {
        #region Private Methods

        /// <summary>
        /// Generated code is split into two parts. The If block builds tables, charts, tabs and the
        /// raw report only while the report variable named by rawContactCheckReport is Nothing. The
        /// lines after End If run every time and increment each series in the series list. The
        /// method returns that report variable's name, so the caller can refer to the same script
        /// variable.
        /// </summary>
        private static string BuildContactCheckResults(IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder, VariableInfo rawContactCheckReport, VariableInfo contactCheckMeasurementResultsCollection, VariableInfo contactCheckResult)
        {
            // Declared before the If because the same variable receives each fit series inside the
            // loop and is reused as the For Each variable after End If.
            var chartSeries = new VariableInfo("series", "ChartSeries", null, null, true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(chartSeries.BuildCode(0), scriptBuilder.CurrentIndent));
            var seriesList = new VariableInfo("chartSeriesList", "New List(Of ChartSeries)", null, null, true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(seriesList.BuildCode(0, true), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // Setting the report at the end of this block makes later passes skip it, so tables,
            // charts and tabs are created only once per report variable.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If {rawContactCheckReport.Name} Is Nothing Then", scriptBuilder.CurrentIndent));
            // This Indent is balanced by the UnIndent just before End If. The inner loop has its
            // own matching pair.
            scriptBuilder.Indent();
            var contactCheckTables = new VariableInfo("contactCheckTables", "New List(Of Table)", null, null, true);
            var contactCheckCharts = new VariableInfo("contactCheckCharts", "New List(Of Chart)", null, null, true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(contactCheckTables.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(contactCheckCharts.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            var measurementResult = "measurementResult";
            // Each element of the collection yields exactly one table and one chart, added in
            // collection order. The tab layout below reads them back by position.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"For Each {measurementResult} As MeasurementResults In {contactCheckMeasurementResultsCollection.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            var table = new VariableInfo("table", "Table", null, null, true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(table.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{table.Name} = Script.{ScriptInstruments.ResultViewerFunctions.CreateTable}({measurementResult})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{table.Name}.Title = {measurementResult}.DataName", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTables.Name}.Add({table.Name})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            var chart = new VariableInfo("chart", "Chart", null, null, true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(chart.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{chart.Name} = Script.{ScriptInstruments.ResultViewerFunctions.CreateChart}()", scriptBuilder.CurrentIndent));
            // isStandardResistance decides axis labels and columns. When excitation is Current, x
            // is "Measure I" and y is "Measure V"; otherwise they swap, so the excitation quantity
            // is always on the x axis.
            var isStandardResistance = new VariableInfo("isStandardResistance", "Boolean", null, null, true);
            var xAxisName = new VariableInfo("xAxisName", "String", "IIF(" + isStandardResistance.Name + ", \"Current [A]\", \"Voltage [V]\")", null, true);
            var yAxisName = new VariableInfo("yAxisName", "String", "IIF(" + isStandardResistance.Name + ", \"Voltage [V]\", \"Current [A]\")", null, true);            
            var xColumn = new VariableInfo("xColumn", "String", "IIF(" + isStandardResistance.Name + ", \"Measure I\", \"Measure V\")", null, true);
            var yColumn = new VariableInfo("yColumn", "String", "IIF(" + isStandardResistance.Name + ", \"Measure V\", \"Measure I\")", null, true);

            // The IIF initializers of xAxisName, yAxisName, xColumn and yColumn read
            // isStandardResistance, so its declaration and assignment must be emitted before those
            // four declarations.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(isStandardResistance.BuildCode(0), scriptBuilder.CurrentIndent));
            // In the generated VB line the first "=" assigns and the second compares, so the
            // variable gets a Boolean from the excitation-type test.
            var isStandardResistanceCode = $"{isStandardResistance.Name} = {contactCheckResult.Name}.Setup.ExcitationType = {ScriptEnums.ExcitationType}.Current";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(isStandardResistanceCode, scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(xAxisName.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(yAxisName.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(xColumn.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(yColumn.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            var xAxis = new VariableInfo("xAxis", "XAxis", null, null, true);
            var yAxis = new VariableInfo("yAxis", "YAxis", null, null, true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(xAxis.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(yAxis.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{xAxis.Name} = {chart.Name}.AddXAxis({xAxisName.Name}, {ScriptEnums.DataType}.Double, XAxisScale.Linear)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{yAxis.Name} = {chart.Name}.AddYAxis({yAxisName.Name}, {ScriptEnums.DataType}.Double, YAxisScale.Linear)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // The fit series plots the result's "Fit" column against the chosen x column. It is
            // the only series put in seriesList, so it is the only one the trailing loop
            // increments.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{chartSeries.Name} = {chart.Name}.AddSeries({measurementResult}, \"Fit\", {xAxis.Name}, {xColumn.Name}, {yAxis.Name}, \"Fit\")", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{seriesList.Name}.Add({chartSeries.Name})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"' This series is not incremented", scriptBuilder.CurrentIndent));
            var dotPen = new VariableInfo("dotPen", "ChartPen", null, null, true);
            // Black circles of size 5 with line style None, so the raw data appears as unconnected
            // markers.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {dotPen.Name} As {dotPen.Type} = Script.CreatePen(Colors.Black, {ScriptEnums.PointShape}.Circle, 5, {ScriptEnums.LineStyle}.None, 0)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{chart.Name}.AddSeries({measurementResult}, \"Data\", {xAxis.Name}, {xColumn.Name}, {yAxis.Name}, {yColumn.Name}, {dotPen.Name})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            var indexOfMeasurementResults = new VariableInfo("indexOfMeasurementResults", DataType.Int.ToString(), null, null, true);
            var contactPairResults = new VariableInfo("contactPairResults", "ContactPairData", null, null, true);
            // IndexOf gives the position of the current result in its collection, and that
            // position is used to pick the matching entry of ContactPairIvResults. Both
            // collections must therefore have the same order and length. If the same result object
            // appears twice, IndexOf returns the first position.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {indexOfMeasurementResults.Name} As {indexOfMeasurementResults.Type} = {contactCheckMeasurementResultsCollection.Name}.IndexOf({measurementResult})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {contactPairResults.Name} As {contactPairResults.Type} = {contactCheckResult.Name}.ContactPairIvResults({indexOfMeasurementResults.Name})", scriptBuilder.CurrentIndent));
            // Generated title is DataName, " : ", the RSquaredPass value, then RSquared to five
            // decimals in parentheses. For example, RSquared 0.999871 is shown as "(0.99987)".
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{chart.Name}.Title = {measurementResult}.DataName & \" : \" & {contactPairResults.Name}.RSquaredPass & \" (\" & {contactPairResults.Name}.RSquared.ToString(\"N5\") & \")\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckCharts.Name}.Add({chart.Name})", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Next", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // Grid width is 3 columns for a Hall bar and 2 otherwise, with 2 rows. In the Add
            // calls the first position argument reaches 2 only for the extra Hall-bar items, which
            // fill the third column.
            var columns = hallNode.SampleGeometry == SampleType.HallBar ? 3 : 2;
            // The node's ScriptFriendlyAddress is added as a suffix, so tabs from different Hall
            // nodes in one script get different variable names.
            var contactCheckTablesTab = new VariableInfo($"contactCheckTablesTab_{hallNode.ScriptFriendlyAddress}", ScriptEnums.ResultsTab, null, null, true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(contactCheckTablesTab.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name} = Script.{ScriptInstruments.ResultViewerFunctions.CreateResultsTab}(\"Contact Check Tables\", {columns}, 2)", scriptBuilder.CurrentIndent));
            // Fixed indexes 0 to 3 (and 4 to 5 for a Hall bar) mean the result collection must
            // hold at least that many entries when the script runs. Fewer entries cause an index
            // error in the generated code.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name}.Add({contactCheckTables.Name}(0), 0, 0, 1, 1)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name}.Add({contactCheckTables.Name}(1), 1, 0, 1, 1)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name}.Add({contactCheckTables.Name}(2), 0, 1, 1, 1)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name}.Add({contactCheckTables.Name}(3), 1, 1, 1, 1)", scriptBuilder.CurrentIndent));
            if (hallNode.SampleGeometry == SampleType.HallBar)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name}.Add({contactCheckTables.Name}(4), 2, 0, 1, 1)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name}.Add({contactCheckTables.Name}(5), 2, 1, 1, 1)", scriptBuilder.CurrentIndent));
            }
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name}.Show()", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            var contactCheckChartsTab = new VariableInfo($"contactCheckChartsTab_{hallNode.ScriptFriendlyAddress}", ScriptEnums.ResultsTab, null, null, true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(contactCheckChartsTab.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name} = Script.{ScriptInstruments.ResultViewerFunctions.CreateResultsTab}(\"Contact Check Charts\", {columns}, 2)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name}.Add({contactCheckCharts.Name}(0), 0, 0, 1, 1)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name}.Add({contactCheckCharts.Name}(1), 1, 0, 1, 1)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name}.Add({contactCheckCharts.Name}(2), 0, 1, 1, 1)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name}.Add({contactCheckCharts.Name}(3), 1, 1, 1, 1)", scriptBuilder.CurrentIndent));
            if (hallNode.SampleGeometry == SampleType.HallBar)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name}.Add({contactCheckCharts.Name}(4), 2, 0, 1, 1)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name}.Add({contactCheckCharts.Name}(5), 2, 1, 1, 1)", scriptBuilder.CurrentIndent));
            }
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name}.Show()", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // The raw report is assigned last, inside the If. Once it is set, the guard above is
            // false on later runs.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawContactCheckReport.Name} = Script.{ScriptInstruments.ResultViewerFunctions.ShowReport}(\"Contact Check Raw Data\")", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // Emitted after End If, so every run advances each fit series in the list. Data series
            // added with the dot pen are not in the list.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"For Each {chartSeries.Name} In {seriesList.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{chartSeries.Name}.Increment()", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Next", scriptBuilder.CurrentIndent));   
            return rawContactCheckReport.Name;
        }

        /// <summary>
        /// The If block creates the "Summary Report" and writes its HTML header only while the
        /// report variable is Nothing. The loop-value summary and the no-measurement note are
        /// emitted after End If, so they are appended on every run of the generated subroutine.
        /// </summary>
        private static void GenerateBuildSummaryReport(IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder, VariableInfo report)
        {

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If {report.Name} Is Nothing Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // Verbatim string whose doubled quotes yield the literal with its quotes, ready to
            // drop into the VB call.
            var reportName = @"""Summary Report""";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{report.Name} = Script.{ScriptInstruments.ResultViewerFunctions.ShowReport}({reportName})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // Header is one VB expression spread over several lines. Every piece except the last
            // ends with "&", so any new piece must keep that chain intact.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim header As String = ", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // U+FEFF is the byte order mark. Together with the meta charset tag it marks the HTML
            // as UTF-8.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"ChrW(&HFEFF) &", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("\"<meta charset=\"\"UTF-8\"\"/>\" &", scriptBuilder.CurrentIndent));
            // Path is resolved on the machine generating the script, from its common documents
            // folder, and is embedded as a fixed string in the script.
            var logoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"MeasureLINK\Pre-installed Scripts\prisadex-logo.png");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("\"<img src=\"\"" + logoPath + "\"\"/> \"  &", scriptBuilder.CurrentIndent));
            // Heading uses the sample geometry's description. The null-conditional check skips the
            // red "Simulated" label when there is no instrument or no device.
            var summaryText = "\"<h1>Hall Summary Report " + hallNode.SampleGeometry.GetDescription();
            if (hallNode.HallInstrument?.Device != null && hallNode.HallInstrument.Device.IsSimulated)
            {
                summaryText += " - <span style='color:red;'>Simulated</span>";
            }
            summaryText += "</h1>\"";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{summaryText}", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{report.Name}.ShowHtml(header)", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"End If", scriptBuilder.CurrentIndent));
            // Called after End If, so the loop-value text is appended to the report each time, not
            // only when it is created.
            BuildLoopValuesSummary(scriptBuilder, report);
            // The note is added only when contact check, resistivity and Hall are all disabled. If
            // any one is enabled, nothing is emitted here.
            if (!hallNode.EnableContactCheck && !hallNode.EnableResistivity && !hallNode.EnableHall)
            {
                scriptBuilder.Subroutines.AppendLine();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($@"{report.Name}.{ScriptInstruments.ResultViewerFunctions.AppendText}(""<h2>No measurements selected.</h2>"")", scriptBuilder.CurrentIndent));
            }
        }

        /// <summary>
        /// Emits script that builds one HTML block listing the current value of every loop in
        /// scriptBuilder.Loops and appends it to the report. With no loops, nothing at all is
        /// emitted, not even the heading.
        /// </summary>
        private static void BuildLoopValuesSummary(IScriptBuilder scriptBuilder, VariableInfo report)
        {
            if (scriptBuilder.Loops.Count == 0)
                return;

            //reverse the loops to print the loops in order from outer to inner.
            var loops = Enumerable.Reverse(scriptBuilder.Loops).ToList();
            
            // Both script variables are declared once, before the per-loop lines, and reused for
            // every loop.
            var loopValueVariable = new VariableInfo("loopValue", "String", null, null, true);
            var summaryTextVariable = new VariableInfo("loopReportText", "String", null, null, true);
            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(loopValueVariable.BuildCode(0), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(summaryTextVariable.BuildCode(0), scriptBuilder.CurrentIndent));
            var code = $"{summaryTextVariable.Name} = \"<h2>Loop Values</h2>\"";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(code, scriptBuilder.CurrentIndent));
            foreach (var loopInfo in loops)
            {
                // CodeToFormatVariableForDisplay is a VB expression inserted verbatim. Its value
                // is stored in loopValue before the next line reads it.
                code = $@"{loopValueVariable.Name} = {loopInfo.CodeToFormatVariableForDisplay}";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(code, scriptBuilder.CurrentIndent));
                // The doubled braces become single braces, so the generated line is a VB
                // interpolated string. For example, description "Field" with loopValue "0.5" adds
                // "Field: 0.5<br/>" after five leading spaces.
                code = $@"{summaryTextVariable.Name} &= $""     {loopInfo.LoopDescription}: {{{loopValueVariable.Name}}}<br/>""";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(code, scriptBuilder.CurrentIndent));
            }
            // A single AppendText call after the loop, so all loop lines reach the report as one
            // piece of text.
            code = $"{report.Name}.{ScriptInstruments.ResultViewerFunctions.AppendText}({summaryTextVariable.Name})";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(code, scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Describes the average-resistivity result set for the metadata builder. No script text is
        /// emitted here. The internal name is
        /// "hall_&lt;ScriptFriendlyAddress&gt;_AverageResistivity", while the display name uses
        /// CurrentAddress.
        /// </summary>
        private static void BuildAverageResistivityMeasurementResultsMetadata(IHallMeasurementNode hallNode, IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            var resultsName = "hall_" + hallNode.ScriptFriendlyAddress + "_AverageResistivity";
            var resultsDisplayName = "Hall " + hallNode.CurrentAddress + " Average Resistivity";
            
            // Bulk samples get SI or CGS resistivity units depending on UseSiUnits. Non-bulk
            // samples always get sheet units.
            var resistivityUnitsText = hallNode.IsBulk ? hallNode.UseSiUnits ? HallMeasurementResources.ResistivityUnitsSi : HallMeasurementResources.ResistivityUnitsCgs : HallMeasurementResources.ResistivitySheetUnits;

            var columns = new List<Tuple<string, DataType>>
            {
                new Tuple<string, DataType>($"Average Resistivity [{resistivityUnitsText}]", DataType.Double),
                new Tuple<string, DataType>($"Resistivity Standard Error [{resistivityUnitsText}]", DataType.Double),
                new Tuple<string, DataType>($"Geometry A Average Resistivity [{resistivityUnitsText}]", DataType.Double),
                new Tuple<string, DataType>($"Geometry A Resistivity Standard Error [{resistivityUnitsText}]", DataType.Double),
                new Tuple<string, DataType>($"Geometry B Average Resistivity [{resistivityUnitsText}]", DataType.Double),
                new Tuple<string, DataType>($"Geometry B Resistivity Standard Error [{resistivityUnitsText}]", DataType.Double),
            };

            // High-resistance mode adds two current columns, giving 8 columns: average, error, A
            // average, A error, A current, B average, B error, B current. Inserting at 4 places A
            // current right after A's error and pushes the B columns back by one.
            if (hallNode.MeasurementMode == HallMeasurementMode.HighResistance)
            {
                columns.Insert(4, new Tuple<string, DataType>($"Geometry A Average Current [A]", DataType.Float));
                columns.Add(new Tuple<string, DataType>($"Geometry B Average Current [A]", DataType.Float));
            }

            // Each column is tagged with the node's Id, and the array keeps the list order built
            // above.
            var columnInfo = new ColumnInfo[columns.Count];

            for (var i = 0; i < columns.Count; i++)
            {
                columnInfo[i] = new ColumnInfo(hallNode.Id, columns[i].Item1, columns[i].Item2);
            }

            // The builder's Loops are passed together with the columns, so the metadata is built
            // in the same loop context as the rest of the node's results.
            var results = hallNode.GetMeasurementResultsMetadata(hallNode.ScriptFriendlyAddress, resultsDisplayName, resultsName, metadataBuilder.Loops, columnInfo);
            // The suffix is added to whatever Id GetMeasurementResultsMetadata assigned, before
            // the metadata is handed to the builder.
            results.Id += "_AverageResistivity";

            metadataBuilder.AddMetadata(results);
        }
        #endregion
    }
}
