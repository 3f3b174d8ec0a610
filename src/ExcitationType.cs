namespace PrisaDex
{
    /// <summary>
    /// What the instrument sources: a current or a voltage.
    /// </summary>
    public enum ExcitationType
    {
        /// <summary>Current excitation.</summary>
        Current,

        /// <summary>Voltage excitation.</summary>
        Voltage
    }
}
