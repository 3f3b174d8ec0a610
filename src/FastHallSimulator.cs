/*
 * Simulates a Hall-effect measurement controller and a model sample. Each measurement computes its
 * readings from the sheet model: Transfer and TwoTerminal give resistances, and Excite adds
 * Gaussian noise. It then builds the project's result objects, and Run or Start waits out the
 * measurement time and stores the result as JSON per measurement kind. Only one measurement runs
 * at a time, because Begin and End flip the shared running kind under the sync lock; Start differs
 * from Run only in doing the wait and the storing on a background task. Some measurements build on
 * earlier ones: a linked resistivity reads the last contact-check setup, a linked FastHall reads
 * the last resistivity result, and the reversed-field DC Hall half needs the positive half kept in
 * dcHallRun and the waiting flag set. The calibration members stand apart, modelling a source that
 * drives a resistor in parallel with a capacitor, timed by a running clock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using Newtonsoft.Json;
using PrisaDex.MLInfrastructure.Types;
using MathNetStatistics = MathNet.Numerics.Statistics.Statistics;

namespace PrisaDex
{
    /// <summary>
    /// A simulated M91 FastHall controller with a simulated sample, used by
    /// <see cref="M91FastHallDriver"/> when the device settings select the "Simulator" interface.
    /// Every result is computed from the setup it is given and from the sample below: a sheet of
    /// the given sheet resistance, carrier type and sheet carrier density on contacts 1 to 4
    /// (van der Pauw) or 1 to 6 (Hall bar, current contacts 5 and 6), with contact resistances and
    /// white voltage noise. Results are the project's result classes as JSON, written with the
    /// same SpecialDouble/SpecialInteger converters the driver reads them with.
    /// </summary>
    public sealed class FastHallSimulator
    {
        /// <summary>The elementary charge in coulombs, as the project's Hall scripts use it.</summary>
        public const double ElementaryCharge = 1.60217662e-19;

        /// <summary>
        /// Fallbacks used through Value when a setup value is null or has no value; the blanking
        /// fallback is also what Resolve writes back into the echoed setups.
        /// </summary>
        private const double DefaultBlankingTimeInSeconds = 1e-3;
        private const double DefaultSamplingTimeInSeconds = 1.0 / 60.0;
        private const int DefaultMaximumNumberOfSamples = 10;
        private const double DefaultMinimumSnr = 100;
        /// <summary>
        /// ContactCheck enforces at least 2 points even when this fallback is overridden, since its
        /// sweep step divides by points − 1.
        /// </summary>
        private const int DefaultNumberOfPoints = 11;
        private const double DefaultMinimumRSquared = 0.99;
        /// <summary>
        /// Fallback limits for the contact-check optimization when its setup leaves them unset.
        /// </summary>
        private const double DefaultMaximumCurrentInAmps = 1e-3;
        private const double DefaultMaximumVoltageInVolts = 1.0;
        /// <summary>
        /// Relative tolerance for two flags: resistivity flags geometry A and B sheet values that
        /// differ by more than 10 % of the mean sheet value, and FastHall flags reciprocal readings
        /// whose sum exceeds 10 % of twice the Hall voltage.
        /// </summary>
        private const double InconsistencyLimit = 0.1;

        /// <summary>
        /// Shared by every serialization (Complete, Remember) and by the deserialization in
        /// GetFourWireMeasurementResults, so stored JSON is read back with the same special-value
        /// handling it was written with.
        /// </summary>
        private static readonly JsonConverter[] Converters = { new SpecialDoubleJsonConverter(), new SpecialIntegerJsonConverter() };
        /// <summary>
        /// Sorted ascending so Ranges.Resolve can take the first range at or above a reading, and
        /// Last() is the largest full scale, the default range and the default compliance in
        /// Excite; the calibration readings index these arrays by enum value.
        /// </summary>
        private static readonly double[] VoltageMeasureRanges = M91DesignResources.VoltageRangeChoices.Values.OrderBy(v => v).ToArray();
        private static readonly double[] CurrentMeasureRanges = M91DesignResources.CurrentRangeChoices.Values.OrderBy(v => v).ToArray();

        /// <summary>
        /// Guards running, results, dcHallWaiting, diagnosticsJson and the dcHallRun hand-off
        /// between the two DC Hall halves; Complete also runs the completion callbacks inside it.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Fixed seed, so a fresh instance given the same calls in the same order draws the same
        /// noise; Noise locks on this instance because System.Random must not be used from several
        /// threads at once.
        /// </summary>
        private readonly Random random = new Random(91);
        /// <summary>
        /// The latest JSON per kind; a new run of the same kind replaces it, a canceled run leaves
        /// the previous one, and Result throws while a kind has none.
        /// </summary>
        private readonly Dictionary<Kind, string> results = new Dictionary<Kind, string>();
        /// <summary>
        /// Started at construction; calibrationSourceOnSince is a reading of this clock, so the RC
        /// charge curve is timed from the last source configuration.
        /// </summary>
        private readonly Stopwatch calibrationClock = Stopwatch.StartNew();
        /// <summary>
        /// Kind.None while idle; Begin sets it and End clears it, so a measurement of any kind
        /// excludes every other.
        /// </summary>
        private Kind running;
        /// <summary>
        /// Set by DcHallPositiveFieldDone when the setup asks for field reversal and cleared by
        /// MeasureDcHallContinueJson; while it is true, running is already None, so other
        /// measurements can start in between.
        /// </summary>
        private bool dcHallWaiting;
        /// <summary>
        /// Written by Remember only when a contact-check result carries optimization diagnostics,
        /// so a later plain contact check leaves the previous optimization's diagnostics in place.
        /// </summary>
        private string diagnosticsJson;
        /// <summary>
        /// Setup of the last completed contact check, plain or optimized; a linked resistivity
        /// measurement copies its excitation from here.
        /// </summary>
        private ContactCheckMeasurementSetup lastContactCheckSetup;
        /// <summary>
        /// The last completed resistivity result; a linked FastHall measurement copies its
        /// excitation and sheet resistivity from here.
        /// </summary>
        private ResistivityMeasurementResult lastResistivity;
        /// <summary>
        /// The positive-field DC Hall readings kept for DcHallNegativeField; published under the
        /// lock at the end of DcHallPositiveField.
        /// </summary>
        private DcHallRun dcHallRun;
        /// <summary>
        /// Time the last sampled measurement took (samples × readings per sample × sampling time);
        /// Complete waits this long when a measurement is given no time, as the four-wire and plain
        /// contact-check entry points are.
        /// </summary>
        private double lastSamplingTimeInSeconds;
        /// <summary>
        /// At most one of the two source flags is true, since ConfigureCalibrationSource sets both
        /// from one call.
        /// </summary>
        private bool calibrationCurrentSource;
        private bool calibrationVoltageSource;
        private double calibrationAmplitude;
        private double calibrationCompliance;
        private double calibrationSourceOnSince;
        /// <summary>
        /// Readings are limited to these ranges until the range setters are called.
        /// </summary>
        private M91CurrentMeasureRange calibrationCurrentRange = M91CurrentMeasureRange._100mA;
        private M91VoltageMeasureRange calibrationVoltageRange = M91VoltageMeasureRange._10V;

        /// <summary>
        /// Identifies the measurement that owns running and keys results; a contact check and its
        /// optimization share ContactCheck, and both DC Hall halves share DcHall.
        /// </summary>
        private enum Kind
        {
            /// <summary>
            /// None means idle, including while a DC Hall measurement waits for field reversal.
            /// </summary>
            None,
            FourWire,
            ContactCheck,
            Resistivity,
            FastHall,
            DcHall
        }

        #region Simulated sample

        /// <summary>Sheet resistance of the sample in Ω/□.</summary>
        public double SheetResistanceInOhmsPerSquare { get; set; } = 100;

        /// <summary>Majority carrier type.</summary>
        public CarrierType CarrierType { get; set; } = CarrierType.N;

        /// <summary>Sheet density of the majority carriers in m⁻².</summary>
        public double SheetCarrierDensityPerMetersSquared { get; set; } = 1e17;

        /// <summary>Hall mobility, μ = 1/(e·n_s·R_s), in m²/(V·s).</summary>
        public double MobilityInMetersSquaredPerVoltSecond => 1 / (ElementaryCharge * SheetCarrierDensityPerMetersSquared * SheetResistanceInOhmsPerSquare);

        /// <summary>Sheet Hall coefficient R_Hs = ±1/(e·n_s) in m²/C, positive for p-type.</summary>
        public double SheetHallCoefficientInMetersSquaredPerCoulomb => (CarrierType == CarrierType.P ? 1 : -1) / (ElementaryCharge * SheetCarrierDensityPerMetersSquared);

        /// <summary>
        /// Van der Pauw geometry: R_A / R_s, where R_A is the resistance with the current along
        /// edge 1-2 or 3-4; ln 2 / π (a symmetric sample) by default. R_B follows from the van der
        /// Pauw equation exp(−πR_A/R_s) + exp(−πR_B/R_s) = 1.
        /// </summary>
        public double VanDerPauwResistanceARatio { get; set; } = Math.Log(2) / Math.PI;

        /// <summary>Hall bar width in meters.</summary>
        public double HallBarWidthInMeters { get; set; } = 1e-3;

        /// <summary>Distance between the arms of one side of the Hall bar in meters.</summary>
        public double HallBarArmSeparationInMeters { get; set; } = 4e-3;

        /// <summary>Resistance of contacts 1 to 6 in Ω.</summary>
        public double[] ContactResistancesInOhms { get; set; } = { 100, 120, 110, 130, 140, 150 };

        /// <summary>Capacitance of each contact in farads; sets the settling time the optimization finds.</summary>
        public double ContactCapacitanceInFarads { get; set; } = 1e-9;

        /// <summary>White voltage noise in V/√Hz; a reading sampled for t seconds has σ = noise/√t.</summary>
        public double VoltageNoiseInVoltsPerRootHertz { get; set; } = 20e-9;

        /// <summary>The load on the calibration source in Ω.</summary>
        public double CalibrationLoadResistanceInOhms { get; set; } = 1000;

        /// <summary>The capacitance across the calibration load in farads.</summary>
        public double CalibrationLoadCapacitanceInFarads { get; set; } = 1e-6;

        #endregion

        #region State

        /// <summary>True while any measurement runs (not while a DC Hall measurement waits).</summary>
        public bool MeasurementRunning => !Is(Kind.None);

        /// <summary>True while a four-wire measurement runs.</summary>
        public bool IsFourWireMeasurementRunning => Is(Kind.FourWire);

        /// <summary>True while a contact check, manual or optimized, runs.</summary>
        public bool IsContactCheckMeasurementRunning => Is(Kind.ContactCheck);

        /// <summary>True while a resistivity measurement runs.</summary>
        public bool IsResistivityMeasurementRunning => Is(Kind.Resistivity);

        /// <summary>True while a FastHall measurement runs.</summary>
        public bool IsFastHallMeasurementRunning => Is(Kind.FastHall);

        /// <summary>True while either half of a DC Hall measurement runs.</summary>
        public bool IsDcHallMeasurementRunning => Is(Kind.DcHall);

        /// <summary>True while a DC Hall measurement waits for the field to be reversed.</summary>
        public bool IsDcHallMeasurementWaiting
        {
            get
            {
                // Read under the lock because DcHallPositiveFieldDone sets the flag from the
                // background task when StartMeasureDcHall is used.
                lock (sync)
                {
                    return dcHallWaiting;
                }
            }
        }

        #endregion

        #region Four-wire

        /// <summary>Measures the four-wire resistance and returns the result as JSON.</summary>
        public string MeasureFourWireJson(FourWireMeasurementSetup setup)
        {
            // No time is given, so Complete waits the sampling time FourWire just recorded through
            // Sample, and CancellationToken.None means the wait cannot be cut short; three samples
            // with excitation reversal at 1/60 s take 3 × 2 / 60 = 0.1 s, a 100 ms wait.
            return Run(Kind.FourWire, null, CancellationToken.None, () => FourWire(setup));
        }

        /// <summary>Starts a four-wire measurement; it runs for its sampling time.</summary>
        public void StartMeasureFourWire(FourWireMeasurementSetup setup)
        {
            Start(Kind.FourWire, null, () => FourWire(setup));
        }

        /// <summary>The last four-wire result.</summary>
        public FourWireMeasurementResult GetFourWireMeasurementResults()
        {
            // Reads the stored JSON back with the converters it was written with; throws
            // InvalidOperationException while no four-wire measurement has completed.
            return MLInfrastructure.JsonSerializer<FourWireMeasurementResult>.CreateFromString(GetFourWireMeasurementResultsJson(), Converters);
        }

        /// <summary>The last four-wire result as JSON.</summary>
        public string GetFourWireMeasurementResultsJson() => Result(Kind.FourWire);

        #endregion

        #region Resistivity

        /// <summary>Measures the resistivity, taking <paramref name="timeInMilliseconds"/>, and returns the result as JSON.</summary>
        public string MeasureResistivityJson(ResistivityMeasurementSetup setup, CancellationToken token, int timeInMilliseconds)
        {
            // Remember keeps the result as lastResistivity, which a linked FastHall measurement
            // needs; a canceled run stores nothing and keeps the previous one.
            return Run(Kind.Resistivity, timeInMilliseconds, token, () => Resistivity(setup), Remember);
        }

        /// <summary>Starts a resistivity measurement that takes <paramref name="timeInMilliseconds"/>.</summary>
        public void StartMeasureResistivity(ResistivityMeasurementSetup setup, int timeInMilliseconds)
        {
            // Resistivity runs on the caller's thread, so a linked setup without a completed
            // contact check throws here; only the wait and the storing go to the background.
            Start(Kind.Resistivity, timeInMilliseconds, () => Resistivity(setup), Remember);
        }

        /// <summary>The last resistivity result as JSON.</summary>
        public string GetResistivityMeasurementResultsJson() => Result(Kind.Resistivity);

        #endregion

        #region Contact check

        /// <summary>
        /// Measures the IV curve of each contact pair and returns the result as JSON; the flags
        /// mark every point as in compliance or overloaded.
        /// </summary>
        public string MeasureContactCheckJson(ContactCheckMeasurementSetup setup, bool inCompliance, bool voltageOverload, bool currentOverload)
        {
            // The wait is the sweep time ContactCheck records, pairs × points × sampling time: 6
            // pairs of 11 points at 1/60 s give 66 / 60 s, a 1100 ms wait. Remember stores the
            // setup for a linked resistivity measurement.
            return Run(Kind.ContactCheck, null, CancellationToken.None, () => ContactCheck(setup, null, null, inCompliance, voltageOverload, currentOverload), Remember);
        }

        /// <summary>Starts a contact check that takes <paramref name="timeInMilliseconds"/>.</summary>
        public void StartMeasureContactCheck(ContactCheckMeasurementSetup setup, int timeInMilliseconds)
        {
            // The forced compliance and overload flags are false here, so the points carry only
            // what Excite finds.
            Start(Kind.ContactCheck, timeInMilliseconds, () => ContactCheck(setup, null, null, false, false, false), Remember);
        }

        /// <summary>
        /// Finds the excitation for the contact check within the setup's limits, runs the contact
        /// check with it, and returns the result, with its diagnostics, as JSON.
        /// </summary>
        public string MeasureContactCheckOptimizationJson(ContactCheckOptimizationMeasurementSetup setup, CancellationToken token, int timeInMilliseconds, bool inCompliance, bool voltageOverload, bool currentOverload)
        {
            // Optimize returns a result holding diagnostics, so Remember also replaces the
            // diagnostics JSON, and the setup a linked resistivity measurement will copy is the
            // generated one.
            return Run(Kind.ContactCheck, timeInMilliseconds, token, () => Optimize(setup, inCompliance, voltageOverload, currentOverload), Remember);
        }

        /// <summary>Starts a contact-check optimization that takes <paramref name="timeInMilliseconds"/>.</summary>
        public void StartMeasureContactCheckOptimization(ContactCheckOptimizationMeasurementSetup setup, int timeInMilliseconds)
        {
            Start(Kind.ContactCheck, timeInMilliseconds, () => Optimize(setup, false, false, false), Remember);
        }

        /// <summary>The last contact-check result as JSON.</summary>
        public string GetContactCheckMeasurementResultsJson() => Result(Kind.ContactCheck);

        /// <summary>The diagnostics of the last contact-check optimization as JSON.</summary>
        public string GetContactCheckDiagnosticResultsJson()
        {
            lock (sync)
            {
                // Throws until an optimization has completed; a canceled optimization leaves the
                // previous diagnostics.
                return diagnosticsJson ?? throw new InvalidOperationException("No contact-check optimization has been run.");
            }
        }

        #endregion

        #region FastHall

        /// <summary>Measures FastHall, taking <paramref name="timeInMilliseconds"/>, and returns the result as JSON.</summary>
        public string MeasureFastHallJson(FastHallMeasurementSetup setup, CancellationToken token, int timeInMilliseconds)
        {
            // A FastHall setup linked to a missing resistivity result throws from the measurement
            // step before any wait, and Run's finally still clears running.
            return Run(Kind.FastHall, timeInMilliseconds, token, () => FastHall(setup));
        }

        /// <summary>Starts a FastHall measurement that takes <paramref name="timeInMilliseconds"/>.</summary>
        public void StartMeasureFastHall(FastHallMeasurementSetup setup, int timeInMilliseconds)
        {
            Start(Kind.FastHall, timeInMilliseconds, () => FastHall(setup));
        }

        /// <summary>The last FastHall result as JSON.</summary>
        public string GetFastHallMeasurementResultsJson() => Result(Kind.FastHall);

        #endregion

        #region DC Hall

        /// <summary>
        /// Measures DC Hall at the setup's (positive) field, taking
        /// <paramref name="timeInMilliseconds"/>. With field reversal the measurement then waits
        /// until <see cref="MeasureDcHallContinueJson"/> measures at the reversed field.
        /// </summary>
        public void MeasureDcHall(DcHallMeasurementSetup setup, CancellationToken token, int timeInMilliseconds)
        {
            // Only the positive-field half runs here, and its JSON is not returned; it is stored
            // as the DC Hall result, and DcHallPositiveFieldDone, called inside the same lock,
            // raises the waiting flag when the setup asks for field reversal.
            Run(Kind.DcHall, timeInMilliseconds, token, () => DcHallPositiveField(setup), DcHallPositiveFieldDone);
        }

        /// <summary>Starts the positive-field half of a DC Hall measurement that takes <paramref name="timeInMilliseconds"/>.</summary>
        public void StartMeasureDcHall(DcHallMeasurementSetup setup, int timeInMilliseconds)
        {
            Start(Kind.DcHall, timeInMilliseconds, () => DcHallPositiveField(setup), DcHallPositiveFieldDone);
        }

        /// <summary>
        /// Measures the reversed-field half of the waiting DC Hall measurement, taking
        /// <paramref name="timeInMilliseconds"/>, and returns the complete result as JSON.
        /// </summary>
        public string MeasureDcHallContinueJson(CancellationToken token, int timeInMilliseconds)
        {
            lock (sync)
            {
                // The flag is set only after a positive half with field reversal, so this refuses
                // to continue anything else.
                if (!dcHallWaiting)
                {
                    throw new InvalidOperationException("No DC Hall measurement is waiting for field reversal.");
                }

                // Cleared under the lock before the run, so a second concurrent call finds it
                // false and throws instead of measuring the same run twice.
                dcHallWaiting = false;
            }

            // DcHallNegativeField completes the run left by the positive half, and the combined
            // result replaces the positive-only JSON stored for DcHall.
            return Run(Kind.DcHall, timeInMilliseconds, token, DcHallNegativeField);
        }

        /// <summary>The last DC Hall result as JSON; while waiting, the positive-field result.</summary>
        public string GetDcHallMeasurementResultsJson() => Result(Kind.DcHall);

        #endregion

        #region Calibration

        /// <summary>The current through the calibration load in A, limited to the current measurement range.</summary>
        public double CalibrationCurrentMeasurementReading => Limit(CalibrationReading().Current, CurrentMeasureRanges[(int)calibrationCurrentRange]);

        /// <summary>The voltage across the calibration load in V, limited to the voltage measurement range.</summary>
        public double CalibrationVoltageMeasurementReading => Limit(CalibrationReading().Voltage, VoltageMeasureRanges[(int)calibrationVoltageRange]);

        /// <summary>Sets the current measurement range of the calibration readings.</summary>
        public M91CurrentMeasureRange CalibrationCurrentMeasurementRange
        {
            // Write-only; the next CalibrationCurrentMeasurementReading clips the current to the
            // entry at this enum value's index in the sorted CurrentMeasureRanges.
            set => calibrationCurrentRange = value;
        }

        /// <summary>Sets the voltage measurement range of the calibration readings.</summary>
        public M91VoltageMeasureRange CalibrationVoltageMeasurementRange
        {
            // Write-only; the next CalibrationVoltageMeasurementReading clips the voltage to the
            // entry at this enum value's index in the sorted VoltageMeasureRanges.
            set => calibrationVoltageRange = value;
        }

        /// <summary>Switches the calibration current source on (into the calibration load) or off.</summary>
        public void CalibrationConfigureCurrentSource(bool enabled, M91CurrentSourceRange range, double amplitude, double complianceVoltage)
        {
            // The amplitude is clipped in magnitude to the range's full scale and keeps its sign:
            // with a full scale of 1e-3, −5e-3 becomes −1e-3.
            ConfigureCalibrationSource(enabled, false, Limit(amplitude, M91FastHallDriver.CurrentRanges[(int)range]), complianceVoltage);
        }

        /// <summary>Switches the calibration voltage source on (across the calibration load) or off.</summary>
        public void CalibrationConfigureVoltageSource(bool enabled, M91VoltageSourceRange range, double amplitude, double complianceCurrent)
        {
            // Configuring either source switches the other one off, since
            // ConfigureCalibrationSource derives both flags from this one call.
            ConfigureCalibrationSource(enabled, true, Limit(amplitude, M91FastHallDriver.VoltageRanges[(int)range]), complianceCurrent);
        }

        private void ConfigureCalibrationSource(bool enabled, bool voltage, double amplitude, double compliance)
        {
            // Disabling either source turns both off; when enabled, voltage picks which one is on.
            calibrationCurrentSource = enabled && !voltage;
            calibrationVoltageSource = enabled && voltage;
            calibrationAmplitude = amplitude;
            calibrationCompliance = compliance;
            // Every call restarts the charge timing, even with an unchanged amplitude, so a
            // current source's voltage ramps up again from zero.
            calibrationSourceOnSince = calibrationClock.Elapsed.TotalSeconds;
        }

        /// <summary>
        /// The load is R parallel to C: a current source charges it with τ = RC up to I·R (or the
        /// compliance voltage); a voltage source drives V/R (or the compliance current).
        /// </summary>
        private (double Current, double Voltage) CalibrationReading()
        {
            var load = CalibrationLoadResistanceInOhms;
            if (calibrationCurrentSource)
            {
                // The final voltage is I·R clipped to the compliance: 1 mA into 1000 Ω gives 1 V,
                // and a 0.5 V compliance clips it to 0.5 V; a compliance of zero or below leaves
                // it unclipped.
                var settled = Limit(calibrationAmplitude * load, calibrationCompliance);
                var t = calibrationClock.Elapsed.TotalSeconds - calibrationSourceOnSince;
                // The current reported is the settled value while the voltage follows the RC
                // charge: with τ = 1000 Ω × 1 µF = 1 ms, the voltage 1 ms after switching on is 1
                // V × (1 − e⁻¹) ≈ 0.632 V.
                return (settled / load, settled * (1 - Math.Exp(-t / (load * CalibrationLoadCapacitanceInFarads))));
            }

            if (calibrationVoltageSource)
            {
                // A voltage source settles at once: 5 V into 1000 Ω drives 5 mA, a 1 mA compliance
                // clips that to 1 mA, and the voltage reported drops to 1 mA × 1000 Ω = 1 V.
                var current = Limit(calibrationAmplitude / load, calibrationCompliance);
                return (current, current * load);
            }

            // With both sources off, both readings are zero.
            return (0, 0);
        }

        #endregion

        #region Running measurements

        private bool Is(Kind kind)
        {
            lock (sync)
            {
                return running == kind;
            }
        }

        private void Begin(Kind kind)
        {
            lock (sync)
            {
                // Any running measurement blocks a new one, whatever its kind; the check and the
                // assignment share the lock, so two callers cannot both pass.
                if (running != Kind.None)
                {
                    throw new InvalidOperationException($"A {running} measurement is already running.");
                }

                running = kind;
            }
        }

        private void End()
        {
            lock (sync)
            {
                // Clears whatever kind is running; each successful Begin is paired with exactly
                // one End.
                running = Kind.None;
            }
        }

        /// <summary>
        /// Runs a measurement: computes its result, waits for the measurement time (without a
        /// time: the sampling time the result took), then stores the result as JSON.
        /// </summary>
        private string Run(Kind kind, int? timeInMilliseconds, CancellationToken token, Func<MeasurementResultBase> measure, Action<MeasurementResultBase> completed = null)
        {
            // Begin comes first so the measurement step already counts as running and a concurrent
            // caller is rejected.
            Begin(kind);
            try
            {
                // The whole result is computed before the wait; the wait only sets how long the
                // call takes and whether it is canceled before storing.
                return Complete(kind, measure(), timeInMilliseconds, token, completed);
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so a failing measurement cannot
                // leave the simulator busy.
                End();
            }
        }

        /// <summary>Like <see cref="Run"/>, but the waiting and storing go on in the background.</summary>
        private void Start(Kind kind, int? timeInMilliseconds, Func<MeasurementResultBase> measure, Action<MeasurementResultBase> completed = null)
        {
            Begin(kind);
            MeasurementResultBase result;
            try
            {
                // Measured on the caller's thread, so setup errors such as a missing link reach
                // the caller rather than the background task.
                result = measure();
            }
            catch
            {
                // Without this release, a failed measurement step would leave running set with no
                // task to clear it.
                End();
                throw;
            }

            // Not awaited: the call returns while the task waits and stores, and the running
            // properties stay true until the task's End.
            Task.Run(() =>
            {
                try
                {
                    // The background wait cannot be canceled, since it is given
                    // CancellationToken.None.
                    Complete(kind, result, timeInMilliseconds, CancellationToken.None, completed);
                }
                finally
                {
                    End();
                }
            });
        }

        private string Complete(Kind kind, MeasurementResultBase result, int? timeInMilliseconds, CancellationToken token, Action<MeasurementResultBase> completed)
        {
            // Without a time, the wait is the sampling time the measurement step just recorded,
            // truncated to whole milliseconds: 0.1 s becomes 100 ms.
            var milliseconds = timeInMilliseconds ?? (int)(1000 * lastSamplingTimeInSeconds);
            if (milliseconds > 0)
            {
                // Waiting on the token's handle returns early once the token is canceled, so
                // cancellation does not sit out the full time.
                token.WaitHandle.WaitOne(milliseconds);
            }

            // Checked after the wait and before storing, so a canceled measurement throws
            // OperationCanceledException and keeps the previous stored result and linked state.
            token.ThrowIfCancellationRequested();
            // Stop is called after the wait and before serialization, so the JSON reflects the
            // result as it stands after Stop.
            result.Stop();
            var json = JsonConvert.SerializeObject(result, Converters);
            lock (sync)
            {
                // Storing the JSON and running the callback under one lock lets readers see the
                // new result together with the state the callback updates, such as lastResistivity
                // or the DC Hall waiting flag.
                results[kind] = json;
                completed?.Invoke(result);
            }

            return json;
        }

        private string Result(Kind kind)
        {
            lock (sync)
            {
                // Throws InvalidOperationException naming the kind until a measurement of that
                // kind has completed.
                return results.TryGetValue(kind, out var json) ? json : throw new InvalidOperationException($"No {kind} measurement has been run.");
            }
        }

        private void Remember(MeasurementResultBase result)
        {
            // Only resistivity and contact-check results update linked state; those entry points
            // are the only ones that pass this callback.
            if (result is ResistivityMeasurementResult resistivity)
            {
                lastResistivity = resistivity;
            }
            else if (result is ContactCheckMeasurementResult contactCheck)
            {
                // Kept for plain and optimized checks alike, so a linked resistivity measurement
                // follows whichever completed last.
                lastContactCheckSetup = contactCheck.Setup;
                if (contactCheck.OptimizationDiagnostics != null)
                {
                    // Serialized here, under Complete's lock, so
                    // GetContactCheckDiagnosticResultsJson hands out a string rather than a live
                    // object.
                    diagnosticsJson = JsonConvert.SerializeObject(contactCheck.OptimizationDiagnostics, Converters);
                }
            }
        }

        #endregion

        #region Sample physics

        /// <summary>
        /// The four-terminal resistance V(k) − V(l) over the current from i to j at the given
        /// field: van der Pauw configurations on contacts 1 to 4 (R_A for current along edge 1-2 or
        /// 3-4, R_B along 2-3 or 4-1, Hall configurations for current across a diagonal), Hall bar
        /// configurations for current between 5 and 6; 0 for other configurations.
        /// </summary>
        private double Transfer(int i, int j, int k, int l, double fieldInTesla)
        {
            // The Hall part is R_Hs·B, so every Hall configuration reads zero at zero field, and
            // its sign follows the carrier type: negative for n-type at positive field.
            var hall = SheetHallCoefficientInMetersSquaredPerCoulomb * fieldInTesla;
            if (i >= 5 && j >= 5)
            {
                // Current from 6 to 5 reverses every reading of the Hall bar.
                var direction = i == 5 ? 1 : -1;
                var sides = new[] { (1, 4), (2, 3), (1, 2), (4, 3) };
                // Sense pairs 1-4 and 2-3 lie along a side of the bar and read the longitudinal
                // resistance; pairs 1-2 and 4-3 lie across it and read the Hall part. A pair given
                // in the opposite order flips the sign.
                var side = Array.IndexOf(sides, (k, l));
                var reversed = Array.IndexOf(sides, (l, k));
                // The longitudinal value is R_s·L/W, 100 × 4e-3 / 1e-3 = 400 Ω with the defaults;
                // when neither order of the sense pair is listed, the next line returns 0 and this
                // value goes unused.
                var value = Math.Max(side, reversed) < 2 ? SheetResistanceInOhmsPerSquare * HallBarArmSeparationInMeters / HallBarWidthInMeters : hall;
                return side < 0 && reversed < 0 ? 0 : direction * (side >= 0 ? 1 : -1) * value;
            }

            // Repeated contacts, contacts above 4, or a Hall bar current contact mixed with a van
            // der Pauw one all read 0.
            if (new[] { i, j, k, l }.Distinct().Count() != 4 || Math.Max(Math.Max(i, j), Math.Max(k, l)) > 4)
            {
                return 0;
            }

            // An even sum means current across a diagonal, 1-3 or 2-4, so only the Hall part
            // remains; it is positive when the first sense contact follows i around the square:
            // 1,3,2,4 gives +R_Hs·B, while 2,4,1,3 gives −R_Hs·B.
            if ((i + j) % 2 == 0)
            {
                return (k == Next(i) ? 1 : -1) * hall;
            }

            // An odd sum means current along an edge: 1-2 and 3-4 give R_A, 2-3 and 1-4 give R_B.
            var edgeA = Math.Min(i, j) == 1 && Math.Max(i, j) == 2 || Math.Min(i, j) == 3;
            var resistanceA = VanDerPauwResistanceARatio * SheetResistanceInOhmsPerSquare;
            // R_B solves the van der Pauw equation for the given R_A; with the default ratio ln 2
            // / π, e^(−ln 2) = 0.5, so R_B = R_A ≈ 0.2206 × R_s, 22.06 Ω at 100 Ω/□.
            var resistanceB = -SheetResistanceInOhmsPerSquare / Math.PI * Math.Log(1 - Math.Exp(-Math.PI * VanDerPauwResistanceARatio));
            // The sign is positive when the first sense contact neighbours the current's source
            // contact: R2134, R3241, R4312 and R1423 all read positive.
            return (AdjacentTo(k, i) ? 1 : -1) * (edgeA ? resistanceA : resistanceB);

            // Next steps 1→2→3→4→1 and Previous steps 1→4→3→2→1 around the square.
            int Next(int contact) => contact % 4 + 1;
            int Previous(int contact) => (contact + 2) % 4 + 1;
            bool AdjacentTo(int a, int b) => a == Next(b) || a == Previous(b);
        }

        /// <summary>Two-terminal resistance between two contacts: both contact resistances and the sheet between them.</summary>
        private double TwoTerminal(int a, int b)
        {
            // Between the Hall bar's current contacts the sheet adds 2·L/W squares, 8 × 100 = 800
            // Ω with the defaults; any other pair adds one square. Contact numbers are 1-based
            // indices into ContactResistancesInOhms.
            var sheet = a >= 5 && b >= 5 ? 2 * HallBarArmSeparationInMeters / HallBarWidthInMeters : 1;
            // Contacts 1 and 2 give 100 + 120 + 100 = 320 Ω; contacts 5 and 6 give 140 + 150 + 800
            // = 1090 Ω.
            return ContactResistancesInOhms[a - 1] + ContactResistancesInOhms[b - 1] + sheet * SheetResistanceInOhmsPerSquare;
        }

        /// <summary>
        /// One reading: the source drives <paramref name="value"/> (A or V) from contact i to j,
        /// limited by the compliance; the voltage between k and l is read with noise.
        /// </summary>
        private VoltageCurrent Excite(ExcitationType type, double value, int[] contacts, double fieldInTesla, double compliance, Ranges ranges)
        {
            // The source always drives from contacts[0] to contacts[1], so compliance is judged on
            // their two-terminal resistance, even for four-terminal readings.
            var path = TwoTerminal(contacts[0], contacts[1]);
            var current = type == ExcitationType.Current ? value : value / path;
            // A compliance of zero or below falls back to the largest range of the other quantity:
            // the largest voltage range for a current source, the largest current range for a
            // voltage source.
            var limit = compliance > 0 ? compliance : type == ExcitationType.Current ? VoltageMeasureRanges.Last() : CurrentMeasureRanges.Last();
            // For example, 10 mA into 320 Ω needs 3.2 V; with a 1 V compliance the current is cut
            // to 1 V / 320 Ω = 3.125 mA and the reading is flagged in compliance. The clamp keeps
            // the sign of the set value.
            var inCompliance = type == ExcitationType.Current ? Math.Abs(current * path) > limit : Math.Abs(current) > limit;
            if (inCompliance)
            {
                current = type == ExcitationType.Current ? Math.Sign(current) * limit / path : Math.Sign(current) * limit;
            }

            // Two contacts read the two-terminal voltage across the source itself; four contacts
            // read the four-terminal transfer resistance at the given field.
            var transfer = contacts.Length == 2 ? path : Transfer(contacts[0], contacts[1], contacts[2], contacts[3], fieldInTesla);
            var voltage = current * transfer + Noise(ranges.SamplingTime);
            // Overload compares the reading, noise included, with the setup's full scales; the
            // reading itself is not clipped.
            return new VoltageCurrent(voltage, current, inCompliance, Math.Abs(voltage) > ranges.Voltage, Math.Abs(current) > ranges.Current);
        }

        private double Noise(double samplingTimeInSeconds)
        {
            lock (random)
            {
                // σ = noise / √t: the default 20 nV/√Hz sampled for 1/60 s gives about 155 nV.
                return Normal.Sample(random, 0, VoltageNoiseInVoltsPerRootHertz / Math.Sqrt(samplingTimeInSeconds));
            }
        }

        /// <summary>Takes samples until their SNR reaches the minimum (from the second sample on) or the maximum count is reached.</summary>
        private List<T> Sample<T>(SpecialInteger maximumNumberOfSamples, SpecialDouble minimumSnr, double samplingTime, int readingsPerSample, Func<T> measure, Func<T, double> value)
        {
            // At least one sample is always taken, even when the setup asks for zero or a negative
            // count.
            var count = Math.Max(1, Value(maximumNumberOfSamples, DefaultMaximumNumberOfSamples));
            // A minimum SNR equal to SpecialDouble.Infinity can never be met, so every sample up
            // to the maximum count is taken; FourWire passes it when no minimum resistance SNR is
            // set.
            var snr = minimumSnr != null && minimumSnr.Equals(SpecialDouble.Infinity) ? double.PositiveInfinity : Value(minimumSnr, DefaultMinimumSnr);
            var samples = new List<T>();
            // The SNR test starts at the second sample, since one value has no spread; with the
            // defaults the loop stops after 10 samples or once |mean / standard error| reaches
            // 100. A negative mean counts by its magnitude.
            do
            {
                samples.Add(measure());
            }
            while (samples.Count < count && (samples.Count < 2 || Math.Abs(Statistics(samples.Select(value)).Snr) < snr));

            // Recorded for Complete's default wait: 4 samples of 8 readings at 1/60 s give 32 / 60
            // ≈ 0.53 s.
            lastSamplingTimeInSeconds = samples.Count * readingsPerSample * samplingTime;
            return samples;
        }

        #endregion

        #region Measurements

        private FourWireMeasurementResult FourWire(FourWireMeasurementSetup setup)
        {
            // The echo starts as a copy of the setup and has its defaulted and automatic values
            // filled in after sampling, so the result reports what was used.
            var echo = new FourWireMeasurementSetup(setup);
            var result = new FourWireMeasurementResult(echo);
            result.Start();
            var ranges = new Ranges(setup.ExcitationType, setup.MeasurementRange, setup.ExcitationMeasurementRange, setup.SamplingTimeInSeconds);
            var contacts = new[] { setup.ContactPairExcitation.Point1, setup.ContactPairExcitation.Point2, setup.ContactPairSense.Point1, setup.ContactPairSense.Point2 };
            var polarities = setup.UseExcitationReversal ? new[] { 1, -1 } : new[] { 1 };
            // Without a minimum resistance SNR the four-wire measurement takes its full sample
            // count; each sample counts polarities.Length readings toward the sampling time.
            var samples = Sample(setup.MaximumNumberOfSamples, setup.MinimumResistanceSnr ?? SpecialDouble.Infinity, ranges.SamplingTime, polarities.Length, () =>
            {
                // Four-wire readings are always taken at zero field.
                var readings = polarities.Select(p => Excite(setup.ExcitationType, p * setup.ExcitationValue, contacts, 0, setup.ComplianceLimit, ranges)).ToList();
                var excitations = readings.Select((r, n) => new FourWireMeasurementExcitation(r.VoltageInVolts, null, r.CurrentInAmps, r.InCompliance, r.VoltageOverload, r.CurrentOverload, polarities[n] * setup.ExcitationValue)).ToList();
                var voltage = readings.Select((r, n) => polarities[n] * r.VoltageInVolts).Average();
                var current = readings.Select((r, n) => polarities[n] * r.CurrentInAmps).Average();
                // The sample resistance is the averaged voltage over the averaged current; any
                // reading in compliance or overloaded flags the whole sample.
                return new FourWireMeasurementSample(voltage, null, current, voltage / current, readings.Any(r => r.InCompliance), readings.Any(r => r.VoltageOverload), readings.Any(r => r.CurrentOverload), excitations);
            }, s => s.ResistanceInOhms);

            result.FourWireMeasurementSamples.AddRange(samples);
            result.CalculateStatisticalResults();
            // Filled only after sampling; the measurement range is chosen from every excitation
            // reading when the setup left it on automatic.
            echo.MaximumNumberOfSamples = SpecialInteger.Create(Value(setup.MaximumNumberOfSamples, DefaultMaximumNumberOfSamples));
            echo.BlankingTimeInSeconds = Resolve(setup.BlankingTimeInSeconds);
            echo.MeasurementRange = ranges.Resolve(setup.MeasurementRange, samples.SelectMany(s => s.Excitations).Select(e => new VoltageCurrent(e.VoltageInVolts, e.CurrentInAmps)), true);
            return result;
        }

        private ContactCheckMeasurementResult ContactCheck(ContactCheckMeasurementSetup setup, ContactCheckOptimizationMeasurementSetup optimization, ContactCheckDiagnosticResults diagnostics, bool inCompliance, bool voltageOverload, bool currentOverload)
        {
            // At least 2 points, since the sweep step below divides by points − 1.
            var points = Math.Max(2, Value(setup.NumberOfPoints, DefaultNumberOfPoints));
            var minimumRSquared = Value(setup.MinimumRSquared, DefaultMinimumRSquared);
            var ranges = new Ranges(setup.ExcitationType, setup.MeasurementRange, setup.VoltageExcitationMeasurementRange, setup.SamplingTimeInSeconds);
            var pairs = new List<ContactPairData>();
            // One IV curve per contact pair in the list for the sample type, each name being two
            // contact numbers joined by a dash.
            foreach (var name in ContactCheckMeasurementResult.BuildContactList(setup.SampleType))
            {
                var pair = Pair(name);
                var curve = Enumerable.Range(0, points).Select(n =>
                {
                    // Linear sweep from start to end inclusive: −1 mA to 1 mA over 11 points steps
                    // by 0.2 mA and passes through zero at n = 5.
                    var source = setup.ExcitationValueStart + (setup.ExcitationValueEnd - setup.ExcitationValueStart) * n / (points - 1);
                    var r = Excite(setup.ExcitationType, source, new[] { pair.Point1, pair.Point2 }, 0, setup.ComplianceLimit, ranges);
                    // Each point's resistance is the two-terminal voltage over the measured
                    // current, and the caller's flags are ORed into every point.
                    return new IvCurvePoint(source, r.VoltageInVolts / r.CurrentInAmps, r.VoltageInVolts, r.CurrentInAmps, r.InCompliance || inCompliance, r.VoltageOverload || voltageOverload, r.CurrentOverload || currentOverload);
                }).ToList();

                // The fit is measured = Slope·force + Offset, the force being I (current
                // excitation) or V (voltage excitation).
                var force = curve.Select(p => setup.ExcitationType == ExcitationType.Current ? p.CurrentInAmps : p.VoltageInVolts).ToArray();
                var measured = curve.Select(p => setup.ExcitationType == ExcitationType.Current ? p.VoltageInVolts : p.CurrentInAmps).ToArray();
                // Fit.Line gives the intercept, then the slope; in current mode the slope is the
                // pair's two-terminal resistance (about 320 Ω for contacts 1-2 with the defaults),
                // and in voltage mode it is the inverse.
                var (offset, slope) = Fit.Line(force, measured);
                // R² of the fitted line against the measured values; the pair passes when it
                // reaches the minimum, 0.99 by default.
                var rSquared = GoodnessOfFit.RSquared(force.Select(x => offset + slope * x), measured);
                pairs.Add(new ContactPairData(pair, offset, slope, rSquared, rSquared >= minimumRSquared, curve));
            }

            // Recorded for Complete's default wait when the contact check is given no time.
            lastSamplingTimeInSeconds = pairs.Count * points * ranges.SamplingTime;
            // The echo reports the points and minimum R² actually used, the blanking time with its
            // default, and the automatic measurement range chosen from every IV point.
            var echo = new ContactCheckMeasurementSetup(setup)
            {
                NumberOfPoints = SpecialInteger.Create(points),
                MinimumRSquared = SpecialDouble.Create(minimumRSquared),
                BlankingTimeInSeconds = Resolve(setup.BlankingTimeInSeconds),
                MeasurementRange = ranges.Resolve(setup.MeasurementRange, pairs.SelectMany(p => p.IvCurvePoints).Select(p => new VoltageCurrent(p.VoltageInVolts, p.CurrentInAmps)), true),
            };
            // Each flag is true when any pair has it; Optimize also passes null optimization and
            // diagnostics here and wraps this result in its own.
            return new ContactCheckMeasurementResult(echo, optimization, diagnostics, pairs, pairs.Any(p => p.InCompliance), pairs.Any(p => p.VoltageOverload), pairs.Any(p => p.CurrentOverload), DateTime.Now, DateTime.Now, 0);
        }

        /// <summary>
        /// Current excitation when the highest two-terminal resistance times the maximum current
        /// stays within the maximum voltage, voltage excitation otherwise; the blanking time allows
        /// five RC time constants of the worst contact pair.
        /// </summary>
        private ContactCheckMeasurementResult Optimize(ContactCheckOptimizationMeasurementSetup setup, bool inCompliance, bool voltageOverload, bool currentOverload)
        {
            var maximumCurrent = Value(setup.MaxCurrentInAmps, DefaultMaximumCurrentInAmps);
            var maximumVoltage = Value(setup.MaxVoltageInVolts, DefaultMaximumVoltageInVolts);
            // The worst pair always comes from the van der Pauw contact list, whatever sample the
            // optimization setup describes; if that list holds pair 2-4, its two-terminal
            // resistance is 120 + 130 + 100 = 350 Ω with the defaults.
            var highest = ContactCheckMeasurementResult.BuildContactList(SampleType.VanDerPauw).Select(Pair).Max(p => TwoTerminal(p.Point1, p.Point2));
            // Current mode is chosen when full current through the worst pair stays within the
            // voltage limit: 350 Ω × 1 mA = 0.35 V ≤ 1 V selects a −1 mA to 1 mA sweep with a 1 V
            // compliance.
            var currentMode = highest * maximumCurrent <= maximumVoltage;
            // Five RC time constants of the worst pair, but never less than 1 ms: 5 × 350 Ω × 1 nF
            // = 1.75 µs, so 1 ms is used.
            var blanking = Math.Max(DefaultBlankingTimeInSeconds, 5 * highest * ContactCapacitanceInFarads);
            var optimized = new ContactCheckMeasurementSetup(SampleType.VanDerPauw)
            {
                ExcitationType = currentMode ? ExcitationType.Current : ExcitationType.Voltage,
                ExcitationValueStart = currentMode ? -maximumCurrent : -maximumVoltage,
                ExcitationValueEnd = currentMode ? maximumCurrent : maximumVoltage,
                ComplianceLimit = currentMode ? maximumVoltage : maximumCurrent,
                NumberOfPoints = setup.NumberOfPoints,
                MinimumRSquared = setup.MinimumRSquared,
                BlankingTimeInSeconds = SpecialDouble.Create(blanking),
                SamplingTimeInSeconds = SpecialDouble.Create(setup.SamplingTimeInSeconds),
            };
            var check = ContactCheck(optimized, null, null, inCompliance, voltageOverload, currentOverload);
            // A pair succeeds only when its fit passes and it never hit compliance; the
            // optimization succeeds when every pair does.
            var perPair = check.ContactPairIvResults.Select(p => new ContactCheckOptimizationSetupGenerationResult(check.Setup, p.ContactPair, p.InCompliance, p.RSquared, p.Offset, p.Slope, p.RSquaredPass, p.IvCurvePoints, 1, p.RSquaredPass && !p.InCompliance)).ToList();
            // The blanking-time data are the last point of each curve, the end of the sweep at
            // full excitation.
            var atFullExcitation = check.ContactPairIvResults.Select(p => p.IvCurvePoints.Last()).Select(p => new VoltageCurrentBlankingTimeData(p.VoltageInVolts, p.CurrentInAmps, p.ResistanceInOhms, p.InCompliance, p.VoltageOverload, p.CurrentOverload)).ToList();
            var diagnostics = new ContactCheckDiagnosticResults(check.Setup, new BlankingTimeCalculationResult(SpecialDouble.Create(blanking), atFullExcitation), perPair, perPair.All(p => p.Success));
            // The optimization setup and diagnostics are attached so Remember stores the
            // diagnostics JSON along with the generated setup.
            return new ContactCheckMeasurementResult(check.Setup, setup, diagnostics, check.ContactPairIvResults, check.InCompliance, check.VoltageOverload, check.CurrentOverload, DateTime.Now, DateTime.Now, 0);
        }

        private ResistivityMeasurementResult Resistivity(ResistivityMeasurementSetup setup)
        {
            var echo = new ResistivityMeasurementSetup(setup);
            // Linking replaces the excitation with the last contact check's: its type, the
            // magnitude of its sweep end, its range, its compliance and its blanking time. Without
            // a completed contact check this throws before anything is measured.
            if (setup.LinkToLastContactCheck)
            {
                var check = lastContactCheckSetup ?? throw new InvalidOperationException("There is no contact check to link the resistivity measurement to.");
                echo.ExcitationType = check.ExcitationType;
                echo.ExcitationValue = Math.Abs(check.ExcitationValueEnd);
                echo.ExcitationRange = SpecialDouble.Create(check.ExcitationRange);
                echo.ComplianceLimit = check.ComplianceLimit;
                echo.BlankingTimeInSeconds = SpecialDouble.Create(check.BlankingTimeInSeconds);
            }

            // Null when no thickness is set; the sample calculations then receive no thickness.
            var thickness = Thickness(echo.SampleThicknessInMeters);
            var lowResistance = echo.MeasurementMode == HallMeasurementMode.LowResistance;
            // Hall bar samples read their two sides and van der Pauw samples the four edge
            // configurations; each name is R followed by the source, sink and two sense contacts.
            var configurations = (setup.IsHallBarSample ? new[] { ContactConfiguration.R5614, ContactConfiguration.R5623 } : new[] { ContactConfiguration.R2134, ContactConfiguration.R3241, ContactConfiguration.R4312, ContactConfiguration.R1423 }).Select(c => c.ToString()).ToArray();
            var ranges = new Ranges(echo.ExcitationType, echo.MeasurementRange, echo.ExcitationMeasurementRange, echo.SamplingTimeInSeconds);
            // Each sample counts two readings per configuration toward the sampling time, and
            // sampling stops on the SNR of the sheet resistivity.
            var samples = Sample(echo.MaxNumberOfSamples, echo.MinimumSnr, ranges.SamplingTime, configurations.Length * 2, () =>
            {
                var data = configurations.Select(name =>
                {
                    // Drops the leading R and turns each digit into a contact number: R2134
                    // becomes 2, 1, 3, 4.
                    var contacts = name.Substring(1).Select(c => c - '0').ToArray();
                    var positive = Excite(echo.ExcitationType, echo.ExcitationValue, contacts, 0, echo.ComplianceLimit, ranges);
                    if (lowResistance)
                    {
                        var quadrature = Noise(ranges.SamplingTime);
                        positive = new VoltageCurrent(positive.VoltageInVolts, positive.CurrentInAmps, positive.InCompliance, positive.VoltageOverload, positive.CurrentOverload, quadrature);
                        return new ResistivityContactData(name, positive, null, ResistivityCalculator.CalculateLiaResistance(positive.VoltageInVolts, quadrature, positive.CurrentInAmps));
                    }

                    var negative = Excite(echo.ExcitationType, -echo.ExcitationValue, contacts, 0, echo.ComplianceLimit, ranges);
                    return new ResistivityContactData(name, positive, negative, (positive.VoltageInVolts - negative.VoltageInVolts) / (positive.CurrentInAmps - negative.CurrentInAmps));
                }).ToList();
                // The blanking time reported with the raw data is the setup's, or 1 ms when unset.
                var measured = new ResistivityResult(true, echo.Guid, Value(echo.BlankingTimeInSeconds, DefaultBlankingTimeInSeconds), ranges.SamplingTime, data);
                return setup.IsHallBarSample
                           ? ResistivitySample.HallBarSampleFrom(measured, echo.SampleWidthInMeters.GetValueOrDefault(), echo.SampleArmSeparationInMeters.GetValueOrDefault(), thickness, lowResistance)
                           : ResistivitySample.VanDerPauwSampleFrom(measured, thickness);
            }, s => s.SheetResistivityInOhmsPerSquare);

            // The echo now reports the sample limit, the blanking time and both automatic ranges;
            // the excitation measurement range is picked from the quantity not sensed, which is
            // the current in current mode.
            echo.MaxNumberOfSamples = SpecialInteger.Create(Value(echo.MaxNumberOfSamples, DefaultMaximumNumberOfSamples));
            echo.BlankingTimeInSeconds = Resolve(echo.BlankingTimeInSeconds);
            echo.MeasurementRange = ranges.Resolve(echo.MeasurementRange, samples.SelectMany(s => s.Measurements).Select(m => m.PositiveExcitation), true);
            echo.ExcitationMeasurementRange = ranges.Resolve(echo.ExcitationMeasurementRange, samples.SelectMany(s => s.Measurements).Select(m => m.PositiveExcitation), false);
            var sheet = Statistics(samples.Select(s => s.SheetResistivityInOhmsPerSquare));
            var bulk = Statistics(samples.Select(s => s.ResistivityInOhmMeters));
            var bulkA = Statistics(samples.Select(s => s.GeometryAResistivityInOhmMeters));
            var sheetA = Statistics(samples.Select(s => s.GeometryASheetResistivityInOhmsPerSquare));
            var bulkB = Statistics(samples.Select(s => s.GeometryBResistivityInOhmMeters));
            var sheetB = Statistics(samples.Select(s => s.GeometryBSheetResistivityInOhmsPerSquare));
            // Averages of the geometry factors; a sample without a factor contributes NaN, which
            // makes the average NaN.
            var factorA = samples.Average(s => s.GeometryAFValue ?? double.NaN);
            var factorB = samples.Average(s => s.GeometryBFValue ?? double.NaN);
            // Among the flags are: either factor below 0.95; geometry A and B sheet values more
            // than 10 % of the mean apart (100 and 115 Ω/□ against a mean of 107.5 give 15 >
            // 10.75); and a negative mean sheet value.
            return new ResistivityMeasurementResult(
                echo, samples.Count, sheet.Snr, samples.SelectMany(s => s.Measurements).Average(m => Math.Abs(m.PositiveExcitation.CurrentInAmps)),
                bulk.Mean, bulk.Error, sheet.Mean, sheet.Error, bulkA.Mean, bulkA.Error, sheetA.Mean, sheetA.Error, bulkB.Mean, bulkB.Error, sheetB.Mean, sheetB.Error,
                factorA, factorB, factorA < 0.95 || factorB < 0.95, Math.Abs(sheetA.Mean - sheetB.Mean) > InconsistencyLimit * Math.Abs(sheet.Mean), sheet.Mean < 0,
                samples.Any(s => s.InCompliance), samples.Any(s => s.VoltageOverload), samples.Any(s => s.CurrentOverload), DateTime.Now, DateTime.Now, 0, samples);
        }

        private FastHallMeasurementResult FastHall(FastHallMeasurementSetup setup)
        {
            var echo = new FastHallMeasurementSetup(setup);
            var thickness = Thickness(echo.SampleThicknessInMeters);
            // Linking copies the last resistivity's excitation and its average sheet resistivity,
            // multiplied by the thickness when one is set so that Resistivity holds a bulk value;
            // without a completed resistivity this throws.
            if (setup.LinkToLastContactCheckAndResistivity)
            {
                var resistivity = lastResistivity ?? throw new InvalidOperationException("There is no resistivity measurement to link the FastHall measurement to.");
                echo.ExcitationType = resistivity.Setup.ExcitationType;
                echo.ExcitationValue = resistivity.Setup.ExcitationValue;
                echo.ExcitationRange = SpecialDouble.Create(resistivity.Setup.ExcitationRange);
                echo.ComplianceLimit = resistivity.Setup.ComplianceLimit;
                echo.BlankingTimeInSeconds = SpecialDouble.Create(resistivity.Setup.BlankingTimeInSeconds);
                echo.Resistivity = SpecialDouble.Create(thickness.HasValue ? resistivity.SheetResistivityAverageInOhmsPerSquare * thickness.Value : resistivity.SheetResistivityAverageInOhmsPerSquare);
            }

            // The resistivity given is the bulk value when a thickness is given, else the sheet value.
            var sheetResistivity = Value(echo.Resistivity, double.NaN) / (thickness ?? 1);
            // The line above turns a bulk 1e-4 Ω·m at 1e-6 m back into 100 Ω/□, and an unset
            // resistivity gives NaN, which carries into the mobility; the field is the setup's
            // user-defined reading, used both to simulate and to divide by.
            var field = echo.UserDefinedFieldReadingInTesla;
            var ranges = new Ranges(echo.ExcitationType, echo.MeasurementRange, echo.ExcitationMeasurementRange, echo.SamplingTimeInSeconds);
            // Four readings per sample (two configurations at ±I); sampling stops on the SNR of
            // the Hall voltage.
            var samples = Sample(echo.MaxNumberOfSamples, echo.MinimumHallVoltageSnr, ranges.SamplingTime, 4, () =>
            {
                // The reciprocal configuration (current and sense contacts swapped) measures the
                // Hall voltage of the reversed field, so their difference needs no field reversal.
                var positive = HallConfiguration(echo.ExcitationType, echo.ExcitationValue, new[] { 1, 3, 2, 4 }, field, echo.ComplianceLimit, ranges);
                // Transfer gives +R_Hs·B for 1,3,2,4 and −R_Hs·B for 2,4,1,3, so half their
                // difference is R_Hs·B·I: an n-type sheet of 1e17 m⁻² at 0.5 T and 1 mA gives
                // about −62.4 m²/C × 0.5 T × 1 mA ≈ −31.2 mV.
                var negative = HallConfiguration(echo.ExcitationType, echo.ExcitationValue, new[] { 2, 4, 1, 3 }, field, echo.ComplianceLimit, ranges);
                var hallVoltage = (positive.HallVoltage - negative.HallVoltage) / 2;
                var current = (positive.Current + negative.Current) / 2;
                var hall = Hall(hallVoltage, current, field, sheetResistivity, thickness);
                return new FastHallSample(hallVoltage, hall.Coefficient, hall.SheetCoefficient, hall.CarrierType, hall.Density, hall.SheetDensity, hall.Mobility, field, current,
                                          positive.InCompliance || negative.InCompliance, positive.VoltageOverload || negative.VoltageOverload, positive.CurrentOverload || negative.CurrentOverload,
                                          positive.FastHallRawData, negative.FastHallRawData);
            }, s => s.HallVoltageInVolts);

            echo.MaxNumberOfSamples = SpecialInteger.Create(Value(echo.MaxNumberOfSamples, DefaultMaximumNumberOfSamples));
            echo.BlankingTimeInSeconds = Resolve(echo.BlankingTimeInSeconds);
            var readings = samples.SelectMany(s => new[] { s.PositiveFieldConfiguration, s.NegativeFieldConfiguration }).Select(r => new VoltageCurrent(r.PositiveExcitation.VoltageInVolts, r.PositiveExcitation.CurrentInAmps)).ToList();
            echo.MeasurementRange = ranges.Resolve(echo.MeasurementRange, readings, true);
            echo.ExcitationMeasurementRange = ranges.Resolve(echo.ExcitationMeasurementRange, readings, false);
            // Statistics over the samples' Hall voltages and currents, with the carrier type
            // decided by majority.
            var s = new HallStatistics(samples.Select(x => (x.HallVoltageInVolts, x.CurrentAverageInAmps)), field, sheetResistivity, thickness);
            var inconsistent = samples.Any(x => Math.Abs(x.PositiveFieldConfiguration.PositiveExcitation.VoltageInVolts + x.NegativeFieldConfiguration.PositiveExcitation.VoltageInVolts) > InconsistencyLimit * Math.Abs(2 * x.HallVoltageInVolts));
            // The Hall resistance reported is the mean Hall voltage over the mean current.
            return new FastHallMeasurementResult(
                echo, s.HallVoltage.Mean, s.HallVoltage.Error, s.HallVoltage.Snr, s.HallVoltage.Mean / s.Current.Mean, s.Current.Mean, s.Mobility.Mean, s.Mobility.Error,
                s.Density.Mean, s.Density.Error, s.SheetDensity.Mean, s.SheetDensity.Error, s.Coefficient.Mean, s.Coefficient.Error, s.SheetCoefficient.Mean, s.SheetCoefficient.Error,
                s.CarrierType, s.PTypeCount, s.NTypeCount, samples.Any(x => x.InCompliance), samples.Any(x => x.VoltageOverload), samples.Any(x => x.CurrentOverload), inconsistent,
                DateTime.Now, DateTime.Now, 0, samples);
        }

        /// <summary>The positive-field half: both geometries at +B, kept for the reversed-field half.</summary>
        private DcHallMeasurementResult DcHallPositiveField(DcHallMeasurementSetup setup)
        {
            var echo = new DcHallMeasurementSetup(setup);
            var ranges = new Ranges(echo.ExcitationType, echo.MeasurementRange, echo.ExcitationMeasurementRange, echo.SamplingTimeInSeconds);
            // StartTime is used as both times of the result, for the positive half and again for
            // the combined result.
            var run = new DcHallRun { Setup = echo, Ranges = ranges, StartTime = DateTime.Now };
            // The stopping value is the mean of the two geometries' Hall voltages; each sample
            // counts four readings toward the sampling time.
            run.Positive = Sample(SpecialInteger.Create(echo.MaxNumberOfSamples), echo.MinimumSnr, ranges.SamplingTime, 4, () => DcHallGeometries(run, 1), g => (g[0].HallVoltage + g[1].HallVoltage) / 2);
            // The echo records how many samples were taken, and the reversed half repeats exactly
            // this many.
            echo.MaxNumberOfSamples = run.Positive.Count;
            echo.BlankingTimeInSeconds = Resolve(echo.BlankingTimeInSeconds);
            var readings = run.Positive.SelectMany(g => g).Select(g => g.Positive).Select(e => new VoltageCurrent(e.VoltageInVolts, e.CurrentInAmps)).ToList();
            echo.MeasurementRange = ranges.Resolve(echo.MeasurementRange, readings, true);
            echo.ExcitationMeasurementRange = ranges.Resolve(echo.ExcitationMeasurementRange, readings, false);
            // Published under the lock because DcHallPositiveFieldDone and DcHallNegativeField
            // read it later, possibly from another thread.
            lock (sync)
            {
                dcHallRun = run;
            }

            // Negative is still null, so this result covers the positive field alone.
            return DcHallResult(run);
        }

        private void DcHallPositiveFieldDone(MeasurementResultBase result)
        {
            // Called by Complete inside its lock after the positive result is stored; without
            // field reversal the flag stays false and the positive result is final.
            dcHallWaiting = dcHallRun.Setup.WithFieldReversal;
        }

        /// <summary>The reversed-field half: the same number of samples at −B, then the result of both halves.</summary>
        private DcHallMeasurementResult DcHallNegativeField()
        {
            // Takes the run left by the positive half; the sample count is copied rather than
            // sampled against an SNR.
            var run = dcHallRun;
            run.Negative = run.Positive.Select(_ => DcHallGeometries(run, -1)).ToList();
            // Records the time of the reversed half, four readings per sample.
            lastSamplingTimeInSeconds = run.Negative.Count * 4 * run.Ranges.SamplingTime;
            return DcHallResult(run);
        }

        /// <summary>Geometry C (current 1→3, sense 2-4) and D (current 2→4, sense 3-1); on a Hall bar the two sides (current 5→6, sense 1-2 and 4-3).</summary>
        private HallReading[] DcHallGeometries(DcHallRun run, int fieldSign)
        {
            var hallBar = run.Setup.SampleType == SampleType.HallBar;
            // Both van der Pauw geometries read the Hall part with the same sign (1,3,2,4 and
            // 2,4,3,1 both give +R_Hs·B), and the Hall bar sides 5,6,1,2 and 5,6,4,3 do too.
            var geometries = hallBar ? new[] { new[] { 5, 6, 1, 2 }, new[] { 5, 6, 4, 3 } } : new[] { new[] { 1, 3, 2, 4 }, new[] { 2, 4, 3, 1 } };
            // fieldSign reverses the field for the second half.
            return geometries.Select(g => HallConfiguration(run.Setup.ExcitationType, run.Setup.ExcitationValue, g, fieldSign * run.Setup.UserDefinedFieldReadingInTesla, run.Setup.ComplianceLimit, run.Ranges)).ToArray();
        }

        private DcHallMeasurementResult DcHallResult(DcHallRun run)
        {
            var setup = run.Setup;
            var field = setup.UserDefinedFieldReadingInTesla;
            var thickness = Thickness(setup.SampleThicknessInMeters);
            var sheetResistivity = Value(setup.Resistivity, double.NaN) / (thickness ?? 1);
            // A run counts as reversed once its Negative readings exist.
            var reversed = run.Negative != null;

            // With field reversal the Hall voltage is (V(+B) − V(−B)) / 2 of each geometry.
            double Geometry(int sample, int geometry) => reversed ? (run.Positive[sample][geometry].HallVoltage - run.Negative[sample][geometry].HallVoltage) / 2 : run.Positive[sample][geometry].HallVoltage;
            // For instance, a geometry reading 31.3 mV at +B and −31.1 mV at −B gives 31.2 mV, and
            // the 0.1 mV that does not follow the field drops out.
            var indices = Enumerable.Range(0, run.Positive.Count).ToList();
            var samples = indices.Select(n =>
            {
                var c = run.Positive[n][0];
                var d = run.Positive[n][1];
                var all = reversed ? new[] { c, d, run.Negative[n][0], run.Negative[n][1] } : new[] { c, d };
                // The sample's Hall voltage is the mean of the two geometries; the currents come
                // from the positive-field readings only.
                var hallVoltage = (Geometry(n, 0) + Geometry(n, 1)) / 2;
                // Carrier types come from the sign of the sample's and each geometry's Hall
                // voltage; the flags cover every reading of the sample, at both fields when
                // reversed.
                var sample = new DcHallSample(hallVoltage, Geometry(n, 0), Geometry(n, 1), (c.Current + d.Current) / 2, c.Current, d.Current, Carrier(hallVoltage), c.RawData, d.RawData,
                                              all.Any(r => r.InCompliance), all.Any(r => r.VoltageOverload), all.Any(r => r.CurrentOverload), Carrier(Geometry(n, 0)), Carrier(Geometry(n, 1)));
                return new DcHallResultSample(sample, c.RawData, d.RawData, reversed ? run.Negative[n][0].RawData : null, reversed ? run.Negative[n][1].RawData : null);
            }).ToList();

            // The totals use the per-sample averages, while the per-geometry statistics below use
            // each geometry's own Hall voltage and positive-field current.
            var total = new HallStatistics(samples.Select(x => (x.HallVoltageInVolts, x.CurrentAverageInAmps)), field, sheetResistivity, thickness);
            var geometryResults = new[] { 0, 1 }.Select(g =>
            {
                var s = new HallStatistics(indices.Select(n => (Geometry(n, g), run.Positive[n][g].Current)), field, sheetResistivity, thickness);
                // A geometry's flags cover its readings at both fields when reversed.
                var readings = run.Positive.Select(x => x[g]).Concat(reversed ? run.Negative.Select(x => x[g]) : Enumerable.Empty<HallReading>()).ToList();
                return new DcHallGeometryResults(s.HallVoltage.Mean, s.Current.Mean, s.HallVoltage.Error, s.Coefficient.Mean, s.SheetCoefficient.Mean, s.Coefficient.Error, s.SheetCoefficient.Error,
                                                 s.Density.Mean, s.SheetDensity.Mean, s.Density.Error, s.SheetDensity.Error,
                                                 FieldSummary(run.Positive.Select(x => x[g])), reversed ? FieldSummary(run.Negative.Select(x => x[g])) : null,
                                                 s.CarrierType, s.PTypeCount, s.NTypeCount, readings.Any(r => r.InCompliance), readings.Any(r => r.VoltageOverload), readings.Any(r => r.CurrentOverload));
            }).ToArray();

            return new DcHallMeasurementResult(
                setup, samples.Count, total.HallVoltage.Snr, total.HallVoltage.Mean, total.HallVoltage.Error, total.Current.Mean, total.Mobility.Mean, total.Mobility.Error,
                total.Density.Mean, total.SheetDensity.Mean, total.Density.Error, total.SheetDensity.Error, total.Coefficient.Mean, total.SheetCoefficient.Mean, total.Coefficient.Error, total.SheetCoefficient.Error,
                total.CarrierType, total.PTypeCount, total.NTypeCount, geometryResults[0], geometryResults[1],
                geometryResults.Any(g => g.InCompliance), geometryResults.Any(g => g.VoltageOverload), geometryResults.Any(g => g.CurrentOverload), run.StartTime, run.StartTime, 0, samples);
        }

        /// <summary>The readings at one field polarity, summarized per excitation polarity.</summary>
        private static DcHallFieldResultSummary FieldSummary(IEnumerable<HallReading> readings)
        {
            var list = readings.ToList();
            var positive = Statistics(list.Select(r => r.Positive.VoltageInVolts));
            var negative = Statistics(list.Select(r => r.Negative.VoltageInVolts));
            return new DcHallFieldResultSummary(positive.Mean, positive.Error, list.Average(r => r.Positive.CurrentInAmps), list.Any(r => r.Positive.InCompliance), list.Any(r => r.Positive.VoltageOverload), list.Any(r => r.Positive.CurrentOverload),
                                                negative.Mean, negative.Error, list.Average(r => r.Negative.CurrentInAmps), list.Any(r => r.Negative.InCompliance), list.Any(r => r.Negative.VoltageOverload), list.Any(r => r.Negative.CurrentOverload));
        }

        /// <summary>A Hall configuration read at +I and −I; its Hall voltage is (V(+I) − V(−I)) / 2.</summary>
        private HallReading HallConfiguration(ExcitationType type, double value, int[] contacts, double fieldInTesla, double compliance, Ranges ranges)
        {
            // Reads at +value and −value on the same contacts and field; HallReading halves the
            // differences.
            var positive = Excite(type, value, contacts, fieldInTesla, compliance, ranges);
            var negative = Excite(type, -value, contacts, fieldInTesla, compliance, ranges);
            // The configuration name is R followed by the four contact numbers: 1,3,2,4 becomes
            // R1324.
            return new HallReading(positive, negative, value, $"R{string.Concat(contacts)}");
        }

        #endregion

        #region Helpers

        /// <summary>
        /// A zero Hall voltage counts as p-type.
        /// </summary>
        private static CarrierType Carrier(double hallVoltage) => hallVoltage < 0 ? CarrierType.N : CarrierType.P;

        /// <summary>
        /// The fallback applies to a null value as well as to one without a value.
        /// </summary>
        private static double Value(SpecialDouble value, double fallback) => value != null && value.HasValue ? value.Value : fallback;

        private static int Value(SpecialInteger value, int fallback) => value != null && value.HasValue ? value.Value : fallback;

        private static double? Thickness(SpecialDouble thickness) => thickness != null && thickness.HasValue ? thickness.Value : (double?)null;

        /// <summary>
        /// Fills an unset blanking time with 1 ms for the echoed setups.
        /// </summary>
        private static SpecialDouble Resolve(SpecialDouble blankingTime) => SpecialDouble.Create(Value(blankingTime, DefaultBlankingTimeInSeconds));

        /// <summary>
        /// Clips the magnitude and keeps the sign, and a limit of zero or below means no limit:
        /// Limit(−5, 2) is −2, and Limit(−5, 0) is −5.
        /// </summary>
        private static double Limit(double value, double limit) => limit > 0 ? Math.Sign(value) * Math.Min(Math.Abs(value), limit) : value;

        /// <summary>
        /// Splits a name such as 1-2 at the dash into its two contact numbers.
        /// </summary>
        private static ContactPair Pair(string name) => new ContactPair(int.Parse(name.Split('-')[0]), int.Parse(name.Split('-')[1]));

        /// <summary>Mean, standard error (σ/√n) and their ratio.</summary>
        private static (double Mean, double Error, double Snr) Statistics(IEnumerable<double> values)
        {
            var list = values.ToList();
            // MathNet's deviation here is the unbiased sample estimate, with an n − 1 denominator.
            var (mean, deviation) = MathNetStatistics.MeanStandardDeviation(list);
            var error = deviation / Math.Sqrt(list.Count);
            // The SNR keeps the sign of the mean, and Sample takes its magnitude: 1.0, 1.2 and 0.8
            // give mean 1.0, deviation 0.2, error 0.2 / √3 ≈ 0.115 and SNR ≈ 8.7.
            return (mean, error, mean / error);
        }

        /// <summary>The ranges of a setup: the sense-voltage and current full scales and the sampling time.</summary>
        private sealed class Ranges
        {
            public Ranges(ExcitationType type, SpecialDouble measurementRange, SpecialDouble excitationMeasurementRange, SpecialDouble samplingTime)
            {
                // The measurement range is the full scale of the sensed quantity, the voltage in
                // current mode and the current in voltage mode; the excitation measurement range
                // is the other one.
                var voltageRange = type == ExcitationType.Current ? measurementRange : excitationMeasurementRange;
                var currentRange = type == ExcitationType.Current ? excitationMeasurementRange : measurementRange;
                Type = type;
                // Unset ranges default to the largest full scales, and an unset sampling time to
                // 1/60 s.
                Voltage = Value(voltageRange, VoltageMeasureRanges.Last());
                Current = Value(currentRange, CurrentMeasureRanges.Last());
                SamplingTime = Value(samplingTime, DefaultSamplingTimeInSeconds);
            }

            public ExcitationType Type { get; }

            public double Voltage { get; }

            public double Current { get; }

            public double SamplingTime { get; }

            /// <summary>
            /// The range used: the one set, or for Auto the smallest that holds every reading.
            /// <paramref name="measurementRange"/> tells whether <paramref name="range"/> is the
            /// setup's MeasurementRange or its ExcitationMeasurementRange.
            /// </summary>
            public SpecialDouble Resolve(SpecialDouble range, IEnumerable<VoltageCurrent> readings, bool measurementRange)
            {
                // A range set in the setup is returned unchanged.
                if (range != null && range.HasValue)
                {
                    return range;
                }

                // It is a voltage range when it is the measurement range in current mode or the
                // excitation measurement range in voltage mode.
                var voltage = measurementRange == (Type == ExcitationType.Current);
                // The largest magnitude among the readings; with no readings it is 0, which picks
                // the smallest range.
                var largest = readings.Select(r => Math.Abs(voltage ? r.VoltageInVolts : r.CurrentInAmps)).DefaultIfEmpty(0).Max();
                var ranges = voltage ? VoltageMeasureRanges : CurrentMeasureRanges;
                // First range at or above the largest reading; if every range is smaller,
                // FirstOrDefault returns 0 and the largest range is used instead.
                var fitting = ranges.FirstOrDefault(r => r >= largest);
                return SpecialDouble.Create(fitting > 0 ? fitting : ranges.Last());
            }
        }

        /// <summary>Hall coefficients (R_Hs = V_H/(I·B)), densities (1/(e·|R_Hs|)), mobility (|R_Hs|/R_s) and carrier type of one Hall voltage.</summary>
        private static (double SheetCoefficient, double Coefficient, double SheetDensity, double Density, double Mobility, CarrierType CarrierType) Hall(double hallVoltage, double current, double fieldInTesla, double sheetResistivity, double? thickness)
        {
            // For example, −31.2 mV over 1 mA × 0.5 T gives −62.4 m²/C, a sheet density of 1 /
            // (1.602e-19 × 62.4) ≈ 1e17 m⁻², and at 100 Ω/□ a mobility of 0.624 m²/(V·s).
            var sheetCoefficient = hallVoltage / (current * fieldInTesla);
            var sheetDensity = 1 / (ElementaryCharge * Math.Abs(sheetCoefficient));
            // Without a thickness the bulk coefficient and density are NaN; with one, the
            // coefficient is multiplied by it and the density divided by it.
            var bulk = thickness ?? double.NaN;
            return (sheetCoefficient, sheetCoefficient * bulk, sheetDensity, sheetDensity / bulk, Math.Abs(sheetCoefficient) / sheetResistivity, Carrier(hallVoltage));
        }

        /// <summary>Statistics of the Hall values of a set of samples; the carrier type is the majority.</summary>
        private sealed class HallStatistics
        {
            public HallStatistics(IEnumerable<(double HallVoltage, double Current)> samples, double fieldInTesla, double sheetResistivity, double? thickness)
            {
                var list = samples.ToList();
                var values = list.Select(s => Hall(s.HallVoltage, s.Current, fieldInTesla, sheetResistivity, thickness)).ToList();
                HallVoltage = Statistics(list.Select(s => s.HallVoltage));
                Current = Statistics(list.Select(s => s.Current));
                SheetCoefficient = Statistics(values.Select(v => v.SheetCoefficient));
                Coefficient = Statistics(values.Select(v => v.Coefficient));
                SheetDensity = Statistics(values.Select(v => v.SheetDensity));
                Density = Statistics(values.Select(v => v.Density));
                Mobility = Statistics(values.Select(v => v.Mobility));
                // A tie goes to n-type, since p-type needs a strict majority: two p and two n
                // samples give N.
                PTypeCount = values.Count(v => v.CarrierType == CarrierType.P);
                NTypeCount = values.Count - PTypeCount;
                CarrierType = PTypeCount > NTypeCount ? CarrierType.P : CarrierType.N;
            }

            public (double Mean, double Error, double Snr) HallVoltage { get; }

            public (double Mean, double Error, double Snr) Current { get; }

            public (double Mean, double Error, double Snr) SheetCoefficient { get; }

            public (double Mean, double Error, double Snr) Coefficient { get; }

            public (double Mean, double Error, double Snr) SheetDensity { get; }

            public (double Mean, double Error, double Snr) Density { get; }

            public (double Mean, double Error, double Snr) Mobility { get; }

            public int PTypeCount { get; }

            public int NTypeCount { get; }

            public CarrierType CarrierType { get; }
        }

        /// <summary>A Hall configuration read at +I and −I.</summary>
        private sealed class HallReading
        {
            public HallReading(VoltageCurrent positive, VoltageCurrent negative, double setpoint, string configuration)
            {
                Positive = positive;
                Negative = negative;
                // Halving the differences means readings of +31.2 mV at +1 mA and −31.2 mV at −1
                // mA give a Hall voltage of 31.2 mV and a current of 1 mA.
                HallVoltage = (positive.VoltageInVolts - negative.VoltageInVolts) / 2;
                Current = (positive.CurrentInAmps - negative.CurrentInAmps) / 2;
                // The raw data keep both readings with their set values, +setpoint and −setpoint,
                // in both the DC Hall and the FastHall form.
                RawData = new DcHallRawData(Excitation(positive, setpoint), Excitation(negative, -setpoint), configuration);
                FastHallRawData = new FastHallRawData(FastHallExcitation(positive, setpoint), FastHallExcitation(negative, -setpoint));
            }

            public VoltageCurrent Positive { get; }

            public VoltageCurrent Negative { get; }

            public double HallVoltage { get; }

            public double Current { get; }

            public DcHallRawData RawData { get; }

            public FastHallRawData FastHallRawData { get; }

            public bool InCompliance => Positive.InCompliance || Negative.InCompliance;

            public bool VoltageOverload => Positive.VoltageOverload || Negative.VoltageOverload;

            public bool CurrentOverload => Positive.CurrentOverload || Negative.CurrentOverload;

            private static DcHallExcitation Excitation(VoltageCurrent r, double setpoint) => new DcHallExcitation(r.VoltageInVolts, r.CurrentInAmps, setpoint, r.InCompliance, r.VoltageOverload, r.CurrentOverload);

            private static FastHallExcitation FastHallExcitation(VoltageCurrent r, double setpoint) => new FastHallExcitation(r.VoltageInVolts, r.CurrentInAmps, setpoint, r.InCompliance, r.VoltageOverload, r.CurrentOverload);
        }

        /// <summary>A DC Hall measurement between its two halves.</summary>
        private sealed class DcHallRun
        {
            public DcHallMeasurementSetup Setup { get; set; }

            public Ranges Ranges { get; set; }

            public DateTime StartTime { get; set; }

            /// <summary>
            /// One two-element array per sample: geometry C then D, or the two Hall bar sides.
            /// </summary>
            public List<HallReading[]> Positive { get; set; }

            /// <summary>
            /// Null until the reversed-field half has run; DcHallResult uses this to tell a
            /// reversed run from a positive-only one.
            /// </summary>
            public List<HallReading[]> Negative { get; set; }
        }

        #endregion
    }
}
