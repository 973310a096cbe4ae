using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Collision;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENTANOR.GH.Methods
{
    /// <summary>
    /// How a tool's collision hulls were built by Connect Collisions' default, or
    /// that they were taken from the saved file.
    /// </summary>
    internal sealed record AutoHullOutcome(
        float Tolerance,
        float RequestedTolerance,
        int Unfinished,
        bool TimeLimitReached,
        bool FromFile
    )
    {
        /// <summary>
        /// True only when the build had to widen the tolerance past the requested one, for example
        /// 7 mm used against 5 mm asked for.
        /// </summary>
        internal bool ToleranceRaised => Tolerance > RequestedTolerance;

        /// <summary>
        /// An outcome built from a fresh build never has FromFile set.
        /// </summary>
        internal static AutoHullOutcome Of(ToleranceHullResult result)
        {
            return new AutoHullOutcome(result.Tolerance, result.RequestedTolerance,
                                       result.Unfinished, result.TimeLimitReached, false);
        }
    }

    /// <summary>
    /// Grasshopper-facing messages for the collision hulls Connect Collisions builds by itself.
    /// </summary>
    internal static class AutoHulls
    {
        internal const string FromFileRemark =
            "The collision hulls were read from the file: the meshes are unchanged.";

        /// <summary>
        /// The 3D core's <see cref="PolyMesh"/> for a tool's triangulated raw meshes
        /// with the tool's own collision hulls built for them -- or taken from a previous solve when the meshes
        /// have not changed (see <see cref="AutoHullStore"/>).
        /// </summary>
        internal static PolyMesh ToolPart(IEnumerable<Rhino.Geometry.Mesh> inputMeshes,
                                          List<Rhino.Geometry.Mesh> triangulated,
                                          AutoHullStore store,
                                          string slot,
                                          out AutoHullOutcome outcome)
        {
            // The key is taken from the raw input meshes, while the part itself is built from the
            // triangulated ones.
            uint[] key = AutoHullStore.Key(inputMeshes);
            PolyMesh part;
            List<ZENTANOR.Core.Geometry.Mesh> hulls;
            // On a hit the meshes are still converted again; only the hull build is skipped.
            if (store.TryGet(key, out hulls, out outcome))
            {
                part = new PolyMesh();
                foreach (Rhino.Geometry.Mesh mesh in triangulated)
                {
                    part.Meshes.Add(Converters.Geometry.ToZENTANORMesh(mesh));
                }
                part.CollisionConvexHull.AddRange(hulls);
            }
            else
            {
                ToleranceHullResult result;
                part = Converters.Geometry.ToPolyMesh(triangulated, null, null, out result);
                // A null result means nothing was built, and the outcome stays null.
                outcome = result == null ? null : AutoHullOutcome.Of(result);
            }
            // Runs on both branches, so a reused hull set stays remembered under this slot, and a
            // hull-free solve forgets it.
            store.Remember(slot, key, part.CollisionConvexHull, outcome);
            return part;
        }

        /// <summary>
        /// The runtime messages for a tool's collision hulls: a warning if its meshes are left with no
        /// collision hulls at all, otherwise the time-limit warning and the raised-tolerance remark.
        /// </summary>
        internal static void Report(GH_Component component, string what, PolyMesh part, AutoHullOutcome outcome)
        {
            // A hull-free tool gets only this warning; the time-limit and tolerance messages are
            // skipped.
            string warning = NoHullsWarning(what, part, outcome);
            if (warning != null)
            {
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                return;
            }
            if (outcome == null)
            {
                return;                                      // the hull-free branch: nothing was built
            }
            if (outcome.TimeLimitReached)
            {
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                            TimeLimitWarning(what, outcome));
            }
            if (outcome.ToleranceRaised)
            {
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                                            RaisedRemark(what, outcome));
            }
        }

        /// <summary>
        /// One remark when any tool of this run carried its collision hulls in from the file instead of building
        /// them.
        /// </summary>
        internal static void ReportFromFile(GH_Component component, params IEnumerable<AutoHullOutcome> outcomes)
        {
            // A null outcome counts as not from the file.
            if (outcomes.Any(o => o?.FromFile ?? false))
            {
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, FromFileRemark);
            }
        }

        /// <summary>
        /// The hull-free warning for a tool's <see cref="PolyMesh"/>, or <c>null</c> when it has no meshes
        /// or at least one hull.
        /// </summary>
        internal static string NoHullsWarning(string what, PolyMesh part, AutoHullOutcome outcome)
        {
            // A tool with no meshes has nothing to check, so it gets no warning.
            if (part.Meshes.Count == 0 || part.CollisionConvexHull.Count > 0)
            {
                return null;
            }
            // A non-null outcome means a build ran but produced nothing.
            string why = outcome != null ? " (its meshes have no usable faces)" : "";
            return $"{what} has no collision hulls{why}, so it will NOT be collision-checked.";
        }

        internal static string TimeLimitWarning(string what, AutoHullOutcome outcome)
        {
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{what}: building the collision hulls stopped after 10 s. " +
                $"They cover the meshes, but {outcome.Unfinished} of them reach farther than " +
                $"{outcome.Tolerance:0.##} mm. Lighter meshes finish in time, or connect hulls from the " +
                $"Collision Geometry Builder.");
        }

        internal static string RaisedRemark(string what, AutoHullOutcome outcome)
        {
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{what}: the collision hulls reach up to {outcome.Tolerance:0.##} mm beyond the meshes " +
                $"instead of {outcome.RequestedTolerance:0.##} mm, to stay within 64 " +
                $"hulls. The Collision Geometry Builder sets both.");
        }
    }
}
