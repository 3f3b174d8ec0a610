/*
 * Generates script text that ramps the field controller to a loop field value, optionally negated,
 * and can add a settle wait and status updates. It also builds the manual loop descriptions for
 * the embedded field loop, in plain and QMSA-preference variants, each with one field results
 * column. After deserialization it restores runtime state and sets default NPLC values, and it
 * forwards several IHallMeasurementNode members to the node's own properties.
 */
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.MeasurementNodes.Validators;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        /// <summary>
        /// Appends every line to sb.Subroutines at the builder's current indent. The script refers
        /// to the field by its variable name, so the target value is read when the script runs, not
        /// when it is generated.
        /// </summary>
        private void GoToField(IScriptBuilder sb, VariableInfo field, bool negateField = false, string finalStatus = "", double additionalWaitSeconds = double.NaN)
        {
            if (negateField)
            {
                // The tripled braces emit a script-side interpolated string, so a variable named
                // loopField yields $"Ramping field to -{loopField.Value}" in the generated script.
                string updateBar = $"$\"Ramping field to -{{{field.Name}.Value}}\"";
                sb.Subroutines.Append(ScriptHelpers.Indent($"Script.UpdateStatusBar({updateBar})", sb.CurrentIndent));
                // The negative target becomes a new script variable built from the negated value
                // in the original units, and that variable is then passed to GoToField.
                VariableInfo negativeLoopField = new VariableInfo("negativeLoopField", "Field", null, null, true);
                sb.Subroutines.Append(ScriptHelpers.Indent($"Dim {negativeLoopField.Name} As {negativeLoopField.Type} = Field.Create(-{field.Name}.Value, {field.Name}.Units)", sb.CurrentIndent));
                sb.Subroutines.Append(ScriptHelpers.Indent($"{FieldControllerInstrumentName}.GoToField({negativeLoopField.Name})", sb.CurrentIndent));
            }
            else
            {
                string updateBar = $"$\"Ramping field to {{{field.Name}.Value}}\"";
                sb.Subroutines.Append(ScriptHelpers.Indent($"Script.UpdateStatusBar({updateBar})", sb.CurrentIndent));
                sb.Subroutines.Append(ScriptHelpers.Indent($"{FieldControllerInstrumentName}.GoToField({field.Name})", sb.CurrentIndent));
            }

            // NaN means no extra wait, and it is the default; passing 0 would still emit Wait(0).
            if (!Double.IsNaN(additionalWaitSeconds))
            {
                // Invariant formatting keeps a period as the decimal separator whatever the
                // culture, so 2.5 is written as "Wait(2.5)".
                UpdateProgress(sb.Subroutines, sb.CurrentIndent, FormattableString.Invariant($"Waiting for field settle ({additionalWaitSeconds} s)"));
                sb.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($"Wait({additionalWaitSeconds})"), sb.CurrentIndent));
            }
            // With the empty default, no final progress update is emitted.
            if (finalStatus != string.Empty)
            {
                UpdateProgress(sb.Subroutines, sb.CurrentIndent, finalStatus);
            }
        }
        /// <summary>
        /// The loop's nominal value comes from LoopField, and its one results column is keyed by
        /// LoopField's name, with a header in the user's preferred field units.
        /// </summary>
        private ManualLoopInfo GetEmbeddedFieldLoopInfo()
        {
            // A discrete loop maps to a Forward script loop, a continuous one to a Backward loop.
            var embeddedFieldLoopType = FieldLoopType == FieldLoopType.Discrete ? ScriptGenerator.LoopType.Forward : ScriptGenerator.LoopType.Backward;
            ManualLoopInfo fieldLoopInfo = new ManualLoopInfo(this, embeddedFieldLoopType, DataType.Field)
            {
                NominalValueVar = LoopField,
            };

            ColumnInfo readings = new ColumnInfo(CurrentAddress, LoopField.Name, DataType.Field, fieldLoopInfo, $"Field [{UserPreferences.PreferredFieldUnits.GetDescription()}]");
            fieldLoopInfo.ResultsColumns.Add(readings);
            return fieldLoopInfo;
        }

        /// <summary>
        /// Same as GetEmbeddedFieldLoopInfo, but it uses DataType.FieldQmsaPreference and a header
        /// with no space before the bracket.
        /// </summary>
        private ManualLoopInfo GetEmbeddedQmsaFieldLoopInfo()
        {
            var embeddedFieldLoopType = FieldLoopType == FieldLoopType.Discrete ? ScriptGenerator.LoopType.Forward : ScriptGenerator.LoopType.Backward;
            ManualLoopInfo fieldLoopInfo = new ManualLoopInfo(this, embeddedFieldLoopType, DataType.FieldQmsaPreference)
            {
                NominalValueVar = LoopField,
            };
            string headerName = $"Field[{UserPreferences.PreferredFieldUnits.GetDescription()}]";
            ColumnInfo readings = new ColumnInfo(CurrentAddress, LoopField.Name, DataType.FieldQmsaPreference, fieldLoopInfo, headerName);
            fieldLoopInfo.ResultsColumns.Add(readings);
            return fieldLoopInfo;
        }

        #region OnDeserialized
        /// <summary> Restores the validator, the metadata offsets, the loop field variables, the node name and default NPLC values after deserialization.</summary>
        /// <param name="c">The streaming context.</param>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            // Keeps a validator that already exists and creates one only when it is null.
            if (validator == null)
            {
                validator = new M91VariableFieldFastHallMeasurementNodeValidator();
            }
            // Offsets start empty after every deserialization rather than keeping a stored value.
            metadataOffsets = new System.Collections.Generic.List<int>();
            CreateLoopFieldVariables();
            Name = TitleText;

            // An NPLC equal to zero is treated as unset and replaced with 1; ResistivityNplc is
            // handled the same way below.
            if (MathHelper.AreEqual(HallNplc, 0))
            {
                HallNplc = 1;
            }

            if (MathHelper.AreEqual(ResistivityNplc, 0))
            {
                ResistivityNplc = 1;
            }

        }
        #endregion OnDeserialized
        #region Interface Impl
        /// <summary>
        /// These explicit implementations pass through to the node's own members.
        /// </summary>
        MCSPlatformCommon.Interfaces.IUserPreferences IHallMeasurementNode.UserPreferences => this.UserPreferences;
        string IHallMeasurementNode.Id => this.Id;
        string IHallMeasurementNode.CurrentAddress => this.CurrentAddress;
        string IHallMeasurementNode.ScriptFriendlyAddress => this.ScriptFriendlyAddress;
        #endregion
    }
}
