/*
 * Builds the variable-field FastHall step from semicolon-separated setting strings and checks it
 * three ways: the script text its sequence generates, a full run on the example host's devices,
 * and the QMSA input file written by a run or by the writer alone. Other tests cover the
 * validator's messages, equality of copies, and saving and loading through a profile sequence. The
 * static constructor registers the step type with StepTestHelper before any test creates one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PrisaDex.Example;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementNodes;
using PrisaDex.MLInfrastructure;
using Xunit;

namespace PrisaDex.Tests
{
    /// <summary>The "Variable Field FastHall Measurement" step: its sweep, rules, QMSA file, save and load.</summary>
    public class VariableFieldTests
    {
        static VariableFieldTests()
        {
            StepTestHelper.Register(typeof(M91VariableFieldFastHallMeasurementNode));
        }

        /// <summary>
        /// Empty entries are dropped, so an empty string applies no settings and leaves the step at
        /// its defaults.
        /// </summary>
        private static M91VariableFieldFastHallMeasurementNode Create(ExampleHost host, string settings) => StepTestHelper.Create<M91VariableFieldFastHallMeasurementNode>(host, settings.Split(';', StringSplitOptions.RemoveEmptyEntries));

        [Fact]
        public void StepMeasuresFastHallAtEachFieldOfTheSweep()
        {
            var output = new StringWriter();
            using ExampleHost host = ExampleHost.Start(output);
            // Three points from 0.5 T to -0.5 T give the fields 0.5, 0 and -0.5, one summary row
            // each, with 30 samples in every row.
            var node = Create(host, "FieldLoopNumberOfPoints=3;FieldLoopStartField=0.5;FieldLoopEndField=-0.5");
            Assert.False(node.HasErrors, string.Join("; ", node.ValidationErrors));

            Script script = ScriptRunner.Run(ExampleHost.BuildSequence(node), host.Devices, output, 0);

            var summary = script.MeasurementResults.Single(t => t.Name == "Fast Hall 1");
            Assert.Equal(new object[] { 0.5, 0.0, -0.5 }, summary.GetColumn("Field [T]"));
            Assert.All(summary.GetColumn("Number Samples"), n => Assert.Equal(30, n));
            string report = script.Reports.Single(r => r.Title == "Hall Measurement 1 Summary").ToText();
            Assert.Contains("Zero-Field Contact Check Results (Optimized) [Field = 0 T]", report);
            Assert.Contains("Zero-Field Resistivity Results [Field = 0 T]", report);
            Assert.Contains("FastHall Results (Optimized) [Field = -0.5 T]", report);
            Assert.Contains("Magnetic field value           -0.5 T", report);
            // After the run the host's field controller is back at zero.
            Assert.Equal(0, host.FieldController.Field.Value);
        }

        /// <summary>
        /// Fields are in tesla. A 0.4 T interval up to 1 T ends on the end field. In the last row,
        /// 6 T/min is 0.1 T/s, so a 2 s interval gives 0.2 T steps; three points give 0, 0.2 and
        /// 0.4, and the round trip adds 0.2 and 0.
        /// </summary>
        [Theory]
        [InlineData("FieldLoopNumberOfPoints=3", "0 0.5 1")]
        [InlineData("FieldLoopSpacing=Log;FieldLoopStartField=-0.01;FieldLoopEndField=-1;FieldLoopPointsPerDecade=2;FieldLoopRoundTrip=true", "-0.01 -0.1 -1 -0.1 -0.01")]
        [InlineData("FieldLoopType=Continuous;FieldLoopIntervalType=Field;FieldLoopFieldInterval=0.4", "0 0.4 0.8 1")]
        [InlineData("FieldLoopType=Continuous;RampRateInFieldPerMinute=6;FieldLoopTimeInterval=2;FieldLoopDataCollectionBehavior=CollectDataForNumberOfPoints;FieldLoopDataCollectionNumberOfPoints=3;FieldLoopRoundTrip=true", "0 0.2 0.4 0.2 0")]
        public void SweepRampsToEachLoopFieldThenToZero(string settings, string fields)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            string script = ExampleHost.BuildSequence(Create(host, settings)).Subroutines.ToString();

            // Captures the tesla argument of every GoToField call in the generated text, in order.
            var ramps = Regex.Matches(script, @"Magnet\.GoToField\(Field\.Tesla\((\S+)\)\)").Select(m => m.Groups[1].Value);
            // Init ramps to zero before the sweep, the step ramps to zero after it.
            Assert.Equal($"0 {fields} 0", string.Join(" ", ramps));
            // Each listed field has exactly one MeasureAtLoopField_1 call.
            Assert.Equal(fields.Split(' ').Length, Regex.Matches(script, @"\n\s*MeasureAtLoopField_1\(").Count);
        }

        [Theory]
        [InlineData(FieldLoopMeasurementBehavior.MeasureAtZeroField, true, false)]
        [InlineData(FieldLoopMeasurementBehavior.MeasureAtLoopValues, false, true)]
        [InlineData(FieldLoopMeasurementBehavior.MeasureAtZeroFieldAndLoopValues, true, true)]
        public void MeasurementBehaviorPlacesContactCheckAndResistivity(FieldLoopMeasurementBehavior behavior, bool atZeroField, bool inLoop)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            // Full optimization is off, and both the contact check and resistivity use the row's
            // behaviour.
            var node = Create(host, $"FullOptimization=false;FieldLoopContactCheckMeasurementBehavior={behavior};FieldLoopResistivityMeasurementBehavior={behavior}");
            string script = ExampleHost.BuildSequence(node).Subroutines.ToString();

            Assert.Equal(atZeroField, script.Contains("contactCheckResults_1 = RunZeroFieldOptimization_1(0, \"0 T\")"));
            Assert.Equal(atZeroField, script.Contains("resistivityResults_1 = RunResistivity_1(0, \"0 T\")"));
            Assert.Equal(inLoop, script.Contains("contactCheckResults_1 = RunOptimization_1(loopField, loopFieldDescription)"));
            Assert.Equal(inLoop, script.Contains("loopResistivityResults_1 = RunResistivity_1(loopField, loopFieldDescription)"));
            // Without full optimization the contact checks use the node's contact check settings.
            Assert.DoesNotContain("MeasureContactCheckOptimization", script);
            // The Hall measurement takes the zero-field resistivity when there is one.
            Assert.Contains($"Dim resistivity As ResistivityMeasurementResult = {(atZeroField ? "resistivityResults_1" : "loopResistivityResults_1")}", script);
        }

        /// <summary>
        /// Each row gives a setting, text the script must contain and text it must not. Optimized
        /// DC Hall takes the loop resistivity rather than the zero-field one. Ramping from the
        /// current field measures at 0 T without going to the 1 T start field. The Geometry B label
        /// reads the geometry B average. SI units with a thickness keep ohm-meters, with no ×100.
        /// </summary>
        [Theory]
        [InlineData("SelectedHallSampleMode=DcHallOptimized;FieldLoopResistivityMeasurementBehavior=MeasureAtZeroFieldAndLoopValues", "Dim resistivity As ResistivityMeasurementResult = loopResistivityResults_1", "Dim resistivity As ResistivityMeasurementResult = resistivityResults_1")]
        [InlineData("FieldLoopType=Continuous;FieldLoopStartField=1;FieldLoopEndField=-1;FieldLoopIntervalType=Field;FieldLoopFieldInterval=0.5;FieldLoopRampBehavior=RampFromCurrentField", "MeasureAtLoopField_1(0, \"0 T\")", "Magnet.GoToField(Field.Tesla(1))")]
        [InlineData("", ".GeometryBFValueAverage, 0, \"Geometry B F value\")", ".GeometryAFValueAverage, 0, \"Geometry B F value\")")]
        [InlineData("SpecifySampleThickness=true;SampleThickness=0.001;UseSiUnits=true", ".GeometryAResistivityAverageInOhmMeters, ", "InOhmMeters * 100.0")]
        public void SettingChangesWhatTheSweepRuns(string settings, string runs, string doesNotRun)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            string script = ExampleHost.BuildSequence(Create(host, settings)).Subroutines.ToString();

            Assert.Contains(runs, script);
            Assert.DoesNotContain(doesNotRun, script);
        }

        [Fact]
        public void QmsaFileOfAContinuousSweepStatesTheStepOfTheFieldsMeasured()
        {
            // A unique folder under the temp path keeps runs apart, and it is deleted once the
            // file is read.
            string folder = Path.Combine(Path.GetTempPath(), "VariableFieldTests-" + Guid.NewGuid().ToString("N"));
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var node = Create(host, "FieldLoopType=Continuous;FieldLoopIntervalType=Field;FieldLoopFieldInterval=0.5;SaveQmsaInputData=true;FieldLoopResistivityMeasurementBehavior=MeasureAtZeroFieldAndLoopValues;DataWriter.SaveExternalData=true;DataWriter.DataFolderRoot=" + folder);
            ScriptRunner.Run(ExampleHost.BuildSequence(node), host.Devices, host.Output, 0);

            string[] lines = File.ReadAllLines(Path.Combine(folder, "QMSA input data.txt"));
            Directory.Delete(folder, true);
            // A 0.5 T interval is 5000 G, and the second-to-last line starts with that field to
            // three decimals.
            Assert.Contains("Field Step: 5000 [G]", lines);
            Assert.StartsWith("5000.000\t", lines[^2]);
        }

        [Fact]
        public void CopiesWithAnotherSweepSettingAreNotEqual()
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var node = Create(host, string.Empty);
            // Each copy differs in one setting, so Equals must compare the point count, the
            // round-trip flag and the QMSA flag, while an unchanged copy equals the original.
            var points = (M91VariableFieldFastHallMeasurementNode)node.CopyNode();
            var roundTrip = (M91VariableFieldFastHallMeasurementNode)node.CopyNode();
            var qmsa = (M91VariableFieldFastHallMeasurementNode)node.CopyNode();

            points.FieldLoopNumberOfPoints = 7;
            roundTrip.FieldLoopRoundTrip = true;
            qmsa.SaveQmsaInputData = true;

            Assert.True(node.Equals(node.CopyNode()));
            Assert.False(node.Equals(points) || node.Equals(roundTrip) || node.Equals(qmsa));
        }

        /// <summary>
        /// The empty row expects no errors at all. Every other row only needs its message among the
        /// errors, so other messages may also be present.
        /// </summary>
        [Theory]
        [InlineData("", null)]
        [InlineData("FieldLoopEndField=12", "End field must be within the field controller's maximum of ±9 T.")]
        [InlineData("FieldLoopEndField=0", "The number of points must be 1 when the start and end fields are equal.")]
        [InlineData("FieldLoopSpacing=Log", "With logarithmic spacing the start and end fields must not be zero.")]
        [InlineData("FieldLoopSpacing=Log;FieldLoopStartField=-1", "With logarithmic spacing the start and end fields must have the same sign.")]
        [InlineData("FieldLoopType=Continuous;SelectedHallSampleMode=DcHall", "DC Hall sample modes cannot be used with a continuous field loop.")]
        [InlineData("SaveQmsaInputData=true", "Saving QMSA input data requires resistivity at zero field and in the loop.")]
        [InlineData("SaveQmsaInputData=true;FieldLoopResistivityMeasurementBehavior=MeasureAtZeroFieldAndLoopValues;SelectedHallSampleMode=DcHallNoReversal", "QMSA input data can only be saved in the FastHall, DC Hall or optimized DC Hall sample modes.")]
        public void ValidatorRefusesTheSetting(string settings, string message)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var node = Create(host, settings);
            if (message == null)
            {
                Assert.Empty(node.ValidationErrors);
            }
            else
            {
                Assert.Contains(message, node.ValidationErrors);
            }
        }

        [Fact]
        public void QmsaFileGivesTheSweepsEndsAndEachFieldsRowInCgs()
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            string folder = Path.Combine(Path.GetTempPath(), "VariableFieldTests-" + Guid.NewGuid().ToString("N"));
            // Rows are built directly with seven columns, so the writer is tested without a run.
            var results = new MeasurementResults("QMSA 1", Enumerable.Range(0, 7).Select(i => new ColumnInfo("1", "c" + i, DataType.Double)));
            results.AddRow(1.0, 2.0, 0.003, "N", 1e15, 0.1, double.NaN);
            results.AddRow(0.5, 2.5, 0.004, "N", 2e15, 0.2, double.NaN);
            var writer = QmsaDataWriter.Create();
            writer.DataWriter = new DataWriter { DataFolderRoot = folder };
            writer.QmsaLoopResults = results;
            // Start and end are in gauss. The file lists the start as maximum and the end as
            // minimum, and going from 10000 G to 5000 G in two points gives a step of -5000 G.
            writer.FieldLoopStartFieldInGauss = 10000;
            writer.FieldLoopEndFieldInGauss = 5000;
            writer.FieldLoopNumberOfPoints = 2;

            writer.WriteQmsaInputFile("QMSA input data", 0);

            string[] lines = File.ReadAllLines(writer.FileName);
            Directory.Delete(folder, true);
            Assert.Contains("Maximum Field: 10000 [G]", lines);
            Assert.Contains("Minimum Field: 5000 [G]", lines);
            Assert.Contains("Field Step: -5000 [G]", lines);
            // Traced through the first row: 1.0 T becomes 10000.000 G, 2.0 stays 2, 0.003 and 0.1
            // are multiplied by 10^4 to give 30 and 1000, 1e15 is multiplied by 10^-4 to give
            // 1e11, and text and NaN pass unchanged. Each row ends in a tab.
            Assert.Equal("10000.000\t2\t30\tN\t100000000000\t1000\tNaN\t", lines[^2]);
            Assert.Equal("5000.000\t2.5\t40\tN\t200000000000\t2000\tNaN\t", lines[^1]);
        }

        [Fact]
        public void SavedStepLoadsWithItsSweepAndRunsItsRules()
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var node = Create(host, "FieldLoopType=Continuous;FieldLoopEndField=5000 G;FieldLoopIntervalType=Field;FieldLoopRoundTrip=true;FieldLoopResistivityMeasurementBehavior=MeasureAtLoopValues;PlotFieldVsMobility=true");
            var sequence = new ProfileSequence();
            sequence.Nodes.Add(node);

            // The step is saved and loaded as part of a sequence, not on its own.
            var loaded = (M91VariableFieldFastHallMeasurementNode)ProfileSequence.Load(sequence.Save()).Nodes.Single();

            Assert.Equal(FieldLoopType.Continuous, loaded.FieldLoopType);
            // The end field was given as "5000 G" and loads as Field.Gauss(5000).
            Assert.Equal(Field.Gauss(5000), loaded.FieldLoopEndField);
            Assert.Equal(FieldLoopIntervalType.Field, loaded.FieldLoopIntervalType);
            // ShowTables and FullOptimization are not among the settings, so these true values are
            // the step's defaults kept through the load.
            Assert.True(loaded.FieldLoopRoundTrip && loaded.PlotFieldVsMobility && loaded.ShowTables && loaded.FullOptimization);
            Assert.Equal(FieldLoopMeasurementBehavior.MeasureAtLoopValues, loaded.FieldLoopResistivityMeasurementBehavior);
            // The loaded step still runs its rules: DC Hall on a continuous loop is refused.
            loaded.SelectedHallSampleMode = HallSampleMode.DcHall;
            Assert.Contains("DC Hall sample modes cannot be used with a continuous field loop.", loaded.ValidationErrors);
        }
    }
}
