using System;
using System.Runtime.Serialization;
using System.Text;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// The M91 FastHall layer of the Hall measurement nodes: the M91 driver as the Hall
    /// instrument and the progress script of the M91 nodes.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class M91HallMeasurementBase : HallMeasurementBase
    {
        /// <summary>
        /// Script name of the Hall instrument: the name of the M91 the node uses, or the driver's
        /// default name while none is chosen.
        /// </summary>
        public override string HallInstrumentName => this.HallInstrument?.Name ?? M91FastHallDriver.DefaultDriverName;

        /// <summary>
        /// The M91 FastHall driver.
        /// </summary>
        protected override Type HallInstrumentType => typeof(M91FastHallDriver);

        /// <summary>
        /// The M91 driver's contact check command.
        /// </summary>
        protected override string HallInstrumentContactCheckCommand => nameof(M91FastHallDriver.MeasureContactCheck);

        /// <summary>
        /// The M91 driver's resistivity command.
        /// </summary>
        protected override string HallInstrumentResistivityCommand => nameof(M91FastHallDriver.MeasureResistivity);

        /// <summary>
        /// Opens the progress dialog (0 to 100 %) when the node includes it.
        /// </summary>
        public override void ShowProgress(StringBuilder subroutines, int currentIndent)
        {
            if (!this.IncludeProgressDialog)
            {
                return;
            }

            subroutines.Append($"Script.ProgressShow({ToScriptString(this.Name)}, \"Initializing measurement...\", \"Measurement Progress\", 100)".Indent(currentIndent));
        }

        /// <summary>
        /// Shows the status in the status bar and, when the node includes the progress dialog,
        /// moves it to <paramref name="progressPercentage"/>.
        /// </summary>
        public override void UpdateProgress(StringBuilder subroutines, int currentIndent, int progressPercentage, string statusMessage)
        {
            subroutines.Append($"Script.UpdateStatusBar({ToScriptString(statusMessage)})".Indent(currentIndent));
            if (this.IncludeProgressDialog)
            {
                subroutines.Append($"Script.ProgressUpdate({progressPercentage}, {ToScriptString(statusMessage)})".Indent(currentIndent));
            }
        }

        /// <summary>
        /// Shows the status in the status bar and, when the node includes the progress dialog,
        /// in the dialog.
        /// </summary>
        public override void UpdateProgress(StringBuilder subroutines, int currentIndent, string statusMessage)
        {
            subroutines.Append($"Script.UpdateStatusBar({ToScriptString(statusMessage)})".Indent(currentIndent));
            if (this.IncludeProgressDialog)
            {
                subroutines.Append($"Script.ProgressUpdate({ToScriptString(statusMessage)})".Indent(currentIndent));
            }
        }

        /// <summary>
        /// The M91 biases the sample internally, so there is no separate gate bias instrument
        /// whose compliance the script would have to check: nothing is generated.
        /// </summary>
        public virtual void GenerateGateBiasComplianceActionSubroutine(IScriptBuilder scriptBuilder, VariableInfo rawHallReport)
        {
        }

        private static string ToScriptString(string text)
        {
            return "\"" + (text ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }
    }
}
