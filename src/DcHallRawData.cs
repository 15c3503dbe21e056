/*
 * Holds readings from one contact configuration: a positive-direction excitation and an optional
 * negative one, all fixed at construction and read-only afterwards.
 */
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class DcHallRawData 
    {
        /// <summary>
        /// Stores the single reading as the positive excitation; the negative excitation stays
        /// null.
        /// </summary>
        public DcHallRawData( DcHallExcitation lowResistanceExcitation, string contactConfiguration)
        {
            PositiveExcitation = lowResistanceExcitation;
            NegativeExcitation = null;
            ContactConfiguration = contactConfiguration;
        }

        /// <summary>
        /// Newtonsoft.Json deserializes through this constructor, matching its parameters to the
        /// property names.
        /// </summary>
        [JsonConstructor]
        public DcHallRawData( DcHallExcitation positiveExcitation, DcHallExcitation negativeExcitation, string contactConfiguration)
        {
            PositiveExcitation = positiveExcitation;
            NegativeExcitation = negativeExcitation;
            ContactConfiguration = contactConfiguration;
        }

        [DataMember(Order = 1)]
        [Scriptable]
        public string ContactConfiguration { get; }

        [DataMember(Order = 2)]
        [Scriptable]
        public  DcHallExcitation PositiveExcitation { get; }

        /// <summary>
        /// A null negative excitation is left out of data-contract output rather than written as an
        /// empty element.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        [Scriptable]
        public  DcHallExcitation NegativeExcitation { get; }
    }
}
