/*
 * Describes one step of a measurement sequence that drives an M91FastHallDriver instrument by
 * emitting script text rather than by calling the driver itself. The user settings are contacts,
 * excitation type, amplitudes, compliances, measure ranges, sample count and sample spacing; each
 * is a data-contract property whose setter revalidates on change. BuildScript registers a global
 * results variable and then appends three subroutines and their calls, in order. The first
 * declares the results table from column metadata, and the second builds three charts over that
 * table. The third resets the instrument, configures mux, source and ranges, samples in a loop
 * with one row per pass, and switches the source off. After deserialization the validator is
 * rebuilt and any stored numeric ranges are converted into the enum ranges.
 */
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementNodes.Validators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.ReadOnlyCorrectExperimentalResult;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.ResultsDisplay;
using PrisaDex.ResultsDisplay.Charts;
using MCSPlatformCommon.Drivers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows.Media;

namespace PrisaDex.MeasurementNodes
{
	/// <summary>
	/// The data-contract serializer saves only members marked DataMember and does not run the
	/// constructor on load, which is why OnDeserialized rebuilds the validator.
	/// </summary>
	[DataContract(Namespace = "")]
	public class M91VoltageVsSettleTimeNode : NodeWithResults
	{
		private const string TitleText = "M91 Voltage vs. Settle Time Measurement";
		/// <summary>
		/// Written as the first instrument command of the run subroutine, so each run starts from
		/// the instrument's reset state before the mux, source and ranges are set.
		/// </summary>
		private const string ResetCommand = "*RST";
		/// <summary>
		/// Not serialized; it is created in the constructor and again in OnDeserialized.
		/// </summary>
		private M91VoltageVsSettleTimeNodeValidator validator;
		/// <summary>
		/// The four contact numbers are passed to CalibrationConfigureMux in the order excitation
		/// one, excitation two, sense one, sense two.
		/// </summary>
		private int excitationContactOne;
		private int excitationContactTwo;
		private int senseContactOne;
		private int senseContactTwo;
		/// <summary>
		/// Selects which amplitude and compliance pair reaches the script and which source-range
		/// table CalculateSourceRangeFromAmplitude searches.
		/// </summary>
		private ExcitationType excitationType;
		/// <summary>
		/// CurrentAmplitude pairs with ComplianceVoltage, and VoltageAmplitude pairs with
		/// ComplianceCurrent. Only the pair matching ExcitationType is emitted, while both pairs
		/// are stored, compared and checked by IsDefault.
		/// </summary>
		private double currentAmplitude;
		private double voltageAmplitude;
		private double complianceCurrent;
		private double complianceVoltage;
		/// <summary>
		/// Sets the loop bound of the run subroutine; sampleTime scales the time column and sets
		/// the emitted wait between readings.
		/// </summary>
		private int numberOfSamples;
		private double sampleTime;
		/// <summary>
		/// Emitted as integer codes to the two range-setting calls, not as names.
		/// </summary>
		private M91VoltageMeasureRange voltageMeasureRange;
		private M91CurrentMeasureRange currentMeasureRange;

		/// <summary>
		/// The validator is created before any property is assigned, because every setter below
		/// calls ValidateModel, which reaches Validate and this validator.
		/// </summary>
		public M91VoltageVsSettleTimeNode()
		{
			validator = new M91VoltageVsSettleTimeNodeValidator();

			Name = TitleText;
			IsBranchNode = false;

			Icon = ImageResourceLoader.LoadCallingAssemblyBitmap(@"HallMeasurement.png");
			#region default values

			// These defaults must match the checks in IsDefault. Changing one without the other
			// makes IsDefault false for a freshly created node.
			ExcitationContactOne = 1;
			ExcitationContactTwo = 2;
			SenseContactOne = 3;
			SenseContactTwo = 4;
			ExcitationType = ExcitationType.Current;
			CurrentAmplitude = 0.01;

			ComplianceVoltage = 10;

			VoltageAmplitude = 1;

			ComplianceCurrent = 0.1;

			NumberOfSamples = 30;
			SampleTime = 1;

			CurrentMeasureRange = M91CurrentMeasureRange._10mA;
			VoltageMeasureRange = M91VoltageMeasureRange._1V;

			#endregion default values
		}

		/// <summary>
		/// False because the run loop adds one row to the results table per sample.
		/// </summary>
		public override bool IsSingleRowMeasurement => false;

		/// <summary>
		/// Kept as an entry in DeviceMetadata rather than a field, found as the first entry whose
		/// driver type is M91FastHallDriver; the getter returns null when there is none.
		/// </summary>
		public DeviceInfo M91Instrument
		{
			get => DeviceMetadata.FirstOrDefault(md => md.DriverInfo.Type == typeof(M91FastHallDriver));
			set
			{
				var oldDevice = M91Instrument;
				if (oldDevice is not null)
				{
					// An equal entry is left alone only when it already holds a device instance.
					// Otherwise the old entry is removed and the new one added, so assigning an
					// equal entry that lacks a device replaces it.
					if (oldDevice.Equals(value) && oldDevice.Device is not null) return;
					DeviceMetadata.Remove(oldDevice);
				}

				// Assigning null removes the existing entry and returns without validating or
				// raising PropertyChanged.
				if (value is null) return;
				DeviceMetadata.Add(value);
				ValidateModel();
				RaisePropertyChanged("M91Instrument");
			}
		}

		/// <summary>
		/// Compares every user setting with the constructor defaults, using MathHelper.AreEqual for
		/// doubles rather than ==. The instrument entry is not part of the check.
		/// </summary>
		public bool IsDefault
		{
			get
			{
				return ExcitationContactOne == 1 &&
					   ExcitationContactTwo == 2 &&
					   SenseContactOne == 3 &&
					   SenseContactTwo == 4 &&
					   ExcitationType == ExcitationType.Current &&
					   MathHelper.AreEqual(CurrentAmplitude, 0.01) &&
					   MathHelper.AreEqual(ComplianceVoltage, 10) &&
					   MathHelper.AreEqual(VoltageAmplitude, 1) &&
					   MathHelper.AreEqual(ComplianceCurrent, 0.1) &&
					   VoltageMeasureRange == M91VoltageMeasureRange._1V &&
					   CurrentMeasureRange == M91CurrentMeasureRange._10mA &&
					   NumberOfSamples == 30 &&
					   MathHelper.AreEqual(SampleTime, 1);
			}
		}

		/// <summary>
		/// Every setter below follows the same pattern. ValidateModel runs only when SetProperty
		/// returns true, so assigning the value already held does not revalidate.
		/// </summary>
		[DataMember]
		public int ExcitationContactOne
		{
			get => this.excitationContactOne;
			set
			{
				if (SetProperty(ref this.excitationContactOne, value))
				{
					ValidateModel();
				}
			}
		}

		[DataMember]
		public int ExcitationContactTwo
		{
			get => this.excitationContactTwo;
			set
			{
				if (SetProperty(ref this.excitationContactTwo, value))
				{
					ValidateModel();
				}
			}
		}

		[DataMember]
		public int SenseContactOne
		{
			get => this.senseContactOne;
			set
			{
				if (SetProperty(ref this.senseContactOne, value))
				{
					ValidateModel();
				}
			}
		}

		[DataMember]
		public int SenseContactTwo
		{
			get => this.senseContactTwo;
			set
			{
				if (SetProperty(ref this.senseContactTwo, value))
				{
					ValidateModel();
				}
			}
		}

		[DataMember]
		public ExcitationType ExcitationType
		{
			get => this.excitationType;
			set
			{
				if (SetProperty(ref this.excitationType, value))
				{
					ValidateModel();
				}
			}
		}

		[DataMember]
		public double CurrentAmplitude
		{
			get => this.currentAmplitude;
			set
			{
				if (SetProperty(ref this.currentAmplitude, value))
				{
					ValidateModel();
				}
			}
		}

		[DataMember]
		public double VoltageAmplitude
		{
			get => this.voltageAmplitude;
			set
			{
				if (SetProperty(ref this.voltageAmplitude, value))
				{
					ValidateModel();
				}
			}
		}

		[DataMember]
		public double ComplianceCurrent
		{
			get => this.complianceCurrent;
			set
			{
				if (SetProperty(ref this.complianceCurrent, value))
				{
					ValidateModel();
				}
			}
		}

		[DataMember]
		public double ComplianceVoltage
		{
			get => this.complianceVoltage;
			set
			{
				if (SetProperty(ref this.complianceVoltage, value))
				{
					ValidateModel();
				}
			}
		}

		[DataMember]
		public M91VoltageMeasureRange VoltageMeasureRange
		{
			get => this.voltageMeasureRange;
			set
			{
				if (SetProperty(ref this.voltageMeasureRange, value))
				{
					ValidateModel();
				}
			}
		}

		[DataMember]
		public M91CurrentMeasureRange CurrentMeasureRange
		{
			get => this.currentMeasureRange;
			set
			{
				if (SetProperty(ref this.currentMeasureRange, value))
				{
					ValidateModel();
				}
			}
		}

		[DataMember]
		public int NumberOfSamples
		{
			get => this.numberOfSamples;
			set
			{
				if (SetProperty(ref this.numberOfSamples, value))
				{
					ValidateModel();
				}
			}
		}

		[DataMember]
		public double SampleTime
		{
			get => this.sampleTime;
			set
			{
				if (SetProperty(ref this.sampleTime, value))
				{
					ValidateModel();
				}
			}
		}

		/// <summary>
		/// Not user-facing. When serialized data carries a value here, OnDeserialized maps it onto
		/// VoltageMeasureRange and then sets this back to null.
		/// </summary>
		[DataMember]
		private double? VoltageRange { get; set; }

		#region non user properties

		/// <summary>
		/// Handled like VoltageRange, but OnDeserialized maps it onto CurrentMeasureRange.
		/// </summary>
		[DataMember]
		private double? CurrentRange { get; set; }

		/// <summary>
		/// Names the instrument in emitted calls. It matches on the live Device object, whereas
		/// M91Instrument matches on driver type, so an entry without a device instance yields the
		/// fixed fallback name.
		/// </summary>
		private string M91InstrumentName
		{
			get => DeviceMetadata.FirstOrDefault(d => d.Device is M91FastHallDriver)?.Name ?? "M91FastHall";
		}

		#endregion non user properties

		#region methods

		/// <summary>
		/// The results variable is made global because the init, charts and run subroutines are
		/// separate script procedures that must all reach it.
		/// </summary>
		public override void BuildScript(IScriptBuilder scriptBuilder)
		{
			var measurementResults = new VariableInfo(GetMeasurementResultsName(), "MeasurementResults");
			scriptBuilder.GlobalVariables.Add(measurementResults);
			AssembleNodeCode(scriptBuilder, measurementResults);
		}

		/// <summary>
		/// The title uses CurrentAddress, while the variable name uses ScriptFriendlyAddress. The
		/// column list passed here fixes the row layout that the emitted AddRow call has to follow.
		/// </summary>
		public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
		{
			var nodeName = $"Voltage Vs. Settle Time Measurement {CurrentAddress}";
			var columnInfos = BuildColumnInfoList();
			var resultsMetadata = this.GetMeasurementResultsMetadata(ScriptFriendlyAddress, nodeName,
				GetMeasurementResultsName(), metadataBuilder.Loops, columnInfos.ToArray());
			metadataBuilder.AddMetadata(resultsMetadata);
		}

		public override Node CopyNode()
		{
			return Copy();
		}

		/// <summary>
		/// Delegates to the Node overload so that the comparison rules live in one place.
		/// </summary>
		public bool Equals(M91VoltageVsSettleTimeNode other)
		{
			return Equals((Node)other);
		}

		public M91VoltageVsSettleTimeNode Copy()
		{
			// Each initializer assignment goes through its setter and so revalidates.
			// M91Instrument adds the same DeviceInfo object the getter returned into the new
			// node's DeviceMetadata.
			var model = new M91VoltageVsSettleTimeNode
			{
				ExcitationContactOne = ExcitationContactOne,
				ExcitationContactTwo = ExcitationContactTwo,
				SenseContactOne = SenseContactOne,
				SenseContactTwo = SenseContactTwo,
				ExcitationType = ExcitationType,
				CurrentAmplitude = CurrentAmplitude,
				ComplianceVoltage = ComplianceVoltage,
				VoltageAmplitude = VoltageAmplitude,
				ComplianceCurrent = ComplianceCurrent,
				VoltageMeasureRange = VoltageMeasureRange,
				CurrentMeasureRange = CurrentMeasureRange,
				NumberOfSamples = NumberOfSamples,
				SampleTime = SampleTime,
				M91Instrument = M91Instrument
			};
			// Base-class state is copied after the settings, and then one validation runs over the
			// finished copy.
			base.CopyHelper(model);
			model.ValidateModel();
			return model;
		}

		public override bool Equals(Node model)
		{
			// Base equality must hold first. After that the node must be this type and every
			// setting must match, with doubles compared by MathHelper.AreEqual; any other node
			// type gives false.
			if (!base.Equals(model))
			{
				return false;
			}

			if (model is M91VoltageVsSettleTimeNode casted)
			{
				return ExcitationContactOne.Equals(casted.ExcitationContactOne)
					&& ExcitationContactTwo.Equals(casted.ExcitationContactTwo)
					&& SenseContactOne.Equals(casted.SenseContactOne)
					&& SenseContactTwo.Equals(casted.SenseContactTwo)
					&& ExcitationType.Equals(casted.ExcitationType)
					&& MathHelper.AreEqual(CurrentAmplitude, casted.CurrentAmplitude)
					&& MathHelper.AreEqual(ComplianceVoltage, casted.ComplianceVoltage)
					&& MathHelper.AreEqual(VoltageAmplitude, casted.VoltageAmplitude)
					&& MathHelper.AreEqual(ComplianceCurrent, casted.ComplianceCurrent)
					&& VoltageMeasureRange == casted.VoltageMeasureRange
					&& CurrentMeasureRange == casted.CurrentMeasureRange
					&& NumberOfSamples.Equals(casted.NumberOfSamples)
					&& MathHelper.AreEqual(SampleTime, casted.SampleTime)
					&& DeviceMetadata.Equals(casted.DeviceMetadata);
			}

			return false;
		}

		/// <summary>
		/// The validator is null while the object is being deserialized, because the constructor
		/// did not run; OnDeserialized creates it. Until then the null-conditional call returns null
		/// instead of throwing.
		/// </summary>
		protected override ValidationResult Validate()
		{
			return validator?.Validate(this);
		}

		/// <summary>
		/// This column order is the argument order of the AddRow call emitted in the run loop, and
		/// the chart series refer to these same column names. Reordering or renaming one side needs
		/// the same change on the others.
		/// </summary>
		private IEnumerable<ColumnInfo> BuildColumnInfoList()
		{
			return new List<ColumnInfo>
				{
					new ColumnInfo(Id, "Time (sec)", DataType.Double, "Time (sec)"),
					new ColumnInfo(Id, "Current (amp)", DataType.Current, "Current (amp)"),
					new ColumnInfo(Id, "Voltage (volts)", DataType.Voltage, "Voltage (volts)"),
					new ColumnInfo(Id, "Resistance (ohm)", DataType.Resistance, "Resistance (ohm)"),
				};
		}

		/// <summary>
		/// Used both for the global variable and for the metadata, so both refer to one table. Like
		/// every name this node emits, it carries the ScriptFriendlyAddress suffix.
		/// </summary>
		private string GetMeasurementResultsName()
		{
			return $"voltageVsSettleTimeMeasurementResults_{ScriptFriendlyAddress}";
		}

		/// <summary>
		/// The three calls are emitted into the node code in a fixed order. Init declares the
		/// table, the charts bind to it, and run fills it with AddRow.
		/// </summary>
		private void AssembleNodeCode(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
		{
			var initSubroutine = GenerateInitSubroutine(scriptBuilder, measurementResults);
			scriptBuilder.NodeCode.Append(ScriptHelpers.Indent($"Call {initSubroutine}", scriptBuilder.CurrentIndent));

			var createChartsSubroutine = GenerateChartsSubroutine(scriptBuilder, measurementResults);
			scriptBuilder.NodeCode.Append(ScriptHelpers.Indent($"Call {createChartsSubroutine}", scriptBuilder.CurrentIndent));

			var runSubroutine = GenerateRunSubroutine(scriptBuilder, measurementResults);
			scriptBuilder.NodeCode.Append(ScriptHelpers.Indent($"Call {runSubroutine}", scriptBuilder.CurrentIndent));
		}

		private string GenerateInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
		{
			scriptBuilder.Subroutines.AppendLine();
			var methodName = $"InitVoltageVsSettleTimeMeasurement_{ScriptFriendlyAddress}()";
			scriptBuilder.Subroutines.AppendLine($"Sub {methodName}");

			scriptBuilder.Indent();

			// Metadata is built through the script builder itself, and the next line reads the
			// last metadata entry. That relies on this call having just added that entry; anything
			// added in between would make Last pick another node's metadata.
			this.BuildMeasurementResultsMetadata(scriptBuilder);

			var metadata = scriptBuilder.MeasurementResultsMetadata.Last();
			DeclareMeasurementResult(scriptBuilder, measurementResults.Name, metadata.Name, metadata.Columns);

			// Closes the indent opened for the subroutine body so that code emitted afterward
			// returns to the caller's level.
			scriptBuilder.UnIndent();

			scriptBuilder.Subroutines.AppendLine("End Sub");
			return methodName;
		}

		/// <summary>
		/// Emits a subroutine that shows the results table and adds three tabs. Each tab holds one
		/// chart whose X axis is the time column and whose Y axis is one measured column.
		/// </summary>
		private string GenerateChartsSubroutine(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
		{
			scriptBuilder.Subroutines.AppendLine();
			var methodName = $"CreateVoltageVsSettleTimeCharts_{ScriptFriendlyAddress}()";
			scriptBuilder.Subroutines.AppendLine($"Sub {methodName}");

			scriptBuilder.Indent();
			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"Script.ShowTable({measurementResults.Name})", scriptBuilder.CurrentIndent));

			// Create Voltage vs Time.
			var title = "Voltage vs Time";
			var voltageVsTimeTab = new VariableInfo($"voltageVsTimeTab_{ScriptFriendlyAddress}", nameof(ResultsTab));
			// Each tab is created with the arguments 1, 1, and its chart is added at position 0,
			// 0.
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {voltageVsTimeTab.Name} As {voltageVsTimeTab.Type} = {nameof(Script)}.{nameof(IScript.CreateResultsTab)}(\"{title}\", 1, 1)", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{voltageVsTimeTab.Name}.{nameof(IProtocolScript.Show)}", scriptBuilder.CurrentIndent));
			var voltageVsTimeChart = new VariableInfo($"voltageVsTimeChart_{ScriptFriendlyAddress}", nameof(Chart));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {voltageVsTimeChart.Name} As {voltageVsTimeChart.Type} = {nameof(Script)}.{nameof(IScript.CreateChart)}()", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{voltageVsTimeTab.Name}.{nameof(IProtocolScript.Add)}({voltageVsTimeChart.Name}, 0, 0)", scriptBuilder.CurrentIndent));
			var voltageVsTimeXAxis = new VariableInfo($"voltageVsSettleTimeXAxis_{ScriptFriendlyAddress}", nameof(XAxis));
			var voltageVsTimeYAxis = new VariableInfo($"voltageVsSettleTimeYAxis_{ScriptFriendlyAddress}", nameof(YAxis));
			// The X axis uses the format F1 and the Y axis G5, both on a linear scale; the same
			// settings repeat for all three charts.
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {voltageVsTimeXAxis.Name} As {voltageVsTimeXAxis.Type} = {voltageVsTimeChart.Name}.{nameof(IChartScript.AddXAxis)}(\"Time (sec)\", \"F1\", {nameof(XAxisScale)}.{nameof(XAxisScale.Linear)})", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"Dim {voltageVsTimeYAxis.Name} As {voltageVsTimeYAxis.Type} = {voltageVsTimeChart.Name}.{nameof(IChartScript.AddYAxis)}(\"Voltage (volts)\", \"G5\", {nameof(YAxisScale)}.{nameof(YAxisScale.Linear)})", scriptBuilder.CurrentIndent));
			// One pen is declared here and reused by all three series, so they share colour, line
			// style and width.
			var chartPen = new VariableInfo($"chartPen_{ScriptFriendlyAddress}", nameof(ChartPen));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {chartPen.Name} As {chartPen.Type} = {nameof(Script)}.{nameof(IScript.CreatePen)}(Colors.{nameof(Colors.SteelBlue)}, {nameof(PointShape)}.{PointShape.None}, 0, {nameof(LineStyle)}.{LineStyle.Solid}, 2)", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{voltageVsTimeChart.Name}.{nameof(IChartScript.AddSeries)}({measurementResults.Name}, {voltageVsTimeXAxis.Name}, \"Time (sec)\", {voltageVsTimeYAxis.Name}, \"Voltage (volts)\", {chartPen.Name})", scriptBuilder.CurrentIndent));

			// Create Current vs Time.
			title = "Current vs Time";
			var currentVsTimeTab = new VariableInfo($"currentVsTimeTab_{ScriptFriendlyAddress}", nameof(ResultsTab));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {currentVsTimeTab.Name} As {currentVsTimeTab.Type} = {nameof(Script)}.{nameof(IScript.CreateResultsTab)}(\"{title}\", 1, 1)", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{currentVsTimeTab.Name}.{nameof(IProtocolScript.Show)}", scriptBuilder.CurrentIndent));
			var currentVsTimeChart = new VariableInfo($"currentVsTimeChart_{ScriptFriendlyAddress}", nameof(Chart));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {currentVsTimeChart.Name} As {currentVsTimeChart.Type} = {nameof(Script)}.{nameof(IScript.CreateChart)}()", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{currentVsTimeTab.Name}.{nameof(IProtocolScript.Add)}({currentVsTimeChart.Name}, 0, 0)", scriptBuilder.CurrentIndent));
			// Only the C# locals are reused here; the emitted Dim names change per chart, so the
			// script declares no variable twice.
			voltageVsTimeXAxis = new VariableInfo($"currentVsSettleTimeXAxis_{ScriptFriendlyAddress}", nameof(XAxis));
			voltageVsTimeYAxis = new VariableInfo($"currentVsSettleTimeYAxis_{ScriptFriendlyAddress}", nameof(YAxis));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {voltageVsTimeXAxis.Name} As {voltageVsTimeXAxis.Type} = {currentVsTimeChart.Name}.{nameof(IChartScript.AddXAxis)}(\"Time (sec)\", \"F1\", {nameof(XAxisScale)}.{nameof(XAxisScale.Linear)})", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"Dim {voltageVsTimeYAxis.Name} As {voltageVsTimeYAxis.Type} = {currentVsTimeChart.Name}.{nameof(IChartScript.AddYAxis)}(\"Current (amp)\", \"G5\", {nameof(YAxisScale)}.{nameof(YAxisScale.Linear)})", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{currentVsTimeChart.Name}.{nameof(IChartScript.AddSeries)}({measurementResults.Name}, {voltageVsTimeXAxis.Name}, \"Time (sec)\", {voltageVsTimeYAxis.Name}, \"Current (amp)\", {chartPen.Name})", scriptBuilder.CurrentIndent));

			// Create Resistance vs Time.
			title = "Resistance vs Time";
			var resistanceVsTimeTab = new VariableInfo($"resistanceVsTimeTab_{ScriptFriendlyAddress}", nameof(ResultsTab));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {resistanceVsTimeTab.Name} As {resistanceVsTimeTab.Type} = {nameof(Script)}.{nameof(IScript.CreateResultsTab)}(\"{title}\", 1, 1)", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{resistanceVsTimeTab.Name}.{nameof(IProtocolScript.Show)}", scriptBuilder.CurrentIndent));
			var resistanceVsTimeChart = new VariableInfo($"resistanceVsTimeChart_{ScriptFriendlyAddress}", nameof(Chart));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {resistanceVsTimeChart.Name} As {resistanceVsTimeChart.Type} = {nameof(Script)}.{nameof(IScript.CreateChart)}()", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{resistanceVsTimeTab.Name}.{nameof(IProtocolScript.Add)}({resistanceVsTimeChart.Name}, 0, 0)", scriptBuilder.CurrentIndent));
			voltageVsTimeXAxis = new VariableInfo($"resistanceVsSettleTimeXAxis_{ScriptFriendlyAddress}", nameof(XAxis));
			voltageVsTimeYAxis = new VariableInfo($"resistanceVsSettleTimeYAxis_{ScriptFriendlyAddress}", nameof(YAxis));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {voltageVsTimeXAxis.Name} As {voltageVsTimeXAxis.Type} = {resistanceVsTimeChart.Name}.{nameof(IChartScript.AddXAxis)}(\"Time (sec)\", \"F1\", {nameof(XAxisScale)}.{nameof(XAxisScale.Linear)})", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"Dim {voltageVsTimeYAxis.Name} As {voltageVsTimeYAxis.Type} = {resistanceVsTimeChart.Name}.{nameof(IChartScript.AddYAxis)}(\"Resistance (ohm)\", \"G5\", {nameof(YAxisScale)}.{nameof(YAxisScale.Linear)})", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{resistanceVsTimeChart.Name}.{nameof(IChartScript.AddSeries)}({measurementResults.Name}, {voltageVsTimeXAxis.Name}, \"Time (sec)\", {voltageVsTimeYAxis.Name}, \"Resistance (ohm)\", {chartPen.Name})", scriptBuilder.CurrentIndent));

			scriptBuilder.UnIndent();

			scriptBuilder.Subroutines.AppendLine("End Sub");
			return methodName;
		}

		/// <summary>
		/// Emits the measurement procedure in this order: mark the running step, reset, set the
		/// mux, switch the chosen source on, and set both measure ranges. It then samples in a loop
		/// and finally repeats the source call with the source switched off.
		/// </summary>
		private string GenerateRunSubroutine(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
		{
			// Chooses the first table entry strictly greater than the amplitude, or the last entry
			// when none is greater. For the default current 0.01, the test 0.01 < 0.01 fails and
			// 0.01 < 0.1 holds, giving index 5. For the default voltage 1, as for 25, the result
			// is index 3.
			string CalculateSourceRangeFromAmplitude()
			{
				Type type = null;
				var listRanges = new double[] { };
				double amplitude;
				if (ExcitationType == ExcitationType.Current)
				{
					amplitude = CurrentAmplitude;
					type = typeof(M91CurrentSourceRange);
					listRanges = new double[] { 1.0E-6, 1.0E-5, 1.0E-4, 1.0E-3, 0.01, 0.1 };
				}
				else
				{
					amplitude = VoltageAmplitude;
					type = typeof(M91VoltageSourceRange);
					listRanges = new double[] { 0.01, 0.1, 1, 10 };
				}

				for (var i = 0; i < listRanges.Length; i++)
				{
					if (amplitude < listRanges[i])
					{
						return BuildFullEnumString(i);
					}
				}

				return BuildFullEnumString(listRanges.Length - 1);

				// The index picks a name from Enum.GetNames, which lists names in value order, so
				// each table must line up with its enum's members. The result is script text of
				// the form TypeName.MemberName.
				string BuildFullEnumString(int index)
				{
					var stringName = Enum.GetNames(type)[index];
					return $"{type.Name}.{stringName}";
				}
			}

			scriptBuilder.Subroutines.AppendLine();
			var methodName = $"RunVoltageVsSettleTimeMeasurement_{ScriptFriendlyAddress}()";
			scriptBuilder.Subroutines.AppendLine($"Sub {methodName}");

			scriptBuilder.Indent();

			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{nameof(Script)}.{nameof(IScript.SetRunningStep)}(\"{CurrentAddress}\")", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{M91InstrumentName}.{nameof(M91FastHallDriver.Write)}(\"{ResetCommand}\")", scriptBuilder.CurrentIndent));

			var excitationAndSenseContacts = $"{M91InstrumentName}.{nameof(M91FastHallDriver.CalibrationConfigureMux)}(";
			excitationAndSenseContacts += $"{ExcitationContactOne}, ";
			excitationAndSenseContacts += $"{ExcitationContactTwo}, ";
			excitationAndSenseContacts += $"{SenseContactOne}, ";
			excitationAndSenseContacts += $"{SenseContactTwo})";

			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent(excitationAndSenseContacts, scriptBuilder.CurrentIndent));

			// The range is computed once and reused by both the switch-on call and the switch-off
			// call.
			var sourceRange = CalculateSourceRangeFromAmplitude();
			var configureSource = $"{M91InstrumentName}.";
			if (ExcitationType == ExcitationType.Current)
			{
				configureSource += $"{nameof(M91FastHallDriver.CalibrationConfigureCurrentSource)}(";
				// FormattableString.Invariant keeps a period as the decimal separator in these
				// literals whatever the machine culture. The first argument is true here and false
				// in the matching call after the loop.
				configureSource += FormattableString.Invariant($"{ScpiUtilities.ToVb(true)}, {sourceRange}, {CurrentAmplitude}, ");
				configureSource += FormattableString.Invariant($"{ComplianceVoltage})");
			}
			else
			{
				configureSource += $"{nameof(M91FastHallDriver.CalibrationConfigureVoltageSource)}(";
				configureSource += FormattableString.Invariant($"{ScpiUtilities.ToVb(true)}, {sourceRange}, {VoltageAmplitude}, ");
				configureSource += FormattableString.Invariant($"{ComplianceCurrent})");
			}

			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent(configureSource, scriptBuilder.CurrentIndent));

			// Set measurement range.
			var measurementRangeCurrent = $"{M91InstrumentName}.{nameof(M91FastHallDriver.CalibrationSetCurrentMeasurementRange)}(";
			// The enum is cast to int, so the script receives a numeric code rather than an enum
			// name.
			measurementRangeCurrent += FormattableString.Invariant($"{(int)this.CurrentMeasureRange})");
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(measurementRangeCurrent, scriptBuilder.CurrentIndent));

			var measurementRangeVoltage = $"{M91InstrumentName}.{nameof(M91FastHallDriver.CalibrationSetVoltageMeasurementRange)}(";
			measurementRangeVoltage += FormattableString.Invariant($"{(int)VoltageMeasureRange})");
			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent(measurementRangeVoltage, scriptBuilder.CurrentIndent));

			// Create for loop.
			var forCounter = new VariableInfo("i", "Integer");
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(forCounter.BuildCode(), scriptBuilder.CurrentIndent));

			var measurementVariableName = "s";
			var measurementVariable = "Dim " + measurementVariableName + " As Double()";
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(measurementVariable, scriptBuilder.CurrentIndent));

			scriptBuilder.Subroutines.AppendLine();
			// VB For bounds are inclusive, so the loop runs NumberOfSamples + 1 times. With the
			// default 30, i goes from 0 to 30 and the loop adds 31 rows.
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"For {forCounter.Name} = 0 To {NumberOfSamples}", scriptBuilder.CurrentIndent));

			scriptBuilder.Indent();
			// Each pass reads an array with a fixed argument. Element 0 fills the current column
			// and element 1 fills the voltage column, matching BuildColumnInfoList.
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
				$"{measurementVariableName} = {this.M91InstrumentName}.{nameof(M91FastHallDriver.QueryCalibrationCurrentAndVoltageMeasurementReading)}(.01666666)",
				scriptBuilder.CurrentIndent));

			var addRow = $"{measurementResults.Name}.{nameof(IMeasurementResult.AddRow)}(";
			// Invariant formatting keeps '.' as the separator. Appending .0 when no point appears
			// turns a whole number such as 1 into the floating literal 1.0, so i * 1.0 gives the
			// times 0.0, 1.0, 2.0 and so on.
			var sampleTime = SampleTime.ToString(CultureInfo.InvariantCulture);
			if (!sampleTime.Contains('.'))
			{
				sampleTime += ".0";
			}
			addRow += $"{forCounter.Name} * {sampleTime}, ";
			// Resistance is emitted as voltage over current, s(1) / s(0), and is evaluated by the
			// script at run time for each row.
			addRow += $"{measurementVariableName}(0), {measurementVariableName}(1), " +
				$"{measurementVariableName}(1) / {measurementVariableName}(0))";
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(addRow, scriptBuilder.CurrentIndent));

			scriptBuilder.Subroutines.AppendLine();

			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
				$"' Wait time was empirically determined",
				scriptBuilder.CurrentIndent));
			// The emitted wait is SampleTime less a fixed constant, as the script comment emitted
			// just before it notes. With SampleTime 1 the script evaluates Wait(1 - 0.19970125).
			var waitTime = FormattableString.Invariant($"Wait({SampleTime} - 0.19970125)");
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(waitTime, scriptBuilder.CurrentIndent));

			// Ends the loop-body indent before Next, so that Next lines up with the For line.
			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("Next", scriptBuilder.CurrentIndent));

			// Turn off sources.
			configureSource = $"{M91InstrumentName}.";
			// Repeats the configure call from before the loop with false instead of true as the
			// first argument, keeping the same range, amplitude and compliance.
			if (ExcitationType == ExcitationType.Current)
			{
				configureSource += $"{nameof(M91FastHallDriver.CalibrationConfigureCurrentSource)}(";
				configureSource += FormattableString.Invariant($"{ScpiUtilities.ToVb(false)}, {sourceRange}, {CurrentAmplitude}, ");
				configureSource += FormattableString.Invariant($"{ComplianceVoltage})");
			}
			else
			{
				configureSource += $"{nameof(M91FastHallDriver.CalibrationConfigureVoltageSource)}(";
				configureSource += FormattableString.Invariant($"{ScpiUtilities.ToVb(false)}, {sourceRange}, {VoltageAmplitude}, ");
				configureSource += FormattableString.Invariant($"{ComplianceCurrent})");
			}

			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(configureSource, scriptBuilder.CurrentIndent));

			// Closes the subroutine-body indent; the loop body had its own Indent and UnIndent
			// pair.
			scriptBuilder.UnIndent();

			scriptBuilder.Subroutines.AppendLine("End Sub");
			return methodName;
		}

		#endregion methods

		/// <summary>
		/// Runs after data-contract deserialization, when the constructor has not run. The
		/// validator is rebuilt first so that the range setters used below can validate.
		/// </summary>
		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			validator = new M91VoltageVsSettleTimeNodeValidator();
			// Each stored numeric range is converted and then set to null, so later code finds no
			// value and the enum range stands on its own.
			if (VoltageRange.HasValue)
			{
				SetVoltageMeasureRange();
				VoltageRange = null;
			}

			if (CurrentRange.HasValue)
			{
				SetCurrentMeasureRange();
				CurrentRange = null;
			}

			// Maps the value onto the first bound it does not exceed. For example, 0.05 passes
			// neither 1e-3 nor 1e-2 but passes 0.1, giving _100mV, and anything above 1.0 gives
			// _10V.
			void SetVoltageMeasureRange()
			{
				if (VoltageRange <= 1.0E-3)
				{
					VoltageMeasureRange = M91VoltageMeasureRange._1mV;
				}
				else if (VoltageRange <= 1.0E-2)
				{
					VoltageMeasureRange = M91VoltageMeasureRange._10mV;
				}
				else if (VoltageRange <= 1.0E-1)
				{
					VoltageMeasureRange = M91VoltageMeasureRange._100mV;
				}
				else if (VoltageRange <= 1.0)
				{
					VoltageMeasureRange = M91VoltageMeasureRange._1V;
				}
				else
				{
					VoltageMeasureRange = M91VoltageMeasureRange._10V;
				}
			}

			// Uses the same scheme for current. For example, 5e-5 fails 1e-7 and passes 1e-4,
			// giving _10uA, and anything above 1e-2 gives _100mA.
			void SetCurrentMeasureRange()
			{
				if (CurrentRange <= 1.0E-7)
				{
					CurrentMeasureRange = M91CurrentMeasureRange._10nA;
				}
				else if (CurrentRange <= 1.0E-4)
				{
					CurrentMeasureRange = M91CurrentMeasureRange._10uA;
				}
				else if (CurrentRange <= 1.0E-2)
				{
					CurrentMeasureRange = M91CurrentMeasureRange._10mA;
				}
				else
				{
					CurrentMeasureRange = M91CurrentMeasureRange._100mA;
				}
			}
		}
	}
}
