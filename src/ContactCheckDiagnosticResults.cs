/*
 * Holds the outcome of a contact check optimization run: the optimized setup, the blanking time
 * result, one optimization result per contact pair, and an overall success flag. Every value is
 * set once through the constructor and is then exposed read-only for data contracts and scripts.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class ContactCheckDiagnosticResults
    {
        /// <summary>
        /// No argument is checked, and the list reference is stored as given, so nulls are kept and
        /// later edits by the caller show through ContactPairOptimizationResults.
        /// </summary>
        public ContactCheckDiagnosticResults(ContactCheckMeasurementSetup optimizedSetup, BlankingTimeCalculationResult blankingTimeCalculationResult, List<ContactCheckOptimizationSetupGenerationResult> contactPairOptimizationResults, bool success)
        {
            OptimizedSetup = optimizedSetup;
            BlankingTimeCalculationResult = blankingTimeCalculationResult;
            ContactPairOptimizationResults = contactPairOptimizationResults;
            Success = success;
        }

        [DataMember]
        [Scriptable]
        public ContactCheckMeasurementSetup OptimizedSetup { get; }
        
        [DataMember]
        [Scriptable]
        public BlankingTimeCalculationResult BlankingTimeCalculationResult { get; }

        /// <summary>
        /// Gets the contact pair optimization results.
        /// </summary>
        [DataMember]
        [Scriptable]
        public List<ContactCheckOptimizationSetupGenerationResult> ContactPairOptimizationResults { get; }

        /// <summary>
        /// Gets a value indicating if this was a successful run.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool Success { get; }
    }
}
