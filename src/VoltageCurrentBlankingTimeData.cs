/*
 * Holds a voltage, current and resistance with compliance and overload flags, set only through the
 * constructor or by deserialization. Unlike VoltageCurrent, it fixes no member order, and it
 * stores Resistance as given rather than deriving it from voltage and current.
 */
using PrisaDex.MLInfrastructure;
using System.Runtime.Serialization;

namespace PrisaDex
{
    [Scriptable, DataContract(Namespace = "")]
    public class VoltageCurrentBlankingTimeData
    {
        /// <summary>
        /// All arguments default to zero or false.
        /// </summary>
        public VoltageCurrentBlankingTimeData(double voltage = 0.0, double current = 0.0, double resistance = 0.0, bool inCompliance = false, bool voltageOverload = false, bool currentOverload = false)
        {
            Voltage = voltage;
            Current = current;
            Resistance = resistance;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
        }

        [Scriptable, DataMember]
        public double Voltage { get; private set; }

        [Scriptable, DataMember]
        public double Current { get; private set; }

        [Scriptable, DataMember]
        public double Resistance { get; private set; }

        [Scriptable, DataMember]
        public bool InCompliance { get; private set; }

        [Scriptable, DataMember]
        public bool VoltageOverload { get; private set; }

        [Scriptable, DataMember]
        public bool CurrentOverload { get; private set; }
    }
}
