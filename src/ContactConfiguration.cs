namespace PrisaDex
{
    /// <summary>
    /// Contact configurations of a resistivity measurement: R_ijkl forces current from i to j and
    /// senses the voltage between k and l.
    /// </summary>
    public enum ContactConfiguration
    {
        /// <summary>Van der Pauw geometry A.</summary>
        R2134,

        /// <summary>Van der Pauw geometry A, rotated.</summary>
        R3241,

        /// <summary>Van der Pauw geometry B.</summary>
        R4312,

        /// <summary>Van der Pauw geometry B, rotated.</summary>
        R1423,

        /// <summary>Hall bar, first side.</summary>
        R5614,

        /// <summary>Hall bar, second side.</summary>
        R5623
    }
}
