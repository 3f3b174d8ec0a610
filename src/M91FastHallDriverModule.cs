/*
 * Prism module that plugs the M91 FastHall driver, its views and its sequence nodes into the host
 * application. RegisterTypes adds named view factories, and OnInitialized then stores the
 * container, registers the driver with a factory, adds the node group and its six node types, and
 * registers those node types as known serializer types. DriverFactory reads the container field
 * that OnInitialized sets, so drivers can only be built after initialization has run.
 */
using System.Windows;
using System.Windows.Controls;
using Ivi.Visa;
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MeasurementNodes;
using PrisaDex.MeasurementNodes.ViewModels;
using PrisaDex.MeasurementNodes.Views;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Modularity;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Regions;

namespace PrisaDex
{
    /// <summary>
    /// Prism initializes the listed modules before this one, so the sequence, scripting and
    /// field-step services resolved in OnInitialized come from them.
    /// </summary>
    [ModuleDependency("SequenceModule")]
    [ModuleDependency("ScriptingModule")]
    [ModuleDependency("FieldStepsModule")]
    public class M91FastHallDriverModule : IModule
    {
        /// <summary>
        /// Set only in OnInitialized and read only by DriverFactory; it is null until
        /// initialization.
        /// </summary>
        private IContainerProvider container;

        /// <summary>
        /// Registers the views the host navigates to by name: the device settings view that
        /// M91FastHallSettings.ShowProperties requests, and the node views. Each view is created
        /// when it is navigated to, with its view model from the container.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Each view is registered as object under its own name, which lets navigation by that
            // string build it. M91FastHallSettings.ShowProperties asks for
            // "M91FastHallSettingsView", so that key must stay equal to
            // nameof(M91FastHallSettingsView).
            containerRegistry.Register(typeof(object), c => new M91FastHallSettingsView(c.Resolve<M91FastHallSettingsViewModel>()), nameof(M91FastHallSettingsView));
            containerRegistry.Register(typeof(object), c => new M91FastHallMeasurementNodeView(c.Resolve<M91FastHallMeasurementNodeViewModel>()), nameof(M91FastHallMeasurementNodeView));
            containerRegistry.Register(typeof(object), c => new M91VariableFieldFastHallMeasurementNodeView(c.Resolve<M91VariableFieldFastHallMeasurementNodeViewModel>()), nameof(M91VariableFieldFastHallMeasurementNodeView));
            containerRegistry.Register(typeof(object), c => new M91VoltageVsSettleNodeView(c.Resolve<M91VoltageVsSettleNodeViewModel>()), nameof(M91VoltageVsSettleNodeView));
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Stored before the driver registration on the next lines, because the factory handed
            // over there reads this field.
            container = containerProvider;

            var driverRegistry = containerProvider.Resolve<IDriverRegistry>();
            // The instance built with null arguments is only the registry entry; drivers bound to
            // real settings come from DriverFactory.
            driverRegistry.Register(new M91FastHallDriver(null, null), DriverFactory);

            var nodeRegistry = containerProvider.Resolve<IGeneratedSequenceNodeRegistry>();
            RegisterNodes(nodeRegistry);

            // Each of the six node types is registered under both ProfileSequence and NodeList, so
            // sequences holding them can be serialized either way; a new node type needs both
            // lines.
            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M91FourWireMeasurementNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M91FourWireMeasurementNode));

            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M91FourWireIvCurveNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M91FourWireIvCurveNode));

            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M91VoltageVsSettleTimeNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M91VoltageVsSettleTimeNode));

            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M91VoltageVsSettleNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M91VoltageVsSettleNode));

            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M91FastHallMeasurementNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M91FastHallMeasurementNode));

            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M91VariableFieldFastHallMeasurementNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M91VariableFieldFastHallMeasurementNode));
        }

        /// <summary>
        /// Adds the "M91 FastHall" group first, then registers six nodes in the Base category. Each
        /// node names that same group string, so renaming the group means changing every
        /// StepNodeInfo as well.
        /// </summary>
        private void RegisterNodes(IGeneratedSequenceNodeRegistry nodeRegistry)
        {
            // Register the "M91 FastHall" category (used to put all FastHall related nodes under).
            var image = ImageResourceLoader.LoadCallingAssemblyImage("M91FastHall.png");
            nodeRegistry.AddGroup("M91 FastHall", image);

            // Register the Four-Wire node.
            var icon = ImageResourceLoader.LoadCallingAssemblyImage("4-wireMeasurement.png");
            const string description = "Perform an M91 FastHall Four-Wire measurement";
            var nodeInfo = new StepNodeInfo(
                typeof(M91FourWireMeasurementNode),
                NodeCategory.Base,
                "Four-Wire Measurement",
                description,
                "M91 FastHall",
                icon: icon);
            nodeRegistry.Register(nodeInfo);

            // Reloads the same four-wire image for the IV-curve node instead of reusing the icon
            // already loaded.
            icon = ImageResourceLoader.LoadCallingAssemblyImage("4-wireMeasurement.png");
            const string ivDescription = "Perform an M91 FastHall Four-Wire IV Measurement";
            // The IV-curve node reuses the four-wire icon.
            nodeInfo = new StepNodeInfo(
                typeof(M91FourWireIvCurveNode),
                NodeCategory.Base,
                "Four-Wire IV Curve",
                ivDescription,
                "M91 FastHall",
                icon: icon);
            nodeRegistry.Register(nodeInfo);

            // Register the Four-Wire Settle node.
            icon = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "MeasurementNode.png");
            // This node's icon comes from the MCSPlatform.Sequence assembly, while the other nodes
            // load theirs from this assembly.
            const string settleDescription = "Perform an M91 FastHall Voltage vs. Settle Time measurement";
            nodeInfo = new StepNodeInfo(
                typeof(M91VoltageVsSettleTimeNode), 
                NodeCategory.Base,
                "Voltage vs. Settle Time Measurement",
                settleDescription,
                "M91 FastHall",
                icon: icon);
            nodeRegistry.Register(nodeInfo);

            // Register the FastHall Voltage vs. Settle Time node.
            icon = ImageResourceLoader.LoadCallingAssemblyImage("HallMeasurement.png");
            // This node and the two FastHall measurement nodes below all use HallMeasurement.png.
            const string fastHallSettleDescription = "Perform M91 FastHall measurements at a list of settle times";
            nodeInfo = new StepNodeInfo(
                typeof(M91VoltageVsSettleNode),
                NodeCategory.Base,
                "M91 FastHall Voltage Vs. Settle Time",
                fastHallSettleDescription,
                "M91 FastHall",
                icon: icon);
            nodeRegistry.Register(nodeInfo);

            // Register the FastHall node.
            icon = ImageResourceLoader.LoadCallingAssemblyImage("HallMeasurement.png");
            const string fastHallDescription = "Perform an M91 FastHall measurement";
            nodeInfo = new StepNodeInfo(
                typeof(M91FastHallMeasurementNode),
                NodeCategory.Base,
                "FastHall Measurement",
                fastHallDescription,
                "M91 FastHall",
                icon: icon);
            nodeRegistry.Register(nodeInfo);

            // Register the Variable Field FastHall node.
            icon = ImageResourceLoader.LoadCallingAssemblyImage("HallMeasurement.png");
            const string variableFieldFastHallDescription = "Perform an M91 Variable Field FastHall measurement";
            nodeInfo = new StepNodeInfo(
                typeof(M91VariableFieldFastHallMeasurementNode),
                NodeCategory.Base,
                "Variable Field FastHall Measurement",
                variableFieldFastHallDescription,
                "M91 FastHall",
                icon: icon);
            nodeRegistry.Register(nodeInfo);
        }

        /// <summary>
        /// Resolves a driver from the container and attaches the given settings before returning
        /// it; it needs OnInitialized to have set the container field first.
        /// </summary>
        private M91FastHallDriver DriverFactory(DeviceSettings settings)
        {
            var driver = container.Resolve<M91FastHallDriver>();
            driver.Settings = settings;
            return driver;
        }
    }
}
