// Stand-in for the host application's SDK (MCSPlatformCommon.Settings): the settings of each communication interface.
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Ivi.Visa;

namespace MCSPlatformCommon.Settings
{
    /// <summary>Settings of one way to reach an instrument; a device settings object holds several.</summary>
    [DataContract(Namespace = "")]
    [KnownType(typeof(SimulatorSettings))]
    [KnownType(typeof(SerialSettings))]
    [KnownType(typeof(TcpipSocketSettings))]
    [KnownType(typeof(GpibSettings))]
    [KnownType(typeof(NativeSerialSettings))]
    [KnownType(typeof(NativeTcpipSocketSettings))]
    public abstract class InterfaceSettings
    {
        /// <summary>The name that <see cref="DeviceSettings.CurrentInterface"/> selects this interface by.</summary>
        public abstract string Name { get; }

        [DataMember]
        public int TimeoutInMilliseconds { get; set; }

        [DataMember]
        public string CommunicationLoggerName { get; set; }

        /// <summary>A deep copy.</summary>
        public InterfaceSettings Copy()
        {
            var serializer = new DataContractSerializer(GetType());
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, this);
                stream.Position = 0;
                return (InterfaceSettings)serializer.ReadObject(stream);
            }
        }

        /// <summary>Equal when of the same type with the same saved values.</summary>
        public override bool Equals(object obj)
        {
            return obj is InterfaceSettings other && other.GetType() == GetType() && other.Saved() == Saved();
        }

        public override int GetHashCode() => Name.GetHashCode();

        private string Saved()
        {
            using (var writer = new StringWriter())
            {
                using (var xml = System.Xml.XmlWriter.Create(writer))
                {
                    new DataContractSerializer(GetType()).WriteObject(xml, this);
                }

                return writer.ToString();
            }
        }
    }

    /// <summary>The "Simulator" interface: canned answers to queries.</summary>
    [DataContract(Namespace = "")]
    public class SimulatorSettings : InterfaceSettings
    {
        public override string Name => "Simulator";

        /// <summary>The answer to each query.</summary>
        [DataMember]
        public Dictionary<string, string> SimulatedCommands { get; set; }
    }

    /// <summary>A VISA interface with a message termination character.</summary>
    [DataContract(Namespace = "")]
    public abstract class RealInterfaceSettings : InterfaceSettings
    {
        [DataMember]
        public byte TerminationCharacter { get; set; }

        [DataMember]
        public bool TerminationCharacterEnabled { get; set; }

        /// <summary>Locks the termination settings in the settings view.</summary>
        [DataMember]
        public bool DisableTerminationSettingsChanges { get; set; }
    }

    /// <summary>A VISA serial port.</summary>
    [DataContract(Namespace = "")]
    public class SerialSettings : RealInterfaceSettings
    {
        public override string Name => "Serial";

        [DataMember]
        public string Port { get; set; }

        [DataMember]
        public int BaudRate { get; set; }

        [DataMember]
        public short DataBits { get; set; }

        [DataMember]
        public SerialParity Parity { get; set; }

        [DataMember]
        public SerialStopBitsMode StopBits { get; set; }

        [DataMember]
        public SerialFlowControlModes FlowControl { get; set; }

        [DataMember]
        public int MaximumQueryStringLength { get; set; }

        /// <summary>Locks the port settings in the settings view.</summary>
        [DataMember]
        public bool DisableSerialSettingsChanges { get; set; }
    }

    /// <summary>A VISA TCP/IP socket.</summary>
    [DataContract(Namespace = "")]
    public class TcpipSocketSettings : RealInterfaceSettings
    {
        public override string Name => "TCP/IP";

        [DataMember]
        public short Board { get; set; }

        [DataMember]
        public string IpAddress { get; set; }

        [DataMember]
        public int Port { get; set; }
    }

    /// <summary>A VISA GPIB address.</summary>
    [DataContract(Namespace = "")]
    public class GpibSettings : RealInterfaceSettings
    {
        public override string Name => "GPIB";

        [DataMember]
        public short Board { get; set; }

        [DataMember]
        public short Address { get; set; }

        [DataMember]
        public short? SecondaryAddress { get; set; }
    }

    /// <summary>The serial port opened without VISA.</summary>
    [DataContract(Namespace = "")]
    public class NativeSerialSettings : InterfaceSettings
    {
        /// <summary>Takes port, baud rate and timeout from the VISA settings.</summary>
        public NativeSerialSettings(SerialSettings settings)
        {
            Port = settings.Port;
            BaudRate = settings.BaudRate;
            TimeoutInMilliseconds = settings.TimeoutInMilliseconds;
        }

        public override string Name => "Native Serial";

        [DataMember]
        public string Port { get; set; }

        [DataMember]
        public int BaudRate { get; set; }

        /// <summary>Locks the port settings in the settings view.</summary>
        [DataMember]
        public bool DisableSerialSettingsChanges { get; set; }
    }

    /// <summary>The TCP/IP socket opened without VISA.</summary>
    [DataContract(Namespace = "")]
    public class NativeTcpipSocketSettings : InterfaceSettings
    {
        /// <summary>Takes address, port and timeout from the VISA settings.</summary>
        public NativeTcpipSocketSettings(TcpipSocketSettings settings)
        {
            IpAddress = settings.IpAddress;
            Port = settings.Port;
            TimeoutInMilliseconds = settings.TimeoutInMilliseconds;
        }

        public override string Name => "Native TCP/IP";

        [DataMember]
        public string IpAddress { get; set; }

        [DataMember]
        public int Port { get; set; }
    }
}
