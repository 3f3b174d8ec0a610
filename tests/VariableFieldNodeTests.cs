/*
 * Tests the variable-field Hall measurement node's script generation, validation, saving and
 * copying. Each test first installs a Prism container whose user preferences report tesla, then
 * builds a node through NewNode and turns it into script text through Script. Most checks look for
 * substrings in the generated script or compare where they fall. Several tests then change one
 * property, rebuild, and check what changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MCSPlatformCommon.Interfaces;
using PrisaDex.MeasurementNodes;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using Prism.Ioc;
using Xunit;

namespace PrisaDex.Tests
{
    /// <summary>
    /// The host's container as far as these tests need it: the user's preferences (tesla).
    /// </summary>
    internal sealed class TeslaContainer : IUserPreferences
    {
        public FieldUnits PreferredFieldUnits => FieldUnits.Tesla;

        /// <summary>
        /// Must run before any node is constructed. It registers one instance as IUserPreferences
        /// in a fresh ContainerExtension and points ContainerLocator at that container, replacing
        /// whatever container was set before.
        /// </summary>
        public static void Use()
        {
            var container = new ContainerExtension();
            container.RegisterInstance<IUserPreferences>(new TeslaContainer());
            ContainerLocator.SetContainerExtension(() => container);
        }
    }

    public class VariableFieldNodeTests
    {
        /// <summary>
        /// xUnit creates a new instance of this class for each test, so every test starts with its
        /// own tesla container.
        /// </summary>
        public VariableFieldNodeTests()
        {
            // The node reads the host's field units when it is created.
            TeslaContainer.Use();
        }

        /// <summary>
        /// The assertions expect generated names ending in _1, such as RunFastHall_1 and
        /// dataWriter_1, with CurrentAddress set to "1". The other settings keep their defaults;
        /// later tests show these as a start of 1 T, an end of -1 T and 11 points.
        /// </summary>
        private static M91VariableFieldFastHallMeasurementNode NewNode(HallSampleMode mode)
        {
            return new M91VariableFieldFastHallMeasurementNode
            {
                CurrentAddress = "1",
                SelectedHallSampleMode = mode,
                EnableContactCheck = false,
                FullOptimization = false,
            };
        }

        private static string Script(M91VariableFieldFastHallMeasurementNode node)
        {
            // A new builder on each call means that rebuilding after a property change returns
            // only the new script.
            var builder = new ScriptBuilder();
            node.BuildScript(builder);
            return builder.ToString();
        }

        [Fact]
        public void DiscreteLinearLoopStepsTheFieldThroughItsValuesAndRunsFastHallAtEach()
        {
            var node = NewNode(HallSampleMode.FastHall);
            node.EnableResistivity = false;
            node.FieldLoopStartField = Field.Tesla(0.5);
            node.FieldLoopEndField = Field.Tesla(-0.5);
            node.FieldLoopNumberOfPoints = 5;

            var script = Script(node);

            // Cuts the script from the loop declaration onward, so the checks below ignore earlier
            // text. If the declaration were absent, IndexOf would return -1, Substring would
            // throw, and the test would fail here.
            var loop = script.Substring(script.IndexOf("Dim fieldValues", StringComparison.Ordinal));
            Assert.StartsWith("Dim fieldValues As List(Of Double) = Script.LoopByPoints(0.5, -0.5, 5, LoopTravel.In)", loop);
            Assert.Contains("For Each fieldValue As Double In fieldValues", loop);
            Assert.Contains("loopField = Field.Tesla(fieldValue)", loop);
            Assert.Contains("FieldController.GoToField(loopField)", loop);
            Assert.Contains("fastHallResult = RunFastHall_1(loopFieldDescription, loopField)", loop);
            // At each value the field has to be reached before the measurement runs, so GoToField
            // must come first within the loop text.
            Assert.True(loop.IndexOf("GoToField", StringComparison.Ordinal) < loop.IndexOf("RunFastHall_1", StringComparison.Ordinal));
            Assert.Contains("Function RunFastHall_1(loopFieldDescription As String, loopField As Field) As FastHallMeasurementResult", script);
            Assert.Contains(".UserDefinedFieldReadingInTesla = fieldValueInTesla.Value.Value", script);
            // One progress point per Hall measurement, at each of the 5 values.
            Assert.Contains("\"Measurement Progress\", 5)", script);
            Assert.Contains("$\"[{loopCounter}/5]\"", script);

            // A round trip goes out and back: twice as many steps.
            node.FieldLoopRoundTrip = true;
            script = Script(node);
            Assert.Contains("Script.LoopByPoints(0.5, -0.5, 5, LoopTravel.InAndOut)", script);
            Assert.Contains("$\"[{loopCounter}/10]\"", script);
        }

        [Fact]
        public void ContinuousLoopWithDcHallRampsAndCollectsDataAtItsInterval()
        {
            // DC Hall without reversal is allowed in a continuous loop, unlike plain DC Hall in
            // the validator test. The default endpoints of 1 T and -1 T apply.
            var node = NewNode(HallSampleMode.DcHallNoReversal);
            node.FieldLoopType = FieldLoopType.Continuous;
            node.RampRateInFieldPerMinute = Field.Tesla(0.5);
            node.FieldLoopTimeInterval = 10;

            var script = Script(node);

            Assert.Contains("Dim startField As Field = Field.Tesla(1)", script);
            Assert.Contains("Dim endField As Field = Field.Tesla(-1)", script);
            // 0.00833 is the 0.5 T per minute ramp rate divided by 60, rounded to five decimals.
            Assert.Contains("FieldController.StartGoToField(endField, 0.00833)", script);
            Assert.Contains("For i As Integer = 1 To fieldPoints", script);
            Assert.Contains("dcHallResult = RunDcHall_1(loopFieldDescription, zeroFieldResistivity_1, loopField)", script);
            Assert.Contains("Function RunDcHall_1(loopFieldDescription As String, zeroFieldResistivity_1 As Double, loopField As Field)", script);
            // The 10 s time interval bounds the wait between successive readings while the field
            // ramps.
            Assert.Contains("While DateDiff(\"s\", startTime, Now) < 10", script);
            Assert.Contains("loopField = FieldController.Field.ConvertTo(FieldUnits.Tesla)", script);
            // 2 T at 0.5 T/min take 240 s: a reading at the start and one every 10 s.
            Assert.Contains("[{i}/25 (estimated)]", script);
            // A continuous loop reads the live field instead of stepping through a precomputed
            // list of values.
            Assert.DoesNotContain("LoopByPoints", script);

            // A set number of points, one every 0.1 T.
            node.FieldLoopDataCollectionBehavior = FieldLoopDataCollectionBehavior.CollectDataForNumberOfPoints;
            node.FieldLoopDataCollectionNumberOfPoints = 7;
            node.FieldLoopIntervalType = FieldLoopIntervalType.Field;
            node.FieldLoopFieldInterval = Field.Tesla(0.1);
            script = Script(node);
            // With a set number of points, the count comes straight from the setting, and no
            // estimate is made.
            Assert.Contains("Dim fieldPoints As Integer = 7", script);
            // Each next target lies 0.1 T above or below the current field, depending on the sweep
            // direction.
            Assert.Contains("nextField = IIF(direction = \"Ascending\", loopField.Value + 0.1, loopField.Value - 0.1)", script);
        }

        [Fact]
        public void QmsaOnSetsUpTheQmsaWriterAndWritesTheFileAfterTheLoop()
        {
            var node = NewNode(HallSampleMode.FastHall);
            node.SaveQmsaInputData = true;

            var script = Script(node);

            // No loop settings are changed here, so the defaults of 1 T to -1 T in 11 points are
            // the values written to the QMSA writer below.
            Assert.Contains("Dim qmsaWriter As QmsaDataWriter = QmsaDataWriter.Create()", script);
            Assert.Contains(".QmsaLoopResults = hall_1_QmsaLoopResults", script);
            Assert.Contains(".DataWriter = dataWriter_1", script);
            // 1 T is 10000 gauss, so the default start of 1 T becomes 10000 and the end of -1 T
            // becomes -10000.
            Assert.Contains(".FieldLoopStartFieldInGauss = 10000", script);
            Assert.Contains(".FieldLoopEndFieldInGauss = -10000", script);
            Assert.Contains(".FieldLoopNumberOfPoints = 11", script);
            Assert.Contains("Call UpdateQmsaLoopResults_1(resistivityResult, fastHallResult, loopField)", script);
            // The first indented Next after the loop header marks where the loop ends. Placing the
            // write after it means the file is written once, after every field value.
            var next = script.IndexOf("    Next", script.IndexOf("For Each fieldValue", StringComparison.Ordinal), StringComparison.Ordinal);
            Assert.True(script.IndexOf("qmsaWriter.WriteQmsaInputFile(\"QMSA File\", qmsaStartingRowIndex)", StringComparison.Ordinal) > next);

            // Optimized DC Hall visits each field value twice and writes one QMSA row per value.
            node.SelectedHallSampleMode = HallSampleMode.DcHallOptimized;
            Assert.Contains("qmsaStartingRowIndex += fieldValues.Count / 2", Script(node));
            node.SpecifySampleThickness = true;
            node.SampleThickness = 2e-6;
            // 0.0002 is 100 times the 2e-6 thickness set just above.
            Assert.Contains("sheetResistivityAverage = sheetResistivityAverage * 0.0002", Script(node));

            // DC Hall without field reversal gives no QMSA data: no writer is set up.
            node.SelectedHallSampleMode = HallSampleMode.DcHallNoReversal;
            // The script text contains no mention of the QMSA writer type at all.
            Assert.DoesNotContain("QmsaDataWriter", Script(node));
        }

        [Fact]
        public void ValidatorRejectsABadLoop()
        {
            var node = NewNode(HallSampleMode.FastHall);
            // A node that keeps its defaults passes validation with no errors.
            node.ValidateModel();
            Assert.False(node.HasErrors);

            // Each step expects exactly one error. It therefore repairs the previous problem while
            // introducing a new one.
            node.FieldLoopNumberOfPoints = 0;
            Assert.Equal(new[] { HallMeasurementResources.FieldLoopNumberOfPoints_TooSmall }, Errors(node));

            node.FieldLoopNumberOfPoints = 3;
            // The start field defaults to 1 T, so it now equals the end. With 3 points requested,
            // the validator demands exactly one point.
            node.FieldLoopEndField = Field.Tesla(1);
            Assert.Equal(new[] { HallMeasurementResources.FieldLoopNumberOfPoints_MustEqualOne }, Errors(node));

            node.FieldLoopSpacing = FieldLoopSpacing.Log;
            // Log spacing from 1 T down to -1 T crosses zero, which gives the sign-mismatch error.
            node.FieldLoopEndField = Field.Tesla(-1);
            Assert.Equal(new[] { HallMeasurementResources.LoopSpacing_SignMismatchLogarithmicSpacing }, Errors(node));

            node.FieldLoopSpacing = FieldLoopSpacing.Linear;
            node.FieldLoopType = FieldLoopType.Continuous;
            node.SelectedHallSampleMode = HallSampleMode.DcHall;
            Assert.Equal(new[] { HallMeasurementResources.ContinuousLoop_NoDcHall }, Errors(node));
        }

        [Fact]
        public void ASavedAndLoadedNodeAndACopyEqualTheOriginal()
        {
            var node = NewNode(HallSampleMode.DcHallOptimized);
            node.FieldLoopStartField = Field.Tesla(2);
            node.FieldLoopEndField = Field.Tesla(0.02);
            node.FieldLoopSpacing = FieldLoopSpacing.Log;
            node.FieldLoopPointsPerDecade = 4;
            node.FieldLoopRoundTrip = true;
            node.FieldLoopResistivityMeasurementBehavior = FieldLoopMeasurementBehavior.MeasureAtLoopValues;
            node.SaveQmsaInputData = true;
            node.ShowTables = true;

            // Round-trips the node through XML in memory to check that its saved properties
            // survive loading.
            var serializer = new DataContractSerializer(typeof(M91VariableFieldFastHallMeasurementNode));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, node);
            // The stream must be rewound, or ReadObject would start at the end of the written
            // data.
            stream.Position = 0;
            var loaded = (M91VariableFieldFastHallMeasurementNode)serializer.ReadObject(stream);

            Assert.True(node.Equals(loaded));
            Assert.True(node.Equals(node.Copy()));
            // A fresh node with the same mode is not equal, so Equals depends on the loop and QMSA
            // settings made above.
            Assert.False(node.Equals(NewNode(HallSampleMode.DcHallOptimized)));

            // The loaded node validates again.
            loaded.ValidateModel();
            // Measuring resistivity only at loop values leaves out the zero-field measurement.
            // Optimized DC Hall and QMSA each require that measurement, and the errors are
            // expected in this order.
            Assert.Equal(new[] { HallMeasurementResources.DcHallOptimized_RequiresResistivityZeroFieldAndInLoop, HallMeasurementResources.Qmsa_RequiresResistivityZeroFieldAndInLoop }, loaded.ValidationResult.Errors.Select(e => e.ErrorMessage));

            // The loaded node builds the same script (the progress dialog setting is not saved).
            loaded.CurrentAddress = node.CurrentAddress;
            loaded.IncludeProgressDialog = node.IncludeProgressDialog;
            // The chained assignment gives both nodes the zero-field-and-loop behavior, so the
            // compared scripts come from a setup that validates.
            node.FieldLoopResistivityMeasurementBehavior = loaded.FieldLoopResistivityMeasurementBehavior = FieldLoopMeasurementBehavior.MeasureAtZeroFieldAndLoopValues;
            Assert.Equal(Script(node), Script(loaded));
        }

        /// <summary>
        /// ValidateModel runs on every call, so the messages reflect the node's current properties.
        /// A valid node yields an empty array.
        /// </summary>
        private static string[] Errors(M91VariableFieldFastHallMeasurementNode node)
        {
            node.ValidateModel();
            return node.ValidationResult.Errors.Select(e => e.ErrorMessage).ToArray();
        }
    }
}
