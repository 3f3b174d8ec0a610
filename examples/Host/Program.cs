// The example host: plays the host application's part for the M91 FastHall module, the way the
// host does, and no more. It builds the container, registers the host services the module
// resolves, loads the module, and then lists, creates, validates and scripts its nodes, prints
// the default device settings, or runs a driver member on the simulator.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Newtonsoft.Json;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MCSPlatformCommon.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using Prism.Events;
using Prism.Ioc;

namespace PrisaDex.Examples.Host
{
    internal static class Program
    {
        /// <summary>
        /// Printed to standard error when no command is given, the command is unknown, or a command
        /// lacks its argument; each of these cases exits with code 2.
        /// </summary>
        private const string Usage = "usage: M91Host nodes | new <node title> | script <node.xml> | settings | driver <Method>[,<Method>...] [<args.json>] [--settings <settings.xml>]";

        /// <summary>
        /// The same converters read the argument file and write each result, so values pass through
        /// JSON the same way in both directions.
        /// </summary>
        private static readonly JsonConverter[] Converters = { new SpecialDoubleJsonConverter(), new SpecialIntegerJsonConverter() };

        /// <summary>
        /// The registries and the monitor pane are shared. LoadModule hands them to the module
        /// through the container, the module fills them, and the commands read them afterwards.
        /// Every `Drivers.Drivers.Single()` throws unless exactly one driver is registered.
        /// </summary>
        private static readonly DriverRegistry Drivers = new DriverRegistry();
        private static readonly GeneratedSequenceNodeRegistry Nodes = new GeneratedSequenceNodeRegistry();
        private static readonly MonitorPaneTemplateService MonitorPane = new MonitorPaneTemplateService();

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // Must run before the switch, because the node and driver registries stay empty until
            // the module has registered into them.
            LoadModule();
            switch (args[0])
            {
                case "nodes":
                    foreach (var group in Nodes.Groups)
                    {
                        Console.WriteLine(group);
                        foreach (var node in Nodes.NodesOf(group))
                        {
                            Console.WriteLine($"  {node.Name}: {node.Description} ({node.NodeType.Name})");
                        }
                    }
                    return 0;
                case "new" when args.Length > 1:
                    // The remaining arguments are joined with spaces, so a title can be typed
                    // unquoted: `new Fast Hall` looks for a node named exactly "Fast Hall", with
                    // case counting.
                    var info = Nodes.Nodes.FirstOrDefault(n => n.Name == string.Join(" ", args.Skip(1)));
                    if (info == null)
                    {
                        Console.Error.WriteLine($"No node is registered as '{string.Join(" ", args.Skip(1))}'; see 'nodes'.");
                        return 2;
                    }

                    // Needs the node type to have a public parameterless constructor. Saving it as
                    // Node makes the serializer record its concrete type, which Script relies on
                    // to read it back.
                    var newNode = (Node)Activator.CreateInstance(info.NodeType);
                    Console.WriteLine(Save(typeof(Node), newNode));
                    return 0;
                case "script" when args.Length > 1:
                    return Script(args[1]);
                case "settings":
                    Console.WriteLine(Save(typeof(DeviceSettings), Drivers.Drivers.Single().GetDefaultSettings()));
                    return 0;
                case "driver" when args.Length > 1:
                    // Passes every argument after "driver". For example, `driver M a.json
                    // --settings s.xml` becomes ["M","a.json","--settings","s.xml"].
                    return RunDriver(args.Skip(1).ToArray());
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }

        /// <summary>
        /// Registers the host services the module resolves and loads the module as the host does:
        /// RegisterTypes, then OnInitialized.
        /// </summary>
        private static void LoadModule()
        {
            var container = new ContainerExtension();
            container.RegisterInstance<IDriverRegistry>(Drivers);
            container.RegisterInstance<IGeneratedSequenceNodeRegistry>(Nodes);
            container.RegisterInstance<IMonitorPaneTemplateService>(MonitorPane);
            container.RegisterInstance<ILoggerFacade>(new ConsoleLogger());
            container.RegisterInstance<IUserPreferences>(new Preferences());
            // The module receives null whenever it resolves the event aggregator, the execution
            // service or the communicator from this container.
            container.RegisterInstance<IEventAggregator>(null);
            container.RegisterInstance<IGlobalExecutionService>(null);
            // This host has no instrument link of its own: only the simulator interface connects.
            container.RegisterInstance<ICommunicator>(null);
            // Set before the module runs, so anything the module resolves through ContainerLocator
            // finds this same container.
            ContainerLocator.SetContainerExtension(() => container);

            var module = new M91FastHallDriverModule();
            // RegisterTypes has to come before OnInitialized, as it does in the host.
            module.RegisterTypes(container);
            module.OnInitialized(container);
        }

        /// <summary>
        /// Reads a node saved by <c>new</c>, validates it and prints its errors, or the script it builds.
        /// </summary>
        private static int Script(string path)
        {
            Node node;
            using (var reader = XmlReader.Create(path))
            {
                // The known types from Serializer let the concrete node type written by `new` be
                // read back as Node.
                node = (Node)Serializer(typeof(Node)).ReadObject(reader);
            }

            // The sequence gives the node its address and the host its preferences.
            node.CurrentAddress = "1";
            node.UserPreferences = new Preferences();
            // ValidateModel fills HasErrors and ValidationResult. Exit code 1 means validation
            // errors were printed, and 0 means a script was printed.
            node.ValidateModel();
            if (node.HasErrors)
            {
                foreach (var error in node.ValidationResult.Errors)
                {
                    Console.WriteLine($"{error.PropertyName}: {error.ErrorMessage}");
                }

                return 1;
            }

            var scriptBuilder = new ScriptBuilder();
            node.BuildScript(scriptBuilder);
            Console.WriteLine(scriptBuilder.ToString());
            return 0;
        }

        /// <summary>
        /// Creates the driver through the factory the module registered, shows it in the monitor
        /// pane, connects, calls the named public member with the argument read from JSON, and
        /// prints the result as JSON and the monitor pane status.
        /// </summary>
        private static int RunDriver(string[] args)
        {
            // Is -1 when the flag is absent. When it is present, a settings path must follow it.
            var settingsIndex = Array.IndexOf(args, "--settings");
            var descriptor = Drivers.Drivers.Single();
            DeviceSettings settings;
            if (settingsIndex >= 0)
            {
                using (var reader = XmlReader.Create(args[settingsIndex + 1]))
                {
                    settings = (DeviceSettings)Serializer(typeof(DeviceSettings)).ReadObject(reader);
                }
            }
            else
            {
                settings = descriptor.GetDefaultSettings();
            }

            // Index i of the skipped sequence is args[i+1], so the flag and its path are both
            // dropped. For ["M","--settings","s.xml","a.json"], settingsIndex is 1: "--settings"
            // (i=0) and "s.xml" (i=1) are excluded, and "a.json" is the argument file.
            var argumentFile = args.Skip(1).Where((a, i) => settingsIndex < 0 || (i + 1 != settingsIndex && i != settingsIndex)).FirstOrDefault();
            var driver = Drivers.Create(descriptor.DriverName, settings);
            // Added before connecting, so the monitor pane status printed in the finally block
            // covers the whole run.
            driver.AddToMonitorPane(MonitorPane);
            driver.Connected = true;
            try
            {
                // Several members run in turn on the same driver, e.g. MeasureDcHall,MeasureDcHallContinue.
                foreach (var name in args[0].Split(','))
                {
                    // Keeps overloads with that name whose required parameters fit the arguments
                    // available: none without a file, at most one with a file. Among those it
                    // prefers the most parameters. With a file, M(x) wins over M().
                    var method = driver.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                                     .Where(m => m.Name == name && m.GetParameters().Count(p => !p.IsOptional) <= (argumentFile == null ? 0 : 1))
                                     .OrderByDescending(m => m.GetParameters().Length)
                                     .FirstOrDefault();
                    // Is used only when no matching method is found.
                    var property = driver.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                    object result;
                    if (method != null)
                    {
                        // Only the first parameter comes from the file, which is read again for
                        // each member. The other parameters take their declared default, or null.
                        // A method with no parameters ignores the file.
                        var arguments = method.GetParameters().Select((p, i) => i == 0 && argumentFile != null
                                                                                    ? JsonConvert.DeserializeObject(File.ReadAllText(argumentFile), p.ParameterType, Converters)
                                                                                    : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
                        result = method.Invoke(driver, arguments);
                    }
                    else if (property != null)
                    {
                        result = property.GetValue(driver);
                    }
                    else
                    {
                        Console.WriteLine($"The driver has no public member '{name}' that takes {(argumentFile == null ? "no argument" : "one argument")}.");
                        return 2;
                    }

                    // A property leaves method null, so its value is serialized. A void method
                    // prints "(no result)" in place of the null that Invoke returns.
                    Console.WriteLine(method?.ReturnType == typeof(void) ? $"{name}: (no result)" : JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented, Converters));
                }
            }
            catch (TargetInvocationException exception)
            {
                Console.WriteLine($"{exception.InnerException.GetType().Name}: {exception.InnerException.Message}");
                return 1;
            }
            finally
            {
                // Runs on success, on an invocation error and on the unknown-member return, so the
                // pane status is always printed and the driver is disconnected.
                foreach (var template in MonitorPane.Templates)
                {
                    Console.WriteLine($"Monitor pane: {template.Header}: {template.Status}");
                }

                driver.Connected = false;
            }

            return 0;
        }

        /// <summary>
        /// The host's serializer for a saved item, with the known types the modules registered.
        /// </summary>
        private static DataContractSerializer Serializer(Type type)
        {
            // Adds each driver's default-settings runtime type to the node known types, so a
            // DeviceSettings subclass round-trips. Each call builds the default settings again.
            var knownTypes = SerializerKnownTypes.GetKnownTypes(typeof(NodeList))
                .Concat(Drivers.Drivers.Select(d => d.GetDefaultSettings().GetType()));
            return new DataContractSerializer(type, knownTypes);
        }

        private static string Save(Type type, object item)
        {
            var text = new StringBuilder();
            // The writer is disposed, which flushes it into the builder, before ToString runs.
            // Reading the builder earlier could return incomplete XML.
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
            {
                Serializer(type).WriteObject(writer, item);
            }

            return text.ToString();
        }

        private sealed class ConsoleLogger : ILoggerFacade
        {
            public void Log(string message, Category category)
            {
                // Logs go to standard error, so standard output holds only the XML or JSON a
                // command prints.
                Console.Error.WriteLine($"[{category}] {message}");
            }
        }

        private sealed class Preferences : IUserPreferences
        {
            /// <summary>
            /// The container and each node in Script get this fixed preference of Tesla.
            /// </summary>
            public FieldUnits PreferredFieldUnits => FieldUnits.Tesla;
        }
    }
}
