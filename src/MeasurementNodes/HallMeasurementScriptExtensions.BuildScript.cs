using System.Collections.Generic;
using System.Linq;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

// This is an extension class that allows for consolidation between the three hall drivers(Hall M90, Hall M91, and HighCurrent M91 Hall)

namespace PrisaDex.MeasurementNodes
{
    public static partial class HallMeasurementScriptExtensions
    {
        /// <summary>Build Metadata for Results Here</summary>
        /// <param name="metadataOffsets">Required. A list to track where in the results tables the offsets occur for summarizing</param>
        /// <param name="hallNode">Required.</param> 
        /// <param name="metadataBuilder">Required.</param>
        /// <param name="hallMetadataFactory">Required.</param>
        public static void BuildHallNodeMeasurementResultsMetadata(this IHallMeasurementNode hallNode, List<int> metadataOffsets, IMeasurementResultsMetadataBuilder metadataBuilder, System.Action<IMeasurementResultsMetadataBuilder, IHallMeasurementNode> hallMetadataFactory)
        {
            // Offsets are rebuilt from scratch on every call, so stale positions from an earlier
            // build never survive.
            metadataOffsets.Clear();

            if (hallNode.EnableContactCheck)
            {
                // Each offset is the metadata count before the stage appends its entries, so it
                // marks where that stage's results begin in the table.
                metadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
                ContactCheckMeasurementResult.BuildMeasurementResultsMetadata(metadataBuilder, hallNode.SampleGeometry, hallNode.MeasurementMode == HallMeasurementMode.HighResistance, hallNode, variableName: "hall", tableName: "Hall");
            }

            if (hallNode.EnableResistivity)
            {
                metadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
                ResistivityMeasurementResult.BuildMeasurementResultsMetadata(metadataBuilder, hallNode, "hall", "Hall");
                BuildAverageResistivityMeasurementResultsMetadata(hallNode, metadataBuilder);
            }

            if (hallNode.EnableHall)
            {
                // The Hall block is added last, so its offset is always the final stage offset
                // before the terminating entry.
                metadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
                hallMetadataFactory.Invoke(metadataBuilder, hallNode);
            }

            // always add a termination value for the end; this helps with generating
            // the table properly at the end of the script.
            // The alternative is to rig up a way to have the MetadataGenerator add a
            // termination symbol after[Document Last]
            metadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
        }

        /// <summary>
        /// Build Hall Mobility Driver for FastHall or M91 Driver Here
        /// </summary>
        /// <param name="hallResult">Required. This is handled at a module level because of how the Hall M91 HighCurrent handles gate bias inside the Hall result</param>
        public static void BuildHallMeasurementScript(this IHallMeasurementNode hallNode,
            IScriptBuilder scriptBuilder, VariableInfo hallResult, DeviceInfo hallGateBiasDevice)
        {
            hallNode.DataSaveScript.Clear(); // we clear this to insert it later after the rest of the script has been generated

            // Population for variables that are null during different parts of the build which is not supported
            VariableInfo contactCheckRawDataReportVariable = null;
            // These stay null when their stage is disabled, and the subroutine builders below
            // receive them as null in that case.
            VariableInfo contactCheckResultsVariable = null;
            VariableInfo contactCheckResultCollectionVariable = null;
            VariableInfo resistivityRawDataReportVariable = null;
            VariableInfo resistivityResultCollectionVariable = null;
            VariableInfo main1Variable = null;
            VariableInfo main2Variable = null;
            VariableInfo rawHallReportVariable = null;
            VariableInfo DataWriterGlobalVariable = null;


            // Every global is suffixed with the node's ScriptFriendlyAddress, so several Hall
            // nodes can share one script without name clashes.
            VariableInfo summaryReportVariable = new VariableInfo(string.Format("{0}_{1}", "summaryReport", hallNode.ScriptFriendlyAddress), "Report");
            scriptBuilder.GlobalVariables.Add(summaryReportVariable);

            // The data writer global exists only when external saving is on; otherwise null is
            // passed on to the init and assemble steps.
            if (hallNode.DataWriter.SaveExternalData)
            {
                DataWriterGlobalVariable = new VariableInfo(string.Format("{0}_{1}", "dataWriter", hallNode.ScriptFriendlyAddress), "DataWriter");
                scriptBuilder.GlobalVariables.Add(DataWriterGlobalVariable);
            }

            int resultsOffsetAdjustment = 0;
            // FullOptimization declares the contact check variables even when the contact check
            // stage is off, and it still shifts the results offset by one.
            if (hallNode.EnableContactCheck || hallNode.FullOptimization)
            {
                contactCheckRawDataReportVariable = new VariableInfo(string.Format("{0}_{1}", "rawContactCheckDataReport", hallNode.ScriptFriendlyAddress), "Report");
                contactCheckResultsVariable = new VariableInfo(string.Format("{0}_{1}", "contactCheckResults", hallNode.ScriptFriendlyAddress), "ContactCheckMeasurementResult");
                contactCheckResultCollectionVariable = new VariableInfo(string.Format("{0}_{1}", "contactCheckResultsCollection", hallNode.ScriptFriendlyAddress), "List (Of MeasurementResults)");

                scriptBuilder.GlobalVariables.Add(contactCheckRawDataReportVariable);
                scriptBuilder.GlobalVariables.Add(contactCheckResultsVariable);
                scriptBuilder.GlobalVariables.Add(contactCheckResultCollectionVariable);
                resultsOffsetAdjustment++;
            }

            if (hallNode.EnableResistivity)
            {
                resistivityRawDataReportVariable = new VariableInfo(string.Format("{0}_{1}", "rawResistivityDataReport", hallNode.ScriptFriendlyAddress), "Report");
                resistivityResultCollectionVariable = new VariableInfo(string.Format("{0}_{1}", "resistivityResultsCollection", hallNode.ScriptFriendlyAddress), $"List (Of MeasurementResults)");

                scriptBuilder.GlobalVariables.Add(resistivityRawDataReportVariable);
                scriptBuilder.GlobalVariables.Add(resistivityResultCollectionVariable);

                resultsOffsetAdjustment++;
            }

            // Get Hall Measurement Results position in table to be able to get the individual variables for main1, main2, and rawhall
            if (hallNode.EnableHall)
            {
                // This snapshot of the metadata is indexed by absolute position, so the Hall
                // results metadata must already be built when this runs.
                var metadataList = scriptBuilder.MeasurementResultsMetadata.ToList();
                // The index into MetadataOffsets counts only stages whose variables were declared
                // above. Contact check counts when it is enabled or under FullOptimization, so
                // with contact check and resistivity both on, resultsOffsetAdjustment is 2 and the
                // third recorded offset, the Hall block start, is read.
                int summaryOffset = hallNode.MetadataOffsets[resultsOffsetAdjustment];


                // Write Main1
                main1Variable = new VariableInfo(metadataList[summaryOffset].VariableName, "MeasurementResults");
                // Skip Exact Value returned by summaryOffset to get to correct field position for HallCoefficient results.
                // Adjust query by +2 if AC Hall since it has two fields compared to the rest of the HallMobility mode results.
                int mResultPosition = hallNode.SelectedHallSampleMode == HallSampleMode.AcHall ? summaryOffset + 2 : summaryOffset + 1;
                // main2 is taken one entry past the Hall block start, or two for AC Hall. With
                // summaryOffset 10 it reads entry 11, or entry 12 for AC Hall.
                main2Variable = new VariableInfo(metadataList[mResultPosition].VariableName, "MeasurementResults");
                
                string hallReportName;
                switch (hallNode.SelectedHallSampleMode)
                {
                    case HallSampleMode.FastHall:
                        hallReportName = "rawFastHall";
                        break;
                    // DC Hall without reversal shares the raw DC Hall report name.
                    case  HallSampleMode.DcHallNoReversal:
                    case HallSampleMode.DcHall:
                        hallReportName = "rawDcHall";
                        break;
                    case HallSampleMode.AcHall:
                        hallReportName = "rawAcHall";
                        break;
                    default:
                        // Any sample mode without a raw report name stops the build here.
                        throw new System.ArgumentOutOfRangeException();
                }
                rawHallReportVariable = new VariableInfo(string.Format("{0}_{1}", hallReportName, hallNode.ScriptFriendlyAddress), "Report");

                scriptBuilder.GlobalVariables.Add(rawHallReportVariable);
            }

            // The init subroutine must receive the collection variables before the node code uses
            // them, so it is called at the start of main.
            string initName = hallNode.BuildInitSubroutine(scriptBuilder, DataWriterGlobalVariable, contactCheckResultCollectionVariable, resistivityResultCollectionVariable);
            scriptBuilder.StartOfMain.AppendLine(ScriptHelpers.Indent("Call " + initName, scriptBuilder.CurrentIndent));

            // AssembleNodeCode handles in datawriter variable
            AssembleNodeCode(hallNode, scriptBuilder, DataWriterGlobalVariable, contactCheckRawDataReportVariable, contactCheckResultsVariable, contactCheckResultCollectionVariable, resistivityRawDataReportVariable, resistivityResultCollectionVariable, rawHallReportVariable, main1Variable, main2Variable, summaryReportVariable, hallResult);

            // The data-save routine reads the variables created above, so it has to be built after
            // them and after the node code.
            BuildDataSaveSubroutine(hallNode, scriptBuilder); // must be after the variables are created

            // call this after the main script is built so we know all the results have been defined.
            if (hallGateBiasDevice != null)
            {
                // The compliance routine is generated only when a gate bias device is given, and
                // after the main script so every result it reports on is already defined.
                hallNode.GenerateGateBiasComplianceActionSubroutine(scriptBuilder, summaryReportVariable);
            }
        }
    }
}
