using System.Collections.Generic;
using System.Text;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MCSPlatformCommon.Interfaces;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// A Hall measurement node as seen by the shared Hall script code and the Hall result classes.
    /// </summary>
    public interface IHallMeasurementNode
    {
        /// <summary>Id of the node.</summary>
        string Id { get; }

        /// <summary>Address of the node in the sequence, for display.</summary>
        string CurrentAddress { get; }

        /// <summary>Address of the node usable in script identifiers.</summary>
        string ScriptFriendlyAddress { get; }

        /// <summary>The user's preferences (field units).</summary>
        IUserPreferences UserPreferences { get; }

        /// <summary>Resistance range of the measurement.</summary>
        HallMeasurementMode MeasurementMode { get; }

        /// <summary>Sample geometry.</summary>
        SampleType SampleGeometry { get; }

        /// <summary>True when the sample is a Hall bar.</summary>
        bool IsHallBar { get; }

        /// <summary>True when the sample is treated as bulk: resistivity in Ohm m rather than Ohm/sq.</summary>
        bool IsBulk { get; }

        /// <summary>True when results are reported per volume (a sample thickness is given).</summary>
        bool SpecifySampleThickness { get; }

        /// <summary>Sample thickness in meters.</summary>
        double? SampleThickness { get; }

        /// <summary>Hall bar arm separation in meters.</summary>
        double HallBarSeparation { get; }

        /// <summary>Hall bar width in meters.</summary>
        double HallBarWidth { get; }

        /// <summary>True when results are reported in SI units, false for CGS.</summary>
        bool UseSiUnits { get; }

        /// <summary>Blanking time in seconds.</summary>
        double? BlankingTime { get; }

        /// <summary>Compliance limit of current excitation, in volts.</summary>
        double ComplianceLimit { get; }

        /// <summary>Current limit of voltage excitation, in amps.</summary>
        double CurrentLimit { get; }

        /// <summary>True when the node runs NPLC averaging.</summary>
        bool UseNplc { get; }

        /// <summary>True when the script shows a progress dialog.</summary>
        bool IncludeProgressDialog { get; }

        /// <summary>Data saving settings.</summary>
        DataWriter DataWriter { get; }

        /// <summary>Data save lines collected while the script is built.</summary>
        StringBuilder DataSaveScript { get; }

        /// <summary>Where each stage's tables start in the results metadata, plus the end.</summary>
        List<int> MetadataOffsets { get; }

        /// <summary>The Hall instrument, or null.</summary>
        DeviceInfo HallInstrument { get; }

        /// <summary>Script name of the Hall instrument.</summary>
        string HallInstrumentName { get; }

        /// <summary>A separate gate bias instrument, or null.</summary>
        DeviceInfo HallGateBiasInstrument { get; }

        /// <summary>Name of the subroutine that checks the gate bias instrument's compliance.</summary>
        string CheckGateBiasDeviceComplianceSubroutineName { get; }

        /// <summary>Script name of the field controller.</summary>
        string FieldControllerInstrumentName { get; }

        /// <summary>True when the node sets the field.</summary>
        bool EnableFieldControl { get; }

        /// <summary>The Hall field.</summary>
        Field HallField { get; }

        /// <summary>The Hall field in the user's preferred units.</summary>
        Field HallFieldInPreferredUnits { get; }

        /// <summary>True when the contact check runs as a full optimization.</summary>
        bool FullOptimization { get; }

        /// <summary>Optimization current limit in amps.</summary>
        double? OptimizationCurrent { get; }

        /// <summary>Optimization voltage limit in volts.</summary>
        double? OptimizationVoltage { get; }

        /// <summary>Number of optimization points.</summary>
        int OptimizationNumberOfPoints { get; }

        /// <summary>Minimum R² of the optimization fit.</summary>
        double OptimizationMinimumRSquared { get; }

        /// <summary>Name of the optimization function.</summary>
        string OptimizationFunctionName { get; }

        /// <summary>True when the contact check runs.</summary>
        bool EnableContactCheck { get; }

        /// <summary>Contact check start current in amps.</summary>
        double? ContactCheckStartExcitation { get; }

        /// <summary>Contact check end current in amps.</summary>
        double? ContactCheckEndExcitation { get; }

        /// <summary>Contact check start voltage in volts.</summary>
        double? ContactCheckStartExcitationVoltage { get; }

        /// <summary>Contact check end voltage in volts.</summary>
        double? ContactCheckEndExcitationVoltage { get; }

        /// <summary>Number of contact check points.</summary>
        int ContactCheckNumberOfPoints { get; }

        /// <summary>Minimum R² of the contact check fit.</summary>
        double ContactCheckMinimumRSquared { get; }

        /// <summary>Contact check voltage range (NaN: auto).</summary>
        double ContactCheckVoltageRange { get; }

        /// <summary>True when the contact check voltage range is auto.</summary>
        bool ContactCheckVoltageAutoRange { get; }

        /// <summary>Contact check current range (NaN: auto).</summary>
        double ContactCheckCurrentRange { get; }

        /// <summary>True when the contact check current range is auto.</summary>
        bool ContactCheckCurrentAutoRange { get; }

        /// <summary>Range for measuring the applied contact check voltage (NaN: auto).</summary>
        double ContactCheckVoltageExcitationMeasurementRange { get; }

        /// <summary>True when that range is auto.</summary>
        bool ContactCheckVoltageExcitationMeasurementAutoRange { get; }

        /// <summary>Name of the contact check function.</summary>
        string ContactCheckFunctionName { get; }

        /// <summary>Name of the contact check summary report function.</summary>
        string ContactCheckSummaryReportName { get; }

        /// <summary>True when the resistivity measurement runs.</summary>
        bool EnableResistivity { get; }

        /// <summary>Resistivity excitation current in amps.</summary>
        double? ResistivityExcitation { get; }

        /// <summary>Resistivity excitation voltage in volts.</summary>
        double? ResistivityExcitationVoltage { get; }

        /// <summary>Resistivity voltage range (NaN: auto).</summary>
        double ResistivityVoltageRange { get; }

        /// <summary>True when the resistivity voltage range is auto.</summary>
        bool ResistivityVoltageAutoRange { get; }

        /// <summary>Resistivity current range (NaN: auto).</summary>
        double ResistivityCurrentRange { get; }

        /// <summary>True when the resistivity current range is auto.</summary>
        bool ResistivityCurrentAutoRange { get; }

        /// <summary>Number of resistivity samples.</summary>
        int ResistivityNumberOfSamples { get; }

        /// <summary>True when the resistivity minimum SNR is the user's value.</summary>
        bool UseCustomResistivitySnrValue { get; }

        /// <summary>Resistivity minimum SNR.</summary>
        int ResistivitySnrValue { get; }

        /// <summary>Resistivity NPLC.</summary>
        double ResistivityNplc { get; }

        /// <summary>Name of the resistivity function.</summary>
        string ResistivityFunctionName { get; }

        /// <summary>Name of the resistivity summary report function.</summary>
        string ResistivitySummaryReportName { get; }

        /// <summary>True when the Hall measurement runs.</summary>
        bool EnableHall { get; }

        /// <summary>How the Hall voltage is measured.</summary>
        HallSampleMode SelectedHallSampleMode { get; }

        /// <summary>Hall excitation current in amps.</summary>
        double? HallExcitationValue { get; }

        /// <summary>Hall excitation voltage in volts.</summary>
        double? HallExcitationValueVoltage { get; }

        /// <summary>Hall voltage range (NaN: auto).</summary>
        double HallVoltageRange { get; }

        /// <summary>True when the Hall voltage range is auto.</summary>
        bool HallVoltageAutoRange { get; }

        /// <summary>Hall current range (NaN: auto).</summary>
        double HallCurrentRange { get; }

        /// <summary>True when the Hall current range is auto.</summary>
        bool HallCurrentAutoRange { get; }

        /// <summary>Number of Hall samples.</summary>
        int HallNumberOfSamples { get; }

        /// <summary>True when the Hall minimum SNR is the user's value.</summary>
        bool UseCustomHallSnrValue { get; }

        /// <summary>Hall minimum SNR.</summary>
        double HallSnrValue { get; }

        /// <summary>Hall NPLC.</summary>
        double HallNplc { get; }

        /// <summary>True when the DC Hall measurement reverses the field.</summary>
        bool UseFieldReversal { get; }

        /// <summary>Extra wait after the field ramp, in seconds.</summary>
        double? AdditionalHallFieldWaitTime { get; }

        /// <summary>Name of the FastHall function.</summary>
        string FastHallFunctionName { get; }

        /// <summary>Name of the FastHall summary report function.</summary>
        string FastHallSummaryReportName { get; }

        /// <summary>Name of the DC Hall function.</summary>
        string DcHallFunctionName { get; }

        /// <summary>Name of the DC Hall summary report function.</summary>
        string DcHallSummaryReportName { get; }

        /// <summary>Name of the AC Hall function.</summary>
        string AcHallFunctionName { get; }

        /// <summary>Name of the AC Hall summary report function.</summary>
        string AcHallSummaryReportName { get; }

        /// <summary>
        /// Builds the metadata of a results table of this node inside the given loops.
        /// </summary>
        MeasurementResultsMetadata GetMeasurementResultsMetadata(string address, string measurementResultsName, string mrVariableName, IReadOnlyCollection<LoopInfo> parentLoopStack, params ColumnInfo[] nodeColumns);

        /// <summary>Writes the subroutine that prepares the measurement and returns its call.</summary>
        string BuildInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo dataWriter, VariableInfo contactCheckMeasurementResultsCollection, VariableInfo resistivityMeasurementResultsCollection);

        /// <summary>Adds the summary report save to <see cref="DataSaveScript"/>.</summary>
        void BuildSummaryReportDataSave(IScriptBuilder scriptBuilder, VariableInfo dataWriter, VariableInfo summaryReport);

        /// <summary>Writes the Hall function of the selected sample mode.</summary>
        void GenerateHallSubroutine(IScriptBuilder scriptBuilder, string loopVarSignature, string loopVarParams, VariableInfo contactCheckResults, VariableInfo zeroFieldResistivity, VariableInfo rawHallReport, VariableInfo hallSampleMeasurementResults, VariableInfo hallSummaryMeasurementResults);

        /// <summary>Writes the Hall summary report function of the selected sample mode.</summary>
        void GenerateBuildHallSummaryReportSubroutine(IScriptBuilder scriptBuilder);

        /// <summary>Writes the subroutine that acts on the gate bias instrument's compliance.</summary>
        void GenerateGateBiasComplianceActionSubroutine(IScriptBuilder scriptBuilder, VariableInfo rawHallReport);

        /// <summary>Adds device setup code before the contact check.</summary>
        void AddContactCheckDeviceSetupScript(IScriptBuilder scriptBuilder);

        /// <summary>Adds code just before the contact check.</summary>
        void AddContactCheckPreMeasurementScript(IScriptBuilder scriptBuilder);

        /// <summary>Adds device setup code before the resistivity measurement.</summary>
        void AddResistivityDeviceSetupScript(IScriptBuilder scriptBuilder);

        /// <summary>Adds code just before the resistivity measurement.</summary>
        void AddResistivityPreMeasurementScript(IScriptBuilder scriptBuilder);

        /// <summary>Adds device setup code before the DC Hall measurement.</summary>
        void AddDcHallDeviceSetupScript(IScriptBuilder scriptBuilder);

        /// <summary>Adds code just before the DC Hall measurement.</summary>
        void AddDcHallPreMeasurementScript(IScriptBuilder scriptBuilder);

        /// <summary>Adds code after each measurement.</summary>
        void AddPostMeasurementScript(IScriptBuilder scriptBuilder);

        /// <summary>Opens the progress display.</summary>
        void ShowProgress(StringBuilder subroutines, int currentIndent);

        /// <summary>Reports a status.</summary>
        void UpdateProgress(StringBuilder subroutines, int currentIndent, string statusMessage);

        /// <summary>Writes a report line in red or black depending on a script condition.</summary>
        void AddResultStatus(IScriptBuilder scriptBuilder, VariableInfo reportContents, string valueString, string label);

        /// <summary>Writes script that shows a results table in a new tab.</summary>
        void AddTable(StringBuilder sb, int indent, VariableInfo measurementResults, string tableVarName, string tabVarName, string tabCaption);

        /// <summary>Writes script that ramps the field.</summary>
        void GoToField(IScriptBuilder sb, Field field, string finalStatus = "", double additionalWaitSeconds = double.NaN);
    }
}
