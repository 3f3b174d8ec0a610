using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementNodes;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using Newtonsoft.Json;

namespace PrisaDex
{
    /// <summary>
    ///     Represents the summary results of a DC Hall effect measurement
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class DcHallMeasurementResult : MeasurementResultBase
    {
        /// <summary>
        /// The number of additional columns used for low-resistance measurement types
        /// </summary>
        private const int LowResistanceColumns = 4;

        /// <summary>
        ///     Initializes a new instance of the <see cref="DcHallMeasurementResult" /> class.
        /// </summary>
        /// <param name="setup">The measurement setup used to obtain these results</param>
        /// <param name="numberOfSamples">The number of DC Hall effect measurements taken to obtain the average results</param>
        /// <param name="dcHallSnr">The signal-to-noise ratio of the Hall voltage values</param>
        /// <param name="hallVoltageAverageInVolts">The averaged hall voltage value in Volts</param>
        /// <param name="hallVoltageStandardErrorInVolts">The standard error of the Hall Voltage in Volts</param>
        /// <param name="currentAverageInAmps">The averaged current through the sample in Amps (calculated if excitation type is voltage). This value is not exact when using low resistance mode</param>
        /// <param name="mobilityAverageInMetersSquaredPerVoltSecond">The averaged charge carrier mobility in Meter^2/Volt-Sec</param>
        /// <param name="mobilityStandardErrorInMetersSquaredPerVoltSecond">The standard error of the charge carrier mobility in Meter^2/Volt-Sec</param>
        /// <param name="carrierConcentrationAveragePerMetersCubed">The averaged charge carrier sheet concentration in 1/Meter^3</param>
        /// <param name="sheetCarrierConcentrationAveragePerMetersSquared">The averaged charge carrier sheet concentration per unit area in 1/Meter^2</param>
        /// <param name="carrierConcentrationStandardErrorPerMetersCubed">The standard error of the charge carrier sheet concentration in 1/Meter^3</param>
        /// <param name="sheetCarrierConcentrationStandardErrorPerMetersSquared">The standard error of the charge carrier sheet concentration per unit area in 1/Meter^2</param>
        /// <param name="hallCoefficientAverageInMetersCubedPerCoulomb">The averaged hall coefficient in Meter^3/Coulomb</param>
        /// <param name="sheetHallCoefficientAverageInMetersSquaredPerCoulomb">The averaged hall coefficient per unit area in Meter^2/Coulomb</param>
        /// <param name="hallCoefficientStandardErrorInMetersCubedPerCoulomb">The standard error of the hall coefficient in Meter^3/Coulomb</param>
        /// <param name="sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb">The standard error of the Hall coefficient per unit area in Meter^2/Coulomb</param>
        /// <param name="carrierType">The carrier type (N or P) that this measurement found most frequently during its iterations.</param>
        /// <param name="pTypeCount">The number of measured positive charge carries (Positive)</param>
        /// <param name="nTypeCount">The number of negative charge carriers (Negative)</param>
        /// <param name="geometryCSummaryResults">Summary results for the C Geometry setup</param>
        /// <param name="geometryDSummaryResults">Sumamry results for the D Geometry setup</param>
        /// <param name="inCompliance">If true, one or more measured values have gone into compliance</param>
        /// <param name="voltageOverload">If true, one or more measurement samples has encountered a voltage overload</param>
        /// <param name="currentOverload">If true, one or more measurements samples has encountered a current overload</param>
        /// <param name="startTime">The start time of the measurement</param>
        /// <param name="endTime">The end time of the measurement</param>
        /// <param name="durationInSeconds">The duration of the measurement in seconds</param>
        /// <param name="dcHallSamples">The DC Hall samples collected</param>
        public DcHallMeasurementResult(
            DcHallMeasurementSetup setup,
            int numberOfSamples,
            double dcHallSnr,
            double hallVoltageAverageInVolts,
            double hallVoltageStandardErrorInVolts,
            double currentAverageInAmps,
            double mobilityAverageInMetersSquaredPerVoltSecond,
            double mobilityStandardErrorInMetersSquaredPerVoltSecond,
            double carrierConcentrationAveragePerMetersCubed,
            double sheetCarrierConcentrationAveragePerMetersSquared,
            double carrierConcentrationStandardErrorPerMetersCubed,
            double sheetCarrierConcentrationStandardErrorPerMetersSquared,
            double hallCoefficientAverageInMetersCubedPerCoulomb,
            double sheetHallCoefficientAverageInMetersSquaredPerCoulomb,
            double hallCoefficientStandardErrorInMetersCubedPerCoulomb,
            double sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb,
            CarrierType carrierType,
            int pTypeCount,
            int nTypeCount,
            DcHallGeometryResults geometryCSummaryResults,
            DcHallGeometryResults geometryDSummaryResults,
            bool inCompliance,
            bool voltageOverload,
            bool currentOverload,
            DateTime startTime,
            DateTime endTime,
            double durationInSeconds,
            List<DcHallResultSample> dcHallSamples)
			: this(setup, numberOfSamples, dcHallSnr, hallVoltageAverageInVolts, hallVoltageStandardErrorInVolts,
                   null, null, null, null, currentAverageInAmps, mobilityAverageInMetersSquaredPerVoltSecond,
                   mobilityStandardErrorInMetersSquaredPerVoltSecond, carrierConcentrationAveragePerMetersCubed,
                   sheetCarrierConcentrationAveragePerMetersSquared, carrierConcentrationStandardErrorPerMetersCubed,
                   sheetCarrierConcentrationStandardErrorPerMetersSquared, hallCoefficientAverageInMetersCubedPerCoulomb,
                   sheetHallCoefficientAverageInMetersSquaredPerCoulomb, hallCoefficientStandardErrorInMetersCubedPerCoulomb,
                   sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb, carrierType, pTypeCount, nTypeCount,
                   geometryCSummaryResults, geometryDSummaryResults, inCompliance, voltageOverload, currentOverload,
                   startTime, endTime, durationInSeconds, dcHallSamples) { }

        /// <summary>
        ///     Initializes a new instance of the <see cref="DcHallMeasurementResult" /> class.
        /// </summary>
        /// <param name="setup">The measurement setup used to obtain these results</param>
        /// <param name="numberOfSamples">The number of DC Hall effect measurements taken to obtain the average results</param>
        /// <param name="dcHallSnr">The signal-to-noise ratio of the Hall voltage values</param>
        /// <param name="hallVoltageAverageInVolts">The averaged hall voltage value in Volts</param>
        /// <param name="hallVoltageStandardErrorInVolts">The standard error of the Hall Voltage in Volts</param>
        /// <param name="hallVoltageXAverageInVolts">Hall voltage X value, which is only populated in low-resistance mode</param>
        /// <param name="hallVoltageXStandardErrorInVolts">Hall Voltage X value standard error, which is only populated in low-resistance mode</param>
        /// <param name="hallVoltageYAverageInVolts">Hall Voltage Y value, which is only populated in low-resistance mode</param>
        /// <param name="hallVoltageYStandardErrorInVolts">Hall Voltage Y Value standard error, which is only populated in low-resistance mode</param>
        /// <param name="currentAverageInAmps">The averaged current through the sample in Amps (calculated if excitation type is voltage). This value is not exact when using low resistance mode</param>
        /// <param name="mobilityAverageInMetersSquaredPerVoltSecond">The averaged charge carrier mobility in Meter^2/Volt-Sec</param>
        /// <param name="mobilityStandardErrorInMetersSquaredPerVoltSecond">The standard error of the charge carrier mobility in Meter^2/Volt-Sec</param>
        /// <param name="carrierConcentrationAveragePerMetersCubed">The averaged charge carrier sheet concentration in 1/Meter^3</param>
        /// <param name="sheetCarrierConcentrationAveragePerMetersSquared">The averaged charge carrier sheet concentration per unit area in 1/Meter^2</param>
        /// <param name="carrierConcentrationStandardErrorPerMetersCubed">The standard error of the charge carrier sheet concentration in 1/Meter^3</param>
        /// <param name="sheetCarrierConcentrationStandardErrorPerMetersSquared">The standard error of the charge carrier sheet concentration per unit area in 1/Meter^2</param>
        /// <param name="hallCoefficientAverageInMetersCubedPerCoulomb">The averaged hall coefficient in Meter^3/Coulomb</param>
        /// <param name="sheetHallCoefficientAverageInMetersSquaredPerCoulomb">The averaged hall coefficient per unit area in Meter^2/Coulomb</param>
        /// <param name="hallCoefficientStandardErrorInMetersCubedPerCoulomb">The standard error of the hall coefficient in Meter^3/Coulomb</param>
        /// <param name="sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb">The standard error of the Hall coefficient per unit area in Meter^2/Coulomb</param>
        /// <param name="carrierType">The carrier type (N or P) that this measurement found most frequently during its iterations.</param>
        /// <param name="pTypeCount">The number of measured positive charge carries (Positive)</param>
        /// <param name="nTypeCount">The number of negative charge carriers (Negative)</param>
        /// <param name="geometryCSummaryResults">Summary results for the C Geometry setup</param>
        /// <param name="geometryDSummaryResults">Sumamry results for the D Geometry setup</param>
        /// <param name="inCompliance">If true, one or more measured values have gone into compliance</param>
        /// <param name="voltageOverload">If true, one or more measurement samples has encountered a voltage overload</param>
        /// <param name="currentOverload">If true, one or more measurements samples has encountered a current overload</param>
        /// <param name="startTime">The start time of the measurement</param>
        /// <param name="endTime">The end time of the measurement</param>
        /// <param name="durationInSeconds">The duration of the measurement in seconds</param>
        /// <param name="dcHallSamples">The DC Hall samples collected</param>
		[JsonConstructor]
		public DcHallMeasurementResult(
            DcHallMeasurementSetup setup,
            int numberOfSamples,
            double dcHallSnr,
            double hallVoltageAverageInVolts,
            double hallVoltageStandardErrorInVolts,
            double? hallVoltageXAverageInVolts,
            double? hallVoltageXStandardErrorInVolts,
            double? hallVoltageYAverageInVolts,
            double? hallVoltageYStandardErrorInVolts,
            double currentAverageInAmps,
            double mobilityAverageInMetersSquaredPerVoltSecond,
            double mobilityStandardErrorInMetersSquaredPerVoltSecond,
            double carrierConcentrationAveragePerMetersCubed,
            double sheetCarrierConcentrationAveragePerMetersSquared,
            double carrierConcentrationStandardErrorPerMetersCubed,
            double sheetCarrierConcentrationStandardErrorPerMetersSquared,
            double hallCoefficientAverageInMetersCubedPerCoulomb,
            double sheetHallCoefficientAverageInMetersSquaredPerCoulomb,
            double hallCoefficientStandardErrorInMetersCubedPerCoulomb,
            double sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb,
            CarrierType carrierType,
            int pTypeCount,
            int nTypeCount,
            DcHallGeometryResults geometryCSummaryResults,
            DcHallGeometryResults geometryDSummaryResults,
            bool inCompliance,
            bool voltageOverload,
            bool currentOverload,
            DateTime startTime,
            DateTime endTime,
            double durationInSeconds,
            List<DcHallResultSample> dcHallSamples)
        {
            // Every value is stored exactly as given, in SI units. CGS conversion happens only
            // when rows are written.
            Setup = setup;
            NumberOfSamples = numberOfSamples;
            DcHallSnr = dcHallSnr;
            HallVoltageAverageInVolts = hallVoltageAverageInVolts;
            HallVoltageStandardErrorInVolts = hallVoltageStandardErrorInVolts;
            // The X/Y Hall voltages and their standard errors may be null. Because their
            // DataMember entries do not emit default values, nulls are left out when the result is
            // serialized.
            HallVoltageXAverageInVolts = hallVoltageXAverageInVolts;
            HallVoltageXStandardErrorInVolts = hallVoltageXStandardErrorInVolts;
            HallVoltageYAverageInVolts = hallVoltageYAverageInVolts;
            HallVoltageYStandardErrorInVolts = hallVoltageYStandardErrorInVolts;
            CurrentAverageInAmps = currentAverageInAmps;
            MobilityAverageInMetersSquaredPerVoltSecond = mobilityAverageInMetersSquaredPerVoltSecond;
            MobilityStandardErrorInMetersSquaredPerVoltSecond = mobilityStandardErrorInMetersSquaredPerVoltSecond;
            CarrierConcentrationAveragePerMetersCubed = carrierConcentrationAveragePerMetersCubed;
            SheetCarrierConcentrationAveragePerMetersSquared = sheetCarrierConcentrationAveragePerMetersSquared;
            CarrierConcentrationStandardErrorPerMetersCubed = carrierConcentrationStandardErrorPerMetersCubed;
            SheetCarrierConcentrationStandardErrorPerMetersSquared = sheetCarrierConcentrationStandardErrorPerMetersSquared;
            HallCoefficientAverageInMetersCubedPerCoulomb = hallCoefficientAverageInMetersCubedPerCoulomb;
            SheetHallCoefficientAverageInMetersSquaredPerCoulomb = sheetHallCoefficientAverageInMetersSquaredPerCoulomb;
            HallCoefficientStandardErrorInMetersCubedPerCoulomb = hallCoefficientStandardErrorInMetersCubedPerCoulomb;
            SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb = sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb;
            CarrierType = carrierType;
            PTypeCount = pTypeCount;
            NTypeCount = nTypeCount;
            GeometryCSummaryResults = geometryCSummaryResults;
            GeometryDSummaryResults = geometryDSummaryResults;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
            StartTime = startTime;
            EndTime = endTime;
            DurationInSeconds = durationInSeconds;
            DcHallSamples = dcHallSamples;
        }

        /// <summary>
        ///     Gets the hall coefficient (si) units
        /// </summary>
        [Scriptable]
        public string HallCoefficientUnitsSi => HallMeasurementResources.HallCoefficientUnitsSi;

        /// <summary>
        ///     Gets the hall coefficient (cgs) units
        /// </summary>
        [Scriptable]
        public string HallCoefficientUnitsCgs => HallMeasurementResources.HallCoefficientUnitsCgs;

        /// <summary>
        ///     Gets the sheet hall coefficient (si) units
        /// </summary>
        [Scriptable]
        public string SheetHallCoefficientUnitsSi => HallMeasurementResources.SheetHallCoefficientUnitsSi;

        /// <summary>
        ///     Gets the sheet hall coefficient (cgs) units
        /// </summary>
        [Scriptable]
        public string SheetHallCoefficientUnitsCgs => HallMeasurementResources.SheetHallCoefficientUnitsCgs;

        /// <summary>
        ///     Gets the carrier concentration (si) units
        /// </summary>
        [Scriptable]
        public string CarrierConcentrationUnitsSi => HallMeasurementResources.CarrierConcentrationUnitsSi;

        /// <summary>
        ///     Gets the carrier concentration (cgs) units
        /// </summary>
        [Scriptable]
        public string CarrierConcentrationUnitsCgs => HallMeasurementResources.CarrierConcentrationUnitsCgs;

        /// <summary>
        ///     Gets the sheet carrier concentration (si) units
        /// </summary>
        [Scriptable]
        public string SheetCarrierConcentrationUnitsSi => HallMeasurementResources.SheetCarrierConcentrationUnitsSi;

        /// <summary>
        ///     Gets the sheet carrier concentration (cgs) units
        /// </summary>
        [Scriptable]
        public string SheetCarrierConcentrationUnitsCgs => HallMeasurementResources.SheetCarrierConcentrationUnitsCgs;

        /// <summary>
        ///     Gets the mobility (si) units
        /// </summary>
        [Scriptable]
        public string MobilityUnitsSi => HallMeasurementResources.MobilityUnitsSi;

        /// <summary>
        ///     Gets the mobility (cgs) units
        /// </summary>
        [Scriptable]
        public string MobilityUnitsCgs => HallMeasurementResources.MobilityUnitsCgs;

        /// <summary>
        ///     Gets the measurement setup used to obtain these results
        /// </summary>
        [DataMember(Order = 1)]
        [Scriptable]
        public DcHallMeasurementSetup Setup { get; private set; }

        /// <summary>
        ///     Gets the number of DC Hall samples taken
        /// </summary>
        [DataMember(Order = 2)]
        [Scriptable]
        public int NumberOfSamples { get; private set; }

        /// <summary>
        ///     The calculated Signal-to-Noise ratio of the DC Hall Mobility measurment. .
        /// </summary>
        [DataMember(Order = 3)]
        [Scriptable]
        public double DcHallSnr { get; private set; }

        /// <summary>
        ///     Gets the hall voltage average, in Volts
        /// </summary>
        [DataMember(Order = 4)]
        [Scriptable]
        public double HallVoltageAverageInVolts { get; private set; }

        /// <summary>
        ///     Gets the standard error of the hall voltage value over NumberOfSamples
        /// </summary>
        [DataMember(Order = 5)]
        [Scriptable]
        public double HallVoltageStandardErrorInVolts { get; private set; }

        /// <summary>
        ///     HallVoltageXAverageInVolts average, in Volts Low resratnce mode only
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 6)]
        [Scriptable]
        public double? HallVoltageXAverageInVolts { get; private set; }

        /// <summary>
        ///     HallVoltageYAverageInVolts average, in Volts Low resratnce mode only
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 7)]
        [Scriptable]
        public double? HallVoltageYAverageInVolts { get; private set; }

        /// <summary>
        ///      Standard error of the HallVoltageXAverageInVolts over NumberOfSamples, Low resistance mode only
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 8)]
        [Scriptable]
        public double? HallVoltageXStandardErrorInVolts { get; private set; }

        /// <summary>
        ///      Standard error of the HallVoltageYAverageInVolts over NumberOfSamples, Low resistance mode only
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 9)]
        [Scriptable]
        public double? HallVoltageYStandardErrorInVolts { get; private set; }

        /// <summary>
        ///     Gets the Sourced Current average, in Amps. In Low Resistance mode, this wil be the root mean squared of the
        ///     positive and negative average sourced currents.
        /// </summary>
        [DataMember(Order = 10)]
        [Scriptable]
        public double CurrentAverageInAmps { get; private set; }

        /// <summary>
        ///     Gets the carrier mobility average, in Meters^2/Volt-Sec
        /// </summary>
        [DataMember(Order = 11)]
        [Scriptable]
        public double MobilityAverageInMetersSquaredPerVoltSecond { get; private set; }

        /// <summary>
        ///     Gets the carrier mobility standard error over sample readings, in Meters^2/Volt-Sec
        /// </summary>
        [DataMember(Order = 12)]
        [Scriptable]
        public double MobilityStandardErrorInMetersSquaredPerVoltSecond { get; private set; }

        /// <summary>
        ///     Gets the carrier concentration, in 1/Meters^3
        /// </summary>
        [DataMember(Order = 13)]
        [Scriptable]
        public double CarrierConcentrationAveragePerMetersCubed { get; private set; }

        /// <summary>
        ///     Gets the sheet carrier concentration, in 1/Meters^2
        /// </summary>
        [DataMember(Order = 14)]
        [Scriptable]
        public double SheetCarrierConcentrationAveragePerMetersSquared { get; private set; }

        /// <summary>
        ///     Gets the carrier concentration standard error over sample readings, in 1/Meters^3
        /// </summary>
        [DataMember(Order = 15)]
        [Scriptable]
        public double CarrierConcentrationStandardErrorPerMetersCubed { get; private set; }

        /// <summary>
        ///     Gets the sheet carrier concentration standard error over sample readings, in 1/Meters^2
        /// </summary>
        [DataMember(Order = 16)]
        [Scriptable]
        public double SheetCarrierConcentrationStandardErrorPerMetersSquared { get; private set; }

        /// <summary>
        ///     Gets the Hall Coefficient in Meter^3 / Coulomb
        /// </summary>
        [DataMember(Order = 17)]
        [Scriptable]
        public double HallCoefficientAverageInMetersCubedPerCoulomb { get; private set; }

        /// <summary>
        ///     Gets Hall Coefficient per unit area in Meter^2/Coulomb
        /// </summary>
        [DataMember(Order = 18)]
        [Scriptable]
        public double SheetHallCoefficientAverageInMetersSquaredPerCoulomb { get; private set; }

        /// <summary>
        ///     Gets the Hall Coefficient Standard Error in Meter^3 / Coulomb
        /// </summary>
        [DataMember(Order = 19)]
        [Scriptable]
        public double HallCoefficientStandardErrorInMetersCubedPerCoulomb { get; private set; }

        /// <summary>
        ///     Gets the Hall Coefficient per unit area Standard Error in Meter^2/Coulomb
        /// </summary>
        [DataMember(Order = 20)]
        [Scriptable]
        public double SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb { get; private set; }

        /// <summary>
        ///     Gets the DcHall sample type (carrier type)
        /// </summary>
        [DataMember(Order = 21)]
        [Scriptable]
        public CarrierType CarrierType { get; private set; }

        /// <summary>
        ///     Gets the weight of the P carrier type (positive)
        /// </summary>
        [DataMember(Order = 22)]
        [Scriptable]
        public int PTypeCount { get; private set; }

        /// <summary>
        ///     Gets the weight of the N carrier type (Negative)
        /// </summary>
        [DataMember(Order = 23)]
        [Scriptable]
        public int NTypeCount { get; private set; }

        /// <summary>
        /// Gets the Geometry C measurement Results Summary
        /// </summary>
        [DataMember(Order = 24)]
        [Scriptable]
        public DcHallGeometryResults GeometryCSummaryResults { get; private set; }

        /// <summary>
        /// Gets the Geometry D measurement Results Summary
        /// </summary>
        [DataMember(Order = 25)]
        [Scriptable]
        public DcHallGeometryResults GeometryDSummaryResults { get; private set; }

        /// <summary>
        ///     Gets a value indicating whether one or more of the result measurements has gone into compliance
        /// </summary>
        [DataMember(Order = 26)]
        [Scriptable]
        public bool InCompliance { get; private set; }

        /// <summary>
        ///     Gets a value indicating whether one or more of the result measurements encountered a voltage overload
        /// </summary>
        [DataMember(Order = 27)]
        [Scriptable]
        public bool VoltageOverload { get; private set; }

        /// <summary>
        ///     Gets a value indicating whether one or more of the result measurements encountered a current overload
        /// </summary>
        [DataMember(Order = 28)]
        [Scriptable]
        public bool CurrentOverload { get; private set; }

        /// <summary>
        /// A list of raw DC samples collected during the Hall Measurement
        /// </summary>
        [DataMember(Order = 29)]
        [Scriptable]
        public List<DcHallResultSample> DcHallSamples { get; private set; }

        /// <summary>
        ///     A method to build up the metadata required by the measurement result conversion.  This method
        ///     is called in the pre-sequence.
        /// </summary>
        /// <param name="metadataBuilder">a metadata builder</param>
        /// <param name="hallNode">Hall Node information</param>
        public static void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder, IHallMeasurementNode hallNode)
        {
            // need to establish a new results dataset id for the samples measured during the dc hall measurement
            const string DcHallSampleResultsPrefix = "hall_{0}_DcHallSamples";
            // The sample table and the summary table share the "hall_{address}" prefix, and their
            // ids differ by the "Samples" part and the suffixes added below.
            var dcHallSampleResultsId = string.Format(DcHallSampleResultsPrefix, hallNode.ScriptFriendlyAddress);
            var dcHallSampleResultsName = $"DC Hall {hallNode.CurrentAddress} Samples";

            // These three columns follow the loop columns in the order the sample row writer fills
            // them: sample number, Hall voltage, then type.
            var sampleResults = new[]
            {
                new ColumnInfo(hallNode.Id, "Sample Number", DataType.INT),
                new ColumnInfo(hallNode.Id, "Hall Voltage [Volts]", DataType.VOLTAGE),
                new ColumnInfo(hallNode.Id, "Type", DataType.STRING)
            };

            var dcHallSampleMetadata = hallNode.GetMeasurementResultsMetadata(hallNode.ScriptFriendlyAddress, dcHallSampleResultsName, dcHallSampleResultsId, metadataBuilder.Loops, sampleResults);
            // The suffix is appended after the builder has produced the metadata, so the final id
            // is the builder's id plus "_DCHallSamples".
            dcHallSampleMetadata.Id += "_DCHallSamples";

            metadataBuilder.AddMetadata(dcHallSampleMetadata);

            // This one flag selects both volumetric-or-sheet units and column names for the
            // concentration and Hall coefficient columns.
            var useSpecifiedThickness = hallNode.SpecifySampleThickness;
            string mobilityUnits;
            string carrierConcentrationUnits;
            string hallCoefficientUnits;

            // Only the column header text depends on UseSiUnits. The unit choice made here does
            // not convert any values itself.
            if (hallNode.UseSiUnits)
            {
                mobilityUnits = HallMeasurementResources.MobilityUnitsSi;
                carrierConcentrationUnits = useSpecifiedThickness ? HallMeasurementResources.CarrierConcentrationUnitsSi : HallMeasurementResources.SheetCarrierConcentrationUnitsSi;
                hallCoefficientUnits = useSpecifiedThickness ? HallMeasurementResources.HallCoefficientUnitsSi : HallMeasurementResources.SheetHallCoefficientUnitsSi;
            }
            else
            {
                mobilityUnits = HallMeasurementResources.MobilityUnitsCgs;
                carrierConcentrationUnits = useSpecifiedThickness ? HallMeasurementResources.CarrierConcentrationUnitsCgs : HallMeasurementResources.SheetCarrierConcentrationUnitsCgs;
                hallCoefficientUnits = useSpecifiedThickness ? HallMeasurementResources.HallCoefficientUnitsCgs : HallMeasurementResources.SheetHallCoefficientUnitsCgs;
            }

            // build the measurement results metadata
            const string DcHallResultsPrefix = "hall_{0}_DcHall";
            var dcHallResultsId = string.Format(DcHallResultsPrefix, hallNode.ScriptFriendlyAddress);
            var dcHallResultsName = $"DC Hall {hallNode.CurrentAddress}";

            // Low-resistance mode inserts four X/Y columns after the Hall voltage SE. That gives
            // 17 columns in total, or 21 in low-resistance mode.
            // ConvertToSummaryMeasurementResults relies on this same layout.
            var lrOffset = hallNode.MeasurementMode == HallMeasurementMode.LowResistance ? LowResistanceColumns : 0;
            // The index of every column below is fixed, and the summary row writer fills cells by
            // the same indices. Adding, removing or reordering a column here must be matched
            // there.
            var columnInformation = new ColumnInfo[17 + lrOffset];

            columnInformation[0] = new ColumnInfo(hallNode.Id, "Number Samples", DataType.INT);

            // The current column name follows the mode. It is "Average Measured Current" for high
            // resistance and "Source RMS Current" for low resistance, and any other mode gets
            // "Source Current".
            var sampleValueColumnName = (hallNode.MeasurementMode == HallMeasurementMode.HighResistance) ? "Average Measured Current" : (hallNode.MeasurementMode == HallMeasurementMode.LowResistance) ? "Source RMS Current" : "Source Current";

            columnInformation[1] = new ColumnInfo(hallNode.Id, $"{sampleValueColumnName} [Amps]", DataType.CURRENT);
            columnInformation[2] = new ColumnInfo(hallNode.Id, "Avg. Hall Voltage [Volts]", DataType.VOLTAGE);
            columnInformation[3] = new ColumnInfo(hallNode.Id, "Hall Voltage SE [Volts]", DataType.VOLTAGE);
            if (hallNode.MeasurementMode == HallMeasurementMode.LowResistance)
            {
                columnInformation[4] = new ColumnInfo(hallNode.Id, "Avg. X Voltage [V]", DataType.VOLTAGE);
                columnInformation[5] = new ColumnInfo(hallNode.Id, "X SE [V]", DataType.VOLTAGE);
                columnInformation[6] = new ColumnInfo(hallNode.Id, "Avg. Y Voltage [V]", DataType.VOLTAGE);
                columnInformation[7] = new ColumnInfo(hallNode.Id, "Y SE [V]", DataType.VOLTAGE);
            }
            // After the optional X/Y block, every index is offset by lrOffset, so these columns
            // sit at 4 to 16 normally and at 8 to 20 in low-resistance mode.
            columnInformation[4 + lrOffset] = new ColumnInfo(hallNode.Id, "Hall Voltage SNR", DataType.DOUBLE); // Signal Noise Ratio
            columnInformation[5 + lrOffset] = new ColumnInfo(hallNode.Id, "Type", DataType.STRING);
            columnInformation[6 + lrOffset] = new ColumnInfo(hallNode.Id, "P Type Count", DataType.INT);
            columnInformation[7 + lrOffset] = new ColumnInfo(hallNode.Id, "N Type Count", DataType.INT);
            columnInformation[8 + lrOffset] = new ColumnInfo(hallNode.Id, $"Mobility [{mobilityUnits}]", DataType.DOUBLE);
            columnInformation[9 + lrOffset] = new ColumnInfo(hallNode.Id, $"Mobility SE [{mobilityUnits}]", DataType.DOUBLE);
            // The units were already chosen above from the same thickness flag, so the header name
            // and its unit agree.
            var cc = useSpecifiedThickness ? $"Carrier Concentration [{carrierConcentrationUnits}]" : $"Sheet Carrier Concentration [{carrierConcentrationUnits}]";
            columnInformation[10 + lrOffset] = new ColumnInfo(hallNode.Id, cc, DataType.DOUBLE);
            cc = useSpecifiedThickness ? $"Carrier Concentration SE [{carrierConcentrationUnits}]" : $"Sheet Carrier Concentration SE [{carrierConcentrationUnits}]";
            columnInformation[11 + lrOffset] = new ColumnInfo(hallNode.Id, cc, DataType.DOUBLE);
            cc = useSpecifiedThickness ? $"Hall Coefficient [{hallCoefficientUnits}]" : $"Sheet Hall Coefficient [{hallCoefficientUnits}]";
            columnInformation[12 + lrOffset] = new ColumnInfo(hallNode.Id, cc, DataType.DOUBLE);
            cc = useSpecifiedThickness ? $"Hall Coefficient SE [{hallCoefficientUnits}]" : $"Sheet Hall Coefficient SE [{hallCoefficientUnits}]";
            columnInformation[13 + lrOffset] = new ColumnInfo(hallNode.Id, cc, DataType.DOUBLE);
            columnInformation[14 + lrOffset] = new ColumnInfo(hallNode.Id, "V.Over", DataType.BOOLEAN);
            columnInformation[15 + lrOffset] = new ColumnInfo(hallNode.Id, "I.Over", DataType.BOOLEAN);
            columnInformation[16 + lrOffset] = new ColumnInfo(hallNode.Id, "Compliance", DataType.BOOLEAN);

            var measurementResultsMetadata =
                hallNode.GetMeasurementResultsMetadata(hallNode.ScriptFriendlyAddress, dcHallResultsName, dcHallResultsId, metadataBuilder.Loops, columnInformation);

            // ensure the id is unique
            measurementResultsMetadata.Id += "_DCHall";
            metadataBuilder.AddMetadata(measurementResultsMetadata);
        }

        /// <summary>
        /// Writes one row per collected DC Hall sample into the sample results table built by
        /// BuildMeasurementResultsMetadata. Each row starts with the loop values in the order
        /// given, followed by the sample number, the Hall voltage in Volts and the carrier type. If
        /// DcHallSamples is empty, no rows are added.
        /// </summary>
        [Scriptable]
        public void ConvertToSampleMeasurementResults(MeasurementResults dcHallMeasurementSampleResults, params object[] loopValues)
        {
            if ((object)dcHallMeasurementSampleResults == null)
            {
                throw new NullReferenceException("dcHallMeasurementResults cannot be null");
            }
            // The row width must match the sample columns declared in the metadata: the loop
            // values plus three. For example, two loop values give a five-value row.
            var sampleColumns = loopValues.Length + 3; // LoopValue + SampleNumber,HallVoltage,Type 
            // Columns before MeasurementResults.FirstUserColumnIndex are not filled from the row,
            // so the table must hold the row width on top of them. A narrower table throws before
            // any row is written.
            if (dcHallMeasurementSampleResults.Columns.Count < sampleColumns + MeasurementResults.FirstUserColumnIndex)
            {
                throw new InvalidOperationException($"The MeasurementResults for DC Hall requires at least {sampleColumns} columns");
            }

            // allocate row vector for measurement results row
            var sampleNow = new object[sampleColumns];

            // copy in loop values
            var columnIndex = loopValues.Length;
            // Loop values always take the leading positions, so the per-sample values start at
            // index loopValues.Length.
            Array.Copy(loopValues, sampleNow, columnIndex);

            // copy in sample values
            for (var n = 0; n < DcHallSamples.Count; n++)
            {
                var sample = DcHallSamples[n];
                // Sample numbers are zero-based, so the first sample is written as 0.
                sampleNow[columnIndex + 0] = n;
                sampleNow[columnIndex + 1] = sample.HallVoltageInVolts;
                sampleNow[columnIndex + 2] = sample.CarrierType;

                // add the results to the measurement results
                dcHallMeasurementSampleResults.AddRow(sampleNow);
            }
        }

        /// <summary>
        /// Writes a single summary row whose layout matches the summary columns declared in
        /// BuildMeasurementResultsMetadata. Values are stored in SI and converted to CGS here when
        /// useSi is false. The low-resistance X/Y columns are written only when the setup's
        /// measurement mode is LowResistance.
        /// </summary>
        [Scriptable]
        public void ConvertToSummaryMeasurementResults(MeasurementResults dcHallSummaryMeasurementResults, bool useSi, params object[] loopValues)
        {
            if ((object)dcHallSummaryMeasurementResults == null)
            {
                throw new NullReferenceException("dcHallMeasurementResults cannot be null");
            }

            var lrOffset = Setup.MeasurementMode == HallMeasurementMode.LowResistance ? LowResistanceColumns : 0;
            // The width is the loop values plus the 17 fixed columns, plus 4 more in
            // low-resistance mode. For example, two loop values in low-resistance mode give 2 + 4
            // + 17 = 23 values.
            var summaryColumns = loopValues.Length + lrOffset + 17; // LoopValue + Number Samples,Current,HV,HVSE,SNR,CarrierType,P Carrier Type, N Carrier Type, +4
            if (dcHallSummaryMeasurementResults.Columns.Count < summaryColumns + MeasurementResults.FirstUserColumnIndex)
            {
                throw new InvalidOperationException($"The MeasurementResults for DC Hall requires at least {summaryColumns} columns");
            }

            // Thickness counts as specified only when it has a value above zero. A missing, zero
            // or negative thickness selects the sheet (per-area) values and the per-cm^2
            // conversion below.
            var hasSpecifiedThickness = (object)Setup.SampleThicknessInMeters != null &&
                                        Setup.SampleThicknessInMeters.HasValue &&
                                        Setup.SampleThicknessInMeters.Value > 0.0;

            // The CGS conversion depends on whether the value is volumetric or per-area. 1/m^3 to
            // 1/cm^3 divides by 1E+6, so 1E+22 per m^3 becomes 1E+16 per cm^3. 1/m^2 to 1/cm^2
            // divides by 1E+4, so 1E+19 per m^2 becomes 1E+15 per cm^2.
            var carrierConcentrationFactor = useSi ? 1.0 : hasSpecifiedThickness ? (1.0 / 1E+6) : (1.0 / 1E+4);
            // The Hall coefficient scales the opposite way to concentration. 1 m^3/C is 1E+6
            // cm^3/C, and 1 m^2/C is 1E+4 cm^2/C.
            var hallCoefficientFactor = useSi ? 1.0 : hasSpecifiedThickness ? 1E+6 : 1E+4;
            // 1 m^2 is 1E+4 cm^2, so a mobility of 0.01 m^2/V-s is written as 100 cm^2/V-s.
            var mobilityFactor = useSi ? 1.0 : 10000.0;

            // allocate row vector for measurement results row
            var summaryNow = new object[summaryColumns];

            // copy in loop values
            var columnIndex = loopValues.Length;
            Array.Copy(loopValues, summaryNow, columnIndex);

            // copy in summary result values
            summaryNow[columnIndex] = NumberOfSamples;
            // With current excitation, the current column shows the configured excitation value.
            // Otherwise it shows the averaged current stored in CurrentAverageInAmps.
            summaryNow[columnIndex + 1] = Setup.ExcitationType == ExcitationType.Current ? Setup.ExcitationValue : CurrentAverageInAmps;
            summaryNow[columnIndex + 2] = HallVoltageAverageInVolts;
            summaryNow[columnIndex + 3] = HallVoltageStandardErrorInVolts;
            // The mode is read from Setup, while the column count came from the node's mode when
            // the metadata was built. The X/Y cells land under their headers only when both modes
            // are the same.
            if (Setup.MeasurementMode == HallMeasurementMode.LowResistance)
            {
                // These values are null unless the result was created in low-resistance mode. The
                // short constructor always leaves them null.
                summaryNow[columnIndex + 4] = HallVoltageXAverageInVolts;
                summaryNow[columnIndex + 5] = HallVoltageXStandardErrorInVolts;
                summaryNow[columnIndex + 6] = HallVoltageYAverageInVolts;
                summaryNow[columnIndex + 7] = HallVoltageYStandardErrorInVolts;
            }
            // This shift moves every later column past the four X/Y columns, so SNR and the
            // following values line up with columns 4+lrOffset onward in the metadata.
            columnIndex += lrOffset;
            summaryNow[columnIndex + 4] = DcHallSnr;
            // The carrier type is written as its enum name to fit the STRING "Type" column.
            summaryNow[columnIndex + 5] = CarrierType.ToString();
            summaryNow[columnIndex + 6] = PTypeCount;
            summaryNow[columnIndex + 7] = NTypeCount;
            summaryNow[columnIndex + 8] = MobilityAverageInMetersSquaredPerVoltSecond * mobilityFactor;
            summaryNow[columnIndex + 9] = MobilityStandardErrorInMetersSquaredPerVoltSecond * mobilityFactor;
            // The column headers pick volumetric or sheet names from
            // hallNode.SpecifySampleThickness, while these values are picked by the setup
            // thickness test above. The headers describe the values only when the two choices
            // agree.
            if (hasSpecifiedThickness)
            {
                summaryNow[columnIndex + 10] = CarrierConcentrationAveragePerMetersCubed * carrierConcentrationFactor;
                summaryNow[columnIndex + 11] = CarrierConcentrationStandardErrorPerMetersCubed * carrierConcentrationFactor;
                summaryNow[columnIndex + 12] = HallCoefficientAverageInMetersCubedPerCoulomb * hallCoefficientFactor;
                summaryNow[columnIndex + 13] = HallCoefficientStandardErrorInMetersCubedPerCoulomb * hallCoefficientFactor;
            }
            else
            {
                summaryNow[columnIndex + 10] = SheetCarrierConcentrationAveragePerMetersSquared * carrierConcentrationFactor;
                summaryNow[columnIndex + 11] = SheetCarrierConcentrationStandardErrorPerMetersSquared * carrierConcentrationFactor;
                summaryNow[columnIndex + 12] = SheetHallCoefficientAverageInMetersSquaredPerCoulomb * hallCoefficientFactor;
                summaryNow[columnIndex + 13] = SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb * hallCoefficientFactor;
            }

            // These three flags must stay in this order to match the "V.Over", "I.Over" and
            // "Compliance" columns.
            summaryNow[columnIndex + 14] = VoltageOverload;
            summaryNow[columnIndex + 15] = CurrentOverload;
            summaryNow[columnIndex + 16] = InCompliance;

            // add the results to the measurement results
            dcHallSummaryMeasurementResults.AddRow(summaryNow);
        }
    }
}
