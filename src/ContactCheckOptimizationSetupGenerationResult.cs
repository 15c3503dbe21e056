/*
 * Immutable record of optimizing one contact pair. It holds the optimized setup, the fit offset,
 * slope and R², the compliance and R² pass flags, the number of IV curves tried, the last curve
 * and overall success.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public class ContactCheckOptimizationSetupGenerationResult
    {
        /// <summary>
        /// This is the only constructor, and Newtonsoft.Json also uses it, matching parameters to
        /// properties by name.
        /// </summary>
        [JsonConstructor]
        public ContactCheckOptimizationSetupGenerationResult(ContactCheckMeasurementSetup optimizedSetup, ContactPair contactPair, bool inCompliance, double calculatedRSquared, double offset, double slope, bool rSquaredPass, ICollection<IvCurvePoint> lastIvCurve, int ivCurvesAttempted, bool success)
        {
            OptimizedSetup = optimizedSetup;
            ContactPair = contactPair;
            InCompliance = inCompliance;
            CalculatedRSquared = calculatedRSquared;
            Offset = offset;
            Slope = slope;
            RSquaredPass = rSquaredPass;
            // The curve is copied into a new list and wrapped read-only, so later changes to the
            // caller's collection do not show. A null curve becomes an empty collection, so
            // LastIvCurve is never null.
            LastIvCurve = (lastIvCurve == null ? new List<IvCurvePoint>() : lastIvCurve.ToList()).AsReadOnly();
            IvCurvesAttempted = ivCurvesAttempted;
            Success = success;
        }

        [DataMember]
        [Scriptable]
        public ContactCheckMeasurementSetup OptimizedSetup { get; }

        [DataMember]
        [Scriptable]
        public ContactPair ContactPair { get; }

        [DataMember]
        [Scriptable]
        public bool InCompliance { get; }

        [DataMember]
        [Scriptable]
        public double CalculatedRSquared { get; }

        [DataMember]
        [Scriptable]
        public double Offset { get; }

        [DataMember]
        [Scriptable]
        public double Slope { get; }

        [DataMember]
        [Scriptable]
        public IReadOnlyCollection<IvCurvePoint> LastIvCurve { get; }

        [DataMember]
        [Scriptable]
        public int IvCurvesAttempted { get; }

        [DataMember]
        [Scriptable]
        public bool RSquaredPass { get; }

        [DataMember]
        [Scriptable]
        public bool Success { get; }
    }
}
