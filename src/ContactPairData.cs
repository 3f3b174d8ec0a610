using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// Represents the data collected for a given contact pair
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class ContactPairData
    {
        /// <summary>
        /// Creates a new contact pair data
        /// </summary>
        /// <param name="contactPair">The contact pair</param>
        /// <param name="offset">The offset</param>
        /// <param name="slope">The slope</param>
        /// <param name="rSquared">The R squared</param>
        /// <param name="ivCurvePoints">The IV curve data points</param>
        /// <param name="rSquaredPass">The R squared pass flag</param>
        public ContactPairData(ContactPair contactPair = default, double offset = double.NaN, double slope = double.NaN, double rSquared = double.NaN, bool rSquaredPass = false, IEnumerable<IvCurvePoint> ivCurvePoints = null)
        {
            // Defaults of NaN for the fit values mark them as not computed, which keeps them apart
            // from a real zero offset or slope.
            ContactPair = contactPair;
            Offset = offset;
            Slope = slope;
            RSquared = rSquared;
            RSquaredPass = rSquaredPass;

            // The input is copied into a new list, so later changes to the caller's sequence do
            // not reach this object; null gives an empty list, so the overload flags below read
            // false rather than throwing.
            IvCurvePoints = ivCurvePoints?.ToList() ?? new List<IvCurvePoint>();
        }

        /// <summary>
        /// Creates a new contact pair data
        /// </summary>
        /// <param name="contactPair">The contact pair</param>
        /// <param name="offset">The offset</param>
        /// <param name="slope">The slope</param>
        /// <param name="rSquared">The R squared</param>
        /// <param name="ivCurvePoints">The IV curve data points</param>
        /// <param name="rSquaredPass">The R squared pass flag</param>
        [JsonConstructor]
        public ContactPairData(
            ContactPair contactPair = default,
            double offset = double.NaN,
            double slope = double.NaN,
            double rSquared = double.NaN,
            bool rSquaredPass = false,
            params IvCurvePoint[] ivCurvePoints) : this(contactPair, offset, slope, rSquared, rSquaredPass, (IEnumerable<IvCurvePoint>)ivCurvePoints)
        {
        }

        /// <summary>
        /// Returns the contact pair
        /// </summary>
        [DataMember]
        [Scriptable]
        public ContactPair ContactPair { get; private set; }

        /// <summary>
        /// Returns the offset
        /// </summary>
        [DataMember]
        [Scriptable]
        public double Offset { get; private set; }

        /// <summary>
        /// Returns the slope
        /// </summary>
        [DataMember]
        [Scriptable]
        public double Slope { get; private set; }

        /// <summary>
        /// Returns the R squared
        /// </summary>
        [DataMember]
        [Scriptable]
        public double RSquared { get; private set; }

        /// <summary>
        /// Returns the R squared pass flag
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool RSquaredPass { get; private set; }

        /// <summary>
        /// Returns the in compliance flag
        /// </summary>
        [Scriptable]
        public bool InCompliance => IvCurvePoints != null && IvCurvePoints.Any(p => p.InCompliance);

        /// <summary>
        /// Returns the voltage overload flag
        /// </summary>
        [Scriptable]
        public bool VoltageOverload => IvCurvePoints != null && IvCurvePoints.Any(p => p.VoltageOverload);

        /// <summary>
        /// Returns the current overload flag
        /// </summary>
        [Scriptable]
        public bool CurrentOverload => IvCurvePoints != null && IvCurvePoints.Any(p => p.CurrentOverload);

        /// <summary>
        /// Returns the IV curve data points
        /// </summary>
        [DataMember]
        [Scriptable]
        public ICollection<IvCurvePoint> IvCurvePoints { get; private set; }
    }
}
