using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using MCSPlatformCommon.Drivers;
using Newtonsoft.Json;

namespace PrisaDex
{
  /// <summary>
  /// Settings for one four-wire measurement. GenerateStartMeasurementCommand turns them into the
  /// instrument start command.
  /// </summary>
  [DataContract(Namespace = ""), Scriptable]
  public class FourWireMeasurementSetup : MeasurementSetupBase
  {
    /// <summary>
    /// Range, sample count, timing and SNR settings start as Auto or Default markers, not numbers.
    /// The command generator maps these markers to the instrument's own keywords.
    /// </summary>
    public FourWireMeasurementSetup()
    {
      // by default, integrate over one power line cycle
      Nplc = 1;

      // by default, use a current excitation
      ExcitationType = ExcitationType.Current;

      // by default, automatically range the excitation
      ExcitationRange = MLInfrastructure.Types.SpecialDouble.Auto;

      // by default, automatically range the excitation
      ExcitationAutoRange = true;

      // by default, automatically range the excitation measurement
      ExcitationMeasurementAutoRange = true;

      // by default, automatically select the excitation measurement range
      ExcitationMeasurementRange = MLInfrastructure.Types.SpecialDouble.Auto;

      // by default, automatically range the measurement
      MeasurementAutoRange = true;

      // by default, automatically select the measurement range
      MeasurementRange = MLInfrastructure.Types.SpecialDouble.Auto;

      // by default, use the default number of samples
      MaximumNumberOfSamples = MLInfrastructure.Types.SpecialInteger.Default;

      // by default, use default blanking time
      BlankingTimeInSeconds = MLInfrastructure.Types.SpecialDouble.Default;

      // by default, use default debounce time
      DebounceTimeInSeconds = MLInfrastructure.Types.SpecialDouble.Default;

      // by default, use default SNR
      MinimumResistanceSnr = MLInfrastructure.Types.SpecialDouble.Default;

      // by default, do current reversal
      UseExcitationReversal = true;

      // by default, use the default sample time
      SamplingTimeInSeconds = MLInfrastructure.Types.SpecialDouble.Default;
    }

    /// <summary>
    /// Copy constructor. The SpecialDouble, SpecialInteger and ContactPair values are recreated, so
    /// later edits to the copy's members do not reach the source. Both contact pairs on the source
    /// must be non-null, or this throws.
    /// </summary>
    public FourWireMeasurementSetup(FourWireMeasurementSetup other)
    {
      BlankingTimeInSeconds = MLInfrastructure.Types.SpecialDouble.Create(other.BlankingTimeInSeconds);
      ComplianceLimit = other.ComplianceLimit;
      ContactPairExcitation = new ContactPair(other.ContactPairExcitation.Point1, other.ContactPairExcitation.Point2);
      ContactPairSense = new ContactPair(other.ContactPairSense.Point1, other.ContactPairSense.Point2);
      ExcitationRange = MLInfrastructure.Types.SpecialDouble.Create(other.ExcitationRange);
      ExcitationAutoRange = other.ExcitationAutoRange;
      ExcitationType = other.ExcitationType;
      ExcitationValue = other.ExcitationValue;
      MeasurementAutoRange = other.MeasurementAutoRange;
      MeasurementRange = MLInfrastructure.Types.SpecialDouble.Create(other.MeasurementRange);
      ExcitationMeasurementAutoRange = other.ExcitationMeasurementAutoRange;
      ExcitationMeasurementRange = MLInfrastructure.Types.SpecialDouble.Create(other.ExcitationMeasurementRange);
      MaximumNumberOfSamples = MLInfrastructure.Types.SpecialInteger.Create(other.MaximumNumberOfSamples);
      MinimumResistanceSnr = MLInfrastructure.Types.SpecialDouble.Create(other.MinimumResistanceSnr);
      UseExcitationReversal = other.UseExcitationReversal;
      SamplingTimeInSeconds = MLInfrastructure.Types.SpecialDouble.Create(other.SamplingTimeInSeconds);
      MeasurementMode = other.MeasurementMode;
      DebounceTimeInSeconds = MLInfrastructure.Types.SpecialDouble.Create(other.DebounceTimeInSeconds);
      Nplc = other.Nplc;
    }

    /// <summary>
    /// Nplc for measurement
    /// </summary>
    [DataMember, Scriptable]
    public double Nplc { get; set; }

    /// <summary>
    /// Debounce time in seconds for measurement
    /// This is the delay between polarity changes
    /// </summary>
    [DataMember, Scriptable]
    public SpecialDouble DebounceTimeInSeconds { get; set; }

    /// <summary>
    /// Measurement mode
    /// controls d.c. excitation level (LOW vs HI)
    /// </summary>
    [DataMember, Scriptable]
    public HallMeasurementMode MeasurementMode { get; set; }

    /// <summary>
    /// Outer contacts for sending current
    /// </summary>
    [DataMember, Scriptable]
    public ContactPair ContactPairExcitation { get; set; }

    /// <summary>
    /// Inner contacts for measuring voltage
    /// </summary>
    [DataMember, Scriptable]
    public ContactPair ContactPairSense { get; set; }

    /// <summary>
    /// DC current or voltage
    /// </summary>
    [DataMember, Scriptable]
    public ExcitationType ExcitationType { get; set; }

    /// <summary>
    /// The current or voltage, depending on <see cref="ExcitationType"/>
    /// This is the voltage or current that reaches the DUT, after reduction through the
    /// series resistor.
    /// </summary>
    [DataMember, Scriptable]
    public double ExcitationValue { get; set; }

    /// <summary>
    /// Whether to automatically range when the excitation signal is current
    /// </summary>
    [DataMember, Scriptable]
    public bool ExcitationAutoRange { get; set; }

    /// <summary>
    /// The requested voltage range when the excitation signal is a current
    /// </summary>
    [DataMember, Scriptable]
    public SpecialDouble ExcitationRange { get; set; }

    /// <summary>
    /// Auto range setting for measuring the excitation signal. It pairs with
    /// ExcitationMeasurementRange.
    /// </summary>
    [DataMember, Scriptable]
    public bool ExcitationMeasurementAutoRange { get; set; }

    /// <summary>
    /// Range used when ExcitationMeasurementAutoRange is off. It defaults to Auto.
    /// </summary>
    [DataMember, Scriptable]
    public SpecialDouble ExcitationMeasurementRange { get; set; }

    /// <summary>
    /// Whether to automatically range when the measurement signal is a voltage
    /// </summary>
    [DataMember, Scriptable]
    public bool MeasurementAutoRange { get; set; }

    /// <summary>
    /// The requested current range when the measurement signal is a voltage
    /// </summary>
    [DataMember, Scriptable]
    public SpecialDouble MeasurementRange { get; set; }

    /// <summary>
    /// The target in fractional compliance at which to stop resistance measurement.
    /// </summary>
    [DataMember, Scriptable]
    public double ComplianceLimit { get; set; }

    /// <summary>
    /// Blanking time in seconds for measurement
    /// This is the delay between I or V reversal and measurement
    /// Ignored if <see cref="UseExcitationReversal"/>
    /// </summary>
    [DataMember, Scriptable]
    public SpecialDouble BlankingTimeInSeconds { get; set; }

    /// <summary>
    /// The maximum number of resistance measurement samples to take.
    /// </summary>
    [DataMember, Scriptable]
    public SpecialInteger MaximumNumberOfSamples { get; set; }

    /// <summary>
    /// The minimum resistance SNR required to stop
    /// before taking max number of measurements
    /// </summary>
    [DataMember, Scriptable]
    public SpecialDouble MinimumResistanceSnr { get; set; }

    /// <summary>
    /// If true, a current mode excitation is reversed after each measurement
    /// This removes the blanking time from the measurement
    /// </summary>
    [DataMember, Scriptable]
    public bool UseExcitationReversal { get; set; }

    /// <summary>
    /// Delay in seconds before initiating resistance measurement after range/excitation has been set
    /// </summary>
    [DataMember]
    public SpecialDouble SamplingTimeInSeconds { get; set; }

    #region Methods

    /// <summary>
    /// Factory for scripts, returning a setup with the defaults above.
    /// </summary>
    [Scriptable]
    public static FourWireMeasurementSetup Create()
    {
      return new FourWireMeasurementSetup();
    }

    /// <summary>
    /// Builds the comma-separated start command. The instrument reads its arguments by position, so
    /// the order below must not change. Appending a new field means all earlier fields must still
    /// come first.
    /// </summary>
    public override string GenerateStartMeasurementCommand(int firmwareVersion)
    {

      // different units depending on type
      // for example, current is only valid for current excitation
      string excitationValue = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationValue);
      // The first argument selects the rule for the excitation type, and the last gives the marker
      // used when no explicit range is set.
      string excitationRange = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationRange, MLInfrastructure.Types.SpecialDouble.Auto);
      // Only meaningful for current excitation. The type check is passed in so the formatter can
      // handle the other excitation type.
      string currentRange = FormatValueForScpi(ExcitationType == ExcitationType.Current, MeasurementRange, MLInfrastructure.Types.SpecialDouble.Auto);
      string excitationMeasurementRange = FormatValueForScpi(ExcitationType == ExcitationType.Current, ExcitationMeasurementRange, MLInfrastructure.Types.SpecialDouble.Auto);
      // Sample count, blanking time and minimum SNR have no type check. They are formatted the
      // same way for either excitation type.
      string maximumSamples = FormatValueForScpi(MaximumNumberOfSamples, MLInfrastructure.Types.SpecialInteger.Default);
      string complianceLimit = FormatValueForScpi(ExcitationType == ExcitationType.Current, ComplianceLimit);
      string blankingTime = FormatValueForScpi(BlankingTimeInSeconds, MLInfrastructure.Types.SpecialDouble.Default);
      // Infinity is passed as the special marker here, not Default.
      string minimumSnr = FormatValueForScpi(MinimumResistanceSnr, MLInfrastructure.Types.SpecialDouble.Infinity);
      string useExcitationReversal = UseExcitationReversal.ToScpi();

      // optional sampling time setting
      string samplingTimeSetting = string.Empty;
      // Only firmware at or above this version number accepts the trailing sampling-time argument.
      // Older firmware gets a command with one fewer field, so sending it there would add an
      // argument that firmware cannot accept.
      if (firmwareVersion >= M91FastHallDriver.ScpiFirmwareVersionChange)
      {
        string samplingTimeInSeconds = FormatValueForScpi(SamplingTimeInSeconds, MLInfrastructure.Types.SpecialDouble.Default);
        // The leading comma is added here, not in the join below, because this field may be
        // absent.
        samplingTimeSetting = $",{samplingTimeInSeconds}";
      }

      // The order is excitation contacts, sense contacts, excitation type, value, excitation
      // range, current range, excitation measurement range, compliance, blanking time, maximum
      // samples, minimum SNR, reversal, then the optional sampling time.
      return "FWIRe:STARt " + 
        ContactPairExcitation.Point1 + "," +
        ContactPairExcitation.Point2 + "," +
        ContactPairSense.Point1 + "," +
        ContactPairSense.Point2 + "," +
        ExcitationType.GetParameter() + "," +
        excitationValue + "," +
        excitationRange + "," +
        currentRange + "," +
        excitationMeasurementRange + "," +
        complianceLimit + "," +
        blankingTime + "," +
        maximumSamples + "," +
        minimumSnr + "," +
        useExcitationReversal + 
        samplingTimeSetting;
    }
    #endregion Methods
  }
}
