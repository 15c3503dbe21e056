/*
 * Holds the immutable results of a fast Hall measurement. FastHallSample carries the derived Hall
 * quantities, the compliance and overload flags, and one FastHallRawData per field direction, each
 * holding a pair of positive and negative excitations. All values are set once through
 * constructors and exposed as get-only properties, which are marked for data-contract
 * serialization and, except the computed Hall resistance, for scripting.
 */
using System.Runtime.Serialization;

using PrisaDex.MLInfrastructure;

using Newtonsoft.Json;

namespace PrisaDex;

[DataContract(Namespace = "")]
[Scriptable]
public sealed class FastHallRawData
{
    /// <summary>
    /// Json.NET builds instances through this constructor, matching positiveExcitation and
    /// negativeExcitation to the get-only properties by name. Those properties have no setters to
    /// fill after construction.
    /// </summary>
    [JsonConstructor]
    public FastHallRawData(
        FastHallExcitation positiveExcitation,
        FastHallExcitation negativeExcitation)
    {
        PositiveExcitation = positiveExcitation;
        NegativeExcitation = negativeExcitation;
    }

    [DataMember]
    [Scriptable]
    public FastHallExcitation PositiveExcitation { get; }

    [DataMember]
    [Scriptable]
    public FastHallExcitation NegativeExcitation { get; }
}

[DataContract(Namespace = "")]
[Scriptable]
public sealed class FastHallSample
{
    /// <summary>
    /// Stores every argument unchanged, with no unit conversion or consistency check. The caller
    /// must therefore supply values already in the units the property names state and flags that
    /// agree with the measured values.
    /// </summary>
    public FastHallSample(
        double hallVoltageInVolts,
        double hallCoefficientInMetersCubedPerCoulomb,
        double sheetHallCoefficientInMetersSquaredPerCoulomb,
        CarrierType carrierType,
        double carrierConcentrationPerMetersCubed,
        double sheetCarrierConcentrationPerMetersSquared,
        double mobilityInMetersSquaredPerVoltSecond,
        double fieldReadingInTesla,
        double currentAverageInAmps,
        bool inCompliance,
        bool voltageOverload,
        bool currentOverload,
        FastHallRawData positiveFieldConfiguration,
        FastHallRawData negativeFieldConfiguration)
    {
        HallVoltageInVolts = hallVoltageInVolts;
        HallCoefficientInMetersCubedPerCoulomb = hallCoefficientInMetersCubedPerCoulomb;
        SheetHallCoefficientInMetersSquaredPerCoulomb = sheetHallCoefficientInMetersSquaredPerCoulomb;
        CarrierType = carrierType;
        CarrierConcentrationPerMetersCubed = carrierConcentrationPerMetersCubed;
        SheetCarrierConcentrationPerMetersSquared = sheetCarrierConcentrationPerMetersSquared;
        MobilityInMetersSquaredPerVoltSecond = mobilityInMetersSquaredPerVoltSecond;
        FieldReadingInTesla = fieldReadingInTesla;
        CurrentAverageInAmps = currentAverageInAmps;
        InCompliance = inCompliance;
        VoltageOverload = voltageOverload;
        CurrentOverload = currentOverload;
        PositiveFieldConfiguration = positiveFieldConfiguration;
        NegativeFieldConfiguration = negativeFieldConfiguration;
    }

    [DataMember]
    [Scriptable]
    public double HallVoltageInVolts { get; }

    [DataMember]
    [Scriptable]
    public double HallCoefficientInMetersCubedPerCoulomb { get; }

    [DataMember]
    [Scriptable]
    public double SheetHallCoefficientInMetersSquaredPerCoulomb { get; }

    [DataMember]
    [Scriptable]
    public CarrierType CarrierType { get; }

    [DataMember]
    [Scriptable]
    public double CarrierConcentrationPerMetersCubed { get; }

    [DataMember]
    [Scriptable]
    public double SheetCarrierConcentrationPerMetersSquared { get; }

    [DataMember]
    [Scriptable]
    public double MobilityInMetersSquaredPerVoltSecond { get; }

    [DataMember]
    [Scriptable]
    public double FieldReadingInTesla { get; }

    /// <summary>
    /// This is computed on every read rather than stored, and since it lacks DataMember it is left
    /// out of serialization. For example, 0.002 V over an average of 0.001 A gives 2 Ω. A zero
    /// current average yields an infinite value, or NaN when the voltage is also zero.
    /// </summary>
    public double HallResistanceInOhms
        => HallVoltageInVolts / CurrentAverageInAmps;

    [DataMember]
    [Scriptable]
    public double CurrentAverageInAmps { get; }

    [DataMember]
    [Scriptable]
    public bool InCompliance { get; }

    [DataMember]
    [Scriptable]
    public bool VoltageOverload { get; }

    [DataMember]
    [Scriptable]
    public bool CurrentOverload { get; }

    [DataMember]
    [Scriptable]
    public FastHallRawData PositiveFieldConfiguration { get; }

    [DataMember]
    [Scriptable]
    public FastHallRawData NegativeFieldConfiguration { get; }
}
