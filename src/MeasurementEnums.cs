/*
 * Defines the option sets for Hall measurements and field loops: sample modes, loop type, spacing,
 * ramp and data collection behavior, excitation and frequency, and the M91 current measure and
 * source ranges. Most members carry a System.ComponentModel Description whose text is the
 * human-readable label for that choice. Where members list explicit numbers, those numbers stay
 * fixed if members are reordered; elsewhere C# numbers them from 0 in declaration order.
 */
using System.ComponentModel;

namespace PrisaDex
{
    [MLInfrastructure.Scriptable]
    public enum AcFieldExcitationFrequency
    {
        /// <summary>
        /// Explicit values 0 and 1 match the default implicit numbering but pin it against
        /// reordering.
        /// </summary>
        [Description("50 mHz")]
        _50mHz = 0,

        [Description("100 mHz")]
        _100mHz = 1,
    }

    [MLInfrastructure.Scriptable]
    public enum CarrierType
    {
        Unknown,    // Unknown carrier type for the case of no measurement has been done yet.
        P,          // Holes.
        N,          // Electrons.
    }

    /// <summary>
    /// Unlike most enums here, these members have no Description or explicit values, so each
    /// numeric value depends on its position in the list.
    /// </summary>
    public enum ContactConfiguration
    {
        R2134,
        R3241,
        R4312,
        R1423,
        R5614,
        R5623,
        V3142,
        V4213,
        V5621,
        V5634,
    }

    [MLInfrastructure.Scriptable]
    public enum ExcitationType
    {
        Voltage,
        Current,
    }

    public enum FieldLoopDataCollectionBehavior
    {
        [Description("Ramp duration")]
        CollectDataUntilRampEnds,

        [Description("Number of points")]
        CollectDataForNumberOfPoints,
    }

    public enum FieldLoopIntervalType
    {
        [Description("Time")] Time = 0,
        [Description("Field")] Field = 1,
    }

    public enum FieldLoopMeasurementBehavior
    {
        /// <summary>
        /// The validator requires MeasureAtZeroFieldAndLoopValues, together with resistivity
        /// enabled, for DcHallOptimized mode and for saving Qmsa input data.
        /// </summary>
        [Description("Zero field")] MeasureAtZeroField,
        [Description("In Loop")] MeasureAtLoopValues,
        [Description("Zero field and in loop")] MeasureAtZeroFieldAndLoopValues,
    }

    public enum FieldLoopRampBehavior
    {
        [Description("Start field")]
        RampFromStartField = 0,

        [Description("Current field")]
        RampFromCurrentField = 1,
    }

    /// <summary>
    /// With Log spacing, the validator rejects a start or end field of zero and endpoints of
    /// opposite sign.
    /// </summary>
    [MLInfrastructure.Scriptable]
    public enum FieldLoopSpacing
    {
        [MLInfrastructure.Scriptable]
        [Description("Linear")]
        Linear = 0,

        [MLInfrastructure.Scriptable]
        [Description("Log")]
        Log = 1
    }

    /// <summary>
    /// The validator rejects DcHall for a Continuous loop, and DcHallOptimized requires Discrete.
    /// </summary>
    public enum FieldLoopType
    {
        [Description("Discrete")]
        Discrete,

        [Description("Continuous")]
        Continuous,
    }

    [MLInfrastructure.Scriptable]
    public enum HallLiaResponse
    {
        [Description("Slow")]
        Slow = 0,
        [Description("Medium")]
        Medium = 1,
        [Description("Fast")]
        Fast = 2,
    }

    [MLInfrastructure.Scriptable]
    public enum HallMeasurementMode
    {
        [MLInfrastructure.Scriptable]
        [Description("Standard resistance")]
        StandardResistance = 0,

        [MLInfrastructure.Scriptable]
        [Description("High resistance")]
        HighResistance = 1,

        [MLInfrastructure.Scriptable]
        [Description("Low resistance")]
        LowResistance = 2,
    }

    /// <summary>
    /// No explicit values, so FastHall is 0 and AcHall is 4 by declaration order.
    /// </summary>
    public enum HallSampleMode
    {
        [Description("Fast Hall")]
        FastHall,

        [Description("DC Hall")]
        DcHall,

        [Description("DC Hall No Reversal")]
        DcHallNoReversal,

        [Description("DC Hall Optimized")]
        DcHallOptimized,

        [Description("AC Hall")]
        AcHall
    }

    /// <summary>
    /// Ranges run from 10 nA at 0 up to 100 mA at 3, in rising order.
    /// </summary>
    [MLInfrastructure.Scriptable]
    public enum M91CurrentMeasureRange
    {
        [Description("10 nA")]
        _10nA = 0,

        [Description("10 µA")]
        _10uA = 1,

        [Description("10 mA")]
        _10mA = 2,

        [Description("100 mA")]
        _100mA = 3,
    }

    /// <summary>
    /// Six source ranges from 1 µA at 0 to 100 mA at 5, each step a factor of ten.
    /// </summary>
    [MLInfrastructure.Scriptable]
    public enum M91CurrentSourceRange
    {
        [Description("1 µA")]
        _1uA = 0,

        [Description("10 µA")]
        _10uA = 1,

        [Description("100 µA")]
        _100uA = 2,

        [Description("1 mA")]
        _1mA = 3,

        [Description("10 mA")]
        _10mA = 4,

        [Description("100 mA")]
        _100mA = 5,
    }
}
