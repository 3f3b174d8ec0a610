/*
 * Checks the instrument setup types: JSON round trips of a Fast Hall setup with auto, default and
 * numeric values, the start commands for four-wire, Fast Hall and DC Hall measurements, DC Hall
 * sample data, and a resource string. The commands are compared as text, so these tests fix their
 * field order, keywords and number format.
 */
using System.Globalization;
using Newtonsoft.Json;
using PrisaDex.MLInfrastructure.Types;
using Xunit;

namespace PrisaDex.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// SpecialDouble and SpecialInteger hold Auto or Default markers as well as numbers; the
        /// same converters are passed for writing and for reading.
        /// </summary>
        private static readonly JsonConverter[] Converters = { new SpecialDoubleJsonConverter(), new SpecialIntegerJsonConverter() };

        [Fact]
        public void FastHallSetupSurvivesJsonWithAutoDefaultAndNumbers()
        {
            var setup = FastHallMeasurementSetup.Create();
            setup.ExcitationType = ExcitationType.Voltage;
            setup.ExcitationValue = 0.5;
            setup.ExcitationRange = SpecialDouble.Auto;
            setup.MeasurementRange = SpecialDouble.Create(1e-5);
            setup.BlankingTimeInSeconds = SpecialDouble.Default;
            setup.MaxNumberOfSamples = SpecialInteger.Create(250);
            setup.NumberOfVoltageCompensationSamplesToAverage = SpecialInteger.Default;

            string json = JsonConvert.SerializeObject(setup, Converters);
            // Fully qualified because the imported Newtonsoft.Json namespace also has a
            // JsonSerializer type.
            var back = PrisaDex.MLInfrastructure.JsonSerializer<FastHallMeasurementSetup>.CreateFromString(json, Converters);

            Assert.Equal(ExcitationType.Voltage, back.ExcitationType);
            Assert.Equal(0.5, back.ExcitationValue);
            Assert.Equal(SpecialDouble.Auto, back.ExcitationRange);
            Assert.Equal(1e-5, back.MeasurementRange.Value);
            Assert.Equal(SpecialDouble.Default, back.BlankingTimeInSeconds);
            Assert.Equal(250, back.MaxNumberOfSamples.Value);
            Assert.Equal(SpecialInteger.Default, back.NumberOfVoltageCompensationSamplesToAverage);
            // The loaded setup must produce the very same start command as the original.
            Assert.Equal(setup.GenerateStartMeasurementCommand(2020061800), back.GenerateStartMeasurementCommand(2020061800));
        }

        [Fact]
        public void FourWireCommandSendsContactsRangesAndTheSamplingTimeOnlyOnNewFirmware()
        {
            var setup = FourWireMeasurementSetup.Create();
            setup.ContactPairExcitation = ContactPair.Create(1, 3);
            setup.ContactPairSense = ContactPair.Create(2, 4);
            setup.ExcitationValue = 1e-3;
            setup.MeasurementRange = SpecialDouble.Create(0.1);
            setup.UseExcitationReversal = true;

            string command = setup.GenerateStartMeasurementCommand(2020061800);

            // Excitation pair 1,3 and sense pair 2,4 come first, then the excitation type, which
            // is current for a freshly created setup.
            Assert.StartsWith("FWIRe:STARt 1,3,2,4,CURRent,", command);
            Assert.Contains(",AUTO,", command);
            Assert.EndsWith(",DEF,DEF,DEF,1,DEF", command);
            // With no minimum resistance SNR, that field is written as INF.
            setup.MinimumResistanceSnr = null;
            Assert.Contains(",INF,1,", setup.GenerateStartMeasurementCommand(2020061800));
            // With a version value one lower, the command has exactly one comma-separated field
            // fewer.
            Assert.Equal(command.Split(',').Length - 1, setup.GenerateStartMeasurementCommand(2020061799).Split(',').Length);
        }

        [Fact]
        public void StartCommandsWriteNumbersWithADecimalPointWhateverTheCulture()
        {
            var fastHall = FastHallMeasurementSetup.Create();
            fastHall.ExcitationType = ExcitationType.Voltage;
            fastHall.ExcitationValue = 0.5;
            fastHall.UserDefinedFieldReadingInTesla = 0.25;
            var dcHall = DcHallMeasurementSetup.Create();
            dcHall.UserDefinedFieldReadingInTesla = 0.25;
            dcHall.SampleThicknessInMeters = SpecialDouble.Create(1.5e-6);
            // Both commands are rebuilt on each call, so the second call sees the changed culture.
            string[] Commands() => new[] { fastHall.GenerateStartMeasurementCommand(0), dcHall.GenerateStartMeasurementCommand(0) };
            var expected = Commands();

            var culture = CultureInfo.CurrentCulture;
            // A decimal-comma culture; the commands must come out the same under it.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(expected, Commands());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Assert.StartsWith("FASThall:STARt VOLTage,0.5,AUTO,", expected[0]);
            Assert.Contains(",0.25,", expected[0]);
            Assert.Contains(",0.25,", expected[1]);
            // Small numbers come out in exponent form, 1.5E-06.
            Assert.Contains(",1.5E-06", expected[1]);
        }

        [Fact]
        public void DcHallCommandHeaderFollowsTheSampleType()
        {
            var vanDerPauw = DcHallMeasurementSetup.Create();
            var hallBar = DcHallMeasurementSetup.Create(SampleType.HallBar);

            string vanDerPauwCommand = vanDerPauw.GenerateStartMeasurementCommand(0);
            string hallBarCommand = hallBar.GenerateStartMeasurementCommand(0);

            // Only the header word before the first space depends on the sample type; everything
            // after it is identical.
            Assert.NotEqual(vanDerPauwCommand.Split(' ')[0], hallBarCommand.Split(' ')[0]);
            Assert.Equal(vanDerPauwCommand.Substring(vanDerPauwCommand.IndexOf(' ')), hallBarCommand.Substring(hallBarCommand.IndexOf(' ')));
            Assert.StartsWith("CURRent,", vanDerPauwCommand.Split(' ')[1]);
        }

        [Fact]
        public void DcHallSampleKnowsWhetherTheReversedFieldWasMeasured()
        {
            // One excitation with all three flags false, reused for every raw data set.
            var excitation = new DcHallExcitation(1e-3, 1e-3, 1e-3, false, false, false);
            DcHallSample Sample(DcHallRawData c, DcHallRawData d) =>
                new DcHallSample(1e-3, 1e-3, 1e-3, 1e-3, 1e-3, 1e-3, CarrierType.N, c, d, false, false, false, CarrierType.N, CarrierType.N);

            // The two-argument DcHallRawData holds one excitation, and the three-argument one
            // holds two. Of the three cases, HasReverseFieldData is true only when both
            // geometries, C and D, hold two.
            var positiveOnly = Sample(new DcHallRawData(excitation, "C"), new DcHallRawData(excitation, "D"));
            var both = Sample(new DcHallRawData(excitation, excitation, "C"), new DcHallRawData(excitation, excitation, "D"));
            var reversedOnlyInC = Sample(new DcHallRawData(excitation, excitation, "C"), new DcHallRawData(excitation, "D"));

            Assert.False(positiveOnly.HasReverseFieldData);
            Assert.False(reversedOnlyInC.HasReverseFieldData);
            Assert.True(both.HasReverseFieldData);
            // A result sample built from the sample and its two geometries keeps the N carrier
            // type.
            Assert.Equal(CarrierType.N, new DcHallResultSample(both, both.GeometryCRawData, both.GeometryDRawData).CarrierType);
        }

        [Fact]
        public void ResourceTextsAreReadFromTheEmbeddedResx()
        {
            // The unit text comes from the embedded resources.
            Assert.Equal("cm^-3", HallMeasurementResources.CarrierConcentrationUnitsCgs);
        }
    }
}
