/*
 * Holds the settings for one resistivity measurement and turns them into a single SCPI start
 * command string. The constructors and factory methods fill the properties, and the data contract
 * attributes let the settings be serialized. GenerateStartMeasurementCommand reads the properties,
 * picks one of three command heads and formats its parameters. The Hall bar flag is tested before
 * the link flag, and the firmware version passed in decides whether a sampling time is appended.
 * Nplc, field control, field reversal, field reading and measurement mode are stored and copied
 * but take no part in the command built here.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using MathNet.Numerics;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public class ResistivityMeasurementSetup : MeasurementSetupBase
    {
        #region constants

        /// <summary>
        /// The three command heads. GenerateStartMeasurementCommand picks exactly one per call,
        /// followed by a space and a comma-separated parameter list.
        /// </summary>
        const string VanDerPauwResistivityCommand = "RESistivity:STARt";
        const string VanDerPauwResistivityLinkedCommand = "RESistivity:STARt:LINk";
        const string HallBarResistivityCommand = "RESistivity:HBAR:STARt";

        #endregion constants

        /// <summary>
        /// Defaults are current excitation, automatic ranges with their auto-range flags set, field
        /// reversal on, field control off and an Nplc of 1.0. The timing and signal-to-noise limits
        /// use Default markers, while SampleThicknessInMeters starts null rather than Default.
        /// </summary>
        public ResistivityMeasurementSetup()
        {
            ExcitationType = ExcitationType.Current;
            MeasurementMode = HallMeasurementMode.StandardResistance;
            MaxNumberOfSamples = SpecialInteger.Default;
            MeasurementRange = SpecialDouble.Auto;
            MeasurementAutoRange = true;
            ExcitationRange = SpecialDouble.Auto;
            ExcitationAutoRange = true;
            ExcitationMeasurementRange = SpecialDouble.Auto;
            ExcitationMeasurementAutoRange = true;
            WithFieldControl = false;
            WithFieldReversal = true;
            Nplc = 1.0;
            MinimumSnr = SpecialDouble.Default;
            BlankingTimeInSeconds = SpecialDouble.Default;
            DebounceTimeInSeconds = SpecialDouble.Default;
            SampleThicknessInMeters = null;
            SamplingTimeInSeconds = SpecialDouble.Default;
        }

        /// <summary>
        /// Hall bar or four-contact is chosen only here, since IsHallBarSample has no public setter.
        /// The CreateWithLink factories therefore always give four-contact setups.
        /// </summary>
        public ResistivityMeasurementSetup(bool isHallBarSample)
            : this()
        {
            IsHallBarSample = isHallBarSample;
        }

        /// <summary>
        /// Copy constructor; other must not be null. It does not chain to the parameterless
        /// constructor, so any property not listed here keeps its type default (false, 0 or null).
        /// SpecialDouble values go through SpecialDouble.Create, while the SpecialInteger and the
        /// nullable doubles are assigned directly. GroundingTimeInSeconds is not copied, and its
        /// backing field is only ever null anyway.
        /// </summary>
        public ResistivityMeasurementSetup(ResistivityMeasurementSetup other)
        {
            UserDefinedFieldReadingInTesla = other.UserDefinedFieldReadingInTesla;
            IsHallBarSample = other.IsHallBarSample;
            LinkToLastContactCheck = other.LinkToLastContactCheck;

            ExcitationType = other.ExcitationType;
            ExcitationValue = other.ExcitationValue;
            ExcitationAutoRange = other.ExcitationAutoRange;
            ExcitationRange = SpecialDouble.Create(other.ExcitationRange);
            ExcitationMeasurementRange = SpecialDouble.Create(other.ExcitationMeasurementRange);
            ExcitationMeasurementAutoRange = other.ExcitationMeasurementAutoRange;

            MeasurementAutoRange = other.MeasurementAutoRange;
            MeasurementRange = SpecialDouble.Create(other.MeasurementRange);
            ComplianceLimit = other.ComplianceLimit;
            SampleWidthInMeters = other.SampleWidthInMeters;
            SampleArmSeparationInMeters = other.SampleArmSeparationInMeters;
            MinimumSnr = SpecialDouble.Create(other.MinimumSnr);
            MaxNumberOfSamples = other.MaxNumberOfSamples;
            BlankingTimeInSeconds = SpecialDouble.Create(other.BlankingTimeInSeconds);
            DebounceTimeInSeconds = SpecialDouble.Create(other.DebounceTimeInSeconds);
            SampleThicknessInMeters = SpecialDouble.Create(other.SampleThicknessInMeters);
            SamplingTimeInSeconds = SpecialDouble.Create(other.SamplingTimeInSeconds);
            WithFieldControl = other.WithFieldControl;
            WithFieldReversal = other.WithFieldReversal;
            Nplc = other.Nplc;

			MeasurementMode = other.MeasurementMode;
        }

		[DataMember]
		[Scriptable]
		public HallMeasurementMode MeasurementMode { get; set; }

        [DataMember]
        [Scriptable]
        public double UserDefinedFieldReadingInTesla { get; set; }

        [DataMember]
        [Scriptable]
        public bool WithFieldReversal { get; set; }

        [DataMember]
        [Scriptable]
        public bool WithFieldControl { get; set; }

        [DataMember]
        [Scriptable]
        public double Nplc { get; set; }

        /// <summary>
        /// Only the bool constructor, the copy constructor and deserialization can set this.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool IsHallBarSample { get; private set; }

        /// <summary>
        /// When true and the sample is not a Hall bar, the linked command is sent, carrying only
        /// range, thickness, SNR and sample count.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool LinkToLastContactCheck { get; set; }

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
        public double? SampleWidthInMeters { get; set; }

        [DataMember]
        [Scriptable]
        public double? SampleArmSeparationInMeters { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble MinimumSnr { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialInteger MaxNumberOfSamples { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble BlankingTimeInSeconds { get; set; }

        /// <summary>
        /// Only ever assigned null, so the getter returns null.
        /// </summary>
        private SpecialDouble groundingTimeInSeconds;
        [DataMember]
        [Scriptable]
        [Obsolete("Use DebounceTimeInSeconds instead.")]
        public SpecialDouble GroundingTimeInSeconds
        {
            get
            {
                return groundingTimeInSeconds;
            }
            // Redirects a legacy value into DebounceTimeInSeconds. A null is ignored so it cannot
            // clear the debounce time. When both properties are assigned, the one set last wins.
            set
            {
                if (value is null)
                {
                    return;
                }

                DebounceTimeInSeconds = value;
                groundingTimeInSeconds = null;
            }
        }

        [DataMember]
        [Scriptable]
        public SpecialDouble DebounceTimeInSeconds { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble SampleThicknessInMeters { get; set; }

        /// <summary>
        /// Serialized but, unlike the other settings, not marked Scriptable. It is sent only to
        /// firmware at or above the version change.
        /// </summary>
        [DataMember]
        public SpecialDouble SamplingTimeInSeconds { get; set; }

        [Scriptable]
        public static ResistivityMeasurementSetup Create(bool isHallBarSample = false)
        {
            return new ResistivityMeasurementSetup(isHallBarSample);
        }

        [Scriptable]
        public static ResistivityMeasurementSetup CreateWithLink()
        {
            // Object initializer on the parameterless constructor, so every other property keeps
            // the defaults from there.
            return new ResistivityMeasurementSetup
            {
                LinkToLastContactCheck = true,
            };
        }

        [Scriptable]
        public static ResistivityMeasurementSetup CreateWithLink(SpecialDouble sampleThicknessInMeters)
        {
            return new ResistivityMeasurementSetup
            {
                LinkToLastContactCheck = true,
                SampleThicknessInMeters = sampleThicknessInMeters,
            };
        }

        [Scriptable]
        public static ResistivityMeasurementSetup CreateWithLink(
            SpecialDouble measurementRange,
            SpecialDouble sampleThicknessInMeters,
            SpecialDouble minimumSnr,
            SpecialInteger maxNumberOfSamples)
        {
            // The linked command sends only the four arguments passed here. The excitation
            // settings stay at their defaults.
            return new ResistivityMeasurementSetup
            {
                ExcitationType = ExcitationType.Current,
                LinkToLastContactCheck = true,
                MeasurementRange = measurementRange,
                SampleThicknessInMeters = sampleThicknessInMeters,
                MinimumSnr = minimumSnr,
                MaxNumberOfSamples = maxNumberOfSamples,
            };
        }

        public override string GenerateStartMeasurementCommand(int firmwareVersion)
        {
            // The first FormatValueForScpi argument is true for voltage excitation on the three
            // excitation-side values. It is true for current excitation on the measurement range
            // and the compliance limit, so the flag flips between these two groups as
            // ExcitationType changes.
            var excitationValue = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationValue);
            var excitationRange = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationRange, SpecialDouble.Auto);
            var excitationMeasurementRange = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationMeasurementRange, SpecialDouble.Auto);
            var measurementRange = FormatValueForScpi(ExcitationType == ExcitationType.Current, MeasurementRange, SpecialDouble.Auto);
            var complianceLimit = FormatValueForScpi(ExcitationType == ExcitationType.Current, ComplianceLimit);
            // The remaining optional values pass Default as the second argument, where the ranges
            // above pass Auto.
            var blankingTimeInSeconds = FormatValueForScpi(BlankingTimeInSeconds, SpecialDouble.Default);
            // A missing width or arm separation is sent as 0.0. These two are written in the
            // invariant culture, not through FormatValueForScpi.
            var sampleWidth = (SampleWidthInMeters ?? 0.0).ToString(CultureInfo.InvariantCulture);
            var sampleArmSeparation = (SampleArmSeparationInMeters ?? 0.0).ToString(CultureInfo.InvariantCulture);
            var maxNumberOfSamples = FormatValueForScpi(MaxNumberOfSamples, SpecialInteger.Default);
            var sampleThickness = FormatValueForScpi(SampleThicknessInMeters, SpecialDouble.Default);
            var minimumSnr = FormatValueForScpi(MinimumSnr, SpecialDouble.Default);

            var optionalSamplingTimeParameter = string.Empty;

            // Newer firmware takes one more trailing parameter, the sampling time.
            // DebounceTimeInSeconds itself is never sent. Older firmware gets nothing appended.
            if (firmwareVersion >= M91FastHallDriver.ScpiFirmwareVersionChange)
            {
                var samplingTime = FormatValueForScpi(SamplingTimeInSeconds, SpecialDouble.Default);

                // The leading comma joins it to the last parameter. A Hall bar command then ends
                // with ...,<minimumSnr>,<samplingTime> and has 13 parameters instead of 12.
                optionalSamplingTimeParameter = "," + samplingTime;
            }

            // This is tested before LinkToLastContactCheck, so a Hall bar setup never produces the
            // linked command, even when linking is on. Its list inserts width and arm separation
            // between the compliance limit and the sample count.
            if (IsHallBarSample)
            {
                return $"{HallBarResistivityCommand} {ExcitationType.GetParameter()},{excitationValue},{excitationRange},{excitationMeasurementRange},{measurementRange},{complianceLimit},{sampleWidth},{sampleArmSeparation},{maxNumberOfSamples},{blankingTimeInSeconds},{sampleThickness},{minimumSnr}" + optionalSamplingTimeParameter;
            }

            if (LinkToLastContactCheck) //Firmware requires actual link command if data is reported linked
            {
                // This form has no excitation parameters and no sampling time, whatever the
                // firmware version.
                return $"{VanDerPauwResistivityLinkedCommand} {measurementRange},{sampleThickness},{minimumSnr},{maxNumberOfSamples}";
            }

            // Four-contact form, the Hall bar list without width and arm separation: 10
            // parameters, or 11 with the sampling time.
            return $"{VanDerPauwResistivityCommand} {ExcitationType.GetParameter()},{excitationValue},{excitationRange},{excitationMeasurementRange},{measurementRange},{complianceLimit},{maxNumberOfSamples},{blankingTimeInSeconds},{sampleThickness},{minimumSnr}" + optionalSamplingTimeParameter;
        }
    }
}
