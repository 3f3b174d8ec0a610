using PrisaDex.MLInfrastructure;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// The results of a Contact Check diagnostic.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class ContactCheckDiagnosticResults
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="optimizedSetup">The optimized measurement setup.</param>
        /// <param name="blankingTimeCalculationResult">The measurement blanking time results.</param>
        /// <param name="contactPairOptimizationResults">Per-channel optimization results.</param>
        /// <param name="success">Indicates whether the diagnostic succeeded or failed.</param>
        public ContactCheckDiagnosticResults(ContactCheckMeasurementSetup optimizedSetup, BlankingTimeCalculationResult blankingTimeCalculationResult, List<ContactCheckOptimizationSetupGenerationResult> contactPairOptimizationResults, bool success)
        {
            // None of the arguments is checked or copied. The list is held by reference, so the
            // caller and this result share one list.
            OptimizedSetup = optimizedSetup;
            BlankingTimeCalculationResult = blankingTimeCalculationResult;
            ContactPairOptimizationResults = contactPairOptimizationResults;
            // Success is supplied by the caller and is not derived from the per-channel results or
            // the setup.
            Success = success;
        }

        /// <summary>
        /// The optimized measurement setup.
        /// </summary>
        [DataMember]
        [Scriptable]
        public ContactCheckMeasurementSetup OptimizedSetup { get; private set; }

        /// <summary>
        /// The results of the blanking time calculation portion of the optimization.
        /// </summary>
        [DataMember]
        [Scriptable]
        public BlankingTimeCalculationResult BlankingTimeCalculationResult { get; private set; }

        /// <summary>
        /// Per-channel optimization results
        /// </summary>
        [DataMember]
        [Scriptable]
        public List<ContactCheckOptimizationSetupGenerationResult> ContactPairOptimizationResults { get; private set; }

        /// <summary>
        /// Indicates if the diagnostic succeeded or failed.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool Success { get; private set; }
    }
}
