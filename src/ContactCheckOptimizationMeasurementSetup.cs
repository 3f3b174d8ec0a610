using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using System;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// Measurement setup options used in conjuction with the ContactCheckOptimization script feature.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public class ContactCheckOptimizationMeasurementSetup : ContactCheckMeasurementSetupBase
    {
        /// <summary>
        /// This is only ever assigned null in the shown code, so the obsolete getter always returns
        /// null.
        /// </summary>
        private SpecialDouble groundingTimeInSeconds;

        /// <summary>
        /// Default constructor
        /// </summary>
        public ContactCheckOptimizationMeasurementSetup()
        {
            // The base constructor runs first and sets NumberOfPoints and MinimumRSquared to their
            // defaults. This body then adds the Nplc default of 1.
            Nplc = 1;
        }

        /// <summary>
        /// Copy constructor. Performs a one way mapping from one ContactCheckOptimizationMeasurementSetup to another.
        /// </summary>
        /// <param name="other"></param>
        public ContactCheckOptimizationMeasurementSetup(ContactCheckOptimizationMeasurementSetup other)
        {
            // Passing a null "other" throws a NullReferenceException on this first member access.
            MaxCurrentInAmps = SpecialDouble.Create(other.MaxCurrentInAmps);
            MaxVoltageInVolts = SpecialDouble.Create(other.MaxVoltageInVolts);
            NumberOfPoints = SpecialInteger.Create(other.NumberOfPoints);
            MinimumRSquared = SpecialDouble.Create(other.MinimumRSquared);
            SamplingTimeInSeconds = SpecialDouble.Create(other.SamplingTimeInSeconds);
            // GroundingTimeInSeconds is not copied. Its setter only forwards into
            // DebounceTimeInSeconds, which is copied here.
            DebounceTimeInSeconds = SpecialDouble.Create(other.DebounceTimeInSeconds);
            // Nplc is a plain double, so it is assigned directly rather than passed through
            // Create.
            Nplc = other.Nplc;
        }

        /// <summary>
        /// The length of time in "number of power line cycles."
        /// </summary>
        [DataMember]
        [Scriptable]
        public double Nplc { get; set; }

        /// <summary>
        /// The maximum allowed output current for the initial current and voltage measurements. 
        /// Used to scale ranges AFTER blanking time calculation.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble MaxCurrentInAmps { get; set; }

        /// <summary>
        /// The maximum allowed output voltage for the initial current and voltage measurements
        /// Used to scale ranges AFTER blanking time calculation.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble MaxVoltageInVolts { get; set; }

        /// <summary>
        /// The sampling time to be used. If not specified will use calculated blanking time.
        /// </summary>
        [DataMember]
        public SpecialDouble SamplingTimeInSeconds { get; set; }

        /// <summary>
        /// Time to sit at zero while grounded between channel measurements
        /// </summary>
        [Obsolete("Use DebounceTimeInSeconds instead.")]
        [DataMember]
        [Scriptable]
        public SpecialDouble GroundingTimeInSeconds
        {
            get => groundingTimeInSeconds;
            set
            {
                // A null value is ignored. A null or absent legacy member therefore never clears a
                // DebounceTimeInSeconds that is already set.
                if (value == null)
                {
                    return;
                }

                // A non-null legacy value is forwarded to DebounceTimeInSeconds and overwrites it.
                // If both members arrive, whichever is assigned later wins.
                DebounceTimeInSeconds = value;
                // The backing field stays null, so the old member holds no value of its own.
                groundingTimeInSeconds = null;
            }
        }

        /// <summary>
        /// Contact check query delay time in seconds between channel measurements
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble DebounceTimeInSeconds { get; set; }

        /// <summary>
        /// Scriptable factory for the default setup, equivalent to the parameterless constructor
        /// with Nplc = 1.
        /// </summary>
        [Scriptable]
        public static ContactCheckOptimizationMeasurementSetup Create()
        {
            return new ContactCheckOptimizationMeasurementSetup();
        }

        /// <summary>
        /// Generates the SCPI command to start a contact check measurement based on the saved setup.
        /// </summary>
        /// <param name="firmwareVersion">The firmware version of the instrument.</param>
        /// <returns>The formatted SCPI command.</returns>
        public override string GenerateStartMeasurementCommand(int firmwareVersion)
        {
            // Unset values fall back to SpecialDouble.Default. The leading flag is the only
            // difference between the current and voltage calls.
            var maxCurrent = FormatValueForScpi(false, MaxCurrentInAmps, SpecialDouble.Default);
            var maxVoltage = FormatValueForScpi(true, MaxVoltageInVolts, SpecialDouble.Default);
            // A null NumberOfPoints falls back to SpecialInteger.Default instead of throwing.
            var numberOfPoints = (NumberOfPoints ?? SpecialInteger.Default).ParameterValue;
            var minimumRSquared = FormatValueForScpi(MinimumRSquared, SpecialDouble.Default);
            var samplingTimeFormat = string.Empty;
            // Firmware older than this number gets a four-argument command. This number or newer
            // gets a fifth, sampling-time argument.
            if (firmwareVersion >= M91FastHallDriver.ScpiFirmwareVersionChange)
            {
                var samplingTime = FormatValueForScpi(SamplingTimeInSeconds, SpecialDouble.Default);
                // The leading comma is part of the fragment, so older firmware gets no trailing
                // comma.
                samplingTimeFormat = $",{samplingTime}";
            }
            // Example shapes: "CCHeck:STARt i,v,n,r" below the firmware threshold, and
            // "CCHeck:STARt i,v,n,r,s" at or above it.
            return $"CCHeck:STARt {maxCurrent},{maxVoltage},{numberOfPoints},{minimumRSquared}{samplingTimeFormat}";
        }
    }
}
