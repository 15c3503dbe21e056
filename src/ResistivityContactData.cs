using PrisaDex.MLInfrastructure;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// Basic resistivity contact data
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class ResistivityContactData
    {
        public ResistivityContactData(string contactConfiguration, VoltageCurrent? positiveExcitation = null, VoltageCurrent? negativeExcitation = null, double resistanceInOhms = default)
        {
            this.ContactConfiguration = contactConfiguration;
            this.PositiveExcitation = positiveExcitation;
            this.NegativeExcitation = negativeExcitation;
            this.ResistanceInOhms = resistanceInOhms;
        }

        [DataMember(Order = 1)]
        [Scriptable]
        public string ContactConfiguration { get; private set; }

        /// <summary>
        /// Unlike the negative excitation, this member is always serialized, and the properties
        /// below dereference it without a null check, so passing null makes them throw.
        /// </summary>
        [DataMember(Order = 2)]
        [Scriptable]
        public VoltageCurrent PositiveExcitation { get; private set; }

        /// <summary>
        /// Omitted from serialized output when null, which happens when only one excitation
        /// polarity was measured.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        [Scriptable]
        public VoltageCurrent? NegativeExcitation { get; private set; }

        [DataMember(Order = 4)]
        [Scriptable]
        public double ResistanceInOhms { get; private set; }

        /// <summary>
        /// Gets a value indicating whether either the positive or negative excitation has setting in compliance
        /// </summary>
        [Scriptable]
        public bool InCompliance => this.PositiveExcitation.InCompliance || this.NegativeExcitation?.InCompliance == true;

        /// <summary>
        /// Gets a value indicating whether either the positive or negative excitation has voltage overload
        /// </summary>
        [Scriptable]
        public bool VoltageOverload => this.PositiveExcitation.VoltageOverload || this.NegativeExcitation?.VoltageOverload == true;

        /// <summary>
        /// Gets a value indicating whether either the positive or negative excitation has current overload
        /// </summary>
        [Scriptable]
        public bool CurrentOverload => this.PositiveExcitation.CurrentOverload || this.NegativeExcitation?.CurrentOverload == true;
    }
}
