// Stand-in for the host's driver framework (MCSPlatformCommon.*): device settings with their
// interfaces, the instrument driver base class with its communicator, the SCPI helpers and the
// monitor pane. No real interface is reachable here: only the simulator interface connects, and
// its communicator answers from SimulatorSettings.SimulatedCommands.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Timers;
using Ivi.Visa;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure;
using Prism.Regions;

namespace Ivi.Visa
{
    /// <summary>
    /// Every member here takes its default numbering, so DtrDsr is 3 and the enum has no Flags
    /// attribute. In Ivi.Visa the enum is a flags enum whose members follow the VISA flow-control
    /// constants, with DtrDsr at 4. Numeric values cast or saved from this stub therefore differ
    /// from the library's.
    /// </summary>
    public enum SerialFlowControlModes { None, XOnXOff, RtsCts, DtrDsr }

    public enum SerialParity { None, Odd, Even, Mark, Space }

    /// <summary>
    /// The members are numbered 0, 1 and 2 here. In Ivi.Visa they carry the VISA stop-bit constants
    /// 10, 15 and 20 (tenths of a bit). A stop-bits setting stored or compared as a number here
    /// will not match one made with the library.
    /// </summary>
    public enum SerialStopBitsMode { One, OneAndOneHalf, Two }
}

namespace MCSPlatformCommon.Settings
{
    public enum DriverCategory { Instrument, FieldController, TemperatureController, Other }

    [DataContract(Namespace = "")]
    [KnownType(typeof(SimulatorSettings)), KnownType(typeof(SerialSettings)), KnownType(typeof(TcpipSocketSettings))]
    [KnownType(typeof(NativeSerialSettings)), KnownType(typeof(NativeTcpipSocketSettings)), KnownType(typeof(GpibSettings))]
    public abstract class InterfaceSettings
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string CommunicationLoggerName { get; set; }
        [DataMember] public int TimeoutInMilliseconds { get; set; }
    }

    /// <summary>The simulator interface: a query is answered from <see cref="SimulatedCommands"/>.</summary>
    [DataContract(Namespace = "")]
    public class SimulatorSettings : InterfaceSettings
    {
        public SimulatorSettings() { Name = "Simulator"; }

        [DataMember] public Dictionary<string, string> SimulatedCommands { get; set; } = new Dictionary<string, string>();
    }

    [DataContract(Namespace = "")]
    public abstract class RealInterfaceSettings : InterfaceSettings
    {
        [DataMember] public bool DisableTerminationSettingsChanges { get; set; }
        [DataMember] public bool TerminationCharacterEnabled { get; set; }
        [DataMember] public byte TerminationCharacter { get; set; }
    }

    [DataContract(Namespace = "")]
    public class SerialSettings : RealInterfaceSettings
    {
        public SerialSettings() { Name = "Serial"; }

        [DataMember] public int BaudRate { get; set; }
        [DataMember] public short DataBits { get; set; }
        [DataMember] public SerialFlowControlModes FlowControl { get; set; }
        [DataMember] public SerialParity Parity { get; set; }
        [DataMember] public string Port { get; set; }
        [DataMember] public SerialStopBitsMode StopBits { get; set; }
        [DataMember] public bool DisableSerialSettingsChanges { get; set; }
        [DataMember] public int MaximumQueryStringLength { get; set; }
    }

    [DataContract(Namespace = "")]
    public class TcpipSocketSettings : RealInterfaceSettings
    {
        public TcpipSocketSettings() { Name = "TCPIP Socket"; }

        [DataMember] public short Board { get; set; }
        [DataMember] public string IpAddress { get; set; }
        [DataMember] public int Port { get; set; }
    }

    [DataContract(Namespace = "")]
    public class GpibSettings : RealInterfaceSettings
    {
        public GpibSettings() { Name = "GPIB"; }

        [DataMember] public short Address { get; set; }
        [DataMember] public short Board { get; set; }
        [DataMember] public short? SecondaryAddress { get; set; }
    }

    /// <summary>The serial port through the operating system's own driver instead of VISA.</summary>
    [DataContract(Namespace = "")]
    public class NativeSerialSettings : RealInterfaceSettings
    {
        public NativeSerialSettings(SerialSettings serial)
        {
            Serial = serial;
            Name = "Native " + serial.Name;
        }

        [DataMember] public SerialSettings Serial { get; set; }
        [DataMember] public bool DisableSerialSettingsChanges { get; set; }
    }

    /// <summary>The TCP/IP socket through the operating system's own sockets instead of VISA.</summary>
    [DataContract(Namespace = "")]
    public class NativeTcpipSocketSettings : RealInterfaceSettings
    {
        public NativeTcpipSocketSettings(TcpipSocketSettings socket)
        {
            Socket = socket;
            Name = "Native " + socket.Name;
        }

        [DataMember] public TcpipSocketSettings Socket { get; set; }
    }

    /// <summary>A device's settings: its name, the interfaces it supports (the simulator first) and the one in use.</summary>
    [DataContract(Namespace = "")]
    public abstract class DeviceSettings
    {
        protected DeviceSettings()
        {
            SupportedInterfaces = new ObservableCollection<InterfaceSettings> { new SimulatorSettings() };
        }

        [DataMember] public string Name { get; set; }
        [DataMember] public string CurrentInterface { get; set; }
        [DataMember] public ObservableCollection<InterfaceSettings> SupportedInterfaces { get; private set; }
        public string CommunicationLoggerName { get; set; }
        public string IdQuery { get; set; }
        public string InstrumentSignature { get; set; }

        public IList<InterfaceSettings> Interfaces => SupportedInterfaces;

        public InterfaceSettings CurrentInterfaceSettings => SupportedInterfaces.FirstOrDefault(i => i.Name == CurrentInterface);

        public abstract DriverCategory DriverCategory { get; }

        /// <summary>A copy through a data contract round trip into the subtype that <see cref="CreateNewSettings"/> makes.</summary>
        public virtual DeviceSettings Copy()
        {
            DeviceSettings copy = CreateNewSettings();
            copy.Name = Name;
            copy.CurrentInterface = CurrentInterface;
            copy.CommunicationLoggerName = CommunicationLoggerName;
            return copy;
        }

        public override bool Equals(object obj)
        {
            return obj is DeviceSettings other && GetType() == other.GetType() && Name == other.Name && CurrentInterface == other.CurrentInterface;
        }

        public override int GetHashCode() => HashCode.Combine(Name, CurrentInterface);

        public abstract void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings);

        protected abstract DeviceSettings CreateNewSettings();
    }
}

namespace MCSPlatformCommon.Communicators
{
    public class InstrumentCommunicationException : Exception
    {
        public InstrumentCommunicationException(string message) : base(message) { }
    }

    /// <summary>Talks to an instrument over the interface it is opened on.</summary>
    public interface ICommunicator
    {
        void Open(InterfaceSettings settings);

        void Close();

        void Write(string command);

        string Query(string query, int timeoutInMilliseconds);
    }

    /// <summary>
    /// The host's communicator. Here only the simulator interface opens: a query is answered from
    /// its SimulatedCommands (line termination trimmed), an unknown query fails as a real timeout
    /// would, and a write is taken silently.
    /// </summary>
    public class Communicator : ICommunicator
    {
        private SimulatorSettings simulator;

        public void Open(InterfaceSettings settings)
        {
            simulator = settings as SimulatorSettings
                ?? throw new InstrumentCommunicationException($"The {settings?.Name} interface cannot be reached on this machine; use the simulator interface.");
        }

        public void Close() => simulator = null;

        public void Write(string command)
        {
            if (simulator == null) throw new InstrumentCommunicationException("Not connected");
        }

        public string Query(string query, int timeoutInMilliseconds)
        {
            if (simulator == null) throw new InstrumentCommunicationException("Not connected");
            if (simulator.SimulatedCommands.TryGetValue(query, out string answer)) return answer.TrimEnd('\n', '\r');
            throw new InstrumentCommunicationException($"Timeout: no answer to \"{query}\"");
        }
    }
}

namespace MCSPlatformCommon.Drivers
{
    /// <summary>Text helpers for SCPI commands and answers.</summary>
    public static class ScpiUtilities
    {
        public static string ToScpi(this bool value) => value ? "1" : "0";

        /// <summary>The flag as a Visual Basic literal.</summary>
        public static string ToVb(this bool value) => value ? "True" : "False";
    }

    public static class CsvParser
    {
        /// <summary>Splits one CSV line on commas outside double quotes, and strips the quotes.</summary>
        public static string[] ParseCsvLine(string line)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"') quoted = !quoted;
                else if (c == ',' && !quoted) { fields.Add(field.ToString()); field.Clear(); }
                else field.Append(c);
            }

            fields.Add(field.ToString());
            return fields.ToArray();
        }
    }

    public class ScpiErrorException : Exception
    {
        public ScpiErrorException(IReadOnlyList<string> errors, string command)
            : base($"The instrument reported {string.Join("; ", errors)} after \"{command}\"")
        {
            Errors = errors;
            Command = command;
        }

        public ScpiErrorException(IReadOnlyList<string> errors, string command, string source)
            : this(errors, command)
        {
            Source = source;
        }

        public IReadOnlyList<string> Errors { get; }

        public string Command { get; }
    }

    /// <summary>IEEE 488.2 status byte.</summary>
    [Flags]
    public enum StatusRegister
    {
        None = 0,
        ErrorQueueNotEmpty = 4,
        QuestionableStatus = 8,
        MessageAvailable = 16,
        StandardEventStatus = 32,
        RequestService = 64,
        OperationStatus = 128
    }

    /// <summary>IEEE 488.2 standard event status register.</summary>
    [Flags]
    public enum StandardEventStatusRegister
    {
        None = 0,
        OperationComplete = 1,
        RequestControl = 2,
        QueryError = 4,
        DeviceDependentError = 8,
        ExecutionError = 16,
        CommandError = 32,
        UserRequest = 64,
        PowerOn = 128
    }

    /// <summary>The timer of a monitor pane entry (a plain timer here, with the members the drivers use).</summary>
    public class RefreshTimer
    {
        private readonly Timer timer = new Timer { AutoReset = true };

        public RefreshTimer()
        {
            timer.Elapsed += (s, e) => Tick?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Tick;

        public TimeSpan Interval
        {
            get => TimeSpan.FromMilliseconds(timer.Interval);
            set => timer.Interval = value.TotalMilliseconds;
        }

        public void Start() => timer.Start();
    }

    /// <summary>One device's entry in the monitor pane.</summary>
    public interface IMonitorPaneTemplate
    {
        bool ConnectionSwitchEnabled { get; set; }
        bool StatusVisible { get; set; }
        bool ValueVisible { get; set; }
        string Header { get; set; }
        string Status { get; set; }
        string StatusTooltip { get; set; }
        bool StatusTooltipVisible { get; set; }
        RefreshTimer RefreshTimer { get; }
    }

    public interface IMonitorPaneTemplateService
    {
        string AddTemplate(DriverBase driver);

        IMonitorPaneTemplate GetTemplate(string id);
    }

    public interface IUtilityTemplateService
    {
    }

    /// <summary>The monitor pane: one entry per device that adds itself.</summary>
    public class MonitorPane : IMonitorPaneTemplateService
    {
        private readonly Dictionary<string, Template> templates = new Dictionary<string, Template>();

        public IReadOnlyCollection<IMonitorPaneTemplate> Templates => templates.Values;

        public string AddTemplate(DriverBase driver)
        {
            string id = driver.Name + "#" + templates.Count;
            templates[id] = new Template();
            return id;
        }

        public IMonitorPaneTemplate GetTemplate(string id) => templates[id];

        private sealed class Template : IMonitorPaneTemplate
        {
            public bool ConnectionSwitchEnabled { get; set; }
            public bool StatusVisible { get; set; }
            public bool ValueVisible { get; set; }
            public string Header { get; set; }
            public string Status { get; set; }
            public string StatusTooltip { get; set; }
            public bool StatusTooltipVisible { get; set; }
            public RefreshTimer RefreshTimer { get; } = new RefreshTimer();
        }
    }

    /// <summary>What every device driver has: its settings, name and connection.</summary>
    public abstract class DriverBase
    {
        private bool connected;

        public abstract string DriverName { get; }

        public virtual string FriendlyName => DriverName;

        public string Description { get; protected set; }

        public string Version { get; protected set; }

        public DeviceSettings Settings { get; set; }

        public DeviceSettings DeviceSettings => Settings;

        [Scriptable]
        public string Name => Settings?.Name;

        [Scriptable]
        public virtual bool Connected
        {
            get => connected;
            set => connected = value;
        }

        public bool IsSimulated => Settings?.CurrentInterfaceSettings is SimulatorSettings;

        /// <summary>Connects as the device's switch in the monitor pane does.</summary>
        [Scriptable]
        public virtual void Connect()
        {
            Connected = true;
            Initialize();
        }

        [Scriptable]
        public virtual void Disconnect() => Connected = false;

        public virtual void Initialize() { }

        public virtual void AddToMonitorPane(IMonitorPaneTemplateService templateService) { }

        public virtual void AddToUtilities(IUtilityTemplateService templateService) { }

        public virtual void CancelLongRunningProcesses() { }

        public abstract DeviceSettings GetDefaultSettings();

        protected void ThrowIfNotConnected()
        {
            if (!Connected) throw new InvalidOperationException($"{Name} is not connected");
        }
    }

    /// <summary>A SCPI instrument over a communicator.</summary>
    public abstract class InstrumentDriverBase : DriverBase
    {
        private readonly ICommunicator communicator;

        protected InstrumentDriverBase(ICommunicator communicator)
        {
            this.communicator = communicator;
        }

        /// <summary>The answer to the settings' identity query.</summary>
        [Scriptable]
        public string Identity => Query(Settings.IdQuery);

        [Scriptable]
        public virtual int FirmwareVersion => GetXipFirmwareVersion();

        /// <summary>Opens the current interface, checks the identity against the settings' signature, and connects.</summary>
        public override void Connect()
        {
            communicator.Open(Settings.CurrentInterfaceSettings);
            string identity = communicator.Query(Settings.IdQuery, Settings.CurrentInterfaceSettings.TimeoutInMilliseconds);
            if (!identity.StartsWith(Settings.InstrumentSignature, StringComparison.Ordinal))
            {
                communicator.Close();
                throw new InstrumentCommunicationException($"\"{identity}\" is not a {FriendlyName}");
            }

            base.Connect();
        }

        public override void Disconnect()
        {
            Connected = false;
            communicator.Close();
        }

        /// <summary>Signals that the connection is made, for drivers that finish connecting.</summary>
        protected void OnConnectedComplete()
        {
        }

        /// <summary>The firmware version as a number from the date field of the identity, e.g. 0.0.2018102603-pre gives 2018102603.</summary>
        protected int GetXipFirmwareVersion()
        {
            string version = Query(Settings.IdQuery).Split(',').Last();
            string digits = new string(version.Split('.').Last().TakeWhile(char.IsDigit).ToArray());
            return int.Parse(digits, CultureInfo.InvariantCulture);
        }

        [Scriptable]
        public virtual void Write(string command) => communicator.Write(command);

        [Scriptable]
        public virtual string Query(string query) => Query(query, Settings.CurrentInterfaceSettings.TimeoutInMilliseconds);

        public string Query(string query, int timeoutInMilliseconds) => communicator.Query(query, timeoutInMilliseconds);

        [Scriptable]
        public T Query<T>(string query)
        {
            return (T)Convert.ChangeType(Query(query).Trim(), typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The driver registry: a driver that describes itself and the factory that makes one for given settings.</summary>
    public interface IDriverRegistry
    {
        void Register(DriverBase driver, Func<DeviceSettings, DriverBase> factory, object utilities);
    }
}
