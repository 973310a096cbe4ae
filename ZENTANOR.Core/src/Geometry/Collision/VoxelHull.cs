/*
 * Recursively splits a voxelized shape into boxes of voxels whose convex hulls fit them closely.
 * Voxel packs three 10-bit grid coordinates into one uint. Each VoxelHull first builds a triangle
 * mesh from the outer faces of its surface voxels. It then builds a ray-tracing tree over that
 * mesh and computes the convex hull and the percent volume error. PerformPlaneSplit checks
 * IsComplete, then picks an axis and a cut through ComputeSplitPlane and builds two children. Each
 * child filters the parent's voxel lists and repeats the same three build steps in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZENTANOR.Core.Geometry.Collision
{
    /// <summary>
    /// Grid cell stored as a single packed uint, with x in bits 20–29, y in bits 10–19 and z in
    /// bits 0–9. Equality and hashing use only that uint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public readonly struct Voxel : IEquatable<Voxel>
    {
        const int BitsZStart = 0;
        const int BitsYStart = 10;
        const int BitsXStart = 20;
        const uint BitMask    = 0b0000_0000_0000_0000_0000_0011_1111_1111;

        private readonly uint _packed;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Voxel(uint packed) => _packed = packed;

        /// <summary>
        /// Each coordinate must be 0..1023 for the three fields to stay separate. For example, (1,
        /// 2, 3) packs to 1048576 + 2048 + 3 = 1050627.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Voxel(uint x, uint y, uint z) => _packed = (x << BitsXStart) | (y << BitsYStart) | z;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint GetX() => (_packed >> BitsXStart) & BitMask;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint GetY() => (_packed >> BitsYStart) & BitMask;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint GetZ() => _packed & BitMask;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vec3Int GetVoxel() => new Vec3Int(GetX(), GetY(), GetZ());

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint GetVoxelAddress() => _packed;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(Voxel other) => _packed == other._packed;
        public override bool Equals(object? obj) => obj is Voxel other && Equals(other);
        public override int GetHashCode() => (int)_packed;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(Voxel a, Voxel b) => a._packed == b._packed;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(Voxel a, Voxel b) => a._packed != b._packed;
    }

    /// <summary>
    /// Node of a binary split tree over one voxel volume. It holds the voxels inside its region, a
    /// mesh and ray tree built from them, and its convex hull with the volume comparison. HullA and
    /// HullB stay null until PerformPlaneSplit divides the node.
    /// </summary>
    internal sealed class VoxelHull
    {
        /// <summary>
        /// Shared by every instance, so Index numbers hulls in creation order across all trees.
        /// </summary>
        private static uint _voxelHullCount = 0;
        public SplitAxis Axis;
        public Volume Voxels;
        public float VoxelScale;
        public float VoxelScaleHalf;
        public BoundsAABB VoxelBounds;
        /// <summary>
        /// Offset that maps grid corner indices to world space. Corner x sits at Min - half +
        /// x*scale, so the centre of voxel x lands exactly on Bounds.Min + x*scale.
        /// </summary>
        public Vector3 VoxelAdjust;
        public uint Depth;
        public uint Index;
        public float VolumeError;
        public float VoxelVolume;
        public float HullVolume;
        public ConvexHullResult? ConvexHullData;
        public VoxelHull? HullA;
        public VoxelHull? HullB;
        public List<Voxel> SurfaceVoxels = new List<Voxel>();
        /// <summary>
        /// Voxels that lie on a cutting plane: they were interior in an ancestor but are exposed by
        /// a split. They are meshed like surface voxels.
        /// </summary>
        public List<Voxel> NewSurfaceVoxels = new List<Voxel>();
        public List<Voxel> InteriorVoxels = new List<Voxel>();
        public Vec3Int Min, Max;
        private readonly VHACDParameters _params;
        private AABBTree _aabbTree = new AABBTree();
        /// <summary>
        /// Maps a packed corner key to its index in _vertices, so corners shared by neighbouring
        /// voxel boxes become one vertex.
        /// </summary>
        private Dictionary<uint, int> _voxelIndexMap = new Dictionary<uint, int>();
        private List<Vector3> _vertices = new List<Vector3>();
        private List<Triangle> _indices = new List<Triangle>();

        /// <summary>
        /// Root hull covering the whole volume. Min keeps its default and Max is Dim - 1 per axis,
        /// clamped to 0 for an empty dimension. The three build calls must run in this order: the
        /// ray tree and the hull both read the mesh lists.
        /// </summary>
        public VoxelHull(Volume voxels, VHACDParameters parameters)
        {
            Voxels = voxels;
            VoxelScale = voxels.Scale;
            VoxelScaleHalf = VoxelScale * 0.5f;
            VoxelBounds = voxels.Bounds;
            VoxelAdjust = VoxelBounds.Min - new Vector3(VoxelScaleHalf);
            Index = ++_voxelHullCount;
            _params = parameters;
            SurfaceVoxels = new List<Voxel>(voxels.SurfaceVoxels);
            InteriorVoxels = new List<Voxel>(voxels.InteriorVoxels);
            Max = new Vec3Int(voxels.Dim.X > 0 ? voxels.Dim.X - 1 : 0u, voxels.Dim.Y > 0 ? voxels.Dim.Y - 1 : 0u, voxels.Dim.Z > 0 ? voxels.Dim.Z - 1 : 0u);
            BuildVoxelMesh();
            BuildRaycastMesh();
            ComputeConvexHull();
        }

        /// <summary>
        /// Child hull holding the parent's voxels on one side of the plane at splitLoc. It first
        /// narrows the parent's Min/Max to that side, then filters the voxel lists, then shrinks
        /// Min/Max to the voxels actually kept.
        /// </summary>
        public VoxelHull(VoxelHull parent, SplitAxis axis, uint splitLoc)
        {
            Axis = axis;
            Voxels = parent.Voxels;
            VoxelScale = Voxels.Scale;
            VoxelScaleHalf = VoxelScale * 0.5f;
            VoxelBounds = Voxels.Bounds;
            VoxelAdjust = VoxelBounds.Min - new Vector3(VoxelScaleHalf);
            Depth = parent.Depth + 1;
            Index = ++_voxelHullCount;
            Min = parent.Min;
            Max = parent.Max;
            _params = parent._params;
            // Negative side keeps coordinates up to and including splitLoc; positive side starts
            // at splitLoc + 1, so the two children never share a voxel layer.
            switch (axis)
            {
                case SplitAxis.XAxisNegative: Max.X = splitLoc; break;
                case SplitAxis.XAxisPositive: Min.X = splitLoc + 1; break;
                case SplitAxis.YAxisNegative: Max.Y = splitLoc; break;
                case SplitAxis.YAxisPositive: Min.Y = splitLoc + 1; break;
                case SplitAxis.ZAxisNegative: Max.Z = splitLoc; break;
                case SplitAxis.ZAxisPositive: Min.Z = splitLoc + 1; break;
            }
            foreach (var v in parent.InteriorVoxels)
            {
                var vc = v.GetVoxel();
                // Parent interior voxels on the cut layer next to the plane become new surface for
                // this child. All other interior voxels in the region stay interior.
                bool inside = vc.CWiseAllGE(Min) && vc.CWiseAllLE(Max);
                if (inside)
                {
                    bool isNew = false;
                    switch (axis)
                    {
                        case SplitAxis.XAxisNegative: isNew = vc.X == splitLoc; break;
                        case SplitAxis.XAxisPositive: isNew = vc.X == Min.X; break;
                        case SplitAxis.YAxisNegative: isNew = vc.Y == splitLoc; break;
                        case SplitAxis.YAxisPositive: isNew = vc.Y == Min.Y; break;
                        case SplitAxis.ZAxisNegative: isNew = vc.Z == splitLoc; break;
                        case SplitAxis.ZAxisPositive: isNew = vc.Z == Min.Z; break;
                    }
                    if (isNew) NewSurfaceVoxels.Add(v);
                    else InteriorVoxels.Add(v);
                }
            }
            foreach (var v in parent.SurfaceVoxels)
            {
                var vc = v.GetVoxel();
                if (vc.CWiseAllGE(Min) && vc.CWiseAllLE(Max)) SurfaceVoxels.Add(v);
            }
            foreach (var v in parent.NewSurfaceVoxels)
            {
                var vc = v.GetVoxel();
                if (vc.CWiseAllGE(Min) && vc.CWiseAllLE(Max)) NewSurfaceVoxels.Add(v);
            }
            // Resets to extreme values so the min/max pass yields the tight bounds of the kept
            // voxels. If no voxel was kept, Min stays huge and Max stays zero.
            Min = new Vec3Int(int.MaxValue);
            Max = new Vec3Int(0u);
            foreach (var v in SurfaceVoxels) { MinMaxVoxelRegion(v); }
            foreach (var v in NewSurfaceVoxels) { MinMaxVoxelRegion(v); }
            foreach (var v in InteriorVoxels) { MinMaxVoxelRegion(v); }
            BuildVoxelMesh();
            BuildRaycastMesh();
            ComputeConvexHull();
        }

        private void MinMaxVoxelRegion(Voxel v)
        {
            var vv = v.GetVoxel();
            Min = Min.CWiseMin(vv);
            Max = Max.CWiseMax(vv);
        }

        /// <summary>
        /// When no triangles exist, the default empty tree from the field initializer is kept.
        /// </summary>
        private void BuildRaycastMesh()
        {
            if (_indices.Count > 0) _aabbTree = new AABBTree(_vertices.ToArray(), _indices.ToArray());
        }

        /// <summary>
        /// Builds the hull over every mesh vertex, then compares its volume with the voxel volume.
        /// VolumeError is the absolute difference as a percent of the voxel volume. For example,
        /// scale 0.5 and 800 voxels give 0.125 * 800 = 100; a hull volume of 120 gives an error of
        /// 20.
        /// </summary>
        private void ComputeConvexHull()
        {
            if (_vertices.Count > 0)
            {
                var hull = new ConvexHull(_vertices.ToArray(), 0.0001f, _vertices.Count);
                var faces = hull.Faces.ToList();
                if (faces.Count > 0)
                {
                    var pts = hull.Points.ToArray();
                    var tris = new List<Triangle>();
                    foreach (var f in faces) tris.Add(new Triangle(f.Index[0], f.Index[1], f.Index[2]));
                    MathHelpers.ComputeCentroid(pts, tris.ToArray(), out var c);
                    float vol = MathHelpers.ComputeMeshVolume(pts, tris.ToArray());
                    ConvexHullData = new ConvexHullResult { Vertices = pts, Triangles = tris.ToArray(), Center = c, Volume = vol };
                }
            }
            if (ConvexHullData.HasValue) HullVolume = ConvexHullData.Value.Volume;
            float vs = VoxelScale * VoxelScale * VoxelScale;
            int count = InteriorVoxels.Count + NewSurfaceVoxels.Count + SurfaceVoxels.Count;
            VoxelVolume = vs * count;
            float diff = MathF.Abs(HullVolume - VoxelVolume);
            // Zero voxels yields an error of 0 instead of dividing by zero.
            VolumeError = VoxelVolume > 0 ? (diff * 100.0f) / VoxelVolume : 0.0f;
        }

        /// <summary>
        /// A hull stops splitting if it has no convex hull, fits within the allowed percent error,
        /// is deeper than the recursion limit, or spans no more than MinEdgeLength cells on every
        /// axis. Extent is Max - Min, so a region one voxel wide measures 0.
        /// </summary>
        public bool IsComplete()
        {
            if (!ConvexHullData.HasValue) return true;
            if (VolumeError < _params.MinimumVolumePercentErrorAllowed) return true;
            if (Depth > _params.MaxRecursionDepth) return true;
            var diff = Max - Min;
            if (diff.X <= _params.MinEdgeLength && diff.Y <= _params.MinEdgeLength && diff.Z <= _params.MinEdgeLength) return true;
            return false;
        }

        private Vector3 GetPoint(int x, int y, int z, float scale, Vector3 bmin)
        {
            return new Vector3(x * scale + bmin.X, y * scale + bmin.Y, z * scale + bmin.Z);
        }

        /// <summary>
        /// Uses the same 10-bit packing as Voxel, applied to corner coordinates. New corners are
        /// converted to world space once and appended to _vertices.
        /// </summary>
        private int GetVertexIndex(Vec3Int p)
        {
            var key = (p.X << 20) | (p.Y << 10) | p.Z;
            if (_voxelIndexMap.TryGetValue(key, out var idx)) return idx;
            var pt = GetPoint((int)p.X, (int)p.Y, (int)p.Z, VoxelScale, VoxelAdjust);
            idx = _voxelIndexMap.Count;
            _voxelIndexMap[key] = idx;
            _vertices.Add(pt);
            return idx;
        }

        /// <summary>
        /// Interior voxels are not meshed. Each surface and new-surface voxel adds its full box, so
        /// the mesh outlines the occupied region for ray casts and hull building.
        /// </summary>
        private void BuildVoxelMesh()
        {
            foreach (var v in SurfaceVoxels)
            {
                AddVoxelBox(v);
            }
            foreach (var v in NewSurfaceVoxels)
            {
                AddVoxelBox(v);
            }
        }

        /// <summary>
        /// Eight corners from (x,y,z) to (x+1,y+1,z+1), two triangles per face, twelve per box.
        /// Corner order fixes the winding of each triangle.
        /// </summary>
        private void AddVoxelBox(Voxel v)
        {
            var x = v.GetX(); var y = v.GetY(); var z = v.GetZ();
            var min = new Vec3Int(x, y, z);
            var max = new Vec3Int(x + 1, y + 1, z + 1);
            Span<Vec3Int> box = stackalloc Vec3Int[8];
            box[0] = new Vec3Int(min.X, min.Y, min.Z); box[1] = new Vec3Int(max.X, min.Y, min.Z);
            box[2] = new Vec3Int(max.X, max.Y, min.Z); box[3] = new Vec3Int(min.X, max.Y, min.Z);
            box[4] = new Vec3Int(min.X, min.Y, max.Z); box[5] = new Vec3Int(max.X, min.Y, max.Z);
            box[6] = new Vec3Int(max.X, max.Y, max.Z); box[7] = new Vec3Int(min.X, max.Y, max.Z);
            AddTri(box, 2, 1, 0); AddTri(box, 3, 2, 0); AddTri(box, 7, 2, 3); AddTri(box, 7, 6, 2);
            AddTri(box, 5, 1, 2); AddTri(box, 5, 2, 6); AddTri(box, 5, 4, 1); AddTri(box, 4, 0, 1);
            AddTri(box, 4, 6, 7); AddTri(box, 4, 5, 6); AddTri(box, 4, 7, 0); AddTri(box, 7, 3, 0);
        }

        private void AddTri(Span<Vec3Int> box, int i1, int i2, int i3)
        {
            int v1 = GetVertexIndex(box[i1]);
            int v2 = GetVertexIndex(box[i2]);
            int v3 = GetVertexIndex(box[i3]);
            _indices.Add(new Triangle(v1, v2, v3));
        }

        /// <summary>
        /// Chooses the axis with the largest extent; ties go to X, then Y. The default cut is the
        /// midpoint: for Min 0 and Max 9 it is (9 + 1 + 0) / 2 = 5, so the children get cells 0..5
        /// and 6..9. With FindBestPlane on, a concavity cut replaces the midpoint only when
        /// FindConcavity returns true. Only Negative axis values are returned.
        /// </summary>
        public SplitAxis ComputeSplitPlane(out uint location)
        {
            var launchAxis = SplitAxis.NoSplit;
            var diff = Max - Min;
            if (diff.X >= diff.Y && diff.X >= diff.Z)
            {
                launchAxis = SplitAxis.XAxisNegative;
                location = (Max.X + 1 + Min.X) / 2;
                if (_params.FindBestPlane)
                {
                    if (FindConcavity(0, out var splitLocation))
                    {
                        location = splitLocation;
                    }
                }
            }
            else if (diff.Y >= diff.X && diff.Y >= diff.Z)
            {
                launchAxis = SplitAxis.YAxisNegative;
                location = (Max.Y + 1 + Min.Y) / 2;
                if (_params.FindBestPlane)
                {
                    if (FindConcavity(1, out var splitLocation))
                    {
                        location = splitLocation;
                    }
                }
            }
            else
            {
                launchAxis = SplitAxis.ZAxisNegative;
                location = (Max.Z + 1 + Min.Z) / 2;
                if (_params.FindBestPlane)
                {
                    if (FindConcavity(2, out var splitLocation))
                    {
                        location = splitLocation;
                    }
                }
            }
            return launchAxis;
        }

        private Vector3 GetPosition(int x, int y, int z)
        {
            return GetPoint(x, y, z, VoxelScale, VoxelAdjust);
        }

        /// <summary>
        /// Casts a ray between two grid corners converted to world space. It returns the distance
        /// from the start to the hit point, or 0 when nothing is hit.
        /// </summary>
        private float Raycast(int px1, int py1, int pz1, int px2, int py2, int pz2)
        {
            var v1 = GetPosition(px1, py1, pz1);
            var v2 = GetPosition(px2, py2, pz2);
            if (_aabbTree.TraceRay(v1, v2, out var _, out var _, out var hit))
            {
                return (v1 - hit).Length();
            }
            return 0.0f;
        }

        /// <summary>
        /// For each layer along the split axis, sums ray depths into the mesh from both ends. Rays
        /// run along one perpendicular axis; a second pass runs along the other perpendicular axis.
        /// The cut is placed after the layer with the largest jump between neighbouring totals.
        /// Rays start two cells outside the bounds so they begin outside the mesh.
        /// </summary>
        private bool FindConcavity(int idx, out uint splitLoc)
        {
            splitLoc = 0;
            int size = (int)(Max[idx] - Min[idx]) + 1;
            int uIdx, vIdx, wIdx;
            switch (idx)
            {
                case 0 /*X*/: uIdx = 0; vIdx = 1; wIdx = 2; break; // YZ plane
                case 1 /*Y*/: uIdx = 1; vIdx = 0; wIdx = 2; break; // XZ plane
                default: uIdx = 2; vIdx = 1; wIdx = 0; break; // XY plane
            }
            // One total per layer of the split axis, indexed from Min of that axis.
            var hitTable = new float[size];
            var hitTable2 = new float[size];
            uint jdx = 0;
            uint z1 = Min[uIdx];
            while (z1 <= Max[uIdx])
            {
                float raycastHit = 0.0f;
                uint p = Min[vIdx];
                while (p <= Max[vIdx])
                {
                    switch (idx)
                    {
                        case 0: raycastHit += Raycast((int)z1, (int)p, (int)Min.Z - 2, (int)z1, (int)p, (int)Max.Z + 2); raycastHit += Raycast((int)z1, (int)p, (int)Max.Z + 2, (int)z1, (int)p, (int)Min.Z - 2); break;
                        case 1: raycastHit += Raycast((int)p, (int)z1, (int)Min.Z - 2, (int)p, (int)z1, (int)Max.Z + 2); raycastHit += Raycast((int)p, (int)z1, (int)Max.Z + 2, (int)p, (int)z1, (int)Min.Z - 2); break;
                        default: raycastHit += Raycast((int)Min.X - 2, (int)p, (int)z1, (int)Max.X + 2, (int)p, (int)z1); raycastHit += Raycast((int)Max.X + 2, (int)p, (int)z1, (int)Min.X - 2, (int)p, (int)z1); break;
                    }
                    p++;
                }
                if (jdx < size) hitTable[jdx] = raycastHit;
                jdx++;
                z1++;
            }
            uint hit2idx = 0;
            uint z2 = Min[uIdx];
            while (z2 <= Max[uIdx])
            {
                float raycastHit2 = 0.0f;
                uint p2 = Min[wIdx];
                while (p2 <= Max[wIdx])
                {
                    switch (idx)
                    {
                        case 0: raycastHit2 += Raycast((int)z2, (int)Min.Y - 2, (int)p2, (int)z2, (int)Max.Y + 2, (int)p2); raycastHit2 += Raycast((int)z2, (int)Max.Y + 2, (int)p2, (int)z2, (int)Min.Y - 2, (int)p2); break;
                        case 1: raycastHit2 += Raycast((int)Min.X - 2, (int)z2, (int)p2, (int)Max.X + 2, (int)z2, (int)p2); raycastHit2 += Raycast((int)Max.X + 2, (int)z2, (int)p2, (int)Min.X - 2, (int)z2, (int)p2); break;
                        default: raycastHit2 += Raycast((int)p2, (int)Min.Y - 2, (int)z2, (int)p2, (int)Max.Y + 2, (int)z2); raycastHit2 += Raycast((int)p2, (int)Max.Y + 2, (int)z2, (int)p2, (int)Min.Y - 2, (int)z2); break;
                    }
                    p2++;
                }
                if (hit2idx < size) hitTable2[hit2idx] = raycastHit2;
                hit2idx++;
                z2++;
            }
            // Only pairs where both layers had hits count. The second table shares minError with
            // the first, so it wins only with a strictly larger jump. If no pair qualifies, i
            // stays 0 and the cut falls on Min.
            float minError = 0.0f;
            uint i = 0;
            for (int kdx = 1; kdx < jdx && kdx < size; kdx++)
            {
                if (hitTable[kdx] > 0.0f && hitTable[kdx - 1] > 0.0f)
                {
                    float delta = MathF.Abs(hitTable[kdx] - hitTable[kdx - 1]);
                    if (delta > minError)
                    {
                        minError = delta;
                        i = (uint)(kdx - 1);
                    }
                }
            }
            for (int kdx = 1; kdx < hit2idx && kdx < size; kdx++)
            {
                if (hitTable2[kdx] > 0.0f && hitTable2[kdx - 1] > 0.0f)
                {
                    float delta = MathF.Abs(hitTable2[kdx] - hitTable2[kdx - 1]);
                    if (delta > minError)
                    {
                        minError = delta;
                        i = (uint)(kdx - 1);
                    }
                }
            }
            splitLoc = i + Min[uIdx];
            // A concavity cut is accepted only when it lies more than four cells inside both ends
            // of the axis.
            return splitLoc > Min[uIdx] + 4 && splitLoc < Max[uIdx] - 4;
        }

        /// <summary>
        /// Does nothing once IsComplete holds; otherwise it fills HullA with the negative side and
        /// HullB with the positive side of the same cut. Each child builds fully in its constructor
        /// but is not split further here.
        /// </summary>
        public void PerformPlaneSplit()
        {
            if (IsComplete()) return;
            var axis = ComputeSplitPlane(out var location);
            switch(axis)
            {
                case SplitAxis.XAxisNegative: case SplitAxis.XAxisPositive:
                    HullA = new VoxelHull(this, SplitAxis.XAxisNegative, location);
                    HullB = new VoxelHull(this, SplitAxis.XAxisPositive, location);
                    break;
                case SplitAxis.YAxisNegative: case SplitAxis.YAxisPositive:
                    HullA = new VoxelHull(this, SplitAxis.YAxisNegative, location);
                    HullB = new VoxelHull(this, SplitAxis.YAxisPositive, location);
                    break;
                case SplitAxis.ZAxisNegative: case SplitAxis.ZAxisPositive:
                    HullA = new VoxelHull(this, SplitAxis.ZAxisNegative, location);
                    HullB = new VoxelHull(this, SplitAxis.ZAxisPositive, location);
                    break;
            }
        }
    }
}
