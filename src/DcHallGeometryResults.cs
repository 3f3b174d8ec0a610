using PrisaDex.MLInfrastructure;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// Calculated results of a single Hall Voltage, Current, and related values for a specific magnetic field setup, and specific sample geometry and thickness.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public class DcHallGeometryResults
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="hallVoltageAverageInVolts">The average Hall voltage in volts.</param>
        /// <param name="currentAverageInAmps">The average current in amperes.</param>
        /// <param name="hallVoltageStandardErrorInVolts">The Hall voltage standard error in volts.</param>
        /// <param name="hallCoefficientAverageInMetersCubedPerCoulomb">The Hall coefficient calculated using average values in meters^3/coulomb.</param>
        /// <param name="sheetHallCoefficientAverageInMetersSquaredPerCoulomb">The sheet Hall coefficient calculated using average values in meters^2/coulomb.</param>
        /// <param name="hallCoefficientStandardErrorInMetersCubedPerCoulomb">The Hall coefficient standard error in meters^3/coulomb.</param>
        /// <param name="sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb">The sheet Hall coefficient standard error in meters^2/coulomb.</param>
        /// <param name="carrierConcentrationAveragePerMetersCubed">The average carrier concentration in #/meters^3.</param>
        /// <param name="sheetCarrierConcentrationAveragePerMetersSquared">The average sheet carrier concentration in #/meters^2.</param>
        /// <param name="carrierConcentrationStandardErrorPerMetersCubed">The carrier concentration standard error in #/meters^3.</param>
        /// <param name="sheetCarrierConcentrationStandardErrorPerMetersSquared">The sheet carrier concentration standard error in #/meters^2.</param>
        /// <param name="positiveFieldResultsSummary">The results of all measurements taken at the positive magnetic field setpoint.</param>
        /// <param name="negativeFieldResultsSummary">The results of all measurements taken at the negative magnetic field setpoint.</param>
        /// <param name="carrierType">Indicates the dominant carrier type.</param>
        /// <param name="pTypeCount">The number of hall coefficients measured as positive.</param>
        /// <param name="nTypeCount">The number of hall coefficients measured as negative.</param>
        /// <param name="inCompliance">Indicates whether the instrument was in compliance during all measurements.</param>
        /// <param name="voltageOverload">Indicates whether the Hall voltage channel was overloaded during at least one measurement.</param>
        /// <param name="currentOverload">Indicates whether the excitation current was overloaded during at least one measurement.</param>
        public DcHallGeometryResults(double hallVoltageAverageInVolts, double currentAverageInAmps, double hallVoltageStandardErrorInVolts,
            double hallCoefficientAverageInMetersCubedPerCoulomb, double sheetHallCoefficientAverageInMetersSquaredPerCoulomb,
            double hallCoefficientStandardErrorInMetersCubedPerCoulomb, double sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb,
            double carrierConcentrationAveragePerMetersCubed, double sheetCarrierConcentrationAveragePerMetersSquared,
            double carrierConcentrationStandardErrorPerMetersCubed, double sheetCarrierConcentrationStandardErrorPerMetersSquared,
            DcHallFieldResultSummary positiveFieldResultsSummary, DcHallFieldResultSummary negativeFieldResultsSummary,
            CarrierType carrierType, int pTypeCount, int nTypeCount,
            bool inCompliance, bool voltageOverload, bool currentOverload)
        {
            // All values are stored without validation or recomputation. The average, standard
            // error and concentration members are independent inputs, not derived from the
            // summaries.
            HallVoltageAverageInVolts = hallVoltageAverageInVolts;
            CurrentAverageInAmps = currentAverageInAmps;
            HallVoltageStandardErrorInVolts = hallVoltageStandardErrorInVolts;

            HallCoefficientAverageInMetersCubedPerCoulomb = hallCoefficientAverageInMetersCubedPerCoulomb;
            SheetHallCoefficientAverageInMetersSquaredPerCoulomb = sheetHallCoefficientAverageInMetersSquaredPerCoulomb;
            HallCoefficientStandardErrorInMetersCubedPerCoulomb = hallCoefficientStandardErrorInMetersCubedPerCoulomb;
            SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb = sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb;

            CarrierConcentrationAveragePerMetersCubed = carrierConcentrationAveragePerMetersCubed;
            SheetCarrierConcentrationAveragePerMetersSquared = sheetCarrierConcentrationAveragePerMetersSquared;
            CarrierConcentrationStandardErrorPerMetersCubed = carrierConcentrationStandardErrorPerMetersCubed;
            SheetCarrierConcentrationStandardErrorPerMetersSquared = sheetCarrierConcentrationStandardErrorPerMetersSquared;

            // These two summaries are the only settable members. Everything else is fixed at
            // construction. Either may be null.
            PositiveFieldResultsSummary = positiveFieldResultsSummary;
            NegativeFieldResultsSummary = negativeFieldResultsSummary;

            // CarrierType is not checked against PTypeCount and NTypeCount. A caller can pass a
            // type that disagrees with the counts.
            CarrierType = carrierType;
            PTypeCount = pTypeCount;
            // The counts are not checked for negative values or against any total.
            NTypeCount = nTypeCount;

            // The aggregate flags are passed in, not computed from the positive and negative field
            // summaries.
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
        }
        #endregion Constructors

        /// <summary>
        /// The average Hall voltage in volts.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double HallVoltageAverageInVolts { get; private set; }

        /// <summary>
        /// The average current in amperes.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double CurrentAverageInAmps { get; private set; }

        /// <summary>
        /// The Hall voltage standard error in volts.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double HallVoltageStandardErrorInVolts { get; private set; }

        /// <summary>
        /// The Hall coefficient calculated using average values in meters^3/coulomb.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double HallCoefficientAverageInMetersCubedPerCoulomb { get; private set; }

        /// <summary>
        /// The sheet Hall coefficient calculated using average values  in meters^2/coulomb.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double SheetHallCoefficientAverageInMetersSquaredPerCoulomb { get; private set; }

        /// <summary>
        /// The Hall coefficient standard error in meters^3/coulomb.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double HallCoefficientStandardErrorInMetersCubedPerCoulomb { get; private set; }

        /// <summary>
        /// The sheet Hall coefficient standard error in meters^2/coulomb.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb { get; private set; }

        /// <summary>
        /// The average carrier concentration in #/meters^3.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double CarrierConcentrationAveragePerMetersCubed { get; private set; }

        /// <summary>
        /// The average sheet carrier concentration in #/meters^2.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double SheetCarrierConcentrationAveragePerMetersSquared { get; private set; }

        /// <summary>
        /// The carrier concentration standard error in #/meters^3.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double CarrierConcentrationStandardErrorPerMetersCubed { get; private set; }

        /// <summary>
        /// The sheet carrier concentration standard error in #/meters^2.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double SheetCarrierConcentrationStandardErrorPerMetersSquared { get; private set; }

        /// <summary>
        /// The results of all measurements taken at the positive magnetic field setpoint.
        /// </summary>
        [DataMember]
        [Scriptable]
        public DcHallFieldResultSummary PositiveFieldResultsSummary { get; set; }

        /// <summary>
        /// The results of all measurements taken at the negative magnetic field setpoint.
        /// </summary>
        [DataMember]
        [Scriptable]
        public DcHallFieldResultSummary NegativeFieldResultsSummary { get; set; }

        /// <summary>
        /// Indicates the dominant carrier type.
        /// </summary>
        [DataMember]
        [Scriptable]
        public CarrierType CarrierType { get; private set; }

        /// <summary>
        /// The number of hall coefficients measured as positive.
        /// </summary>
        [DataMember]
        [Scriptable]
        public int PTypeCount { get; private set; }

        /// <summary>
        /// The number of hall coefficients measured as negative.
        /// </summary>
        [DataMember]
        [Scriptable]
        public int NTypeCount { get; private set; }

        /// <summary>
        /// Indicates whether the instrument was in compliance during all measurements.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool InCompliance { get; private set; }

        /// <summary>
        /// Indicates whether the Hall voltage channel was overloaded during at least one measurement.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool VoltageOverload { get; private set; }

        /// <summary>
        /// Indicates whether the excitation current was overloaded during at least one measurement.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool CurrentOverload { get; private set; }
    }
}
