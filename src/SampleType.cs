namespace PrisaDex
{
    /// <summary>
    /// Geometry of a Hall sample.
    /// </summary>
    public enum SampleType
    {
        /// <summary>Van der Pauw sample with four contacts on its edge.</summary>
        VanDerPauw,

        /// <summary>Hall bar with six contacts.</summary>
        HallBar
    }
}
