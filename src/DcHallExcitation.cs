/*
 * Records one excitation reading of a DC Hall measurement: the measured voltage, an optional
 * second voltage, the current, the setpoint that produced them and three status flags, all fixed
 * at construction. Serialization order is set explicitly from 1 to 7, so reordering the property
 * declarations does not change the contract output.
 */
using PrisaDex.MLInfrastructure;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PrisaDex;

[DataContract(Namespace = "")]
[Scriptable]
public sealed class DcHallExcitation
{
    /// <summary>
    /// The JSON constructor matches parameters to properties by name, so a change to either name
    /// can leave this value unset when deserializing.
    /// </summary>
    [JsonConstructor]
    public DcHallExcitation(double voltageInVolts,
                            double? voltageYInVolts,
                            double currentInAmps,
                            double excitationSetpoint,
                            bool inCompliance,
                            bool voltageOverload,
                            bool currentOverload)
    {
        VoltageInVolts = voltageInVolts;
        VoltageYInVolts = voltageYInVolts;
        CurrentInAmps = currentInAmps;
        ExcitationSetpoint = excitationSetpoint;
        InCompliance = inCompliance;
        VoltageOverload = voltageOverload;
        CurrentOverload = currentOverload;
    }

    /// <summary>
    /// Use this for readings without a second voltage. It passes default, which for double? is
    /// null, so VoltageYInVolts stays unset rather than becoming 0.
    /// </summary>
    public DcHallExcitation(double voltageInVolts,
                            double currentInAmps,
                            double excitationSetpoint,
                            bool inCompliance,
                            bool voltageOverload,
                            bool currentOverload)
        : this(
              voltageInVolts,
              default,
              currentInAmps,
              excitationSetpoint,
              inCompliance,
              voltageOverload,
              currentOverload)
    {

    }

    [DataMember(Order = 1)]
    [Scriptable]
    public double VoltageInVolts { get; }

    /// <summary>
    /// With EmitDefaultValue false, a null value is left out of the DataContract output entirely,
    /// so a missing element means there was no second voltage.
    /// </summary>
    [DataMember(Order = 2, EmitDefaultValue = false)]
    [Scriptable]
    public double? VoltageYInVolts { get; }

    [DataMember(Order = 3)]
    [Scriptable]
    public double CurrentInAmps { get; }

    [DataMember(Order = 4)]
    [Scriptable]
    public double ExcitationSetpoint { get; }

    [DataMember(Order = 5)]
    [Scriptable]
    public bool InCompliance { get; }

    [DataMember(Order = 6)]
    [Scriptable]
    public bool VoltageOverload { get; }

    [DataMember(Order = 7)]
    [Scriptable]
    public bool CurrentOverload { get; }
}
