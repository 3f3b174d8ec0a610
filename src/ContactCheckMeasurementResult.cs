/*
 * Holds the outcome of one contact-check run and turns its per-pair IV data into rows of tabular
 * measurement results. BuildMeasurementResultsMetadata runs first, for a sample type, and declares
 * one seven-column table per contact pair, in the order BuildContactList gives.
 * ConvertToMeasurementResults later fills those tables: it pairs each supplied MeasurementResults
 * with the ContactPairData at the same position and writes one row per IV point. Pairing is by
 * position only, so the order of the caller's collection decides which table receives which pair's
 * rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementNodes;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex
{
    /// <summary>
    /// The setters are private, so outside code can only supply these values through the
    /// constructor; the DataMember attributes put them in the data contract.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class ContactCheckMeasurementResult : MeasurementResultBase
    {
        /// <summary>
        /// References are stored as given; the list is not copied, so later changes the caller
        /// makes to contactPairIvResults show through ContactPairIvResults.
        /// </summary>
        public ContactCheckMeasurementResult(ContactCheckMeasurementSetup setup, ContactCheckOptimizationMeasurementSetup optimizationSetup, ContactCheckDiagnosticResults optimizationDiagnostics, List<ContactPairData> contactPairIvResults, bool inCompliance, bool voltageOverload, bool currentOverload, System.DateTime startTime, System.DateTime endTime, double durationInSeconds)
        {
            Setup = setup;
            OptimizationSetup = optimizationSetup;
            OptimizationDiagnostics = optimizationDiagnostics;
            ContactPairIvResults = contactPairIvResults;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
            StartTime = startTime;
            EndTime = endTime;
            DurationInSeconds = durationInSeconds;
        }

        /// <summary>
        /// IV Curve setup.
        /// </summary>
        [DataMember]
        [Scriptable]
        public ContactCheckMeasurementSetup Setup { get; private set; }

        [DataMember]
        [Scriptable]
        public ContactCheckOptimizationMeasurementSetup OptimizationSetup { get; private set; }

        [DataMember]
        [Scriptable]
        public ContactCheckDiagnosticResults OptimizationDiagnostics { get; private set; }

        /// <summary>
        /// Holds one entry per contact pair, indexed in step with the MeasurementResults given to
        /// ConvertToMeasurementResults; its Count is the number of tables that method demands.
        /// </summary>
        [DataMember]
        [Scriptable]
        public List<ContactPairData> ContactPairIvResults { get; private set; }

        /// <summary>
        /// Whether the IV curve measurement was limited by the excitation array (i.e. compliance).
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool InCompliance { get; private set; }

        /// <summary>
        /// These two run-level flags sit beside per-point flags on each IV point, and the per-point
        /// flags become the V.Over and I.Over columns.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool VoltageOverload { get; private set; }

        [DataMember]
        [Scriptable]
        public bool CurrentOverload { get; private set; }

        /// <summary>
        /// Returns four labels for VanDerPauw and the six Hall-bar labels for any other sample
        /// type. A new list is built on each call, and its order is the order in which tables are
        /// declared.
        /// </summary>
        public static IReadOnlyCollection<string> BuildContactList(SampleType sampleType)
        {
            return sampleType == SampleType.VanDerPauw ? new List<string> { "1-2", "2-3", "3-4", "4-1" } : new List<string> { "5-6", "5-1", "5-2", "5-3", "5-4", "6-1" };
        }

        public static void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder, SampleType sampleType, bool isHighResistance, IHallMeasurementNode hallNode, string variableName = "hall", string tableName = "Hall")
        {
            var contactList = BuildContactList(sampleType);

            // Only the first column changes with isHighResistance: "Force V" typed as voltage, or
            // "Force I" typed as current; the other six are fixed.
            var forceType = isHighResistance ? DataType.Voltage : DataType.Current;
            var columnNames = new List<System.Tuple<string, DataType>>
            {
                new System.Tuple<string, DataType>(isHighResistance ? "Force V" : "Force I", forceType),
                new System.Tuple<string, DataType>("Measure V", DataType.Voltage),
                new System.Tuple<string, DataType>("Measure I", DataType.Current),
                new System.Tuple<string, DataType>("Fit", DataType.Double),
                new System.Tuple<string, DataType>("V.Over", DataType.Bool),
                new System.Tuple<string, DataType>("I.Over", DataType.Bool),
                new System.Tuple<string, DataType>("Compliance", DataType.Bool)
            };
            // One ColumnInfo array, tagged with hallNode.Id, is built once and passed to every
            // contact's metadata call, so all pair tables share the same column layout.
            var columnsInfo = new ColumnInfo[columnNames.Count];
            for (var index = 0; index < columnNames.Count; index++)
            {
                columnsInfo[index] = new ColumnInfo(hallNode.Id, columnNames[index].Item1, columnNames[index].Item2);
            }

            foreach (var contact in contactList)
            {
                // With the default variableName and contact "5-1", this yields "hall_" +
                // ScriptFriendlyAddress + "_contact_5_1"; hyphens become underscores here but stay
                // in the display name and Id.
                var name = variableName +  "_" + hallNode.ScriptFriendlyAddress +"_contact_" + contact.Replace('-', '_');
                var displayName = tableName +  " " + hallNode.CurrentAddress + " Contact " + contact;
                var measurementResultsMetadata = hallNode.GetMeasurementResultsMetadata(hallNode.ScriptFriendlyAddress, displayName, name, metadataBuilder.Loops, columnsInfo);
                // The returned Id gets a per-contact suffix, so the tables for one node get
                // distinct Ids. A Name containing "Zero_field" takes "_ZeroFieldContact_" +
                // contact, and any other takes "_Contact_" + contact, for example
                // "<id>_Contact_1-2".
                if (measurementResultsMetadata.Name.Contains("Zero_field"))
                {
                    measurementResultsMetadata.Id = $"{measurementResultsMetadata.Id}_ZeroFieldContact_{contact}";
                }
                else
                {
                    measurementResultsMetadata.Id = $"{measurementResultsMetadata.Id}_Contact_{contact}";
                }
                metadataBuilder.AddMetadata(measurementResultsMetadata);
            }
        }

        [Scriptable]
        public void ConvertToMeasurementResults(IReadOnlyCollection<MLInfrastructure.MeasurementResults> contactCheckMeasurementResults, params object[] loopValues)
        {
            // A null collection stops the method before any row is written, with a
            // NullReferenceException rather than an argument exception.
            if (contactCheckMeasurementResults == null)
            {
                throw new System.NullReferenceException("contactCheckMeasurementResults cannot be null");
            }

            // Only the two counts are compared, so a right-sized collection whose order or column
            // layout does not match still passes.
            if (contactCheckMeasurementResults.Count != ContactPairIvResults.Count)
            {
                throw new System.ArgumentException("The contactCheckMeasurementResults must be populated with the correct number of MeasurementResults for your sample type (4 for VDP, 6 for Hall bar).");
            }

            // We'll re-use this collection when adding points in the double-loop below.
            var rowPoints = new List<object>(loopValues.Length + 7);

            // The index advances in step with the foreach, so the n-th MeasurementResults receives
            // the rows of ContactPairIvResults[n].
            var contactPairIndex = 0;
            foreach (var measurementResults in contactCheckMeasurementResults)
            {
                var contactPair = ContactPairIvResults[contactPairIndex++];
                // Each IV point becomes one row. rowPoints is cleared and refilled for every
                // point, and ToArray gives AddRow a fresh array each time, so rows already added
                // keep their values.
                foreach (var ivPoint in contactPair.IvCurvePoints)
                {
                    // Clear values that were added from the previous iteration.
                    rowPoints.Clear();

                    // The first N columns are the loop values.
                    rowPoints.AddRange(loopValues);

                    // The Fit column is forceValue * Slope + Offset. The force is the voltage when
                    // Setup.ExcitationType is Voltage and the current otherwise, so voltage
                    // excitation at 0.5 V with Slope 2 and Offset 0.1 gives 1.1.
                    var voltageInVolts = ivPoint.VoltageInVolts;
                    var currentInAmps = ivPoint.CurrentInAmps;

                    // We need the force value to calculate the measured value.
                    var forceValue = Setup.ExcitationType == ExcitationType.Voltage
                            ? voltageInVolts
                            : currentInAmps;

                    // Add the one-to-one matching values to the row.
                    rowPoints.Add(ivPoint.Source);
                    // After the loop values, the seven values follow the column order declared in
                    // BuildMeasurementResultsMetadata: source, measured voltage, measured current,
                    // fit, then the three flags.
                    rowPoints.Add(voltageInVolts);
                    rowPoints.Add(currentInAmps);

                    // Add the Fit calculation.
                    rowPoints.Add(forceValue * contactPair.Slope + contactPair.Offset); 

                    // These are the per-point flags from the IV point, not the run-level
                    // properties of this class.
                    rowPoints.Add(ivPoint.VoltageOverload);
                    rowPoints.Add(ivPoint.CurrentOverload);
                    rowPoints.Add(ivPoint.InCompliance);

                    // Add the row to the MeasurementResults.
                    measurementResults.AddRow(rowPoints.ToArray());
                }
            }
        }
    }
}
