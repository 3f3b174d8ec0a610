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
    /// Summary results of a FastHall measurement: the averages over its samples and the samples.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class FastHallMeasurementResult : MeasurementResultBase
    {
        /// <summary>
        /// Number of columns of the summary table, after the loop columns.
        /// </summary>
        private const int SummaryColumns = 17;

        /// <summary>
        /// Number of columns of the sample table, after the loop columns.
        /// </summary>
        private const int SampleColumns = 6;

        /// <summary>
        /// Initializes a new instance with every value as measured; values are in SI units.
        /// </summary>
        [JsonConstructor]
        public FastHallMeasurementResult(
            FastHallMeasurementSetup setup,
            double hallVoltageAverageInVolts,
            double hallVoltageStandardErrorInVolts,
            double hallVoltageSnr,
            double hallResistanceAverageInOhms,
            double currentAverageInAmps,
            double mobilityAverageInMetersSquaredPerVoltSecond,
            double mobilityStandardErrorInMetersSquaredPerVoltSecond,
            double carrierConcentrationAveragePerMetersCubed,
            double carrierConcentrationStandardErrorPerMetersCubed,
            double sheetCarrierConcentrationAveragePerMetersSquared,
            double sheetCarrierConcentrationStandardErrorPerMetersSquared,
            double hallCoefficientAverageInMetersCubedPerCoulomb,
            double hallCoefficientStandardErrorInMetersCubedPerCoulomb,
            double sheetHallCoefficientAverageInMetersSquaredPerCoulomb,
            double sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb,
            CarrierType carrierType,
            int pTypeCount,
            int nTypeCount,
            bool inCompliance,
            bool voltageOverload,
            bool currentOverload,
            bool inconsistentGeometries,
            DateTime startTime,
            DateTime endTime,
            double durationInSeconds,
            List<FastHallSample> fastHallSamples)
        {
            Setup = setup;
            HallVoltageAverageInVolts = hallVoltageAverageInVolts;
            HallVoltageStandardErrorInVolts = hallVoltageStandardErrorInVolts;
            HallVoltageSnr = hallVoltageSnr;
            HallResistanceAverageInOhms = hallResistanceAverageInOhms;
            CurrentAverageInAmps = currentAverageInAmps;
            MobilityAverageInMetersSquaredPerVoltSecond = mobilityAverageInMetersSquaredPerVoltSecond;
            MobilityStandardErrorInMetersSquaredPerVoltSecond = mobilityStandardErrorInMetersSquaredPerVoltSecond;
            CarrierConcentrationAveragePerMetersCubed = carrierConcentrationAveragePerMetersCubed;
            CarrierConcentrationStandardErrorPerMetersCubed = carrierConcentrationStandardErrorPerMetersCubed;
            SheetCarrierConcentrationAveragePerMetersSquared = sheetCarrierConcentrationAveragePerMetersSquared;
            SheetCarrierConcentrationStandardErrorPerMetersSquared = sheetCarrierConcentrationStandardErrorPerMetersSquared;
            HallCoefficientAverageInMetersCubedPerCoulomb = hallCoefficientAverageInMetersCubedPerCoulomb;
            HallCoefficientStandardErrorInMetersCubedPerCoulomb = hallCoefficientStandardErrorInMetersCubedPerCoulomb;
            SheetHallCoefficientAverageInMetersSquaredPerCoulomb = sheetHallCoefficientAverageInMetersSquaredPerCoulomb;
            SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb = sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb;
            CarrierType = carrierType;
            PTypeCount = pTypeCount;
            NTypeCount = nTypeCount;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
            InconsistentGeometries = inconsistentGeometries;
            StartTime = startTime;
            EndTime = endTime;
            DurationInSeconds = durationInSeconds;
            FastHallSamples = fastHallSamples ?? new List<FastHallSample>();
        }

        /// <summary>Gets the hall coefficient (si) units.</summary>
        [Scriptable]
        public string HallCoefficientUnitsSi => HallMeasurementResources.HallCoefficientUnitsSi;

        /// <summary>Gets the hall coefficient (cgs) units.</summary>
        [Scriptable]
        public string HallCoefficientUnitsCgs => HallMeasurementResources.HallCoefficientUnitsCgs;

        /// <summary>Gets the sheet hall coefficient (si) units.</summary>
        [Scriptable]
        public string SheetHallCoefficientUnitsSi => HallMeasurementResources.SheetHallCoefficientUnitsSi;

        /// <summary>Gets the sheet hall coefficient (cgs) units.</summary>
        [Scriptable]
        public string SheetHallCoefficientUnitsCgs => HallMeasurementResources.SheetHallCoefficientUnitsCgs;

        /// <summary>Gets the carrier concentration (si) units.</summary>
        [Scriptable]
        public string CarrierConcentrationUnitsSi => HallMeasurementResources.CarrierConcentrationUnitsSi;

        /// <summary>Gets the carrier concentration (cgs) units.</summary>
        [Scriptable]
        public string CarrierConcentrationUnitsCgs => HallMeasurementResources.CarrierConcentrationUnitsCgs;

        /// <summary>Gets the sheet carrier concentration (si) units.</summary>
        [Scriptable]
        public string SheetCarrierConcentrationUnitsSi => HallMeasurementResources.SheetCarrierConcentrationUnitsSi;

        /// <summary>Gets the sheet carrier concentration (cgs) units.</summary>
        [Scriptable]
        public string SheetCarrierConcentrationUnitsCgs => HallMeasurementResources.SheetCarrierConcentrationUnitsCgs;

        /// <summary>Gets the mobility (si) units.</summary>
        [Scriptable]
        public string MobilityUnitsSi => HallMeasurementResources.MobilityUnitsSi;

        /// <summary>Gets the mobility (cgs) units.</summary>
        [Scriptable]
        public string MobilityUnitsCgs => HallMeasurementResources.MobilityUnitsCgs;

        /// <summary>Gets the measurement setup used to obtain these results.</summary>
        [DataMember]
        [Scriptable]
        public FastHallMeasurementSetup Setup { get; private set; }

        /// <summary>Gets the Hall voltage average, in Volts.</summary>
        [DataMember]
        [Scriptable]
        public double HallVoltageAverageInVolts { get; private set; }

        /// <summary>Gets the standard error of the Hall voltage, in Volts.</summary>
        [DataMember]
        [Scriptable]
        public double HallVoltageStandardErrorInVolts { get; private set; }

        /// <summary>Gets the signal-to-noise ratio of the Hall voltage.</summary>
        [DataMember]
        [Scriptable]
        public double HallVoltageSnr { get; private set; }

        /// <summary>Gets the Hall resistance average (Hall voltage over current), in Ohms.</summary>
        [DataMember]
        [Scriptable]
        public double HallResistanceAverageInOhms { get; private set; }

        /// <summary>Gets the current average, in Amps.</summary>
        [DataMember]
        [Scriptable]
        public double CurrentAverageInAmps { get; private set; }

        /// <summary>Gets the carrier mobility average, in Meters^2/Volt-Sec.</summary>
        [DataMember]
        [Scriptable]
        public double MobilityAverageInMetersSquaredPerVoltSecond { get; private set; }

        /// <summary>Gets the carrier mobility standard error, in Meters^2/Volt-Sec.</summary>
        [DataMember]
        [Scriptable]
        public double MobilityStandardErrorInMetersSquaredPerVoltSecond { get; private set; }

        /// <summary>Gets the carrier concentration average, in 1/Meters^3.</summary>
        [DataMember]
        [Scriptable]
        public double CarrierConcentrationAveragePerMetersCubed { get; private set; }

        /// <summary>Gets the carrier concentration standard error, in 1/Meters^3.</summary>
        [DataMember]
        [Scriptable]
        public double CarrierConcentrationStandardErrorPerMetersCubed { get; private set; }

        /// <summary>Gets the sheet carrier concentration average, in 1/Meters^2.</summary>
        [DataMember]
        [Scriptable]
        public double SheetCarrierConcentrationAveragePerMetersSquared { get; private set; }

        /// <summary>Gets the sheet carrier concentration standard error, in 1/Meters^2.</summary>
        [DataMember]
        [Scriptable]
        public double SheetCarrierConcentrationStandardErrorPerMetersSquared { get; private set; }

        /// <summary>Gets the Hall coefficient average, in Meter^3/Coulomb.</summary>
        [DataMember]
        [Scriptable]
        public double HallCoefficientAverageInMetersCubedPerCoulomb { get; private set; }

        /// <summary>Gets the Hall coefficient standard error, in Meter^3/Coulomb.</summary>
        [DataMember]
        [Scriptable]
        public double HallCoefficientStandardErrorInMetersCubedPerCoulomb { get; private set; }

        /// <summary>Gets the sheet Hall coefficient average, in Meter^2/Coulomb.</summary>
        [DataMember]
        [Scriptable]
        public double SheetHallCoefficientAverageInMetersSquaredPerCoulomb { get; private set; }

        /// <summary>Gets the sheet Hall coefficient standard error, in Meter^2/Coulomb.</summary>
        [DataMember]
        [Scriptable]
        public double SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb { get; private set; }

        /// <summary>Gets the carrier type found most often over the samples.</summary>
        [DataMember]
        [Scriptable]
        public CarrierType CarrierType { get; private set; }

        /// <summary>Gets the number of samples that found P type carriers.</summary>
        [DataMember]
        [Scriptable]
        public int PTypeCount { get; private set; }

        /// <summary>Gets the number of samples that found N type carriers.</summary>
        [DataMember]
        [Scriptable]
        public int NTypeCount { get; private set; }

        /// <summary>Gets whether any sample was in compliance.</summary>
        [DataMember]
        [Scriptable]
        public bool InCompliance { get; private set; }

        /// <summary>Gets whether any sample had a voltage overload.</summary>
        [DataMember]
        [Scriptable]
        public bool VoltageOverload { get; private set; }

        /// <summary>Gets whether any sample had a current overload.</summary>
        [DataMember]
        [Scriptable]
        public bool CurrentOverload { get; private set; }

        /// <summary>Gets whether the two field configurations disagree beyond the instrument's tolerance.</summary>
        [DataMember]
        [Scriptable]
        public bool InconsistentGeometries { get; private set; }

        /// <summary>Gets the FastHall samples.</summary>
        [DataMember]
        [Scriptable]
        public List<FastHallSample> FastHallSamples { get; private set; }

        /// <summary>
        /// Adds the sample table and the summary table of a FastHall measurement to the metadata.
        /// The column order is the one ConvertToSampleMeasurementResults and
        /// ConvertToSummaryMeasurementResults write.
        /// </summary>
        public static void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder, IHallMeasurementNode hallNode)
        {
            var bulk = hallNode.SpecifySampleThickness;
            var mobilityUnits = hallNode.UseSiUnits ? HallMeasurementResources.MobilityUnitsSi : HallMeasurementResources.MobilityUnitsCgs;
            var carrierConcentrationUnits = hallNode.UseSiUnits
                ? bulk ? HallMeasurementResources.CarrierConcentrationUnitsSi : HallMeasurementResources.SheetCarrierConcentrationUnitsSi
                : bulk ? HallMeasurementResources.CarrierConcentrationUnitsCgs : HallMeasurementResources.SheetCarrierConcentrationUnitsCgs;
            var hallCoefficientUnits = hallNode.UseSiUnits
                ? bulk ? HallMeasurementResources.HallCoefficientUnitsSi : HallMeasurementResources.SheetHallCoefficientUnitsSi
                : bulk ? HallMeasurementResources.HallCoefficientUnitsCgs : HallMeasurementResources.SheetHallCoefficientUnitsCgs;
            var sheet = bulk ? string.Empty : "Sheet ";

            var sampleMetadata = hallNode.GetMeasurementResultsMetadata(
                hallNode.ScriptFriendlyAddress,
                $"FastHall {hallNode.CurrentAddress} Samples",
                string.Format("hall_{0}_FastHallSamples", hallNode.ScriptFriendlyAddress),
                metadataBuilder.Loops,
                new ColumnInfo(hallNode.Id, "Sample Number", DataType.INT),
                new ColumnInfo(hallNode.Id, "Field [Tesla]", DataType.DOUBLE),
                new ColumnInfo(hallNode.Id, "Hall Voltage [Volts]", DataType.VOLTAGE),
                new ColumnInfo(hallNode.Id, "Type", DataType.STRING),
                new ColumnInfo(hallNode.Id, $"Mobility [{mobilityUnits}]", DataType.DOUBLE),
                new ColumnInfo(hallNode.Id, $"{sheet}Carrier Concentration [{carrierConcentrationUnits}]", DataType.DOUBLE));
            sampleMetadata.Id += "_FastHallSamples";
            metadataBuilder.AddMetadata(sampleMetadata);

            var summaryMetadata = hallNode.GetMeasurementResultsMetadata(
                hallNode.ScriptFriendlyAddress,
                $"FastHall {hallNode.CurrentAddress}",
                string.Format("hall_{0}_FastHall", hallNode.ScriptFriendlyAddress),
                metadataBuilder.Loops,
                new ColumnInfo(hallNode.Id, "Number Samples", DataType.INT),
                new ColumnInfo(hallNode.Id, "Current [Amps]", DataType.CURRENT),
                new ColumnInfo(hallNode.Id, "Avg. Hall Voltage [Volts]", DataType.VOLTAGE),
                new ColumnInfo(hallNode.Id, "Hall Voltage SE [Volts]", DataType.VOLTAGE),
                new ColumnInfo(hallNode.Id, "Hall Voltage SNR", DataType.DOUBLE),
                new ColumnInfo(hallNode.Id, "Type", DataType.STRING),
                new ColumnInfo(hallNode.Id, "P Type Count", DataType.INT),
                new ColumnInfo(hallNode.Id, "N Type Count", DataType.INT),
                new ColumnInfo(hallNode.Id, $"Mobility [{mobilityUnits}]", DataType.DOUBLE),
                new ColumnInfo(hallNode.Id, $"Mobility SE [{mobilityUnits}]", DataType.DOUBLE),
                new ColumnInfo(hallNode.Id, $"{sheet}Carrier Concentration [{carrierConcentrationUnits}]", DataType.DOUBLE),
                new ColumnInfo(hallNode.Id, $"{sheet}Carrier Concentration SE [{carrierConcentrationUnits}]", DataType.DOUBLE),
                new ColumnInfo(hallNode.Id, $"{sheet}Hall Coefficient [{hallCoefficientUnits}]", DataType.DOUBLE),
                new ColumnInfo(hallNode.Id, $"{sheet}Hall Coefficient SE [{hallCoefficientUnits}]", DataType.DOUBLE),
                new ColumnInfo(hallNode.Id, "V.Over", DataType.BOOLEAN),
                new ColumnInfo(hallNode.Id, "I.Over", DataType.BOOLEAN),
                new ColumnInfo(hallNode.Id, "Compliance", DataType.BOOLEAN));
            summaryMetadata.Id += "_FastHall";
            metadataBuilder.AddMetadata(summaryMetadata);
        }

        /// <summary>
        /// Writes one row per sample into the sample table: the loop values, then the sample
        /// number, field, Hall voltage, carrier type, mobility and carrier concentration, converted
        /// to CGS when <paramref name="useSi"/> is false.
        /// </summary>
        [Scriptable]
        public void ConvertToSampleMeasurementResults(MeasurementResults fastHallSampleResults, bool useSi, params object[] loopValues)
        {
            var row = NewRow(fastHallSampleResults, SampleColumns, loopValues);
            var bulk = HasSpecifiedThickness;
            var columnIndex = loopValues.Length;
            for (var n = 0; n < FastHallSamples.Count; n++)
            {
                var sample = FastHallSamples[n];
                row[columnIndex + 0] = n;
                row[columnIndex + 1] = sample.FieldReadingInTesla;
                row[columnIndex + 2] = sample.HallVoltageInVolts;
                row[columnIndex + 3] = sample.CarrierType.ToString();
                row[columnIndex + 4] = sample.MobilityInMetersSquaredPerVoltSecond * MobilityFactor(useSi);
                row[columnIndex + 5] = (bulk ? sample.CarrierConcentrationPerMetersCubed : sample.SheetCarrierConcentrationPerMetersSquared) * CarrierConcentrationFactor(useSi);
                fastHallSampleResults.AddRow(row);
            }
        }

        /// <summary>
        /// Writes the summary row into the summary table: the loop values, then the columns that
        /// BuildMeasurementResultsMetadata declares, converted to CGS when <paramref name="useSi"/>
        /// is false. Volumetric values are written when the setup has a thickness above zero,
        /// sheet values otherwise.
        /// </summary>
        [Scriptable]
        public void ConvertToSummaryMeasurementResults(MeasurementResults fastHallSummaryResults, bool useSi, params object[] loopValues)
        {
            var row = NewRow(fastHallSummaryResults, SummaryColumns, loopValues);
            var bulk = HasSpecifiedThickness;
            var columnIndex = loopValues.Length;
            row[columnIndex + 0] = FastHallSamples.Count;
            row[columnIndex + 1] = Setup.ExcitationType == ExcitationType.Current ? Setup.ExcitationValue : CurrentAverageInAmps;
            row[columnIndex + 2] = HallVoltageAverageInVolts;
            row[columnIndex + 3] = HallVoltageStandardErrorInVolts;
            row[columnIndex + 4] = HallVoltageSnr;
            row[columnIndex + 5] = CarrierType.ToString();
            row[columnIndex + 6] = PTypeCount;
            row[columnIndex + 7] = NTypeCount;
            row[columnIndex + 8] = MobilityAverageInMetersSquaredPerVoltSecond * MobilityFactor(useSi);
            row[columnIndex + 9] = MobilityStandardErrorInMetersSquaredPerVoltSecond * MobilityFactor(useSi);
            row[columnIndex + 10] = (bulk ? CarrierConcentrationAveragePerMetersCubed : SheetCarrierConcentrationAveragePerMetersSquared) * CarrierConcentrationFactor(useSi);
            row[columnIndex + 11] = (bulk ? CarrierConcentrationStandardErrorPerMetersCubed : SheetCarrierConcentrationStandardErrorPerMetersSquared) * CarrierConcentrationFactor(useSi);
            row[columnIndex + 12] = (bulk ? HallCoefficientAverageInMetersCubedPerCoulomb : SheetHallCoefficientAverageInMetersSquaredPerCoulomb) / CarrierConcentrationFactor(useSi);
            row[columnIndex + 13] = (bulk ? HallCoefficientStandardErrorInMetersCubedPerCoulomb : SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb) / CarrierConcentrationFactor(useSi);
            row[columnIndex + 14] = VoltageOverload;
            row[columnIndex + 15] = CurrentOverload;
            row[columnIndex + 16] = InCompliance;
            fastHallSummaryResults.AddRow(row);
        }

        /// <summary>
        /// True when the setup gives a sample thickness above zero.
        /// </summary>
        private bool HasSpecifiedThickness => Setup?.SampleThicknessInMeters != null &&
                                              Setup.SampleThicknessInMeters.HasValue &&
                                              Setup.SampleThicknessInMeters.Value > 0.0;

        /// <summary>
        /// 1 m^2 is 1E+4 cm^2.
        /// </summary>
        private static double MobilityFactor(bool useSi) => useSi ? 1.0 : 1E+4;

        /// <summary>
        /// 1/m^3 is 1E-6 /cm^3 and 1/m^2 is 1E-4 /cm^2; the Hall coefficient scales the other way.
        /// </summary>
        private double CarrierConcentrationFactor(bool useSi) => useSi ? 1.0 : HasSpecifiedThickness ? 1E-6 : 1E-4;

        /// <summary>
        /// Checks the table width and returns a row that starts with the loop values.
        /// </summary>
        private static object[] NewRow(MeasurementResults results, int columns, object[] loopValues)
        {
            if ((object)results == null)
            {
                throw new NullReferenceException("fastHallMeasurementResults cannot be null");
            }

            var width = loopValues.Length + columns;
            if (results.Columns.Count < width + MeasurementResults.FirstUserColumnIndex)
            {
                throw new InvalidOperationException($"The MeasurementResults for FastHall requires at least {width} columns");
            }

            var row = new object[width];
            Array.Copy(loopValues, row, loopValues.Length);
            return row;
        }
    }
}
