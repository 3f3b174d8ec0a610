using System.ComponentModel;

namespace PrisaDex
{
    /// <summary>
    /// The frequency of the mains supply the instrument runs on; one power-line cycle (PLC) of
    /// sampling lasts 1/50 s or 1/60 s.
    /// </summary>
    public enum OperationFrequency
    {
        /// <summary>50 Hz mains.</summary>
        [Description("50 Hz")]
        Hz50,

        /// <summary>60 Hz mains.</summary>
        [Description("60 Hz")]
        Hz60
    }
}
