using PrisaDex.MLInfrastructure;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// A collection of results from a call to <see cref="IPrisaDex372Interface.GenerateOptimizedContactCheckSetup" />
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public class ContactCheckOptimizationSetupGenerationResults
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="optimizedSetup">Optimized Measurement Setup</param>
        /// <param name="contactPairOptimizationResults">Results for each channel found.</param>
        /// <param name="success">Indicates if the overall optimization succeeded or failed.</param>
        public ContactCheckOptimizationSetupGenerationResults(ContactCheckMeasurementSetup optimizedSetup, IList<ContactCheckOptimizationSetupGenerationResult> contactPairOptimizationResults, bool success)
        {
            // The setup and list are stored as passed. The IList is not copied, so callers holding
            // it can still add or remove entries.
            OptimizedSetup = optimizedSetup;
            ContactPairOptimizationResults = contactPairOptimizationResults;
            // Overall success is supplied by the caller, independent of the per-channel Success
            // flags.
            Success = success;
        }

        /// <summary>
        /// The derived Optimized Setup.
        /// </summary>
        [DataMember]
        [Scriptable]
        public ContactCheckMeasurementSetup OptimizedSetup { get; private set; }

        /// <summary>
        /// The derived setup for all channels.
        /// </summary>
        [DataMember]
        [Scriptable]
        public IList<ContactCheckOptimizationSetupGenerationResult> ContactPairOptimizationResults { get; private set; }

        /// <summary>
        /// Indicates if the overall optimization succeeded or failed.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool Success { get; private set; }
    }
}
