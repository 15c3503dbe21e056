/*
 * Immutable record of one excitation reading: measured voltage and current, the applied setpoint,
 * and the compliance and overload flags reported with it.
 */
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// Represents an excitation.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class FastHallExcitation
    {
        /// <summary>
        /// Every parameter is optional, so an instance built with no arguments has all readings
        /// zero and all flags false.
        /// </summary>
        public FastHallExcitation(double voltageInVolts = 0, double currentInAmps = 0, double excitationSetpoint = 0, bool inCompliance = false
            , bool voltageOverload = false, bool currentOverload = false)
        {
            VoltageInVolts = voltageInVolts;
            CurrentInAmps = currentInAmps;
            ExcitationSetpoint = excitationSetpoint;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
        }

        [DataMember]
        [Scriptable]
        public double VoltageInVolts { get; }
        [DataMember]
        [Scriptable]
        public double CurrentInAmps { get; }
        [DataMember]
        [Scriptable]
        public double ExcitationSetpoint { get; }
        /// <summary>
        /// The three flags are stored as given, and nothing here checks them against the measured
        /// values.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool InCompliance { get; }
        [DataMember]
        [Scriptable]
        public bool VoltageOverload { get; }
        [DataMember]
        [Scriptable]
        public bool CurrentOverload { get; }
    }
}
