using PrisaDex.MLInfrastructure;
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;

namespace PrisaDex
{
    /// <summary>
    /// Base class for all measurement results.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public abstract class MeasurementResultBase
    {
        /// <summary>
        /// StartTime returned from the adapter.
        /// </summary>
        [DataMember]
        [Scriptable]
        public DateTime StartTime { get; protected set; }

        /// <summary>
        /// EndTime returned from the adapter.
        /// </summary>
        [DataMember]
        [Scriptable]
        public DateTime EndTime { get; protected set; }

        /// <summary>
        /// DurationInSeconds returned from the adapter.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double DurationInSeconds { get; protected set; }

        /// <summary>
        /// Starts the measurement timer
        /// </summary>
        public void Start()
        {
            // Local time is used, so a clock change during a measurement would skew the duration.
            StartTime = DateTime.Now;
        }

        /// <summary>
        /// Stops the measurement timer and calculates the duration in seconds.
        /// </summary>
        public void Stop()
        {
            EndTime = DateTime.Now;
            // Stop must follow Start; otherwise StartTime is the default DateTime and the duration
            // is far too large.
            DurationInSeconds = (EndTime - StartTime).TotalSeconds;
        }
    }
}
