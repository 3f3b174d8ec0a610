/*
 * Describes a FastHall voltage-versus-settle-time measurement node and generates the script that
 * runs it: for each settle time in an ordered list, the script measures once and records the Hall
 * voltage and overload flags. Each data-member setter revalidates the node and marks its time
 * estimate dirty. The settle-time list is watched through weak handlers, so adding, removing or
 * editing an item also revalidates, and list changes also rebuild results metadata. BuildScript
 * declares global results and chart variables and writes an init subroutine, called at the start
 * of main. It also writes an obtain-data subroutine that calls a generated per-node measurement
 * function for each settle time. The columns from BuildColumnInfoList, the chart series names and
 * the AddRow argument order must stay aligned.
 */
namespace PrisaDex.MeasurementNodes
{
    using FluentValidation.Results;
    using PrisaDex.MCSPlatform.Models;
    using PrisaDex.MCSPlatform.Sequence.Extensions;
    using PrisaDex.MCSPlatform.Sequence.Interfaces;
    using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
    using PrisaDex.MeasurementNodes.Validators;
    using PrisaDex.MLInfrastructure.Types;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;

    /// <summary>
    /// Node that measures voltage versus settle time
    /// </summary>
    [DataContract(Namespace = "")]
    public class M91VoltageVsSettleNode : NodeWithResults
    {
        #region Private Constants

        /// <summary>
        /// Display name, assigned in the constructor and again after every deserialization.
        /// </summary>
        private const string TitleText = "M91 FastHall Voltage Vs. Settle Time";

        /// <summary>
        /// Fallback ranges, also applied after deserialization when a stored range is zero; the
        /// script does not use them while AutoRange is true.
        /// </summary>
        private const double DefaultVoltageRange = 1.0;
        private const double DefaultCurrentRange = 0.1;
        /// <summary>
        /// Written into the script only when UseSnr is true, as SpecialDouble.Create(30) by
        /// default.
        /// </summary>
        private const double DefaultSnrValue = 30;
        private const int DefaultMaxSamples = 1;
        /// <summary>
        /// Kept in milliamps; the generated script divides by 1000, so 10 mA is written as an
        /// excitation value of 0.01.
        /// </summary>
        private const double DefaultCurrentInMilliamps = 10;
        private const double DefaultVoltageInVolts = 1;
        /// <summary>
        /// Also in milliamps; 100 becomes a compliance limit of 0.1 in the generated
        /// voltage-excitation setup.
        /// </summary>
        private const double DefaultComplianceCurrentInMilliamps = 100;
        private const double DefaultComplianceVoltage = 10;

        #endregion

        #region Private Fields

        private ExcitationType excitationType;
        private int maxNumberOfSamples;
        private double voltageInVolts;
        private double currentInMilliamps;
        private double complianceVoltage;
        private double complianceCurrentInMilliamps;
        /// <summary>
        /// Ordered settle times; the generated script loops over them in this order, with one
        /// measurement and one results row per entry.
        /// </summary>
        private ObservableCollection<SettleTimeValue> settleTimes;
        private double currentRangeInAmps;
        private double voltageRangeInVolts;
        private bool autoRange;
        private bool useSnr;
        private double snrValue;
        /// <summary>
        /// Not a data member, so OnDeserialized recreates it when deserialization leaves it unset.
        /// </summary>
        private M91VoltageVsSettleNodeValidator validator;
        /// <summary>
        /// Local copy of the service set through the property override, so
        /// SettleTimes_CollectionChanged can request a metadata rebuild; while it is null the
        /// rebuild is skipped.
        /// </summary>
        private IMeasurementResultsMetadataService measurementResultsMetadataService;

        #endregion

        /// <summary>
        /// Default constructor
        /// </summary>
        public M91VoltageVsSettleNode()
        {
            // Created before any property is set, so the ValidateModel calls fired by the setters
            // below run real rules instead of falling back to an empty ValidationResult.
            validator = new M91VoltageVsSettleNodeValidator();

            Name = TitleText;
            IsBranchNode = false;
            Icon = MLInfrastructure.ImageResourceLoader.LoadCallingAssemblyBitmap("HallMeasurement.png");

            SettleTimes = new ObservableCollection<SettleTimeValue>();
            // The collection handler is attached before the defaults are added, so each item added
            // below also gets its Value handler through the Add branch of
            // SettleTimes_CollectionChanged.
            MLInfrastructure.Utilities.AddWeakCollectionChangedHandler(SettleTimes, SettleTimes_CollectionChanged);

            SnrValue = DefaultSnrValue;
            CurrentRangeInAmps = DefaultCurrentRange;
            VoltageRangeInVolts = DefaultVoltageRange;
            MaxNumberOfSamples = DefaultMaxSamples;
            AutoRange = true;
            CurrentInMilliamps = DefaultCurrentInMilliamps;
            VoltageInVolts = DefaultVoltageInVolts;

            ComplianceCurrentInMilliamps = DefaultComplianceCurrentInMilliamps;
            ComplianceVoltage = DefaultComplianceVoltage;

            // Three default settle times of 1, 2 and 3; Copy clears these before adding the source
            // node's values.
            SettleTimes.Add(new SettleTimeValue { Value = 1.0 });
            SettleTimes.Add(new SettleTimeValue { Value = 2.0 });
            SettleTimes.Add(new SettleTimeValue { Value = 3.0 });
        }

        #region Public Properties

        /// <summary>
        /// Gets whether the measurement is considered a single row measurement
        /// </summary>
        public override bool IsSingleRowMeasurement => false;

        /// <summary>
        /// Sets the measurement results metadata service
        /// </summary>
        public override IMeasurementResultsMetadataService MeasurementResultsMetadataService
        {
            // Stores the service both locally and in the base class, because the
            // collection-changed handler needs it to rebuild metadata when settle times are added
            // or removed.
            set
            {
                measurementResultsMetadataService = value;
                base.MeasurementResultsMetadataService = value;
            }
        }

        /// <summary>
        /// Gets and sets the instrument info for a selected instrument
        /// </summary>
        public DeviceInfo SelectedInstrument
        {
            get
            {
                // The node uses at most one device, the first DeviceMetadata entry, or null when
                // there is none.
                return DeviceMetadata.FirstOrDefault();
            }

            set
            {
                // Setting replaces any existing entry; assigning null leaves DeviceMetadata empty,
                // and InstrumentName then falls back to its default name.
                DeviceMetadata.Clear();
                if (value != null)
                {
                    DeviceMetadata.Add(value);
                }

                ValidateModel();
            }
        }

        [DataMember]
        public ExcitationType ExcitationType
        {
            get
            {
                return excitationType;
            }

            set
            {
                // Validation and the time-estimate flag are touched only when SetProperty reports
                // a change; each data-member setter in this class follows the same pattern.
                if (SetProperty(ref excitationType, value, nameof(ExcitationType)))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets and sets the maximum number of samples for each measurement
        /// </summary>
        [DataMember]
        public int MaxNumberOfSamples
        {
            get
            {
                return maxNumberOfSamples;
            }

            set
            {
                if (SetProperty(ref maxNumberOfSamples, value, nameof(MaxNumberOfSamples)))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Always zero and not a data member; the generated setup writes a literal 0.0 for the
        /// user-defined field reading.
        /// </summary>
        public double UserDefinedFieldRangeInTesla => 0.0;

        /// <summary>
        /// Gets and sets the voltage in volts applied during the fast hall measurement
        /// </summary>
        [DataMember]
        public double VoltageInVolts
        {
            get
            {
                return voltageInVolts;
            }

            set
            {
                if (SetProperty(ref voltageInVolts, value, nameof(VoltageInVolts)))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets and sets the current in milliamps applied during the fast hall measurement
        /// </summary>
        [DataMember]
        public double CurrentInMilliamps
        {
            get
            {
                return currentInMilliamps;
            }

            set
            {
                if (SetProperty(ref currentInMilliamps, value, nameof(CurrentInMilliamps)))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets and sets the compliance voltage for the fast hall measurement
        /// </summary>
        [DataMember]
        public double ComplianceVoltage
        {
            get
            {
                return complianceVoltage;
            }

            set
            {
                if (SetProperty(ref complianceVoltage, value, nameof(ComplianceVoltage)))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets and sets the compliance current in milliamps for the fast hall measurement
        /// </summary>
        [DataMember]
        public double ComplianceCurrentInMilliamps
        {
            get
            {
                return complianceCurrentInMilliamps;
            }

            set
            {
                if (SetProperty(ref complianceCurrentInMilliamps, value, nameof(ComplianceCurrentInMilliamps)))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets the collection of the settle time values
        /// </summary>
        [DataMember]
        public ObservableCollection<SettleTimeValue> SettleTimes
        {
            get
            {
                return settleTimes;
            }

            set
            {
                if (SetProperty(ref settleTimes, value, nameof(SettleTimes)))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets and sets the current range for the fast hall measurement
        /// </summary>
        [DataMember]
        public double CurrentRangeInAmps
        {
            get
            {
                return currentRangeInAmps;
            }

            set
            {
                if (SetProperty(ref currentRangeInAmps, value, nameof(CurrentRangeInAmps)))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets and sets the voltage range for the fast hall measurement
        /// </summary>
        [DataMember]
        public double VoltageRangeInVolts
        {
            get
            {
                return voltageRangeInVolts;
            }

            set
            {
                if (SetProperty(ref voltageRangeInVolts, value, nameof(VoltageRangeInVolts)))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets and sets whether excitation auto range is used
        /// </summary>
        [DataMember]
        public bool AutoRange
        {
            get
            {
                return autoRange;
            }

            set
            {
                if (SetProperty(ref autoRange, value, nameof(AutoRange)))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets and sets whether use an SNR value for the Hall voltage and wait until the value is exceeded
        /// </summary>
        [DataMember]
        public bool UseSnr
        {
            get
            {
                return useSnr;
            }

            set
            {
                if (SetProperty(ref useSnr, value, nameof(UseSnr)))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets and sets the SNR value for the Hall voltage
        /// </summary>
        [DataMember]
        public double SnrValue
        {
            get
            {
                return snrValue;
            }

            set
            {
                if (SetProperty(ref snrValue, value, nameof(SnrValue)))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Gets the instrument name
        /// </summary>
        private string InstrumentName => DeviceMetadata.FirstOrDefault()?.Name ?? "M91FastHall";

        #endregion

        #region Public Methods

        /// <summary>
        /// Order matters here. Global variables are registered first. The init subroutine is then
        /// written, and its call is placed at the start of main, followed by a *RST write to the
        /// instrument. Only then is the per-node code assembled, which writes the measurement
        /// function and the obtain-data subroutine.
        /// </summary>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // Both global names end with ScriptFriendlyAddress; the results name comes from
            // GetMeasurementResultsVariableName, so the metadata and the script refer to the same
            // variable.
            var measurementResults = new VariableInfo(GetMeasurementResultsVariableName(), nameof(MLInfrastructure.MeasurementResults));
            scriptBuilder.GlobalVariables.Add(measurementResults);

            var chart = new VariableInfo("fastHallVoltageVsSettleTimeChart_" + ScriptFriendlyAddress, nameof(ResultsDisplay.Charts.Chart));
            scriptBuilder.GlobalVariables.Add(chart);

            // generate init subroutine call
            string initSubroutineName = BuildInitSubroutine(scriptBuilder, measurementResults, chart);
            // The init call goes into StartOfMain ahead of the reset line, so the results table
            // and chart are set up before the instrument is reset.
            scriptBuilder.StartOfMain.AppendLine("Call " + initSubroutineName);

            // Reset the instrument
            scriptBuilder.StartOfMain.AppendLine(InstrumentName + ".Write(\"*RST\")");

            AssembleNodeCode(scriptBuilder, measurementResults, chart);
        }

        /// <summary>
        /// Builds one metadata entry from the node's five result columns plus the loops the builder
        /// reports; BuildInitSubroutine also calls this with the script builder and reads back the
        /// entry it just added.
        /// </summary>
        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            var description = "FastHall Voltage vs. Settle Time " + CurrentAddress + " results";
            var columns = BuildColumnInfoList();
            // The variable name passed here must match the global declared in BuildScript; both
            // come from GetMeasurementResultsVariableName.
            var measurementResultsMetadata = this.GetMeasurementResultsMetadata(ScriptFriendlyAddress, description, GetMeasurementResultsVariableName(), metadataBuilder.Loops, columns.ToArray());

            metadataBuilder.AddMetadata(measurementResultsMetadata);
        }

        /// <summary>
        /// Returns false as soon as the base comparison fails, the other node is a different type,
        /// or the settle-time counts differ. Otherwise every setting is compared, with doubles
        /// going through MathHelper.AreEqual rather than ==. Settle times are compared pairwise in
        /// list order, so the same values in a different order compare unequal.
        /// </summary>
        public override bool Equals(Node model)
        {
            if (!base.Equals(model))
            {
                return false;
            }

            var other = model as M91VoltageVsSettleNode;
            if (other == null)
            {
                return false;
            }

            var areEqual = DeviceMetadata.Equals(other.DeviceMetadata);
            areEqual = areEqual && ExcitationType == other.ExcitationType;
            areEqual = areEqual && MaxNumberOfSamples == other.MaxNumberOfSamples;
            areEqual = areEqual && UserDefinedFieldRangeInTesla.Equals(UserDefinedFieldRangeInTesla);
            areEqual = areEqual && MLInfrastructure.MathHelper.AreEqual(VoltageInVolts, other.VoltageInVolts);
            areEqual = areEqual && MLInfrastructure.MathHelper.AreEqual(CurrentInMilliamps, other.CurrentInMilliamps);
            areEqual = areEqual && MLInfrastructure.MathHelper.AreEqual(ComplianceVoltage, other.ComplianceVoltage);
            areEqual = areEqual && MLInfrastructure.MathHelper.AreEqual(ComplianceCurrentInMilliamps, other.ComplianceCurrentInMilliamps);
            areEqual = areEqual && MLInfrastructure.MathHelper.AreEqual(CurrentRangeInAmps, other.CurrentRangeInAmps);
            areEqual = areEqual && MLInfrastructure.MathHelper.AreEqual(VoltageRangeInVolts, other.VoltageRangeInVolts);
            areEqual = areEqual && AutoRange == other.AutoRange;
            areEqual = areEqual && MLInfrastructure.MathHelper.AreEqual(SnrValue, other.SnrValue);
            areEqual = areEqual && UseSnr == other.UseSnr;

            // Checked before the loop so that other.SettleTimes[i] is never indexed past its end.
            if (SettleTimes.Count != other.SettleTimes.Count)
            {
                return false;
            }

            for (int i = 0; i < SettleTimes.Count; ++i)
            {
                areEqual = areEqual && MLInfrastructure.MathHelper.AreEqual(SettleTimes[i].Value, other.SettleTimes[i].Value);
            }

            return areEqual;
        }

        /// <summary>
        /// Typed overload that forwards to the Node override, so both paths share one comparison.
        /// </summary>
        public bool Equals(M91VoltageVsSettleNode other)
        {
            return Equals((Node)other);
        }

        /// <summary>
        /// Each initializer assignment goes through its setter and revalidates the new node before
        /// the settle times are replaced.
        /// </summary>
        public M91VoltageVsSettleNode Copy()
        {
            var node = new M91VoltageVsSettleNode
            {
                SelectedInstrument = SelectedInstrument,
                ExcitationType = ExcitationType,
                MaxNumberOfSamples = MaxNumberOfSamples,
                VoltageInVolts = VoltageInVolts,
                
                CurrentInMilliamps = CurrentInMilliamps,
                CurrentRangeInAmps = CurrentRangeInAmps,
                VoltageRangeInVolts = VoltageRangeInVolts,
                AutoRange = AutoRange,
                
                SnrValue = SnrValue,
                UseSnr = UseSnr,

                ComplianceCurrentInMilliamps = ComplianceCurrentInMilliamps,
                ComplianceVoltage = ComplianceVoltage,
            };
            // Removes the three defaults the constructor added. ObservableCollection.Clear raises
            // a Reset notification, which still revalidates; the metadata rebuild is skipped
            // because this new node has no service set.
            node.SettleTimes.Clear();
            // New SettleTimeValue instances with the same values are added.
            node.SettleTimes.AddRange(SettleTimes.Select(s => new SettleTimeValue { Value = s.Value }));

            // CopyHelper comes from the base class; validation runs once more afterwards, so the
            // copy's validation state reflects everything copied.
            CopyHelper(node);
            node.ValidateModel();

            return node;
        }

        /// <summary>
        /// Node-level copy entry point that returns the result of Copy.
        /// </summary>
        public override Node CopyNode()
        {
            return Copy();
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Falls back to an empty ValidationResult, which FluentValidation reports as valid, if the
        /// validator is not set.
        /// </summary>
        protected override ValidationResult Validate()
        {
            return validator?.Validate(this) ?? new ValidationResult();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Shared by BuildScript and BuildMeasurementResultsMetadata, so the script variable and
        /// its metadata name stay in step.
        /// </summary>
        private string GetMeasurementResultsVariableName()
        {
            return "fastHallVoltageVersusSettleTimeResults_" + ScriptFriendlyAddress;
        }

        /// <summary>
        /// Writes a Sub into Subroutines that marks the running step, declares the results table
        /// from this node's metadata, and opens a chart with a settle-time-versus-voltage series.
        /// It returns only the name, so the caller can emit the Call line.
        /// </summary>
        private string BuildInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo globalMeasurementResults, VariableInfo chart)
        {
            var subroutineName = "InitFastHallMeasurement_" + ScriptFriendlyAddress;
            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.AppendLine("Sub " + subroutineName);
            // Indent and UnIndent must pair up, because CurrentIndent is shared builder state used
            // by every later line.
            scriptBuilder.Indent();

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Script.SetRunningStep(\"" + CurrentAddress + "\")", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Passes the script builder as the metadata builder; the next line reads the added
            // entry back with Last(), so nothing else may add metadata between these two calls.
            BuildMeasurementResultsMetadata(scriptBuilder);
            var metadata = scriptBuilder.MeasurementResultsMetadata.Last();
            DeclareMeasurementResult(scriptBuilder, globalMeasurementResults.Name, metadata.Name, metadata.Columns);

            var chartTitle = "\"FastHall Voltage vs. Settle Time\"";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Const chartTitle As String = " + chartTitle, scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            var chartDescription = "Voltage vs. Settle Time " + CurrentAddress;
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{chart.Name} = Script.ShowChart(\"{chartDescription}\")", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{chart.Name}.Title = chartTitle", scriptBuilder.CurrentIndent));

            // The column names given to AddSeries must match the SettleTime and Voltage columns
            // declared in BuildColumnInfoList.
            string addSeries = $"{chart.Name}.AddSeries({globalMeasurementResults.Name}, \"SettleTime\", \"Voltage\")";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(addSeries, scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Sub");

            return subroutineName;
        }

        /// <summary>
        /// Column order matches the trailing values AddRow receives from AssembleAddRowCall: settle
        /// time, Hall voltage average, voltage overload, current overload and compliance.
        /// </summary>
        private IEnumerable<ColumnInfo> BuildColumnInfoList()
        {
            return new List<ColumnInfo>
            {
                new ColumnInfo(Id, "SettleTime", DataType.time, "Settle time [s]"),
                new ColumnInfo(Id, "Voltage", DataType.volt, "Voltage [V]"),

                new ColumnInfo(Id, "VoltageOverload", DataType.Bool),
                new ColumnInfo(Id, "CurrentOverload", DataType.Bool),
                new ColumnInfo(Id, "Compliance", DataType.Bool),
            };
        }

        /// <summary>
        /// Adds the step marker and the call to the obtain-data subroutine to NodeCode; the
        /// subroutine text itself goes to Subroutines.
        /// </summary>
        private void AssembleNodeCode(IScriptBuilder scriptBuilder, VariableInfo globalMeasurementResults, VariableInfo chart)
        {
            // Indicate where we are in the sequence
            scriptBuilder.NodeCode.AppendLine("Script.SetRunningStep(\"" + CurrentAddress + "\")");

            // Generating this subroutine also generates the RunFastHall function it calls, so this
            // one call produces both.
            var getDataSubroutine = GenerateObtainDataSubroutine(scriptBuilder, chart, globalMeasurementResults);
            scriptBuilder.NodeCode.AppendLine("Call " + getDataSubroutine);
        }

        /// <summary>
        /// Emits a Sub whose parameters are the loop variables, followed by a Double array literal
        /// of the settle times. A For Each then calls the measurement function for each settle
        /// time, adds a row and advances the chart series. Returns the call expression with the
        /// loop variables as arguments.
        /// </summary>
        private string GenerateObtainDataSubroutine(IScriptBuilder scriptBuilder, VariableInfo chart, VariableInfo globalMeasurementResults)
        {
            var runFastHallMethod = GenerateRunFastHallFunction(scriptBuilder);
            scriptBuilder.Subroutines.AppendLine();

            var sbSubroutineName = "ObtainFastHallData_" + ScriptFriendlyAddress;
            // The parameters here and the arguments built at the end both walk the loops in
            // reverse, so the call lines up positionally with the declaration.
            var parameterString = AssembleLoopNamesAsParameters(scriptBuilder.Loops);
            scriptBuilder.Subroutines.AppendLine($"Sub {sbSubroutineName}({parameterString})");
            scriptBuilder.Indent();

            var resultVar = new VariableInfo("fastHallResult", nameof(FastHallMeasurementResult));
            scriptBuilder.Subroutines.Append(resultVar.BuildCode(scriptBuilder.CurrentIndent));

            var varSettleTimes = new VariableInfo("settleTimes", "Double()");
            var initializedSettleTimes = $"Dim {varSettleTimes.Name} As {varSettleTimes.Type}";
            // Example: settle times 1, 2 and 3 build "{1, ", then "{1, 2, ", then "{1, 2, 3, ".
            // Invariant formatting keeps a decimal point, such as 0.5, whatever the machine's
            // culture.
            var formattedTimes = SettleTimes.Aggregate("{", (current, time) => FormattableString.Invariant($"{current}{time.Value}, "));
            // Drops the final ", " and closes the literal, giving "{1, 2, 3}". With an empty list
            // the string is just "{" and Remove would throw, so at least one settle time must
            // exist when the script is built.
            formattedTimes = formattedTimes.Remove(formattedTimes.Length - 2, 2) + "}";
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{initializedSettleTimes} = {formattedTimes}", scriptBuilder.CurrentIndent));

            VariableInfo varSettleTime = new VariableInfo("settleTime", "Double");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"For Each {varSettleTime.Name} As {varSettleTime.Type} In {varSettleTimes.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            // The loop variable is passed to the generated function, which uses it as the setup's
            // blanking time.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{resultVar.Name} = {runFastHallMethod}({varSettleTime.Name})", scriptBuilder.CurrentIndent));

            var addRow = AssembleAddRowCall(scriptBuilder.Loops, globalMeasurementResults, resultVar);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(addRow, scriptBuilder.CurrentIndent));

            // Called inside the loop, so the chart series advances once per settle time.
            scriptBuilder.BuildIncrementSeries(chart);

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Next {varSettleTime.Name}", scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Sub");

            // Arguments come from AssembleLoopNamesAsArguments with the default delimiter and no
            // trailing delimiter, matching the parameter list written above.
            var loops = AssembleLoopNamesAsArguments(scriptBuilder.Loops);
            return $"{sbSubroutineName}({loops})";
        }

        /// <summary>
        /// Writes a Function that takes one settle time, fills a FastHallMeasurementSetup from the
        /// node's settings, calls MeasureFastHall on the instrument and returns the result; this
        /// method returns the function's name. Settings are written as literals at build time, so
        /// later edits to the node need a rebuilt script.
        /// </summary>
        private string GenerateRunFastHallFunction(IScriptBuilder scriptBuilder)
        {
            scriptBuilder.Subroutines.AppendLine();

            // figure out the type of the parameters
            VariableInfo varSettleTime = new VariableInfo("settleTime", "Double");

            // define the function name
            var methodNameTmp = "RunFastHall_" + ScriptFriendlyAddress;
            var resultVar = new VariableInfo("result", nameof(FastHallMeasurementResult));
            scriptBuilder.Subroutines.AppendLine($"Function {methodNameTmp}({varSettleTime.Name} As {varSettleTime.Type}) As {resultVar.Type}");
            scriptBuilder.Indent();

            var setup = new VariableInfo("setup", nameof(FastHallMeasurementSetup));
            scriptBuilder.Subroutines.Append(setup.BuildCode(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{setup.Name} = {setup.Type}.Create", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"With {setup.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // Invariant culture keeps a decimal point in the script text, e.g. 0.1 rather than
            // 0,1.
            string excitationMeasurementRangeValue = CurrentRangeInAmps.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string measurementRangeValue = VoltageRangeInVolts.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // With AutoRange on, both range strings become SpecialDouble.Auto, so the generated
            // lines read SpecialDouble.Create(SpecialDouble.Auto) and the stored ranges are not
            // used.
            if (AutoRange)
            {
                excitationMeasurementRangeValue = measurementRangeValue = "SpecialDouble.Auto";
            }

            // Any excitation type other than Current takes the else branch.
            if (ExcitationType == ExcitationType.Current)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".ExcitationType = ExcitationType.Current", scriptBuilder.CurrentIndent));
                // Current excitation: the compliance limit is the voltage setting as is, and the
                // current is converted from milliamps, so 10 becomes 0.01. The voltage range goes
                // to MeasurementRange and the current range to ExcitationMeasurementRange.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.ComplianceLimit)} = {ComplianceVoltage}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.ExcitationValue)} = {CurrentInMilliamps / 1000.0}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.MeasurementRange)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({measurementRangeValue})", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.ExcitationMeasurementRange)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({excitationMeasurementRangeValue})", scriptBuilder.CurrentIndent));
            }
            else
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".ExcitationType = ExcitationType.Voltage", scriptBuilder.CurrentIndent));
                // Voltage excitation: the compliance current is converted from milliamps, so 100
                // becomes 0.1, and the voltage is written as is. Here the current range goes to
                // MeasurementRange and the voltage range to ExcitationMeasurementRange.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.ComplianceLimit)} = {ComplianceCurrentInMilliamps / 1000.0}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.ExcitationValue)} = {VoltageInVolts}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.MeasurementRange)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({excitationMeasurementRangeValue})", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.ExcitationMeasurementRange)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({measurementRangeValue})", scriptBuilder.CurrentIndent));
            }

            // The settle time becomes the blanking time; AssembleAddRowCall reads it back from
            // Setup.BlankingTimeInSeconds.Value for the SettleTime column.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".BlankingTimeInSeconds = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({varSettleTime.Name})", scriptBuilder.CurrentIndent));

            // ExcitationRange is automatic in every case, whatever AutoRange is set to.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.ExcitationRange)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Auto)}", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.MaxNumberOfSamples)} = {nameof(SpecialInteger)}.{nameof(SpecialInteger.Create)}({MaxNumberOfSamples})", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.UserDefinedFieldReadingInTesla)} = 0.0", scriptBuilder.CurrentIndent));

            // When SNR is off, the minimum SNR is written as SpecialDouble.Infinity; otherwise
            // SnrValue is written in invariant format, 30 by default.
            if (!UseSnr)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.MinimumHallVoltageSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Infinity)}", scriptBuilder.CurrentIndent));
            }
            else
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.MinimumHallVoltageSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({SnrValue})"), scriptBuilder.CurrentIndent));
            }

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End With", scriptBuilder.CurrentIndent));
            // The result is declared after End With and then assigned from InstrumentName, which
            // falls back to M91FastHall when no device is selected.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(resultVar.BuildCode(), scriptBuilder.CurrentIndent));

            // call the hall measurement with the setup parameters
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{resultVar.Name} = {InstrumentName}.{nameof(M91FastHallDriver.MeasureFastHall)}({setup.Name})", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Return {resultVar.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Function");

            return methodNameTmp;
        }

        /// <summary>
        /// Builds the AddRow call text: loop values first, in reverse of the builder's loop order,
        /// each nominal variable followed by its measured value when present, then the five result
        /// properties in column order. Example: with loops A (nominal a, measured m) and B (nominal
        /// b, none), it yields AddRow(b, a, m's InlineCode,
        /// fastHallResult.Setup.BlankingTimeInSeconds.Value, and so on).
        /// </summary>
        private string AssembleAddRowCall(IEnumerable<LoopInfo> loops, VariableInfo measurementResults, VariableInfo fastHallResult)
        {
            var properties = new List<string>
            {
                "Setup.BlankingTimeInSeconds.Value",
                nameof(FastHallMeasurementResult.HallVoltageAverageInVolts),
                nameof(FastHallMeasurementResult.VoltageOverload),
                nameof(FastHallMeasurementResult.CurrentOverload),
                nameof(FastHallMeasurementResult.InCompliance),
            };

            var rowBuilder = new StringBuilder($"{measurementResults.Name}.{nameof(MeasurementResults.AddRow)}(");
            // The delimiter starts empty and becomes ", " after the first value, so with no loops
            // the first property is written without a leading comma.
            var delimiter = string.Empty;
            foreach (var loop in loops.Reverse())
            {
                rowBuilder.Append(delimiter);
                rowBuilder.Append(loop.NominalValueVar.Name);
                delimiter = ", ";

                // Measured values use InlineCode here, whereas the argument and parameter lists
                // use the variable name.
                if (loop.MeasuredValueVar != null)
                {
                    rowBuilder.Append(delimiter);
                    rowBuilder.Append(loop.MeasuredValueVar.InlineCode);
                }
            }
            
            foreach (string property in properties)
            {
                rowBuilder.Append(delimiter);
                rowBuilder.Append($"{fastHallResult.Name}.{property}");
                delimiter = ", ";
            }

            rowBuilder.Append(")");
            return rowBuilder.ToString();
        }

        /// <summary>
        /// Example: one loop with nominal variable t of type Temperature and a Double measured
        /// variable m gives "t.ToString(), m". Types Field and Temperature get .ToString()
        /// appended, on both nominal and measured variables.
        /// </summary>
        private string AssembleLoopNamesAsArguments(IEnumerable<LoopInfo> loops, bool endWithDelimiter = false, string delimiter = ", ")
        {
            StringBuilder parameterList = new StringBuilder();

            string separator = string.Empty;

            foreach (var loop in loops.Reverse())
            {
                parameterList.Append(separator);
                parameterList.Append(loop.NominalValueVar.Name);
                string dataType = loop.NominalValueVar.Type;
                if (dataType.Equals("Field") || dataType.Equals("Temperature"))
                {
                    parameterList.Append(".ToString()");
                }

                separator = delimiter;
                if (loop.MeasuredValueVar != null)
                {
                    parameterList.Append(separator);
                    parameterList.Append(loop.MeasuredValueVar.Name);
                    dataType = loop.MeasuredValueVar.Type;
                    if (dataType.Equals("Field") || dataType.Equals("Temperature"))
                    {
                        parameterList.Append(".ToString()");
                    }
                }
            }

            // The trailing delimiter is added only to a non-empty list, so an empty loop list
            // returns an empty string; every call in this class uses the default of false.
            if (endWithDelimiter && !string.IsNullOrEmpty(parameterList.ToString()))
            {
                parameterList.Append(separator);
            }

            return parameterList.ToString();
        }

        /// <summary>
        /// Same walk as AssembleLoopNamesAsArguments, but each entry is a typed declaration, e.g.
        /// "t As Temperature, m As Double", and no .ToString() is added.
        /// </summary>
        private string AssembleLoopNamesAsParameters(IEnumerable<LoopInfo> loops, bool endWithDelimiter = false, string delimiter = ", ")
        {
            StringBuilder parameterList = new StringBuilder();
            string separator = string.Empty;

            foreach (var loop in loops.Reverse())
            {
                parameterList.Append(separator);
                parameterList.Append(loop.NominalValueVar.Name);
                parameterList.Append(" As ");
                parameterList.Append(loop.NominalValueVar.Type);

                // The separator switches to the delimiter after the first nominal variable, so
                // only later entries are preceded by it.
                separator = delimiter;
                if (loop.MeasuredValueVar != null)
                {
                    parameterList.Append(separator);
                    parameterList.Append(loop.MeasuredValueVar.Name);
                    parameterList.Append(" As ");
                    parameterList.Append(loop.MeasuredValueVar.Type);
                }
            }

            if (endWithDelimiter && !string.IsNullOrEmpty(parameterList.ToString()))
            {
                parameterList.Append(separator);
            }

            return parameterList.ToString();
        }

        /// <summary>
        /// Keeps per-item Value handlers in step with the list: new items get a weak handler and
        /// removed items lose theirs, while Replace, Move and Reset match neither branch. Every
        /// notification of any kind revalidates and, when a service is set, rebuilds metadata for
        /// this node's script group.
        /// </summary>
        private void SettleTimes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (SettleTimeValue target in e.NewItems)
                {
                    MLInfrastructure.Utilities.AddWeakPropertyChangedHandler(target, SettleTimeValue_PropertyChanged);
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (SettleTimeValue target in e.OldItems)
                {
                    MLInfrastructure.Utilities.RemoveWeakPropertyChangedHandler(target, SettleTimeValue_PropertyChanged);
                }
            }

            ValidateModel();
            measurementResultsMetadataService?.RebuildMetadata(ScriptGroupId);
        }

        /// <summary>
        /// Only Value changes revalidate, and the shown SettleTimeValue always reports Value as the
        /// name. Unlike list changes, item edits do not rebuild metadata.
        /// </summary>
        private void SettleTimeValue_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(SettleTimeValue.Value)))
            {
                ValidateModel();
            }
        }

        /// <summary>
        /// Runs after data-contract deserialization, which does not run the constructor, so the
        /// validator and the handlers the constructor would attach are restored here.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            if (validator == null)
            {
                validator = new M91VoltageVsSettleNodeValidator();
            }

            // When stored data leaves SettleTimes null, no handlers are attached.
            if (SettleTimes != null)
            {
                MLInfrastructure.Utilities.AddWeakCollectionChangedHandler(SettleTimes, SettleTimes_CollectionChanged);
                foreach (SettleTimeValue target in SettleTimes)
                {
                    MLInfrastructure.Utilities.AddWeakPropertyChangedHandler(target, SettleTimeValue_PropertyChanged);
                }
            }

            // Name is set to the title after every deserialization.
            Name = TitleText;

            // The zero test uses MathHelper.AreEqual, and the reassignment goes through the
            // setter, so it revalidates and marks the time estimate dirty.
            if (MLInfrastructure.MathHelper.AreEqual(VoltageRangeInVolts, 0.0))
            {
                // Older FastHall nodes have a default range of 0. Change to the default range
                VoltageRangeInVolts = DefaultVoltageRange;
            }

            if (MLInfrastructure.MathHelper.AreEqual(CurrentRangeInAmps, 0.0))
            {
                // Older FastHall nodes have a default range of 0. Change to the default range
                CurrentRangeInAmps = DefaultCurrentRange;
            }
        }

        /// <summary>
        /// Clears any list already present before stored members are read; when the field is still
        /// null, nothing happens.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext c)
        {
            SettleTimes?.Clear();
        }

        #endregion

        /// <summary>
        /// Mutable holder for one settle time in seconds that raises PropertyChanged on every set;
        /// the node listens to it in order to revalidate.
        /// </summary>
        public class SettleTimeValue : INotifyPropertyChanged
        {
            private double value;

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// New items start at 0.0 and raise one PropertyChanged at construction, before any
            /// handler can be attached.
            /// </summary>
            public SettleTimeValue()
            {
                Value = 0.0;
            }

            public double Value
            {
                get
                {
                    return value;
                }

                set
                {
                    // There is no equality check, so assigning the same value still raises
                    // PropertyChanged.
                    this.value = value;
                    RaisePropertyChanged();
                }
            }

            /// <summary>
            /// CallerMemberName fills in the calling member's name, so a call from the Value setter
            /// reports "Value".
            /// </summary>
            protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
