namespace PrisaDex
{
    /// <summary>
    /// Response (time constant) of the lock-in amplifier in an AC field Hall measurement.
    /// </summary>
    public enum HallLiaResponse
    {
        /// <summary>Slow response.</summary>
        Slow
    }
}
