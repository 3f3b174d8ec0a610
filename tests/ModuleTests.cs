/*
 * Loads the driver module as a host would and checks what it adds. A Prism container is filled
 * with the services the module resolves, and the static ContainerLocator is pointed at it. Then
 * RegisterTypes runs before OnInitialized. Afterwards the driver registry must build the driver
 * from its single entry. The node registry must hold one group of six node types, and each type
 * must survive a DataContract round trip inside both a NodeList and a ProfileSequence.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MCSPlatformCommon.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Ioc;
using Xunit;

namespace PrisaDex.Tests
{
    public class ModuleTests
    {
        private sealed class NoLogger : ILoggerFacade
        {
            public void Log(string message, Category category)
            {
            }
        }

        private sealed class TeslaPreferences : IUserPreferences
        {
            public FieldUnits PreferredFieldUnits => FieldUnits.Tesla;
        }

        /// <summary>
        /// Writes the container with the known types collected for T and reads it back; the known
        /// types let the serializer handle node subclasses in the Nodes list that T's own contract
        /// does not name.
        /// </summary>
        private static T RoundTrip<T>(T container)
        {
            var serializer = new DataContractSerializer(typeof(T), SerializerKnownTypes.GetKnownTypes(typeof(T)));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, container);
                // WriteObject leaves the stream at its end, so it must be rewound before
                // ReadObject.
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }

        [Fact]
        public void LoadedModuleRegistersItsDriverFactoryAndNodesThatSaveWithTheKnownTypes()
        {
            // The host's part: its services in the container, then RegisterTypes and OnInitialized.
            var container = new ContainerExtension();
            var drivers = new DriverRegistry();
            var nodes = new GeneratedSequenceNodeRegistry();
            container.RegisterInstance<IDriverRegistry>(drivers);
            container.RegisterInstance<IGeneratedSequenceNodeRegistry>(nodes);
            container.RegisterInstance<ILoggerFacade>(new NoLogger());
            container.RegisterInstance<ICommunicator>(null);
            container.RegisterInstance<IUserPreferences>(new TeslaPreferences());
            // Code that resolves through Prism's static ContainerLocator now gets this same
            // container.
            ContainerLocator.SetContainerExtension(() => container);
            var module = new M91FastHallDriverModule();
            module.RegisterTypes(container);
            module.OnInitialized(container);

            var settings = new M91FastHallSettings();
            // Single throws unless the module registered exactly one driver; the driver built from
            // that name must keep the given settings object by reference.
            var driver = drivers.Create(drivers.Drivers.Single().DriverName, settings);
            Assert.IsType<M91FastHallDriver>(driver);
            Assert.Same(settings, driver.Settings);

            Assert.Equal(new[] { "M91 FastHall" }, nodes.Groups);
            Assert.Equal(6, nodes.NodesOf("M91 FastHall").Count());
            foreach (var info in nodes.Nodes)
            {
                // Each node type needs a parameterless constructor for Activator; the node's name
                // is the failure message.
                var node = (Node)Activator.CreateInstance(info.NodeType);
                Assert.True(node.Equals(RoundTrip(new NodeList { Nodes = { node } }).Nodes.Single()), info.Name);
                Assert.True(node.Equals(RoundTrip(new ProfileSequence { Nodes = { node } }).Nodes.Single()), info.Name);
            }
        }
    }
}
