// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure): engineering notation for reports.
using System;
using System.Globalization;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>
    /// Formats numbers in engineering notation (exponent a multiple of 3), with as many digits
    /// as their relative error supports.
    /// </summary>
    public static class FormatEngineeringHelper
    {
        private static readonly string[] PrefixNames = { "yocto", "zepto", "atto", "femto", "pico", "nano", "micro", "milli", string.Empty, "kilo", "mega", "giga", "tera", "peta", "exa", "zetta", "yotta" };

        /// <summary>|standardError / value|; NaN when it cannot be told.</summary>
        public static double RelativeError(double value, double standardError)
        {
            return value == 0 ? double.NaN : Math.Abs(standardError / value);
        }

        /// <summary>For example 0.0012345 with relative error 0.001 gives "1.235E-3".</summary>
        public static string FormatEngineering(double value, double relativeError)
        {
            var exponent = EngineeringExponent(value);
            var mantissa = Mantissa(value, exponent, relativeError);
            return exponent == 0 ? mantissa : $"{mantissa}E{exponent}";
        }

        /// <summary>For example 0.0012345 amp with relative error 0.001 gives "1.235 milliamp".</summary>
        public static string FormatEngineeringWithFullUnits(double value, double relativeError, string units)
        {
            var exponent = EngineeringExponent(value);
            return $"{Mantissa(value, exponent, relativeError)} {PrefixNames[exponent / 3 + 8]}{units}";
        }

        private static int EngineeringExponent(double value)
        {
            if (value == 0 || double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0;
            }

            var exponent = (int)Math.Floor(Math.Log10(Math.Abs(value)) / 3) * 3;
            return Math.Max(-24, Math.Min(24, exponent));
        }

        private static string Mantissa(double value, int exponent, double relativeError)
        {
            var mantissa = value / Math.Pow(10, exponent);
            // Significant digits: enough to show the relative error, at least 1 and at most 15.
            var digits = double.IsNaN(relativeError) || relativeError <= 0
                ? 4
                : Math.Max(1, Math.Min(15, (int)Math.Ceiling(-Math.Log10(relativeError))));
            var integerDigits = mantissa == 0 || double.IsNaN(mantissa) || double.IsInfinity(mantissa)
                ? 1
                : (int)Math.Floor(Math.Log10(Math.Abs(mantissa))) + 1;
            var decimals = Math.Max(0, digits - integerDigits);
            return mantissa.ToString("F" + decimals, CultureInfo.InvariantCulture);
        }
    }
}
