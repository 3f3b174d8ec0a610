/*
 * Holds one DC Hall result: the combined Hall voltage and current with their geometry C and D
 * counterparts, the carrier types, the raw data for each geometry and the compliance and overload
 * flags. Both constructors only store their arguments; the shorter one passes null for the two X
 * and Y average Hall voltages. Explicit DataMember orders fix the serialized member sequence. All
 * setters are private, so values are set at construction or by deserialization.
 */
using PrisaDex.MLInfrastructure;
using System.Runtime.Serialization;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class DcHallSample
    {
        /// <summary>
        /// Forwards to the full constructor with null X and Y averages, which are then omitted when
        /// serialized because of EmitDefaultValue false.
        /// </summary>
        public DcHallSample(double hallVoltageInVolts, double geometryCHallVoltageInVolts, double geometryDHallVoltageInVolts, double currentAverageInAmps, double geometryCCurrentAverageInAmps, double geometryDCurrentAverageInAmps, CarrierType carrierType, DcHallRawData geometryCRawData, DcHallRawData geometryDRawData, bool inCompliance, bool voltageOverload, bool currentOverload, CarrierType geometryCCarrierType, CarrierType geometryDCarrierType)
            : this(hallVoltageInVolts, geometryCHallVoltageInVolts, geometryDHallVoltageInVolts, currentAverageInAmps, geometryCCurrentAverageInAmps, geometryDCurrentAverageInAmps, carrierType, geometryCRawData, geometryDRawData, inCompliance, voltageOverload, currentOverload, geometryCCarrierType, geometryDCarrierType, null, null)
        {
        }

        /// <summary>
        /// No checks are made here: raw-data arguments may be stored as null, but
        /// HasReverseFieldData needs both of them set.
        /// </summary>
        public DcHallSample(double hallVoltageInVolts, double geometryCHallVoltageInVolts, double geometryDHallVoltageInVolts, double currentAverageInAmps, double geometryCCurrentAverageInAmps, double geometryDCurrentAverageInAmps, CarrierType carrierType, DcHallRawData geometryCRawData, DcHallRawData geometryDRawData, bool inCompliance, bool voltageOverload, bool currentOverload, CarrierType geometryCCarrierType, CarrierType geometryDCarrierType, double? hallVoltageXAverageInVolts, double? hallVoltageYAverageInVolts)
        {
            HallVoltageInVolts = hallVoltageInVolts;
            GeometryCHallVoltageInVolts = geometryCHallVoltageInVolts;
            GeometryDHallVoltageInVolts = geometryDHallVoltageInVolts;
            CurrentAverageInAmps = currentAverageInAmps;
            GeometryCCurrentAverageInAmps = geometryCCurrentAverageInAmps;
            GeometryDCurrentAverageInAmps = geometryDCurrentAverageInAmps;
            CarrierType = carrierType;
            GeometryCRawData = geometryCRawData;
            GeometryDRawData = geometryDRawData;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
            GeometryCCarrierType = geometryCCarrierType;
            GeometryDCarrierType = geometryDCarrierType;
            HallVoltageXAverageInVolts = hallVoltageXAverageInVolts;
            HallVoltageYAverageInVolts = hallVoltageYAverageInVolts;
        }

        [DataMember(Order = 1)]
        [Scriptable]
        public double HallVoltageInVolts { get; private set; }

        /// <summary>
        /// Nullable and left out of the output when null; orders 2 and 3 place these right after
        /// HallVoltageInVolts.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        [Scriptable]
        public double? HallVoltageXAverageInVolts { get; private set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        [Scriptable]
        public double? HallVoltageYAverageInVolts { get; private set; }

        [DataMember(Order = 4)]
        [Scriptable]
        public double GeometryCHallVoltageInVolts { get; private set; }

        [DataMember(Order = 5)]
        [Scriptable]
        public double GeometryDHallVoltageInVolts { get; private set; }

        [DataMember(Order = 6)]
        [Scriptable]
        public double CurrentAverageInAmps { get; private set; }

        [DataMember(Order = 7)]
        [Scriptable]
        public double GeometryCCurrentAverageInAmps { get; private set; }

        [DataMember(Order = 8)]
        [Scriptable]
        public double GeometryDCurrentAverageInAmps { get; private set; }

        [DataMember(Order = 9)]
        [Scriptable]
        public CarrierType CarrierType { get; private set; }

        [DataMember(Order = 10)]
        [Scriptable]
        public DcHallRawData GeometryCRawData { get; private set; }

        [DataMember(Order = 11)]
        [Scriptable]
        public DcHallRawData GeometryDRawData { get; private set; }

        [DataMember(Order = 12)]
        [Scriptable]
        public bool InCompliance { get; private set; }

        [DataMember(Order = 13)]
        [Scriptable]
        public bool VoltageOverload { get; private set; }

        [DataMember(Order = 14)]
        [Scriptable]
        public bool CurrentOverload { get; private set; }

        [DataMember(Order = 15)]
        [Scriptable]
        public CarrierType GeometryCCarrierType { get; private set; }

        [DataMember(Order = 16)]
        [Scriptable]
        public CarrierType GeometryDCarrierType { get; private set; }

        /// <summary>
        /// True only when both geometries carry a negative excitation; for example, C having one
        /// and D lacking it gives false. GeometryCRawData must be non-null, and GeometryDRawData
        /// too whenever C has a negative excitation, since both are dereferenced directly.
        /// </summary>
        [Scriptable]
        public bool HasReverseFieldData
        {
            get { return GeometryCRawData.NegativeExcitation != null && GeometryDRawData.NegativeExcitation != null; }
        }
    }
}
