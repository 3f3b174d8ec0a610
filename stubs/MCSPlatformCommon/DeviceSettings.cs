// Stand-in for the host application's SDK (MCSPlatformCommon.Settings): the saved settings of one device.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MCSPlatformCommon.Drivers;
using Prism.Regions;

namespace MCSPlatformCommon.Settings
{
    /// <summary>
    /// Name, identification and interfaces of a device. <see cref="Interfaces"/> lists the
    /// simulator first, then the <see cref="SupportedInterfaces"/>; <see cref="CurrentInterface"/>
    /// names the one in use.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class DeviceSettings
    {
        [DataMember(Name = "Simulator")]
        private SimulatorSettings simulator = new SimulatorSettings();

        protected DeviceSettings()
        {
            SupportedInterfaces = new List<InterfaceSettings>();
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string CommunicationLoggerName { get; set; }

        /// <summary>The query that identifies the instrument on connect.</summary>
        [DataMember]
        public string IdQuery { get; set; }

        /// <summary>How the answer to <see cref="IdQuery"/> starts.</summary>
        [DataMember]
        public string InstrumentSignature { get; set; }

        /// <summary>The <see cref="InterfaceSettings.Name"/> of the interface in use.</summary>
        [DataMember]
        public string CurrentInterface { get; set; }

        /// <summary>The real interfaces the device can use.</summary>
        [DataMember]
        public List<InterfaceSettings> SupportedInterfaces { get; private set; }

        /// <summary>The simulator, then the supported interfaces.</summary>
        public IReadOnlyList<InterfaceSettings> Interfaces => new InterfaceSettings[] { simulator }.Concat(SupportedInterfaces).ToList();

        public abstract DriverCategory DriverCategory { get; }

        /// <summary>A deep copy, made from <see cref="CreateNewSettings"/>.</summary>
        public virtual DeviceSettings Copy()
        {
            var copy = CreateNewSettings();
            copy.Name = Name;
            copy.CommunicationLoggerName = CommunicationLoggerName;
            copy.IdQuery = IdQuery;
            copy.InstrumentSignature = InstrumentSignature;
            copy.CurrentInterface = CurrentInterface;
            copy.simulator = (SimulatorSettings)simulator.Copy();
            copy.SupportedInterfaces = SupportedInterfaces.Select(i => i.Copy()).ToList();
            return copy;
        }

        /// <summary>Shows the settings for editing; the default shows nothing.</summary>
        public virtual void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
        }

        public override bool Equals(object obj)
        {
            return obj is DeviceSettings other && other.GetType() == GetType() &&
                   Name == other.Name && CommunicationLoggerName == other.CommunicationLoggerName &&
                   IdQuery == other.IdQuery && InstrumentSignature == other.InstrumentSignature &&
                   CurrentInterface == other.CurrentInterface && Interfaces.SequenceEqual(other.Interfaces);
        }

        public override int GetHashCode() => (Name ?? string.Empty).GetHashCode() ^ (CurrentInterface ?? string.Empty).GetHashCode();

        /// <summary>A new settings object of the derived type, with its defaults.</summary>
        protected abstract DeviceSettings CreateNewSettings();
    }
}
