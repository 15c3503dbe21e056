/*
 * Holds the result of measuring one contact pair: a straight-line fit (offset, slope, R squared
 * and its pass flag) and the measured IV curve points. The compliance and overload flags are
 * derived from those points rather than stored. Both constructors end in the enumerable overload.
 * The fit values default to NaN, so a value that was not supplied stays distinguishable from a
 * real zero. Only the pair, the fit values and the points are data members, so the three flags are
 * recomputed from the points after deserializing.
 */
using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace PrisaDex;

[DataContract(Namespace = "")]
[Scriptable]
public sealed class ContactPairData
{
    public ContactPairData(ContactPair contactPair = default,
                           double offset = double.NaN,
                           double slope = double.NaN,
                           double rSquared = double.NaN,
                           bool rSquaredPass = default,
                           IEnumerable<IvCurvePoint> ivCurvePoints = default)
    {
        ContactPair = contactPair;
        Offset = offset;
        Slope = slope;
        RSquared = rSquared;
        RSquaredPass = rSquaredPass;
        // ToList makes a new list, so later changes to the caller's sequence do not reach this
        // object. A null sequence becomes an empty list.
        IvCurvePoints = ivCurvePoints?.ToList() ?? [];
    }

    [JsonConstructor]
    public ContactPairData(ContactPair contactPair = default,
                           double offset = double.NaN,
                           double slope = double.NaN,
                           double rSquared = double.NaN,
                           bool rSquaredPass = default,
                           params IvCurvePoint[] ivCurvePoints)
        : this(contactPair, offset, slope, rSquared, rSquaredPass, (IEnumerable<IvCurvePoint>)ivCurvePoints)
    {
    }

    [DataMember]
    [Scriptable]
    public ContactPair ContactPair { get; }

    [DataMember]
    [Scriptable]
    public double Offset { get; }

    [DataMember]
    [Scriptable]
    public double Slope { get; }

    [DataMember]
    [Scriptable]
    public double RSquared { get; }

    [DataMember]
    [Scriptable]
    public bool RSquaredPass { get; }

    /// <summary>
    /// True when at least one point reports compliance. With no points, Any returns false, and the
    /// comparison with true also turns a null collection into false.
    /// </summary>
    [Scriptable]
    public bool InCompliance => IvCurvePoints?.Any(p => p.InCompliance) == true;

    [Scriptable]
    public bool VoltageOverload => IvCurvePoints?.Any(p => p.VoltageOverload) == true;

    [Scriptable]
    public bool CurrentOverload => IvCurvePoints?.Any(p => p.CurrentOverload) == true;

    [DataMember]
    [Scriptable]
    public ICollection<IvCurvePoint> IvCurvePoints { get; }
}
