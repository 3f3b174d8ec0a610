using System.Linq;
using FluentValidation;

namespace PrisaDex.MeasurementNodes.Validators
{
    /// <summary>
    /// Rules the M91 node validators share: a fixed range must be one the range pickers
    /// (<see cref="M91DesignResources"/>) offer.
    /// </summary>
    public static class M91RangeRules
    {
        /// <summary>
        /// The value must be one of the M91 voltage ranges.
        /// </summary>
        public static IRuleBuilderOptions<T, double> MustBeM91VoltageRange<T>(this IRuleBuilder<T, double> rule)
        {
            return rule.Must(range => M91DesignResources.VoltageRangeChoices.Values.Any(choice => choice.AreEqual(range)))
                .WithMessage("\"Voltage Range\" must be one of the M91 voltage ranges.");
        }

        /// <summary>
        /// The value must be one of the M91 current ranges.
        /// </summary>
        public static IRuleBuilderOptions<T, double> MustBeM91CurrentRange<T>(this IRuleBuilder<T, double> rule)
        {
            return rule.Must(range => M91DesignResources.CurrentRangeChoices.Values.Any(choice => choice.AreEqual(range)))
                .WithMessage("\"Current Range\" must be one of the M91 current ranges.");
        }
    }
}
