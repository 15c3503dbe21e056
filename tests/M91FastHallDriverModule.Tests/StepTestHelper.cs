using System;
using System.IO;
using System.Linq;
using PrisaDex.Example;
using PrisaDex.MLInfrastructure;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using Xunit;

namespace PrisaDex.Tests
{
    /// <summary>What the step tests share: registering the steps for save and load, and running a step's script on the simulator.</summary>
    internal static class StepTestHelper
    {
        /// <summary>Registers the steps as the module's OnInitialized registers them.</summary>
        public static void Register(params Type[] types)
        {
            foreach (Type type in types)
            {
                SerializerKnownTypes.RegisterType(typeof(ProfileSequence), type);
                SerializerKnownTypes.RegisterType(typeof(NodeList), type);
            }
        }

        /// <summary>Creates the step as the start does, by its class name, and validates it.</summary>
        public static T Create<T>(ExampleHost host, params string[] settings) where T : NodeWithResults => Create<T>(host, typeof(T).Name, settings);

        /// <summary>Creates the step as the start does, by the class name given, and validates it.</summary>
        public static T Create<T>(ExampleHost host, string type, string[] settings) where T : NodeWithResults
        {
            var node = (T)host.CreateStep(type, settings);
            node.ValidateModel();
            return node;
        }

        /// <summary>Creates the step as the start does, runs its script without waiting, and gives the step, the script and its table's own columns.</summary>
        public static (NodeWithResults Node, Script Script, object[][] Rows) Run(string type, params string[] settings)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            NodeWithResults node = Create<NodeWithResults>(host, type, settings);
            Assert.False(node.HasErrors, string.Join("; ", node.ValidationErrors));
            Script script = ScriptRunner.Run(ExampleHost.BuildSequence(node), host.Devices, host.Output, 0);
            var results = script.MeasurementResults.Single();
            return (node, script, Enumerable.Range(0, results.RowCount).Select(i => ((object[])results.GetRow(i)).Skip(MeasurementResults.FirstUserColumnIndex).ToArray()).ToArray());
        }
    }
}
