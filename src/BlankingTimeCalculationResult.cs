/*
 * Holds a computed blanking time together with a list of voltage/current blanking-time data,
 * exposed for scripting and serialization through get-only properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using Newtonsoft.Json;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public class BlankingTimeCalculationResult
    {
        /// <summary>
        /// This constructor leaves both get-only properties null, while the [JsonConstructor]
        /// overload is the one Newtonsoft.Json calls to fill them.
        /// </summary>
        public BlankingTimeCalculationResult()
        {
        }

        [JsonConstructor]
        public BlankingTimeCalculationResult(SpecialDouble blankingTimeInSeconds, List<VoltageCurrentBlankingTimeData> voltageCurrentBlankingTimeData)
        {
            BlankingTimeInSeconds = blankingTimeInSeconds;
            VoltageCurrentBlankingTimeData = voltageCurrentBlankingTimeData;
        }

        [DataMember]
        [Scriptable]
        public SpecialDouble BlankingTimeInSeconds
        {
            get;
        }

        [DataMember]
        [Scriptable]
        public List<VoltageCurrentBlankingTimeData> VoltageCurrentBlankingTimeData
        {
            get;
        }
    }
}
