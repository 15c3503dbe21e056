/*
 * Summarizes the readings taken at one field direction as averages and standard errors of Hall
 * voltage and current, plus compliance and overload flags. The values are split into a
 * positive-excitation group and a negative-excitation group. The positive group is plain value
 * types and always has values. The negative group uses nullable types, so a run without negative
 * excitation can leave it empty. The class only stores what the caller supplies and computes
 * nothing itself.
 */
using PrisaDex.MLInfrastructure;
using MathNet.Numerics.Statistics;
using System.Runtime.Serialization;

namespace PrisaDex;

[DataContract(Namespace = "")]
[Scriptable]
public class DcHallFieldResultSummary
{
    /// <summary>
    /// No check ties the six negative values together, so a caller can pass some as null and others
    /// with values, and each is stored exactly as given.
    /// </summary>
    public DcHallFieldResultSummary(double positiveExcitationHallVoltageAverageInVolts,
                                    double positiveExcitationHallVoltageStandardErrorInVolts,
                                    double positiveExcitationCurrentAverageInAmps,
                                    bool positiveExcitationInCompliance,
                                    bool positiveExcitationVoltageOverload,
                                    bool positiveExcitationCurrentOverload,
                                    double? negativeExcitationHallVoltageAverageInVolts,
                                    double? negativeExcitationHallVoltageStandardErrorInVolts,
                                    double? negativeExcitationCurrentAverageInAmps,
                                    bool? negativeExcitationInCompliance,
                                    bool? negativeExcitationVoltageOverload,
                                    bool? negativeExcitationCurrentOverload)
    {
        PositiveExcitationHallVoltageAverageInVolts = positiveExcitationHallVoltageAverageInVolts;
        PositiveExcitationHallVoltageStandardErrorInVolts = positiveExcitationHallVoltageStandardErrorInVolts;
        PositiveExcitationCurrentAverageInAmps = positiveExcitationCurrentAverageInAmps;

        PositiveExcitationInCompliance = positiveExcitationInCompliance;
        PositiveExcitationVoltageOverload = positiveExcitationVoltageOverload;
        PositiveExcitationCurrentOverload = positiveExcitationCurrentOverload;

        NegativeExcitationHallVoltageAverageInVolts = negativeExcitationHallVoltageAverageInVolts;
        NegativeExcitationHallVoltageStandardErrorInVolts = negativeExcitationHallVoltageStandardErrorInVolts;
        NegativeExcitationCurrentAverageInAmps = negativeExcitationCurrentAverageInAmps;

        NegativeExcitationInCompliance = negativeExcitationInCompliance;
        NegativeExcitationVoltageOverload = negativeExcitationVoltageOverload;
        NegativeExcitationCurrentOverload = negativeExcitationCurrentOverload;
    }

    /// <summary>
    /// Order values 1 to 12 fix the serialized sequence: every positive member first, then the
    /// negative ones.
    /// </summary>
    [DataMember(Order = 1)]
    [Scriptable]
    public double PositiveExcitationHallVoltageAverageInVolts { get; }

    [DataMember(Order = 2)]
    [Scriptable]
    public double PositiveExcitationHallVoltageStandardErrorInVolts { get; }

    [DataMember(Order = 3)]
    [Scriptable]
    public double PositiveExcitationCurrentAverageInAmps { get; }

    [DataMember(Order = 4)]
    [Scriptable]
    public bool PositiveExcitationInCompliance { get; }

    [DataMember(Order = 5)]
    [Scriptable]
    public bool PositiveExcitationVoltageOverload { get; }

    [DataMember(Order = 6)]
    [Scriptable]
    public bool PositiveExcitationCurrentOverload { get; }

    /// <summary>
    /// EmitDefaultValue false drops a null value from the DataContract output, so a summary with no
    /// negative excitation serializes only members 1 to 6.
    /// </summary>
    [DataMember(Order = 7, EmitDefaultValue = false)]
    [Scriptable]
    public double? NegativeExcitationHallVoltageAverageInVolts { get; }

    [DataMember(Order = 8, EmitDefaultValue = false)]
    [Scriptable]
    public double? NegativeExcitationHallVoltageStandardErrorInVolts { get; }

    [DataMember(Order = 9, EmitDefaultValue = false)]
    [Scriptable]
    public double? NegativeExcitationCurrentAverageInAmps { get; }

    /// <summary>
    /// For bool? the default is null, not false, so a false flag is still written and only an
    /// absent flag is omitted.
    /// </summary>
    [DataMember(Order = 10, EmitDefaultValue = false)]
    [Scriptable]
    public bool? NegativeExcitationInCompliance { get; }

    [DataMember(Order = 11, EmitDefaultValue = false)]
    [Scriptable]
    public bool? NegativeExcitationVoltageOverload { get; }

    [DataMember(Order = 12, EmitDefaultValue = false)]
    [Scriptable]
    public bool? NegativeExcitationCurrentOverload { get; }
}
