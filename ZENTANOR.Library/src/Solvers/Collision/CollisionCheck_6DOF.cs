using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Collision;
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
                BoundingBox world = BoundingBox.TransformAABB(mesh.CollisionConvexHull[i].LocalBoundingBox, worldTransform);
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

        /// <summary>
        /// Flags the axes of a sample whose links collide: with each other (the pairs of <see cref="SelfCollisionPairs"/>),
        /// the tool with the links before the wrist, and the links and the tool with the external axes, the cell and
        /// the collision geometry around the robot. A link flags the axis that moves it, the base the first axis and
        /// the tool the last.
        /// </summary>
        public void CheckCollision(ref Robot robot, ref SimulationData simulationResult, IMotionGroup motionGroup)
        {
            var props = robot?.Properties;
            if (props?.KinematicsSolver == null || props.Geometry == null || simulationResult?.JointData?.AxisValues == null)
            {
                return;
            }

            // The link frames of the sample, as the simulation shows them.
            var xforms = new List<List<CoordinateSystem>>();
            props.KinematicsSolver.ForwardKinematics(simulationResult.JointData, robot, motionGroup, null, xforms);
            var source = new FrameSource { framesOnly = false, visualizationXforms = xforms };

            int axisCount = simulationResult.JointData.AxisValues.Length;
            var colliding = new bool[axisCount];
            var bodies = new List<Body>();

            // Robot links, then the tool, modelled about the world origin, on the flange as the simulation shows it.
            int links = Math.Min(props.Geometry.Length, GetFrameCount(0, ref source));
            for (int k = 0; k < links; k++)
            {
                bodies.Add(Body.Moving(props.Geometry[k], GetFrame(0, k, ref source), Math.Clamp(k - 1, 0, axisCount - 1)));
            }
            int tool = -1;
            if (props.ToolDictionary != null && props.ToolDictionary.TryGetValue(motionGroup.ToolID, out Tool toolData)
                && toolData?.ToolGeometry != null && axisCount < GetFrameCount(0, ref source))
            {
                tool = bodies.Count;
                bodies.Add(Body.Moving(toolData.ToolGeometry, props.FlangeCS * GetFrame(0, axisCount, ref source), axisCount - 1));
            }
            int robotBodies = bodies.Count;

            // External axes, the cell and the collision geometry flag nothing of their own.
            int groups = xforms.Count;
            for (int e = 0; props.ExternalAxes != null && e < props.ExternalAxes.Length && e + 1 < groups; e++)
            {
                var pieces = props.ExternalAxes[e].Geometry;
                for (int k = 0; pieces != null && k < pieces.Length && k < GetFrameCount(e + 1, ref source); k++)
                {
                    bodies.Add(Body.Moving(pieces[k], GetFrame(e + 1, k, ref source), -1));
                }
            }
            int externalCount = props.ExternalAxes?.Length ?? 0;
            if (props.CellGeometry != null && groups > externalCount + 1)
            {
                bodies.Add(Body.Moving(props.CellGeometry, GetFrame(groups - 1, 0, ref source), -1));
            }
            foreach (var obstacle in props.CollisionGeometry ?? Array.Empty<PolyMesh>())
            {
                if (obstacle != null)
                {
                    bodies.Add(Body.Static(obstacle));
                }
            }

            void Test(Body a, Body b)
            {
                if (a.Hulls.Length == 0 || b.Hulls.Length == 0 || !BoundingBox.BoxIntersectsBox(a.Bounds, b.Bounds)
                    || !GjkManaged.CheckCollisionTransformed(a.Mesh, a.Xform, a.Hulls, b.Mesh, b.Xform, b.Hulls))
                {
                    return;
                }
                if (a.Axis >= 0) colliding[a.Axis] = true;
                if (b.Axis >= 0) colliding[b.Axis] = true;
            }

            foreach (var (i, j) in SelfCollisionPairs.Get(props).Pairs)
            {
                if (i < links && j < links)
                {
                    Test(bodies[i], bodies[j]);
                }
            }
            // The tool meets the last two links at the wrist, so only the links before them are checked.
            for (int k = 0; tool >= 0 && k < links - 2; k++)
            {
                Test(bodies[tool], bodies[k]);
            }
            // The base stands on the cell or the carriage, so the environment is checked from the first moving link on.
            for (int r = 1; r < robotBodies; r++)
            {
                for (int o = robotBodies; o < bodies.Count; o++)
                {
                    Test(bodies[r], bodies[o]);
                }
            }

            simulationResult.IsColliding = colliding;
        }

        /// <summary>
        /// A mesh placed in the world with its hull boxes, and the axis a collision of it flags (-1 for none).
        /// </summary>
        private readonly struct Body
        {
            public readonly PolyMesh Mesh;
            public readonly Matrix4x4 Xform;
            public readonly BoundingBox[] Hulls;
            public readonly BoundingBox Bounds;
            public readonly int Axis;

            private Body(PolyMesh mesh, Matrix4x4 xform, BoundingBox[] hulls, BoundingBox bounds, int axis)
            {
                Mesh = mesh;
                Xform = xform;
                Hulls = hulls;
                Bounds = bounds;
                Axis = axis;
            }

            // The mesh's own transform comes first, then the frame that moves it.
            public static Body Moving(PolyMesh mesh, Matrix4x4 frame, int axis)
            {
                var xform = mesh.Transform * frame;
                var hulls = new BoundingBox[mesh.CollisionConvexHull.Count];
                return new Body(mesh, xform, hulls, ComputeTransformedBoundingBox(mesh, xform, hulls), axis);
            }

            // Collision geometry stands where it is given; without a transform of its own its local boxes are already placed.
            public static Body Static(PolyMesh mesh)
            {
                if (!mesh.Transform.IsIdentity)
                    return Moving(mesh, Matrix4x4.Identity, -1);
                var hulls = new BoundingBox[mesh.CollisionConvexHull.Count];
                return new Body(mesh, Matrix4x4.Identity, hulls, ComputeBoundingBox(mesh, hulls), -1);
            }
        }
    }
}
