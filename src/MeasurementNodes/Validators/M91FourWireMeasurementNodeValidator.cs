using System;
using FluentValidation;

namespace PrisaDex.MeasurementNodes.Validators
{
    /// <summary>
    /// Validates the settings of an <see cref="M91FourWireMeasurementNode"/>: contacts 1 to 6 of
    /// the M91, the excitation of the selected source within the M91's largest source range (100 mA
    /// or 10 V), fixed ranges from the range pickers, and positive timing and sample settings.
    /// </summary>
    public class M91FourWireMeasurementNodeValidator : AbstractValidator<M91FourWireMeasurementNode>
    {
        private const string ContactOutOfRange = "Contacts must be between 1 and 6.";

        /// <summary>
        /// Creates the rules.
        /// </summary>
        public M91FourWireMeasurementNodeValidator()
        {
            // Contacts
            this.RuleFor(node => node.ExcitationContact1).InclusiveBetween(1, 6).WithMessage(ContactOutOfRange);
            this.RuleFor(node => node.ExcitationContact2).InclusiveBetween(1, 6).WithMessage(ContactOutOfRange);
            this.RuleFor(node => node.SenseContact1).InclusiveBetween(1, 6).WithMessage(ContactOutOfRange);
            this.RuleFor(node => node.SenseContact2).InclusiveBetween(1, 6).WithMessage(ContactOutOfRange);
            this.RuleFor(node => node.ExcitationContact2).NotEqual(node => node.ExcitationContact1).WithMessage("The excitation contacts must differ.");
            this.RuleFor(node => node.SenseContact2).NotEqual(node => node.SenseContact1).WithMessage("The sense contacts must differ.");

            // Excitation: current unless voltage is selected (voltage wins when both are).
            this.When(node => node.UseSourceCurrent && !node.UseSourceVoltage, () =>
            {
                this.RuleFor(node => node.CurrentInMilliamps).Must(current => current != 0 && Math.Abs(current) <= 100)
                    .WithMessage("\"Current\" must be between -100 mA and 100 mA and not 0.");
                this.RuleFor(node => node.ComplianceVoltage).InclusiveBetween(1, 10).WithMessage(HallMeasurementResources.ComplianceLimit_OutOfRange);
            }).Otherwise(() =>
            {
                this.RuleFor(node => node.VoltageInVolts).Must(voltage => voltage != 0 && Math.Abs(voltage) <= 10)
                    .WithMessage("\"Voltage\" must be between -10 V and 10 V and not 0.");
                this.RuleFor(node => node.ComplianceCurrentInMilliamps).GreaterThan(0).LessThanOrEqualTo(100)
                    .WithMessage("\"Compliance Current\" must be greater than 0 and at most 100 mA.");
            });

            // Fixed ranges are the ones the range pickers offer.
            this.When(node => !node.ApplyAutoRange, () =>
            {
                this.RuleFor(node => node.VoltageRangeInVolts).MustBeM91VoltageRange();
                this.RuleFor(node => node.CurrentRangeInAmps).MustBeM91CurrentRange();
            });

            // Timing and samples; an NPLC of 0 is not usable (see OnDeserialized).
            this.RuleFor(node => node.BlankingTimeInMilliseconds).GreaterThanOrEqualTo(0).WithMessage("\"Blanking Time\" must not be negative.");
            this.RuleFor(node => node.MaxSamples).GreaterThan(0).WithMessage("\"Maximum Number of Samples\" must be at least 1.");
            this.RuleFor(node => node.Nplc).GreaterThan(0).WithMessage(HallMeasurementResources.Nplc_OutOfRange);
            this.RuleFor(node => node.SnrValue).GreaterThan(0).WithMessage("\"Minimum SNR\" must be greater than 0.")
                .When(node => !node.TurnOffSnr);
        }
    }
}
