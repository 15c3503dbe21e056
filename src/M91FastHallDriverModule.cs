/*
 * Registers the M91 FastHall instrument with the host application as a Prism module. It registers
 * navigation views, a driver with its factory, six sequence step nodes in their own group, and
 * serializer known types for those nodes. Prism calls RegisterTypes first and OnInitialized
 * afterwards. OnInitialized stores the container that DriverFactory later uses to build drivers,
 * so the factory works only once initialization has run. Each step node has a matching navigation
 * view, a registry entry and a known-type pairing, so adding a node means changing all three
 * places.
 */
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MeasurementNodes;
using PrisaDex.MeasurementNodes.Views;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Modularity;
using System.Windows.Controls;

namespace PrisaDex
{
    /// <summary>
    /// Prism initializes the modules named in these attributes before this one.
    /// </summary>
    [ModuleDependency("SequenceModule")]
    [ModuleDependency("ScriptingModule")]
    [ModuleDependency("FieldStepsModule")]
    public class M91FastHallDriverModule : IModule
    {
        /// <summary>
        /// Set in OnInitialized and read by DriverFactory; it stays null until then.
        /// </summary>
        private IContainerProvider container;

        /// <summary>
        /// Each view is registered under its own class name, and navigation requests must use that
        /// exact string as the key.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // M91FastHallSettings.ShowProperties navigates the device settings tab to this name.
            containerRegistry.RegisterForNavigation<M91FastHallSettingsView>("M91FastHallSettingsView");
            // The host opens a step's screen by navigating its node workspace to the step's view.
            containerRegistry.RegisterForNavigation<M91FourWireMeasurementNodeView>("M91FourWireMeasurementNodeView");
            containerRegistry.RegisterForNavigation<M91FourWireIvCurveNodeView>("M91FourWireIvCurveNodeView");
            containerRegistry.RegisterForNavigation<M91VoltageVsSettleTimeNodeView>("M91VoltageVsSettleTimeNodeView");
            containerRegistry.RegisterForNavigation<M91VoltageVsSettleNodeView>("M91VoltageVsSettleNodeView");
            containerRegistry.RegisterForNavigation<M91FastHallMeasurementNodeView>("M91FastHallMeasurementNodeView");
            containerRegistry.RegisterForNavigation<M91VariableFieldFastHallMeasurementNodeView>("M91VariableFieldFastHallMeasurementNodeView");
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Saved before anything else so DriverFactory can resolve drivers once the registry
            // starts calling it.
            container = containerProvider;

            var driverRegistry = containerProvider.Resolve<IDriverRegistry>();
            // The registry receives a driver instance built with null constructor arguments,
            // together with DriverFactory, which turns a DeviceSettings into a configured driver.
            driverRegistry.Register(new M91FastHallDriver(null, null), DriverFactory, null);

            // Register the custom message node(s) and profile
            var nodeRegistry = containerProvider.Resolve<IGeneratedSequenceNodeRegistry>();
            RegisterNodes(nodeRegistry);

            // Each of the six node types is paired as a known type with both ProfileSequence and
            // NodeList, so the serializer accepts these nodes inside either container. A new node
            // type needs both lines.
            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M91FourWireMeasurementNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M91FourWireMeasurementNode));
            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M91VoltageVsSettleTimeNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M91VoltageVsSettleTimeNode));
            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M91VoltageVsSettleNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M91VoltageVsSettleNode));
            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M91FastHallMeasurementNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M91FastHallMeasurementNode));
            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M91FourWireIvCurveNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M91FourWireIvCurveNode));
            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(M91VariableFieldFastHallMeasurementNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(M91VariableFieldFastHallMeasurementNode));
        }

        /// <summary>
        /// The group is added before any node, and every StepNodeInfo below passes the same "M91
        /// FastHall" text that AddGroup receives, alongside its own title and description.
        /// </summary>
        private void RegisterNodes(IGeneratedSequenceNodeRegistry nodeRegistry)
        {
            // Register the module group
            Image groupIcon = ImageResourceLoader.LoadCallingAssemblyImage("M91FastHall.png");
            nodeRegistry.AddGroup("M91 FastHall", groupIcon);

            // Register the M91 four wire measurement node
            Image nodeIcon = ImageResourceLoader.LoadCallingAssemblyImage("4-wireMeasurement.png");
            string description = "Perform an M91 FastHall Four-Wire measurement";
            var nodeInfo = new StepNodeInfo(typeof(M91FourWireMeasurementNode), NodeCategory.Measurement, "Four-Wire Measurement", description, "M91 FastHall", null, nodeIcon);
            nodeRegistry.Register(nodeInfo);

            // Register the M91 four wire IV curve node
            nodeIcon = ImageResourceLoader.LoadCallingAssemblyImage("4-wireMeasurement.png");
            description = "Perform an M91 FastHall Four-Wire IV Measurement";
            nodeInfo = new StepNodeInfo(typeof(M91FourWireIvCurveNode), NodeCategory.Measurement, "Four-Wire IV Curve", description, "M91 FastHall", null, nodeIcon);
            nodeRegistry.Register(nodeInfo);

            // Register the volatge vs. settle time measurement node
            nodeIcon = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "MeasurementNode.png");
            description = "Perform an M91 FastHall Voltage vs. Settle Time measurement";
            nodeInfo = new StepNodeInfo(typeof(M91VoltageVsSettleTimeNode), NodeCategory.Measurement, "Voltage vs. Settle Time Measurement", description, "M91 FastHall", null, nodeIcon);
            nodeRegistry.Register(nodeInfo);

            // Register the M91 FastHall voltage vs. settle node
            nodeIcon = ImageResourceLoader.LoadCallingAssemblyImage("HallMeasurement.png");
            description = "Perform M91 FastHall measurements at each of a list of settle times";
            // The title comes from the node class's TitleText constant rather than from a literal
            // here.
            nodeInfo = new StepNodeInfo(typeof(M91VoltageVsSettleNode), NodeCategory.Measurement, M91VoltageVsSettleNode.TitleText, description, "M91 FastHall", null, nodeIcon);
            nodeRegistry.Register(nodeInfo);

            // Register the M91 hall measurement node
            nodeIcon = ImageResourceLoader.LoadCallingAssemblyImage("HallMeasurement.png"); 
            description = "Perform an M91 FastHall measurement";
            nodeInfo = new StepNodeInfo(typeof(M91FastHallMeasurementNode), NodeCategory.Measurement, "FastHall Measurement", description, "M91 FastHall", null, nodeIcon);
            nodeRegistry.Register(nodeInfo);

            // Register the variable field M91 hall measurement node
            nodeIcon = ImageResourceLoader.LoadCallingAssemblyImage("HallMeasurement.png"); 
            description = "Perform an M91 Variable Field FastHall measurement";
            nodeInfo = new StepNodeInfo(typeof(M91VariableFieldFastHallMeasurementNode), NodeCategory.Measurement, "Variable Field FastHall Measurement", description, "M91 FastHall", null, nodeIcon);
            nodeRegistry.Register(nodeInfo);
        }

        /// <summary>
        /// Resolves the driver from the container saved in OnInitialized and attaches the given
        /// settings to it. If this is called before OnInitialized, container is still null and the
        /// call throws NullReferenceException.
        /// </summary>
        private M91FastHallDriver DriverFactory(DeviceSettings settings)
        {
            var driver = container.Resolve<M91FastHallDriver>();
            driver.Settings = settings;

            return driver;
        }
    }
}
