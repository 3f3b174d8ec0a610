/*
 * Holds the settings for one four-wire resistance measurement step and turns them into generated
 * VB-style script text. The settings are DataContract-serialized properties, and each setter
 * revalidates and marks the time estimate dirty. BuildScript is the entry point. It registers the
 * result and report globals, puts an init call, an instrument reset and the two report
 * initializers at the start of main, then hands off to AssembleNodeCode. AssembleNodeCode writes
 * the per-run node code and emits the measurement, raw-data and summary-report functions into the
 * subroutines section. Result columns, AddRow arguments and join AppendData calls all come from
 * reflecting FourWireMeasurementResult with the same property filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementNodes.Validators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.MCSPlatform.Sequence;

namespace PrisaDex.MeasurementNodes
{
	/// <summary>
	/// An empty DataContract namespace makes the serializer write the members without an XML
	/// namespace. The node reports one result row per run, and its script output goes to three
	/// sections of the builder: globals, start of main, and node code plus subroutines.
	/// </summary>
	[DataContract(Namespace = "")]
	public class M91FourWireMeasurementNode : NodeWithResults
	{

		#region Private Fields

		/// <summary>
		/// Used as the node's Name by the constructor and written again in OnDeserialized, so any
		/// stored name is replaced on load.
		/// </summary>
		private const string TitleText = "M91 FastHall Four-Wire Measurement";
		/// <summary>
		/// Also substituted by OnDeserialized when a loaded voltage range is zero.
		/// </summary>
		private const double DefaultVoltageRange = 1.0;
		/// <summary>
		/// Also substituted by OnDeserialized when a loaded current range is zero.
		/// </summary>
		private const double DefaultCurrentRange = 0.01;
		/// <summary>
		/// Written into SnrValue whenever UseDefaultSnr changes to true.
		/// </summary>
		private const double DefaultSnrValue = 30.00;

		/// <summary>
		/// The four contact numbers are emitted unchanged as the arguments of the two
		/// ContactPair.Create calls in the generated measurement function.
		/// </summary>
		private int excitationContact1;
		private int excitationContact2;
		private int senseContact1;
		private int senseContact2;
		/// <summary>
		/// Together with useSourceVoltage this picks the excitation mode: current excitation only
		/// when this is true and useSourceVoltage is false; any other combination emits voltage
		/// excitation.
		/// </summary>
		private bool useSourceCurrent;
		private bool useSourceVoltage;
		/// <summary>
		/// Stored in milliseconds but emitted in seconds, so 2 becomes 0.002 in the generated setup
		/// and report.
		/// </summary>
		private double blankingTimeInMilliseconds;
		/// <summary>
		/// Stored in milliamps and divided by 1000 for the script, so the default 10 is emitted as
		/// 0.01.
		/// </summary>
		private double currentInMilliamps;
		private double complianceCurrentInMilliamps;
		private double voltageInVolts;
		/// <summary>
		/// In volts; emitted as the compliance limit only in current-excitation mode.
		/// </summary>
		private double complianceVoltage;
		private bool useReversal;
		private bool applyAutoRange;
		private double voltageRangeInVolts;
		private double currentRangeInAmps;
		private bool turnOffSnr;
		private bool useDefaultSnr;
		private bool useCustomMinimumSnrValue;
		private double snrValue;
		private int maxSamples;
		/// <summary>
		/// Not a DataMember, so it is absent after deserialization until OnDeserialized recreates
		/// it; Validate falls back to an empty result while it is null.
		/// </summary>
		private M91FourWireMeasurementNodeValidator validator;
		private double nplc;

		#endregion

		#region Constructors

		/// <summary>
		/// Every property assignment below goes through its setter, so ValidateModel runs
		/// repeatedly on a partly initialized node. The validator is created first so those runs
		/// use it instead of falling back to an empty result.
		/// </summary>
		public M91FourWireMeasurementNode()
		{
			this.validator = new M91FourWireMeasurementNodeValidator();
			this.Name = TitleText;
			this.IsBranchNode = false;
			this.Icon = ImageResourceLoader.LoadCallingAssemblyBitmap("4-wireMeasurement.png");
			this.VoltageRangeInVolts = DefaultVoltageRange;
			this.CurrentRangeInAmps = DefaultCurrentRange;
			this.UseSourceCurrent = true;
			// Setting this to true also writes DefaultSnrValue into SnrValue through the
			// UseDefaultSnr setter.
			this.UseDefaultSnr = true;

			// set defaults if user has does not change values.
			this.ExcitationContact1 = 1;
			// Defaults give excitation through contacts 1 and 2 and sense on 4 and 3, a 10 mA
			// source with 10 V compliance, and 1 V with 100 mA compliance for voltage mode.
			this.ExcitationContact2 = 2;
			this.SenseContact1 = 4;
			this.SenseContact2 = 3;
			this.BlankingTimeInMilliseconds = 2;
			this.CurrentInMilliamps = 10;
			this.ComplianceVoltage = 10;
			this.VoltageInVolts = 1;
			this.ComplianceCurrentInMilliamps = 100;
			this.UseReversal = true;
			this.ApplyAutoRange = true;
			this.SnrValue = DefaultSnrValue;
			this.MaxSamples = 30;
			this.Nplc = 1;
		}
		#endregion

		#region Node Overrides

		/// <summary>
		/// Marks the node as producing a single result row per execution.
		/// </summary>
		public override bool IsSingleRowMeasurement => true;

		#endregion

		#region Properties
		/// <summary>
		/// All settings share this setter pattern: when SetProperty reports a change, the node
		/// revalidates and flags its time estimate for recalculation. An unchanged value triggers
		/// neither.
		/// </summary>
		[DataMember]
		public double Nplc
		{
			// Emitted with invariant culture as the setup's Nplc value. A loaded value of zero is
			// replaced by 1.
			get => this.nplc;
			set
			{
				if (SetProperty(ref this.nplc, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		/// <summary>
		/// Sent unchanged as the first argument of the excitation ContactPair.Create call and
		/// printed in the summary report.
		/// </summary>
		[DataMember]
		public int ExcitationContact1
		{
			get => this.excitationContact1;
			set
			{
				if (SetProperty(ref this.excitationContact1, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		[DataMember]
		public int ExcitationContact2
		{
			get => this.excitationContact2;
			set
			{
				if (SetProperty(ref this.excitationContact2, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		// Number of contact for sense contact 1
		[DataMember]
		public int SenseContact1
		{
			// Sent unchanged as the first argument of the sense ContactPair.Create call.
			get => this.senseContact1;
			set
			{
				if (SetProperty(ref this.senseContact1, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		// Number of contact for sense contact 2
		[DataMember]
		public int SenseContact2
		{
			get => this.senseContact2;
			set
			{
				if (SetProperty(ref this.senseContact2, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		// If use source Current is selected
		[DataMember]
		public bool UseSourceCurrent
		{
			get => this.useSourceCurrent;
			set
			{
				// Changing this does not touch UseSourceVoltage. The two flags stay independent,
				// and IsInStandardResistanceMode combines them, so voltage mode wins whenever both
				// are true.
				if (SetProperty(ref this.useSourceCurrent, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		// If use source voltage is selected
		[DataMember]
		public bool UseSourceVoltage
		{
			get => this.useSourceVoltage;
			set
			{
				if (SetProperty(ref this.useSourceVoltage, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		[DataMember]
		public double BlankingTimeInMilliseconds
		{
			get => this.blankingTimeInMilliseconds;
			set
			{
				if (SetProperty(ref this.blankingTimeInMilliseconds, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		[DataMember]
		public double CurrentInMilliamps
		{
			// Divided by 1000 both in the setup's ExcitationValue and in the summary report's
			// source-current row.
			get => this.currentInMilliamps;
			set
			{
				if (SetProperty(ref this.currentInMilliamps, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		[DataMember]
		public double ComplianceCurrentInMilliamps
		{
			// Used only in voltage-excitation mode, where it is divided by 1000 to become the
			// compliance limit in amps, so 100 becomes 0.1.
			get => this.complianceCurrentInMilliamps;
			set
			{
				if (SetProperty(ref this.complianceCurrentInMilliamps, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		[DataMember]
		public double VoltageInVolts
		{
			get => this.voltageInVolts;
			set
			{
				if (SetProperty(ref this.voltageInVolts, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		[DataMember]
		public double ComplianceVoltage
		{
			// Used only in current-excitation mode, emitted directly as the compliance limit.
			get => this.complianceVoltage;
			set
			{
				if (SetProperty(ref this.complianceVoltage, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		[DataMember]
		public bool UseReversal
		{
			// Emitted as UseExcitationReversal and printed in the report. bool interpolation gives
			// True or False, which the generated script reads as literals.
			get => this.useReversal;
			set
			{
				if (SetProperty(ref this.useReversal, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		// Apply Auto I/O range
		[DataMember]
		public bool ApplyAutoRange
		{
			// When true, both measurement ranges in the generated setup become SpecialDouble.Auto
			// and the two stored range values are ignored there. The summary report still prints
			// the stored ranges.
			get => this.applyAutoRange;
			set
			{
				if (SetProperty(ref this.applyAutoRange, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		[DataMember]
		public double VoltageRangeInVolts
		{
			// Emitted as a SpecialDouble unless ApplyAutoRange is set. It is treated as the
			// measurement range in current mode and as the excitation measurement range in voltage
			// mode.
			get => this.voltageRangeInVolts;
			set
			{
				if (SetProperty(ref this.voltageRangeInVolts, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		[DataMember]
		public double CurrentRangeInAmps
		{
			// The counterpart of VoltageRangeInVolts, with the range roles swapped between the two
			// excitation modes.
			get => this.currentRangeInAmps;
			set
			{
				if (SetProperty(ref this.currentRangeInAmps, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		// Includes default SNR and no minimum SNR (sets SNR to infinity).
		[DataMember]
		public bool TurnOffSnr
		{
			// When true, the setup's MinimumResistanceSnr is SpecialDouble.Infinity and SnrValue
			// is not sent to the instrument. The summary report still prints SnrValue.
			get => this.turnOffSnr;
			set
			{
				if (SetProperty(ref this.turnOffSnr, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		[DataMember]
		public bool UseDefaultSnr
		{
			get => this.useDefaultSnr;
			set
			{
				if (SetProperty(ref this.useDefaultSnr, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
					// Only the change to true resets SnrValue to 30. Switching to false leaves
					// whatever value SnrValue already holds.
					if (value)
					{
						this.SnrValue = DefaultSnrValue; // set to default
					}
				}
			}
		}

		[DataMember]
		public bool UseCustomMinimumSnrValue
		{
			get => this.useCustomMinimumSnrValue;
			set
			{
				if (SetProperty(ref this.useCustomMinimumSnrValue, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		[DataMember]
		public double SnrValue
		{
			// Sent as MinimumResistanceSnr unless TurnOffSnr is set, and printed in the report
			// with a label chosen by UseDefaultSnr.
			get => this.snrValue;
			set
			{
				if (SetProperty(ref this.snrValue, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		[DataMember]
		public int MaxSamples
		{
			// Emitted as SpecialInteger.Create(n) for MaximumNumberOfSamples. It is also printed
			// in the report next to the count of samples the run actually returned.
			get => maxSamples;
			set
			{
				if (SetProperty(ref this.maxSamples, value))
				{
					this.ValidateModel();
					this.TimeEstimateDirty = true;
				}
			}
		}

		public override string Title => base.Title;

		/// <summary>
		/// DeviceMetadata is used as a single-slot list. Reading returns its first entry or null.
		/// Writing clears it and adds the value only when it is not null, so assigning null leaves
		/// no instrument. Unlike the settings, this setter does not mark the time estimate dirty.
		/// </summary>
		public DeviceInfo SelectedInstrument
		{
			get => DeviceMetadata.FirstOrDefault();
			set
			{
				this.DeviceMetadata.Clear();
				if (value != null)
				{
					this.DeviceMetadata.Add(value);
				}
				this.ValidateModel();
			}
		}

		/// <summary>
		/// The script identifier used for every instrument call, such as Write, MeasureFourWire and
		/// GetFourWireMeasurementResultsJson. A fixed fallback name is used when there is no device
		/// or its name is null.
		/// </summary>
		private string InstrumentName => DeviceMetadata.FirstOrDefault()?.Name ?? "M91FastHall";

		#endregion

		#region Node Script Generation

		/// <summary>
		/// The order of steps matters. The init subroutine is generated before its Call line is
		/// written, the reset follows the init call, and the report initializers run before the
		/// node code. The node code later appends to those reports.
		/// </summary>
		public override void BuildScript(IScriptBuilder scriptBuilder)
		{
			var globalMeasurementResults = new VariableInfo(GetMeasurementResultsVariableName(), "MeasurementResults", null, null, true);

			// Only add this variable as a global variable if we are not nested within some Join
			var isInJoin = this.IsInJoin(scriptBuilder);
			// Inside a join, rows go to the join loop's AppendData calls instead, so no global
			// results table is registered. BuildInitSubroutine and AssembleNodeCode make the same
			// IsInJoin check.
			if (!isInJoin)
			{
				scriptBuilder.GlobalVariables.Add(globalMeasurementResults);
			}

			// The report globals are registered on every call, with names suffixed by
			// ScriptFriendlyAddress, so each node instance gets its own pair.
			var summaryReport = new VariableInfo("summaryReport_" + this.ScriptFriendlyAddress, "Report", null, null, true);
			scriptBuilder.GlobalVariables.Add(summaryReport);
			var rawDataReport = new VariableInfo("rawDataReport_" + this.ScriptFriendlyAddress, "Report", null, null, true);
			scriptBuilder.GlobalVariables.Add(rawDataReport);

			var initFunction = BuildInitSubroutine(scriptBuilder, globalMeasurementResults);

			// BuildInitSubroutine returns the name with its parentheses already attached, so this
			// produces Call InitFourWireMeasurement_<address>().
			scriptBuilder.StartOfMain.AppendLine($"Call {initFunction}");

			// Reset instrument
			scriptBuilder.StartOfMain.AppendLine($"{InstrumentName}.Write(\"*RST\")");

			GenerateBuildInitializeSummaryReport(scriptBuilder, summaryReport);
			GenerateBuildInitializeRawDataReport(scriptBuilder, rawDataReport);

			AssembleNodeCode(scriptBuilder, globalMeasurementResults, summaryReport, rawDataReport);
		}

		/// <summary>
		/// Builds one metadata entry for this node's result table and adds it to the builder.
		/// BuildInitSubroutine calls this with the script builder and then reads the entry back as
		/// the builder's last metadata.
		/// </summary>
		public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
		{
			var exportName = $"Four-Wire Measurement {CurrentAddress} results";
			// Uses the same reflected column list whose order AssembleAddRowCall must match.
			IEnumerable<ColumnInfo> columnInfo = this.BuildColumnInfoList();
			var metadata = this.GetMeasurementResultsMetadata(
				ScriptFriendlyAddress,
				exportName,
				GetMeasurementResultsVariableName(),
				metadataBuilder.Loops,
				columnInfo.ToArray()
			);
			metadataBuilder.AddMetadata(metadata);
		}

		#endregion

		#region Overrides

		/// <summary>
		/// The base comparison runs first. The cast then assumes the other node is of this type.
		/// The two ranges and Nplc are compared with the AreEqual extension, while the other
		/// doubles, including SnrValue, use exact double.Equals.
		/// </summary>
		public override bool Equals(Node model)
		{
			if (!base.Equals(model)) { return false; } // checks ids and names
			var other = (M91FourWireMeasurementNode)model;
			return
				other != null &&
				this.ExcitationContact1.Equals(other.ExcitationContact1) &&
				this.ExcitationContact2.Equals(other.ExcitationContact2) &&
				this.SenseContact1.Equals(other.SenseContact1) &&
				this.SenseContact2.Equals(other.SenseContact2) &&
				this.UseSourceCurrent.Equals(other.UseSourceCurrent) &&
				this.UseSourceVoltage.Equals(other.UseSourceVoltage) &&
				this.BlankingTimeInMilliseconds.Equals(other.BlankingTimeInMilliseconds) &&
				this.CurrentInMilliamps.Equals(other.CurrentInMilliamps) &&
				this.ComplianceCurrentInMilliamps.Equals(other.ComplianceCurrentInMilliamps) &&
				this.VoltageInVolts.Equals(other.VoltageInVolts) &&
				this.ComplianceVoltage.Equals(other.ComplianceVoltage) &&
				this.UseReversal.Equals(other.UseReversal) &&
				this.ApplyAutoRange.Equals(other.ApplyAutoRange) &&
				this.VoltageRangeInVolts.AreEqual(other.VoltageRangeInVolts) &&
				this.CurrentRangeInAmps.AreEqual(other.CurrentRangeInAmps) &&
				this.TurnOffSnr.Equals(other.TurnOffSnr) &&
				this.UseDefaultSnr.Equals(other.UseDefaultSnr) &&
				this.UseCustomMinimumSnrValue.Equals(other.UseCustomMinimumSnrValue) &&
				this.SnrValue.Equals(other.SnrValue) &&
				this.MaxSamples.Equals(other.MaxSamples) &&
				this.Nplc.AreEqual(other.Nplc)
				&& DeviceMetadata.Equals(other.DeviceMetadata);
		}

		/// <summary>
		/// Routes to the Node overload, so both entry points apply the same comparison.
		/// </summary>
		public bool Equals(M91FourWireMeasurementNode other)
		{
			return Equals((Node)other);
		}

		/// <summary>
		/// Starts from a freshly constructed node with the defaults, then assigns every setting.
		/// Most go through setters that each revalidate. SnrValue is assigned after UseDefaultSnr,
		/// so the source's SNR survives even though the UseDefaultSnr setter can overwrite it.
		/// </summary>
		public M91FourWireMeasurementNode Copy()
		{
			var copied = new M91FourWireMeasurementNode
			{
				ExcitationContact1 = this.ExcitationContact1,
				ExcitationContact2 = this.ExcitationContact2,
				SenseContact1 = this.SenseContact1,
				senseContact2 = this.SenseContact2,
				UseSourceVoltage = this.UseSourceVoltage,
				UseSourceCurrent = this.UseSourceCurrent,
				BlankingTimeInMilliseconds = this.BlankingTimeInMilliseconds,
				CurrentInMilliamps = this.CurrentInMilliamps,
				ComplianceCurrentInMilliamps = this.ComplianceCurrentInMilliamps,
				VoltageInVolts = this.VoltageInVolts,
				ComplianceVoltage = this.ComplianceVoltage,
				UseReversal = this.UseReversal,
				ApplyAutoRange = this.ApplyAutoRange,
				VoltageRangeInVolts = this.VoltageRangeInVolts,
				CurrentRangeInAmps = this.CurrentRangeInAmps,
				TurnOffSnr = this.TurnOffSnr,
				UseDefaultSnr = this.UseDefaultSnr,
				UseCustomMinimumSnrValue = this.UseCustomMinimumSnrValue,
				SnrValue = this.SnrValue,
				MaxSamples = this.MaxSamples,
				Nplc = this.Nplc,
				SelectedInstrument = this.SelectedInstrument
			};

			// Base-level state is copied after the settings. The final ValidateModel then checks
			// the fully assembled copy.
			this.CopyHelper(copied);
			copied.ValidateModel();
			return copied;
		}

		public override Node CopyNode()
		{
			return Copy();
		}

		protected override ValidationResult Validate()
		{
			// With no validator, an empty ValidationResult is returned, which carries no errors.
			return this.validator?.Validate(this) ?? new ValidationResult();
		}
		#endregion

		#region Script Generation Helpers
		/// <summary>
		/// The same name is used for the global variable, the metadata entry and the AddRow target,
		/// so the three stay linked.
		/// </summary>
		private string GetMeasurementResultsVariableName() => $"fourWireSummaryResults_{ScriptFriendlyAddress}";

		/// <summary>
		/// Emits a Sub that sets the running step and, outside a join, declares the results table
		/// from this node's metadata. It relies on the metadata just added being the builder's last
		/// entry, and each Indent is paired with an UnIndent so the indent level is restored.
		/// </summary>
		private string BuildInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo globalMeasurementResults)
		{
			var subroutineName = $"InitFourWireMeasurement_{this.ScriptFriendlyAddress}()";
			scriptBuilder.Subroutines.AppendLine();

			//Create the subroutine
			scriptBuilder.Subroutines.Append($"Sub {subroutineName}".Indent(scriptBuilder.CurrentIndent));

			scriptBuilder.Indent();
			scriptBuilder.Subroutines.Append($"Script.SetRunningStep(\"{base.CurrentAddress}\")".Indent(scriptBuilder.CurrentIndent));

			// Only init global variable if we are not nested within some Join
			var isInJoin = this.IsInJoin(scriptBuilder);
			if (!isInJoin)
			{
				this.BuildMeasurementResultsMetadata(scriptBuilder);
				var subMetadata = scriptBuilder.MeasurementResultsMetadata.Last();
				this.DeclareMeasurementResult(scriptBuilder, globalMeasurementResults.Name, subMetadata.Name, subMetadata.Columns);
			}
			scriptBuilder.UnIndent();

			scriptBuilder.Subroutines.Append("End Sub".Indent(scriptBuilder.CurrentIndent));
			return subroutineName;
		}

		/// <summary>
		/// Creates one column per FourWireMeasurementResult property whose type is in the System
		/// namespace, skipping names starting with VoltageY. AssembleAddRowCall iterates
		/// GetProperties with the same filter, so column order and AddRow argument order line up.
		/// </summary>
		private IEnumerable<ColumnInfo> BuildColumnInfoList()
		{
			// We need to build a column object for each value in the four-wire result
			var columnInfos = new List<ColumnInfo>();
			foreach (PropertyInfo propertyInfo in typeof(FourWireMeasurementResult).GetProperties())
			{
				if (propertyInfo.PropertyType.Namespace == "System" && !propertyInfo.Name.StartsWith("VoltageY"))
				{
					DataType datatype;

					string lowerCaseProperty = propertyInfo.Name;
					// The unit suffix picks a measured data type. For example, a name ending in
					// InOhms becomes MeasuredResistance.
					if (lowerCaseProperty.EndsWith("InAmps"))
					{
						datatype = DataType.MeasuredCurrent;
					}
					else if (lowerCaseProperty.EndsWith("InVolts"))
					{
						datatype = DataType.MeasuredVoltage;
					}
					else if (lowerCaseProperty.EndsWith("InOhms"))
					{
						datatype = DataType.MeasuredResistance;
					}
					else
					{
						// Any other property maps by its CLR type name, so a Boolean property
						// needs a DataType member named Boolean; Enum.Parse throws
						// ArgumentException when no such member exists.
						datatype = (DataType)Enum.Parse(typeof(DataType), propertyInfo.PropertyType.Name);
					}
					columnInfos.Add(new ColumnInfo(this.Id, propertyInfo.Name, datatype, $"{propertyInfo.Name}"));

				}
			}
			return columnInfos;
		}

		/// <summary>
		/// Writes resultsName.AddRow( to the node code, then the loop values, then the filtered
		/// result fields. builderTemp collects one output line at a time and flushes it into
		/// NodeCode at the raised indent.
		/// </summary>
		private void AssembleAddRowCall(IScriptBuilder scriptBuilder, VariableInfo measurementResults, VariableInfo fourWireResult)
		{
			var builderTemp = new StringBuilder();
			var builderFinal = scriptBuilder.NodeCode;
			// Start AddRow command
			builderFinal.Append($"{measurementResults.Name}.AddRow(".Indent(scriptBuilder.CurrentIndent));

			// Increase the indent again since the parameters of AddRow continue onto multiple lines, indent needs to match
			// the tail end of the AddRow command
			scriptBuilder.Indent();

			// Loop variables go first
			var delimiter = string.Empty;
			// Loops are taken in reverse list order. Each contributes its nominal variable name
			// and, when present, the inline code of its measured value.
			foreach (var loop in scriptBuilder.Loops.Reverse())
			{
				builderTemp.Append(delimiter);
				builderTemp.Append(loop.NominalValueVar.Name);
				delimiter = ", ";

				// Measured value is optional
				if (loop.MeasuredValueVar != null)
				{
					builderTemp.Append(delimiter);
					builderTemp.Append(loop.MeasuredValueVar.InlineCode);
				}
			}

			// Write the four wire values to the AddRow command
			if (builderTemp.Length > 0)
			{
				// A trailing comma ends the loop line, and the delimiter is reset so the first
				// result field does not get a second comma.
				builderTemp.Append(delimiter);
				delimiter = string.Empty;
				builderFinal.Append(builderTemp.ToString().Indent(scriptBuilder.CurrentIndent));
				builderTemp.Clear();
			}

			// Use a counter to print out 3 expressions per line for readability
			var counter = 0;
			foreach (PropertyInfo pi in typeof(FourWireMeasurementResult).GetProperties())
			{
				if (pi.PropertyType.Namespace == "System" && !pi.Name.StartsWith("VoltageY"))
				{
					++counter;
					builderTemp.Append(delimiter);
					if (counter == 3)
					{
						builderFinal.Append(builderTemp.ToString().Indent(scriptBuilder.CurrentIndent));
						builderTemp.Clear();
						counter = 0;
					}
					builderTemp.Append($"{fourWireResult.Name}.{pi.Name}");
					delimiter = ", ";
				}

			}

			// Close out the AddRow Command
			builderTemp.Append(")");
			builderFinal.Append(builderTemp.ToString().Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();
		}

		// Replace AddRow with AppendData
		private void AssembleJoinAppenderCalls(VbCodeBuilder nodeBlock, LoopInfo joinLoop, IVariableInfo fourWireResultInfo)
		{
			// Properties are sorted by MetadataToken, then given the same System-namespace and
			// VoltageY filter as the column list. The VoltageY check runs on the prefixed string,
			// so the result variable name is part of the prefix it tests.
			var fourWireProperties = typeof(FourWireMeasurementResult).GetProperties()
				.OrderBy(p => p.MetadataToken)
				.Where(p => p.PropertyType.Namespace == "System")
				.Select(p => $"{fourWireResultInfo.Name}.{p.Name}")
				.Where(p => !p.StartsWith($"{fourWireResultInfo.Name}.VoltageY"))
				.ToArray();

			var loopVariable = $"{joinLoop.LoopRowTargetVariable.Name}.AppendData";
			// Emits one AppendData call per field instead of a single AddRow.
			foreach (var property in fourWireProperties)
			{
				nodeBlock.AppendCode($"{loopVariable}({property})");
			}

		}

		/// <summary>
		/// Appends empty parentheses, so RunFourWire_x becomes RunFourWire_x().
		/// </summary>
		private string AssembleSubCall(string subName)
		{
			var builder = new StringBuilder(subName);
			builder.Append("()");
			return builder.ToString();
		}

		/// <summary>
		/// Returns a VB concatenation fragment that follows the literal Run. For two loops with
		/// nominal values a and b in list order, it yields &amp; " " &amp; b &amp; ", " &amp; a.
		/// With no nominal values, it yields &amp; " 1", which gives Run 1.
		/// </summary>
		private string AssembleLoopIdentificationString(IEnumerable<LoopInfo> loops)
		{
			// Reuses the array when the caller passed one, so the sequence is not enumerated more
			// than once.
			var actualLoops = loops as LoopInfo[] ?? loops.ToArray();
			var onlyAddNominalValues = actualLoops.Where(li => li.NominalValueVar != null).ToList();
			if (!onlyAddNominalValues.Any()) // This should never happen since "Measure Four Wire" cannot exist on it's own outside of a Loop, but protect against this gracefully
			{
				return " & \" 1\"";
			}
			return " & \" \" & " + this.AssembleLoopNamesAsArguments(onlyAddNominalValues, false, " & \", \" & ");
		}

		private string AssembleLoopNamesAsArguments(IEnumerable<LoopInfo> loops, bool endWithDelimiter = false, string delimiter = ", ")
		{
			var builder = new StringBuilder();
			var currentDelimiter = string.Empty;
			// Only loops with a nominal variable take part, in reverse order. Field and
			// Temperature values get .ToString() so the VB string concatenation receives strings.
			foreach (var loop in loops.Reverse().Where(l => l.NominalValueVar != null))
			{
				builder.Append(currentDelimiter);
				builder.Append(loop.NominalValueVar.Name);

				var type = loop.NominalValueVar.Type;
				if (type.Equals("Field") || type.Equals("Temperature"))
				{
					builder.Append(".ToString()");
				}
				currentDelimiter = delimiter;
			}
			// The trailing delimiter is added only when at least one name was written, so an empty
			// result stays empty.
			if (endWithDelimiter && !string.IsNullOrEmpty(builder.ToString()))
			{
				builder.Append(currentDelimiter);
			}
			return builder.ToString();
		}

		private string AssembleLoopNamesAsParameters(IEnumerable<LoopInfo> loops, bool endWithDelimiter = false, string delimiter = ", ")
		{
			var builder = new StringBuilder();
			var currentDelimiter = string.Empty;
			// Builds a parameter list of name As Type entries in reverse loop order. A
			// measured-value parameter follows its loop's nominal parameter when one exists.
			foreach (var loop in loops.Reverse().Where(l => l.NominalValueVar != null))
			{
				builder.Append(currentDelimiter);
				builder.Append(loop.NominalValueVar.Name);
				builder.Append(" As ");
				builder.Append(loop.NominalValueVar.Type);
				currentDelimiter = delimiter;

				// Measured value is optional
				if (loop.MeasuredValueVar != null)
				{
					builder.Append(currentDelimiter);
					builder.Append(loop.MeasuredValueVar.Name);
					builder.Append(" As ");
					builder.Append(loop.MeasuredValueVar.Type);
				}
			}

			// The trailing delimiter lets GenerateSummaryReportSubroutine put its result parameter
			// straight after the loop parameters. With no loops it adds nothing, so the result
			// parameter comes first.
			if (endWithDelimiter && !string.IsNullOrEmpty(builder.ToString()))
			{
				builder.Append(currentDelimiter);
			}
			return builder.ToString();
		}

		/// <summary>
		/// The order is: running step, measurement function and the assignment of its result, row
		/// output, then the raw-data and summary report calls. The raw-data call must follow the
		/// measurement because it reads the instrument's latest results.
		/// </summary>
		private void AssembleNodeCode(IScriptBuilder scriptBuilder, VariableInfo globalMeasurementResults, VariableInfo summaryReport, VariableInfo rawDataReport)
		{
			scriptBuilder.NodeCode.AppendLine($"Script.SetRunningStep(\"{base.CurrentAddress}\")");

			var measurementSubroutineName = GenerateRunFourWireFunction(scriptBuilder);
			var measurementSubCall = AssembleSubCall(measurementSubroutineName);
			var fourWireResult = new VariableInfo($"fourWireResult_{ScriptFriendlyAddress}", "FourWireMeasurementResult", null, null, true);
			scriptBuilder.NodeCode.Append(fourWireResult.BuildCode(scriptBuilder.CurrentIndent));
			scriptBuilder.NodeCode.Append(($"{fourWireResult.Name} = {measurementSubCall}").Indent(scriptBuilder.CurrentIndent));

			// A join routes each field to the current loop's row target. Otherwise one AddRow goes
			// to the global table declared in the init subroutine.
			if (this.IsInJoin(scriptBuilder))
			{
				var joinLoop = scriptBuilder.CurrentLoop;
				var nodeBlock = new VbCodeBuilder(scriptBuilder.CurrentIndent);
				this.AssembleJoinAppenderCalls(nodeBlock, joinLoop, fourWireResult);
				scriptBuilder.NodeCode.Append(nodeBlock);
			}
			else
			{
				this.AssembleAddRowCall(scriptBuilder, globalMeasurementResults, fourWireResult);
			}

			//Generate Raw Data Subroutine
			var showFourWireRawDataSubroutine = this.GenerateShowRawDataSubroutine(scriptBuilder);
			var showFourWireRawDataSubroutineCall = this.AssembleSubCall(scriptBuilder.Loops, showFourWireRawDataSubroutine);

			scriptBuilder.NodeCode.Append($"{rawDataReport.Name}.AppendText({showFourWireRawDataSubroutineCall})".Indent(scriptBuilder.CurrentIndent));

			//Generate Summary Report Subroutine
			var summaryReportSubroutine = this.GenerateSummaryReportSubroutine(scriptBuilder);
			var summaryReportSummaryCall = this.AssembleSubCall(scriptBuilder.Loops, summaryReportSubroutine, fourWireResult);

			scriptBuilder.NodeCode.Append($"{summaryReport.Name}.AppendText({summaryReportSummaryCall})".Indent(scriptBuilder.CurrentIndent));
		}

		/// <summary>
		/// Emits a function that fills a FourWireMeasurementSetup inside a With block and returns
		/// the instrument's MeasureFourWire result for it. Setting values are baked in as literals
		/// at generation time.
		/// </summary>
		private string GenerateRunFourWireFunction(IScriptBuilder scriptBuilder)
		{
			scriptBuilder.Subroutines.AppendLine();
			var functionName = $"RunFourWire_{ScriptFriendlyAddress}";

			var resultObj = new VariableInfo("result", "FourWireMeasurementResult", null, null, true);
			scriptBuilder.Subroutines.AppendLine($"Function {functionName} As {resultObj.Type}");
			scriptBuilder.Indent();

			var setup = new VariableInfo("setup", "FourWireMeasurementSetup", null, null, true);
			scriptBuilder.Subroutines.Append(setup.BuildCode(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"{setup.Name} = {setup.Type}.Create".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"With {setup.Name}".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();

			// Write the Four wire directives to the instrument
			scriptBuilder.Subroutines.Append($".{"ContactPairExcitation"} = {"ContactPair"}.{"Create"}({this.ExcitationContact1}, {this.ExcitationContact2})".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($".{"ContactPairSense"} = {"ContactPair"}.{"Create"}({this.SenseContact1}, {this.SenseContact2})".Indent(scriptBuilder.CurrentIndent));

			// Invariant culture keeps the decimal point a period, so 0.01 is never written as 0,01
			// under a comma-decimal culture.
			string excitationMeasurementRange = this.CurrentRangeInAmps.ToString(CultureInfo.InvariantCulture);
			string measurementRange = this.VoltageRangeInVolts.ToString(CultureInfo.InvariantCulture);

			if (this.ApplyAutoRange)
			{
				excitationMeasurementRange = measurementRange = $"{"SpecialDouble"}.{"Auto"}";
			}

			// Current mode uses the voltage range to measure and the current range for the
			// excitation measurement. The voltage branch swaps them and sends the milliamp
			// compliance divided by 1000.
			if (IsInStandardResistanceMode())
			{
				scriptBuilder.Subroutines.Append($".ExcitationType = ExcitationType.Current".Indent(scriptBuilder.CurrentIndent));
				scriptBuilder.Subroutines.Append(FormattableString.Invariant($".{"ComplianceLimit"} = {this.ComplianceVoltage}").Indent(scriptBuilder.CurrentIndent));
				scriptBuilder.Subroutines.Append(FormattableString.Invariant($".{"ExcitationValue"} = {this.CurrentInMilliamps / 1000}").Indent(scriptBuilder.CurrentIndent));
				scriptBuilder.Subroutines.Append($".{"MeasurementRange"} = {"SpecialDouble"}.{"Create"}({measurementRange})".Indent(scriptBuilder.CurrentIndent));
				scriptBuilder.Subroutines.Append($".{"ExcitationMeasurementRange"} = {"SpecialDouble"}.{"Create"}({excitationMeasurementRange})".Indent(scriptBuilder.CurrentIndent));
			}
			else
			{
				scriptBuilder.Subroutines.Append($".ExcitationType = ExcitationType.Voltage".Indent(scriptBuilder.CurrentIndent));
				scriptBuilder.Subroutines.Append(FormattableString.Invariant($".{"ComplianceLimit"} = {this.ComplianceCurrentInMilliamps / 1000}").Indent(scriptBuilder.CurrentIndent));
				scriptBuilder.Subroutines.Append(FormattableString.Invariant($".{"ExcitationValue"} = {this.VoltageInVolts}").Indent(scriptBuilder.CurrentIndent));
				scriptBuilder.Subroutines.Append($".{"MeasurementRange"} = {"SpecialDouble"}.{"Create"}({excitationMeasurementRange})".Indent(scriptBuilder.CurrentIndent));
				scriptBuilder.Subroutines.Append($".{"ExcitationMeasurementRange"} = {"SpecialDouble"}.{"Create"}({measurementRange})".Indent(scriptBuilder.CurrentIndent));
			}

			// The excitation range is always automatic, whatever ApplyAutoRange says.
			scriptBuilder.Subroutines.Append(FormattableString.Invariant($".{"BlankingTimeInSeconds"} = {"SpecialDouble"}.{"Create"}({this.BlankingTimeInMilliseconds / 1000})").Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($".{"ExcitationRange"} = {"SpecialDouble"}.{"Auto"}".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(FormattableString.Invariant($".{"MaximumNumberOfSamples"} = {"SpecialInteger"}.{"Create"}({this.MaxSamples})").Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(FormattableString.Invariant($".{"Nplc"} = {this.Nplc}").Indent(scriptBuilder.CurrentIndent));


			// Default and custom SNR choices both reach the else branch; only TurnOffSnr changes
			// what is sent.
			if (this.TurnOffSnr)
			{
				scriptBuilder.Subroutines.Append($".{"MinimumResistanceSnr"} = {"SpecialDouble"}.{"Infinity"}".Indent(scriptBuilder.CurrentIndent));
			}
			else
			{
				// if Default SNR is selected or the user picked a specific value
				scriptBuilder.Subroutines.Append(FormattableString.Invariant($".{"MinimumResistanceSnr"} = {"SpecialDouble"}.{"Create"}({this.SnrValue})").Indent(scriptBuilder.CurrentIndent));
			}
			scriptBuilder.Subroutines.Append($".{"UseExcitationReversal"} = {UseReversal}".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();

			scriptBuilder.Subroutines.Append("End With".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(resultObj.BuildCode(0).Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"{resultObj.Name} = {InstrumentName}.{"MeasureFourWire"}({setup.Name})".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"Return {resultObj.Name}".Indent(scriptBuilder.CurrentIndent));

			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.AppendLine("End Function");
			return functionName;
		}

		/// <summary>
		/// Emits a function that takes the loop parameters and the measurement result and returns
		/// an HTML fragment. The setup rows print node settings fixed at generation time. The
		/// results rows read the result object when the script runs.
		/// </summary>
		private string GenerateSummaryReportSubroutine(IScriptBuilder scriptBuilder)
		{
			scriptBuilder.Subroutines.AppendLine();
			var reportContents = new VariableInfo("reportContents", "String", null, null, true);
			var runInfo = new VariableInfo("runInfo", "String", null, null, true);

			var reportSubroutineName = $"GenerateSummaryFourWire_{this.ScriptFriendlyAddress}";

			var fourWireResult = new VariableInfo("result", "FourWireMeasurementResult", null, null, true);
			var loopParameters = this.AssembleLoopNamesAsParameters(scriptBuilder.Loops, true);
			scriptBuilder.Subroutines.AppendLine($"Function {reportSubroutineName}({loopParameters}{fourWireResult.Name} As {fourWireResult.Type}) As {reportContents.Type}");
			scriptBuilder.Indent();

			scriptBuilder.Subroutines.AppendLine(reportContents.BuildCode(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(runInfo.BuildCode(scriptBuilder.CurrentIndent));
			var runInfoLoop = this.AssembleLoopIdentificationString(scriptBuilder.Loops);
			scriptBuilder.Subroutines.AppendLine($"{runInfo.Name} = \"Run\"{runInfoLoop}".Indent(scriptBuilder.CurrentIndent));

			// Doubled braces come out as single braces, so the script line reads reportContents =
			// $"<h2>Four-wire Results: {runInfo}</h2>".
			scriptBuilder.Subroutines.AppendLine($"{reportContents.Name} = $\"<h2>Four-wire Results: {{{runInfo.Name}}}</h2>\"".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= \"<br/><strong>Four-wire Setup</strong> <br/><br/>\"".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"     {{\"Excitation Contact Pair\".{"PadRight"}(30)}} {{{this.ExcitationContact1}}}, {{{this.ExcitationContact2}}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"     {{\"Sense Contact Pair\".{"PadRight"}(30)}} {{{this.SenseContact1}}}, {{{this.SenseContact2}}}<br/>\"".Indent(scriptBuilder.CurrentIndent));

			// The source row matches the excitation mode, showing current in amps or voltage in
			// volts.
			if (IsInStandardResistanceMode())
			{
				scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{reportContents.Name} &= $\"     {{\"Excitation Source Current\".{"PadRight"}(30)}} {{{"Script"}.{"FormatEngineeringWithFullUnits"}({this.CurrentInMilliamps / 1000}, 0.001, \"amp\").{"PadRight"}(15)}}<br/>\"").Indent(scriptBuilder.CurrentIndent));
			}
			else
			{
				scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{reportContents.Name} &= $\"     {{\"Excitation Source Voltage\".{"PadRight"}(30)}} {{{"Script"}.{"FormatEngineeringWithFullUnits"}({this.VoltageInVolts}, 0.001, \"volt\").{"PadRight"}(15)}}<br/>\"").Indent(scriptBuilder.CurrentIndent));
			}

			scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{reportContents.Name} &= $\"     {{\"Blanking Time\".{"PadRight"}(30)}} {{{"Script"}.{"FormatEngineeringWithFullUnits"}({this.BlankingTimeInMilliseconds / 1000}, 0.001, \"sec\").{"PadRight"}(15)}}<br/>\"").Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"     {{\"Maximum Number of Samples\".{"PadRight"}(30)}} {{\"{this.MaxSamples}\".{"PadRight"}(15)}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
			// Unlike the maximum above, this count is read from the result's sample collection at
			// run time.
			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"     {{\"Number of Samples\".PadRight(30)}} {{{fourWireResult.Name}.FourWireMeasurementSamples.Count.ToString.PadRight(15)}}<br/>\"".Indent(scriptBuilder.CurrentIndent));

			// Only the label changes; both branches print SnrValue.
			if (this.UseDefaultSnr)
			{
				scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{reportContents.Name} &= $\"     {{\"Minimum SNR (default)\".{"PadRight"}(30)}} {{\"{this.SnrValue}\".{"PadRight"}(15)}}<br/>\"").Indent(scriptBuilder.CurrentIndent));
			}
			else
			{
				scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{reportContents.Name} &= $\"     {{\"Minimum SNR\".{"PadRight"}(30)}} {{\"{this.SnrValue}\".{"PadRight"}(15)}}<br/>\"").Indent(scriptBuilder.CurrentIndent));
			}

			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"     {{\"{"Use excitation reversal"}\".{"PadRight"}(30)}} {{{this.UseReversal}}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
			// Prints the stored ranges even when ApplyAutoRange made the instrument use automatic
			// ranging.
			scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{reportContents.Name} &= $\"     {{\"{"Voltage Measurement Range"}\".{"PadRight"}(30)}} {{{"Script"}.{"FormatEngineeringWithFullUnits"}({this.VoltageRangeInVolts}, 0.001, \"volt\").{"PadRight"}(15)}}<br/>\"").Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{reportContents.Name} &= $\"     {{\"{"Current Measurement Range"}\".{"PadRight"}(30)}} {{{"Script"}.{"FormatEngineeringWithFullUnits"}({this.CurrentRangeInAmps}, 0.001, \"amp\").{"PadRight"}(15)}}<br/>\"").Indent(scriptBuilder.CurrentIndent));

			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= \"<br/><strong>Four-wire Results</strong> <br/><br/>\"".Indent(scriptBuilder.CurrentIndent));

			// The relative error from average and standard error is passed as the precision
			// argument to both formatting calls, so the average and its error print as average ±
			// error with matching precision.
			var resistanceRelativeError = new VariableInfo("resistanceRelativeError", "Double", null, null, true);
			scriptBuilder.Subroutines.Append(resistanceRelativeError.BuildCode(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"{resistanceRelativeError.Name} = Script.{nameof(ScriptHelpers.RelativeError)}({fourWireResult.Name}.ResistanceAverageInOhms, {fourWireResult.Name}.ResistanceStandardErrorInOhms)".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append("Dim averageValue as String".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"averageValue = {"Script"}.{"FormatEngineeringWithFullUnits"}({fourWireResult.Name}.ResistanceAverageInOhms, {resistanceRelativeError.Name}, \"ohm\")".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append("Dim averageValueStdErr as String".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"averageValueStdErr = {"Script"}.{"FormatEngineeringWithFullUnits"}({fourWireResult.Name}.ResistanceStandardErrorInOhms, {resistanceRelativeError.Name}, \"ohm\")".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"averageValue = averageValue & \" ± \" & averageValueStdErr".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"     {{\"Average resistance\".{"PadRight"}(30)}} {{averageValue.{"PadRight"}(15)}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine();

			// The SNR row is left out when the result's ResistanceSnr is NaN.
			scriptBuilder.Subroutines.Append($"If Not {"Double"}.{"IsNaN"}({fourWireResult.Name}.ResistanceSnr) Then".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.Append(($"{reportContents.Name} &= $\"     {{\"Resistance SNR\".{"PadRight"}(30)}} {{{fourWireResult.Name}.{"ResistanceSnr"}.{"ToString"}.{"PadRight"}(15)}}<br/>\"").Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.Append($"End If".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine();


			var currentRelativeError = new VariableInfo("currentRelativeError", "Double", null, null, true);
			scriptBuilder.Subroutines.Append(currentRelativeError.BuildCode(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"{currentRelativeError.Name} = Script.{nameof(ScriptHelpers.RelativeError)}({fourWireResult.Name}.CurrentAverageInAmps, {fourWireResult.Name}.CurrentStandardErrorInAmps)".Indent(scriptBuilder.CurrentIndent));
			var voltageRelativeError = new VariableInfo("voltageRelativeError", "Double", null, null, true);
			scriptBuilder.Subroutines.Append(voltageRelativeError.BuildCode(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"{voltageRelativeError.Name} = Script.{nameof(ScriptHelpers.RelativeError)}({fourWireResult.Name}.VoltageAverageInVolts, {fourWireResult.Name}.VoltageStandardErrorInVolts)".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"averageValue = {"Script"}.{"FormatEngineeringWithFullUnits"}({fourWireResult.Name}.VoltageAverageInVolts, {voltageRelativeError.Name}, \"volt\")".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"averageValueStdErr = {"Script"}.{"FormatEngineeringWithFullUnits"}({fourWireResult.Name}.VoltageStandardErrorInVolts, {voltageRelativeError.Name}, \"volt\")".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"averageValue = averageValue & \" ± \" & averageValueStdErr".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"     {{\"Average voltage\".{"PadRight"}(30)}} {{averageValue.{"PadRight"}(15)}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"averageValue = {"Script"}.{"FormatEngineeringWithFullUnits"}({fourWireResult.Name}.CurrentAverageInAmps, {currentRelativeError.Name}, \"amp\")".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"averageValueStdErr = {"Script"}.{"FormatEngineeringWithFullUnits"}({fourWireResult.Name}.CurrentStandardErrorInAmps, {currentRelativeError.Name}, \"amp\")".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"averageValue = averageValue & \" ± \" & averageValueStdErr".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"     {{\"Average current\".{"PadRight"}(30)}} {{averageValue.{"PadRight"}(15)}}<br/>\"".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine();

			// Each flag opens a red span when true and a black one otherwise. The flag's own row
			// closes the span.
			scriptBuilder.Subroutines.Append($"If {fourWireResult.Name}.{"VoltageOverload"} Then".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"<span style = \"\"color:red;\"\">\"".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.Append($"Else".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"<span style = \"\"color:black;\"\">\"".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.Append($"End If".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine();
			scriptBuilder.Subroutines.Append(($"{reportContents.Name} &= $\"     {{\"Voltage overload\".{"PadRight"}(30)}} {{{fourWireResult.Name}.{"VoltageOverload"}}}</span><br/>\"").Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine();

			scriptBuilder.Subroutines.Append($"If {fourWireResult.Name}.{"CurrentOverload"} Then".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"<span style = \"\"color:red;\"\">\"".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.Append($"Else".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"<span style = \"\"color:black;\"\">\"".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.Append($"End If".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine();
			scriptBuilder.Subroutines.Append(($"{reportContents.Name} &= $\"     {{\"Current overload\".{"PadRight"}(30)}} {{{fourWireResult.Name}.{"CurrentOverload"}}}</span><br/>\"").Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine();

			scriptBuilder.Subroutines.Append($"If {fourWireResult.Name}.{"InCompliance"} Then".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"<span style = \"\"color:red;\"\">\"".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.Append($"Else".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.Append($"{reportContents.Name} &= $\"<span style = \"\"color:black;\"\">\"".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.Append($"End If".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine();
			scriptBuilder.Subroutines.Append(($"{reportContents.Name} &= $\"     {{\"Compliance\".{"PadRight"}(30)}} {{{fourWireResult.Name}.{"InCompliance"}}}</span><br/><br/><br/>\"").Indent(scriptBuilder.CurrentIndent));

			scriptBuilder.Subroutines.Append(($"{reportContents.Name} &= $\"     {{\"Start\".{"PadRight"}(30)}} {{{fourWireResult.Name}.{"StartTime"}}}<br/>\"").Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(($"{reportContents.Name} &= $\"     {{\"End\".{"PadRight"}(30)}} {{{fourWireResult.Name}.{"EndTime"}}}<br/>\"").Indent(scriptBuilder.CurrentIndent));

			// The backslashes escape the colon and period in the custom TimeSpan format, giving
			// minutes:seconds.milliseconds.
			scriptBuilder.Subroutines.AppendLine(($"{reportContents.Name} &= $\"     {{\"Duration\".{"PadRight"}(30)}} {{{"TimeSpan"}.{"FromSeconds"}({fourWireResult.Name}.{"DurationInSeconds"}).ToString(\"mm\\:ss\\.fff\")}}<br/>\"").Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"Return {reportContents.Name}".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();

			scriptBuilder.Subroutines.Append("End Function".Indent(scriptBuilder.CurrentIndent));
			return reportSubroutineName;
		}

		/// <summary>
		/// Emits a start-of-main block that opens the summary report only while its variable is
		/// still Nothing. The Simulated marker is decided at generation time from the selected
		/// device. The logo path is resolved on the generating machine's common documents folder
		/// and embedded as a literal.
		/// </summary>
		private void GenerateBuildInitializeSummaryReport(IScriptBuilder scriptBuilder, VariableInfo report)
		{
			scriptBuilder.StartOfMain.AppendLine();
			scriptBuilder.StartOfMain.Append($"If {report.Name} Is Nothing Then".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();

			var reportName = $"\"{"Summary Report"}\"";
			scriptBuilder.StartOfMain.Append($"{report.Name} = {"Script"}.{"ShowReport"}({reportName})".Indent(scriptBuilder.CurrentIndent));

			var htmlTitle = $"\"<h1>M91 {"Summary Report"}";
			if (SelectedInstrument?.Device != null && SelectedInstrument.Device.IsSimulated)
			{
				htmlTitle += $" - <span style='color:red;'>Simulated</span>";
			}
			htmlTitle += $"</h1>\"";

			var logoImagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "MeasureLINK\\Pre-installed Scripts\\prisadex-logo.png");
			scriptBuilder.StartOfMain.Append($"{report.Name}.ShowHtml(ChrW(&HFEFF) & {"\"<meta charset = \"\"UTF-8\"\"/><img src=\"\""}{logoImagePath}\"\"/> \" & \"<div  style = \"\"font-size:large\"{htmlTitle})".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();
			scriptBuilder.StartOfMain.Append($"End If".Indent(scriptBuilder.CurrentIndent));
		}

		/// <summary>
		/// Emits the same guarded initializer as the summary report, but with the raw-data report
		/// name and title.
		/// </summary>
		private void GenerateBuildInitializeRawDataReport(IScriptBuilder scriptBuilder, VariableInfo report)
		{
			scriptBuilder.StartOfMain.AppendLine();
			scriptBuilder.StartOfMain.Append($"If {report.Name} Is Nothing Then".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();

			var reportName = $"\"{"Raw Data"}\"";
			scriptBuilder.StartOfMain.Append($"{report.Name} = {"Script"}.{"ShowReport"}({reportName})".Indent(scriptBuilder.CurrentIndent));

			var htmlTitle = $"\"<h1>M91 {"Raw Data"}";
			if (SelectedInstrument?.Device != null && SelectedInstrument.Device.IsSimulated)
			{
				htmlTitle += $" - <span style='color:red;'>Simulated</span>";
			}
			htmlTitle += $"</h1>\"";

			var logoImagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "MeasureLINK\\Pre-installed Scripts\\prisadex-logo.png");
			scriptBuilder.StartOfMain.Append($"{report.Name}.ShowHtml(ChrW(&HFEFF) & {"\"<meta charset = \"\"UTF-8\"\"/><img src=\"\""}{logoImagePath}\"\"/> \" & \"<div  style = \"\"font-size:large\"{htmlTitle})".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();
			scriptBuilder.StartOfMain.Append($"End If".Indent(scriptBuilder.CurrentIndent));
		}

		/// <summary>
		/// Emits a function that takes the loop parameters without a trailing delimiter and returns
		/// the run label plus the instrument's four-wire results JSON formatted by
		/// Script.FormatJson. It reads whatever results the instrument holds when it is called.
		/// </summary>
		private string GenerateShowRawDataSubroutine(IScriptBuilder scriptBuilder)
		{
			scriptBuilder.Subroutines.AppendLine();
			var reportContents = new VariableInfo("reportContents", "String", null, null, true);
			var runInfo = new VariableInfo("runInfo", "String", null, null, true);

			var showRawDataSubRoutineName = $"ShowRawDataFourWire_{this.ScriptFriendlyAddress}";
			var loopParameters = this.AssembleLoopNamesAsParameters(scriptBuilder.Loops);
			scriptBuilder.Subroutines.Append($"Function {showRawDataSubRoutineName}({loopParameters}) As String".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.AppendLine($"Script.SetRunningStep(\"{this.CurrentAddress}\")".Indent(scriptBuilder.CurrentIndent));

			scriptBuilder.Subroutines.AppendLine(reportContents.BuildCode(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(runInfo.BuildCode(scriptBuilder.CurrentIndent));
			var runInfoLoops = this.AssembleLoopIdentificationString(scriptBuilder.Loops);
			scriptBuilder.Subroutines.AppendLine($"{runInfo.Name} = \"Run\"{runInfoLoops}".Indent(scriptBuilder.CurrentIndent));

			scriptBuilder.Subroutines.Append($"{reportContents.Name} = $\"<h2>Four-wire Raw Data: {{{runInfo.Name}}}</h2>\"".Indent(scriptBuilder.CurrentIndent));

			scriptBuilder.Subroutines.AppendLine($"{reportContents.Name} &= {"Script"}.{"FormatJson"}({this.InstrumentName}.{"GetFourWireMeasurementResultsJson"})".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append($"Return {reportContents.Name}".Indent(scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();

			scriptBuilder.Subroutines.Append("End Function".Indent(scriptBuilder.CurrentIndent));
			return showRawDataSubRoutineName;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// True only for UseSourceCurrent true and UseSourceVoltage false. Both true, both false,
		/// or voltage alone all select voltage excitation.
		/// </summary>
		private bool IsInStandardResistanceMode()
		{
			return this.UseSourceCurrent && !this.UseSourceVoltage;
		}

		#endregion

		#region Deserialization Hook

		/// <summary>
		/// DataContract deserialization does not run the constructor, so the validator and name are
		/// restored here. Ranges and Nplc that load as zero, including members absent from the
		/// data, are replaced with their defaults. Those setters revalidate as they go.
		/// </summary>
		[OnDeserialized]
		private void OnDeserialized(StreamingContext c)
		{
			if (this.validator == null) { this.validator = new M91FourWireMeasurementNodeValidator(); }
			this.Name = TitleText;

			if (this.VoltageRangeInVolts.AreEqual(0))
			{
				VoltageRangeInVolts = DefaultVoltageRange;
			}
			if (this.CurrentRangeInAmps.AreEqual(0))
			{
				CurrentRangeInAmps = DefaultCurrentRange;
			}

			if (Nplc.AreEqual(0))
			{
				Nplc = 1;

			}
		}
		#endregion
	}
}
