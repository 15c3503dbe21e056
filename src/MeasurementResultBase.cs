/*
 * Base for measurement results; it records the wall-clock start and end times and the elapsed
 * seconds between them.
 */
using PrisaDex.MLInfrastructure; 
using System; 
using System.Runtime.Serialization;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public abstract class MeasurementResultBase
    {
        [DataMember]
        [Scriptable]
        public DateTime StartTime { get; protected set; }

        [DataMember]
        [Scriptable]
        public DateTime EndTime { get; protected set; }

        [DataMember]
        [Scriptable]
        public double DurationInSeconds { get; protected set; }

        public void Start()
        {
            StartTime = DateTime.Now;
        }

        /// <summary>
        /// Call this after Start; otherwise StartTime still holds its default and the duration
        /// spans back to that value.
        /// </summary>
        public void Stop()
        {
            EndTime = DateTime.Now;
            DurationInSeconds = (EndTime - StartTime).TotalSeconds;
        }
    }
}
