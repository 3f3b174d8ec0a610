// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.ScriptGenerator): an instrument a node uses.
using MCSPlatformCommon.Drivers;

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    /// <summary>
    /// An instrument slot of a node: the instrument's name in the script, its driver type and,
    /// once connected, the driver instance.
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// Describes an instrument.
        /// </summary>
        public DeviceInfo(string name, DriverInfo driverInfo)
        {
            Name = name;
            DriverInfo = driverInfo;
        }

        /// <summary>Name of the instrument (its script variable).</summary>
        public string Name { get; }

        /// <summary>The driver that serves the instrument.</summary>
        public DriverInfo DriverInfo { get; }

        /// <summary>The driver instance, or null while the instrument is not connected.</summary>
        public InstrumentDriverBase Device { get; set; }
    }

    /// <summary>
    /// A registered instrument driver.
    /// </summary>
    public class DriverInfo
    {
        /// <summary>
        /// Describes a driver type.
        /// </summary>
        public DriverInfo(System.Type type)
        {
            Type = type;
        }

        /// <summary>The driver's class.</summary>
        public System.Type Type { get; }
    }
}
