/*
 * Groups an optimized setup with the per-pair optimization results and an overall success flag.
 * Unlike ContactCheckDiagnosticResults, it carries no blanking time result.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public class ContactCheckOptimizationSetupGenerationResults
    {
        /// <summary>
        /// The IList is stored as given rather than copied, so the caller's later edits show
        /// through ContactPairOptimizationResults.
        /// </summary>
        public ContactCheckOptimizationSetupGenerationResults(ContactCheckMeasurementSetup optimizedSetup, IList<ContactCheckOptimizationSetupGenerationResult> contactPairOptimizationResults, bool success)
        {
            OptimizedSetup = optimizedSetup;
            ContactPairOptimizationResults = contactPairOptimizationResults;
            Success = success;
        }

        [DataMember]
        [Scriptable]
        public ContactCheckMeasurementSetup OptimizedSetup { get; }

        [DataMember]
        [Scriptable]
        public IList<ContactCheckOptimizationSetupGenerationResult> ContactPairOptimizationResults { get; }

        [DataMember]
        [Scriptable]
        public bool Success { get; }
    }
}
