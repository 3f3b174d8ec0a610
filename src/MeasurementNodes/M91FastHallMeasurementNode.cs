/*
 * Defines a test-plan node for the M91 that turns its Hall settings into Visual Basic-style script
 * text. BuildScript writes result metadata, declares a global raw-report variable that depends on
 * the selected sample mode, and then hands off to the shared Hall script builder in the base
 * class. GenerateHallSubroutine and GenerateBuildHallSummaryReportSubroutine supply the
 * mode-specific functions. In FastHall mode they emit a function that fills a
 * FastHallMeasurementSetup, measures, logs raw JSON and converts the results into tables, plus a
 * function that renders a FastHallMeasurementResult as HTML. DC modes use base-class generators,
 * and AcHall throws. Every emitted line goes to scriptBuilder.Subroutines, and Indent/UnIndent
 * calls keep CurrentIndent matched to the nesting of the generated code.
 */
namespace PrisaDex.MeasurementNodes
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Windows.Media;
    using FluentValidation.Results;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Interfaces;
    using MLInfrastructure;
    using MLInfrastructure.Enums;
    using MCSPlatform.Models;
    using MCSPlatform.Sequence.Extensions;
    using MCSPlatform.Sequence.Interfaces;
    using MCSPlatform.Sequence.ScriptGenerator;
    using Validators;

    /// <summary>
    /// Measurement node that represents an M91 FastHall measurement.
    /// </summary>
    [DataContract(Namespace = "")]
    public class M91FastHallMeasurementNode : M91HallMeasurementBase, IHallMeasurementNode
    {
        /// <summary>
        /// Display name, assigned both in the constructor and again after deserialization, so a
        /// loaded node always shows this title whatever name was stored.
        /// </summary>
        private const string TitleText = "M91 FastHall Measurement";

        /// <summary>
        /// Created in the constructor and recreated in OnDeserialized, because DataContract
        /// deserialization does not run constructors and would otherwise leave this null.
        /// </summary>
        private M91FastHallMeasurementNodeValidator validator;

        /// <summary>
        /// Defaults for a new node: one power-line cycle of integration for both Hall and
        /// resistivity readings, and no gate or bias instrument.
        /// </summary>
        public M91FastHallMeasurementNode()
        {
            this.validator = new M91FastHallMeasurementNodeValidator();
            this.Name = TitleText;
            this.Icon = ImageResourceLoader.LoadCallingAssemblyBitmap("HallMeasurement.png");
            this.HallNplc = 1d;
            this.ResistivityNplc = 1d;
            // The property is get-only, so the constructor is the only place it is set, and it is
            // always null here.
            this.HallGateBiasInstrument = null;
        }

        /// <summary>
        /// Reports the base class's resistivity maximum as the sample count; it does not store a
        /// separate value.
        /// </summary>
        public int ResistivityNumberOfSamples => this.ResistivityMaxNumberOfSamples;

        /// <summary>
        /// Self-explanatory, I'm sure. This is NPLC averaging.
        /// </summary>
        public virtual bool UseNplc => true;

        /// <summary>
        /// Mirrors HallMaxNumberOfSamples, the same value written to MaxNumberOfSamples in the
        /// generated setup block.
        /// </summary>
        public int HallNumberOfSamples => this.HallMaxNumberOfSamples;

        /// <summary>
        /// Shows a window for visualizing results as they come in.
        /// Not implemented in MCS at this time.
        /// </summary>
        public bool ShowProcessViewWindow { get; set; }

        /// <summary>
        /// This property is not implemented in MIME, but may be later.
        /// On the M91, there is no need to connect a separate gate or bias
        /// source since the bias is controlled internally.
        /// </summary>
        public DeviceInfo HallGateBiasInstrument { get; }

        /// <summary>
        /// New nodes and resets start in FastHall, which is the one sample mode this class
        /// generates setup code for itself.
        /// </summary>
        protected override HallSampleMode DefaultSelectedHallSampleMode =>
            HallSampleMode.FastHall;

        /// <summary>
        /// Entry point for script generation: metadata first, then the raw-report variable, then
        /// the shared Hall script built by the base class.
        /// </summary>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // Metadata is written before any subroutine text, so the result columns are registered
            // before the generated code refers to them.
            BuildMeasurementResultsMetadata(scriptBuilder);

            // Stays null when Hall is disabled, and that null is passed on to
            // BuildHallMeasurementScript as is.
            VariableInfo rawHallReport = null;
            if (this.EnableHall)
            {
                switch (this.SelectedHallSampleMode)
                {
                    case HallSampleMode.FastHall:
                        // Declared global so its value survives between calls of the generated
                        // function; the FastHall function tests it for Nothing and creates the
                        // raw-data report only on the first call.
                        rawHallReport = new VariableInfo(
                            "fastHallResult", typeof(FastHallMeasurementResult).Name,
                            isGlobal: true);
                        break;

                    // Both DC variants share one raw-report variable and result type; they differ
                    // only in the subroutine the base class generates.
                    case HallSampleMode.DcHall:
                    case HallSampleMode.DcHallNoReversal:
                        rawHallReport = new VariableInfo(
                            "dcHallResult", typeof(DcHallMeasurementResult).Name,
                            isGlobal: true);
                        break;

                    // AcHall is not supported on this node, so it fails the same way as an unknown
                    // enum value.
                    case HallSampleMode.AcHall:
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // HallGateBiasInstrument is always null here, because the M91 controls bias
            // internally.
            this.BuildHallMeasurementScript(scriptBuilder, rawHallReport, this.HallGateBiasInstrument);
        }

        /// <summary>
        /// Equal only when the base comparison succeeds and the other node is this type or derives
        /// from it; this class adds no fields of its own to compare.
        /// </summary>
        public override bool Equals(Node model)
        {
            if (!base.Equals(model))
            {
                return false;
            }

            if (!(model is M91FastHallMeasurementNode))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Typed overload that relies entirely on the base class's equality.
        /// </summary>
        public bool Equals(M91FastHallMeasurementNode other)
        {
            return base.Equals(other);
        }

        /// <summary>
        /// Copying starts from a freshly constructed node so the validator and defaults exist, then
        /// CopyHelper transfers state and ValidateModel refreshes the validation state on the copy.
        /// </summary>
        public M91FastHallMeasurementNode Copy()
        {
            var copyNode = new M91FastHallMeasurementNode();
            this.CopyHelper(copyNode);
            copyNode.ValidateModel();
            return copyNode;
        }

        /// <summary>
        /// Standard method for copying a node.
        /// </summary>
        public override Node CopyNode()
        {
            // Exposes Copy through the Node API so callers holding a Node get a fully validated
            // M91 copy.
            return this.Copy();
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the inherited
        /// GetMeasurementResultsMetadata with the same arguments in the same order.
        /// </summary>
        MeasurementResultsMetadata IHallMeasurementNode.GetMeasurementResultsMetadata(
            string address,
            string measurementResultsName,
            string mrVariableName,
            IReadOnlyCollection<LoopInfo> parentLoopStack,
            params ColumnInfo[] nodeColumns)
        {
            return this.GetMeasurementResultsMetadata(
                address,
                measurementResultsName,
                mrVariableName,
                parentLoopStack,
                nodeColumns);
        }

        public void GenerateGateBiasComplianceActionSubroutine(
            IScriptBuilder scriptBuilder,
            VariableInfo rawHallReport)
        {
        }

        public void AddDcHallPreMeasurementScript(IScriptBuilder scriptBuilder)
        {
        }

        /// <summary>
        /// Adds a DC Hall device setup script.
        /// </summary>
        /// <param name="sb">Script builder.</param>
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

        public void AddPostMeasurementScript(IScriptBuilder scriptBuilder)
        {
        }

        /// <summary>
        /// Method that is the main workhorse when a M91HallMeasurementNode
        /// is generated for a script.
        /// </summary>
        public void GenerateHallSubroutine(
            IScriptBuilder scriptBuilder,
            string loopVarSignature,
            string loopVarParams,
            VariableInfo contactCheckResults,
            VariableInfo zeroFieldResistivity,
            VariableInfo rawHallReport,
            VariableInfo hallSampleMeasurementResults,
            VariableInfo hallSummaryMeasurementResults)
        {
            // Dispatches on the current sample mode; contactCheckResults is only needed by the DC
            // generator, and the FastHall path ignores it.
            switch (this.SelectedHallSampleMode)
            {
                case HallSampleMode.FastHall:
                    this.GenerateFastHallSubroutine(
                        scriptBuilder,
                        loopVarSignature,
                        loopVarParams,
                        zeroFieldResistivity,
                        rawHallReport,
                        hallSampleMeasurementResults,
                        hallSummaryMeasurementResults);
                    break;

                case HallSampleMode.DcHall:
                case HallSampleMode.DcHallNoReversal:
                    this.GenerateDcHallSubroutine(
                        scriptBuilder,
                        loopVarSignature,
                        loopVarParams,
                        contactCheckResults,
                        zeroFieldResistivity,
                        rawHallReport,
                        hallSampleMeasurementResults,
                        hallSummaryMeasurementResults);
                    break;

                case HallSampleMode.AcHall:
                default:
                    // AcHall and unknown modes throw here, matching BuildScript, so an unsupported
                    // mode fails during generation rather than producing a partial script.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Method that is the main workhorse for generating a HallMeasurementReport.
        /// </summary>
        public void GenerateBuildHallSummaryReportSubroutine(IScriptBuilder scriptBuilder)
        {
            // Chooses the report-building function that matches the subroutine
            // GenerateHallSubroutine emitted for the same mode.
            switch (this.SelectedHallSampleMode)
            {
                case HallSampleMode.FastHall:
                    this.GenerateBuildFastHallSummaryReportSubroutine(scriptBuilder);
                    break;

                case HallSampleMode.DcHall:
                case HallSampleMode.DcHallNoReversal:
                    this.GenerateBuildDcHallSummaryReportSubroutine(scriptBuilder);
                    break;

                case HallSampleMode.AcHall:
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Method that returns all of the metadata positions
        /// for this node for a specific TestPlan.
        /// </summary>
        public override void BuildMeasurementResultsMetadata(
            IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            // The callback adds the column metadata for the result type of the node's current
            // mode, so the columns match whichever subroutine is generated.
            this.BuildHallNodeMeasurementResultsMetadata(
                this.MetadataOffsets,
                metadataBuilder,
                (builder, node) =>
                {
                    switch (node.SelectedHallSampleMode)
                    {
                        case HallSampleMode.FastHall:
                            FastHallMeasurementResult.BuildMeasurementResultsMetadata(
                                metadataBuilder,
                                node);
                            break;

                        case HallSampleMode.DcHall:
                        case HallSampleMode.DcHallNoReversal:
                            DcHallMeasurementResult.BuildMeasurementResultsMetadata(
                                metadataBuilder,
                                node);
                            break;

                        case HallSampleMode.AcHall:
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                });
        }

        /// <summary>
        /// Method to determine if one node can be dropped inside a Node.
        /// </summary>
        public override bool CanInsertInside(Node branchNode)
        {
            // Adds to the base rule that this node may not sit inside either field-loop node.
            return base.CanInsertInside(branchNode) &&
                   !(branchNode is DiscreteFieldLoopNode) &&
                   !(branchNode is ContinuousFieldLoopNode);
        }

        protected override ValidationResult Validate()
        {
            // Returns an empty, and therefore valid, result while the validator is null, for
            // example during deserialization before OnDeserialized has run.
            return this.validator?.Validate(this) ?? new ValidationResult();
        }

        /// <summary>
        /// Procedure that constructs a subroutine for FastHall measurements
        /// within a M91HallMeasurementScript
        /// </summary>
        private void GenerateFastHallSubroutine(
            IScriptBuilder scriptBuilder,
            string loopVarSignature,
            string loopVarParams,
            VariableInfo zeroFieldResistivity,
            VariableInfo rawHallReport,
            VariableInfo fastHallSampleMeasurementResults,
            VariableInfo fastHallSummaryMeasurementResults)
        {
            // Add a line to indicate new subroutine
            scriptBuilder.Subroutines.AppendLine();

            // Method signature.
            var functionName = this.FastHallFunctionName;
            var fastHallResult = new VariableInfo(
                "result",
                nameof(FastHallMeasurementResult));
            // Builds the function header piece by piece. The separator starts empty and becomes ",
            // " only after the resistivity parameter, so no parameter list gets a leading comma.
            // With resistivity enabled and loop signature "i As Integer", this gives "Function
            // Name(rho As Double, i As Integer) As FastHallMeasurementResult", where rho stands
            // for zeroFieldResistivity. With neither, it gives "Function Name() As
            // FastHallMeasurementResult".
            var signature = $"Function {functionName}(";
            string separator = string.Empty;
            if (this.EnableResistivity)
            {
                signature += $"{separator}{zeroFieldResistivity.Name} As {zeroFieldResistivity.Type}";
                separator = ", ";
            }

            // The loop-variable signature is appended as one pre-formatted fragment; an empty
            // string adds nothing.
            if (loopVarSignature != string.Empty)
            {
                signature += $"{separator}{loopVarSignature}";
            }

            signature += $") As {fastHallResult.Type}";
            scriptBuilder.Subroutines.AppendLine(signature);
            // Everything from here until the UnIndent before "End Function" is the body of the
            // generated function.
            scriptBuilder.Indent();

            // Avoid DVM reading if not needed by field control
            var fieldVariable = new VariableInfo("fieldReading", nameof(Field));
            // Without field control the node does not set the field itself, so the generated code
            // reads the present field from the field controller in tesla. That reading is later
            // written into UserDefinedFieldReadingInTesla.
            if (!this.EnableFieldControl)
            {
                scriptBuilder.Subroutines.Append(fieldVariable.BuildCode(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{fieldVariable.Name} = {FieldControllerInstrumentName}.Field.ConvertTo(FieldUnits.Tesla)", scriptBuilder.CurrentIndent));
            }

            // HallMeasurementSetup object creation.
            var setupVariable = new VariableInfo(
                "setup", typeof(FastHallMeasurementSetup).Name);
            scriptBuilder.Subroutines.Append(setupVariable.BuildCode(
                scriptBuilder.CurrentIndent));

            // The setup object is created through its Create factory and then filled inside a With
            // block, so each property line below begins with a dot.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{setupVariable.Name} = {setupVariable.Type}.Create()", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"With {setupVariable.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            // Optimized mode links to the last contact check and resistivity and leaves
            // excitation, ranges and blanking time unset. Only thickness (when resistivity is off)
            // and the compensation-sample default are written.
            if (this.FullOptimization)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(".LinkToLastContactCheckAndResistivity = True", scriptBuilder.CurrentIndent));

                // Thickness is written only when resistivity is disabled and the value is
                // non-negative; with resistivity enabled, the optimized setup writes no thickness.
                if (this.SpecifySampleThickness &&
                    (!this.EnableResistivity) &&
                    (this.SampleThickness >= 0))
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.SampleThicknessInMeters)} = {nameof(SpecialDouble)}.{"Create"}({this.SampleThickness})"), scriptBuilder.CurrentIndent));
                }

                // Uses the instrument default for voltage-compensation averaging, whereas the
                // non-optimized path fixes it at 2.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.NumberOfVoltageCompensationSamplesToAverage)} = {nameof(SpecialInteger)}.{"Default"}", scriptBuilder.CurrentIndent));
            }
            else //!this.FullOptimization
            {
                // Each range becomes either the member name Auto or a Create call with an
                // invariant-culture number, so the generated literal always uses a '.' decimal
                // point. For example, 0.1 gives "Create(0.1)" on any locale.
                var hallVoltageRange = this.HallVoltageAutoRange ? "Auto" : $"Create({this.HallVoltageRange.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
                var hallCurrentRange = this.HallCurrentAutoRange ? "Auto" : $"Create({this.HallCurrentRange.ToString(System.Globalization.CultureInfo.InvariantCulture)})";

                // High-resistance mode sources current and limits voltage with ComplianceLimit, so
                // the measured quantity uses the voltage range and the excitation readback uses
                // the current range.
                if (this.MeasurementMode == HallMeasurementMode.HighResistance)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.ExcitationType)} = {nameof(ExcitationType)}.{ExcitationType.Current.ToString()}", scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.ComplianceLimit)} = {this.ComplianceLimit}"), scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.ExcitationValue)} = {this.HallExcitationValue}"), scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.MeasurementRange)} = {nameof(SpecialDouble)}.{hallVoltageRange}", scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.ExcitationMeasurementRange)} = {nameof(SpecialDouble)}.{hallCurrentRange}", scriptBuilder.CurrentIndent));
                }
                else // low, or normal resistivity
                {
                    // Other modes source voltage with CurrentLimit as compliance, so the two
                    // ranges swap roles compared with the high-resistance branch.
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.ExcitationType)} = {nameof(ExcitationType)}.{ExcitationType.Voltage.ToString()}", scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.ComplianceLimit)} = {this.CurrentLimit}"), scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.ExcitationValue)} = {this.HallExcitationValueVoltage}"), scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.MeasurementRange)} = {nameof(SpecialDouble)}.{hallCurrentRange}", scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.ExcitationMeasurementRange)} = {nameof(SpecialDouble)}.{hallVoltageRange}", scriptBuilder.CurrentIndent));
                }

                // Blanking time is embedded through FormattableString.Invariant so locale settings
                // cannot put a comma into the generated number.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.BlankingTimeInSeconds)} = {nameof(SpecialDouble)}.{"Create"}({this.BlankingTime})"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.ExcitationRange)} = {nameof(SpecialDouble)}.Auto", scriptBuilder.CurrentIndent));
                // Outside optimized mode, two compensation samples are always averaged, and the
                // excitation range is always automatic.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.NumberOfVoltageCompensationSamplesToAverage)} = {nameof(SpecialInteger)}.{"Create"}(2)", scriptBuilder.CurrentIndent));

                // In this branch thickness is written whenever it is specified and non-negative,
                // whatever the resistivity setting.
                if (this.SpecifySampleThickness &&
                    (this.SampleThickness >= 0))
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.SampleThicknessInMeters)} = {nameof(SpecialDouble)}.{"Create"}({this.SampleThickness})"), scriptBuilder.CurrentIndent));
                }
            }

            // Applies to both branches: the sample cap always comes from HallMaxNumberOfSamples.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.MaxNumberOfSamples)} = {nameof(SpecialInteger)}.{"Create"}({this.HallMaxNumberOfSamples})", scriptBuilder.CurrentIndent));

            // UseNplc is true in this class, so the NPLC line is always written unless a derived
            // class overrides it.
            if (this.UseNplc)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.Nplc)} = {this.HallNplc}"), scriptBuilder.CurrentIndent));
            }

            if (this.UseCustomHallSnrValue)
            {
                // Forces a floating literal. If the invariant text of HallSnrValue has no '.',
                // then ".0" is appended; for example, 30 becomes "Create(30.0)" while 12.5 stays
                // "Create(12.5)".
                scriptBuilder.Subroutines.Append(this.HallSnrValue.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains('.')
                    ? ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.MinimumHallVoltageSnr)} = {nameof(SpecialDouble)}.{"Create"}({this.HallSnrValue})"), scriptBuilder.CurrentIndent)
                    : ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(FastHallMeasurementSetup.MinimumHallVoltageSnr)} = {nameof(SpecialDouble)}.{"Create"}({this.HallSnrValue}.0)"), scriptBuilder.CurrentIndent));
            }
            else
            {
                // Without a custom value the minimum SNR is set to Infinity. The report function
                // later recognizes "Infinity" and shows no SNR row.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.MinimumHallVoltageSnr)} = {nameof(SpecialDouble)}.Infinity", scriptBuilder.CurrentIndent));
            }

            // With resistivity disabled the setup receives a literal 0 instead of the zero-field
            // resistivity parameter, which the function signature then does not declare.
            var resistivityValueString = this.EnableResistivity ? zeroFieldResistivity.Name : "0";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.Resistivity)} = {nameof(SpecialDouble)}.{"Create"}({resistivityValueString})", scriptBuilder.CurrentIndent));

            if (this.EnableFieldControl)
            {
                // With field control on, the target field is embedded as a constant in tesla. When
                // the conversion yields no value, the line is left out and the setup keeps its own
                // default.
                var doubleValue = this.HallField.ConvertTo(MLInfrastructure.Enums.FieldUnits.Tesla).Value;
                if (doubleValue.HasValue)
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".UserDefinedFieldReadingInTesla = {doubleValue.Value}"), scriptBuilder.CurrentIndent)); 
                }
            }
            else
            {
                // Refers to the fieldReading variable declared at the top of the function in the
                // no-field-control case; the double Value unwraps the field's quantity and then
                // the nullable.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".UserDefinedFieldReadingInTesla = {fieldVariable.Name}.Value.Value", scriptBuilder.CurrentIndent));
            }

            // Closes the With block; this UnIndent balances the Indent after "With", so the
            // following lines return to function-body depth.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End With", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Measure it!
            if (this.EnableFieldControl)
            {
                // Ramps to the Hall field only when the node controls the field; a positive extra
                // wait time is passed on, while null or zero uses the shorter overload.
                var preferredField = this.HallFieldInPreferredUnits;
                if (this.AdditionalHallFieldWaitTime is { } additionalHallFieldWaitTime &&
                    additionalHallFieldWaitTime > 0)
                {
                    this.GoToField(scriptBuilder, preferredField, "Ramp complete, performing Fast Hall measurement", this.AdditionalHallFieldWaitTime.Value);
                }
                else
                {
                    this.GoToField(scriptBuilder, preferredField, "Ramp complete, performing Fast Hall measurement");
                }
            }

            if (this.IncludeProgressDialog)
            {
                // The value 65 is the progress figure shown while the measurement runs.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Script.ProgressUpdate(65, \"Performing FastHall measurement...\")", scriptBuilder.CurrentIndent));
            }

            // Take the Hall measurement
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(fastHallResult.BuildCode(), scriptBuilder.CurrentIndent));
            // The declared result is filled by the instrument's MeasureFastHall call using the
            // setup built above.
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{fastHallResult.Name} = {this.HallInstrumentName}.MeasureFastHall({setupVariable.Name})", scriptBuilder.CurrentIndent));

            // The raw-data report and its two result tables are created only when the global
            // raw-report variable is still Nothing. Later calls of the function skip this block
            // and append to the same report.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If {rawHallReport.Name} Is Nothing Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            AddTable(
                scriptBuilder.Subroutines,
                scriptBuilder.CurrentIndent,
                fastHallSummaryMeasurementResults,
                "fastHallSummaryResultsTable",
                "fastHallSummaryTab",
                "FastHall Results");
            scriptBuilder.Subroutines.AppendLine();
            AddTable(
                scriptBuilder.Subroutines,
                scriptBuilder.CurrentIndent,
                fastHallSampleMeasurementResults,
                "fastHallSampleResultsTable",
                "fastHallSampleTab",
                "FastHall Samples");
            // The report is assigned last, after both tables are added, so the Nothing test above
            // is true only on the first pass.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawHallReport.Name} = Script.ShowReport(\"Fast Hall Raw Data\")", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            // The raw header is a multi-line string expression whose continuation lines are
            // indented one level beyond the Dim line.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim rawHeader As String = ", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(this.BuildRawDataHeaderString(scriptBuilder, "FastHall"), scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawHallReport.Name}.AppendHtml(rawHeader)", scriptBuilder.CurrentIndent));
            // After the header, the instrument's FastHall results JSON is formatted and appended
            // as plain text.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawHallReport.Name}.AppendText(Script.FormatJson({this.HallInstrumentName}.GetFastHallMeasurementResultsJson))", scriptBuilder.CurrentIndent));

            // Loop parameters are forwarded to both conversion calls with a leading comma only
            // when present. For example, "i" produces "…, True, i)" with SI units enabled.
            var additionalParams = string.Empty;
            if (loopVarParams != string.Empty)
            {
                additionalParams = $", {loopVarParams}";
            }

            // Converts the instrument result into rows in the sample and summary tables, in SI or
            // non-SI units as set on the node.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{fastHallResult.Name}.ConvertToSampleMeasurementResults({fastHallSampleMeasurementResults.Name}, {this.UseSiUnits.ToVb()}{additionalParams})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{fastHallResult.Name}.ConvertToSummaryMeasurementResults({fastHallSummaryMeasurementResults.Name}, {this.UseSiUnits.ToVb()}{additionalParams})", scriptBuilder.CurrentIndent));

            this.UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Hall measurement complete");

            // The function returns the raw result object, and the summary report function later
            // takes it as its only argument.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"return {fastHallResult.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Function");
        }

        /// <summary>
        /// Procedure that constructs a function within M91HallMeasurementScript
        /// that assembles FastHall report content to be part of a script report.
        /// </summary>
        private void GenerateBuildFastHallSummaryReportSubroutine(IScriptBuilder scriptBuilder)
        {
            // Function header
            scriptBuilder.Subroutines.AppendLine();
            // Emits a function that takes one FastHallMeasurementResult and returns the HTML text
            // for the report, built up with &= on reportText.
            var functionName = this.FastHallSummaryReportName;
            var resultVariable = new VariableInfo("result", nameof(FastHallMeasurementResult));
            scriptBuilder.Subroutines.AppendLine($"Function {functionName}({resultVariable.Name} As {resultVariable.Type}) As String");
            scriptBuilder.Indent();

            // Create reportText string
            var reportStringVariable = new VariableInfo("reportText", nameof(String));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(reportStringVariable.BuildCode(), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Add header name.
            scriptBuilder.Subroutines.Append(this.FullOptimization
                ? ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"<h2>FastHall Results (Optimized)</h2>\"", scriptBuilder.CurrentIndent)
                : ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"<h2>FastHall Results</h2>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Some convenience variables for result names
            var coefficientVariableName = this.IsBulk
                ? nameof(FastHallMeasurementResult.HallCoefficientAverageInMetersCubedPerCoulomb)
                : nameof(FastHallMeasurementResult.SheetHallCoefficientAverageInMetersSquaredPerCoulomb);
            var coefficientSdVariableName = this.IsBulk
                ? nameof(FastHallMeasurementResult.HallCoefficientStandardErrorInMetersCubedPerCoulomb)
                : nameof(FastHallMeasurementResult.SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb);
            // Non-SI output rescales the SI value inside the generated expression. For example,
            // bulk appends " * 10^6", so the average is written as
            // "result.HallCoefficientAverageInMetersCubedPerCoulomb * 10^6".
            var hallCoefficientConversionString = this.UseSiUnits
                ? string.Empty
                : this.IsBulk
                    ? " * 10^6"
                    : " * 10^4";
            var hallCoefficientUnitsVariableName = this.UseSiUnits
                ? this.IsBulk
                    ? nameof(FastHallMeasurementResult.HallCoefficientUnitsSi)
                    : nameof(FastHallMeasurementResult.SheetHallCoefficientUnitsSi)
                : this.IsBulk
                    ? nameof(FastHallMeasurementResult.HallCoefficientUnitsCgs)
                    : nameof(FastHallMeasurementResult.SheetHallCoefficientUnitsCgs);

            var carrierConcentrationVariableName = this.IsBulk
                ? nameof(FastHallMeasurementResult.CarrierConcentrationAveragePerMetersCubed)
                : nameof(FastHallMeasurementResult.SheetCarrierConcentrationAveragePerMetersSquared);
            var carrierConcentrationSdVariableName = this.IsBulk
                ? nameof(FastHallMeasurementResult.CarrierConcentrationStandardErrorPerMetersCubed)
                : nameof(FastHallMeasurementResult.SheetCarrierConcentrationStandardErrorPerMetersSquared);
            // The concentration factors are the inverses of the Hall coefficient factors: 10^-6
            // for bulk and 10^-4 for sheet when non-SI units are used.
            var carrierConcentrationConversionString = this.UseSiUnits
                ? string.Empty
                : this.IsBulk
                    ? " * 10^-6"
                    : " * 10^-4";
            var carrierConcentrationUnitsVariableName = this.UseSiUnits
                ? this.IsBulk
                    ? nameof(FastHallMeasurementResult.CarrierConcentrationUnitsSi)
                    : nameof(FastHallMeasurementResult.SheetCarrierConcentrationUnitsSi)
                : this.IsBulk
                    ? nameof(FastHallMeasurementResult.CarrierConcentrationUnitsCgs)
                    : nameof(FastHallMeasurementResult.SheetCarrierConcentrationUnitsCgs);

            var mobilityUnitsVariableName = this.UseSiUnits
                ? nameof(FastHallMeasurementResult.MobilityUnitsSi)
                : nameof(FastHallMeasurementResult.MobilityUnitsCgs);
            var mobilityConversionString = this.UseSiUnits
                ? string.Empty
                : "* 10^4";

            // Create some measurement setup rows
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"<strong>Hall Setup </strong><br/><br/>\"", scriptBuilder.CurrentIndent));

            // - Excitation
            var excitationString =
                $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.Setup)}.{nameof(FastHallMeasurementSetup.ExcitationValue)}";
            // Looks up the contact-check global for this node by its address-based name and passes
            // Nothing to the generated code when no such variable exists.
            var contactCheckVariableInfo = scriptBuilder.GlobalVariables
                .FirstOrDefault(gv => gv.Name == $"contactCheckResults_{this.ScriptFriendlyAddress}");
            var command = contactCheckVariableInfo != null
                ? contactCheckVariableInfo.Name
                : "Nothing";
            // FormatHighLowChoice receives the contact-check variable, the optimization flag, the
            // measurement mode and the excitation value, plus caption and unit pairs whose order
            // is current then voltage.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                $"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({command}, {this.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{this.MeasurementMode.ToString()}, {excitationString}, {{\"Excitation source current\",\"Excitation source voltage\"}}, {{\"amp\", \"volt\"}})}}\"", scriptBuilder.CurrentIndent));

            // - Blanking time
            var blankingTime =
                $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.Setup)}.{nameof(FastHallMeasurementSetup.BlankingTimeInSeconds)}.{nameof(SpecialDouble.Value)}";
            // Blanking time is read from the result's own setup, so the report shows what was sent
            // to the instrument.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({blankingTime}, 0.0, \"sec\", \"Blanking time\")}}\"", scriptBuilder.CurrentIndent));

            // - Thickness (if a bulk sample)
            if (this.IsBulk)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({this.SampleThickness}, 0.0, \"meter\", \"Sample thickness\")}}\""), scriptBuilder.CurrentIndent));
            }

            // - Max samples
            var maxSamples =
                $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.Setup)}.{nameof(FastHallMeasurementSetup.MaxNumberOfSamples)}.{nameof(SpecialInteger.Value)}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= ReportHelper.FormatSimpleInt({maxSamples}, \"Maximum number of samples\")", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // - Show NPLC value
            var nplcValue =
                $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.Setup)}.{nameof(FastHallMeasurementSetup.Nplc)}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({nplcValue}, 0.0, \"NPLC averaging\")}}\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // - AutoSNR
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Select Case {resultVariable.Name}.{nameof(FastHallMeasurementResult.Setup)}.{nameof(FastHallMeasurementSetup.MinimumHallVoltageSnr)}.{nameof(SpecialDouble.ToString)}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Case Is = \"Default\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}(30, 0, \"Minimum SNR (default)\")}}\"", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();

            // Left empty on purpose, so that an unconstrained SNR (Infinity, the value written
            // when no custom SNR is used) produces no report row.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Case Is = \"Infinity\"", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Case Else", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            var hallSnrValue =
                $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.Setup)}.{nameof(FastHallMeasurementSetup.MinimumHallVoltageSnr)}.{nameof(SpecialDouble.Value)}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({hallSnrValue}, 0, \"Minimum SNR\")}}\"", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();

            // Second UnIndent closes the Select Case level opened before the first Case.
            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Select", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            var userDefinedFieldInTesla = $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.Setup)}.{nameof(FastHallMeasurementSetup.UserDefinedFieldReadingInTesla)}";
            var fieldVariableName = "setupField";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {fieldVariableName} As {nameof(Field)}", scriptBuilder.CurrentIndent));
            // Rebuilds the setup field from its tesla value and converts it to the user's
            // preferred field units before it is displayed.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{fieldVariableName} = {nameof(Field)}.{nameof(Field.Create)}({userDefinedFieldInTesla}, {nameof(FieldUnits)}.Tesla).{nameof(Field.ConvertTo)}({nameof(FieldUnits)}.{this.UserPreferences.PreferredFieldUnits})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({fieldVariableName}.ToString(), \"Magnetic field value\")}}<br/>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Create some measurement results rows
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"<strong>Hall Results </strong><br/><br/>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // - Only add the field-dependent parameters if a field was applied
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not {userDefinedFieldInTesla} = 0 Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            // - Mobility
            if (this.EnableResistivity)
            {
                var mobilityAvg =
                    $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.MobilityAverageInMetersSquaredPerVoltSecond)}";
                var mobilitySd =
                    $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.MobilityStandardErrorInMetersSquaredPerVoltSecond)}";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({mobilityAvg}{mobilityConversionString}, {mobilitySd}{mobilityConversionString}, {resultVariable.Name}.{mobilityUnitsVariableName}, \"Mobility\")}}\"", scriptBuilder.CurrentIndent));
            }

            // - Carrier concentration
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({resultVariable.Name}.{carrierConcentrationVariableName}{carrierConcentrationConversionString}, {resultVariable.Name}.{carrierConcentrationSdVariableName}{carrierConcentrationConversionString}, {resultVariable.Name}.{carrierConcentrationUnitsVariableName}, \"Carrier concentration\")}}\"", scriptBuilder.CurrentIndent));

            // - Hall coefficient
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({resultVariable.Name}.{coefficientVariableName}{hallCoefficientConversionString}, {resultVariable.Name}.{coefficientSdVariableName}{hallCoefficientConversionString}, {resultVariable.Name}.{hallCoefficientUnitsVariableName}, \"Hall coefficient\")}}\"", scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // - Hall Resistance
            var hallResistanceValue =
                $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.HallResistanceAverageInOhms)}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({hallResistanceValue}, 0, \"Ohms\", \"Hall Resistance\")}}\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // - Hall Excitation
            string currentCaption;
            // The caption follows the excitation type: high-resistance mode sources current and
            // reports the measured average, while other modes report the source current.
            if (this.MeasurementMode == HallMeasurementMode.HighResistance)
            {
                currentCaption = "Average Measured Current";
            }
            else
            {
                currentCaption = "Source Current";
            }

            var hallCurrentValue =
                $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.CurrentAverageInAmps)}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({hallCurrentValue}, 0, \"amps\", \"{currentCaption}\")}}\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // - Hall Voltage
            var hallVoltageAverageValue =
                $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.HallVoltageAverageInVolts)}";
            var hallVoltageSdValue =
                $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.HallVoltageStandardErrorInVolts)}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({hallVoltageAverageValue}, {hallVoltageSdValue}, \"volts\", \"Hall Voltage\")}}\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // - Hall Voltage SNR
            var hallVoltageSnrValue =
                $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.HallVoltageSnr)}";
            // The SNR row is skipped when the result holds NaN.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not Double.IsNaN({hallVoltageSnrValue}) Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({hallVoltageSnrValue}, 0, \"Hall voltage SNR\")}}</br/>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // - Measurement ranges for the voltage or current parameters
            var voltageRange =
                $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.Setup)}.{nameof(FastHallMeasurementSetup.MeasurementRange)}.{nameof(SpecialDouble.Value)}";
            // The captions here are voltage-first while the excitation-range row is current-first,
            // mirroring the way the setup swaps MeasurementRange and ExcitationMeasurementRange
            // between modes.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({command}, {this.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{this.MeasurementMode.ToString()}, {voltageRange}, {{\"Voltage measurement range\",\"Current measurement range\"}}, {{\"volt\", \"amp\"}})}}\"", scriptBuilder.CurrentIndent));

            var currentRange =
                $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.Setup)}.{nameof(FastHallMeasurementSetup.ExcitationMeasurementRange)}.{nameof(SpecialDouble.Value)}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({command}, {this.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{this.MeasurementMode.ToString()}, {currentRange}, {{\"Excitation current range\",\"Excitation voltage range\"}}, {{\"amp\", \"volt\"}})}}\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Create measurement result warning rows
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"<br/>\"", scriptBuilder.CurrentIndent));

            // - Carrier type
            var nTypeCount = $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.NTypeCount)}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{\"n-type count\".PadRight(30)}} {{{nTypeCount}.ToString}}</span><br/>\"", scriptBuilder.CurrentIndent));
            var pTypeCount = $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.PTypeCount)}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{\"p-type count\".PadRight(30)}} {{{pTypeCount}.ToString}}</span><br/>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // - Voltage overload
            var voltageOverloadValue = $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.VoltageOverload)}";
            // AddResultStatus adds one status row for each flag; overload, geometry and compliance
            // flags each get their own row in this order.
            AddResultStatus(
                scriptBuilder,
                reportStringVariable,
                voltageOverloadValue,
                "Voltage overload");
            scriptBuilder.Subroutines.AppendLine();

            // - Current overload
            var currentOverloadValue = $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.CurrentOverload)}";
            AddResultStatus(scriptBuilder, reportStringVariable, currentOverloadValue, "Current overload");
            scriptBuilder.Subroutines.AppendLine();

            // - Geometry overload
            var geometryProblemsValue =
                $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.InconsistentGeometries)}";
            AddResultStatus(
                scriptBuilder,
                reportStringVariable,
                geometryProblemsValue,
                "Inconsistent geometries");
            scriptBuilder.Subroutines.AppendLine();

            // - Compliance overload
            var complianceOverloadValue = $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.InCompliance)}";
            AddResultStatus(scriptBuilder, reportStringVariable, complianceOverloadValue, "Compliance");
            scriptBuilder.Subroutines.AppendLine();

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"<br/><br/>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Timing info
            var startTimeValue = $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.StartTime)}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{\"Start\".PadRight(30)}} {{{startTimeValue}}}<br/>\"", scriptBuilder.CurrentIndent));
            var endTimeValue = $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.EndTime)}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{\"End\".PadRight(30)}} {{{endTimeValue}}}<br/>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            var durationValue = $"{resultVariable.Name}.{nameof(FastHallMeasurementResult.DurationInSeconds)}";
            // Durations over one hour include an hours field. For example, 125.5 seconds renders
            // as "02:05.500", and 3700 seconds as "01:01:40.000".
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If {durationValue} > 3600 Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({durationValue}).ToString(\"hh\\:mm\\:ss\\.fff\")}}<br/>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Else", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportStringVariable.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{TimeSpan.FromSeconds({durationValue}).ToString(\"mm\\:ss\\.fff\")}}<br/>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"return {reportStringVariable.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            // Closes the report function at the indent restored by the UnIndent before it, which
            // matches the function header.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Runs after DataContract deserialization, which skips the constructor, to restore the
        /// state the constructor would have set.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            if (this.validator == null)
            {
                this.validator = new M91FastHallMeasurementNodeValidator();
            }

            // Resets the name so saved plans always show the current title.
            this.Name = TitleText;

            // An NPLC of zero is treated as unset and replaced with 1, the constructor default;
            // the same applies to resistivity below.
            if (MathHelper.AreEqual(this.HallNplc, 0))
            {
                this.HallNplc = 1d;
            }

            if (MathHelper.AreEqual(this.ResistivityNplc, 0))
            {
                this.ResistivityNplc = 1d;
            }
        }

        /// <summary>
        /// The explicit interface members below forward to inherited members so code holding only
        /// an IHallMeasurementNode can reach them.
        /// </summary>
        IUserPreferences IHallMeasurementNode.UserPreferences => this.UserPreferences;

        string IHallMeasurementNode.Id => base.Id;

        string IHallMeasurementNode.CurrentAddress => base.CurrentAddress;

        string IHallMeasurementNode.ScriptFriendlyAddress => base.ScriptFriendlyAddress;
    }
}
