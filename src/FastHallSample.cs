/*
 * Carries one computed fast Hall result: Hall voltage and coefficients, carrier type,
 * concentrations and mobility, together with the field reading and average current, the compliance
 * and overload flags, and the raw data for each field direction. Every serialized value is set
 * once through the constructor and exposed through private setters. Hall resistance is not stored
 * but computed on each read from the Hall voltage and the average current.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;


namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class FastHallSample
    {
        /// <summary>
        /// Each argument is stored unchanged with no range or null checks, so a null raw-data
        /// configuration is kept as given.
        /// </summary>
        public FastHallSample(
            double hallVoltageInVolts,
            double hallCoefficientInMetersCubedPerCoulomb,
            double sheetHallCoefficientInMetersSquaredPerCoulomb,
            CarrierType carrierType,
            double carrierConcentrationPerMetersCubed,
            double sheetCarrierConcentrationPerMetersSquared,
            double mobilityInMetersSquaredPerVoltSecond,
            double fieldReadingInTesla,
            double currentAverageInAmps,
            bool inCompliance,
            bool voltageOverload,
            bool currentOverload,
            FastHallRawData positiveFieldConfiguration,
            FastHallRawData negativeFieldConfiguration)
        {
            HallVoltageInVolts = hallVoltageInVolts;
            HallCoefficientInMetersCubedPerCoulomb = hallCoefficientInMetersCubedPerCoulomb;
            SheetHallCoefficientInMetersSquaredPerCoulomb = sheetHallCoefficientInMetersSquaredPerCoulomb;
            CarrierType = carrierType;
            CarrierConcentrationPerMetersCubed = carrierConcentrationPerMetersCubed;
            SheetCarrierConcentrationPerMetersSquared = sheetCarrierConcentrationPerMetersSquared;
            MobilityInMetersSquaredPerVoltSecond = mobilityInMetersSquaredPerVoltSecond;
            FieldReadingInTesla = fieldReadingInTesla;
            CurrentAverageInAmps = currentAverageInAmps;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
            PositiveFieldConfiguration = positiveFieldConfiguration;
            NegativeFieldConfiguration = negativeFieldConfiguration;
        }

        [DataMember]
        [Scriptable]
        public double HallVoltageInVolts { get; private set; }

        [DataMember]
        [Scriptable]
        public double HallCoefficientInMetersCubedPerCoulomb { get; private set; }

        [DataMember]
        [Scriptable]
        public double SheetHallCoefficientInMetersSquaredPerCoulomb { get; private set; }

        [DataMember]
        [Scriptable]
        public CarrierType CarrierType { get; private set; }

        [DataMember]
        [Scriptable]
        public double CarrierConcentrationPerMetersCubed { get; private set; }

        [DataMember]
        [Scriptable]
        public double SheetCarrierConcentrationPerMetersSquared { get; private set; }

        [DataMember]
        [Scriptable]
        public double MobilityInMetersSquaredPerVoltSecond { get; private set; }

        [DataMember]
        [Scriptable]
        public double FieldReadingInTesla { get; private set; }

        /// <summary>
        /// Example: 0.002 V over 0.001 A gives 2 ohms; a zero current gives infinity or NaN under
        /// double division rather than an exception. This property has no DataMember attribute, so
        /// it is not serialized.
        /// </summary>
        public double HallResistanceInOhms => HallVoltageInVolts / CurrentAverageInAmps;

        [DataMember]
        [Scriptable]
        public double CurrentAverageInAmps { get; private set; }

        [DataMember]
        [Scriptable]
        public bool InCompliance { get; private set; }

        [DataMember]
        [Scriptable]
        public bool VoltageOverload { get; private set; }

        [DataMember]
        [Scriptable]
        public bool CurrentOverload { get; private set; }

        /// <summary>
        /// The positive and negative field configurations each hold a positive and a negative
        /// excitation record, so a complete sample carries four excitation records.
        /// </summary>
        [DataMember]
        [Scriptable]
        public FastHallRawData PositiveFieldConfiguration { get; private set; }

        [DataMember]
        [Scriptable]
        public FastHallRawData NegativeFieldConfiguration { get; private set; }
    }
}
