/*
 * Abstract base for Hall measurement setups that holds the settings shared by derived setups:
 * sample type, thickness, excitation, resistivity, timing and range. All of these settings are
 * marked for data-contract serialization and scripting. One constructor fills in defaults from a
 * sample type, and the other copies another setup member by member. The obsolete grounding-time
 * property only forwards incoming values to the debounce time.
 */
namespace PrisaDex;

using MLInfrastructure;
using MLInfrastructure.Types;
using System;
using System.Runtime.Serialization;

[DataContract(Namespace = "")]
[Scriptable]
public abstract class HallMeasurementSetupBase : MeasurementSetupBase
{
    /// <summary>
    /// Thickness and resistivity start null, so they hold no value until set, while the range
    /// starts in auto mode with SpecialDouble.Auto and both timing values use
    /// SpecialDouble.Default.
    /// </summary>
    protected HallMeasurementSetupBase(SampleType sampleType)
    {
        this.SampleType = sampleType;
        this.SampleThicknessInMeters = null;
        this.ExcitationValue = 0;
        this.Resistivity = null;
        BlankingTimeInSeconds = SpecialDouble.Default;
        MeasurementAutoRange = true;
        MeasurementRange = SpecialDouble.Auto;
        DebounceTimeInSeconds = SpecialDouble.Default;
    }

    /// <summary>
    /// Each SpecialDouble member is passed through SpecialDouble.Create; GroundingTimeInSeconds is
    /// not copied, since its value is carried by DebounceTimeInSeconds.
    /// </summary>
    protected HallMeasurementSetupBase(HallMeasurementSetupBase other)
    {
        this.SampleType = other.SampleType;
        this.ExcitationValue = other.ExcitationValue;
        this.Resistivity = SpecialDouble.Create(other.Resistivity);
        BlankingTimeInSeconds = SpecialDouble.Create(other.BlankingTimeInSeconds);
        DebounceTimeInSeconds = SpecialDouble.Create(other.DebounceTimeInSeconds);
        this.SampleThicknessInMeters = SpecialDouble.Create(other.SampleThicknessInMeters);
        MeasurementAutoRange = other.MeasurementAutoRange;
        MeasurementRange = SpecialDouble.Create(other.MeasurementRange);
    }

    [DataMember]
    [Scriptable]
    public SampleType SampleType { get; }

    [DataMember]
    [Scriptable]
    public SpecialDouble SampleThicknessInMeters { get; set; }

    [DataMember]
    [Scriptable]
    public double ExcitationValue { get; set; }

    [DataMember]
    [Scriptable]
    public SpecialDouble Resistivity { get; set; }

    [DataMember]
    [Scriptable]
    public SpecialDouble BlankingTimeInSeconds { get; set; }

    private SpecialDouble groundingTimeInSeconds;

    /// <summary>
    /// Gets or sets the grounding time in seconds.
    /// </summary>
    /// <remarks>
    /// Deprecated, use <see cref="DebounceTimeInSeconds"/> instead.
    /// </remarks>
    [DataMember]
    [Scriptable]
    [Obsolete("Use DebounceTimeInSeconds instead.")]
    public SpecialDouble GroundingTimeInSeconds
    {
        get { return this.groundingTimeInSeconds; }
        // A non-null value moves into DebounceTimeInSeconds and the backing field is set to null,
        // so the getter never returns what was set; a null value leaves the debounce time
        // untouched.
        set
        {
            if (value is null)
                return;

            this.DebounceTimeInSeconds = value;
            this.groundingTimeInSeconds = null;
        }
    }

    [DataMember]
    [Scriptable]
    public SpecialDouble DebounceTimeInSeconds { get; set; }

    [DataMember(Name = "MeasurementAutoRange")]
    [Scriptable]
    public bool MeasurementAutoRange { get; set; }

    [DataMember(Name = "MeasurementRange")]
    [Scriptable]
    public SpecialDouble MeasurementRange { get; set; }

}
