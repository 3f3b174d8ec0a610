using System;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// The progress figures that an <see cref="M91VariableFieldFastHallMeasurementNode"/> writes
    /// into its script: one progress point per measurement (contact check, resistivity, Hall) that
    /// the script runs, at zero field and at each step of the field loop, and the number of loop
    /// steps the settings give. Computed once from the node's settings when the script is built.
    /// </summary>
    public class M91VariableFieldFastHallProgressCalculator
    {
        /// <summary>
        /// Computes the progress figures from the node's loop settings and enabled measurements.
        /// </summary>
        /// <param name="node">The node whose script is being built.</param>
        public M91VariableFieldFastHallProgressCalculator(M91VariableFieldFastHallMeasurementNode node)
        {
            var contactCheckBehavior = node.FieldLoopContactCheckMeasurementBehavior;
            var resistivityBehavior = node.FieldLoopResistivityMeasurementBehavior;

            this.ContactCheckIncrement = node.EnableContactCheck ? 1 : 0;
            this.ResistivityIncrement = node.EnableResistivity ? 1 : 0;
            this.HallIncrement = node.EnableHall ? 1 : 0;
            this.ExpectedLoopSteps = CountLoopSteps(node);

            var zeroFieldPoints = (AtZeroField(contactCheckBehavior) ? this.ContactCheckIncrement : 0) +
                (AtZeroField(resistivityBehavior) ? this.ResistivityIncrement : 0);
            var pointsPerLoopStep = (AtLoopValues(contactCheckBehavior) ? this.ContactCheckIncrement : 0) +
                (AtLoopValues(resistivityBehavior) ? this.ResistivityIncrement : 0) +
                this.HallIncrement;
            this.TotalProgressPoints = zeroFieldPoints + (this.ExpectedLoopSteps * pointsPerLoopStep);
        }

        /// <summary>
        /// Progress points of one contact check (0 when the contact check is off).
        /// </summary>
        public int ContactCheckIncrement { get; }

        /// <summary>
        /// Progress points of one resistivity measurement (0 when resistivity is off).
        /// </summary>
        public int ResistivityIncrement { get; }

        /// <summary>
        /// Progress points of one Hall measurement (0 when Hall is off).
        /// </summary>
        public int HallIncrement { get; }

        /// <summary>
        /// The number of field loop steps: the field values of a discrete loop (twice each for a
        /// round trip and for optimized DC Hall), the points of a continuous loop that collects a
        /// set number of them, or else an estimate from the ramp and the data interval.
        /// </summary>
        public int ExpectedLoopSteps { get; }

        /// <summary>
        /// The progress dialog's maximum: the points of the zero-field measurements plus those of
        /// every loop step.
        /// </summary>
        public int TotalProgressPoints { get; }

        private static bool AtZeroField(FieldLoopMeasurementBehavior behavior)
        {
            return behavior != FieldLoopMeasurementBehavior.MeasureAtLoopValues;
        }

        private static bool AtLoopValues(FieldLoopMeasurementBehavior behavior)
        {
            return behavior != FieldLoopMeasurementBehavior.MeasureAtZeroField;
        }

        private static int CountLoopSteps(M91VariableFieldFastHallMeasurementNode node)
        {
            var start = InTesla(node.FieldLoopStartField);
            var end = InTesla(node.FieldLoopEndField);

            if (node.FieldLoopType == FieldLoopType.Continuous)
            {
                if (node.FieldLoopDataCollectionBehavior == FieldLoopDataCollectionBehavior.CollectDataForNumberOfPoints)
                {
                    return node.FieldLoopDataCollectionNumberOfPoints;
                }

                // One reading at the start, then one per interval until the ramp ends.
                var span = Math.Abs(end - start);
                var intervals = node.FieldLoopIntervalType == FieldLoopIntervalType.Time
                    ? span / InTesla(node.RampRateInFieldPerMinute) * 60 / (node.FieldLoopTimeInterval ?? double.NaN)
                    : span / InTesla(node.FieldLoopFieldInterval);
                return IsCount(intervals) ? (int)Math.Floor(intervals) + 1 : 1;
            }

            int fieldValues;
            if (node.FieldLoopSpacing == FieldLoopSpacing.Linear)
            {
                fieldValues = node.FieldLoopNumberOfPoints;
            }
            else
            {
                // The points per decade include both ends of a decade (as the QMSA field step
                // does): 5 points per decade are 4 steps of 10^(1/4).
                var decades = Math.Abs(Math.Log10(end / start));
                var steps = decades * (node.FieldLoopPointsPerDecade - 1);
                fieldValues = IsCount(steps) ? (int)Math.Round(steps) + 1 : 0;
            }

            // A round trip visits every value twice; optimized DC Hall measures every value at
            // both field polarities, one pass each.
            var visitsEachValueTwice = node.FieldLoopRoundTrip ||
                (node.EnableHall && node.SelectedHallSampleMode == HallSampleMode.DcHallOptimized);
            return visitsEachValueTwice ? 2 * fieldValues : fieldValues;
        }

        private static bool IsCount(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
        }

        private static double InTesla(Field field)
        {
            return field?.ConvertTo(FieldUnits.Tesla).Value ?? double.NaN;
        }
    }
}
