/*
 * Configures a contact check IV sweep and renders it as one SCPI start command. The constructors
 * set ranges to auto and timing values to default markers, and the copy constructor duplicates
 * another setup. GenerateStartMeasurementCommand picks the van der Pauw or Hall bar command from
 * SampleType and formats each value through FormatValueForScpi. It adds a sampling time only when
 * the firmware version is at least M91FastHallDriver.ScpiFirmwareVersionChange.
 */
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public class ContactCheckMeasurementSetup : ContactCheckMeasurementSetupBase
    {
        /// <summary>
        /// This is the backing field of the obsolete GroundingTimeInSeconds. Nothing but the setter
        /// assigns it, and only to null, so the getter returns null.
        /// </summary>
        private SpecialDouble groundingTimeInSeconds;

        /// <summary>
        /// GenerateStartMeasurementCommand chooses between these by SampleType: VanDerPauw uses the
        /// manual start, and every other type uses the Hall bar command.
        /// </summary>
        private const string VanDerPauwContactCheckCommand = "CCHeck:STARt:MANual";
        private const string HallBarContactCheckCommand = "CCHeck:HBAR:STARt";

        /// <summary>
        /// Ranges start on Auto with auto-ranging on, and timings start on Default, so a new setup
        /// carries these until changed.
        /// </summary>
        public ContactCheckMeasurementSetup()
        {
            MeasurementRange = SpecialDouble.Auto;
            MeasurementAutoRange = true;
            ExcitationRange = SpecialDouble.Auto;
            ExcitationAutoRange = true;
            VoltageExcitationMeasurementRange = SpecialDouble.Auto;
            VoltageExcitationMeasurementAutoRange = true;
            BlankingTimeInSeconds = SpecialDouble.Default;
            DebounceTimeInSeconds = SpecialDouble.Default;
            SamplingTimeInSeconds = SpecialDouble.Default;
        }

        public ContactCheckMeasurementSetup(SampleType sampleType) : this()
        {
            SampleType = sampleType;
        }

        /// <summary>
        /// This constructor does not chain to this(), so every value comes from other. The
        /// SpecialDouble values are passed through SpecialDouble.Create. A null other throws on the
        /// first read.
        /// </summary>
        public ContactCheckMeasurementSetup(ContactCheckMeasurementSetup other)
        {
            SampleType = other.SampleType;
            ExcitationType = other.ExcitationType;
            ExcitationValueStart = other.ExcitationValueStart;
            ExcitationValueEnd = other.ExcitationValueEnd;
            ExcitationRange = SpecialDouble.Create(other.ExcitationRange);
            ExcitationAutoRange = other.ExcitationAutoRange;
            MeasurementRange = SpecialDouble.Create(other.MeasurementRange);
            MeasurementAutoRange = other.MeasurementAutoRange;
            VoltageExcitationMeasurementRange = SpecialDouble.Create(other.VoltageExcitationMeasurementRange);
            VoltageExcitationMeasurementAutoRange = other.VoltageExcitationMeasurementAutoRange;
            ComplianceLimit = other.ComplianceLimit;
            NumberOfPoints = other.NumberOfPoints;
            MinimumRSquared = other.MinimumRSquared;
            BlankingTimeInSeconds = SpecialDouble.Create(other.BlankingTimeInSeconds);
            DebounceTimeInSeconds = SpecialDouble.Create(other.DebounceTimeInSeconds);
            SamplingTimeInSeconds = SpecialDouble.Create(other.SamplingTimeInSeconds);
        }

        /// <summary>
        /// SampleType is not a DataMember, so it is left out of the data contract. It decides which
        /// command GenerateStartMeasurementCommand builds.
        /// </summary>
        public SampleType SampleType { get; set; }
        
        [DataMember]
        [Scriptable]
        public ExcitationType ExcitationType { get; set; }
        
        [DataMember]
        [Scriptable]
        public double ExcitationValueStart { get; set; }
        
        [DataMember]
        [Scriptable]
        public double ExcitationValueEnd { get; set; }
        
        [DataMember]
        [Scriptable]
        public bool ExcitationAutoRange { get; set; }
        
        [DataMember]
        [Scriptable]
        public SpecialDouble ExcitationRange { get; set; }
        
        [DataMember]
        [Scriptable]
        public bool MeasurementAutoRange { get; set; }
        
        [DataMember]
        [Scriptable]
        public SpecialDouble MeasurementRange { get; set; }
        
        [DataMember]
        [Scriptable]
        public bool VoltageExcitationMeasurementAutoRange { get; set; }
        
        [DataMember]
        [Scriptable]
        public SpecialDouble VoltageExcitationMeasurementRange { get; set; }
        
        [DataMember]
        [Scriptable]
        public double ComplianceLimit { get; set; }
        
        [DataMember]
        [Scriptable]
        public SpecialDouble BlankingTimeInSeconds { get; set; }

        /// <summary>
        /// A non-null value is forwarded to DebounceTimeInSeconds and the backing field is cleared.
        /// A null value is ignored and leaves DebounceTimeInSeconds unchanged.
        /// </summary>
        [DataMember]
        [Scriptable]
        [System.Obsolete("Use DebounceTimeInSeconds instead.")]
        public SpecialDouble GroundingTimeInSeconds
        {
            get
            {
                return groundingTimeInSeconds;
            }
            set
            {
                if(value is null)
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

        /// <summary>
        /// Gets or sets the sampling time in seconds.
        /// </summary>
        [DataMember]
        public SpecialDouble SamplingTimeInSeconds { get; set; }

        /// <summary>
        /// This is the script entry point and builds a van der Pauw setup unless another type is
        /// given.
        /// </summary>
        [Scriptable]
        public static ContactCheckMeasurementSetup Create(SampleType sampleType = SampleType.VanDerPauw)
        {
            return new ContactCheckMeasurementSetup(sampleType);
        }

        public override string GenerateStartMeasurementCommand(int firmwareVersion)
        {
            // The flag follows the quantity each value is in. Start, end and range belong to the
            // excitation, while measurement range and compliance belong to the opposite quantity,
            // hence the check against Current.
            var excitationValueStart = 
                FormatValueForScpi(this.ExcitationType == ExcitationType.Voltage, this.ExcitationValueStart);
            var excitationValueEnd =
                FormatValueForScpi(this.ExcitationType == ExcitationType.Voltage, this.ExcitationValueEnd);
            var excitationRange =
                FormatValueForScpi(this.ExcitationType == ExcitationType.Voltage, this.ExcitationRange, SpecialDouble.Auto);
            var measurementRange =
                FormatValueForScpi(this.ExcitationType == ExcitationType.Current, this.MeasurementRange, SpecialDouble.Auto);
            var complianceLimit =
                FormatValueForScpi(this.ExcitationType == ExcitationType.Current, this.ComplianceLimit);
            var minimumRSquared = FormatValueForScpi(this.MinimumRSquared, SpecialDouble.Default);
            var blankingTime = FormatValueForScpi(this.BlankingTimeInSeconds, SpecialDouble.Default);
            // A null NumberOfPoints is sent as the parameter value of SpecialInteger.Default.
            var numberOfPoints = (NumberOfPoints ?? SpecialInteger.Default).ParameterValue;

            var command = (this.SampleType == SampleType.VanDerPauw) ? ContactCheckMeasurementSetup.VanDerPauwContactCheckCommand : HallBarContactCheckCommand;

            var optionalSamplingTimeArgument = string.Empty;
            // Below the change version the command ends at the blanking time. At or above it, a
            // comma and the sampling time are appended.
            if (firmwareVersion >= M91FastHallDriver.ScpiFirmwareVersionChange)
            {
                var samplingTime = this.FormatValueForScpi(this.SamplingTimeInSeconds, SpecialDouble.Default);
                optionalSamplingTimeArgument = "," + samplingTime;
            }

            // A van der Pauw setup on newer firmware yields CCHeck:STARt:MANual followed by ten
            // comma-separated arguments, with the excitation type first and the sampling time
            // last.
            return $"{command} {this.ExcitationType.GetParameter()},{excitationValueStart},{excitationValueEnd},{excitationRange},{measurementRange},{complianceLimit},{numberOfPoints},{minimumRSquared},{blankingTime}{optionalSamplingTimeArgument}";
        }
    }
}
