using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// The results of a blanking time calculation.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public class BlankingTimeCalculationResult
    {
        /// <summary>
        /// Deserialization constructor
        /// </summary>
        public BlankingTimeCalculationResult() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="blankingTimeInSeconds">The blanking time in seconds.</param>
        /// <param name="voltageCurrentBlankingTimeData">A collection of measurements and blanking times.</param>
        [JsonConstructor]
        public BlankingTimeCalculationResult(SpecialDouble blankingTimeInSeconds, List<VoltageCurrentBlankingTimeData> voltageCurrentBlankingTimeData)
        {
            // Both values are stored as passed, with no null check. The list is kept by reference,
            // so later changes by the caller show up in this result.
            BlankingTimeInSeconds = blankingTimeInSeconds;
            // The parameterless constructor leaves both properties at their defaults, null here.
            VoltageCurrentBlankingTimeData = voltageCurrentBlankingTimeData;
        }

        /// <summary>
        /// The calculated optimal blanking time in seconds.
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble BlankingTimeInSeconds { get; private set; }

        /// <summary>
        /// The measurement and blanking time data.
        /// </summary>
        [DataMember]
        [Scriptable]
        public List<VoltageCurrentBlankingTimeData> VoltageCurrentBlankingTimeData { get; private set; }
    }
}
