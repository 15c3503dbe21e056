/*
 * Holds the combined outcome of a DC Hall measurement for one geometry. It covers the averaged
 * Hall voltage and current, and the Hall coefficient and carrier concentration in bulk and sheet
 * form, each with a standard error. It also carries one summary per field direction, the carrier
 * type with per-type counts, and combined status flags. Every value comes in through the
 * constructor and nothing is derived here, so keeping related values consistent, such as a
 * coefficient and its concentration, rests on the caller.
 */
using PrisaDex.MLInfrastructure;
using MathNet.Numerics.Statistics;
using System.Runtime.Serialization;

namespace PrisaDex;

[DataContract(Namespace = "")]
[Scriptable]
public class DcHallGeometryResults
{
    /// <summary>
    /// Parameters are stored one to one with no checks, so NaN, zero or negative values and null
    /// summaries pass through unchanged.
    /// </summary>
    public DcHallGeometryResults(double hallVoltageAverageInVolts,
                                 double currentAverageInAmps,
                                 double hallVoltageStandardErrorInVolts,
                                 double hallCoefficientAverageInMetersCubedPerCoulomb,
                                 double sheetHallCoefficientAverageInMetersSquaredPerCoulomb,
                                 double hallCoefficientStandardErrorInMetersCubedPerCoulomb,
                                 double sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb,
                                 double carrierConcentrationAveragePerMetersCubed,
                                 double sheetCarrierConcentrationAveragePerMetersSquared,
                                 double carrierConcentrationStandardErrorPerMetersCubed,
                                 double sheetCarrierConcentrationStandardErrorPerMetersSquared,
                                 DcHallFieldResultSummary positiveFieldResultsSummary,
                                 DcHallFieldResultSummary negativeFieldResultsSummary,
                                 CarrierType carrierType,
                                 int pTypeCount,
                                 int nTypeCount,
                                 bool inCompliance,
                                 bool voltageOverload,
                                 bool currentOverload)
    {
        HallVoltageAverageInVolts = hallVoltageAverageInVolts;
        CurrentAverageInAmps = currentAverageInAmps;
        HallVoltageStandardErrorInVolts = hallVoltageStandardErrorInVolts;
        HallCoefficientAverageInMetersCubedPerCoulomb = hallCoefficientAverageInMetersCubedPerCoulomb;
        SheetHallCoefficientAverageInMetersSquaredPerCoulomb = sheetHallCoefficientAverageInMetersSquaredPerCoulomb;
        HallCoefficientStandardErrorInMetersCubedPerCoulomb = hallCoefficientStandardErrorInMetersCubedPerCoulomb;
        SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb = sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb;
        CarrierConcentrationAveragePerMetersCubed = carrierConcentrationAveragePerMetersCubed;
        SheetCarrierConcentrationAveragePerMetersSquared = sheetCarrierConcentrationAveragePerMetersSquared;
        CarrierConcentrationStandardErrorPerMetersCubed = carrierConcentrationStandardErrorPerMetersCubed;
        SheetCarrierConcentrationStandardErrorPerMetersSquared = sheetCarrierConcentrationStandardErrorPerMetersSquared;
        PositiveFieldResultsSummary = positiveFieldResultsSummary;
        NegativeFieldResultsSummary = negativeFieldResultsSummary;
        // CarrierType is stored independently of PTypeCount and NTypeCount. This class does not
        // choose the type from the counts, so the three can disagree if the caller supplies them
        // that way.
        CarrierType = carrierType;
        PTypeCount = pTypeCount;
        NTypeCount = nTypeCount;
        // Unlike ContactPairData, these flags are stored rather than computed from the field
        // summaries, so they are serialized with the object and are not recalculated from the
        // summaries after deserializing.
        InCompliance = inCompliance;
        VoltageOverload = voltageOverload;
        CurrentOverload = currentOverload;
    }

    /// <summary>
    /// No Order is set on these members, so DataContractSerializer writes them in alphabetical
    /// order of name rather than in declaration order.
    /// </summary>
    [DataMember]
    [Scriptable]
    public double HallVoltageAverageInVolts { get; }

    [DataMember]
    [Scriptable]
    public double CurrentAverageInAmps { get; }

    [DataMember]
    [Scriptable]
    public double HallVoltageStandardErrorInVolts { get; }

    [DataMember]
    [Scriptable]
    public double HallCoefficientAverageInMetersCubedPerCoulomb { get; }

    [DataMember]
    [Scriptable]
    public double SheetHallCoefficientAverageInMetersSquaredPerCoulomb { get; }

    [DataMember]
    [Scriptable]
    public double HallCoefficientStandardErrorInMetersCubedPerCoulomb { get; }

    [DataMember]
    [Scriptable]
    public double SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb { get; }

    [DataMember]
    [Scriptable]
    public double CarrierConcentrationAveragePerMetersCubed { get; }

    [DataMember]
    [Scriptable]
    public double SheetCarrierConcentrationAveragePerMetersSquared { get; }

    [DataMember]
    [Scriptable]
    public double CarrierConcentrationStandardErrorPerMetersCubed { get; }

    [DataMember]
    [Scriptable]
    public double SheetCarrierConcentrationStandardErrorPerMetersSquared { get; }

    /// <summary>
    /// The two summaries are the only members with setters, so they can be replaced after
    /// construction, including with null. Every other member is fixed once the object is built.
    /// </summary>
    [DataMember]
    [Scriptable]
    public DcHallFieldResultSummary PositiveFieldResultsSummary { get; set; }

    [DataMember]
    [Scriptable]
    public DcHallFieldResultSummary NegativeFieldResultsSummary { get; set; }

    [DataMember]
    [Scriptable]
    public CarrierType CarrierType { get; }

    [DataMember]
    [Scriptable]
    public int PTypeCount { get; }

    [DataMember]
    [Scriptable]
    public int NTypeCount { get; }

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
