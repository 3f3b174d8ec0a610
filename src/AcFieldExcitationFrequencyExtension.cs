using System;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    public static class AcFieldExcitationFrequencyExtension
    {
        public static AcFieldExcitationFrequency FromDouble(double frequencyInHz)
        {
            // Matching goes through MathHelper.AreEqual rather than ==, and an input such as 0.2
            // matches neither case and reaches the throw.
            if (MathHelper.AreEqual(frequencyInHz, 0.05))
            {
                return AcFieldExcitationFrequency._50mHz;
            }
            if (MathHelper.AreEqual(frequencyInHz, 0.1))
            {
                return AcFieldExcitationFrequency._100mHz;
            }

            throw new ArgumentOutOfRangeException(nameof(frequencyInHz), frequencyInHz, "Value is out of range.");
        }

        public static double ToDouble(this AcFieldExcitationFrequency frequency)
        {
            switch (frequency)
            {
                case AcFieldExcitationFrequency._50mHz:
                    return 0.05;
                case AcFieldExcitationFrequency._100mHz:
                    return 0.1;
            }
            // Reached only for enum values outside both cases, such as an integer cast to
            // AcFieldExcitationFrequency.
            throw new ArgumentOutOfRangeException(nameof(frequency), frequency, "Value is out of range.");
        }
    }
}
