using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using static MCSPlatformCommon.Drivers.ScpiUtilities;
using MCSPlatformCommon.Settings;
using Newtonsoft.Json;

namespace PrisaDex
{
	/// <summary>
	/// Multi-channel driver for PrisaDex M91 FastHall controller
	/// </summary>
	[Scriptable]
	public sealed class M91FastHallDriver : InstrumentDriverBase
	{
		/// <summary>
		/// Scpi version format was changed for firmware version
		/// </summary>
		public const int ScpiFirmwareVersionChange = 2020061800;

		/// <summary>
		/// Name for the M91 FastHall™
		/// </summary>
		public const string DefaultDriverName = "M91FastHall";

		/// <summary>
		/// List of voltage ranges.
		/// </summary>
		public static readonly IReadOnlyList<double> VoltageRanges = new List<double> { 10e-3, 100e-3, 1e0, 10e0 };

		/// <summary>
		/// List of current ranges.
		/// </summary>
		public static readonly IReadOnlyList<double> CurrentRanges = new List<double>() { 1e-6, 10e-6, 100e-6, 1e-3, 10e-3, 100e-3 };

		/// <summary>
		/// Used as the poll interval for checking when a measurement has completed
		/// </summary>
		private const int StatusPollInterval = 100;

		/// <summary>
		/// Update interval for how often the IO panel checks the M91's status.
		/// </summary>
		private const int RefreshIntervalMilliseconds = 2000;

		/// <summary>
		/// Query to determine if any measurement is running
		/// </summary>
		private const string AnyMeasurementRunningQuery = "CCheck:RUNNing?;:RESistivity:RUNNing?;:FWIRe:RUNNing?;:FASThall:RUNNing?;:HALl:DC:RUNNing?";

		/// <summary>
		/// Query to determine if contact check measurement is running
		/// </summary>
		private const string ContactCheckMeasurementRunningQuery = "CCheck:RUNNing?";

		/// <summary>
		/// Query to determine if resistivity measurement is running
		/// </summary>
		private const string ResistivityMeasurementRunningQuery = "RESistivity:RUNNing?";

		/// <summary>
		/// Query to determine if four wire measurement is running
		/// </summary>
		private const string FourWireMeasurementRunningQuery = "FWIRe:RUNNing?";

		/// <summary>
		/// Query to determine if fast hall measurement is running
		/// </summary>
		private const string FastHallMeasurementRunningQuery = "FASThall:RUNNing?";

		/// <summary>
		/// Query to determine if DC hall measurement is running
		/// </summary>
		private const string DcHallMeasurementRunningQuery = "HALl:DC:RUNNing?";

		/// <summary>
		/// Query to read four wire measurement result
		/// </summary>
		private const string FourWireMeasurementResultQuery = "FWIRe:RESult:JSON:ALL?";

		/// <summary>
		/// Query to read resistivity measurement result
		/// </summary>
		private const string ResistivityMeasurementResultQuery = "RESistivity:RESult:JSON:ALL?";

		/// <summary>
		/// Query to read contact check measurement result
		/// </summary>
		private const string ContactCheckMeasurementResultQuery = "CCHeck:RESult:JSON:ALL?";

		/// <summary>
		/// Query to read contact check measurement diagnostics
		/// </summary>
		private const string ContactCheckMeasurementDiagnosticsQuery = "CCHeck:RESult:JSON:DIAG?";

		/// <summary>
		/// Query to read fastHall measurement result
		/// </summary>
		private const string FastHallMeasurementResultQuery = "FASThall:RESult:JSON:ALL?";

		/// <summary>
		/// Query to read DC hall measurement result
		/// </summary>
		private const string DcHallMeasurementResultQuery = "HALl:DC:RESult:JSON:ALL?";

		/// <summary>
		/// Query for if DC Hall is waiting to be continued
		/// </summary>
		private const string DcHallMeasurementWaitingQuery = "HALl:DC:WAITing?";

		/// <summary>
		/// Command to continue a waiting DC Hall measurement
		/// </summary>
		private const string ContinueDcHallMeasurementCommand = "HALl:DC:CONTinue";

		/// <summary>
		/// Analog input query
		/// </summary>
		private const string AnalogInputQuery = "ANALog:INPut:LEVel?";

		/// <summary>
		/// Query to read the analog output
		/// </summary>
		private const string AnalogOutputQuery = "ANALog:OUTPut:SETTing?";

		/// <summary>
		/// Command to set the analog output
		/// </summary>
		private const string SetAnalogOutputCommand = "ANALog:OUTPut:SETTing";

		/// <summary>
		/// Query to read the digital output
		/// </summary>
		private const string DigitalOutputQuery = "DIGital:OSETting?";

		/// <summary>
		/// Command to set the digital output
		/// </summary>
		private const string SetDigitalOutputCommand = "DIGital:OSETting";

		/// <summary>
		/// Query to read the digital input
		/// </summary>
		private const string DigitalInputQuery = "DIGital:IDATa?";

		/// <summary>
		/// Command to clear errors
		/// </summary>
		private const string ClearErrorsCommand = "SYSTem:ERRor:CLEar";

		/// <summary>
		/// Query to read all errors one at a time with their error numbers.
		/// </summary>
		private const string AllErrorsQuery = "SYSTem:ERRor:ALL?";

		/// <summary>
		/// Query to read the current license of the device
		/// </summary>
		private const string OptionLicenseQuery = "SYSTem:LICENSE:ALL?";

		/// <summary>
		/// Code within the high resistance enable option used to determine if the license has high resistance enabled.
		/// </summary>
		private const string HighResistanceOptionLicenseCode = "HIGHRES";

		/// <summary>
		/// Command to reset the four wire measurement
		/// </summary>
		private const string ResetFourWireMeasurementCommand = "FWIRe:RESet";

		/// <summary>
		/// Command to reset the contact check measurement
		/// </summary>
		private const string ResetContactCheckMeasurementCommand = "CCHeck:RESet";

		/// <summary>
		/// Command to reset the resistivity measurement
		/// </summary>
		private const string ResetResistivityMeasurementCommand = "RESistivity:RESet";

		/// <summary>
		/// Command to reset the fast hall measurement
		/// </summary>
		private const string ResetFastHallMeasurementCommand = "FASThall:RESet";

		/// <summary>
		/// Command to reset the DC hall measurement
		/// </summary>
		private const string ResetDcHallMeasurementCommand = "HALl:DC:RESet";

		/// <summary>
		/// Command to set the current measurement range for calibration
		/// </summary>
		private const string CalibrationCurrentMeasurementRangeCommand = "CALibration:CURRent:MEASurement:READ";

		/// <summary>
		/// Query to read the current measurement for calibration
		/// </summary>
		private const string CalibrationCurrentMeasurementReadQuery = "CALibration:CURRent:MEASurement:READ?";

		/// <summary>
		/// Command to configure multiplexer switches for calibration
		/// </summary>
		private const string CalibrationMuxCommand = "CALibration:MUX";

		/// <summary>
		/// Command to set the voltage measurement range for calibration
		/// </summary>
		private const string CalibrationVoltageMeasurementRangeCommand = "CALibration:VOLTage:MEASurement:READ";

		/// <summary>
		/// Query to read the voltage measurement for calibration
		/// </summary>
		private const string CalibrationVoltageMeasurementReadQuery = "CALibration:VOLTage:MEASurement:READ?";

		/// <summary>
		/// Command to configure the source for calibration
		/// </summary>
		private const string CalibrationSourceCommand = "CALibration:SOURce";

		/// <summary>
		/// Query instrument's standard event register
		/// </summary>
		private const string StandardEventStatusRegisterQuery = "*ESR?";

		/// <summary>
		/// Query instrument's status
		/// </summary>
		private const string StatusByteRegisterQuery = "*STB?";

		/// <summary>
		/// Command to query the operation condition register
		/// </summary>
		private const string OperationConditionRegisterQuery = "STATus:OPERation:CONDition?";

		/// <summary>
		/// Command to query the operation event register
		/// </summary>
		private const string OperationEventRegisterQuery = "STATus:OPERation:EVENt?";

		/// <summary>
		/// Command to query the questionable condition register
		/// </summary>
		private const string QuestionableConditionRegisterQuery = "STATus:QUEStionable:CONDition?";

		/// <summary>
		/// Command to query the questionable event register
		/// </summary>
		private const string QuestionableEventRegisterQuery = "STATus:QUEStionable:EVENt?";

		/// <summary>
		/// Logger for internal logs (e.g., to log.txt, console)
		/// </summary>
		private readonly ILoggerFacade platformLogger;

		/// <summary>
		/// Control to display driver info in Instrument Monitor/IO Panel window
		/// </summary>
		private IMonitorPaneTemplate monitorPaneTemplate;

		/// <summary>
		/// Cancellation token for cancelling a waiting measurement
		/// </summary>
		private CancellationTokenSource cancellationTokenSource;

		/// <summary>
		/// measurement simulator
		/// </summary>
		private FastHallSimulator simulator;

		/// <summary>
		/// Converters to handle special types (because JSON.Net has trouble deserializing "NaN" as "NaN" without a special converter)
		/// </summary>
		private JsonConverter[] specialConverters;

		/// <summary>
		/// This is read from the M91 on first request (and then cached) rather than calling <see cref="GetXipFirmwareVersion"/> each time
		/// </summary>
		private int firmwareVersion;

		/// <summary>
		/// Flag to know when a measurement has started. (Not the same as "Measuring," which is set as soon as the start command is sent).
		/// </summary>
		private bool measurementStarted;

		/// <summary>
		/// Flag to know when a dc hall measurement is waiting for field reversal
		/// </summary>
		private bool measurementWaiting;

		/// <summary>
		/// Initializes a new instance of the <see cref="M91FastHallDriver"/> class
		/// </summary>
		/// <param name="communicator">Communicator for talking to the instrument over a physical or visa interface</param>
		/// <param name="platformLogger">Logger for internal logs (e.g., to log.txt, console)</param>
		public M91FastHallDriver(ICommunicator communicator, ILoggerFacade platformLogger) : base(communicator)
		{
			this.platformLogger = platformLogger;

			Description = "PrisaDex M91 FastHall™ controller";
			Version = Assembly.GetAssembly(GetType())?.GetName().Version?.ToString();

			SimulatedResistivityMeasurementTime = 1000;

			firmwareVersion = 0;
		}

		/// <inheritdoc />
		public override string DriverName => DefaultDriverName;

		/// <inheritdoc />
		public override string FriendlyName => "PrisaDex M91 FastHall";

		/// <inheritdoc />
		public override bool Connected
		{
			get => base.Connected;
			set
			{
				// Setting the same value again does nothing, so a repeated connect does not reset
				// measurements or recreate the simulator.
				if (Connected == value) return;

				base.Connected = value;

				if (Connected)
				{
					if (!IsSimulated)
					{
						// On connect any measurement left running on a real instrument is stopped
						// before the driver reports connected, so later ThrowIfMeasureInProgress
						// checks do not fail on a stale run.
						ResetRunningMeasurement();
					}

					OnConnectedComplete();
				}

				Log(value ? "Connected" : "Disconnected");

				// A new simulator is created on every simulated connect and dropped on disconnect,
				// so simulated state never survives a reconnect.
				if (value && IsSimulated)
				{
					// create simulator
					simulator = new FastHallSimulator();
				}
				else
				{
					simulator = null;
				}
			}
		}

		/// <summary>
		/// Gets the simulator
		/// </summary>
		public FastHallSimulator Simulator => simulator;

		/// <summary>
		/// Gets the standard event status
		/// </summary>
		[Scriptable]
		public StandardEventStatusRegister StandardEventStatus
		{
			get
			{
				ThrowIfNotConnected();
				return (StandardEventStatusRegister)Query<int>(StandardEventStatusRegisterQuery);
			}
		}

		/// <summary>
		/// Gets the status register
		/// </summary>
		[Scriptable]
		public StatusRegister Status
		{
			get
			{
				ThrowIfNotConnected();
				return (StatusRegister)Query<int>(StatusByteRegisterQuery);
			}
		}

		/// <summary>
		/// Gets the operation condition register
		/// </summary>
		[Scriptable]
		public OperationStatusRegister OperationStatus
		{
			get
			{
				ThrowIfNotConnected();
				return (OperationStatusRegister)Query<int>(OperationConditionRegisterQuery);
			}
		}

		/// <summary>
		/// Gets the operation event register
		/// </summary>
		[Scriptable]
		public OperationStatusRegister OperationStatusEvent
		{
			get
			{
				ThrowIfNotConnected();
				return (OperationStatusRegister)Query<int>(OperationEventRegisterQuery);
			}
		}

		/// <summary>
		/// Gets the questionable condition register
		/// </summary>
		[Scriptable]
		public QuestionableConditionRegister QuestionableCondition
		{
			get
			{
				ThrowIfNotConnected();
				return (QuestionableConditionRegister)Query<int>(QuestionableConditionRegisterQuery);
			}
		}

		/// <summary>
		/// Gets the questionable event register
		/// </summary>
		[Scriptable]
		public QuestionableConditionRegister QuestionableConditionEvent
		{
			get
			{
				ThrowIfNotConnected();
				return (QuestionableConditionRegister)Query<int>(QuestionableEventRegisterQuery);
			}
		}

		/// <summary>
		/// Gets whether the high resistance option is installed on the device
		/// </summary>
		[Scriptable]
		public bool HasHighResistanceOptionInstalled
		{
			get
			{
				if (IsSimulated) return true;

				// Any license text that contains the high-resistance code counts as the option
				// installed; a simulated device always reports it installed.
				string license = Query(OptionLicenseQuery);
				return license.Contains(HighResistanceOptionLicenseCode);
			}
		}

		/// <summary>
		/// Gets whether any measurement is running
		/// </summary>
		[Scriptable]
		public bool MeasurementRunning
		{
			get
			{
				ThrowIfNotConnected();
				bool running;

				if (IsSimulated)
				{
					running = simulator.MeasurementRunning;
				}
				else
				{
					string result = Query(AnyMeasurementRunningQuery);
					// The combined query returns one answer per measurement type separated by
					// semicolons; any "1" among them counts as running.
					running = result.Contains("1");
				}

				// measurementStarted remembers the last polled state so the monitor pane status is
				// only rewritten on a transition, not on every 100 ms poll.
				if (running == measurementStarted) return running; // no change since last poll

				measurementStarted = running;

				// A transition to running leaves the status untouched because
				// StartMeasurementStatus already set Measuring when the start command was sent.
				if (running) return true; // change to measurement running

				// On the transition to not running, a DC Hall measurement paused for field
				// reversal shows Waiting instead of Idle.
				if (measurementWaiting)
				{
					SetStatusWaiting();
				}
				else
				{
					SetStatusIdle();
				}

				return false; // change to measurement no longer running
			}
		}

		/// <summary>
		/// Queries if a four-wire measurement is in progress
		/// </summary>
		/// <returns>True if a measurement is in progress, false if not</returns>
		[Scriptable]
		public bool IsFourWireMeasurementRunning
		{
			get
			{
				ThrowIfNotConnected();

				try
				{
					bool running;

					if (IsSimulated)
					{
						running = simulator.IsFourWireMeasurementRunning;
					}
					else
					{
						string result = Query(FourWireMeasurementRunningQuery);
						running = result.Contains("1");
					}

					return running;
				}
				catch (InstrumentCommunicationException ex)
				{
					Log($"Error checking four-wire measurement status: {ex}", Category.Warn);
					return false;
				}
			}
		}

		/// <summary>
		/// Queries if a contact check measurement is in progress
		/// </summary>
		/// <returns>True if a measurement is in progress, false if not</returns>
		[Scriptable]
		public bool IsContactCheckMeasurementRunning
		{
			get
			{
				ThrowIfNotConnected();

				bool running;

				if (IsSimulated)
				{
					running = simulator.IsContactCheckMeasurementRunning;
				}
				else
				{
					string result = Query(ContactCheckMeasurementRunningQuery);
					running = result.Contains("1");
				}

				return running;
			}
		}

		/// <summary>
		/// Queries if a resistivity measurement is in progress
		/// </summary>
		/// <returns>True if a measurement is in progress, false if not</returns>
		[Scriptable]
		public bool IsResistivityMeasurementRunning
		{
			get
			{
				ThrowIfNotConnected();

				bool running;

				if (IsSimulated)
				{
					running = simulator.IsResistivityMeasurementRunning;
				}
				else
				{
					string result = Query(ResistivityMeasurementRunningQuery);
					running = result.Contains("1");
				}

				return running;
			}
		}

		/// <summary>
		/// Queries if a FastHall measurement is in progress
		/// </summary>
		/// <returns>True if a measurement is in progress, false if not</returns>
		[Scriptable]
		public bool IsFastHallMeasurementRunning
		{
			get
			{
				ThrowIfNotConnected();

				bool running;

				if (IsSimulated)
				{
					running = simulator.IsFastHallMeasurementRunning;
				}
				else
				{
					string result = Query(FastHallMeasurementRunningQuery);
					running = result.Contains("1");
				}

				return running;
			}
		}

		/// <summary>
		/// Queries if a DC Hall measurement is in progress
		/// </summary>
		/// <returns>True if a measurement is in progress, false if not</returns>
		[Scriptable]
		public bool IsDcHallMeasurementRunning
		{
			get
			{
				ThrowIfNotConnected();

				bool running;

				if (IsSimulated)
				{
					running = simulator.IsDcHallMeasurementRunning;
				}
				else
				{
					string result = Query(DcHallMeasurementRunningQuery);
					running = result.Contains("1");
				}

				return running;
			}
		}

		/// <summary>
		/// Queries if a DC Hall measurement is waiting for field reversal
		/// </summary>
		/// <returns>True if a measurement is waiting, false if not</returns>
		[Scriptable]
		public bool IsDcHallMeasurementWaiting
		{
			get
			{
				ThrowIfNotConnected();

				bool waiting;

				if (IsSimulated)
				{
					waiting = simulator.IsDcHallMeasurementWaiting;
				}
				else
				{
					string result = Query(DcHallMeasurementWaitingQuery);
					waiting = result.Contains("1");
				}

				// Only a change in the waiting flag updates the status; a transition from waiting
				// to not waiting is left for MeasurementRunning or the Continue path to set Idle.
				if (waiting == measurementWaiting) return waiting; // no change since last poll

				measurementWaiting = waiting;
				if (waiting) SetStatusWaiting();
				return waiting;
			}
		}

		/// <summary>
		/// Gets the analog input level
		/// </summary>
		/// <returns>Voltage</returns>
		[Scriptable]
		public double AnalogInput
		{
			get
			{
				ThrowIfNotConnected();
				return Query<double>(AnalogInputQuery);
			}
		}

		/// <summary>
		/// Sets the digital output value (0 to 15)
		/// </summary>
		[Scriptable]
		public int DigitalOutput
		{
			get
			{
				ThrowIfNotConnected();
				return Query<int>(DigitalOutputQuery);
			}

			set
			{
				if (IsSimulated)
				{
					// In simulation the written value is also stored as the reply to the read
					// query, so a later read returns the value just set.
					var settings = (SimulatorSettings)Settings.Interfaces[0];
					if (settings.SimulatedCommands != null)
					{
						settings.SimulatedCommands[DigitalOutputQuery] = value.ToString(CultureInfo.InvariantCulture);
					}
				}

				Write($"{SetDigitalOutputCommand} {value}");
			}
		}

		/// <summary>
		/// Gets the digital input value
		/// </summary>
		[Scriptable]
		public double DigitalInput
		{
			get
			{
				ThrowIfNotConnected();
				return Query<double>(DigitalInputQuery);
			}
		}

		/// <summary>
		/// Gets or sets the analog output
		/// </summary>
		[Scriptable]
		public double AnalogOutput
		{
			get
			{
				ThrowIfNotConnected();
				return Query<double>(AnalogOutputQuery);
			}

			set
			{
				if (IsSimulated)
				{
					var settings = (SimulatorSettings)Settings.Interfaces[0];
					if (settings.SimulatedCommands != null)
					{
						settings.SimulatedCommands[AnalogOutputQuery] = value.ToString(CultureInfo.InvariantCulture);
					}
				}

				Write($"{SetAnalogOutputCommand} {value.ToString(CultureInfo.InvariantCulture)}");
			}
		}

		/// <summary>
		/// Get or sets the simulated resistivity measurement time in ms
		/// </summary>
		/// <remarks>Only for simulated, use this to shorten the measurement time</remarks>
		public int SimulatedResistivityMeasurementTime { get; set; }

		/// <summary>
		/// Get or sets the simulated contact check optimization time in ms
		/// </summary>
		/// <remarks>Only for simulated, use this to shorten the measurement time</remarks>
		public int SimulatedContactCheckOptimizationMeasurementTime { private get; set; }

		/// <summary>
		/// Get or sets the simulated fastHall time in ms
		/// </summary>
		/// <remarks>Only for simulated, use this to shorten the measurement time</remarks>
		public int SimulatedFastHallMeasurementTime { private get; set; }

		/// <summary>
		/// Get or sets the simulated DC hall time in ms
		/// </summary>
		/// <remarks>Only for simulated, use this to shorten the measurement time</remarks>
		public int SimulatedDcHallMeasurementTime { private get; set; }

		/// <inheritdoc />
		[Scriptable]
		public override int FirmwareVersion
		{
			get
			{
				ThrowIfNotConnected();

				// The simulated version is below ScpiFirmwareVersionChange, so simulated command
				// generation follows the older format.
				if (IsSimulated) return 2019122500; // fake

				// prefer cached version
				if (firmwareVersion > 0) return firmwareVersion;

				firmwareVersion = GetXipFirmwareVersion();
				return firmwareVersion;
			}
		}

		/// <summary>
		/// Gets the special converters
		/// </summary>
		private JsonConverter[] SpecialConverters => specialConverters ??= new JsonConverter[] { new SpecialDoubleJsonConverter(), new SpecialIntegerJsonConverter() };

		/// <summary>
		/// Gets or sets the status of the instrument(Disconnected, Waiting, Idle, or Measuring).
		/// </summary>
		private InstrumentStatus CurrentStatus { get; set; }

		/// <summary>
		/// Gets the calibration current measurement reading
		/// </summary>
		/// <param name="averagingTime">
		/// Reading faster than 1 measurement per second will decrease speed<para />
		/// between 50e-6 and 1 | USE SpecialNumber.NaN FOR 0.90 SECOND DEFAULT OR DEFAULT WITHOUT AVERAGING IF COMMAND RECEIVED
		/// </param>
		/// <returns>current in A</returns>
		[Scriptable]
		public double QueryCalibrationCurrentMeasurementReading(double averagingTime = double.NaN)
		{
			ThrowIfNotConnected();

			if (IsSimulated) return simulator.CalibrationCurrentMeasurementReading;

			// NaN sends the query with no argument so the instrument uses its own default
			// averaging time.
			if (double.IsNaN(averagingTime))
			{
				return Query<double>(CalibrationCurrentMeasurementReadQuery);
			}
			else
			{
				return Query<double>($"{CalibrationCurrentMeasurementReadQuery} {averagingTime.ToString(CultureInfo.InvariantCulture)}");
			}
		}

		/// <summary>
		/// Gets the calibration voltage measurement reading
		/// </summary>
		/// <param name="averagingTime">
		/// Reading faster than 1 measurement per second will decrease speed<para />
		/// between 50e-6 and 1 | USE SpecialNumber.NaN FOR 0.90 SECOND DEFAULT OR DEFAULT WITHOUT AVERAGING IF COMMAND RECEIVED
		/// </param>
		/// <returns>voltage in V</returns>
		[Scriptable]
		public double QueryCalibrationVoltageMeasurementReading(double averagingTime = double.NaN)
		{
			ThrowIfNotConnected();

			if (IsSimulated) return simulator.CalibrationVoltageMeasurementReading;

			if (double.IsNaN(averagingTime))
			{
				return Query<double>(CalibrationVoltageMeasurementReadQuery);
			}
			else
			{
				return Query<double>($"{CalibrationVoltageMeasurementReadQuery} {averagingTime.ToString(CultureInfo.InvariantCulture)}");
			}
		}

		/// <summary>
		/// Gets the calibration current and voltage measurement readings
		/// </summary>
		/// <param name="averagingTime">
		/// Reading faster than 1 measurement per second will decrease speed<para />
		/// between 50e-6 and 1 | USE SpecialNumber.NaN FOR 0.90 SECOND DEFAULT OR DEFAULT WITHOUT AVERAGING IF COMMAND RECEIVED
		/// </param>
		/// <returns>current in amps, voltage in volts</returns>
		[Scriptable]
		public double[] QueryCalibrationCurrentAndVoltageMeasurementReading(double averagingTime = double.NaN)
		{
			ThrowIfNotConnected();

			if (IsSimulated) return new double[] { simulator.CalibrationCurrentMeasurementReading, simulator.CalibrationVoltageMeasurementReading };

			// append averaging time if not NaN
			string averagingTimeText = double.IsNaN(averagingTime) ? string.Empty : $" {averagingTime.ToString(CultureInfo.InvariantCulture)}";

			// build command (use " ;:" between each command, otherwise instrument will droop the ":" on current/voltage commands)
			string command = $"{CalibrationCurrentMeasurementReadQuery}{averagingTimeText};:{CalibrationVoltageMeasurementReadQuery}{averagingTimeText}";

			// The combined query answers both readings in one response separated by ';', current
			// first and voltage second, matching the order in the command.
			string[] responses = Query(command).Split(';');

			// Parsed with the invariant culture so a decimal point is read correctly regardless of
			// the machine's regional settings.
			double current = (double)Convert.ChangeType(responses[0], typeof(double), CultureInfo.InvariantCulture);
			double voltage = (double)Convert.ChangeType(responses[1], typeof(double), CultureInfo.InvariantCulture);

			return new double[] { current, voltage };
		}

		/// <summary>
		/// Sets the current measurement range for calibration
		/// </summary>
		/// <param name="range">range</param>
		[Scriptable]
		public void CalibrationSetCurrentMeasurementRange(M91CurrentMeasureRange range)
		{
			if (IsSimulated)
			{
				simulator.CalibrationCurrentMeasurementRange = range;
				return;
			}

			Write($"{CalibrationCurrentMeasurementRangeCommand} {(int)range}");
		}

		/// <summary>
		/// Sets the voltage measurement range for calibration
		/// </summary>
		/// <param name="range">range</param>
		[Scriptable]
		public void CalibrationSetVoltageMeasurementRange(M91VoltageMeasureRange range)
		{
			if (IsSimulated)
			{
				simulator.CalibrationVoltageMeasurementRange = range;
				return;
			}

			Write($"{CalibrationVoltageMeasurementRangeCommand} {(int)range}");
		}

		/// <summary>
		/// Configures the multiplexer switches
		/// </summary>
		/// <remarks>Only for calibration</remarks>
		/// <param name="excitationPlus">0 (M+), 1 (Isource+), 2 (Vsource+), or 3 (none)</param>
		/// <param name="excitationMinus">0 (M-), 1 (Isource-), 2 (Vsource-), or 3 (none)</param>
		/// <param name="measurementPlus">0 (M+), or 1 (none)</param>
		/// <param name="measurementMinus">0 (M-), or 1 (none)</param>
		[Scriptable]
		public void CalibrationConfigureMux(int excitationPlus, int excitationMinus, int measurementPlus, int measurementMinus)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			if (IsSimulated) return;

			Write($"{CalibrationMuxCommand} {excitationPlus},{excitationMinus},{measurementPlus},{measurementMinus}");
		}

		/// <summary>
		/// Configures the current source for calibration
		/// </summary>
		/// <remarks>Only for calibration</remarks>
		/// <param name="enabled">true to enable. false to keep low.</param>
		/// <param name="range">The compliance voltage source range</param>
		/// <param name="amplitude">Current amplitude</param>
		/// <param name="complianceVoltage">The compliance voltage of the current source</param>
		/// <exception cref="ArgumentException">Thrown when arguments are invalid</exception>
		[Scriptable]
		public void CalibrationConfigureCurrentSource(bool enabled, M91CurrentSourceRange range, double amplitude, double complianceVoltage)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			if (IsSimulated)
			{
				simulator.CalibrationConfigureCurrentSource(enabled, range, amplitude, complianceVoltage);
				return;
			}

			// FixState is opposite of enable
			enabled = !enabled;

			// The second argument 1 selects the current source; the voltage source variant sends
			// 0.
			Write(string.Create(CultureInfo.InvariantCulture, $"{CalibrationSourceCommand} {enabled.ToScpi()},1,{(int)range},{amplitude},{complianceVoltage}"));
		}

		/// <summary>
		/// Configures the voltage source for calibration
		/// </summary>
		/// <remarks>Only for calibration</remarks>
		/// <param name="enabled">true to enable. false to keep low.</param>
		/// <param name="range">The compliance voltage source range</param>
		/// <param name="amplitude">voltage amplitude</param>
		/// <param name="complianceCurrent">The compliance current of the voltage source</param>
		/// <exception cref="ArgumentException">Thrown when arguments are invalid</exception>
		[Scriptable]
		public void CalibrationConfigureVoltageSource(bool enabled, M91VoltageSourceRange range, double amplitude, double complianceCurrent)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			if (IsSimulated)
			{
				simulator.CalibrationConfigureVoltageSource(enabled, range, amplitude, complianceCurrent);
				return;
			}

			// FixState is opposite of enable
			enabled = !enabled;

			Write(string.Create(CultureInfo.InvariantCulture, $"{CalibrationSourceCommand} {enabled.ToScpi()},0,{(int)range},{amplitude},{complianceCurrent}"));
		}

		/// <summary>
		/// Clears errors
		/// </summary>
		[Scriptable]
		public void ClearErrors()
		{
			ThrowIfNotConnected();

			// base.Write avoids the error check after clearing, which would otherwise re-query the
			// error queue immediately.
			base.Write(ClearErrorsCommand);
		}

		/// <summary>
		/// Gets all errors paired with their error numbers
		/// </summary>
		/// <returns>List of errors including error number and description</returns>
		[Scriptable]
		public List<string> GetAllErrors()
		{
			ThrowIfNotConnected();

			// Calls base.Query directly; calling the overridden Query here would call GetAllErrors
			// again and recurse without end.
			string response = base.Query(AllErrorsQuery);

			var list = new List<string>();

			// parse error response
			if (response == "0,\"No error\"" || !response.Contains(","))
			{
				// no problems, on to return
				return list;
			}

			var errors = CsvParser.ParseCsvLine(response);
			// The parsed fields are taken in number/description pairs; an odd field count would
			// make errors[i + 1] run past the array.
			for (int i = 0; i < errors.Length; i += 2)
			{
				list.Add(errors[i] + "," + errors[i + 1]);
			}

			return list;
		}

		/// <summary>
		/// Send a stop command until all measurements have stopped
		/// </summary>
		[Scriptable]
		public void ResetRunningMeasurement()
		{
			if (!Connected) return; // cannot call stop now because not connected
			// Only the first running measurement type found is reset; the chain stops as soon as
			// one reset was attempted, so at most one reset command is sent per call.
			if (ResetMeasurement(() => IsFourWireMeasurementRunning, ResetFourWireMeasurementCommand)) return;
			if (ResetMeasurement(() => IsContactCheckMeasurementRunning, ResetContactCheckMeasurementCommand)) return;
			if (ResetMeasurement(() => IsResistivityMeasurementRunning, ResetResistivityMeasurementCommand)) return;
			if (ResetMeasurement(() => IsFastHallMeasurementRunning, ResetFastHallMeasurementCommand)) return;
			ResetMeasurement(() => IsDcHallMeasurementRunning, ResetDcHallMeasurementCommand);
		}

		#region Four Wire

		/// <summary>
		/// Measures four-wire resistance using the active measurement configuration
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		/// <returns>results</returns>
		[Scriptable]
		public FourWireMeasurementResult MeasureFourWire(FourWireMeasurementSetup setup)
		{
			// Sampling time is computed from the current settings on every call, so a changed
			// operation frequency is picked up by the next measurement.
			setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);
			string json = MeasureFourWireJson(setup);
			return JsonSerializer<FourWireMeasurementResult>.CreateFromString(json, SpecialConverters);
		}

		/// <summary>
		/// Measures four-wire resistance using the active measurement configuration
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		/// <returns>results</returns>
		[Scriptable]
		public string MeasureFourWireJson(FourWireMeasurementSetup setup)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

			if (IsSimulated)
			{
				StartMeasurementStatus("four-wire");

				string simulatedResults = simulator.MeasureFourWireJson(setup);

				SetStatusIdle();
				return simulatedResults;
			}

			try
			{
				cancellationTokenSource = new CancellationTokenSource();
				StartMeasureFourWire(setup);

				// need to wait until not measuring anymore
				var mre = new ManualResetEventSlim();
				do
				{
					// The wait wakes every StatusPollInterval ms, or throws
					// OperationCanceledException immediately when CancelLongRunningProcesses
					// cancels the token.
					mre.Wait(StatusPollInterval, cancellationTokenSource.Token);
				}
				while (MeasurementRunning && !cancellationTokenSource.IsCancellationRequested);

				// Cancellation observed between waits is turned into the same exception the wait
				// would have thrown, so callers see one exception type.
				if (cancellationTokenSource.IsCancellationRequested) throw new OperationCanceledException();
			}
			finally
			{
				// The token source is cleared in finally so CancelLongRunningProcesses never
				// cancels a source left over from a finished measurement.
				cancellationTokenSource.SafeDispose();
				cancellationTokenSource = null;
			}

			return GetFourWireMeasurementResultsJson();
		}

		/// <summary>
		/// Starts the four-wire measurement. Call <see cref="MeasurementRunning"/> in a loop whether it is still running, and then call <see cref="GetFourWireMeasurementResults"/> to obtain the results.
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		[Scriptable]
		public void StartMeasureFourWire(FourWireMeasurementSetup setup)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

			StartMeasurementStatus("four-wire");

			if (IsSimulated)
			{
				simulator.StartMeasureFourWire(setup);
				return;
			}

			Write(setup.GenerateStartMeasurementCommand(FirmwareVersion));
		}

		/// <summary>
		/// Gets the results from the four-wire measurement
		/// </summary>
		/// <returns>results</returns>
		[Scriptable]
		public FourWireMeasurementResult GetFourWireMeasurementResults()
		{
			ThrowIfNotConnected();

			Log("Getting four-wire measurement result");

			// Note - The results format data is different between XIP and SCPI:
			//  If binary format is selected the instrument will be returned with a numerator and multiplier value having been applied. For example: if the format were exponential, the number 12.345 would be returned from the instrument as 12345e-3. The numerator 12345 (which is a 32-bit integer) and the multiplier/exponent 3 (enumerated type) are then transmitted with the data.

			if (IsSimulated)
			{
				return simulator.GetFourWireMeasurementResults();
			}

			string json = Query(FourWireMeasurementResultQuery);
			return JsonSerializer<FourWireMeasurementResult>.CreateFromString(json, SpecialConverters);
		}

		/// <summary>
		/// Gets the results from the four-wire measurement
		/// </summary>
		/// <returns>results</returns>
		[Scriptable]
		public string GetFourWireMeasurementResultsJson()
		{
			ThrowIfNotConnected();

			Log("Getting four-wire measurement result");

			// Note - The results format data is different between XIP and SCPI:
			//  If binary format is selected the instrument will be returned with a numerator and multiplier value having been applied. For example: if the format were exponential, the number 12.345 would be returned from the instrument as 12345e-3. The numerator 12345 (which is a 32-bit integer) and the multiplier/exponent 3 (enumerated type) are then transmitted with the data.

			if (IsSimulated)
			{
				return simulator.GetFourWireMeasurementResultsJson();
			}

			return Query(FourWireMeasurementResultQuery);
		}

		#endregion

		#region Resistivity

		/// <summary>
		/// Measures resistivity using the active measurement configuration
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		/// <returns>results</returns>
		[Scriptable]
		public ResistivityMeasurementResult MeasureResistivity(ResistivityMeasurementSetup setup)
		{
			string json = MeasureResistivityJson(setup);
			return JsonSerializer<ResistivityMeasurementResult>.CreateFromString(json, SpecialConverters);
		}

		/// <summary>
		/// Measures resistivity using the active measurement configuration
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		/// <returns>results</returns>
		[Scriptable]
		public string MeasureResistivityJson(ResistivityMeasurementSetup setup)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

			if (IsSimulated)
			{
				try
				{
					cancellationTokenSource = new CancellationTokenSource();
					StartMeasurementStatus("resistivity");

					return simulator.MeasureResistivityJson(setup, cancellationTokenSource.Token, SimulatedResistivityMeasurementTime);
				}
				finally
				{
					cancellationTokenSource.SafeDispose();
					cancellationTokenSource = null;

					SetStatusIdle();
				}
			}

			try
			{
				cancellationTokenSource = new CancellationTokenSource();
				StartMeasureResistivity(setup);

				// need to wait until not measuring anymore
				var mre = new ManualResetEventSlim();
				do
				{
					mre.Wait(StatusPollInterval, cancellationTokenSource.Token);
				}
				while (MeasurementRunning && !cancellationTokenSource.IsCancellationRequested);

				if (cancellationTokenSource.IsCancellationRequested) throw new OperationCanceledException();
			}
			finally
			{
				cancellationTokenSource.SafeDispose();
				cancellationTokenSource = null;

				// Reading MeasurementRunning once more after the loop lets the status be set to
				// Idle if the instrument reported a new running state during the composite
				// measurement.
				_ = MeasurementRunning; // force state update (need to re-send idle because measurement is composite and may have restarted)
			}

			return GetResistivityMeasurementResultsJson();
		}

		/// <summary>
		/// Starts the resistivity measurement. Call <see cref="MeasurementRunning"/> in a loop whether it is still running, and then call <see cref="GetResistivityMeasurementResults"/> to obtain the results.
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		[Scriptable]
		public void StartMeasureResistivity(ResistivityMeasurementSetup setup)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

			StartMeasurementStatus("resistivity");

			if (IsSimulated)
			{
				simulator.StartMeasureResistivity(setup, SimulatedResistivityMeasurementTime);
				return;
			}

			Write(setup.GenerateStartMeasurementCommand(FirmwareVersion));
		}

		/// <summary>
		/// Gets the results from the resistivity measurement (and clears all registers)
		/// </summary>
		/// <returns>results</returns>
		[Scriptable]
		public ResistivityMeasurementResult GetResistivityMeasurementResults()
		{
			string json = GetResistivityMeasurementResultsJson();
			return JsonSerializer<ResistivityMeasurementResult>.CreateFromString(json, SpecialConverters);
		}

		/// <summary>
		/// Gets the results from the resistivity measurement (and clears all registers)
		/// </summary>
		/// <returns>results</returns>
		[Scriptable]
		public string GetResistivityMeasurementResultsJson()
		{
			ThrowIfNotConnected();

			Log("Getting resistivity measurement result");

			if (IsSimulated)
			{
				SetStatusIdle();
				return simulator.GetResistivityMeasurementResultsJson();
			}

			return Query(ResistivityMeasurementResultQuery);
		}

		#endregion

		#region Contact Check

		/// <summary>
		/// Measures contact check using the active measurement configuration
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		/// <returns>results</returns>
		[Scriptable]
		public ContactCheckMeasurementResult MeasureContactCheck(ContactCheckMeasurementSetup setup)
		{
			string json = MeasureContactCheckJson(setup);
			return JsonSerializer<ContactCheckMeasurementResult>.CreateFromString(json, SpecialConverters);
		}

		/// <summary>
		/// Measures contact check using the active measurement configuration
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		/// <returns>results</returns>
		[Scriptable]
		public string MeasureContactCheckJson(ContactCheckMeasurementSetup setup)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			// Contact check always samples for one power-line cycle, whatever the setup's Nplc.
			setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(1); // contact check measurement only uses 1 plc and is not configurable

			if (IsSimulated)
			{
				try
				{
					cancellationTokenSource = new CancellationTokenSource();
					StartMeasurementStatus("contact check");

					return simulator.MeasureContactCheckJson(setup);
				}
				finally
				{
					cancellationTokenSource.SafeDispose();
					cancellationTokenSource = null;

					SetStatusIdle();
				}
			}

			try
			{
				cancellationTokenSource = new CancellationTokenSource();
				StartMeasureContactCheck(setup);

				// need to wait until not measuring anymore
				var mre = new ManualResetEventSlim();
				do
				{
					mre.Wait(StatusPollInterval, cancellationTokenSource.Token);
				}
				while (MeasurementRunning && !cancellationTokenSource.IsCancellationRequested);

				if (cancellationTokenSource.IsCancellationRequested) throw new OperationCanceledException();
			}
			finally
			{
				cancellationTokenSource.SafeDispose();
				cancellationTokenSource = null;

				_ = MeasurementRunning; // force state update (need to re-send idle because measurement is composite and may have restarted)
			}

			return GetContactCheckMeasurementResultsJson();
		}

		/// <summary>
		/// Starts the contact check measurement. Call <see cref="MeasurementRunning"/> in a loop whether it is still running, and then call <see cref="GetContactCheckMeasurementResults"/> to obtain the results.
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		[Scriptable]
		public void StartMeasureContactCheck(ContactCheckMeasurementSetup setup)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(1); // contact check measurement only uses 1 plc and is not configurable

			StartMeasurementStatus("contact check");

			if (IsSimulated)
			{
				// The simulated contact check is started with the status poll interval as its time
				// argument.
				simulator.StartMeasureContactCheck(setup, StatusPollInterval);
				return;
			}

			Write(setup.GenerateStartMeasurementCommand(FirmwareVersion));
		}

		/// <summary>
		/// Measures contact check optimization, which attempts to automatically find the optimal bias value (current and voltage) for the sample under test
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		/// <returns>success = R2 value meets user defined threshold</returns>
		[Scriptable]
		public ContactCheckMeasurementResult MeasureContactCheckOptimization(ContactCheckOptimizationMeasurementSetup setup)
		{
			setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);
			string json = MeasureContactCheckOptimizationJson(setup);
			return JsonSerializer<ContactCheckMeasurementResult>.CreateFromString(json, SpecialConverters);
		}

		/// <summary>
		/// Measures contact check optimization, which attempts to automatically find the optimal bias value (current and voltage) for the sample under test
		/// </summary>
		/// <param name="maxCurrentInAmps">Maximum current allowed for the current source in the XX.XXXuA (per 2.2.16.C14 of MASTER Commands and Queries Programmer's reference manual)</param>
		/// <param name="maxVoltageInVolts">Maximum voltage allowed for the voltage source in the XX.XXXmV (per 2.2.16.C14 of MASTER Commands and Queries Programmer's reference manual)</param>
		/// <param name="numberOfPoints">Number of points to use for averaging the result (DEFAULT=3) (per 2.2.16.C14 of MASTER Commands and Queries Programmer's reference manual) (use SpecialNumber.Auto for auto mode)</param>
		/// <param name="desiredMinRSquared">Minimum R2 value from the measurement required before the optimization will stop (per 2.2.16.C14 of MASTER Commands and Queries Programmer's reference manual)</param>
		/// <returns>success = R2 value meets user defined threshold</returns>
		[Scriptable]
		public ContactCheckMeasurementResult MeasureContactCheckOptimization(SpecialDouble maxCurrentInAmps, SpecialDouble maxVoltageInVolts, SpecialInteger numberOfPoints, SpecialDouble desiredMinRSquared)
		{
			string json = MeasureContactCheckOptimizationJson(maxCurrentInAmps, maxVoltageInVolts, numberOfPoints, desiredMinRSquared);
			return JsonSerializer<ContactCheckMeasurementResult>.CreateFromString(json, SpecialConverters);
		}

		/// <summary>
		/// Measures contact check optimization, which attempts to automatically find the optimal bias value (current and voltage) for the sample under test
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		/// <returns>success = R2 value meets user defined threshold</returns>
		[Scriptable]
		public string MeasureContactCheckOptimizationJson(ContactCheckOptimizationMeasurementSetup setup)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

			if (IsSimulated)
			{
				try
				{
					cancellationTokenSource = new CancellationTokenSource();
					StartMeasurementStatus("contact check with optimization");

					return simulator.MeasureContactCheckOptimizationJson(setup, cancellationTokenSource.Token, SimulatedContactCheckOptimizationMeasurementTime);
				}
				finally
				{
					cancellationTokenSource.SafeDispose();
					cancellationTokenSource = null;

					SetStatusIdle();
				}
			}

			try
			{
				cancellationTokenSource = new CancellationTokenSource();
				StartMeasureContactCheckOptimization(setup);

				// need to wait until not measuring anymore
				var mre = new ManualResetEventSlim();
				do
				{
					mre.Wait(StatusPollInterval, cancellationTokenSource.Token);
				}
				while (MeasurementRunning && !cancellationTokenSource.IsCancellationRequested);

				if (cancellationTokenSource.IsCancellationRequested) throw new OperationCanceledException();
			}
			finally
			{
				cancellationTokenSource.SafeDispose();
				cancellationTokenSource = null;

				_ = MeasurementRunning; // force state update (need to re-send idle because measurement is composite and may have restarted)
			}

			return GetContactCheckMeasurementResultsJson();
		}

		/// <summary>
		/// Measures contact check optimization, which attempts to automatically find the optimal bias value (current and voltage) for the sample under test
		/// </summary>
		/// <param name="maxCurrentInAmps">Maximum current allowed for the current source in the XX.XXXuA (per 2.2.16.C14 of MASTER Commands and Queries Programmer's reference manual)</param>
		/// <param name="maxVoltageInVolts">Maximum voltage allowed for the voltage source in the XX.XXXmV (per 2.2.16.C14 of MASTER Commands and Queries Programmer's reference manual)</param>
		/// <param name="numberOfPoints">Number of points to use for averaging the result (DEFAULT=3) (per 2.2.16.C14 of MASTER Commands and Queries Programmer's reference manual)</param>
		/// <param name="desiredMinRSquared">Minimum R2 value from the measurement required before the optimization will stop (per 2.2.16.C14 of MASTER Commands and Queries Programmer's reference manual) (use SpecialNumber.Auto for auto mode)</param>
		/// <returns>success = R2 value meets user defined threshold</returns>
		[Scriptable]
		public string MeasureContactCheckOptimizationJson(SpecialDouble maxCurrentInAmps, SpecialDouble maxVoltageInVolts, SpecialInteger numberOfPoints, SpecialDouble desiredMinRSquared)
		{
			var setup = new ContactCheckOptimizationMeasurementSetup
			{
				MaxCurrentInAmps = maxCurrentInAmps,
				MaxVoltageInVolts = maxVoltageInVolts,
				NumberOfPoints = numberOfPoints,
				MinimumRSquared = desiredMinRSquared,
				Nplc = 1
			};

			return MeasureContactCheckOptimizationJson(setup);
		}

		/// <summary>
		/// Measures contact check optimization, which attempts to automatically find the optimal bias value (current and voltage) for the sample under test
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		[Scriptable]
		public void StartMeasureContactCheckOptimization(ContactCheckOptimizationMeasurementSetup setup)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

			StartMeasurementStatus("contact check with optimization");

			if (IsSimulated)
			{
				simulator.StartMeasureContactCheckOptimization(setup, StatusPollInterval);
				return;
			}

			Write(setup.GenerateStartMeasurementCommand(FirmwareVersion));
		}

		/// <summary>
		/// Measures contact check optimization, which attempts to automatically find the optimal bias value (current and voltage) for the sample under test
		/// </summary>
		/// <param name="maxCurrentInAmps">Maximum current allowed for the current source in the XX.XXXuA (per 2.2.16.C14 of MASTER Commands and Queries Programmer's reference manual)</param>
		/// <param name="maxVoltageInVolts">Maximum voltage allowed for the voltage source in the XX.XXXmV (per 2.2.16.C14 of MASTER Commands and Queries Programmer's reference manual)</param>
		/// <param name="numberOfPoints">Number of points to use for averaging the result (DEFAULT=3) (per 2.2.16.C14 of MASTER Commands and Queries Programmer's reference manual) (use SpecialNumber.Auto for auto mode)</param>
		/// <param name="desiredMinRSquared">Minimum R2 value from the measurement required before the optimization will stop (per 2.2.16.C14 of MASTER Commands and Queries Programmer's reference manual)</param>
		[Scriptable]
		public void StartMeasureContactCheckOptimization(SpecialDouble maxCurrentInAmps, SpecialDouble maxVoltageInVolts, SpecialInteger numberOfPoints, SpecialDouble desiredMinRSquared)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			var setup = new ContactCheckOptimizationMeasurementSetup
			{
				MaxCurrentInAmps = maxCurrentInAmps,
				MaxVoltageInVolts = maxVoltageInVolts,
				NumberOfPoints = SpecialInteger.Create(numberOfPoints),
				MinimumRSquared = desiredMinRSquared,
				SamplingTimeInSeconds = GetSamplingTimeInSeconds(1)
			};

			StartMeasurementStatus("contact check with optimization");

			if (IsSimulated)
			{
				simulator.StartMeasureContactCheckOptimization(setup, StatusPollInterval);
				return;
			}

			Write(setup.GenerateStartMeasurementCommand(FirmwareVersion));
		}

		/// <summary>
		/// Gets the results from the contact check measurement
		/// </summary>
		/// <returns>results</returns>
		[Scriptable]
		public ContactCheckMeasurementResult GetContactCheckMeasurementResults()
		{
			string json = GetContactCheckMeasurementResultsJson();
			return JsonSerializer<ContactCheckMeasurementResult>.CreateFromString(json, SpecialConverters);
		}

		/// <summary>
		/// Gets the results from the contact check measurement
		/// </summary>
		/// <returns>results</returns>
		[Scriptable]
		public string GetContactCheckMeasurementResultsJson()
		{
			ThrowIfNotConnected();

			Log("Getting contact check result");

			if (IsSimulated)
			{
				return simulator.GetContactCheckMeasurementResultsJson();
			}

			return Query(ContactCheckMeasurementResultQuery);
		}

		/// <summary>
		/// Gets diagnostics from contact check optimization measurement (a separate result from <see cref="GetContactCheckMeasurementResults"/>)
		/// </summary>
		/// <returns>Measurement Diagnostics</returns>
		[Scriptable]
		public ContactCheckDiagnosticResults GetContactCheckDiagnosticResults()
		{
			string json = GetContactCheckDiagnosticResultsJson();
			return JsonSerializer<ContactCheckDiagnosticResults>.CreateFromString(json, SpecialConverters);
		}

		/// <summary>
		/// Gets diagnostics from contact check optimization measurement as JSON
		/// </summary>
		/// <returns>Measurement Diagnostics</returns>
		[Scriptable]
		public string GetContactCheckDiagnosticResultsJson()
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			Log("Getting contact check diagnostics");

			if (IsSimulated)
			{
				return simulator.GetContactCheckDiagnosticResultsJson();
			}

			return Query(ContactCheckMeasurementDiagnosticsQuery);
		}

		#endregion

		#region FastHall

		/// <summary>
		/// Measures FastHall using the active measurement configuration
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		/// <returns>results</returns>
		[Scriptable]
		public FastHallMeasurementResult MeasureFastHall(FastHallMeasurementSetup setup)
		{
			string json = MeasureFastHallJson(setup);
			return JsonSerializer<FastHallMeasurementResult>.CreateFromString(json, SpecialConverters);
		}

		/// <summary>
		/// Measures FastHall using the active measurement configuration
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		/// <returns>results</returns>
		[Scriptable]
		public string MeasureFastHallJson(FastHallMeasurementSetup setup)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

			if (IsSimulated)
			{
				try
				{
					cancellationTokenSource = new CancellationTokenSource();
					StartMeasurementStatus("FastHall™");

					return simulator.MeasureFastHallJson(setup, cancellationTokenSource.Token, SimulatedFastHallMeasurementTime);
				}
				finally
				{
					cancellationTokenSource.SafeDispose();
					cancellationTokenSource = null;

					SetStatusIdle();
				}
			}

			try
			{
				cancellationTokenSource = new CancellationTokenSource();
				StartMeasureFastHall(setup);

				// need to wait until not measuring anymore
				var mre = new ManualResetEventSlim();
				do
				{
					mre.Wait(StatusPollInterval, cancellationTokenSource.Token);
				}
				while (MeasurementRunning && !cancellationTokenSource.IsCancellationRequested);

				if (cancellationTokenSource.IsCancellationRequested) throw new OperationCanceledException();
			}
			finally
			{
				cancellationTokenSource.SafeDispose();
				cancellationTokenSource = null;

				_ = MeasurementRunning; // force state update (need to re-send idle because measurement is composite and may have restarted)
			}

			return GetFastHallMeasurementResultsJson();
		}

		/// <summary>
		/// Starts the FastHall measurement. Call <see cref="MeasurementRunning"/> in a loop whether it is still running, and then call <see cref="GetFastHallMeasurementResults"/> to obtain the results.
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		[Scriptable]
		public void StartMeasureFastHall(FastHallMeasurementSetup setup)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

			StartMeasurementStatus("FastHall™");

			if (IsSimulated)
			{
				// In simulation the FastHall run is started with a fixed 937 argument rather than
				// SimulatedFastHallMeasurementTime.
				simulator.StartMeasureFastHall(setup, 937);
				return;
			}

			Write(setup.GenerateStartMeasurementCommand(FirmwareVersion));
		}

		/// <summary>
		/// Gets the results from the FastHall measurement
		/// </summary>
		/// <returns>results</returns>
		[Scriptable]
		public FastHallMeasurementResult GetFastHallMeasurementResults()
		{
			string json = GetFastHallMeasurementResultsJson();
			return JsonSerializer<FastHallMeasurementResult>.CreateFromString(json, SpecialConverters);
		}

		/// <summary>
		/// Gets the results from the FastHall measurement
		/// </summary>
		/// <returns>results</returns>
		[Scriptable]
		public string GetFastHallMeasurementResultsJson()
		{
			ThrowIfNotConnected();

			Log("Getting FastHall™ measurement result");

			if (IsSimulated)
			{
				return simulator.GetFastHallMeasurementResultsJson();
			}

			return Query(FastHallMeasurementResultQuery);
		}

		#endregion

		#region DC Hall

		/// <summary>
		/// Measures DC Hall using the active measurement configuration
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		[Scriptable]
		public void MeasureDcHall(DcHallMeasurementSetup setup)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

			if (IsSimulated)
			{
				try
				{
					cancellationTokenSource = new CancellationTokenSource();
					StartMeasurementStatus("DC Hall");
					simulator.MeasureDcHall(setup, cancellationTokenSource.Token, SimulatedDcHallMeasurementTime);

					if (setup.WithFieldReversal)
					{
						UpdateStatus(InstrumentStatus.Waiting, "A DC Hall measurement is waiting for field reversal");
					}
					else
					{
						SetStatusIdle();
					}
				}
				catch (Exception)
				{
					SetStatusIdle();
					throw;
				}
				finally
				{
					cancellationTokenSource.SafeDispose();
					cancellationTokenSource = null;
				}

				return;
			}

			try
			{
				cancellationTokenSource = new CancellationTokenSource();
				StartMeasureDcHall(setup);

				// need to wait until not measuring anymore
				var mre = new ManualResetEventSlim();
				do
				{
					mre.Wait(StatusPollInterval, cancellationTokenSource.Token);

					// If we are not waiting until the end and the measurement is not running, or if we ARE waiting until the end and the measurement is waiting...
					if ((!setup.WithFieldReversal && !IsDcHallMeasurementRunning) || (setup.WithFieldReversal && IsDcHallMeasurementWaiting))
					{
						// ... stop running
						break;
					}
				}
				while (!cancellationTokenSource.IsCancellationRequested);

				// Update the status to idle
				if (cancellationTokenSource.IsCancellationRequested)
				{
					SetStatusIdle();

					throw new OperationCanceledException();
				}

				// The measurement is left paused on the instrument; MeasureDcHallContinueJson or
				// StartMeasureDcHallContinue must be called to finish it and get results.
				if (setup.WithFieldReversal)
				{
					SetStatusWaiting();
				}
			}
			finally
			{
				cancellationTokenSource.SafeDispose();
				cancellationTokenSource = null;

				_ = MeasurementRunning; // force state update (need to re-send waiting because measurement is composite and may have restarted)
			}
		}

		/// <summary>
		/// Continues a DC hall measurement after a field reversal
		/// </summary>
		/// <returns>Result</returns>
		[Scriptable]
		public string MeasureDcHallContinueJson()
		{
			ThrowIfNotConnected();

			// Continuing is only allowed while the instrument reports the DC Hall measurement
			// paused for field reversal.
			if (!IsDcHallMeasurementWaiting)
			{
				throw new InvalidOperationException("No DC Hall measurement is in progress");
			}

			StartMeasurementStatus("continued DC hall");

			if (IsSimulated)
			{
				try
				{
					cancellationTokenSource = new CancellationTokenSource();
					StartMeasurementStatus("DC Hall");

					return simulator.MeasureDcHallContinueJson(cancellationTokenSource.Token, SimulatedDcHallMeasurementTime);
				}
				finally
				{
					cancellationTokenSource.SafeDispose();
					cancellationTokenSource = null;

					SetStatusIdle();
				}
			}

			try
			{
				cancellationTokenSource = new CancellationTokenSource();
				Write(ContinueDcHallMeasurementCommand);

				// need to wait until not measuring anymore
				var mre = new ManualResetEventSlim();
				do
				{
					mre.Wait(StatusPollInterval, cancellationTokenSource.Token);
				}
				while (MeasurementRunning && !cancellationTokenSource.IsCancellationRequested);

				if (cancellationTokenSource.IsCancellationRequested) throw new OperationCanceledException();
			}
			finally
			{
				// Idle is set before the token is disposed so the pane leaves Measuring even when
				// the wait throws.
				SetStatusIdle();

				cancellationTokenSource.SafeDispose();
				cancellationTokenSource = null;

				_ = MeasurementRunning; // force state update (need to re-send idle because measurement is composite and may have restarted)
			}

			return GetDcHallMeasurementResultsJson();
		}

		/// <summary>
		/// Starts the DC hall measurement. Call <see cref="MeasurementRunning"/> in a loop whether it is still running, and then call <see cref="GetDcHallMeasurementResults"/> to obtain the results.
		/// </summary>
		/// <param name="setup">Settings to use for the measurement</param>
		[Scriptable]
		public void StartMeasureDcHall(DcHallMeasurementSetup setup)
		{
			ThrowIfNotConnected();
			ThrowIfMeasureInProgress();

			setup.SamplingTimeInSeconds = GetSamplingTimeInSeconds(setup.Nplc);

			StartMeasurementStatus("DC Hall");

			if (IsSimulated)
			{
				simulator.StartMeasureDcHall(setup, 937);
				return;
			}

			Write(setup.GenerateStartMeasurementCommand(FirmwareVersion));
		}

		/// <summary>
		/// Continues a DC hall measurement after a field reversal
		/// </summary>
		/// <returns>Result</returns>
		[Scriptable]
		public DcHallMeasurementResult MeasureDcHallContinue()
		{
			string json = MeasureDcHallContinueJson();
			return JsonSerializer<DcHallMeasurementResult>.CreateFromString(json, SpecialConverters);
		}

		/// <summary>
		/// Continues a DC hall measurement after a field reversal
		/// </summary>
		[Scriptable]
		public void StartMeasureDcHallContinue()
		{
			ThrowIfNotConnected();

			if (!IsDcHallMeasurementWaiting)
			{
				throw new InvalidOperationException("No DC Hall measurement is in progress");
			}

			StartMeasurementStatus("continued DC hall");

			if (IsSimulated)
			{
				// In simulation the continue runs synchronously here, and the command is still
				// written afterwards as well.
				cancellationTokenSource = new CancellationTokenSource();
				simulator.MeasureDcHallContinueJson(cancellationTokenSource.Token, SimulatedDcHallMeasurementTime);
				cancellationTokenSource.SafeDispose();
				cancellationTokenSource = null;
			}

			Write(ContinueDcHallMeasurementCommand);
		}

		/// <summary>
		/// Gets the results from the DC Hall measurement
		/// </summary>
		/// <returns>results</returns>
		[Scriptable]
		public DcHallMeasurementResult GetDcHallMeasurementResults()
		{
			string json = GetDcHallMeasurementResultsJson();
			return JsonSerializer<DcHallMeasurementResult>.CreateFromString(json, SpecialConverters);
		}

		/// <summary>
		/// Gets the results from the DC Hall measurement
		/// </summary>
		/// <returns>results</returns>
		[Scriptable]
		public string GetDcHallMeasurementResultsJson()
		{
			ThrowIfNotConnected();

			Log("Getting DC Hall measurement result");

			if (IsSimulated)
			{
				return simulator.GetDcHallMeasurementResultsJson();
			}

			return Query(DcHallMeasurementResultQuery);
		}

		#endregion

		/// <inheritdoc />
		public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
		{
			string id = templateService.AddTemplate(this);
			monitorPaneTemplate = templateService.GetTemplate(id);

			// Update the IO Panel control
			monitorPaneTemplate.ConnectionSwitchEnabled = true;
			monitorPaneTemplate.StatusVisible = true;
			monitorPaneTemplate.ValueVisible = false;
			monitorPaneTemplate.Header = "M91 FastHall™ (\"" + Name + "\")";

			// The timer re-applies the last status every RefreshIntervalMilliseconds so the pane
			// stays current even if a status change was made outside this driver's calls.
			monitorPaneTemplate.RefreshTimer.Tick += RefreshTimer_Tick;
			monitorPaneTemplate.RefreshTimer.Interval = TimeSpan.FromMilliseconds(RefreshIntervalMilliseconds);
			monitorPaneTemplate.RefreshTimer.Start();

			UpdateStatus(InstrumentStatus.Disconnected);
		}

		/// <inheritdoc />
		public override void AddToUtilities(IUtilityTemplateService templateService)
		{
			// No utilities for this driver
		}

		/// <inheritdoc />
		public override void CancelLongRunningProcesses()
		{
			// cancel
			if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
			{
				cancellationTokenSource.SafeCancel();
			}

			try
			{
				// After cancelling the wait, the instrument itself is told to stop; communication
				// errors are logged rather than thrown so cancellation always completes.
				ResetRunningMeasurement();
			}
			catch (InstrumentCommunicationException ex)
			{
				Log($"Error resetting running measurement while cancelling: {ex}", Category.Warn);
			}
		}

		/// <inheritdoc />
		public override DeviceSettings GetDefaultSettings()
		{
			return new M91FastHallSettings();
		}

		/// <inheritdoc />
		public override void Initialize()
		{
			// Instrument is now ready for action
			SetStatusIdle();
		}

		/// <inheritdoc />
		[Scriptable]
		public override void Write(string command)
		{
			base.Write(command);

			// Every Write and Query drains the instrument's error queue afterwards and throws if
			// anything was queued, so a command error surfaces at the call that caused it rather
			// than at a later unrelated call.
			List<string> errors = GetAllErrors();
			if (errors.Count > 0) throw new ScpiErrorException(errors, command);
		}

		/// <inheritdoc />
		[Scriptable]
		public override string Query(string query)
		{
			string result = base.Query(query);

			// The result is read before the error check, so a query that queued an error throws
			// and its result is lost.
			List<string> errors = GetAllErrors();
			if (errors.Count > 0) throw new ScpiErrorException(errors, query);

			return result;
		}

		/// <inheritdoc />
		public override void Disconnect()
		{
			base.Disconnect();

			UpdateStatus(InstrumentStatus.Disconnected);
		}

		private void RefreshTimer_Tick(object sender, EventArgs e)
		{
			UpdateStatus(CurrentStatus);
		}

		/// <summary>
		/// Throws an exception if the M91 reports that it is in the middle of a measurement
		/// </summary>
		/// <exception cref="InvalidOperationException">Thrown if measurement is in progress</exception>
		private void ThrowIfMeasureInProgress()
		{
			if (MeasurementRunning)
			{
				throw new InvalidOperationException("A measurement is already in progress");
			}
		}

		/// <summary>
		/// Update the M91's status to be displayed on the monitor pane.
		/// </summary>
		/// <param name="status">The status of the M91 </param>
		/// <param name="toolTip">Tooltip to display, if any</param>
		/// <param name="measurement">The measurement being run, if any.</param>
		private void UpdateStatus(InstrumentStatus status, string toolTip = null, string measurement = null)
		{
			monitorPaneTemplate.StatusTooltipVisible = !string.IsNullOrWhiteSpace(toolTip);
			monitorPaneTemplate.StatusTooltip = toolTip;
			CurrentStatus = status;

			// Only the Measuring status appends the measurement name, e.g. "Connected, measuring "
			// followed by "four-wire".
			if (status != InstrumentStatus.Measuring)
			{
				monitorPaneTemplate.Status = status.GetDescription();
			}
			else
			{
				monitorPaneTemplate.Status = status.GetDescription() + measurement;
			}
		}

		/// <summary>
		/// Updates the monitor pane with the expected status for here on out until the measurement is finished.
		/// </summary>
		/// <param name="measurement">the type of measurement starting</param>
		private void StartMeasurementStatus(string measurement)
		{
			// Marked as started before the instrument confirms it, so the first MeasurementRunning
			// poll that sees running does not count as a change.
			measurementStarted = true;
			measurementWaiting = false;
			Log("Starting " + measurement);
			// The existing tooltip is passed back so starting a measurement keeps whatever
			// connection text the pane already shows.
			UpdateStatus(InstrumentStatus.Measuring, monitorPaneTemplate.StatusTooltip, measurement);
		}

		/// <summary>
		/// Reset the currently running measurement
		/// </summary>
		/// <param name="isRunningCheck">Method to check if the corresponding measurement is running</param>
		/// <param name="resetMeasurementCommand">Command to reset the corresponding measurement</param>
		/// <param name="secondAttempt">Internal flag for if this is the second attempt to reset a measurement in case of communication error from this call</param>
		/// <returns>true if measurement was running and we tried a reset. false, if otherwise.</returns>
		private bool ResetMeasurement(Func<bool> isRunningCheck, string resetMeasurementCommand, bool secondAttempt = false)
		{
			bool resetAttempted = false;

			try
			{
				if (isRunningCheck.Invoke())
				{
					resetAttempted = true;
					// Uses base.Write rather than the overridden Write so the error queue is not
					// drained and turned into an exception here; a ScpiErrorException raised by
					// the running check is retried once below.
					base.Write(resetMeasurementCommand);
					// Blocks for up to 30000 ms on *OPC? so the next reset check sees the
					// measurement actually stopped; a shorter wait could let the next query fail
					// while the instrument is still finishing.
					base.Query("*OPC?", 30000); // in case last measurement is still in the middle of running, this is how we wait until it is done
				}
			}
			catch (ScpiErrorException)
			{
				// On the retry a second ScpiErrorException propagates to the caller instead of
				// recursing again, so at most two attempts are made per measurement type.
				if (secondAttempt) throw; // don't handle twice
				// The retry's return value is discarded, so a reset that only succeeds on the
				// second attempt still reports false and ResetRunningMeasurement goes on to check
				// the next measurement type.
				ResetMeasurement(isRunningCheck, resetMeasurementCommand, true);
			}

			return resetAttempted;
		}

		/// <summary>
		/// Sets the status to idle, possibly adding USB via the connection used. Make sure to call this method since it also refreshes the tool tip as well.
		/// </summary>
		private void SetStatusIdle()
		{
			// The current interface name is shown as the tooltip so the pane tells which
			// connection is in use.
			UpdateStatus(InstrumentStatus.Idle, Settings.CurrentInterface);
		}

		/// <summary>
		/// Sets the status to waiting on field reversal
		/// </summary>
		private void SetStatusWaiting()
		{
			UpdateStatus(InstrumentStatus.Waiting, "A DC Hall measurement is waiting for field reversal");
		}

		/// <summary>
		/// Logs a general message
		/// </summary>
		/// <param name="message">Message</param>
		/// <param name="category">Category</param>
		private void Log(string message, Category category = Category.Info)
		{
			platformLogger.Log($"{DriverName} ({Name}):  {message}", category);
		}

		/// <summary>
		/// Gets sampling time in seconds of the instrument's current oscillation time on the current PLC.<para />
		/// This differs from <see cref="Nplc"/>
		/// </summary>
		/// <param name="nplc">Sampling time setting</param>
		/// <returns>Sampling time setting in seconds</returns>
		private SpecialDouble GetSamplingTimeInSeconds(double nplc)
		{
			var settings = (M91FastHallSettings)Settings;
			// One power-line cycle lasts 1/60 s at 60 Hz and 1/50 s otherwise; for example 10 NPLC
			// gives 10/60 ≈ 0.1667 s at 60 Hz and 10/50 = 0.2 s at 50 Hz.
			double value = settings.OperationFrequency == OperationFrequency.Hz60 ? (1d / 60) * nplc : (1d / 50) * nplc;
			return SpecialDouble.Create(value);
		}

		/// <summary>
		/// 32-bit status register
		/// </summary>
		[Flags]
		public enum OperationStatusRegister
		{
			/// <summary>
			/// No Error
			/// </summary>
			[Description("No error")]
			None = 0,

			/// <summary>
			/// Measuring done
			/// </summary>
			[Description("Measuring done")]
			MeasuringDone = 1 << 4
		}

		/// <summary>
		/// 32-bit Status Register that indicates whether instrument is operating in-specification.<para />
		/// A bit is reset to 0 when the event occurs.
		/// </summary>
		[Flags]
		public enum QuestionableConditionRegister
		{
			/// <summary>
			/// No Error
			/// </summary>
			[Description("No error")]
			None = 0,

			/// <summary>
			/// Source in voltage compliance/current limit
			/// </summary>
			[Description("Source in voltage compliance/current limit")]
			ComplianceLimit = 1 << 0,

			/// <summary>
			/// Resistivity value is negative
			/// </summary>
			[Description("Resistivity value is negative")]
			ResistivityValueNegative = 1 << 1,

			/// <summary>
			/// Current measurement overload
			/// </summary>
			[Description("Current measurement overload")]
			CurrentMeasurementOverload = 1 << 5,

			/// <summary>
			/// Voltage measurement overload
			/// </summary>
			[Description("Voltage measurement overload")]
			VoltageMeasurementOverload = 1 << 6,

			/// <summary>
			/// Inter-processor communication error
			/// </summary>
			[Description("Inter-processor communication error")]
			InterProcessorCommunicationError = 1 << 9,

			/// <summary>
			/// Measured R^2 value less than minimum user-defined R^2 value
			/// </summary>
			[Description("Measured R^2 value less than minimum user-defined R^2 value")]
			RSquaredValueOutOfRange = 1 << 12,

			/// <summary>
			/// Calculated F value out of acceptable range (for contact check optimization only)
			/// </summary>
			[Description("Calculated F value out of acceptable range")]
			FValueOutOfRange = 1 << 13,

			/// <summary>
			/// Temperature compensation Error
			/// </summary>
			[Description("Temperature compensation Error")]
			GeometryOutOfRange = 1 << 14
		}

		/// <summary>
		/// State of the M91 for monitor tab
		/// </summary>
		private enum InstrumentStatus
		{
			[Description("Disconnected")]
			Disconnected, // Disconnected
			[Description("Connected, waiting")]
			Waiting, // Connected, waiting
			[Description("Connected, idle")]
			Idle, // Connected, idle
			[Description("Connected, measuring ")]
			Measuring // Connected, busy
		}
	}
}
