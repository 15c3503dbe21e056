/*
 * Simulates an instrument's four-wire, contact-check, resistivity, FastHall and DC Hall
 * measurements. It generates noisy readings around fixed constants from one shared Random instance
 * and serializes the results to JSON. Each Start method stores a copy of the setup and a finish
 * time that MeasurementRunning compares with the clock. The matching Get…ResultsJson methods then
 * simulate afresh from that stored setup, and the Measure…Json methods do the same work directly,
 * with an optional delay and cancellation. DC Hall runs in two passes: MeasureDcHall stores a
 * first-field result and MeasureDcHallContinueJson extends it with second-field data.
 * GetDcHallMeasurementResultsJson only serializes whichever result is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using MCSPlatformCommon.Drivers;
using Newtonsoft.Json;
using MathNet.Numerics.Statistics;

namespace PrisaDex
{
    /// <summary>
    /// A rough simulator that captures values from the probe and simulates FastHall resistivity and DC Hall.
    /// </summary>
    public class FastHallSimulator
    {
        /// <summary>
        /// Simulated firmware version
        /// </summary>
        public const int FirmwareVersion = 2019122500;
        /// <summary>
        /// This offset is added to the derived reading in the Hall excitation models: to the
        /// voltage under current excitation and to the current under voltage excitation.
        /// Voltage-excitation resistivity contact data subtract it from the applied voltage before
        /// dividing by R.
        /// </summary>
        private const double B = 0.00002377; // V
        /// <summary>
        /// Every simulated contact uses this resistance. The Hall models use it to turn current
        /// into voltage or back, and the resistivity contact data scatter it by up to ±2.5% per
        /// reading.
        /// </summary>
        private const double R = 0.2622733;  // Ω
        /// <summary>
        /// Divisor of the uniform noise term (U − 0.5)/Noise. With 20, the factor 1 + (U − 0.5)/20
        /// runs from 0.975 to 1.025, so readings scatter by at most ±2.5%.
        /// </summary>
        private const double Noise = 20.0;
        /// <summary>
        /// Each simulated sheet Hall coefficient is this base scaled by 1 ± 0.5%, so every one of
        /// them stays negative.
        /// </summary>
        private const double SheetHallCoefficientBase = -4540.390522073457187;
        private const CarrierType CarrierType = CarrierType.N;

        /// <summary>
        /// Reported unchanged as the sheet concentration of every FastHall sample, DC Hall result
        /// and DC Hall geometry result. A volume concentration is derived from it only when a
        /// nonzero thickness is known.
        /// </summary>
        private const double SheetCarrierConcentration = 1374663500563706.0;
        /// <summary>
        /// Centre of the simulated mobility, scattered by ±0.5% per sample. It is used only when a
        /// nonzero resistivity is available; otherwise mobility is NaN.
        /// </summary>
        private const double MobilityBase = 32431.360871953264280;
        /// <summary>
        /// Upper clamp for the contact-pair R² values. Before clamping they are drawn between
        /// 0.99983 and 1.00003.
        /// </summary>
        private const double MaxSimulatedRSquared = 0.999999836554;
        /// <summary>
        /// The constructor assigns these ranges. Both calibration range properties can be set
        /// afterwards.
        /// </summary>
        private const M91VoltageMeasureRange DefaultCalibrationVoltageRange = M91VoltageMeasureRange._1V;
        private const M91CurrentMeasureRange DefaultCalibrationCurrentRange = M91CurrentMeasureRange._100mA;

        /// <summary>
        /// One generator is shared by every simulation method, and each call consumes draws from
        /// it. The order in which measurements are simulated therefore changes the values that
        /// later ones receive.
        /// </summary>
        private readonly Random random;

        /// <summary>
        /// Each field holds the copy of the last setup that was started or measured for that kind
        /// of measurement. The Get…ResultsJson methods throw when the relevant field is still null.
        /// </summary>
        private FourWireMeasurementSetup activeFourWireMeasurementSetup;
        private ContactCheckMeasurementSetupBase activeContactCheckMeasurementSetup;
        private ResistivityMeasurementSetup activeResistivityMeasurementSetup;
        private FastHallMeasurementSetup activeFastHallMeasurementSetup;
        private DcHallMeasurementSetup activeDcHallMeasurementSetup;
        /// <summary>
        /// Holds the last DC Hall pass. MeasureDcHall fills it with first-field samples, and
        /// MeasureDcHallContinueJson reads those samples and replaces it with the combined result.
        /// A pass that yields no samples sets it to null.
        /// </summary>
        private DcHallMeasurementResult dcHallMeasurementResult;
        /// <summary>
        /// Every Start method writes this field, so the last one called wins. Only
        /// MeasurementRunning reads it.
        /// </summary>
        private DateTime activeMeasurementFinishTime;
        /// <summary>
        /// Backing field for SpecialConverters. It stays null until the first serialization or
        /// deserialization.
        /// </summary>
        private JsonConverter[] specialConverters;

        /// <summary>
        /// Creates a new instance of <see cref="FastHallSimulator"/>
        /// </summary>
        public FastHallSimulator()
        {
            // The seed is the millisecond component of the clock, 0 to 999. Instances created at
            // the same millisecond value therefore draw identical sequences.
            random = new Random(DateTime.Now.Millisecond);
            // MinValue keeps MeasurementRunning false until some Start method sets a later finish
            // time.
            activeMeasurementFinishTime = DateTime.MinValue;
            CalibrationVoltageMeasurementRange = DefaultCalibrationVoltageRange;
            CalibrationCurrentMeasurementRange = DefaultCalibrationCurrentRange;
        }

        /// <summary>
        /// Returns true if the measurement is still in progress.
        /// </summary>
        public bool MeasurementRunning => DateTime.Now < activeMeasurementFinishTime;

        /// <summary>
        /// Returns true if there is a FourWire measurement in progress.
        /// </summary>
        public bool IsFourWireMeasurementRunning { get; private set; }

        /// <summary>
        /// Returns true if there is a ContactCheck measurement in progress.
        /// </summary>
        public bool IsContactCheckMeasurementRunning { get; private set; }

        /// <summary>
        /// Returns true if there is a Resistivity measurement in progress.
        /// </summary>
        public bool IsResistivityMeasurementRunning { get; private set; }

        /// <summary>
        /// Returns true if there is a FastHall measurement in progress.
        /// </summary>
        public bool IsFastHallMeasurementRunning { get; private set; }

        /// <summary>
        /// Returns true if there is a DC Hall measurement in progress.
        /// </summary>
        public bool IsDcHallMeasurementRunning { get; private set; }

        /// <summary>
        /// Returns true if the DC Hall method is waiting for the positive-field portion of the measurement
        /// to complete before initiating the negative-field portion.
        /// </summary>
        public bool IsDcHallMeasurementWaiting { get; private set; }

        /// <summary>
        /// Returns true if the source is enabled.
        /// </summary>
        public bool SourceEnabled { get; private set; }

        /// <summary>
        /// Returns the simulated calibration current measurement.
        /// </summary>
        public double CalibrationCurrentMeasurementReading { get; private set; }

        /// <summary>
        /// Returns the simulated calibration voltage measurement.
        /// </summary>
        public double CalibrationVoltageMeasurementReading { get; private set; }

        /// <summary>
        /// Returns the calibration current measurement range.
        /// </summary>
        public M91CurrentMeasureRange CalibrationCurrentMeasurementRange { get; set; }

        /// <summary>
        /// Returns the calibration voltage measurement range.
        /// </summary>
        public M91VoltageMeasureRange CalibrationVoltageMeasurementRange { get; set; }

        /// <summary>
        /// Returns the current range of the calibration source.
        /// </summary>
        public M91CurrentSourceRange CalibrationCurrentSourceRange { get; private set; }

        /// <summary>
        /// Returns the voltage range of the calibration source.
        /// </summary>
        public M91VoltageSourceRange CalibrationVoltageSourceRange { get; private set; }

        /// <summary>
        /// Returns the calibration source compliance limit. For voltage, the units are volts; for current, it is amperes.
        /// </summary>
        public double CalibrationCompliance { get; private set; }

        /// <summary>
        /// The converter pair for SpecialDouble and SpecialInteger is created on first access and
        /// reused. Every save and every parse in the class uses the same converters, so special
        /// values survive the JSON round trips.
        /// </summary>
        private JsonConverter[] SpecialConverters
        {
            get { return specialConverters ?? (specialConverters = new JsonConverter[] { new SpecialDoubleJsonConverter(), new SpecialIntegerJsonConverter() }); }
        }

        /// <summary>
        /// Configures the current as the source for the current calibration, and configures the compliance limit.
        /// </summary>
        /// <param name="enabled">true to enable the source; otherwise, false.</param>
        /// <param name="range">The output source current range.</param>
        /// <param name="amplitude">Sets the amplitude of the output current within the range specified. The units are amps.</param>
        /// <param name="compliance">Sets the compliance voltage limit. If that limit is reached, the instrument will not allow the applied
        /// output voltage to increase. The units are amps.</param>
        public void CalibrationConfigureCurrentSource(bool enabled, M91CurrentSourceRange range, double amplitude, double compliance)
        {
            // The amplitude is stored straight into the current reading, so the simulated
            // measurement reads back exactly what was sourced. Only the current-side range and
            // reading change; the voltage-side values keep their earlier state.
            SourceEnabled = enabled;
            CalibrationCurrentSourceRange = range;
            CalibrationCurrentMeasurementReading = amplitude;
            CalibrationCompliance = compliance;
        }

        /// <summary>
        /// Configures the voltage as the source for the current calibration, and configures the compliance limit.
        /// </summary>
        /// <param name="enabled">true to enable the source; otherwise, false.</param>
        /// <param name="range">The selected voltage source range.</param>
        /// <param name="amplitude">Sets the amplitude of the output voltage within the range specified. The units are volts.</param>
        /// <param name="compliance">Sets the compliance current limit. If that limit is reached, the instrument will not allow the output current
        /// to increase. The units are volts.</param>
        public void CalibrationConfigureVoltageSource(bool enabled, M91VoltageSourceRange range, double amplitude, double compliance)
        {
            // The voltage amplitude becomes the voltage reading in the same way. Compliance is a
            // single shared property, so whichever configure method ran last decides its value.
            SourceEnabled = enabled;
            CalibrationVoltageSourceRange = range;
            CalibrationVoltageMeasurementReading = amplitude;
            CalibrationCompliance = compliance;
        }

        /// <summary>
        /// Simulates a Four-Wire measurements and returns the results as JSON.
        /// </summary>
        /// <param name="setup">Measurnment setup instance.</param>
        /// <returns>Simulated JSON result</returns>
        public string MeasureFourWireJson(FourWireMeasurementSetup setup)
        {
            // The flag is set before the try and cleared in finally, so it resets whether the
            // simulation returns, is cancelled or throws.
            IsFourWireMeasurementRunning = true;
            try
            {
                // The result is built around this copy, which also becomes the active setup that
                // GetFourWireMeasurementResultsJson simulates from later.
                var setupCopy = new FourWireMeasurementSetup(setup);
                activeFourWireMeasurementSetup = setupCopy;
                // Under voltage excitation the value is already the voltage. Otherwise it is a
                // current multiplied by 150: 0.001 A gives 0.15 V.
                var excitation = (setup.ExcitationType == ExcitationType.Voltage
                    ? setup.ExcitationValue
                    : setup.ExcitationValue * 150.0);
                // The reverse conversion keeps the same ratio of 150: a voltage setpoint of 0.3 V
                // gives 0.002 A.
                var excitationCurrent = (setup.ExcitationType == ExcitationType.Current
                    ? setup.ExcitationValue
                    : setup.ExcitationValue / 150.0);
                // Only one excitation and one sample are built, and no random draw is made. The
                // four-wire readings are therefore the same for the same setup every time.
                var excitations = new List<FourWireMeasurementExcitation>
                {
                    new FourWireMeasurementExcitation(
                        excitation,
                        null,
                        excitationCurrent,
                        false, false, false,
                        setup.ExcitationValue)
                };
                var samples = new List<FourWireMeasurementSample>
                {
                    new FourWireMeasurementSample(
                        excitation,
                        null,
                        excitationCurrent,
                        150.0,
                        excitations.Any(e => e.InCompliance),
                        excitations.Any(e => e.VoltageOverload),
                        excitations.Any(e => e.CurrentOverload),
                        excitations
                    )
                };
                var startTime = DateTime.Now;
                // The timestamps are synthetic. The end time is always 987 ms after the start, so
                // the reported duration is 0.987 s however long the method actually takes.
                var result = new FourWireMeasurementResult(
                    setupCopy,
                    Noise,
                    150.0,
                    excitation,
                    excitationCurrent,
                    0.0,
                    0.0,
                    0.0,
                    samples.Any(s => s.InCompliance),
                    samples.Any(s => s.VoltageOverload),
                    samples.Any(s => s.CurrentOverload),
                    samples,
                    startTime,
                    startTime.AddMilliseconds(987),
                    (startTime.AddMilliseconds(987) - startTime).TotalSeconds);
                // Special blanking values are turned into seconds. For example, null or Default
                // gives 0.002 and Max gives 2.0.
                result.Setup.BlankingTimeInSeconds = SpecialDouble.Create(GetBlankingTimeInSeconds(setupCopy.BlankingTimeInSeconds));
                // A range that is null or a special value such as Auto is replaced by 0.1, so each
                // of the three ranges on the result is a number.
                if (result.Setup.ExcitationRange == null || !result.Setup.ExcitationRange.HasValue)
                {
                    result.Setup.ExcitationRange = SpecialDouble.Create(0.1);
                }
                if (result.Setup.ExcitationMeasurementRange == null || !result.Setup.ExcitationMeasurementRange.HasValue)
                {
                    result.Setup.ExcitationMeasurementRange = SpecialDouble.Create(0.1);
                }
                if (result.Setup.MeasurementRange == null || !result.Setup.MeasurementRange.HasValue)
                {
                    result.Setup.MeasurementRange = SpecialDouble.Create(0.1);
                }
                // The auto-range flags are read from the caller's setup, because the result's
                // ranges may just have been replaced by 0.1. A null range counts as auto.
                result.Setup.ExcitationAutoRange = setup.ExcitationRange?.Equals(SpecialDouble.Auto) ?? true;
                result.Setup.MeasurementAutoRange = setup.MeasurementRange?.Equals(SpecialDouble.Auto) ?? true;
                result.Setup.ExcitationMeasurementAutoRange = setup.ExcitationMeasurementRange?.Equals(SpecialDouble.Auto) ?? true;
                // The shared converters are used so that GetFourWireMeasurementResults can parse
                // this JSON back.
                var resultJson = JsonSerializer<FourWireMeasurementResult>.SaveToString(result, SpecialConverters);
                // After the result is built, the calling thread blocks for a fixed 33 ms. Unlike
                // the delays in the other Measure methods, this one takes no token.
                Thread.Sleep(33);
                return resultJson;
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns an empty string instead of an exception, the same
                // convention the other Measure…Json methods follow.
                return string.Empty;
            }
            catch (Exception exc)
            {
                // Any other failure is rethrown as a new Exception whose message names this method
                // and whose InnerException is the original.
                throw new Exception("An error occurred while simulating: " + nameof(MeasureFourWireJson) + "().", exc);
            }
            finally
            {
                IsFourWireMeasurementRunning = false;
            }
        }

        /// <summary>
        /// Starts a FourWire measurement.
        /// </summary>
        /// <param name="setup">Measurement setup like in Sigma2.</param>
        public void StartMeasureFourWire(FourWireMeasurementSetup setup)
        {
            // Only the setup copy and a fixed 200 ms finish time are recorded. The readings are
            // simulated later, when the results are fetched.
            activeFourWireMeasurementSetup = new FourWireMeasurementSetup(setup);
            // for faster testing
            activeMeasurementFinishTime = DateTime.Now + TimeSpan.FromMilliseconds(200);
        }

        /// <summary>
        /// Fetches results of a FourWire measurement
        /// </summary>
        /// <returns>Measurement result</returns>
        /// <exception cref="ScpiErrorException">No measurement in progress</exception>
        /// <remarks>Blocking method. Waits till the measurement is complete.</remarks>
        public FourWireMeasurementResult GetFourWireMeasurementResults()
        {
            // The JSON from GetFourWireMeasurementResultsJson is parsed back with the same
            // converters, so the caller receives a newly deserialized object.
            return JsonSerializer<FourWireMeasurementResult>.CreateFromString(GetFourWireMeasurementResultsJson(), SpecialConverters);
        }

        /// <summary>
        /// Fetches results of a FourWire measurement
        /// </summary>
        /// <returns>Measurement result (JSON)</returns>
        /// <exception cref="ScpiErrorException">No measurement in progress</exception>
        /// <remarks>Blocking method. Waits till the measurement is complete.</remarks>
        public string GetFourWireMeasurementResultsJson()
        {
            // Either StartMeasureFourWire or an earlier MeasureFourWireJson call stores the setup,
            // so fetching before both of them throws.
            if (activeFourWireMeasurementSetup == null)
            {
                throw new ScpiErrorException(new List<string>(), "No measurement in progress", "Simulator");
            }
            // The finish time is not checked here. Fetching while MeasurementRunning is still true
            // returns a result at once, simulated from the stored setup.
            return MeasureFourWireJson(activeFourWireMeasurementSetup);
        }

        /// <summary>
        /// Simulates a contact measurement and returns the appropriate JSON.
        /// </summary>
        /// <param name="setup">The measurement configuration.</param>
        /// <param name="inCompliance">An optional value to simulate an Over Compliance situation.</param>
        /// <param name="voltageOverload">An optional value to simulate a Voltage Overload situation.</param>
        /// <param name="currentOverload">An optional value to simulate a Current Overload situation.</param>
        /// <returns>A JSON representation of the measurement result.</returns>
        public string MeasureContactCheckJson(ContactCheckMeasurementSetup setup, bool inCompliance = false, bool voltageOverload = false, bool currentOverload = false)
        {
            // The running flag brackets both builders and is cleared in finally on every exit.
            IsContactCheckMeasurementRunning = true;
            try
            {
                var setupCopy = new ContactCheckMeasurementSetup(setup);
                activeContactCheckMeasurementSetup = setupCopy;
                // Hall-bar samples get six contact pairs. Every other sample type goes to the
                // four-pair van der Pauw builder, with no optimization setup and no diagnostics
                // attached.
                if (setup.SampleType == SampleType.HallBar)
                {
                    return BuildHallBarContactCheckJsonResults(setupCopy, inCompliance, voltageOverload, currentOverload);
                }
                else
                {
                    return BuildVdpContactCheckJsonResults(setupCopy, null, null, inCompliance, voltageOverload, currentOverload);
                }
            }
            catch (OperationCanceledException)
            {
                return string.Empty;
            }
            catch (Exception exc)
            {
                throw new Exception("An error occurred while simulating: " + nameof(MeasureContactCheckJson) + "().", exc);
            }
            finally
            {
                IsContactCheckMeasurementRunning = false;
            }
        }

        /// <summary>
        /// Starts a ContactCheck measurement.
        /// </summary>
        /// <param name="setup">Measurement setup like in Sigma2.</param>
        /// <param name="delayMilliseconds">Optional duration for the simulated measurement.</param>
        public void StartMeasureContactCheck(ContactCheckMeasurementSetup setup, int delayMilliseconds = 100)
        {
            // The simulated duration grows with the sweep length. A Default point count resolves
            // to 11, so with the 100 ms default the finish time lies 1.1 s ahead; Max resolves to
            // 100 points and gives 10 s.
            activeContactCheckMeasurementSetup = new ContactCheckMeasurementSetup(setup);
            var points = GetNumberOfPoints(setup.NumberOfPoints);
            activeMeasurementFinishTime = DateTime.Now + TimeSpan.FromMilliseconds(points * delayMilliseconds);
        }

        /// <summary>
        /// Simulates a contact measurement and returns the appropriate JSON.
        /// </summary>
        /// <param name="setup">The measurement configuration.</param>
        /// <param name="cancellationToken">A cancellation token for the operation.</param>
        /// <param name="delayTime">Milliseconds to delay</param>
        /// <param name="inCompliance">An optional value to simulate an Over Compliance situation.</param>
        /// <param name="voltageOverload">An optional value to simulate a Voltage Overload situation.</param>
        /// <param name="currentOverload">An optional value to simulate a Current Overload situation.</param>
        /// <returns>A JSON representation of the measurement result.</returns>
        public string MeasureContactCheckOptimizationJson(
            ContactCheckOptimizationMeasurementSetup setup,
            CancellationToken cancellationToken,
            int delayTime,
            bool inCompliance = false,
            bool voltageOverload = false,
            bool currentOverload = false)
        {
            IsContactCheckMeasurementRunning = true;
            try
            {
                var setupCopy = new ContactCheckOptimizationMeasurementSetup(setup);
                activeContactCheckMeasurementSetup = setupCopy;
                // The event is never set, so Wait blocks for delayTime ms. If the token is
                // cancelled it throws OperationCanceledException instead, which the catch turns
                // into an empty string.
                new ManualResetEventSlim().Wait(delayTime, cancellationToken);
                // The result is built from the stored copy. A later
                // GetContactCheckMeasurementResultsJson therefore rebuilds from the same
                // optimization settings.
                return BuildContactCheckOptimizationJsonResults(setupCopy, inCompliance, voltageOverload, currentOverload);
            }
            catch (OperationCanceledException)
            {
                return string.Empty;
            }
            catch (Exception exc)
            {
                throw new Exception("An error occurred while simulating: " + nameof(MeasureContactCheckOptimizationJson) + "().", exc);
            }
            finally
            {
                IsContactCheckMeasurementRunning = false;
            }
        }

        /// <summary>
        /// Starts a ContactCheck measurement.
        /// </summary>
        /// <param name="setup">Measurement setup like in Sigma2.</param>
        /// <param name="delayMilliseconds">Optional duration for the simulated measurement.</param>
        public void StartMeasureContactCheckOptimization(ContactCheckOptimizationMeasurementSetup setup, int delayMilliseconds = 100)
        {
            // The optimization setup goes into the same slot as plain contact-check setups and
            // replaces any setup already there. Only one contact-check kind can be pending at a
            // time.
            activeContactCheckMeasurementSetup = new ContactCheckOptimizationMeasurementSetup(setup);
            var points = GetNumberOfPoints(setup.NumberOfPoints);
            activeMeasurementFinishTime = DateTime.Now + TimeSpan.FromMilliseconds(points * delayMilliseconds);
        }

        /// <summary>
        /// Fetches results of a ContactCheck measurement.
        /// </summary>
        /// <returns>Measurement result.</returns>
        /// <exception cref="ScpiErrorException">No measurement in progress.</exception>
        /// <remarks>Blocking method. Waits till the measurement is complete.</remarks>
        public ContactCheckMeasurementResult GetContactCheckMeasurementResults()
        {
            // The JSON is parsed back, as for four-wire results. Resistivity and FastHall linking
            // call this method, so each linked run triggers a new random contact check.
            return JsonSerializer<ContactCheckMeasurementResult>
                .CreateFromString(GetContactCheckMeasurementResultsJson(), SpecialConverters);
        }

        /// <summary>
        /// Returns the diagnostic results of the contact check optimization operation, if there is one, as a JSON payload.
        /// </summary>
        /// <returns>The diagnostic results as a JSON payload, or an empty list if there is no such instance.</returns>
        public string GetContactCheckDiagnosticResultsJson()
        {
            // A setup is required even though none of its settings reach the payload.
            if (activeContactCheckMeasurementSetup == null)
            {
                throw new ScpiErrorException(new List<string>(), "No measurement in progress", "Simulator");
            }
            // Diagnostics exist only for optimization runs. A stored setup whose exact type is
            // ContactCheckMeasurementSetup is rejected with InvalidOperationException.
            if (activeContactCheckMeasurementSetup.GetType() == typeof(ContactCheckMeasurementSetup))
            {
                throw new InvalidOperationException();
            }
            // The payload is always the same: a new van der Pauw contact-check setup, an empty
            // blanking-time result, an empty list of setup-generation results and the flag true.
            var contactCheckSetup = ContactCheckMeasurementSetup.Create(SampleType.VanDerPauw);
            var blankingTimeResults = new BlankingTimeCalculationResult();
            var setupGenerationResults = new List<ContactCheckOptimizationSetupGenerationResult>();
            return JsonSerializer<ContactCheckDiagnosticResults>.SaveToString(new ContactCheckDiagnosticResults(contactCheckSetup,
                blankingTimeResults, setupGenerationResults, true), SpecialConverters);
        }

        /// <summary>
        /// Fetches results of a ContactCheck measurement.
        /// </summary>
        /// <returns>Measurement result (JSON).</returns>
        /// <exception cref="ScpiErrorException">No measurement in progress.</exception>
        /// <remarks>Blocking method. Waits till the measurement is complete.</remarks>
        public string GetContactCheckMeasurementResultsJson()
        {
            if (activeContactCheckMeasurementSetup == null)
            {
                throw new ScpiErrorException(new List<string>(), "No measurement in progress", "Simulator");
            }
            // The type patterns are tried in order, so the first case that matches decides which
            // simulation runs.
            switch (activeContactCheckMeasurementSetup)
            {
                case ContactCheckMeasurementSetup setup:
                    return MeasureContactCheckJson(setup);
                case ContactCheckOptimizationMeasurementSetup optimizationSetup:
                    // No token and zero delay are passed, so fetching never waits and cannot be
                    // cancelled.
                    return MeasureContactCheckOptimizationJson(optimizationSetup, CancellationToken.None, 0);
                default: throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Simulates a resistivity measurement and returns the appropriate JSON.
        /// </summary>
        /// <param name="setup">The measurement configuration.</param>
        /// <param name="cancellationToken">A cancellation token for the operation.</param>
        /// <param name="delayTime">Milliseconds to delay</param>
        /// <returns>A JSON representation of the measurement result.</returns>
        public string MeasureResistivityJson(ResistivityMeasurementSetup setup, CancellationToken cancellationToken, int delayTime)
        {
            // The stored resistivity setup stays untouched until the result setup is copied near
            // the end. An exception before that point leaves the previous active setup in place.
            IsResistivityMeasurementRunning = true;
            try
            {
                // Linking writes five settings onto the caller's setup object itself. It needs a
                // stored contact-check setup; without one, the ScpiErrorException is wrapped by
                // the catch below.
                if (setup.LinkToLastContactCheck)
                {
                    var contactCheckResult = GetContactCheckMeasurementResults();
                    setup.ExcitationType = contactCheckResult.Setup.ExcitationType;
                    setup.ComplianceLimit = contactCheckResult.Setup.ComplianceLimit;
                    setup.BlankingTimeInSeconds = contactCheckResult.Setup.BlankingTimeInSeconds;
                    setup.ExcitationRange = contactCheckResult.Setup.ExcitationRange;
                    // The excitation becomes the larger magnitude of the two sweep ends: a start
                    // of −0.01 and an end of 0.008 give 0.01.
                    setup.ExcitationValue = Math.Max(Math.Abs(contactCheckResult.Setup.ExcitationValueStart),
                        Math.Abs(contactCheckResult.Setup.ExcitationValueEnd));
                }

                // A result of 0 means no thickness. Null and the Default, Min and Ignore values
                // all resolve to 0.
                double sampleThickness = GetSampleThicknessInMeters(setup.SampleThicknessInMeters);
                // One scatter of at most ±1% is drawn per call and shared by every sample. (U −
                // 0.5)/50 runs from −0.01 to 0.01, so 0.01 A becomes a value between 0.0099 and
                // 0.0101 A.
                double simExcitation = setup.ExcitationValue * (1.0 + (-0.5 + random.NextDouble()) / 50.0);

                // 100 samples are simulated unless the maximum is a number. A special value such
                // as Default also falls back to 100.
                var maxSamples = 100;
                if (setup.MaxNumberOfSamples != null && setup.MaxNumberOfSamples.HasValue)
                {
                    maxSamples = setup.MaxNumberOfSamples.Value;
                }
                // A numeric maximum of 0 leaves this list empty. The Average calls below then
                // throw, and the catch rethrows the error wrapped.
                var samples = new List<ResistivitySample>(maxSamples);

                for (var idx = 0; idx < maxSamples; idx++)
                {
                    // The four contact configurations are simulated independently, each with fresh
                    // resistance and excitation noise.
                    var r2134 = BuildResistivityContactData("R2134", setup.ExcitationType, simExcitation);
                    var r3241 = BuildResistivityContactData("R3241", setup.ExcitationType, simExcitation);
                    var r4312 = BuildResistivityContactData("R4312", setup.ExcitationType, simExcitation);
                    var r1423 = BuildResistivityContactData("R1423", setup.ExcitationType, simExcitation);

                    // pi/ln 2 is about 4.532, so with both resistances near R (0.2623 ohms)
                    // sheet resistivity A comes out near 1.189.
                    var sheetResistivityA = Math.PI / Math.Log(2.0) * ((r2134.ResistanceInOhms + r4312.ResistanceInOhms) / 2.0);
                    // Geometry B pairs R1423 with R3241, the same way geometry A pairs R2134 with
                    // R4312.
                    var sheetResistivityB = Math.PI / Math.Log(2.0) * ((r1423.ResistanceInOhms + r3241.ResistanceInOhms) / 2.0);
                    var resistivityA = 0.0;
                    var resistivityB = 0.0;
                    var fValueA = 0.0;
                    var fValueB = 0.0;
                    var resistivity = 0.0;
                    // When there is no thickness (null, Default, Min or Ignore all map to 0), the
                    // resistivities and F values stay 0 and only the sheet resistivities vary.
                    if (!MathHelper.AreEqual(0.0, sampleThickness))
                    {
                        // Volume resistivity is the thickness times the sheet resistivity: 0.0005
                        // m and 1.189 Ω/□ give about 0.000594 Ω·m.
                        resistivityA = sampleThickness * sheetResistivityA;
                        resistivityB = sampleThickness * sheetResistivityB;

                        // The F values are random and unrelated to the two resistances, so they
                        // carry no geometric information.
                        var base1 = 0.9999;
                        // Adds 0 to 0.0001, so each F value lies between 0.9999 and 1.0.
                        var plusMinus1 = random.NextDouble() / 10000.0;
                        fValueA = base1 + plusMinus1;
                        var base2 = 0.9999;
                        var plusMinus2 = random.NextDouble() / 10000.0;
                        fValueB = base2 + plusMinus2;

                        // Averaged the same way as the sheet values. It stays 0 when there is no
                        // thickness.
                        resistivity = (resistivityA + resistivityB) / 2.0;
                    }

                    // The mean of the two sheet resistivities is the sample's sheet resistivity.
                    var sheetResistivity = (sheetResistivityA + sheetResistivityB) / 2.0;

                    // Each sample keeps its four contact readings in the fixed order R2134, R3241,
                    // R4312, R1423.
                    var sample = new ResistivitySample(resistivity, sheetResistivity, resistivityA, sheetResistivityA, fValueA,
                        resistivityB, sheetResistivityB, fValueB,
                        new List<ResistivityContactData>() { r2134, r3241, r4312, r1423 },
                        false, false, false);
                    samples.Add(sample);
                }
                // Per-geometry means over all samples. Without a thickness, the resistivity and
                // F-value means are 0.
                var sheetResistivityAAvg = samples.Average(s => s.GeometryASheetResistivityInOhmsPerSquare);
                var sheetResistivityBAvg = samples.Average(s => s.GeometryBSheetResistivityInOhmsPerSquare);
                var geometryAveragePhysicalAverage = samples.Average(s => s.GeometryAResistivityInOhmMeters);
                var geometryBAveragePhysicalAverage = samples.Average(s => s.GeometryBResistivityInOhmMeters);
                var geometryAFAvg = samples.Average(s => s.GeometryAFValue);
                var geometryBFAvg = samples.Average(s => s.GeometryBFValue);
                // MathNet's sample standard deviation returns NaN for fewer than two values, so a
                // run with a single sample reports NaN spreads.
                var rsValueAStdDev = Statistics.StandardDeviation(samples.Select(s => s.GeometryASheetResistivityInOhmsPerSquare));
                var rsValueBStdDev = Statistics.StandardDeviation(samples.Select(s => s.GeometryBSheetResistivityInOhmsPerSquare));
                var geometryAPhysicalAverageStdDev = Statistics.StandardDeviation(samples.Select(s => s.GeometryAResistivityInOhmMeters));
                var geometryBPhysicalAverageStdDev = Statistics.StandardDeviation(samples.Select(s => s.GeometryBResistivityInOhmMeters));
                // The reported sheet resistivity is the mean of the two geometry means.
                var opAveragedSheetResistivityInOhmPerSquare = (sheetResistivityAAvg + sheetResistivityBAvg) / 2.0;
                // The spread adds the relative deviations of A and B in quadrature, so it is a
                // dimensionless fraction rather than Ω/□. Relative deviations of 0.003 and 0.004
                // give 0.005.
                var opAveragedSheetResistivityInOhmPerSquareStdDev = Math.Sqrt(Math.Pow(rsValueAStdDev / sheetResistivityAAvg, 2.0) + Math.Pow(rsValueBStdDev / sheetResistivityBAvg, 2.0));
                var resistivityFlatAvg = (geometryAveragePhysicalAverage + geometryBAveragePhysicalAverage) / 2.0;
                // Volume resistivity is combined the same way. Without a thickness, both means and
                // both deviations are 0, so each ratio is 0/0 and the result is NaN.
                var resistivityFlatAvgStdDev = Math.Sqrt(Math.Pow(geometryAPhysicalAverageStdDev / geometryAveragePhysicalAverage, 2.0) + Math.Pow(geometryBPhysicalAverageStdDev / geometryBAveragePhysicalAverage, 2.0));

                // The timing is synthetic: the end is fixed at 987 ms after the start.
                var startTime = DateTime.Now;
                var endTime = startTime.AddMilliseconds(987);
                // This SNR is drawn independently of the setup, uniformly between 10 and 910.
                var resistivitySnr = 10.0 + random.NextDouble() * 900.0;

                // The result carries a copy of the setup, which may have been linked. That copy
                // becomes the active setup, so a later fetch simulates again with the linked
                // settings already applied.
                var resultSetup = new ResistivityMeasurementSetup(setup);
                activeResistivityMeasurementSetup = resultSetup;
                // A zero thickness is written back as null, so the result shows no thickness
                // rather than 0 m.
                if (MathHelper.AreEqual(0.0, sampleThickness))
                {
                    resultSetup.SampleThicknessInMeters = null;
                }
                // A non-numeric range falls back to 0.1 here and in the two checks that follow.
                if (!resultSetup.ExcitationRange.HasValue)
                {
                    resultSetup.ExcitationRange = SpecialDouble.Create(0.1);
                }
                if (resultSetup.MeasurementRange == null || !resultSetup.MeasurementRange.HasValue)
                {
                    resultSetup.MeasurementRange = SpecialDouble.Create(0.1);
                }
                if (resultSetup.ExcitationMeasurementRange == null || !resultSetup.ExcitationMeasurementRange.HasValue)
                {
                    resultSetup.ExcitationMeasurementRange = SpecialDouble.Create(0.1);
                }
                // These flags come from the caller's setup, because Auto may already have been
                // replaced by 0.1 on the result copy. A null range counts as auto.
                resultSetup.ExcitationAutoRange = setup.ExcitationRange?.Equals(SpecialDouble.Auto) ?? true;
                resultSetup.MeasurementAutoRange = setup.MeasurementRange?.Equals(SpecialDouble.Auto) ?? true;
                resultSetup.ExcitationMeasurementAutoRange = setup.ExcitationMeasurementRange?.Equals(SpecialDouble.Auto) ?? true;

                // The blanking argument evaluates as (BlankingTimeInSeconds?.HasValue ?? false) ?
                // Value : 0, because ?? binds tighter than ?:, so a null or special blanking time
                // is reported as 0. The negative-resistivity flag turns true only for a negative
                // thickness, since the simulated sheet resistivities are positive.
                var result = new ResistivityMeasurementResult(
                    resultSetup,
                    resistivitySnr,
                    resistivityFlatAvg,
                    opAveragedSheetResistivityInOhmPerSquare,
                    resistivityFlatAvgStdDev,
                    opAveragedSheetResistivityInOhmPerSquareStdDev,
                    geometryAveragePhysicalAverage,
                    sheetResistivityAAvg,
                    geometryAPhysicalAverageStdDev,
                    rsValueAStdDev,
                    geometryAFAvg,
                    geometryBAveragePhysicalAverage,
                    sheetResistivityBAvg,
                    geometryBPhysicalAverageStdDev,
                    rsValueBStdDev,
                    geometryBFAvg,
                    (resultSetup.BlankingTimeInSeconds?.HasValue ?? false ? resultSetup.BlankingTimeInSeconds.Value : 0),
                    samples.Any(s => s.InCompliance),
                    samples.Any(s => s.VoltageOverload),
                    samples.Any(s => s.CurrentOverload),
                    resistivityFlatAvg < 0,
                    false,
                    samples,
                    startTime,
                    endTime,
                    (endTime - startTime).TotalSeconds);
                result.CalculateStatisticalResults();
                var resultJson = JsonSerializer<ResistivityMeasurementResult>.SaveToString(result, SpecialConverters);
                // The delay starts only after the result is built and its setup stored as active.
                // Cancelling during the wait returns an empty string but leaves the new active
                // setup in place.
                var delayStarted = new ManualResetEventSlim();
                delayStarted.Wait(delayTime, cancellationToken);
                return resultJson;
            }
            catch (OperationCanceledException)
            {
                // Cancellation can only come from the Wait above, after the active setup has
                // already been replaced.
                return string.Empty;
            }
            catch (Exception exc)
            {
                throw new Exception("An error occurred while simulating: " + nameof(MeasureResistivityJson) + "().", exc);
            }
            finally
            {
                IsResistivityMeasurementRunning = false;
            }
        }

        /// <summary>
        /// Starts a Resistivity measurement.
        /// </summary>
        /// <param name="setup">Measurement setup like in Sigma2.</param>
        /// <param name="delayMilliseconds">Optional duration for the simulated measurement.</param>
        public void StartMeasureResistivity(ResistivityMeasurementSetup setup, int delayMilliseconds = 937)
        {
            activeResistivityMeasurementSetup = new ResistivityMeasurementSetup(setup);
            activeMeasurementFinishTime = DateTime.Now + TimeSpan.FromMilliseconds(delayMilliseconds);
        }

        /// <summary>
        /// Fetches results of a Resistivity measurement.
        /// </summary>
        /// <returns>Measurement result.</returns>
        /// <exception cref="ScpiErrorException">No measurement in progress.</exception>
        /// <remarks>Blocking method. Waits till the measurement is complete.</remarks>
        public ResistivityMeasurementResult GetResistivityMeasurementResults()
        {
            return JsonSerializer<ResistivityMeasurementResult>.CreateFromString(GetResistivityMeasurementResultsJson(),
                SpecialConverters);
        }

        /// <summary>
        /// Fetches results of a Resistivity measurement.
        /// </summary>
        /// <returns>Measurement result (JSON).</returns>
        /// <exception cref="ScpiErrorException">No measurement in progress.</exception>
        /// <remarks>Blocking method. Waits till the measurement is complete.</remarks>
        public string GetResistivityMeasurementResultsJson()
        {
            if (activeResistivityMeasurementSetup == null)
            {
                throw new ScpiErrorException(new List<string>(), "No resistivity measurement in progress", "Simulator");
            }
            // Each fetch runs the full simulation again with fresh noise, so two fetches of the
            // same stored setup return different numbers.
            return MeasureResistivityJson(activeResistivityMeasurementSetup, CancellationToken.None, 0);
        }

        /// <summary>
        /// Simulates a fast Hall measurement and returns the appropriate JSON.
        /// </summary>
        /// <param name="setup">The measurement configuration.</param>
        /// <param name="cancellationToken">A cancellation token for the operation.</param>
        /// <param name="delayTime">Milliseconds to delay</param>
        /// <returns>A JSON representation of the measurement result.</returns>
        public string MeasureFastHallJson(FastHallMeasurementSetup setup, CancellationToken cancellationToken, int delayTime)
        {
            IsFastHallMeasurementRunning = true;

            try
            {
                // Linking needs both a stored contact-check setup and a stored resistivity setup.
                // Both fetches simulate again, and the resistivity fetch also replaces the active
                // resistivity setup.
                if (setup.LinkToLastContactCheckAndResistivity)
                {
                    var contactCheckResult = GetContactCheckMeasurementResults();
                    var resistivityResult = GetResistivityMeasurementResults();
                    setup.ExcitationType = contactCheckResult.Setup.ExcitationType;
                    setup.ComplianceLimit = contactCheckResult.Setup.ComplianceLimit;
                    setup.BlankingTimeInSeconds = contactCheckResult.Setup.BlankingTimeInSeconds;
                    setup.ExcitationRange = contactCheckResult.Setup.ExcitationRange;
                    setup.ExcitationValue = Math.Max(Math.Abs(contactCheckResult.Setup.ExcitationValueStart),
                        Math.Abs(contactCheckResult.Setup.ExcitationValueEnd));
                    // The thickness comes from the resistivity result's setup, where a zero
                    // thickness was stored as null. It therefore resolves to 0 again below.
                    setup.SampleThicknessInMeters = resistivityResult.Setup.SampleThicknessInMeters;
                    // The linked resistivity is the averaged sheet resistivity, which is normally
                    // nonzero, so a linked run normally produces numeric mobilities.
                    setup.Resistivity = SpecialDouble.Create(resistivityResult.SheetResistivityAverageInOhmsPerSquare);
                }

                // One excitation scatter of up to ±1% per run, as in the resistivity simulation.
                double simExcitation = setup.ExcitationValue * ((1.0 + ((-0.5 + random.NextDouble()) / 50.0)));
                var maxSamples = 100;
                if (setup.MaxNumberOfSamples != null && setup.MaxNumberOfSamples.HasValue)
                {
                    maxSamples = setup.MaxNumberOfSamples.Value;
                }
                var samples = new List<FastHallSample>(maxSamples);
                double sampleThickness = GetSampleThicknessInMeters(setup.SampleThicknessInMeters);
                // Resistivity only decides whether mobility is simulated; its value is not used
                // otherwise.
                double resistivity = GetResistivityValue(setup.Resistivity);

                for (var idx = 0; idx < maxSamples; idx++)
                {
                    // Each sample gets two raw-data sets, built identically but each with its own
                    // noise.
                    FastHallRawData positiveFieldData = BuildFastHallRawData(setup.ExcitationType, simExcitation, setup.ExcitationValue);
                    FastHallRawData negativeFieldData = BuildFastHallRawData(setup.ExcitationType, simExcitation, setup.ExcitationValue);

                    // Under current excitation each of the four voltages is about −R·I + B
                    // whatever the polarity: I = 0.01 A gives about −0.002599 V, and the mean
                    // keeps that value. Under voltage excitation the signed voltages cancel, and
                    // the mean lies within ±2.5% of the excitation around zero.
                    double hallVoltage = (positiveFieldData.NegativeExcitation.VoltageInVolts + positiveFieldData.PositiveExcitation.VoltageInVolts +
                                         negativeFieldData.PositiveExcitation.VoltageInVolts + negativeFieldData.NegativeExcitation.VoltageInVolts) / 4.0;
                    // Magnitudes are averaged because the simulated currents carry signs. Under
                    // voltage excitation each current is about V/R: 0.1 V gives about 0.381 A.
                    var current = (Math.Abs(positiveFieldData.NegativeExcitation.CurrentInAmps) + Math.Abs(positiveFieldData.PositiveExcitation.CurrentInAmps) +
                                  Math.Abs(negativeFieldData.NegativeExcitation.CurrentInAmps) + Math.Abs(negativeFieldData.PositiveExcitation.CurrentInAmps)) / 4.0;
                    // The base is scaled by 1 ± 0.5%, with a new draw for each sample.
                    var sheetHallCoefficient = SheetHallCoefficientBase * (1.0 + ((-0.5 + random.NextDouble()) / 100.0));
                    var hallCoefficient = 0.0;
                    var carrierConcentration = 0.0;
                    if (!MathHelper.AreEqual(0.0, sampleThickness))
                    {
                        // The volume Hall coefficient needs a nonzero thickness. Otherwise it
                        // stays 0, and so does its average.
                        hallCoefficient = sampleThickness * sheetHallCoefficient;
                        // The sheet value divided by the thickness; it stays 0 when there is no
                        // thickness.
                        carrierConcentration = SheetCarrierConcentration / sampleThickness;
                    }
                    var mobilityInMetersSquaredPerVoltSecond = 0.0;
                    // A zero resistivity (null, Default, Min, Ignore or a literal 0) gives NaN
                    // mobility for every sample. The mobility mean and deviation then become NaN
                    // as well.
                    if (!MathHelper.AreEqual(0.0, resistivity))
                    {
                        mobilityInMetersSquaredPerVoltSecond = MobilityBase * (1.0 + (-0.5 + random.NextDouble()) / 100.0);
                    }
                    else
                    {
                        mobilityInMetersSquaredPerVoltSecond = double.NaN;
                    }

                    var sample = new FastHallSample(hallVoltage,
                        hallCoefficient,
                        sheetHallCoefficient,
                        CarrierType,
                        carrierConcentration,
                        SheetCarrierConcentration,
                        mobilityInMetersSquaredPerVoltSecond,
                        setup.UserDefinedFieldReadingInTesla,
                        current,
                        false, false, false,
                        positiveFieldData,
                        negativeFieldData);
                    samples.Add(sample);
                }
                // Per-sample statistics. MathNet returns NaN spreads for a single sample, and zero
                // samples make Average throw.
                var hallVoltageAvg = samples.Average(s => s.HallVoltageInVolts);
                var hallVoltageStdDev = Statistics.StandardDeviation(samples.Select(s => s.HallVoltageInVolts));
                var hallCoefficientAvg = samples.Average(s => s.HallCoefficientInMetersCubedPerCoulomb);
                var hallCoefficientStdDev = Statistics.StandardDeviation(samples.Select(s => s.HallCoefficientInMetersCubedPerCoulomb));
                var sheetHallCoefficientAvg = samples.Average(s => s.SheetHallCoefficientInMetersSquaredPerCoulomb);
                var sheetHallCoefficientStdDev = Statistics.StandardDeviation(samples.Select(s => s.SheetHallCoefficientInMetersSquaredPerCoulomb));
                var carrierConcentrationAvg = samples.Average(s => s.CarrierConcentrationPerMetersCubed);
                var carrierConcentrationStdDev = Statistics.StandardDeviation(samples.Select(s => s.CarrierConcentrationPerMetersCubed));
                var sheetCarrierConcentrationAvg = samples.Average(s => s.SheetCarrierConcentrationPerMetersSquared);
                var sheetCarrierConcentrationStdDev = Statistics.StandardDeviation(samples.Select(s => s.SheetCarrierConcentrationPerMetersSquared));
                var mobilityAvg = samples.Average(s => s.MobilityInMetersSquaredPerVoltSecond);
                var mobilityStdDev = Statistics.StandardDeviation(samples.Select(s => s.MobilityInMetersSquaredPerVoltSecond));

                // From here on, the new setup copy is the active FastHall setup, before the range
                // fallbacks are applied to it.
                var resultSetup = new FastHallMeasurementSetup(setup);
                activeFastHallMeasurementSetup = resultSetup;
                double simulationMinimumHallVoltageSnr;
                // The minimum SNR resolves from the setup: null, Default, Min and None give 30,
                // Max gives 1000, Ignore gives 1, and a number is used as is. The resolved value
                // is passed into the result.
                if (setup.MinimumHallVoltageSnr == null)
                {
                    simulationMinimumHallVoltageSnr = 30.0;
                }
                else if (setup.MinimumHallVoltageSnr.HasValue)
                {
                    simulationMinimumHallVoltageSnr = setup.MinimumHallVoltageSnr.Value;
                }
                else
                {
                    switch (setup.MinimumHallVoltageSnr.SpecialValue)
                    {
                        case SpecialValues.Default:
                        case SpecialValues.Min:
                        case SpecialValues.None:
                            simulationMinimumHallVoltageSnr = 30.0;
                            break;
                        case SpecialValues.Max:
                            simulationMinimumHallVoltageSnr = 1000.0;
                            break;
                        case SpecialValues.Ignore:
                            simulationMinimumHallVoltageSnr = 1.0;
                            break;
                        default:
                            throw new InvalidOperationException("Unexpected enum value");
                    }
                }
                var startTime = DateTime.Now;
                // The end is fixed at 2345 ms after the start.
                var endTime = startTime.AddMilliseconds(2345);
                if (resultSetup.ExcitationRange == null || !resultSetup.ExcitationRange.HasValue)
                {
                    resultSetup.ExcitationRange = SpecialDouble.Create(0.1);
                }
                if (resultSetup.MeasurementRange == null || !resultSetup.MeasurementRange.HasValue)
                {
                    // FastHall's fallback measurement range is 0.0001; the two excitation ranges
                    // fall back to 0.1.
                    resultSetup.MeasurementRange = SpecialDouble.Create(0.0001);
                }
                if (resultSetup.ExcitationMeasurementRange == null || !resultSetup.ExcitationMeasurementRange.HasValue)
                {
                    resultSetup.ExcitationMeasurementRange = SpecialDouble.Create(0.1);
                }
                // The flags again come from the caller's setup, so Auto is still visible after the
                // fallbacks above.
                resultSetup.ExcitationAutoRange = setup.ExcitationRange?.Equals(SpecialDouble.Auto) ?? true;
                resultSetup.ExcitationMeasurementAutoRange = setup.ExcitationMeasurementRange?.Equals(SpecialDouble.Auto) ?? true;
                resultSetup.MeasurementAutoRange = setup.MeasurementRange?.Equals(SpecialDouble.Auto) ?? true;

                // maxSamples equals samples.Count, because the loop adds exactly one sample for
                // each index.
                var result = new FastHallMeasurementResult(resultSetup,
                    maxSamples,
                    hallVoltageAvg,
                    hallVoltageStdDev,
                    simulationMinimumHallVoltageSnr,
                    hallCoefficientAvg,
                    sheetHallCoefficientAvg,
                    hallCoefficientStdDev,
                    sheetHallCoefficientStdDev,
                    CarrierType.N,
                    0,
                    maxSamples,
                    carrierConcentrationAvg,
                    sheetCarrierConcentrationAvg,
                    carrierConcentrationStdDev,
                    sheetCarrierConcentrationStdDev,
                    mobilityAvg,
                    mobilityStdDev,
                    samples.Any(s => s.InCompliance),
                    samples.Any(s => s.VoltageOverload),
                    samples.Any(s => s.CurrentOverload),
                    false,
                    startTime,
                    endTime,
                    (endTime - startTime).TotalSeconds,
                    samples
                );

                var resultJson = JsonSerializer<FastHallMeasurementResult>.SaveToString(result, SpecialConverters);
                // The delay follows serialization. Cancelling during it discards the finished JSON
                // and returns an empty string.
                new ManualResetEventSlim().Wait(delayTime, cancellationToken);

                return resultJson;
            }
            catch (OperationCanceledException)
            {
                return string.Empty;
            }
            catch (Exception exc)
            {
                throw new Exception("An error occurred while simulating: " + nameof(MeasureFastHallJson) + "().", exc);
            }
            finally
            {
                IsFastHallMeasurementRunning = false;
            }
        }

        /// <summary>
        /// Starts a FastHall measurement.
        /// </summary>
        /// <param name="setup">Measurement setup like in Sigma2.</param>
        /// <param name="delayMilliseconds">Optional duration for the simulated measurement.</param>
        public void StartMeasureFastHall(FastHallMeasurementSetup setup, int delayMilliseconds = 937)
        {
            // Only the setup and the finish time are recorded. GetFastHallMeasurementResultsJson
            // simulates when it is called.
            activeFastHallMeasurementSetup = new FastHallMeasurementSetup(setup);
            activeMeasurementFinishTime = DateTime.Now + TimeSpan.FromMilliseconds(delayMilliseconds);
        }

        /// <summary>
        /// Fetches results of a FastHall™ measurement
        /// </summary>
        /// <returns>Measurement result (JSON)</returns>
        /// <exception cref="ScpiErrorException">No measurement in progress</exception>
        /// <remarks>Blocking method. Waits till the measurement is complete.</remarks>
        public string GetFastHallMeasurementResultsJson()
        {
            if (activeFastHallMeasurementSetup == null)
            {
                throw new ScpiErrorException(new List<string>(), "No FastHall™ measurement in progress", "Simulator");
            }
            // The stored setup is simulated again with no delay. If it links to earlier results,
            // the contact check and resistivity are simulated again too.
            return MeasureFastHallJson(activeFastHallMeasurementSetup, CancellationToken.None, 0);
        }

        /// <summary>
        /// Simulates a DC Hall measurement.
        /// </summary>
        /// <param name="setup">The measurement setup document.</param>
        /// <param name="token">An optional cancellation token which also serves as a way to interrupt the measurement.</param>
        /// <param name="delayTime">Optional duration for the simulated measurement.</param>
        public void MeasureDcHall(DcHallMeasurementSetup setup, CancellationToken token, int delayTime)
        {
            // Waiting is cleared at the start, so a new first pass drops any earlier request to
            // wait for the second field.
            IsDcHallMeasurementRunning = true;
            IsDcHallMeasurementWaiting = false;

            try
            {
                // This copy becomes the active DC Hall setup even if the pass is later cancelled
                // or produces no samples.
                activeDcHallMeasurementSetup = new DcHallMeasurementSetup(setup);
                // The finish time is set before the blocking wait, so MeasurementRunning is true
                // while the wait lasts.
                activeMeasurementFinishTime = DateTime.Now + TimeSpan.FromMilliseconds(delayTime);
                // The delay blocks the calling thread; cancelling the token cuts it short.
                new ManualResetEventSlim().Wait(delayTime, token);
                // One excitation scatter of up to ±1% is shared by every first-pass sample. It is
                // not stored, so the continue pass cannot reuse it.
                double simExcitation = setup.ExcitationValue * ((1.0 + ((-0.5 + random.NextDouble()) / 50.0)));
                // The capacity comes straight from the integer sample count. A negative count
                // makes the List constructor throw, and the catch wraps that error.
                var dcHallResultSamples = new List<DcHallResultSample>(setup.MaxNumberOfSamples);
                var hallVoltagesInVolts = new List<double>(setup.MaxNumberOfSamples);
                var voltageNegativesInVolts = new List<double>(setup.MaxNumberOfSamples);
                var currentsPositive = new List<double>(setup.MaxNumberOfSamples);
                var currentsNegative = new List<double>(setup.MaxNumberOfSamples);
                var hallCoefficientPositives = new List<double>(setup.MaxNumberOfSamples);
                var hallCoefficientNegatives = new List<double>(setup.MaxNumberOfSamples);
                var mobilities = new List<double>(setup.MaxNumberOfSamples);
                // Each iteration simulates geometries C and D for the first field. The same two
                // raw-data sets also fill the second-field slots of the result sample until the
                // continue pass replaces them.
                for (var sampleIndex = 0; sampleIndex < setup.MaxNumberOfSamples; sampleIndex++)
                {
                    var positiveFieldGeometryCData = BuildDcHallRawData(setup.ExcitationType, simExcitation, setup.ExcitationValue);
                    var positiveFieldGeometryDData = BuildDcHallRawData(setup.ExcitationType, simExcitation, setup.ExcitationValue);
                    // These lists are never cleared inside the loop, so their entries accumulate
                    // across samples.
                    hallVoltagesInVolts.Add(positiveFieldGeometryCData.PositiveExcitation.VoltageInVolts);
                    hallVoltagesInVolts.Add(positiveFieldGeometryDData.PositiveExcitation.VoltageInVolts);
                    voltageNegativesInVolts.Add(positiveFieldGeometryCData.NegativeExcitation.VoltageInVolts);
                    voltageNegativesInVolts.Add(positiveFieldGeometryDData.NegativeExcitation.VoltageInVolts);
                    currentsPositive.Add(positiveFieldGeometryCData.PositiveExcitation.CurrentInAmps);
                    currentsPositive.Add(positiveFieldGeometryDData.PositiveExcitation.CurrentInAmps);
                    currentsNegative.Add(positiveFieldGeometryCData.NegativeExcitation.CurrentInAmps);
                    currentsNegative.Add(positiveFieldGeometryDData.NegativeExcitation.CurrentInAmps);
                    // Because the lists accumulate, this is a running mean over every sample so
                    // far: at index k it averages 4(k+1) voltages. The last sample's value is
                    // therefore the mean of the whole pass.
                    var avgHallVoltage = (hallVoltagesInVolts.Sum() + voltageNegativesInVolts.Sum()) / (hallVoltagesInVolts.Count + voltageNegativesInVolts.Count);
                    // The signed sums are taken before Abs. When every current in a list has the
                    // same sign, as the excitation models give for ordinary setpoints, this equals
                    // the mean magnitude.
                    var currentAvg = (Math.Abs(currentsPositive.Sum()) + Math.Abs(currentsNegative.Sum()))
                                     / (currentsPositive.Count + currentsNegative.Count);
                    // The per-geometry values use only the current sample: the mean of its two
                    // excitation voltages and the mean of its two current magnitudes.
                    var avgHallVoltageC = (positiveFieldGeometryCData.PositiveExcitation.VoltageInVolts + positiveFieldGeometryCData.NegativeExcitation.VoltageInVolts) / 2;
                    var currentAvgC = (Math.Abs(positiveFieldGeometryCData.PositiveExcitation.CurrentInAmps)
                                       + Math.Abs(positiveFieldGeometryCData.NegativeExcitation.CurrentInAmps)) / 2.0;
                    var avgHallVoltageD = (positiveFieldGeometryDData.PositiveExcitation.VoltageInVolts + positiveFieldGeometryDData.NegativeExcitation.VoltageInVolts) / 2;
                    var currentAvgD = (Math.Abs(positiveFieldGeometryDData.PositiveExcitation.CurrentInAmps)
                                       + Math.Abs(positiveFieldGeometryDData.NegativeExcitation.CurrentInAmps)) / 2.0;
                    // Besides the CarrierType.N values, the sample holds the geometry C and D
                    // data. The later arguments repeat the same two raw-data sets in place of
                    // second-field data.
                    var dcHallResultSample = new DcHallResultSample(
                        new DcHallSample(avgHallVoltage,
                            avgHallVoltageC,
                            avgHallVoltageD,
                            currentAvg,
                            currentAvgC,
                            currentAvgD,
                            CarrierType.N,
                            positiveFieldGeometryCData,
                            positiveFieldGeometryDData,
                            false, false, false, CarrierType.N, CarrierType.N),
                        positiveFieldGeometryCData,
                        positiveFieldGeometryDData,
                        positiveFieldGeometryCData,
                        positiveFieldGeometryDData);
                    dcHallResultSamples.Add(dcHallResultSample);
                    // Hall coefficients are drawn independently of the voltages above, one list
                    // for geometry C and one for geometry D, each within ±0.5% of the base.
                    hallCoefficientPositives.Add(SheetHallCoefficientBase * (1.0 + ((-0.5 + random.NextDouble()) / 100.0)));
                    hallCoefficientNegatives.Add(SheetHallCoefficientBase * (1.0 + ((-0.5 + random.NextDouble()) / 100.0)));
                    // Mobility is simulated only when the setup's resistivity is a nonzero number.
                    // Otherwise NaN is stored, which turns the mobility average and deviation into
                    // NaN.
                    if ((setup.Resistivity != null) && setup.Resistivity.HasValue && !MathHelper.AreEqual(0.0, setup.Resistivity.Value))
                    {
                        mobilities.Add(MobilityBase * (1.0 + ((-0.5 + random.NextDouble()) / 100.0)));
                    }
                    else
                    {
                        mobilities.Add(double.NaN);
                    }
                }

                // With zero samples the method returns here, with no measurement running and no
                // earlier stored result left to be fetched.
                if (dcHallResultSamples.Count == 0)
                {
                    IsDcHallMeasurementRunning = false;
                    dcHallMeasurementResult = null;
                    return;
                }
                // The mean Hall voltage here averages the running means computed inside the loop.
                var hallVoltage = dcHallResultSamples.Average(s => s.HallVoltageInVolts);
                var hallVoltageStdDev = Statistics.StandardDeviation(dcHallResultSamples.Select(s => s.HallVoltageInVolts));
                var currentAverage = dcHallResultSamples.Average(s => s.CurrentAverageInAmps);
                var geometryCHallVoltageAverage = dcHallResultSamples.Average(s => s.GeometryCHallVoltageInVolts);
                var geometryCHallVoltageStdDev = Statistics.StandardDeviation(dcHallResultSamples.Select(s => s.GeometryCHallVoltageInVolts));
                var geometryCCurrentAverage = dcHallResultSamples.Average(s => s.GeometryCCurrentAverageInAmps);
                // Geometry C uses the first coefficient list and geometry D the second, matching
                // the lists passed to the geometry results below.
                var geometryCHallCoefficientAverage = hallCoefficientPositives.Average();
                var geometryCHallCoefficientStdDev = Statistics.StandardDeviation(hallCoefficientPositives);
                var geometryDHallVoltageAverage = dcHallResultSamples.Average(s => s.GeometryDHallVoltageInVolts);
                var geometryDHallVoltageStdDev = Statistics.StandardDeviation(dcHallResultSamples.Select(s => s.GeometryDHallVoltageInVolts));
                var geometryDCurrentAverage = dcHallResultSamples.Average(s => s.GeometryDCurrentAverageInAmps);
                var geometryDHallCoefficientAverage = hallCoefficientNegatives.Average();
                var geometryDHallCoefficientStdDev = Statistics.StandardDeviation(hallCoefficientNegatives);
                // The overall Hall coefficient pools both geometries, so its mean and deviation
                // cover twice as many values as there are samples.
                var list = new List<double>();
                list.AddRange(hallCoefficientPositives);
                list.AddRange(hallCoefficientNegatives);
                var hallCoefficientAverage = list.Average();
                var hallCoefficientStdDev = Statistics.StandardDeviation(list);
                var mobilityAverage = mobilities.Average();
                var mobilityStdDev = Statistics.StandardDeviation(mobilities);
                // The first pass has no second-field summary yet, so null is passed in its place.
                var geometryCDcHallGeometryResults = BuildDcHallGeometryResult(BuildDcHallGeometryCPositiveFieldResultsSummary(dcHallResultSamples),
                    null,
                    hallCoefficientPositives,
                    geometryCHallVoltageAverage,
                    geometryCHallVoltageStdDev,
                    geometryCCurrentAverage,
                    geometryCHallCoefficientAverage,
                    geometryCHallCoefficientStdDev);
                var geometryDDcHallGeometryResults = BuildDcHallGeometryResult(BuildDcHallGeometryDPositiveFieldResultsSummary(dcHallResultSamples),
                    null,
                    hallCoefficientNegatives,
                    geometryDHallVoltageAverage,
                    geometryDHallVoltageStdDev,
                    geometryDCurrentAverage,
                    geometryDHallCoefficientAverage,
                    geometryDHallCoefficientStdDev);
                // The excitation auto-range flags follow the same rule as the other methods: a
                // null range counts as auto.
                var simSetup = new DcHallMeasurementSetup(setup)
                {
                    ExcitationAutoRange = setup.ExcitationRange?.Equals(SpecialDouble.Auto) ?? true,
                    ExcitationMeasurementAutoRange = setup.ExcitationMeasurementRange?.Equals(SpecialDouble.Auto) ?? true,
                };
                // Resolved case by case: Auto sets autorange on with 0.0001; a number is kept with
                // autorange off; any other special value gives 0.0001 with autorange off; null
                // also gives 0.0001 with autorange off.
                if (setup.MeasurementRange != null)
                {
                    if (setup.MeasurementRange.Equals(SpecialDouble.Auto))
                    {
                        simSetup.MeasurementAutoRange = true;
                        simSetup.MeasurementRange = SpecialDouble.Create(0.0001);
                    }
                    else
                    {
                        simSetup.MeasurementAutoRange = false;
                        simSetup.MeasurementRange = SpecialDouble.Create(setup.MeasurementRange.HasValue ? setup.MeasurementRange.Value : 0.0001);
                    }
                }
                else
                {
                    simSetup.MeasurementAutoRange = false;
                    simSetup.MeasurementRange = SpecialDouble.Create(0.0001);
                }
                var startTime = DateTime.Now;
                var endTime = startTime.AddMilliseconds(1123);
                // The SNR is random between 10 and 910 and is not derived from the samples.
                var dcHallSnr = 10.0 + random.NextDouble() * 900.0;
                // The stored result uses the adjusted copy simSetup, so both the continue pass and
                // GetDcHallMeasurementResultsJson see the resolved ranges. The blanking time is
                // not resolved in this pass.
                dcHallMeasurementResult = new DcHallMeasurementResult(simSetup,
                    dcHallResultSamples.Count,
                    dcHallSnr,
                    hallVoltage,
                    hallVoltageStdDev,
                    currentAverage,
                    mobilityAverage,
                    mobilityStdDev,
                    0.0,
                    SheetCarrierConcentration,
                    0.0,
                    0.0,
                    0.0,
                    hallCoefficientAverage,
                    0.0,
                    hallCoefficientStdDev,
                    CarrierType.N,
                    0,
                    setup.MaxNumberOfSamples,
                    geometryCDcHallGeometryResults,
                    geometryDDcHallGeometryResults,
                    dcHallResultSamples.Any(s => s.InCompliance),
                    dcHallResultSamples.Any(s => s.VoltageOverload),
                    dcHallResultSamples.Any(s => s.CurrentOverload),
                    startTime,
                    endTime,
                    (endTime - startTime).TotalSeconds,
                    dcHallResultSamples);
                // Excitation ranges that are still non-numeric while autorange is off become 0.1
                // on the stored result's setup.
                if (!dcHallMeasurementResult.Setup.ExcitationMeasurementAutoRange && !dcHallMeasurementResult.Setup.ExcitationMeasurementRange.HasValue)
                {
                    dcHallMeasurementResult.Setup.ExcitationMeasurementRange = SpecialDouble.Create(0.1);
                }
                if (!dcHallMeasurementResult.Setup.ExcitationAutoRange && !dcHallMeasurementResult.Setup.ExcitationRange.HasValue)
                {
                    dcHallMeasurementResult.Setup.ExcitationRange = SpecialDouble.Create(0.1);
                }
                // Set last, so waiting turns true only after a first pass that succeeds with field
                // reversal. The running flag stays true after success until
                // MeasureDcHallContinueJson finishes or a failure clears it.
                IsDcHallMeasurementWaiting = setup.WithFieldReversal;
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
            catch (Exception exc)
            {
                // Cleared before the rethrow. After a cancellation, handled by the empty catch
                // above, the running flag stays set and any previously stored result remains.
                IsDcHallMeasurementRunning = false;
                throw new Exception("An error occurred while simulating: " + nameof(MeasureDcHall) + "().", exc);
            }
        }

        /// <summary>
        /// Continues to simulate the rest of the DC Hall measurement and returns the JSON results.
        /// </summary>
        /// <param name="token">An optional cancellation token which also serves as a way to interrupt the measurement.</param>
        /// <param name="delayTime">Optional duration for the simulated measurement.</param>
        /// <returns>The JSON results of the measurement, or an empty string if the measurement did not complete successfully.</returns>
        public string MeasureDcHallContinueJson(CancellationToken token, int delayTime)
        {
            // Cleared first, so the waiting flag is false whichever way this method exits.
            IsDcHallMeasurementWaiting = false;
            try
            {
                // Without a stored first pass, because none ran or one produced no samples, there
                // is nothing to continue. The finally block still clears the running flag.
                if (dcHallMeasurementResult == null)
                {
                    return string.Empty;
                }
                // The setup is the one stored on the first-pass result, with its ranges already
                // resolved.
                var setup = dcHallMeasurementResult.Setup;
                // Every second-field reading is driven by the excitation setpoint recorded on the
                // first stored sample's geometry C positive excitation. The first pass's scattered
                // simExcitation is not available here.
                var simExcitation = dcHallMeasurementResult.DcHallSamples[0].PositiveFieldGeometryCData.PositiveExcitation.ExcitationSetpoint;
                var dcHallResultSamples = new List<DcHallResultSample>(setup.MaxNumberOfSamples);
                var hallVoltagesInVolts = new List<double>(setup.MaxNumberOfSamples);
                var voltageNegativesInVolts = new List<double>(setup.MaxNumberOfSamples);
                var currentsPositive = new List<double>(setup.MaxNumberOfSamples);
                var currentsNegative = new List<double>(setup.MaxNumberOfSamples);
                var hallCoefficientPositives = new List<double>(setup.MaxNumberOfSamples);
                var hallCoefficientNegatives = new List<double>(setup.MaxNumberOfSamples);
                var mobilities = new List<double>(setup.MaxNumberOfSamples);
                // The stored samples are indexed by position, up to the stored setup's sample
                // count.
                for (var sampleIndex = 0; sampleIndex < setup.MaxNumberOfSamples; sampleIndex++)
                {
                    // The first-field data are reused from the stored pass; only the second-field
                    // data below get fresh noise.
                    var positiveFieldGeometryCData = dcHallMeasurementResult.DcHallSamples[sampleIndex].PositiveFieldGeometryCData;
                    var positiveFieldGeometryDData = dcHallMeasurementResult.DcHallSamples[sampleIndex].PositiveFieldGeometryDData;
                    var negativeFieldGeometryCData = BuildDcHallRawData(setup.ExcitationType, simExcitation, setup.ExcitationValue);
                    var negativeFieldGeometryDData = BuildDcHallRawData(setup.ExcitationType, simExcitation, setup.ExcitationValue);
                    // Each list grows by four entries per sample, two per field. The running mean
                    // below therefore divides by 8(k+1) at index k.
                    hallVoltagesInVolts.Add(positiveFieldGeometryCData.PositiveExcitation.VoltageInVolts);
                    hallVoltagesInVolts.Add(negativeFieldGeometryCData.PositiveExcitation.VoltageInVolts);
                    hallVoltagesInVolts.Add(positiveFieldGeometryDData.PositiveExcitation.VoltageInVolts);
                    hallVoltagesInVolts.Add(negativeFieldGeometryDData.PositiveExcitation.VoltageInVolts);
                    voltageNegativesInVolts.Add(positiveFieldGeometryCData.NegativeExcitation.VoltageInVolts);
                    voltageNegativesInVolts.Add(negativeFieldGeometryCData.NegativeExcitation.VoltageInVolts);
                    voltageNegativesInVolts.Add(positiveFieldGeometryDData.NegativeExcitation.VoltageInVolts);
                    voltageNegativesInVolts.Add(negativeFieldGeometryDData.NegativeExcitation.VoltageInVolts);
                    currentsPositive.Add(positiveFieldGeometryCData.PositiveExcitation.CurrentInAmps);
                    currentsPositive.Add(negativeFieldGeometryCData.PositiveExcitation.CurrentInAmps);
                    currentsPositive.Add(positiveFieldGeometryDData.PositiveExcitation.CurrentInAmps);
                    currentsPositive.Add(negativeFieldGeometryDData.PositiveExcitation.CurrentInAmps);
                    currentsNegative.Add(positiveFieldGeometryCData.NegativeExcitation.CurrentInAmps);
                    currentsNegative.Add(negativeFieldGeometryCData.NegativeExcitation.CurrentInAmps);
                    currentsNegative.Add(positiveFieldGeometryDData.NegativeExcitation.CurrentInAmps);
                    currentsNegative.Add(negativeFieldGeometryDData.NegativeExcitation.CurrentInAmps);
                    var avgHallVoltage = (hallVoltagesInVolts.Sum() + voltageNegativesInVolts.Sum()) / (hallVoltagesInVolts.Count + voltageNegativesInVolts.Count);
                    var currentAvg = (Math.Abs(currentsPositive.Sum()) + Math.Abs(currentsNegative.Sum()))
                                     / (currentsPositive.Count + currentsNegative.Count);
                    // The per-geometry averages now combine both fields: four voltages and four
                    // current magnitudes for each geometry.
                    var avgHallVoltageC = (positiveFieldGeometryCData.PositiveExcitation.VoltageInVolts + negativeFieldGeometryCData.PositiveExcitation.VoltageInVolts +
                                          positiveFieldGeometryCData.NegativeExcitation.VoltageInVolts + negativeFieldGeometryCData.NegativeExcitation.VoltageInVolts) / 4;
                    var currentAvgC = (Math.Abs(positiveFieldGeometryCData.PositiveExcitation.CurrentInAmps) + Math.Abs(negativeFieldGeometryCData.PositiveExcitation.CurrentInAmps)
                                     + Math.Abs(positiveFieldGeometryCData.NegativeExcitation.CurrentInAmps) + Math.Abs(negativeFieldGeometryCData.NegativeExcitation.CurrentInAmps)) / 4.0;
                    var avgHallVoltageD = (positiveFieldGeometryDData.PositiveExcitation.VoltageInVolts + negativeFieldGeometryDData.PositiveExcitation.VoltageInVolts +
                                          positiveFieldGeometryDData.NegativeExcitation.VoltageInVolts + negativeFieldGeometryDData.NegativeExcitation.VoltageInVolts) / 4;
                    var currentAvgD = (Math.Abs(positiveFieldGeometryDData.PositiveExcitation.CurrentInAmps) + Math.Abs(negativeFieldGeometryDData.PositiveExcitation.CurrentInAmps)
                                     + Math.Abs(positiveFieldGeometryDData.NegativeExcitation.CurrentInAmps) + Math.Abs(negativeFieldGeometryDData.NegativeExcitation.CurrentInAmps)) / 4.0;
                    // for convenience, we'll assume that the averages from the driver will be positive
                    var dcHallResultSample = new DcHallResultSample(
                        new DcHallSample(avgHallVoltage,
                            avgHallVoltageC,
                            avgHallVoltageD,
                            currentAvg,
                            currentAvgC,
                            currentAvgD,
                            CarrierType.N,
                            negativeFieldGeometryCData,
                            negativeFieldGeometryDData,
                            false, false, false, CarrierType.N, CarrierType.N),
                        positiveFieldGeometryCData,
                        positiveFieldGeometryDData,
                        negativeFieldGeometryCData,
                        negativeFieldGeometryDData);
                    // Hall coefficients and mobilities are drawn again and are not carried over
                    // from the first pass.
                    dcHallResultSamples.Add(dcHallResultSample);
                    hallCoefficientPositives.Add(SheetHallCoefficientBase * (1.0 + ((-0.5 + random.NextDouble()) / 100.0)));
                    hallCoefficientNegatives.Add(SheetHallCoefficientBase * (1.0 + ((-0.5 + random.NextDouble()) / 100.0)));
                    if ((setup.Resistivity != null) && setup.Resistivity.HasValue && !MathHelper.AreEqual(0.0, setup.Resistivity.Value))
                    {
                        mobilities.Add(MobilityBase * (1.0 + ((-0.5 + random.NextDouble()) / 100.0)));
                    }
                    else
                    {
                        mobilities.Add(double.NaN);
                    }
                }

                // The aggregation matches the first pass, now over samples that hold both fields.
                var hallVoltage = dcHallResultSamples.Average(s => s.HallVoltageInVolts);
                var hallVoltageStdDev = Statistics.StandardDeviation(dcHallResultSamples.Select(s => s.HallVoltageInVolts));
                var currentAverage = dcHallResultSamples.Average(s => s.CurrentAverageInAmps);
                var geometryCHallVoltageAverage = dcHallResultSamples.Average(s => s.GeometryCHallVoltageInVolts);
                var geometryCHallVoltageStdDev = Statistics.StandardDeviation(dcHallResultSamples.Select(s => s.GeometryCHallVoltageInVolts));
                var geometryCCurrentAverage = dcHallResultSamples.Average(s => s.GeometryCCurrentAverageInAmps);
                var geometryCHallCoefficientAverage = hallCoefficientPositives.Average();
                var geometryCHallCoefficientStdDev = Statistics.StandardDeviation(hallCoefficientPositives);
                var geometryDHallVoltageAverage = dcHallResultSamples.Average(s => s.GeometryDHallVoltageInVolts);
                var geometryDHallVoltageStdDev = Statistics.StandardDeviation(dcHallResultSamples.Select(s => s.GeometryDHallVoltageInVolts));
                var geometryDCurrentAverage = dcHallResultSamples.Average(s => s.GeometryDCurrentAverageInAmps);
                var geometryDHallCoefficientAverage = hallCoefficientNegatives.Average();
                var geometryDHallCoefficientStdDev = Statistics.StandardDeviation(hallCoefficientNegatives);
                var list = new List<double>();
                list.AddRange(hallCoefficientPositives);
                list.AddRange(hallCoefficientNegatives);
                var hallCoefficientAverage = list.Average();
                var hallCoefficientStdDev = Statistics.StandardDeviation(list);
                var mobilityAverage = mobilities.Average();
                var mobilityStdDev = Statistics.StandardDeviation(mobilities);

                // Both field summaries now exist, so the geometry results receive a second-field
                // summary instead of null.
                var geometryCDcHallGeometryResults = BuildDcHallGeometryResult(BuildDcHallGeometryCPositiveFieldResultsSummary(dcHallResultSamples),
                    BuildDcHallGeometryCNegativeFieldResultsSummary(dcHallResultSamples),
                    hallCoefficientPositives,
                    geometryCHallVoltageAverage,
                    geometryCHallVoltageStdDev,
                    geometryCCurrentAverage,
                    geometryCHallCoefficientAverage,
                    geometryCHallCoefficientStdDev);
                var geometryDDcHallGeometryResults = BuildDcHallGeometryResult(BuildDcHallGeometryDPositiveFieldResultsSummary(dcHallResultSamples),
                    BuildDcHallGeometryDNegativeFieldResultsSummary(dcHallResultSamples),
                    hallCoefficientNegatives,
                    geometryDHallVoltageAverage,
                    geometryDHallVoltageStdDev,
                    geometryDCurrentAverage,
                    geometryDHallCoefficientAverage,
                    geometryDHallCoefficientStdDev);
                var startTime = DateTime.Now;
                // A fixed synthetic duration of 3456 ms for the combined measurement.
                var endTime = startTime.AddMilliseconds(3456);
                var dcHallSnr = 10.0 + random.NextDouble() * 900.0;
                // Replacing the stored result means a second continue call would treat these
                // combined samples as its first-field data.
                dcHallMeasurementResult = new DcHallMeasurementResult(setup,
                    dcHallResultSamples.Count,
                    dcHallSnr,
                    hallVoltage,
                    hallVoltageStdDev,
                    currentAverage,
                    mobilityAverage,
                    mobilityStdDev,
                    0.0,
                    SheetCarrierConcentration,
                    0.0,
                    0.0,
                    0.0,
                    hallCoefficientAverage,
                    0.0,
                    hallCoefficientStdDev,
                    CarrierType.N,
                    0,
                    setup.MaxNumberOfSamples,
                    geometryCDcHallGeometryResults,
                    geometryDDcHallGeometryResults,
                    dcHallResultSamples.Any(s => s.InCompliance),
                    dcHallResultSamples.Any(s => s.VoltageOverload),
                    dcHallResultSamples.Any(s => s.CurrentOverload),
                    startTime,
                    endTime,
                    (endTime - startTime).TotalSeconds,
                    dcHallResultSamples);
                // The blanking time is resolved to seconds only in this pass, just before
                // serialization.
                dcHallMeasurementResult.Setup.BlankingTimeInSeconds = SpecialDouble.Create(GetBlankingTimeInSeconds(setup.BlankingTimeInSeconds));
                var resultJson = JsonSerializer<DcHallMeasurementResult>.SaveToString(dcHallMeasurementResult, SpecialConverters);

                // Cleared here and again in finally, which also covers the early and failing
                // exits.
                IsDcHallMeasurementRunning = false;
                return resultJson;
            }
            catch (OperationCanceledException)
            {
                return string.Empty;
            }
            catch (Exception exc)
            {
                throw new Exception("An error occurred while simulating: " + nameof(MeasureDcHallContinueJson) + "().", exc);
            }
            finally
            {
                IsDcHallMeasurementRunning = false;
            }
        }

        /// <summary>
        /// Starts a DC Hall measurement.
        /// </summary>
        /// <param name="setup">Measurement setup like in Sigma2.</param>
        /// <param name="delayMilliseconds">Optional duration for the simulated measurement.</param>
        public void StartMeasureDcHall(DcHallMeasurementSetup setup, int delayMilliseconds = 937)
        {
            // Sets the running flag, stores a copy and a finish time, then runs the first pass
            // synchronously. The call blocks for delayMilliseconds (937 ms by default) and returns
            // only once the first-field result is stored or the pass fails.
            IsDcHallMeasurementRunning = true;
            activeDcHallMeasurementSetup = new DcHallMeasurementSetup(setup);
            activeMeasurementFinishTime = DateTime.Now + TimeSpan.FromMilliseconds(delayMilliseconds);
            // MeasureDcHall copies the stored setup again, stores that copy and sets the finish
            // time a second time.
            MeasureDcHall(activeDcHallMeasurementSetup, CancellationToken.None, delayMilliseconds);
        }

        /// <summary>
        /// Fetches results of a DC Hall measurement
        /// </summary>
        /// <returns>Measurement result (JSON)</returns>
        /// <exception cref="ScpiErrorException">No DC Hall measurement in progress</exception>
        public string GetDcHallMeasurementResultsJson()
        {
            // Both a setup and a stored result are required. After a zero-sample pass, the result
            // is null.
            if (activeDcHallMeasurementSetup == null || dcHallMeasurementResult == null)
            {
                throw new ScpiErrorException(new List<string>(), "No DC Hall measurement in progress", "Simulator");
            }
            // Unlike the other fetch methods, this one serializes the stored result without
            // simulating again. It returns the first-pass or the combined result, whichever was
            // stored last.
            return JsonSerializer<DcHallMeasurementResult>.SaveToString(dcHallMeasurementResult, SpecialConverters);
        }

        /// <summary>
        /// The values +1 and −1 make the int cast act as the sign multiplier in the excitation
        /// models.
        /// </summary>
        private enum FastHallPolarity
        {
            Positive = 1,
            Negative = -1,
        }

        /// <summary>
        /// Packs precomputed statistics into a geometry result. The coefficient list contributes
        /// only its count, and the carrier concentration is the fixed sheet constant.
        /// </summary>
        private static DcHallGeometryResults BuildDcHallGeometryResult(DcHallFieldResultSummary positiveFieldResultSummary,
            DcHallFieldResultSummary negativeFieldResultSummary,
            List<double> hallCoefficients,
            double averageHallVoltage,
            double hallVoltageStandardDeviation,
            double averageCurrent,
            double averageHallCoefficient,
            double hallCoefficientStandardDeviation)
        {
            return new DcHallGeometryResults(
                averageHallVoltage,
                averageCurrent,
                hallVoltageStandardDeviation,
                0.0,
                averageHallCoefficient,
                0.0,
                hallCoefficientStandardDeviation,
                0.0,
                SheetCarrierConcentration,
                0.0,
                0.0,
                positiveFieldResultSummary,
                negativeFieldResultSummary,
                CarrierType.N,
                0,
                hallCoefficients.Count,
                false, false, false);
        }

        /// <summary>
        /// Summarizes the geometry C raw data of each sample's DcHallSample. MeasureDcHall builds
        /// that DcHallSample from first-field raw data; MeasureDcHallContinueJson builds it from
        /// second-field raw data. At least one sample is needed, because Average throws on an empty
        /// list.
        /// </summary>
        private static DcHallFieldResultSummary BuildDcHallGeometryCPositiveFieldResultsSummary(IReadOnlyList<DcHallResultSample> resultSamples)
        {
            var samples = resultSamples.Select(s => s.DcHallSample).ToList();
            return new DcHallFieldResultSummary(
                 samples.Average(s => s.GeometryCRawData.PositiveExcitation.VoltageInVolts),
                 samples.Select(s => s.GeometryCRawData.PositiveExcitation.VoltageInVolts).StandardDeviation(),
                 samples.Average(s => s.GeometryCRawData.PositiveExcitation.CurrentInAmps),
                 false, false, false,
                 samples.Average(s => s.GeometryCRawData.NegativeExcitation.VoltageInVolts),
                 samples.Select(s => s.GeometryCRawData.NegativeExcitation.VoltageInVolts).StandardDeviation(),
                 samples.Average(s => s.GeometryCRawData.NegativeExcitation.CurrentInAmps),
                 false, false, false);
        }

        /// <summary>
        /// For each excitation polarity, reports the mean voltage, the voltage standard deviation
        /// and the mean current of every DcHallSample's geometry C raw data. Only the continue pass
        /// calls it.
        /// </summary>
        private static DcHallFieldResultSummary BuildDcHallGeometryCNegativeFieldResultsSummary(IReadOnlyList<DcHallResultSample> resultSamples)
        {
            var samples = resultSamples.Select(s => s.DcHallSample).ToList();
            return new DcHallFieldResultSummary(
                 samples.Average(s => s.GeometryCRawData.PositiveExcitation.VoltageInVolts),
                 samples.Select(s => s.GeometryCRawData.PositiveExcitation.VoltageInVolts).StandardDeviation(),
                 samples.Average(s => s.GeometryCRawData.PositiveExcitation.CurrentInAmps),
                 false, false, false,
                 samples.Average(s => s.GeometryCRawData.NegativeExcitation.VoltageInVolts),
                 samples.Select(s => s.GeometryCRawData.NegativeExcitation.VoltageInVolts).StandardDeviation(),
                 samples.Average(s => s.GeometryCRawData.NegativeExcitation.CurrentInAmps),
                 false, false, false);
        }

        /// <summary>
        /// The geometry D counterpart of the geometry C summary, reading GeometryDRawData from each
        /// DcHallSample.
        /// </summary>
        private static DcHallFieldResultSummary BuildDcHallGeometryDPositiveFieldResultsSummary(IReadOnlyList<DcHallResultSample> resultSamples)
        {
            var samples = resultSamples.Select(s => s.DcHallSample).ToList();
            return new DcHallFieldResultSummary(
                 samples.Average(s => s.GeometryDRawData.PositiveExcitation.VoltageInVolts),
                 samples.Select(s => s.GeometryDRawData.PositiveExcitation.VoltageInVolts).StandardDeviation(),
                 samples.Average(s => s.GeometryDRawData.PositiveExcitation.CurrentInAmps),
                 false, false, false,
                 samples.Average(s => s.GeometryDRawData.NegativeExcitation.VoltageInVolts),
                 samples.Select(s => s.GeometryDRawData.NegativeExcitation.VoltageInVolts).StandardDeviation(),
                 samples.Average(s => s.GeometryDRawData.NegativeExcitation.CurrentInAmps),
                 false, false, false);
        }

        /// <summary>
        /// Reads GeometryDRawData and returns the mean voltage, the voltage deviation and the mean
        /// current for each excitation polarity. Only the continue pass calls it.
        /// </summary>
        private static DcHallFieldResultSummary BuildDcHallGeometryDNegativeFieldResultsSummary(IReadOnlyList<DcHallResultSample> resultSamples)
        {
            var samples = resultSamples.Select(s => s.DcHallSample).ToList();
            return new DcHallFieldResultSummary(
                 samples.Average(s => s.GeometryDRawData.PositiveExcitation.VoltageInVolts),
                 samples.Select(s => s.GeometryDRawData.PositiveExcitation.VoltageInVolts).StandardDeviation(),
                 samples.Average(s => s.GeometryDRawData.PositiveExcitation.CurrentInAmps),
                 false, false, false,
                 samples.Average(s => s.GeometryDRawData.NegativeExcitation.VoltageInVolts),
                 samples.Select(s => s.GeometryDRawData.NegativeExcitation.VoltageInVolts).StandardDeviation(),
                 samples.Average(s => s.GeometryDRawData.NegativeExcitation.CurrentInAmps),
                 false, false, false);
        }

        /// <summary>
        /// Resolves a point count: a number is returned as is, Default, Min and None give 11, Max
        /// gives 100, Ignore gives 2, and any other special value throws.
        /// </summary>
        private static int GetNumberOfPoints(SpecialInteger numberOfPoints)
        {
            if (numberOfPoints.HasValue)
            {
                return numberOfPoints.Value;
            }

            switch (numberOfPoints.SpecialValue)
            {
                case SpecialValues.Default:
                case SpecialValues.Min:
                case SpecialValues.None:
                    return 11;
                case SpecialValues.Max:
                    return 100;
                case SpecialValues.Ignore:
                    return 2;
                default:
                    throw new InvalidOperationException("Unexpected enum value");
            }
        }

        /// <summary>
        /// Resolves a blanking time in seconds. Null behaves like Default.
        /// </summary>
        private static double GetBlankingTimeInSeconds(SpecialDouble blankingTime)
        {
            if (blankingTime == null)
            {
                return 0.002;
            }
            if (blankingTime.HasValue)
            {
                return blankingTime.Value;
            }

            switch (blankingTime.SpecialValue)
            {
                case SpecialValues.Default:
                case SpecialValues.Min:
                case SpecialValues.None:
                    return 0.002;
                case SpecialValues.Max:
                    return 2.0;
                case SpecialValues.Ignore:
                    return 0.0005;
                default:
                    throw new InvalidOperationException("Unexpected enum value");
            }
        }

        /// <summary>
        /// Resolves a thickness. Max gives 0.01 m, and null, Default, Min and Ignore give 0, which
        /// callers treat as no thickness. Any other special value, such as None, reaches the
        /// default branch and throws.
        /// </summary>
        private static double GetSampleThicknessInMeters(SpecialDouble sampleThickness)
        {
            if (sampleThickness == null)
            {
                return 0.0;
            }

            if (sampleThickness.HasValue)
            {
                return sampleThickness.Value;
            }

            switch (sampleThickness.SpecialValue)
            {
                case SpecialValues.Default:
                case SpecialValues.Min:
                case SpecialValues.Ignore:
                    return 0.0;
                case SpecialValues.Max:
                    return 0.01;
                default:
                    throw new InvalidOperationException("Unexpected enum value");
            }
        }

        /// <summary>
        /// Resolves resistivity for the mobility check. Null, Default, Min and Ignore give 0. Any
        /// other special value, such as Max or None, reaches the default branch and throws.
        /// </summary>
        private static double GetResistivityValue(SpecialDouble resistivity)
        {
            if (resistivity == null)
            {
                return 0.0;
            }

            if (resistivity.HasValue)
            {
                return resistivity.Value;
            }

            switch (resistivity.SpecialValue)
            {
                case SpecialValues.Default:
                case SpecialValues.Min:
                case SpecialValues.Ignore:
                    return 0.0;
                default:
                    throw new InvalidOperationException("Unexpected enum value");
            }
        }

        /// <summary>
        /// Returns a set of FastHall™ measurement parameters.
        /// </summary>
        /// <param name="excitation">The excitation type to use.</param>
        /// <param name="polarity">The polarity of the measurement.</param>
        /// <param name="simExcitation">The excitation to use, expressed in either amps or volts, depending on the excitation type.</param>
        /// <param name="excitationValue">The excitation value, positive or negative depending on the simulation polarity. If the excitation
        /// type is current, the units are amps; otherwise, the units are volts.</param>
        /// <returns>A new instance of the <see cref="FastHallExcitation"/> class.</returns>
        private FastHallExcitation BuildFastHallExcitation(ExcitationType excitation, FastHallPolarity polarity, double simExcitation, double excitationValue)
        {
            double current; // A
            double voltage; // V
            // The polarity multiplies both the excitation and the derived reading, so the sign
            // cancels in the derived reading.
            if (excitation == ExcitationType.Current)
            {
                // Current excitation: the current is the polarity-signed excitation with ±2.5%
                // noise.
                current = (int)polarity * simExcitation * ((1.0 + ((-0.5 + random.NextDouble()) / Noise)));
                // Since the current already carries the polarity, this voltage is
                // −R·simExcitation·noise + B for both polarities. With 0.01 A and no noise it is
                // −0.002622733 + 0.00002377 = −0.002598963 V.
                voltage = ((-1) * (int)polarity * R * current) + B;
            }
            else
            {
                // Voltage excitation: the voltage carries the polarity and ±2.5% noise.
                voltage = (int)polarity * simExcitation * ((1.0 + ((-0.5 + random.NextDouble()) / Noise)));
                // The current has the same sign for both polarities. With 0.1 V and no noise it is
                // about −0.381282 + 0.0000238 = −0.38126 A.
                current = (-1) * (int)polarity * voltage / R + B;
            }
            // The setpoint argument is the unscattered excitation value with the polarity sign, so
            // a setting of 0.01 appears as +0.01 and −0.01.
            return new FastHallExcitation(
                voltage,
                current,
                (int)polarity * excitationValue,
                false, false, false);
        }

        /// <summary>
        /// Returns a FastHall™ set of measurement parameters.
        /// </summary>
        /// <param name="excitation">The excitation type to use.</param>
        /// <param name="simExcitation">The excitation to use, expressed in either amps or volts, depending on the excitation type.</param>
        /// <param name="excitationValue">The excitation value. If the excitation type is current, the units are amps; otherwise, the units are volts.</param>
        /// <returns>A new instance of the <see cref="FastHallRawData"/> class.</returns>
        private FastHallRawData BuildFastHallRawData(ExcitationType excitation, double simExcitation, double excitationValue)
        {
            // Positive polarity is built first, then negative, and the random draws are consumed
            // in that order.
            var positive = BuildFastHallExcitation(excitation, FastHallPolarity.Positive, simExcitation, excitationValue);
            var negative = BuildFastHallExcitation(excitation, FastHallPolarity.Negative, simExcitation, excitationValue);
            return new FastHallRawData(positive, negative);
        }

        /// <summary>
        /// Simulates one contact configuration. The configuration name is passed through unchanged
        /// to the result.
        /// </summary>
        private ResistivityContactData BuildResistivityContactData(string contactConfiguration, ExcitationType excitationType, double excitationValue)
        {
            // The contact resistance and the positive excitation get independent ±2.5% scatter.
            // The negative excitation is the exact negative of the input.
            var resistance = R * (1.0 + ((-0.5 + random.NextDouble()) / Noise));
            var positiveExcitation = excitationValue * (1.0 + ((-0.5 + random.NextDouble()) / Noise));
            var negativeExcitation = -excitationValue;
            VoltageCurrent positiveReading, negativeReading;
            double measuredResistance;
            if (excitationType == ExcitationType.Current)
            {
                var positiveVoltage = resistance * positiveExcitation;
                var negativeVoltage = resistance * negativeExcitation;
                // Under current excitation the difference quotient cancels the excitation noise
                // and returns the scattered resistance, up to rounding.
                measuredResistance = (positiveVoltage - negativeVoltage) / (positiveExcitation - negativeExcitation);
                positiveReading = new VoltageCurrent(positiveVoltage, positiveExcitation, false, false, false);
                negativeReading = new VoltageCurrent(negativeVoltage, negativeExcitation, false, false, false);
            }
            else
            {
                // Under voltage excitation the currents come from the nominal R, not the scattered
                // resistance, and B cancels in the difference.
                var positiveCurrent = (positiveExcitation - B) / R;
                var negativeCurrent = (negativeExcitation - B) / R;
                // The measured resistance therefore equals R up to rounding, so in this mode the
                // sheet resistivities do not vary between samples.
                measuredResistance = (positiveExcitation - negativeExcitation) / (positiveCurrent - negativeCurrent);
                positiveReading = new VoltageCurrent(positiveExcitation, positiveCurrent, false, false, false);
                negativeReading = new VoltageCurrent(negativeExcitation, negativeCurrent, false, false, false);
            }
            return new ResistivityContactData(contactConfiguration, positiveReading, negativeReading, measuredResistance);
        }

        private string BuildVdpContactCheckJsonResults(ContactCheckMeasurementSetup setup,
            ContactCheckOptimizationMeasurementSetup optimizationSetup, ContactCheckDiagnosticResults diagnostics,
            bool inCompliance, bool voltageOverload, bool currentOverload)
        {
            // One slope, offset and R² per van der Pauw contact pair, in the order 1-2, 2-3, 3-4,
            // 4-1.
            var slopes = new double[4];
            var offsets = new double[4];
            var rSquareds = new double[4];
            for (var contactIndex = 0; contactIndex < 4; contactIndex++)
            {
                // Slopes run from 0.0022021 to 0.0026021. Under voltage excitation the reciprocal,
                // about 384 to 454, is used instead.
                slopes[contactIndex] = 0.0022021466429366443 + (random.NextDouble() / 2500.0);
                if (setup.ExcitationType == ExcitationType.Voltage)
                {
                    slopes[contactIndex] = 1.0 / slopes[contactIndex];
                }
                // Offsets run from about 1.14e-9 to 1.014e-8.
                offsets[contactIndex] = 0.0000000011439451596840910 + random.NextDouble() * 0.0000000090;
                // R² is 0.99993 ± 0.0001, between 0.99983 and 1.00003, before the clamp below.
                rSquareds[contactIndex] = 0.99993 + (random.NextDouble() - 0.5) / 5000.0;
                if (rSquareds[contactIndex] > MaxSimulatedRSquared)
                {
                    rSquareds[contactIndex] = MaxSimulatedRSquared;
                }
            }
            var results = new List<IvCurvePoint>();
            var results23 = new List<IvCurvePoint>();
            var results34 = new List<IvCurvePoint>();
            var results41 = new List<IvCurvePoint>();
            var numberOfPoints = GetNumberOfPoints(setup.NumberOfPoints);
            // Setpoints are evenly spaced from the start to the end value: −0.01 to 0.01 with 11
            // points gives a step of 0.002 and setpoints −0.01, −0.008 and so on up to 0.01.
            var step = (setup.ExcitationValueEnd - setup.ExcitationValueStart) / (numberOfPoints - 1);
            for (var pointIndex = 0; pointIndex < numberOfPoints; pointIndex++)
            {
                var setpoint = (step * pointIndex) + setup.ExcitationValueStart;
                switch (setup.ExcitationType)
                {
                    case ExcitationType.Voltage:
                        // Voltage excitation: the setpoint with ±0.05% noise feeds the line
                        // slope·x + offset, whose output also gets ±0.05% noise. The resistance is
                        // the first reading divided by the second, roughly the reciprocal of the
                        // slope.
                        var ammeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        var voltmeterReading = ((slopes[0] * ammeterReading) + offsets[0]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        var resistance = ammeterReading / voltmeterReading;
                        results.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        ammeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        voltmeterReading = ((slopes[1] * ammeterReading) + offsets[1]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results23.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        ammeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        voltmeterReading = ((slopes[2] * ammeterReading) + offsets[2]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results34.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        ammeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        voltmeterReading = ((slopes[3] * ammeterReading) + offsets[3]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results41.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        break;
                    case ExcitationType.Current:
                        // Under current excitation the noisy setpoint goes into voltmeterReading
                        // and the line yields ammeterReading. The resistance comes out close to
                        // the slope itself, for example 0.0024.
                        voltmeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        ammeterReading = ((slopes[0] * voltmeterReading) + offsets[0]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        voltmeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        ammeterReading = ((slopes[1] * voltmeterReading) + offsets[1]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results23.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        voltmeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        ammeterReading = ((slopes[2] * voltmeterReading) + offsets[2]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results34.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        voltmeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        ammeterReading = ((slopes[3] * voltmeterReading) + offsets[3]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results41.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        break;
                    default:
                        throw new ArgumentException($"Unexpected value of {nameof(setup.ExcitationType)}: {setup.ExcitationType}");
                }
            }
            // A non-numeric minimum falls back to this constant. The simulated R² never drops
            // below 0.99983, so every pair passes unless the minimum is set above that.
            var minimumRSquared = setup.MinimumRSquared.HasValue ? setup.MinimumRSquared.Value : 0.06328430118145880;
            var cp12 = new ContactPairData(new ContactPair(1, 2), offsets[0], slopes[0], rSquareds[0], rSquareds[0] >= minimumRSquared, results);
            var cp23 = new ContactPairData(new ContactPair(2, 3), offsets[1], slopes[1], rSquareds[1], rSquareds[1] >= minimumRSquared, results23);
            var cp34 = new ContactPairData(new ContactPair(3, 4), offsets[2], slopes[2], rSquareds[2], rSquareds[2] >= minimumRSquared, results34);
            var cp41 = new ContactPairData(new ContactPair(4, 1), offsets[3], slopes[3], rSquareds[3], rSquareds[3] >= minimumRSquared, results41);
            var contactPairData = new List<ContactPairData>() { cp12, cp23, cp34, cp41 };
            var startTime = DateTime.Now;
            var endTime = startTime.AddMilliseconds(1234);
            // The auto-range flags come from the caller's ranges, before the fallbacks below
            // replace non-numeric values. The optimization setup and diagnostics pass through
            // unchanged; both are null for a plain contact check.
            var simMeasurementResult = new ContactCheckMeasurementResult(new ContactCheckMeasurementSetup(setup)
            {
                ExcitationAutoRange = setup.ExcitationRange.Equals(SpecialDouble.Auto),
                MeasurementAutoRange = setup.MeasurementRange.Equals(SpecialDouble.Auto)
            },
                optimizationSetup,
                diagnostics,
                contactPairData,
                contactPairData.Any(c => c.InCompliance),
                contactPairData.Any(c => c.VoltageOverload),
                contactPairData.Any(c => c.CurrentOverload),
                startTime,
                endTime,
                (endTime - startTime).TotalSeconds);
            // The blanking time is resolved as elsewhere. Non-numeric excitation and measurement
            // ranges then become 0.1 and 0.5.
            simMeasurementResult.Setup.BlankingTimeInSeconds = SpecialDouble.Create(GetBlankingTimeInSeconds(setup.BlankingTimeInSeconds));
            if (!simMeasurementResult.Setup.ExcitationRange.HasValue)
            {
                simMeasurementResult.Setup.ExcitationRange = SpecialDouble.Create(0.1);
            }
            if (!simMeasurementResult.Setup.MeasurementRange.HasValue)
            {
                simMeasurementResult.Setup.MeasurementRange = SpecialDouble.Create(0.5);
            }
            return JsonSerializer<ContactCheckMeasurementResult>.SaveToString(simMeasurementResult, SpecialConverters);
        }

        private string BuildHallBarContactCheckJsonResults(ContactCheckMeasurementSetup setup,
            bool inCompliance, bool voltageOverload, bool currentOverload)
        {
            // Hall-bar variant: six pairs instead of four, using the same noise model and the same
            // value ranges as the van der Pauw builder.
            var numberOfPoints = GetNumberOfPoints(setup.NumberOfPoints);
            var slopes = new double[6];
            var offsets = new double[6];
            var rSquareds = new double[6];
            for (var contactIndex = 0; contactIndex < 6; contactIndex++)
            {
                slopes[contactIndex] = 0.0022021466429366443 + (random.NextDouble() / 2500.0);
                if (setup.ExcitationType == ExcitationType.Voltage)
                {
                    slopes[contactIndex] = 1.0 / slopes[contactIndex];
                }
                offsets[contactIndex] = 0.0000000011439451596840910 + random.NextDouble() * 0.0000000090;
                rSquareds[contactIndex] = 0.99993 + (random.NextDouble() - 0.5) / 5000.0;
                if (rSquareds[contactIndex] > MaxSimulatedRSquared)
                {
                    rSquareds[contactIndex] = MaxSimulatedRSquared;
                }
            }
            var results = new List<IvCurvePoint>();
            var results1 = new List<IvCurvePoint>();
            var results2 = new List<IvCurvePoint>();
            var results3 = new List<IvCurvePoint>();
            var results4 = new List<IvCurvePoint>();
            var results5 = new List<IvCurvePoint>();
            // The setpoint spacing and the two excitation branches are the same as in the van der
            // Pauw builder; only the number of pair lists differs.
            var step = (setup.ExcitationValueEnd - setup.ExcitationValueStart) / (numberOfPoints - 1);
            for (var pointIndex = 0; pointIndex < numberOfPoints; pointIndex++)
            {
                var setpoint = (step * pointIndex) + setup.ExcitationValueStart;
                switch (setup.ExcitationType)
                {
                    case ExcitationType.Voltage:
                        var ammeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        var voltmeterReading = ((slopes[0] * ammeterReading) + offsets[0]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        var resistance = ammeterReading / voltmeterReading;
                        results.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        ammeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        voltmeterReading = ((slopes[1] * ammeterReading) + offsets[1]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results1.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        ammeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        voltmeterReading = ((slopes[2] * ammeterReading) + offsets[2]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results2.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        ammeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        voltmeterReading = ((slopes[3] * ammeterReading) + offsets[3]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results3.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        ammeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        voltmeterReading = ((slopes[4] * ammeterReading) + offsets[4]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results4.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        ammeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        voltmeterReading = ((slopes[5] * ammeterReading) + offsets[5]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results5.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        break;
                    case ExcitationType.Current:
                        voltmeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        ammeterReading = ((slopes[0] * voltmeterReading) + offsets[0]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        voltmeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        ammeterReading = ((slopes[1] * voltmeterReading) + offsets[1]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results1.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        voltmeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        ammeterReading = ((slopes[2] * voltmeterReading) + offsets[2]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results2.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        voltmeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        ammeterReading = ((slopes[3] * voltmeterReading) + offsets[3]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results3.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        voltmeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        ammeterReading = ((slopes[4] * voltmeterReading) + offsets[4]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results4.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        voltmeterReading = setpoint + setpoint * (0.5 - random.NextDouble()) / 1000.0;
                        ammeterReading = ((slopes[5] * voltmeterReading) + offsets[5]) * (1 + ((0.5 - random.NextDouble()) / 1000.0));
                        resistance = ammeterReading / voltmeterReading;
                        results5.Add(new IvCurvePoint(setpoint, resistance, ammeterReading, voltmeterReading, inCompliance, voltageOverload, currentOverload));
                        break;
                    default:
                        throw new ArgumentException($"Unexpected value of {nameof(setup.ExcitationType)}: {setup.ExcitationType}");
                }
            }
            var minimumRSquared = setup.MinimumRSquared.HasValue ? setup.MinimumRSquared.Value : 0.06328430118145880;
            // Contact 5 is paired with 6, 1, 2, 3 and 4, and the sixth pair is 6-1. Array index i
            // maps to the i-th pair in that order.
            var cp56 = new ContactPairData(new ContactPair(5, 6), offsets[0], slopes[0], rSquareds[0], rSquareds[0] >= minimumRSquared, results);
            var cp51 = new ContactPairData(new ContactPair(5, 1), offsets[1], slopes[1], rSquareds[1], rSquareds[1] >= minimumRSquared, results1);
            var cp52 = new ContactPairData(new ContactPair(5, 2), offsets[2], slopes[2], rSquareds[2], rSquareds[2] >= minimumRSquared, results2);
            var cp53 = new ContactPairData(new ContactPair(5, 3), offsets[3], slopes[3], rSquareds[3], rSquareds[3] >= minimumRSquared, results3);
            var cp54 = new ContactPairData(new ContactPair(5, 4), offsets[4], slopes[4], rSquareds[4], rSquareds[4] >= minimumRSquared, results4);
            var cp61 = new ContactPairData(new ContactPair(6, 1), offsets[5], slopes[5], rSquareds[5], rSquareds[5] >= minimumRSquared, results5);
            var contactPairData = new List<ContactPairData>() { cp56, cp51, cp52, cp53, cp54, cp61 };
            var startTime = DateTime.Now;
            var endTime = startTime.AddMilliseconds(1234);
            var simMeasurementResult = new ContactCheckMeasurementResult(new ContactCheckMeasurementSetup(setup)
            {
                ExcitationAutoRange = setup.ExcitationRange.Equals(SpecialDouble.Auto),
                MeasurementAutoRange = setup.MeasurementRange.Equals(SpecialDouble.Auto)
            },
                null,
                null,
                contactPairData,
                contactPairData.Any(c => c.InCompliance),
                contactPairData.Any(c => c.VoltageOverload),
                contactPairData.Any(c => c.CurrentOverload),
                startTime,
                endTime,
                (endTime - startTime).TotalSeconds);
            // The same fallbacks as in the van der Pauw builder. The blanking time is resolved
            // after the ranges here, which does not change the outcome.
            if (!simMeasurementResult.Setup.ExcitationRange.HasValue)
            {
                simMeasurementResult.Setup.ExcitationRange = SpecialDouble.Create(0.1);
            }

            if (!simMeasurementResult.Setup.MeasurementRange.HasValue)
            {
                simMeasurementResult.Setup.MeasurementRange = SpecialDouble.Create(0.5);
            }
            simMeasurementResult.Setup.BlankingTimeInSeconds = SpecialDouble.Create(GetBlankingTimeInSeconds(setup.BlankingTimeInSeconds));
            return JsonSerializer<ContactCheckMeasurementResult>.SaveToString(simMeasurementResult, SpecialConverters);
        }

        private string BuildContactCheckOptimizationJsonResults(ContactCheckOptimizationMeasurementSetup setup,
            bool inCompliance, bool voltageOverload, bool currentOverload)
        {
            // Builds a synthetic contact-check setup from the optimization request and hands it to
            // the van der Pauw builder, so the result always shows a current sweep.
            var excitationType = ExcitationType.Current;
            // The sweep is symmetric around zero and uses the magnitude of the maximum current.
            // Without a numeric maximum it is ±0.089 A, and a maximum of −0.05 becomes ±0.05.
            var maxCurrentInAmps = Math.Abs(setup.MaxCurrentInAmps == null || !setup.MaxCurrentInAmps.HasValue
                                                ? 0.089
                                                : setup.MaxCurrentInAmps.Value);
            var excitationValueStart = maxCurrentInAmps * -1.0;
            var excitationValueEnd = maxCurrentInAmps;
            double excitationRange = 0.1;
            int measurementRange = 1;
            int complianceLimit = 10;
            // The excitation range of 0.1, the measurement range of 1 and the compliance of 10 are
            // fixed. The R² minimum defaults to 0.9999 and the point count to 100 only when the
            // request leaves them null; special values are kept.
            ContactCheckMeasurementSetup simSetup = new ContactCheckMeasurementSetup
            {
                ExcitationType =  excitationType,
                ExcitationValueStart = excitationValueStart,
                ExcitationValueEnd = excitationValueEnd,
                BlankingTimeInSeconds = SpecialDouble.Create(GetBlankingTimeInSeconds(SpecialDouble.Default)),
                ExcitationRange = SpecialDouble.Create(excitationRange),
                ComplianceLimit = complianceLimit,
                MeasurementRange = SpecialDouble.Create((double)measurementRange),
                MinimumRSquared = setup.MinimumRSquared ?? SpecialDouble.Create(0.9999),
                NumberOfPoints = setup.NumberOfPoints ?? SpecialInteger.Create(100),
                SamplingTimeInSeconds = setup.SamplingTimeInSeconds
            };
            // A single three-point curve is shared by all four setup-generation results.
            var results = new List<IvCurvePoint>
            {
                new IvCurvePoint(0.0, 0.0, -0.1, -0.1, false, false, false),
                new IvCurvePoint(0.0, 0.0, 0.0, 0.0, false, false, false),
                new IvCurvePoint(0.0, 0.0, 0.1, 0.1, false, false, false)
            };
            var setupGenerationResults = new List<ContactCheckOptimizationSetupGenerationResult>
            {
                new ContactCheckOptimizationSetupGenerationResult(simSetup, new ContactPair(1, 2), false, 1, 0, 1.0, true, results, 1, true),
                new ContactCheckOptimizationSetupGenerationResult(simSetup, new ContactPair(2, 3), false, 1, 0, 1.0, true, results, 1, true),
                new ContactCheckOptimizationSetupGenerationResult(simSetup, new ContactPair(3, 4), false, 1, 0, 1.0, true, results, 1, true),
                new ContactCheckOptimizationSetupGenerationResult(simSetup, new ContactPair(4, 1), false, 1, 0, 1.0, true, results, 1, true)
            };
            var blankingTimeCalculationResults = new BlankingTimeCalculationResult();
            // The diagnostics wrap the synthetic setup, an empty blanking-time result and the four
            // generation results.
            var contactCheckDiagnosticResults = new ContactCheckDiagnosticResults(simSetup, 
                blankingTimeCalculationResults, setupGenerationResults, true);
            // The builder sweeps with the synthetic setup and attaches the caller's setup and the
            // diagnostics. With the default of 100 points, the step is 0.178/99, about 0.0018 A.
            return BuildVdpContactCheckJsonResults(simSetup, setup, contactCheckDiagnosticResults, inCompliance, voltageOverload, currentOverload);
        }

        /// <summary>
        /// Returns set of DC Hall measurement parameters.
        /// </summary>
        /// <param name="excitation">The excitation type to use.</param>
        /// <param name="polarity">The polarity of the measurement.</param>
        /// <param name="simExcitation">The excitation to use, expressed in either amps or volts, depending on the excitation type.</param>
        /// <param name="excitationValue">The excitation value, positive or negative depending on the simulation polarity. If the excitation
        /// type is current, the units are amps; otherwise, the units are volts.</param>
        /// <returns>A new instance of the <see cref="DcHallExcitation"/> class.</returns>
        private DcHallExcitation BuildDcHallExcitation(ExcitationType excitation, FastHallPolarity polarity, double simExcitation, double excitationValue)
        {
            // Same model as BuildFastHallExcitation, returning the DC Hall excitation type
            // instead. The current-excitation branch gives −R·simExcitation·noise + B for both
            // polarities.
            double current; // A
            double voltage; // V
            if (excitation == ExcitationType.Current)
            {
                current = (int)polarity * simExcitation * ((1.0 + ((-0.5 + random.NextDouble()) / Noise)));
                voltage = ((-1) * (int)polarity * R * current) + B;
            }
            else
            {
                // Under voltage excitation the voltage carries the sign, and the current from the
                // next line has the same sign for both polarities.
                voltage = (int)polarity * simExcitation * ((1.0 + ((-0.5 + random.NextDouble()) / Noise)));
                current = (-1) * (int)polarity * voltage / R + B;
            }
            // The third argument is the polarity-signed, unscattered excitation value. The
            // continue pass later reads the positive one back as its excitation.
            return new DcHallExcitation(
                voltage,
                current,
                (int)polarity * excitationValue,
                false, false, false);
        }

        /// <summary>
        /// Returns a DC Hall set of measurement parameters.
        /// </summary>
        /// <param name="excitation">The excitation type to use.</param>
        /// <param name="simExcitation">The excitation to use, expressed in either amps or volts, depending on the excitation type.</param>
        /// <param name="excitationValue">The excitation value. If the excitation type is current, the units are amps; otherwise, the units are volts.</param>
        /// <returns>A new instance of the <see cref="DcHallRawData"/> class.</returns>
        private DcHallRawData BuildDcHallRawData(ExcitationType excitation, double simExcitation, double excitationValue)
        {
            // Positive polarity first, then negative, as for FastHall raw data.
            var positive = BuildDcHallExcitation(excitation, FastHallPolarity.Positive, simExcitation, excitationValue);
            var negative = BuildDcHallExcitation(excitation, FastHallPolarity.Negative, simExcitation, excitationValue);
            // Every DC Hall raw-data set is labelled R2134, whichever geometry slot it fills.
            return new DcHallRawData(positive, negative, "R2134");
        }
    }
}
