/*
 * Converts a triangle mesh into a dense voxel grid and labels each cell as on the surface, inside
 * or outside. Voxelize sizes the grid from the requested resolution, marks every cell a triangle
 * touches as surface, then classifies the rest by one of three fill modes: everything outside, a
 * flood fill from the grid border, or ray votes against the AABB tree. Cells are stored flat at k
 * + j * Dim.Z + i * Dim.Y * Dim.Z, so the third index is contiguous and the flood-fill walkers
 * step by 1, Dim.Z or Dim.Y * Dim.Z. Grid indices map back to mesh coordinates as index * Scale +
 * Bounds.Min.
 */
using System.Numerics;

namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>Voxel volume grid.</summary>
internal sealed class Volume
{
    public BoundsAABB Bounds;
    /// <summary>
    /// Mesh-space edge length of one voxel, set by Voxelize.
    /// </summary>
    public float Scale = 1;
    public Vec3Int Dim;
    public VoxelValue[] Data = [];

    public int NumVoxelsOnSurface;
    public int NumVoxelsInsideSurface;
    public int NumVoxelsOutsideSurface;

    private List<Voxel> _surfaceVoxels = [];
    private List<Voxel> _interiorVoxels = [];

    public IReadOnlyList<Voxel> SurfaceVoxels => _surfaceVoxels;
    public IReadOnlyList<Voxel> InteriorVoxels => _interiorVoxels;

    public void SetVoxel(uint i, uint j, uint k, VoxelValue value)
    {
        // No per-axis check: an index past its own axis lands in a neighbouring row instead of
        // failing, as long as the flat index stays inside Data.
        Data[k + j * Dim.Z + i * Dim.Y * Dim.Z] = value;
    }

    /// <summary>
    /// Returns a reference so callers read and relabel a cell in place.
    /// </summary>
    public ref VoxelValue GetVoxel(uint i, uint j, uint k)
    {
        return ref Data[k + j * Dim.Z + i * Dim.Y * Dim.Z];
    }

    /// <summary>Voxelize a triangle mesh.</summary>
    public void Voxelize(Vector3[] points, Triangle[] indices, uint dimensions, FillMode fillMode, AABBTree aabbTree)
    {
        // Compute dimensions from desired resolution
        uint ddim = (uint)(MathF.Pow(dimensions, 0.33f) * 1.5f);
        if (ddim < 32) ddim = 32;

        // With no points the grid and counters keep their previous state.
        if (points.Length == 0) return;

        Bounds = new BoundsAABB(points);
        var sides = Bounds.GetSize();

        float maxSide;
        // The longest side gets ddim cells and the others 2 plus a proportional count; sides (2,
        // 1, 0.5) with ddim 32 give Dim (32, 18, 10). Ties go to X, then Y.
        if (sides.X >= sides.Y && sides.X >= sides.Z)
        {
            maxSide = sides.X;
            Dim.X = ddim;
            Dim.Y = 2 + (uint)(ddim * sides.Y / sides.X);
            Dim.Z = 2 + (uint)(ddim * sides.Z / sides.X);
        }
        else if (sides.Y >= sides.X && sides.Y >= sides.Z)
        {
            maxSide = sides.Y;
            Dim.Y = ddim;
            Dim.X = 2 + (uint)(ddim * sides.X / sides.Y);
            Dim.Z = 2 + (uint)(ddim * sides.Z / sides.Y);
        }
        else
        {
            maxSide = sides.Z;
            Dim.Z = ddim;
            Dim.X = 2 + (uint)(ddim * sides.X / sides.Z);
            Dim.Y = 2 + (uint)(ddim * sides.Y / sides.Z);
        }

        // Maps the longest side onto cells 0 to ddim - 1, so with side 2 and ddim 32 one voxel
        // spans 2/31.
        Scale = maxSide / (ddim - 1);
        float invScale = (ddim - 1) / maxSide;

        Data = new VoxelValue[Dim.X * Dim.Y * Dim.Z];
        NumVoxelsOnSurface = 0;
        NumVoxelsInsideSurface = 0;
        NumVoxelsOutsideSurface = 0;

        _surfaceVoxels = [];
        _interiorVoxels = [];

        // Voxelize triangles
        Vector3 boxHalfSize = new(0.5f);
        Span<Vector3> pts = stackalloc Vector3[3];

        for (int t = 0; t < indices.Length; t++)
        {
            var tri = indices[t];

            uint minBoxX = 0, minBoxY = 0, minBoxZ = 0;
            uint maxBoxX = 0, maxBoxY = 0, maxBoxZ = 0;

            for (int i = 0; i < 3; i++)
            {
                int idx;
                switch (i)
                {
                    case 0: idx = tri.I0; break;
                    case 1: idx = tri.I1; break;
                    default: idx = tri.I2; break;
                }

                var p = points[idx];
                // Vertex positions are moved into grid coordinates, where voxel (i, j, k) is the
                // unit box centred on the integer point (i, j, k).
                pts[i] = (p - Bounds.Min) * invScale;

                // Adding 0.5 before truncation rounds the non-negative coordinate to the nearest
                // cell centre.
                uint boxX = (uint)(pts[i].X + 0.5f);
                uint boxY = (uint)(pts[i].Y + 0.5f);
                uint boxZ = (uint)(pts[i].Z + 0.5f);

                if (i == 0)
                {
                    minBoxX = maxBoxX = boxX;
                    minBoxY = maxBoxY = boxY;
                    minBoxZ = maxBoxZ = boxZ;
                }
                else
                {
                    minBoxX = Math.Min(minBoxX, boxX);
                    minBoxY = Math.Min(minBoxY, boxY);
                    minBoxZ = Math.Min(minBoxZ, boxZ);
                    maxBoxX = Math.Max(maxBoxX, boxX);
                    maxBoxY = Math.Max(maxBoxY, boxY);
                    maxBoxZ = Math.Max(maxBoxZ, boxZ);
                }
            }

            // Widens the range by one cell on each side, clamped to the grid, so cells the
            // triangle grazes near its corners are still tested; the upper bounds are exclusive.
            if (minBoxX > 0) minBoxX--;
            if (minBoxY > 0) minBoxY--;
            if (minBoxZ > 0) minBoxZ--;
            if (maxBoxX < Dim.X) maxBoxX++;
            if (maxBoxY < Dim.Y) maxBoxY++;
            if (maxBoxZ < Dim.Z) maxBoxZ++;

            // Here z, y and x walk the first, second and third grid index in the same order as
            // GetVoxel(i, j, k).
            for (uint z = minBoxX; z < maxBoxX; z++)
            {
                for (uint y = minBoxY; y < maxBoxY; y++)
                {
                    for (uint x = minBoxZ; x < maxBoxZ; x++)
                    {
                        bool overlap = Intersection.TriBoxOverlap(
                            new Vector3(z, y, x), boxHalfSize,
                            pts[0], pts[1], pts[2]);

                        if (overlap)
                        {
                            ref var voxel = ref GetVoxel(z, y, x);
                            // Only unclaimed cells are promoted, so a cell touched by several
                            // triangles is counted and listed once.
                            if (voxel == VoxelValue.PrimitiveUndefined)
                            {
                                voxel = VoxelValue.PrimitiveOnSurface;
                                NumVoxelsOnSurface++;
                                _surfaceVoxels.Add(new Voxel(z, y, x));
                            }
                        }
                    }
                }
            }
        }

        switch (fillMode)
        {
            case FillMode.SurfaceOnly:
                for (uint x = 0; x < Dim.X; x++)
                    for (uint y = 0; y < Dim.Y; y++)
                        for (uint z = 0; z < Dim.Z; z++)
                            if (GetVoxel(x, y, z) != VoxelValue.PrimitiveOnSurface)
                                SetVoxel(x, y, z, VoxelValue.PrimitiveOutsideSurface);
                break;

            case FillMode.FloodFill:
                // Mark border voxels outside
                MarkOutsideSurface(0, 0, 0, Dim.X, Dim.Y, 1);
                MarkOutsideSurface(0, 0, Dim.Z - 1, Dim.X, Dim.Y, Dim.Z);
                MarkOutsideSurface(0, 0, 0, Dim.X, 1, Dim.Z);
                MarkOutsideSurface(0, Dim.Y - 1, 0, Dim.X, Dim.Y, Dim.Z);
                MarkOutsideSurface(0, 0, 0, 1, Dim.Y, Dim.Z);
                MarkOutsideSurface(Dim.X - 1, 0, 0, Dim.X, Dim.Y, Dim.Z);
                FillOutsideSurface();
                // Must follow FillOutsideSurface: whatever is still unclaimed after the outside
                // walk is enclosed by surface cells.
                FillInsideSurface();
                break;

            case FillMode.RaycastFill:
                RaycastFill(aabbTree);
                break;
        }
    }

    /// <summary>Raycast-based interior fill using ray-AABB tree intersection.</summary>
    public void RaycastFill(AABBTree aabbTree)
    {
        // Relabels every non-surface cell, replacing any earlier outside or inside label.
        uint nx = Dim.X, ny = Dim.Y, nz = Dim.Z;
        var interiorVoxels = new List<Voxel>();
        NumVoxelsInsideSurface = 0;

        // Ray directions for voting (6 axis-aligned directions)
        Span<Vector3> rayDirs = stackalloc Vector3[6];
        rayDirs[0] = new Vector3(1, 0, 0);
        rayDirs[1] = new Vector3(-1, 0, 0);
        rayDirs[2] = new Vector3(0, 1, 0);
        rayDirs[3] = new Vector3(0, -1, 0);
        rayDirs[4] = new Vector3(0, 0, 1);
        rayDirs[5] = new Vector3(0, 0, -1);

        for (uint z = 0; z < nx; z++)
        {
            for (uint y = 0; y < ny; y++)
            {
                for (uint x = 0; x < nz; x++)
                {
                    ref var voxel = ref GetVoxel(z, y, x);
                    if (voxel == VoxelValue.PrimitiveOnSurface)
                        continue;

                    // Convert voxel center to world space
                    var worldPos = new Vector3(z, y, x) * Scale + Bounds.Min;

                    // Cast rays in all 6 directions, vote for hits
                    int hitVotes = 0;
                    int missVotes = 0;

                    for (int r = 0; r < 6; r++)
                    {
                        aabbTree.TraceRay(worldPos, rayDirs[r], out int hitCount, out int missCount);
                        hitVotes += hitCount;
                        missVotes += missCount;

                        // Early termination: if any ray missed, this voxel is outside
                        if (missVotes > 0 || hitVotes >= 3)
                            break;
                    }

                    // Interior if all rays hit (no misses) and we got enough hits
                    if (missVotes == 0 && hitVotes >= 3)
                    {
                        voxel = VoxelValue.PrimitiveInsideSurface;
                        interiorVoxels.Add(new Voxel(z, y, x));
                        NumVoxelsInsideSurface++;
                    }
                    else
                    {
                        voxel = VoxelValue.PrimitiveOutsideSurface;
                    }
                }
            }
        }

        // The previous interior list is kept when no cell qualifies as inside.
        if (interiorVoxels.Count > 0)
            _interiorVoxels = interiorVoxels;
    }

    /// <summary>
    /// Ranges are half-open, so (0, 0, 0, Dim.X, Dim.Y, 1) covers exactly the k = 0 slab.
    /// </summary>
    private void MarkOutsideSurface(uint i0, uint j0, uint k0, uint i1, uint j1, uint k1)
    {
        for (uint i = i0; i < i1; i++)
            for (uint j = j0; j < j1; j++)
                for (uint k = k0; k < k1; k++)
                {
                    ref var v = ref GetVoxel(i, j, k);
                    if (v == VoxelValue.PrimitiveUndefined)
                        v = VoxelValue.PrimitiveOutsideSurfaceToWalk;
                }
    }

    /// <summary>
    /// Repeats full sweeps until one finds no walk seed. Each seed becomes outside and walks up to
    /// 64 cells in each of the six axis directions, marking unclaimed cells as new seeds; surface
    /// cells stop a walk, so regions enclosed by surface are never reached. Seeds placed ahead of
    /// the scan are handled in the same sweep, the rest in the next.
    /// </summary>
    private void FillOutsideSurface()
    {
        int count;
        uint nx = Dim.X, ny = Dim.Y, nz = Dim.Z;
        int sX = (int)Dim.Z;
        int sY = (int)(Dim.Y * Dim.Z);

        do
        {
            count = 0;
            for (uint i = 0; i < nx; i++)
                for (uint j = 0; j < ny; j++)
                    for (uint k = 0; k < nz; k++)
                    {
                        int idx = (int)(k + j * Dim.Z + i * Dim.Y * Dim.Z);
                        if (Data[idx] != VoxelValue.PrimitiveOutsideSurfaceToWalk)
                            continue;

                        count++;
                        Data[idx] = VoxelValue.PrimitiveOutsideSurface;
                        // The end for the third-index walk is the start of the next row, so a walk
                        // never wraps into the neighbouring row; the second-index limits likewise
                        // keep walks inside one i-slab.
                        WalkForward(idx + 1, (int)(i * Dim.Y * Dim.Z + j * Dim.Z + nz), 1, 64);
                        WalkBackward(idx - 1, (int)(i * Dim.Y * Dim.Z + j * Dim.Z), 1, 64);
                        WalkForward(idx + sX, (int)(i * Dim.Y * Dim.Z + ny * Dim.Z), sX, 64);
                        WalkBackward(idx - sX, (int)(i * Dim.Y * Dim.Z), sX, 64);
                        // Walks along the first index are bounded only by the array ends, since
                        // stepping by Dim.Y * Dim.Z stays on the same (j, k) column.
                        WalkForward(idx + sY, Data.Length, sY, 64);
                        WalkBackward(idx - sY, 0, sY, 64);
                    }

            // Adds the cells turned outside in this sweep.
            NumVoxelsOutsideSurface += count;
        } while (count != 0);
    }

    /// <summary>
    /// Stops at the first cell that is not unclaimed, after maxDistance steps, or at end, which is
    /// exclusive.
    /// </summary>
    private void WalkForward(int start, int end, int stride, int maxDistance)
    {
        for (int i = start, d = 0; d < maxDistance && i < end && i >= 0 && i < Data.Length; i += stride, d++)
        {
            if (Data[i] != VoxelValue.PrimitiveUndefined) break;
            Data[i] = VoxelValue.PrimitiveOutsideSurfaceToWalk;
        }
    }

    /// <summary>
    /// Same as WalkForward but moving down, with end inclusive, so a walk may reach index 0.
    /// </summary>
    private void WalkBackward(int start, int end, int stride, int maxDistance)
    {
        for (int i = start, d = 0; d < maxDistance && i >= end && i >= 0 && i < Data.Length; i -= stride, d++)
        {
            if (Data[i] != VoxelValue.PrimitiveUndefined) break;
            Data[i] = VoxelValue.PrimitiveOutsideSurfaceToWalk;
        }
    }

    /// <summary>
    /// Relies on the flood fill having labelled every reachable cell; each cell still unclaimed is
    /// enclosed and becomes inside. The interior list is replaced only when at least one cell
    /// qualifies.
    /// </summary>
    private void FillInsideSurface()
    {
        uint nx = Dim.X, ny = Dim.Y, nz = Dim.Z;
        var interiorList = new List<Voxel>();
        for (uint i = 0; i < nx; i++)
            for (uint j = 0; j < ny; j++)
                for (uint k = 0; k < nz; k++)
                {
                    ref var v = ref GetVoxel(i, j, k);
                    if (v == VoxelValue.PrimitiveUndefined)
                    {
                        v = VoxelValue.PrimitiveInsideSurface;
                        interiorList.Add(new Voxel(i, j, k));
                        NumVoxelsInsideSurface++;
                    }
                }

        if (interiorList.Count > 0)
            _interiorVoxels = interiorList;
    }
}
