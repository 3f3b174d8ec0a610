/*
 * Holds the raw readings for one field direction of a Hall measurement as a positive-excitation
 * and a negative-excitation record.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class FastHallRawData
    {
        /// <summary>
        /// Both setters are private, so the JsonConstructor attribute makes Newtonsoft.Json fill
        /// them through these parameters.
        /// </summary>
        [JsonConstructor]
        public FastHallRawData(
            FastHallExcitation positiveExcitation,
            FastHallExcitation negativeExcitation)
        {
            PositiveExcitation = positiveExcitation;
            NegativeExcitation = negativeExcitation;
        }

        [DataMember]
        [Scriptable]
        public FastHallExcitation PositiveExcitation { get; private set; }

        [DataMember]
        [Scriptable]
        public FastHallExcitation NegativeExcitation { get; private set; }
    }
}
