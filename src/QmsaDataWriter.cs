/*
 * Turns a block of Hall measurement result rows into a text input file and hands it to a
 * DataWriter for saving. The file has a sample section, a measurement header and a tab-separated
 * data table. The constructor fills the settings from the Default constants, and callers may
 * change them. DataWriter and QmsaLoopResults have no default and must be assigned before
 * WriteQmsaInputFile runs. That method rebuilds both text builders, takes the field step from
 * GetFieldLoopStepParameter, moves rows beyond thirty to an excess file, and names the saved files
 * with a suffix from BuildUniqueModifier.
 */
namespace PrisaDex
{
   using System;
   using System.Collections.Generic;
   using System.Globalization;
   using System.Linq;
   using System.Text;

   using PrisaDex.MLInfrastructure;
   using PrisaDex.MLInfrastructure.Exceptions;

   using MCSPlatformCommon.Drivers;
   using MCSPlatformCommon.Interfaces;

   using Prism.Ioc;

   using static PrisaDex.MLInfrastructure.MathHelper;

   // ReSharper disable once StyleCop.SA1650
   /// <summary>
   /// QmsaDataWriter class.
   /// </summary>
   [Scriptable]
   public class QmsaDataWriter
   {
      /// <summary>
      /// The constructor copies each Default constant into its settable property, so a new instance
      /// writes a van der Pauw, standard resistance file with a 0 to 1 G linear loop of five points
      /// unless the caller changes them.
      /// </summary>
      public const bool DefaultUseSiUnits = true;
      public const double DefaultFieldLoopStartFieldInGauss = 0.0;
      public const double DefaultFieldLoopEndFieldInGauss = 1.0;
      public const FieldLoopSpacing DefaultFieldLoopSpacing = FieldLoopSpacing.Linear;
      public const int DefaultFieldLoopNumberOfPoints = 5;
      public const int DefaultFieldLoopPointsPerDecade = 5;
      public const HallMeasurementMode DefaultMeasurementMode = HallMeasurementMode.StandardResistance;
      public const SampleType DefaultSampleType = SampleType.VanDerPauw;
      public const double DefaultResistivityExcitationValue = 0;
      public const double DefaultResistivityBlankingTimeInSeconds = 0;
      public const double DefaultSheetZeroFieldResistivity = 0;

      /// <summary>
      /// Read only when converting the first data column, to learn which field units the stored
      /// values are in.
      /// </summary>
      readonly IUserPreferences userPreferences;

      /// <summary>
      /// Both names stay empty until a save. ExcessFileName is assigned only when an excess file is
      /// written, so after a later call with thirty rows or fewer it still holds the earlier name.
      /// </summary>
      public string FileName { get; private set; } = string.Empty;
      public string ExcessFileName { get; private set; } = string.Empty;

      public QmsaDataWriter()
      {
         // Resolved from the Prism container locator, so the container has to be set up before any
         // instance is created, including through Create.
         this.userPreferences = ContainerLocator.Container.Resolve<IUserPreferences>();

         this.UseSiUnits = DefaultUseSiUnits;
         // Elapsed time in the header is measured from this moment unless a caller assigns
         // StartTime before writing.
         this.StartTime = DateTime.Now;
         this.FieldLoopStartFieldInGauss = DefaultFieldLoopStartFieldInGauss;
         this.FieldLoopEndFieldInGauss = DefaultFieldLoopEndFieldInGauss;
         this.FieldLoopSpacing = DefaultFieldLoopSpacing;
         this.FieldLoopNumberOfPoints = DefaultFieldLoopNumberOfPoints;
         this.FieldLoopPointsPerDecade = DefaultFieldLoopPointsPerDecade;
         this.MeasurementMode = DefaultMeasurementMode;
         this.SampleType = DefaultSampleType;
         this.ResistivityExcitationValue = DefaultResistivityExcitationValue;
         this.ResistivityBlankingTimeInSeconds = DefaultResistivityBlankingTimeInSeconds;
         this.SheetZeroFieldResistivity = DefaultSheetZeroFieldResistivity;
      }
      [Scriptable]
      public DataWriter DataWriter { get; set; }

      [Scriptable]
      public MeasurementResults QmsaLoopResults { get; set; }

      [Scriptable]
      public bool UseSiUnits { get; set; }

      [Scriptable]
      public DateTime StartTime { get; set; }

      [Scriptable]
      public double FieldLoopStartFieldInGauss { get; set; }

      [Scriptable]
      public double FieldLoopEndFieldInGauss { get; set; }

      [Scriptable]
      public FieldLoopSpacing FieldLoopSpacing { get; set; }

      [Scriptable]
      public int FieldLoopNumberOfPoints { get; set; }

      [Scriptable]
      public int FieldLoopPointsPerDecade { get; set; }
      [Scriptable]
      public HallMeasurementMode MeasurementMode { get; set; }

      [Scriptable]
      public SampleType SampleType { get; set; }

      [Scriptable]
      public double ResistivityExcitationValue { get; set; }

      [Scriptable]
      public double ResistivityBlankingTimeInSeconds { get; set; }

      [Scriptable]
      public double SheetZeroFieldResistivity { get; set; }

      /// <summary>
      /// Both builders are null until the first WriteQmsaInputFile call, and each call replaces
      /// them with new ones, so they hold only the latest file's text.
      /// </summary>
      public StringBuilder FileContents { get; private set; }
      public StringBuilder ExcessFileContents { get; private set; }

      [Scriptable]
      public static QmsaDataWriter Create()
      {
         return new QmsaDataWriter();
      }

      /// <summary>
      /// Writes rows from startingRowIndex to the end of QmsaLoopResults. loopValues serves twice:
      /// its length says how many loop-value columns after FirstUserColumnIndex to leave out of
      /// each row, and its values form the file name suffix.
      /// </summary>
      [Scriptable]
      public void WriteQmsaInputFile(string baseFileName, int startingRowIndex, params object[] loopValues)
      {
         this.FileContents = new StringBuilder();
         this.ExcessFileContents = new StringBuilder();

         this.FileContents.AppendLine(@"[Sample Parameters]");

         switch (this.SampleType)
         {
            case SampleType.VanDerPauw:
               this.FileContents.AppendLine("Sample Type: van der Pauw");
               break;
            case SampleType.HallBar:
               this.FileContents.AppendLine("Sample Type: Hall bar");
               break;
            default:
               // A sample type other than the two listed throws before anything is saved, although
               // the builders have already been replaced by then.
               throw new ArgumentOutOfRangeException();
         }

         this.FileContents.AppendLine("Hall Factor = 1");
         this.FileContents.AppendLine("Thickness = 0");
         this.FileContents.AppendLine("L = unknown");

         this.FileContents.AppendLine();
         this.FileContents.AppendLine(@"[Measurements]");

         this.FileContents.AppendLine(@"<Step 1 : Variable Field Measurement>");
         // Times use the current culture, and the elapsed time is the default TimeSpan text of now
         // minus StartTime, for example 00:05:30.1234567 for five and a half minutes.
         this.FileContents.AppendLine(@"Start Time: " + this.StartTime.ToString(CultureInfo.CurrentCulture));
         this.FileContents.AppendLine(@"Time Completed: " + DateTime.Now.ToString(CultureInfo.CurrentCulture));
         this.FileContents.AppendLine(string.Format("Elapsed Time: {0}", DateTime.Now.Subtract(this.StartTime)));
         this.FileContents.AppendLine();

         double fieldStep;

         try
         {
            fieldStep = this.GetFieldLoopStepParameter();
         }
         catch (InvalidOperationException ex)
         {
            // Only an InvalidOperationException is rewrapped, keeping the original as the inner
            // exception. Other exceptions, such as the ArgumentOutOfRangeException for an unknown
            // spacing, pass through unchanged.
            throw new OperationFailedException("Unable to write QMSA file.", ex);
         }

         this.FileContents.AppendLine(string.Format("Field profile: {0}", this.FieldLoopSpacing));
         this.FileContents.AppendLine(string.Format("Maximum Field: {0} [G]", this.FieldLoopStartFieldInGauss));
         this.FileContents.AppendLine(string.Format("Minimum Field: {0} [G]", this.FieldLoopEndFieldInGauss));
         // For Log spacing the number written here is the multiplier from
         // GetFieldLoopStepParameter, about 1.778 with five points per decade.
         this.FileContents.AppendLine(string.Format("Field Step: {0} [G]", fieldStep));
         this.FileContents.AppendLine("Measurement Type: Hall and Resistivity Measurement");

         switch (this.MeasurementMode)
         {
            case HallMeasurementMode.StandardResistance:
               this.FileContents.AppendLine(string.Format("Excitation Current: {0} [amp]", this.ResistivityExcitationValue));
               this.FileContents.AppendLine("Resistance Range: Standard");
               break;

            case HallMeasurementMode.HighResistance:
               this.FileContents.AppendLine(string.Format("Excitation Voltage: {0} [Volt]", this.ResistivityExcitationValue));
               this.FileContents.AppendLine("Resistance Range: High Resistance");
               break;
            default:
               throw new ArgumentOutOfRangeException();
         }

         this.FileContents.AppendLine(string.Format("Dwell Time: {0} [Sec]", this.ResistivityBlankingTimeInSeconds));
         this.FileContents.AppendLine(string.Format("Current Reversal: True"));
         this.FileContents.AppendLine(string.Format("Geometry Selection: A and B"));
         this.FileContents.AppendLine(string.Format("Use Zero-field Resistivity to calculate Hall Mobility: yes"));
         this.FileContents.AppendLine(string.Format("Zero-field Sheet Resistivity [ohm/sqr] = {0}", this.SheetZeroFieldResistivity));

         // rowCount counts rows from startingRowIndex to the end. If startingRowIndex exceeds
         // RowCount it is negative, and no data rows are written.
         var rowCount = this.QmsaLoopResults.RowCount - startingRowIndex;
         // The main file keeps at most thirty data rows. For example, 42 rows read from index 2
         // give rowCount 40 and rowsToSkip 10, while 30 rows or fewer give zero or less and
         // nothing is moved.
         var rowsToSkip = rowCount - 30;

         var skippedRows = new List<int>();
         // Created without a seed, so which rows are moved can differ from one call to the next.
         var random = new Random();
         if (rowsToSkip > 0)
         {
            // Row numbers (one more than the row index, as compared below) are drawn from
            // startingRowIndex + 1 to startingRowIndex + rowCount, and a number already drawn is
            // drawn again, so exactly rowsToSkip rows are left out.
            for (var i = 1; i <= rowsToSkip; i++)
            {
               var randomValue = random.Next(rowCount) + startingRowIndex + 1;
               // Drawing repeats until an unused number appears. This ends because rowsToSkip is
               // less than rowCount, so an unused row number always remains.
               while (skippedRows.IndexOf(randomValue) != -1)
               {
                  randomValue = random.Next(rowCount) + startingRowIndex + 1;
               }

               skippedRows.Add(randomValue);
            }

            // The excess file gets the same column header only when rows will be moved, which also
            // makes its length non-zero for the save check at the end.
            this.ExcessFileContents.AppendLine(@"Field [G]	Sheet Resistivity [ohm/sqr]	Sheet Hall Coefficient [cm²/C]	Type	Sheet Carrier Density [1/cm²]	Hall Mobility [cm²/(VS)]	Temperature [K]");
         }

         this.FileContents.AppendLine(@"at Field [G] = 0");
         this.FileContents.AppendLine(@"Field [G]	Sheet Resistivity [ohm/sqr]	Sheet Hall Coefficient [cm²/C]	Type	Sheet Carrier Density [1/cm²]	Hall Mobility [cm²/(VS)]	Temperature [K]");

         var stringBuilder = new StringBuilder();
         // stringBuilder collects one row at a time and is cleared after each row is routed to a
         // file.
         for (var r = startingRowIndex; r < startingRowIndex + rowCount; r++)
         {
            var columnCount = 1;
            // The row is fetched and cast again on every column step. c starts past the fixed
            // columns and the loop-value columns, and columnCount numbers the remaining values
            // from 1 so the switch can choose handling by position.
            for (var c = MeasurementResults.FirstUserColumnIndex + loopValues.Length; c < ((object[])this.QmsaLoopResults.GetRow(r)).GetLength(0); c++)
            {
               var resultValue = ((object[])this.QmsaLoopResults.GetRow(r))[c];
               // Positions 1, 3, 5 and 6 are parsed as doubles, and any that fail to parse become
               // <error>. Other positions fall through to the plain write after the switch. Every
               // value ends with a tab, so each line carries a trailing tab.
               switch (columnCount)
               {
                  case 1:
                     if (!double.TryParse(resultValue.ToString(), out var fields))
                     {
                        stringBuilder.Append(@"<error>	");
                        columnCount++;
                        continue;
                     }

                     // The stored field is in the user's preferred units and is converted to
                     // gauss, and a null converted value is also written as <error>. F3 keeps
                     // three decimals, so 1234.56789 G becomes 1234.568.
                     var field = Field.Create(fields, this.userPreferences.PreferredFieldUnits).ConvertTo(PrisaDex.MLInfrastructure.Enums.FieldUnits.Gauss);
                     stringBuilder.Append(field.Value is not null
                        ? string.Format("{0:F3}	", field.Value.Value)
                        : @"<error>	");
                     columnCount++;
                     continue;

                  case 3:
                     if (!double.TryParse(resultValue.ToString(), out var resistivities))
                     {
                        stringBuilder.Append(@"<error>	");
                        columnCount++;
                        continue;
                     }

                     // With UseSiUnits set, the third value is multiplied by 10000, so 1.5 is
                     // written as 15000. Otherwise it is written as parsed.
                     if (this.UseSiUnits)
                     {
                        resistivities *= 10000.0;
                     }

                     stringBuilder.Append(string.Format("{0}	", resistivities));
                     columnCount++;
                     continue;
                  case 5:
                     if (!double.TryParse(resultValue.ToString(), out var sheetCarrierDensities))
                     {
                        stringBuilder.Append(@"<error>	");
                        columnCount++;
                        continue;
                     }

                     // Here the factor is applied the other way, dividing by 10000, so 1E+20
                     // becomes 1E+16.
                     if (this.UseSiUnits)
                     {
                        sheetCarrierDensities /= 10000.0;
                     }

                     stringBuilder.Append(string.Format("{0}	", sheetCarrierDensities));
                     columnCount++;
                     continue;
                  case 6:
                     if (!double.TryParse(resultValue.ToString(), out var hallMobilities))
                     {
                        stringBuilder.Append(@"<error>	");
                        columnCount++;
                        continue;
                     }

                     // Like the third value, the sixth is multiplied by 10000 under SI units, so
                     // 0.25 becomes 2500.
                     if (this.UseSiUnits)
                     {
                        hallMobilities *= 10000.0;
                     }

                     stringBuilder.Append(string.Format("{0}	", hallMobilities));
                     columnCount++;
                     continue;
               }

               // Values without special handling are written in their default string form,
               // unparsed and unscaled.
               stringBuilder.Append(string.Format("{0}	", resultValue));
               columnCount++;
            }

            // Row r is compared as r + 1 because the skipped numbers were drawn one above the row
            // index. Listed rows go to the excess file and the rest to the main file, each keeping
            // its original order.
            if (skippedRows.Count is 0)
            {
               this.FileContents.AppendLine(stringBuilder.ToString());
            }
            else if (skippedRows.IndexOf(r + 1) == -1)
            {
               this.FileContents.AppendLine(stringBuilder.ToString());
            }
            else
            {
               this.ExcessFileContents.AppendLine(stringBuilder.ToString());
            }

            stringBuilder.Clear();
         }

         // qmsa-input file ending...
         var unique = this.BuildUniqueModifier(loopValues);
         // Save returns the stored name, which becomes FileName. Both saves share the same
         // loop-value suffix, and the excess file's base name gets _excess appended.
         this.FileName = this.DataWriter.Save(baseFileName, this.FileContents.ToString(), "txt", unique);
         if (this.ExcessFileContents.Length > 0)
         {
            this.ExcessFileName = this.DataWriter.Save($"{baseFileName}_excess", this.ExcessFileContents.ToString(), "txt", unique);
         }
      }

      /// <summary>
      /// Returns 0 when the start and end fields are equal by MathHelper.AreEqual. For Linear
      /// spacing the step is the span divided by the gaps between points, and it stays 0 for one
      /// point or fewer; 0 to 1 G with five points gives 0.25. For Log spacing it is the factor
      /// 10^(1/(n-1)) for n points per decade, so five points give about 1.778 and ten give about
      /// 1.292.
      /// </summary>
      double GetFieldLoopStepParameter()
      {
         var fieldStep = 0.0;
         if (AreEqual(this.FieldLoopStartFieldInGauss, this.FieldLoopEndFieldInGauss))
         {
            return fieldStep;
         }

         switch (this.FieldLoopSpacing)
         {
            case FieldLoopSpacing.Linear:
               if (this.FieldLoopNumberOfPoints > 1)
               {
                  fieldStep = (this.FieldLoopEndFieldInGauss - this.FieldLoopStartFieldInGauss) / (this.FieldLoopNumberOfPoints - 1);
               }

               break;
            case FieldLoopSpacing.Log:
               fieldStep = Math.Pow(10.0, 1.0 / (this.FieldLoopPointsPerDecade - 1.0));
               break;
            default:
               throw new ArgumentOutOfRangeException();
         }

         return fieldStep;
      }

      string BuildUniqueModifier(IEnumerable<object> loopValues)
      {
         // Loop values are listed last to first and joined with single spaces. Loop values 300 and
         // 5 give "- Loop values 5 300", a single value 300 gives "- Loop value 300", and no
         // values give an empty string.
         var list = loopValues.Reverse().ToList();

         if (list.Count is 0)
         {
            return string.Empty;
         }

         var uniqueModifier = string.Empty;
         var delimiter = string.Empty;
         foreach (var s in list)
         {
            uniqueModifier += $"{delimiter}{s}";
            delimiter = " ";
         }

         var stringSuffix = list.Count() > 1
            ? "s"
            : string.Empty;
         return $"- Loop value{stringSuffix} " + uniqueModifier;
      }
   }
}
