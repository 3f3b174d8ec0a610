namespace PrisaDex
{
    /// <summary>
    /// How a Hall node measures the Hall voltage.
    /// </summary>
    public enum HallSampleMode
    {
        /// <summary>FastHall: the instrument's own Hall measurement at one field.</summary>
        FastHall,

        /// <summary>DC Hall with field reversal.</summary>
        DcHall,

        /// <summary>DC Hall without field reversal.</summary>
        DcHallNoReversal,

        /// <summary>DC Hall with the optimized field sequence (variable-field node).</summary>
        DcHallOptimized,

        /// <summary>AC field Hall measurement.</summary>
        AcHall
    }
}
