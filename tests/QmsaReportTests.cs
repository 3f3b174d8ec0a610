/*
 * Checks the QMSA input file writer and the report text helpers. Each test instance gets its own
 * temporary data folder and runs under the invariant culture; Dispose deletes the folder and
 * restores the culture. NewWriter fills loop results with identical rows and sets a field loop
 * from 10000 G to -10000 G. DataRows picks the data lines out of the written text by their
 * trailing tab.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using PrisaDex.MLInfrastructure;
using Xunit;

namespace PrisaDex.Tests
{
    public class QmsaReportTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance; xUnit makes one instance per test, so tests do not share
        /// files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;

        public QmsaReportTests()
        {
            TeslaContainer.Use();
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = culture;
            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }
        }

        private QmsaDataWriter NewWriter(int rows)
        {
            // Loop results as the script fills them: the outer loop's temperature, then the field
            // (tesla, the user's units) and the sheet values in SI.
            var results = new MeasurementResults("Temperature", "Field", "SheetResistivity", "SheetHallCoefficient", "CarrierType", "SheetCarrierConcentration", "Mobility");
            for (var i = 0; i < rows; i++)
            {
                results.AddRow(300.0, 0.5, 100.0, 0.5, "N", 2e5, 0.25);
            }

            var writer = QmsaDataWriter.Create();
            writer.QmsaLoopResults = results;
            writer.DataWriter = new DataWriter { DataFolderRoot = this.folder };
            writer.FieldLoopStartFieldInGauss = 10000;
            writer.FieldLoopEndFieldInGauss = -10000;
            return writer;
        }

        private static string[] DataRows(string contents)
        {
            return contents.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Where(line => line.EndsWith("\t")).ToArray();
        }

        [Fact]
        public void QmsaFileHoldsTheLoopRowsInGaussAndCgsUnits()
        {
            var writer = NewWriter(3);
            writer.UseSiUnits = true;

            writer.WriteQmsaInputFile("QMSA File", 1, 300.0);

            var contents = writer.FileContents.ToString();
            Assert.Contains("Field Step: -5000 [G]", contents);
            Assert.Contains("Excitation Current: 0 [amp]", contents);
            // Rows before the starting row are not written; the temperature column is the loop value's.
            Assert.Equal(new[] { "5000.000\t100\t5000\tN\t20\t2500\t", "5000.000\t100\t5000\tN\t20\t2500\t" }, DataRows(contents));
            Assert.Equal(Path.Combine(this.folder, "QMSA File - Loop value 300.txt"), writer.FileName);
            // The contents are also written to that file; nothing went to an excess file, so its
            // name is empty.
            Assert.Equal(contents, File.ReadAllText(writer.FileName));
            Assert.Equal(string.Empty, writer.ExcessFileName);

            writer.UseSiUnits = false;
            writer.FieldLoopSpacing = FieldLoopSpacing.Log;
            writer.FieldLoopPointsPerDecade = 5;
            writer.WriteQmsaInputFile("QMSA File", 2, 300.0);
            Assert.Contains("Field Step: " + Math.Pow(10, 0.25), writer.FileContents.ToString());
            // Without SI conversion the sheet values pass through unchanged while the field stays
            // in gauss; starting row 2 leaves only the third row.
            Assert.Equal(new[] { "5000.000\t100\t0.5\tN\t200000\t0.25\t" }, DataRows(writer.FileContents.ToString()));
        }

        [Fact]
        public void QmsaFileKeepsThirtyRowsAndPutsTheOthersInTheExcessFile()
        {
            // Starting row 5 leaves rows 5 to 44, which is 40 rows: 30 stay in the file and 10 go
            // to the excess file.
            var writer = NewWriter(45);

            // The rows left out are drawn at random: every draw must leave 30.
            for (var run = 0; run < 50; run++)
            {
                writer.WriteQmsaInputFile("QMSA File", 5, 300.0);

                // Each run must replace the contents rather than append, or the counts would grow
                // past 30 and 10.
                Assert.Equal(30, DataRows(writer.FileContents.ToString()).Length);
                Assert.Equal(10, DataRows(writer.ExcessFileContents.ToString()).Length);
            }

            Assert.Equal(Path.Combine(this.folder, "QMSA File_excess - Loop value 300.txt"), writer.ExcessFileName);
        }

        [Fact]
        public void ReportHelperShowsValuesWithTheirStandardErrorAndUnits()
        {
            // The value gets the digits its relative error supports, the error 1 % resolution.
            Assert.Equal(
                "Current                        1.2 milliamp ± 20 microamp    <br/>",
                ReportHelper.FormatSimpleWithUnits(0.001234, 0.00002, "amp", "Current"));
            // A zero error drops the ± part; 0.002 s shows as 2.00 millisec.
            Assert.Equal(
                "Blanking time                  2.00 millisec  <br/>",
                ReportHelper.FormatSimpleWithUnits(0.002, 0, "sec", "Blanking time"));
            Assert.Equal(
                "Sheet carrier concentration    2.5E6 ± 50E3 cm^-2<br/>",
                ReportHelper.FormatUnits(2.5e6, 5e4, "cm^-2", "Sheet carrier concentration"));
            // A NaN value yields only the line break.
            Assert.Equal("<br/>", ReportHelper.FormatUnits(double.NaN, 1, "cm^-2", "Sheet carrier concentration"));
        }
    }
}
