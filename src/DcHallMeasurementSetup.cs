/*
 * Holds the serializable, scriptable settings for a DC Hall measurement and turns them into one
 * comma-separated start command string. It also defines a read-only record of one contact
 * configuration's raw excitation data. The constructors give every setting declared here a
 * starting value or take it from another setup. GenerateStartMeasurementCommand then combines
 * those settings with inherited values such as ExcitationValue, MeasurementRange, Resistivity and
 * SampleThicknessInMeters. The sample type picks the command prefix, and the firmware version
 * passed in decides whether two trailing parameters are appended.
 */
using System;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using System.Runtime.Serialization;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class DcHallMeasurementSetup : HallMeasurementSetupBase
    {
        const string VanDerPauwDcHallCommand = "HALl:DC:STARt";

        const string HallBarDcHallCommand = "HALl:HBAR:DC:STARt";

        /// <summary>
        /// Firmware versions are compared as plain integers: passing exactly this value appends
        /// MinimumSnr and SamplingTimeInSeconds to the command, and passing one less leaves them
        /// out.
        /// </summary>
        const int DetailedSnrFirmwareVersion = 2020061800;

        /// <summary>
        /// The parameterless form builds a van der Pauw setup, the same result as Create() with no
        /// argument.
        /// </summary>
        public DcHallMeasurementSetup ()
            : this (SampleType.VanDerPauw)
        {
        }

        public DcHallMeasurementSetup (SampleType sampleType)
            : base (sampleType)
        {
            Nplc = 1.0;
            ExcitationType = ExcitationType.Current;
            MeasurementMode = HallMeasurementMode.StandardResistance;
            ExcitationAutoRange = true;
            ExcitationRange = SpecialDouble.Auto;
            ExcitationMeasurementAutoRange = true;
            ExcitationMeasurementRange = SpecialDouble.Auto;
            ComplianceLimit = 10.0;
            MaxNumberOfSamples = 10;
            UserDefinedFieldReadingInTesla = 0.0;
            WithFieldReversal = true;

            // These two start as SpecialDouble.Default and appear in the command only for firmware
            // at or above DetailedSnrFirmwareVersion.
            MinimumSnr = SpecialDouble.Default;
            SamplingTimeInSeconds = SpecialDouble.Default;
        }

        /// <summary>
        /// Assigns each setting declared in this class from other; SpecialDouble properties are
        /// passed through SpecialDouble.Create rather than assigned directly.
        /// </summary>
        public DcHallMeasurementSetup (DcHallMeasurementSetup other) : base(other)
        {
            Nplc = other.Nplc;
            ExcitationType = other.ExcitationType;
            ExcitationAutoRange = other.ExcitationAutoRange;
            ExcitationRange = SpecialDouble.Create (other.ExcitationRange);
            ExcitationMeasurementAutoRange = other.ExcitationMeasurementAutoRange;
            ExcitationMeasurementRange = SpecialDouble.Create (other.ExcitationMeasurementRange);
            ComplianceLimit = other.ComplianceLimit;
            MaxNumberOfSamples = other.MaxNumberOfSamples;
            UserDefinedFieldReadingInTesla = other.UserDefinedFieldReadingInTesla;
            WithFieldReversal = other.WithFieldReversal;
            MinimumSnr = SpecialDouble.Create(other.MinimumSnr);
            MeasurementMode = other.MeasurementMode;
            SamplingTimeInSeconds = SpecialDouble.Create(other.SamplingTimeInSeconds);
        }

        [DataMember]
        [Scriptable]
        public HallMeasurementMode MeasurementMode
        {
            get;
            set;
        }

        [DataMember]
        [Scriptable]
        public double Nplc { get; set; }

        [DataMember]
        [Scriptable]
        public ExcitationType ExcitationType { get; set; }

        [DataMember]
        [Scriptable]
        public bool ExcitationAutoRange { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble ExcitationRange { get; set; }

        [DataMember]
        [Scriptable]
        public bool ExcitationMeasurementAutoRange { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble ExcitationMeasurementRange { get; set; }

        [DataMember]
        [Scriptable]
        public double ComplianceLimit { get; set; }

        [DataMember]
        [Scriptable]
        public int MaxNumberOfSamples { get; set; }

        /// <summary>
        /// Alias that reads and writes MaxNumberOfSamples; since both are data members backed by
        /// the same value, a payload holding both names ends with whichever is applied last.
        /// </summary>
        [DataMember]
        [Scriptable]
        [Obsolete]
        public int NumberOfSamplesToAverage
        {
            get { return MaxNumberOfSamples; }
            set { MaxNumberOfSamples = value; }
        }

        [DataMember]
        [Scriptable]
        public double UserDefinedFieldReadingInTesla { get; set; }

        [DataMember]
        [Scriptable]
        public bool WithFieldReversal { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble MinimumSnr { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble SamplingTimeInSeconds { get; set; }

        /// <summary>
        /// Scripting entry point equivalent to the sampleType constructor, with van der Pauw as the
        /// default.
        /// </summary>
        [Scriptable]
        public static DcHallMeasurementSetup Create(SampleType sampleType = SampleType.VanDerPauw)
        {
            return new DcHallMeasurementSetup(sampleType);
        }

        /// <summary>
        /// Parameter order is fixed: excitation type, excitation value, the two excitation ranges,
        /// current range, compliance, sample count, field reading, reversal flag, resistivity,
        /// blanking time, thickness, then the optional firmware-specific pair. The bool passed to
        /// FormatValueForScpi is true for Voltage on the excitation-side values and true for
        /// Current on the range and compliance values, so the two groups are flagged oppositely.
        /// </summary>
        public override string GenerateStartMeasurementCommand (int firmwareVersion)
        {
            var excitationValueParameter = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationValue);
            var excitationRangeParameter = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationRange, SpecialDouble.Auto);
            var excitationMeasurementRangeParameter = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationMeasurementRange, SpecialDouble.Auto);
            var currentRangeParameter = FormatValueForScpi(ExcitationType == ExcitationType.Current, MeasurementRange, SpecialDouble.Auto);
            var complianceLimitParameter = FormatValueForScpi(ExcitationType == ExcitationType.Current, ComplianceLimit);
            var blankingTime = FormatValueForScpi(BlankingTimeInSeconds, SpecialDouble.Default);
            var resistivityParameter = FormatValueForScpi(Resistivity, SpecialDouble.Default);
            // A null SampleThicknessInMeters becomes SpecialDouble.Default; a set value is written
            // with the invariant culture so the decimal separator stays a period, otherwise the
            // SpecialDouble's ParameterValue text is sent.
            var thickness = SampleThicknessInMeters ?? SpecialDouble.Default;
            var thicknessParameter = thickness.HasValue ? String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", thickness.Value) : thickness.ParameterValue;
            var versionSpecificParameters = String.Empty;
            // For older firmware this stays empty, so the command then ends right after the
            // thickness parameter.
            if (firmwareVersion >= DetailedSnrFirmwareVersion)
            {
                var snrParameter = FormatValueForScpi(MinimumSnr, SpecialDouble.Default);
                var samplingParameter = FormatValueForScpi(SamplingTimeInSeconds, SpecialDouble.Default);
                versionSpecificParameters = "," + snrParameter + "," + samplingParameter;
            }
            // Both branches build the same parameter list and differ only in the command prefix,
            // so a parameter change has to be made in both; the field reading uses the invariant
            // culture and reversal is sent as 1 or 0.
            if (SampleType == SampleType.HallBar)
            {
                return HallBarDcHallCommand + " " + ExcitationType.GetParameter() + "," + excitationValueParameter + "," +
                         excitationRangeParameter + "," + excitationMeasurementRangeParameter + "," + currentRangeParameter + "," +
                         complianceLimitParameter + "," + String.Format("{0},", MaxNumberOfSamples) +
                         String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},", UserDefinedFieldReadingInTesla) + String.Format("{0},", WithFieldReversal ? 1 : 0) +
                         resistivityParameter + "," + blankingTime + "," + thicknessParameter + versionSpecificParameters;
            }
            return VanDerPauwDcHallCommand + " " + ExcitationType.GetParameter() + "," + excitationValueParameter + "," +
                     excitationRangeParameter + "," + excitationMeasurementRangeParameter + "," + currentRangeParameter + "," +
                     complianceLimitParameter + "," + String.Format("{0},", MaxNumberOfSamples) +
                     String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},", UserDefinedFieldReadingInTesla) + String.Format("{0},", WithFieldReversal ? 1 : 0) +
                     resistivityParameter + "," + blankingTime + "," + thicknessParameter + versionSpecificParameters;
        }
    }

    /// <summary>
    /// All setters are private, so values come only from a constructor or from deserialization.
    /// </summary>
    [DataContract (Namespace="")]
    [Scriptable]
    public sealed class DcHallRawData
    {
        /// <summary>
        /// The single-excitation form stores the given excitation as PositiveExcitation and leaves
        /// NegativeExcitation null.
        /// </summary>
        public DcHallRawData (DcHallExcitation lowResistanceExcitation, string contactConfiguration)
        {
            PositiveExcitation = lowResistanceExcitation;
            NegativeExcitation = null;
            ContactConfiguration = contactConfiguration;
        }

        /// <summary>
        /// Json.NET uses this constructor when deserializing, matching its parameters to the
        /// serialized property names.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public DcHallRawData(DcHallExcitation positiveExcitation, DcHallExcitation negativeExcitation, string contactConfiguration)
        {
            PositiveExcitation = positiveExcitation;
            NegativeExcitation = negativeExcitation;
            ContactConfiguration = contactConfiguration;
        }

        [DataMember(Order = 1)]
        [Scriptable]
        public string ContactConfiguration { get; private set; }

        [DataMember(Order = 2)]
        [Scriptable]
        public DcHallExcitation PositiveExcitation { get; private set; }

        /// <summary>
        /// With EmitDefaultValue false, a null NegativeExcitation is left out of the serialized
        /// output instead of being written as null.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        [Scriptable]
        public DcHallExcitation NegativeExcitation { get; private set; }
    }
}
