using System;
using FluentValidation;

namespace PrisaDex.MeasurementNodes.Validators
{
    /// <summary>
    /// Validates the settings of an <see cref="M91VoltageVsSettleNode"/>: at least one settle time
    /// and none negative, the excitation of the selected source within the M91's largest source
    /// range (100 mA or 10 V), fixed ranges from the range pickers, at least one sample and a
    /// positive minimum SNR.
    /// </summary>
    public class M91VoltageVsSettleNodeValidator : AbstractValidator<M91VoltageVsSettleNode>
    {
        /// <summary>
        /// Creates the rules.
        /// </summary>
        public M91VoltageVsSettleNodeValidator()
        {
            // Settle times: the script needs at least one, and each is a blanking time.
            this.RuleFor(node => node.SettleTimes).NotEmpty().WithMessage("At least one settle time is needed.");
            this.RuleForEach(node => node.SettleTimes).Must(settleTime => settleTime.Value >= 0).WithMessage("Settle times must not be negative.");

            // Source
            this.RuleFor(node => node.ExcitationType).IsInEnum();
            this.When(node => node.ExcitationType == ExcitationType.Current, () =>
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
            this.When(node => !node.AutoRange, () =>
            {
                this.RuleFor(node => node.VoltageRangeInVolts).MustBeM91VoltageRange();
                this.RuleFor(node => node.CurrentRangeInAmps).MustBeM91CurrentRange();
            });

            this.RuleFor(node => node.MaxNumberOfSamples).GreaterThan(0).WithMessage("\"Maximum Number of Samples\" must be at least 1.");
            this.RuleFor(node => node.SnrValue).GreaterThan(0).WithMessage("\"SNR\" must be greater than 0.")
                .When(node => node.UseSnr);
        }
    }
}
