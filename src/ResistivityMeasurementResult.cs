using System;
using System.Collections.Generic;
using System.Linq;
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
    /// Summary results of a resistivity measurement: the averages over its samples, per geometry
    /// and overall, and the samples.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class ResistivityMeasurementResult : MeasurementResultBase
    {
        /// <summary>
        /// Initializes a new instance with every value as measured; values are in SI units.
        /// </summary>
        [JsonConstructor]
        public ResistivityMeasurementResult(
            ResistivityMeasurementSetup setup,
            int numberOfSamples,
            double resistivitySnr,
            double averageMeasuredCurrent,
            double resistivityAverageInOhmMeters,
            double resistivityStandardErrorInOhmMeters,
            double sheetResistivityAverageInOhmsPerSquare,
            double sheetResistivityStandardErrorInOhmsPerSquare,
            double geometryAResistivityAverageInOhmMeters,
            double geometryAResistivityStandardErrorInOhmMeters,
            double geometryASheetResistivityAverageInOhmsPerSquare,
            double geometryASheetResistivityStandardErrorInOhmsPerSquare,
            double geometryBResistivityAverageInOhmMeters,
            double geometryBResistivityStandardErrorInOhmMeters,
            double geometryBSheetResistivityAverageInOhmsPerSquare,
            double geometryBSheetResistivityStandardErrorInOhmsPerSquare,
            double geometryAFValueAverage,
            double geometryBFValueAverage,
            bool fValueLessThanPoint95,
            bool inconsistentGeometries,
            bool negativeResistivity,
            bool inCompliance,
            bool voltageOverload,
            bool currentOverload,
            DateTime startTime,
            DateTime endTime,
            double durationInSeconds,
            List<ResistivitySample> resistivitySamples)
        {
            Setup = setup;
            NumberOfSamples = numberOfSamples;
            ResistivitySnr = resistivitySnr;
            AverageMeasuredCurrent = averageMeasuredCurrent;
            ResistivityAverageInOhmMeters = resistivityAverageInOhmMeters;
            ResistivityStandardErrorInOhmMeters = resistivityStandardErrorInOhmMeters;
            SheetResistivityAverageInOhmsPerSquare = sheetResistivityAverageInOhmsPerSquare;
            SheetResistivityStandardErrorInOhmsPerSquare = sheetResistivityStandardErrorInOhmsPerSquare;
            GeometryAResistivityAverageInOhmMeters = geometryAResistivityAverageInOhmMeters;
            GeometryAResistivityStandardErrorInOhmMeters = geometryAResistivityStandardErrorInOhmMeters;
            GeometryASheetResistivityAverageInOhmsPerSquare = geometryASheetResistivityAverageInOhmsPerSquare;
            GeometryASheetResistivityStandardErrorInOhmsPerSquare = geometryASheetResistivityStandardErrorInOhmsPerSquare;
            GeometryBResistivityAverageInOhmMeters = geometryBResistivityAverageInOhmMeters;
            GeometryBResistivityStandardErrorInOhmMeters = geometryBResistivityStandardErrorInOhmMeters;
            GeometryBSheetResistivityAverageInOhmsPerSquare = geometryBSheetResistivityAverageInOhmsPerSquare;
            GeometryBSheetResistivityStandardErrorInOhmsPerSquare = geometryBSheetResistivityStandardErrorInOhmsPerSquare;
            GeometryAFValueAverage = geometryAFValueAverage;
            GeometryBFValueAverage = geometryBFValueAverage;
            FValueLessThanPoint95 = fValueLessThanPoint95;
            InconsistentGeometries = inconsistentGeometries;
            NegativeResistivity = negativeResistivity;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
            StartTime = startTime;
            EndTime = endTime;
            DurationInSeconds = durationInSeconds;
            ResistivitySamples = resistivitySamples ?? new List<ResistivitySample>();
        }

        /// <summary>Gets the resistivity (si) units.</summary>
        [Scriptable]
        public string ResistivityUnitsSi => HallMeasurementResources.ResistivityUnitsSi;

        /// <summary>Gets the resistivity (cgs) units.</summary>
        [Scriptable]
        public string ResistivityUnitsCgs => HallMeasurementResources.ResistivityUnitsCgs;

        /// <summary>Gets the sheet resistivity units.</summary>
        [Scriptable]
        public string ResistivitySheetUnits => HallMeasurementResources.ResistivitySheetUnits;

        /// <summary>Gets the measurement setup used to obtain these results.</summary>
        [DataMember]
        [Scriptable]
        public ResistivityMeasurementSetup Setup { get; private set; }

        /// <summary>Gets the number of samples taken.</summary>
        [DataMember]
        [Scriptable]
        public int NumberOfSamples { get; private set; }

        /// <summary>Gets the signal-to-noise ratio of the resistivity.</summary>
        [DataMember]
        [Scriptable]
        public double ResistivitySnr { get; private set; }

        /// <summary>Gets the average measured current, in Amps.</summary>
        [DataMember]
        [Scriptable]
        public double AverageMeasuredCurrent { get; private set; }

        /// <summary>Gets the resistivity average, in Ohm meters.</summary>
        [DataMember]
        [Scriptable]
        public double ResistivityAverageInOhmMeters { get; private set; }

        /// <summary>Gets the resistivity standard error, in Ohm meters.</summary>
        [DataMember]
        [Scriptable]
        public double ResistivityStandardErrorInOhmMeters { get; private set; }

        /// <summary>Gets the sheet resistivity average, in Ohms per square.</summary>
        [DataMember]
        [Scriptable]
        public double SheetResistivityAverageInOhmsPerSquare { get; private set; }

        /// <summary>Gets the sheet resistivity standard error, in Ohms per square.</summary>
        [DataMember]
        [Scriptable]
        public double SheetResistivityStandardErrorInOhmsPerSquare { get; private set; }

        /// <summary>Gets the geometry A resistivity average, in Ohm meters.</summary>
        [DataMember]
        [Scriptable]
        public double GeometryAResistivityAverageInOhmMeters { get; private set; }

        /// <summary>Gets the geometry A resistivity standard error, in Ohm meters.</summary>
        [DataMember]
        [Scriptable]
        public double GeometryAResistivityStandardErrorInOhmMeters { get; private set; }

        /// <summary>Gets the geometry A sheet resistivity average, in Ohms per square.</summary>
        [DataMember]
        [Scriptable]
        public double GeometryASheetResistivityAverageInOhmsPerSquare { get; private set; }

        /// <summary>Gets the geometry A sheet resistivity standard error, in Ohms per square.</summary>
        [DataMember]
        [Scriptable]
        public double GeometryASheetResistivityStandardErrorInOhmsPerSquare { get; private set; }

        /// <summary>Gets the geometry B resistivity average, in Ohm meters.</summary>
        [DataMember]
        [Scriptable]
        public double GeometryBResistivityAverageInOhmMeters { get; private set; }

        /// <summary>Gets the geometry B resistivity standard error, in Ohm meters.</summary>
        [DataMember]
        [Scriptable]
        public double GeometryBResistivityStandardErrorInOhmMeters { get; private set; }

        /// <summary>Gets the geometry B sheet resistivity average, in Ohms per square.</summary>
        [DataMember]
        [Scriptable]
        public double GeometryBSheetResistivityAverageInOhmsPerSquare { get; private set; }

        /// <summary>Gets the geometry B sheet resistivity standard error, in Ohms per square.</summary>
        [DataMember]
        [Scriptable]
        public double GeometryBSheetResistivityStandardErrorInOhmsPerSquare { get; private set; }

        /// <summary>Gets the average van der Pauw factor of geometry A.</summary>
        [DataMember]
        [Scriptable]
        public double GeometryAFValueAverage { get; private set; }

        /// <summary>Gets the average van der Pauw factor of geometry B.</summary>
        [DataMember]
        [Scriptable]
        public double GeometryBFValueAverage { get; private set; }

        /// <summary>Gets whether a van der Pauw factor is below 0.95 (an asymmetric sample).</summary>
        [DataMember]
        [Scriptable]
        public bool FValueLessThanPoint95 { get; private set; }

        /// <summary>Gets whether the two geometries disagree beyond the instrument's tolerance.</summary>
        [DataMember]
        [Scriptable]
        public bool InconsistentGeometries { get; private set; }

        /// <summary>Gets whether a negative resistivity was measured.</summary>
        [DataMember]
        [Scriptable]
        public bool NegativeResistivity { get; private set; }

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

        /// <summary>Gets the resistivity samples.</summary>
        [DataMember]
        [Scriptable]
        public List<ResistivitySample> ResistivitySamples { get; private set; }

        /// <summary>
        /// Adds the geometry A and geometry B sample tables of a resistivity measurement to the
        /// metadata, in the order ConvertToMeasurementResults fills them.
        /// </summary>
        public static void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder, IHallMeasurementNode hallNode, string variableName, string tableName)
        {
            var units = hallNode.IsBulk ? HallMeasurementResources.ResistivityUnitsSi : HallMeasurementResources.ResistivitySheetUnits;
            foreach (var geometry in new[] { "A", "B" })
            {
                var metadata = hallNode.GetMeasurementResultsMetadata(
                    hallNode.ScriptFriendlyAddress,
                    $"{tableName} {hallNode.CurrentAddress} Resistivity Geometry {geometry}",
                    $"{variableName}_{hallNode.ScriptFriendlyAddress}_resistivity_{geometry}",
                    metadataBuilder.Loops,
                    new ColumnInfo(hallNode.Id, "Sample Number", DataType.INT),
                    new ColumnInfo(hallNode.Id, $"Resistivity [{units}]", DataType.Double),
                    new ColumnInfo(hallNode.Id, "F Value", DataType.Double),
                    new ColumnInfo(hallNode.Id, "V.Over", DataType.BOOLEAN),
                    new ColumnInfo(hallNode.Id, "I.Over", DataType.BOOLEAN),
                    new ColumnInfo(hallNode.Id, "Compliance", DataType.BOOLEAN));
                metadata.Id += $"_{tableName}_Resistivity_{geometry}";
                metadataBuilder.AddMetadata(metadata);
            }
        }

        /// <summary>
        /// Fills the tables of the collection in order: one row per sample into the geometry A and
        /// geometry B tables, and, when the collection holds a third table, the averages row.
        /// Bulk values (Ohm m) are written when <paramref name="thickness"/> is above zero, sheet
        /// values (Ohm/sq) otherwise. A Hall bar has no F value; its cell stays empty.
        /// </summary>
        [Scriptable]
        public void ConvertToMeasurementResults(IReadOnlyCollection<MeasurementResults> resistivityMeasurementResults, SampleType sampleType, double thickness, params object[] loopValues)
        {
            if (resistivityMeasurementResults == null)
            {
                throw new NullReferenceException("resistivityMeasurementResults cannot be null");
            }

            if (resistivityMeasurementResults.Count < 2)
            {
                throw new ArgumentException("The resistivityMeasurementResults must hold the geometry A and geometry B tables.");
            }

            var bulk = thickness > 0.0;
            var tables = resistivityMeasurementResults.ToList();
            for (var n = 0; n < ResistivitySamples.Count; n++)
            {
                var sample = ResistivitySamples[n];
                tables[0].AddRow(Row(loopValues, n, bulk ? sample.GeometryAResistivityInOhmMeters : sample.GeometryASheetResistivityInOhmsPerSquare, sample.GeometryAFValue, sample));
                tables[1].AddRow(Row(loopValues, n, bulk ? sample.GeometryBResistivityInOhmMeters : sample.GeometryBSheetResistivityInOhmsPerSquare, sample.GeometryBFValue, sample));
            }

            if (tables.Count > 2)
            {
                // The column order of the averages table built by the Hall script code; in high
                // resistance mode it also holds the average current after each geometry.
                var averages = new List<object>(loopValues)
                {
                    bulk ? ResistivityAverageInOhmMeters : SheetResistivityAverageInOhmsPerSquare,
                    bulk ? ResistivityStandardErrorInOhmMeters : SheetResistivityStandardErrorInOhmsPerSquare,
                    bulk ? GeometryAResistivityAverageInOhmMeters : GeometryASheetResistivityAverageInOhmsPerSquare,
                    bulk ? GeometryAResistivityStandardErrorInOhmMeters : GeometryASheetResistivityStandardErrorInOhmsPerSquare,
                    bulk ? GeometryBResistivityAverageInOhmMeters : GeometryBSheetResistivityAverageInOhmsPerSquare,
                    bulk ? GeometryBResistivityStandardErrorInOhmMeters : GeometryBSheetResistivityStandardErrorInOhmsPerSquare
                };
                if (Setup?.ExcitationType == ExcitationType.Voltage)
                {
                    averages.Insert(loopValues.Length + 4, AverageMeasuredCurrent);
                    averages.Add(AverageMeasuredCurrent);
                }

                tables[2].AddRow(averages.ToArray());
            }
        }

        /// <summary>
        /// One sample row: loop values, sample number, resistivity, F value and the flags.
        /// </summary>
        private static object[] Row(object[] loopValues, int sampleNumber, double resistivity, double? fValue, ResistivitySample sample)
        {
            var row = new List<object>(loopValues) { sampleNumber, resistivity, fValue, sample.VoltageOverload, sample.CurrentOverload, sample.InCompliance };
            return row.ToArray();
        }
    }
}
