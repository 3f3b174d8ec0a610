// Stand-in for the host application's SDK (MCSPlatformCommon.Drivers): the base class of the instrument drivers.
using System;
using System.Globalization;
using System.Linq;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure.Communicators;
using PrisaDex.MLInfrastructure.Interfaces;

namespace MCSPlatformCommon.Drivers
{
    /// <summary>
    /// Talks to one instrument over an <see cref="ICommunicator"/>: the one given to the
    /// constructor, or, when the settings' current interface is the simulator, a
    /// <see cref="SimulatorCommunicator"/> over those simulator settings.
    /// </summary>
    public abstract class InstrumentDriverBase
    {
        private readonly ICommunicator communicator;
        private ICommunicator activeCommunicator;

        protected InstrumentDriverBase(ICommunicator communicator)
        {
            this.communicator = communicator;
        }

        public abstract string DriverName { get; }

        public abstract string FriendlyName { get; }

        public string Description { get; set; }

        public string Version { get; set; }

        /// <summary>The device settings; the host sets them before connecting.</summary>
        public DeviceSettings Settings { get; set; }

        /// <summary>The instance name, from the settings.</summary>
        public string Name => Settings?.Name;

        /// <summary>True when the current interface is the simulator.</summary>
        public bool IsSimulated => Settings?.Interfaces.FirstOrDefault(i => i.Name == Settings.CurrentInterface) is SimulatorSettings;

        /// <summary>
        /// Setting true opens the link and checks that the answer to the settings' IdQuery starts
        /// with their InstrumentSignature; setting false closes it.
        /// </summary>
        public virtual bool Connected
        {
            get => activeCommunicator != null;
            set
            {
                if (!value)
                {
                    activeCommunicator = null;
                    return;
                }

                var link = IsSimulated ? new SimulatorCommunicator((SimulatorSettings)Settings.Interfaces[0]) : communicator;
                if (link == null)
                {
                    throw new InstrumentCommunicationException($"No communicator for the interface '{Settings?.CurrentInterface}'.");
                }

                var identity = link.Query(Settings.IdQuery);
                if (!identity.StartsWith(Settings.InstrumentSignature, StringComparison.Ordinal))
                {
                    throw new InstrumentCommunicationException($"'{identity.Trim()}' is not a {Settings.InstrumentSignature} instrument.");
                }

                activeCommunicator = link;
            }
        }

        /// <summary>The firmware version read from the instrument.</summary>
        public virtual int FirmwareVersion => GetXipFirmwareVersion();

        public abstract DeviceSettings GetDefaultSettings();

        public abstract void AddToMonitorPane(IMonitorPaneTemplateService templateService);

        public abstract void AddToUtilities(IUtilityTemplateService templateService);

        public abstract void CancelLongRunningProcesses();

        /// <summary>Prepares the connected instrument; the default does nothing.</summary>
        public virtual void Initialize()
        {
        }

        public virtual void Disconnect()
        {
            Connected = false;
        }

        public virtual void Write(string command)
        {
            ThrowIfNotConnected();
            activeCommunicator.Write(command);
        }

        public virtual string Query(string query)
        {
            ThrowIfNotConnected();
            return activeCommunicator.Query(query);
        }

        /// <summary>Sends a query and waits up to <paramref name="timeoutInMilliseconds"/> for the answer.</summary>
        public string Query(string query, int timeoutInMilliseconds)
        {
            ThrowIfNotConnected();
            return activeCommunicator.Query(query, timeoutInMilliseconds);
        }

        /// <summary>Sends a query through <see cref="Query(string)"/> and converts the answer.</summary>
        public T Query<T>(string query)
        {
            return (T)Convert.ChangeType(Query(query).Trim(), typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>Called by the driver once it is connected: initializes the instrument.</summary>
        protected void OnConnectedComplete()
        {
            Initialize();
        }

        protected void ThrowIfNotConnected()
        {
            if (!Connected)
            {
                throw new InvalidOperationException($"{FriendlyName} ({Name}) is not connected.");
            }
        }

        /// <summary>
        /// The firmware version from the *IDN? answer "maker,model,serial,major.minor.version",
        /// for example 2018102603 from "0.0.2018102603-pre".
        /// </summary>
        protected int GetXipFirmwareVersion()
        {
            var firmware = Query("*IDN?").Split(',').ElementAtOrDefault(3) ?? string.Empty;
            var version = new string(firmware.Split('.').Last().TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(version, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0;
        }
    }
}
