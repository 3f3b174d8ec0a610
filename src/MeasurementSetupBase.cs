using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;

namespace PrisaDex
{
    /// <summary>
    /// Base class for all measurement setups.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class MeasurementSetupBase
    {
        /// <summary>
        /// Generates the "startmeasurement" command that is used by the driver module.
        /// </summary>
        /// <returns>The start measurement command.</returns>
        public abstract string GenerateStartMeasurementCommand(int firmwareVersion);

        /// <summary>
        /// Holds the guid, used to identify the setup
        /// </summary>
        [DataMember]
        [Scriptable]
        public string Guid { get; private set; }

        /// <summary>
        /// Helper method to format double values. If the value represents voltage the unit is omitted.
        /// </summary>
        /// <param name="formatAsVoltage">Indicates the value represents a voltage value.</param>
        /// <param name="value">The numeric value.</param>
        /// <returns>The value in correct format.</returns>
        protected string FormatValueForScpi(bool formatAsVoltage, double value)
        {
            // Values are formatted with the invariant culture, so the decimal separator is
            // always a period. Note that the # pattern
            // prints zero as "e0", with no leading digits.
            return formatAsVoltage ? value.ToString(CultureInfo.InvariantCulture) : value.ToString("#.####e-0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Helper method to format double values. If the value represents voltage the unit is omitted.
        /// </summary>
        /// <param name="formatAsVoltage">Indicates the value represents a voltage value.</param>
        /// <param name="value">The numeric value.</param>
        /// <param name="defaultValue">The value to use if no value is set.</param>
        /// <returns>The value in correct format.</returns>
        protected string FormatValueForScpi(bool formatAsVoltage, SpecialDouble value, SpecialDouble defaultValue)
        {
            // The value takes priority and the default is only a fallback; the method throws only
            // when both are null.
            SpecialDouble specialDouble = value ?? defaultValue ?? throw new ArgumentNullException(nameof(defaultValue));

            // A value with no number, such as an automatic range, is sent as its parameter
            // keyword.
            if (!specialDouble.HasValue)
                return specialDouble.ParameterValue;

            return FormatValueForScpi(formatAsVoltage, specialDouble.Value);
        }

        /// <summary>
        /// Helper method to format double values.
        /// </summary>
        /// <param name="value">The numeric value.</param>
        /// <param name="defaultValue">The value to use if no value is set.</param>
        /// <returns>The value in correct format.</returns>
        protected string FormatValueForScpi(SpecialDouble value, SpecialDouble defaultValue)
        {
            if (value != null)
                return value.ParameterValue;

            return defaultValue?.ParameterValue ?? throw new ArgumentNullException(nameof(defaultValue));
        }

        /// <summary>
        /// Helper method to format integer values.
        /// </summary>
        /// <param name="value">The numeric value.</param>
        /// <param name="defaultValue">The SCPI default value to use.</param>
        /// <returns>The value in correct format.</returns>
        protected string FormatValueForScpi(SpecialInteger value, SpecialInteger defaultValue)
        {
            if (value != null)
                return value.ParameterValue;

            return defaultValue?.ParameterValue ?? throw new ArgumentNullException(nameof(defaultValue));
        }
    }
}
