/*
 * Checks the instrument driver against its simulator through a host that each test starts and
 * disposes. The host owns the driver, its monitor pane and the writer for script output. A test
 * either runs user script text and looks for printed lines, or calls the driver directly and
 * checks its state, its results and the status the pane shows. Simulated replies live in the first
 * interface of the driver's settings, so a test can change a reply before the call that reads it.
 * Measurements and the pane's refresh run while the test thread waits, so some tests poll with
 * short sleeps.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Newtonsoft.Json.Linq;
using PrisaDex.Example;
using PrisaDex.MLInfrastructure.Types;
using Xunit;

namespace PrisaDex.Tests
{
    /// <summary>The driver's jobs on the simulator, from the shipped user script and by direct calls.</summary>
    public class DriverTests
    {
        /// <summary>
        /// With no writer given, a fresh StringWriter catches the host's output, so nothing is
        /// printed and no two tests share a writer.
        /// </summary>
        private static ExampleHost Start(StringWriter output = null) => ExampleHost.Start(output ?? new StringWriter());

        /// <summary>
        /// The cast assumes the host's first configured interface is the simulator; any other
        /// settings type makes it throw, so tests that change replies need a simulator host.
        /// </summary>
        private static SimulatorSettings Simulator(ExampleHost host) => (SimulatorSettings)host.M91.Settings.Interfaces[0];

        [Fact]
        public void SampleScriptPrintsEachMeasurement()
        {
            var output = new StringWriter();
            using (ExampleHost host = Start(output))
            {
                // The path is relative, so the script file has to sit in the test's working folder
                // beside its binaries.
                host.RunScript(File.ReadAllText("sample.vb"));
            }

            // All printed lines end up in one string, so the checks below ignore the order of the
            // lines.
            string text = output.ToString();
            Assert.Contains("Identity: PrisaDex,M91,", text);
            Assert.Contains("Firmware version: 2019122500", text);
            Assert.Contains("Contact check 4-1: slope", text);
            // Each expected text is the start of a printed line, so any digits may follow; a sheet
            // resistance of 1.15 still contains "1.1".
            Assert.Contains("Van der Pauw sheet resistance: 1.1", text);
            Assert.Contains("FastHall: N type", text);
            Assert.Contains("DC Hall waiting for field reversal: True", text);
            Assert.Contains("analog out 2.5 V, digital in 0, digital out 5", text);
        }

        [Fact]
        public void ConnectionShowsInTheMonitorPaneAndItsRefresh()
        {
            using ExampleHost host = Start();
            // Single throws unless the pane holds exactly one template, so this also checks that
            // the driver registers no more than one.
            IMonitorPaneTemplate pane = host.MonitorPane.Templates.Single();
            Assert.Equal("Connected, idle", pane.Status);
            // The tooltip names the kind of interface in use.
            Assert.Equal("Simulator", pane.StatusTooltip);

            // The marker text shows when the pane's timer next recomputes the status from the
            // driver.
            pane.Status = "stale";
            pane.RefreshTimer.Interval = TimeSpan.FromMilliseconds(10);
            // At most 200 waits of 10 ms, about two seconds, before the assertion below fails; the
            // loop stops as soon as the marker is replaced.
            for (int i = 0; i < 200 && pane.Status == "stale"; i++) System.Threading.Thread.Sleep(10);
            Assert.Equal("Connected, idle", pane.Status);
            // An interval of one hour stops further ticks during the disconnect checks, and the 50
            // ms sleep lets a tick already under way finish, so it cannot overwrite
            // "Disconnected".
            pane.RefreshTimer.Interval = TimeSpan.FromHours(1);
            System.Threading.Thread.Sleep(50);

            // The pane shows the new state with no wait, the simulator is released, and reading
            // Status throws instead of giving a stale value.
            host.M91.Disconnect();
            Assert.Equal("Disconnected", pane.Status);
            Assert.Null(host.M91.Simulator);
            Assert.Throws<InvalidOperationException>(() => host.M91.Status);
        }

        [Fact]
        public void StartedMeasurementBlocksAnotherUntilItEndsThenGivesItsResult()
        {
            using ExampleHost host = Start();
            IMonitorPaneTemplate pane = host.MonitorPane.Templates.Single();
            // The start call returns while the four-wire measurement still runs, which is why the
            // pane already shows it measuring and a second start is refused.
            host.M91.StartMeasureFourWire(FourWireMeasurementSetup.Create());
            Assert.Equal("Connected, measuring four-wire", pane.Status);
            Assert.True(host.M91.MeasurementRunning);
            Assert.Throws<InvalidOperationException>(() => host.M91.StartMeasureFastHall(FastHallMeasurementSetup.Create()));

            while (host.M91.MeasurementRunning) System.Threading.Thread.Sleep(20);
            Assert.Equal("Connected, idle", pane.Status);
            // Reset is called after the measurement has finished, and the result is still read
            // afterwards, so a reset does not throw away a finished result.
            host.M91.ResetRunningMeasurement();
            // The last argument is a precision of one decimal place, so any average that rounds to
            // 150.0 passes.
            Assert.Equal(150, host.M91.GetFourWireMeasurementResults().ResistanceAverageInOhms, 1);
        }

        [Fact]
        public void ErrorQueueIsReadInPairsAndFailsTheCommandThatQueuedIt()
        {
            using ExampleHost host = Start();
            // The simulated error query answers with two code and message pairs in one
            // comma-separated reply, quotes included.
            Simulator(host).SimulatedCommands["SYSTem:ERRor:ALL?"] = "-113,\"Undefined header\",-222,\"Data out of range\"";

            // GetAllErrors joins each code to its message and drops the quotes, giving one string
            // per error; -113 and "Undefined header" become "-113,Undefined header".
            Assert.Equal(new[] { "-113,Undefined header", "-222,Data out of range" }, host.M91.GetAllErrors());
            // The reply is unchanged, so the error read after this write still finds both errors,
            // and the write fails with an exception that carries both of them, not just the first.
            var error = Assert.Throws<ScpiErrorException>(() => host.M91.Write("BAD"));
            Assert.Equal(2, error.Errors.Count);

            // A reply holding only the "0, No error" pair means the queue is empty, so
            // GetAllErrors gives no entries instead of one.
            Simulator(host).SimulatedCommands["SYSTem:ERRor:ALL?"] = "0,\"No error\"";
            host.M91.ClearErrors();
            Assert.Empty(host.M91.GetAllErrors());
            // After clearing, no bit of the standard event status register is set.
            Assert.Equal(StandardEventStatusRegister.None, host.M91.StandardEventStatus);
        }

        [Fact]
        public void DcHallWithFieldReversalWaitsThenContinuesWithTheSimulatedValues()
        {
            using ExampleHost host = Start();
            DcHallMeasurementSetup setup = DcHallMeasurementSetup.Create();
            // 1e-3 is the excitation value; the other settings keep what Create gives them.
            setup.ExcitationValue = 1e-3;
            // With this setup the call does not run to the end: the measurement stops at the field
            // reversal, and the pane shows it waiting until it is continued.
            host.M91.MeasureDcHall(setup);
            Assert.True(host.M91.IsDcHallMeasurementWaiting);
            Assert.Equal("Connected, waiting", host.MonitorPane.Templates.Single().Status);

            // Continuing gives the finished result as JSON, and the typed result read next must
            // hold the same numbers, so both views come from one measurement.
            string json = host.M91.MeasureDcHallContinueJson();
            DcHallMeasurementResult result = host.M91.GetDcHallMeasurementResults();

            // Only the first sample is compared; the JSON keys match the typed property names,
            // nested for the positive-field geometry C data.
            var sample = JObject.Parse(json)["DcHallSamples"][0];
            // A non-zero Hall voltage shows that simulated values reached the result and not
            // default zeros.
            Assert.NotEqual(0, result.DcHallSamples[0].HallVoltageInVolts);
            Assert.Equal((double)sample["HallVoltageInVolts"], result.DcHallSamples[0].HallVoltageInVolts);
            Assert.Equal((double)sample["PositiveFieldGeometryCData"]["PositiveExcitation"]["VoltageInVolts"],
                result.DcHallSamples[0].PositiveFieldGeometryCData.PositiveExcitation.VoltageInVolts);
            // The negative-field data exist only because the measurement went on past the field
            // reversal.
            Assert.NotNull(result.DcHallSamples[0].NegativeFieldGeometryCData);
            Assert.False(host.M91.IsDcHallMeasurementWaiting);
            // Once continued, the measurement no longer waits, so a second continue is refused.
            Assert.Throws<InvalidOperationException>(() => host.M91.MeasureDcHallContinueJson());
        }

        [Fact]
        public void ResetOfAWaitingDcHallFromAUserScriptLetsTheNextMeasurementRun()
        {
            var output = new StringWriter();
            using (ExampleHost host = Start(output))
            {
                // The script leaves the DC Hall measurement waiting at its field reversal and
                // resets it, then starts a four-wire measurement that blocks until it returns its
                // result; the next start would be refused while the first one still counted as
                // running.
                host.RunScript(string.Join("\n",
                    "Dim dc = DcHallMeasurementSetup.Create()",
                    "dc.WithFieldReversal = True",
                    "M91FastHall.MeasureDcHall(dc)",
                    "M91FastHall.ResetRunningMeasurement()",
                    "Console.WriteLine(\"Reset, running: \" & M91FastHall.MeasurementRunning)",
                    "Console.WriteLine(\"Four-wire: \" & M91FastHall.MeasureFourWire(FourWireMeasurementSetup.Create()).ResistanceAverageInOhms)"));
            }

            // Both lines are checked after the host is disposed: the reset cleared the running
            // flag, and the later measurement read the simulated 150 ohm.
            Assert.Contains("Reset, running: False", output.ToString());
            Assert.Contains("Four-wire: 150", output.ToString());
        }

        [Fact]
        public void FastHallCountsItsNTypeSamplesAndDividesTheSheetDensityByTheThickness()
        {
            using ExampleHost host = Start();
            // The field is 1.0 and the sample thickness 5e-4 m; with the link turned off, the
            // measurement uses this setup's own excitation and resistivity, not those of the last
            // contact check and resistivity run.
            FastHallMeasurementSetup setup = FastHallMeasurementSetup.CreateWithLink(1.0, SpecialDouble.Create(5e-4));
            setup.LinkToLastContactCheckAndResistivity = false;
            setup.ExcitationValue = 1e-3;
            setup.Resistivity = SpecialDouble.Create(1.2);
            // At most twenty samples, and the simulator gives every one as N type, so the counts
            // below are 0 and 20.
            setup.MaxNumberOfSamples = SpecialInteger.Create(20);

            FastHallMeasurementResult result = host.M91.MeasureFastHall(setup);

            Assert.Equal(CarrierType.N, result.CarrierType);
            Assert.Equal((0, 20), (result.PTypeCount, result.NTypeCount));
            // Carrier density per cubic metre is sheet density divided by thickness; 1e15 per
            // square metre over 5e-4 m gives 2e18. The tolerance is one part in a million of the
            // result.
            Assert.Equal(result.SheetCarrierConcentrationAveragePerMetersSquared / 5e-4, result.CarrierConcentrationAveragePerMetersCubed, 1e-6 * result.CarrierConcentrationAveragePerMetersCubed);
            // The setup returned with the result holds an excitation range of 0.1 for the 1 mA
            // excitation.
            Assert.Equal(0.1, result.Setup.ExcitationRange.Value);
        }

        [Fact]
        public void ResistivityOfBothSampleTypesReadsBackTheSimulatedValues()
        {
            using ExampleHost host = Start();
            // One host serves both sample types, so the second measurement also checks that the
            // first left the driver ready for another run.
            foreach (bool hallBar in new[] { false, true })
            {
                ResistivityMeasurementSetup setup = ResistivityMeasurementSetup.Create(hallBar);
                setup.ExcitationValue = 1e-3;
                ResistivityMeasurementResult result = host.M91.MeasureResistivity(setup);
                // The geometry B value and the overall average must both lie between 1.1 and 1.3
                // ohm per square, and each run gives 100 samples.
                Assert.InRange(result.GeometryBSheetResistivityAverageInOhmsPerSquare.Value, 1.1, 1.3);
                Assert.InRange(result.SheetResistivityAverageInOhmsPerSquare, 1.1, 1.3);
                Assert.Equal(100, result.ResistivitySamples.Count);
                Assert.Equal(hallBar, result.Setup.IsHallBarSample);
            }
        }

        [Fact]
        public void CommandsUnderACommaDecimalCultureKeepTheirDecimalPointsAndArgumentCounts()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under this culture the decimal separator is a comma, so a number formatted with the
            // current culture would split into two arguments; the counts and texts below would
            // catch that.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // This guards against a machine where the culture lacks a comma separator, in
                // which case the test would prove nothing.
                Assert.Equal(",", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                using ExampleHost host = Start();
                // Commands are built for a firmware version, so the one the simulator reports is
                // used.
                int firmware = host.M91.FirmwareVersion;
                // Takes the text after the first space and splits it on commas; without a space
                // IndexOf gives -1, so the whole command is split.
                static string[] Arguments(string command) => command[(command.IndexOf(' ') + 1)..].Split(',');

                FastHallMeasurementSetup fastHall = FastHallMeasurementSetup.CreateWithLink(0.5, SpecialDouble.Create(5e-4));
                // With the link on, the command has six arguments, the field first and the
                // thickness last.
                string[] arguments = Arguments(fastHall.GenerateStartMeasurementCommand(firmware));
                Assert.Equal((6, "0.5", "0.0005"), (arguments.Length, arguments[0], arguments[5]));
                fastHall.LinkToLastContactCheckAndResistivity = false;
                fastHall.ExcitationValue = 1.5e-3;
                fastHall.ComplianceLimit = 2.5e-3;
                // Without the link, the command grows to thirteen arguments, with excitation,
                // compliance, field and thickness in them; the compliance is expected as "2.5e-3"
                // while the others print as fixed decimals.
                arguments = Arguments(fastHall.GenerateStartMeasurementCommand(firmware));
                Assert.Equal((13, "0.0015", "2.5e-3", "0.5", "0.0005"), (arguments.Length, arguments[1], arguments[5], arguments[6], arguments[11]));
                // A real run through the simulator with this setup shows the command was accepted
                // and the field was kept.
                Assert.Equal(0.5, host.M91.MeasureFastHall(fastHall).Setup.UserDefinedFieldReadingInTesla);

                DcHallMeasurementSetup dcHall = DcHallMeasurementSetup.Create(SampleType.HallBar);
                dcHall.ExcitationType = ExcitationType.Voltage;
                dcHall.ExcitationValue = 0.25;
                dcHall.UserDefinedFieldReadingInTesla = 0.5;
                dcHall.SampleThicknessInMeters = SpecialDouble.Create(5e-4);
                // A Hall-bar DC Hall command with voltage excitation has twelve arguments:
                // excitation at index 1, field at 7, thickness at 11.
                arguments = Arguments(dcHall.GenerateStartMeasurementCommand(firmware));
                Assert.Equal((12, "0.25", "0.5", "0.0005"), (arguments.Length, arguments[1], arguments[7], arguments[11]));

                ResistivityMeasurementSetup hallBar = ResistivityMeasurementSetup.Create(true);
                hallBar.SampleWidthInMeters = 1.5e-3;
                hallBar.SampleArmSeparationInMeters = 2.5e-3;
                // The Hall-bar resistivity command carries width and arm separation at indexes 6
                // and 7 of twelve.
                arguments = Arguments(hallBar.GenerateStartMeasurementCommand(firmware));
                Assert.Equal((12, "0.0015", "0.0025"), (arguments.Length, arguments[6], arguments[7]));
            }
            finally
            {
                // Restoring the culture in finally keeps a failing assertion from leaving the
                // thread on a comma culture for later tests.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ContactCheckOptimizationGivesItsDiagnostics()
        {
            using ExampleHost host = Start();
            // The diagnostics come from a separate call made after the optimisation measurement
            // has finished.
            ContactCheckMeasurementResult result = host.M91.MeasureContactCheckOptimization(ContactCheckOptimizationMeasurementSetup.Create());
            ContactCheckDiagnosticResults diagnostics = host.M91.GetContactCheckDiagnosticResults();

            Assert.Equal(4, result.ContactPairIvResults.Count);
            Assert.True(diagnostics.Success);
            // Four contact pairs, each with a near-linear IV fit: R squared above 0.99.
            Assert.All(result.ContactPairIvResults, pair => Assert.True(pair.RSquared > 0.99));
        }

        [Fact]
        public void CalibrationAndOutputsAreReadBackAsSet()
        {
            using ExampleHost host = Start();
            // The voltage source is set to 2.5 V on the 10 V range; the reading comes back as
            // current then voltage, so 0 and the 2.5 V set.
            host.M91.CalibrationConfigureVoltageSource(true, M91VoltageSourceRange._10V, 2.5, 0.01);
            host.M91.CalibrationSetCurrentMeasurementRange(M91CurrentMeasureRange._10mA);
            Assert.Equal(new[] { 0.0, 2.5 }, host.M91.QueryCalibrationCurrentAndVoltageMeasurementReading());

            host.M91.AnalogOutput = 1.5;
            host.M91.DigitalOutput = 3;
            // Both outputs read back the values just written, which shows the simulator stores
            // them.
            Assert.Equal((1.5, 3), (host.M91.AnalogOutput, host.M91.DigitalOutput));
            Assert.True(host.M91.HasHighResistanceOptionInstalled);
        }
    }
}
