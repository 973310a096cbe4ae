/*
 * Approximates a triangle mesh by a set of convex hulls. Compute turns the flat index list into
 * triangles, CopyInputMesh normalizes and welds the vertices, builds the AABB tree and voxel grid,
 * and seeds one VoxelHull. PerformConvexDecomposition then splits hulls pass by pass, turns the
 * leaves into MergeHulls, and greedily merges the cheapest pairs while more than MaxConvexHulls
 * remain. FinalizeResults maps the survivors back to input coordinates in _convexHulls. Every
 * stage works through the instance fields, so one instance runs one computation at a time, and
 * Cancel sets a flag that the loops check between steps.
 */
using System.Collections.Concurrent;
using System.Numerics;

namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>Main VHACD class.</summary>
internal sealed class VHACDImpl
{
    /// <summary>
    /// Cap on the hull count during splitting: once pending plus finished hulls exceed it, no
    /// further splits run and every pending hull with hull data is kept as a leaf.
    /// </summary>
    private const uint MaxConvexHullFragments = 100_000;

    private VHACDParameters _params = new();
    private readonly List<ConvexHullResult> _convexHulls = new();
    private readonly List<VoxelHull> _voxelHulls = new();
    /// <summary>
    /// Volatile so a Cancel call from another thread is seen by the loops, including the parallel
    /// split pass.
    /// </summary>
    private volatile bool _canceled;

    /// <summary>
    /// Input points are mapped to (p - _center) * _recipScale so the longest bounding-box side
    /// becomes 1; FinalizeResults undoes this with verts * _scale + _center.
    /// </summary>
    private Vector3 _center;
    private float _scale = 1f;
    private float _recipScale = 1f;
    private Vector3[] _vertices = [];
    private Triangle[] _indices = [];
    private AABBTree _aabbTree = new();
    private Volume _voxelize = new();
    /// <summary>
    /// Volume of the hull around the whole voxelized mesh; every concavity cost is divided by it,
    /// so costs are fractions of the overall volume.
    /// </summary>
    private float _overallHullVolume;
    /// <summary>
    /// Edge length of one voxel in normalized space, used as the shrink-wrap snap distance.
    /// </summary>
    private float _voxelScale;
    private uint _meshId;

    /// <summary>
    /// Hulls to split in the next pass; each pass replaces it with a fresh list.
    /// </summary>
    private List<VoxelHull> _pendingHulls = new();
    /// <summary>
    /// Live merge candidates keyed by MeshId; merged hulls are removed and their combination added
    /// under a new id.
    /// </summary>
    private readonly Dictionary<uint, MergeHull> _hulls = new();
    /// <summary>
    /// Candidate merges keyed by concavity cost; PriorityQueue dequeues the lowest cost first, and
    /// entries naming removed hulls stay queued until dequeued.
    /// </summary>
    private readonly PriorityQueue<HullPair, float> _hullPairQueue = new();

    /// <summary>
    /// Returns false with no results if Cancel was called during the run, otherwise true with
    /// results in GetResults. Every three consecutive indices form one triangle, so with 10 indices
    /// the last one is ignored (10 / 3 = 3).
    /// </summary>
    public bool Compute(ReadOnlySpan<Vector3> points, ReadOnlySpan<int> triangleIndices, VHACDParameters parameters)
    {
        _params = parameters;
        _canceled = false;

        Clean();

        var triCount = triangleIndices.Length / 3;
        var triangles = new Triangle[triCount];
        for (int t = 0; t < triCount; t++)
        {
            triangles[t] = new Triangle(
                triangleIndices[t * 3],
                triangleIndices[t * 3 + 1],
                triangleIndices[t * 3 + 2]
            );
        }

        CopyInputMesh(points.ToArray(), triangles);

        if (!_canceled)
        {
            PerformConvexDecomposition();
        }

        // Cancellation can be seen inside either stage; clearing here drops any partial hulls.
        if (_canceled)
        {
            Clean();
            _params.Logger?.Log("VHACD operation canceled before it was complete.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the internal list itself, so the next Compute call clears and refills the list a
    /// caller already holds.
    /// </summary>
    public List<ConvexHullResult> GetResults() => _convexHulls;

    public void Cancel() => _canceled = true;

    private void Clean()
    {
        _convexHulls.Clear();
        _voxelHulls.Clear();
        _pendingHulls.Clear();
        _hulls.Clear();
        _hullPairQueue.Clear();
    }

    /// <summary>
    /// Normalizes the point before the lookup, so VertexIndex welds coordinates whose largest
    /// extent is 1 regardless of the input size.
    /// </summary>
    private int GetIndex(VertexIndex vi, Vector3 p)
    {
        var v = new Vector3(
            (p.X - _center.X) * _recipScale,
            (p.Y - _center.Y) * _recipScale,
            (p.Z - _center.Z) * _recipScale
        );
        return vi.GetIndex(v, out _);
    }

    private void CopyInputMesh(Vector3[] points, Triangle[] triangles)
    {
        // Compute bounds
        ProgressUpdate("COMPUTE_BOUNDS", 0f);
        // Starting at the opposite extremes lets the first point set both min and max.
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        for (int i = 0; i < points.Length; i++)
        {
            min = Vector3.Min(min, points[i]);
            max = Vector3.Max(max, points[i]);
        }
        ProgressUpdate("COMPUTE_BOUNDS", 100f);

        // Example: min (0,0,0) and max (4,2,2) give center (2,1,1) and scale 4, so the corner
        // (4,2,2) maps to (0.5, 0.25, 0.25).
        _center = (max + min) * 0.5f;
        var size = max - min;
        _scale = MathF.Max(size.X, MathF.Max(size.Y, size.Z));
        // If all points coincide the scale is 0 and the reciprocal is set to 0, mapping every
        // point to the origin so every triangle is dropped as degenerate.
        _recipScale = _scale > 0 ? 1f / _scale : 0f;

        // Vertex index for deduplication
        var vertexIndex = new VertexIndex(0.001f, false);
        var cleanTriangles = new List<Triangle>(triangles.Length);
        int skippedDegenerate = 0;
        for (int i = 0; i < triangles.Length && !_canceled; i++)
        {
            var tri = triangles[i];
            int i0 = GetIndex(vertexIndex, points[tri.I0]);
            int i1 = GetIndex(vertexIndex, points[tri.I1]);
            int i2 = GetIndex(vertexIndex, points[tri.I2]);

            // Corners that received the same welded index collapse the triangle to a line or
            // point, so it adds no surface and is dropped.
            if (i0 == i1 || i0 == i2 || i1 == i2)
            {
                skippedDegenerate++;
                continue;
            }

            cleanTriangles.Add(new Triangle(i0, i1, i2));
        }

        if (skippedDegenerate > 0)
        {
            _params.Logger?.Log(
                $"Skipped {skippedDegenerate} degenerate triangles"
            );
        }

        // From here on only welded vertices exist and _indices refers to them; later stages never
        // see raw input indices.
        _vertices = vertexIndex.TakeVertices().ToArray();
        _indices = cleanTriangles.ToArray();

        // Create AABB tree
        if (!_canceled)
        {
            ProgressUpdate("CREATE_RAYCAST_MESH", 0f);
            _aabbTree = new AABBTree(_vertices, _indices);
            ProgressUpdate("CREATE_RAYCAST_MESH", 100f);
        }

        // Voxelize
        if (!_canceled)
        {
            ProgressUpdate("VOXELIZING", 0f);
            _voxelize = new Volume();
            _voxelize.Voxelize(_vertices, _indices, _params.Resolution, _params.FillMode, _aabbTree);
            _voxelScale = _voxelize.Scale;
            ProgressUpdate("VOXELIZING", 100f);
        }

        // Build initial voxel hull
        if (!_canceled)
        {
            ProgressUpdate("BUILD_INITIAL_HULL", 0f);
            // The first VoxelHull spans the whole grid; its hull volume, when present, becomes the
            // reference for all merge costs.
            var hull = new VoxelHull(_voxelize, _params);
            if (hull.ConvexHullData.HasValue)
                _overallHullVolume = hull.ConvexHullData.Value.Volume;
            _pendingHulls.Add(hull);
            ProgressUpdate("BUILD_INITIAL_HULL", 100f);
        }
    }

    private void PerformConvexDecomposition()
    {
        // Hull count after MaxRecursionDepth full binary splits, used only to scale progress:
        // depth 8 gives 256, so 64 hulls report 25 percent.
        double sizeTotal = Math.Pow(2, _params.MaxRecursionDepth);

        while (_pendingHulls.Count > 0 && !_canceled)
        {
            int count = _pendingHulls.Count + _voxelHulls.Count;
            float percent = (float)(count * 100.0 / sizeTotal);

            ProgressUpdate("DECOMPOSITION", percent);

            // Swapping in a new list before splitting lets this batch be iterated while children
            // are gathered for the next pass.
            var hulls = _pendingHulls;
            _pendingHulls = new List<VoxelHull>();

            if (_params.AsyncACD)
            {
                // Each hull splits only itself, so hulls can run in parallel; the shared lists are
                // changed only in the sequential loop that follows.
                System.Threading.Tasks.Parallel.ForEach(hulls, vh =>
                {
                    if (!vh.IsComplete() && count <= MaxConvexHullFragments)
                    {
                        vh.PerformPlaneSplit();
                    }
                });
            }
            else
            {
                foreach (var vh in hulls)
                {
                    if (!vh.IsComplete() && count <= MaxConvexHullFragments)
                    {
                        vh.PerformPlaneSplit();
                    }
                }
            }

            // A completed hull, or any hull once the cap is passed, becomes a leaf if it has hull
            // data; otherwise its children, when present, go to the next pass and the parent is
            // dropped.
            foreach (var vh in hulls)
            {
                if (vh.IsComplete() || count > MaxConvexHullFragments)
                {
                    if (vh.ConvexHullData.HasValue)
                        _voxelHulls.Add(vh);
                }
                else
                {
                    if (vh.HullA != null) _pendingHulls.Add(vh.HullA);
                    if (vh.HullB != null) _pendingHulls.Add(vh.HullB);
                }
            }
        }

        if (_canceled) return;

        // Initialize merge hulls
        _meshId = 0;
        _hulls.Clear();

        ProgressUpdate("INIT_MERGE", 0f);
        foreach (var vh in _voxelHulls)
        {
            if (_canceled) break;
            if (!vh.ConvexHullData.HasValue) continue;

            _meshId++;
            var result = vh.ConvexHullData.Value;
            // The inflated bounds decide in ComputeMergeCost whether a pair is costed with an
            // exact hull or a cheap box estimate.
            var hull = new BoundsAABB(result.Vertices).Inflate(0.1f);
            var mh = new MergeHull
            {
                MeshId = _meshId,
                Vertices = result.Vertices,
                Triangles = result.Triangles,
                Volume = ComputeConvexHullVolume(result.Vertices, result.Triangles),
                Center = result.Center,
                BoundsMin = hull.Min,
                BoundsMax = hull.Max,
            };
            _hulls[mh.MeshId] = mh;
        }
        ProgressUpdate("INIT_MERGE", 100f);
        _voxelHulls.Clear();

        // Merging runs only when leaves outnumber MaxConvexHulls; otherwise the leaves are
        // finalized unchanged.
        if (_hulls.Count > _params.MaxConvexHulls && !_canceled)
        {
            // Compute initial merge costs
            ProgressUpdate("COST_MATRIX", 0f);
            var hullList = _hulls.Values.ToArray();
            // j stays below i, so each unordered pair is costed exactly once.
            for (int i = 1; i < hullList.Length && !_canceled; i++)
            {
                for (int j = 0; j < i && !_canceled; j++)
                {
                    ComputeMergeCost(hullList[i], hullList[j]);
                }
            }
            ProgressUpdate("COST_MATRIX", 100f);

            // Merge until we have the right number
            if (!_canceled)
            {
                uint startCount = (uint)_hulls.Count;
                // Positive because this branch requires more hulls than the limit: 30 leaves with
                // a limit of 10 gives 20 merges, and after 5 merges progress reads 25 percent.
                uint deltaCount = startCount - _params.MaxConvexHulls;

                while (_hulls.Count > _params.MaxConvexHulls && _hullPairQueue.Count > 0 && !_canceled)
                {
                    uint currentMergeCount = startCount - (uint)_hulls.Count;
                    float mergePercent = deltaCount > 0
                        ? currentMergeCount * 100f / deltaCount
                        : 100f;
                    ProgressUpdate("MERGING", mergePercent);

                    _hullPairQueue.TryDequeue(out var pair, out var _);
                    if (pair == null) break;

                    // Check if hulls still exist
                    if (!_hulls.TryGetValue(pair.HullA, out var sm1) ||
                        !_hulls.TryGetValue(pair.HullB, out var sm2))
                        continue;

                    // Merge
                    var combinedHull = ComputeCombinedConvexHull(sm1, sm2);
                    _hulls.Remove(pair.HullA);
                    _hulls.Remove(pair.HullB);
                    // A fresh id means stale pairs naming either parent can never match the
                    // combined hull.
                    _meshId++;
                    combinedHull.MeshId = _meshId;

                    // Compute costs with other hulls
                    foreach (var kvp in _hulls)
                    {
                        if (_canceled) break;
                        ComputeMergeCost(combinedHull, kvp.Value);
                    }

                    _hulls[combinedHull.MeshId] = combinedHull;
                }

                // Final results
                FinalizeResults();
                return;
            }
        }
        else
        {
            // If we have fewer hulls than needed, return directly
            FinalizeResults();
        }
    }

    /// <summary>
    /// Turns each remaining merge hull into a ConvexHullResult in input coordinates, numbering
    /// results from 0 in dictionary enumeration order.
    /// </summary>
    private void FinalizeResults()
    {
        ProgressUpdate("FINALIZING", 0f);
        _meshId = 0;

        foreach (var kvp in _hulls)
        {
            if (_canceled) break;

            var combinedHull = kvp.Value;
            var verts = combinedHull.Vertices;
            var tris = combinedHull.Triangles;

            // Runs when the hull exceeds the vertex limit or shrink-wrap is on; with shrink-wrap
            // off it only rebuilds the hull under the limit.
            if (verts.Length > _params.MaxNumVerticesPerConvexHull || _params.ShrinkWrap)
            {
                ShrinkWrap(ref verts, ref tris, _aabbTree,
                    _params.MaxNumVerticesPerConvexHull, _voxelScale, _params.ShrinkWrap);
            }

            // Scale vertices back to original size
            var scaledVerts = new Vector3[verts.Length];
            // Undoes the CopyInputMesh normalization, so volume, bounds and centroid below are in
            // input units.
            for (int i = 0; i < verts.Length; i++)
            {
                scaledVerts[i] = verts[i] * _scale + _center;
            }

            float volume = ComputeConvexHullVolume(scaledVerts, tris);
            var bounds = new BoundsAABB(scaledVerts);
            MathHelpers.ComputeCentroid(scaledVerts, tris, out var center);

            _convexHulls.Add(new ConvexHullResult
            {
                Vertices = scaledVerts,
                Triangles = tris,
                Volume = volume,
                Center = center,
                MeshId = _meshId++,
                BoundsMin = bounds.Min,
                BoundsMax = bounds.Max,
            });
        }

        _hulls.Clear();
        ProgressUpdate("FINALIZING", 100f);
    }

    /// <summary>
    /// Sums the signed volumes of tetrahedra from the vertex centroid to each face and takes the
    /// absolute value, so the winding direction does not matter; with no triangles the result is 0.
    /// </summary>
    private float ComputeConvexHullVolume(Vector3[] verts, Triangle[] tris)
    {
        if (verts.Length == 0) return 0f;

        // Compute centroid
        var centroid = Vector3.Zero;
        for (int i = 0; i < verts.Length; i++) centroid += verts[i];
        centroid /= verts.Length;

        // Compute volume using signed tetrahedron
        float volume = 0f;
        for (int t = 0; t < tris.Length; t++)
        {
            var a = verts[tris[t].I0] - centroid;
            var b = verts[tris[t].I1] - centroid;
            var c = verts[tris[t].I2] - centroid;
            volume += Vector3.Dot(a, Vector3.Cross(b, c));
        }

        return MathF.Abs(volume / 6f);
    }

    /// <summary>
    /// Example: separate volumes 0.2 + 0.3, combined 0.6, reference 2 gives |0.5 - 0.6| / 2 = 0.05.
    /// A non-positive reference yields 0, making every merge free.
    /// </summary>
    private float ComputeConcavity(float volumeSeparate, float volumeCombined, float volumeMesh)
    {
        if (volumeMesh <= 0) return 0f;
        return MathF.Abs(volumeSeparate - volumeCombined) / volumeMesh;
    }

    /// <summary>
    /// If the inflated boxes do not overlap, the union box volume stands in for the combined hull
    /// volume and no hull is built; otherwise the exact combined hull is computed. Either way the
    /// pair is queued with its cost, and lower costs merge first.
    /// </summary>
    private void ComputeMergeCost(MergeHull chA, MergeHull chB)
    {
        var boundsA = new BoundsAABB(chA.BoundsMin, chA.BoundsMax);
        var boundsB = new BoundsAABB(chB.BoundsMin, chB.BoundsMax);

        if (!boundsA.Intersects(boundsB))
        {
            var boundsU = boundsA.Union(boundsB);
            float concavity = ComputeConcavity(chA.Volume + chB.Volume, boundsU.Volume(), _overallHullVolume);
            _hullPairQueue.Enqueue(new HullPair(chA.MeshId, chB.MeshId), concavity);
            return;
        }

        var combinedHull = ComputeCombinedConvexHull(chA, chB);
        float volume = ComputeConvexHullVolume(combinedHull.Vertices, combinedHull.Triangles);
        float c = ComputeConcavity(chA.Volume + chB.Volume, volume, _overallHullVolume);
        _hullPairQueue.Enqueue(new HullPair(chA.MeshId, chB.MeshId), c);
    }

    /// <summary>
    /// Builds the hull of both vertex sets with the vertex limit set to their total count. If no
    /// faces result, the raw points are kept with no triangles and volume 0. MeshId is left unset
    /// for the caller to assign.
    /// </summary>
    private MergeHull ComputeCombinedConvexHull(MergeHull sm1, MergeHull sm2)
    {
        // Combine the points from both hulls
        var combinedPoints = new Vector3[sm1.Vertices.Length + sm2.Vertices.Length];
        sm1.Vertices.CopyTo(combinedPoints, 0);
        sm2.Vertices.CopyTo(combinedPoints, sm1.Vertices.Length);

        // Compute convex hull of combined points
        var hull = new ConvexHull(combinedPoints, 0.0001f, combinedPoints.Length);

        Vector3[] verts;
        Triangle[] tris;

        var faces = hull.Faces.ToList();
        if (faces.Count > 0)
        {
            verts = hull.Points.ToArray();
            var triList = new List<Triangle>();
            foreach (var face in faces)
            {
                triList.Add(new Triangle(face.Index[0], face.Index[1], face.Index[2]));
            }

            tris = triList.ToArray();
        }
        else
        {
            verts = combinedPoints;
            tris = [];
        }

        float volume = ComputeConvexHullVolume(verts, tris);
        MathHelpers.ComputeCentroid(verts, tris, out var center);
        var bounds = new BoundsAABB(verts).Inflate(0.1f);

        return new MergeHull
        {
            Vertices = verts,
            Triangles = tris,
            Volume = volume,
            Center = center,
            BoundsMin = bounds.Min,
            BoundsMax = bounds.Max,
        };
    }

    /// <summary>
    /// With doShrinkWrap, each vertex snaps to the nearest mesh point within distanceThreshold; the
    /// hull is then rebuilt capped at maxVerts. If the rebuild yields no faces, both arrays stay as
    /// passed in, discarding the snapped positions.
    /// </summary>
    private static void ShrinkWrap(
        ref Vector3[] vertices,
        ref Triangle[] triangles,
        AABBTree aabbTree,
        uint maxVerts,
        float distanceThreshold,
        bool doShrinkWrap)
    {
        var shrunkVertices = new Vector3[vertices.Length];

        for (int i = 0; i < vertices.Length; i++)
        {
            var p = vertices[i];

            if (doShrinkWrap)
            {
                if (aabbTree.GetClosestPointWithinDistance(p, distanceThreshold, out var closest))
                    p = closest;
            }

            shrunkVertices[i] = p;
        }

        // Recompute convex hull
        var hull = new ConvexHull(shrunkVertices, 0.0001f, (int)maxVerts);
        var faces = hull.Faces.ToList();

        if (faces.Count > 0)
        {
            vertices = hull.Points.ToArray();
            var triList = new List<Triangle>();
            foreach (var face in faces)
            {
                triList.Add(new Triangle(face.Index[0], face.Index[1], face.Index[2]));
            }

            triangles = triList.ToArray();
        }
    }

    /// <summary>
    /// Reports the same value as overall and stage progress and the same name for both labels.
    /// </summary>
    private void ProgressUpdate(string stage, float stageProgress)
    {
        _params.Callback?.Update(stageProgress, stageProgress, stage, stage);
    }

    /// <summary>
    /// Working form of a hull during merging, in normalized coordinates; the bounds are inflated
    /// and serve only the overlap test.
    /// </summary>
    private sealed class MergeHull
    {
        public uint MeshId;
        public Vector3[] Vertices = [];
        public Triangle[] Triangles = [];
        public float Volume;
        public Vector3 Center;
        public Vector3 BoundsMin;
        public Vector3 BoundsMax;
    }

    /// <summary>
    /// Holds ids rather than references, so a pair whose hull was removed from _hulls is detected
    /// as stale by lookup.
    /// </summary>
    private sealed class HullPair(uint hullA, uint hullB)
    {
        public uint HullA = hullA;
        public uint HullB = hullB;
    }
}
