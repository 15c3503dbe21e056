/*
 * Edits each measurement step through its screen's view model and checks that changes go both
 * ways: screen edits reach the step, and step changes come back as flags, choices and
 * notifications. Most tests build a view model with null services, bind it to a new step from a
 * started example host through Open, subscribe to PropertyChanged or ErrorsChanged, and count what
 * is raised. The device settings test instead fills a region manager from the settings and
 * navigates the tab's view model to the context found there. Each test starts and disposes its own
 * host and sends its output to a StringWriter it never reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using PrisaDex.Example;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MeasurementNodes;
using PrisaDex.MeasurementNodes.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Events;
using Prism.Regions;
using Xunit;

namespace PrisaDex.Tests
{
    /// <summary>Each step's screen through its view model on its node, and the device settings tab.</summary>
    public class ScreenTests
    {
        /// <summary>Opens the screen on a new step as the host does: its own region manager with the view's region, then the node.</summary>
        private static TNode Open<TNode>(ExampleHost host, ProfileNodeViewModelBase<TNode> viewModel) where TNode : Node
        {
            // The created step is cast first to Node and then to the requested type, so a step of
            // any other type fails with an InvalidCastException before the view model sees it. No
            // setting strings are passed.
            var node = (TNode)(Node)host.CreateStep(typeof(TNode).Name, Array.Empty<string>());
            // Each call gives the view model a new region manager whose node workspace region
            // holds an empty list of navigation contexts. A test that reopens a view model on a
            // second step therefore starts with nothing left from the first.
            viewModel.RegionManager = new RegionManager { Regions = { [RegionNames.NodeWorkspaceRegion] = new List<NavigationContext>() } };
            // SetModel runs only after the region manager is in place. The later tests rely on it
            // rebinding the view model so that its notifications follow the new step.
            viewModel.SetModel(node);
            return node;
        }

        /// <summary>
        /// Returns the step's validation messages for one property as strings, in the order the
        /// node gives them. An empty array means the property currently passes.
        /// </summary>
        private static string[] Errors(Node node, string property) => ((INotifyDataErrorInfo)node).GetErrors(property).Cast<string>().ToArray();

        [Fact]
        public void SettingsTabEditsTheDevicesOperationFrequency()
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var settings = (M91FastHallSettings)host.M91.Settings;
            var regions = new RegionManager();
            // ShowProperties fills the region manager with the settings' tab contexts. The tab
            // region read below must hold exactly one, because Single throws otherwise.
            settings.ShowProperties(regions, settings);

            // The second constructor argument is null. The settings reach the view model only
            // through the context given to OnNavigatedTo.
            var viewModel = new M91FastHallSettingsViewModel(new EventAggregator(), null);
            viewModel.OnNavigatedTo(regions.Regions["DeviceSettingsTabRegion"].Single());
            Assert.Equal(new[] { "50 Hz", "60 Hz" }, viewModel.AvailableOperationFrequencies.Select(p => p.Key));

            // Picks the frequency the settings do not hold, so the next assertion passes only if
            // the selection is written through to the settings. For example, from Hz50 it selects
            // Hz60.
            OperationFrequency other = settings.OperationFrequency == OperationFrequency.Hz50 ? OperationFrequency.Hz60 : OperationFrequency.Hz50;
            viewModel.SelectedOperationFrequency = other;
            Assert.Equal(other, settings.OperationFrequency);
        }

        [Fact]
        public void FourWireScreenShowsSecondsAndAmpsAndTheValidatorsMessage()
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var viewModel = new M91FourWireMeasurementNodeViewModel(null, null);
            M91FourWireMeasurementNode node = Open(host, viewModel);
            var changed = new List<string>();
            // Records each property the node reports in ErrorsChanged, to show that the view
            // model's seconds setter makes the node raise the event under the millisecond
            // property's name.
            node.ErrorsChanged += (s, e) => changed.Add(e.PropertyName);

            // The screen takes seconds and the node stores milliseconds. Zero seconds is 0 ms,
            // which is below the 0.5 ms lower bound, so exactly one message is expected.
            viewModel.BlankingTimeInSeconds = 0;
            Assert.Equal(new[] { "Blanking time must be in the range of 0.5 ms to 300 s" }, Errors(node, nameof(node.BlankingTimeInMilliseconds)));
            Assert.Contains(nameof(node.BlankingTimeInMilliseconds), changed);

            // 0.25 s becomes 250 ms and 0.005 A becomes 5 mA. The current is compared to nine
            // decimal places to allow for rounding in the conversion. The valid blanking time
            // clears the earlier message.
            viewModel.BlankingTimeInSeconds = 0.25;
            viewModel.SourceCurrentInAmps = 0.005;
            Assert.Equal(250, node.BlankingTimeInMilliseconds);
            Assert.Equal(5, node.CurrentInMilliamps, 9);
            Assert.Empty(Errors(node, nameof(node.BlankingTimeInMilliseconds)));
        }

        [Fact]
        public void IvCurveScreenOffersBothSpacingsAndShowsTheSourcedStepSizeOnlyForLinear()
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var viewModel = new M91FourWireIvCurveNodeViewModel(null, null);
            M91FourWireIvCurveNode node = Open(host, viewModel);
            Assert.Equal(new Enum[] { LoopSpacing.Linear, LoopSpacing.Logarithmic }, viewModel.AvailableLoopSpacings.Select(p => p.Value));

            // Excitation is set on the node, not on the screen, so the step-size flags must follow
            // changes made to the step directly. Current excitation with linear spacing shows only
            // the current step size.
            node.ExcitationType = ExcitationType.Current;
            viewModel.SelectedLoopSpacing = LoopSpacing.Linear;
            Assert.True(viewModel.ShowCurrentStepSize);
            Assert.False(viewModel.ShowVoltageStepSize);

            node.ExcitationType = ExcitationType.Voltage;
            Assert.True(viewModel.ShowVoltageStepSize);
            Assert.False(viewModel.ShowCurrentStepSize);

            // Logarithmic spacing chosen on the screen is written to the node's Spacing. With it,
            // neither step size shows, whatever the excitation.
            viewModel.SelectedLoopSpacing = LoopSpacing.Logarithmic;
            Assert.Equal(LoopSpacing.Logarithmic, node.Spacing);
            Assert.False(viewModel.ShowVoltageStepSize || viewModel.ShowCurrentStepSize);
        }

        [Fact]
        public void SettleScreenAddsMovesAndRemovesSettleTimes()
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var viewModel = new M91VoltageVsSettleNodeViewModel(null);
            M91VoltageVsSettleNode node = Open(host, viewModel);
            // Clearing the node's list directly leaves nothing to select, so removal is disabled.
            node.SettleTimes.Clear();
            Assert.False(viewModel.RemoveSettleTimeCommand.CanExecute());

            // Each add appends a settle time of 0, and the selection moves to the newest entry,
            // index 1 after two adds. Setting the second entry to 2 makes the reorder visible in
            // the values.
            viewModel.AddSettleTimeCommand.Execute();
            viewModel.AddSettleTimeCommand.Execute();
            node.SettleTimes[1].Value = 2;
            Assert.Equal(1, viewModel.SelectedSettleTimeIndex);
            // The selected entry is last, so it cannot move down.
            Assert.False(viewModel.MoveSettleTimeDownCommand.CanExecute());

            // Moving the selected entry up swaps the pair: [0, 2] becomes [2, 0]. The following
            // removal takes the 0 entry, leaving [2].
            viewModel.MoveSettleTimeUpCommand.Execute();
            Assert.Equal(new double[] { 2, 0 }, node.SettleTimes.Select(t => t.Value));

            viewModel.RemoveSettleTimeCommand.Execute();
            Assert.Equal(new double[] { 2 }, node.SettleTimes.Select(t => t.Value));
            // Removing the last remaining entry empties the list. The selection then falls to -1,
            // removal is disabled again, and the node's validator asks for at least one settle
            // time.
            viewModel.SelectedSettleTimeIndex = 0;
            viewModel.RemoveSettleTimeCommand.Execute();
            Assert.Empty(node.SettleTimes);
            Assert.Equal(-1, viewModel.SelectedSettleTimeIndex);
            Assert.False(viewModel.RemoveSettleTimeCommand.CanExecute());
            Assert.Contains("At least one Settle Time must be defined.", Errors(node, nameof(node.SettleTimes)));
        }

        [Theory]
        [InlineData(ExcitationType.Current, true)]
        [InlineData(ExcitationType.Voltage, false)]
        public void SettleScreenSwitchesTheSourcedQuantityWithTheExcitationType(ExcitationType excitation, bool sourcesCurrent)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var viewModel = new M91VoltageVsSettleNodeViewModel(null);
            M91VoltageVsSettleNode node = Open(host, viewModel);
            // The node starts with the other excitation, so the assignment through the screen is a
            // real change.
            node.ExcitationType = excitation == ExcitationType.Current ? ExcitationType.Voltage : ExcitationType.Current;
            var raised = new List<string>();
            viewModel.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            // The raised names must be exactly UseSourceCurrent and then UseSourceVoltage. Any
            // other notification from this assignment, or a different order, fails the test.
            viewModel.ExcitationType = excitation;
            Assert.Equal(excitation, node.ExcitationType);
            Assert.Equal(sourcesCurrent, viewModel.UseSourceCurrent);
            Assert.Equal(!sourcesCurrent, viewModel.UseSourceVoltage);
            Assert.Equal(new[] { nameof(viewModel.UseSourceCurrent), nameof(viewModel.UseSourceVoltage) }, raised);
            Assert.Equal(new[] { "Current", "Voltage" }, viewModel.AvailableExcitationTypes.Keys);
        }

        [Fact]
        public void SettleTimeScreenOffersEveryRangeAndShowsTheValidatorsMessage()
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var viewModel = new M91VoltageVsSettleTimeNodeViewModel(null);
            M91VoltageVsSettleTimeNode node = Open(host, viewModel);
            // Every value of each range enum is offered, in the order Enum.GetValues returns them,
            // which is ascending by underlying value.
            Assert.Equal(Enum.GetValues<M91CurrentMeasureRange>(), viewModel.CurrentRangeChoices.Values);
            Assert.Equal(Enum.GetValues<M91VoltageMeasureRange>(), viewModel.VoltageRangeChoices.Values);
            Assert.Equal(new[] { ExcitationType.Current, ExcitationType.Voltage }, viewModel.ExcitationTypeChoices.Values);

            // Node is the step that Open returned. 0.1 s is below the 0.275 s floor named in the
            // message.
            viewModel.Node.SampleTime = 0.1;
            Assert.Equal(new[] { "Sample Time must be greater than 0.275 seconds." }, Errors(node, nameof(node.SampleTime)));
        }

        /// <summary>
        /// Rows give the mode, full optimization, and the expected voltage flag, current flag and
        /// RMS label. High resistance sources voltage, standard and low resistance source current,
        /// only low resistance labels its reading RMS, and with full optimization high resistance
        /// shows neither excitation.
        /// </summary>
        [Theory]
        [InlineData(HallMeasurementMode.StandardResistance, false, false, true, ":")]
        [InlineData(HallMeasurementMode.HighResistance, false, true, false, ":")]
        [InlineData(HallMeasurementMode.LowResistance, false, false, true, " (RMS):")]
        [InlineData(HallMeasurementMode.HighResistance, true, false, false, ":")]
        public void HallScreenOffersTheExcitationOfTheMeasurementMode(HallMeasurementMode mode, bool fullOptimization, bool voltage, bool current, string rmsLabel)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var viewModel = new M91FastHallMeasurementNodeViewModel(null);
            M91FastHallMeasurementNode node = Open(host, viewModel);
            var raised = new List<string>();
            viewModel.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            // Full optimization is set before the mode, so the flags are read once both inputs are
            // final.
            node.FullOptimization = fullOptimization;
            viewModel.MeasurementMode = mode;
            Assert.Equal(mode, node.MeasurementMode);
            Assert.Equal((voltage, current, rmsLabel), (viewModel.IsVoltageExcitation, viewModel.IsCurrentExcitation, viewModel.RmsLabel));
            Assert.Contains(nameof(viewModel.IsVoltageExcitation), raised);
        }

        /// <summary>
        /// Rows give step enabled, Hall enabled, field control requested, and the expected
        /// field-control enablement. Only the row with all three true expects it enabled.
        /// </summary>
        [Theory]
        [InlineData(true, true, true, true)]
        [InlineData(true, true, false, false)]
        [InlineData(true, false, true, false)]
        [InlineData(false, true, true, false)]
        public void HallScreenEnablesFieldControlOnlyForAnEnabledHallMeasurement(bool stepEnabled, bool enableHall, bool enableFieldControl, bool expected)
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var viewModel = new M91FastHallMeasurementNodeViewModel(null);
            M91FastHallMeasurementNode node = Open(host, viewModel);
            // Both flags start opposite to the row's values, so the assignments below always
            // change them.
            node.EnableHall = !enableHall;
            node.EnableFieldControl = !enableFieldControl;
            var raised = new List<string>();
            viewModel.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            node.IsEnabled = stepEnabled;
            node.EnableHall = enableHall;
            node.EnableFieldControl = enableFieldControl;
            Assert.Equal(expected, viewModel.EnableFieldControl);
            Assert.Equal(stepEnabled && enableHall, viewModel.EnableHall);
            // Each changed input raises EnableFieldControl once. The Hall and field-control
            // assignments always change, and the IsEnabled assignment adds a third notification
            // only in the row that sets it to false.
            Assert.Equal(stepEnabled ? 2 : 3, raised.Count(n => n == nameof(viewModel.EnableFieldControl)));
        }

        [Fact]
        public void FourWireScreensDisableTheFixedRangesWhileAutoRanging()
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var fourWire = new M91FourWireMeasurementNodeViewModel(null, null);
            M91FourWireMeasurementNode fourWireNode = Open(host, fourWire);
            var ivCurve = new M91FourWireIvCurveNodeViewModel(null, null);
            M91FourWireIvCurveNode ivCurveNode = Open(host, ivCurve);
            // Auto-ranging starts off on both steps, so every assignment below flips a flag.
            fourWireNode.ApplyAutoRange = false;
            ivCurveNode.ExcitationAutoRange = false;
            var raised = new List<string>();
            fourWire.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            ivCurve.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            // The steps name their auto-range flags differently, but both screens expose
            // RangeChoicesEnabled. It is false while auto-ranging and true again when auto-ranging
            // is off.
            fourWireNode.ApplyAutoRange = true;
            ivCurveNode.ExcitationAutoRange = true;
            Assert.False(fourWire.RangeChoicesEnabled || ivCurve.RangeChoicesEnabled);
            fourWireNode.ApplyAutoRange = false;
            ivCurveNode.ExcitationAutoRange = false;
            Assert.True(fourWire.RangeChoicesEnabled && ivCurve.RangeChoicesEnabled);
            // Two screens with two changes each make four notifications, counted under the one
            // shared name.
            Assert.Equal(4, raised.Count(n => n == nameof(fourWire.RangeChoicesEnabled)));
        }

        [Fact]
        public void HallScreensShowFieldReversalOnlyInTheDcHallModes()
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var fastHall = new M91FastHallMeasurementNodeViewModel(null);
            M91FastHallMeasurementNode fastHallNode = Open(host, fastHall);
            var variableField = new M91VariableFieldFastHallMeasurementNodeViewModel(null);
            M91VariableFieldFastHallMeasurementNode variableFieldNode = Open(host, variableField);
            var raised = new List<string>();
            fastHall.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            variableField.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            // DcHall and DcHallNoReversal show the DC Hall controls, while FastHall and
            // DcHallOptimized hide them. Each screen sees two mode changes, which makes four
            // DcHallVisible notifications in all.
            fastHallNode.SelectedHallSampleMode = HallSampleMode.DcHall;
            variableFieldNode.SelectedHallSampleMode = HallSampleMode.DcHallNoReversal;
            Assert.True(fastHall.DcHallVisible && variableField.DcHallVisible);
            fastHallNode.SelectedHallSampleMode = HallSampleMode.FastHall;
            variableFieldNode.SelectedHallSampleMode = HallSampleMode.DcHallOptimized;
            Assert.False(fastHall.DcHallVisible || variableField.DcHallVisible);
            Assert.Equal(4, raised.Count(n => n == nameof(variableField.DcHallVisible)));
        }

        [Fact]
        public void HallAndIvCurveScreensHearOnlyTheTabsOfTheirPresentNode()
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var fastHall = new M91FastHallMeasurementNodeViewModel(null);
            M91FastHallMeasurementNode fastHallNode = Open(host, fastHall);
            var ivCurve = new M91FourWireIvCurveNodeViewModel(null, null);
            M91FourWireIvCurveNode ivCurveNode = Open(host, ivCurve);
            // Binding each view model again to the same step must not subscribe it twice. One
            // added tab per step gives exactly one ResultsVisible per screen, two in all.
            fastHall.SetModel(fastHallNode);
            ivCurve.SetModel(ivCurveNode);
            var raised = new List<string>();
            fastHall.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            ivCurve.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            fastHallNode.ResultsTabCollection.Add("Hall");
            ivCurveNode.ResultsTabCollection.Add("IV");
            Assert.Equal(2, raised.Count(n => n == nameof(fastHall.ResultsVisible)));

            // Reopening each view model on a new step moves it off the old one. Tabs added to the
            // old steps afterwards must reach neither screen.
            Open(host, fastHall);
            Open(host, ivCurve);
            raised.Clear();
            fastHallNode.ResultsTabCollection.Add("Hall 2");
            ivCurveNode.ResultsTabCollection.Add("IV 2");
            Assert.Empty(raised);
        }

        [Fact]
        public void FastHallScreenTakesItsEstimateFromTheEstimatorAndFlagsAFieldAboveTheMagnetsMaximum()
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var viewModel = new M91FastHallMeasurementNodeViewModel(null);
            M91FastHallMeasurementNode node = Open(host, viewModel);

            // The screen's estimate must equal M91HallTimeEstimator.Calculate for the node as it
            // stands and must be recomputed after Hall or contact-check changes. With 200 Hall
            // samples it exceeds 10 s and the step turns on its progress dialog.
            node.HallMaxNumberOfSamples = 200;
            Assert.Equal(M91HallTimeEstimator.Calculate(node), viewModel.EstimatedTime);
            Assert.True(viewModel.EstimatedTime.TotalSeconds > 10 && node.IncludeProgressDialog);
            node.ContactCheckNumberOfPoints = 200;
            Assert.Equal(M91HallTimeEstimator.Calculate(node), viewModel.EstimatedTime);

            // 12 T is above the magnet's maximum, so the field is flagged and the tooltip names
            // the maximum. 1 T clears the flag.
            node.HallField = Field.Tesla(12);
            Assert.True(viewModel.HallFieldOutOfRange);
            Assert.Contains("maximum field", viewModel.HallFieldOutOfRangeTooltip);
            node.HallField = Field.Tesla(1);
            Assert.False(viewModel.HallFieldOutOfRange);

            // Without a blanking time the estimate falls to zero, and the validator reports the
            // missing value.
            node.BlankingTime = null;
            Assert.Equal(TimeSpan.Zero, viewModel.EstimatedTime);
            Assert.NotEmpty(Errors(node, nameof(node.BlankingTime)));
        }

        [Fact]
        public void VariableFieldScreenTakesItsEstimateFromTheEstimatorFollowsTheSpacingAndRestoresTheRamp()
        {
            using ExampleHost host = ExampleHost.Start(new StringWriter());
            var viewModel = new M91VariableFieldFastHallMeasurementNodeViewModel(null);
            M91VariableFieldFastHallMeasurementNode node = Open(host, viewModel);

            // The estimate taken before the change shows that it was recomputed, and not merely
            // equal to the estimator's result by chance.
            TimeSpan before = viewModel.EstimatedTime;
            node.HallMaxNumberOfSamples = 200;
            Assert.NotEqual(before, viewModel.EstimatedTime);
            Assert.Equal(M91HallTimeEstimator.Calculate(node), viewModel.EstimatedTime);
            node.ContactCheckNumberOfPoints = 200;
            Assert.Equal(M91HallTimeEstimator.Calculate(node), viewModel.EstimatedTime);

            var changed = new System.Collections.Generic.List<string>();
            viewModel.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // Log spacing enables points per decade and disables the number of points, and linear
            // spacing does the reverse. The change is made on the node but is still raised on the
            // screen.
            viewModel.Node.FieldLoopSpacing = FieldLoopSpacing.Log;
            Assert.Contains(nameof(viewModel.EnablePointsPerDecade), changed);
            Assert.Equal((false, true), (viewModel.EnableNumberOfPoints, viewModel.EnablePointsPerDecade));
            viewModel.Node.FieldLoopSpacing = FieldLoopSpacing.Linear;
            Assert.Equal((true, false), (viewModel.EnableNumberOfPoints, viewModel.EnablePointsPerDecade));

            // All three ramp values are moved off their defaults first, so the restore command is
            // seen to reset each one.
            node.RampRateInFieldPerMinute = Field.Tesla(0.5);
            node.FieldLoopIntervalType = FieldLoopIntervalType.Field;
            node.FieldLoopDataCollectionNumberOfPoints = 3;
            viewModel.RestoreRampValuesCommand.Execute();
            Assert.Equal(Field.Tesla(M91VariableFieldFastHallMeasurementNode.DefaultRampRateInTeslaPerMinute), node.RampRateInFieldPerMinute);
            Assert.Equal(FieldLoopIntervalType.Time, node.FieldLoopIntervalType);
            Assert.Equal(M91VariableFieldFastHallMeasurementNode.DefaultFieldLoopDataCollectionNumberOfPoints, node.FieldLoopDataCollectionNumberOfPoints);
        }
    }
}
