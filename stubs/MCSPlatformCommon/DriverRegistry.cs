// Stand-in for the host application's SDK (MCSPlatformCommon.Drivers): the registry of instrument drivers.
using System;
using System.Collections.Generic;
using MCSPlatformCommon.Settings;

namespace MCSPlatformCommon.Drivers
{
    /// <summary>Where plug-ins register their instrument drivers.</summary>
    public interface IDriverRegistry
    {
        /// <summary>Registers a driver: a descriptor instance and the factory that creates drivers for given settings.</summary>
        void Register(InstrumentDriverBase driver, Func<DeviceSettings, InstrumentDriverBase> factory);
    }

    /// <summary>Holds the registered drivers by their driver name.</summary>
    public class DriverRegistry : IDriverRegistry
    {
        private readonly Dictionary<string, (InstrumentDriverBase Descriptor, Func<DeviceSettings, InstrumentDriverBase> Factory)> drivers =
            new Dictionary<string, (InstrumentDriverBase, Func<DeviceSettings, InstrumentDriverBase>)>();

        /// <summary>The descriptors of the registered drivers.</summary>
        public IEnumerable<InstrumentDriverBase> Drivers
        {
            get
            {
                foreach (var entry in drivers.Values)
                {
                    yield return entry.Descriptor;
                }
            }
        }

        public void Register(InstrumentDriverBase driver, Func<DeviceSettings, InstrumentDriverBase> factory)
        {
            drivers[driver.DriverName] = (driver, factory);
        }

        /// <summary>Creates a driver of the registered name for the given settings.</summary>
        public InstrumentDriverBase Create(string driverName, DeviceSettings settings)
        {
            return drivers[driverName].Factory(settings);
        }
    }
}
