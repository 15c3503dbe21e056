/*
 * Immutable record of one point on a current-voltage curve, holding the source value, resistance,
 * voltage, current and three status flags, serialized as a data contract and exposed to scripts.
 */
namespace PrisaDex;

using MLInfrastructure;
using System.Runtime.Serialization;

[DataContract(Namespace = "")]
[Scriptable]
public sealed class IvCurvePoint
{
    /// <summary>
    /// Every argument is optional, so a bare call gives a point with all values zero and all flags
    /// false.
    /// </summary>
    public IvCurvePoint(double source = 0, double resistanceInOhms = 0, double voltageInVolts = 0, double currentInAmps = 0, bool inCompliance = false, bool voltageOverload = false, bool currentOverload = false)
    {
        this.Source = source;
        this.ResistanceInOhms = resistanceInOhms;
        this.VoltageInVolts = voltageInVolts;
        this.CurrentInAmps = currentInAmps;
        this.InCompliance = inCompliance;
        this.VoltageOverload = voltageOverload;
        this.CurrentOverload = currentOverload;
    }

    [DataMember]
    [Scriptable]
    public double Source { get; }

    [DataMember]
    [Scriptable]
    public double ResistanceInOhms { get; }

    [DataMember]
    [Scriptable]
    public double VoltageInVolts { get; }

    [DataMember]
    [Scriptable]
    public double CurrentInAmps { get; }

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
