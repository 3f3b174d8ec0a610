/*
 * Supplies labeled voltage and current range choices, each display label mapped to its value in
 * volts or amps.
 */
using System.Collections.Generic;

namespace PrisaDex
{
    public static class M91DesignResources
    {
        /// <summary>
        /// Expression-bodied, so every read builds a new dictionary and edits made by a caller
        /// never carry over.
        /// </summary>
        public static Dictionary<string, double> VoltageRangeChoices =>
            new Dictionary<string, double>
            {
                { "10 V", 10 },
                { "1 V", 1 },
                { "100 mV", 0.1 },
                { "10 mV", 0.01 },
                { "1 mV", 0.001 },
            };

        public static Dictionary<string, double> CurrentRangeChoices =>
            new Dictionary<string, double>
            {
                { "100 mA", 0.1 },
                { "10 mA", 0.01 },
                { "10 µA", 1e-5 },
                { "10 nA", 1e-8 },
            };
    }
}
