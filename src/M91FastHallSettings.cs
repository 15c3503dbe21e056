/*
 * Defines the device settings for the M91 instrument: its identity query, the expected signature,
 * and the connection options it offers. These are native and plain serial and TCP socket settings
 * plus GPIB, with a simulator selected by default and fixed replies for common status queries. The
 * constructor builds all of this for new instances, while OnDeserialized repairs loaded ones: it
 * defaults the interface, adds GPIB when absent and reapplies the locks through
 * UpdateInterfaceSettingsPermissions. OperationFrequency is the extra persisted value, and Copy
 * and Equals account for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Ivi.Visa;
using PrisaDex.MCSPlatform.Utilities;
using Prism.Ioc;
using Prism.Regions;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;

namespace PrisaDex
{
    /// <summary>
    /// An empty data-contract namespace keeps element names unqualified in the serialized settings.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class M91FastHallSettings : DeviceSettings
    {
        public M91FastHallSettings()
        {
            Name = DefaultName;
            CommunicationLoggerName = "M91FastHallCommunicationLogger";
            IdQuery = "*IDN?";
            InstrumentSignature = "PrisaDex,M91";
            // One termination byte is shared by the serial and TCP socket settings;
            // AddGpibSettings repeats the same value as a literal.
            const byte TerminationCharacter = 10;

            // Set up all the interfaces that are supported by this device.
            SerialSettings serial = new SerialSettings
            {
                BaudRate = 921600,
                DataBits = 8,
                FlowControl = SerialFlowControlModes.RtsCts,
                Parity = SerialParity.None,
                Port = "ASRL6",
                StopBits = default(SerialStopBitsMode),
                DisableSerialSettingsChanges = true,
                DisableTerminationSettingsChanges = true,
                MaximumQueryStringLength = 2048,
                TerminationCharacterEnabled = true,
                TerminationCharacter = TerminationCharacter,
                TimeoutInMilliseconds = 30000
            };

            TcpipSocketSettings tcpipSocket = new TcpipSocketSettings
            {
                Board = 0,
                CommunicationLoggerName = serial.CommunicationLoggerName, // We will use the same logger as the serial port.
                IpAddress = "192.168.0.1",
                Port = 8888,
                TerminationCharacter = TerminationCharacter,
                TerminationCharacterEnabled = true,
                TimeoutInMilliseconds = 30000
            };

            // Each transport is offered twice: once wrapped in a native settings type and once as
            // the plain settings object. Both forms are built from the same serial and tcpipSocket
            // objects.
            SupportedInterfaces.Add(new NativeSerialSettings(serial));
            SupportedInterfaces.Add(new NativeTcpipSocketSettings(tcpipSocket));
            SupportedInterfaces.Add(serial);
            SupportedInterfaces.Add(tcpipSocket);
            AddGpibSettings();

            // Runs after every interface is added so the locks reach each entry, including the
            // GPIB one.
            UpdateInterfaceSettingsPermissions();

            // The simulator is the default interface, and SetupSimulator then gives it its
            // replies.
            CurrentInterface = "Simulator";
            OperationFrequency = OperationFrequency.Hz60;

            SetupSimulator();
        }

        public override DriverCategory DriverCategory => DriverCategory.Instrument;

        /// <summary>
        /// This is the only member this class persists beyond the base class members.
        /// </summary>
        [DataMember]
        public OperationFrequency OperationFrequency { get; set; }

        public override DeviceSettings Copy()
        {
            var copy = (M91FastHallSettings)base.Copy();
            // OperationFrequency is declared in this class, so base.Copy cannot carry it and it is
            // copied here by hand.
            copy.OperationFrequency = OperationFrequency;
      
            return copy;
        }

        public override bool Equals(object other)
        {
            // Null and any other type compare unequal.
            if (!(other is M91FastHallSettings otherSettings))
                return false;

            return base.Equals(other) && OperationFrequency == otherSettings.OperationFrequency;
        }

        public override int GetHashCode()
        {
            // Reusing the base hash stays consistent with Equals, because settings that are equal
            // here are also equal under base.Equals.
            return base.GetHashCode();
        }

        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            ContainerLocator.Container.Resolve<ILoggerFacade>().Log("Show settings for the M91 FastHall", Category.Info);
            // The settings being shown are passed under the "DeviceSettings" key to the view name
            // that the module registered for navigation.
            var parameter = new NavigationParameters { { "DeviceSettings", deviceSettings } };
            regionManager.RequestNavigate("DeviceSettingsTabRegion", "M91FastHallSettingsView", NavigationUtility.Callback, parameter);
        }

        public const string DefaultName = "M91";

        protected override DeviceSettings CreateNewSettings()
        {
            // Gives the base class a new instance of this concrete type.
            return new M91FastHallSettings();
        }

        /// <summary>
        /// Shared by the constructor and OnDeserialized, so a GPIB entry added to loaded settings
        /// gets the same defaults as one in new settings.
        /// </summary>
        private void AddGpibSettings()
        {
            var gpib = new GpibSettings
            {
                Address = 12,
                Board = 0,
                SecondaryAddress = null,
                TimeoutInMilliseconds = 8000,
                TerminationCharacter = 10,
                TerminationCharacterEnabled = true
            };
            SupportedInterfaces.Add(gpib);
        }

        private void UpdateInterfaceSettingsPermissions()
        {
            // Each type check is independent, so an entry matching several types receives every
            // lock that applies to it.
            foreach (InterfaceSettings interfaceSettings in SupportedInterfaces)
            {
                var realSettings = interfaceSettings as RealInterfaceSettings;
                if (realSettings != null) realSettings.DisableTerminationSettingsChanges = true;

                var serialSettings = interfaceSettings as SerialSettings;
                if (serialSettings != null) serialSettings.DisableSerialSettingsChanges = true;

                var nativeSerialSettings = interfaceSettings as NativeSerialSettings;
                if (nativeSerialSettings != null) nativeSerialSettings.DisableSerialSettingsChanges = true;
            }
        }

        /// <summary>
        /// Data-contract deserialization does not run the constructor, so defaults the constructor
        /// would set have to be restored here for loaded settings.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (CurrentInterface == null)
            {
                CurrentInterface = "Simulator";
            }

            // GPIB is added only when the stored list has no GPIB entry, so a saved GPIB
            // configuration is kept as loaded.
            var gpibSettings = SupportedInterfaces.FirstOrDefault(i => i is GpibSettings);
            if (gpibSettings == null)
            {
                AddGpibSettings();
            }

            // Runs after the GPIB check so a newly added entry is locked too, and it restores any
            // locks that stored values cleared.
            UpdateInterfaceSettingsPermissions();
        }

        private void SetupSimulator()
        {
            // Relies on the first entry of Interfaces being the simulator; any other type there
            // makes the cast throw InvalidCastException.
            SimulatorSettings simulator = (SimulatorSettings)Interfaces[0];

            // Replaces the whole table, mapping each query string to the reply the simulator gives
            // for it.
            simulator.SimulatedCommands = new Dictionary<string, string>
                                              {
                                                  { "*IDN?", "PrisaDex,M91,######,0.0.2018102603-pre\n" },
                                                  { "*STB?", "0" },
                                                  { "*ESR?", "0" },
                                                  { "STATus:OPERation:CONDition?", "0" },
                                                  { "STATus:OPERation:EVENt?", "0" },
                                                  { "STATus:QUEStionable:CONDition?", "0" },
                                                  { "STATus:QUEStionable:EVENt?", "0" },
                                                  { "SYSTem:ERRor:ALL?", "0,\"No error\"" },
                                                  { "*OPC?", "1" },
                                                  { "ANALog:INPut:LEVel?", "0" },
                                                  { "ANALog:OUTPut:SETTing?", "0" },
                                                  { "DIGital:IDATa?", "0" },
                                                  { "DIGital:OSETting?", "0" }
                                              };
        }
    }
}
