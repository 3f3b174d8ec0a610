using System;
using FluentValidation;

namespace PrisaDex.MeasurementNodes.Validators
{
    /// <summary>
    /// Validates the settings of an <see cref="M91VariableFieldFastHallMeasurementNode"/>: the
    /// Hall settings its measurements use (as for the FastHall node) and the field loop. A
    /// setting is checked while the part of the measurement that uses it is enabled.
    /// </summary>
    public class M91VariableFieldFastHallMeasurementNodeValidator : M91HallMeasurementNodeValidator<M91VariableFieldFastHallMeasurementNode>
    {
        /// <summary>
        /// Creates the rules.
        /// </summary>
        public M91VariableFieldFastHallMeasurementNodeValidator()
        {
            // Hall: measured at each loop field, so the node's fixed Hall field is not used.
            this.When(node => node.EnableHall, () =>
            {
                // Optimized DC Hall steps the field through discrete values and averages each
                // value's two passes with the resistivity measured at zero field and in the loop.
                this.RuleFor(node => node.FieldLoopType).Equal(FieldLoopType.Discrete).WithMessage(HallMeasurementResources.DcHallOptimized_RequiresDiscreteLoopType)
                    .When(node => node.SelectedHallSampleMode == HallSampleMode.DcHallOptimized);
                this.RuleFor(node => node).Must(RunsResistivityAtZeroFieldAndInLoop).WithMessage(HallMeasurementResources.DcHallOptimized_RequiresResistivityZeroFieldAndInLoop)
                    .When(node => node.SelectedHallSampleMode == HallSampleMode.DcHallOptimized);

                // DC Hall with field reversal turns the field around at every point, which a
                // continuous ramp cannot do.
                this.RuleFor(node => node.FieldLoopType).Equal(FieldLoopType.Discrete).WithMessage(HallMeasurementResources.ContinuousLoop_NoDcHall)
                    .When(node => node.SelectedHallSampleMode == HallSampleMode.DcHall);
            });

            // Field loop
            this.RuleFor(node => node.FieldLoopStartField).Must(field => field?.Value != null).WithMessage(HallMeasurementResources.StartField_NotNull);
            this.RuleFor(node => node.FieldLoopEndField).Must(field => field?.Value != null).WithMessage(HallMeasurementResources.EndField_NotNull);

            this.When(node => node.FieldLoopType == FieldLoopType.Discrete, () =>
            {
                this.RuleFor(node => node.FieldLoopAdditionalWaitTimeInSeconds).NotNull().WithMessage(HallMeasurementResources.FieldLoopAdditionalWaitTimeInSeconds_NotNull);

                // Linear spacing: a loop needs at least one point, and a loop that starts where
                // it ends exactly one.
                this.When(node => node.FieldLoopSpacing == FieldLoopSpacing.Linear, () =>
                {
                    this.RuleFor(node => node.FieldLoopNumberOfPoints).GreaterThan(0).WithMessage(HallMeasurementResources.FieldLoopNumberOfPoints_TooSmall);
                    this.RuleFor(node => node.FieldLoopNumberOfPoints).LessThan(10000).WithMessage(HallMeasurementResources.FieldLoopNumberOfPoints_TooBig);
                    this.RuleFor(node => node.FieldLoopNumberOfPoints).Equal(1).WithMessage(HallMeasurementResources.FieldLoopNumberOfPoints_MustEqualOne)
                        .When(StartsWhereItEnds);
                });

                // Logarithmic spacing: both ends on the same side of zero.
                this.When(node => node.FieldLoopSpacing == FieldLoopSpacing.Log, () =>
                {
                    this.RuleFor(node => node.FieldLoopPointsPerDecade).GreaterThan(0).WithMessage(HallMeasurementResources.FieldLoopPointsPerDecade_TooSmall);
                    this.RuleFor(node => node.FieldLoopPointsPerDecade).LessThan(100).WithMessage(HallMeasurementResources.FieldLoopPointsPerDecade_TooBig);
                    this.RuleFor(node => node.FieldLoopPointsPerDecade).Equal(1).WithMessage(HallMeasurementResources.FieldLoopPointsPerDecade_MustEqualOne)
                        .When(StartsWhereItEnds);
                    this.RuleFor(node => node).Must(node => node.FieldLoopStartField.Value != 0 && node.FieldLoopEndField.Value != 0)
                        .WithMessage(HallMeasurementResources.LoopSpacing_ZeroWithLogarithmicSpacing)
                        .When(HasBothEnds);
                    this.RuleFor(node => node).Must(node => Math.Sign(node.FieldLoopStartField.Value.Value) * Math.Sign(node.FieldLoopEndField.Value.Value) >= 0)
                        .WithMessage(HallMeasurementResources.LoopSpacing_SignMismatchLogarithmicSpacing)
                        .When(HasBothEnds);
                });
            });

            this.When(node => node.FieldLoopType == FieldLoopType.Continuous, () =>
            {
                this.RuleFor(node => node.RampRateInFieldPerMinute).Must(field => field?.Value != null).WithMessage(HallMeasurementResources.RampRate_NotNull);
                this.RuleFor(node => node.FieldLoopTimeInterval).NotNull().WithMessage(HallMeasurementResources.FieldLoopTimeInterval_NotNull)
                    .When(node => node.FieldLoopIntervalType == FieldLoopIntervalType.Time);
                this.RuleFor(node => node.FieldLoopFieldInterval).Must(field => field?.Value != null).WithMessage(HallMeasurementResources.FieldLoopFieldInterval_NotNull)
                    .When(node => node.FieldLoopIntervalType == FieldLoopIntervalType.Field);
                this.RuleFor(node => node.FieldLoopDataCollectionNumberOfPoints).InclusiveBetween(1, 299).WithMessage(HallMeasurementResources.FieldLoopDataCollectionNumberOfPoints_OutOfRange)
                    .When(node => node.FieldLoopDataCollectionBehavior == FieldLoopDataCollectionBehavior.CollectDataForNumberOfPoints);
            });

            // Plots and QMSA input data
            this.RuleFor(node => node.EnableResistivity).Equal(true).WithMessage(HallMeasurementResources.PlotFieldVsMobility_RequiresResistivity)
                .When(node => node.PlotFieldVsMobility && node.EnableHall);
            this.When(node => node.SaveQmsaInputData, () =>
            {
                this.RuleFor(node => node.SelectedHallSampleMode)
                    .Must(mode => mode == HallSampleMode.FastHall || mode == HallSampleMode.DcHall || mode == HallSampleMode.DcHallOptimized)
                    .WithMessage(HallMeasurementResources.Qmsa_FastHallOrDcHallOrDcHallOptimizedOnly);
                this.RuleFor(node => node).Must(node => node.EnableHall && RunsResistivityAtZeroFieldAndInLoop(node))
                    .WithMessage(HallMeasurementResources.Qmsa_RequiresResistivityZeroFieldAndInLoop);
            });
        }

        private static bool RunsResistivityAtZeroFieldAndInLoop(M91VariableFieldFastHallMeasurementNode node)
        {
            return node.EnableResistivity &&
                node.FieldLoopResistivityMeasurementBehavior == FieldLoopMeasurementBehavior.MeasureAtZeroFieldAndLoopValues;
        }

        private static bool HasBothEnds(M91VariableFieldFastHallMeasurementNode node)
        {
            return node.FieldLoopStartField?.Value != null && node.FieldLoopEndField?.Value != null;
        }

        private static bool StartsWhereItEnds(M91VariableFieldFastHallMeasurementNode node)
        {
            return HasBothEnds(node) && node.FieldLoopStartField.ConvertTo(node.FieldLoopEndField.Units).Value.AreEqual(node.FieldLoopEndField.Value);
        }
    }
}
