using System;
using System.Globalization;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex
{
    /// <summary>
    /// Class containing the setup of a DC Hall measurement.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class DcHallMeasurementSetup : HallMeasurementSetupBase
    {
        /// <summary>
        /// The instrument accepts two start commands. Which one is sent depends only on SampleType,
        /// and every other field is encoded the same way for both.
        /// </summary>
        private const string VanDerPauwDcHallCommand = "HALl:DC:STARt";
        private const string HallBarDcHallCommand = "HALl:HBAR:DC:STARt";

        /// <summary>
        /// Setup for DC Hall measurement with default values
        /// </summary>
        public DcHallMeasurementSetup()
            : this(SampleType.VanDerPauw)
        {
        }
        
        /// <summary>
        /// Setup for DC Hall measurement with input parameters
        /// </summary>
        public DcHallMeasurementSetup(SampleType sampleType)
            : base(sampleType)
        {
            // These defaults describe current excitation with auto ranging, 10 samples, a
            // compliance limit of 10 and field reversal enabled. The optional SNR and sampling
            // time are left at Default.
            Nplc = 1;
            ExcitationType = ExcitationType.Current;
            MeasurementMode = HallMeasurementMode.StandardResistance;
            ExcitationAutoRange = true;
            ExcitationRange = SpecialDouble.Auto;
            ExcitationMeasurementAutoRange = true;
            ExcitationMeasurementRange = SpecialDouble.Auto;
            ComplianceLimit = 10;
            MaxNumberOfSamples = 10;
            UserDefinedFieldReadingInTesla = 0;
            WithFieldReversal = true;
            MinimumSnr = SpecialDouble.Default;
            SamplingTimeInSeconds = SpecialDouble.Default;
        }
        
        /// <summary>
        /// Create an instance from other instance
        /// </summary>
        /// <param name="other"></param>
        public DcHallMeasurementSetup(DcHallMeasurementSetup other) : base(other)
        {
            // This copies field by field. SpecialDouble values go through SpecialDouble.Create, so
            // the copy does not share those instances with the source. A property added to this
            // class must also be copied here, or clones will silently fall back to the
            // constructor-free default.
            Nplc = other.Nplc;
            ExcitationType = other.ExcitationType;
            ExcitationAutoRange = other.ExcitationAutoRange;
            ExcitationRange = SpecialDouble.Create(other.ExcitationRange);
            ExcitationMeasurementAutoRange = other.ExcitationMeasurementAutoRange;
            ExcitationMeasurementRange = SpecialDouble.Create(other.ExcitationMeasurementRange);
            ComplianceLimit = other.ComplianceLimit;
            MaxNumberOfSamples = other.MaxNumberOfSamples;
            UserDefinedFieldReadingInTesla = other.UserDefinedFieldReadingInTesla;
            WithFieldReversal = other.WithFieldReversal;
            MinimumSnr = SpecialDouble.Create(other.MinimumSnr);
            MeasurementMode = other.MeasurementMode;
            SamplingTimeInSeconds = SpecialDouble.Create(other.SamplingTimeInSeconds);
        }

        /// <summary>
        /// Gets or sets the measurement mode.
        /// </summary>
        [DataMember]
        [Scriptable]
        public HallMeasurementMode MeasurementMode { get; set; }

        /// <summary>
        /// Gets or sets the NPLC.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double Nplc { get; set; }

        /// <summary>
        /// Gets or sets the excitation type (voltage or current).
        /// </summary>
        [DataMember]
        [Scriptable]
        public ExcitationType ExcitationType { get; set; }

        /// <summary>
        /// Gets or sets if excitation auto range is enabled.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool ExcitationAutoRange { get; set; }

        /// <summary>
        /// Gets or sets the excitation range (specific value, auto or default).
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble ExcitationRange { get; set; }

        /// <summary>
        /// Gets or sets when excitation measurement (expressed in amps or volts depending on the excitation type) auto range is enabled.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool ExcitationMeasurementAutoRange { get; set; }

        /// <summary>
        /// Gets or sets the excitation measurement (expressed in amps or volts depending on the excitation type) range (specific value, auto or default).
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble ExcitationMeasurementRange { get; set; }

        /// <summary>
        /// Gets or sets the compliance limit.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double ComplianceLimit { get; set; }

        /// <summary>
        /// Gets or sets the max number of samples (single point if 1).
        /// </summary>
        [DataMember]
        [Scriptable]
        public int MaxNumberOfSamples { get; set; }

        /// <summary>
        /// Gets or sets the average for each resistivity measurement.
        /// </summary>
        [DataMember]
        [Scriptable]
        [Obsolete("Use MaxNumberOfSamples instead.")]
        public int NumberOfSamplesToAverage 
        { 
            // This is an alias with no storage of its own, so both names always read and write the
            // same value. Because both carry DataMember, serialized output contains the value
            // twice, and whichever member is read last on deserialization wins.
            get => MaxNumberOfSamples;
            set => MaxNumberOfSamples = value;
        }

        /// <summary>
        /// Gets or sets the field reading in Tesla.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double UserDefinedFieldReadingInTesla { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the field reversal enabled.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool WithFieldReversal { get; set; }

        /// <summary>
        ///  Gets or sets the minimum signal to noise ratio accepted for a measurement point.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble MinimumSnr { get; set; }

        /// <summary>
        /// Gets or sets the max sampling period of a measurement point.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble SamplingTimeInSeconds { get; set; }
        
        /// <summary>
        ///  Creates a new instance of <see cref="DcHallMeasurementSetup"/> with default values.
        /// </summary>
        /// <param name="sampleType">Sample type to be measured.</param>
        /// <returns>A new <see cref="DcHallMeasurementSetup"/>.</returns>
        [Scriptable]
        public static DcHallMeasurementSetup Create(SampleType sampleType = SampleType.VanDerPauw)
        {
            return new DcHallMeasurementSetup(sampleType);
        }

        /// <summary>
        /// Generates the SCPI command to start a DC Hall or magnetoresistance measurement.
        /// </summary>
        /// <param name="firmwareVersion">Firmware version of the M91.</param>
        /// <returns>The right SCPI command.</returns>
        public override string GenerateStartMeasurementCommand(int firmwareVersion)
        {
            // The first argument tells FormatValueForScpi whether the value is in volts.
            // Excitation and its ranges are in volts only for voltage excitation. The measured
            // range and the compliance limit are in the opposite quantity, so they test for
            // Current instead.
            var excitationValue = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationValue);
            var excitationRange = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationRange, SpecialDouble.Auto);
            var excitationMeasurementRange = FormatValueForScpi(ExcitationType == ExcitationType.Voltage, ExcitationMeasurementRange, SpecialDouble.Auto);
            var measurementRange = FormatValueForScpi(ExcitationType == ExcitationType.Current, MeasurementRange, SpecialDouble.Auto);
            var complianceLimit = FormatValueForScpi(ExcitationType == ExcitationType.Current, ComplianceLimit);
            var blankingTimeInSeconds = FormatValueForScpi(BlankingTimeInSeconds, SpecialDouble.Default);
            var resistivity = FormatValueForScpi(Resistivity, SpecialDouble.Default);
            // A null thickness is sent as the Default token. A concrete value is written in the
            // invariant culture: a comma-decimal culture such as de-DE would write 0.0005 as
            // "0,0005" and shift every following parameter.
            var thickness = SampleThicknessInMeters ?? SpecialDouble.Default;
            var sampleThicknessInMeters = thickness.HasValue ? thickness.Value.ToString(CultureInfo.InvariantCulture) : thickness.ParameterValue;
            var optionalParameters = string.Empty;
            // Firmware versions are compared as yyyymmddNN-style integers, for example 2020061800.
            // Older firmware receives no SNR or sampling-time parameters, and the parameter count
            // must match what the firmware expects.
            if (firmwareVersion >= M91FastHallDriver.ScpiFirmwareVersionChange)
            {
                var minimumSnr = FormatValueForScpi(MinimumSnr, SpecialDouble.Default);
                var samplingTimeInSeconds = FormatValueForScpi(SamplingTimeInSeconds, SpecialDouble.Default);
                // The leading comma is needed because the thickness field just before it carries
                // no trailing comma.
                optionalParameters = "," + minimumSnr + "," + samplingTimeInSeconds;
            }

            if (SampleType == SampleType.HallBar)
            {
                // Parameter order is positional and is shared with the Van der Pauw command below.
                // Keep the two lists identical when you add or reorder fields. Field reversal is
                // sent as 1 or 0.
                return $"{HallBarDcHallCommand} " +
                       $"{ExcitationType.GetParameter()}," +
                       $"{excitationValue}," +
                       $"{excitationRange}," +
                       $"{excitationMeasurementRange}," +
                       $"{measurementRange}," +
                       $"{complianceLimit}," +
                       $"{MaxNumberOfSamples}," +
                       $"{UserDefinedFieldReadingInTesla.ToString(CultureInfo.InvariantCulture)}," +
                       $"{(WithFieldReversal ? 1 : 0)}," +
                       $"{resistivity}," +
                       $"{blankingTimeInSeconds}," +
                       $"{sampleThicknessInMeters}" +
                       $"{optionalParameters}";
            }
            return $"{VanDerPauwDcHallCommand} " +
                   $"{ExcitationType.GetParameter()}," +
                   $"{excitationValue}," +
                   $"{excitationRange}," +
                   $"{excitationMeasurementRange}," +
                   $"{measurementRange}," +
                   $"{complianceLimit}," +
                   $"{MaxNumberOfSamples}," +
                   $"{UserDefinedFieldReadingInTesla.ToString(CultureInfo.InvariantCulture)}," +
                   $"{(WithFieldReversal ? 1 : 0)}," +
                   $"{resistivity}," +
                   $"{blankingTimeInSeconds}," +
                   $"{sampleThicknessInMeters}" +
                   $"{optionalParameters}";
        }
    }
}
