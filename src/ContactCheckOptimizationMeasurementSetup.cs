/*
 * Configures the contact check optimization run and renders it as a CCHeck:STARt command. The
 * command carries the current and voltage limits, the point count and the minimum R², plus a
 * sampling time on newer firmware. It handles the obsolete grounding time and the firmware gate as
 * ContactCheckMeasurementSetup does, but has no sample type or excitation type.
 */
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public class ContactCheckOptimizationMeasurementSetup : ContactCheckMeasurementSetupBase
    {
        private SpecialDouble groundingTimeInSeconds;

        /// <summary>
        /// Only Nplc is set here. The base constructor sets NumberOfPoints and MinimumRSquared to
        /// Default, while the limits and timings stay null until assigned.
        /// </summary>
        public ContactCheckOptimizationMeasurementSetup() => Nplc = 1;

        /// <summary>
        /// Every value is copied through the Create factories or by assignment, and a null other
        /// throws on the first read.
        /// </summary>
        public ContactCheckOptimizationMeasurementSetup(ContactCheckOptimizationMeasurementSetup other)
        {
            MaxCurrentInAmps = SpecialDouble.Create(other.MaxCurrentInAmps);
            MaxVoltageInVolts = SpecialDouble.Create(other.MaxVoltageInVolts);
            NumberOfPoints = SpecialInteger.Create(other.NumberOfPoints);
            MinimumRSquared = SpecialDouble.Create(other.MinimumRSquared);
            SamplingTimeInSeconds = SpecialDouble.Create(other.SamplingTimeInSeconds);
            DebounceTimeInSeconds = SpecialDouble.Create(other.DebounceTimeInSeconds);
            Nplc = other.Nplc;
        }

        [DataMember]
        [Scriptable]
        public double Nplc { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble MaxCurrentInAmps { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble MaxVoltageInVolts { get; set; }

        [DataMember]
        public SpecialDouble SamplingTimeInSeconds { get; set; }

        /// <summary>
        /// As in ContactCheckMeasurementSetup, a non-null value moves into DebounceTimeInSeconds
        /// and the backing field stays null.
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

        [Scriptable]
        public static ContactCheckOptimizationMeasurementSetup Create()
        {
            return new ContactCheckOptimizationMeasurementSetup();
        }

        public override string GenerateStartMeasurementCommand(int firmwareVersion)
        {
            // The flag is false for the current limit and true for the voltage limit, matching the
            // quantity each one is in.
            var maxCurrentInAmps = FormatValueForScpi(false, MaxCurrentInAmps, SpecialDouble.Default);
            var maxVoltageInVolts = FormatValueForScpi(true, MaxVoltageInVolts, SpecialDouble.Default);
            var numberOfPoints = (NumberOfPoints ?? SpecialInteger.Default).ParameterValue;
            var minimumRSquared = FormatValueForScpi(MinimumRSquared, SpecialDouble.Default);

            var optionalSamplingTimeArgument = string.Empty;
            // This is the same firmware gate as in ContactCheckMeasurementSetup. Below
            // ScpiFirmwareVersionChange, the command ends at the minimum R².
            if (firmwareVersion >= M91FastHallDriver.ScpiFirmwareVersionChange)
            {
                var samplingTime = this.FormatValueForScpi(this.SamplingTimeInSeconds, SpecialDouble.Default);
                optionalSamplingTimeArgument = "," + samplingTime;
            }

            return $"CCHeck:STARt {maxCurrentInAmps},{maxVoltageInVolts},{numberOfPoints},{minimumRSquared}{optionalSamplingTimeArgument}";
        }
    }
}
