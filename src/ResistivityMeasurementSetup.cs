using System;
using System.Globalization;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using Newtonsoft.Json;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public class ResistivityMeasurementSetup : MeasurementSetupBase
    {
        /// <summary>
        /// Defaults: current excitation, all ranges auto, field reversal on, 1 NPLC, and Default
        /// markers for timing and SNR so the instrument picks its own values.
        /// </summary>
        public ResistivityMeasurementSetup()
        {
            ExcitationType = ExcitationType.Current;
            MeasurementMode = HallMeasurementMode.StandardResistance;
            MaxNumberOfSamples = SpecialInteger.Default;
            MeasurementRange = SpecialDouble.Auto;
            MeasurementAutoRange = true;
            ExcitationRange = SpecialDouble.Auto;
            ExcitationAutoRange = true;
            ExcitationMeasurementRange = SpecialDouble.Auto;
            ExcitationMeasurementAutoRange = true;
            WithFieldControl = false;
            WithFieldReversal = true;
            Nplc = 1.0;
            MinimumSnr = SpecialDouble.Default;
            BlankingTimeInSeconds = SpecialDouble.Default;
            DebounceTimeInSeconds = SpecialDouble.Default;
            // Null thickness is passed to the formatter with SpecialDouble.Default as the fallback
            // in the start command.
            SampleThicknessInMeters = null;
            SamplingTimeInSeconds = SpecialDouble.Default;
        }

        /// <summary>
        /// IsHallBarSample has only a private setter, so it can be set only here, in the copy
        /// constructor or by deserialization; it selects the Hall bar command over the van der Pauw ones.
        /// </summary>
        public ResistivityMeasurementSetup(bool isHallBarSample) : this()
        {
            IsHallBarSample = isHallBarSample;
        }

        /// <summary>
        /// Copy constructor; SpecialDouble members are passed through SpecialDouble.Create so the
        /// copy gets its own range, timing and thickness values. It does not chain to the default
        /// constructor, so every setting must be listed here, and any new property must be added or
        /// it keeps its type default.
        /// </summary>
        public ResistivityMeasurementSetup(ResistivityMeasurementSetup other)
        {
            UserDefinedFieldReadingInTesla = other.UserDefinedFieldReadingInTesla;
            IsHallBarSample = other.IsHallBarSample;
            LinkToLastContactCheck = other.LinkToLastContactCheck;
            ExcitationType = other.ExcitationType;
            ExcitationValue = other.ExcitationValue;
            ExcitationAutoRange = other.ExcitationAutoRange;
            // SpecialDouble.Create is used here so the copy and the source do not share the
            // SpecialDouble value.
            ExcitationRange = SpecialDouble.Create(other.ExcitationRange);
            ExcitationMeasurementRange = SpecialDouble.Create(other.ExcitationMeasurementRange);
            ExcitationMeasurementAutoRange = other.ExcitationMeasurementAutoRange;
            MeasurementAutoRange = other.MeasurementAutoRange;
            MeasurementRange = SpecialDouble.Create(other.MeasurementRange);
            ComplianceLimit = other.ComplianceLimit;
            SampleWidthInMeters = other.SampleWidthInMeters;
            SampleArmSeparationInMeters = other.SampleArmSeparationInMeters;
            MinimumSnr = SpecialDouble.Create(other.MinimumSnr);
            MaxNumberOfSamples = other.MaxNumberOfSamples;
            BlankingTimeInSeconds = SpecialDouble.Create(other.BlankingTimeInSeconds);
            DebounceTimeInSeconds = SpecialDouble.Create(other.DebounceTimeInSeconds);
            // SampleThicknessInMeters may be null, as the default constructor leaves it.
            SampleThicknessInMeters = SpecialDouble.Create(other.SampleThicknessInMeters);
            SamplingTimeInSeconds = SpecialDouble.Create(other.SamplingTimeInSeconds);
            WithFieldControl = other.WithFieldControl;
            WithFieldReversal = other.WithFieldReversal;
            Nplc = other.Nplc;
            MeasurementMode = other.MeasurementMode;
        }

        #region Fields

        /// <summary>
        /// SCPI keywords: the capital letters are the short form and the lowercase letters the
        /// optional long-form part.
        /// </summary>
        private const string VanDerPauwResistivityCommand = "RESistivity:STARt";
        private const string VanDerPauwResistivityLinkedCommand = "RESistivity:STARt:LINk";
        private const string HallBarResistivityCommand = "RESistivity:HBAR:STARt";
        private SpecialDouble groundingTimeInSeconds;

        #endregion

        #region Properties

        /// <summary>
        /// Sets resistance measurement mode: standard, or standard with magnetic field reversed during measurement, or standard with applied field compensated within measurement error, or standard with
        /// forward and reverse field while magnetic field compensated.
        /// </summary>
        [DataMember]
        [Scriptable]
        public HallMeasurementMode MeasurementMode { get; set; }

        /// <summary>
        /// User-defined field reading in Tesla.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double UserDefinedFieldReadingInTesla { get; set; }

        /// <summary>
        /// Sets a value indicating whether field reversal is requested during measurement.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool WithFieldReversal { get; set; }

        /// <summary>
        /// Sets a value indicating whether magnetic field control is requested during measurement.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool WithFieldControl { get; set; }

        /// <summary>
        /// Sets the NPLC value of the electrometer.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double Nplc { get; set; }

        /// <summary>
        /// Gets a value indicating whether the sample is a Hall bar.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool IsHallBarSample { get; private set; }

        // ReSharper disable once InconsistentNaming
        /// <summary>
        /// Gets or sets a value indicating whether to do a full resistivity measurement (LINk = false) or re-use the result of the last contact check (LINk = true).
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool LinkToLastContactCheck { get; set; }

        /// <summary>
        /// Gets or sets excitation type.
        /// </summary>
        [DataMember]
        [Scriptable]
        public ExcitationType ExcitationType { get; set; }

        /// <summary>
        /// Source output value during Resistance Measurement.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double ExcitationValue { get; set; }

        /// <summary>
        /// Sets a value indicating whether current source range is set to manual or auto.
        /// Auto range is not supported with field control command in PrisaDex 211.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool ExcitationAutoRange { get; set; }

        /// <summary>
        /// Source output range (Volts or Amps).
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble ExcitationRange { get; set; }

        /// <summary>
        /// Sets a value indicating whether whether excitation measurement uses auto range or fixed excitation range.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool ExcitationMeasurementAutoRange { get; set; }

        /// <summary>
        /// Gets or sets measure range during Excitation Measurement.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble ExcitationMeasurementRange { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use manual or auto measurement range.
        /// Auto range is not supported with field control command in PrisaDex 211.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool MeasurementAutoRange { get; set; }

        /// <summary>
        /// Gets or sets measure range during Resistance Measurement.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble MeasurementRange { get; set; }

        /// <summary>
        /// Gets or sets the compliance limit during Resistance Measurement.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double ComplianceLimit { get; set; }

        /// <summary>
        /// Gets or sets sample width in meters, used to calculate resistivity.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double? SampleWidthInMeters { get; set; }

        /// <summary>
        /// Gets or sets sample arm separation in meters, used to calculate resistivity.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double? SampleArmSeparationInMeters { get; set; }

        /// <summary>
        /// Gets or sets the minimum signal to noise ratio (SNR) when measuring.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble MinimumSnr { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of samples in a powerline cycle when measuring.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialInteger MaxNumberOfSamples { get; set; }

        /// <summary>
        /// Gets or sets the extra wait after turning on/changing the source.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble BlankingTimeInSeconds { get; set; }

        /// <summary>
        /// Gets or sets source off time setting in steady state: the wait after turning off the source before collecting data.
        /// </summary>
        [DataMember]
        [Scriptable]
        [Obsolete("Use DebounceTimeInSeconds instead.")]
        public SpecialDouble GroundingTimeInSeconds
        {
            get => groundingTimeInSeconds;
            set
            {
                // A null assignment is ignored, so a deserialized or scripted null leaves
                // DebounceTimeInSeconds as it was.
                if ((object)value == null)
                {
                    return;
                }

                // The obsolete value is forwarded to DebounceTimeInSeconds and the backing field
                // is cleared, so the getter returns null after any non-null set and only
                // DebounceTimeInSeconds reaches the start command.
                DebounceTimeInSeconds = value;
                groundingTimeInSeconds = null;
            }
        }

        /// <summary>
        /// Gets or sets source off time setting in steady state: the wait after turning off the source before collecting data.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble DebounceTimeInSeconds { get; set; }

        /// <summary>
        /// Gets or sets sample thickness in meters, used to calculate resistivity and sheet resistance.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble SampleThicknessInMeters { get; set; }

        /// <summary>
        /// Gets or sets the sampling time in seconds.
        /// </summary>
        [DataMember]
        public SpecialDouble SamplingTimeInSeconds { get; set; }

        #endregion

        #region Functions

        [Scriptable]
        public static ResistivityMeasurementSetup Create(bool isHallBarSample = false)
        {
            return new ResistivityMeasurementSetup(isHallBarSample);
        }

        [Scriptable]
        public static ResistivityMeasurementSetup CreateWithLink()
        {
            // Only the link flag is set; all other settings keep the constructor defaults, and the
            // sample is always van der Pauw, since the linked command is never built for a Hall
            // bar.
            return new ResistivityMeasurementSetup {LinkToLastContactCheck = true};
        }

        [Scriptable]
        public static ResistivityMeasurementSetup CreateWithLink(SpecialDouble sampleThicknessInMeters)
        {
            return new ResistivityMeasurementSetup
            {
                LinkToLastContactCheck = true,
                SampleThicknessInMeters = sampleThicknessInMeters
            };
        }

        // ReSharper disable InconsistentNaming
        [Scriptable]
        public static ResistivityMeasurementSetup CreateWithLink(
            SpecialDouble measurementRange,
            SpecialDouble sampleThicknessInMeters,
            SpecialDouble minimumSnr,
            SpecialInteger maxNumberOfSamples)
        {
            // ExcitationType is set again even though the constructor already chooses Current.
            return new ResistivityMeasurementSetup
            {
                ExcitationType = ExcitationType.Current,
                LinkToLastContactCheck = true,
                MeasurementRange = measurementRange,
                SampleThicknessInMeters = sampleThicknessInMeters,
                MinimumSnr = minimumSnr,
                MaxNumberOfSamples = maxNumberOfSamples
            };
        }
        // ReSharper restore InconsistentNaming

        /// <summary>
        /// Generates a parameterized resistivity measurement start command that depends on the firmware version.
        /// </summary>
        /// <param name="firmwareVersion">Firmware version of the PrisaDex instrument.</param>
        /// <returns>Resistivity measurement start command string.</returns>
        public override string GenerateStartMeasurementCommand(int firmwareVersion)
        {
            // Source parameters.
            var sourceValue = FormatValueForScpi(
                ExcitationType == ExcitationType.Voltage,
                ExcitationValue);
            // When ExcitationRange equals Auto, the Auto token is sent instead of a number,
            // matching the default set by the constructor.
            var sourceRange = FormatValueForScpi(
                ExcitationType == ExcitationType.Voltage,
                ExcitationRange,
                SpecialDouble.Auto);

            // Voltage range parameter.
            var voltageRange = FormatValueForScpi(
                ExcitationType == ExcitationType.Voltage,
                ExcitationMeasurementRange,
                SpecialDouble.Auto);

            // Current range parameter.
            var currentRange = FormatValueForScpi(
                ExcitationType == ExcitationType.Current,
                MeasurementRange,
                SpecialDouble.Auto);

            // Compliance parameter.
            var complianceLimit = FormatValueForScpi(
                ExcitationType == ExcitationType.Current,
                ComplianceLimit);

            // Standard 3 measurement behavior parameters.
            var blankingDelay = FormatValueForScpi(
                BlankingTimeInSeconds,
                SpecialDouble.Default);
            // A null width or separation becomes 0 and is still sent as "0" in the Hall bar
            // command; the van der Pauw commands do not use them.
            var sampleWidth = SampleWidthInMeters.GetValueOrDefault();
            var sampleSeparation = SampleArmSeparationInMeters.GetValueOrDefault();
            var maxSamplesPerPowerCycle = FormatValueForScpi(
                MaxNumberOfSamples,
                SpecialInteger.Default);
            var sampleThickness = FormatValueForScpi(SampleThicknessInMeters, SpecialDouble.Default);
            var minimalSignalToNoiseRatio =
                FormatValueForScpi(MinimumSnr, SpecialDouble.Default);

            // Starting with firmware 2020-06-18 we also support the sampling time parameter.
            var samplingTime = string.Empty;
            // Firmware versions compare as plain integers, so 2020061800 and above append the
            // sampling time as one more trailing argument and older firmware gets the command
            // without it.
            if (firmwareVersion >= M91FastHallDriver.ScpiFirmwareVersionChange)
            {
                var samplingTimeInSeconds = FormatValueForScpi(SamplingTimeInSeconds, SpecialDouble.Default);
                samplingTime = $",{samplingTimeInSeconds}";
            }

            // Generate command.
            if (IsHallBarSample)
            {
                // Hall bar geometry is written with the invariant culture so a comma decimal
                // separator cannot split a value into two SCPI arguments; argument order here
                // differs from the van der Pauw command, with width and separation inserted after
                // compliance and max samples placed before blanking delay.
                return $"{HallBarResistivityCommand} {ExcitationType.GetParameter()},{sourceValue},{sourceRange},{voltageRange},{currentRange},{complianceLimit},{sampleWidth.ToString(CultureInfo.InvariantCulture)}," +
                       $"{sampleSeparation.ToString(CultureInfo.InvariantCulture)},{maxSamplesPerPowerCycle},{blankingDelay},{sampleThickness},{minimalSignalToNoiseRatio}{samplingTime}";
            }

            // Creating a linked command?
            if (LinkToLastContactCheck)
            {
                // The linked command sends only current range, thickness, SNR and max samples, so
                // source, compliance, blanking and sampling time settings have no effect when
                // LinkToLastContactCheck is true.
                return $"{VanDerPauwResistivityLinkedCommand} {currentRange},{sampleThickness},{minimalSignalToNoiseRatio},{maxSamplesPerPowerCycle}";
            }

            // Else just use the standard command.
            return $"{VanDerPauwResistivityCommand} {ExcitationType.GetParameter()},{sourceValue},{sourceRange},{voltageRange},{currentRange},{complianceLimit},{maxSamplesPerPowerCycle}," +
                   $"{blankingDelay},{sampleThickness},{minimalSignalToNoiseRatio}{samplingTime}";
        }

        #endregion
    }
}
