/*
 * Describes the parameters of one contact-check run and turns them into the single start command
 * string sent to the instrument. The constructors either set auto ranges and default timings, or
 * copy another setup and rebuild each SpecialDouble through SpecialDouble.Create.
 * GenerateStartMeasurementCommand picks the Van der Pauw or Hall-bar command by SampleType and
 * formats each parameter with FormatValueForScpi. It appends the sampling time only when
 * firmwareVersion reaches M91FastHallDriver.ScpiFirmwareVersionChange. The obsolete
 * GroundingTimeInSeconds setter forwards any value to DebounceTimeInSeconds.
 */
using System;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public class ContactCheckMeasurementSetup : ContactCheckMeasurementSetupBase
    {
        /// <summary>
        /// GenerateStartMeasurementCommand uses the Van der Pauw command only for
        /// SampleType.VanDerPauw and the Hall-bar command for any other sample type.
        /// </summary>
        private const string VanDerPauwContactCheckCommand = "CCHeck:STARt:MANual";
        private const string HallBarContactCheckCommand = "CCHeck:HBAR:STARt";

        /// <summary>
        /// Only the setter assigns this field, and it assigns null, so the getter always returns
        /// null.
        /// </summary>
        private SpecialDouble groundingTimeInSeconds;
        [DataMember]
        [Scriptable]
        [Obsolete("Use DebounceTimeInSeconds instead.")]
        public SpecialDouble GroundingTimeInSeconds
        {
            get => groundingTimeInSeconds;
            set
            {
                // A null value is ignored, so it cannot wipe a DebounceTimeInSeconds that is
                // already set.
                if (value == null)
                {
                    return;
                }

                // Forward to the new property name and throw away this setting.
                DebounceTimeInSeconds = value;
                groundingTimeInSeconds = null;
            }
        }

        /// <summary>
        /// Ranges start on automatic and timings on SpecialDouble.Default; SampleType keeps its
        /// enum default unless the SampleType constructor sets it.
        /// </summary>
        public ContactCheckMeasurementSetup()
        {
            MeasurementRange = SpecialDouble.Auto;
            MeasurementAutoRange = true;
            ExcitationRange = SpecialDouble.Auto;
            ExcitationAutoRange = true;
            VoltageExcitationMeasurementRange = SpecialDouble.Auto;
            VoltageExcitationMeasurementAutoRange = true;
            BlankingTimeInSeconds = SpecialDouble.Default;
            DebounceTimeInSeconds = SpecialDouble.Default;
            SamplingTimeInSeconds = SpecialDouble.Default;
        }

        /// <summary>
        /// Runs the default constructor first, so the auto-range and timing defaults apply before
        /// SampleType is set.
        /// </summary>
        public ContactCheckMeasurementSetup(SampleType sampleType) : this()
        {
            SampleType = sampleType;
        }

        /// <summary>
        /// Does not chain to this(), so every field the copy needs is assigned here. A null other
        /// throws NullReferenceException, and GroundingTimeInSeconds is not copied because it only
        /// ever reads null.
        /// </summary>
        public ContactCheckMeasurementSetup(ContactCheckMeasurementSetup other)
        {
            SampleType = other.SampleType;
            ExcitationType = other.ExcitationType;
            ExcitationValueStart = other.ExcitationValueStart;
            ExcitationValueEnd = other.ExcitationValueEnd;
            ExcitationRange = SpecialDouble.Create(other.ExcitationRange);
            ExcitationAutoRange = other.ExcitationAutoRange;
            MeasurementRange = SpecialDouble.Create(other.MeasurementRange);
            MeasurementAutoRange = other.MeasurementAutoRange;
            VoltageExcitationMeasurementRange = SpecialDouble.Create(other.VoltageExcitationMeasurementRange);
            VoltageExcitationMeasurementAutoRange = other.VoltageExcitationMeasurementAutoRange;
            ComplianceLimit = other.ComplianceLimit;
            NumberOfPoints = other.NumberOfPoints;
            MinimumRSquared = other.MinimumRSquared;
            BlankingTimeInSeconds = SpecialDouble.Create(other.BlankingTimeInSeconds);
            DebounceTimeInSeconds = SpecialDouble.Create(other.DebounceTimeInSeconds);
            SamplingTimeInSeconds = SpecialDouble.Create(other.SamplingTimeInSeconds);
        }

        /// <summary>
        /// Lacks DataMember, so the data contract leaves it out while the neighbouring properties
        /// are persisted.
        /// </summary>
        public SampleType SampleType { get; set; }

        [DataMember]
        [Scriptable]
        public ExcitationType ExcitationType { get; set; }

        [DataMember]
        [Scriptable]
        public double ExcitationValueStart { get; set; }

        [DataMember]
        [Scriptable]
        public double ExcitationValueEnd { get; set; }

        [DataMember]
        [Scriptable]
        public bool ExcitationAutoRange { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble ExcitationRange { get; set; }

        [DataMember]
        [Scriptable]
        public bool MeasurementAutoRange { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble MeasurementRange { get; set; }

        [DataMember]
        [Scriptable]
        public bool VoltageExcitationMeasurementAutoRange { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble VoltageExcitationMeasurementRange { get; set; }

        [DataMember]
        [Scriptable]
        public double ComplianceLimit { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble BlankingTimeInSeconds { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble DebounceTimeInSeconds { get; set; }

        /// <summary>
        /// Unlike its neighbours it lacks Scriptable, though it is still a DataMember and is still
        /// sent in the command on newer firmware.
        /// </summary>
        [DataMember]
        public SpecialDouble SamplingTimeInSeconds { get; set;  }

        /// <summary>
        /// Creates a ContactCheckMeasurementSetup object that can be populated with values.
        /// </summary>
        /// <param name="sampleType"> Sets the SampleType property.</param>
        [Scriptable]
        public static ContactCheckMeasurementSetup Create(SampleType sampleType = SampleType.VanDerPauw)
        {
            return new ContactCheckMeasurementSetup(sampleType);
        }

        /// <summary>
        /// The command carries nine comma-separated parameters, or ten when firmwareVersion is at
        /// least M91FastHallDriver.ScpiFirmwareVersionChange.
        /// </summary>
        public override string GenerateStartMeasurementCommand(int firmwareVersion)
        {
            // The first argument is true for Voltage excitation on the start, end and excitation
            // range values, but true for Current excitation on the measurement range and
            // compliance limit, so those two follow the opposite quantity from the excitation.
            var excitationStartValueString = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationValueStart);
            var excitationEndValueString = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationValueEnd);

            // The two ranges pass SpecialDouble.Auto as the third argument, while R-squared,
            // blanking and sampling pass SpecialDouble.Default.
            var excitationRangeString = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationRange, SpecialDouble.Auto);
            var measurementRangeString = FormatValueForScpi(ExcitationType == ExcitationType.Current, MeasurementRange, SpecialDouble.Auto);

            var complianceLimitString = FormatValueForScpi(ExcitationType == ExcitationType.Current, ComplianceLimit);

            var minimumRSquared = FormatValueForScpi(MinimumRSquared, SpecialDouble.Default);
            var blankingTimeString = FormatValueForScpi(BlankingTimeInSeconds, SpecialDouble.Default);
            // A null NumberOfPoints falls back to SpecialInteger.Default before its ParameterValue
            // is read.
            var numberOfPoints = (NumberOfPoints ?? SpecialInteger.Default).ParameterValue;

            var command = SampleType == SampleType.VanDerPauw ? VanDerPauwContactCheckCommand : HallBarContactCheckCommand;

            // Stays empty for older firmware, so no trailing comma is added and the command ends
            // after the blanking time.
            string samplingTimeString = string.Empty;
            if (firmwareVersion >= M91FastHallDriver.ScpiFirmwareVersionChange)
            {
                var samplingTime = FormatValueForScpi(SamplingTimeInSeconds, SpecialDouble.Default);
                samplingTimeString = $",{samplingTime}";
            }

            // The result has the shape "<command> <excitation type>,<start>,<end>,<excitation
            // range>,<measurement range>,<compliance>,<points>,<min R-squared>,<blanking>" plus
            // ",<sampling>" when the firmware allows it.
            return $"{command} {ExcitationType.GetParameter()},{excitationStartValueString},{excitationEndValueString},{excitationRangeString},{measurementRangeString},{complianceLimitString},{numberOfPoints},{minimumRSquared},{blankingTimeString}{samplingTimeString}";
        }
    }
}
