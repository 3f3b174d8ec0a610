/*
 * Generates the script text of four M91 measurement nodes and checks it piece by piece, then
 * checks their validation and DataContract saving. Script gives a node address 1, builds its
 * script under a decimal-comma culture and returns the text. Part cuts out one Function or Sub, so
 * that an assertion must match inside that block rather than anywhere in the script. Generated
 * names carry the address as a suffix, which is where RunFourWire_1 and fourWireResult_1 come
 * from.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementNodes;
using PrisaDex.MLInfrastructure.Enums;
using Xunit;

namespace PrisaDex.Tests
{
    public class NodeScriptTests
    {
        // A culture with a decimal comma, which must not reach the script.
        private static string Script(Node node, params LoopInfo[] loops)
        {
            // The address becomes the _1 suffix that every asserted name carries; any other value
            // would fail all the Contains checks.
            node.CurrentAddress = "1";
            // The loops given here are ones the node's script sits inside; the four-wire test
            // passes a temperature loop whose variable the report functions must take.
            var builder = new ScriptBuilder(loops);
            var culture = Thread.CurrentThread.CurrentCulture;
            // Any number written with culture formatting would come out as 2,5 instead of 2.5 and
            // fail the asserts.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                node.BuildScript(builder);
            }
            finally
            {
                // Restored in finally, so a throwing BuildScript cannot leave the thread in de-DE
                // for later tests.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the text from the first start marker up to, but not including, the first end
        /// marker after it. For example, "Function RunFourWire_1" to "End Function" gives the
        /// header and body. A missing start fails the assert, and a missing end makes IndexOf
        /// return -1, so Substring throws.
        /// </summary>
        private static string Part(string script, string start, string end)
        {
            var from = script.IndexOf(start, StringComparison.Ordinal);
            Assert.True(from >= 0, start + " is missing");
            return script.Substring(from, script.IndexOf(end, from, StringComparison.Ordinal) - from);
        }

        private static T SavedAndLoaded<T>(T node)
        {
            // No known types are given, so only T's own data contract is used.
            var serializer = new DataContractSerializer(typeof(T));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, node);
            stream.Position = 0;
            return (T)serializer.ReadObject(stream);
        }

        [Fact]
        public void FourWireScriptSetsContactsExcitationAndRangesAndMeasuresFourWire()
        {
            var node = new M91FourWireMeasurementNode
            {
                ExcitationContact1 = 3, ExcitationContact2 = 4, SenseContact1 = 1, SenseContact2 = 2,
                UseSourceVoltage = true, VoltageInVolts = 2.5, ComplianceCurrentInMilliamps = 20,
                ApplyAutoRange = false, VoltageRangeInVolts = 10, CurrentRangeInAmps = 1e-5,
            };
            var temperature = new LoopInfo { NominalValueVar = new VariableInfo("temperature", "Double") };

            var script = Script(node, temperature);

            Assert.Contains("fourWireResult_1 = RunFourWire_1()", script);
            var setup = Part(script, "Function RunFourWire_1", "End Function");
            Assert.Contains(".ContactPairExcitation = ContactPair.Create(3, 4)", setup);
            Assert.Contains(".ContactPairSense = ContactPair.Create(1, 2)", setup);
            // Voltage excitation measures current: the current range is the measurement range.
            Assert.Contains(".ExcitationType = ExcitationType.Voltage", setup);
            Assert.Contains(".ExcitationValue = 2.5", setup);
            // The 20 mA compliance is written in amps, 0.02.
            Assert.Contains(".ComplianceLimit = 0.02", setup);
            // 1e-5 is printed as .NET formats it, 1E-05.
            Assert.Contains(".MeasurementRange = SpecialDouble.Create(1E-05)", setup);
            // With auto range off, the 10 V voltage range becomes the excitation's measurement
            // range.
            Assert.Contains(".ExcitationMeasurementRange = SpecialDouble.Create(10)", setup);
            Assert.Contains("result = M91FastHall.MeasureFourWire(setup)", setup);
            // The reports are called with the loop values the functions declare.
            Assert.Contains("Function GenerateSummaryFourWire_1(temperature As Double, result As FourWireMeasurementResult)", script);
            Assert.Contains("summaryReport_1.AppendText(GenerateSummaryFourWire_1(temperature, fourWireResult_1))", script);
        }

        [Fact]
        public void IvCurveScriptSweepsItsPointsThroughTheFourWireMeasurement()
        {
            var node = new M91FourWireIvCurveNode { CurrentExcitationStartInAmps = -0.01, CurrentExcitationEndInAmps = 0.01, NumberOfPoints = 5, RoundTrip = true };

            var script = Script(node);

            // Linear spacing passes the step, (0.01 - -0.01) / (5 - 1), and back with the step negated.
            Assert.Contains("RunIvMeasurement_1(fourWireIvCurveSummaryResults_1, fourWireIvCurveSampleResults_1, summaryReport_1, rawDataReport_1, -0.01, 0.01, 0.005)", script);
            // RoundTrip adds the reverse sweep: start and end swap and the step turns to -0.005,
            // so the For loop counts down.
            Assert.Contains("RunIvMeasurement_1(fourWireIvCurveSummaryResults_1, fourWireIvCurveSampleResults_1, summaryReport_1, rawDataReport_1, 0.01, -0.01, -0.005)", script);
            Assert.Contains("For excitation As Double = startExcitation To endExcitation Step stepSize", script);
            Assert.Contains("Dim fourWireIvCurveResult_1 As FourWireMeasurementResult = RunFourWire_1(excitation)", script);
            var setup = Part(script, "Function RunFourWire_1", "End Function");
            Assert.Contains(".ExcitationType = ExcitationType.Current", setup);
            Assert.Contains(".ExcitationValue = excitation", setup);
            Assert.Contains("result = M91FastHall.MeasureFourWire(setup)", setup);

            // Logarithmic spacing passes the number of points instead.
            node.CurrentExcitationStartInAmps = 1e-4;
            // Before log spacing is chosen, the start was moved to a positive 1e-4, which the call
            // writes as 0.0001.
            node.Spacing = LoopSpacing.LogSpaced;
            script = Script(node);
            Assert.Contains("rawDataReport_1, 0.0001, 0.01, 5)", script);
            Assert.Contains("For Each excitation As Double In Script.LoopLogSpacing(startExcitation, endExcitation, numPoints)", script);
        }

        [Fact]
        public void SettleTimeScriptConfiguresTheCalibrationSourceAndSamplesEverySampleTime()
        {
            var node = new M91VoltageVsSettleTimeNode
            {
                ExcitationContactOne = 2, ExcitationContactTwo = 1, SenseContactOne = 4, SenseContactTwo = 3,
                ExcitationType = ExcitationType.Voltage, VoltageAmplitude = 0.5, ComplianceCurrent = 0.05,
                CurrentMeasureRange = M91CurrentMeasureRange._10uA, VoltageMeasureRange = M91VoltageMeasureRange._10V,
                NumberOfSamples = 10, SampleTime = 0.5,
            };

            var run = Part(Script(node), "Sub RunVoltageVsSettleTimeMeasurement_1", "End Sub");

            // Mux arguments follow the order excitation one, excitation two, sense one, sense two:
            // 2, 1, 4, 3.
            Assert.Contains("M91FastHall.CalibrationConfigureMux(2, 1, 4, 3)", run);
            // The source range is the first one above the amplitude.
            Assert.Contains("M91FastHall.CalibrationConfigureVoltageSource(True, M91VoltageSourceRange._1V, 0.5, 0.05)", run);
            // The driver sends a measurement range as its number: 10 µA is 1, 10 V is 4.
            Assert.Contains("M91FastHall.CalibrationSetCurrentMeasurementRange(1)", run);
            Assert.Contains("M91FastHall.CalibrationSetVoltageMeasurementRange(4)", run);
            Assert.Contains("s = M91FastHall.QueryCalibrationCurrentAndVoltageMeasurementReading(.01666666)", run);
            // Each row's time is the sample index times the 0.5 s sample time, followed by the two
            // readings and their ratio s(1) / s(0).
            Assert.Contains("voltageVsSettleTimeMeasurementResults_1.AddRow(i * 0.5, s(0), s(1), s(1) / s(0))", run);
            // The wait between samples is the sample time less a fixed amount the generator
            // subtracts.
            Assert.Contains("Wait(0.5 - 0.19970125)", run);
            // The Sub's last statement repeats the source call with False and the same range and
            // values.
            Assert.EndsWith("M91FastHall.CalibrationConfigureVoltageSource(False, M91VoltageSourceRange._1V, 0.5, 0.05)", run.TrimEnd());
        }

        [Fact]
        public void SettleScriptMeasuresFastHallWithEachSettleTimeAsBlankingTime()
        {
            var node = new M91VoltageVsSettleNode { ExcitationType = ExcitationType.Voltage, VoltageInVolts = 2, UseSnr = true, SnrValue = 50 };
            // Clear drops the node's default settle times, so the array holds only the two added.
            node.SettleTimes.Clear();
            node.SettleTimes.Add(new M91VoltageVsSettleNode.SettleTimeValue { Value = 0.5 });
            node.SettleTimes.Add(new M91VoltageVsSettleNode.SettleTimeValue { Value = 2.5 });

            var script = Script(node);

            var obtain = Part(script, "Sub ObtainFastHallData_1", "End Sub");
            // The values appear with a decimal point, 0.5 and 2.5, although the script was built
            // under de-DE.
            Assert.Contains("Dim settleTimes As Double() = {0.5, 2.5}", obtain);
            Assert.Contains("For Each settleTime As Double In settleTimes", obtain);
            Assert.Contains("fastHallResult = RunFastHall_1(settleTime)", obtain);
            // Rows are keyed by the blanking time read back from the result's setup, which
            // RunFastHall_1 set from the settle time.
            Assert.Contains("AddRow(fastHallResult.Setup.BlankingTimeInSeconds.Value, fastHallResult.HallVoltageAverageInVolts,", obtain);
            var setup = Part(script, "Function RunFastHall_1", "End Function");
            Assert.Contains(".ExcitationType = ExcitationType.Voltage", setup);
            Assert.Contains(".ExcitationValue = 2", setup);
            Assert.Contains(".BlankingTimeInSeconds = SpecialDouble.Create(settleTime)", setup);
            // UseSnr makes SnrValue 50 the minimum Hall voltage SNR.
            Assert.Contains(".MinimumHallVoltageSnr = SpecialDouble.Create(50)", setup);
            Assert.Contains("result = M91FastHall.MeasureFastHall(setup)", setup);
        }

        [Fact]
        public void EachValidatorRefusesASettingOutsideItsRange()
        {
            var fourWire = new M91FourWireMeasurementNode();
            var ivCurve = new M91FourWireIvCurveNode();
            var settleTime = new M91VoltageVsSettleTimeNode();
            var settle = new M91VoltageVsSettleNode();
            foreach (var node in new Node[] { fourWire, ivCurve, settleTime, settle })
            {
                // Default settings must validate without errors for all four nodes.
                node.ValidateModel();
                Assert.False(node.HasErrors, node.Name);
            }

            // No ValidateModel call follows these changes: setting a property must refresh
            // ValidationResult by itself.
            fourWire.SenseContact2 = 7;
            ivCurve.NumberOfPoints = 1;
            settleTime.SampleTime = 0.1;
            settle.SettleTimes.Clear();

            // Single requires exactly one error per node: contact 7 is above 6, one point is under
            // 2, 0.1 s is under 0.2 s, and the list has no settle time.
            Assert.Equal("Contacts must be between 1 and 6.", fourWire.ValidationResult.Errors.Single().ErrorMessage);
            Assert.Equal("\"Number of Points\" must be at least 2.", ivCurve.ValidationResult.Errors.Single().ErrorMessage);
            Assert.Equal("\"Sample Time\" must be at least 0.2 s.", settleTime.ValidationResult.Errors.Single().ErrorMessage);
            Assert.Equal("At least one settle time is needed.", settle.ValidationResult.Errors.Single().ErrorMessage);
        }

        [Fact]
        public void SavedAndLoadedNodesEqualTheOriginals()
        {
            var fourWire = new M91FourWireMeasurementNode { UseSourceVoltage = true, SenseContact1 = 5, Nplc = 2 };
            var ivCurve = new M91FourWireIvCurveNode { UseSourceVoltage = true, VoltageExcitationEndInVolts = 5, Spacing = LoopSpacing.LogSpaced };
            var settleTime = new M91VoltageVsSettleTimeNode { CurrentMeasureRange = M91CurrentMeasureRange._100mA, SampleTime = 2 };
            var settle = new M91VoltageVsSettleNode { AutoRange = false, MaxNumberOfSamples = 5 };
            settle.SettleTimes.Add(new M91VoltageVsSettleNode.SettleTimeValue { Value = 4.5 });

            // The loaded node is a new object, so Equals must compare settings; the default node
            // differs in UseSourceVoltage, SenseContact1 and Nplc.
            Assert.True(fourWire.Equals(SavedAndLoaded(fourWire)));
            Assert.False(fourWire.Equals(new M91FourWireMeasurementNode()));
            Assert.True(ivCurve.Equals(SavedAndLoaded(ivCurve)));
            Assert.True(settle.Equals(SavedAndLoaded(settle)));
            var loadedSettle = SavedAndLoaded(settle);
            // Items of the loaded list must still be watched: a negative value on one of them
            // marks the node as having errors.
            loadedSettle.SettleTimes[0].Value = -1;
            Assert.True(loadedSettle.HasErrors);
            // Copy must give the copy its own settle-time items; the original's first entry, 1.0
            // by default, stays unchanged.
            settle.Copy().SettleTimes[0].Value = 9;
            Assert.Equal(1.0, settle.SettleTimes[0].Value);
            var loaded = SavedAndLoaded(settleTime);
            Assert.True(settleTime.Equals(loaded));
            Assert.False(settleTime.Equals(new M91VoltageVsSettleTimeNode()));

            // A loaded node still validates its settings.
            loaded.SampleTime = 0.1;
            Assert.True(loaded.HasErrors);
        }
    }
}
