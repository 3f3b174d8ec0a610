namespace PrisaDex
{
   using System;

   using PrisaDex.MLInfrastructure;

   using MCSPlatformCommon.Drivers;

   /// <summary>
   /// Resistivity calculator.
   /// </summary>
   public static class ResistivityCalculator
   {
      // pi constant
      const double Pi = Math.PI;
      // natural log of 2 constant
      const double Ln2 = 0.693147180559945309417232121458;

      /// <summary>
      /// Takes into account the offset and calculates the specific resistivity.
      /// </summary>
      /// <param name="fValue">A geometric factor for specific samples taken into account due to special geometry.</param>
      /// <param name="r1">Contributions from directly forward and backward adjecent contacts.</param>
      /// <param name="r2">Contribution from directly lateral and backward adjecent contact.</param>
      /// <returns>2D resistivity.</returns>
      public static double Calculate2DResistivity(double fValue, double r1, double r2)
      {
         // The van der Pauw relation is rho = f · pi/ln2 · (r1 + r2)/2. For example, f = 1 and r1
         // = r2 = 10 ohm give about 45.32 ohm per square.
         return fValue * (Pi / Ln2) * ((r1 + r2) / 2.0);
      }

      /// <summary>
      /// Calculate 3D resistivity including the sample thickness.
      /// </summary>
      /// <param name="fValue">A geometric factor for specific samples taken into account due to special geometry.</param>
      /// <param name="r1">Contributions from directly forward and backward adjecent contacts.</param>
      /// <param name="r2">Contribution from directly lateral and backward adjecent contact.</param>
      /// <param name="sampleThicknessInMeters">Sample thickness in meters.</param>
      /// <returns>3D resistivity.</returns>
      public static double Calculate3DResistivity(double fValue, double r1, double r2, double sampleThicknessInMeters)
      {
         // Sheet resistivity times thickness in meters gives bulk resistivity, so the result is in
         // ohm-meters when r1 and r2 are in ohms.
         return Calculate2DResistivity(fValue, r1, r2) * sampleThicknessInMeters;
      }

      /// <summary>
      /// Calculate the Q-value.
      /// </summary>
      /// <param name="r1">Contributions from directly forward and backward adjecent contacts.</param>
      /// <param name="r2">Contribution from directly lateral and backward adjecent contact.</param>
      /// <returns>The Q-value.</returns>
      public static double CalculateQValue(double r1, double r2)
      {
         // A zero in either value would make the ratio infinite or zero, so NaN is returned
         // instead.
         if (r1 == 0.0 || r2 == 0.0)
         {
            return double.NaN;
         }

         // Always reported as a ratio of at least 1, so (2, 8) and (8, 2) both give 4.
         var resistivitiesRatio = r1 / r2;
         if (resistivitiesRatio < 1.0)
         {
            resistivitiesRatio = r2 / r1;
         }

         return resistivitiesRatio;
      }

      /// <summary>
      /// Calculate the LIA resistance.
      /// </summary>
      /// <param name="vx">The voltage on the x-axis of the lock-in-amplifier.</param>
      /// <param name="vy">The voltage on the y-axis of the lock-in-amplifier.</param>
      /// <param name="i">The current on the lock-in-amplifier.</param>
      /// <returns>The LIA resistance.</returns>
      public static double CalculateLiaResistance(double vx, double vy, double i)
      {
         return (Math.Pow(vx, 2.0) + Math.Pow(vy, 2.0)) / (vx * i);
      }
   }
}
