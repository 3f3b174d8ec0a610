using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// Contains the results of a contact check optimization calculation.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public class ContactCheckOptimizationSetupGenerationResult
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="optimizedSetup">Optimized measurement setup.</param>
        /// <param name="contactPair">Contact pair tested.</param>
        /// <param name="inCompliance">Indicates if the channel was determined to be in compliance.</param>
        /// <param name="calculatedRSquared">The R-Squared of the final IV curve.</param>
        /// <param name="offset">The zero-intercept of the final IV curve. The calculated offset resistance.</param>
        /// <param name="slope">The slope of the final IV curve. The calculated channel resistance.</param>
        /// <param name="rSquaredPass">Did the final IV curve measurement meet the minimum R^2 requirement?</param>
        /// <param name="lastIvCurve">IV curve data for the last tested setup.</param>
        /// <param name="ivCurvesAttempted">The number of attempted IV curves.</param>
        /// <param name="success">Indicates if an optimized setup was able to be found that met the requirements.</param>
        [JsonConstructor]
        public ContactCheckOptimizationSetupGenerationResult(ContactCheckMeasurementSetup optimizedSetup, ContactPair contactPair, bool inCompliance, double calculatedRSquared, double offset, double slope, bool rSquaredPass, ICollection<PrisaDex.IvCurvePoint> lastIvCurve, int ivCurvesAttempted, bool success)
        {
            // The setup and contact pair are stored by reference without null checks.
            OptimizedSetup = optimizedSetup;
            ContactPair = contactPair;
            InCompliance = inCompliance;
            CalculatedRSquared = calculatedRSquared;
            Offset = offset;
            Slope = slope;
            // RSquaredPass, InCompliance and Success are taken as given. None is derived here from
            // CalculatedRSquared or the curve.
            RSquaredPass = rSquaredPass;
            // The curve is copied into a new read-only list. Later changes to the caller's
            // collection do not affect this result, and a null input becomes an empty list rather
            // than null.
            LastIvCurve = lastIvCurve == null ? new List<IvCurvePoint>().AsReadOnly() : lastIvCurve.ToList().AsReadOnly();
            // IvCurvesAttempted is not checked against the curve contents or for negative values.
            IvCurvesAttempted = ivCurvesAttempted;
            Success = success;
        }

        /// <summary>
        /// Gets the optimized setup.
        /// </summary>
        [DataMember]
        [Scriptable]
        public ContactCheckMeasurementSetup OptimizedSetup { get; private set; }

        /// <summary>
        /// The contact pair.
        /// </summary>
        [DataMember]
        [Scriptable]
        public ContactPair ContactPair { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="ContactCheckOptimizationSetupGenerationResult" /> is in compliance.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool InCompliance { get; private set; }

        /// <summary>
        /// Gets the calculated r squared.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double CalculatedRSquared { get; private set; }

        /// <summary>
        /// Gets the offset X0.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double Offset { get; private set; }

        /// <summary>
        /// Gets the slope.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double Slope { get; private set; }

        /// <summary>
        /// Gets the last IV curve.
        /// </summary>
        [DataMember]
        [Scriptable]
        public IReadOnlyCollection<IvCurvePoint> LastIvCurve { get; private set; }

        /// <summary>
        /// The number of IV curves attempted.
        /// </summary>
        [DataMember]
        [Scriptable]
        public int IvCurvesAttempted { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="ContactCheckOptimizationSetupGenerationResult" /> is R^2 pass.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool RSquaredPass { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="ContactCheckOptimizationSetupGenerationResult" /> is success.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool Success { get; private set; }
    }
}
