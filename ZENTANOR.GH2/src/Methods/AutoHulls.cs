using System;
using System.Collections.Generic;
using System.Linq;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Collision;
using Grasshopper2.Components;
using ZENTANOR.GH2.Converters;
using Rhino;
using Rhino.Geometry;
using Mesh = Rhino.Geometry.Mesh;

namespace ZENTANOR.GH2.Methods;

/// <summary>
/// FromFile is only ever false when built through Of.
/// </summary>
internal sealed record AutoHullOutcome(float Tolerance, float RequestedTolerance, int Unfinished, bool TimeLimitReached, bool FromFile)
{
    /// <summary>
    /// Tolerance is raised when the generator widened it to stay within its hull limit.
    /// </summary>
    internal bool ToleranceRaised => Tolerance > RequestedTolerance;

    internal static AutoHullOutcome Of(ToleranceHullResult result) =>
        new(result.Tolerance, result.RequestedTolerance, result.Unfinished, result.TimeLimitReached, false);
}

/// <summary>
/// Shared reporting for the auto-generated collision hulls of tools and axes.
/// </summary>
internal static class AutoHulls
{
    internal const string FromFileRemark =
        "The collision hulls were read from the file: the meshes are unchanged.";

    /// <summary>
    /// Generates one part's collision hulls, keyed on its input mesh instances against
    /// the cache at <paramref name="slot"/>, so an unchanged part does not wait for its
    /// hulls to be generated again.
    /// </summary>
    /// <param name="inputMeshes">The part's render meshes, exactly as the user supplied
    /// them.</param>
    /// <param name="triangulated">The same meshes, triangulated for the output.</param>
    /// <param name="store">Where the grown hulls are kept between solves.</param>
    /// <param name="slot">The output whose hulls are at stake.</param>
    /// <param name="outcome">Tolerance and time, for the report; may be null.</param>
    /// <returns>The part, with its collision hulls.</returns>
    internal static PolyMesh ToolPart(
        IEnumerable<Mesh> inputMeshes,
        List<Mesh> triangulated,
        AutoHullStore store,
        string slot,
        out AutoHullOutcome? outcome)
    {
        // The key is the mesh instances themselves, so an identical but new mesh object misses the
        // cache.
        var instanceIds = AutoHullStore.Key(inputMeshes);
        PolyMesh part;
        // On a hit only the render meshes are converted; the cached hulls replace generation.
        if (store.TryGet(instanceIds, out var cached, out outcome))
        {
            part = new PolyMesh();
            foreach (var mesh in triangulated)
                part.Meshes.Add(Geometry.ToZENTANORMesh(mesh));
            part.CollisionConvexHull.AddRange(cached);
        }
        else
        {
            part = Geometry.ToPolyMesh(triangulated, null, null, out var generated);
            // No generation result means the meshes carried their own hulls.
            outcome = generated is null ? null : AutoHullOutcome.Of(generated);
        }
        // Remembered on hits too, so the slot stays bound to the key actually in use.
        store.Remember(slot, instanceIds, part.CollisionConvexHull, outcome);
        return part;
    }

    /// <summary>
    /// Reports an automatically generated set of tool or axis collision hulls.
    /// </summary>
    /// <param name="access">The component's data access.</param>
    /// <param name="what">The subject of the messages, e.g. the tool or axis id.</param>
    /// <param name="part">The part the hulls belong to.</param>
    /// <param name="outcome">What generating them cost; null when the meshes carry them.</param>
    internal static void Report(IDataAccess access, string what, PolyMesh part,
        AutoHullOutcome? outcome)
    {
        // A part without hulls only gets this warning; time and tolerance notes would be moot.
        if (NoHullsWarning(what, part, outcome) is { } error)
        {
            access.AddWarning(error);
            return;
        }
        if (outcome is null)
            return;
        if (outcome.TimeLimitReached)
            access.AddWarning(TimeLimitWarning(what, outcome));
        if (outcome.ToleranceRaised)
            access.AddRemark(RaisedRemark(what, outcome));
    }

    /// <summary>
    /// Reports the single remark for a set of collision hulls read from the file.
    /// </summary>
    /// <param name="access">The component's data access.</param>
    /// <param name="outcomes">What each tool or axis cost, hits included; null stands for
    /// one whose meshes carried their own.</param>
    internal static void ReportFromFile(IDataAccess access,
        params IEnumerable<AutoHullOutcome?> outcomes)
    {
        // One remark for all parts, however many were read from the file.
        if (outcomes.Any(o => o?.FromFile == true))
            access.AddRemark(FromFileRemark);
    }

    /// <summary>
    /// The warning for a part that has no collision hulls, while it has meshes at all.
    /// </summary>
    /// <param name="what">The subject of the message, e.g. the tool or axis id.</param>
    /// <param name="part">The part, with the hulls it will be collision-checked with.</param>
    /// <param name="outcome">What generating them cost; null when the meshes carry them.</param>
    /// <returns>The warning, without an element id prefix; null when the part is fine.</returns>
    internal static string? NoHullsWarning(string what, PolyMesh part, AutoHullOutcome? outcome)
    {
        // A part without meshes has nothing to check, so no warning.
        if (part.Meshes.Count == 0 || part.CollisionConvexHull.Count > 0)
            return null;
        // No outcome means the meshes carried the hulls themselves.
        var after = outcome is null ? "" : " (its meshes have no usable faces)";
        return what + " has no collision hulls" + after + ", so it will NOT be collision-checked.";
    }

    /// <summary>
    /// The 10 s and 64 limits are literals in the text and must be kept in step with the
    /// generator's own limits by hand.
    /// </summary>
    internal static string TimeLimitWarning(string what, AutoHullOutcome outcome) =>
        FormattableString.Invariant($"{what}: building the collision hulls stopped after {10d:0} s. They cover the meshes, but {outcome.Unfinished} of them reach farther than {outcome.Tolerance:0.##} mm. Lighter meshes finish in time, or connect hulls from the Collision Geometry Builder.");

    internal static string RaisedRemark(string what, AutoHullOutcome outcome) =>
        FormattableString.Invariant($"{what}: the collision hulls reach up to {outcome.Tolerance:0.##} mm beyond the meshes instead of {outcome.RequestedTolerance:0.##} mm, to stay within {64} hulls. The Collision Geometry Builder sets both.");
}
