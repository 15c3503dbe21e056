/*
 * Describes one fast Hall measurement run and turns it into the single SCPI start command sent to
 * the instrument. Properties are filled directly, through the copy constructor, or through the
 * Create and CreateWithLink factories, and GenerateStartMeasurementCommand reads them all at the
 * moment it is called. LinkToLastContactCheckAndResistivity chooses between two command shapes: a
 * short linked form, and a full form that carries the excitation, range, compliance and timing
 * settings. The firmware version passed in decides whether the full form gets a trailing
 * sampling-time parameter.
 */
using System.Globalization;
using System.Runtime.Serialization;

using PrisaDex.MLInfrastructure;

using Newtonsoft.Json;

using SpecialDouble = PrisaDex.MLInfrastructure.Types.SpecialDouble;
using SpecialInteger = PrisaDex.MLInfrastructure.Types.SpecialInteger;

namespace PrisaDex;

[DataContract(Namespace = "")]
[Scriptable]
public sealed class FastHallMeasurementSetup
    : MeasurementSetupBase
{
    public FastHallMeasurementSetup()
    {
        // Nplc is the only property given a non-default start value; every SpecialDouble and
        // SpecialInteger property starts null and every bool starts false until it is set.
        Nplc = 1;
    }

    /// <summary>
    /// The range, resistivity, timing, thickness, SNR and compensation-sample values are passed
    /// through SpecialDouble.Create or SpecialInteger.Create. Plain doubles, bools, the enum and
    /// MaxNumberOfSamples are assigned straight from other.
    /// </summary>
    public FastHallMeasurementSetup(FastHallMeasurementSetup other)
    {
        LinkToLastContactCheckAndResistivity = other.LinkToLastContactCheckAndResistivity;
        ExcitationType = other.ExcitationType;
        ExcitationValue = other.ExcitationValue;
        ExcitationRange = SpecialDouble.Create(other.ExcitationRange);
        ExcitationMeasurementRange = SpecialDouble.Create(other.ExcitationMeasurementRange);
        MeasurementRange = SpecialDouble.Create(other.MeasurementRange);
        ComplianceLimit = other.ComplianceLimit;
        MaxNumberOfSamples = other.MaxNumberOfSamples;
        UserDefinedFieldReadingInTesla = other.UserDefinedFieldReadingInTesla;
        Resistivity = SpecialDouble.Create(other.Resistivity);
        BlankingTimeInSeconds = SpecialDouble.Create(other.BlankingTimeInSeconds);
        NumberOfVoltageCompensationSamplesToAverage = SpecialInteger.Create(other.NumberOfVoltageCompensationSamplesToAverage);
        SampleThicknessInMeters = SpecialDouble.Create(other.SampleThicknessInMeters);
        MinimumHallVoltageSnr = SpecialDouble.Create(other.MinimumHallVoltageSnr);
        SamplingTimeInSeconds = SpecialDouble.Create(other.SamplingTimeInSeconds);
        Nplc = other.Nplc;
    }

    /// <summary>
    /// GenerateStartMeasurementCommand does not read Nplc. It travels only through serialization,
    /// scripting and the copy constructor.
    /// </summary>
    [DataMember]
    [Scriptable]
    public double Nplc { get; set; }

    [DataMember]
    [Scriptable]
    public bool LinkToLastContactCheckAndResistivity { get; set; }

    [DataMember]
    [Scriptable]
    public ExcitationType ExcitationType { get; set; }

    [DataMember]
    [Scriptable]
    public double ExcitationValue { get; set; }

    [DataMember]
    [Scriptable]
    public bool ExcitationAutoRange { get; set; }

    [DataMember]
    [Scriptable]
    public SpecialDouble ExcitationRange { get; set; }

    [DataMember]
    [Scriptable]
    public bool ExcitationMeasurementAutoRange { get; set; }

    [DataMember]
    [Scriptable]
    public SpecialDouble ExcitationMeasurementRange { get; set; }

    [DataMember]
    [Scriptable]
    public bool MeasurementAutoRange { get; set; }

    [DataMember]
    [Scriptable]
    public SpecialDouble MeasurementRange { get; set; }

    [DataMember]
    [Scriptable]
    public double ComplianceLimit { get; set; }

    [DataMember]
    [Scriptable]
    public SpecialInteger MaxNumberOfSamples { get; set; }

    [DataMember]
    [Scriptable]
    public double UserDefinedFieldReadingInTesla { get; set; }

    [DataMember]
    [Scriptable]
    public SpecialDouble Resistivity { get; set; }

    [DataMember]
    [Scriptable]
    public SpecialDouble BlankingTimeInSeconds { get; set; }

    [DataMember]
    [Scriptable]
    public SpecialInteger NumberOfVoltageCompensationSamplesToAverage { get; set; }

    [DataMember]
    [Scriptable]
    public SpecialDouble SampleThicknessInMeters { get; set; }

    [DataMember]
    [Scriptable]
    public SpecialDouble MinimumHallVoltageSnr { get; set; }

    /// <summary>
    /// This is the one setting without the Scriptable attribute, so it is serialized but not marked
    /// for scripting. It reaches the instrument only in the full command on firmware at or above
    /// the version threshold.
    /// </summary>
    [DataMember]
    public SpecialDouble SamplingTimeInSeconds { get; set; }

    [Scriptable]
    public static FastHallMeasurementSetup Create()
        => new();

    /// <summary>
    /// Each CreateWithLink overload turns on the linked form, and every property it doesn't take
    /// stays at its constructor default. The linked command ignores the excitation, compliance,
    /// resistivity and blanking settings whatever their values.
    /// </summary>
    [Scriptable]
    public static FastHallMeasurementSetup CreateWithLink(
        double userDefinedFieldReadingInTesla)
        => new()
        {
            LinkToLastContactCheckAndResistivity = true,
            UserDefinedFieldReadingInTesla = userDefinedFieldReadingInTesla
        };

    [Scriptable]
    public static FastHallMeasurementSetup CreateWithLink(
        double userDefinedFieldReadingInTesla,
        SpecialDouble sampleThicknessInMeters)
        => new()
        {
            LinkToLastContactCheckAndResistivity = true,
            UserDefinedFieldReadingInTesla = userDefinedFieldReadingInTesla,
            SampleThicknessInMeters = sampleThicknessInMeters
        };

    [Scriptable]
    public static FastHallMeasurementSetup CreateWithLink(
        double userDefinedFieldReadingInTesla,
        SpecialDouble measurementRange,
        SpecialInteger maxNumberOfSamples,
        SpecialDouble minimumHallVoltageSnr,
        SpecialInteger numberOfVoltageCompensationSamplesToAverage,
        SpecialDouble sampleThicknessInMeters)
        => new()
        {
            LinkToLastContactCheckAndResistivity = true,
            UserDefinedFieldReadingInTesla = userDefinedFieldReadingInTesla,
            MeasurementRange = measurementRange,
            MaxNumberOfSamples = maxNumberOfSamples,
            MinimumHallVoltageSnr = minimumHallVoltageSnr,
            NumberOfVoltageCompensationSamplesToAverage = numberOfVoltageCompensationSamplesToAverage,
            SampleThicknessInMeters = sampleThicknessInMeters,
        };

    public override string GenerateStartMeasurementCommand(
        int firmwareVersion)
    {
        // The first argument is a flag derived from ExcitationType. It is true for the excitation
        // value and both excitation ranges when exciting by voltage, and true for the measurement
        // range and compliance limit when exciting by current. Range properties pass
        // SpecialDouble.Auto as the extra argument, while the other SpecialDouble and
        // SpecialInteger values pass Default.
        var excitationValue = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationValue);
        var excitationRange = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationRange, SpecialDouble.Auto);
        var excitationMeasurementRange = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationMeasurementRange, SpecialDouble.Auto);
        var measurementRange = FormatValueForScpi(ExcitationType == ExcitationType.Current, MeasurementRange, SpecialDouble.Auto);
        var complianceLimit = FormatValueForScpi(ExcitationType == ExcitationType.Current, ComplianceLimit);
        var maxNumberOfSamples = FormatValueForScpi(MaxNumberOfSamples, SpecialInteger.Default);
        var blankingTimeInSeconds = FormatValueForScpi(BlankingTimeInSeconds, SpecialDouble.Default);
        var resistivity = FormatValueForScpi(Resistivity, SpecialDouble.Default);
        // This value bypasses FormatValueForScpi. A null property falls back to
        // SpecialInteger.Default, and its ParameterValue is inserted as it is.
        var numberOfVoltageCompensationSamplesToAverage = (NumberOfVoltageCompensationSamplesToAverage ?? SpecialInteger.Default).ParameterValue;
        var sampleThicknessInMeters = FormatValueForScpi(SampleThicknessInMeters, SpecialDouble.Default);
        var minimumHallVoltageSnr = FormatValueForScpi(MinimumHallVoltageSnr, SpecialDouble.Default);
        // This stays empty on older firmware, so the full command ends at the SNR value. When it
        // is set, it carries its own leading comma, for example ",<sampling time>", so no
        // separator is added before it in the full command.
        var optionalSamplingTimeParameter = string.Empty;
        // A firmware version equal to ScpiFirmwareVersionChange already gets the extra parameter.
        if (firmwareVersion >= M91FastHallDriver.ScpiFirmwareVersionChange)
        {
            var samplingTimeInSeconds = FormatValueForScpi(SamplingTimeInSeconds, SpecialDouble.Default);
            optionalSamplingTimeParameter = $",{samplingTimeInSeconds}";
        }

        // The linked form sends six values in its own order, with SNR before the compensation
        // samples and thickness. It never includes the sampling-time parameter, even on newer
        // firmware. The excitation, compliance, resistivity and blanking strings computed above
        // are discarded on this path.
        if (LinkToLastContactCheckAndResistivity)
        {
            // The field reading is formatted with the invariant culture, so 0.5 T becomes "0.5"
            // even under a locale that uses a decimal comma. The result looks like
            // "FASThall:STARt:LINk 0.5,<range>,...".
            return
                $"FASThall:STARt:LINk " +
                $"{UserDefinedFieldReadingInTesla.ToString(CultureInfo.InvariantCulture)}," +
                $"{measurementRange}," +
                $"{maxNumberOfSamples}," +
                $"{minimumHallVoltageSnr}," +
                $"{numberOfVoltageCompensationSamplesToAverage}," +
                $"{sampleThicknessInMeters}";
        }

        // The full form sends thirteen comma-separated values, starting with the excitation type's
        // parameter, then appends the optional sampling time on newer firmware.
        return
            $"FASThall:STARt {ExcitationType.GetParameter()}," +
            $"{excitationValue}," +
            $"{excitationRange}," +
            $"{excitationMeasurementRange}," +
            $"{measurementRange}," +
            $"{complianceLimit}," +
            $"{UserDefinedFieldReadingInTesla.ToString(CultureInfo.InvariantCulture)}," +
            $"{maxNumberOfSamples}," +
            $"{resistivity}," +
            $"{blankingTimeInSeconds}," +
            $"{numberOfVoltageCompensationSamplesToAverage}," +
            $"{sampleThicknessInMeters}," +
            $"{minimumHallVoltageSnr}" +
            $"{optionalSamplingTimeParameter}";
    }
}
