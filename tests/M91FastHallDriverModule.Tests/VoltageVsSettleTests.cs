/*
 * Tests two simulator measurement steps through a shared helper and example host: the settle-time
 * step takes a fixed number of samples and shows three result tabs, and the settle step measures
 * once per listed settle time and shows one chart. Each test builds a step from "Name=Value"
 * settings, then runs it, validates it, or saves and reloads it inside a sequence. The static
 * constructor registers both step types once, before any test in the class runs, and the tests
 * then refer to the steps by type name. Each validation case breaks one rule, so each expects
 * either one message or none.
 */
using System;
using System.IO;
using System.Linq;
using PrisaDex.Example;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementNodes;
using PrisaDex.ResultsDisplay.Charts;
using Xunit;

namespace PrisaDex.Tests
{
    /// <summary>The "Voltage vs. Settle Time" and "Voltage vs. Settle" steps on the simulator, their rules, save and load.</summary>
    public class VoltageVsSettleTests
    {
        static VoltageVsSettleTests()
        {
            StepTestHelper.Register(typeof(M91VoltageVsSettleTimeNode), typeof(M91VoltageVsSettleNode));
        }

        /// <summary>
        /// Column 1 holds current and column 2 voltage, so the sourced column follows the
        /// excitation: Current puts 0.01 in column 1, and Voltage puts 0.5 in column 2.
        /// </summary>
        [Theory]
        [InlineData("Current", 1, 0.01)]
        [InlineData("Voltage", 2, 0.5)]
        public void SettleTimeStepGivesOneRowPerSampleAndItsCharts(string excitation, int sourcedColumn, double amplitude)
        {
            // Both amplitudes are always given, so the excitation alone picks which amplitude is
            // checked. Three samples 0.5 s apart give times 0, 0.5 and 1.0.
            var (_, script, rows) = StepTestHelper.Run(nameof(M91VoltageVsSettleTimeNode), "ExcitationType=" + excitation, "CurrentAmplitude=0.01", "VoltageAmplitude=0.5", "NumberOfSamples=3", "SampleTime=0.5");

            Assert.Equal(new[] { 0.0, 0.5, 1.0 }, rows.Select(r => (double)r[0]));
            Assert.All(rows, r => Assert.Equal(amplitude, (double)r[sourcedColumn]));
            // Column 3 must equal column 2 divided by column 1 exactly, which is voltage over
            // current.
            Assert.All(rows, r => Assert.Equal((double)r[2] / (double)r[1], (double)r[3]));
            // Single throws unless each results tab holds exactly one chart with one series, so
            // this also checks the tab layout.
            var series = script.Shown.OfType<ResultsTab>().Select(t => ((Chart)t.Items.Single()).Series.Single().Y);
            Assert.Equal(new[] { "Voltage (volts)", "Current (amp)", "Resistance (ohm)" }, series);
        }

        [Fact]
        public void SettleStepMeasuresFastHallOncePerSettleTime()
        {
            // The settle times are deliberately unsorted and include zero, and the rows must keep
            // the given order 0.5, 0, 2.
            var (_, script, rows) = StepTestHelper.Run(nameof(M91VoltageVsSettleNode), "SettleTimes=0.5,0,2", "ExcitationType=Current");

            Assert.Equal(new[] { 0.5, 0.0, 2.0 }, rows.Select(r => (double)r[0]));
            // Only the magnitude is bounded, strictly between 0 and 1, so either sign of simulated
            // voltage passes.
            Assert.All(rows, r => Assert.True(Math.Abs((double)r[1]) is > 0 and < 1));
            var chart = script.Shown.OfType<Chart>().Single();
            Assert.Equal(("SettleTime", "Voltage"), (chart.Series.Single().X, chart.Series.Single().Y));
            // The chart's increments match the three settle times.
            Assert.Equal(3, chart.Increments);
            Assert.Equal(DataType.Double, script.MeasurementResults.Single().Columns.Single(c => c.Name == "Voltage").DataType);
        }

        /// <summary>
        /// The two ComplianceCurrent cases test both ends of the lower bound: 0 and 5e-8 (below
        /// 100nA) give the same message.
        /// </summary>
        [Theory]
        [InlineData(nameof(M91VoltageVsSettleTimeNode), "SampleTime=0.275", "Sample Time must be greater than 0.275 seconds.")]
        [InlineData(nameof(M91VoltageVsSettleTimeNode), "SenseContactTwo=7", "Sense Contact 2 must be between contact 1 and 6.")]
        [InlineData(nameof(M91VoltageVsSettleTimeNode), "CurrentAmplitude=-0.2", "Current must be between -100mA and 100mA.")]
        [InlineData(nameof(M91VoltageVsSettleTimeNode), "ComplianceVoltage=0.5", "Compliance Voltage must be between 1 V and 10 V.")]
        [InlineData(nameof(M91VoltageVsSettleTimeNode), "ComplianceCurrent=0", "Compliance Current must be between 100nA and 100mA.")]
        [InlineData(nameof(M91VoltageVsSettleTimeNode), "ComplianceCurrent=0.00000005", "Compliance Current must be between 100nA and 100mA.")]
        [InlineData(nameof(M91VoltageVsSettleNode), "SettleTimes=", "At least one Settle Time must be defined.")]
        [InlineData(nameof(M91VoltageVsSettleNode), "SettleTimes=1,-0.5", "Settle Time \"-0.5 s\" must be greater than or equal to 0.")]
        [InlineData(nameof(M91VoltageVsSettleNode), "MaxNumberOfSamples=0", "Max Number of Samples must be greater than 0.")]
        [InlineData(nameof(M91VoltageVsSettleNode), "UseSnr=true;SnrValue=0", "Minimum SNR must be greater than 0")]
        [InlineData(nameof(M91VoltageVsSettleNode), "AutoRange=false;ExcitationType=Current;ComplianceVoltage=2", "Compliance Voltage must be within voltage range.")]
        [InlineData(nameof(M91VoltageVsSettleNode), "AutoRange=false;ExcitationType=Current;ComplianceVoltage=1;CurrentInMilliamps=150", "Source current must be within current range.")]
        [InlineData(nameof(M91VoltageVsSettleNode), "AutoRange=false;ExcitationType=Current;ComplianceVoltage=1;CurrentInMilliamps=-150", "Source current must be within current range.")]
        [InlineData(nameof(M91VoltageVsSettleNode), "AutoRange=false;ExcitationType=Voltage;VoltageInVolts=2", "Source voltage must be within voltage range.")]
        [InlineData(nameof(M91VoltageVsSettleNode), "AutoRange=false;ExcitationType=Voltage;VoltageInVolts=-2", "Source voltage must be within voltage range.")]
        [InlineData(nameof(M91VoltageVsSettleNode), "AutoRange=false;ExcitationType=Voltage;ComplianceCurrentInMilliamps=150", "Compliance current must be within current range.")]
        [InlineData(nameof(M91VoltageVsSettleNode), "AutoRange=true;ExcitationType=Voltage;VoltageInVolts=2;ComplianceCurrentInMilliamps=150", null)]
        public void ValidatorsReportEachBrokenRuleAlone(string type, string settings, string message)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            // A settings string may hold several entries separated by ';', which are split into
            // separate "Name=Value" items.
            NodeWithResults node = host.CreateStep(type, settings.Split(';'));
            node.ValidateModel();

            // A null message means the step must validate with no errors. The last case shows that
            // AutoRange=true lifts the range checks that fail for the same values when it is
            // false.
            Assert.Equal(message == null ? Array.Empty<string>() : new[] { message }, node.ValidationErrors);
        }

        [Theory]
        [InlineData(nameof(M91VoltageVsSettleTimeNode), "ExcitationType=Voltage;NumberOfSamples=5;SampleTime=0.3", "SampleTime=0.3")]
        [InlineData(nameof(M91VoltageVsSettleNode), "SettleTimes=0.25,4;UseSnr=true;AutoRange=false", "MaxNumberOfSamples=0")]
        public void StepSavesAndLoadsThroughTheSequence(string type, string settings, string otherSetting)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            NodeWithResults node = host.CreateStep(type, settings.Split(';'));
            var sequence = new ProfileSequence();
            sequence.Nodes.Add(node);

            // Save and the static Load round-trip the sequence, and Single also asserts that the
            // reloaded sequence holds only this step.
            var loaded = (NodeWithResults)ProfileSequence.Load(sequence.Save()).Nodes.Single();

            Assert.IsType(node.GetType(), loaded);
            Assert.True(loaded.Equals(node));
            // dynamic picks the step's own typed Equals.
            Assert.False(((dynamic)loaded).Equals((dynamic)host.CreateStep(type, new[] { otherSetting })));
            // A step of the other type with the same Name must still differ, so equality depends
            // on more than the name.
            string otherType = type == nameof(M91VoltageVsSettleNode) ? nameof(M91VoltageVsSettleTimeNode) : nameof(M91VoltageVsSettleNode);
            Assert.False(loaded.Equals(host.CreateStep(otherType, new[] { "Name=" + loaded.Name })));
            // The device list survives the round trip in order: the M91 device first, then the
            // field controller.
            Assert.Equal(new[] { host.M91.Name, ExampleHost.FieldControllerName }, loaded.DeviceMetadata.Select(d => d.Name));

            // The loaded step's devices are not bound until the host binds them again, and its rules still apply.
            loaded.ValidateModel();
            Assert.Contains(loaded.ValidationErrors, e => e.Contains("not"));
            // Only the settle step has a settle-time list, so only its path runs these checks.
            if (loaded is M91VoltageVsSettleNode settle)
            {
                // Its settle times revalidate when edited, a copy's are its own, and an emptied list still builds.
                var copy = settle.Copy();
                // Setting an item's Value alone raises the error, without another ValidateModel
                // call, and -1 appears in the message as "-1 s".
                settle.SettleTimes[0].Value = -1;
                Assert.Contains("Settle Time \"-1 s\" must be greater than or equal to 0.", settle.ValidationErrors);
                // The copy still holds 0.25 after the edit, so Copy gives it its own settle-time
                // items.
                Assert.Equal(0.25, copy.SettleTimes[0].Value);
                settle.SettleTimes.Clear();
                // Even with no settle times, building the sequence still succeeds and declares an
                // empty settleTimes array in the generated subroutines.
                Assert.Contains("settleTimes As Double() = {}", ExampleHost.BuildSequence(settle).Subroutines.ToString());
            }
        }
    }
}
