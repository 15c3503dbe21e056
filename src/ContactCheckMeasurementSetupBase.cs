/*
 * Shared base for contact check setups that adds NumberOfPoints and MinimumRSquared, both starting
 * as Default markers. Subclasses override GenerateStartMeasurementCommand to put them in their
 * SCPI commands.
 */
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public abstract class ContactCheckMeasurementSetupBase : MeasurementSetupBase
    {
        public ContactCheckMeasurementSetupBase()
        {
            NumberOfPoints = SpecialInteger.Default;
            MinimumRSquared = SpecialDouble.Default;
        }

        [DataMember]
        [Scriptable]
        public SpecialInteger NumberOfPoints { get; set; }

        [DataMember]
        [Scriptable]
        public SpecialDouble MinimumRSquared { get; set; }
    }
}
