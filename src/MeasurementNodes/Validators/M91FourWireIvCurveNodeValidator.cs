using System;
using FluentValidation;

namespace PrisaDex.MeasurementNodes.Validators
{
    /// <summary>
    /// Validates the settings of an <see cref="M91FourWireIvCurveNode"/>: contacts 1 to 6 of the
    /// M91, a sweep of at least two points within the M91's largest source range (100 mA or 10 V),
    /// a logarithmic sweep that does not touch or cross 0, fixed ranges from the range pickers,
    /// and positive timing and sample settings.
    /// </summary>
    public class M91FourWireIvCurveNodeValidator : AbstractValidator<M91FourWireIvCurveNode>
    {
        private const string ContactOutOfRange = "Contacts must be between 1 and 6.";
        private const string LogSweepCrossesZero = "A logarithmic sweep must start and end on the same side of 0.";

        /// <summary>
        /// Creates the rules.
        /// </summary>
        public M91FourWireIvCurveNodeValidator()
        {
            // Contacts
            this.RuleFor(node => node.ExcitationContact1).InclusiveBetween(1, 6).WithMessage(ContactOutOfRange);
            this.RuleFor(node => node.ExcitationContact2).InclusiveBetween(1, 6).WithMessage(ContactOutOfRange);
            this.RuleFor(node => node.SenseContact1).InclusiveBetween(1, 6).WithMessage(ContactOutOfRange);
            this.RuleFor(node => node.SenseContact2).InclusiveBetween(1, 6).WithMessage(ContactOutOfRange);
            this.RuleFor(node => node.ExcitationContact2).NotEqual(node => node.ExcitationContact1).WithMessage("The excitation contacts must differ.");
            this.RuleFor(node => node.SenseContact2).NotEqual(node => node.SenseContact1).WithMessage("The sense contacts must differ.");

            // The step size divides by NumberOfPoints - 1.
            this.RuleFor(node => node.NumberOfPoints).GreaterThanOrEqualTo(2).WithMessage("\"Number of Points\" must be at least 2.");

            // Sweep: current unless voltage is selected (voltage wins when both are).
            this.When(node => node.UseSourceCurrent && !node.UseSourceVoltage, () =>
            {
                this.RuleFor(node => node.CurrentExcitationStartInAmps).Must(current => Math.Abs(current) <= 0.1)
                    .WithMessage("\"Start Current\" must be between -100 mA and 100 mA.");
                this.RuleFor(node => node.CurrentExcitationEndInAmps).Must(current => Math.Abs(current) <= 0.1)
                    .WithMessage("\"End Current\" must be between -100 mA and 100 mA.");
                this.RuleFor(node => node.CurrentExcitationStartInAmps).Must((node, start) => start * node.CurrentExcitationEndInAmps > 0).WithMessage(LogSweepCrossesZero)
                    .When(node => node.Spacing != LoopSpacing.LinearSpaced);
                this.RuleFor(node => node.ComplianceVoltageInVolts).InclusiveBetween(1, 10).WithMessage(HallMeasurementResources.ComplianceLimit_OutOfRange);
            }).Otherwise(() =>
            {
                this.RuleFor(node => node.VoltageExcitationStartInVolts).Must(voltage => Math.Abs(voltage) <= 10)
                    .WithMessage("\"Start Voltage\" must be between -10 V and 10 V.");
                this.RuleFor(node => node.VoltageExcitationEndInVolts).Must(voltage => Math.Abs(voltage) <= 10)
                    .WithMessage("\"End Voltage\" must be between -10 V and 10 V.");
                this.RuleFor(node => node.VoltageExcitationStartInVolts).Must((node, start) => start * node.VoltageExcitationEndInVolts > 0).WithMessage(LogSweepCrossesZero)
                    .When(node => node.Spacing != LoopSpacing.LinearSpaced);
                this.RuleFor(node => node.CurrentLimitInAmps).GreaterThan(0).LessThanOrEqualTo(0.1)
                    .WithMessage("\"Current Limit\" must be greater than 0 and at most 100 mA.");
            });

            // Fixed ranges are the ones the range pickers offer.
            this.When(node => !node.ExcitationAutoRange, () =>
            {
                this.RuleFor(node => node.VoltageExcitationRange).MustBeM91VoltageRange();
                this.RuleFor(node => node.CurrentExcitationRange).MustBeM91CurrentRange();
            });

            // Timing and samples; an NPLC of 0 is not usable (see OnDeserialized).
            this.RuleFor(node => node.BlankingTimeInMilliseconds).GreaterThanOrEqualTo(0).WithMessage("\"Blanking Time\" must not be negative.");
            this.RuleFor(node => node.MaximumNumberOfSamples).GreaterThan(0).WithMessage("\"Maximum Number of Samples\" must be at least 1.");
            this.RuleFor(node => node.Nplc).GreaterThan(0).WithMessage(HallMeasurementResources.Nplc_OutOfRange);
            this.RuleFor(node => node.MinimumSnr).GreaterThan(0).WithMessage("\"Minimum SNR\" must be greater than 0.")
                .When(node => !node.TurnOffSnr);
        }
    }
}
