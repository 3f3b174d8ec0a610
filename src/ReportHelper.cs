/*
 * Builds report lines as text ending in <br/>, with the label left-aligned in 30 characters,
 * followed by a value formatted through FormatEngineeringHelper. A non-zero, non-NaN standard
 * error sets the value's precision through the relative error and is shown after ±. Otherwise the
 * value uses a fixed 0.001 and the error is omitted. The mode checks choose standard or high
 * resistance from the Hall mode, or after an optimization from the contact check's excitation
 * type.
 */
namespace PrisaDex
{
   using System;
   using System.Windows;

   using PrisaDex.MLInfrastructure;

   /// <summary>
   /// Measurement report helper functions.
   /// </summary>
   [Scriptable]
   public static class ReportHelper
   {
      /// <summary>
      /// There is no NaN check on the value here, and the last formatted part of the line is padded
      /// to 15 characters.
      /// </summary>
      [Scriptable]
      public static string FormatSimpleWithUnits(double value, double standardError, string units, string label)
      {
         var normalizedError = FormatEngineeringHelper.RelativeError(value, standardError);
         return double.IsNaN(standardError) || standardError == 0.0
            ? $"{label,-30} {FormatEngineeringHelper.FormatEngineeringWithFullUnits(value, 0.001, units),-15}<br/>"
            : $"{label,-30} {FormatEngineeringHelper.FormatEngineeringWithFullUnits(value, normalizedError, units)} ± {FormatEngineeringHelper.FormatEngineeringWithFullUnits(standardError, 0.01, units),-15}<br/>";
      }

      /// <summary>
      /// Index 1 of label and units is used when IsHighResistanceMode is true, and index 0
      /// otherwise. A standard error of 0 is passed, so the line never shows a ± part.
      /// </summary>
      [Scriptable]
      public static string FormatHighLowChoice(ContactCheckMeasurementResult contactCheckMeasurementResult, bool runOptimization, HallMeasurementMode hallMeasurementMode, double value, string[] label, string[] units)
      {
         return ReportHelper.IsHighResistanceMode(contactCheckMeasurementResult, runOptimization, hallMeasurementMode)
            ? ReportHelper.FormatSimpleWithUnits(value, 0.0, units[1], label[1])
            : ReportHelper.FormatSimpleWithUnits(value, 0.0, units[0], label[0]);
      }

      [Scriptable]
      public static string FormatSimple(double value, double standardError, string label)
      {
         // The relative error is computed before the NaN check but used only when the value is a
         // number. A NaN value yields a bare <br/>.
         var normalizedError = FormatEngineeringHelper.RelativeError(value, standardError);
         if (double.IsNaN(value))
         {
            return "<br/>";
         }

         return double.IsNaN(standardError) || standardError == 0.0
            ? $"{label,-30} {FormatEngineeringHelper.FormatEngineering(value, 0.001)}<br/>"
            : $"{label,-30} {FormatEngineeringHelper.FormatEngineering(value, normalizedError)} ± {FormatEngineeringHelper.FormatEngineering(standardError, 0.01)}<br/>";
      }

      [Scriptable]
      public static string FormatSimple(string value, string label)
      {
         return $"{label,-30} {value}<br/>";
      }

      /// <summary>
      /// Indented by five spaces, and the value keeps its default formatting, so 3.0 appears as 3.
      /// </summary>
      [Scriptable]
      public static string FormatSimpleInt(double value, string label)
      {
         return $"     {label,-30} {value}<br/>";
      }

      [Scriptable]
      public static string FormatUnits(double value, double standardError, string units, string label)
      {
         if (double.IsNaN(value))
         {
            return "<br/>";
         }

         var normalizedError = FormatEngineeringHelper.RelativeError(value, standardError);
         return double.IsNaN(standardError) || standardError == 0.0
            ? $"{label,-30} {FormatEngineeringHelper.FormatEngineering(value, 0.001)} {units}<br/>"
            : $"{label,-30} {FormatEngineeringHelper.FormatEngineering(value, normalizedError)} ± {FormatEngineeringHelper.FormatEngineering(standardError, 0.01)} {units}<br/>";
      }

      /// <summary>
      /// When isSi is false, the value and the error are both multiplied by factor and shown in
      /// unitsCgs. The relative error passed is still the one from the unscaled pair. With factor
      /// 10000, a value of 2.5 is formatted from 25000.
      /// </summary>
      [Scriptable]
      public static string FormatSiCgsPrefix(double value, double standardError, bool isSi, double factor, string unitsSi, string unitsCgs, string label)
      {
         if (double.IsNaN(value))
         {
            return "<br/>";
         }

         var normalizedError = FormatEngineeringHelper.RelativeError(value, standardError);

         if (isSi)
         {
            return double.IsNaN(standardError) || standardError == 0.0
               ? $"{label,-30} {FormatEngineeringHelper.FormatEngineeringWithFullUnits(value, 0.001, unitsSi)}<br/>"
               : $"{label,-30} {FormatEngineeringHelper.FormatEngineeringWithFullUnits(value, normalizedError, unitsSi)} ± {FormatEngineeringHelper.FormatEngineeringWithFullUnits(standardError, 0.01, unitsSi)}<br/>";
         }

         return double.IsNaN(standardError) || standardError == 0.0
            ? $"{label,-30} {FormatEngineeringHelper.FormatEngineeringWithFullUnits(value * factor, 0.001, unitsCgs)}<br/>"
            : $"{label,-30} {FormatEngineeringHelper.FormatEngineeringWithFullUnits(value * factor, normalizedError, unitsCgs)} ± {FormatEngineeringHelper.FormatEngineeringWithFullUnits(standardError * factor, 0.01, unitsCgs)}<br/>";
      }

      /// <summary>
      /// Without an optimization, the answer comes from hallMeasurementMode alone. With one,
      /// contactCheckResult must be non-null, and its setup must use current excitation as well as
      /// standard resistance mode.
      /// </summary>
      [Scriptable]
      public static bool IsStandardResistanceMode(ContactCheckMeasurementResult contactCheckResult, bool runOptimization, HallMeasurementMode hallMeasurementMode)
      {
         if (!runOptimization)
         {
            return hallMeasurementMode == HallMeasurementMode.StandardResistance;
         }

         if (contactCheckResult == null)
         {
            throw new ArgumentException("Argument, contactCheckResult, should not be null if an optimization was run.");
         }

         return contactCheckResult.Setup.ExcitationType == ExcitationType.Current && hallMeasurementMode == HallMeasurementMode.StandardResistance;
      }

      [Scriptable]
      public static bool IsHighResistanceMode(ContactCheckMeasurementResult contactCheckResult, bool runOptimization, HallMeasurementMode hallMeasurementMode)
      {
         if (!runOptimization)
         {
            return hallMeasurementMode == HallMeasurementMode.HighResistance;
         }

         if (contactCheckResult == null)
         {
            throw new ArgumentException("Argument, contactCheckResult, should not be null if an optimization was run.");
         }

         // After an optimization only the excitation type counts, so current excitation with
         // HighResistance mode makes both this check and IsStandardResistanceMode false.
         return contactCheckResult.Setup.ExcitationType == ExcitationType.Voltage;
      }
   }
}
