using System;
using System.Collections.Generic;
using System.ComponentModel;
using Container = Prism.Ioc.Container;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Ioc;

namespace PrisaDex.Example
{
    /// <summary>
    /// The host's part, and no more: the container, the M91 made as the module's DriverFactory makes
    /// it (resolved from the container, then given M91FastHallSettings on the simulator interface),
    /// added to the monitor pane and connected, and a field controller device beside it.
    /// </summary>
    public sealed class ExampleHost : IDisposable
    {
        public const string FieldControllerName = "Magnet";

        private ExampleHost(TextWriter output)
        {
            Output = output;
            Container = new Container();
            ContainerLocator.SetContainerExtension(Container);
            Container.RegisterInstance<ILoggerFacade>(new ConsoleLogger());
            Container.Register<ICommunicator, Communicator>();
            Container.RegisterInstance<IUserPreferences>(new UserPreferences());

            var settings = new M91FastHallSettings { Name = M91FastHallDriver.DefaultDriverName };
            M91 = Container.Resolve<M91FastHallDriver>();
            M91.Settings = settings;
            M91.AddToMonitorPane(MonitorPane);
            M91.Connect();

            FieldController = new FieldControllerDevice();
            Devices = new Dictionary<string, object> { [M91.Name] = M91, [FieldControllerName] = FieldController };
        }

        public TextWriter Output { get; }

        public Container Container { get; }

        public MonitorPane MonitorPane { get; } = new MonitorPane();

        public M91FastHallDriver M91 { get; }

        public FieldControllerDevice FieldController { get; }

        /// <summary>The connected devices by name, as the script sees them.</summary>
        public Dictionary<string, object> Devices { get; }

        /// <summary>How fast the script's waits pass (1 is real time).</summary>
        public double WaitScale { get; set; } = 1;

        public static ExampleHost Start(TextWriter output) => new ExampleHost(output);

        /// <summary>Runs a user's script step.</summary>
        public int RunScript(string code)
        {
            ScriptRunner.RunUserScript(code, Devices, Output, WaitScale);
            return 0;
        }

        /// <summary>
        /// Creates the step by its class name, as the sequence editor does from the registered type, with
        /// the connected devices selected and the named properties set; prints the validator's errors
        /// and stops, or builds a one-step sequence and runs it.
        /// </summary>
        public int RunStep(string typeName, IReadOnlyList<string> assignments, bool printScript)
        {
            NodeWithResults node = CreateStep(typeName, assignments);
            node.ValidateModel();
            if (node.HasErrors)
            {
                foreach (string error in node.ValidationErrors) Output.WriteLine("Invalid: " + error);
                return 1;
            }

            ScriptBuilder builder = BuildSequence(node);
            if (printScript) Output.WriteLine(ScriptRunner.BuildSource(builder, Devices));
            ScriptRunner.Run(builder, Devices, Output, WaitScale);
            return 0;
        }

        /// <summary>Builds a one-step sequence of the step, as the host builds a sequence: its results metadata, then its script.</summary>
        public static ScriptBuilder BuildSequence(NodeWithResults node)
        {
            var builder = new ScriptBuilder();
            node.BuildMeasurementResultsMetadata(builder);
            node.BuildScript(builder);
            return builder;
        }

        public NodeWithResults CreateStep(string typeName, IReadOnlyList<string> assignments)
        {
            Type type = LoadableTypes(typeof(M91FastHallDriver).Assembly).SingleOrDefault(t => t.Name == typeName && typeof(NodeWithResults).IsAssignableFrom(t))
                ?? throw new ArgumentException($"There is no step {typeName}");
            var node = (NodeWithResults)Activator.CreateInstance(type);
            node.UserPreferences = Container.Resolve<IUserPreferences>();
            node.DeviceMetadata.Add(new DeviceInfo(M91.Name, M91, M91.Settings));
            node.DeviceMetadata.Add(new DeviceInfo(FieldControllerName, FieldController));

            foreach (string assignment in assignments)
            {
                string[] parts = assignment.Split('=', 2);
                // A dotted name sets a setting of a setting, such as DataWriter.SelectedSaveOption.
                string[] path = parts[0].Split('.');
                object target = path[..^1].Aggregate((object)node, (owner, name) => owner.GetType().GetProperty(name)?.GetValue(owner) ?? throw new ArgumentException($"{typeName} has no setting {parts[0]}"));
                PropertyInfo property = target.GetType().GetProperty(path[^1]) ?? throw new ArgumentException($"{typeName} has no setting {parts[0]}");
                property.SetValue(target, ConvertText(parts.Length > 1 ? parts[1] : string.Empty, property.PropertyType));
            }

            return node;
        }

        /// <summary>The assembly's types that load here (a WPF view's type does not).</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>Text to a setting's type: a number, a flag, a choice by name, or a comma-separated list of those.</summary>
        private static object ConvertText(string text, Type type)
        {
            Type listItem = type.IsGenericType ? type.GetGenericArguments()[0] : null;
            if (listItem != null && typeof(System.Collections.IList).IsAssignableFrom(type))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (string item in text.Split(',', StringSplitOptions.RemoveEmptyEntries)) list.Add(ConvertText(item.Trim(), listItem));
                return list;
            }

            if (text.Length == 0 && Nullable.GetUnderlyingType(type) != null) return null;
            // A list item that holds its number in a Value property, as a step's editor fills it.
            if (!TypeDescriptor.GetConverter(type).CanConvertFrom(typeof(string)) && type.GetProperty("Value") is PropertyInfo valueProperty)
            {
                object item = Activator.CreateInstance(type);
                valueProperty.SetValue(item, ConvertText(text, valueProperty.PropertyType));
                return item;
            }

            return TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, text);
        }

        public void Dispose()
        {
            if (M91.Connected) M91.Disconnect();
        }
    }
}
