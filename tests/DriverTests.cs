/*
 * Drives the fast-Hall driver end to end, against its simulator and once against a scripted
 * communicator, checking measured values, running and waiting states, cancellation, calibration
 * readings, error-queue handling, the SCPI traffic of a four-wire run and a settings round trip.
 * Connect sets each driver up with a zero simulated resistivity time so blocking measurements
 * return at once; tests needing a long run set that time after Connect, which would otherwise
 * reset it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using Xunit;

namespace PrisaDex.Tests
{
    public class DriverTests
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test has its own pane; the DC Hall test
        /// expects exactly one template in it.
        /// </summary>
        private readonly MonitorPaneTemplateService monitorPane = new MonitorPaneTemplateService();

        [Fact]
        public void ResistivityOfAVanDerPauwSampleIsTheSimulatedSheetResistance()
        {
            var driver = Connect();
            driver.Simulator.VanDerPauwResistanceARatio = 0.1;
            var setup = ResistivityMeasurementSetup.Create();
            setup.ExcitationValue = 1e-3;
            setup.SampleThicknessInMeters = SpecialDouble.Create(1e-6);

            var result = driver.MeasureResistivity(setup);

            // A resistance ratio of 0.1 between the geometries pulls the geometry A factor below
            // 1, into 0.8–0.9, while 100 Ω per square over 1e-6 m gives 100e-6 Ω·m.
            Assert.Equal(100, result.SheetResistivityAverageInOhmsPerSquare, 0.01);
            Assert.Equal(100e-6, result.ResistivityAverageInOhmMeters, 0.01e-6);
            Assert.InRange(result.GeometryAFValueAverage, 0.8, 0.9);
            Assert.Equal(4, result.ResistivitySamples[0].Measurements.Count);
        }

        [Fact]
        public void StartedResistivityRunsForTheDriversTimeThenItsResultIsRead()
        {
            var driver = Connect();
            // Long enough to observe the running state and the refused result read; SpinUntil then
            // waits at most 5000 ms for the end.
            driver.SimulatedResistivityMeasurementTime = 200;
            var setup = ResistivityMeasurementSetup.Create(isHallBarSample: true);
            setup.ExcitationValue = 1e-3;
            setup.SampleWidthInMeters = 1e-3;
            setup.SampleArmSeparationInMeters = 4e-3;

            driver.StartMeasureResistivity(setup);
            Assert.True(driver.IsResistivityMeasurementRunning);
            Assert.Throws<InvalidOperationException>(() => driver.GetResistivityMeasurementResultsJson());
            Assert.True(SpinWait.SpinUntil(() => !driver.IsResistivityMeasurementRunning, 5000));

            Assert.Equal(100, driver.GetResistivityMeasurementResults().SheetResistivityAverageInOhmsPerSquare, 0.01);
        }

        [Fact]
        public void FastHallLinkedToContactCheckAndResistivityGivesTheSimulatedCarriers()
        {
            var driver = Connect();
            driver.Simulator.CarrierType = CarrierType.P;
            driver.Simulator.SheetCarrierDensityPerMetersSquared = 3e16;
            driver.MeasureContactCheck(CurrentContactCheck(1e-3));
            // Contact check and resistivity run first so the linked setups can take over from
            // them; no setup here sets an excitation, yet 1 mA, the contact check's sweep end, is
            // expected in the result.
            driver.MeasureResistivity(ResistivityMeasurementSetup.CreateWithLink());

            var result = driver.MeasureFastHall(FastHallMeasurementSetup.CreateWithLink(0.5));

            Assert.Equal(CarrierType.P, result.CarrierType);
            Assert.Equal(3e16, result.SheetCarrierConcentrationAveragePerMetersSquared, 3e16 * 1e-3);
            Assert.Equal(driver.Simulator.MobilityInMetersSquaredPerVoltSecond, result.MobilityAverageInMetersSquaredPerVoltSecond, 1e-3 * driver.Simulator.MobilityInMetersSquaredPerVoltSecond);
            Assert.Equal(1e-3, result.Setup.ExcitationValue);
            // The expected Hall voltage is I·B/(q·n) with I = 1 mA, the 0.5 given to the setup,
            // the simulator's ElementaryCharge and n = 3e16 per m².
            Assert.Equal(1e-3 * 0.5 / (FastHallSimulator.ElementaryCharge * 3e16), result.HallVoltageAverageInVolts, 1e-6);
        }

        [Fact]
        public void DcHallWaitsAfterThePositiveFieldAndCompletesAfterTheContinue()
        {
            var driver = Connect();
            var setup = DcHallMeasurementSetup.Create();
            setup.ExcitationValue = 1e-4;
            setup.UserDefinedFieldReadingInTesla = 0.5;

            driver.MeasureDcHall(setup);

            // After the positive field the driver waits without counting as running until
            // MeasureDcHallContinue measures the negative field and returns the result.
            Assert.Equal("Connected, waiting", monitorPane.Templates.Single().Status);
            Assert.True(driver.IsDcHallMeasurementWaiting);
            Assert.False(driver.MeasurementRunning);
            var result = driver.MeasureDcHallContinue();
            Assert.False(driver.IsDcHallMeasurementWaiting);
            Assert.Equal(CarrierType.N, result.CarrierType);
            Assert.Equal(1e17, result.SheetCarrierConcentrationAveragePerMetersSquared, 1e17 * 1e-3);
            Assert.NotNull(result.GeometryDSummaryResults.NegativeFieldResultsSummary);
            Assert.Equal(result.HallVoltageAverageInVolts, result.DcHallSamples[0].HallVoltageInVolts, 1e-6);
            Assert.Equal(result.Setup.ExcitationValue, result.DcHallSamples[0].NegativeFieldGeometryCData.PositiveExcitation.CurrentInAmps, 1e-12);
            // With N-type carriers expected, the positive-field geometry C voltage must be
            // negative.
            Assert.True(result.DcHallSamples[0].PositiveFieldGeometryCData.PositiveExcitation.VoltageInVolts < 0);
        }

        [Fact]
        public void FourWireResistanceIsVoltageOverCurrentOfTheSimulatedSample()
        {
            var driver = Connect();
            var setup = FourWireMeasurementSetup.Create();
            setup.ContactPairExcitation = ContactPair.Create(2, 1);
            setup.ContactPairSense = ContactPair.Create(3, 4);
            setup.ExcitationValue = 1e-3;

            var result = driver.MeasureFourWire(setup);

            Assert.Equal(result.VoltageAverageInVolts / result.CurrentAverageInAmps, result.ResistanceAverageInOhms, 1e-6);
            // 100·ln 2/π ≈ 22.06 Ω is what R = Rs·ln 2/π gives for a symmetric sample of 100 Ω per
            // square.
            Assert.Equal(100 * Math.Log(2) / Math.PI, result.ResistanceAverageInOhms, 1e-3);
            Assert.Equal(result.ResistanceAverageInOhms, driver.GetFourWireMeasurementResults().ResistanceAverageInOhms);
        }

        [Fact]
        public void ContactCheckFitsEachPairsTwoTerminalResistanceAndTheOptimizationReportsItsDiagnostics()
        {
            var driver = Connect();

            var manual = driver.MeasureContactCheck(CurrentContactCheck(1e-3));
            var optimized = driver.MeasureContactCheckOptimization(SpecialDouble.Create(1e-3), SpecialDouble.Create(0.1), SpecialInteger.Create(3), SpecialDouble.Create(0.9));

            // Pairs come back in ring order, and the first pair's fitted slope is expected at 320
            // Ω.
            Assert.Equal(new[] { "1-2", "2-3", "3-4", "4-1" }, manual.ContactPairIvResults.Select(p => p.ContactPair.ToString()));
            Assert.Equal(100 + 120 + 100, manual.ContactPairIvResults[0].Slope, 0.01);
            Assert.All(manual.ContactPairIvResults, p => Assert.True(p.RSquaredPass));
            Assert.Equal(ExcitationType.Voltage, optimized.Setup.ExcitationType);
            Assert.True(driver.GetContactCheckDiagnosticResults().Success);
        }

        [Fact]
        public void CancellingARunningMeasurementThrowsAndEndsIt()
        {
            var driver = Connect();
            driver.SimulatedResistivityMeasurementTime = 10000;
            var setup = ResistivityMeasurementSetup.Create();
            setup.ExcitationValue = 1e-3;

            // MeasureResistivity blocks, so it runs on a task; cancelling only after the running
            // flag is seen makes the cancel hit a live run rather than precede it.
            var measurement = Task.Run(() => driver.MeasureResistivity(setup));
            Assert.True(SpinWait.SpinUntil(() => driver.IsResistivityMeasurementRunning, 5000));
            driver.CancelLongRunningProcesses();

            // ThrowsAny also accepts derived exceptions such as TaskCanceledException.
            Assert.ThrowsAny<OperationCanceledException>(() => measurement.GetAwaiter().GetResult());
            Assert.False(driver.MeasurementRunning);
        }

        [Fact]
        public void CalibrationReadingsFollowTheConfiguredSourceAndRange()
        {
            var driver = Connect();
            driver.CalibrationConfigureCurrentSource(true, M91CurrentSourceRange._10mA, 2e-3, 10);
            Thread.Sleep(20);

            var reading = driver.QueryCalibrationCurrentAndVoltageMeasurementReading();
            driver.CalibrationSetVoltageMeasurementRange(M91VoltageMeasureRange._1V);

            Assert.Equal(2e-3, reading[0]);
            // The reading holds current then voltage, 2 mA and 2e-3 × 1000 V; on the 1 V range the
            // voltage reading is expected to be 1.
            Assert.Equal(2e-3 * 1000, reading[1], 1e-6);
            Assert.Equal(1, driver.QueryCalibrationVoltageMeasurementReading());
        }

        [Fact]
        public void AnErrorInTheQueueTurnsIntoScpiErrorException()
        {
            var settings = new M91FastHallSettings();
            var driver = Connect(settings);
            Assert.False(driver.HasHighResistanceOptionInstalled);

            ((SimulatorSettings)settings.Interfaces[0]).SimulatedCommands["SYSTem:ERRor:ALL?"] = "-113,\"Undefined header\"";

            // The default settings' first interface is cast as the simulator, whose
            // SimulatedCommands now answers the error query with an error; the Write must then
            // throw with the error text, quotes removed.
            var error = Assert.Throws<ScpiErrorException>(() => driver.Write("BOGUS"));
            Assert.Contains("-113,Undefined header", error.Message);
        }

        [Fact]
        public void OnTheInstrumentAFourWireMeasurementSendsItsStartCommandAndReadsTheJsonResult()
        {
            var setup = FourWireMeasurementSetup.Create();
            setup.ContactPairExcitation = ContactPair.Create(1, 2);
            setup.ContactPairSense = ContactPair.Create(4, 3);
            setup.ExcitationValue = 1e-3;
            // The communicator answers identity, the RUNNing? poll as finished, the error query as
            // no error and the result query with the simulator's JSON, and anything else with an
            // empty string.
            var json = new FastHallSimulator().MeasureFourWireJson(new FourWireMeasurementSetup(setup));
            var instrument = new RecordingCommunicator(query =>
                query == "*IDN?" ? "PrisaDex,M91,0001,1.0.2020070100\n" :
                query.Contains("RUNNing?") ? "0" :
                query == "SYSTem:ERRor:ALL?" ? "0,\"No error\"" :
                query == "FWIRe:RESult:JSON:ALL?" ? json : string.Empty);
            var settings = new M91FastHallSettings { CurrentInterface = "TCP/IP" };
            settings.SupportedInterfaces.OfType<TcpipSocketSettings>().Single().IpAddress = "127.0.0.1";
            var driver = Connect(settings, instrument);

            var result = driver.MeasureFourWire(setup);

            var start = instrument.Sent.Single(c => c.StartsWith("FWIRe:STARt"));
            // The start command must match one built with the number ending the identity's version
            // field, list contacts 1,2,4,3 with current excitation and end with the parameter form
            // of 1/60; the result query is the last command besides error queries.
            Assert.Equal(setup.GenerateStartMeasurementCommand(2020070100), start);
            Assert.StartsWith("FWIRe:STARt 1,2,4,3,CURRent,", start);
            Assert.EndsWith("," + SpecialDouble.Create(1.0 / 60).ParameterValue, start);
            Assert.Equal("FWIRe:RESult:JSON:ALL?", instrument.Sent.Last(c => c != "SYSTem:ERRor:ALL?"));
            Assert.Equal(100 * Math.Log(2) / Math.PI, result.ResistanceAverageInOhms, 1e-3);
        }

        [Fact]
        public void SavedSettingsLoadWithTheirDefaultsRestoredAndEqual()
        {
            var saved = new M91FastHallSettings { CurrentInterface = null, OperationFrequency = OperationFrequency.Hz50 };
            saved.SupportedInterfaces.RemoveAll(i => i is GpibSettings);
            saved.SupportedInterfaces.OfType<SerialSettings>().Single().DisableTerminationSettingsChanges = false;
            var serializer = new DataContractSerializer(typeof(M91FastHallSettings));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, saved);
            stream.Position = 0;

            var loaded = (M91FastHallSettings)serializer.ReadObject(stream);

            var expected = new M91FastHallSettings { OperationFrequency = OperationFrequency.Hz50 };
            // Loading restores the dropped interfaces and the serial flag but keeps the 50 Hz
            // frequency; the copy must match too, and inequality with fresh defaults shows the
            // frequency counts in equality.
            Assert.Equal(expected, loaded);
            Assert.Equal(expected, loaded.Copy());
            Assert.NotEqual(new M91FastHallSettings(), loaded);
        }

        private M91FastHallDriver Connect(M91FastHallSettings settings = null, ICommunicator communicator = null)
        {
            var driver = new M91FastHallDriver(communicator, new NoLogger()) { Settings = settings ?? new M91FastHallSettings() };
            driver.AddToMonitorPane(monitorPane);
            driver.Connected = true;
            driver.SimulatedResistivityMeasurementTime = 0;
            return driver;
        }

        private static ContactCheckMeasurementSetup CurrentContactCheck(double current)
        {
            var setup = ContactCheckMeasurementSetup.Create();
            setup.ExcitationValueStart = -current;
            setup.ExcitationValueEnd = current;
            setup.ComplianceLimit = 10;
            setup.NumberOfPoints = SpecialInteger.Create(3);
            return setup;
        }

        private sealed class NoLogger : ILoggerFacade
        {
            public void Log(string message, Category category)
            {
            }
        }

        /// <summary>
        /// Records every write and query in order, answers queries through the given function and
        /// ignores the timeout overload's timeout.
        /// </summary>
        private sealed class RecordingCommunicator : ICommunicator
        {
            private readonly Func<string, string> answer;

            public RecordingCommunicator(Func<string, string> answer)
            {
                this.answer = answer;
            }

            public List<string> Sent { get; } = new List<string>();

            public void Write(string command) => Sent.Add(command);

            public string Query(string query)
            {
                Sent.Add(query);
                return answer(query);
            }

            public string Query(string query, int timeoutInMilliseconds) => Query(query);
        }
    }
}
