/*
 * Abstract base for the Hall measurement settings that derived setups share: sample type,
 * thickness, excitation value, resistivity, timing and range choices. One constructor fills
 * defaults and the other builds a setup from an existing one. The obsolete GroundingTimeInSeconds
 * property redirects old data into DebounceTimeInSeconds.
 */
using System;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public abstract class HallMeasurementSetupBase : MeasurementSetupBase
    {
        /// <summary>
        /// Data contract deserialization skips constructors, so these defaults apply only to
        /// instances built in code; auto-range starts on, with MeasurementRange at
        /// SpecialDouble.Auto.
        /// </summary>
        protected HallMeasurementSetupBase(SampleType sampleType)
        {
            SampleType = sampleType;
            SampleThicknessInMeters = null;
            ExcitationValue = 0;
            Resistivity = null;
            BlankingTimeInSeconds = SpecialDouble.Default;
            MeasurementAutoRange = true;
            MeasurementRange = SpecialDouble.Auto;
            DebounceTimeInSeconds = SpecialDouble.Default;
        }

        /// <summary>
        /// Each SpecialDouble goes through SpecialDouble.Create rather than reusing the other
        /// object's reference, while SampleType, ExcitationValue and MeasurementAutoRange are
        /// assigned directly.
        /// </summary>
        protected HallMeasurementSetupBase(HallMeasurementSetupBase other)
        {
            SampleType = other.SampleType;
            ExcitationValue = other.ExcitationValue;
            Resistivity = SpecialDouble.Create(other.Resistivity);
            BlankingTimeInSeconds = SpecialDouble.Create(other.BlankingTimeInSeconds);
            DebounceTimeInSeconds = SpecialDouble.Create(other.DebounceTimeInSeconds);
            SampleThicknessInMeters = SpecialDouble.Create(other.SampleThicknessInMeters);
            MeasurementAutoRange = other.MeasurementAutoRange;
            MeasurementRange = SpecialDouble.Create(other.MeasurementRange);
        }

        [DataMember, Scriptable]
        public SampleType SampleType 
        { 
            get; private set; 
        }

        [DataMember, Scriptable]
        public SpecialDouble SampleThicknessInMeters 
        { 
            get; 
            set; 
        }

        [DataMember, Scriptable]
        public double ExcitationValue 
        { 
            get; 
            set; 
        }

        [DataMember, Scriptable]
        public SpecialDouble Resistivity 
        {
            get; 
            set;
        }

        [DataMember, Scriptable]
        public SpecialDouble BlankingTimeInSeconds 
        {
            get; 
            set; 
        }

        /// <summary>
        /// Members without Order are read alphabetically, so DebounceTimeInSeconds is set before
        /// this property, and a non-null grounding value in stored data overrides it.
        /// </summary>
        [DataMember, Scriptable]
        [Obsolete("Use DebounceTimeInSeconds instead.")]
        public SpecialDouble GroundingTimeInSeconds
        {
            get => groundingTimeInSeconds;
            set
            {
                // A null write is ignored and so cannot clear DebounceTimeInSeconds; a non-null
                // value moves to DebounceTimeInSeconds and the backing field stays null, so the
                // getter only ever returns null.
                if (value is null) return;
                DebounceTimeInSeconds = value;
                groundingTimeInSeconds = null;
            }
        }

        [DataMember, Scriptable]
        public SpecialDouble DebounceTimeInSeconds 
        { 
            get;
            set;
        }

        [DataMember(Name = "MeasurementAutoRange"), Scriptable]
        public bool MeasurementAutoRange
        {
            get; 
            set;
        }

        [DataMember(Name = "MeasurementRange"), Scriptable]
        public SpecialDouble MeasurementRange
        {
            get;
            set;
        }

        private SpecialDouble groundingTimeInSeconds;
    }
}
