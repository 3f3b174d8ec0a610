// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure): floating point comparison helpers.
using System;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>
    /// Numeric helpers.
    /// </summary>
    public static class MathHelper
    {
        /// <summary>
        /// Relative tolerance used by <see cref="AreEqual(double, double)"/>.
        /// </summary>
        public const double RelativeTolerance = 1e-9;

        /// <summary>
        /// Compares two doubles with a relative tolerance.
        /// </summary>
        public static bool AreEqual(double a, double b)
        {
            if (a.Equals(b))
                return true;

            return Math.Abs(a - b) <= RelativeTolerance * Math.Max(Math.Abs(a), Math.Abs(b));
        }

        /// <summary>
        /// Compares two nullable doubles with a relative tolerance; two nulls are equal.
        /// </summary>
        public static bool AreEqual(double? a, double? b)
        {
            if (!a.HasValue || !b.HasValue)
                return a.HasValue == b.HasValue;

            return AreEqual(a.Value, b.Value);
        }
    }

    /// <summary>
    /// Extension form of <see cref="MathHelper.AreEqual(double, double)"/>.
    /// </summary>
    public static class DoubleExtensions
    {
        /// <summary>
        /// Compares two doubles with a relative tolerance.
        /// </summary>
        public static bool AreEqual(this double a, double b)
        {
            return MathHelper.AreEqual(a, b);
        }

        /// <summary>
        /// Compares two nullable doubles; two nulls are equal.
        /// </summary>
        public static bool AreEqual(this double? a, double? b)
        {
            if (!a.HasValue || !b.HasValue)
                return a.HasValue == b.HasValue;

            return MathHelper.AreEqual(a.Value, b.Value);
        }
    }
}
