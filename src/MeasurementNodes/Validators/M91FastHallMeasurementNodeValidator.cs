using FluentValidation;

namespace PrisaDex.MeasurementNodes.Validators
{
    /// <summary>
    /// Validates the settings of an <see cref="M91FastHallMeasurementNode"/>. A setting is
    /// checked while the part of the measurement that uses it is enabled; excitation values are
    /// in amps and volts, limits as the messages state them.
    /// </summary>
    public class M91FastHallMeasurementNodeValidator : M91HallMeasurementNodeValidator<M91FastHallMeasurementNode>
    {
        /// <summary>
        /// Creates the rules: the shared Hall rules and the node's fixed Hall field.
        /// </summary>
        public M91FastHallMeasurementNodeValidator()
        {
            this.When(node => node.EnableHall, () =>
            {
                this.RuleFor(node => node.HallField).Must(field => field?.Value != null).WithMessage(HallMeasurementResources.HallField_NotNull);
            });
        }
    }
}
