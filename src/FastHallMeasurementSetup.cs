/*
 * Describes the settings of a fast Hall measurement and turns them into an SCPI-style start
 * command string. Properties are data-contract serializable and scriptable. Static factories build
 * either a plain setup or a linked one, and a copy constructor builds a setup from another.
 * GenerateStartMeasurementCommand reads the current property values at call time and formats each
 * one through FormatValueForScpi. It returns the short linked command when
 * LinkToLastContactCheckAndResistivity is set, or otherwise the full command, whose last
 * sampling-time field depends on the firmware version passed in.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;

namespace PrisaDex
{
    /// <summary>
    /// Namespace set to an empty string makes the serialized elements carry no XML namespace.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class FastHallMeasurementSetup : MeasurementSetupBase
    {
        /// <summary>
        /// Only Nplc is given a value here (1); every other property keeps its type default, so the
        /// link flag is false and the full command is built unless a caller changes it.
        /// </summary>
        public FastHallMeasurementSetup()
        {
            Nplc = 1d;
        }

        /// <summary>
        /// Plain doubles, bools and the enum are assigned directly, while the range, time,
        /// thickness, resistivity and SNR values are passed through their Create factories before
        /// being stored.
        /// </summary>
        public FastHallMeasurementSetup(FastHallMeasurementSetup other)
        {

            LinkToLastContactCheckAndResistivity = other.LinkToLastContactCheckAndResistivity;
            ExcitationType = other.ExcitationType;
            ExcitationValue = other.ExcitationValue;
            ExcitationRange = SpecialDouble.Create(other.ExcitationRange);
            ExcitationMeasurementRange = SpecialDouble.Create(other.ExcitationMeasurementRange);
            MeasurementRange = SpecialDouble.Create(other.MeasurementRange);
            ComplianceLimit = other.ComplianceLimit;
            MaxNumberOfSamples = other.MaxNumberOfSamples;
            UserDefinedFieldReadingInTesla = other.UserDefinedFieldReadingInTesla;
            Resistivity = SpecialDouble.Create(other.Resistivity);
            BlankingTimeInSeconds = SpecialDouble.Create(other.BlankingTimeInSeconds);
            NumberOfVoltageCompensationSamplesToAverage = SpecialInteger.Create(other.NumberOfVoltageCompensationSamplesToAverage);
            SampleThicknessInMeters = SpecialDouble.Create(other.SampleThicknessInMeters);
            MinimumHallVoltageSnr = SpecialDouble.Create(other.MinimumHallVoltageSnr);
            SamplingTimeInSeconds = SpecialDouble.Create(other.SamplingTimeInSeconds);
            Nplc = other.Nplc;
        }
        /// <summary>
        /// Nplc does not appear in either command string built by GenerateStartMeasurementCommand.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double Nplc { get; set; }

        /// <summary>
        /// When true, the generated command leaves out the excitation type, value and ranges, the
        /// compliance limit, resistivity, blanking time and sampling time.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool LinkToLastContactCheckAndResistivity { get; set; }
        [DataMember]
        [Scriptable]
        public ExcitationType ExcitationType { get; set; }

        [DataMember]
        [Scriptable]
        public double ExcitationValue { get; set; }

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
        public bool MeasurementAutoRange { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble MeasurementRange { get; set; }

        [DataMember]
        [Scriptable]
        public double ComplianceLimit { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialInteger MaxNumberOfSamples { get; set; }

        [DataMember]
        [Scriptable]
        public double UserDefinedFieldReadingInTesla { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble Resistivity { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble BlankingTimeInSeconds { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialInteger NumberOfVoltageCompensationSamplesToAverage { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble SampleThicknessInMeters { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble MinimumHallVoltageSnr { get; set; }

        /// <summary>
        /// This value reaches the command only in the non-linked form, and only when the firmware
        /// version is at or above M91FastHallDriver.ScpiFirmwareVersionChange.
        /// </summary>
        [DataMember]
        public SpecialDouble SamplingTimeInSeconds { get; set; }

        [Scriptable]
        public static FastHallMeasurementSetup Create()
        {
            return new FastHallMeasurementSetup();
        }

        /// <summary>
        /// Each CreateWithLink overload sets the link flag, so the linked command is shaped by the
        /// field reading, the arguments given, and anything set afterwards; the other properties
        /// are left as the default constructor set them.
        /// </summary>
        [Scriptable]
        public static FastHallMeasurementSetup CreateWithLink(double userDefinedFieldReadingInTesla)
        {
            return new FastHallMeasurementSetup()
            {
                LinkToLastContactCheckAndResistivity = true,

                UserDefinedFieldReadingInTesla = userDefinedFieldReadingInTesla
            };
        }

        [Scriptable]
        public static FastHallMeasurementSetup CreateWithLink(double userDefinedFieldReadingInTesla, SpecialDouble sampleThicknessInMeters)
        {
            return new FastHallMeasurementSetup()
            {
                LinkToLastContactCheckAndResistivity = true,

                UserDefinedFieldReadingInTesla = userDefinedFieldReadingInTesla,

                SampleThicknessInMeters = sampleThicknessInMeters
            };
        }

        [Scriptable]
        public static FastHallMeasurementSetup CreateWithLink(double userDefinedFieldReadingInTesla, SpecialDouble measurementRange, SpecialInteger maxNumberOfSamples, SpecialDouble minimumHallVoltageSnr, SpecialInteger numberOfVoltageCompensationSamplesToAverage, SpecialDouble sampleThicknessInMeters)
        {
            return new FastHallMeasurementSetup()
            {
                LinkToLastContactCheckAndResistivity = true,

                UserDefinedFieldReadingInTesla = userDefinedFieldReadingInTesla,

                MeasurementRange = measurementRange,

                MaxNumberOfSamples = maxNumberOfSamples,

                MinimumHallVoltageSnr = minimumHallVoltageSnr,

                NumberOfVoltageCompensationSamplesToAverage = numberOfVoltageCompensationSamplesToAverage,

                SampleThicknessInMeters = sampleThicknessInMeters
            };
        }

        /// <summary>
        /// Every field is formatted before the branch, so both command forms use the same text for
        /// the values they share; the string is rebuilt on each call and nothing is stored.
        /// </summary>
        public override string GenerateStartMeasurementCommand(int firmwareVersion)
        {
            // The boolean first argument is true under voltage excitation for the excitation value
            // and both excitation ranges, but true under current excitation for the measurement
            // range and compliance limit, so changing ExcitationType switches which group gets
            // that flag.
            string excitationValue =
                FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationValue);

            string excitationRange =
                FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationRange, SpecialDouble.Auto);

            string excitationMeasurementRange =
                FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationMeasurementRange, SpecialDouble.Auto);

            string measurementRange =
                FormatValueForScpi(ExcitationType == ExcitationType.Current, MeasurementRange, SpecialDouble.Auto);

            string complianceLimit =
                FormatValueForScpi(ExcitationType == ExcitationType.Current, ComplianceLimit);

            string maxNumberOfSamples =
                FormatValueForScpi(MaxNumberOfSamples, SpecialInteger.Default);

            string blankingTime =
                FormatValueForScpi(BlankingTimeInSeconds, SpecialDouble.Default);

            string resistivity =
                FormatValueForScpi(Resistivity, SpecialDouble.Default);

            // A null property is replaced by SpecialInteger.Default, and its ParameterValue text
            // is used directly instead of going through FormatValueForScpi.
            string numberOfVoltageCompensationSamplesToAverage =
                (NumberOfVoltageCompensationSamplesToAverage ?? SpecialInteger.Default).ParameterValue;

            string sampleThicknessInMeters =
                FormatValueForScpi(SampleThicknessInMeters, SpecialDouble.Default);

            string minimumHallVoltageSnr =
                FormatValueForScpi(MinimumHallVoltageSnr, SpecialDouble.Default);

            // Sampling time is optionnal and is only supported with firmware version 2020061800 and above
            string samplingTimeInSeconds = String.Empty;
            // When the version is below the threshold, the field stays empty, so the full command
            // ends at the SNR field.
            if (firmwareVersion >= M91FastHallDriver.ScpiFirmwareVersionChange)
            {
                string samplingTimeInSecondsInput =
                FormatValueForScpi(SamplingTimeInSeconds, SpecialDouble.Default);

                // The separator is prepended here so that older firmware gets a list with no
                // trailing comma.
                samplingTimeInSeconds = "," + samplingTimeInSecondsInput;
            }

            // Example: a field reading of 0.5 gives "FASThall:STARt:LINk 0.5," followed by
            // measurement range, max samples, SNR, compensation sample count and thickness, six
            // fields in all; SNR comes before the compensation count here, but last in the full
            // command.
            if (LinkToLastContactCheckAndResistivity)
            {
                // The field value is formatted with the invariant culture, so it always uses a
                // decimal point and adds no separator to this list.
                return
                    "FASThall:STARt:LINk " +
                    $"{UserDefinedFieldReadingInTesla.ToString(CultureInfo.InvariantCulture)}," +
                    measurementRange + "," +
                    maxNumberOfSamples + "," +
                    minimumHallVoltageSnr + "," +
                    numberOfVoltageCompensationSamplesToAverage + "," +
                    sampleThicknessInMeters;
            }

            // The full command has 13 comma-separated fields in fixed positions, starting with the
            // excitation type parameter, plus a 14th when the sampling time is allowed; changing
            // the concatenation order changes which value sits in each slot.
            return
                "FASThall:STARt " +
                ExcitationType.GetParameter() + "," +
                excitationValue + "," +
                excitationRange + "," +
                excitationMeasurementRange + "," +
                measurementRange + "," +
                complianceLimit + "," +
                $"{UserDefinedFieldReadingInTesla.ToString(CultureInfo.InvariantCulture)}," +
                maxNumberOfSamples + "," +
                resistivity + "," +
                blankingTime + "," +
                numberOfVoltageCompensationSamplesToAverage + "," +
                sampleThicknessInMeters + "," +
                minimumHallVoltageSnr + 
                samplingTimeInSeconds;
        }
    }
}
