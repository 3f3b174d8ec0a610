using PrisaDex.MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using System.Text;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// This holds the setup parameters for the 4 wire measurement
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public class FourWireMeasurementSetup : MeasurementSetupBase
    {
        /// <summary>
        /// Creates an instance of the setup with useful defaults
        /// </summary>
        public FourWireMeasurementSetup()
        {
            // The automatic ranges and Default values are sent to the device as its own keywords
            // rather than as numbers.
            Nplc = 1.0d;
            ExcitationType = ExcitationType.Current;
            ExcitationRange = SpecialDouble.Auto;
            ExcitationAutoRange = true;
            ExcitationMeasurementAutoRange = true;
            ExcitationMeasurementRange = SpecialDouble.Auto;
            MeasurementAutoRange = true;
            MeasurementRange = SpecialDouble.Auto;
            MaximumNumberOfSamples = SpecialInteger.Default;
            BlankingTimeInSeconds = SpecialDouble.Default;
            DebounceTimeInSeconds = SpecialDouble.Default;
            MinimumResistanceSnr = SpecialDouble.Default;
            UseExcitationReversal = true;
            SamplingTimeInSeconds = SpecialDouble.Default;
        }

        /// <summary>
        /// Creates an instance of the setup as copy of the specified other instance.
        /// </summary>
        /// <param name="other">The other setup to make a copy of including all parameter settings.</param>
        public FourWireMeasurementSetup(FourWireMeasurementSetup other)
        {
            // Each SpecialDouble and SpecialInteger is re-created through Create instead of having
            // its reference shared, so the copy and the original are built from separate
            // instances.
            BlankingTimeInSeconds = SpecialDouble.Create(other.BlankingTimeInSeconds);
            ComplianceLimit = other.ComplianceLimit;
            // ContactPair is an immutable struct, so rebuilding it here gives the same result as
            // plain assignment.
            ContactPairExcitation = new ContactPair(other.ContactPairExcitation.Point1, other.ContactPairExcitation.Point2);
            ContactPairSense = new ContactPair(other.ContactPairSense.Point1, other.ContactPairSense.Point2);
            ExcitationRange = SpecialDouble.Create(other.ExcitationRange);
            ExcitationAutoRange = other.ExcitationAutoRange;
            ExcitationType = other.ExcitationType;
            ExcitationValue = other.ExcitationValue;
            MeasurementAutoRange = other.MeasurementAutoRange;
            MeasurementRange = SpecialDouble.Create(other.MeasurementRange);
            ExcitationMeasurementAutoRange = other.ExcitationMeasurementAutoRange;
            ExcitationMeasurementRange = SpecialDouble.Create(other.ExcitationMeasurementRange);
            MaximumNumberOfSamples = SpecialInteger.Create(other.MaximumNumberOfSamples);
            MinimumResistanceSnr = SpecialDouble.Create(other.MinimumResistanceSnr);
            UseExcitationReversal = other.UseExcitationReversal;
            SamplingTimeInSeconds = SpecialDouble.Create(other.SamplingTimeInSeconds);
            MeasurementMode = other.MeasurementMode;
            DebounceTimeInSeconds = SpecialDouble.Create(other.DebounceTimeInSeconds);
            Nplc = other.Nplc;
        }

        [DataMember]
        [Scriptable]
        public double Nplc { get; set; }

        /// <summary>
        /// Debounce time in seconds
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble DebounceTimeInSeconds { get; set; }

        /// <summary>
        /// Source mode
        /// </summary>
        [DataMember]
        [Scriptable]
        public HallMeasurementMode MeasurementMode { get; set; }

        /// <summary>
        /// The excitation contact pair.
        /// </summary>
        [DataMember]
        [Scriptable]
        public ContactPair ContactPairExcitation { get; set; }

        /// <summary>
        /// The sense contact pair.
        /// </summary>
        [DataMember]
        [Scriptable]
        public ContactPair ContactPairSense { get; set; }

        /// <summary>
        /// The excitation type.
        /// </summary>
        [DataMember]
        [Scriptable]
        public ExcitationType ExcitationType { get; set; }

        /// <summary>
        /// The excitation value in V or A.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double ExcitationValue { get; set; }

        /// <summary>
        /// Indicates the excitation range should be determined automatically.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool ExcitationAutoRange { get; set; }

        /// <summary>
        /// The excitation range in V or A.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble ExcitationRange { get; set; }

        /// <summary>
        /// Indicates the excitation measurement range should be determined automatically.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool ExcitationMeasurementAutoRange { get; set; }

        /// <summary>
        /// The excitation measurement range in A or V.
        /// Determines the operating range of the device, only valid for <see cref="ExcitationType.Voltage"/>.
        /// For <see cref="ExcitationType.Current"/> excitations the <see cref="MeasurementRange"/> is used.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble ExcitationMeasurementRange { get; set; }

        /// <summary>
        /// Indicates the measurement range should be determined automatically.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool MeasurementAutoRange { get; set; }

        /// <summary>
        /// The measurement range in V or A.
        /// Determines the operating range of the device, only valid for <see cref="ExcitationType.Current"/>.
        /// For <see cref="ExcitationType.Voltage"/> excitations the <see cref="ExcitationMeasurementRange"/> is used.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble MeasurementRange { get; set; }

        /// <summary>
        /// The compliance limit for overvoltage protection.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double ComplianceLimit { get; set; }

        /// <summary>
        /// The blanking time between the last excitation and the first measurement of the signal in seconds.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble BlankingTimeInSeconds { get; set; }

        /// <summary>
        /// The maximum number of samples.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialInteger MaximumNumberOfSamples { get; set; }

        /// <summary>
        /// The minimum signal to noise ratio in the resistance.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble MinimumResistanceSnr { get; set; }

        /// <summary>
        /// Indicates if the polarity of the excitation signal should be reversed.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool UseExcitationReversal { get; set; }

        /// <summary>
        /// The sampling time between two consecutive measurement in seconds.
        /// </summary>
        [DataMember]
        public SpecialDouble SamplingTimeInSeconds { get; set; }

        /// <summary>
        /// Creates a new instance and returns it.
        /// </summary>
        /// <returns>Returns a new <see cref="FourWireMeasurementSetup"/> instance.</returns>
        [Scriptable]
        public static FourWireMeasurementSetup Create()
        {
            return new FourWireMeasurementSetup();
        }

        /// <inheritdoc />
        public override string GenerateStartMeasurementCommand(int firmwareVersion)
        {
            // the numerically set voltage or current.
            string excitationValue = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationValue);

            // the operating range used for the excitation and either sense range if excitation is in voltage other wise the source range.
            string excitationRange = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationRange, SpecialDouble.Auto);
            // The sense range is formatted as a voltage when the excitation is current, and the
            // source range is formatted the other way round.
            string senseRange = FormatValueForScpi(ExcitationType == ExcitationType.Current, MeasurementRange, SpecialDouble.Auto);
            string sourceRange = FormatValueForScpi(ExcitationType == ExcitationType.Current, ExcitationMeasurementRange, SpecialDouble.Auto);
            string sampleCount = FormatValueForScpi(MaximumNumberOfSamples, SpecialInteger.Default);

            // the compliance limit
            string complianceLimit = FormatValueForScpi(ExcitationType == ExcitationType.Current, ComplianceLimit);

            // the settling time and measurement time
            string settlingTime = FormatValueForScpi(BlankingTimeInSeconds, SpecialDouble.Default);
            // An unset SNR falls back to infinity; this differs from the other Default fallbacks.
            string minResSnr = FormatValueForScpi(MinimumResistanceSnr, SpecialDouble.Infinity);

            // use excitation reversal
            string useExcitationReversal = ScpiUtilities.ToScpi(UseExcitationReversal);

            // sampling time added in firmware version 2020061800
            string samplingTimeCmdPart = string.Empty;
            // Firmware at or above this version number takes an extra trailing sampling-time
            // argument, and older firmware gets the command without it.
            if (firmwareVersion >= M91FastHallDriver.ScpiFirmwareVersionChange)
            {
                var samplingTimeInSeconds = FormatValueForScpi(SamplingTimeInSeconds, SpecialDouble.Default);
                samplingTimeCmdPart = $",{samplingTimeInSeconds}";
            }

            var builder = new StringBuilder();
            // The device reads the arguments by position, so this order of append calls must stay
            // as it is: excitation pair, sense pair, type, value, ranges, compliance, settling
            // time, sample count, SNR, reversal, then the optional sampling time.
            builder.Append($"FWIRe:STARt ");
            builder.Append($"{ContactPairExcitation.Point1},");
            builder.Append($"{ContactPairExcitation.Point2},");
            builder.Append($"{ContactPairSense.Point1},");
            builder.Append($"{ContactPairSense.Point2},");
            builder.Append($"{ExcitationType.GetParameter()},");
            builder.Append($"{excitationValue},");
            builder.Append($"{excitationRange},");
            builder.Append($"{senseRange},");
            builder.Append($"{sourceRange},");
            builder.Append($"{complianceLimit},");
            builder.Append($"{settlingTime},");
            builder.Append($"{sampleCount},");
            builder.Append($"{minResSnr},");
            // No comma is written after this argument because the optional sampling-time part
            // brings its own leading comma.
            builder.Append($"{useExcitationReversal}");
            builder.Append($"{samplingTimeCmdPart}");

            return builder.ToString();
        }
    }
}
