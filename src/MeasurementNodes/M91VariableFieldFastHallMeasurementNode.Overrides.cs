/*
 * Generates the measurement script and its result metadata for a Hall measurement taken over a
 * variable magnetic-field loop. It also implements equality, copying, validation and placement
 * rules for the node. BuildMeasurementResultsMetadata records, in metadataOffsets, where each
 * enabled result group starts in the builder's metadata list. BuildScript calls it first and then
 * walks the same groups in the same order with a running counter, so both methods must test the
 * same flags in the same sequence. Hall subroutine generation branches on SelectedHallSampleMode.
 * FastHall, DcHall and DcHallNoReversal are supported, and any other mode throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;
using PrisaDex.MeasurementNodes.Validators;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode, IHallMeasurementNode
    {
        /// <summary>
        /// Declares script globals for each enabled measurement group, generates the init
        /// subroutines, and calls the one returned init subroutine at the start of main. It then
        /// hands every variable to AssembleNodeCode; variables for disabled groups stay null.
        /// </summary>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // This has to run before any metadataOffsets lookup below, because it clears and
            // refills that list and the builder's metadata for the current settings.
            BuildMeasurementResultsMetadata(scriptBuilder);

            // The progress calculator is live only while this build runs and is set back to null
            // at the end of the method.
            progressCalculator = new M91VariableFieldFastHallProgressCalculator(this);

            // GLOBALS
            var summaryReports = new VariableInfo($"summaryReport_{ScriptFriendlyAddress}", "Report");
            // The summary report global is always declared, whatever measurements are enabled.
            scriptBuilder.GlobalVariables.Add(summaryReports);

            VariableInfo dataWriter = null;
            // A data writer exists only for external data saving or QMSA input saving; otherwise
            // null is passed on to GenerateInitSubroutine and AssembleNodeCode.
            if (DataWriter.SaveExternalData|| SaveQmsaInputDataRequirementsMet)
            {
                dataWriter = new VariableInfo($"dataWriter_{ScriptFriendlyAddress}", "DataWriter");
                scriptBuilder.GlobalVariables.Add(dataWriter);
            }

            // measurementResultsCounter starts at 0
            int measurementResultsCounter = 0;
            // Index to zero field contact check results
            VariableInfo zeroFieldContactCheckReport = null;
            VariableInfo zeroFieldContactCheckResults = null;
            // Each counter increment here matches one metadataOffsets.Add in
            // BuildMeasurementResultsMetadata under the same condition. Skipping or reordering one
            // would make later groups read the wrong offset.
            if (EnableContactCheck && RunContactCheckZeroField )
            {
                zeroFieldContactCheckReport = new VariableInfo($"rawZeroFieldContactCheckReport_{ScriptFriendlyAddress}", "Report");
                zeroFieldContactCheckResults =
                    new VariableInfo($"zeroFieldContactCheckResultsCollection_{ScriptFriendlyAddress}", "List (Of MeasurementResults)");
                scriptBuilder.GlobalVariables.Add(zeroFieldContactCheckReport);
                scriptBuilder.GlobalVariables.Add(zeroFieldContactCheckResults);
                // Example: with zero-field contact check and in-loop resistivity enabled, the
                // counter is 1 after this step and 2 after in-loop resistivity, so Hall reads
                // metadataOffsets[2].
                measurementResultsCounter++;
            }
            VariableInfo zeroFieldResistivityReport = null;
            VariableInfo zeroFieldResistivityResults = null;
            // Zero-field resistivity needs both the enable flag and the zero-field flag, like the
            // matching metadata group.
            if (EnableResistivity && RunResistivityZeroField)
            {
                zeroFieldResistivityReport = new VariableInfo($"rawZeroFieldResistivityReport_{ScriptFriendlyAddress}", "Report");
                zeroFieldResistivityResults =
                    new VariableInfo($"zeroFieldResistivityResultsCollection_{ScriptFriendlyAddress}", "List (Of MeasurementResults)");
                scriptBuilder.GlobalVariables.Add(zeroFieldResistivityReport);
                scriptBuilder.GlobalVariables.Add(zeroFieldResistivityResults);
                measurementResultsCounter++;
            }

            // Resistivity valid even when RunResistivityZeroField is false
            VariableInfo zeroFieldResistivity = null;
            // Declared with an initial value of 0.0 whenever resistivity is enabled, so later Hall
            // code can reference it even when no zero-field resistivity measurement runs.
            if (EnableResistivity)
            {
                zeroFieldResistivity = new VariableInfo($"zeroFieldResistivity_{ScriptFriendlyAddress}",
                                                        "Double", "0.0");
                scriptBuilder.GlobalVariables.Add(zeroFieldResistivity);
            }

            string subZeroFieldResult = string.Empty;
            // The zero-field init subroutine is generated only when a zero-field group exists;
            // otherwise an empty name goes to GenerateInitSubroutine.
            if (EnableContactCheck && RunContactCheckZeroField
                || EnableResistivity && RunResistivityZeroField)
            {
                subZeroFieldResult = GenerateInitZeroFieldMeasurementResultsSubroutine(scriptBuilder,
                                                                                       zeroFieldContactCheckResults,
                                                                                       zeroFieldResistivityResults);
            }

            VariableInfo contactCheckResults = null;
            // Created whenever contact check is enabled, independent of the zero-field and in-loop
            // flags; it is later passed to the DC Hall subroutine.
            if (EnableContactCheck)
            {
                // Need contactCheckResults regardless of RunContactCheckInLoop
                contactCheckResults = new VariableInfo($"contactCheckResults_{ScriptFriendlyAddress}",
                                                                "ContactCheckMeasurementResult");
                scriptBuilder.GlobalVariables.Add(contactCheckResults);
            }

            // Within field loop
            VariableInfo rawContactCheckReport = null;
            VariableInfo contactCheckResultsList = null;
            // The in-loop report and results list are declared only when the contact check also
            // runs inside the field loop.
            if (EnableContactCheck && RunContactCheckInLoop)
            {
                rawContactCheckReport = new VariableInfo($"rawContactCheckReport_{ScriptFriendlyAddress}", "Report");
                contactCheckResultsList =
                    new VariableInfo($"contactCheckResultsCollection_{ScriptFriendlyAddress}", "List (Of MeasurementResults)");
                scriptBuilder.GlobalVariables.Add(rawContactCheckReport);
                scriptBuilder.GlobalVariables.Add(contactCheckResultsList);
                measurementResultsCounter++;
            }

            VariableInfo rawResistivityReport = null;
            VariableInfo resistivityResultsList = null;
            // In-loop resistivity mirrors the in-loop contact check: a raw report, a results list
            // and one counter step.
            if (EnableResistivity && RunResistivityInLoop)
            {
                rawResistivityReport = new VariableInfo($"rawResistivityReport_{ScriptFriendlyAddress}", "Report");
                resistivityResultsList =
                    new VariableInfo($"resistivityResultsCollection_{ScriptFriendlyAddress}", "List (Of MeasurementResults)");
                scriptBuilder.GlobalVariables.Add(rawResistivityReport);
                scriptBuilder.GlobalVariables.Add(resistivityResultsList);
                measurementResultsCounter++;
            }

            VariableInfo rawHallReport = null;
            VariableInfo dcHallSampleMeasurementResults = null;
            VariableInfo dcHallSummaryMeasurementResults = null;
            // Only the raw Hall report becomes a new global here. The two Hall result variables
            // take their names from existing metadata entries.
            if (EnableHall)
            {
                rawHallReport = new VariableInfo($"rawHallReport_{ScriptFriendlyAddress}", "Report");
                var metadatas = scriptBuilder.MeasurementResultsMetadata.ToList();
                // The offset gives the index of the Hall group's first metadata entry. The sample
                // results use that entry and the summary results use the next one.
                var sampleOffset = metadataOffsets[measurementResultsCounter];
                dcHallSampleMeasurementResults = new VariableInfo(metadatas[sampleOffset].VariableName,
                                                                  "MeasurementResults");
                dcHallSummaryMeasurementResults = new VariableInfo(metadatas[sampleOffset+1].VariableName,
                                                                  "MeasurementResults");
                scriptBuilder.GlobalVariables.Add(rawHallReport);
                measurementResultsCounter++;
            }

            VariableInfo fieldLoopResults = null;
            VariableInfo fieldLoopMidPointResults = null;
            VariableInfo fieldLoopPostPointResults = null;
            // The optimized DC Hall group is read as three consecutive entries: loop results,
            // mid-point results and post-point results.
            if (RunDcHallOptimized)
            {
                var metadatas = scriptBuilder.MeasurementResultsMetadata.ToList();
                var fieldLoopOffset = metadataOffsets[measurementResultsCounter];
                fieldLoopResults = new VariableInfo(metadatas[fieldLoopOffset].VariableName,
                                                    "MeasurementResults");
                fieldLoopMidPointResults = new VariableInfo(metadatas[fieldLoopOffset+1].VariableName,
                                                            "MeasurementResults");
                fieldLoopPostPointResults = new VariableInfo(metadatas[fieldLoopOffset+2].VariableName,
                                                             "MeasurementResults");
                // In both branches the field-loop group takes one counter step, as it takes one
                // offset slot in the metadata build.
                measurementResultsCounter++;
            }
            else if (EnableHall || EnableResistivity && RunResistivityInLoop)
            {
                var metadatas = scriptBuilder.MeasurementResultsMetadata.ToList();
                var fieldLoopOffset = metadataOffsets[measurementResultsCounter];
                fieldLoopResults = new VariableInfo(metadatas[fieldLoopOffset].VariableName,
                                                    "MeasurementResults");
                measurementResultsCounter++;
            }

            VariableInfo qmsaFieldLoopResults = null;
            // The QMSA group is the last one read, so the counter is not advanced afterwards.
            if (SaveQmsaInputDataRequirementsMet)
            {
                var metadatas = scriptBuilder.MeasurementResultsMetadata.ToList();
                var fieldLoopOffset = metadataOffsets[measurementResultsCounter];
                qmsaFieldLoopResults = new VariableInfo(metadatas[fieldLoopOffset].VariableName,
                                                      "MeasurementResults");
            }

            string subDataWriter = string.Empty;
            // The field-loop init subroutine is needed for in-loop contact check, in-loop
            // resistivity, or Hall. The two lists are null when their group is off.
            if (EnableContactCheck && RunContactCheckInLoop
                || EnableResistivity && RunResistivityInLoop
                || EnableHall)
            {
                subDataWriter = GenerateInitFieldLoopMeasurementResultsSubroutine(scriptBuilder,
                                                                                  contactCheckResultsList,
                                                                                  resistivityResultsList);
            }

            // The data writer and both sub-init names are combined into one init subroutine, whose
            // name is returned.
            string measurementResultSubroutineName = GenerateInitSubroutine(scriptBuilder,
                                                                            dataWriter,
                                                                            subZeroFieldResult,
                                                                            subDataWriter);

            // Places the call at the builder's current indent at the start of main, so results are
            // initialised before node code runs.
            scriptBuilder.StartOfMain.AppendLine(ScriptHelpers.Indent($"Call {measurementResultSubroutineName}", scriptBuilder.CurrentIndent));

            // Receives every variable built above. Null arguments mark groups that are disabled
            // for the current settings.
            AssembleNodeCode(scriptBuilder, dataWriter,
                             zeroFieldContactCheckReport, zeroFieldContactCheckResults,
                             zeroFieldResistivityReport, zeroFieldResistivityResults,
                             rawContactCheckReport, contactCheckResults, contactCheckResultsList,
                             rawResistivityReport, resistivityResultsList,
                             rawHallReport, dcHallSampleMeasurementResults, dcHallSummaryMeasurementResults, fieldLoopResults, fieldLoopMidPointResults, fieldLoopPostPointResults, qmsaFieldLoopResults,
                             summaryReports, zeroFieldResistivity);

            // Data Save subroutine
            BuildDataSaveSubroutine(scriptBuilder);

            // Cleared so that the calculator created for this build is not kept on the node
            // afterwards.
            progressCalculator = null;
        }


        /// <summary>
        /// Compares this node's field-loop, ramp, interval, plot, show/save and QMSA settings after
        /// the base comparison passes. The time interval and additional wait time go through
        /// MathHelper.AreEqual; Field values use their own Equals.
        /// </summary>
        public override bool Equals(Node model)
        {
            if (!base.Equals(model))
            {
                return false;
            }

            // The base comparison has already succeeded when this cast runs; a null model makes
            // the cast yield null, which the check below rejects.
            var baseModel = (M91VariableFieldFastHallMeasurementNode) model;
            if (baseModel == null)
            {
                return false;
            }

            // ReSharper disable once BaseMethodCallWithDefaultParameter
            return FieldLoopStartField.Equals(baseModel.FieldLoopStartField)
                && FieldLoopEndField.Equals(baseModel.FieldLoopEndField)
                && FieldLoopType == baseModel.FieldLoopType
                && FieldLoopSpacing == baseModel.FieldLoopSpacing
                && FieldLoopNumberOfPoints == baseModel.FieldLoopNumberOfPoints
                && FieldLoopPointsPerDecade == baseModel.FieldLoopPointsPerDecade
                && RampRateInFieldPerMinute.Equals(baseModel.RampRateInFieldPerMinute)
                && FieldLoopRampBehavior == baseModel.FieldLoopRampBehavior
                && FieldLoopIntervalType == baseModel.FieldLoopIntervalType
                && MathHelper.AreEqual(FieldLoopTimeInterval, baseModel.FieldLoopTimeInterval)
                && FieldLoopFieldInterval.Equals(baseModel.FieldLoopFieldInterval)
                && FieldLoopDataCollectionBehavior == baseModel.FieldLoopDataCollectionBehavior
                && FieldLoopDataCollectionNumberOfPoints == baseModel.FieldLoopDataCollectionNumberOfPoints
                && FieldLoopRoundTrip == baseModel.FieldLoopRoundTrip
                && MathHelper.AreEqual(FieldLoopAdditionalWaitTimeInSeconds, baseModel.FieldLoopAdditionalWaitTimeInSeconds)
                && FieldLoopResistivityMeasurementBehavior == baseModel.FieldLoopResistivityMeasurementBehavior
                && FieldLoopContactCheckMeasurementBehavior == baseModel.FieldLoopContactCheckMeasurementBehavior
                && PlotFieldVsHallVoltage == baseModel.PlotFieldVsHallVoltage
                && PlotFieldVsCarrierConcentration == baseModel.PlotFieldVsCarrierConcentration
                && PlotFieldVsHallCoefficient == baseModel.PlotFieldVsHallCoefficient
                && PlotFieldVsMobility == baseModel.PlotFieldVsMobility
                && PlotFieldVsResistivity == baseModel.PlotFieldVsResistivity
                && ShowSummaryReports == baseModel.ShowSummaryReports
                && SaveSummaryReports == baseModel.SaveSummaryReports
                && ShowTables == baseModel.ShowTables
                && SaveTables == baseModel.SaveTables
                && ShowRawData == baseModel.ShowRawData
                && SaveRawData == baseModel.SaveRawData
                && SaveQmsaInputData == baseModel.SaveQmsaInputData;
        }

        /// <summary>
        /// Typed overload that routes through the Node comparison, so both overloads give the same
        /// answer.
        /// </summary>
        public bool Equals(M91VariableFieldFastHallMeasurementNode other)
        {
            return Equals((Node)other);
        }

        /// <summary>
        /// Copies and Validates the measurement node.
        /// </summary>
        /// <returns>M91VariableFieldFastHallMeasurementNode</returns>
        public M91VariableFieldFastHallMeasurementNode Copy()
        {
            // The initializer copies this class's own settings; CopyHelper then receives the copy,
            // and the settings it transfers are set there.
            var copy = new M91VariableFieldFastHallMeasurementNode
            {
                // Base
                FieldLoopStartField = FieldLoopStartField,
                FieldLoopEndField = FieldLoopEndField,
                FieldLoopType = FieldLoopType,
                FieldLoopSpacing = FieldLoopSpacing,
                FieldLoopNumberOfPoints = FieldLoopNumberOfPoints,
                FieldLoopPointsPerDecade = FieldLoopPointsPerDecade,

                RampRateInFieldPerMinute = RampRateInFieldPerMinute,
                FieldLoopRampBehavior = FieldLoopRampBehavior,

                FieldLoopIntervalType = FieldLoopIntervalType,
                FieldLoopTimeInterval = FieldLoopTimeInterval,
                FieldLoopFieldInterval = FieldLoopFieldInterval,

                FieldLoopDataCollectionBehavior = FieldLoopDataCollectionBehavior,
                FieldLoopDataCollectionNumberOfPoints = FieldLoopDataCollectionNumberOfPoints,
                FieldLoopRoundTrip = FieldLoopRoundTrip,
                FieldLoopAdditionalWaitTimeInSeconds = FieldLoopAdditionalWaitTimeInSeconds,
                FieldLoopResistivityMeasurementBehavior = FieldLoopResistivityMeasurementBehavior,
                FieldLoopContactCheckMeasurementBehavior = FieldLoopContactCheckMeasurementBehavior,

                PlotFieldVsHallVoltage = PlotFieldVsHallVoltage,
                PlotFieldVsCarrierConcentration = PlotFieldVsCarrierConcentration,
                PlotFieldVsHallCoefficient = PlotFieldVsHallCoefficient,
                PlotFieldVsMobility = PlotFieldVsMobility,
                PlotFieldVsResistivity = PlotFieldVsResistivity,

                ShowSummaryReports = ShowSummaryReports,
                ShowTables = ShowTables,
                ShowRawData = ShowRawData,

                SaveSummaryReports = SaveSummaryReports,
                SaveTables = SaveTables,
                SaveRawData = SaveRawData,

                SaveQmsaInputData = SaveQmsaInputData
            };

            CopyHelper(copy);

            // Validation runs on the finished copy, so its validation state reflects the copied
            // values rather than those of the source.
            copy.ValidateModel();
            return copy;
        }

        /// <summary>
        /// Node-level copy entry point; returns the same validated copy as Copy.
        /// </summary>
        public override Node CopyNode()
        {
            return Copy();
        }

        /// <summary>
        /// Resets ramping to 1 tesla per minute, ramping from the start field; no other field-loop
        /// setting changes.
        /// </summary>
        public void RestoreRampDefaults()
        {
            RampRateInFieldPerMinute = Field.Tesla(1.0);
            FieldLoopRampBehavior = FieldLoopRampBehavior.RampFromStartField;
        }

        #region IHallMeasurementNode
        /// <summary>
        /// The explicit interface member forwards to a GetMeasurementResultsMetadata reached
        /// through the class type. An explicit implementation cannot be called through a
        /// class-typed reference, so the call does not re-enter this method.
        /// </summary>
        MeasurementResultsMetadata IHallMeasurementNode.GetMeasurementResultsMetadata(string address,
                                                                string measurementResultsName,
                                                                string mrVariableName,
                                                                IReadOnlyCollection<LoopInfo> parentLoopStack,
                                                                params ColumnInfo[] nodeColumns)
        {
            return this.GetMeasurementResultsMetadata(address, measurementResultsName, mrVariableName, parentLoopStack,
                                                 nodeColumns);
        }

        /// <summary>
        /// Picks the Hall subroutine generator for the selected sample mode. FastHall does not
        /// receive the contact check results, while both DC variants do.
        /// </summary>
        public void GenerateHallSubroutine(IScriptBuilder scriptBuilder, string loopVarSignature,
                                           string loopVarParams,
                                           VariableInfo contactCheckResults,
                                           VariableInfo zeroFieldResistivity,
                                           VariableInfo rawHallReport,
                                           VariableInfo hallSampleMeasurementResults,
                                           VariableInfo hallSummaryMeasurementResults)
        {
            switch (SelectedHallSampleMode)
            {
                case HallSampleMode.FastHall:
                    GenerateFastHallSubroutine(scriptBuilder,
                                               loopVarSignature,
                                               loopVarParams,
                                               rawHallReport, zeroFieldResistivity,
                                               hallSampleMeasurementResults,
                                               hallSummaryMeasurementResults);
                    break;
                case HallSampleMode.DcHall:
                case HallSampleMode.DcHallNoReversal:
                    GenerateDcHallSubroutine(scriptBuilder,
                                             loopVarSignature,
                                             loopVarParams,
                                             rawHallReport, contactCheckResults,
                                             zeroFieldResistivity,
                                             hallSampleMeasurementResults,
                                             hallSummaryMeasurementResults);
                    break;
                // AcHall and every other mode, including DcHallOptimized, throw. The script
                // generator therefore supports fewer modes than the metadata builder accepts.
                case HallSampleMode.AcHall:
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Uses the same mode mapping as GenerateHallSubroutine, so a mode that builds a Hall
        /// subroutine also builds its summary report subroutine.
        /// </summary>
        public void GenerateBuildHallSummaryReportSubroutine(IScriptBuilder scriptBuilder)
        {
            switch (SelectedHallSampleMode)
            {
                case HallSampleMode.FastHall:
                    GenerateBuildFastHallSummaryReportSubroutine(scriptBuilder);
                    break;
                case HallSampleMode.DcHall:
                case HallSampleMode.DcHallNoReversal:
                    GenerateBuildDcHallSummaryReportSubroutine(scriptBuilder);
                    break;
                case HallSampleMode.AcHall:
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Rebuilds metadataOffsets from empty. Each enabled group first appends the current
        /// metadata count, which is the index of its first entry, and then adds its entries.
        /// </summary>
        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            metadataOffsets.Clear();

            if (EnableContactCheck && RunContactCheckZeroField)
            {
                // The offset is taken before the group's entries are added, so it points at the
                // group's first entry.
                metadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
                ContactCheckMeasurementResult.BuildMeasurementResultsMetadata(metadataBuilder,
                                                                              SampleGeometry,
                                                                              MeasurementMode == HallMeasurementMode.HighResistance,
                                                                              this,
                                                                              "zero_field_Hall",
                                                                              "Zero_field_Hall");
            }

            if (EnableResistivity && RunResistivityZeroField)
            {
                metadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
                ResistivityMeasurementResult.BuildMeasurementResultsMetadata(metadataBuilder,
                                                                             this,
                                                                             "zero_field_Hall",
                                                                             "Zero_field_Hall");
            }

            // This is necessary because field loop results are duplicated between two loops
            // EmbeddedFieldLoop and QmsaFieldLoop
            metadataBuilder.PushLoop(GetEmbeddedFieldLoopInfo());

            // Groups added between this push and the pop below belong to the embedded field loop.
            if (EnableContactCheck && RunContactCheckInLoop)
            {
                metadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
                ContactCheckMeasurementResult.BuildMeasurementResultsMetadata(metadataBuilder,
                                                                              SampleGeometry,
                                                                              MeasurementMode == HallMeasurementMode.HighResistance,
                                                                              this,
                                                                              "hall", 
                                                                              "Hall");
            }
            if (EnableResistivity && RunResistivityInLoop)
            {
                metadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
                ResistivityMeasurementResult.BuildMeasurementResultsMetadata(metadataBuilder,
                                                                             this,
                                                                             "hall", 
                                                                             "Hall");
            }

            // The offset is appended before the mode switch, so every accepted Hall mode reserves
            // exactly one offset slot.
            if (EnableHall)
            {
                metadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
                switch (SelectedHallSampleMode)
                {
                    case HallSampleMode.FastHall:
                        FastHallMeasurementResult.BuildMeasurementResultsMetadata(metadataBuilder, this);
                        break;
                    case HallSampleMode.DcHall:
                    case HallSampleMode.DcHallNoReversal:
                    // DcHallOptimized and AcHall get DC Hall metadata here, although
                    // GenerateHallSubroutine throws for both.
                    case HallSampleMode.DcHallOptimized:
                    case HallSampleMode.AcHall:
                        DcHallMeasurementResult.BuildMeasurementResultsMetadata(metadataBuilder, this);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // Only one field-loop results group is ever added. The optimized variant takes
            // precedence over the standard one.
            if (RunDcHallOptimized)
            {
                metadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
                BuildFieldLoopResultsForDcHallOptimizedMetadata(metadataBuilder);
            }
            else if (EnableResistivity && RunResistivityInLoop || EnableHall)
            {
                metadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
                BuildFieldLoopResultsMetadata(metadataBuilder);
            }

            // See metadataBuilder.PushLoop  matching pop
            metadataBuilder.PopLoop(1);

            // go back out to outer loop
            metadataBuilder.PushLoop(GetEmbeddedQmsaFieldLoopInfo());

            // The QMSA group sits under the QMSA field loop, outside the embedded loop popped
            // above.
            if (SaveQmsaInputDataRequirementsMet)
            {
                metadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
                BuildQmsaLoopResultsMetadata(metadataBuilder);
            }

            // A closing offset is always appended, so the list holds one more entry than there are
            // groups. Example: with only Hall enabled the list is [hall, fieldLoop, end].
            metadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);

            // See metadataBuilder.PushLoop matching pop
            metadataBuilder.PopLoop(1);
        }

        // This node cannot be inserted inside other FieldLoopNodes
        public override bool CanInsertInside(Node branchNode)
        {
            // Besides the base rule, the node cannot be placed under a discrete or a continuous
            // field loop node.
            return base.CanInsertInside(branchNode)
                   && !(branchNode is DiscreteFieldLoopNode)
                   && !(branchNode is ContinuousFieldLoopNode);
        }

        /// <summary>
        /// Build data save from summary reports
        /// </summary>
        public override void BuildSummaryReportDataSave(IScriptBuilder scriptBuilder, VariableInfo dataWriter,
                                                        VariableInfo summaryReport)
        {
            // With summary report saving off, no data save code is generated for the summary
            // report.
            if (!SaveSummaryReports)
            {
                return;
            }

            base.BuildSummaryReportDataSave(scriptBuilder, dataWriter, summaryReport);
        }

        /// <summary>
        /// The interface's pre-measurement, device-setup and post-measurement hooks add nothing to
        /// the script for this node; each is empty.
        /// </summary>
        public void AddDcHallPreMeasurementScript(IScriptBuilder scriptBuilder)
        {
        }

        public void AddDcHallDeviceSetupScript(IScriptBuilder sb)
        {
        }

        public void AddAcHallPreMeasurementScript(IScriptBuilder scriptBuilder)
        {
        }

        public void AddAcHallDeviceSetupScript(IScriptBuilder sb)
        {
        }

        public void AddContactCheckPreMeasurementScript(IScriptBuilder scriptBuilder)
        {
        }


        public void AddContactCheckDeviceSetupScript(IScriptBuilder sb)
        {
        }

        public void AddResistivityPreMeasurementScript(IScriptBuilder scriptBuilder)
        {
        }

        public void AddResistivityDeviceSetupScript(IScriptBuilder sb)
        {
        }

        /// <summary>
        /// Left empty like the other hooks, so no post-measurement code is added.
        /// </summary>
        public void AddPostMeasurementScript(IScriptBuilder scriptBuilder)
        {
        }
        #endregion

        /// <summary>
        /// Validates current model based upon fluent validation rules.
        /// </summary>
        protected override ValidationResult Validate()
        {
            // If no validator is set, an empty ValidationResult is returned, which has no errors
            // and so reads as valid.
            return validator?.Validate(this) ?? new ValidationResult();
        }
    }
}
