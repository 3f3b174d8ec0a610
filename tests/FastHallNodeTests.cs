/*
 * Tests the M91 fast Hall measurement node. Most tests build a node with NewNode and change a few
 * settings. They then check the script the node generates or refuses to build, its validation
 * errors, or its serialization round trip and equality; the last test checks a fast Hall result's
 * summary row against the node's column metadata. The Function and Setup helpers cut one generated
 * function or setup block out of the script, so assertions cannot match text elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MCSPlatformCommon.Interfaces;
using PrisaDex.MeasurementNodes;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Types;
using Xunit;

namespace PrisaDex.Tests
{
    public class FastHallNodeTests
    {
        /// <summary>
        /// Stub preferences that always report tesla, which fits the DC Hall test's expected
        /// Field.Tesla(-1) text.
        /// </summary>
        private sealed class TeslaPreferences : IUserPreferences
        {
            public FieldUnits PreferredFieldUnits => FieldUnits.Tesla;
        }

        private static M91FastHallMeasurementNode NewNode()
        {
            // The sequence gives the node its address and the host its preferences.
            return new M91FastHallMeasurementNode { CurrentAddress = "1", UserPreferences = new TeslaPreferences() };
        }

        /// <summary>
        /// Each call renders into a fresh ScriptBuilder, so scripts from different nodes never mix.
        /// </summary>
        private static string Script(M91FastHallMeasurementNode node)
        {
            var builder = new ScriptBuilder();
            node.BuildScript(builder);
            return builder.ToString();
        }

        /// <summary>
        /// Returns the text from the "Function name(" header up to, not including, the next "End
        /// Function". The "(" in the search keeps RunDcHall_1 from matching a longer name with the
        /// same start. A missing header fails with "name is missing". A missing "End Function"
        /// gives IndexOf -1, so Substring gets a negative length and throws.
        /// </summary>
        private static string Function(string script, string name)
        {
            var start = script.IndexOf("Function " + name + "(", StringComparison.Ordinal);
            Assert.True(start >= 0, name + " is missing");
            return script.Substring(start, script.IndexOf("End Function", start, StringComparison.Ordinal) - start);
        }

        /// <summary>
        /// Narrows RunDcHall_1 to its first "With setup" … "End With" block, so comparisons cover
        /// only the values written into the setup.
        /// </summary>
        private static string Setup(string script)
        {
            var function = Function(script, "RunDcHall_1");
            var start = function.IndexOf("With setup", StringComparison.Ordinal);
            return function.Substring(start, function.IndexOf("End With", start, StringComparison.Ordinal) - start);
        }

        [Fact]
        public void FastHallScriptSetsTheNodesValuesInTheSetupAndMeasuresFastHall()
        {
            var node = NewNode();
            node.FullOptimization = false;
            node.HallExcitationValueVoltage = 2.5;
            node.HallCurrentRange = 1e-5;
            node.BlankingTime = 0.005;
            node.HallMaxNumberOfSamples = 50;

            // A decimal comma of the user's culture must not reach the script.
            var culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE, 2.5 formats as "2,5". The ".ExcitationValue = 2.5" and "1E-05"
            // assertions pass only if the node formats numbers independently of the thread
            // culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            string script;
            try
            {
                script = Script(node);
            }
            finally
            {
                // Restored in finally, so a failed build does not leave later tests on de-DE.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            Assert.Contains("fastHallResult = RunFastHall_1(zeroFieldResistivity_1)", script);
            var fastHall = Function(script, "RunFastHall_1");
            // Standard resistance: voltage excitation, so the current range is the measurement range.
            Assert.Contains(".ExcitationType = ExcitationType.Voltage", fastHall);
            Assert.Contains(".ExcitationValue = 2.5", fastHall);
            // 1e-5 appears in .NET's default double format as "1E-05".
            Assert.Contains(".MeasurementRange = SpecialDouble.Create(1E-05)", fastHall);
            Assert.Contains(".ExcitationMeasurementRange = SpecialDouble.Auto", fastHall);
            Assert.Contains(".BlankingTimeInSeconds = SpecialDouble.Create(0.005)", fastHall);
            Assert.Contains(".MaxNumberOfSamples = SpecialInteger.Create(50)", fastHall);
            Assert.Contains("result = M91FastHall.MeasureFastHall(setup)", fastHall);
            Assert.DoesNotContain("MeasureDcHall", script);
            // The summary report of a van der Pauw sample shows each geometry's own F value.
            Assert.Contains("ReportHelper.FormatSimple(result.GeometryBFValueAverage, 0, \"Geometry B F value\")", script);
        }

        [Fact]
        public void DcHallScriptCallsTheDcHallSubroutineInstead()
        {
            var node = NewNode();
            node.SelectedHallSampleMode = HallSampleMode.DcHall;

            var script = Script(node);

            // Unlike the fast Hall call, the DC Hall call also passes the contact check results.
            Assert.Contains("dcHallResult = RunDcHall_1(contactCheckResults_1, zeroFieldResistivity_1)", script);
            var dcHall = Function(script, "RunDcHall_1");
            Assert.Contains("M91FastHall.MeasureDcHall(setup)", dcHall);
            // With field reversal the measurement continues at the negative field.
            Assert.Contains("FieldController.GoToField(Field.Tesla(-1))", dcHall);
            Assert.Contains("result = M91FastHall.MeasureDcHallContinue()", dcHall);
            Assert.DoesNotContain("MeasureFastHall", script);
        }

        [Fact]
        public void AcHallIsNotSupportedByTheNode()
        {
            var node = NewNode();
            node.SelectedHallSampleMode = HallSampleMode.AcHall;

            // The lambda defers building until Assert.Throws runs it, so the exception comes from
            // script building for AcHall, not from setting the mode.
            Assert.Throws<ArgumentOutOfRangeException>(() => Script(node));
        }

        [Fact]
        public void ASettingOutOfItsRangeGivesTheValidatorsMessage()
        {
            var node = NewNode();
            // Validating first makes the default node's clean state a checked baseline.
            node.ValidateModel();
            Assert.False(node.HasErrors);

            node.ComplianceLimit = 20;

            // No second ValidateModel call: setting ComplianceLimit alone must raise the error.
            Assert.True(node.HasErrors);
            // Exactly one error, and it is the out-of-range message.
            Assert.Equal(new[] { HallMeasurementResources.ComplianceLimit_OutOfRange }, node.ValidationResult.Errors.Select(e => e.ErrorMessage));
        }

        [Fact]
        public void ASavedAndLoadedNodeAndACopyEqualTheOriginal()
        {
            var node = NewNode();
            node.FullOptimization = false;
            node.SelectedHallSampleMode = HallSampleMode.DcHallNoReversal;
            node.HallVoltageRange = 0.1;
            node.SampleThickness = 5e-6;

            var serializer = new DataContractSerializer(typeof(M91FastHallMeasurementNode));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, node);
            // Rewound to the start, or ReadObject would read from the end of the written data.
            stream.Position = 0;
            var loaded = (M91FastHallMeasurementNode)serializer.ReadObject(stream);

            Assert.True(node.Equals(loaded));
            Assert.True(node.Equals(node.Copy()));
            // A default node must not equal the changed one, so the two true results above are not
            // trivial.
            Assert.False(node.Equals(NewNode()));

            // A loaded node builds its script, with the original's DC Hall setup.
            loaded.CurrentAddress = "1";
            // Set as NewNode sets them on the original, so the loaded node can build a script too.
            loaded.UserPreferences = node.UserPreferences;
            // DcHallNoReversal still produces RunDcHall_1, so the setup blocks of both scripts can
            // be compared.
            Assert.Equal(Setup(Script(node)), Setup(Script(loaded)));
        }

        [Fact]
        public void FastHallSummaryRowHasTheLayoutItsMetadataDeclares()
        {
            // The loop's column comes first in the row, so row[0] holds the 300.0 passed to
            // ConvertToSummaryMeasurementResults.
            var loop = new LoopInfo { LoopDescription = "Temperature" };
            loop.ResultsColumns.Add(new ColumnInfo("loop", "Temperature [K]", DataType.Double));
            var builder = new ScriptBuilder(loop);
            FastHallMeasurementResult.BuildMeasurementResultsMetadata(builder, NewNode());
            var columns = builder.MeasurementResultsMetadata.Single(m => m.VariableName == "hall_1_FastHall").Columns.Select(c => c.Name).ToArray();
            var table = new MeasurementResults(columns);

            var result = new FastHallMeasurementResult(
                FastHallMeasurementSetup.Create(), 1e-3, 1e-5, 100, 12, 0.01, 0.2, 0.01, 1e21, 1e19, 1e17, 1e15, 6e-3, 6e-5, 6e-2, 6e-4,
                CarrierType.P, 3, 0, false, false, false, false, DateTime.Now, DateTime.Now, 1, new List<FastHallSample>());
            // Positional constructor values; only 1e-3 (read back as the average Hall voltage) and
            // CarrierType.P (written as "P") are checked below.
            result.ConvertToSummaryMeasurementResults(table, true, 300.0);

            var row = (object[])table.GetRow(0);
            // Equal lengths show the row writer fills exactly the columns the metadata declares.
            Assert.Equal(columns.Length, row.Length);
            Assert.Equal(300.0, row[0]);
            Assert.Equal(1e-3, row[Array.IndexOf(columns, "Avg. Hall Voltage [Volts]")]);
            Assert.Equal("P", row[Array.IndexOf(columns, "Type")]);
        }
    }
}
