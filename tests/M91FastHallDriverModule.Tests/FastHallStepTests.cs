/*
 * Checks the FastHall measurement steps by building their sequence script from "Name=value"
 * settings, running it on the simulator host, and reading the result tables, the summary report
 * and the printed output. Steps come from a helper that knows only registered step types, so the
 * static constructor registers the type before any test runs. Other tests cover the validation
 * messages, the time estimate for each sample mode, the raw-data and QMSA files written to a
 * temporary folder, and a save and load through a profile sequence.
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
using PrisaDex.MLInfrastructure;
using Xunit;

namespace PrisaDex.Tests
{
    /// <summary>The "FastHall Measurement" step on the simulator, its rules, time estimate, save and load.</summary>
    public class FastHallStepTests
    {
        static FastHallStepTests()
        {
            // Registration runs once for the class, before any test creates a step by its type or
            // by name.
            StepTestHelper.Register(typeof(M91FastHallMeasurementNode));
        }

        /// <summary>
        /// Settings come as one semicolon-separated string; empty entries are dropped, so "" gives
        /// a step with its defaults.
        /// </summary>
        private static M91FastHallMeasurementNode Create(ExampleHost host, string settings) => StepTestHelper.Create<M91FastHallMeasurementNode>(host, settings.Split(';', StringSplitOptions.RemoveEmptyEntries));

        /// <summary>
        /// The first row runs the default Van der Pauw FastHall step; the second a Hall bar in
        /// plain DC Hall mode.
        /// </summary>
        [Theory]
        [InlineData("", "Fast Hall 1", "FastHall Results (Optimized) [Field = 1 T]", "Geometry B F value")]
        [InlineData("SampleGeometry=HallBar;FullOptimization=false;SelectedHallSampleMode=DcHall", "DC Hall 1", "DC Hall Results", "Hall bar width")]
        public void StepShowsTheSimulatorsContactResistivityAndHallResults(string settings, string hallTable, string hallHeading, string resistivityLine)
        {
            var output = new StringWriter();
            using ExampleHost host = ExampleHost.Start(output);
            M91FastHallMeasurementNode node = Create(host, settings);
            // Validation is checked before building, so a failing row names the broken rules
            // rather than failing later in the script.
            Assert.False(node.HasErrors, string.Join("; ", node.ValidationErrors));
            ScriptBuilder builder = ExampleHost.BuildSequence(node);
            Script script = ScriptRunner.Run(builder, host.Devices, output, 0);

            // The generated subroutines print the geometry B F value only for a Van der Pauw
            // sample.
            Assert.Equal(!node.IsHallBar, builder.Subroutines.ToString().Contains(".GeometryBFValueAverage, 0, \"Geometry B F value\")"));
            // A Hall bar has six contact pairs and a Van der Pauw sample four; each pair gets its
            // own table, and four more follow, so a Hall bar gives 10 tables.
            int pairs = node.IsHallBar ? 6 : 4;
            Assert.Equal(pairs + 4, script.MeasurementResults.Count);
            // Each contact-pair table holds 11 rows.
            Assert.All(script.MeasurementResults.Take(pairs), t => Assert.Equal(11, t.RowCount));
            object[] hall = (object[])script.MeasurementResults.Single(t => t.Name == hallTable).GetRow(0);
            // Column 3 of the first Hall row holds 30, the same n-type count the report prints.
            Assert.Equal(30, hall[3]);
            Assert.Contains("N", hall);
            // The carrier type is written as its name in every table, samples as summary, as its text column declares.
            Assert.All(script.MeasurementResults.Where(t => t.Columns.Any(c => c.Name == "Type")).SelectMany(t => t.GetColumn("Type")), type => Assert.Equal("N", type));
            string report = script.Reports.Single(r => r.Title == "Hall Measurement 1 Summary").ToText();
            // The contact-check heading says "(Optimized)" only when full optimisation is on.
            Assert.Contains(node.FullOptimization ? "Contact Check Results (Optimized)" : "Contact Check Results", report);
            Assert.Contains(resistivityLine, report);
            Assert.Contains(hallHeading, report);
            Assert.Contains("n-type count                   30", report);
            // The negative field ramp is printed only when field reversal is on.
            Assert.Equal(node.UseFieldReversal, output.ToString().Contains("Ramping field to -1 T"));
            // The run leaves the field controller at zero.
            Assert.Equal(0, host.FieldController.Field.Value);
        }

        // The simulator's excitation varies by 1% and each positive leg by 2.5% more, so a 10 mA average lies within 9.776 to 10.226 mA.
        [Theory]
        [InlineData(nameof(M91FastHallMeasurementNode), "MeasurementMode=HighResistance", @"Average measured current\s+(9\.7[7-9]|9\.[89]|10\.[01]|10\.2[0-3])\d* milliamp")]
        [InlineData(nameof(M91FastHallMeasurementNode), "MeasurementMode=HighResistance;FullOptimization=false", @"Average measured current\s+\d+\.\d+ amp")]
        [InlineData(nameof(M91FastHallMeasurementNode), "MeasurementMode=HighResistance;SelectedHallSampleMode=DcHall", @"Average measured current\s+(9\.7[7-9]|9\.[89]|10\.[01]|10\.2[0-3])\d* milliamp")]
        [InlineData(nameof(M91FastHallMeasurementNode), "EnableResistivity=false", "FastHall Results \\(Optimized\\)")]
        [InlineData(nameof(M91VariableFieldFastHallMeasurementNode), "EnableResistivity=false;FieldLoopNumberOfPoints=2", "FastHall Results \\(Optimized\\) \\[Field = 1 T\\]")]
        [InlineData(nameof(M91VariableFieldFastHallMeasurementNode), "FieldLoopContactCheckMeasurementBehavior=MeasureAtLoopValues;FieldLoopNumberOfPoints=2", "Zero-Field Resistivity Results")]
        [InlineData(nameof(M91VariableFieldFastHallMeasurementNode), "SelectedHallSampleMode=DcHallOptimized;FieldLoopContactCheckMeasurementBehavior=MeasureAtLoopValues;FieldLoopResistivityMeasurementBehavior=MeasureAtZeroFieldAndLoopValues;FieldLoopNumberOfPoints=2", "Resistivity Results \\[Field = 1 T\\]")]
        public void SettingTheValidatorAcceptsRunsAndShowsItsTablesAndReport(string type, string settings, string reportLine)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            // Creating the step by type name lets one theory cover both the fixed-field and the
            // variable-field step; empty entries are kept here, since every row names at least one
            // setting.
            NodeWithResults node = StepTestHelper.Create<NodeWithResults>(host, type, settings.Split(';'));
            Assert.False(node.HasErrors, string.Join("; ", node.ValidationErrors));
            ScriptBuilder builder = ExampleHost.BuildSequence(node);

            Script script = ScriptRunner.Run(builder, host.Devices, host.Output, 0);

            // Every table declared in the metadata must come out of the run, and none may be
            // empty.
            Assert.Equal(builder.MeasurementResultsMetadata.Count, script.MeasurementResults.Count);
            Assert.All(script.MeasurementResults, t => Assert.NotEqual(0, t.RowCount));
            // Assert.Matches reads the expected line as a regular expression.
            Assert.Matches(reportLine, script.Reports.Single(r => r.Title == "Hall Measurement 1 Summary").ToText());
        }

        [Theory]
        [InlineData(nameof(M91FastHallMeasurementNode), "")]
        [InlineData(nameof(M91VariableFieldFastHallMeasurementNode), "FieldLoopNumberOfPoints=2;SaveQmsaInputData=true;FieldLoopResistivityMeasurementBehavior=MeasureAtZeroFieldAndLoopValues")]
        public void StepInsideATemperatureLoopPutsTheLoopsValueInItsColumnOfEachTable(string type, string settings)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var node = StepTestHelper.Create<HallMeasurementBase>(host, type, settings.Split(';', StringSplitOptions.RemoveEmptyEntries));
            // A new folder per run keeps repeated or parallel runs from finding each other's QMSA
            // files; the step's data writer saves under it.
            string folder = node.DataWriter.DataFolderRoot = Path.Combine(Path.GetTempPath(), "FastHallStepTests-" + Guid.NewGuid().ToString("N"));
            // The builder carries a temperature loop whose value fills a "Temperature [K]" column
            // owned by this step, so metadata built with it gives that column to every table.
            var builder = new ScriptBuilder(new LoopInfo(new VariableInfo("temperature", "Double"), null, "Temperature", "T", new ColumnInfo(node.Id, "Temperature [K]", DataType.Double, null)));
            node.BuildMeasurementResultsMetadata(builder);
            // The sequence sets the loop's variable before the step's own code.
            builder.NodeCode.Append("Dim temperature As Double = 300".Indent(0));
            // The script is built after the metadata and after the loop variable's line, the order
            // a sequence would use.
            node.BuildScript(builder);

            Script script = ScriptRunner.Run(builder, host.Devices, host.Output, 0);

            Assert.Equal(builder.MeasurementResultsMetadata.Count, script.MeasurementResults.Count);
            Assert.All(script.MeasurementResults, t =>
            {
                Assert.NotEqual(0, t.RowCount);
                // Every row of every table must carry the loop's 300.
                Assert.All(t.GetColumn("Temperature [K]"), value => Assert.Equal(300.0, value));
            });
            string[] qmsaFile = Directory.GetFiles(folder, "QMSA input data*");
            // SingleOrDefault gives null when there is no file and throws on more than one; [^1]
            // takes the file's last line.
            string lastQmsaRow = qmsaFile.Select(File.ReadAllLines).SingleOrDefault()?[^1];
            // The folder is removed before the checks, so a failing assertion does not leave it
            // behind.
            Directory.Delete(folder, true);
            // The QMSA file is named by the loop's value, and its rows start with the field.
            Assert.Equal(settings.Contains("SaveQmsaInputData") ? "10000.000" : null, lastQmsaRow?.Split('\t')[0]);
            // With no file the list is empty and this check passes.
            Assert.All(qmsaFile, name => Assert.Contains("300", name));
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(1, false)]
        public void HallRawDataIsSavedUnlessTheSaveOptionIsOnlyTables(int saveOption, bool saved)
        {
            // The folder path is made first so it can be handed to the step as a setting.
            string folder = Path.Combine(Path.GetTempPath(), "FastHallStepTests-" + Guid.NewGuid().ToString("N"));
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            // Saving external data is on, and the save option decides whether the raw data are
            // written too.
            var node = StepTestHelper.Create<M91FastHallMeasurementNode>(host, "DataWriter.SaveExternalData=true", $"DataWriter.SelectedSaveOption={saveOption}", "DataWriter.DataFolderRoot=" + folder);
            ScriptRunner.Run(ExampleHost.BuildSequence(node), host.Devices, host.Output, 0);

            bool rawDataFile = File.Exists(Path.Combine(folder, "Hall raw data.html"));
            // The folder is deleted before the assertion so it never outlives the test.
            Directory.Delete(folder, true);
            Assert.Equal(saved, rawDataFile);
        }

        [Theory]
        [InlineData("SpecifySampleThickness=true;SampleThickness=-1", "The sample thickness must be greater than 0.")]
        [InlineData("EnableFieldControl=false;SelectedHallSampleMode=DcHall", "Field control must be enabled to use DC Hall sample mode.")]
        [InlineData("SampleGeometry=HallBar", "Optimization requires a Van der Pauw sample.")]
        [InlineData("SampleGeometry=HallBar;FullOptimization=false", "The FastHall sample mode requires a Van der Pauw sample.")]
        [InlineData("HallField=10", "Hall field must be within the field controller's maximum of ±9 T.")]
        public void ValidatorRefusesTheSetting(string settings, string message)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            M91FastHallMeasurementNode node = Create(host, settings);
            // Contains is used because the step may report other errors next to the expected one.
            Assert.Contains(message, node.ValidationErrors);
        }

        [Theory]
        [InlineData(HallSampleMode.FastHall, 8)]
        [InlineData(HallSampleMode.DcHall, 11)]
        public void TimeEstimateAddsTheStagesBlankings(HallSampleMode mode, int seconds)
        {
            // The estimate is computed from the step alone, without a host; DC Hall mode comes to
            // 11 seconds against 8 for FastHall.
            var node = new M91FastHallMeasurementNode { SelectedHallSampleMode = mode };
            Assert.Equal(TimeSpan.FromSeconds(seconds), M91HallTimeEstimator.Calculate(node));
        }

        [Fact]
        public void SavedStepLoadsWithItsSettingsAndRunsItsRules()
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            // The field is given with its unit as "5000 G"; these Hall-bar DC Hall settings,
            // without reversal or full optimisation, are what the save has to keep.
            M91FastHallMeasurementNode node = Create(host, "FullOptimization=false;SelectedHallSampleMode=DcHall;UseFieldReversal=false;HallField=5000 G;SampleGeometry=HallBar");
            var sequence = new ProfileSequence();
            sequence.Nodes.Add(node);

            // Save then Load is a round trip through the sequence's saved form, and the single
            // node comes back as the step type.
            var loaded = (M91FastHallMeasurementNode)ProfileSequence.Load(sequence.Save()).Nodes.Single();

            Assert.True(loaded.Equals(node));
            Assert.False(loaded.FullOptimization);
            Assert.False(loaded.UseFieldReversal);
            // The offsets are filled in only when metadata is built, so a builder is needed before
            // reading them; the first group begins at 0 and six entries come before the next, one
            // per contact pair of the Hall bar.
            loaded.BuildMeasurementResultsMetadata(new ScriptBuilder());
            Assert.Equal(new[] { 0, 6, 8, 10 }, loaded.MetadataOffsets);
            // The thickness is set before the flag that enables it, and the rule still reports it,
            // so the loaded step checks its rules again when its settings change.
            loaded.SampleThickness = -1;
            loaded.SpecifySampleThickness = true;
            Assert.Contains("The sample thickness must be greater than 0.", loaded.ValidationErrors);
        }
    }
}
