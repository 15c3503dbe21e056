/*
 * Checks the four-wire measurement step and the four-wire IV curve step: the rows they add on the
 * simulator, how IV excitation points are spaced, which validation messages each setting gives,
 * and a save and load through a profile sequence. Steps come from the host or a helper by type
 * name with "Name=value" settings, after the static constructor registers both types. The
 * simulator's fixed sample lets each expected number be worked out from the excitation alone.
 */
using System;
using System.IO;
using System.Linq;
using PrisaDex.Example;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementNodes;
using PrisaDex.ResultsDisplay.Charts;
using Xunit;

namespace PrisaDex.Tests
{
    /// <summary>The "Four-Wire Measurement" and "Four-Wire IV Curve" steps on the simulator, their rules, save and load.</summary>
    public class FourWireTests
    {
        static FourWireTests()
        {
            // Both step types are registered once, before any test creates them by name.
            StepTestHelper.Register(typeof(M91FourWireMeasurementNode), typeof(M91FourWireIvCurveNode));
        }

        // The simulator's sample is 150 ohm with an SNR of 20 and no spread.
        [Theory]
        [InlineData("UseSourceCurrent=true;CurrentInMilliamps=2", 0.3, 0.002)]
        [InlineData("UseSourceVoltage=true;VoltageInVolts=3;TurnOffSnr=true;ApplyAutoRange=false", 3.0, 0.02)]
        public void FourWireStepAddsTheMeasuredResistanceRow(string settings, double volts, double amps)
        {
            // Run creates the step, builds its sequence and runs it on a simulator host, giving
            // back the step, the script and its rows.
            var (_, _, rows) = StepTestHelper.Run(nameof(M91FourWireMeasurementNode), settings.Split(';'));

            object[] row = Assert.Single(rows);
            // The first three values are the simulated 150 ohm, no spread and an SNR of 20,
            // whatever the excitation.
            Assert.Equal(new object[] { 150.0, 0.0, 20.0 }, row.Take(3));
            // Voltage and current follow from 150 ohm: 2 mA gives 0.3 V, and 3 V gives 0.02 A;
            // both are compared to 12 decimal places.
            Assert.Equal(volts, (double)row[3], 12);
            Assert.Equal(amps, (double)row[4], 12);
            // The three remaining columns hold false in both rows.
            Assert.Equal(new object[] { false, false, false }, row.Skip(5));
        }

        [Theory]
        [InlineData("NumberOfPoints=3;CurrentExcitationStartInAmps=-0.01;CurrentExcitationEndInAmps=0.01")]
        [InlineData("UseSourceVoltage=true;Spacing=Logarithmic;VoltageExcitationStartInVolts=0.01;VoltageExcitationEndInVolts=10;NumberOfPoints=4;ExcitationAutoRange=false")]
        public void IvCurveStepAddsARowPerPointAndChartsVoltageAgainstCurrent(string settings)
        {
            var (node, script, rows) = StepTestHelper.Run(nameof(M91FourWireIvCurveNode), settings.Split(';'));

            // The first column holds the excitation points in the order the step computed them.
            Assert.Equal(((M91FourWireIvCurveNode)node).ExcitationPoints, rows.Select(r => (double)r[0]));
            // Column 2 is 150 times column 3, so 0.01 A must give 1.5 V.
            Assert.All(rows, r => Assert.Equal(150.0 * (double)r[3], (double)r[2], 12));
            Assert.All(rows, r => Assert.Equal(150.0, (double)r[1]));
            // The results tab holds a single chart, voltage plotted against current.
            var chart = (Chart)script.Shown.OfType<ResultsTab>().Single().Items.Single();
            Assert.Equal(("Current", "Voltage"), (chart.Series.Single().X, chart.Series.Single().Y));
        }

        /// <summary>
        /// Linear points are (end - start) / (points - 1) apart: -0.01 to 0.01 over 5 points steps
        /// by 0.005, and a start above the end counts down. Logarithmic points share the ratio (end
        /// / start) ^ (1 / (points - 1)): 1e-4 to 1e-2 over 3 points multiply by 10, keeping a
        /// negative sign.
        /// </summary>
        [Theory]
        [InlineData("Spacing=Linear;CurrentExcitationStartInAmps=-0.01;CurrentExcitationEndInAmps=0.01;NumberOfPoints=5", new[] { -0.01, -0.005, 0, 0.005, 0.01 })]
        [InlineData("Spacing=Linear;UseSourceVoltage=true;VoltageExcitationStartInVolts=1;VoltageExcitationEndInVolts=-1;NumberOfPoints=3", new[] { 1.0, 0, -1 })]
        [InlineData("Spacing=Logarithmic;CurrentExcitationStartInAmps=0.0001;CurrentExcitationEndInAmps=0.01;NumberOfPoints=3", new[] { 0.0001, 0.001, 0.01 })]
        [InlineData("Spacing=Logarithmic;UseSourceVoltage=true;VoltageExcitationStartInVolts=-0.1;VoltageExcitationEndInVolts=-10;NumberOfPoints=3", new[] { -0.1, -1, -10 })]
        public void ExcitationPointsAreSpacedFromStartToEnd(string settings, double[] expected)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            // The step is only created, never run, since the points follow from its settings
            // alone.
            var node = (M91FourWireIvCurveNode)host.CreateStep(nameof(M91FourWireIvCurveNode), settings.Split(';'));

            Assert.Equal(expected.Length, node.ExcitationPoints.Count);
            // Each point is compared with an absolute tolerance of 1e-12.
            Assert.All(expected.Zip(node.ExcitationPoints), p => Assert.Equal(p.First, p.Second, 1e-12));
        }

        /// <summary>
        /// A null message means the settings must pass; several expected messages are joined by
        /// ';'. In voltage-source mode the current settings go unchecked, so a 200 mA current or a
        /// negative current start passes.
        /// </summary>
        [Theory]
        [InlineData(nameof(M91FourWireMeasurementNode), "BlankingTimeInMilliseconds=0.4", "Blanking time must be in the range of 0.5 ms to 300 s")]
        [InlineData(nameof(M91FourWireMeasurementNode), "ComplianceVoltage=0.5", "Compliance voltage must be in the range of 1 V to 10 V")]
        [InlineData(nameof(M91FourWireMeasurementNode), "UseSourceVoltage=true;ComplianceVoltage=0.5;CurrentInMilliamps=200", null)]
        [InlineData(nameof(M91FourWireMeasurementNode), "UseSourceVoltage=true;VoltageInVolts=-11", "Excitation voltage must be in the range of -10 V to 10 V")]
        [InlineData(nameof(M91FourWireMeasurementNode), "UseSourceVoltage=true;ComplianceCurrentInMilliamps=0", "Current limit must be in the range of 0.00001 mA to 100 mA")]
        [InlineData(nameof(M91FourWireMeasurementNode), "CurrentInMilliamps=101", "Excitation current must be in the range of -100 mA to 100 mA")]
        [InlineData(nameof(M91FourWireMeasurementNode), "MaxSamples=5", "The maximum number of samples must be in the range 10 to 1000 when a minimum SNR is specified")]
        [InlineData(nameof(M91FourWireMeasurementNode), "TurnOffSnr=true;MaxSamples=1", "The maximum number of samples must be in the range 2 to 1000 when no minimum SNR is specified")]
        [InlineData(nameof(M91FourWireMeasurementNode), "SnrValue=0", "The SNR value must be > 0")]
        [InlineData(nameof(M91FourWireMeasurementNode), "UseCustomMinimumSnrValue=false;SnrValue=0;TurnOffSnr=true;MaxSamples=2", null)]
        [InlineData(nameof(M91FourWireIvCurveNode), "NumberOfPoints=1", "Number of points must be > 0")]
        [InlineData(nameof(M91FourWireIvCurveNode), "Spacing=Logarithmic;CurrentExcitationStartInAmps=-0.001", "Start and end excitations must have the same sign when using logarithmic spacing")]
        [InlineData(nameof(M91FourWireIvCurveNode), "Spacing=Logarithmic;CurrentExcitationStartInAmps=0", "Start and end excitations must have the same sign when using logarithmic spacing")]
        [InlineData(nameof(M91FourWireIvCurveNode), "Spacing=Logarithmic;UseSourceVoltage=true;VoltageExcitationStartInVolts=-1", "Start and end excitations must have the same sign when using logarithmic spacing")]
        [InlineData(nameof(M91FourWireIvCurveNode), "Spacing=Logarithmic;UseSourceVoltage=true;VoltageExcitationStartInVolts=1;CurrentExcitationStartInAmps=-0.001", null)]
        [InlineData(nameof(M91FourWireIvCurveNode), "CurrentExcitationEndInAmps=0.2", "Current excitation end must be between -100 mA and 100 mA")]
        [InlineData(nameof(M91FourWireIvCurveNode), "ComplianceVoltageInVolts=11", "Compliance voltage must be in the range of 1 V to 10 V")]
        [InlineData(nameof(M91FourWireIvCurveNode), "UseSourceVoltage=true;VoltageExcitationStartInVolts=10.5", "Voltage excitation start must be between -10 V and 10 V")]
        [InlineData(nameof(M91FourWireIvCurveNode), "UseSourceVoltage=true;CurrentLimitInAmps=0.5;ComplianceVoltageInVolts=0", "Current limit must be in the range of 100 nA to 100 mA")]
        [InlineData(nameof(M91FourWireIvCurveNode), "MinimumSnr=0;MaximumNumberOfSamples=9", "The maximum number of samples must be in the range 10 to 1000 when a minimum SNR is specified;The SNR value must be > 0")]
        public void ValidatorsReportEachBrokenRule(string type, string settings, string messages)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            NodeWithResults node = host.CreateStep(type, settings.Split(';'));
            // Validation is run explicitly, so the errors reflect every setting applied.
            node.ValidateModel();

            // Distinct drops a message reported more than once, and the remaining messages are
            // compared in order.
            Assert.Equal(messages?.Split(';') ?? Array.Empty<string>(), node.ValidationErrors.Distinct());
        }

        /// <summary>
        /// The extra setting changes one value of the saved step, so a step built with it must not
        /// be equal.
        /// </summary>
        [Theory]
        [InlineData(nameof(M91FourWireMeasurementNode), "UseSourceVoltage=true;VoltageInVolts=2;TurnOffSnr=true;ApplyAutoRange=false;SenseContactTwo=5", "SenseContactTwo=6")]
        [InlineData(nameof(M91FourWireIvCurveNode), "Spacing=Logarithmic;CurrentExcitationStartInAmps=0.001;NumberOfPoints=7;ExcitationAutoRange=false", "Spacing=Linear")]
        public void StepSavesAndLoadsThroughTheSequence(string type, string settings, string otherSetting)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            NodeWithResults node = host.CreateStep(type, settings.Split(';'));
            var sequence = new ProfileSequence();
            sequence.Nodes.Add(node);

            var loaded = (NodeWithResults)ProfileSequence.Load(sequence.Save()).Nodes.Single();

            Assert.IsType(node.GetType(), loaded);
            // Equals compares the saved settings, and a copy of the node must match it too.
            Assert.True(loaded.Equals(node));
            Assert.True(node.CopyNode().Equals(node));
            Assert.False(loaded.Equals(host.CreateStep(type, settings.Split(';').Append(otherSetting).ToList())));

            // The loaded step's instrument is not bound until the host binds it again, and its rules still apply.
            loaded.ValidateModel();
            // The missing instrument is the only error, so every saved setting still passes its
            // rules after loading.
            Assert.Equal(new[] { "The selected instrument is not present." }, loaded.ValidationErrors);
        }
    }
}
