/*
 * Holds one reading of voltage and current with its compliance and overload flags; it cannot be
 * changed outside the class and is serialized in a fixed member order. VoltageYInVolts is optional
 * and, because it is null by default and has EmitDefaultValue false, it is left out of serialized
 * output unless given.
 */
using PrisaDex.MLInfrastructure;
using System.Runtime.Serialization;

namespace PrisaDex
{
    [Scriptable, DataContract(Namespace = "")]
    public sealed class VoltageCurrent
    {
        /// <summary>
        /// Every argument has a default, so new VoltageCurrent() yields zero readings with all
        /// flags false.
        /// </summary>
        public VoltageCurrent(double voltageInVolts = 0.0, double currentInAmps = 0.0, bool inCompliance = false, bool voltageOverload = false, bool currentOverload = false, double? voltageYInVolts = null)
        {
            VoltageInVolts = voltageInVolts;
            VoltageYInVolts = voltageYInVolts;
            CurrentInAmps = currentInAmps;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
        }

        [Scriptable, DataMember(Order = 1)]
        public double VoltageInVolts { get; private set; }

        [Scriptable, DataMember(Order = 2, EmitDefaultValue = false)]
        public double? VoltageYInVolts { get; private set; }

        [Scriptable, DataMember(Order = 3)]
        public double CurrentInAmps { get; private set; }

        [Scriptable, DataMember(Order = 4)]
        public bool InCompliance { get; private set; }

        [Scriptable, DataMember(Order = 5)]
        public bool VoltageOverload { get; private set; }

        [Scriptable, DataMember(Order = 6)]
        public bool CurrentOverload { get; private set; }
    }
}
