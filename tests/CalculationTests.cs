/*
 * Checks the resistivity arithmetic on inputs whose answers can be worked by hand: the van der
 * Pauw factor and sheet resistance, how a van der Pauw sample averages its two geometries, how a
 * Hall bar scales by width over separation, and the mean, standard error and signal-to-noise ratio
 * of four-wire samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PrisaDex.Tests
{
    public class CalculationTests
    {
        /// <summary>
        /// Builds a reading whose positive excitation is resistance millivolts at 1 mA, mirrored
        /// for the negative one, so V/I gives the stated resistance either way; only the positive
        /// excitation carries the compliance flag.
        /// </summary>
        private static ResistivityContactData Contact(ContactConfiguration configuration, double resistance, bool inCompliance = false)
        {
            return new ResistivityContactData(configuration.ToString(), new VoltageCurrent(resistance * 1e-3, 1e-3, inCompliance), new VoltageCurrent(-resistance * 1e-3, -1e-3), resistance);
        }

        [Fact]
        public void SymmetricSquareSampleHasSheetResistancePiROverLn2()
        {
            // Equal resistances of 10 Ω give a factor of 1, so the sheet resistance is π·10/ln 2,
            // about 45.32 Ω per square.
            Assert.Equal(1.0, VanDerPauwCalculation.CalculateFactor(ResistivityCalculator.CalculateQValue(10, 10)), 6);
            Assert.Equal(Math.PI * 10 / Math.Log(2), ResistivityCalculator.Calculate2DResistivity(1.0, 10, 10), 9);
        }

        [Fact]
        public void VanDerPauwFactorSolvesTheEquationForUnequalResistances()
        {
            // van der Pauw: exp(-pi RA/Rs) + exp(-pi RB/Rs) = 1 with Rs = pi/ln2 * (RA+RB)/2 * f.
            double ra = 10, rb = 40;
            // With RA = 10 and RB = 40 the factor must fall below 1; the checks then put it back
            // into the equation, swap RA and RB to show their order does not matter, and expect a
            // zero resistance to give NaN.
            double f = VanDerPauwCalculation.CalculateFactor(ResistivityCalculator.CalculateQValue(ra, rb));
            double rs = ResistivityCalculator.Calculate2DResistivity(f, ra, rb);
            Assert.InRange(f, 0.01, 0.99);
            Assert.Equal(1.0, Math.Exp(-Math.PI * ra / rs) + Math.Exp(-Math.PI * rb / rs), 4);
            Assert.Equal(f, VanDerPauwCalculation.CalculateFactor(ResistivityCalculator.CalculateQValue(rb, ra)), 12);
            Assert.True(double.IsNaN(ResistivityCalculator.CalculateQValue(0, rb)));

            // A large ratio, where the slope changes much between the Newton steps.
            f = VanDerPauwCalculation.CalculateFactor(ResistivityCalculator.CalculateQValue(1, 1000));
            rs = ResistivityCalculator.Calculate2DResistivity(f, 1, 1000);
            // Even at RA = 1 and RB = 1000 the equation must hold to nine places.
            Assert.Equal(1.0, Math.Exp(-Math.PI / rs) + Math.Exp(-Math.PI * 1000 / rs), 9);
        }

        [Fact]
        public void VanDerPauwSampleAveragesBothGeometriesWhateverTheListOrder()
        {
            // The result lists geometry B before geometry A.
            var result = new ResistivityResult(true, "g", 0, 0, new List<ResistivityContactData>
            {
                Contact(ContactConfiguration.R1423, 20),
                Contact(ContactConfiguration.R4312, 20),
                Contact(ContactConfiguration.R3241, 10, inCompliance: true),
                Contact(ContactConfiguration.R2134, 10),
            });

            var sample = ResistivitySample.VanDerPauwSampleFrom(result, 1e-6);

            // The 10 Ω configurations are expected as geometry A and the 20 Ω ones as B, about
            // 45.32 and 90.65 Ω per square; their mean of about 67.99, times the 1e-6 m thickness,
            // is about 6.80e-5 Ω·m.
            double expectedA = Math.PI * 10 / Math.Log(2);
            double expectedB = Math.PI * 20 / Math.Log(2);
            Assert.Equal(1.0, sample.GeometryAFValue.Value, 6);
            Assert.Equal(1.0, sample.GeometryBFValue.Value, 6);
            Assert.Equal(expectedA, sample.GeometryASheetResistivityInOhmsPerSquare, 6);
            Assert.Equal(expectedB, sample.GeometryBSheetResistivityInOhmsPerSquare, 6);
            Assert.Equal((expectedA + expectedB) / 2, sample.SheetResistivityInOhmsPerSquare, 6);
            Assert.Equal((expectedA + expectedB) / 2 * 1e-6, sample.ResistivityInOhmMeters, 12);
            // One reading in compliance flags the whole sample; without a thickness the
            // resistivity is NaN.
            Assert.True(sample.InCompliance);
            Assert.False(sample.VoltageOverload);
            Assert.True(double.IsNaN(ResistivitySample.VanDerPauwSampleFrom(result).ResistivityInOhmMeters));
        }

        [Fact]
        public void HallBarSampleScalesResistanceByWidthOverSeparation()
        {
            var result = new ResistivityResult(true, "g", 0, 0, new List<ResistivityContactData>
            {
                Contact(ContactConfiguration.R5614, 20),
                Contact(ContactConfiguration.R5623, 40),
            });

            var sample = ResistivitySample.HallBarSampleFrom(result, 1e-3, 4e-3);

            // Width 1e-3 m over separation 4e-3 m scales each resistance by 0.25: 20 Ω gives 5 and
            // 40 Ω gives 10 Ω per square, averaging 7.5; a Hall bar gets no van der Pauw factor.
            Assert.Equal(5, sample.GeometryASheetResistivityInOhmsPerSquare, 9);
            Assert.Equal(10, sample.GeometryBSheetResistivityInOhmsPerSquare, 9);
            Assert.Equal(7.5, sample.SheetResistivityInOhmsPerSquare, 9);
            Assert.Null(sample.GeometryAFValue);
        }

        [Fact]
        public void FourWireStatisticsAreMeanAndStandardError()
        {
            var result = new FourWireMeasurementResult(FourWireMeasurementSetup.Create());
            foreach (var r in new[] { 99.0, 101.0, 99.0, 101.0 })
            {
                result.FourWireMeasurementSamples.Add(new FourWireMeasurementSample(r * 1e-3, null, 1e-3, r, false, r > 100, false, null));
            }

            result.CalculateStatisticalResults();

            // For 99, 101, 99, 101 Ω the mean is 100 and the squared deviations sum to 4; over n−1
            // = 3 that gives a standard deviation of about 1.155, a standard error of about 0.577
            // after dividing by √4, and a signal-to-noise ratio of about 173.2.
            double standardDeviation = Math.Sqrt(4.0 / 3.0);
            Assert.Equal(100, result.ResistanceAverageInOhms, 9);
            Assert.Equal(standardDeviation / 2, result.ResistanceStandardErrorInOhms, 9);
            Assert.Equal(100 / (standardDeviation / 2), result.ResistanceSnr, 6);
            Assert.Equal(0.1, result.VoltageAverageInVolts, 9);
            // No sample has a second voltage, so its average stays null; only the two 101 Ω
            // samples are built with r > 100 true, which is expected to set VoltageOverload.
            Assert.Null(result.VoltageYAverageInVolts);
            Assert.True(result.VoltageOverload);
            Assert.False(result.InCompliance);
        }
    }
}
