namespace PrisaDex
{
    /// <summary>
    /// Resistance range of a Hall measurement; selects the excitation (current or voltage bias).
    /// </summary>
    public enum HallMeasurementMode
    {
        /// <summary>Current-biased measurement of a sample of ordinary resistance.</summary>
        StandardResistance,

        /// <summary>Voltage-biased measurement of a high-resistance sample.</summary>
        HighResistance,

        /// <summary>Measurement of a low-resistance sample.</summary>
        LowResistance
    }
}
