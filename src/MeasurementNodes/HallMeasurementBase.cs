/*
 * Holds the settings shared by Hall-effect measurement nodes and writes parts of the script that
 * runs them. Setters store values through SetProperty and, only when the value changes, revalidate
 * and sometimes rebuild result metadata. Several setters also change other settings: full
 * optimization is tied to contact check, the Hall sample mode sets field reversal, and the
 * contact-check endpoints set the optimization values. The constructor applies SetDefaultValues,
 * while OnDeserialized recreates the script buffers and replaces zero settings with defaults.
 * BuildInitSubroutine writes the init routine, grouping result rows by MetadataOffsets, and
 * GoToField, AddResultStatus, AddTable and BuildSummaryReportDataSave write smaller parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Derived nodes supply the Hall instrument type and name, the default sample mode, the
    /// instrument command strings and the progress script emitters. The empty data contract
    /// namespace keeps serialized element names free of a namespace.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class HallMeasurementBase : NodeWithResults
    {
        #region Defaults

        /// <summary>
        /// These constants feed both SetDefaultValues and IsDefault, so changing one changes what a
        /// new node starts with and also what counts as default.
        /// </summary>
        public const SampleType DefaultSampleGeometry = SampleType.VanDerPauw;
        public const HallMeasurementMode DefaultMeasurementMode = HallMeasurementMode.StandardResistance;
        /// <summary>
        /// Display label holding the R² symbol; it is text, not a default setting, even though it
        /// sits among the defaults.
        /// </summary>
        public const string RSquared = "R²";
        public const bool DefaultSpecifySampleThickness = false;
        public const double DefaultSampleThickness = 0;
        public const bool DefaultUseSiUnits = false;
        public const double DefaultNplc = 1;
        public const double DefaultHallBarSeparation = 0.001;
        public const double DefaultHallBarWidth = 0.001;
        public const double DefaultBlankingTime = 0.002;
        public const double DefaultComplianceLimit = 10;
        public const double DefaultCurrentLimit = 0.1;
        public const bool DefaultFullOptimization = true;
        /// <summary>
        /// This equals the larger magnitude of the contact-check current endpoint defaults (|0.01|
        /// against |-0.01|), which is what UpdateOptimizationCurrent derives, so the defaults agree
        /// after SetDefaultValues runs.
        /// </summary>
        public const double DefaultOptimizationCurrent = 0.01;
        /// <summary>
        /// Likewise this equals the larger magnitude of the voltage endpoint defaults (|5| against
        /// |-5|), the value UpdateOptimizationVoltage derives.
        /// </summary>
        public const double DefaultOptimizationVoltage = 5;
        public const int DefaultOptimizationNumberOfPoints = 11;
        public const double DefaultOptimizationMinimumRSquared = 0.9999;
        public const double DefaultVoltageExcitation = 5.0;
        public const bool DefaultEnableContactCheck = true;
        /// <summary>
        /// The contact-check sweep defaults run from a positive to a negative endpoint of equal
        /// size. OnDeserialized restores the voltage pair to these defaults when a stored value is
        /// zero.
        /// </summary>
        public const double DefaultContactCheckStartExcitation = 0.01;
        public const double DefaultContactCheckEndExcitation = -0.01;
        public const double DefaultContactCheckStartExcitationVoltage = 5;
        public const double DefaultContactCheckEndExcitationVoltage = -5;
        public const int DefaultContactCheckNumberOfPoints = 11;
        public const double DefaultContactCheckMinimumRSquared = 0.9999;
        public const bool DefaultEnableResistivity = true;
        public const double DefaultResistivityExcitation = 0.01;
        public const double DefaultResistivityExcitationVoltage = 5;
        public const int DefaultResistivitySnrValue = 30;
        public const bool DefaultUseCustomResistivitySnrValue = true;
        public const int DefaultResistivityMaxNumberOfSamples = 30;
        public const bool DefaultEnableHall = true;
        public const double DefaultHallExcitationValue = 0.01;
        public const double DefaultHallExcitationValueVoltage = 5;
        public const bool DefaultUseCustomHallSnrValue = true;
        public const double DefaultHallSnrValue = 30;
        public const int DefaultHallMaxNumberOfSamples = 30;
        public const double DefaultAdditionalHallFieldWaitTime = 0;
        /// <summary>
        /// SetDefaultValues turns this into HallField through Field.Tesla, and IsDefault compares
        /// HallField against the same construction.
        /// </summary>
        public const double DefaultHallFieldInTesla = 1;
        public const bool DefaultEnableFieldControl = true;
        public const double DefaultEmpHallFactor = 1;
        public const bool DefaultEmpUseResistivityCurrentReversal = true;
        public const AcFieldExcitationFrequency DefaultEmpExcitationFieldFrequency = AcFieldExcitationFrequency._100mHz;
        public const HallLiaResponse DefaultEmpLiaResponse = HallLiaResponse.Slow;
        public const bool DefaultEmpUseDcHallFieldReversal = true;
        public const bool DefaultEmpUseDcHallCurrentReversal = true;
        public const int DefaultEmpResistivityNumberOfSamples = 10;
        public const int DefaultEmpHallNumberOfSamples = 10;
        public const double DefaultContactCheckDebounceTimeInSeconds = 1;
        public const double DefaultResistivityDebounceTimeInSeconds = 1;
        public const double DefaultFourWireDebounceTimeInSeconds = 1;
        public const double DefaultDcHallDebounceTimeInSeconds = 1;
        public const double DefaultAcHallDebounceTimeInSeconds = 4;

        #endregion

        #region Local Variables

        /// <summary>
        /// These are backing fields for the properties below. The nullable doubles let an entry be
        /// left empty, and the range fields use NaN to mean auto-range.
        /// </summary>
        private SampleType sampleGeometry;
        private HallMeasurementMode measurementMode;
        private bool specifySampleThickness;
        private double? sampleThickness;
        private bool useSiUnits;
        private double? blankingTime;
        private bool fullOptimization;
        private double? optimizationCurrent;
        private double? optimizationVoltage;

        private bool enableContactCheck;
        private double contactCheckVoltageRange;
        private double contactCheckCurrentRange;
        private double? contactCheckStartExcitation;
        private double? contactCheckEndExcitation;
        private double? contactCheckStartExcitationVoltage;
        private double? contactCheckEndExcitationVoltage;

        private bool enableResistivity;
        private double resistivityCurrentRange;
        private double resistivityVoltageRange;
        private int resistivityMaxNumberOfSamples;
        private bool useCustomResistivitySnrValue;
        private double? resistivityExcitationVoltage;
        private double? resistivityExcitation;

        private bool enableHall;
        private double? hallExcitationValue;
        private double? hallExcitationValueVoltage;
        private double? additionalHallFieldWaitTime;
        private double hallCurrentRange;
        private double hallVoltageRange;
        private int hallMaxNumberOfSamples;
        private bool useCustomHallSnrValue;
        private HallSampleMode selectedHallSampleMode;

        private bool enableFieldControl;
        private Field hallField;
        /// <summary>
        /// Not a data member. Its value comes from the SelectedHallSampleMode setter or from an
        /// explicit assignment to UseFieldReversal.
        /// </summary>
        private bool useFieldReversal;
        /// <summary>
        /// Holds the writer exposed by DataWriter. The property setter also makes this writer the
        /// node's only child model.
        /// </summary>
        private DataWriter externalDataWriter;
        private double empHallFactor;
        private int empResistivityNumberOfSamples;
        private int empHallNumberOfSamples;
        private int contactCheckNumberOfPoints;
        private double resistivityNplc;
        private double hallNplc;
        private double complianceLimit;
        private double currentLimit;
        private double contactCheckVoltageExcitationMeasurementRange;
        private AcFieldExcitationFrequency acFieldExcitationFrequency;
        private HallLiaResponse hallLiaResponse;

        #endregion

        /// <summary>
        /// The order matters. The buffers exist before SetDefaultValues runs its setters, and the
        /// DataWriter is created afterwards with three save options; index 0 is the one IsDefault
        /// expects. SetDefaultValues is virtual and reads the abstract
        /// DefaultSelectedHallSampleMode, so derived overrides run before the derived constructor
        /// body.
        /// </summary>
        protected HallMeasurementBase()
        {
            IsBranchNode = false;
            MetadataOffsets = new List<int>();
            DataSaveScript = new StringBuilder();
            // Setting FullOptimization to true here also turns EnableContactCheck on before its
            // own default is assigned. The null-conditional calls skip the metadata rebuild while
            // MetadataService is null.
            SetDefaultValues();
            DataWriter = new DataWriter()
            {
                SaveOptions = new[] { "Tables and raw data", "Only tables", "Only raw data" }
            };
        }

        /// <summary>
        /// These abstract emitters append progress script text to the given subroutine buffer at
        /// the given indent. GoToField uses the overload that takes only a message.
        /// </summary>
        public abstract void ShowProgress(StringBuilder subroutines, int currentIndent);

        public abstract void UpdateProgress(StringBuilder subroutines, int currentIndent, int progressPercentage, string statusMessage);

        public abstract void UpdateProgress(StringBuilder subroutines, int currentIndent, string statusMessage);

        #region Properties

        /// <summary>
        /// Revalidates only when SetProperty reports a change. OnDeserialized puts DefaultNplc back
        /// when this reads 0, and HallNplc below is handled the same way.
        /// </summary>
        [DataMember]
        public double ResistivityNplc
        {
            get => resistivityNplc;
            set
            {
                if (SetProperty(ref resistivityNplc, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double HallNplc
        {
            get => hallNplc;
            set
            {
                if (SetProperty(ref hallNplc, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Fixed overrides: this node produces multi-row results and can always be deleted.
        /// </summary>
        public override bool IsSingleRowMeasurement => false;
        public override bool CanDelete => true;

        public bool IsHallBar => SampleGeometry == SampleType.HallBar;

        /// <summary>
        /// True only when all four conditions hold: a thickness is requested, present, not NaN and
        /// positive. With the defaults (SpecifySampleThickness false, thickness 0) it is false.
        /// Turning thickness on with 0.0005 makes it true, while turning it on with 0 still gives
        /// false.
        /// </summary>
        public bool IsBulk => SpecifySampleThickness && SampleThickness != null && !double.IsNaN(SampleThickness.Value) &&
                              SampleThickness.Value > 0;

        /// <summary>
        /// The instrument lives in DeviceMetadata rather than in a field. The getter returns the
        /// first entry whose driver type implements IFieldController, and the setter removes the
        /// old entry before adding the new one.
        /// </summary>
        public virtual DeviceInfo FieldControllerInstrument
        {
            get => DeviceMetadata.FirstOrDefault(di => typeof(IFieldController).IsAssignableFrom(di.DriverInfo.Type));

            set
            {
                // An equal DeviceInfo whose Device is equal to the new one's live Device is a
                // no-op. In every other case the old entry is removed first.
                var oldFieldController = FieldControllerInstrument;
                if (oldFieldController != null)
                {
                    if ((oldFieldController.Equals(value)) && (oldFieldController.Device != null) && (value.Device != null) &&
                        (value.Device.Equals(oldFieldController.Device)))
                    {
                        return;
                    }
                    else
                    {
                        DeviceMetadata.Remove(oldFieldController);
                    }
                }
                // Null only clears: the old entry has been removed, and no validation or change
                // notification follows.
                if (value == null)
                {
                    return;
                }
                DeviceMetadata.Add(value);
                // MaximumSupportedField is derived from this instrument, so its change is raised
                // before the model is revalidated.
                RaisePropertyChanged(nameof(MaximumSupportedField));
                ValidateModel();
                RaisePropertyChanged(nameof(FieldControllerInstrument));
            }
        }

        /// <summary>
        /// With no controller device this returns a tesla field with a null value. Otherwise it
        /// reads the controller's maximum setpoint, and the cast relies on the getter having
        /// selected the entry by driver type.
        /// </summary>
        public Field MaximumSupportedField => FieldControllerInstrument?.Device == null
            ? Field.Tesla(null)
            : ((IFieldController)FieldControllerInstrument.Device).MaximumFieldSetpoint;

        #region General Tab

        /// <summary>
        /// IsHallBar reads this value. HallBarSeparation and HallBarWidth are stored whatever the
        /// geometry.
        /// </summary>
        [DataMember]
        public SampleType SampleGeometry
        {
            get => sampleGeometry;
            set
            {
                if (SetProperty(ref sampleGeometry, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public HallMeasurementMode MeasurementMode
        {
            get => measurementMode;
            set
            {
                if (SetProperty(ref measurementMode, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public bool SpecifySampleThickness
        {
            get => specifySampleThickness;
            set
            {
                if (SetProperty(ref specifySampleThickness, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double? SampleThickness
        {
            get => sampleThickness;
            set
            {
                if (SetProperty(ref sampleThickness, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Stored with change notification but, unlike most settings here, without revalidation.
        /// </summary>
        [DataMember]
        public bool UseSiUnits
        {
            get => useSiUnits;
            set => SetProperty(ref useSiUnits, value);
        }

        /// <summary>
        /// These are plain auto-properties, so assigning them raises no notification and runs no
        /// validation; the same holds for the other auto-properties in this class.
        /// </summary>
        [DataMember]
        public double HallBarSeparation { get; set; }

        [DataMember]
        public double HallBarWidth { get; set; }

        [DataMember]
        public double? BlankingTime
        {
            get => blankingTime;
            set
            {
                if (SetProperty(ref blankingTime, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// OnDeserialized does not repair this value, but it does restore CurrentLimit to its
        /// default when CurrentLimit reads 0.
        /// </summary>
        [DataMember]
        public double ComplianceLimit
        {
            get => complianceLimit;
            set
            {
                if (SetProperty(ref complianceLimit, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double CurrentLimit
        {
            get => currentLimit;
            set
            {
                if (SetProperty(ref currentLimit, value))
                {
                    ValidateModel();
                }
            }
        }

        #endregion

        #region Optimization Settings

        /// <summary>
        /// FullOptimization and EnableContactCheck are linked. Turning this on forces contact check
        /// on, and turning contact check off forces this off. Either change rebuilds the result
        /// metadata.
        /// </summary>
        [DataMember]
        public bool FullOptimization
        {
            get => fullOptimization;
            set
            {
                if (SetProperty(ref fullOptimization, value))
                {
                    // Only turning this on changes contact check; turning it off leaves contact
                    // check as it is. The call into EnableContactCheck cannot loop back, because
                    // SetProperty reports no change once the value already matches.
                    if (value == true)
                    {
                        EnableContactCheck = true;
                    }
                    // Result metadata depends on which steps run, so it is rebuilt before
                    // validation. The ?. skips the rebuild when no service is attached.
                    MetadataService?.RebuildMetadata(ScriptGroupId);
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double? OptimizationCurrent
        {
            get => optimizationCurrent;
            set
            {
                if (SetProperty(ref optimizationCurrent, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double? OptimizationVoltage
        {
            get => optimizationVoltage;
            set
            {
                if (SetProperty(ref optimizationVoltage, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public int OptimizationNumberOfPoints { get; set; }

        [DataMember]
        public double OptimizationMinimumRSquared { get; set; }

        #endregion

        #region Contact Check

        /// <summary>
        /// Switching contact check off also switches full optimization off. Trace with both on:
        /// setting this to false stores false, then sets FullOptimization to false, which rebuilds
        /// and validates once. Control returns here and rebuilds and validates a second time.
        /// </summary>
        [DataMember]
        public bool EnableContactCheck
        {
            get => enableContactCheck;
            set
            {
                if (SetProperty(ref enableContactCheck, value))
                {
                    if (!value)
                    {
                        FullOptimization = false;
                    }
                    MetadataService?.RebuildMetadata(ScriptGroupId);
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Changing either end of the current sweep recomputes OptimizationCurrent from the pair
        /// before validating, so validation sees the updated optimization value.
        /// </summary>
        [DataMember]
        public double? ContactCheckStartExcitation
        {
            get => contactCheckStartExcitation;
            set
            {
                if (SetProperty(ref contactCheckStartExcitation, value))
                {
                    UpdateOptimizationCurrent();
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double? ContactCheckEndExcitation
        {
            get => contactCheckEndExcitation;
            set
            {
                if (SetProperty(ref contactCheckEndExcitation, value))
                {
                    UpdateOptimizationCurrent();
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Either voltage endpoint recomputes OptimizationVoltage in the same way, and then
        /// revalidates.
        /// </summary>
        [DataMember]
        public double? ContactCheckStartExcitationVoltage
        {
            get => contactCheckStartExcitationVoltage;
            set
            {
                if (SetProperty(ref contactCheckStartExcitationVoltage, value))
                {
                    UpdateOptimizationVoltage();
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double? ContactCheckEndExcitationVoltage
        {
            get => contactCheckEndExcitationVoltage;
            set
            {
                if (SetProperty(ref contactCheckEndExcitationVoltage, value))
                {
                    UpdateOptimizationVoltage();
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Revalidated on change. IsDefault expects DefaultContactCheckNumberOfPoints, which is 11.
        /// </summary>
        [DataMember]
        public int ContactCheckNumberOfPoints
        {
            get => contactCheckNumberOfPoints;
            set
            {
                if (SetProperty(ref contactCheckNumberOfPoints, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double ContactCheckMinimumRSquared { get; set; }

        /// <summary>
        /// NaN means auto-range. The setter raises the matching AutoRange flag so views bound to
        /// that flag refresh.
        /// </summary>
        [DataMember]
        public double ContactCheckVoltageRange
        {
            get => contactCheckVoltageRange;
            set
            {
                if (SetProperty(ref contactCheckVoltageRange, value))
                {
                    RaisePropertyChanged(nameof(ContactCheckVoltageAutoRange));
                }
            }
        }

        /// <summary>
        /// Uses NaN for auto-range as well, which ContactCheckVoltageExcitationMeasurementAutoRange
        /// reads.
        /// </summary>
        [DataMember]
        public double ContactCheckVoltageExcitationMeasurementRange
        {
            get => contactCheckVoltageExcitationMeasurementRange;
            set
            {
                if (SetProperty(ref contactCheckVoltageExcitationMeasurementRange, value))
                {
                    RaisePropertyChanged(nameof(ContactCheckVoltageExcitationMeasurementRange));
                }
            }
        }

        [DataMember]
        public double ContactCheckCurrentRange
        {
            get => contactCheckCurrentRange;
            set
            {
                if (SetProperty(ref contactCheckCurrentRange, value))
                {
                    RaisePropertyChanged(nameof(ContactCheckCurrentAutoRange));
                }
            }
        }

        /// <summary>
        /// The auto-range flags are NaN tests on the stored ranges. SetDefaultValues stores NaN in
        /// each range, so a new node starts in auto-range.
        /// </summary>
        public bool ContactCheckVoltageExcitationMeasurementAutoRange => double.IsNaN(ContactCheckVoltageExcitationMeasurementRange);

        public bool ContactCheckCurrentAutoRange => double.IsNaN(ContactCheckCurrentRange);

        public bool ContactCheckVoltageAutoRange => double.IsNaN(ContactCheckVoltageRange);

        #endregion

        #region Resistivity

        /// <summary>
        /// Turning a step on or off changes which result rows exist, so metadata is rebuilt.
        /// AddMeasurementResultsGenerationCode also reads this flag to decide which results
        /// collection is created.
        /// </summary>
        [DataMember]
        public bool EnableResistivity
        {
            get => enableResistivity;
            set
            {
                if (SetProperty(ref enableResistivity, value))
                {
                    MetadataService?.RebuildMetadata(ScriptGroupId);
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double? ResistivityExcitation
        {
            get => resistivityExcitation;
            set
            {
                if (SetProperty(ref resistivityExcitation, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double? ResistivityExcitationVoltage
        {
            get => resistivityExcitationVoltage;
            set
            {
                if (SetProperty(ref resistivityExcitationVoltage, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Like the contact-check ranges, NaN selects auto-range, and the setter refreshes
        /// ResistivityVoltageAutoRange.
        /// </summary>
        [DataMember]
        public double ResistivityVoltageRange
        {
            get => resistivityVoltageRange;
            set
            {
                if (SetProperty(ref resistivityVoltageRange, value))
                {
                    RaisePropertyChanged(nameof(ResistivityVoltageAutoRange));
                }
            }
        }

        [DataMember]
        public double ResistivityCurrentRange
        {
            get => resistivityCurrentRange;
            set
            {
                if (SetProperty(ref resistivityCurrentRange, value))
                {
                    RaisePropertyChanged(nameof(ResistivityCurrentAutoRange));
                }
            }
        }

        public bool ResistivityVoltageAutoRange => double.IsNaN(ResistivityVoltageRange);

        public bool ResistivityCurrentAutoRange => double.IsNaN(ResistivityCurrentRange);

        [DataMember]
        public int ResistivityMaxNumberOfSamples
        {
            get => resistivityMaxNumberOfSamples;
            set => SetProperty(ref resistivityMaxNumberOfSamples, value);
        }

        [DataMember]
        public bool UseCustomResistivitySnrValue
        {
            get => useCustomResistivitySnrValue;
            set => SetProperty(ref useCustomResistivitySnrValue, value);
        }

        /// <summary>
        /// A plain int property, whereas HallSnrValue is a double.
        /// </summary>
        [DataMember]
        public int ResistivitySnrValue { get; set; }

        #endregion

        #region Hall

        /// <summary>
        /// Enabling or disabling the Hall step rebuilds metadata and revalidates, the same way the
        /// other step switches do.
        /// </summary>
        [DataMember]
        public bool EnableHall
        {
            get => enableHall;
            set
            {
                if (SetProperty(ref enableHall, value))
                {
                    MetadataService?.RebuildMetadata(ScriptGroupId);
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double? HallExcitationValue
        {
            get => hallExcitationValue;
            set
            {
                if (SetProperty(ref hallExcitationValue, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// OnDeserialized restores this to DefaultHallExcitationValueVoltage (5) when it reads 0. A
        /// null value compares unequal to 0 and is kept.
        /// </summary>
        [DataMember]
        public double? HallExcitationValueVoltage
        {
            get => hallExcitationValueVoltage;
            set
            {
                if (SetProperty(ref hallExcitationValueVoltage, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Revalidated on change. IsDefault does not compare this setting; Equals and CopyHelper
        /// do.
        /// </summary>
        [DataMember]
        public double? AdditionalHallFieldWaitTime
        {
            get => additionalHallFieldWaitTime;
            set
            {
                if (SetProperty(ref additionalHallFieldWaitTime, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double HallVoltageRange
        {
            get => hallVoltageRange;
            set
            {
                if (SetProperty(ref hallVoltageRange, value))
                {
                    RaisePropertyChanged(nameof(HallVoltageAutoRange));
                }
            }
        }

        [DataMember]
        public double HallCurrentRange
        {
            get => hallCurrentRange;
            set
            {
                if (SetProperty(ref hallCurrentRange, value))
                {
                    RaisePropertyChanged(nameof(HallCurrentAutoRange));
                }
            }
        }

        [DataMember]
        public int HallMaxNumberOfSamples
        {
            get => hallMaxNumberOfSamples;
            set => SetProperty(ref hallMaxNumberOfSamples, value);
        }

        [DataMember]
        public bool UseCustomHallSnrValue
        {
            get => useCustomHallSnrValue;
            set => SetProperty(ref useCustomHallSnrValue, value);
        }

        [DataMember]
        public double HallSnrValue { get; set; }

        /// <summary>
        /// Only plain DcHall turns field reversal on; each other listed mode turns it off, and any
        /// unlisted enum value throws ArgumentOutOfRangeException. The mode also changes result
        /// metadata, so metadata is rebuilt and the model revalidated after the reversal flag is
        /// set.
        /// </summary>
        [DataMember]
        public HallSampleMode SelectedHallSampleMode
        {
            get => selectedHallSampleMode;
            set
            {
                // An unchanged mode returns early, so assigning the same mode again never resets a
                // UseFieldReversal value that was set directly.
                if (!SetProperty(ref selectedHallSampleMode, value))
                {
                    return;
                }
                switch (value)
                {
                    case HallSampleMode.DcHall:
                        UseFieldReversal = true;
                        break;
                    case HallSampleMode.DcHallNoReversal:
                    case HallSampleMode.DcHallOptimized:
                    case HallSampleMode.FastHall:
                    case HallSampleMode.AcHall:
                        UseFieldReversal = false;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(value), value, null);
                }
                MetadataService?.RebuildMetadata(ScriptGroupId);
                ValidateModel();
            }
        }
        /// <summary>
        /// Instrument name written into the generated script, supplied by the derived node.
        /// </summary>
        public abstract string HallInstrumentName { get; }

        #endregion

        /// <summary>
        /// When true, BuildInitSubroutine emits a ramp to zero field. The value is stored without
        /// revalidation.
        /// </summary>
        [DataMember]
        public bool EnableFieldControl
        {
            get => enableFieldControl;
            set => SetProperty(ref enableFieldControl, value);
        }

        /// <summary>
        /// Equals compares this only when UseHallField is true. SetDefaultValues and IsDefault both
        /// use a one-tesla Field.
        /// </summary>
        [DataMember]
        public Field HallField
        {
            get => hallField;
            set
            {
                if (SetProperty(ref hallField, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Converts to UserPreferences.PreferredFieldUnits on every read, while HallField itself
        /// keeps the units it was set with.
        /// </summary>
        public Field HallFieldInPreferredUnits => HallField.ConvertTo(UserPreferences.PreferredFieldUnits);

        public bool HallVoltageAutoRange => double.IsNaN(HallVoltageRange);
        public bool HallCurrentAutoRange => double.IsNaN(HallCurrentRange);

        /// <summary>
        /// Exposed without being a data member. It is set as a side effect of
        /// SelectedHallSampleMode, and CopyHelper copies it explicitly.
        /// </summary>
        public bool UseFieldReversal
        {
            get => useFieldReversal;
            set => SetProperty(ref useFieldReversal, value);
        }

        /// <summary>
        /// Derived classes set this value; the code in this class only reads it.
        /// </summary>
        public bool IsEmpMeasurement { get; protected set; }

        /// <summary>
        /// HallInstrument's getter matches this type exactly rather than by assignability, unlike
        /// the field-controller lookup.
        /// </summary>
        protected abstract Type HallInstrumentType { get; }

        /// <summary>
        /// Declared data writer option
        /// </summary>
        [DataMember]
        public DataWriter DataWriter
        {
            get => externalDataWriter;
            // Private setter, assigned by the constructor and by CopyHelper with a fresh copy.
            // Clearing ChildModels first leaves the writer as the only child model, so a replaced
            // writer drops out of the children.
            private set
            {
                ChildModels.Clear();
                externalDataWriter = value;
                ChildModels.Add(value);
            }
        }

        /// <summary>
        /// OnDeserialized restores DefaultEmpHallFactor (1) when this reads 0.
        /// </summary>
        [DataMember]
        public double EmpHallFactor
        {
            get => empHallFactor;
            set
            {
                if (SetProperty(ref empHallFactor, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public AcFieldExcitationFrequency AcFieldExcitationFrequency
        {
            get => acFieldExcitationFrequency;
            set => SetProperty(ref acFieldExcitationFrequency, value);
        }

        [DataMember]
        public HallLiaResponse HallLiaResponse
        {
            get => hallLiaResponse;
            set => SetProperty(ref hallLiaResponse, value);
        }

        /// <summary>
        /// Both EMP sample counts revalidate on change, and OnDeserialized replaces a 0 with the
        /// default of 10.
        /// </summary>
        [DataMember]
        public int EmpResistivityNumberOfSamples
        {
            get => empResistivityNumberOfSamples;
            set
            {
                if (SetProperty(ref empResistivityNumberOfSamples, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public int EmpHallNumberOfSamples
        {
            get => empHallNumberOfSamples;
            set
            {
                if (SetProperty(ref empHallNumberOfSamples, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Not part of the data contract; SetDefaultValues turns it on.
        /// </summary>
        public bool IncludeProgressDialog { get; set; }

        /// <summary>
        /// Readable copy of the service given to MeasurementResultsMetadataService. The setters
        /// above call RebuildMetadata through it with ScriptGroupId.
        /// </summary>
        public IMeasurementResultsMetadataService MetadataService { get; private set; }

        /// <summary>
        /// Stores the service locally first and then forwards it to the base, so this class and the
        /// base hold the same instance.
        /// </summary>
        public override IMeasurementResultsMetadataService MeasurementResultsMetadataService
        {
            set
            {
                MetadataService = value;
                base.MeasurementResultsMetadataService = value;
            }
        }

        /// <summary>
        /// Compares each setting with its Default constant, except that the range settings must be
        /// NaN (auto-range). HallField must equal a one-tesla Field. The data writer must save
        /// external data with an empty base file name, one file per measurement, the default root
        /// and save option index 0, which is "Tables and raw data" in the constructor's list.
        /// </summary>
        public virtual bool IsDefault =>
            SampleGeometry == DefaultSampleGeometry &&
            MeasurementMode == DefaultMeasurementMode &&
            SpecifySampleThickness == DefaultSpecifySampleThickness &&
            UseSiUnits == DefaultUseSiUnits &&
            ResistivityNplc.AreEqual(DefaultNplc) &&
            HallNplc.AreEqual(DefaultNplc) &&
            HallBarSeparation.AreEqual(DefaultHallBarSeparation) &&
            HallBarWidth.AreEqual(DefaultHallBarWidth) &&
            BlankingTime.AreEqual(DefaultBlankingTime) &&
            ComplianceLimit.AreEqual(DefaultComplianceLimit) &&
            CurrentLimit.AreEqual(DefaultCurrentLimit) &&
            DefaultEmpHallFactor.AreEqual(EmpHallFactor) &&
            FullOptimization == DefaultFullOptimization &&
            OptimizationCurrent.AreEqual(DefaultOptimizationCurrent) &&
            OptimizationVoltage.AreEqual(DefaultOptimizationVoltage) &&
            OptimizationNumberOfPoints == DefaultOptimizationNumberOfPoints &&
            OptimizationMinimumRSquared.AreEqual(DefaultOptimizationMinimumRSquared) &&
            EnableContactCheck == DefaultEnableContactCheck &&
            ContactCheckStartExcitation.AreEqual(DefaultContactCheckStartExcitation) &&
            ContactCheckEndExcitation.AreEqual(DefaultContactCheckEndExcitation) &&
            ContactCheckStartExcitationVoltage.AreEqual(DefaultContactCheckStartExcitationVoltage) &&
            ContactCheckEndExcitationVoltage.AreEqual(DefaultContactCheckEndExcitationVoltage) &&
            ContactCheckNumberOfPoints == DefaultContactCheckNumberOfPoints &&
            ContactCheckMinimumRSquared.AreEqual(DefaultContactCheckMinimumRSquared) &&
            double.IsNaN(ContactCheckCurrentRange) &&
            double.IsNaN(ContactCheckVoltageRange) &&
            double.IsNaN(ContactCheckVoltageExcitationMeasurementRange) &&
            EnableResistivity == DefaultEnableResistivity &&
            ResistivityExcitation.AreEqual(DefaultResistivityExcitation) &&
            UseCustomResistivitySnrValue == DefaultUseCustomResistivitySnrValue &&
            ResistivityExcitationVoltage.AreEqual(DefaultResistivityExcitationVoltage) &&
            double.IsNaN(ResistivityCurrentRange) &&
            double.IsNaN(ResistivityVoltageRange) &&
            ResistivitySnrValue == DefaultResistivitySnrValue &&
            UseCustomHallSnrValue == DefaultUseCustomHallSnrValue &&
            ResistivityMaxNumberOfSamples == DefaultResistivityMaxNumberOfSamples &&
            EmpResistivityNumberOfSamples == DefaultEmpResistivityNumberOfSamples &&
            EnableHall == DefaultEnableHall &&
            SelectedHallSampleMode == DefaultSelectedHallSampleMode &&
            HallExcitationValue.AreEqual(DefaultHallExcitationValue) &&
            HallExcitationValueVoltage.AreEqual(DefaultHallExcitationValueVoltage) &&
            double.IsNaN(HallCurrentRange) &&
            double.IsNaN(HallVoltageRange) &&
            UseCustomHallSnrValue == DefaultUseCustomHallSnrValue &&
            HallSnrValue.AreEqual(DefaultHallSnrValue) &&
            HallMaxNumberOfSamples == DefaultHallMaxNumberOfSamples &&
            EmpHallNumberOfSamples == DefaultEmpHallNumberOfSamples &&
            EnableFieldControl == DefaultEnableFieldControl &&
            Field.Tesla(DefaultHallFieldInTesla).Equals(HallField) &&
            AcFieldExcitationFrequency == DefaultEmpExcitationFieldFrequency &&
            HallLiaResponse == DefaultEmpLiaResponse &&
            DataWriter.SaveExternalData &&
            DataWriter.BaseFileName == string.Empty &&
            DataWriter.SaveStrategy == DataWriter.SaveStrategies.OneFilePerMeasurement &&
            DataWriter.IsDefaultDataFolderRoot &&
            DataWriter.SelectedSaveOption == 0;

        #endregion

        /// <summary>
        /// Boundaries into the script builder's metadata list: group i covers the indices from
        /// entry i up to but not including entry i+1. N groups therefore need N+1 entries, and
        /// fewer than two entries produce no rows. The constructor and OnDeserialized recreate the
        /// list empty.
        /// </summary>
        public List<int> MetadataOffsets { get; private set; }

        /// <summary>
        /// Collects data-save script lines, such as the summary save from
        /// BuildSummaryReportDataSave, apart from the subroutine buffer.
        /// </summary>
        public StringBuilder DataSaveScript { get; private set; }

        /// <summary>
        /// Each routine name ends with the node's ScriptFriendlyAddress, so several Hall nodes in
        /// one script each define routines with distinct names, such as RunOptimization_ followed
        /// by that address.
        /// </summary>
        public string OptimizationFunctionName => "RunOptimization_" + ScriptFriendlyAddress;

        public string ContactCheckSummaryReportName => "BuildContactCheckSummaryReportContent_" + ScriptFriendlyAddress;

        public string ContactCheckFunctionName => "RunContactCheck_" + ScriptFriendlyAddress;

        public string ResistivityFunctionName => "RunResistivity_" + ScriptFriendlyAddress;

        public string ResistivitySummaryReportName => "BuildResistivitySummaryReportContent_" + ScriptFriendlyAddress;

        public string DcHallFunctionName => "RunDcHall_" + ScriptFriendlyAddress;
        public string DcHallSummaryReportName => "BuildDcHallSummaryReportContent_" + ScriptFriendlyAddress;
        public string FastHallFunctionName => "RunFastHall_" + ScriptFriendlyAddress;
        public string FastHallSummaryReportName => "BuildFastHallSummaryReportContent_" + ScriptFriendlyAddress;
        public string AcHallFunctionName => "RunAcHall_" + ScriptFriendlyAddress;
        public string AcHallSummaryReportName => "BuildAcHallSummaryReportContent_" + ScriptFriendlyAddress;

        public string CheckGateBiasDeviceComplianceSubroutineName => "CheckGateBiasDeviceCompliance_" + ScriptFriendlyAddress;

        /// <summary>
        /// Used to store HMS02 hall instrument settings and to query the instrument on the GUI.
        /// </summary>
        public virtual DeviceInfo HallInstrument
        {

            // Exact type match against HallInstrumentType, so an entry whose driver type merely
            // derives from it is not found.
            get => DeviceMetadata.FirstOrDefault(md => md.DriverInfo.Type == HallInstrumentType);

            set
            {
                // Unlike the field-controller setter, an equal DeviceInfo with any non-null Device
                // counts as unchanged. Otherwise the old entry is removed so it is not left behind
                // next to the new one.
                DeviceInfo deviceInfo = HallInstrument;
                if (deviceInfo != null)
                {
                    if (deviceInfo.Equals(value) && deviceInfo.Device != null)
                    {
                        return;
                    }
                    else
                    {
                        DeviceMetadata.Remove(deviceInfo);
                    }
                }
                // Null clears the instrument without validation or notification.
                if (value == null)
                {
                    return;
                }
                DeviceMetadata.Add(value);
                ValidateModel();
                RaisePropertyChanged(nameof(HallInstrument));
            }
        }

        /// <summary>
        /// SetDefaultValues and IsDefault read this. Because it is read during base construction,
        /// overrides must not depend on state set by a derived constructor.
        /// </summary>
        protected abstract HallSampleMode DefaultSelectedHallSampleMode { get; }

        protected abstract string HallInstrumentContactCheckCommand { get; }

        protected abstract string HallInstrumentResistivityCommand { get; }

        /// <summary>
        /// Falls back to the literal name FieldController when no controller is attached or its
        /// Name is null. GoToField writes this name into the script.
        /// </summary>
        public virtual string FieldControllerInstrumentName => FieldControllerInstrument?.Name ?? "FieldController";

        /// <summary>
        /// Derived nodes can return false to leave HallField out of Equals.
        /// </summary>
        public virtual bool UseHallField => true;

        /// <summary>
        /// Writes a complete Sub named InitHallMeasurement_ plus the address into
        /// scriptBuilder.Subroutines and returns its signature, parentheses included, for the
        /// caller to invoke. The body runs in this order: running-step marker, reset hook,
        /// high-resistance hook, data writer setup, result collections and rows, then an optional
        /// ramp to zero field.
        /// </summary>
        public string BuildInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo dataWriter, VariableInfo contactCheckMeasurementResultsCollection, VariableInfo resistivityMeasurementResultsCollection)
        {
            // Emits nothing when external saving is off. Otherwise the script creates the writer
            // into the caller's variable and copies the folder root, base file name and save
            // strategy as literal values. The strategy is written as a qualified member name such
            // as DataWriter.SaveStrategies.OneFilePerMeasurement.
            void AddDataWriterInitialize()
            {
                if (!DataWriter.SaveExternalData)
                {
                    return;
                }
                string objectName = nameof(DataWriter);
                var code = $"{dataWriter.Name} = {objectName}.Create()";
                scriptBuilder.Subroutines.Append(code.Indent(scriptBuilder.CurrentIndent));
                code = $"{dataWriter.Name}.DataFolderRoot = \"{DataWriter.DataFolderRoot}\"";
                scriptBuilder.Subroutines.Append(code.Indent(scriptBuilder.CurrentIndent));
                code = $"{dataWriter.Name}.BaseFileName = \"{DataWriter.BaseFileName}\"";
                scriptBuilder.Subroutines.Append(code.Indent(scriptBuilder.CurrentIndent));
                code = $"{dataWriter.Name}.{nameof(DataWriter.SaveStrategy)} = {objectName}.{nameof(DataWriter.SaveStrategies)}.{DataWriter.SaveStrategy}";
                scriptBuilder.Subroutines.Append(code.Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();
            }

            // Creates a result list for each enabled step among contact check and resistivity. It
            // then declares one global MeasurementResults variable per metadata row and adds the
            // rows of the matching group to that list. Group 0 belongs to contact check when it is
            // enabled, and resistivity takes the next group index: 1 after contact check, or 0
            // without it.
            void AddMeasurementResultsGenerationCode()
            {
                // Stays -1 when resistivity is off, which matches no group index, so no row is
                // added to the resistivity list.
                var resistivityIndex = -1;
                var index = 0;
                if (EnableContactCheck)
                {
                    scriptBuilder.Subroutines.Append(($"{contactCheckMeasurementResultsCollection.Name} = new List(Of MeasurementResults)")
                        .Indent(scriptBuilder.CurrentIndent));
                    ++index;
                }
                if (EnableResistivity)
                {
                    scriptBuilder.Subroutines.Append(($"{resistivityMeasurementResultsCollection.Name} = new List(Of MeasurementResults)")
                        .Indent(scriptBuilder.CurrentIndent));
                    resistivityIndex = index;
                }
                // A single blank line follows the list declarations, and only when at least one
                // list was declared.
                if (EnableContactCheck || EnableResistivity)
                {
                    scriptBuilder.Subroutines.AppendLine();
                }
                // The metadata is turned into a list once so rows can be indexed through the
                // offsets. The offsets must stay within this list's count.
                var metadataList = scriptBuilder.MeasurementResultsMetadata.ToList();
                // Example: offsets [0,3,5,9] with both steps on put rows 0-2 in the contact-check
                // list and rows 3-4 in the resistivity list, while rows 5-8 are only declared as
                // globals. With only resistivity on, rows 0-2 go to the resistivity list instead.
                for (int i = 0; i < MetadataOffsets.Count - 1; ++i)
                {
                    for (int j = MetadataOffsets[i]; j < MetadataOffsets[i + 1]; ++j)
                    {
                        var metadata = metadataList[j];
                        var rowVar = new VariableInfo(metadata.VariableName, nameof(MeasurementResults));
                        // Each row is also registered as a global variable so other generated
                        // routines can reach it by name.
                        scriptBuilder.GlobalVariables.Add(rowVar);
                        DeclareMeasurementResult(scriptBuilder, metadata);
                        // The else matters: when contact check owns group 0, resistivityIndex is
                        // 1, so no group can satisfy both branches.
                        if ((EnableContactCheck) && (i == 0))
                        {
                            var addRowLine = $"{contactCheckMeasurementResultsCollection.Name}.{nameof(List<MeasurementResults>.Add)}({metadata.VariableName})";
                            scriptBuilder.Subroutines.Append(addRowLine.Indent(scriptBuilder.CurrentIndent));
                        }
                        else if ((EnableResistivity) && (i == resistivityIndex))
                        {
                            var addRowLine = $"{resistivityMeasurementResultsCollection.Name}.{nameof(List<MeasurementResults>.Add)}({metadata.VariableName})";
                            scriptBuilder.Subroutines.Append(addRowLine.Indent(scriptBuilder.CurrentIndent));
                        }
                        scriptBuilder.Subroutines.AppendLine();
                    }
                }
            }

            // The signature includes the empty parameter list, and the same string is returned to
            // the caller.
            var subSignature = "InitHallMeasurement_" + ScriptFriendlyAddress + "()";
            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.Append($@"Sub {subSignature}");
            // The indent is raised after the Sub line and lowered before End Sub, so every helper
            // called in between writes at body indent.
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.AppendLine();
            // Marks this node's address as the running step when the script enters the routine.
            scriptBuilder.Subroutines.Append($"Script.SetRunningStep(\"{CurrentAddress}\")".Indent(scriptBuilder.CurrentIndent));

            // These hooks have empty bodies here; derived nodes override them to add
            // instrument-specific lines at body indent. The high-resistance hook runs only in
            // HighResistance mode.
            GeneratePreMeasurementReset(scriptBuilder);

            if (MeasurementMode == HallMeasurementMode.HighResistance)
            {
                GenerateHighResistanceModeCheck(scriptBuilder);
            }

            AddDataWriterInitialize();
            AddMeasurementResultsGenerationCode();

            if (EnableFieldControl)
            {
                // Ramps to zero in the user's preferred units and posts a completion status. No
                // settle wait is added, because additionalWaitSeconds keeps its NaN default.
                GoToField(scriptBuilder, new Field(0, UserPreferences.PreferredFieldUnits), "Ramp to 0 field complete");
            }

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"End Sub".Indent(scriptBuilder.CurrentIndent));
            return subSignature;
        }

        protected virtual void GeneratePreMeasurementReset(IScriptBuilder scriptBuilder)
        {

        }

        protected virtual void GenerateHighResistanceModeCheck(IScriptBuilder scriptBuilder)
        {

        }

        /// <summary>
        /// Appends to DataSaveScript rather than Subroutines, but at the script builder's current
        /// indent. The generated line saves the report's Content under the name Summary with an
        /// .html extension, and nothing is emitted when external saving is off.
        /// </summary>
        public virtual void BuildSummaryReportDataSave(IScriptBuilder scriptBuilder, VariableInfo dataWriter, VariableInfo summaryReport)
        {
            if (!DataWriter.SaveExternalData)
            {
                return;
            }
            var code = $"{dataWriter.Name}.Save(\"Summary\", {summaryReport.Name}.Content, \".html\")";
            DataSaveScript.Append(code.Indent(scriptBuilder.CurrentIndent));
            DataSaveScript.AppendLine();
        }

        /// <summary>
        /// Assigns through the public setters, so their knock-on effects run. Trace for current:
        /// start 0.01 is set while the end is still null, so nothing is derived. Then end -0.01
        /// gives max(|0.01|, |-0.01|) = 0.01, the same as DefaultOptimizationCurrent. The voltage
        /// pair gives 5 in the same way.
        /// </summary>
        protected virtual void SetDefaultValues()
        {
            IncludeProgressDialog = true;
            ResistivityNplc = DefaultNplc;
            HallNplc = DefaultNplc;
            SampleGeometry = DefaultSampleGeometry;
            MeasurementMode = DefaultMeasurementMode;
            SpecifySampleThickness = DefaultSpecifySampleThickness;
            SampleThickness = DefaultSampleThickness;
            UseSiUnits = DefaultUseSiUnits;
            HallBarSeparation = DefaultHallBarSeparation;
            HallBarWidth = DefaultHallBarWidth;
            BlankingTime = DefaultBlankingTime;
            ComplianceLimit = DefaultComplianceLimit;
            CurrentLimit = DefaultCurrentLimit;
            EmpHallFactor = DefaultEmpHallFactor;

            FullOptimization = DefaultFullOptimization;
            OptimizationCurrent = DefaultOptimizationCurrent;
            OptimizationVoltage = DefaultOptimizationVoltage;
            OptimizationNumberOfPoints = DefaultOptimizationNumberOfPoints;
            OptimizationMinimumRSquared = DefaultOptimizationMinimumRSquared;

            EnableContactCheck = DefaultEnableContactCheck;
            ContactCheckStartExcitation = DefaultContactCheckStartExcitation;
            ContactCheckEndExcitation = DefaultContactCheckEndExcitation;
            ContactCheckStartExcitationVoltage = DefaultContactCheckStartExcitationVoltage;
            ContactCheckEndExcitationVoltage = DefaultContactCheckEndExcitationVoltage;
            ContactCheckNumberOfPoints = DefaultContactCheckNumberOfPoints;
            ContactCheckMinimumRSquared = DefaultContactCheckMinimumRSquared;
            // NaN selects auto-range for each range setting.
            ContactCheckVoltageRange = double.NaN;
            ContactCheckCurrentRange = double.NaN;
            ContactCheckVoltageExcitationMeasurementRange = double.NaN;

            EnableResistivity = DefaultEnableResistivity;
            ResistivityExcitation = DefaultResistivityExcitation;
            ResistivityExcitationVoltage = DefaultResistivityExcitationVoltage;
            ResistivityVoltageRange = double.NaN;
            ResistivityCurrentRange = double.NaN;
            ResistivitySnrValue = DefaultResistivitySnrValue;
            UseCustomResistivitySnrValue = DefaultUseCustomResistivitySnrValue;
            ResistivityMaxNumberOfSamples = DefaultResistivityMaxNumberOfSamples;
            EmpResistivityNumberOfSamples = DefaultEmpResistivityNumberOfSamples;

            EnableHall = DefaultEnableHall;
            HallExcitationValue = DefaultHallExcitationValue;
            HallExcitationValueVoltage = DefaultHallExcitationValueVoltage;
            AdditionalHallFieldWaitTime = DefaultAdditionalHallFieldWaitTime;
            HallVoltageRange = double.NaN;
            HallCurrentRange = double.NaN;
            HallMaxNumberOfSamples = DefaultHallMaxNumberOfSamples;
            EmpHallNumberOfSamples = DefaultEmpHallNumberOfSamples;
            UseCustomHallSnrValue = DefaultUseCustomHallSnrValue;
            HallSnrValue = DefaultHallSnrValue;
            // Setting the mode here also sets UseFieldReversal, which is true only when the
            // derived default is DcHall.
            SelectedHallSampleMode = DefaultSelectedHallSampleMode;
            HallField = Field.Tesla(DefaultHallFieldInTesla);
            EnableFieldControl = DefaultEnableFieldControl;

            AcFieldExcitationFrequency = DefaultEmpExcitationFieldFrequency;
            HallLiaResponse = DefaultEmpLiaResponse;
        }

        /// <summary>
        /// Emits script that opens a red span when the expression in valueString is true and a
        /// black one otherwise. It then appends the label padded to 30 characters and the value,
        /// closing the span with a line break. valueString is both the If condition and the
        /// interpolated value, so it must be valid in both places.
        /// </summary>
        public void AddResultStatus(IScriptBuilder scriptBuilder, VariableInfo reportContents, string valueString, string label)
        {
            scriptBuilder.Subroutines.Append($"If {valueString} Then".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // Inside the verbatim-free C# string, doubled quotes survive into the script so the
            // generated interpolated string carries the HTML attribute in quotes.
            scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"<span style=\"\"color:red;\"\">\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"<span style=\"\"color:black;\"\">\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append($"End If".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // Doubled braces emit single braces, so the generated line is an interpolated string
            // that pads the quoted label at run time. For example, the label Contact check becomes
            // {"Contact check".PadRight(30)}.
            scriptBuilder.Subroutines.Append(($"{reportContents.Name} &= $\"     {{\"{label}\".PadRight(30)}}"
                                             + @" {" + valueString + "}</span><br/>\"").Indent(scriptBuilder.CurrentIndent)); //Close the HTML color, weight, and font size, add a line break
        }

        /// <summary>
        /// Writes to the given buffer and indent rather than to the script builder. It declares a
        /// Table variable through BuildCode, fills it with Script.CreateTable on the results,
        /// creates a ResultsTab with the caption, adds the table and shows the tab. Both variable
        /// names are declared here, so they must be unique in the generated scope.
        /// </summary>
        public void AddTable(StringBuilder sb, int indent, VariableInfo measurementResults, string tableVarName, string tabVarName, string tabCaption)
        {
            var table = new VariableInfo(tableVarName, "Table");
            sb.Append(table.BuildCode().Indent(indent));
            sb.Append($"{table.Name} = Script.CreateTable({measurementResults.Name})".Indent(indent));
            var tab = new VariableInfo(tabVarName, "ResultsTab");
            sb.Append(($"Dim {tab.Name} As {tab.Type} = Script.CreateResultsTab(\"{tabCaption}\", 1, 1)").Indent(indent));
            sb.Append(($"{tab.Name}.Add({table.Name})").Indent(indent));
            sb.Append(($"{tab.Name}.Show()").Indent(indent));
        }

        /// <summary>
        /// Emits a progress update, the ramp command, an optional wait and an optional final
        /// status, all at the builder's current indent. NaN for additionalWaitSeconds skips the
        /// wait, and an empty finalStatus skips the last update.
        /// </summary>
        public void GoToField(IScriptBuilder sb, Field field, string finalStatus = "", double additionalWaitSeconds = Double.NaN)
        {
            UpdateProgress(sb.Subroutines, sb.CurrentIndent, $"Ramping field to {field}");

            // Invariant formatting keeps a period as the decimal separator whatever the culture.
            // The units name picks the Field factory, so a Field whose Units name is Tesla with
            // value 0.5 gives FieldController.GoToField(Field.Tesla(0.5)) under the fallback
            // controller name.
            sb.Subroutines.Append(FormattableString.Invariant($"{FieldControllerInstrumentName}.GoToField(Field.{field.Units}({field.Value}))").Indent(sb.CurrentIndent));

            if (!double.IsNaN(additionalWaitSeconds))
            {
                UpdateProgress(sb.Subroutines, sb.CurrentIndent, $"Waiting for field settle ({additionalWaitSeconds} s)");
                // The wait is written as a bare Wait call in seconds, also formatted invariantly.
                sb.Subroutines.Append(FormattableString.Invariant($"Wait({additionalWaitSeconds})").Indent(sb.CurrentIndent));
            }

            if (finalStatus == String.Empty)
            {
                return;
            }
            UpdateProgress(sb.Subroutines, sb.CurrentIndent, finalStatus);
        }

        /// <summary>
        /// Sets OptimizationCurrent to the larger magnitude of the two contact-check current
        /// endpoints, and only when both are present. Example: start 0.01 and end -0.02 give 0.02.
        /// A tie such as 0.01 and -0.01 gives 0.01 through the second branch.
        /// </summary>
        private void UpdateOptimizationCurrent()
        {
            if (ContactCheckStartExcitation.HasValue && ContactCheckEndExcitation.HasValue)
            {
                var optimizationValue = Math.Abs(ContactCheckStartExcitation.Value) > Math.Abs(ContactCheckEndExcitation.Value)
                    ? Math.Abs(ContactCheckStartExcitation.Value)
                    : Math.Abs(ContactCheckEndExcitation.Value);
                OptimizationCurrent = optimizationValue;
            }
        }
        /// <summary>
        /// Applies the same rule to the voltage endpoints: start 5 and end -5 give 5. If either
        /// endpoint is null, OptimizationVoltage is left unchanged.
        /// </summary>
        private void UpdateOptimizationVoltage()
        {
            if (ContactCheckStartExcitationVoltage.HasValue && ContactCheckEndExcitationVoltage.HasValue)
            {
                var optimizationValue = Math.Abs(ContactCheckStartExcitationVoltage.Value) > Math.Abs(ContactCheckEndExcitationVoltage.Value)
                    ? Math.Abs(ContactCheckStartExcitationVoltage.Value)
                    : Math.Abs(ContactCheckEndExcitationVoltage.Value);
                OptimizationVoltage = optimizationValue;
            }
        }

        /// <summary>
        /// Runs after the serializer has filled the members. Each int or double setting checked
        /// here that reads 0, which is the value a member absent from the stored data keeps, is
        /// replaced by its default through the setter, and the setter also revalidates.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            // Deserialization skips the constructor, so the buffers the script build fills are
            // created here.
            MetadataOffsets = new List<int>();
            DataSaveScript = new StringBuilder();

            if (HallNplc == 0)
            {
                HallNplc = DefaultNplc;
            }
            if (ResistivityNplc == 0)
            {
                ResistivityNplc = DefaultNplc;
            }

            // The results tab collection is inherited state. It is recreated empty if the stored
            // data left it null.
            if (ResultsTabCollection == null)
            {
                ResultsTabCollection = new PrisaDex.ResultsDisplay.Tabs.ResultsTabCollection();
            }

            // A zero current limit is replaced by DefaultCurrentLimit (0.1).
            if (CurrentLimit == 0)
            {
                CurrentLimit = DefaultCurrentLimit;
            }

            // Restoring either contact-check voltage also runs UpdateOptimizationVoltage, which
            // recomputes OptimizationVoltage from the pair. For example, start restored to 5 with
            // end -5 sets it to 5 whatever value was stored.
            if (ContactCheckStartExcitationVoltage == 0)
            {
                ContactCheckStartExcitationVoltage = DefaultContactCheckStartExcitationVoltage;
            }

            // When the end voltage is 0, it is restored to DefaultContactCheckEndExcitationVoltage
            // (-5), so the start and end values keep opposite signs.
            if (ContactCheckEndExcitationVoltage == 0)
            {
                ContactCheckEndExcitationVoltage = DefaultContactCheckEndExcitationVoltage;
            }

            // Excitation voltages that are null compare unequal to 0 and stay null. Only a stored
            // 0 is replaced, here and for the Hall voltage below.
            if (ResistivityExcitationVoltage == 0)
            {
                ResistivityExcitationVoltage = DefaultResistivityExcitationVoltage;
            }

            if (HallExcitationValueVoltage == 0)
            {
                HallExcitationValueVoltage = DefaultHallExcitationValueVoltage;
            }

            if (EmpHallFactor == 0)
            {
                EmpHallFactor = DefaultEmpHallFactor;
            }
            // Both EMP sample counts fall back to 10 when they read 0.
            if (EmpResistivityNumberOfSamples == 0)
            {
                EmpResistivityNumberOfSamples = DefaultEmpResistivityNumberOfSamples;
            }
            if (EmpHallNumberOfSamples == 0)
            {
                EmpHallNumberOfSamples = DefaultEmpHallNumberOfSamples;
            }
        }
        /// <summary>
        /// Checks base equality first, then the type, then every setting, using AreEqual for
        /// doubles and nullable doubles. UseFieldReversal is compared even though it is not a data
        /// member.
        /// </summary>
        public override bool Equals(Node model)
        {
            if (!base.Equals(model))
            {
                return false;
            }
            if (!(model is HallMeasurementBase hallMeasurement))
            {
                return false;
            }

            // HallField takes part only when UseHallField is true. CompareFields treats two null
            // fields as equal instead of calling Equals on null.
            bool areTheseSame = (SampleGeometry == hallMeasurement.SampleGeometry) &&
                                (MeasurementMode == hallMeasurement.MeasurementMode) &&
                                (SpecifySampleThickness == hallMeasurement.SpecifySampleThickness) &&
                                (SampleThickness.AreEqual(hallMeasurement.SampleThickness)) &&
                                (UseSiUnits == hallMeasurement.UseSiUnits) &&
                                (HallBarSeparation.AreEqual(hallMeasurement.HallBarSeparation)) &&
                                (HallBarWidth.AreEqual(hallMeasurement.HallBarWidth)) &&
                                (BlankingTime.AreEqual(hallMeasurement.BlankingTime)) &&
                                (ComplianceLimit.AreEqual(hallMeasurement.ComplianceLimit)) &&
                                (CurrentLimit.AreEqual(hallMeasurement.CurrentLimit)) &&
                                (EmpHallFactor.AreEqual(hallMeasurement.EmpHallFactor)) &&

                                (FullOptimization == hallMeasurement.FullOptimization) &&
                                (OptimizationCurrent.AreEqual(hallMeasurement.OptimizationCurrent)) &&
                                (OptimizationVoltage.AreEqual(hallMeasurement.OptimizationVoltage)) &&
                                (OptimizationNumberOfPoints == hallMeasurement.OptimizationNumberOfPoints) &&
                                (OptimizationMinimumRSquared.AreEqual(hallMeasurement.OptimizationMinimumRSquared)) &&

                                (ContactCheckStartExcitation.AreEqual(hallMeasurement.ContactCheckStartExcitation)) &&
                                (ContactCheckEndExcitation.AreEqual(hallMeasurement.ContactCheckEndExcitation)) &&
                                (ContactCheckStartExcitationVoltage.AreEqual(hallMeasurement.ContactCheckStartExcitationVoltage)) &&
                                (ContactCheckEndExcitationVoltage.AreEqual(hallMeasurement.ContactCheckEndExcitationVoltage)) &&
                                (ContactCheckNumberOfPoints == hallMeasurement.ContactCheckNumberOfPoints) &&
                                (ContactCheckMinimumRSquared.AreEqual(hallMeasurement.ContactCheckMinimumRSquared)) &&
                                (ContactCheckCurrentRange.AreEqual(hallMeasurement.ContactCheckCurrentRange)) &&
                                (ContactCheckVoltageRange.AreEqual(hallMeasurement.ContactCheckVoltageRange)) &&
                                (ContactCheckVoltageExcitationMeasurementRange.AreEqual(hallMeasurement.ContactCheckVoltageExcitationMeasurementRange)) &&

                                (ResistivityExcitation.AreEqual(hallMeasurement.ResistivityExcitation)) &&
                                (ResistivityExcitationVoltage.AreEqual(hallMeasurement.ResistivityExcitationVoltage)) &&
                                (ResistivityCurrentRange.AreEqual(hallMeasurement.ResistivityCurrentRange)) &&
                                (ResistivityVoltageRange.AreEqual(hallMeasurement.ResistivityVoltageRange)) &&
                                (ResistivitySnrValue == hallMeasurement.ResistivitySnrValue) &&
                                (UseCustomResistivitySnrValue == hallMeasurement.UseCustomResistivitySnrValue) &&
                                (ResistivityMaxNumberOfSamples == hallMeasurement.ResistivityMaxNumberOfSamples) &&
                                (EmpResistivityNumberOfSamples == hallMeasurement.EmpResistivityNumberOfSamples) &&

                                (SelectedHallSampleMode == hallMeasurement.SelectedHallSampleMode) &&
                                (HallExcitationValue.AreEqual(hallMeasurement.HallExcitationValue)) &&
                                (HallExcitationValueVoltage.AreEqual(hallMeasurement.HallExcitationValueVoltage)) &&
                                (HallCurrentRange.AreEqual(hallMeasurement.HallCurrentRange)) &&
                                (HallVoltageRange.AreEqual(hallMeasurement.HallVoltageRange)) &&
                                (UseCustomHallSnrValue == hallMeasurement.UseCustomHallSnrValue) &&
                                (HallSnrValue.AreEqual(hallMeasurement.HallSnrValue)) &&
                                (AdditionalHallFieldWaitTime.AreEqual(hallMeasurement.AdditionalHallFieldWaitTime)) &&
                                (HallMaxNumberOfSamples == hallMeasurement.HallMaxNumberOfSamples) &&
                                (EmpHallNumberOfSamples == hallMeasurement.EmpHallNumberOfSamples) &&
                                (AcFieldExcitationFrequency == hallMeasurement.AcFieldExcitationFrequency) &&
                                (HallLiaResponse == hallMeasurement.HallLiaResponse) &&
                                (UseFieldReversal == hallMeasurement.UseFieldReversal) &&

                                (EnableContactCheck == hallMeasurement.EnableContactCheck) &&
                                (EnableResistivity == hallMeasurement.EnableResistivity) &&
                                (EnableHall == hallMeasurement.EnableHall) &&
                                (!UseHallField || CompareFields(HallField, hallMeasurement.HallField)) &&
                                (EnableFieldControl == hallMeasurement.EnableFieldControl) &&
                                (DataWriter.Equals(hallMeasurement.DataWriter)) &&
                                (ResistivityNplc.AreEqual(hallMeasurement.ResistivityNplc)) &&
                                (HallNplc.AreEqual(hallMeasurement.HallNplc));

            return areTheseSame;

            bool CompareFields(Field first, Field second)
            {
                // A null first field equals only a null second one; otherwise Field.Equals
                // decides.
                return first == null ? second == null : first.Equals(second);
            }
        }

        /// <summary>
        /// Copies this node's settings onto copy, named orig here, after the base copy. The
        /// assignments go through the setters, so their knock-on effects run on the target in this
        /// order.
        /// </summary>
        protected override void CopyHelper(Node copy)
        {
            // Throws ArgumentException when the target is not a HallMeasurementBase.
            if (!(copy is HallMeasurementBase orig))
            {
                throw new ArgumentException("Node must be a HallMeasurementBase");
            }
            base.CopyHelper(copy);
            orig.SampleGeometry = SampleGeometry;
            orig.MeasurementMode = MeasurementMode;
            orig.SpecifySampleThickness = SpecifySampleThickness;
            orig.SampleThickness = SampleThickness;
            orig.UseSiUnits = UseSiUnits;
            orig.HallBarSeparation = HallBarSeparation;
            orig.HallBarWidth = HallBarWidth;
            orig.BlankingTime = BlankingTime;
            orig.ComplianceLimit = ComplianceLimit;
            orig.CurrentLimit = CurrentLimit;
            orig.EmpHallFactor = EmpHallFactor;

            // FullOptimization is set before EnableContactCheck. A true value forces contact check
            // on in the target, and the later EnableContactCheck assignment turns full
            // optimization off again if the source has contact check off.
            orig.FullOptimization = FullOptimization;
            orig.OptimizationCurrent = OptimizationCurrent;
            orig.OptimizationVoltage = OptimizationVoltage;
            orig.OptimizationNumberOfPoints = OptimizationNumberOfPoints;
            orig.OptimizationMinimumRSquared = OptimizationMinimumRSquared;

            // These setters recompute the target's OptimizationCurrent and OptimizationVoltage
            // when the copied endpoints change and both are present. That replaces the values
            // copied just above with the larger endpoint magnitude.
            orig.ContactCheckStartExcitation = ContactCheckStartExcitation;
            orig.ContactCheckEndExcitation = ContactCheckEndExcitation;
            orig.ContactCheckStartExcitationVoltage = ContactCheckStartExcitationVoltage;
            orig.ContactCheckEndExcitationVoltage = ContactCheckEndExcitationVoltage;
            orig.ContactCheckNumberOfPoints = ContactCheckNumberOfPoints;
            orig.ContactCheckMinimumRSquared = ContactCheckMinimumRSquared;
            orig.ContactCheckCurrentRange = ContactCheckCurrentRange;
            orig.ContactCheckVoltageRange = ContactCheckVoltageRange;
            orig.ContactCheckVoltageExcitationMeasurementRange = ContactCheckVoltageExcitationMeasurementRange;

            orig.ResistivityExcitation = ResistivityExcitation;
            orig.ResistivityExcitationVoltage = ResistivityExcitationVoltage;
            orig.ResistivitySnrValue = ResistivitySnrValue;
            orig.ResistivityCurrentRange = ResistivityCurrentRange;
            orig.ResistivityVoltageRange = ResistivityVoltageRange;
            orig.UseCustomResistivitySnrValue = UseCustomResistivitySnrValue;
            orig.ResistivityMaxNumberOfSamples = ResistivityMaxNumberOfSamples;
            orig.EmpResistivityNumberOfSamples = EmpResistivityNumberOfSamples;

            // Setting the mode also sets UseFieldReversal; the explicit assignment further down
            // then restores the source's reversal value.
            orig.SelectedHallSampleMode = SelectedHallSampleMode;
            orig.HallExcitationValue = HallExcitationValue;
            orig.HallExcitationValueVoltage = HallExcitationValueVoltage;
            orig.HallCurrentRange = HallCurrentRange;
            orig.HallVoltageRange = HallVoltageRange;
            orig.AdditionalHallFieldWaitTime = AdditionalHallFieldWaitTime;
            orig.UseCustomHallSnrValue = UseCustomHallSnrValue;
            orig.HallSnrValue = HallSnrValue;
            orig.HallMaxNumberOfSamples = HallMaxNumberOfSamples;
            orig.EmpHallNumberOfSamples = EmpHallNumberOfSamples;
            orig.EnableContactCheck = EnableContactCheck;
            orig.EnableResistivity = EnableResistivity;
            orig.EnableHall = EnableHall;
            orig.HallField = HallField;
            orig.EnableFieldControl = EnableFieldControl;
            orig.UseFieldReversal = UseFieldReversal;

            orig.AcFieldExcitationFrequency = AcFieldExcitationFrequency;
            orig.HallLiaResponse = HallLiaResponse;

            // The writer is copied rather than shared, and assigning it replaces the target's
            // child models with the new writer.
            orig.DataWriter = DataWriter.Copy();
            orig.ResistivityNplc = ResistivityNplc;
            orig.HallNplc = HallNplc;
            // The source's DeviceMetadata entries are appended after whatever the target's list
            // already holds. This carries over the Hall instrument and field controller entries.
            copy.DeviceMetadata.AddRange(DeviceMetadata);
        }
    }
}
