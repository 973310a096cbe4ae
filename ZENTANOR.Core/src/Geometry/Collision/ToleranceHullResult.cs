using System.Collections.Generic;

namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>
/// The hulls a tolerance hull build hands back, plus the things its caller has
/// to look at before trusting them.
/// </summary>
public sealed class ToleranceHullResult
{
    /// <summary>The tolerance a caller asked for.</summary>
    public float RequestedTolerance   { get; internal set; }

    /// <summary>
    /// The tolerance that was actually used: more than <see cref="RequestedTolerance"/>
    /// where it had to be raised.
    /// </summary>
    public float Tolerance            { get; internal set; }

    /// <summary>Whether <see cref="Tolerance"/> is more than was requested.</summary>
    public bool  ToleranceRaised      => Tolerance > RequestedTolerance;

    /// <summary>Whether the search ran out of time.</summary>
    public bool  TimeLimitReached     { get; internal set; }

    /// <summary>Pieces the tolerance was raised for, and left whole.</summary>
    public int   Unfinished           { get; internal set; }

    /// <summary>
    /// Counts reported by the build, with no further meaning shown here.
    /// </summary>
    public int   Shells               { get; internal set; }
    public int   Openings             { get; internal set; }
    public double Milliseconds        { get; internal set; }

    /// <summary>The hulls themselves.</summary>
    public List<Mesh> Hulls           { get; } = new();
}
