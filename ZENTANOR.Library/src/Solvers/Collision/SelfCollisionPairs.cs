/*
 * Chooses the pairs of robot link meshes worth testing for self-collision and caches the result
 * per geometry array. Compute walks every pair at least two indices apart and drops it, in this
 * order, when either mesh has no hull vertices, when the two can never come within reach of each
 * other, or when they already touch in the modelling pose. The reach test bounds each pair with
 * distances between axis centres and hull distances from the helpers below.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Collision;
using ZENTANOR.Core.Interfaces;

namespace ZENTANOR.Library.Solvers.Collision
{
    /// <summary>
    /// Pairs holds the link indices to test, each with J at least I + 2; Excluded holds the rest,
    /// each with the first reason that ruled it out.
    /// </summary>
    public sealed class SelfCollisionPairSet
    {
        public SelfCollisionPairSet((int I, int J)[] pairs, (int I, int J, SelfCollisionExclusion Reason)[] excluded)
        {
            Pairs = pairs;
            Excluded = excluded;
        }

        public (int I, int J)[] Pairs { get; }
        public (int I, int J, SelfCollisionExclusion Reason)[] Excluded { get; }

        public static readonly SelfCollisionPairSet Empty = new(
            Array.Empty<(int, int)>(),
            Array.Empty<(int, int, SelfCollisionExclusion)>());
    }

    public static class SelfCollisionPairs
    {
        private const float ReachabilityMarginMm = 1f;

        /// <summary>
        /// Keyed on the array instance, not its contents, so each new geometry array gets its own
        /// computation and an entry lives only as long as its array.
        /// </summary>
        private static readonly ConditionalWeakTable<PolyMesh[], Lazy<SelfCollisionPairSet>> Cache = new();

        public static SelfCollisionPairSet Get(IRobotProperties props)
        {
            var geom = props.Geometry;
            if (geom == null || geom.Length < 3)
                return SelfCollisionPairSet.Empty;

            if (Cache.TryGetValue(geom, out var cached))
                return cached.Value;

            var axisCenter = props.AxisCenter;
            // ExecutionAndPublication makes concurrent first calls share one Compute; the axis
            // centres read by the caller that creates the entry are used for that array from then
            // on.
            return Cache.GetValue(geom, g =>
                new Lazy<SelfCollisionPairSet>(() => Compute(g, axisCenter), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
        }

        private static SelfCollisionPairSet Compute(PolyMesh[] geometry, Vector3[]? axisCenter)
        {
            var pairs = new List<(int, int)>();
            var excluded = new List<(int, int, SelfCollisionExclusion)>();
            // j starts at i + 2, so neighbouring links, which meet at a joint, are never paired;
            // with three links only (0, 2) is considered.
            for (int i = 0; i < geometry.Length - 2; i++)
            {
                for (int j = i + 2; j < geometry.Length; j++)
                {
                    if (!HasHullVertices(geometry[i]) || !HasHullVertices(geometry[j]))
                    {
                        excluded.Add((i, j, SelfCollisionExclusion.NoHulls));
                        continue;
                    }
                    if (IsNeverReachable(geometry, axisCenter, i, j))
                    {
                        excluded.Add((i, j, SelfCollisionExclusion.NeverReachable));
                        continue;
                    }
                    if (GjkManaged.CheckCollisionTransformed(
                        geometry[i], geometry[i].Transform, geometry[j], geometry[j].Transform))
                    {
                        excluded.Add((i, j, SelfCollisionExclusion.ModelingPoseContact));
                        continue;
                    }
                    pairs.Add((i, j));
                }
            }
            return new SelfCollisionPairSet(pairs.ToArray(), excluded.ToArray());
        }

        private static bool HasHullVertices(PolyMesh mesh)
        {
            for (int i = 0; i < mesh.CollisionConvexHull.Count; i++)
            {
                if (mesh.CollisionConvexHull[i].Vertices.Count > 0)
                    return true;
            }
            return false;
        }

        private static bool IsNeverReachable(PolyMesh[] geometry, Vector3[]? axisCenter, int i, int j)
        {
            // Without axis centres for i and j - 1 the pair cannot be bounded, so it is kept.
            if (axisCenter == null || i >= axisCenter.Length || (j - 1) >= axisCenter.Length)
                return false;

            float reach = 0f;
            for (int k = i; k < (j - 1); k++)
                reach += Vector3.Distance(axisCenter[k], axisCenter[k + 1]);

            float reachJ = MaxHullVertexDistance(geometry[j], axisCenter[j - 1]);

            float reachI = MinHullDistanceToPoint(geometry[i], axisCenter[i]);

            // Example: centres 200 and 100 apart give reach 300; with reachJ 150 the bound is 451,
            // so a link i whose nearest hull point lies 460 from its axis centre is ruled out,
            // while 440 keeps the pair.
            return reachI > (reach + reachJ + ReachabilityMarginMm);
        }

        private static float MaxHullVertexDistance(PolyMesh mesh, Vector3 point)
        {
            float maxSqr = 0f;
            for (int i = 0; i < mesh.CollisionConvexHull.Count; i++)
            {
                var vertices = mesh.CollisionConvexHull[i].Vertices;
                for (int v = 0; v < vertices.Count; v++)
                {
                    var distSqr = Vector3.DistanceSquared(Vector3.Transform(vertices[v], mesh.Transform), point);
                    if (distSqr > maxSqr) maxSqr = distSqr;
                }
            }
            return MathF.Sqrt(maxSqr);
        }

        private static float MinHullDistanceToPoint(PolyMesh mesh, Vector3 point)
        {
            // The point is passed as a one-vertex shape with an identity transform, so the
            // distance runs from the transformed hull to that point.
            ReadOnlySpan<Vector3> pointSpan = MemoryMarshal.CreateReadOnlySpan(in point, 1);
            Matrix4x4 identity = Matrix4x4.Identity;
            Matrix4x4 transform = mesh.Transform;

            float min = float.MaxValue;
            for (int i = 0; i < mesh.CollisionConvexHull.Count; i++)
            {
                var vertices = mesh.CollisionConvexHull[i].Vertices;
                if (vertices.Count == 0) continue;
                float dist = GjkManaged.ComputeMinimumDistance(
                    CollectionsMarshal.AsSpan(vertices),
                    ref transform,
                    pointSpan,
                    ref identity);
                if (dist < min) min = dist;
            }
            // Stays float.MaxValue if no hull has vertices; Compute only gets here after
            // HasHullVertices held for mesh i.
            return min;
        }
    }
}
