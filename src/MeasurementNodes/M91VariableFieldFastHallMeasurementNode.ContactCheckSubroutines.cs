/*
 * Generates Visual Basic-style script text for this Hall measurement node's contact check
 * functions and appends it to the builder's Subroutines buffer. Each Generate method emits a
 * Function that runs MeasureContactCheck on the Hall instrument and converts the result into a
 * results collection. It then calls a results builder to emit report and display code, optionally
 * writes a raw-data header and JSON, and returns the measurement result. All methods share the
 * builder's current indent, so each Indent is paired with an UnIndent before the matching End If,
 * Next or End Function is written.
 */
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        #region BuildScript Methods
        /// <summary>
        /// Emits the script that shows contact check output: a raw report created once behind a
        /// flag, and, when ShowTables is set, one table and one I-V chart per measurement result,
        /// laid out in two results tabs. It returns the raw report variable's name whatever the
        /// options are, so callers must use it only when ShowRawData or SaveRawData is set.
        /// </summary>
        private string BuildContactCheckResults(IScriptBuilder scriptBuilder, VariableInfo rawContactCheckReport, VariableInfo contactCheckMeasurementResultsCollection, VariableInfo contactCheckResult)
        {
            // series used for the fit of each contact pair
            var series = new VariableInfo("series", "ChartSeries", isTransient: true);
            // Declared at the top so that the same script variable can be reassigned to each
            // pair's Fit series inside the loop and then reused as the loop variable of the final
            // increment loop.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(series.BuildCode(), scriptBuilder.CurrentIndent));

            // create list of series
            var chartSeriesList = new VariableInfo("chartSeriesList", "New List(Of ChartSeries)", isTransient: true);
            // Collects every Fit series created in the per-pair loop so that all of them can be
            // incremented together after the tabs are built.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(chartSeriesList.BuildCode(0, true), scriptBuilder.CurrentIndent));

            // raw data displayed boolean
            var rawDataDisplayed = new VariableInfo("rawDataDisplayed", "Boolean", "False", isTransient: true);

            // result displayed boolean
            var tablesDisplayed = new VariableInfo("tablesDisplayed", "Boolean", "False", isTransient: true);

            // Each flag is declared only under the same option that later reads it, so the
            // generated script never references an undeclared flag.
            if (ShowRawData || SaveRawData)
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(rawDataDisplayed.BuildCode(0, true), scriptBuilder.CurrentIndent));
            if (ShowTables)
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent(tablesDisplayed.BuildCode(0, true), scriptBuilder.CurrentIndent));

            // raw data report line
            string rawReportLine = null;
            // ShowRawData takes precedence. With both options set, a shown report is created
            // rather than a hidden one. rawReportLine is non-null only under the same condition
            // that guards its use below.
            if (ShowRawData)
                rawReportLine = $"{rawContactCheckReport.Name} = Script.ShowReport(\"Contact Check Raw Data\")";
            else if (SaveRawData)
                rawReportLine = $"{rawContactCheckReport.Name} = Script.CreateReport()";
            // The generated If creates the report only while the flag is False and then sets it
            // True, so report creation is skipped whenever the flag is already set.
            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not {rawDataDisplayed.Name} Then", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(rawReportLine, scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawDataDisplayed.Name} = True", scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            }

            // Contact check tables and charts:
            if (ShowTables)
            {
                // The same guard pattern as the raw report. Tables, charts and tabs are built only
                // while tablesDisplayed is False, and the flag is set True at the end of this
                // block.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not {tablesDisplayed.Name} Then", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                var contactCheckTables = new VariableInfo("contactCheckTables", "New List(Of Table)", isTransient: true);
                var contactCheckCharts = new VariableInfo("contactCheckCharts", "New List(Of Chart)", isTransient: true);
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(contactCheckTables.BuildCode(), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(contactCheckCharts.BuildCode(), scriptBuilder.CurrentIndent));

                // Script-side loop variable. Each MeasurementResults item in the collection yields
                // one table and one chart, and both lists receive their entries in collection
                // order.
                var measurementResult = "measurementResult";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"For Each {measurementResult} As MeasurementResults In {contactCheckMeasurementResultsCollection.Name}", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();

                // The table is titled with the result's DataName so that each contact pair can be
                // identified in the tab.
                var table = new VariableInfo("table", "Table", isTransient: true);
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(table.BuildCode(), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{table.Name} = Script.CreateTable({measurementResult})", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{table.Name}.Title = {measurementResult}.DataName", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTables.Name}.Add({table.Name})", scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.AppendLine();
                var chart = new VariableInfo("chart", "Chart", isTransient: true);
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(chart.BuildCode(), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{chart.Name} = Script.CreateChart()", scriptBuilder.CurrentIndent));

                var xAxis = new VariableInfo("xAxis", "XAxis", isTransient: true);
                var yAxis = new VariableInfo("yAxis", "YAxis", isTransient: true);
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(xAxis.BuildCode(), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(yAxis.BuildCode(), scriptBuilder.CurrentIndent));

                // Defaults for the low-resistance case: current is on the x axis and voltage on
                // the y axis. The reading names select the columns plotted on each axis.
                var xTitle = "\"Current [A]\"";
                var yTitle = "\"Voltage [V]\"";
                var xReading = "\"Measure I\"";
                var yReading = "\"Measure V\"";

                // In high-resistance mode the axes and readings are swapped, so voltage is plotted
                // on x and current on y. The Fit series below follows the same swap because it
                // uses xReading.
                if (MeasurementMode == HallMeasurementMode.HighResistance)
                {
                    xTitle = "\"Voltage [V]\"";
                    yTitle = "\"Current [A]\"";
                    xReading = "\"Measure V\"";
                    yReading = "\"Measure I\"";
                }

                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{xAxis.Name} = {chart.Name}.AddXAxis({xTitle}, DataType.Double, XAxisScale.Linear)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{yAxis.Name} = {chart.Name}.AddYAxis({yTitle}, DataType.Double, YAxisScale.Linear)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();

                // The Fit series is plotted against the x reading and stored in series, then added
                // to chartSeriesList so that the increment loop after the tabs reaches it.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{series.Name} = {chart.Name}.AddSeries({measurementResult}, \"Fit\", {xAxis.Name}, {xReading}, {yAxis.Name}, \"Fit\")", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{chartSeriesList.Name}.Add({series.Name})", scriptBuilder.CurrentIndent));
                // Writes a comment line into the generated script. The Data series below is not
                // stored in chartSeriesList, so the increment loop skips it.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("' This series is not incremented", scriptBuilder.CurrentIndent));

                // Black circle markers with LineStyle.None, so the measured points appear as dots
                // over the fitted line.
                var dotPen = new VariableInfo("dotPen", "ChartPen", isTransient: true);
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {dotPen.Name} As {dotPen.Type} = Script.CreatePen(Colors.Black, PointShape.Circle, 5, LineStyle.None, 0)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{chart.Name}.AddSeries({measurementResult}, \"Data\", {xAxis.Name}, {xReading}, {yAxis.Name}, {yReading}, {dotPen.Name})", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();

                // get subcollection of iv results within scope
                var indexOfMeasurementResults = new VariableInfo("indexOfMeasurementResults", PrisaDex.MLInfrastructure.Types.DataType.Int64.ToString(), isTransient: true);
                var contactPairResults = new VariableInfo("contactPairResults", "ContactPairData", isTransient: true);
                // The result's position in the collection selects the matching
                // ContactPairIvResults entry, so both collections must keep the same order. If two
                // entries are equal, IndexOf returns the first match, and both would get that
                // pair's fit data.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {indexOfMeasurementResults.Name} As {indexOfMeasurementResults.Type} = {contactCheckMeasurementResultsCollection.Name}.IndexOf({measurementResult})", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {contactPairResults.Name} As {contactPairResults.Type} = {contactCheckResult.Name}.ContactPairIvResults({indexOfMeasurementResults.Name})", scriptBuilder.CurrentIndent));
                // The chart title joins DataName, the pass value and R squared formatted with N5.
                // For example, an RSquared of 0.998734 appears as 0.99873 inside the parentheses.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{chart.Name}.Title = {measurementResult}.DataName & \" : \" & {contactPairResults.Name}.RSquaredPass & \" (\" & {contactPairResults.Name}.RSquared.ToString(\"N5\") & \")\"", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckCharts.Name}.Add({chart.Name})", scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Next", scriptBuilder.CurrentIndent));


                scriptBuilder.Subroutines.AppendLine();
                // index is the first size argument of both tabs and matches the highest first
                // placement coordinate plus one. Non-HallBar geometry gives 2 and places four
                // items at 0..1 by 0..1. HallBar gives 3 and adds items 4 and 5 at first
                // coordinate 2, for six items.
                var index = 2;
                if (SampleGeometry == SampleType.HallBar)
                    index = 3;
                // ScriptFriendlyAddress is appended so that each node's tab variable names carry
                // its address.
                var contactCheckTablesTab = new VariableInfo($"contactCheckTablesTab_{ScriptFriendlyAddress}", "ResultsTab", isTransient: true);
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(contactCheckTablesTab.BuildCode(), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name} = Script.CreateResultsTab(\"Contact Check Tables\", {index}, 2)", scriptBuilder.CurrentIndent));
                // Fixed slots: item 0 at (0,0), item 1 at (1,0), item 2 at (0,1), item 3 at (1,1),
                // each spanning one cell. The generated script indexes the lists directly, so the
                // collection must produce at least four tables, or six for a Hall bar.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name}.Add({contactCheckTables.Name}(0), 0, 0, 1, 1)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name}.Add({contactCheckTables.Name}(1), 1, 0, 1, 1)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name}.Add({contactCheckTables.Name}(2), 0, 1, 1, 1)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name}.Add({contactCheckTables.Name}(3), 1, 1, 1, 1)", scriptBuilder.CurrentIndent));
                // Only Hall bar geometry adds the third row, which holds items 4 and 5.
                if (SampleGeometry == SampleType.HallBar)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name}.Add({contactCheckTables.Name}(4), 2, 0, 1, 1)", scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name}.Add({contactCheckTables.Name}(5), 2, 1, 1, 1)", scriptBuilder.CurrentIndent));
                }
                // The tab is shown only after all of its items are placed.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckTablesTab.Name}.Show()", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();

                // The chart tab uses the same grid size and placement as the table tab, so each
                // chart sits in the same cell as its table.
                var contactCheckChartsTab = new VariableInfo($"contactCheckChartsTab_{ScriptFriendlyAddress}", "ResultsTab", isTransient: true);
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(contactCheckChartsTab.BuildCode(), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name} = Script.CreateResultsTab(\"Contact Check Charts\", {index}, 2)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name}.Add({contactCheckCharts.Name}(0), 0, 0, 1, 1)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name}.Add({contactCheckCharts.Name}(1), 1, 0, 1, 1)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name}.Add({contactCheckCharts.Name}(2), 0, 1, 1, 1)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name}.Add({contactCheckCharts.Name}(3), 1, 1, 1, 1)", scriptBuilder.CurrentIndent));
                if (SampleGeometry == SampleType.HallBar)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name}.Add({contactCheckCharts.Name}(4), 2, 0, 1, 1)", scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name}.Add({contactCheckCharts.Name}(5), 2, 1, 1, 1)", scriptBuilder.CurrentIndent));
                }
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckChartsTab.Name}.Show()", scriptBuilder.CurrentIndent));

                // Setting the flag as the last step inside the guard keeps the tabs from being
                // built again while the flag stays True.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{tablesDisplayed.Name} = True", scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));

                // This increment loop is emitted after End If, outside the tablesDisplayed guard
                // but still under ShowTables. It calls Increment on every Fit series stored in
                // chartSeriesList.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"For Each {series.Name} In {chartSeriesList.Name}", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{series.Name}.Increment()", scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Next", scriptBuilder.CurrentIndent));
            }

            // The report name is passed back so that the caller can append the raw header and JSON
            // to the same report variable.
            return rawContactCheckReport.Name;
        }
        #endregion BuildScript Methods

        #region Zero Field Contact Check BuildScript Methods
        /// <summary>
        /// Emits the zero-field contact check Function. It matches GenerateContactCheckSubroutine
        /// except for the function name, the progress texts, the header label and the results
        /// builder it calls.
        /// </summary>
        private void GenerateZeroFieldContactCheckSubroutine(IScriptBuilder scriptBuilder, string loopVarSignature, string loopVarParams, VariableInfo rawZeroFieldContactCheckReport, VariableInfo zeroFieldContactCheckMeasurementResultsCollection)
        {
            scriptBuilder.Subroutines.AppendLine();

            var loopFieldDescription = new VariableInfo("loopFieldDescription", "String", isTransient: true);

            var subroutineSignature = new StringBuilder();
            // The signature puts the loop variables first, then loopFieldDescription. For example,
            // an empty loopVarSignature gives Function Name(loopFieldDescription As String) As
            // ContactCheckMeasurementResult. A non-empty one is followed by ", " before
            // loopFieldDescription.
            subroutineSignature.Append($"Function {ZeroFieldContactCheckFunctionName}(");
            var separator = string.Empty;
            if (!string.IsNullOrEmpty(loopVarSignature))
            {
                subroutineSignature.Append(loopVarSignature);
                separator = ", ";
            }
            subroutineSignature.Append($"{separator}{loopFieldDescription.Name} As {loopFieldDescription.Type}) As ContactCheckMeasurementResult");
            scriptBuilder.Subroutines.Append(
                ScriptHelpers.Indent(subroutineSignature.ToString(),
                    scriptBuilder.CurrentIndent));
            // Everything up to the matching UnIndent before End Function forms the function body.
            scriptBuilder.Indent();

            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Performing zero-field contact check");

            // The name of the returned variable is passed to MeasureContactCheck below, so this
            // call must come before the measurement line.
            var contactCheckTestSettings = GenerateContactCheckSetup(scriptBuilder);

            // declare contact check result; assign results
            scriptBuilder.Subroutines.AppendLine();
            var contactCheckMeasurementResult = new VariableInfo("contactCheckMeasurementResult", "ContactCheckMeasurementResult", isTransient: true);
            scriptBuilder.Subroutines.Append(
                ScriptHelpers.Indent(contactCheckMeasurementResult.BuildCode(),
                    scriptBuilder.CurrentIndent));
            // The script variable holds the instrument's contact check result, which the function
            // converts, displays and finally returns.
            scriptBuilder.Subroutines.Append(
                ScriptHelpers.Indent($"{contactCheckMeasurementResult.Name} = {HallInstrumentName}.MeasureContactCheck({contactCheckTestSettings.Name})",
                    scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            // The separator is added only when loopVarParams is non-empty, so the call reads
            // ConvertToMeasurementResults(collection) with no loop values, or
            // ConvertToMeasurementResults(collection, values) with them.
            separator = loopVarParams == string.Empty ? string.Empty : ", ";
            var convertLine = $"{contactCheckMeasurementResult.Name}.ConvertToMeasurementResults({zeroFieldContactCheckMeasurementResultsCollection.Name}{separator}{loopVarParams})";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{convertLine}", scriptBuilder.CurrentIndent));

            // generate required raw data and well as summary report depending upon the
            // selections made for this instance of the node.
            scriptBuilder.Subroutines.AppendLine();
            // The returned reference names the raw report that receives the header and JSON below.
            var rawHallDataRef = BuildZeroFieldContactCheckResults(scriptBuilder, rawZeroFieldContactCheckReport, zeroFieldContactCheckMeasurementResultsCollection,
                contactCheckMeasurementResult);
            // This is the same condition under which the results code sets up the raw report, so
            // the appends below target a report the script has set up.
            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(
                    ScriptHelpers.Indent("Dim rawHeader As String = ",
                        scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                // The header expression is written one level deeper than its Dim line so that it
                // reads as a continuation of the assignment.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(BuildRawDataLoopHeaderString(scriptBuilder, "zero-field contact check", loopFieldDescription), scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append(
                    ScriptHelpers.Indent($"{rawHallDataRef}.AppendHtml(rawHeader)",
                        scriptBuilder.CurrentIndent));
                // The HTML header is appended before the formatted JSON of the contact check
                // results, so each function call adds a labelled block to the report.
                scriptBuilder.Subroutines.Append(
                    ScriptHelpers.Indent($"{rawHallDataRef}.AppendText(Script.FormatJson({HallInstrumentName}.GetContactCheckMeasurementResultsJson))",
                        scriptBuilder.CurrentIndent));
            }

            // The completion progress line is emitted after all result output, just before the
            // return.
            scriptBuilder.Subroutines.AppendLine();
            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Zero-field contact check complete");

            // The function returns the raw contact check result to its caller in the generated
            // script, alongside the conversion into the results collection.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"return {contactCheckMeasurementResult.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
        }
        #endregion Zero Field Contact Check BuildScript Methods

        #region Contact Check BuildScript Methods
        /// <summary>
        /// Emits the contact check Function, which is built step for step like the zero-field
        /// version but named ContactCheckFunctionName and reported through
        /// BuildContactCheckResults.
        /// </summary>
        private void GenerateContactCheckSubroutine(IScriptBuilder scriptBuilder, string loopVarSignature, string loopVarParams, VariableInfo rawContactCheckReport, VariableInfo contactCheckMeasurementResultsCollection)
        {
            scriptBuilder.Subroutines.AppendLine();

            var loopFieldDescription = new VariableInfo("loopFieldDescription", "String", isTransient: true);

            var subroutineSignature = new StringBuilder();
            // The parameter order matches the zero-field function: loop variables first, then
            // loopFieldDescription as a String.
            subroutineSignature.Append($"Function {ContactCheckFunctionName}(");
            var separator = string.Empty;
            if (!string.IsNullOrEmpty(loopVarSignature))
            {
                subroutineSignature.Append(loopVarSignature);
                separator = ", ";
            }
            subroutineSignature.Append($"{separator}{loopFieldDescription.Name} As {loopFieldDescription.Type}) As ContactCheckMeasurementResult");
            scriptBuilder.Subroutines.Append(
                ScriptHelpers.Indent(subroutineSignature.ToString(),
                    scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Performing contact check");

            // The setup variable name must exist before the MeasureContactCheck line that uses it.
            var contactCheckTestSettings = GenerateContactCheckSetup(scriptBuilder);

            // declare contact check result; assign results
            scriptBuilder.Subroutines.AppendLine();
            var contactCheckMeasurementResult = new VariableInfo("contactCheckMeasurementResult", "ContactCheckMeasurementResult", isTransient: true);
            scriptBuilder.Subroutines.Append(
                ScriptHelpers.Indent(contactCheckMeasurementResult.BuildCode(),
                    scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(
                ScriptHelpers.Indent($"{contactCheckMeasurementResult.Name} = {HallInstrumentName}.MeasureContactCheck({contactCheckTestSettings.Name})",
                    scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            // Without loop values the separator is empty, so the call ends with just the
            // collection name.
            separator = loopVarParams == string.Empty ? string.Empty : ", ";
            var convertLine = $"{contactCheckMeasurementResult.Name}.ConvertToMeasurementResults({contactCheckMeasurementResultsCollection.Name}{separator}{loopVarParams})";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{convertLine}", scriptBuilder.CurrentIndent));

            // generate required raw data and well as summary report depending upon the
            // selections made for this instance of the node.
            scriptBuilder.Subroutines.AppendLine();
            // BuildContactCheckResults receives the measurement result variable so that its
            // emitted chart titles can read ContactPairIvResults from it. It returns the raw
            // report name used below.
            var rawHallDataRef = BuildContactCheckResults(scriptBuilder, rawContactCheckReport, contactCheckMeasurementResultsCollection, contactCheckMeasurementResult);
            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(
                    ScriptHelpers.Indent("Dim rawHeader As String = ",
                        scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                // The label passed here distinguishes this function's raw header from the
                // zero-field one.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(BuildRawDataLoopHeaderString(scriptBuilder, "contact check", loopFieldDescription), scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append(
                    ScriptHelpers.Indent($"{rawHallDataRef}.AppendHtml(rawHeader)",
                        scriptBuilder.CurrentIndent));
                // The JSON is read from the instrument after the measurement has run in the same
                // function, so it belongs to this check.
                scriptBuilder.Subroutines.Append(
                    ScriptHelpers.Indent($"{rawHallDataRef}.AppendText(Script.FormatJson({HallInstrumentName}.GetContactCheckMeasurementResultsJson))",
                        scriptBuilder.CurrentIndent));
            }

            scriptBuilder.Subroutines.AppendLine();
            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Contact check complete");

            // UnIndent follows the return line so that End Function returns to the indent of the
            // Function line.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"return {contactCheckMeasurementResult.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
        }
        #endregion
    }
}
