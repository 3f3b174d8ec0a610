/*
 * Turns an excitation type into the start command's parameter word.
 */
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    public static class ExcitationTypeExtension
    {
        private const string VoltageParameter = "VOLTage";

        private const string CurrentParameter = "CURRent";

        public static string GetParameter(this ExcitationType type)
        {
            // Any value other than Voltage yields the current word.
            return type == ExcitationType.Voltage ? VoltageParameter : CurrentParameter;
        }

    }
}
