namespace PrisaDex
{
    /// <summary>
    /// Majority carrier type found by a Hall measurement.
    /// </summary>
    public enum CarrierType
    {
        /// <summary>Electrons (negative Hall coefficient).</summary>
        N,

        /// <summary>Holes (positive Hall coefficient).</summary>
        P
    }
}
