using System;
using System.Numerics;

namespace ZENTANOR.Core.Geometry.Collision
{
    /// <summary>
    /// Result entry of a k-d tree search, pairing a node index with its distance.
    /// </summary>
    internal struct KdTreeFindNode
    {
        public int NodeIndex;
        public float Distance;
    }

    /// <summary>
    /// Fill-mode for the V-HACD algorithm
    /// </summary>
    public enum FillMode
    {
        FloodFill = 0,
        SurfaceOnly = 1,
        RaycastFill = 2
    }

    /// <summary>
    /// Stored as a byte to keep voxel grids small.
    /// </summary>
    internal enum VoxelValue : byte
    {
        PrimitiveUndefined = 0,
        PrimitiveOnSurface = 1,
        PrimitiveInsideSurface = 2,
        PrimitiveOutsideSurface = 3,
        PrimitiveOutsideSurfaceToWalk = 4
    }

    /// <summary>
    /// Output of creating a convex hull using the QuickHull algorithm
    /// </summary>
    public struct ConvexHullResult
    {
        /// <summary>The vertices of the convex hull</summary>
        public Vector3[] Vertices;
        /// <summary> Tringle indices (from <see cref="Vertices"/>)</summary>
        public Triangle[] Triangles;
        /// <summary>Volume of the convex hull</summary>
        public float Volume;
        /// <summary>Center of the convex hull</summary>
        public Vector3 Center;
        public UInt32 MeshId;
        public Vector3 BoundsMin;
        public Vector3 BoundsMax;
    }

    /// <summary>
    /// Simplex for Gilbert-Johnson-Keerthi (GJK) collision detection algorithm
    /// </summary>
    public struct GjkSimplex
    {
        // GJK simplex vertices
        public Vector3 V0;
        public Vector3 V1;
        public Vector3 V2;
        public Vector3 V3;

        // Support point indices (for EPA)
        public int V0IdxA, V0IdxB;
        public int V1IdxA, V1IdxB;
        public int V2IdxA, V2IdxB;
        public int V3IdxA, V3IdxB;

        /// <summary>
        /// Number of simplex vertices in use; only V0 up to that count are valid.
        /// </summary>
        public int Count;

        // EPA witness points
        public Vector3 WitnessA;
        public Vector3 WitnessB;
    }

    /// <summary>
    /// Callback Interface for V-HACD calculations to output them
    /// </summary>
    public interface IVHACDCallback
    {
        void Update(
            float overallProgress,
            float stageProgress,
            string stage,
            string operation);
    }

    /// <summary>
    /// Logging interface for V-HACD
    /// </summary>
    public interface IVHACDLogger
    {
        void Log(string message);
    }

    /// <summary>
    /// Values run in pairs, negative then positive for each axis.
    /// </summary>
    internal enum SplitAxis
    {
        NoSplit = -1,
        XAxisNegative = 0,
        XAxisPositive = 1,
        YAxisNegative = 2,
        YAxisPositive = 3,
        ZAxisNegative = 4,
        ZAxisPositive = 5
    }
}
