/*
 * Holds the FluentValidation rules shared by the M91 Hall node validators. A derived validator's
 * constructor runs this protected constructor first and then adds its own rules, so a node is
 * checked against both sets. The general rules always apply. The other rules sit in When blocks
 * keyed on FullOptimization, EnableContactCheck, EnableResistivity and EnableHall, so settings of
 * a disabled part are never checked. Where a nullable setting has both a NotNull rule and a range
 * rule, the range rule skips null, so a missing value yields one message, not two.
 */
using System;
using FluentValidation;

namespace PrisaDex.MeasurementNodes.Validators
{
    /// <summary>
    /// The rules that the M91 Hall nodes share: a setting is checked while the part of the
    /// measurement that uses it is enabled; excitation values are in amps and volts, limits as the
    /// messages state them.
    /// </summary>
    /// <typeparam name="TNode">The Hall node type validated.</typeparam>
    public abstract class M91HallMeasurementNodeValidator<TNode> : AbstractValidator<TNode>
        where TNode : M91HallMeasurementBase
    {
        /// <summary>
        /// Creates the shared rules.
        /// </summary>
        protected M91HallMeasurementNodeValidator()
        {
            // General
            this.RuleFor(node => node.BlankingTime).NotNull().WithMessage(HallMeasurementResources.BlankingTime_NotNull);
            // This limit is checked whichever measurement parts are enabled, and both ends are
            // inclusive, so 1 and 10 pass while 0.5 fails.
            this.RuleFor(node => node.ComplianceLimit).InclusiveBetween(1, 10).WithMessage(HallMeasurementResources.ComplianceLimit_OutOfRange);
            // A thickness is required only when the user chooses to specify one; otherwise a null
            // thickness passes.
            this.RuleFor(node => node.SampleThickness).NotNull().WithMessage(HallMeasurementResources.SampleThickness_NotNull)
                .When(node => node.SpecifySampleThickness);
            // The HasValue condition keeps null out of this range rule, leaving it to the NotNull
            // rule above. For example, 50e-6 passes and 0.05e-6 fails.
            this.RuleFor(node => node.SampleThickness).InclusiveBetween(0.07e-6, 100e-6).WithMessage(HallMeasurementResources.SampleThickness_OutOfRange)
                .When(node => node.SpecifySampleThickness && node.SampleThickness.HasValue);

            // An NPLC of 0 is not usable (see HallMeasurementBase.OnDeserialized).
            this.RuleFor(node => node.ResistivityNplc).GreaterThan(0).WithMessage(HallMeasurementResources.Nplc_OutOfRange);
            this.RuleFor(node => node.HallNplc).GreaterThan(0).WithMessage(HallMeasurementResources.Nplc_OutOfRange);

            // Optimization
            this.When(node => node.FullOptimization, () =>
            {
                // The optimization values are only required to be present; no range is checked for
                // them here.
                this.RuleFor(node => node.SampleGeometry).Equal(SampleType.VanDerPauw).WithMessage(HallMeasurementResources.Optimization_RequiresVanDerPauw);
                this.RuleFor(node => node.OptimizationCurrent).NotNull().WithMessage(HallMeasurementResources.OptimizationCurrent_NotNull);
                this.RuleFor(node => node.OptimizationVoltage).NotNull().WithMessage(HallMeasurementResources.OptimizationVoltage_NotNull);
            });

            // Contact check: the sweep runs from the start to the end value, so either may be
            // negative; the range applies to its magnitude.
            this.When(node => node.EnableContactCheck, () =>
            {
                // All four start and end values, in both current and voltage form, must be set
                // whenever the contact check is enabled.
                this.RuleFor(node => node.ContactCheckStartExcitation).NotNull().WithMessage(HallMeasurementResources.ContactCheckStartExcitation_NotNull);
                this.RuleFor(node => node.ContactCheckEndExcitation).NotNull().WithMessage(HallMeasurementResources.ContactCheckEndExcitation_NotNull);
                this.RuleFor(node => node.ContactCheckStartExcitationVoltage).NotNull().WithMessage(HallMeasurementResources.ContactCheckStartExcitationVoltage_NotNull);
                this.RuleFor(node => node.ContactCheckEndExcitationVoltage).NotNull().WithMessage(HallMeasurementResources.ContactCheckEndExcitationVoltage_NotNull);
                // A null value passes here so that only the NotNull message appears; for example,
                // -0.03 passes and 0.06 fails.
                this.RuleFor(node => node.ContactCheckStartExcitation).Must(value => !value.HasValue || Math.Abs(value.Value) <= 0.05)
                    .WithMessage(HallMeasurementResources.ContactCheckStartExcitation_OutOfRange);
                this.RuleFor(node => node.ContactCheckEndExcitation).Must(value => !value.HasValue || Math.Abs(value.Value) <= 0.05)
                    .WithMessage(HallMeasurementResources.ContactCheckEndExcitation_OutOfRange);
                // Zero points is accepted, because the range is inclusive from 0 to 20000.
                this.RuleFor(node => node.ContactCheckNumberOfPoints).InclusiveBetween(0, 20000).WithMessage(HallMeasurementResources.ContactCheckNumberOfPoints_OutOfRange);
            });

            // Resistivity
            this.When(node => node.EnableResistivity, () =>
            {
                // Both forms of the excitation are required, but only the voltage form is
                // range-checked.
                this.RuleFor(node => node.ResistivityExcitation).NotNull().WithMessage(HallMeasurementResources.ResistivityExcitation_NotNull);
                this.RuleFor(node => node.ResistivityExcitationVoltage).NotNull().WithMessage(HallMeasurementResources.ResistivityExcitationVoltage_NotNull);
                this.RuleFor(node => node.ResistivityExcitationVoltage).InclusiveBetween(0, 50).WithMessage(HallMeasurementResources.ResistivityExcitationVoltage_OutOfRange)
                    .When(node => node.ResistivityExcitationVoltage.HasValue);
            });

            // Hall
            this.When(node => node.EnableHall, () =>
            {
                // As for resistivity, both Hall excitation forms must be present, and only the
                // voltage form is limited to 0 to 50.
                this.RuleFor(node => node.HallExcitationValue).NotNull().WithMessage(HallMeasurementResources.HallExcitationValue_NotNull);
                this.RuleFor(node => node.HallExcitationValueVoltage).NotNull().WithMessage(HallMeasurementResources.HallExcitationValueVoltage_NotNull);
                this.RuleFor(node => node.HallExcitationValueVoltage).InclusiveBetween(0, 50).WithMessage(HallMeasurementResources.HallExcitationVoltage_OutOfRange)
                    .When(node => node.HallExcitationValueVoltage.HasValue);
                this.RuleFor(node => node.AdditionalHallFieldWaitTime).NotNull().WithMessage(HallMeasurementResources.AdditionalHallFieldWaitTime_NotNull);
                // This geometry check applies only in FastHall mode. If full optimization is also
                // on with a non-VanDerPauw geometry, both this rule and the optimization rule
                // report an error.
                this.RuleFor(node => node.SampleGeometry).Equal(SampleType.VanDerPauw).WithMessage(HallMeasurementResources.SampleGeometry_FastHallRequiresVanDerPauw)
                    .When(node => node.SelectedHallSampleMode == HallSampleMode.FastHall);
            });
        }
    }
}
