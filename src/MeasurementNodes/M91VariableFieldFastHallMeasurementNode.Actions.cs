/*
 * Writes VB-style script text into scriptBuilder.Subroutines for one variable-field Hall
 * measurement node: the With block that configures contact checks, an init Sub, and two Subs that
 * create and fill the lists of MeasurementResults. The init Sub is given the names of the two
 * results Subs and emits calls to them, so those Subs are generated separately and only their
 * returned names are passed in. The results Subs read the shared metadataOffsets list, which
 * splits scriptBuilder.MeasurementResultsMetadata into consecutive groups, with the zero-field
 * groups first and the field-loop groups after them. Every Indent on scriptBuilder is matched by
 * an UnIndent before the closing End With or End Sub, so the builder's indent is back to its
 * starting level when each method returns.
 */
using PrisaDex.MLInfrastructure;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrisaDex.MeasurementNodes
{
	public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
	{
		/// <summary>
		/// Declares a ContactCheckMeasurementSetup script variable, creates it for the current
		/// SampleGeometry, and assigns its properties inside a With block. It returns the
		/// VariableInfo so callers can refer to the variable by its Name.
		/// </summary>
		private MCSPlatform.Sequence.ScriptGenerator.VariableInfo GenerateContactCheckSetup(MCSPlatform.Sequence.Interfaces.IScriptBuilder scriptBuilder)
		{
			var contactCheckMeasurementSetup = new MCSPlatform.Sequence.ScriptGenerator.VariableInfo("setup", "ContactCheckMeasurementSetup", null, null, true);
			// BuildCode emits the declaration at the builder's current indent, so it appears
			// before the Create assignment that uses the variable.
			scriptBuilder.Subroutines.AppendLine(contactCheckMeasurementSetup.BuildCode(scriptBuilder.CurrentIndent, false));
			var sampleType = SampleGeometry;
			scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent($"{contactCheckMeasurementSetup.Name} = {contactCheckMeasurementSetup.Type}.Create({nameof(SampleType)}.{sampleType})", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent($"With {contactCheckMeasurementSetup.Name}", scriptBuilder.CurrentIndent));
			// Indents the property assignments inside the With block; the UnIndent just before End
			// With restores the level.
			scriptBuilder.Indent();

			// An auto range becomes SpecialDouble.Auto and a fixed one becomes
			// SpecialDouble.Create(value). The invariant culture keeps '.' as the decimal mark, so
			// 0.5 renders as Create(0.5) and not Create(0,5) under a comma-decimal culture.
			var voltageRange = (ContactCheckVoltageAutoRange ? "Auto" : ($"Create({ContactCheckVoltageRange.ToString(CultureInfo.InvariantCulture)})"));
			var currentRange = (ContactCheckCurrentAutoRange ? "Auto" : ($"Create({ContactCheckCurrentRange.ToString(CultureInfo.InvariantCulture)})"));
			// StandardResistance sources current, uses ComplianceLimit, and sets the measurement
			// range from the voltage range. Every other mode sources voltage, uses CurrentLimit as
			// the compliance, and takes the current range.
			if (MeasurementMode == HallMeasurementMode.StandardResistance)
			{
				scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent($".{nameof(ContactCheckMeasurementSetup.ExcitationType)} = ExcitationType.Current", scriptBuilder.CurrentIndent));
				// FormattableString.Invariant formats the interpolated numbers with the invariant
				// culture, so the script text does not depend on the machine's locale.
				scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(ContactCheckMeasurementSetup.ComplianceLimit)} = {ComplianceLimit}"), scriptBuilder.CurrentIndent));
				scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(ContactCheckMeasurementSetup.ExcitationValueStart)} = {ContactCheckStartExcitation}"), scriptBuilder.CurrentIndent));
				scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(ContactCheckMeasurementSetup.ExcitationValueEnd)} = {ContactCheckEndExcitation}"), scriptBuilder.CurrentIndent));
				scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(ContactCheckMeasurementSetup.MeasurementRange)} = {nameof(SpecialDouble)}.{voltageRange}"), scriptBuilder.CurrentIndent));
			}
			else
			{
				scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent($".{nameof(ContactCheckMeasurementSetup.ExcitationType)} = ExcitationType.Voltage", scriptBuilder.CurrentIndent));
				scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(ContactCheckMeasurementSetup.ComplianceLimit)} = {CurrentLimit}"), scriptBuilder.CurrentIndent));
				scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(ContactCheckMeasurementSetup.ExcitationValueStart)} = {ContactCheckStartExcitationVoltage}"), scriptBuilder.CurrentIndent));
				scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(ContactCheckMeasurementSetup.ExcitationValueEnd)} = {ContactCheckEndExcitationVoltage}"), scriptBuilder.CurrentIndent));
				scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(ContactCheckMeasurementSetup.MeasurementRange)} = {nameof(SpecialDouble)}.{currentRange}"), scriptBuilder.CurrentIndent));
			}
			// The excitation range is always Auto, in both modes; only the measurement range
			// follows the user's auto/fixed choice.
			scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent($".{nameof(ContactCheckMeasurementSetup.ExcitationRange)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Auto)}", scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(ContactCheckMeasurementSetup.BlankingTimeInSeconds)} = {nameof(SpecialDouble)}.Create({BlankingTime})"), scriptBuilder.CurrentIndent));
			// The point count is wrapped in SpecialInteger, while the blanking time and the
			// R-squared threshold use SpecialDouble.
			scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(ContactCheckMeasurementSetup.NumberOfPoints)} = {nameof(SpecialInteger)}.Create({ContactCheckNumberOfPoints})"), scriptBuilder.CurrentIndent));
			scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(FormattableString.Invariant($".{nameof(ContactCheckMeasurementSetup.MinimumRSquared)} = {nameof(SpecialDouble)}.Create({ContactCheckMinimumRSquared})"), scriptBuilder.CurrentIndent));

			// Closes the With block at the indent the method started from.
			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent("End With", scriptBuilder.CurrentIndent));
			return contactCheckMeasurementSetup;
		}

		/// <summary>
		/// Emits a Sub whose name is suffixed with ScriptFriendlyAddress, so each node gets its own
		/// name. The returned name already ends in "()", so callers can write it straight into a
		/// Call line.
		/// </summary>
		private string GenerateInitSubroutine(MCSPlatform.Sequence.Interfaces.IScriptBuilder scriptBuilder, MCSPlatform.Sequence.ScriptGenerator.VariableInfo dataWriter, string initZeroFieldMeasurementResultsSubName, string initFieldLoopMeasurementResultsSubName)
		{
			var subName = "InitVariableFieldHallMeasurement_" + ScriptFriendlyAddress + "()";
			scriptBuilder.Subroutines.AppendLine();
			scriptBuilder.Subroutines.Append($"Sub {subName}");
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.AppendLine();
			// Marks this node's address as the running step before any instrument command is
			// written.
			scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent($"Script.SetRunningStep(\"{CurrentAddress}\")", scriptBuilder.CurrentIndent));
			// Sends "*RST" to the Hall instrument, which is the standard IEEE 488.2 reset command,
			// before any other setup.
			scriptBuilder.Subroutines.AppendLine(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent($"{HallInstrumentName}.Write(\"*RST\")", scriptBuilder.CurrentIndent));

			if (MeasurementMode == HallMeasurementMode.HighResistance)
			{
				// The high-resistance mode check is emitted only in HighResistance mode, after the
				// reset.
				GenerateHighResistanceModeCheck(scriptBuilder);
			}

			// The data writer is set up before either results Sub is called;
			// AddDataWriterInitialize emits nothing when no data is being saved.
			AddDataWriterInitialize(scriptBuilder, dataWriter);

			// Uses the same test that decides whether any zero-field results list is created, so
			// the call is emitted only when contact check or resistivity runs at zero field.
			if (((EnableContactCheck && RunContactCheckZeroField) || (EnableResistivity && RunResistivityZeroField)))
			{
				scriptBuilder.Subroutines.AppendLine(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent($"Call {initZeroFieldMeasurementResultsSubName}", scriptBuilder.CurrentIndent));
			}

			// The loop results Sub is also called when Hall alone is enabled, even if no contact
			// check or resistivity list is created.
			if (((EnableContactCheck && RunContactCheckInLoop) || (EnableResistivity && RunResistivityInLoop) || EnableHall))
			{
				scriptBuilder.Subroutines.AppendLine(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent($"Call {initFieldLoopMeasurementResultsSubName}", scriptBuilder.CurrentIndent));
			}

			if ((EnableResistivity && RunResistivityZeroField) || (EnableContactCheck && RunContactCheckZeroField))
			{
				// Ramps to 0 field in the user's preferred units as the last step of init, only
				// when some zero-field measurement is configured.
				GoToField(scriptBuilder, new Field(0, UserPreferences.PreferredFieldUnits), "Ramp to 0 field complete", double.NaN);
			}

			scriptBuilder.UnIndent();
			// UnIndent comes first so End Sub lines up with the Sub header.
			scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent("End Sub", scriptBuilder.CurrentIndent));
			return subName;
		}

		/// <summary>
		/// Emits the Create call and the property assignments for the script's data writer, but
		/// only when external data or QMSA input data is to be saved. Otherwise it returns without
		/// writing anything.
		/// </summary>
		private void AddDataWriterInitialize(MCSPlatform.Sequence.Interfaces.IScriptBuilder scriptBuilder, MCSPlatform.Sequence.ScriptGenerator.VariableInfo dataWriter)
		{
			if (!DataWriter.SaveExternalData && !SaveQmsaInputData)
				return;
			var dataWriterTypeName = "DataWriter";

			//Define instance
			var dataWriterInit = $"{dataWriter.Name} = {dataWriterTypeName}.Create()";
			// The instance is created first because the assignments that follow set properties on
			// it.
			scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(dataWriterInit, scriptBuilder.CurrentIndent));

			//Update DataFolderRoot and BaseFileName
			dataWriterInit = $"{dataWriter.Name}.DataFolderRoot = \"{DataWriter.DataFolderRoot}\"";
			// The folder root and base file name are written as quoted string literals from the
			// node's DataWriter settings.
			scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(dataWriterInit, scriptBuilder.CurrentIndent));
			dataWriterInit = $"{dataWriter.Name}.BaseFileName = \"{DataWriter.BaseFileName}\"";
			scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(dataWriterInit, scriptBuilder.CurrentIndent));

			//Update SaveStrategy
			dataWriterInit = $"{dataWriter.Name}.SaveStrategy = {dataWriterTypeName}.SaveStrategies.{DataWriter.SaveStrategy}";
			// The SaveStrategy enum member name is written under DataWriter.SaveStrategies in the
			// script.
			scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(dataWriterInit, scriptBuilder.CurrentIndent));
			// A blank line separates this block from the Call lines that follow.
			scriptBuilder.Subroutines.AppendLine();
		}

		/// <summary>
		/// Wraps the zero-field results declarations in their own Sub named with
		/// ScriptFriendlyAddress and returns that name.
		/// </summary>
		private string GenerateInitZeroFieldMeasurementResultsSubroutine(MCSPlatform.Sequence.Interfaces.IScriptBuilder scriptBuilder, MCSPlatform.Sequence.ScriptGenerator.VariableInfo zeroFieldContactCheckMeasurementResultsCollection, MCSPlatform.Sequence.ScriptGenerator.VariableInfo zeroFieldResistivityMeasurementResultsCollection)
		{
			var subName = "InitZeroFieldMeasurementResults_" + ScriptFriendlyAddress + "()";
			scriptBuilder.Subroutines.AppendLine();
			scriptBuilder.Subroutines.Append($"Sub {subName}");
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.AppendLine();

			GenerateZeroFieldMeasurementResultsVariableDeclarations(scriptBuilder, zeroFieldContactCheckMeasurementResultsCollection, zeroFieldResistivityMeasurementResultsCollection);

			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent("End Sub", scriptBuilder.CurrentIndent));
			return subName;
		}

		/// <summary>
		/// The same wrapper for the field-loop results declarations.
		/// </summary>
		private string GenerateInitFieldLoopMeasurementResultsSubroutine(MCSPlatform.Sequence.Interfaces.IScriptBuilder scriptBuilder, MCSPlatform.Sequence.ScriptGenerator.VariableInfo contactCheckMeasurementResultsCollection, MCSPlatform.Sequence.ScriptGenerator.VariableInfo resistivityMeasurementResultsCollection)
		{
			var subName = "InitFieldLoopMeasurementResults_" + ScriptFriendlyAddress + "()";
			scriptBuilder.Subroutines.AppendLine();
			scriptBuilder.Subroutines.Append($"Sub {subName}");
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.AppendLine();

			GenerateLoopMeasurementResultsVariableDeclarations(scriptBuilder, contactCheckMeasurementResultsCollection, resistivityMeasurementResultsCollection);

			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent("End Sub", scriptBuilder.CurrentIndent));
			return subName;
		}

		/// <summary>
		/// The zero-field groups are the first maxLstIndex groups of metadataOffsets: contact check
		/// first if it runs at zero field, then resistivity. For example, with both enabled,
		/// maxLstIndex is 2 and resistivityResultsIdx is 1, so group 0 fills the contact check list
		/// and group 1 the resistivity list. With only resistivity, maxLstIndex is 1 and
		/// resistivityResultsIdx is 0, so group 0 goes to resistivity because the contact-check
		/// branch is false.
		/// </summary>
		private void GenerateZeroFieldMeasurementResultsVariableDeclarations(MCSPlatform.Sequence.Interfaces.IScriptBuilder scriptBuilder, MCSPlatform.Sequence.ScriptGenerator.VariableInfo zeroFieldContactCheckMeasurementResultsCollection, MCSPlatform.Sequence.ScriptGenerator.VariableInfo zeroFieldResistivityMeasurementResultsCollection)
		{
			// -1 if not found in sequence metadata, 0-based index if found
			var resistivityResultsIdx = -1;
			// List index tracking
			var lstIdx = 0;

			// maxLstIndex is based on EnableContactCheck and EnableResistivity
			var maxLstIndex = 0;
			if (EnableContactCheck && RunContactCheckZeroField)
			{
				maxLstIndex++;
			}
			if (EnableResistivity && RunResistivityZeroField)
			{
				maxLstIndex++;
			}

			if (EnableContactCheck && RunContactCheckZeroField)
			{
				scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent($"{zeroFieldContactCheckMeasurementResultsCollection.Name} = new List(Of MeasurementResults)", scriptBuilder.CurrentIndent));
				lstIdx++;
			}
			if (EnableResistivity && RunResistivityZeroField)
			{
				scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent($"{zeroFieldResistivityMeasurementResultsCollection.Name} = new List(Of MeasurementResults)", scriptBuilder.CurrentIndent));
				resistivityResultsIdx = lstIdx;
			}
			if ((EnableContactCheck && RunContactCheckZeroField) || (EnableResistivity && RunResistivityZeroField))
			{
				scriptBuilder.Subroutines.AppendLine();
			}

			// Copies the metadata to a list so that entries can be read by the indexes stored in
			// metadataOffsets.
			var measurementResultsMetadata = scriptBuilder.MeasurementResultsMetadata.ToList();
			for (var i = 0; i < maxLstIndex; i++)
			{
				// Group i covers metadataOffsets[i] up to, but not including, metadataOffsets[i +
				// 1]. With offsets [0, 3, 5], group 0 is entries 0 to 2 and group 1 is entries 3
				// and 4.
				for (var j = metadataOffsets[i]; j < metadataOffsets[i + 1]; j++)
				{
					var metadata = measurementResultsMetadata[j];
					var measurementResultsVariable = new MCSPlatform.Sequence.ScriptGenerator.VariableInfo(metadata.VariableName, nameof(MeasurementResults), null, null, true);
					// Every entry becomes a global MeasurementResults variable and is declared,
					// whether or not it is also added to a list.
					scriptBuilder.GlobalVariables.Add(measurementResultsVariable);
					DeclareMeasurementResult(scriptBuilder, metadata);

					// Contact Check, Zero Field
					if ((EnableContactCheck && RunContactCheckZeroField) && (i == 0))
					{
						var addMeasurementResultsLine = $"{zeroFieldContactCheckMeasurementResultsCollection.Name}.Add({metadata.VariableName})";
						scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(addMeasurementResultsLine, scriptBuilder.CurrentIndent));
					} // Resistivity, Zero Field
					else if ((EnableResistivity && RunResistivityZeroField) && (i == resistivityResultsIdx))
					{
						var addMeasurementResultsLine = $"{zeroFieldResistivityMeasurementResultsCollection.Name}.Add({metadata.VariableName})";
						scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(addMeasurementResultsLine, scriptBuilder.CurrentIndent));
					}
					// Each entry ends with a line break, even when no Add line was written for it.
					scriptBuilder.Subroutines.AppendLine();
				}
			}
		}

		/// <summary>
		/// The field-loop groups start after the zero-field ones: offsetIdx counts the zero-field
		/// groups, and the loop runs through the last group in metadataOffsets. For example, with
		/// both zero-field runs and both loop runs enabled, offsetIdx is 2 and
		/// resistivityResultsIdx is 1. Group 2 then fills the contact check list and group 3 the
		/// resistivity list, and any later groups are declared but added to no list.
		/// </summary>
		private void GenerateLoopMeasurementResultsVariableDeclarations(MCSPlatform.Sequence.Interfaces.IScriptBuilder scriptBuilder, MCSPlatform.Sequence.ScriptGenerator.VariableInfo contactCheckMeasurementResultsCollection, MCSPlatform.Sequence.ScriptGenerator.VariableInfo resistivityMeasurementResultsCollection)
		{
			// -1 if not found in sequence metadata, 0-based index if found
			var resistivityResultsIdx = -1;

			// List index tracking
			var lstIdx = 0;

			// 0-based index from metadata generation
			var offsetIdx = 0;

			// Skip zero field results collections
			if (EnableContactCheck && RunContactCheckZeroField)
			{
				// Skips the contact-check zero-field group, which the zero-field Sub has already
				// declared.
				offsetIdx++;
			}
			if (EnableResistivity && RunResistivityZeroField)
			{
				// Skips the resistivity zero-field group as well, so that i starts at the first
				// loop group.
				offsetIdx++;
			}

			if (EnableContactCheck && RunContactCheckInLoop)
			{
				scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent($"{contactCheckMeasurementResultsCollection.Name} = new List(Of MeasurementResults)", scriptBuilder.CurrentIndent));
				lstIdx++;
			}
			if (EnableResistivity && RunResistivityInLoop)
			{
				scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent($"{resistivityMeasurementResultsCollection.Name} = new List(Of MeasurementResults)", scriptBuilder.CurrentIndent));
				resistivityResultsIdx = lstIdx;
			}
			if ((EnableContactCheck && RunContactCheckInLoop) || (EnableResistivity && RunResistivityInLoop))
			{
				scriptBuilder.Subroutines.AppendLine();
			}

			// The same flat list as in the zero-field Sub, so the offsets refer to the same
			// positions in both.
			var measurementResultsMetadata = scriptBuilder.MeasurementResultsMetadata.ToList();
			// Bulk of metadata are from loop results
			for (var i = offsetIdx; i < metadataOffsets.Count - 1; i++)
			{
				// Uses the same half-open group range as the zero-field loop.
				for (var j = metadataOffsets[i]; j < metadataOffsets[i + 1]; j++)
				{
					var metadata = measurementResultsMetadata[j];
					var measurementResultsVariable = new MCSPlatform.Sequence.ScriptGenerator.VariableInfo(metadata.VariableName, nameof(MeasurementResults), null, null, true);
					scriptBuilder.GlobalVariables.Add(measurementResultsVariable);
					DeclareMeasurementResult(scriptBuilder, metadata);

					// Contact Check
					if ((EnableContactCheck && RunContactCheckInLoop) && (i == offsetIdx))
					{
						// The contact check list takes only the first loop group, at index
						// offsetIdx.
						var addMeasurementResultsLine = $"{contactCheckMeasurementResultsCollection.Name}.Add({metadata.VariableName})";
						scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(addMeasurementResultsLine, scriptBuilder.CurrentIndent));
					} // Resistivity
					else if ((EnableResistivity && RunResistivityInLoop) && (i == resistivityResultsIdx + offsetIdx))
					{
						// Resistivity's group is shifted by offsetIdx. When loop contact check is
						// off, resistivityResultsIdx is 0, so resistivity takes group offsetIdx.
						var addMeasurementResultsLine = $"{resistivityMeasurementResultsCollection.Name}.Add({metadata.VariableName})";
						scriptBuilder.Subroutines.Append(MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers.Indent(addMeasurementResultsLine, scriptBuilder.CurrentIndent));
					}
					scriptBuilder.Subroutines.AppendLine();
				}
			}
		}
	}
}
