using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// One measured DC Hall result. The headline values are copied out of a DcHallSample, together
    /// with raw data for each field direction and each geometry.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public class DcHallResultSample
    {
        /// <summary>
        /// sample must not be null, because its fields are read right away. The negative-field raw
        /// data is optional and stays null when not given.
        /// </summary>
        public DcHallResultSample (
            DcHallSample sample,
            DcHallRawData positiveFieldGeometryCData, 
            DcHallRawData positiveFieldGeometryDData, 
            DcHallRawData negativeFieldGeometryCData = null,
            DcHallRawData negativeFieldGeometryDData = null)
        {
            DcHallSample = sample;

            HallVoltageInVolts = sample.HallVoltageInVolts;
            GeometryCHallVoltageInVolts = sample.GeometryCHallVoltageInVolts;
            GeometryDHallVoltageInVolts = sample.GeometryDHallVoltageInVolts;
            CurrentAverageInAmps = sample.CurrentAverageInAmps;
            GeometryCCurrentAverageInAmps = sample.GeometryCCurrentAverageInAmps;
            GeometryDCurrentAverageInAmps = sample.GeometryDCurrentAverageInAmps;
            CarrierType = sample.CarrierType;
            InCompliance = sample.InCompliance;
            VoltageOverload = sample.VoltageOverload;
            CurrentOverload = sample.CurrentOverload;

            PositiveFieldGeometryCData = positiveFieldGeometryCData;
            PositiveFieldGeometryDData = positiveFieldGeometryDData;
            NegativeFieldGeometryCData = negativeFieldGeometryCData;
            NegativeFieldGeometryDData = negativeFieldGeometryDData;
        }

        /// <summary>
        /// Used by Json.NET to deserialize. The properties are then filled by the serializer
        /// through their private setters, not by this constructor.
        /// </summary>
        [JsonConstructor]
        private DcHallResultSample ()
        {
        }

        /// <summary>
        /// This property has no DataMember, so the source sample is not part of the data contract.
        /// It is only set through the public constructor.
        /// </summary>
        public DcHallSample DcHallSample { get; }

        /// <summary>
        /// Gets the hall voltage.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double HallVoltageInVolts { get; private set; }

        /// <summary>
        /// Gets the hall voltage computed with geometry C contacts
        /// </summary>
        [DataMember]
        [Scriptable]
        public double GeometryCHallVoltageInVolts { get; private set; }


        /// <summary>
        /// Gets the hall voltage computed with geometry D contacts
        /// </summary>
        [DataMember]
        [Scriptable]
        public double GeometryDHallVoltageInVolts { get; private set; }

        /// <summary>
        /// Gets a value indicating the average of the measured currents.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double CurrentAverageInAmps { get; private set; }

        /// <summary>
        /// Gets a value indicating the average of the measured currents for geometry C.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double GeometryCCurrentAverageInAmps { get; private set; }

        /// <summary>
        /// Gets a value indicating the average of the measured currents for geometry D.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double GeometryDCurrentAverageInAmps { get; private set; }

        /// <summary>
        /// Gets the sample's carrier type.
        /// </summary>
        [DataMember]
        [Scriptable]
        public CarrierType CarrierType { get; private set; }

        /// <summary>
        /// Gets a value indicating the raw data for a positive field measurement using the low resistance configuration.
        /// </summary>
        [DataMember]
        [Scriptable]
        public DcHallRawData PositiveFieldGeometryCData { get; private set; }

        /// <summary>
        /// Gets a value indicating the raw data for a positive field measurement using the high resistance configuration.
        /// </summary>
        [DataMember]
        [Scriptable]
        public DcHallRawData PositiveFieldGeometryDData { get; private set; }

        /// <summary>
        /// Gets a value indicating the raw data for the low resistance measurement when the field is reversed.
        /// </summary>
        [DataMember]
        [Scriptable]
        public DcHallRawData NegativeFieldGeometryCData { get; private set; }

        /// <summary>
        /// Gets a value indicating the raw data for the high resistance measurement when the field is reversed.
        /// </summary>
        [DataMember]
        [Scriptable]
        public DcHallRawData NegativeFieldGeometryDData { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the sample is in compliance.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool InCompliance { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the voltage measured is above the range setting.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool VoltageOverload { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the current sourced is above the range setting.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool CurrentOverload { get; private set; }
    }
}
