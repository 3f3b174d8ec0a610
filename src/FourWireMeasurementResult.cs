using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MathNetStatistics = MathNet.Numerics.Statistics.Statistics;

namespace PrisaDex
{
    /// <summary>
    /// 4 wire measurement result consisting of the setup and the individual measurements
    /// This is the result for <see cref="M91FastHall.FourWireMeasurementAsync(FourWireMeasurementSetup, System.Threading.CancellationToken)"/>
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public class FourWireMeasurementResult : MeasurementResultBase
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public FourWireMeasurementResult(FourWireMeasurementSetup setup)
        {
            Setup = setup;

            // Starts with an empty list so samples can be added before CalculateStatisticalResults
            // runs.
            FourWireMeasurementSamples = new List<FourWireMeasurementSample>();
        }

        /// <summary>
        /// Constructor specifying all parameters
        /// </summary>
        /// <param name="setup">The setup used for the measurement command</param>
        /// <param name="resistanceSnr">Signal to noise ratio of the resistance</param>
        /// <param name="resistanceAverageInOhms">Mean value of the resistance</param>
        /// <param name="voltageAverageInVolts">Mean value of the voltage</param>
        /// <param name="currentAverageInAmps">Mean value of the current</param>
        /// <param name="resistanceStandardErrorInOhms">Standard error in the resistance</param>
        /// <param name="voltageStandardErrorInVolts">Standard error in the voltage</param>
        /// <param name="currentStandardErrorInAmps">Standard error in the current</param>
        /// <param name="inCompliance">Overall compliance flag</param>
        /// <param name="voltageOverload">Overall voltage overload flag</param>
        /// <param name="currentOverload">Overall current overload flag</param>
        /// <param name="fourWireMeasurementSamples">The individual measurement results containing resistance, voltage, and current, ohm, volt, and amps respectively.</param>
        /// <param name="startTime">Start time of the measurement</param>
        /// <param name="endTime">End time of the measurement</param>
        /// <param name="durationInSeconds">Duration of the measurement</param>
        [JsonConstructor]
        public FourWireMeasurementResult(
            FourWireMeasurementSetup setup,
            double resistanceSnr,
            double resistanceAverageInOhms,
            double voltageAverageInVolts,
            double currentAverageInAmps,
            double resistanceStandardErrorInOhms,
            double voltageStandardErrorInVolts,
            double currentStandardErrorInAmps,
            bool inCompliance,
            bool voltageOverload,
            bool currentOverload,
            List<FourWireMeasurementSample> fourWireMeasurementSamples,
            DateTime startTime,
            DateTime endTime,
            double durationInSeconds)
        {
            Setup = setup;
            ResistanceSnr = resistanceSnr;
            ResistanceAverageInOhms = resistanceAverageInOhms;
            VoltageAverageInVolts = voltageAverageInVolts;
            CurrentAverageInAmps = currentAverageInAmps;
            ResistanceStandardErrorInOhms = resistanceStandardErrorInOhms;
            VoltageStandardErrorInVolts = voltageStandardErrorInVolts;
            CurrentStandardErrorInAmps = currentStandardErrorInAmps;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
            // The caller's list is stored by reference rather than copied.
            FourWireMeasurementSamples = fourWireMeasurementSamples;
            StartTime = startTime;
            EndTime = endTime;
            DurationInSeconds = durationInSeconds;
        }

        /// <summary>
        /// The setup that was used to generate the result.
        /// </summary>
        [DataMember(Order = 1)]
        [Scriptable]
        public FourWireMeasurementSetup Setup { get; private set; }

        /// <summary>
        /// The average resistance value in Ohms.
        /// </summary>
        [DataMember(Order = 2)]
        [Scriptable]
        public double ResistanceAverageInOhms { get; private set; }

        /// <summary>
        /// The standard error in the resistance value in Ohms.
        /// </summary>
        [DataMember(Order = 3)]
        [Scriptable]
        public double ResistanceStandardErrorInOhms { get; private set; }

        /// <summary>
        /// The signal to noise ratio of the resistance value.
        /// If larger then <see cref="FourWireMeasurementSetup.MinimumResistanceSnr"/> the measurement stops early.
        /// </summary>
        [DataMember(Order = 4)]
        [Scriptable]
        public double ResistanceSnr { get; private set; }

        /// <summary>
        /// The average voltage value in Volts.
        /// </summary>
        [DataMember(Order = 5)]
        [Scriptable]
        public double VoltageAverageInVolts { get; private set; }

        /// <summary>
        /// The standard error in the voltage value in Volts.
        /// </summary>
        [DataMember(Order = 6)]
        [Scriptable]
        public double VoltageStandardErrorInVolts { get; private set; }

        /// <summary>
        /// The average Y voltage value in Volts. Only present if available on the M91FastHall.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 7)]
        [Scriptable]
        public double? VoltageYAverageInVolts { get; private set; }

        /// <summary>
        /// The standard error in the Y voltage value in Volts. Only present if available on the M91FastHall.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 8)]
        [Scriptable]
        public double? VoltageYStandardErrorInVolts { get; private set; }

        /// <summary>
        /// The average current value in Amps.
        /// </summary>
        [DataMember(Order = 9)]
        [Scriptable]
        public double CurrentAverageInAmps { get; private set; }

        /// <summary>
        /// The standard error in the current value in Amps.
        /// </summary>
        [DataMember(Order = 10)]
        [Scriptable]
        public double CurrentStandardErrorInAmps { get; private set; }

        /// <summary>
        /// Indicates that current compliance has been reached.
        /// </summary>
        [DataMember(Order = 11)]
        [Scriptable]
        public bool InCompliance { get; private set; }

        /// <summary>
        /// Indicates that voltage overload has occurred
        /// </summary>
        [DataMember(Order = 12)]
        [Scriptable]
        public bool VoltageOverload { get; private set; }

        /// <summary>
        /// Indicates that current overload has occurred
        /// </summary>
        [DataMember(Order = 13)]
        [Scriptable]
        public bool CurrentOverload { get; private set; }

        /// <summary>
        /// A list of all measurements performed.
        /// </summary>
        [DataMember(Order = 14)]
        [Scriptable]
        public List<FourWireMeasurementSample> FourWireMeasurementSamples { get; private set; }

        /// <summary>
        /// Calculates the average, min, max, etc. for resistance, current, and voltage statistical results
        /// </summary>
        public void CalculateStatisticalResults()
        {
            // This holds the square root of the sample count, not the count itself; dividing a
            // standard deviation by it gives the standard error, so 16 samples with a deviation of
            // 0.4 Ω give 0.4 / 4 = 0.1 Ω.
            double n = Math.Sqrt(FourWireMeasurementSamples.Count);

            (double mean, double standardDeviation) = MathNetStatistics.MeanStandardDeviation(FourWireMeasurementSamples.Select(s => s.ResistanceInOhms));
            ResistanceAverageInOhms = mean;
            ResistanceStandardErrorInOhms = standardDeviation / n;

            // For example, a mean of 100 Ω with a standard error of 0.1 Ω gives an SNR of 1000. If
            // every sample is identical the error is zero and the ratio is infinity, or NaN when
            // the mean is also zero.
            ResistanceSnr = ResistanceAverageInOhms / ResistanceStandardErrorInOhms;

            (double currentMean, double currentStandardDeviation) = MathNetStatistics.MeanStandardDeviation(FourWireMeasurementSamples.Select(s => s.CurrentInAmps));
            CurrentAverageInAmps = currentMean;
            CurrentStandardErrorInAmps = currentStandardDeviation / n;

            (double voltageMean, double voltageStandardDeviation) = MathNetStatistics.MeanStandardDeviation(FourWireMeasurementSamples.Select(s => s.VoltageInVolts));
            VoltageAverageInVolts = voltageMean;
            VoltageStandardErrorInVolts = voltageStandardDeviation / n;

            // The Y voltage statistics are filled only when every sample carries a Y value.
            // Otherwise they keep their previous value, which is null on a new result, and
            // EmitDefaultValue then leaves them out of the serialized output.
            if (FourWireMeasurementSamples.All(s => s.VoltageYInVolts.HasValue))
            {
                (double voltageYMean, double voltageYStandardDeviation) = MathNetStatistics.MeanStandardDeviation(FourWireMeasurementSamples.Select(s => s.VoltageYInVolts.Value));
                VoltageYAverageInVolts = voltageYMean;
                VoltageYStandardErrorInVolts = voltageYStandardDeviation / n;
            }

            // Any single flagged sample sets the overall flag, and an empty list leaves all three
            // flags false.
            CurrentOverload = FourWireMeasurementSamples.Any(s => s.CurrentOverload);
            VoltageOverload = FourWireMeasurementSamples.Any(s => s.VoltageOverload);
            InCompliance = FourWireMeasurementSamples.Any(s => s.InCompliance);
        }
    }
}
