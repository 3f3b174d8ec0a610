using FluentValidation;

namespace PrisaDex.MeasurementNodes.Validators
{
    /// <summary>
    /// Validates the settings of an <see cref="M91VoltageVsSettleTimeNode"/>: contacts 1 to 6 of
    /// the M91, the amplitude of the selected source within its largest range (100 mA or 10 V),
    /// measurement ranges the M91 has, at least one sample, and a sample time no shorter than
    /// the reading itself takes.
    /// </summary>
    public class M91VoltageVsSettleTimeNodeValidator : AbstractValidator<M91VoltageVsSettleTimeNode>
    {
        private const string ContactOutOfRange = "Contacts must be between 1 and 6.";

        /// <summary>
        /// Creates the rules.
        /// </summary>
        public M91VoltageVsSettleTimeNodeValidator()
        {
            // Contacts
            this.RuleFor(node => node.ExcitationContactOne).InclusiveBetween(1, 6).WithMessage(ContactOutOfRange);
            this.RuleFor(node => node.ExcitationContactTwo).InclusiveBetween(1, 6).WithMessage(ContactOutOfRange);
            this.RuleFor(node => node.SenseContactOne).InclusiveBetween(1, 6).WithMessage(ContactOutOfRange);
            this.RuleFor(node => node.SenseContactTwo).InclusiveBetween(1, 6).WithMessage(ContactOutOfRange);
            this.RuleFor(node => node.ExcitationContactTwo).NotEqual(node => node.ExcitationContactOne).WithMessage("The excitation contacts must differ.");
            this.RuleFor(node => node.SenseContactTwo).NotEqual(node => node.SenseContactOne).WithMessage("The sense contacts must differ.");

            // Source: an amplitude above the largest range would be clamped to it.
            this.RuleFor(node => node.ExcitationType).IsInEnum();
            this.When(node => node.ExcitationType == ExcitationType.Current, () =>
            {
                this.RuleFor(node => node.CurrentAmplitude).GreaterThan(0).LessThanOrEqualTo(0.1)
                    .WithMessage("\"Current Amplitude\" must be greater than 0 and at most 100 mA.");
                this.RuleFor(node => node.ComplianceVoltage).InclusiveBetween(1, 10).WithMessage(HallMeasurementResources.ComplianceLimit_OutOfRange);
            }).Otherwise(() =>
            {
                this.RuleFor(node => node.VoltageAmplitude).GreaterThan(0).LessThanOrEqualTo(10)
                    .WithMessage("\"Voltage Amplitude\" must be greater than 0 and at most 10 V.");
                this.RuleFor(node => node.ComplianceCurrent).GreaterThan(0).LessThanOrEqualTo(0.1)
                    .WithMessage("\"Compliance Current\" must be greater than 0 and at most 100 mA.");
            });

            // Measurement
            this.RuleFor(node => node.VoltageMeasureRange).IsInEnum();
            this.RuleFor(node => node.CurrentMeasureRange).IsInEnum();
            this.RuleFor(node => node.NumberOfSamples).GreaterThan(0).WithMessage("\"Number of Samples\" must be at least 1.");

            // Each sample waits the sample time less the 0.2 s a reading takes.
            this.RuleFor(node => node.SampleTime).GreaterThanOrEqualTo(0.2).WithMessage("\"Sample Time\" must be at least 0.2 s.");
        }
    }
}
