using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;

namespace ZENTANOR.Library.Solvers.Collision
{
    /// <summary>
    /// Provides self-collision checking capabilities for 6-DOF robotic arms.
    /// </summary>
    public class CollisionCheck_6DOF : ICollisionCheck
    {
        /// <summary>
        /// One buffer per thread, so concurrent checks never share frame storage.
        /// </summary>
        [ThreadStatic]
        private static Matrix4x4[][]? _linkFrameBuffer;

        [StructLayout(LayoutKind.Auto)]
        private struct FrameSource
        {
            public bool framesOnly;            public Matrix4x4[][]? frames;
            public List<List<CoordinateSystem>>? visualizationXforms;
        }

        /// <summary>
        /// Reads a link frame from the raw matrices or from the visualisation transforms, depending
        /// on framesOnly; the unused source may be null.
        /// </summary>
        private static Matrix4x4 GetFrame(int link, int index, ref FrameSource source)
        {
            if (!source.framesOnly)
            {
                return (Matrix4x4)source.visualizationXforms![link][index];
            }
            return source.frames![link][index];
        }
        /// <summary>
        /// Count must come from the same source GetFrame reads, or indices can run past the end.
        /// </summary>
        private static int GetFrameCount(int link, ref FrameSource source)
        {
            if (!source.framesOnly)
            {
                return source.visualizationXforms![link].Count;
            }
            return source.frames![link].Length;
        }

        /// <summary>
        /// Computes world AABBs for all hull shapes in a single pass by transforming each LocalBoundingBox.
        /// </summary>
        /// <param name="mesh">The mesh to compute bounds for.</param>
        /// <param name="worldTransform">The world transformation matrix.</param>
        /// <param name="hullBoxes">Pre-allocated span to store individual world hull bounding boxes.</param>
        /// <returns>The overall world AABB.</returns>
        private static BoundingBox ComputeTransformedBoundingBox(PolyMesh mesh, Matrix4x4 worldTransform, Span<BoundingBox> hullBoxes)
        {
            BoundingBox overall = default;

            for (int i = 0; i < mesh.CollisionConvexHull.Count; i++)
            {
                BoundingBox world = BoundingBox.TransformAABB(mesh.CollisionConvexHull[i].LocalBoundingBox, in worldTransform);
                // hullBoxes needs at least one slot per collision hull or this write throws.
                hullBoxes[i] = world;
                // The first hull seeds the merge so the default box never widens the result; with
                // no hulls the default box is returned.
                overall = (i == 0) ? world : BoundingBox.Merge(overall, world);
            }

            return overall;
        }

        /// <summary>
        /// Computes local AABBs for all hull shapes directly from LocalBoundingBox.
        /// </summary>
        /// <param name="mesh">The mesh to compute bounds for.</param>
        /// <param name="hullBoxes">Pre-allocated span to store individual local hull bounding boxes.</param>
        /// <returns>The overall local AABB.</returns>
        private static BoundingBox ComputeBoundingBox(PolyMesh mesh, Span<BoundingBox> hullBoxes)
        {
            BoundingBox overall = default;

            for (int i = 0; i < mesh.CollisionConvexHull.Count; i++)
            {
                BoundingBox local = mesh.CollisionConvexHull[i].LocalBoundingBox;
                hullBoxes[i] = local;
                // Same seeding as the world version, in the mesh's own frame without a transform.
                overall = (i == 0) ? local : BoundingBox.Merge(overall, local);
            }

            return overall;
        }

    }
}
