/*
 * Emits the text of a script subroutine that charts one field-loop results column against another,
 * and registers the metadata for a QMSA results table. Both chart generators return without
 * writing anything unless at least one field plot flag is set. Otherwise they append a Sub to
 * scriptBuilder.Subroutines, using the builder's current indent and raising and lowering it around
 * the body. The body picks columns by their distance from the end of each results table, adds one
 * series per chart, collects it in the caller's list and shows a results tab. Both generators emit
 * a Sub named AddFieldLoopResultsChartSubroutineName. Each series name comes from the columns of
 * the builder's active loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MCSPlatform.Utilities;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        /// <summary>
        /// Writes a Sub with one chart on a new results tab. The Sub reads the table named by
        /// fieldLoopResults directly, so that name must be in scope wherever the emitted Sub runs.
        /// </summary>
        private void GenerateAddFieldLoopResultsChartSubroutine(IScriptBuilder scriptBuilder, string loopVarSignatureWithoutField, VariableInfo fieldLoopResults)
        {
            // With no field plot requested, no Sub is written at all, so nothing in the script may
            // call it in that case.
            if (!PlotFieldVsHallVoltage && !PlotFieldVsCarrierConcentration && !PlotFieldVsHallCoefficient && !PlotFieldVsMobility && !PlotFieldVsResistivity)
            {
                return;
            }

            scriptBuilder.Subroutines.AppendLine();

            // These four describe the emitted Sub's own parameters and are used only for their
            // Name and Type. None of them is a variable in this C# method.
            VariableInfo xColumnReverseIndex = new VariableInfo("xColumnReverseIndex", "Integer", null, null, true);
            VariableInfo yColumnReverseIndex = new VariableInfo("yColumnReverseIndex", "Integer", null, null, true);
            VariableInfo title = new VariableInfo("title", "String", null, null, true);
            VariableInfo chartSeriesList = new VariableInfo("chartSeriesList", "List(Of ChartSeries)", null, null, true);
            // Any loop variables in loopVarSignatureWithoutField follow the four fixed parameters,
            // after a comma. An empty or null signature leaves just the four.
            scriptBuilder.Subroutines.Append(((string)$"Sub {AddFieldLoopResultsChartSubroutineName}({xColumnReverseIndex.Name} As {xColumnReverseIndex.Type}, {yColumnReverseIndex.Name} As {yColumnReverseIndex.Type}, {title.Name} As {title.Type}, {chartSeriesList.Name} As {chartSeriesList.Type}{(string.IsNullOrEmpty(loopVarSignatureWithoutField) ? string.Empty : ", " + loopVarSignatureWithoutField)})")
                .Indent(scriptBuilder.CurrentIndent));
            // Everything up to UnIndent is the Sub body, indented one level deeper than the Sub
            // line.
            scriptBuilder.Indent();

            // The doubled quotes and braces yield Script.CreateResultsTab($"{title}", 1, 1), so
            // the tab caption is built from the title argument at run time.
            VariableInfo newTab = new VariableInfo("newTab", "ResultsTab", $@"Script.CreateResultsTab($""{{{title.Name}}}"", 1, 1)");
            scriptBuilder.Subroutines.AppendLine(newTab.BuildCode(scriptBuilder.CurrentIndent));

            // Declares newChart without an initializer, then assigns it and sets its title in
            // separate emitted statements.
            VariableInfo newChart = new VariableInfo("newChart", "Chart");
            scriptBuilder.Subroutines.Append(newChart.BuildCode(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((newChart.Name + " = Script.CreateChart()").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine((newChart.Name + ".Title = " + title.Name).Indent(scriptBuilder.CurrentIndent));

            // Columns are picked by counting back from the end of the table. With
            // xColumnReverseIndex = 1 the script reads Columns(Count - 1), and with 3 it reads
            // Columns(Count - 3), so callers pass offsets rather than absolute positions.
            VariableInfo xColumn = new VariableInfo("xColumn", "Column", $"{fieldLoopResults.Name}.Columns({fieldLoopResults.Name}.Columns.Count - {xColumnReverseIndex.Name})");
            scriptBuilder.Subroutines.Append(xColumn.BuildCode(scriptBuilder.CurrentIndent));

            VariableInfo yColumn = new VariableInfo("yColumn", "Column", $"{fieldLoopResults.Name}.Columns({fieldLoopResults.Name}.Columns.Count - {yColumnReverseIndex.Name})");
            scriptBuilder.Subroutines.AppendLine(yColumn.BuildCode(scriptBuilder.CurrentIndent));

            // The axis captions are taken from the chosen columns, so the axis labels follow
            // whatever columns the offsets select.
            VariableInfo xAxis = new VariableInfo("xAxis", "XAxis", $"{newChart.Name}.AddXAxis({xColumn.Name}.Caption, DataType.Field, XAxisScale.Linear)");
            scriptBuilder.Subroutines.Append(xAxis.BuildCode(scriptBuilder.CurrentIndent));
            VariableInfo yAxis = new VariableInfo("yAxis", "YAxis", $"{newChart.Name}.AddYAxis({yColumn.Name}.Caption, DataType.Double, XAxisScale.Linear)");
            scriptBuilder.Subroutines.AppendLine(yAxis.BuildCode(scriptBuilder.CurrentIndent));
            VariableInfo newPen = new VariableInfo("newPen", "ChartPen", "Script.CreatePen(Colors.Black, PointShape.Circle, 5, LineStyle.Solid, 1)");
            scriptBuilder.Subroutines.AppendLine(newPen.BuildCode(scriptBuilder.CurrentIndent));
            // The series name is a script-side interpolated string that mentions loop variables.
            // Those variables must be among the Sub parameters passed in
            // loopVarSignatureWithoutField, or the emitted name will not resolve.
            string columnNames = GenerateFieldLoopResultsChartSeriesName(scriptBuilder);
            // AddSeries receives the table, the interpolated name, and each axis with its column's
            // Name, then the pen. Putting columnNames inside $"..." makes the script fill in the
            // current loop values.
            VariableInfo newSeries = new VariableInfo("newSeries", "ChartSeries", $"{newChart.Name}.AddSeries({fieldLoopResults.Name}, $\"{columnNames}\", {xAxis.Name}, {xColumn.Name}.Name, {yAxis.Name}, {yColumn.Name}.Name, {newPen.Name})");
            scriptBuilder.Subroutines.Append(newSeries.BuildCode(scriptBuilder.CurrentIndent));

            // The series is handed back through the caller-supplied list, so the caller can keep
            // using it after the Sub returns.
            scriptBuilder.Subroutines.AppendLine((chartSeriesList.Name + ".Add(" + newSeries.Name + ")").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((newTab.Name + ".Add(" + newChart.Name + ")").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((newTab.Name + ".Show()").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End Sub".Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Does the same as the single-chart generator, but for three tables: positive field,
        /// negative field, and the combined reversed-field results. It puts one chart per table on
        /// a single tab.
        /// </summary>
        private void GenerateAddFieldLoopResultsChartDcHallOptimizedSubroutine(IScriptBuilder scriptBuilder, string loopVarSignatureWithoutField, VariableInfo fieldLoopResultsBp, VariableInfo fieldLoopResultsBm, VariableInfo fieldLoopResults)
        {
            // Both this check and the plot-flag check must pass before any text is written.
            if (!RunDcHallOptimized)
            {
                return;
            }

            if (!PlotFieldVsHallVoltage && !PlotFieldVsCarrierConcentration && !PlotFieldVsHallCoefficient && !PlotFieldVsMobility && !PlotFieldVsResistivity)
            {
                return;
            }

            scriptBuilder.Subroutines.AppendLine();

            VariableInfo xColumnReverseIndex = new VariableInfo("xColumnReverseIndex", "Integer", null, null, true);
            VariableInfo yColumnReverseIndex = new VariableInfo("yColumnReverseIndex", "Integer", null, null, true);
            VariableInfo title = new VariableInfo("title", "String", null, null, true);
            VariableInfo chartSeriesList = new VariableInfo("chartSeriesList", "List(Of ChartSeries)", null, null, true);
            // This emits the same Sub name and the same parameter list as the single-chart
            // generator. A caller therefore invokes either generated Sub the same way.
            scriptBuilder.Subroutines.Append(((string)$"Sub {AddFieldLoopResultsChartSubroutineName}({xColumnReverseIndex.Name} As {xColumnReverseIndex.Type}, {yColumnReverseIndex.Name} As {yColumnReverseIndex.Type}, {title.Name} As {title.Type}, {chartSeriesList.Name} As {chartSeriesList.Type}{(string.IsNullOrEmpty(loopVarSignatureWithoutField) ? string.Empty : ", " + loopVarSignatureWithoutField)})")
                .Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            // Compared with the single-chart tab, the trailing arguments change from 1, 1 to 1, 3.
            // The three Add calls below then place the charts at 0,0, 0,1 and 0,2.
            VariableInfo newTab = new VariableInfo("newTab", "ResultsTab", $@"Script.CreateResultsTab($""{{{title.Name}}}"", 1, 3)");
            scriptBuilder.Subroutines.AppendLine(newTab.BuildCode(scriptBuilder.CurrentIndent));

            VariableInfo newChartBp = new VariableInfo("newChartBp", "Chart");
            scriptBuilder.Subroutines.Append(newChartBp.BuildCode(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((newChartBp.Name + " = Script.CreateChart()").Indent(scriptBuilder.CurrentIndent));
            // Emits newChartBp.Title = $"{title} (Positive-field)", so the suffix is added at run
            // time to whatever title was passed.
            scriptBuilder.Subroutines.AppendLine((newChartBp.Name + ".Title = $\"{" + title.Name + "} (Positive-field)\"").Indent(scriptBuilder.CurrentIndent));

            // Uses the same reverse offsets as the other two charts, so every chart plots the same
            // relative columns, each from its own table.
            VariableInfo xColumnBp = new VariableInfo("xColumnBp", "Column", $"{fieldLoopResultsBp.Name}.Columns({fieldLoopResultsBp.Name}.Columns.Count - {xColumnReverseIndex.Name})");
            scriptBuilder.Subroutines.Append(xColumnBp.BuildCode(scriptBuilder.CurrentIndent));

            VariableInfo yColumnBp = new VariableInfo("yColumnBp", "Column", $"{fieldLoopResultsBp.Name}.Columns({fieldLoopResultsBp.Name}.Columns.Count - {yColumnReverseIndex.Name})");
            scriptBuilder.Subroutines.AppendLine(yColumnBp.BuildCode(scriptBuilder.CurrentIndent));

            VariableInfo xAxisBp = new VariableInfo("xAxisBp", "XAxis", $"{newChartBp.Name}.AddXAxis({xColumnBp.Name}.Caption, DataType.Field, XAxisScale.Linear)");
            scriptBuilder.Subroutines.Append(xAxisBp.BuildCode(scriptBuilder.CurrentIndent));
            VariableInfo yAxisBp = new VariableInfo("yAxisBp", "YAxis", $"{newChartBp.Name}.AddYAxis({yColumnBp.Name}.Caption, DataType.Double, XAxisScale.Linear)");
            scriptBuilder.Subroutines.AppendLine(yAxisBp.BuildCode(scriptBuilder.CurrentIndent));
            VariableInfo newPenBp = new VariableInfo("newPenBp", "ChartPen", "Script.CreatePen(Colors.Black, PointShape.Circle, 5, LineStyle.Solid, 1)");
            scriptBuilder.Subroutines.AppendLine(newPenBp.BuildCode(scriptBuilder.CurrentIndent));
            // Each chart requests a fresh series name from the same builder state. The three
            // strings are built the same way.
            string columnNames = GenerateFieldLoopResultsChartSeriesName(scriptBuilder);
            VariableInfo newSeriesBp = new VariableInfo("newSeriesBp", "ChartSeries", $"{newChartBp.Name}.AddSeries({fieldLoopResultsBp.Name}, $\"{columnNames}\", {xAxisBp.Name}, {xColumnBp.Name}.Name, {yAxisBp.Name}, {yColumnBp.Name}.Name, {newPenBp.Name})");
            scriptBuilder.Subroutines.Append(newSeriesBp.BuildCode(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine((chartSeriesList.Name + ".Add(" + newSeriesBp.Name + ")").Indent(scriptBuilder.CurrentIndent));
            // Here the chart is added with explicit coordinates, unlike the single-chart Sub,
            // which calls Add with the chart only.
            scriptBuilder.Subroutines.AppendLine((newTab.Name + ".Add(" + newChartBp.Name + ", 0, 0)").Indent(scriptBuilder.CurrentIndent));

            // The negative-field block repeats the positive-field one, using fieldLoopResultsBm
            // and its own variable names so the emitted declarations do not clash.
            VariableInfo newChartBm = new VariableInfo("newChartBm", "Chart");
            scriptBuilder.Subroutines.Append(newChartBm.BuildCode(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((newChartBm.Name + " = Script.CreateChart()").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine((newChartBm.Name + ".Title = $\"{" + title.Name + "} (Negative-field)\"").Indent(scriptBuilder.CurrentIndent));

            VariableInfo xColumnBm = new VariableInfo("xColumnBm", "Column", $"{fieldLoopResultsBm.Name}.Columns({fieldLoopResultsBm.Name}.Columns.Count - {xColumnReverseIndex.Name})");
            scriptBuilder.Subroutines.Append(xColumnBm.BuildCode(scriptBuilder.CurrentIndent));

            VariableInfo yColumnBm = new VariableInfo("yColumnBm", "Column", $"{fieldLoopResultsBm.Name}.Columns({fieldLoopResultsBm.Name}.Columns.Count - {yColumnReverseIndex.Name})");
            scriptBuilder.Subroutines.AppendLine(yColumnBm.BuildCode(scriptBuilder.CurrentIndent));

            VariableInfo xAxisBm = new VariableInfo("xAxisBm", "XAxis", $"{newChartBm.Name}.AddXAxis({xColumnBm.Name}.Caption, DataType.Field, XAxisScale.Linear)");
            scriptBuilder.Subroutines.Append(xAxisBm.BuildCode(scriptBuilder.CurrentIndent));
            VariableInfo yAxisBm = new VariableInfo("yAxisBm", "YAxis", $"{newChartBm.Name}.AddYAxis({yColumnBm.Name}.Caption, DataType.Double, XAxisScale.Linear)");
            scriptBuilder.Subroutines.AppendLine(yAxisBm.BuildCode(scriptBuilder.CurrentIndent));
            VariableInfo newPenBm = new VariableInfo("newPenBm", "ChartPen", "Script.CreatePen(Colors.Black, PointShape.Circle, 5, LineStyle.Solid, 1)");
            scriptBuilder.Subroutines.AppendLine(newPenBm.BuildCode(scriptBuilder.CurrentIndent));
            string columnNames2 = GenerateFieldLoopResultsChartSeriesName(scriptBuilder);
            VariableInfo newSeriesBm = new VariableInfo("newSeriesBm", "ChartSeries", $"{newChartBm.Name}.AddSeries({fieldLoopResultsBm.Name}, $\"{columnNames2}\", {xAxisBm.Name}, {xColumnBm.Name}.Name, {yAxisBm.Name}, {yColumnBm.Name}.Name, {newPenBm.Name})");
            scriptBuilder.Subroutines.Append(newSeriesBm.BuildCode(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine((chartSeriesList.Name + ".Add(" + newSeriesBm.Name + ")").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine((newTab.Name + ".Add(" + newChartBm.Name + ", 0, 1)").Indent(scriptBuilder.CurrentIndent));

            // The third chart uses the unsuffixed names newChart, xColumn and so on. This is the
            // only place they occur in this Sub, so no duplicate declarations are emitted.
            VariableInfo newChart = new VariableInfo("newChart", "Chart");
            scriptBuilder.Subroutines.Append(newChart.BuildCode(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((newChart.Name + " = Script.CreateChart()").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine((newChart.Name + ".Title = " + title.Name).Indent(scriptBuilder.CurrentIndent));
            // Of the two emitted title assignments, this later one is the title the chart keeps
            // when the script runs.
            scriptBuilder.Subroutines.AppendLine((newChart.Name + ".Title = $\"{" + title.Name + "} (Reversed-field)\"").Indent(scriptBuilder.CurrentIndent));

            VariableInfo xColumn = new VariableInfo("xColumn", "Column", $"{fieldLoopResults.Name}.Columns({fieldLoopResults.Name}.Columns.Count - {xColumnReverseIndex.Name})");
            scriptBuilder.Subroutines.Append(xColumn.BuildCode(scriptBuilder.CurrentIndent));

            VariableInfo yColumn = new VariableInfo("yColumn", "Column", $"{fieldLoopResults.Name}.Columns({fieldLoopResults.Name}.Columns.Count - {yColumnReverseIndex.Name})");
            scriptBuilder.Subroutines.AppendLine(yColumn.BuildCode(scriptBuilder.CurrentIndent));

            VariableInfo xAxis = new VariableInfo("xAxis", "XAxis", $"{newChart.Name}.AddXAxis({xColumn.Name}.Caption, DataType.Field, XAxisScale.Linear)");
            scriptBuilder.Subroutines.Append(xAxis.BuildCode(scriptBuilder.CurrentIndent));
            VariableInfo yAxis = new VariableInfo("yAxis", "YAxis", $"{newChart.Name}.AddYAxis({yColumn.Name}.Caption, DataType.Double, XAxisScale.Linear)");
            scriptBuilder.Subroutines.AppendLine(yAxis.BuildCode(scriptBuilder.CurrentIndent));
            VariableInfo newPen = new VariableInfo("newPen", "ChartPen", "Script.CreatePen(Colors.Black, PointShape.Circle, 5, LineStyle.Solid, 1)");
            scriptBuilder.Subroutines.AppendLine(newPen.BuildCode(scriptBuilder.CurrentIndent));
            string columnNames3 = GenerateFieldLoopResultsChartSeriesName(scriptBuilder);
            VariableInfo newSeries = new VariableInfo("newSeries", "ChartSeries", $"{newChart.Name}.AddSeries({fieldLoopResults.Name}, $\"{columnNames3}\", {xAxis.Name}, {xColumn.Name}.Name, {yAxis.Name}, {yColumn.Name}.Name, {newPen.Name})");
            scriptBuilder.Subroutines.Append(newSeries.BuildCode(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine((chartSeriesList.Name + ".Add(" + newSeries.Name + ")").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine((newTab.Name + ".Add(" + newChart.Name + ", 0, 2)").Indent(scriptBuilder.CurrentIndent));
            // Show is emitted only after all three charts are on the tab.
            scriptBuilder.Subroutines.Append((newTab.Name + ".Show()").Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End Sub".Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Builds the text used inside a script interpolated string. Take two loops whose results
        /// columns are A and B, where B belongs to the loop listed later in scriptBuilder.Loops.
        /// The result is "B = {b}, A = {a}", where each braced name is that column's name after
        /// ColumnNameToVariableName.
        /// </summary>
        private string GenerateFieldLoopResultsChartSeriesName(IScriptBuilder scriptBuilder)
        {
            // Reversing the loop list changes only the order of the name parts. Loops with no
            // results columns add nothing.
            List<ColumnInfo> loopResultsColumns = scriptBuilder.Loops.AsEnumerable().Reverse().SelectMany(loop => loop.ResultsColumns).ToList();
            string columnNames = string.Empty;
            // The tripled braces emit a literal brace pair around the variable name, so the
            // script, not this method, fills in each value.
            columnNames = loopResultsColumns.Aggregate(columnNames,
                    (current, column) => current + $"{column.Name} = {{{column.Name.ColumnNameToVariableName()}}}, ")
                .TrimEnd(',', ' ');
            return columnNames;
        }

        /// <summary>
        /// Adds a metadata entry for a five-column QMSA results table. When the QMSA input
        /// requirements are not met, it returns without adding anything.
        /// </summary>
        private void BuildQmsaLoopResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            if (!SaveQmsaInputDataRequirementsMet)
            {
                return;
            }

            string mobilityUnits;
            string carrierConcentrationSheetUnits;
            string hallCoefficientSheetUnits;
            // Only the mobility, sheet Hall coefficient and sheet carrier concentration units
            // depend on the unit system. Sheet resistivity uses one unit either way.
            if (UseSiUnits)
            {
                mobilityUnits = HallMeasurementResources.MobilityUnitsSi;
                hallCoefficientSheetUnits = HallMeasurementResources.SheetHallCoefficientUnitsSi;
                carrierConcentrationSheetUnits = HallMeasurementResources.SheetCarrierConcentrationUnitsSi;
            }
            else
            {
                mobilityUnits = HallMeasurementResources.MobilityUnitsCgs;
                hallCoefficientSheetUnits = HallMeasurementResources.SheetHallCoefficientUnitsCgs;
                carrierConcentrationSheetUnits = HallMeasurementResources.SheetCarrierConcentrationUnitsCgs;
            }
            var resistivitySheetUnits = HallMeasurementResources.ResistivitySheetUnits;

            // The id and title both embed the node's address, so entries from nodes at different
            // addresses get different ids and titles.
            string qmsaLoopResultsId = $"hall_{ScriptFriendlyAddress}_QmsaLoopResults";
            string qmsaLoopResultsTitle = $"Fast Hall {CurrentAddress} QMSA Loop Results";
            // Column order here is the order passed on to the metadata. CarrierType is a string
            // column and gets no unit caption.
            List<ColumnInfo> qmsaResultsColumns = new List<ColumnInfo>
            {
                new ColumnInfo(Id, "SheetResistivity", DataType.Double, $"Sheet Resistivity [{resistivitySheetUnits}]"),
                new ColumnInfo(Id, "SheetHallCoefficient", DataType.Double, $"Sheet Hall Coefficient [{hallCoefficientSheetUnits}]"),
                new ColumnInfo(Id, "CarrierType", DataType.String),
                new ColumnInfo(Id, "SheetCarrierConcentration", DataType.Double, $"Sheet Carrier Concentration [{carrierConcentrationSheetUnits}]"),
                new ColumnInfo(Id, "Mobility", DataType.Double, $"Mobility [{mobilityUnits}]"),
            };
            // The builder's current loops are passed along with the columns, so the table metadata
            // is built together with the loop context.
            MeasurementResultsMetadata qmsaLoopResultsMetadata = this.GetMeasurementResultsMetadata(ScriptFriendlyAddress, qmsaLoopResultsTitle, qmsaLoopResultsId, metadataBuilder.Loops,
                qmsaResultsColumns.ToArray());
            // The suffix is appended to whatever Id the helper returned, before the entry is
            // registered.
            qmsaLoopResultsMetadata.Id += $"_QmsaLoopResults";
            metadataBuilder.AddMetadata(qmsaLoopResultsMetadata);
        }
    }
}
