/*
 * Models one configurable node that, when a measurement script is built, emits Visual Basic code
 * that sweeps an excitation (current or voltage) across a contact pair and records four-wire
 * results at each point. The serialized properties hold the sweep and instrument settings, and
 * each setter revalidates the node and marks its time estimate stale. BuildScript is the entry
 * point: it registers global result and report variables, appends the generated procedures, adds
 * setup code to the start of main, and then appends the node's own call through BuildNodeCode.
 * Generated names carry ScriptFriendlyAddress so several such nodes can share one script, and the
 * sweep subroutine's parameter order must match the argument order built in BuildNodeCode.
 */
using FluentValidation.Results;
using PrisaDex.MeasurementNodes.Validators;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.ResultsDisplay.Charts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using static System.FormattableString;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Only members marked DataMember are serialized, and the empty Namespace keeps the contract
    /// names unqualified. The validator and the derived step-size properties are not stored; they
    /// are rebuilt or recomputed after loading.
    /// </summary>
    [DataContract(Namespace = "")]
    public class M91FourWireIvCurveNode : NodeWithResults
    {
        /// <summary>
        /// Not serialized. DataContract deserialization skips the constructor, so this stays null
        /// until OnDeserialized recreates it. Validate tolerates that gap.
        /// </summary>
        private M91FourWireIvCurveNodeValidator validator;
        private const string TitleText = "M91 Four Wire IV Curve";
        /// <summary>
        /// These defaults make the voltage sweep end at its 1 V range and the current sweep end at
        /// its 0.01 A range.
        /// </summary>
        private const double DefaultVoltageRange = 1.0;
        private const double DefaultCurrentRange = 0.01;
        /// <summary>
        /// The constructor uses this as the starting MinimumSnr, and it is written back into
        /// MinimumSnr whenever UseDefaultSnr is switched on.
        /// </summary>
        private const double DefaultSnrValue = 30.0;
        /// <summary>
        /// Backing fields for the serialized properties below. Assign through the properties so
        /// that validation, change notification and the time-estimate flag run.
        /// </summary>
        private bool turnOffSnr;
        private bool useDefaultSnr;
        private bool excitationAutoRange;
        private int excitationContact1;
        private int excitationContact2;
        private int senseContact1;
        private int senseContact2;
        private double voltageExcitationRange;
        private double voltageExcitationStartInVolts;
        private double voltageExcitationEndInVolts;
        private double currentExcitationRange;
        private double currentExcitationStartInAmps;
        private double currentExcitationEndInAmps;
        private int numberOfPoints;
        private double complianceVoltageInVolts;
        private double currentLimitInAmps;
        private double blankingTimeInMilliseconds;
        private double minimumSnr;
        private int maximumNumberOfSamples;
        private bool useCustomMinimumSnrValue;
        private bool roundTrip;
        private bool useSourceVoltage;
        private bool useSourceCurrent;
        private LoopSpacing spacing;
        private bool useReversal;
        private double nplc;

        #region Constructors

        /// <summary>
        /// The defaults give a current-sourced sweep, because UseSourceCurrent is true and
        /// UseSourceVoltage stays false. It runs from 0 to 0.01 A in 5 linear points, with
        /// excitation on contacts 1 and 2, sense on 4 and 3, auto range and an SNR of 30.
        /// </summary>
        public M91FourWireIvCurveNode()
        {
            // The validator is created before any property is set because every setter calls
            // ValidateModel.
            this.validator = new M91FourWireIvCurveNodeValidator();
            Name = TitleText;
            IsBranchNode = false;
            Icon = ImageResourceLoader.LoadCallingAssemblyBitmap("4-wireMeasurement.png");
            VoltageExcitationRange = DefaultVoltageRange;
            CurrentExcitationRange = DefaultCurrentRange;
            UseSourceCurrent = true;
            ExcitationContact1 = 1;
            ExcitationContact2 = 2;
            SenseContact1 = 4;
            SenseContact2 = 3;
            BlankingTimeInMilliseconds = 2.0;
            ComplianceVoltageInVolts = 10.0;
            CurrentExcitationStartInAmps = 0.0;
            VoltageExcitationStartInVolts = 0.0;
            CurrentExcitationEndInAmps = DefaultCurrentRange;
            VoltageExcitationEndInVolts = DefaultVoltageRange;
            CurrentLimitInAmps = 0.1;
            ExcitationAutoRange = true;
            MinimumSnr = DefaultSnrValue;
            MaximumNumberOfSamples = 30;
            UseDefaultSnr = true;
            NumberOfPoints = 5;
            UseReversal = false;
            Nplc = 1.0;
            Spacing = LoopSpacing.LinearSpaced;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Returns the DeviceMetadata entry whose driver type matches the one checked in the
        /// getter, or null when there is none. SelectedInstrument reads the first entry of the same
        /// list, so both properties can refer to one device.
        /// </summary>
        public DeviceInfo HallInstrument
        {
            get => DeviceMetadata.FirstOrDefault(md => md.DriverInfo.Type == typeof(M91FastHallDriver));
            set
            {
                var currentDevice = HallInstrument;
                if (currentDevice != null)
                {
                    // Assigning an equal entry whose Device is already attached changes nothing.
                    // An equal entry without a Device is still removed and replaced by the new
                    // object.
                    if (currentDevice.Equals(value) && currentDevice.Device != null) return;
                    DeviceMetadata.Remove(currentDevice);
                }
                // Null removes the existing entry and returns here, so no validation or change
                // notification follows.
                if (value == null) return;
                DeviceMetadata.Add(value);
                ValidateModel();
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Value written into the generated setup as .Nplc. Like the other serialized settings, the
        /// setter revalidates and flags the time estimate only when SetProperty reports a change,
        /// so assigning the same value again does nothing further.
        /// </summary>
        [DataMember]
        public double Nplc
        {
            get => nplc;
            set { if (SetProperty(ref nplc, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        /// <summary>
        /// Together with UseSourceCurrent this picks the mode through IsInStandardResistanceMode.
        /// Current is sourced only when UseSourceCurrent is true and this is false; every other
        /// combination sources voltage.
        /// </summary>
        [DataMember]
        public bool UseSourceVoltage
        {
            get => useSourceVoltage;
            set { if (SetProperty(ref useSourceVoltage, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        [DataMember]
        public bool UseSourceCurrent
        {
            get => useSourceCurrent;
            set { if (SetProperty(ref useSourceCurrent, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        public override bool IsSingleRowMeasurement => true;

        /// <summary>
        /// Treats the first DeviceMetadata entry as the instrument. Setting it clears every entry,
        /// including one set through HallInstrument, then adds the value if it is not null. Unlike
        /// HallInstrument, it raises no property change. The report headers read this to mark
        /// simulated devices.
        /// </summary>
        public DeviceInfo SelectedInstrument
        {
            get => DeviceMetadata.FirstOrDefault();
            set
            {
                DeviceMetadata.Clear();
                if (value != null)
                    DeviceMetadata.Add(value);
                ValidateModel();
            }
        }

        [DataMember]
        public bool ExcitationAutoRange
        {
            get => excitationAutoRange;
            set { if (SetProperty(ref excitationAutoRange, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        [DataMember]
        public int ExcitationContact1
        {
            get => excitationContact1;
            set { if (SetProperty(ref excitationContact1, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        [DataMember]
        public int ExcitationContact2
        {
            get => excitationContact2;
            set { if (SetProperty(ref excitationContact2, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        [DataMember]
        public int SenseContact1
        {
            get => senseContact1;
            set { if (SetProperty(ref senseContact1, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        [DataMember]
        public int SenseContact2
        {
            get => senseContact2;
            set { if (SetProperty(ref senseContact2, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        /// <summary>
        /// Used as the voltage range in the generated setup unless ExcitationAutoRange substitutes
        /// Auto. It is the measurement range when sourcing current and the excitation measurement
        /// range when sourcing voltage. The summary report also prints it.
        /// </summary>
        [DataMember]
        public double VoltageExcitationRange
        {
            get => voltageExcitationRange;
            set { if (SetProperty(ref voltageExcitationRange, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        /// <summary>
        /// Changing either end of the voltage sweep also notifies VoltageExcitationStepSizeInVolts,
        /// which is computed and has no setter of its own.
        /// </summary>
        [DataMember]
        public double VoltageExcitationStartInVolts
        {
            get => voltageExcitationStartInVolts;
            set
            {
                if (SetProperty(ref voltageExcitationStartInVolts, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                    RaisePropertyChanged(nameof(VoltageExcitationStepSizeInVolts));
                }
            }
        }

        [DataMember]
        public double VoltageExcitationEndInVolts
        {
            get => voltageExcitationEndInVolts;
            set
            {
                if (SetProperty(ref voltageExcitationEndInVolts, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                    RaisePropertyChanged(nameof(VoltageExcitationStepSizeInVolts));
                }
            }
        }

        /// <summary>
        /// Spacing between sweep points, or null when NumberOfPoints is 0. With start 0 V, end 1 V
        /// and 5 points the step is (1 - 0) / 4 = 0.25 V. For one point the divisor is 0, so the
        /// double division gives infinity, or NaN if start equals end. The sign follows end minus
        /// start.
        /// </summary>
        public double? VoltageExcitationStepSizeInVolts => NumberOfPoints != 0
            ? (VoltageExcitationEndInVolts - VoltageExcitationStartInVolts) / (NumberOfPoints - 1)
            : (double?)null;

        [DataMember]
        public double CurrentExcitationRange
        {
            get => currentExcitationRange;
            set { if (SetProperty(ref currentExcitationRange, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        /// <summary>
        /// As with the voltage ends, a change here also notifies the computed current step size.
        /// </summary>
        [DataMember]
        public double CurrentExcitationStartInAmps
        {
            get => currentExcitationStartInAmps;
            set
            {
                if (SetProperty(ref currentExcitationStartInAmps, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                    RaisePropertyChanged(nameof(CurrentExcitationStepSizeInAmps));
                }
            }
        }

        [DataMember]
        public double CurrentExcitationEndInAmps
        {
            get => currentExcitationEndInAmps;
            set
            {
                if (SetProperty(ref currentExcitationEndInAmps, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                    RaisePropertyChanged(nameof(CurrentExcitationStepSizeInAmps));
                }
            }
        }

        /// <summary>
        /// Same formula in amps: the defaults of 0 to 0.01 A over 5 points give 0.01 / 4 = 0.0025
        /// A. BuildNodeCode passes this as the For loop step when current is sourced and spacing is
        /// linear.
        /// </summary>
        public double? CurrentExcitationStepSizeInAmps => NumberOfPoints != 0
            ? (CurrentExcitationEndInAmps - CurrentExcitationStartInAmps) / (NumberOfPoints - 1)
            : (double?)null;

        /// <summary>
        /// Raises change notifications for both step sizes, since both divide by NumberOfPoints -
        /// 1. With log spacing, this count is passed to the generated sweep instead of a step.
        /// </summary>
        [DataMember]
        public int NumberOfPoints
        {
            get => numberOfPoints;
            set
            {
                if (SetProperty(ref numberOfPoints, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                    RaisePropertyChanged(nameof(CurrentExcitationStepSizeInAmps));
                    RaisePropertyChanged(nameof(VoltageExcitationStepSizeInVolts));
                }
            }
        }

        /// <summary>
        /// Sent as .ComplianceLimit only when sourcing current. CurrentLimitInAmps takes that role
        /// when sourcing voltage.
        /// </summary>
        [DataMember]
        public double ComplianceVoltageInVolts
        {
            get => complianceVoltageInVolts;
            set { if (SetProperty(ref complianceVoltageInVolts, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        [DataMember]
        public double CurrentLimitInAmps
        {
            get => currentLimitInAmps;
            set { if (SetProperty(ref currentLimitInAmps, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        /// <summary>
        /// Stored in milliseconds but converted to seconds in the generated code, so the default
        /// 2.0 ms becomes 0.002.
        /// </summary>
        [DataMember]
        public double BlankingTimeInMilliseconds
        {
            get => blankingTimeInMilliseconds;
            set { if (SetProperty(ref blankingTimeInMilliseconds, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        /// <summary>
        /// Emitted as .MinimumResistanceSnr unless TurnOffSnr replaces it with infinity.
        /// </summary>
        [DataMember]
        public double MinimumSnr
        {
            get => minimumSnr;
            set { if (SetProperty(ref minimumSnr, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        [DataMember]
        public int MaximumNumberOfSamples
        {
            get => maximumNumberOfSamples;
            set { if (SetProperty(ref maximumNumberOfSamples, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        [DataMember]
        public bool TurnOffSnr
        {
            get => turnOffSnr;
            set { if (SetProperty(ref turnOffSnr, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        /// <summary>
        /// Turning this on overwrites MinimumSnr with 30 through its setter, which validates again.
        /// Turning it off leaves the current MinimumSnr untouched.
        /// </summary>
        [DataMember]
        public bool UseDefaultSnr
        {
            get => useDefaultSnr;
            set
            {
                if (SetProperty(ref useDefaultSnr, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                    // MinimumSnr is reset only after this flag is stored, so the validation run by
                    // MinimumSnr's setter already sees the new flag.
                    if (value) MinimumSnr = DefaultSnrValue;
                }
            }
        }

        [DataMember]
        public bool UseCustomMinimumSnrValue
        {
            get => useCustomMinimumSnrValue;
            set { if (SetProperty(ref useCustomMinimumSnrValue, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        /// <summary>
        /// When set, BuildNodeCode emits a second sweep call that runs from end back to start.
        /// </summary>
        [DataMember]
        public bool RoundTrip
        {
            get => roundTrip;
            set { if (SetProperty(ref roundTrip, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        /// <summary>
        /// LinearSpaced makes the generated sweep a For loop with a fixed step. Any other value
        /// uses a ForEach over Script.LoopLogSpacing with a point count and switches the charts' x
        /// axis to log scale.
        /// </summary>
        [DataMember]
        public LoopSpacing Spacing
        {
            get => spacing;
            set { if (SetProperty(ref spacing, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        /// <summary>
        /// Written as .UseExcitationReversal. The C# bool prints as True or False, both valid
        /// literals in the generated code.
        /// </summary>
        [DataMember]
        public bool UseReversal
        {
            get => useReversal;
            set { if (SetProperty(ref useReversal, value)) { ValidateModel(); TimeEstimateDirty = true; } }
        }

        #endregion Properties

        #region Private Properties

        /// <summary>
        /// Script identifier of the instrument object, taken from the first device entry. It falls
        /// back to a fixed name when no device is selected, so generation still produces a script.
        /// </summary>
        private string InstrumentName => DeviceMetadata.FirstOrDefault()?.Name ?? "M91FastHall";
        /// <summary>
        /// Names of generated procedures. The address suffix keeps them unique when several of
        /// these nodes appear in one script.
        /// </summary>
        private string FourWireFunctionName => $"RunFourWire_{ScriptFriendlyAddress}";
        private string ShowRawDataSubName => $"ShowRawDataFourWire_{ScriptFriendlyAddress}";
        private string SummaryReportSubroutineName => $"GenerateSummaryFourWire_{ScriptFriendlyAddress}";
        private string IvMeasurementSubroutineName => $"RunIvMeasurement_{ScriptFriendlyAddress}";
        private string InitSubName => $"InitFourWireIvCurve_{ScriptFriendlyAddress}";

        #endregion Private Properties

        #region Public Methods

        /// <summary>
        /// Starts from a node with constructor defaults, overwrites every setting through
        /// CopyHelper, then validates once more. The final validation reflects all copied
        /// properties together rather than only the state left by the last setter.
        /// </summary>
        public override Node CopyNode()
        {
            var copy = new M91FourWireIvCurveNode();
            CopyHelper(copy);
            copy.ValidateModel();
            return copy;
        }

        /// <summary>
        /// Requires base equality and the same concrete type before comparing this node's settings.
        /// </summary>
        public override bool Equals(Node model)
        {
            if (!base.Equals(model)) return false;
            if (!(model is M91FourWireIvCurveNode m)) return false;
            return Equals(m);
        }

        /// <summary>
        /// Compares every serialized setting plus Name and the device list. Doubles go through
        /// MathHelper.AreEqual instead of the == operator.
        /// </summary>
        public bool Equals(M91FourWireIvCurveNode other)
        {
            if (other is null) return false;
            return other.ExcitationAutoRange == ExcitationAutoRange &&
                   other.ExcitationContact1 == ExcitationContact1 &&
                   other.ExcitationContact2 == ExcitationContact2 &&
                   other.SenseContact1 == SenseContact1 &&
                   other.SenseContact2 == SenseContact2 &&
                   MathHelper.AreEqual(other.VoltageExcitationStartInVolts, VoltageExcitationStartInVolts) &&
                   MathHelper.AreEqual(other.VoltageExcitationRange, VoltageExcitationRange) &&
                   MathHelper.AreEqual(other.VoltageExcitationEndInVolts, VoltageExcitationEndInVolts) &&
                   MathHelper.AreEqual(other.CurrentExcitationRange, CurrentExcitationRange) &&
                   MathHelper.AreEqual(other.CurrentExcitationStartInAmps, CurrentExcitationStartInAmps) &&
                   MathHelper.AreEqual(other.CurrentExcitationEndInAmps, CurrentExcitationEndInAmps) &&
                   other.NumberOfPoints == NumberOfPoints &&
                   MathHelper.AreEqual(other.ComplianceVoltageInVolts, ComplianceVoltageInVolts) &&
                   MathHelper.AreEqual(other.CurrentLimitInAmps, CurrentLimitInAmps) &&
                   MathHelper.AreEqual(other.BlankingTimeInMilliseconds, BlankingTimeInMilliseconds) &&
                   MathHelper.AreEqual(other.MinimumSnr, MinimumSnr) &&
                   other.UseCustomMinimumSnrValue == UseCustomMinimumSnrValue &&
                   other.MaximumNumberOfSamples == MaximumNumberOfSamples &&
                   other.TurnOffSnr == TurnOffSnr &&
                   other.UseDefaultSnr == UseDefaultSnr &&
                   other.Name == Name &&
                   other.RoundTrip == RoundTrip &&
                   other.UseSourceVoltage == UseSourceVoltage &&
                   other.UseSourceCurrent == UseSourceCurrent &&
                   other.Spacing == Spacing &&
                   other.UseReversal == UseReversal &&
                   MathHelper.AreEqual(Nplc, other.Nplc) &&
                   other.DeviceMetadata.Equals(DeviceMetadata);
        }

        /// <summary>
        /// Order matters here. The global variables are registered first because the generated
        /// procedures and main code refer to them by name. The procedures go into the shared
        /// subroutine section, and setup goes into StartOfMain. The node's own sweep call is added
        /// to the node code last.
        /// </summary>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // Summary rows, one per sweep point, and sample rows, one per raw sample, go into two
            // separate results objects. These match the two metadata tables built by
            // BuildMeasurementResultsMetadata.
            var summaryMeasurementResults = new VariableInfo(
                GetSummaryResultsVariableName(),
                "MeasurementResults");
            scriptBuilder.GlobalVariables.Add(summaryMeasurementResults);

            var sampleMeasurementResults = new VariableInfo(
                GetSampleResultsVariableName(),
                "MeasurementResults");
            scriptBuilder.GlobalVariables.Add(sampleMeasurementResults);

            // The reports are globals so that the start code can test them for Nothing and each
            // sweep pass can append HTML to them.
            var summaryReport = new VariableInfo($"summaryReport_{ScriptFriendlyAddress}", "Report");
            scriptBuilder.GlobalVariables.Add(summaryReport);

            var rawDataReport = new VariableInfo($"rawDataReport_{ScriptFriendlyAddress}", "Report");
            scriptBuilder.GlobalVariables.Add(rawDataReport);

            // Generate subroutines.
            scriptBuilder.Subroutines.Append(new VbCodeBuilder(scriptBuilder.CurrentIndent)
            .AppendCodeBlock(globalScope =>
            {
                // Emission order: init subroutine, raw data function, summary report function,
                // sweep subroutine, then the single-measurement function that the sweep calls.
                // Blank lines separate them.
                globalScope.AppendLine();
                // The IsInJoin result decides whether the init subroutine declares the result
                // tables or only sets the running step.
                GenerateInitSubroutine(scriptBuilder, globalScope, summaryMeasurementResults, sampleMeasurementResults, IsInJoin(scriptBuilder));
                globalScope.AppendLine();
                GenerateShowRawDataFunction(globalScope, scriptBuilder.Loops);
                globalScope.AppendLine();
                GenerateSummaryReportSubroutine(globalScope, scriptBuilder.Loops);
                globalScope.AppendLine();
                GenerateIvCurveSubroutine(globalScope, scriptBuilder.Loops, sampleMeasurementResults, summaryMeasurementResults, summaryReport, rawDataReport);
                globalScope.AppendLine();
                GenerateRunFourWireFunction(globalScope);
            }));

            var startCode = new VbCodeBuilder(scriptBuilder.CurrentIndent);
            // Main first runs the init subroutine, which creates the results objects. It then
            // sends *RST, the IEEE 488.2 reset command, to the instrument before the reports,
            // table and charts are set up.
            startCode.SubroutineCall(InitSubName)
                .SubroutineCall($"{InstrumentName}.Write", "\"*RST\"")
                .AppendLine();
            GenerateSummaryReportInitialization(startCode, summaryReport);
            startCode.AppendLine();
            GenerateRawDataReportInitialization(startCode, rawDataReport);
            startCode.AppendLine();

            // Table for summary results
            AddTable(startCode, summaryMeasurementResults, $"fourWireIvSummaryResultsTable_{ScriptFriendlyAddress}", $"fourWireIvSummaryTab_{ScriptFriendlyAddress}", "Four Wire Results");
            startCode.AppendLine();
            // AddCharts returns the chart series variables, not the charts; they are used below
            // for the loop increments.
            var chartInfos = AddCharts(startCode, summaryMeasurementResults);
            startCode.AppendLine();

            scriptBuilder.StartOfMain.Append(startCode);

            BuildNodeCode(scriptBuilder, summaryMeasurementResults, sampleMeasurementResults, summaryReport, rawDataReport);

            // Inside an enclosing loop, an Increment call for each series is appended to that
            // loop's code. Outside a loop, nothing is added.
            if (scriptBuilder.CurrentLoop != null)
            {
                foreach (var chartInfo in chartInfos)
                    scriptBuilder.CurrentLoop.LoopCode.AppendLine($"{chartInfo.Name}.Increment()");
            }
        }

        /// <summary>
        /// Adds two metadata entries under this node's address, the summary table first and then
        /// the sample table. GenerateInitSubroutine relies on that order. Columns come from
        /// reflection over the two result types.
        /// </summary>
        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            var tableName = $"Four-Wire IV Curve {CurrentAddress} Summary Results";
            var columns = BuildColumnInfoList(typeof(FourWireMeasurementResult));
            var summaryResultsMdata = this.GetMeasurementResultsMetadata(
                ScriptFriendlyAddress,
                tableName,
                GetSummaryResultsVariableName(),
                metadataBuilder.Loops,
                columns.ToArray());
            metadataBuilder.AddMetadata(summaryResultsMdata);

            tableName = $"Four-Wire IV Curve {CurrentAddress} Sample Results";
            columns = BuildColumnInfoList(typeof(FourWireMeasurementSample));
            var sampleResultsMdata = this.GetMeasurementResultsMetadata(
                ScriptFriendlyAddress,
                tableName,
                GetSampleResultsVariableName(),
                metadataBuilder.Loops,
                columns.ToArray());
            metadataBuilder.AddMetadata(sampleResultsMdata);
        }

        /// <summary>
        /// DataMember sits on properties, so setters run during deserialization before
        /// OnDeserialized recreates the validator. A null validator then yields an empty
        /// ValidationResult, which reports valid, instead of throwing.
        /// </summary>
        protected override ValidationResult Validate()
        {
            return validator?.Validate(this) ?? new ValidationResult();
        }

        /// <summary>
        /// Rejects other node types with ArgumentException, copies base state, then assigns each
        /// setting through its setter. A fresh copy starts with UseDefaultSnr true, so the
        /// assignment here can only switch it to false. It therefore never resets the MinimumSnr
        /// copied just before it.
        /// </summary>
        protected override void CopyHelper(Node copy)
        {
            if (!(copy is M91FourWireIvCurveNode copyModel))
                throw new ArgumentException("Node must be a M91FourWireIvCurveNode");

            base.CopyHelper(copy);

            copyModel.ExcitationAutoRange = ExcitationAutoRange;
            copyModel.ExcitationContact1 = ExcitationContact1;
            copyModel.ExcitationContact2 = ExcitationContact2;
            copyModel.SenseContact1 = SenseContact1;
            copyModel.SenseContact2 = SenseContact2;
            copyModel.VoltageExcitationRange = VoltageExcitationRange;
            copyModel.VoltageExcitationStartInVolts = VoltageExcitationStartInVolts;
            copyModel.VoltageExcitationEndInVolts = VoltageExcitationEndInVolts;
            copyModel.CurrentExcitationRange = CurrentExcitationRange;
            copyModel.CurrentExcitationStartInAmps = CurrentExcitationStartInAmps;
            copyModel.CurrentExcitationEndInAmps = CurrentExcitationEndInAmps;
            copyModel.NumberOfPoints = NumberOfPoints;
            copyModel.ComplianceVoltageInVolts = ComplianceVoltageInVolts;
            copyModel.CurrentLimitInAmps = CurrentLimitInAmps;
            copyModel.BlankingTimeInMilliseconds = BlankingTimeInMilliseconds;
            copyModel.MinimumSnr = MinimumSnr;
            copyModel.MaximumNumberOfSamples = MaximumNumberOfSamples;
            copyModel.TurnOffSnr = TurnOffSnr;
            copyModel.UseDefaultSnr = UseDefaultSnr;
            copyModel.UseCustomMinimumSnrValue = UseCustomMinimumSnrValue;
            copyModel.RoundTrip = RoundTrip;
            copyModel.UseSourceVoltage = UseSourceVoltage;
            copyModel.UseSourceCurrent = UseSourceCurrent;
            copyModel.Spacing = Spacing;
            copyModel.UseReversal = UseReversal;
            copyModel.Nplc = Nplc;
            // Appends the source's device entries to the copy's list rather than replacing the
            // list.
            copy.DeviceMetadata.AddRange(DeviceMetadata);
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Emits the creation of a results object with the given table name, then one declaration
        /// per column built by ColumnInfo.BuildColumn at the current indent level.
        /// </summary>
        protected void DeclareMeasurementResult(VbCodeBuilder codeBuilder, string mrVariableName, string mrTableName, IEnumerable<ColumnInfo> columns)
        {
            codeBuilder.AppendCode($"{mrVariableName} = Script.CreateMeasurementResults(\"{mrTableName}\")");
            foreach (var column in columns)
            {
                var columnName = column.Name;
                // Columns whose name starts with an underscore get no declaration in the generated
                // code.
                if (!columnName.StartsWith("_"))
                {
                    var declaration = column.BuildColumn(mrVariableName, (int)codeBuilder.IndentLevel);
                    codeBuilder.Append(declaration);
                }
            }
        }

        #endregion Protected Methods

        #region Private Methods

        private string GetSummaryResultsVariableName() => $"fourWireIvCurveSummaryResults_{ScriptFriendlyAddress}";

        private string GetSampleResultsVariableName() => $"fourWireIvCurveSampleResults_{ScriptFriendlyAddress}";

        /// <summary>
        /// Receives the script builder as its metadata builder, so BuildMeasurementResultsMetadata
        /// adds both tables to that same builder. When isInJoin is true, the generated subroutine
        /// only sets the running step and declares no tables.
        /// </summary>
        private void GenerateInitSubroutine(IMeasurementResultsMetadataBuilder metadataBuilder,
            VbCodeBuilder codeBuilder,
            VariableInfo globalMeasurementResults,
            VariableInfo sampleMeasurementResults,
            bool isInJoin)
        {
            codeBuilder.SubroutineDeclaration(InitSubName, insideSubroutine => {
                insideSubroutine.SubroutineCall("Script.SetRunningStep", $"\"{CurrentAddress}\"");
                if (!isInJoin)
                {
                    BuildMeasurementResultsMetadata(metadataBuilder);

                    // Filters by address because the builder holds entries for every node. First
                    // is the summary table and Last is the sample table, following the order in
                    // which BuildMeasurementResultsMetadata adds them. First throws if no entry
                    // matched.
                    var metadataCollection = metadataBuilder.MeasurementResultsMetadata.Where(m => m.Address == ScriptFriendlyAddress).ToList();
                    var iv = metadataCollection.First();
                    var summary = metadataCollection.Last();

                    DeclareMeasurementResult(insideSubroutine, globalMeasurementResults.Name, iv.Name, iv.Columns);
                    DeclareMeasurementResult(
                        insideSubroutine,
                        sampleMeasurementResults.Name,
                        summary.Name,
                        summary.Columns);
                }
            });
        }

        /// <summary>
        /// Builds one column per public property whose type is in the System namespace, so
        /// properties of collection or custom types are left out. Names starting with VoltageY are
        /// skipped.
        /// </summary>
        private IEnumerable<ColumnInfo> BuildColumnInfoList(Type type)
        {
            var columnInfos = new List<ColumnInfo>();
            var propInfos = type.GetProperties();
            foreach (var prop in propInfos)
            {
                if (prop.PropertyType.Namespace != "System" || prop.Name.StartsWith("VoltageY"))
                    continue;
                DataType dt;
                var dataTypeName = prop.Name;
                // Unit suffixes take precedence over the property type: CurrentAverageInAmps maps
                // to CurrentValue, names ending in InVolts to VoltageValue, and InOhms to
                // ResistanceValue. Otherwise the property type's name, such as Double, must name a
                // DataType member, or Enum.Parse throws ArgumentException.
                if (dataTypeName.EndsWith("InAmps"))
                    dt = DataType.CurrentValue;
                else if (dataTypeName.EndsWith("InVolts"))
                    dt = DataType.VoltageValue;
                else if (dataTypeName.EndsWith("InOhms"))
                    dt = DataType.ResistanceValue;
                else
                    dt = (DataType)Enum.Parse(typeof(DataType), prop.PropertyType.Name);

                columnInfos.Add(new ColumnInfo(Id, prop.Name, dt, prop.Name));
            }
            return columnInfos;
        }

        /// <summary>
        /// Emits one AddRow call with the loop-variable arguments first and then the result's
        /// property values. It filters properties as BuildColumnInfoList does, so the values follow
        /// the same properties as the declared columns.
        /// </summary>
        private void AssembleSummaryAddRowCall(VbCodeBuilder nodeBlock, IReadOnlyCollection<LoopInfo> loops, VariableInfo measurementResultsInfo, VariableInfo fourWireResultInfo)
        {
            var properties = typeof(FourWireMeasurementResult).GetProperties();
            var columnValues = properties.Where(p => p.PropertyType.Namespace == "System" && !p.Name.StartsWith("VoltageY")).Select(p => $"{fourWireResultInfo.Name}.{p.Name}");
            nodeBlock.SubroutineCall($"{measurementResultsInfo.Name}.AddRow",
                loops.BuildArgumentListFromLoopInfo().Concat(columnValues).ToArray());
        }

        /// <summary>
        /// Emits a ForEach over the result's sample collection so that each raw sample becomes one
        /// row. Each row is prefixed with the same loop arguments as the summary row.
        /// </summary>
        private void AssembleSampleAddRowsCall(VbCodeBuilder nodeBlock, IReadOnlyCollection<LoopInfo> loops, VariableInfo measurementResults, VariableInfo fourWireResult)
        {
            var sampleInfo = new VariableInfo("sample", nameof(FourWireMeasurementSample));
            var enumForEachCollection = $"{fourWireResult.Name}.FourWireMeasurementSamples";
            nodeBlock.ForEachLoop(
                sampleInfo,
                enumForEachCollection,
                forEachBlock =>
                {
                    var properties = typeof(FourWireMeasurementSample).GetProperties();
                    var columnValues = properties.Where(p => p.PropertyType.Namespace == "System" && !p.Name.StartsWith("VoltageY")).Select(p => $"{sampleInfo.Name}.{p.Name}");
                    forEachBlock.SubroutineCall($"{measurementResults.Name}.AddRow",
                        loops.BuildArgumentListFromLoopInfo()
                             .Concat(columnValues)
                             .ToArray());
                });
        }

        /// <summary>
        /// Emits the node's call into the sequence with the loop arguments, the four global names,
        /// then start, end, and either the step (linear) or the point count (log). The defaults
        /// give 0, 0.01 and 0.0025. NumberOfPoints must be non-zero in either mode, because .Value
        /// on a null step size throws InvalidOperationException.
        /// </summary>
        private void BuildNodeCode(IScriptBuilder scriptBuilder,
           VariableInfo summaryMeasurementResults,
           VariableInfo sampleMeasurementResults,
           VariableInfo summaryReport,
           VariableInfo rawDataReport)
        {
            var nodeBlock = new VbCodeBuilder(scriptBuilder.CurrentIndent)
                .AppendCode($"Script.SetRunningStep(\"{CurrentAddress}\")")
                .AppendLine();

            // Values are formatted with the invariant culture so the script always gets '.' as the
            // decimal separator, for example 0.0025 and never 0,0025.
            var stepSize = (IsInStandardResistanceMode() ? CurrentExcitationStepSizeInAmps.Value : VoltageExcitationStepSizeInVolts.Value).ToString(CultureInfo.InvariantCulture);
            var start = (IsInStandardResistanceMode() ? CurrentExcitationStartInAmps : VoltageExcitationStartInVolts).ToString(CultureInfo.InvariantCulture);
            var end = (IsInStandardResistanceMode() ? CurrentExcitationEndInAmps : VoltageExcitationEndInVolts).ToString(CultureInfo.InvariantCulture);
            var numberOfPoints = NumberOfPoints.ToString(CultureInfo.InvariantCulture);
            var args = ScriptHelpers.BuildArgumentListFromLoopInfo(scriptBuilder.Loops).Concat(new List<string>
                {summaryMeasurementResults.Name, sampleMeasurementResults.Name, summaryReport.Name, rawDataReport.Name}).ToList();
            nodeBlock.SubroutineCall(
                IvMeasurementSubroutineName,
                args.Concat(new List<string> { start, end, Spacing == LoopSpacing.LinearSpaced ? stepSize : numberOfPoints }).ToArray());
            // The return leg swaps start and end and prefixes '-' to the step. So 0 to 0.01 with
            // step 0.0025 is followed by 0.01 to 0 with step -0.0025. Log spacing passes the same
            // point count for both legs.
            if (RoundTrip)
            {
                nodeBlock.SubroutineCall(
                    IvMeasurementSubroutineName,
                    args.Concat(new List<string> { end, start, Spacing == LoopSpacing.LinearSpaced ? "-" + stepSize : numberOfPoints }).ToArray());
            }

            scriptBuilder.NodeCode.Append(nodeBlock);
        }

        /// <summary>
        /// Declares the sweep subroutine. Its parameters mirror BuildNodeCode's argument order:
        /// loop names, summary results, sample results, both reports, start, end, and then stepSize
        /// or numPoints depending on Spacing. Both branches run the same body for each excitation
        /// value: measure, add sample rows, add the summary row, then append raw data and summary
        /// HTML.
        /// </summary>
        private void GenerateIvCurveSubroutine(
            VbCodeBuilder globalScope,
            IReadOnlyCollection<LoopInfo> loops,
            VariableInfo sampleMeasurementResults,
            VariableInfo summaryMeasurementResults,
            VariableInfo summaryReport,
            VariableInfo rawDataReport)
        {
            var excitationInfo = new VariableInfo("excitation", nameof(Double));
            var startInfo = new VariableInfo("startExcitation", nameof(Double));
            var endInfo = new VariableInfo("endExcitation", nameof(Double));
            var stepSizeInfo = new VariableInfo("stepSize", nameof(Double));
            var numPointsInfo = new VariableInfo("numPoints", "Integer");
            var parameterList = ScriptHelpers.BuildParameterListFromLoopNames(loops).Concat(new List<IVariableInfo>
                {summaryMeasurementResults, sampleMeasurementResults, summaryReport, rawDataReport, startInfo, endInfo, Spacing == LoopSpacing.LinearSpaced ? stepSizeInfo : numPointsInfo}).ToArray();

            globalScope.SubroutineDeclaration(IvMeasurementSubroutineName, parameterList, subroutineBlock =>
            {
                // Linear spacing uses a For loop from start to end by stepSize; with the defaults
                // the values are 0, 0.0025, 0.005, 0.0075 and 0.01.
                if (Spacing == LoopSpacing.LinearSpaced)
                {
                    subroutineBlock.ForLoop(excitationInfo, startInfo.Name, endInfo.Name, stepSizeInfo.Name, loopBodyBlock =>
                    {

                        var fourWireResultInfo = new VariableInfo($"fourWireIvCurveResult_{ScriptFriendlyAddress}", nameof(FourWireMeasurementResult));
                        // Each pass calls the generated single-measurement function with the
                        // current excitation value and keeps its result for the rows and the
                        // summary report.
                        loopBodyBlock.FunctionCall(fourWireResultInfo, FourWireFunctionName, excitationInfo.Name);
                        loopBodyBlock.AppendLine();
                        AssembleSampleAddRowsCall(loopBodyBlock, loops, sampleMeasurementResults, fourWireResultInfo);
                        loopBodyBlock.AppendLine();
                        AssembleSummaryAddRowCall(loopBodyBlock, loops, summaryMeasurementResults, fourWireResultInfo);
                        var rawDataSubCall = loops.AssembleSubCall(ShowRawDataSubName);
                        loopBodyBlock.AppendCode($"{rawDataReport.Name}.AppendText({rawDataSubCall})");
                        // The summary function also receives the result and the excitation so it
                        // can print them. The raw data function takes only the loop arguments.
                        var summaryReportSubCall = loops.AssembleSubCall(SummaryReportSubroutineName, fourWireResultInfo, excitationInfo);
                        loopBodyBlock.AppendCode($"{summaryReport.Name}.AppendText({summaryReportSubCall})");
                    });
                }

                else
                {
                    // Any other spacing iterates over the values returned by
                    // Script.LoopLogSpacing(start, end, numPoints).
                    var subFuncToCall = "Script.LoopLogSpacing";
                    subroutineBlock.ForEachLoop(excitationInfo, VbCodeBuilder.FunctionCall(subFuncToCall, startInfo.Name, endInfo.Name, numPointsInfo.Name), loopBodyBlock =>
                    {

                        var fourWireResultInfo = new VariableInfo($"fourWireIvCurveResult_{ScriptFriendlyAddress}", nameof(FourWireMeasurementResult));
                        loopBodyBlock.FunctionCall(fourWireResultInfo, FourWireFunctionName, excitationInfo.Name);
                        loopBodyBlock.AppendLine();
                        AssembleSampleAddRowsCall(loopBodyBlock, loops, sampleMeasurementResults, fourWireResultInfo);
                        loopBodyBlock.AppendLine();
                        AssembleSummaryAddRowCall(loopBodyBlock, loops, summaryMeasurementResults, fourWireResultInfo);
                        var rawDataSubCall = loops.AssembleSubCall(ShowRawDataSubName);
                        loopBodyBlock.AppendCode($"{rawDataReport.Name}.AppendText({rawDataSubCall})");
                        var summaryReportSubCall = loops.AssembleSubCall(SummaryReportSubroutineName, fourWireResultInfo, excitationInfo);
                        loopBodyBlock.AppendCode($"{summaryReport.Name}.AppendText({summaryReportSubCall})");
                    });
                }
            });

        }

        /// <summary>
        /// Declares two charts over the summary results, side by side in a Charts tab of one row
        /// and two columns. When sourcing current, the first plots average voltage against average
        /// current; when sourcing voltage, the axes swap. The second always plots average
        /// resistance against the sourced quantity. Returns the two series.
        /// </summary>
        private List<VariableInfo> AddCharts(VbCodeBuilder mainNodeBlock, VariableInfo measurementResultsInfo)
        {
            var sourceVsMeasureChart = new VariableInfo($"sourceVsMeasureChart_{ScriptFriendlyAddress}", "Chart");
            var sourceVsResistanceChart = new VariableInfo($"sourceVsResistanceChart_{ScriptFriendlyAddress}", "Chart");
            var sourceName = IsInStandardResistanceMode() ? "Current" : "Voltage";
            var measureName = IsInStandardResistanceMode() ? "Voltage" : "Current";
            var sourceColumn = IsInStandardResistanceMode() ? "CurrentAverageInAmps" : "VoltageAverageInVolts";
            var measureColumn = IsInStandardResistanceMode() ? "VoltageAverageInVolts" : "CurrentAverageInAmps";
            var sourceAxisEnum = $"{nameof(DataType)}.{(IsInStandardResistanceMode() ? DataType.CurrentValue : DataType.VoltageValue)}";
            var measureAxisEnum = $"{nameof(DataType)}.{(IsInStandardResistanceMode() ? DataType.VoltageValue : DataType.CurrentValue)}";
            // The x axis holds the swept quantity and is log scaled whenever spacing is not
            // linear. Both y axes stay linear.
            var xAxisScale = Spacing == LoopSpacing.LinearSpaced ? XAxisScale.Linear : XAxisScale.Log;
            var xAxisEnum = $"{nameof(XAxisScale)}.{xAxisScale}";
            var yAxisEnum = $"{nameof(YAxisScale)}.{YAxisScale.Linear}";

            var sourceVsMeasureSeries = new VariableInfo($"sourceVsMeasureSeries_{ScriptFriendlyAddress}", "ChartSeries");
            // The chart variable is declared without New and then assigned from
            // Script.CreateChart. The AddSeries call spans several lines: results object, series
            // title, x axis, x column, y axis and y column.
            mainNodeBlock
                .AppendCode(sourceVsMeasureChart.BuildCode(declareAsNew: false))
                .AppendCode($"{sourceVsMeasureChart.Name} = Script.CreateChart()")
                .AppendCode($"Dim {sourceVsMeasureSeries.Name} = {sourceVsMeasureChart.Name}.AddSeries(")
                .Indent()
                .AppendCode($"{measurementResultsInfo.Name},")
                .AppendCode($"\"{sourceName} vs. {measureName}\",")
                .AppendCode($"{sourceVsMeasureChart.Name}.AddXAxis(\"Average {sourceName}\", {sourceAxisEnum}, {xAxisEnum}),")
                .AppendCode($"\"{sourceColumn}\",")
                .AppendCode($"{sourceVsMeasureChart.Name}.AddYAxis(\"Average {measureName}\", {measureAxisEnum}, {yAxisEnum}),")
                .AppendCode($"\"{measureColumn}\")")
                .UnIndent()
                .AppendLine();

            var resName = "Resistance";
            var resColumn = "ResistanceAverageInOhms";
            var resAxisEnum = $"{nameof(DataType)}.{DataType.ResistanceValue}";
            var resYAxisEnum = $"{nameof(YAxisScale)}.{YAxisScale.Linear}";

            var sourceVsResistanceSeries = new VariableInfo($"sourceVsResistanceSeries_{ScriptFriendlyAddress}", "ChartSeries");
            mainNodeBlock
                .AppendCode(sourceVsResistanceChart.BuildCode(declareAsNew: false))
                .AppendCode($"{sourceVsResistanceChart.Name} = Script.CreateChart()")
                .AppendCode($"Dim {sourceVsResistanceSeries.Name} = {sourceVsResistanceChart.Name}.AddSeries(")
                .Indent()
                .AppendCode($"{measurementResultsInfo.Name},")
                .AppendCode($"\"{sourceName} vs. {resName}\",")
                .AppendCode($"{sourceVsResistanceChart.Name}.AddXAxis(\"Average {sourceName}\", {sourceAxisEnum}, {xAxisEnum}),")
                .AppendCode($"\"{sourceColumn}\",")
                .AppendCode($"{sourceVsResistanceChart.Name}.AddYAxis(\"Average {resName}\", {resAxisEnum}, {resYAxisEnum}),")
                .AppendCode($"\"{resColumn}\")")
                .UnIndent()
                .AppendLine();

            var resultsTab = new VariableInfo($"fourWireIvChartTab_{ScriptFriendlyAddress}", "ResultsTab");
            mainNodeBlock
                .AppendCode(resultsTab.BuildCode(declareAsNew: false))
                .AppendCode($"{resultsTab.Name} = Script.CreateResultsTab(\"Charts\", 1, 2)")
                .AppendCode($"{resultsTab.Name}.Add({sourceVsMeasureChart.Name}, 0, 0)")
                .AppendCode($"{resultsTab.Name}.Add({sourceVsResistanceChart.Name}, 0, 1)")
                .AppendCode($"{resultsTab.Name}.Show()");

            return new List<VariableInfo> { sourceVsMeasureSeries, sourceVsResistanceSeries };
        }

        /// <summary>
        /// Declares a table bound to the given results object and shows it alone in a one-by-one
        /// results tab with the given caption. BuildScript uses it only for the summary results.
        /// </summary>
        private void AddTable(VbCodeBuilder mainNodeBlock, VariableInfo measurementResults, string tableVarName, string tabVarName, string tabCaption)
        {
            var summaryResultsTable = new VariableInfo(tableVarName, "Table");
            mainNodeBlock
                .AppendCode(summaryResultsTable.BuildCode(declareAsNew: false));
            mainNodeBlock
                .AppendCode($"{summaryResultsTable.Name} = Script.CreateTable({measurementResults.Name})");

            var resultsTab = new VariableInfo(tabVarName, "ResultsTab");
            mainNodeBlock
                .AppendCode($"Dim {resultsTab.Name} As {resultsTab.Type} = Script.CreateResultsTab(\"{tabCaption}\", 1, 1)");
            mainNodeBlock
                .AppendCode($"{resultsTab.Name}.Add({summaryResultsTable.Name})");
            mainNodeBlock
                .AppendCode($"{resultsTab.Name}.Show()");
        }

        /// <summary>
        /// Declares the function that takes an excitation value and returns the instrument's
        /// MeasureFourWire result. The node's settings are written into the body as literals at
        /// build time; only the excitation varies from call to call.
        /// </summary>
        private void GenerateRunFourWireFunction(VbCodeBuilder globalScope)
        {
            var resultInfo = new VariableInfo("result", nameof(FourWireMeasurementResult));
            var excitationInfo = new VariableInfo("excitation", nameof(Double));

            globalScope.FunctionDeclaration(FourWireFunctionName, new List<IVariableInfo> { excitationInfo }, resultInfo.Type,
            functionBlock => {
                var setupInfo = new VariableInfo("setup", "FourWireMeasurementSetup");
                functionBlock.AppendCode(setupInfo.BuildCode());
                functionBlock.AppendCode($"{setupInfo.Name} = {setupInfo.Type}.Create");
                functionBlock.WithStatement(setupInfo, withBlock =>
                {
                    // Contact numbers come straight from the node; the defaults give
                    // ContactPair.Create(1, 2) for excitation and ContactPair.Create(4, 3) for
                    // sense.
                    withBlock.AppendCode($".ContactPairExcitation = ContactPair.Create({ExcitationContact1}, {ExcitationContact2})")
                             .AppendCode($".ContactPairSense = ContactPair.Create({SenseContact1}, {SenseContact2})");

                    var excitationCmRange = CurrentExcitationRange.ToString(CultureInfo.InvariantCulture);
                    var excitationVmRange = VoltageExcitationRange.ToString(CultureInfo.InvariantCulture);

                    // Auto range replaces both range literals with SpecialDouble.Auto, which then
                    // appears as the argument of SpecialDouble.Create below.
                    if (ExcitationAutoRange)
                    {
                        var autoDoubleEnum = "SpecialDouble.Auto";
                        excitationVmRange = excitationCmRange = autoDoubleEnum;
                    }

                    // In current mode, the compliance limit is the voltage limit, the measured
                    // range is the voltage range, and the excitation's own range is the current
                    // range. The voltage branch mirrors this, using the current limit and the two
                    // ranges swapped.
                    if (IsInStandardResistanceMode())
                    {
                        withBlock
                            .AppendCode($".ExcitationType = ExcitationType.Current")
                            .AppendCode(Invariant($".ComplianceLimit = {ComplianceVoltageInVolts}"))
                            .AppendCode(Invariant($".ExcitationValue = {excitationInfo.Name}"))
                            .AppendCode(Invariant($".MeasurementRange = SpecialDouble.Create({excitationVmRange})"))
                            .AppendCode(Invariant($".ExcitationMeasurementRange = SpecialDouble.Create({excitationCmRange})"));
                    }
                    else
                    {
                        withBlock
                            .AppendCode($".ExcitationType = ExcitationType.Voltage")
                            .AppendCode(Invariant($".ComplianceLimit = {CurrentLimitInAmps}"))
                            .AppendCode(Invariant($".ExcitationValue = {excitationInfo.Name}"))
                            .AppendCode(Invariant($".MeasurementRange = SpecialDouble.Create({excitationCmRange})"))
                            .AppendCode(Invariant($".ExcitationMeasurementRange = SpecialDouble.Create({excitationVmRange})"));
                    }

                    // Invariant formatting keeps '.' decimals, so the default 2 ms blanking
                    // becomes SpecialDouble.Create(0.002) on any culture. ExcitationRange is Auto
                    // regardless of ExcitationAutoRange.
                    withBlock.AppendCode(Invariant($".BlankingTimeInSeconds = SpecialDouble.Create({BlankingTimeInMilliseconds / 1000.0})"))
                             .AppendCode(".ExcitationRange = SpecialDouble.Auto")
                             .AppendCode(Invariant($".MaximumNumberOfSamples = SpecialInteger.Create({MaximumNumberOfSamples})"))
                             .AppendCode($".UseExcitationReversal = {UseReversal}");

                    withBlock.AppendCode(Invariant($".Nplc = {Nplc}"));

                    // TurnOffSnr sends SpecialDouble.Infinity as the minimum SNR instead of
                    // MinimumSnr.
                    if (TurnOffSnr)
                    {
                        withBlock.AppendCode(".MinimumResistanceSnr = SpecialDouble.Infinity");
                    }
                    else
                    {
                        withBlock.AppendCode(Invariant($".MinimumResistanceSnr = SpecialDouble.Create({MinimumSnr})"));
                    }
                });
                functionBlock.AppendCode(resultInfo.BuildCode());
                // The instrument measures with the filled setup, and its result goes back to the
                // sweep pass that called this function.
                functionBlock.AppendCode($"{resultInfo.Name} = {InstrumentName}.MeasureFourWire({setupInfo.Name})");
                functionBlock.AppendCode($"Return {resultInfo.Name}");
            });
        }

        /// <summary>
        /// Declares a function that returns one HTML fragment per sweep point. The fragment holds a
        /// heading with the run id, the setup values, averages with standard errors, overload and
        /// compliance flags, and timing. Setup values are literals fixed at build time; results are
        /// read from the result parameter at run time.
        /// </summary>
        private void GenerateSummaryReportSubroutine(VbCodeBuilder globalScope, IReadOnlyCollection<LoopInfo> loops)
        {
            var reportContentsInfo = new VariableInfo("reportContents", nameof(String));
            var runInfo = new VariableInfo("runInfo", nameof(String));
            var excitationInfo = new VariableInfo("excitation", nameof(Double));
            var resultParameterInfo = new VariableInfo("result", nameof(FourWireMeasurementResult));
            var paramList = ScriptHelpers.BuildParameterListFromLoopNames(loops).Append(resultParameterInfo).Append(excitationInfo).ToList();
            globalScope.FunctionDeclaration(SummaryReportSubroutineName, paramList, reportContentsInfo.Type,
            functionBlock => {

                var loopId = ScriptHelpers.GetLoopIdentificationString(loops);
                var ampOrVolt = IsInStandardResistanceMode() ? "amp" : "volt";
                var funcToCall = "Script.FormatEngineeringWithFullUnits";

                functionBlock.AppendCode(reportContentsInfo.BuildCode());
                functionBlock.AppendCode(runInfo.BuildCode());
                // The loop identification expression from ScriptHelpers is appended after the
                // literal Run, giving each loop pass its own heading.
                functionBlock.AppendCode($"{runInfo.Name} = \"Run\"{loopId}");
                functionBlock.AppendCode($"{reportContentsInfo.Name} = $\"<h2>Four-wire Results: {{{runInfo.Name}}}</h2>\"");
                functionBlock.AppendCode($"{reportContentsInfo.Name} &= \"<br/><strong>Four-wire Setup</strong> <br/><br/>\"");
                // Doubled braces become literal braces in the generated interpolated string. A
                // triple brace around a C# value, as in {{{ExcitationContact1}}}, yields an
                // interpolation hole holding that value as a constant, for example {1}.
                // PadRight(30) aligns the labels.
                functionBlock.AppendCode($"{reportContentsInfo.Name} &= $\"     {{\"Excitation Contact Pair\".{nameof(string.PadRight)}(30)}} {{{ExcitationContact1}}}, {{{ExcitationContact2}}}<br/>\"");
                functionBlock.AppendCode($"{reportContentsInfo.Name} &= $\"     {{\"Sense Contact Pair\".{nameof(string.PadRight)}(30)}} {{{SenseContact1}}}, {{{SenseContact2}}}<br/>\"");
                // The unit label switches between amp and volt with the source mode, and 0.001 is
                // passed as the formatter's second argument.
                functionBlock.AppendCode(Invariant($"{reportContentsInfo.Name} &= $\"     {{\"Excitation Source Current\".{nameof(string.PadRight)}(30)}} {{{funcToCall}({excitationInfo.Name}, 0.001, \"{ampOrVolt}\").{nameof(string.PadRight)}(15)}}<br/>\""));
                functionBlock.AppendCode(Invariant($"{reportContentsInfo.Name} &= $\"     {{\"Blanking Time\".{nameof(string.PadRight)}(30)}} {{{funcToCall}({BlankingTimeInMilliseconds / 1000.0}, 0.001, \"sec\").{nameof(string.PadRight)}(15)}}<br/>\""));
                functionBlock.AppendCode($"{reportContentsInfo.Name} &= $\"     {{\"Maximum Number of Samples\".{nameof(string.PadRight)}(30)}} {{\"{MaximumNumberOfSamples}\".PadRight(15)}}<br/>\"");
                functionBlock.AppendCode($"{reportContentsInfo.Name} &= $\"     {{\"Number of Samples\".PadRight(30)}} {{{resultParameterInfo.Name}.FourWireMeasurementSamples.Count.ToString.PadRight(15)}}<br/>\"");
                // Only the label differs: (default) is added when UseDefaultSnr is set. The
                // printed value is MinimumSnr either way.
                if (UseDefaultSnr)
                    functionBlock.AppendCode(Invariant($"{reportContentsInfo.Name} &= $\"     {{\"Minimum SNR (default)\".{nameof(string.PadRight)}(30)}} {{\"{MinimumSnr}\".PadRight(15)}}<br/>\""));
                else
                    functionBlock.AppendCode(Invariant($"{reportContentsInfo.Name} &= $\"     {{\"Minimum SNR\".{nameof(string.PadRight)}(30)}} {{\"{MinimumSnr}\".PadRight(15)}}<br/>\""));

                functionBlock.AppendCode($"{reportContentsInfo.Name} &= $\"     {{\"Use excitation reversal\".{nameof(string.PadRight)}(30)}} {{{UseReversal}}}<br/>\"");
                functionBlock.AppendCode(Invariant($"{reportContentsInfo.Name} &= $\"     {{\"Voltage Measurement Range\".{nameof(string.PadRight)}(30)}} {{{funcToCall}({VoltageExcitationRange}, 0.001, \"volt\").{nameof(string.PadRight)}(15)}}<br/>\""));
                functionBlock.AppendCode(Invariant($"{reportContentsInfo.Name} &= $\"     {{\"Current Measurement Range\".{nameof(string.PadRight)}(30)}} {{{funcToCall}({CurrentExcitationRange}, 0.001, \"amp\").{nameof(string.PadRight)}(15)}}<br/>\""));

                functionBlock.AppendCode($"{reportContentsInfo.Name} &= \"<br/><strong>Four-wire Results</strong> <br/><br/>\"");

                var resistanceRelativeErrorInfo = new VariableInfo("resistanceRelativeError", nameof(Double));
                var relativeErrorFunc = "Script.RelativeError";
                functionBlock.AppendCode(resistanceRelativeErrorInfo.BuildCode());
                // The relative error of the average is passed as the formatter's second argument
                // for both the average and its standard error. The two strings are then joined
                // with ' ± '.
                functionBlock.AppendCode($"{resistanceRelativeErrorInfo.Name} = {relativeErrorFunc}({resultParameterInfo.Name}.ResistanceAverageInOhms, {resultParameterInfo.Name}.ResistanceStandardErrorInOhms)");
                functionBlock.AppendCode("Dim averageValue as String");
                functionBlock.AppendCode($"averageValue = {funcToCall}({resultParameterInfo.Name}.ResistanceAverageInOhms, {resistanceRelativeErrorInfo.Name}, \"ohm\")");
                functionBlock.AppendCode("Dim averageValueStdErr as String");
                functionBlock.AppendCode($"averageValueStdErr = {funcToCall}({resultParameterInfo.Name}.ResistanceStandardErrorInOhms, {resistanceRelativeErrorInfo.Name}, \"ohm\")");
                functionBlock.AppendCode($"averageValue = averageValue & \" ± \" & averageValueStdErr");
                functionBlock.AppendCode($"{reportContentsInfo.Name} &= $\"     {{\"Average resistance\".PadRight(30)}} {{averageValue.PadRight(15)}}<br/>\"");


                // The SNR line is emitted only when the result's ResistanceSnr is not NaN.
                functionBlock.AppendLine().IfStatement($"Not Double.IsNaN({resultParameterInfo.Name}.ResistanceSnr)", ifBlock =>
                {
                    ifBlock.AppendCode($"{reportContentsInfo.Name} &= $\"     {{\"Resistance SNR\".PadRight(30)}} {{{resultParameterInfo.Name}.ResistanceSnr.ToString.PadRight(15)}}<br/>\"");
                });

                // Current's relative error is computed here, but its line is printed after the
                // voltage line below.
                var currentRelativeErrorInfo = new VariableInfo("currentRelativeError", nameof(Double));
                functionBlock.AppendLine().AppendCode(currentRelativeErrorInfo.BuildCode());
                functionBlock.AppendCode($"{currentRelativeErrorInfo.Name} = {relativeErrorFunc}({resultParameterInfo.Name}.CurrentAverageInAmps, {resultParameterInfo.Name}.CurrentStandardErrorInAmps)");

                var voltageRelativeErrorInfo = new VariableInfo("voltageRelativeError", nameof(Double));
                functionBlock.AppendCode(voltageRelativeErrorInfo.BuildCode());
                functionBlock.AppendCode($"{voltageRelativeErrorInfo.Name} = {relativeErrorFunc}({resultParameterInfo.Name}.VoltageAverageInVolts, {resultParameterInfo.Name}.VoltageStandardErrorInVolts)");
                functionBlock.AppendCode($"averageValue = {funcToCall}({resultParameterInfo.Name}.VoltageAverageInVolts, {voltageRelativeErrorInfo.Name}, \"volt\")");
                functionBlock.AppendCode($"averageValueStdErr = {funcToCall}({resultParameterInfo.Name}.VoltageStandardErrorInVolts, {voltageRelativeErrorInfo.Name}, \"volt\")");
                functionBlock.AppendCode($"averageValue = averageValue & \" ± \" & averageValueStdErr");
                functionBlock.AppendCode($"{reportContentsInfo.Name} &= $\"     {{\"Average voltage\".PadRight(30)}} {{averageValue.PadRight(15)}}<br/>\"");
                functionBlock.AppendCode($"averageValue = {funcToCall}({resultParameterInfo.Name}.CurrentAverageInAmps, {currentRelativeErrorInfo.Name}, \"amp\")");
                functionBlock.AppendCode($"averageValueStdErr = {funcToCall}({resultParameterInfo.Name}.CurrentStandardErrorInAmps, {currentRelativeErrorInfo.Name}, \"amp\")");
                functionBlock.AppendCode($"averageValue = averageValue & \" ± \" & averageValueStdErr");
                functionBlock.AppendCode($"{reportContentsInfo.Name} &= $\"     {{\"Average current\".PadRight(30)}} {{averageValue.PadRight(15)}}<br/>\"");

                // Each of the three flag lines below is opened by a red span when InCompliance is
                // true and a black span otherwise. The span closes at the end of the line that
                // follows.
                functionBlock.AppendLine().IfElseStatement($"{resultParameterInfo.Name}.InCompliance", 
                    ifBlock => {
                        ifBlock.AppendCode($"{reportContentsInfo.Name} &= $\"<span style = \"\"color:red;\"\">\"");
                    }, 
                    elseBlock => {
                        elseBlock.AppendCode($"{reportContentsInfo.Name} &= $\"<span style = \"\"color:black;\"\">\"");
                    });

                functionBlock.AppendLine().AppendCode($"{reportContentsInfo.Name} &= $\"     {{\"Voltage overload\".PadRight(30)}} {{{resultParameterInfo.Name}.VoltageOverload}}</span><br/>\"");

                functionBlock.AppendLine().IfElseStatement($"{resultParameterInfo.Name}.InCompliance",
                    ifBlock =>
                    {
                        ifBlock.AppendCode($"{reportContentsInfo.Name} &= $\"<span style = \"\"color:red;\"\">\"");
                    },
                    elseBlock =>
                    {
                        elseBlock.AppendCode($"{reportContentsInfo.Name} &= $\"<span style = \"\"color:black;\"\">\"");
                    });

                functionBlock.AppendLine().AppendCode($"{reportContentsInfo.Name} &= $\"     {{\"Current overload\".PadRight(30)}} {{{resultParameterInfo.Name}.CurrentOverload}}</span><br/>\"");

                functionBlock.AppendLine().IfElseStatement($"{resultParameterInfo.Name}.InCompliance",
                    ifBlock =>
                    {
                        ifBlock.AppendCode($"{reportContentsInfo.Name} &= $\"<span style = \"\"color:red;\"\">\"");
                    },
                    elseBlock =>
                    {
                        elseBlock.AppendCode($"{reportContentsInfo.Name} &= $\"<span style = \"\"color:black;\"\">\"");
                    });

                functionBlock.AppendLine().AppendCode($"{reportContentsInfo.Name} &= $\"     {{\"Compliance\".PadRight(30)}} {{{resultParameterInfo.Name}.InCompliance}}</span><br/><br/><br/>\"");

                functionBlock.AppendCode($"{reportContentsInfo.Name} &= $\"     {{\"Start\".PadRight(30)}} {{{resultParameterInfo.Name}.StartTime}}<br/>\"");
                functionBlock.AppendCode($"{reportContentsInfo.Name} &= $\"     {{\"End\".PadRight(30)}} {{{resultParameterInfo.Name}.EndTime}}<br/>\"");
                // Duration is shown as minutes, seconds and milliseconds; 75.5 seconds prints as
                // 01:15.500.
                functionBlock.AppendCode($"{reportContentsInfo.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({resultParameterInfo.Name}.DurationInSeconds).ToString(\"mm\\:ss\\.fff\")}}<br/>\"");
                functionBlock.AppendCode($"Return {reportContentsInfo.Name}");
            });
        }

        /// <summary>
        /// Emits code that opens the Summary Report only while its variable is Nothing, then writes
        /// the header HTML. The header holds the U+FEFF byte order mark, a UTF-8 meta tag, the logo
        /// image, and a heading that gains a red Simulated marker when the selected device reports
        /// IsSimulated.
        /// </summary>
        private void GenerateSummaryReportInitialization(VbCodeBuilder mainBlock, VariableInfo reportInfo)
        {
            mainBlock.IfStatement($"{reportInfo.Name} Is Nothing", ifBlock =>
            {
                var showReportFuncCall = VbCodeBuilder.FunctionCall("Script.ShowReport", "\"Summary Report\"");
                ifBlock.AppendCode($"{reportInfo.Name} = {showReportFuncCall}");
                var sanityHtml = "\"<h1>M91 Summary Report";
                if (SelectedInstrument?.Device != null && SelectedInstrument.Device.IsSimulated)
                    sanityHtml += $" - <span style='color:red;'>Simulated</span>";
                sanityHtml += $"</h1>\"";

                // The logo path is resolved from the common documents folder on the machine that
                // builds the script and embedded as a literal.
                var logoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "MeasureLINK", "Pre-installed Scripts", "prisadex-logo.png");
                var functionToCall = $"{reportInfo.Name}.ShowHtml";
                var htmlString = $"ChrW(&HFEFF) & \"<meta charset = \"\"UTF-8\"\"/><img src=\"\"{logoPath}\"\"/> \" & \"<div  style = \"\"font-size:large\"{sanityHtml}";
                ifBlock.AppendCode(VbCodeBuilder.FunctionCall(functionToCall, htmlString));
            });
        }

        /// <summary>
        /// Same as the summary report initialization, but for the Raw Data report and its heading.
        /// </summary>
        private void GenerateRawDataReportInitialization(VbCodeBuilder mainBlock, VariableInfo reportInfo)
        {
            mainBlock.IfStatement($"{reportInfo.Name} Is Nothing", ifBlock =>
            {
                var showReportFuncCall = VbCodeBuilder.FunctionCall("Script.ShowReport", "\"Raw Data\"");
                ifBlock.AppendCode($"{reportInfo.Name} = {showReportFuncCall}");
                var sanityHtml = "\"<h1>M91 Raw Data";
                if (SelectedInstrument?.Device != null && SelectedInstrument.Device.IsSimulated)
                    sanityHtml += $" - <span style='color:red;'>Simulated</span>";
                sanityHtml += $"</h1>\"";
                var logoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "MeasureLINK", "Pre-installed Scripts", "prisadex-logo.png");
                var functionToCall = $"{reportInfo.Name}.ShowHtml";
                var htmlString = $"ChrW(&HFEFF) & \"<meta charset = \"\"UTF-8\"\"/><img src=\"\"{logoPath}\"\"/> \" & \"<div  style = \"\"font-size:large\"{sanityHtml}";
                ifBlock.AppendCode(VbCodeBuilder.FunctionCall(functionToCall, htmlString));
            });
        }

        /// <summary>
        /// Declares a function of the loop arguments that sets the running step and returns a
        /// heading plus the instrument's four-wire results JSON formatted by Script.FormatJson. It
        /// takes no result parameter; the JSON is read from the instrument object when the function
        /// runs, and the sweep calls it right after each measurement.
        /// </summary>
        private void GenerateShowRawDataFunction(VbCodeBuilder codeBuilder, IReadOnlyCollection<LoopInfo> loops)
        {
            codeBuilder.FunctionDeclaration(ShowRawDataSubName, ScriptHelpers.BuildParameterListFromLoopNames(loops).ToList(), nameof(String),
             functionBlock =>
             {
                 var reportContentsInfo = new VariableInfo("reportContents", nameof(String));
                 var runInfo = new VariableInfo("runInfo", nameof(String));
                 var loopId = ScriptHelpers.GetLoopIdentificationString(loops);
                 functionBlock.SubroutineCall("Script.SetRunningStep", $"\"{CurrentAddress}\"");
                 functionBlock.AppendCode(reportContentsInfo.BuildCode((int)functionBlock.IndentLevel));
                 functionBlock.AppendCode(runInfo.BuildCode((int)functionBlock.IndentLevel));
                 functionBlock.AppendCode($"{runInfo.Name} = \"Run\"{loopId}");
                 functionBlock.AppendCode($"{reportContentsInfo.Name} = $\"<h2>Four-wire Raw Data: {{{runInfo.Name}}}</h2>\"");
                 var formatJsonFunc = "Script.FormatJson";
                 var rawDataFunc = $"{InstrumentName}.GetFourWireMeasurementResultsJson";
                 functionBlock.AppendCode($"{reportContentsInfo.Name} &= {VbCodeBuilder.FunctionCall(formatJsonFunc, VbCodeBuilder.FunctionCall(rawDataFunc))}");
                 functionBlock.AppendCode($"Return {reportContentsInfo.Name}");
             });
        }

        /// <summary>
        /// Current-source mode means UseSourceCurrent is true and UseSourceVoltage is false, as in
        /// the constructor defaults; any other combination is voltage mode. The mode-dependent
        /// choices read this: start, end, step, chart axes, setup branch and report units.
        /// </summary>
        private bool IsInStandardResistanceMode() => UseSourceCurrent && !UseSourceVoltage;

        /// <summary>
        /// Runs after DataContract deserialization, which skips the constructor. It recreates the
        /// validator and resets Name to the fixed title.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            if (validator == null)
                validator = new M91FourWireIvCurveNodeValidator();
            Name = TitleText;
            // A payload without an Nplc member leaves the field at 0. It is set to 1.0 through the
            // setter, so validation runs again.
            if (MathHelper.AreEqual(Nplc, 0.0))
            {
                Nplc = 1.0;
            }
        }
        #endregion Private Methods
    }
}
