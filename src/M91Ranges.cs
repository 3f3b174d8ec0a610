namespace PrisaDex
{
    /// <summary>
    /// Current measurement ranges of the M91 calibration commands; the value is the argument sent.
    /// </summary>
    public enum M91CurrentMeasureRange
    {
        /// <summary>10 nA.</summary>
        _10nA,

        /// <summary>10 µA.</summary>
        _10uA,

        /// <summary>10 mA.</summary>
        _10mA,

        /// <summary>100 mA.</summary>
        _100mA
    }

    /// <summary>
    /// Voltage measurement ranges of the M91 calibration commands; the value is the argument sent.
    /// </summary>
    public enum M91VoltageMeasureRange
    {
        /// <summary>1 mV.</summary>
        _1mV,

        /// <summary>10 mV.</summary>
        _10mV,

        /// <summary>100 mV.</summary>
        _100mV,

        /// <summary>1 V.</summary>
        _1V,

        /// <summary>10 V.</summary>
        _10V
    }

    /// <summary>
    /// Current source ranges of the M91, in the order of <see cref="M91FastHallDriver.CurrentRanges"/>.
    /// </summary>
    public enum M91CurrentSourceRange
    {
        /// <summary>1 µA.</summary>
        _1uA,

        /// <summary>10 µA.</summary>
        _10uA,

        /// <summary>100 µA.</summary>
        _100uA,

        /// <summary>1 mA.</summary>
        _1mA,

        /// <summary>10 mA.</summary>
        _10mA,

        /// <summary>100 mA.</summary>
        _100mA
    }

    /// <summary>
    /// Voltage source ranges of the M91, in the order of <see cref="M91FastHallDriver.VoltageRanges"/>.
    /// </summary>
    public enum M91VoltageSourceRange
    {
        /// <summary>10 mV.</summary>
        _10mV,

        /// <summary>100 mV.</summary>
        _100mV,

        /// <summary>1 V.</summary>
        _1V,

        /// <summary>10 V.</summary>
        _10V
    }
}
