namespace PrisaDex
{
    /// <summary>
    /// Frequency of an AC field excitation.
    /// </summary>
    public enum AcFieldExcitationFrequency
    {
        /// <summary>50 mHz.</summary>
        _50mHz,

        /// <summary>100 mHz.</summary>
        _100mHz
    }
}
