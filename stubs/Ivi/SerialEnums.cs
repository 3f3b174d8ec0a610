// Stand-in for the IVI VISA.NET library (Ivi.Visa): the serial port enums the settings name.
namespace Ivi.Visa
{
    /// <summary>Serial flow control.</summary>
    public enum SerialFlowControlModes
    {
        RtsCts = 1,
    }

    /// <summary>Serial parity.</summary>
    public enum SerialParity
    {
        None = 0,
    }

    /// <summary>Serial stop bits; the code uses only the default value, named here.</summary>
    public enum SerialStopBitsMode
    {
        One = 0,
    }
}
