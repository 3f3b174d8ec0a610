/*
 * Default and persisted connection settings for the M91 device. The constructor sets the identity
 * query and signature, adds native serial, native TCP/IP, serial, TCP/IP and GPIB interfaces, and
 * locks their termination and serial options. It also selects the Simulator interface, sets 60 Hz,
 * and fills in simulated command replies. OperationFrequency is the one value this class adds, so
 * Copy and Equals handle it on top of the base class. After loading, OnDeserialized fills in a
 * missing interface name or GPIB entry and locks the options again. ShowProperties opens the
 * settings view in the host's device-settings region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Ivi.Visa;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Regions;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.PrismExtensions;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    public sealed class M91FastHallSettings : DeviceSettings
    {
        public const string DefaultName = "M91";
        /// <summary>
        /// Serial, TCP/IP and GPIB all use this one byte as their termination character, so every
        /// link ends messages the same way.
        /// </summary>
        private const byte TerminationCharacter = 0xA;

        public M91FastHallSettings()
        {
            Name = DefaultName;
            CommunicationLoggerName = "M91FastHallCommunicationLogger";
            IdQuery = "*IDN?";
            InstrumentSignature = "PrisaDex,M91";

            // The serial link is fixed at 921600 baud with RTS/CTS flow control and a 30 s
            // timeout. Its serial and termination options are locked against editing.
            var serial = new SerialSettings
            {
                BaudRate = 921_600,
                DataBits = 8,
                FlowControl = SerialFlowControlModes.RtsCts,
                Parity = SerialParity.None,
                Port = "ASRL6",
                StopBits = default(SerialStopBitsMode),
                TerminationCharacterEnabled = true,
                TerminationCharacter = TerminationCharacter,
                TimeoutInMilliseconds = 30000,
                DisableSerialSettingsChanges = true,
                DisableTerminationSettingsChanges = true,
                MaximumQueryStringLength = 2048,
            };

            // The TCP/IP entry takes its logger name from the serial settings object rather than
            // setting its own.
            var tcpip = new TcpipSocketSettings
            {
                Board = 0,
                CommunicationLoggerName = serial.CommunicationLoggerName,
                IpAddress = "192.168.0.1",
                Port = 8888,
                TerminationCharacter = TerminationCharacter,
                TerminationCharacterEnabled = true,
                TimeoutInMilliseconds = 30000,
            };

            // The native entries are built from the serial and TCP/IP objects above and are added
            // ahead of them in SupportedInterfaces.
            var nativeSerial = new NativeSerialSettings(serial);
            var nativeTcpip = new NativeTcpipSocketSettings(tcpip);

            SupportedInterfaces.Add(nativeSerial);
            SupportedInterfaces.Add(nativeTcpip);
            SupportedInterfaces.Add(serial);
            SupportedInterfaces.Add(tcpip);

            // GPIB is added before the permission pass, so the lock loop covers it too.
            AddGpibSettings();
            UpdateInterfaceSettingsPermissions();

            // The default interface is Simulator, and SetupSimulator gives it canned replies so
            // the device can be used without hardware.
            CurrentInterface = "Simulator";
            OperationFrequency = OperationFrequency.Hz60;

            SetupSimulator();
        }

        public override DriverCategory DriverCategory => DriverCategory.GaussMeter;

        [DataMember]
        public OperationFrequency OperationFrequency { get; set; }

        /// <summary>
        /// The cast needs base.Copy to return an M91FastHallSettings; OperationFrequency is copied
        /// here because the base class does not know it.
        /// </summary>
        public override DeviceSettings Copy()
        {
            var copy = (M91FastHallSettings)base.Copy();
            copy.OperationFrequency = OperationFrequency;
            return copy;
        }

        public override bool Equals(object other)
        {
            var otherSettings = other as M91FastHallSettings;
            if (otherSettings == null)
            {
                return false;
            }

            // Returns false for null or for any other type; otherwise both base equality and
            // OperationFrequency must match, and the non-short-circuit & evaluates both sides.
            return base.Equals(other) & OperationFrequency == otherSettings.OperationFrequency;
        }

        public override int GetHashCode()
        {
            // The hash comes only from the base class, so OperationFrequency does not feed it.
            return base.GetHashCode();
        }

        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            // Resolves the logger through the static ContainerLocator because this settings object
            // holds no container of its own.
            ContainerLocator.Container.Resolve<ILoggerFacade>().Log("Show settings for the M91 FastHall", Category.Debug);
            var settingsParameters = new NavigationParameters
            {
                { "DeviceSettings", deviceSettings },
            };

            // "M91FastHallSettingsView" must match the name registered in
            // M91FastHallDriverModule.RegisterTypes, and the settings to edit travel under the
            // "DeviceSettings" key.
            regionManager.RequestNavigate("DeviceSettingsTabRegion", "M91FastHallSettingsView", NavigationUtility.Callback, settingsParameters);
        }

        protected override DeviceSettings CreateNewSettings()
        {
            return new M91FastHallSettings();
        }
        
        /// <summary>
        /// Adds GPIB at primary address 12 on board 0 with an 8 s timeout; it is called from the
        /// constructor and again after loading when no GPIB entry exists.
        /// </summary>
        private void AddGpibSettings()
        {
            // Add the GPIB configuration.
            var gpib = new GpibSettings
            {
                Address = 12,
                // GPIB Board number (equivalent to which port in Windows Device manager) - this number is configurable using the NI-MAX utility
                Board = 0,
                // Secondary address should only be used if there are multiple logical instruments behind one primary address/bus, such as a multimeter and a power meter in one instrument.
                SecondaryAddress = null,
                TimeoutInMilliseconds = 8000,
            };

            // Add GPIB general settings
            gpib.TerminationCharacter = TerminationCharacter;
            gpib.TerminationCharacterEnabled = true;

            SupportedInterfaces.Add(gpib);
        }

        private void SetupSimulator()
        {
            // create simulated command value pairs for Simulator testing:
            var simulator = (SimulatorSettings)Interfaces[0];
            // Needs Interfaces[0] to be SimulatorSettings, or the cast throws. Each call replaces
            // the whole reply table, and the *IDN? reply begins with the InstrumentSignature
            // value.
            simulator.SimulatedCommands = new Dictionary<string, string>
            {
                { "*IDN?", "PrisaDex,M91,######,0.0.2018102603-pre\n" },
                { "*STB?", "0" },
                { "*ESR?", "0" },
                { "STATus:OPERation:CONDition?", "0" },
                { "STATus:OPERation:EVENt?", "0" },
                { "STATus:QUEStionable:CONDition?", "0" },
                { "STATus:QUEStionable:EVENt?", "0" },
                { "SYSTem:ERRor:ALL?", "0,\"No error\"" },

                { "ANALog:INPut:LEVel?", "0" },
                { "ANALog:OUTPut:SETTing?", "0" },
                { "DIGital:IDATa?", "0" },
                { "DIGital:OSETting?", "0" }
            };
        }

        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            // Stored settings without an interface name fall back to Simulator, the same default
            // the constructor sets.
            if (CurrentInterface == null)
            {
                CurrentInterface = "Simulator";
            }

            // Adds GPIB only if no entry exists, so stored settings that already have one do not
            // get a duplicate.
            var gpib = SupportedInterfaces.FirstOrDefault(i => i is GpibSettings);
            if (gpib == null)
            {
                AddGpibSettings();
            }

            // Runs last so that the lock flags also cover a GPIB entry added just above.
            UpdateInterfaceSettingsPermissions();
        }

        /// <summary>
        /// Locks termination options on every real interface and serial options on serial and
        /// native serial entries, whatever values were stored.
        /// </summary>
        private void UpdateInterfaceSettingsPermissions()
        {
            foreach (var settings in SupportedInterfaces)
            {
                if (settings is RealInterfaceSettings realSettings)
                {
                    realSettings.DisableTerminationSettingsChanges = true;
                }

                if (settings is SerialSettings serialSettings)
                {
                    serialSettings.DisableSerialSettingsChanges = true;
                }

                // Don't let anyone change the settings for the native serial interface (even from scripting interfaces).
                if (settings is NativeSerialSettings nativeSettings)
                {
                    nativeSettings.DisableSerialSettingsChanges = true;
                }
            }
        }
    }
}
