/*
 * Describes the columns of the field-loop results tables for the variable-field fast Hall node and
 * registers those table descriptions with a metadata builder. One method builds a single table
 * whose columns depend on which of Hall and resistivity are enabled. The other runs only when
 * RunDcHallOptimized is set and registers three tables that share one column list, with ids ending
 * in FieldLoopResults, FieldLoopResultsBp and FieldLoopResultsBm. Both methods pick SI or CGS unit
 * labels from UseSiUnits, bulk or sheet quantities from IsBulk, and the field unit label from user
 * preferences.
 */
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using System.Collections.Generic;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        #region Metadata

        /// <summary>
        /// Registers one table whose column set follows the Hall and resistivity flags; every
        /// column is tied to this node's Id.
        /// </summary>
        private void BuildFieldLoopResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            // With both measurements off, no table is registered at all, so callers must not
            // assume a field-loop table always exists.
            if (!EnableHall && !EnableResistivity)
            {
                return;
            }

            // The field unit label is used only in the AbsField column header, so that header
            // follows the user's preferred field units.
            string fieldUnitsString = UserPreferences.PreferredFieldUnits.GetDescription();

            //Hall Units
            string resUnitsCgs;
            string mobilityUnitsCgs;
            string hallConUnitsCgs;
            string carConUnitsCgs;
            string sheetHallConUnitsCgs;
            string sheetCarConUnitsCgs;

            // Although every variable here ends in Cgs, each one holds the SI label when
            // UseSiUnits is true and the CGS label otherwise.
            if (UseSiUnits)
            {
                resUnitsCgs = HallMeasurementResources.ResistivityUnitsSi;
                mobilityUnitsCgs = HallMeasurementResources.MobilityUnitsSi;
                hallConUnitsCgs = HallMeasurementResources.HallCoefficientUnitsSi;
                carConUnitsCgs = HallMeasurementResources.CarrierConcentrationUnitsSi;
                sheetHallConUnitsCgs = HallMeasurementResources.SheetHallCoefficientUnitsSi;
                sheetCarConUnitsCgs = HallMeasurementResources.SheetCarrierConcentrationUnitsSi;
            }
            else
            {
                resUnitsCgs = HallMeasurementResources.ResistivityUnitsCgs;
                mobilityUnitsCgs = HallMeasurementResources.MobilityUnitsCgs;
                hallConUnitsCgs = HallMeasurementResources.HallCoefficientUnitsCgs;
                carConUnitsCgs = HallMeasurementResources.CarrierConcentrationUnitsCgs;
                sheetHallConUnitsCgs = HallMeasurementResources.SheetHallCoefficientUnitsCgs;
                sheetCarConUnitsCgs = HallMeasurementResources.SheetCarrierConcentrationUnitsCgs;
            }

            // The sheet resistivity label has a single form and is used in both unit systems.
            string sheetResUnits = HallMeasurementResources.ResistivitySheetUnits;

            //Metadata 
            string resultsId = $"hall_{ScriptFriendlyAddress}_FieldLoopResults";
            // The display name uses CurrentAddress, while the id uses ScriptFriendlyAddress.
            string resultsName = $"Fast Hall {CurrentAddress} Field Loop Results";

            List<ColumnInfo> columnInfoList = new List<ColumnInfo>();

            // In StandardResistance mode the excitation column is typed as a current channel and
            // headed "(A)"; in any other mode it is a voltage channel headed "(V)".
            DataType excitationValueDataType = MeasurementMode == HallMeasurementMode.StandardResistance ? DataType.ChannelA : DataType.ChannelV;
            string excitationValueString = MeasurementMode == HallMeasurementMode.StandardResistance ? "A" : "V";

            // Because of the early return, this branch means resistivity only with
            // RunResistivityInLoop set. With EnableResistivity true, EnableHall false and
            // RunResistivityInLoop false, no branch matches and a table with an empty column array
            // is still registered.
            if (!EnableHall && RunResistivityInLoop)
            {
                // Bulk samples get a Resistivity column in the chosen unit system, while sheet
                // samples get SheetResistivity with the fixed sheet label. Either way the column
                // is typed ChannelResistivity.
                columnInfoList.Add(IsBulk
                    ? new ColumnInfo(Id, "Resistivity",
                        DataType.ChannelResistivity, $"Resistivity [{resUnitsCgs}]")
                    : new ColumnInfo(Id, "SheetResistivity",
                        DataType.ChannelResistivity, $"Sheet Resistivity [{sheetResUnits}]"));
                // This branch produces 7 columns: resistivity, resistance range, excitation, the
                // three status columns and AbsField.
                columnInfoList.Add(new ColumnInfo(Id, "ResistanceVoltageMeasurementRange",
                    DataType.ChannelValue,
                    "Resistance Measurement Range Volts"));
                columnInfoList.Add(new ColumnInfo(Id, "ExcitationValue", excitationValueDataType,
                    $"Excitation Value ({excitationValueString})"));
                // V.Over, I.Over and Compliance are plain Channel columns passed a null display
                // name.
                columnInfoList.Add(new ColumnInfo(Id, "V.Over",
                    DataType.Channel, null));
                columnInfoList.Add(new ColumnInfo(Id, "I.Over",
                    DataType.Channel, null));
                columnInfoList.Add(new ColumnInfo(Id, "Compliance",
                    DataType.Channel, null));
                // The pipes in the header mark the field column as an absolute value.
                columnInfoList.Add(new ColumnInfo(Id, "AbsField", DataType.ChannelField,
                    $"|Field [{fieldUnitsString}]|"));
            }
            else if (!EnableResistivity && EnableHall)
            {
                // The Hall-only branch produces 10 columns: Hall voltage, two bulk or sheet Hall
                // quantities, carrier type, Hall range, excitation, the three status columns and
                // AbsField. It has no Mobility column.
                columnInfoList.Add(new ColumnInfo(Id, "HallVoltage", DataType.ChannelV,
                    "Hall Voltage [V]"));
                // IsBulk selects volume quantities (coefficient and concentration) or their sheet
                // counterparts, each with the matching unit label.
                if (IsBulk)
                {
                    columnInfoList.Add(new ColumnInfo(Id, "HallCoefficient",
                        DataType.ChannelValue, $"Hall Coefficient [{hallConUnitsCgs}]"));
                    columnInfoList.Add(new ColumnInfo(Id, "CarrierConcentration",
                        DataType.ChannelValue, $"Carrier Concentration [{carConUnitsCgs}]"));
                }
                else
                {
                    columnInfoList.Add(new ColumnInfo(Id, "SheetHallCoefficient",
                        DataType.ChannelValue, $"Sheet Hall Coefficient [{sheetHallConUnitsCgs}]"));
                    columnInfoList.Add(new ColumnInfo(Id, "SheetCarrierConcentration",
                        DataType.ChannelValue, $"Sheet Carrier Concentration [{sheetCarConUnitsCgs}]"));
                }

                // Carrier type is the only string-typed column in the table.
                columnInfoList.Add(new ColumnInfo(Id, "CarrierType", DataType.ChannelString,
                    "Carrier Type"));
                columnInfoList.Add(new ColumnInfo(Id, "HallVoltageMeasurementRange",
                    DataType.ChannelValue,
                    "Hall Measurement Range Volts"));
                columnInfoList.Add(new ColumnInfo(Id, "ExcitationValue", excitationValueDataType,
                    $"Excitation Value ({excitationValueString})"));
                columnInfoList.Add(new ColumnInfo(Id, "V.Over",
                    DataType.Channel, null));
                columnInfoList.Add(new ColumnInfo(Id, "I.Over",
                    DataType.Channel, null));
                columnInfoList.Add(new ColumnInfo(Id, "Compliance",
                    DataType.Channel, null));
                columnInfoList.Add(new ColumnInfo(Id, "AbsField", DataType.ChannelField,
                    $"|Field [{fieldUnitsString}]|"));
            }
            else if (EnableResistivity && EnableHall)
            {
                // When both are enabled, the table has 13 columns, and Mobility appears only in
                // this branch. The resistivity column comes right after Hall voltage.
                columnInfoList.Add(new ColumnInfo(Id, "HallVoltage", DataType.ChannelV,
                    "Hall Voltage [V]"));
                if (IsBulk)
                {
                    columnInfoList.Add(new ColumnInfo(Id, "Resistivity",
                        DataType.ChannelResistivity, $"Resistivity [{resUnitsCgs}]"));
                    columnInfoList.Add(new ColumnInfo(Id, "HallCoefficient",
                        DataType.ChannelValue, $"Hall Coefficient [{hallConUnitsCgs}]"));
                    columnInfoList.Add(new ColumnInfo(Id, "CarrierConcentration",
                        DataType.ChannelValue, $"Carrier Concentration [{carConUnitsCgs}]"));
                }
                else
                {
                    columnInfoList.Add(new ColumnInfo(Id, "SheetResistivity",
                        DataType.ChannelResistivity, $"Sheet Resistivity [{sheetResUnits}]"));
                    columnInfoList.Add(new ColumnInfo(Id, "SheetHallCoefficient",
                        DataType.ChannelValue, $"Sheet Hall Coefficient [{sheetHallConUnitsCgs}]"));
                    columnInfoList.Add(new ColumnInfo(Id, "SheetCarrierConcentration",
                        DataType.ChannelValue, $"Sheet Carrier Concentration [{sheetCarConUnitsCgs}]"));
                }

                columnInfoList.Add(new ColumnInfo(Id, "CarrierType", DataType.ChannelString,
                    "Carrier Type"));
                // Mobility takes its unit label from the same SI/CGS choice as the other Hall
                // quantities.
                columnInfoList.Add(new ColumnInfo(Id, "Mobility",
                    DataType.ChannelValue, $"Mobility [{mobilityUnitsCgs}]"));
                columnInfoList.Add(new ColumnInfo(Id, "HallVoltageMeasurementRange",
                    DataType.ChannelValue,
                    "Hall Measurement Range Volts"));
                // Both measurement-range columns are present here, Hall first and then resistance,
                // unlike the single range column in the other two branches.
                columnInfoList.Add(new ColumnInfo(Id, "ResistanceVoltageMeasurementRange",
                    DataType.ChannelValue,
                    "Resistance Measurement Range Volts"));
                columnInfoList.Add(new ColumnInfo(Id, "ExcitationValue", excitationValueDataType,
                    $"Excitation Value ({excitationValueString})"));
                columnInfoList.Add(new ColumnInfo(Id, "V.Over",
                    DataType.Channel, null));
                columnInfoList.Add(new ColumnInfo(Id, "I.Over",
                    DataType.Channel, null));
                columnInfoList.Add(new ColumnInfo(Id, "Compliance",
                    DataType.Channel, null));
                columnInfoList.Add(new ColumnInfo(Id, "AbsField", DataType.ChannelField,
                    $"|Field [{fieldUnitsString}]|"));
            }

            // The extension helper builds the table from the node's address, the builder's loop
            // structure and the columns, in the order they were added.
            MeasurementResultsMetadata resultsTable =
                this.GetMeasurementResultsMetadata(ScriptFriendlyAddress, resultsName, resultsId, metadataBuilder.Loops,
                    columnInfoList.ToArray());
            // The suffix is appended to whatever Id the helper assigned, after the table has been
            // created.
            resultsTable.Id += "_FieldLoopResults";
            metadataBuilder.AddMetadata(resultsTable);
        }

        /// <summary>
        /// This method is gated only by RunDcHallOptimized, not by EnableHall or EnableResistivity.
        /// It always builds the full 13-column layout, in the same order as the branch with both
        /// measurements enabled.
        /// </summary>
        private void BuildFieldLoopResultsForDcHallOptimizedMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            // If the optimized DC mode is off, none of the three tables is registered.
            if (!RunDcHallOptimized)
            {
                return;
            }
            string fieldUnitsString = UserPreferences.PreferredFieldUnits.GetDescription();

            //Hall Units
            string resUnitsCgs;
            string mobilityUnitsCgs;
            string hallConUnitsCgs;
            string carConUnitsCgs;
            string sheetHallConUnitsCgs;
            string sheetCarConUnitsCgs;

            // The unit labels are chosen the same way as in the single-table method, so SI/CGS
            // switching affects all three tables alike.
            if (UseSiUnits)
            {
                resUnitsCgs = HallMeasurementResources.ResistivityUnitsSi;
                mobilityUnitsCgs = HallMeasurementResources.MobilityUnitsSi;
                hallConUnitsCgs = HallMeasurementResources.HallCoefficientUnitsSi;
                carConUnitsCgs = HallMeasurementResources.CarrierConcentrationUnitsSi;
                sheetHallConUnitsCgs = HallMeasurementResources.SheetHallCoefficientUnitsSi;
                sheetCarConUnitsCgs = HallMeasurementResources.SheetCarrierConcentrationUnitsSi;
            }
            else
            {
                resUnitsCgs = HallMeasurementResources.ResistivityUnitsCgs;
                mobilityUnitsCgs = HallMeasurementResources.MobilityUnitsCgs;
                hallConUnitsCgs = HallMeasurementResources.HallCoefficientUnitsCgs;
                carConUnitsCgs = HallMeasurementResources.CarrierConcentrationUnitsCgs;
                sheetHallConUnitsCgs = HallMeasurementResources.SheetHallCoefficientUnitsCgs;
                sheetCarConUnitsCgs = HallMeasurementResources.SheetCarrierConcentrationUnitsCgs;
            }

            string sheetResUnits = HallMeasurementResources.ResistivitySheetUnits;

            // This column list is built once and reused for all three tables below, so any change
            // here alters all three.
            List<ColumnInfo> columnInfoList = new List<ColumnInfo>();
            columnInfoList.Add(new ColumnInfo(Id,
                "HallVoltage", DataType.ChannelV,
                "Hall Voltage [V]"));
            // Bulk samples get Resistivity, HallCoefficient and CarrierConcentration; sheet
            // samples get the Sheet-prefixed versions of those three columns.
            if (IsBulk)
            {
                columnInfoList.Add(new ColumnInfo(Id,
                    "Resistivity",
                    DataType.ChannelResistivity, $"Resistivity [{resUnitsCgs}]"));
                columnInfoList.Add(new ColumnInfo(Id,
                    "HallCoefficient",
                    DataType.ChannelValue, $"Hall Coefficient [{hallConUnitsCgs}]"));
                columnInfoList.Add(new ColumnInfo(Id,
                    "CarrierConcentration",
                    DataType.ChannelValue, $"Carrier Concentration [{carConUnitsCgs}]"));
            }
            else
            {
                columnInfoList.Add(new ColumnInfo(Id, "SheetResistivity",
                    DataType.ChannelResistivity, $"Sheet Resistivity [{sheetResUnits}]"));
                columnInfoList.Add(new ColumnInfo(Id, "SheetHallCoefficient",
                    DataType.ChannelValue, $"Sheet Hall Coefficient [{sheetHallConUnitsCgs}]"));
                columnInfoList.Add(new ColumnInfo(Id, "SheetCarrierConcentration",
                    DataType.ChannelValue, $"Sheet Carrier Concentration [{sheetCarConUnitsCgs}]"));
            }

            // The excitation type is worked out only here, after the Hall quantities have been
            // added, but it still uses the StandardResistance rule: current and "A" in that mode,
            // otherwise voltage and "V".
            DataType excitationValueDataType = MeasurementMode == HallMeasurementMode.StandardResistance ? DataType.ChannelA : DataType.ChannelV;
            string excitationValueString = MeasurementMode == HallMeasurementMode.StandardResistance ? "A" : "V";
            columnInfoList.Add(new ColumnInfo(Id,
                "CarrierType", DataType.ChannelString, "Carrier Type"));
            columnInfoList.Add(new ColumnInfo(Id,
                "Mobility",
                DataType.ChannelValue, $"Mobility [{mobilityUnitsCgs}]"));
            columnInfoList.Add(new ColumnInfo(Id,
                "HallVoltageMeasurementRange",
                DataType.ChannelValue,
                $"Hall Measurement Range Volts"));
            columnInfoList.Add(new ColumnInfo(Id,
                "ResistanceVoltageMeasurementRange",
                DataType.ChannelValue,
                $"Resistance Measurement Range Volts"));
            
            columnInfoList.Add(new ColumnInfo(Id, "ExcitationValue", excitationValueDataType,
                $"Excitation Value ({excitationValueString})"));
            // The status columns again carry null display names.
            columnInfoList.Add(new ColumnInfo(Id,
                "V.Over", DataType.Channel, null));
            columnInfoList.Add(new ColumnInfo(Id,
                "I.Over", DataType.Channel, null));
            columnInfoList.Add(new ColumnInfo(Id,
                "Compliance", DataType.Channel, null));
            columnInfoList.Add(new ColumnInfo(Id,
                "AbsField",
                DataType.ChannelField,
                $"|Field [{fieldUnitsString}]|"));

            // The first table's id and name match those built by BuildFieldLoopResultsMetadata.
            string resultsId1 = $"hall_{ScriptFriendlyAddress}_FieldLoopResults";
            string resultsName1 = $"Fast Hall {CurrentAddress} Field Loop Results";

            MeasurementResultsMetadata resultsTable1 =
                this.GetMeasurementResultsMetadata(ScriptFriendlyAddress, resultsName1, resultsId1, metadataBuilder.Loops,
                    columnInfoList.ToArray());
            // As in the single-table method, the suffix is appended to the Id that the helper
            // produced.
            resultsTable1.Id += "_FieldLoopResults";
            metadataBuilder.AddMetadata(resultsTable1);

            // The second table differs from the first only in the Bp suffix on its id, name and
            // appended Id.
            string resultsId2 = $"hall_{ScriptFriendlyAddress}_FieldLoopResultsBp";
            string resultsName2 = $"Fast Hall {CurrentAddress} Field Loop Results Bp";

            MeasurementResultsMetadata resultsTable2 =
                this.GetMeasurementResultsMetadata(ScriptFriendlyAddress, resultsName2, resultsId2, metadataBuilder.Loops,
                    columnInfoList.ToArray());
            resultsTable2.Id += "_FieldLoopResultsBp";
            metadataBuilder.AddMetadata(resultsTable2);

            // The third table uses the Bm suffix in the same three places. It is registered last,
            // after the Bp table.
            string resultsId3 = $"hall_{ScriptFriendlyAddress}_FieldLoopResultsBm";
            string resultsName3 = $"Fast Hall {CurrentAddress} Field Loop Results Bm";

            MeasurementResultsMetadata resultsTable3 =
                this.GetMeasurementResultsMetadata(ScriptFriendlyAddress, resultsName3, resultsId3, metadataBuilder.Loops,
                    columnInfoList.ToArray());
            resultsTable3.Id += "_FieldLoopResultsBm";
            metadataBuilder.AddMetadata(resultsTable3);
        }
        #endregion
    }
}
