/*
 * Holds the settings for a field-loop Hall measurement node and turns them into the flags and
 * names that decide which measurements run and where. Public default constants seed the
 * constructor and are checked again by IsDefault and IsDefaultRampSettings. Most setters go
 * through SetProperty, and only when the value actually changes do they revalidate the model,
 * rebuild metadata for the node's script group, or both. Private properties such as RunLoop,
 * RunResistivityZeroField and SaveQmsaInputDataRequirementsMet combine the two
 * measurement-behavior enums with the base class's enable flags. The script function and
 * subroutine names are suffixed with ScriptFriendlyAddress.
 */
using PrisaDex.MCSPlatform.Sequence;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementNodes.Validators;
using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
	/// This class represents an M91 Variable Field FastHall Measurement Node. This Measurement Node includes a nested tree structure for various different measurements.
	/// </summary>
	[DataContract(Namespace = "")]
	public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode, IHallMeasurementNode
    {
        /// <summary>
        /// Becomes the node's Name in the constructor; Title then appends DisplayValue to the base
        /// title.
        /// </summary>
        public const string TitleText = "M91 Variable Field FastHall Measurement";
        /// <summary>
        /// The start and end defaults are in tesla, wrapped with Field.Tesla both in the
        /// constructor and in IsDefault, so changing a constant moves the initial value and the
        /// default check together.
        /// </summary>
        public const double DefaultFieldLoopStartFieldValue = 1;
        public const double DefaultFieldLoopEndFieldValue = -1;
        public const FieldLoopType DefaultFieldLoopType = FieldLoopType.Discrete;
        public const FieldLoopSpacing DefaultFieldLoopSpacing = FieldLoopSpacing.Linear;
        /// <summary>
        /// FieldLoopNumberOfPoints and FieldLoopPointsPerDecade each have their own default, and
        /// IsDefault compares both whatever the spacing is.
        /// </summary>
        public const int DefaultFieldLoopNumberOfPoints = 11;
        public const int DefaultFieldLoopPointsPerDecade = 10;
        /// <summary>
        /// Wrapped as Field.Tesla(1) and compared with Field.Equals in both IsDefaultRampSettings
        /// and IsDefault.
        /// </summary>
        public const double DefaultRampRateInFieldPerMinuteValue = 1;
        public const FieldLoopRampBehavior DefaultFieldLoopRampBehavior = FieldLoopRampBehavior.RampFromStartField;
        public const FieldLoopIntervalType DefaultFieldLoopIntervalType = FieldLoopIntervalType.Time;
        public const double DefaultFieldLoopTimeInterval = 5;
        public const double DefaultFieldLoopFieldIntervalValue = 0.005;
        public const FieldLoopDataCollectionBehavior DefaultFieldLoopDataCollectionBehavior = FieldLoopDataCollectionBehavior.CollectDataUntilRampEnds;
        public const int DefaultFieldLoopDataCollectionNumberOfPoints = 100;
        public const bool DefaultFieldLoopRoundTrip = false;
        public const double DefaultFieldLoopAdditionalWaitTimeInSeconds = 0;
        /// <summary>
        /// With these two defaults, resistivity runs both at zero field and in the loop, while
        /// contact check runs only at zero field, so RunContactCheckInLoop starts out false.
        /// </summary>
        public const FieldLoopMeasurementBehavior DefaultFieldLoopResistivityMeasurementBehavior = FieldLoopMeasurementBehavior.MeasureAtZeroFieldAndLoopValues;
        public const FieldLoopMeasurementBehavior DefaultFieldLoopContactCheckMeasurementBehavior = FieldLoopMeasurementBehavior.MeasureAtZeroField;
        public const bool DefaultPlotFieldVsHallVoltage = true;
        public const bool DefaultPlotFieldVsCarrierConcentration = true;
        public const bool DefaultPlotFieldVsHallCoefficient = true;
        public const bool DefaultPlotFieldVsMobility = true;
        public const bool DefaultPlotFieldVsResistivity = true;
        /// <summary>
        /// Each ShowAndSave default covers both the Show and the Save property of its pair in
        /// IsDefault. The constructor assigns only the Show side, and the Save side keeps bool's
        /// false, which matches these false constants.
        /// </summary>
        public const bool DefaultShowAndSaveSummaryReports = false;
        public const bool DefaultShowAndSaveTables = false;
        public const bool DefaultShowAndSaveRawData = false;
        public const bool DefaultSaveQmsaInputData = false;

        private List<int> metadataOffsets;

        private M91VariableFieldFastHallMeasurementNodeValidator validator;
        private FieldLoopSpacing fieldLoopSpacing;
        private FieldLoopIntervalType fieldLoopIntervalType;
        private FieldLoopDataCollectionBehavior fieldLoopDataCollectionBehavior;
        private bool saveQmsaInputData;
        private FieldLoopMeasurementBehavior fieldLoopResistivityMeasurementBehavior;
        private FieldLoopMeasurementBehavior fieldLoopContactCheckMeasurementBehavior;
        private FieldLoopType fieldLoopType;
        private FieldLoopRampBehavior fieldLoopRampBehavior;
        private M91VariableFieldFastHallProgressCalculator progressCalculator;
        private VariableInfo progressCounter;

        private Field fieldLoopStartField;
        private Field fieldLoopEndField;
        private int fieldLoopNumberOfPoints;
        private int fieldLoopPointsPerDecade;
        private Field rampRateInFieldPerMinute;
        /// <summary>
        /// Nullable, so these can hold null; IsDefault compares them through AreEqual instead of
        /// ==.
        /// </summary>
        private double? fieldLoopAdditionalWaitTimeInSeconds;
        private double? fieldLoopTimeInterval;
        private Field fieldLoopFieldInterval;
        private bool plotFieldVsMobility;

        /// <summary>
        /// Sets every setting through its property instead of its field, so each setter whose value
        /// changes runs its usual validation or metadata rebuild while the node is built.
        /// </summary>
        public M91VariableFieldFastHallMeasurementNode() : base()
        {
            this.SetupTabsCount = 2;

            // Created before the property assignments below, because most of those setters call
            // ValidateModel.
            validator = new M91VariableFieldFastHallMeasurementNodeValidator();
            metadataOffsets = new List<int>();


            this.Name = TitleText;
            this.Icon = ImageResourceLoader.LoadCallingAssemblyBitmap("HallMeasurement.png");

            // Must run before any script-related property is used, because
            // LoopFieldAbsoluteValue's expression is built from LoopField's name.
            this.CreateLoopFieldVariables();

            // The tesla defaults go through Field.Tesla, and IsDefault builds the same values to
            // compare against, so the two must stay in step.
            this.FieldLoopStartField = Field.Tesla(DefaultFieldLoopStartFieldValue);
            this.FieldLoopEndField = Field.Tesla(DefaultFieldLoopEndFieldValue);
            this.FieldLoopType = FieldLoopType.Discrete;
            this.FieldLoopSpacing = FieldLoopSpacing.Linear;
            this.FieldLoopNumberOfPoints = DefaultFieldLoopNumberOfPoints;
            this.FieldLoopPointsPerDecade = DefaultFieldLoopPointsPerDecade;
            this.RampRateInFieldPerMinute = Field.Tesla(DefaultRampRateInFieldPerMinuteValue);
            this.FieldLoopRampBehavior = FieldLoopRampBehavior.RampFromStartField;
            this.FieldLoopIntervalType = FieldLoopIntervalType.Time;
            this.FieldLoopTimeInterval = DefaultFieldLoopTimeInterval;
            this.FieldLoopFieldInterval = Field.Tesla(DefaultFieldLoopFieldIntervalValue);
            this.FieldLoopDataCollectionBehavior = FieldLoopDataCollectionBehavior.CollectDataUntilRampEnds;
            // FieldLoopDataCollectionNumberOfPoints and FieldLoopRoundTrip are plain
            // auto-properties, so these two assignments trigger no validation.
            this.FieldLoopDataCollectionNumberOfPoints = DefaultFieldLoopDataCollectionNumberOfPoints;
            this.FieldLoopRoundTrip = DefaultFieldLoopRoundTrip;
            this.FieldLoopAdditionalWaitTimeInSeconds = DefaultFieldLoopAdditionalWaitTimeInSeconds;
            // These setters call MetadataService through ?., so no rebuild happens while
            // MetadataService is null.
            this.FieldLoopResistivityMeasurementBehavior = DefaultFieldLoopResistivityMeasurementBehavior;
            this.FieldLoopContactCheckMeasurementBehavior = DefaultFieldLoopContactCheckMeasurementBehavior;
            this.PlotFieldVsHallVoltage = DefaultPlotFieldVsHallVoltage;
            this.PlotFieldVsCarrierConcentration = DefaultPlotFieldVsCarrierConcentration;
            this.PlotFieldVsHallCoefficient = DefaultPlotFieldVsHallCoefficient;
            this.PlotFieldVsMobility = DefaultPlotFieldVsMobility;
            this.PlotFieldVsResistivity = DefaultPlotFieldVsResistivity;
            this.ShowSummaryReports = DefaultShowAndSaveSummaryReports;
            this.ShowTables = DefaultShowAndSaveTables;
            this.ShowRawData = DefaultShowAndSaveRawData;
            this.SaveQmsaInputData = DefaultSaveQmsaInputData;
            #region Additonal sweep paramteres as base class
            // Both NPLC values start at 1. HallGateBiasInstrument is get-only, so a constructor is
            // the only place that can assign it, and here it is set to null.
            this.HallNplc = 1;
            this.ResistivityNplc = 1;
            this.HallGateBiasInstrument = null;

            #endregion
        }

        /// <summary>
        /// Use the line frequency or a specified time to determine the measurement time.
        /// </summary>
        public bool UseNplc
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// For example, a node with validation errors shows its base title, a space and "--". With
        /// blank StatusData and no errors, the suffix is empty and only the trailing space remains.
        /// </summary>
        public override string Title
        {
            get
            {
                return $"{base.Title} {DisplayValue}";
            }
        }

        /// <summary>
        /// Mirrors the base class's maximum sample count, so this node always uses the largest
        /// number of resistivity samples allowed.
        /// </summary>
        public int ResistivityNumberOfSamples
        {
            get
            {
                return ResistivityMaxNumberOfSamples;
            }
        }

        /// <summary>
        /// Likewise always equal to HallMaxNumberOfSamples.
        /// </summary>
        public int HallNumberOfSamples
        {
            get
            {
                return HallMaxNumberOfSamples;
            }
        }

        public bool ShowProcessViewWindow { get; set; }

        public DeviceInfo HallGateBiasInstrument { get; }

        /// <summary>
        /// SetProperty returns true only when the stored value changes, so assigning the same start
        /// field again skips ValidateModel.
        /// </summary>
        [DataMember]
        public Field FieldLoopStartField
        {
            get
            {
                return this.fieldLoopStartField;
            }
            set
            {
                if (this.SetProperty(ref this.fieldLoopStartField, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public Field FieldLoopEndField
        {
            get
            {
                return this.fieldLoopEndField;
            }
            set
            {
                if (this.SetProperty(ref this.fieldLoopEndField, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public FieldLoopType FieldLoopType
        {
            get
            {
                return this.fieldLoopType;
            }
            set
            {
                if (this.SetProperty(ref this.fieldLoopType, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public FieldLoopSpacing FieldLoopSpacing
        {
            get
            {
                return this.fieldLoopSpacing;
            }
            set
            {
                if (this.SetProperty(ref this.fieldLoopSpacing, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public int FieldLoopNumberOfPoints
        {
            get
            {
                return this.fieldLoopNumberOfPoints;
            }
            set
            {
                if (this.SetProperty(ref this.fieldLoopNumberOfPoints, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public int FieldLoopPointsPerDecade
        {
            get { return this.fieldLoopPointsPerDecade; }
            set
            {
                if (this.SetProperty(ref this.fieldLoopPointsPerDecade, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Also raises a change notice for IsDefaultRampSettings, because that computed property
        /// reads this value and gets no notice of its own.
        /// </summary>
        [DataMember]
        public Field RampRateInFieldPerMinute
        {
            get
            {
                return this.rampRateInFieldPerMinute;
            }
            set
            {
                if (this.SetProperty(ref this.rampRateInFieldPerMinute, value))
                {
                    ValidateModel();
                    RaisePropertyChanged(nameof(IsDefaultRampSettings));
                }
            }
        }

        /// <summary>
        /// Raises the same IsDefaultRampSettings notice as RampRateInFieldPerMinute, since both
        /// feed that check.
        /// </summary>
        [DataMember]
        public FieldLoopRampBehavior FieldLoopRampBehavior
        {
            get
            {
                return this.fieldLoopRampBehavior;
            }
            set
            {
                if (this.SetProperty(ref this.fieldLoopRampBehavior, value))
                {
                    ValidateModel();
                    RaisePropertyChanged(nameof(IsDefaultRampSettings));
                }
            }
        }

        /// <summary>
        /// Unlike most of its neighbours, this setter stores the value without calling
        /// ValidateModel.
        /// </summary>
        [DataMember]
        public FieldLoopIntervalType FieldLoopIntervalType
        {
            get
            {
                return this.fieldLoopIntervalType;
            }
            set
            {
                this.SetProperty(ref this.fieldLoopIntervalType, value);
            }
        }

        /// <summary>
        /// Nullable, and validated on change like the other loop settings.
        /// </summary>
        [DataMember]
        public double? FieldLoopTimeInterval
        {
            get
            {
                return this.fieldLoopTimeInterval;
            }
            set
            {
                if (this.SetProperty(ref this.fieldLoopTimeInterval, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public Field FieldLoopFieldInterval
        {
            get
            {
                return this.fieldLoopFieldInterval;
            }
            set
            {
                if (this.SetProperty(ref this.fieldLoopFieldInterval, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Stores without validation, in the same way as FieldLoopIntervalType.
        /// </summary>
        [DataMember]
        public FieldLoopDataCollectionBehavior FieldLoopDataCollectionBehavior
        {
            get
            {
                return this.fieldLoopDataCollectionBehavior;
            }
            set
            {
                this.SetProperty(ref this.fieldLoopDataCollectionBehavior, value);
            }
        }

        /// <summary>
        /// Auto-property with no SetProperty call, so setting it raises no notice and runs no
        /// validation.
        /// </summary>
        [DataMember]
        public int FieldLoopDataCollectionNumberOfPoints { get; set; }

        /// <summary>
        /// Also a plain auto-property; its default is false.
        /// </summary>
        [DataMember]
        public bool FieldLoopRoundTrip { get; set; }

        /// <summary>
        /// Validated on change; IsDefault compares it to 0 through AreEqual.
        /// </summary>
        [DataMember]
        public double? FieldLoopAdditionalWaitTimeInSeconds
        {
            get
            {
                return this.fieldLoopAdditionalWaitTimeInSeconds;
            }
            set
            {
                if (this.SetProperty(ref this.fieldLoopAdditionalWaitTimeInSeconds, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Gets or sets behavior used for resistivity measurements
        /// </summary>
        [DataMember]
        public FieldLoopMeasurementBehavior FieldLoopResistivityMeasurementBehavior
        {
            get
            {
                return this.fieldLoopResistivityMeasurementBehavior;
            }
            set
            {
                if (this.SetProperty(ref this.fieldLoopResistivityMeasurementBehavior, value))
                {
                    MetadataService?.RebuildMetadata(ScriptGroupId);
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Gets or sets behavior used for contact check measurements
        /// </summary>
        [DataMember]
        public FieldLoopMeasurementBehavior FieldLoopContactCheckMeasurementBehavior
        {
            get
            {
                return this.fieldLoopContactCheckMeasurementBehavior;
            }
            set
            {
                if (this.SetProperty(ref this.fieldLoopContactCheckMeasurementBehavior, value))
                {
                    MetadataService?.RebuildMetadata(ScriptGroupId);
                }
            }
        }

        [DataMember]
        public bool PlotFieldVsHallVoltage { get; set; }

        [DataMember]
        public bool PlotFieldVsCarrierConcentration { get; set; }

        [DataMember]
        public bool PlotFieldVsHallCoefficient { get; set; }

        /// <summary>
        /// The only plot flag whose setter validates; the other plot flags are plain
        /// auto-properties.
        /// </summary>
        [DataMember]
        public bool PlotFieldVsMobility
        {
            get
            {
                return this.plotFieldVsMobility;
            }
            set
            {
                if (this.SetProperty(ref this.plotFieldVsMobility, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public bool PlotFieldVsResistivity { get; set; }

        [DataMember]
        public bool ShowSummaryReports { get; set; }

        [DataMember]
        public bool SaveSummaryReports { get; set; }

        [DataMember]
        public bool ShowTables { get; set; }

        [DataMember]
        public bool SaveTables { get; set; }

        [DataMember]
        public bool ShowRawData { get; set; }

        [DataMember]
        public bool SaveRawData { get; set; }

        /// <summary>
        /// Rebuilds metadata and then revalidates. Whether this flag has any effect also depends on
        /// SaveQmsaInputDataRequirementsMet.
        /// </summary>
        [DataMember]
        public bool SaveQmsaInputData
        {
            get
            {
                return this.saveQmsaInputData;
            }
            set
            {
                if (this.SetProperty(ref this.saveQmsaInputData, value))
                {
                    MetadataService?.RebuildMetadata(ScriptGroupId);
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// For example, a ramp rate of Field.Tesla(1) with RampFromStartField gives true. Changing
        /// the rate to 2 tesla per minute, or the behavior to any other value, gives false.
        /// </summary>
        public bool IsDefaultRampSettings
        {
            get
            {
                return this.RampRateInFieldPerMinute.Equals(Field.Tesla(DefaultRampRateInFieldPerMinuteValue)) &&
                    this.FieldLoopRampBehavior == DefaultFieldLoopRampBehavior;
            }
        }

        /// <summary>
        /// A single AND chain. Every field-loop setting must match its constant, base.IsDefault
        /// must hold and EnableHall must be true, so turning Hall off alone makes the node
        /// non-default.
        /// </summary>
        public override bool IsDefault
        {
            get
            {
                return base.IsDefault &&
                    this.EnableHall &&
                    this.FieldLoopStartField.Equals(Field.Tesla(DefaultFieldLoopStartFieldValue)) &&
                    this.FieldLoopEndField.Equals(Field.Tesla(DefaultFieldLoopEndFieldValue)) &&
                    this.FieldLoopType == DefaultFieldLoopType &&
                    this.FieldLoopSpacing == DefaultFieldLoopSpacing &&
                    this.FieldLoopNumberOfPoints == DefaultFieldLoopNumberOfPoints &&
                    this.FieldLoopPointsPerDecade == DefaultFieldLoopPointsPerDecade &&
                    this.RampRateInFieldPerMinute.Equals(Field.Tesla(DefaultRampRateInFieldPerMinuteValue)) &&
                    this.FieldLoopRampBehavior == DefaultFieldLoopRampBehavior &&
                    this.FieldLoopIntervalType == DefaultFieldLoopIntervalType &&
                    this.FieldLoopTimeInterval.AreEqual(DefaultFieldLoopTimeInterval) &&
                    this.FieldLoopFieldInterval.Equals(Field.Tesla(DefaultFieldLoopFieldIntervalValue)) &&
                    this.FieldLoopDataCollectionBehavior == DefaultFieldLoopDataCollectionBehavior &&
                    this.FieldLoopDataCollectionNumberOfPoints == DefaultFieldLoopDataCollectionNumberOfPoints &&
                    this.FieldLoopRoundTrip == DefaultFieldLoopRoundTrip &&
                    this.FieldLoopAdditionalWaitTimeInSeconds.AreEqual(DefaultFieldLoopAdditionalWaitTimeInSeconds) &&
                    this.FieldLoopResistivityMeasurementBehavior == DefaultFieldLoopResistivityMeasurementBehavior &&
                    this.FieldLoopContactCheckMeasurementBehavior == DefaultFieldLoopContactCheckMeasurementBehavior &&
                    this.PlotFieldVsHallVoltage == DefaultPlotFieldVsHallVoltage &&
                    this.PlotFieldVsCarrierConcentration == DefaultPlotFieldVsCarrierConcentration &&
                    this.PlotFieldVsHallCoefficient == DefaultPlotFieldVsHallCoefficient &&
                    this.PlotFieldVsMobility == DefaultPlotFieldVsMobility &&
                    this.PlotFieldVsResistivity == DefaultPlotFieldVsResistivity &&
                    this.ShowSummaryReports == DefaultShowAndSaveSummaryReports &&
                    this.SaveSummaryReports == DefaultShowAndSaveSummaryReports &&
                    this.ShowTables == DefaultShowAndSaveTables &&
                    this.SaveTables == DefaultShowAndSaveTables &&
                    this.ShowRawData == DefaultShowAndSaveRawData &&
                    this.SaveRawData == DefaultShowAndSaveRawData &&
                    this.SaveQmsaInputData == DefaultSaveQmsaInputData;
            }
        }

        /// <summary>
        /// Makes FastHall the Hall sample mode this node starts from.
        /// </summary>
        protected override HallSampleMode DefaultSelectedHallSampleMode
        {
            get
            {
                return HallSampleMode.FastHall;
            }
        }

        /// <summary>
        /// Errors take priority over status: HasErrors gives "--" even when StatusData has text,
        /// and null or whitespace status gives an empty string.
        /// </summary>
        private string DisplayValue
        {
            get
            {
                if (this.HasErrors)
                {
                    return "--";
                }
                else if (String.IsNullOrWhiteSpace(this.StatusData))
                {
                    return String.Empty;
                }
                return this.StatusData;
            }
        }

        /// <summary>
        /// True only when every condition holds. With the default resistivity behavior, which
        /// measures at zero field and in the loop, EnableResistivity, EnableHall and a mode other
        /// than DcHallNoReversal, setting SaveQmsaInputData makes it true. Switching resistivity to
        /// MeasureAtZeroField makes RunResistivityInLoop false, and so the result false.
        /// </summary>
        private bool SaveQmsaInputDataRequirementsMet
        {
            get
            {
                // The initial false is always overwritten by the assignment that follows.
                bool metRequirements = false;

                metRequirements = this.SaveQmsaInputData && this.EnableResistivity &&
                    this.RunResistivityZeroField && this.RunResistivityInLoop && this.EnableHall &&
                    this.SelectedHallSampleMode != HallSampleMode.DcHallNoReversal;

                return metRequirements;
            }
        }

        /// <summary>
        /// Has the same resistivity requirement as the QMSA check, namely zero field and in loop
        /// both enabled, but needs the mode to be exactly DcHallOptimized.
        /// </summary>
        private bool RunDcHallOptimized
        {
            get
            {
                return this.EnableHall && this.EnableResistivity &&
                    this.RunResistivityZeroField && this.RunResistivityInLoop &&
                    this.SelectedHallSampleMode == HallSampleMode.DcHallOptimized;
            }
        }

        /// <summary>
        /// Each generated name ends with ScriptFriendlyAddress, so nodes with different addresses
        /// produce distinct function names in one script.
        /// </summary>
        private string ZeroFieldOptimizationFunctionName
        {
            get
            {
                return "RunZeroFieldOptimization_" + ScriptFriendlyAddress;
            }
        }

        private string ZeroFieldContactCheckFunctionName
        {
            get
            {
                return "RunZeroFieldContactCheck_" + ScriptFriendlyAddress;
            }
        }

        private string ZeroFieldResistivityFunctionName
        {
            get
            {
                return "RunZeroFieldResistivity_" + ScriptFriendlyAddress;
            }
        }

        /// <summary>
        /// Uses the same address suffix as the function names above, applied to the loop-result
        /// subroutines.
        /// </summary>
        private string UpdateFieldLoopResultsSubroutineName
        {
            get
            {
                return "UpdateFieldLoopResults_" + ScriptFriendlyAddress;
            }
        }

        private string UpdateQmsaLoopResultsSubroutineName
        {
            get
            {
                return "UpdateQmsaLoopResults_" + ScriptFriendlyAddress;
            }
        }

        private string AddFieldLoopResultsChartSubroutineName
        {
            get
            {
                return "AddFieldLoopResultsChart_" + ScriptFriendlyAddress;
            }
        }

        private string PerformAveragingForDcHallOptimizedSubroutineName
        {
            get
            {
                return "PerformAveragingForDcHallOptimized_" + ScriptFriendlyAddress;
            }
        }

        /// <summary>
        /// Declares the script variable "loopField" of type Field; LoopFieldAbsoluteValue is
        /// defined in terms of it.
        /// </summary>
        private VariableInfo LoopField { get; set; }

        private VariableInfo LoopFieldAbsoluteValue { get; set; }

        /// <summary>
        /// Creates the loop field variables; the constructor and a loaded node both need them.
        /// </summary>
        private void CreateLoopFieldVariables()
        {
            // The absolute-value expression embeds LoopField's Name, so LoopField has to be
            // created first. The unit name is read from UserPreferences once, when this runs. For
            // example, a preferred unit that renders as Tesla yields
            // "Field.Tesla(Abs(loopField.Value))".
            this.LoopField = new VariableInfo("loopField", "Field", null, null, true);
            this.LoopFieldAbsoluteValue = new VariableInfo("loopFieldAbsoluteValue", "Field", 
                $"Field.{UserPreferences.PreferredFieldUnits}(Abs({this.LoopField.Name}.Value))", null, true);
        }

        /// <summary>
        /// True for MeasureAtZeroField and for MeasureAtZeroFieldAndLoopValues; with the class
        /// default it is true.
        /// </summary>
        private bool RunContactCheckZeroField
        {
            get
            {
                bool runContactCheckZeroField = this.FieldLoopContactCheckMeasurementBehavior == FieldLoopMeasurementBehavior.MeasureAtZeroField ||
                    this.FieldLoopContactCheckMeasurementBehavior == FieldLoopMeasurementBehavior.MeasureAtZeroFieldAndLoopValues;

                return runContactCheckZeroField;
            }
        }

        /// <summary>
        /// True for MeasureAtLoopValues and for MeasureAtZeroFieldAndLoopValues; with the class
        /// default, which is zero field only, it is false.
        /// </summary>
        private bool RunContactCheckInLoop
        {
            get
            {
                bool runContactCheckInLoop = this.FieldLoopContactCheckMeasurementBehavior == FieldLoopMeasurementBehavior.MeasureAtLoopValues ||
                    this.FieldLoopContactCheckMeasurementBehavior == FieldLoopMeasurementBehavior.MeasureAtZeroFieldAndLoopValues;

                return runContactCheckInLoop;
            }
        }

        /// <summary>
        /// Uses the same mapping as the contact-check pair, applied to the resistivity behavior;
        /// with the class default it is true.
        /// </summary>
        private bool RunResistivityZeroField
        {
            get
            {
                bool runResistivityZeroField = this.FieldLoopResistivityMeasurementBehavior == FieldLoopMeasurementBehavior.MeasureAtZeroField ||
                this.FieldLoopResistivityMeasurementBehavior == FieldLoopMeasurementBehavior.MeasureAtZeroFieldAndLoopValues;

                return runResistivityZeroField;
            }
        }

        /// <summary>
        /// True with the class default, because resistivity measures at zero field and at loop
        /// values.
        /// </summary>
        private bool RunResistivityInLoop
        {
            get
            {
                bool runResistivityInLoop = this.FieldLoopResistivityMeasurementBehavior == FieldLoopMeasurementBehavior.MeasureAtLoopValues ||
                this.FieldLoopResistivityMeasurementBehavior == FieldLoopMeasurementBehavior.MeasureAtZeroFieldAndLoopValues;

                return runResistivityInLoop;
            }
        }

        /// <summary>
        /// The loop is needed if any measurement wants loop data. For example, with Hall off,
        /// contact check at zero field only and resistivity enabled at both, this is true. Changing
        /// resistivity to MeasureAtZeroField makes it false.
        /// </summary>
        private bool RunLoop
        {
            get
            {
                bool runLoop = this.EnableHall ||
                    (this.EnableContactCheck && this.RunContactCheckInLoop) ||
                    (this.EnableResistivity && this.RunResistivityInLoop);

                return runLoop;
            }
        }
    }    
}
