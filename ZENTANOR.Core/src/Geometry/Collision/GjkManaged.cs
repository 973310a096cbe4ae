/*
 * Decides whether the convex collision hulls of two meshes touch by measuring the distance between
 * hull pairs with a GJK search over the Minkowski difference of their vertex sets. Hull pairs are
 * first filtered on bounding boxes, either pair by pair or, when a mesh has 24 or more hulls, by
 * walking two cached box trees together. Each remaining pair goes to a scalar or a 256-bit SIMD
 * distance loop that repeats support lookup, simplex growth and reduction by S1D, S2D or S3D.
 * Near-touching exits are refined in double precision, and a distance at or below
 * CollisionDistanceEpsilon counts as a hit. The only shared state is the per-mesh tree cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>
/// Tweaked GJK implementation from Box2D adopted to support 3D meshes instead of
/// 2D geometry.
/// </summary>
public static partial class GjkManaged
{
    // Per-mesh cache of a bounding volume tree over the local AABBs of the mesh's collision hulls.
    // It is used when a mesh has many hull components, so that component pairs whose boxes cannot
    // touch are skipped a whole subtree at a time.
    private static readonly ConditionalWeakTable<PolyMesh, HullIndexCache> HullIndices = new();

    /// <summary>
    /// Mutable holder kept per mesh in the weak table, so a rebuilt tree can replace a stale one
    /// without removing and re-adding the table entry; the table keeps it only while the mesh
    /// itself is reachable.
    /// </summary>
    private sealed class HullIndexCache
    {
        /// <summary>
        /// Volatile so a tree written by one thread is seen fully constructed by another; readers
        /// take one snapshot of the field and work only with that.
        /// </summary>
        internal volatile HullIndex? Value;
    }

    // One node of the tree, stored flat. Leaf nodes have Hull >= 0 and Count == 1; internal nodes
    // have Hull == -1 and Count == (number of hulls under them).
    private readonly record struct HullNode(BoundingBox Box, int Left, int Right, int Hull, int Count);

    /// <summary>
    /// Flat tree over one mesh's hull boxes, plus a copy of the boxes it was built from so Matches
    /// can tell when the hulls have changed.
    /// </summary>
    private sealed class HullIndex
    {
        /// <summary>
        /// Local boxes in hull order; a leaf's Hull value indexes both this array and the mesh's
        /// CollisionConvexHull list.
        /// </summary>
        internal readonly BoundingBox[] Boxes;
        /// <summary>
        /// Nodes are stored in pre-order: the root is at index 0, an internal node's left child
        /// comes right after it, and its right child follows the whole left subtree.
        /// </summary>
        internal readonly HullNode[] Nodes;

        internal HullIndex(List<Mesh> hulls)
        {
            Boxes = hulls.Select(h => h.LocalBoundingBox).ToArray();
            // Identity permutation of hull indices; Build sorts subranges of it in place, and
            // leaves take their hull index from it.
            var order = Enumerable.Range(0, hulls.Count).ToArray();
            // A tree whose internal nodes all have two children has exactly 2n-1 nodes for n
            // leaves, e.g. 24 hulls give 47 nodes. Callers reach this only after checking that the
            // mesh has hulls, since zero hulls would give a capacity of -1.
            var nodes = new List<HullNode>(hulls.Count * 2 - 1);
            Build(0, order.Length, order, nodes);
            Nodes = nodes.ToArray();
        }

        // The cached tree is reused only while the hull boxes are unchanged.
        internal bool Matches(List<Mesh> hulls)
        {
            // A different hull count can never match, whatever the boxes are.
            if (Boxes.Length != hulls.Count)
                return false;
            for (int i = 0; i < Boxes.Length; i++)
            {
                BoundingBox box = hulls[i].LocalBoundingBox;
                // Exact component comparison, so any change to a hull box, even a rounding-level
                // one, forces a rebuild.
                if (box.Minimum != Boxes[i].Minimum || box.Maximum != Boxes[i].Maximum)
                    return false;
            }
            return true;
        }

        internal static HullIndex Get(PolyMesh mesh)
        {
            // GetValue creates the holder once per mesh and then returns the same one; the static
            // lambda captures nothing, so no closure is allocated per call.
            HullIndexCache cache = HullIndices.GetValue(mesh, static _ => new HullIndexCache());
            // Read the volatile field once so the Matches check and the returned tree are the same
            // object.
            HullIndex? cached = cache.Value;
            // The stored tree is revalidated on every call, which costs one pass over the hull
            // boxes but catches hulls edited after the tree was built.
            if (cached is not null && cached.Matches(mesh.CollisionConvexHull))
                return cached;

            // Two threads can both build on a miss. They produce identical trees, so there is
            // nothing to lock.
            var built = new HullIndex(mesh.CollisionConvexHull);
            // The last writer wins; a reader that already took the older tree keeps using it for
            // the rest of its walk.
            cache.Value = built;
            return built;
        }

        // Sorts the hulls by their centre along the longest axis of the node box and splits them
        // into two halves by count.
        private int Build(int start, int count, int[] order, List<HullNode> nodes)
        {
            // The node box is the union of every hull box in order[start .. start+count).
            BoundingBox box = Boxes[order[start]];
            for (int i = start + 1; i < start + count; i++)
                box = BoundingBox.Merge(box, Boxes[order[i]]);

            int slot = nodes.Count;
            // A one-hull range becomes a leaf holding the original hull index; internal nodes
            // store -1 here.
            nodes.Add(new HullNode(box, -1, -1, count == 1 ? order[start] : -1, count));
            if (count == 1)
                return slot;

            // Split along the longest axis of the node box, preferring X over Y over Z on ties;
            // e.g. extent (4, 4, 1) gives axis 0 and (1, 3, 3) gives axis 1.
            Vector3 extent = box.Maximum - box.Minimum;
            int axis = extent.X >= extent.Y && extent.X >= extent.Z ? 0 : extent.Y >= extent.Z ? 1 : 2;
            // Sorts only this node's subrange of order. The key is min+max, which is twice the box
            // centre and orders hulls the same way without a division.
            Array.Sort(order, start, count, Comparer<int>.Create(
                (a, b) => HullCentre(a).CompareTo(HullCentre(b))));

            // Local function that reads the captured axis, which is already set before Sort calls
            // it.
            float HullCentre(int i)
            {
                BoundingBox b = Boxes[i];
                return axis switch
                {
                    0 => b.Minimum.X + b.Maximum.X,
                    1 => b.Minimum.Y + b.Maximum.Y,
                    _ => b.Minimum.Z + b.Maximum.Z
                };
            }

            // Halves by count, not by position, so the tree stays balanced: a range of 5 hulls
            // gives 2 to the left and 3 to the right, and 24 hulls give leaves at most 5 levels
            // down.
            int left = Build(start, count / 2, order, nodes);
            int right = Build(start + count / 2, count - count / 2, order, nodes);
            // Rewrite the reserved node now that both child slots are known; the box and count do
            // not change.
            nodes[slot] = new HullNode(box, left, right, -1, count);
            return slot;
        }
    }

    // Margin added to transformed internal node boxes to cover rounding: 1e-6 times the largest
    // coordinate the root box can reach under m, plus 1e-6.
    private static float IndexRoundoff(BoundingBox root, in Matrix4x4 m)
    {
        // Largest absolute coordinate on each axis over the root box corners, which bounds every
        // node box in the tree.
        Vector3 absMax = Vector3.Max(
            Vector3.Abs(root.Minimum),
            Vector3.Abs(root.Maximum));

        // Row i of the 3x3 part is where local axis i goes, so each row's absolute sum times
        // absMax bounds the size of the transformed coordinates, and the translation and a
        // constant 1 are added before scaling by 1e-6. Example: an identity transform and a root
        // box (-2,-3,-1)..(5,1,4) give absMax (5,3,4), a sum of 5+3+4+0+1 = 13 and a margin of
        // 1.3e-5.
        return (float)(((Math.Abs((double)m.M11) + Math.Abs((double)m.M12) + Math.Abs((double)m.M13)) * absMax.X +
                (Math.Abs((double)m.M21) + Math.Abs((double)m.M22) + Math.Abs((double)m.M23)) * absMax.Y +
                (Math.Abs((double)m.M31) + Math.Abs((double)m.M32) + Math.Abs((double)m.M33)) * absMax.Z +
                Math.Abs((double)m.M41) + Math.Abs((double)m.M42) + Math.Abs((double)m.M43) +
                1.0) * 1e-6);
    }

    // The world AABB a node is filtered on: the caller's world box for a leaf when one is given,
    // otherwise the transformed local box, widened by the margin for internal nodes.
    private static BoundingBox IndexWorldBox(HullNode node, in Matrix4x4 transform, ReadOnlySpan<BoundingBox> leaves, float margin)
    {
        // Caller-supplied world boxes are only used for leaves and only when the span is
        // non-empty; they are indexed by hull index, not by node slot.
        if (node.Hull >= 0 && !leaves.IsEmpty)
            return leaves[node.Hull];

        // Internal nodes, and leaves without caller boxes, use the local node box transformed into
        // world space.
        BoundingBox box = BoundingBox.TransformAABB(node.Box, transform);

        // Only internal nodes are widened; leaves use their box as it is.
        if (node.Hull < 0)
        {
            box.Minimum -= new Vector3(margin);
            box.Maximum += new Vector3(margin);
        }
        return box;
    }

    // One entry of the pending node pairs stack in [CheckIndexed].
    private readonly record struct HullPair(int A, int B);

    // Walks both hull trees together with a fixed 64-entry stack of node pairs.
    private static bool CheckIndexed(
        PolyMesh a, in Matrix4x4 transformA, ReadOnlySpan<BoundingBox> boxesA,
        PolyMesh b, in Matrix4x4 transformB, ReadOnlySpan<BoundingBox> boxesB)
    {
        // Fetching the trees builds or revalidates them first, so a walk always uses trees that
        // match the current hull boxes.
        HullIndex indexA = HullIndex.Get(a);
        HullIndex indexB = HullIndex.Get(b);

        // The margins track the actual rounding of the transform by each root box, not by the mesh half-extents.
        float marginA = IndexRoundoff(indexA.Nodes[0].Box, transformA);
        float marginB = IndexRoundoff(indexB.Nodes[0].Box, transformB);

        // The walk starts from the root pair (0, 0) and takes pending pairs from the top of this
        // fixed stack, last in first out.
        Span<HullPair> stack = stackalloc HullPair[64];
        int depth = 1;
        stack[0] = new HullPair(0, 0);
        // Read once per call; the SIMD distance path is only tried when 256-bit vectors are
        // hardware accelerated.
        bool simd = Vector256.IsHardwareAccelerated;

        while (depth > 0)
        {
            HullPair pair = stack[--depth];
            HullNode nodeA = indexA.Nodes[pair.A];
            HullNode nodeB = indexB.Nodes[pair.B];

            // If the two boxes are disjoint, no hull pair under these two nodes can touch, so both
            // subtrees are dropped at once.
            if (!BoundingBox.BoxIntersectsBox(
                    IndexWorldBox(nodeA, in transformA, boxesA, marginA),
                    IndexWorldBox(nodeB, in transformB, boxesB, marginB)))
                continue;

            bool leafA = nodeA.Hull >= 0;
            bool leafB = nodeB.Hull >= 0;

            // Descend the node with more hulls under it. When both are leaves, the component pair
            // is tested.
            if (!leafA && (leafB || nodeA.Count >= nodeB.Count))
            {
                // Right is pushed before Left so the left child pair is popped and tested next.
                stack[depth++] = new HullPair(nodeA.Right, pair.B);
                stack[depth++] = new HullPair(nodeA.Left, pair.B);
                continue;
            }
            // Reaching here means A is a leaf, or A is internal with fewer hulls than an internal
            // B, so B is split.
            if (!leafB)
            {
                stack[depth++] = new HullPair(pair.A, nodeB.Right);
                stack[depth++] = new HullPair(pair.A, nodeB.Left);
                continue;
            }

            // Both nodes are leaves, so their Hull values select the actual component meshes.
            Mesh meshA = a.CollisionConvexHull[nodeA.Hull];
            Mesh meshB = b.CollisionConvexHull[nodeB.Hull];
            // A hull with no vertices has no support point and cannot collide; GJK also reads
            // vertex 0 unconditionally.
            if (meshA.Vertices.Count == 0 || meshB.Vertices.Count == 0)
                continue;

            // These spans view the lists' backing storage without copying, so the lists must not
            // be resized while the spans are in use.
            Span<Vector3> coordsA = CollectionsMarshal.AsSpan(meshA.Vertices);
            Span<Vector3> coordsB = CollectionsMarshal.AsSpan(meshB.Vertices);

            // soaB is only requested when soaA exists, so the SIMD path runs only when both hulls
            // supply SOA data, and otherwise the scalar check runs.
            Mesh.SoaVertexData? soaA = simd ? meshA.GetSoaVertices(8) : null;
            Mesh.SoaVertexData? soaB = soaA != null ? meshB.GetSoaVertices(8) : null;

            if (soaA != null && soaB != null)
            {
                // The same threshold test that CheckCollision applies, using the vectorized
                // support search instead.
                if (ComputeMinimumDistanceSimd(soaA, coordsA, in transformA, soaB, coordsB, in transformB) <= CollisionDistanceEpsilon)
                    return true;
            }
            else if (CheckCollision(coordsA, in transformA, coordsB, in transformB))
            {
                return true;
            }
        }

        // Every overlapping box pair was tested and none came within CollisionDistanceEpsilon.
        return false;
    }

    /// <summary>
    /// Caps the GJK loops; if a loop runs out of iterations it returns the length of the current
    /// closest point as its estimate.
    /// </summary>
    private const int MaxIterations = 25;

    const float EpsilonRelMult = 10000;
    const float EpsilonAbsMult = 100;
    /// <summary>
    /// Single-precision machine epsilon, 2^-23.
    /// </summary>
    const float MachineEpsilon = 1.1920929E-07f;
    const float CollisionDistanceEpsilon = 0.01f; // distances at or below this count as a collision
    /// <summary>
    /// About 1.19e-3; used both as a relative stopping tolerance and, squared, as the floor on
    /// |V|^2.
    /// </summary>
    static readonly float EpsilonRel = MachineEpsilon * EpsilonRelMult;
    /// <summary>
    /// About 1.19e-5; squared, it scales the largest simplex vertex to decide when V is too small
    /// to trust.
    /// </summary>
    static readonly float EpsilonAbs = MachineEpsilon * EpsilonAbsMult;

    #region ProjectOn

    /// <summary>
    /// Squared length, used so most tests avoid a square root.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Norm2(Vector3 a) { return Vector3.Dot(a, a); }

    /// <summary>
    /// Closest point to the origin on the infinite line through p and q: p minus t scaled by s =
    /// p·t / t·t. Example: p=(1,1,0), q=(-1,1,0) gives t=(2,0,0), s=0.5 and the point (0,1,0).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector3 ProjectOnLine(Vector3 p, Vector3 q)
    {
        var t = p - q;
        var s = Vector3.Dot(p, t) / Vector3.Dot(t, t);
        return p - t * s;
    }

    /// <summary>
    /// Projection of the origin onto the plane through p, q and r: the normal n scaled by
    /// (n·p)/(n·n). It is independent of the winding, since flipping n cancels out.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector3 ProjectOnPlane(Vector3 p, Vector3 q, Vector3 r)
    {
        var e1 = p - q;
        var e2 = p - r;
        var n = Vector3.Cross(e1, e2);
        var s = Vector3.Dot(n, p) / Vector3.Dot(n, n);
        return n * s;
    }

    #endregion

    #region halfSpaceFunction

    /// <summary>
    /// True when p·(p-q) &gt; 0, i.e. the origin lies on q's side of the plane through p
    /// perpendicular to p-q. Example: p=(2,0,0), q=(1,0,0) gives 4-2 = 2 &gt; 0, so it is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool Hff1(Vector3 p, Vector3 q)
    {
        return Vector3.Dot(p, p) - Vector3.Dot(p, q) > 0;
    }

    /// <summary>
    /// s lies in the triangle's plane, perpendicular to edge p-q, and points away from r because
    /// s·(r-p) = (e1·e2)² - |e1|²|e2|² ≤ 0. The result is true when the origin is outside the
    /// triangle across edge p-q.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool Hff2(Vector3 p, Vector3 q, Vector3 r)
    {
        var e1 = q - p;
        var e2 = r - p;
        var n = Vector3.Cross(e1, e2);
        var s = Vector3.Cross(e1, n);
        return Vector3.Dot(p, s) < 0;
    }

    /// <summary>
    /// n is the normal of triangle p, q, r under this winding; the result is true when the origin
    /// is on the side n points to or on the plane itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool Hff3(Vector3 p, Vector3 q, Vector3 r)
    {
        var e1 = q - p;
        var e2 = r - p;
        var n = Vector3.Cross(e1, e2);
        return Vector3.Dot(p, n) <= 0;
    }

    #endregion

    /// <summary>
    /// Scalar triple product p·(q×r), i.e. six times the signed volume of the tetrahedron spanned
    /// by the three vectors; its sign gives the orientation.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Determinant(Vector3 p, Vector3 q, Vector3 r)
    {
        return p.X * (q.Y * r.Z - r.Y * q.Z)
             - p.Y * (q.X * r.Z - r.X * q.Z)
             + p.Z * (q.X * r.Y - r.X * q.Y);
    }

    // ----- simplex vertex and support index accessors -----

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector3 GetVert(ref GjkSimplex s, int i)
    {
        // Index 3, and any other index outside 0-2, reaches slot V3.
        switch (i) { case 0: return s.V0; case 1: return s.V1; case 2: return s.V2; default: return s.V3; }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void SetVert(ref GjkSimplex s, int i, Vector3 v)
    {
        switch (i)
        {
            case 0: s.V0 = v; break;
            case 1: s.V1 = v; break;
            case 2: s.V2 = v; break;
            default: s.V3 = v; break;
        }
    }

    /// <summary>
    /// A simplex vertex is identified by the pair (vertex index in A, vertex index in B) whose
    /// difference produced it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static (int A, int B) GetIdx(ref GjkSimplex s, int i)
    {
        switch (i)
        {
            case 0: return (s.V0IdxA, s.V0IdxB);
            case 1: return (s.V1IdxA, s.V1IdxB);
            case 2: return (s.V2IdxA, s.V2IdxB);
            default: return (s.V3IdxA, s.V3IdxB);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void SetIdx(ref GjkSimplex s, int i, int a, int b)
    {
        switch (i)
        {
            case 0: s.V0IdxA = a; s.V0IdxB = b; break;
            case 1: s.V1IdxA = a; s.V1IdxB = b; break;
            case 2: s.V2IdxA = a; s.V2IdxB = b; break;
            default: s.V3IdxA = a; s.V3IdxB = b; break;
        }
    }

    // Returns the point of the current simplex closest to the origin, as doubles, together
    // with the direction handed to the support functions. For an edge or a face the origin is
    // projected in double precision; otherwise v is used as it is.
    private static bool TryPreciseV(ref GjkSimplex s, Vector3 v,
        out double vx, out double vy, out double vz, out Vector3 direction)
    {
        vx = v.X; vy = v.Y; vz = v.Z;
        // Only edges and triangles are recomputed; a single point or a full tetrahedron keeps the
        // float v.
        if (s.Count == 2 || s.Count == 3)
        {
            double x0 = s.V0.X, y0 = s.V0.Y, z0 = s.V0.Z;
            double ex = s.V1.X - x0, ey = s.V1.Y - y0, ez = s.V1.Z - z0;
            if (s.Count == 2)
            {
                double len2 = ex * ex + ey * ey + ez * ez;
                // A zero-length edge keeps the float v rather than dividing by zero.
                if (len2 > 0)
                {
                    // Parameter of the closest point on the line V0 + t·e. Example: V0=(1,1,0),
                    // V1=(-1,1,0) give e=(-2,0,0), len2=4, t=0.5 and the point (0,1,0).
                    double t = -(x0 * ex + y0 * ey + z0 * ez) / len2;
                    vx = x0 + ex * t; vy = y0 + ey * t; vz = z0 + ez * t;
                }
            }
            else
            {
                double fx = s.V2.X - x0, fy = s.V2.Y - y0, fz = s.V2.Z - z0;
                // normal = e01 x e02
                double nx = ey * fz - ez * fy;
                double ny = ez * fx - ex * fz;
                double nz = ex * fy - ey * fx;
                double nlen2 = nx * nx + ny * ny + nz * nz;
                if (nlen2 > 0)
                {
                    // The origin's projection onto the face plane is n·(n·V0)/|n|², so only the
                    // plane of the three vertices is needed. A degenerate triangle (nlen2 = 0)
                    // keeps the float v.
                    double t = (nx * x0 + ny * y0 + nz * z0) / nlen2;
                    vx = nx * t; vy = ny * t; vz = nz * t;
                }
            }
        }
        // The support searches take a float direction, so the double result is narrowed here.
        direction = new Vector3((float)vx, (float)vy, (float)vz);
        // False if v is exactly zero or so small that it rounds to zero in float; every caller
        // then reports a distance of 0.
        return (vx != 0 || vy != 0 || vz != 0) && direction != Vector3.Zero;
    }

    // Lower bound of the separation along the precise direction, computed in doubles. Anything
    // not above CollisionDistanceEpsilon is reported as 0.
    private static float ExitLowerBound(double vx, double vy, double vz, Vector3 supportA, Vector3 supportB)
    {
        // lowerBound holds |v|².
        var lowerBound = vx * vx + vy * vy + vz * vz;
        // supportA was found along -v and supportB along +v, so this is the smallest v·(a-b) over
        // all pairs; divided by |v| it is the separation along the unit direction v. Example:
        // v=(0,0,2), supportA.z=3, supportB.z=1 give most=4, |v|=2 and w=2.
        var most = vx * (supportA.X - supportB.X) + vy * (supportA.Y - supportB.Y) + vz * (supportA.Z - supportB.Z);
        if (lowerBound > 0 && most > 0)
        {
            var w = most / Math.Sqrt(lowerBound);
            // Separations at or below the collision threshold, and negative or undefined ones, all
            // come back as 0.
            if (w > CollisionDistanceEpsilon)
                return (float)w;
        }
        return 0;
    }

    /// <summary>
    /// A repeated index pair means the new support point is already in the simplex, so adding it
    /// again could not bring V any closer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool ContainsSupport(ref GjkSimplex s, int idxA, int idxB)
    {
        for (int i = 0; i < s.Count; i++)
        {
            var idx = GetIdx(ref s, i);
            if (idx.A == idxA && idx.B == idxB)
                return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void CopyVert(ref GjkSimplex s, int dst, int src)
    {
        SetVert(ref s, dst, GetVert(ref s, src));
        var idx = GetIdx(ref s, src);
        SetIdx(ref s, dst, idx.A, idx.B);
    }

    // ----- subalgorithm cases -----

    private static Vector3 S1D(ref GjkSimplex s)
    {
        // V0 is the older point and V1 the newest. The projection is only kept when Hff1 puts the
        // origin on the older point's side of the newest one.
        var p2 = s.V1;
        var p1 = s.V0;
        if (Hff1(p2, p1))
        {
            return ProjectOnLine(p2, p1);
        }
        else
        {
            // Otherwise the origin is past the newest point, which alone becomes the simplex, its
            // support indices moving with it.
            var r = s.V1;
            s.V0 = s.V1;
            s.V0IdxA = s.V1IdxA; s.V0IdxB = s.V1IdxB;
            s.Count = 1;
            return r;
        }
    }

    private static Vector3 S2D(ref GjkSimplex s)
    {
        // p3 is the newest vertex. Each branch keeps the triangle, one edge through p3, or p3
        // alone, and returns the closest point on what is kept.
        var p3 = s.V2;
        var p2 = s.V1;
        var p1 = s.V0;
        // h12 and h13 test the origin against the planes through p3 perpendicular to its two
        // edges.
        var h12 = Hff1(p3, p2);
        var h13 = Hff1(p3, p1);
        if (h12)
        {
            if (!Hff2(p3, p2, p1))
            {
                if (h13)
                {
                    if (!Hff2(p3, p1, p2))
                    {
                        // The origin is inside both edge slabs of the triangle, so all three
                        // vertices stay and the origin is projected onto the face plane.
                        return ProjectOnPlane(p3, p2, p1);
                    }
                    else
                    {
                        // Reduces to edge p1-p3: V2 is copied into slot 1, so the slots read (p1,
                        // p3).
                        var r = ProjectOnLine(p3, p1);
                        s.V1 = s.V2; s.V1IdxA = s.V2IdxA; s.V1IdxB = s.V2IdxB;
                        s.Count = 2;
                        return r;
                    }
                }
                else
                {
                    return ProjectOnPlane(p3, p2, p1);
                }
            }
            else
            {
                // Reduces to edge p3-p2: p3 replaces slot 0, so the slots read (p3, p2).
                var r = ProjectOnLine(p3, p2);
                s.V0 = s.V2; s.V0IdxA = s.V2IdxA; s.V0IdxB = s.V2IdxB;
                s.Count = 2;
                return r;
            }
        }
        else
        {
            if (h13)
            {
                if (!Hff2(p3, p1, p2))
                {
                    return ProjectOnPlane(p3, p2, p1);
                }
                else
                {
                    var r = ProjectOnLine(p3, p1);
                    s.V1 = s.V2; s.V1IdxA = s.V2IdxA; s.V1IdxB = s.V2IdxB;
                    s.Count = 2;
                    return r;
                }
            }
            else
            {
                // Neither edge test passes, so only the newest point remains.
                var r = s.V2;
                s.V0 = s.V2; s.V0IdxA = s.V2IdxA; s.V0IdxB = s.V2IdxB;
                s.Count = 1;
                return r;
            }
        }
    }

    private static Vector3 S3D(ref GjkSimplex s)
    {
        // p4 is the newest vertex; every candidate kept below contains it.
        var p4 = s.V3;
        var p3 = s.V2;
        var p2 = s.V1;
        var p1 = s.V0;

        // Save the support indices before the simplex is relabelled.
        var ib4 = GetIdx(ref s, 3);
        var ib3 = GetIdx(ref s, 2);
        var ib2 = GetIdx(ref s, 1);

        var e14 = p2 - p4;
        var e24 = p3 - p4;
        var e34 = p1 - p4;

        // One Hff1 test per edge from p4, counted in hsum; with hsum 0 the origin is past p4 on
        // all three edges and only p4 is kept.
        var h14 = Hff1(p4, p2);
        var h24 = Hff1(p4, p3);
        var h34 = Hff1(p4, p1);
        var hsum = (h14 ? 1 : 0) + (h24 ? 1 : 0) + (h34 ? 1 : 0);
        if (hsum == 0)
        {
            var r = p4;
            s.V0 = p4;
            SetIdx(ref s, 0, ib4.A, ib4.B);
            s.Count = 1;
            return r;
        }

        // Orientation sign of the tetrahedron, used to make the Hff3 face tests independent of the
        // winding.
        var detRhs = Determinant(e14, e34, e24);
        var hff3C = Hff3(p4, p2, p1) ? 1 : 0;
        var hff3B = Hff3(p4, p1, p3) ? 1 : 0;
        var hff3A = Hff3(p4, p3, p2) ? 1 : 0;
        // Each _S value is -1, 0 or 1, and its square is 1 exactly when that face's Hff3 result
        // differs from the orientation flag detRhs <= 0. canSkip counts those faces. Example:
        // detRhs > 0 with Hff3 results C=1, B=1, A=0 gives 1, 1, 0 and canSkip 2.
        var hff3C_S = hff3C - (detRhs <= 0 ? 1 : 0);
        var hff3B_S = hff3B - (detRhs <= 0 ? 1 : 0);
        var hff3A_S = hff3A - (detRhs <= 0 ? 1 : 0);
        var canSkip = hff3C_S * hff3C_S + hff3B_S * hff3B_S + hff3A_S * hff3A_S;

        switch (canSkip)
        {
            // All three faces through p4 give the same answer, so the tetrahedron is kept whole
            // and the zero vector is returned, which every caller reports as a distance of 0.
            case 3:
                s.Count = 4;
                return Vector3.Zero;
            // Exactly one face through p4 agrees with the orientation flag; that face is kept and
            // S2D reduces it further. In the example above, face A (p4, p3, p2) is the one kept.
            case 2:
                s.Count = 3;
                if (hff3C_S == 0)
                {
                    // Face C is p4, p2, p1: V0 and V1 already hold p1 and p2, so only p4 moves
                    // into slot 2.
                    s.V2 = s.V3;
                    s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                }
                else if (hff3B_S == 0)
                {
                    // Face B is p4, p1, p3: p3 moves into slot 1 and p4 into slot 2.
                    s.V1 = p3;
                    s.V1IdxA = ib3.A; s.V1IdxB = ib3.B;
                    s.V2 = s.V3;
                    s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                }
                else
                {
                    // Face A is p4, p3, p2: slots become (p2, p3, p4).
                    s.V0 = p2;
                    s.V0IdxA = ib2.A; s.V0IdxB = ib2.B;
                    s.V1 = p3;
                    s.V1IdxA = ib3.A; s.V1IdxB = ib3.B;
                    s.V2 = s.V3;
                    s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                }
                return S2D(ref s);
            // Exactly one face disagrees. sk is the vertex not on that face, and the edge flags
            // are passed in the same order as their vertices.
            case 1:
                {
                    s.Count = 3;
                    int A, B, C; bool hA, hB, hC;
                    // Picks the face whose _S value is non-zero and names the slots so that, after
                    // the reads below, si and sj lie on that face and sk does not. Each hX flag is
                    // the Hff1 result for the edge from p4 to the vertex read into the matching
                    // argument.
                    if (hff3C_S != 0) { A = 2; B = 1; C = 0; hA = h24; hB = h14; hC = h34; }
                    else if (hff3B_S != 0) { A = 1; B = 0; C = 2; hA = h14; hB = h34; hC = h24; }
                    else { A = 0; B = 2; C = 1; hA = h34; hB = h24; hC = h14; }
                    var sAp = GetVert(ref s, B);
                    var sBp = GetVert(ref s, C);
                    var sCp = GetVert(ref s, A);
                    var iA = GetIdx(ref s, B);
                    var iB = GetIdx(ref s, C);
                    var iC = GetIdx(ref s, A);
                    return S3D_Case1(ref s, p4, ib4, sAp, iA, sBp, iB, sCp, iC, hA, hB, hC, hsum);
                }
            // No face disagrees, so the result comes from the edge tests alone, through hsum.
            case 0:
                {
                    // One edge test passes; its far vertex becomes sAp, and the two faces through
                    // p4 and sAp are tried before the bare edge.
                    if (hsum == 1)
                    {
                        int C, B, A;
                        // C, B and A are slot numbers, arranged so that GetVert(B) below is the
                        // vertex whose Hff1 test passed.
                        if (h14) { C = 2; B = 1; A = 0; }
                        else if (h34) { C = 1; B = 0; A = 2; }
                        else { C = 0; B = 2; A = 1; }
                        var sAp = GetVert(ref s, B);
                        var sBp = GetVert(ref s, A);
                        var sCp = GetVert(ref s, C);
                        var iA = GetIdx(ref s, B);
                        var iB = GetIdx(ref s, A);
                        var iC = GetIdx(ref s, C);
                        if (!Hff2(p4, sAp, sBp))
                        {
                            s.V2 = s.V3;
                            s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                            s.V1 = sAp; SetIdx(ref s, 1, iA.A, iA.B);
                            s.V0 = sBp; SetIdx(ref s, 0, iB.A, iB.B);
                            s.Count = 3;
                            return ProjectOnPlane(p4, sAp, sBp);
                        }
                        else if (!Hff2(p4, sAp, sCp))
                        {
                            s.V2 = s.V3;
                            s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                            s.V1 = sAp; SetIdx(ref s, 1, iA.A, iA.B);
                            s.V0 = sCp; SetIdx(ref s, 0, iC.A, iC.B);
                            s.Count = 3;
                            return ProjectOnPlane(p4, sAp, sCp);
                        }
                        else
                        {
                            s.V1 = s.V3;
                            s.V1IdxA = s.V3IdxA; s.V1IdxB = s.V3IdxB;
                            s.V0 = sAp; SetIdx(ref s, 0, iA.A, iA.B);
                            s.Count = 2;
                            return ProjectOnLine(p4, sAp);
                        }
                    }
                    else if (hsum == 2)
                    {
                        s.Count = 3;
                        int C, B, A;
                        if (!h14) { C = 2; B = 1; A = 0; }
                        else if (!h34) { C = 1; B = 0; A = 2; }
                        else { C = 0; B = 2; A = 1; }
                        var sAp = GetVert(ref s, B);
                        var sBp = GetVert(ref s, A);
                        var sCp = GetVert(ref s, C);
                        var iA = GetIdx(ref s, B);
                        var iB = GetIdx(ref s, A);
                        var iC = GetIdx(ref s, C);
                        if (!Hff2(p4, sBp, sCp))
                        {
                            if (!Hff2(p4, sCp, sBp))
                            {
                                s.V2 = s.V3;
                                s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                                s.V1 = sBp; SetIdx(ref s, 1, iB.A, iB.B);
                                s.V0 = sCp; SetIdx(ref s, 0, iC.A, iC.B);
                                return ProjectOnPlane(p4, sBp, sCp);
                            }
                            else if (!Hff2(p4, sCp, sAp))
                            {
                                s.V2 = s.V3;
                                s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                                s.V1 = sCp; SetIdx(ref s, 1, iC.A, iC.B);
                                s.V0 = sAp; SetIdx(ref s, 0, iA.A, iA.B);
                                return ProjectOnPlane(p4, sCp, sAp);
                            }
                            else
                            {
                                s.V1 = s.V3;
                                s.V1IdxA = s.V3IdxA; s.V1IdxB = s.V3IdxB;
                                s.V0 = sCp; SetIdx(ref s, 0, iC.A, iC.B);
                                s.Count = 2;
                                return ProjectOnLine(p4, sCp);
                            }
                        }
                        else
                        {
                            if (!Hff2(p4, sBp, sAp))
                            {
                                s.V2 = s.V3;
                                s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                                s.V1 = sAp; SetIdx(ref s, 1, iA.A, iA.B);
                                s.V0 = sBp; SetIdx(ref s, 0, iB.A, iB.B);
                                return ProjectOnPlane(p4, sAp, sBp);
                            }
                            else
                            {
                                s.V1 = s.V3;
                                s.V1IdxA = s.V3IdxA; s.V1IdxB = s.V3IdxB;
                                s.V0 = sBp; SetIdx(ref s, 0, iB.A, iB.B);
                                s.Count = 2;
                                return ProjectOnLine(p4, sBp);
                            }
                        }
                    }
                    else
                    {
                        // All three edge tests pass, so the tetrahedron is kept with Count 4 and
                        // the zero vector returned, which callers report as a distance of 0.
                        return Vector3.Zero;
                    }
                }
            default:
                return Vector3.Zero;
        }
    }

    /// <summary>
    /// Handles a tetrahedron in which exactly one face through s1 (the newest vertex) disagrees. sk
    /// is the vertex off that face, and each hff1 flag is the edge test from s1 to its vertex.
    /// Every branch keeps s1 plus one vertex (an edge, slots V0 and V1) or two vertices (a
    /// triangle, slots V0 to V2), copying s1 out of V3, which is never overwritten.
    /// </summary>
    private static Vector3 S3D_Case1(ref GjkSimplex s,
        Vector3 s1, (int A, int B) s1_idx,
        Vector3 si, (int A, int B) si_idx,
        Vector3 sj, (int A, int B) sj_idx,
        Vector3 sk, (int A, int B) sk_idx,
        bool hff1_k, bool hff1_i, bool hff1_j,
        int dotTotal)
    {
        // dotTotal is the number of passing edge tests from s1, between 1 and 3, since S3D has
        // already returned when it is 0.
        if (dotTotal == 1)
        {
            if (hff1_k)
            {
                if (!Hff2(s1, sk, si))
                {
                    s.V2 = s.V3;
                    s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                    s.V1 = si; SetIdx(ref s, 1, si_idx.A, si_idx.B);
                    s.V0 = sk; SetIdx(ref s, 0, sk_idx.A, sk_idx.B);
                    s.Count = 3;
                    return ProjectOnPlane(s1, si, sk);
                }
                else if (!Hff2(s1, sk, sj))
                {
                    s.V2 = s.V3;
                    s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                    s.V1 = sj; SetIdx(ref s, 1, sj_idx.A, sj_idx.B);
                    s.V0 = sk; SetIdx(ref s, 0, sk_idx.A, sk_idx.B);
                    s.Count = 3;
                    return ProjectOnPlane(s1, sj, sk);
                }
                else
                {
                    s.V1 = s.V3;
                    s.V1IdxA = s.V3IdxA; s.V1IdxB = s.V3IdxB;
                    s.V0 = sk; SetIdx(ref s, 0, sk_idx.A, sk_idx.B);
                    s.Count = 2;
                    return ProjectOnLine(s1, sk);
                }
            }
            else if (hff1_i)
            {
                if (!Hff2(s1, si, sk))
                {
                    s.V2 = s.V3;
                    s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                    s.V1 = si; SetIdx(ref s, 1, si_idx.A, si_idx.B);
                    s.V0 = sk; SetIdx(ref s, 0, sk_idx.A, sk_idx.B);
                    s.Count = 3;
                    return ProjectOnPlane(s1, si, sk);
                }
                else
                {
                    s.V1 = s.V3;
                    s.V1IdxA = s.V3IdxA; s.V1IdxB = s.V3IdxB;
                    s.V0 = si; SetIdx(ref s, 0, si_idx.A, si_idx.B);
                    s.Count = 2;
                    return ProjectOnLine(s1, si);
                }
            }
            else
            {
                if (!Hff2(s1, sj, sk))
                {
                    s.V2 = s.V3;
                    s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                    s.V1 = sj; SetIdx(ref s, 1, sj_idx.A, sj_idx.B);
                    s.V0 = sk; SetIdx(ref s, 0, sk_idx.A, sk_idx.B);
                    s.Count = 3;
                    return ProjectOnPlane(s1, sj, sk);
                }
                else
                {
                    s.V1 = s.V3;
                    s.V1IdxA = s.V3IdxA; s.V1IdxB = s.V3IdxB;
                    s.V0 = sj; SetIdx(ref s, 0, sj_idx.A, sj_idx.B);
                    s.Count = 2;
                    return ProjectOnLine(s1, sj);
                }
            }
        }
        else if (dotTotal == 2)
        {
            // Two edge tests pass; the branch taken depends on which of them passes.
            if (hff1_i)
            {
                if (!Hff2(s1, sk, si))
                {
                    if (!Hff2(s1, si, sk))
                    {
                        s.V2 = s.V3;
                        s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                        s.V1 = si; SetIdx(ref s, 1, si_idx.A, si_idx.B);
                        s.V0 = sk; SetIdx(ref s, 0, sk_idx.A, sk_idx.B);
                        s.Count = 3;
                        return ProjectOnPlane(s1, si, sk);
                    }
                    else
                    {
                        s.V1 = s.V3;
                        s.V1IdxA = s.V3IdxA; s.V1IdxB = s.V3IdxB;
                        s.V0 = sk; SetIdx(ref s, 0, sk_idx.A, sk_idx.B);
                        s.Count = 2;
                        return ProjectOnLine(s1, sk);
                    }
                }
                else if (!Hff2(s1, sk, sj))
                {
                    s.V2 = s.V3;
                    s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                    s.V1 = sj; SetIdx(ref s, 1, sj_idx.A, sj_idx.B);
                    s.V0 = sk; SetIdx(ref s, 0, sk_idx.A, sk_idx.B);
                    s.Count = 3;
                    return ProjectOnPlane(s1, sj, sk);
                }
                else
                {
                    s.V1 = s.V3;
                    s.V1IdxA = s.V3IdxA; s.V1IdxB = s.V3IdxB;
                    s.V0 = sk; SetIdx(ref s, 0, sk_idx.A, sk_idx.B);
                    s.Count = 2;
                    return ProjectOnLine(s1, sk);
                }
            }
            else if (hff1_j)
            {
                if (!Hff2(s1, sk, sj))
                {
                    if (!Hff2(s1, sj, sk))
                    {
                        s.V2 = s.V3;
                        s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                        s.V1 = sj; SetIdx(ref s, 1, sj_idx.A, sj_idx.B);
                        s.V0 = sk; SetIdx(ref s, 0, sk_idx.A, sk_idx.B);
                        s.Count = 3;
                        return ProjectOnPlane(s1, sj, sk);
                    }
                    else
                    {
                        s.V1 = s.V3;
                        s.V1IdxA = s.V3IdxA; s.V1IdxB = s.V3IdxB;
                        s.V0 = sj; SetIdx(ref s, 0, sj_idx.A, sj_idx.B);
                        s.Count = 2;
                        return ProjectOnLine(s1, sj);
                    }
                }
                else if (!Hff2(s1, sk, si))
                {
                    s.V2 = s.V3;
                    s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                    s.V1 = sk; SetIdx(ref s, 1, sk_idx.A, sk_idx.B);
                    s.V0 = si; SetIdx(ref s, 0, si_idx.A, si_idx.B);
                    s.Count = 3;
                    return ProjectOnPlane(s1, sk, si);
                }
                else
                {
                    s.V1 = s.V3;
                    s.V1IdxA = s.V3IdxA; s.V1IdxB = s.V3IdxB;
                    s.V0 = sk; SetIdx(ref s, 0, sk_idx.A, sk_idx.B);
                    s.Count = 2;
                    return ProjectOnLine(s1, sk);
                }
            }
        }
        else if (dotTotal == 3)
        {
            // With all three edge tests passing, the four edge-side tests around sk decide whether
            // sk, sj or si is paired with s1, and whether a triangle or a bare edge is kept.
            var hffP = Hff2(s1, si, sk);
            var hffQ = Hff2(s1, sj, sk);
            var hffR = Hff2(s1, sk, si);
            var hffS = Hff2(s1, sk, sj);
            if (hffR && hffS)
            {
                s.V1 = s.V3;
                s.V1IdxA = s.V3IdxA; s.V1IdxB = s.V3IdxB;
                s.V0 = sk; SetIdx(ref s, 0, sk_idx.A, sk_idx.B);
                s.Count = 2;
                return ProjectOnLine(s1, sk);
            }
            else if (hffR)
            {
                if (hffQ)
                {
                    s.V1 = s.V3;
                    s.V1IdxA = s.V3IdxA; s.V1IdxB = s.V3IdxB;
                    s.V0 = sj; SetIdx(ref s, 0, sj_idx.A, sj_idx.B);
                    s.Count = 2;
                    return ProjectOnLine(s1, sj);
                }
                else
                {
                    s.V2 = s.V3;
                    s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                    s.V1 = sj; SetIdx(ref s, 1, sj_idx.A, sj_idx.B);
                    s.V0 = sk; SetIdx(ref s, 0, sk_idx.A, sk_idx.B);
                    s.Count = 3;
                    return ProjectOnPlane(s1, sk, sj);
                }
            }
            else if (hffP)
            {
                s.V1 = s.V3;
                s.V1IdxA = s.V3IdxA; s.V1IdxB = s.V3IdxB;
                s.V0 = si; SetIdx(ref s, 0, si_idx.A, si_idx.B);
                s.Count = 2;
                return ProjectOnLine(s1, si);
            }
            else
            {
                s.V2 = s.V3;
                s.V2IdxA = s.V3IdxA; s.V2IdxB = s.V3IdxB;
                s.V1 = si; SetIdx(ref s, 1, si_idx.A, si_idx.B);
                s.V0 = sk; SetIdx(ref s, 0, sk_idx.A, sk_idx.B);
                s.Count = 3;
                return ProjectOnPlane(s1, sk, si);
            }
        }
        // Only reached for a dotTotal outside 1-3, which S3D never passes.
        return Vector3.Zero;
    }

    /// <summary>
    /// Dispatches on the simplex size. Callers always append a vertex first, so Count is at least 2
    /// here; a single point has nothing to reduce and throws.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector3 Subalgorithm(ref GjkSimplex s)
    {
        switch (s.Count)
        {
            case 4: return S3D(ref s);
            case 3: return S2D(ref s);
            case 2: return S1D(ref s);
            default:
                throw new System.InvalidOperationException("Invalid simplex");
        }
    }

    // ----- support functions -----

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Support(ReadOnlySpan<Vector3> coords, Vector3 currentS, int currentIdx, Vector3 dir)
    {
        // The current point's score is the starting bar, so another vertex wins only if it is
        // strictly further along dir, and on ties the current index is kept.
        float bestCoord = Vector3.Dot(currentS, dir);
        int bestIdx = -1;
        for (int i = 0; i < coords.Length; i++)
        {
            float score = Vector3.Dot(coords[i], dir);
            if (score > bestCoord) { bestCoord = score; bestIdx = i; }
        }
        return bestIdx == -1 ? currentIdx : bestIdx;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int SupportSimd(Mesh.SoaVertexData soa, Vector3 dir, float currentDot, int currentIdx)
    {
        // Each lane follows the vertices whose index equals the lane number modulo 8; dx, dy and
        // dz repeat the direction across all lanes.
        var dx = Vector256.Create(dir.X);
        var dy = Vector256.Create(dir.Y);
        var dz = Vector256.Create(dir.Z);

        var bestDots = Vector256.Create(float.NegativeInfinity);
        var bestIdxs = Vector256<int>.Zero;
        var currentIndices = Vector256.Create(0, 1, 2, 3, 4, 5, 6, 7);
        var step = Vector256.Create(8);

        ref float xRef = ref MemoryMarshal.GetArrayDataReference(soa.X);
        ref float yRef = ref MemoryMarshal.GetArrayDataReference(soa.Y);
        ref float zRef = ref MemoryMarshal.GetArrayDataReference(soa.Z);

        // Each step loads eight floats from each array, so the loop expects X's length to be a
        // multiple of eight with Y and Z at least as long; the SOA data passed to the SIMD path
        // comes from GetSoaVertices(8).
        int len = soa.X.Length;
        for (int i = 0; i < len; i += 8)
        {
            var vx = Vector256.LoadUnsafe(ref xRef, (nuint)i);
            var vy = Vector256.LoadUnsafe(ref yRef, (nuint)i);
            var vz = Vector256.LoadUnsafe(ref zRef, (nuint)i);

            var scores = vx * dx + vy * dy + vz * dz;
            // Strict greater-than keeps the earliest index within a lane when later vertices tie.
            var mask = Vector256.GreaterThan(scores, bestDots);
            
            bestDots = Vector256.ConditionalSelect(mask, scores, bestDots);
            bestIdxs = Vector256.ConditionalSelect(mask.AsInt32(), currentIndices, bestIdxs);
            currentIndices += step;
        }

        float maxDot = float.NegativeInfinity;
        int maxIdx = int.MaxValue;
        // Reduces the eight lanes, breaking score ties towards the smaller index. Example: lanes
        // holding (5, idx 9) and (5, idx 2) give index 2.
        for (int i = 0; i < 8; i++)
        {
            float val = bestDots.GetElement(i);
            int idx = bestIdxs.GetElement(i);
            if (val > maxDot || (val == maxDot && idx < maxIdx))
            {
                maxDot = val;
                maxIdx = idx;
            }
        }

        // The current index survives unless some vertex is strictly better, which matches the
        // scalar Support so that both paths stop on the same vertices.
        return maxDot > currentDot ? maxIdx : currentIdx;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static (int Index, Vector3 Point) SupportTransformedSimd(Mesh.SoaVertexData soa, ReadOnlySpan<Vector3> localCoords, int currentIdx, Vector3 currentWorldPoint, Vector3 worldDir, in Matrix4x4 xform)
    {
        // Vector3.Transform multiplies a row vector by the matrix, so world·d = local·(M d) +
        // translation·d. The translation term is the same for every vertex, so maximizing
        // local·localDir picks the same vertex as the world search; this holds for any linear
        // part, including scale and shear.
        Vector3 localDir = new Vector3(
            xform.M11 * worldDir.X + xform.M12 * worldDir.Y + xform.M13 * worldDir.Z,
            xform.M21 * worldDir.X + xform.M22 * worldDir.Y + xform.M23 * worldDir.Z,
            xform.M31 * worldDir.X + xform.M32 * worldDir.Y + xform.M33 * worldDir.Z
        );

        // Scores the current vertex in the same local frame, so SupportSimd compares like with
        // like.
        float currentDot = Vector3.Dot(localCoords[currentIdx], localDir);
        int bestIdx = SupportSimd(soa, localDir, currentDot, currentIdx);
        // The world point is only recomputed when the support vertex changes; otherwise the cached
        // transform of the current vertex is reused.
        Vector3 worldPoint = bestIdx != currentIdx ? Vector3.Transform(localCoords[bestIdx], xform) : currentWorldPoint;
        return (bestIdx, worldPoint);
    }

    private static float ComputeMinimumDistanceSimd(
        Mesh.SoaVertexData soaA, ReadOnlySpan<Vector3> localCoordsA, in Matrix4x4 xformA,
        Mesh.SoaVertexData soaB, ReadOnlySpan<Vector3> localCoordsB, in Matrix4x4 xformB)
    {
        float epsRel = EpsilonRel;
        float epsRel2 = epsRel * epsRel;
        float epsAbs = EpsilonAbs;

        // Reads vertex 0 of each hull, so both spans must be non-empty. The search starts from the
        // difference of these two points.
        var a = Vector3.Transform(localCoordsA[0], xformA);
        var b = Vector3.Transform(localCoordsB[0], xformB);
        var V = a - b;
        // The simplex starts as that single point, tagged with support indices (0, 0).
        var S = new GjkSimplex { Count = 1, V0 = V, V0IdxA = 0, V0IdxB = 0 };

        // aw and bw are the world points of the current supports, kept together with their indices
        // so unchanged supports are not transformed again.
        var aw = a; int idxA = 0;
        var bw = b; int idxB = 0;

        float maxVertS2 = 0;

        for (int iter = 0; iter < MaxIterations; iter++)
        {
            // The support of A along -V minus the support of B along +V gives w, the support point
            // of the Minkowski difference A-B along -V.
            var direction = -V;
            var sa = SupportTransformedSimd(soaA, localCoordsA, idxA, aw, direction, xformA);
            idxA = sa.Index; aw = sa.Point;

            var sb = SupportTransformedSimd(soaB, localCoordsB, idxB, bw, V, xformB);
            idxB = sb.Index; bw = sb.Point;

            var w = aw - bw;
            float vw = Norm2(V);
            // delta = V·(V-w) bounds how much closer the simplex can still get. Example:
            // V=(0,0,1), w=(0,0,0.9995) give vw=1, delta=0.0005 ≤ 1.19e-3, and the loop stops with
            // distance 1.
            float delta = vw - Vector3.Dot(V, w);
            if (delta <= epsRel * vw || delta < EpsilonAbs || vw < epsRel2)
                break;

            // Checked before the point is added, so the simplex never holds the same index pair
            // twice.
            if (ContainsSupport(ref S, idxA, idxB))
            {
                // The support point repeats, so the simplex cannot shrink any further.
                if (!TryPreciseV(ref S, V, out double xv, out double yv, out double zv, out var exitDirection))
                    return 0f;
                var supportAExit = SupportTransformedSimd(soaA, localCoordsA, idxA, aw, -exitDirection, xformA).Point;
                var supportBExit = SupportTransformedSimd(soaB, localCoordsB, idxB, bw, exitDirection, xformB).Point;
                return ExitLowerBound(xv, yv, zv, supportAExit, supportBExit);
            }

            // The new point takes the next free slot; Count is at most 3 here, because the loop
            // leaves when Count reaches 4.
            int newIdx = S.Count;
            SetVert(ref S, newIdx, w);
            SetIdx(ref S, newIdx, idxA, idxB);
            S.Count++;

            // The subalgorithm drops the vertices not needed for the closest point and returns
            // that point as the new V.
            V = Subalgorithm(ref S);

            // Track the largest simplex vertex seen so far.
            for (int i = 0; i < S.Count; i++)
            {
                var val = Norm2(GetVert(ref S, i));
                if (val > maxVertS2) maxVertS2 = val;
            }

            // V counts as zero when it is tiny compared with the largest simplex vertex seen:
            // epsAbs² is about 1.42e-10, so a maxVertS2 of 100 makes any |V| up to about 1.19e-4
            // qualify.
            float newVS2 = Norm2(V);
            if (newVS2 <= epsAbs * epsAbs * maxVertS2)
            {
                // ReSharper disable once CompareOfFloatsByEqualityOperator
                if (newVS2 == 0f)
                    return 0f;
                // A non-zero but tiny V is recomputed in double precision, and the bound from that
                // is returned instead of |V|.
                if (!TryPreciseV(ref S, V, out double vx, out double vy, out double vz, out var exitDirection))
                    return 0f;
                var supportAExit = SupportTransformedSimd(soaA, localCoordsA, idxA, aw, -exitDirection, xformA).Point;
                var supportBExit = SupportTransformedSimd(soaB, localCoordsB, idxB, bw, exitDirection, xformB).Point;
                return ExitLowerBound(vx, vy, vz, supportAExit, supportBExit);
            }

            // Degenerate geometry that produced NaN or infinity is reported as a distance of 0.
            if (!float.IsFinite(V.X) || !float.IsFinite(V.Y) || !float.IsFinite(V.Z))
                return 0f;

            if (S.Count == 4) break;
        }

        // Reached after convergence or the iteration cap, so the result is the length of the best
        // closest point found.
        return MathF.Sqrt(Norm2(V));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static (int Index, Vector3 Point) SupportTransformed(ReadOnlySpan<Vector3> localCoords, int currentIdx, Vector3 currentWorldPoint, Vector3 worldDir, in Matrix4x4 xform)
    {
        // Same local-direction trick as the SIMD variant, with a plain loop over every local
        // vertex.
        Vector3 localDir = new Vector3(
            xform.M11 * worldDir.X + xform.M12 * worldDir.Y + xform.M13 * worldDir.Z,
            xform.M21 * worldDir.X + xform.M22 * worldDir.Y + xform.M23 * worldDir.Z,
            xform.M31 * worldDir.X + xform.M32 * worldDir.Y + xform.M33 * worldDir.Z
        );

        float bestCoord = Vector3.Dot(localCoords[currentIdx], localDir);
        int bestIdx = currentIdx;
        // The loop also visits currentIdx itself, which cannot win because the comparison is
        // strict.
        for (int i = 0; i < localCoords.Length; i++)
        {
            float score = Vector3.Dot(localCoords[i], localDir);
            if (score > bestCoord) { bestCoord = score; bestIdx = i; }
        }
        Vector3 worldPoint = bestIdx != currentIdx ? Vector3.Transform(localCoords[bestIdx], xform) : currentWorldPoint;
        return (bestIdx, worldPoint);
    }

    /// <summary>
    /// Computes the minimum distance between two convex hulls given in local coordinates,
    /// each placed in the world by its transform.
    /// </summary>
    public static float ComputeMinimumDistance(ReadOnlySpan<Vector3> localCoordsA, in Matrix4x4 xformA,
                                               ReadOnlySpan<Vector3> localCoordsB, in Matrix4x4 xformB)
    {
        // Same loop as ComputeMinimumDistanceSimd, with a scalar support search; both spans must
        // be non-empty.
        float epsRel = EpsilonRel;
        float epsRel2 = epsRel * epsRel;
        float epsAbs = EpsilonAbs;

        var a = Vector3.Transform(localCoordsA[0], xformA);
        var b = Vector3.Transform(localCoordsB[0], xformB);
        var V = a - b;
        var S = new GjkSimplex { Count = 1, V0 = V, V0IdxA = 0, V0IdxB = 0 };

        var aw = a; int idxA = 0;
        var bw = b; int idxB = 0;

        float maxVertS2 = 0;

        for (int iter = 0; iter < MaxIterations; iter++)
        {
            // -V goes to A and +V to B, so w is the Minkowski support point along -V.
            var direction = -V;
            var sa = SupportTransformed(localCoordsA, idxA, aw, direction, xformA);
            idxA = sa.Index; aw = sa.Point;

            var sb = SupportTransformed(localCoordsB, idxB, bw, V, xformB);
            idxB = sb.Index; bw = sb.Point;

            var w = aw - bw;
            float vw = Norm2(V);
            float delta = vw - Vector3.Dot(V, w);
            // Same three stopping tests as the SIMD loop: relative gap, absolute gap, or V already
            // tiny.
            if (delta <= epsRel * vw || delta < EpsilonAbs || vw < epsRel2)
                break;

            if (ContainsSupport(ref S, idxA, idxB))
            {
                // The support point repeats, so the simplex cannot shrink any further.
                if (!TryPreciseV(ref S, V, out double xv, out double yv, out double zv, out var exitDirection))
                    return 0f;
                var supportAExit = SupportTransformed(localCoordsA, idxA, aw, -exitDirection, xformA).Point;
                var supportBExit = SupportTransformed(localCoordsB, idxB, bw, exitDirection, xformB).Point;
                return ExitLowerBound(xv, yv, zv, supportAExit, supportBExit);
            }

            int newIdx = S.Count;
            SetVert(ref S, newIdx, w);
            SetIdx(ref S, newIdx, idxA, idxB);
            S.Count++;

            // The reduced simplex and its closest point replace the old ones.
            V = Subalgorithm(ref S);

            for (int i = 0; i < S.Count; i++)
            {
                var val = Norm2(GetVert(ref S, i));
                if (val > maxVertS2) maxVertS2 = val;
            }

            float newVS2 = Norm2(V);
            // V is treated as zero relative to the simplex's size, as in the SIMD loop.
            if (newVS2 <= epsAbs * epsAbs * maxVertS2)
            {
                // ReSharper disable once CompareOfFloatsByEqualityOperator
                if (newVS2 == 0f)
                    return 0f;
                if (!TryPreciseV(ref S, V, out double vx2, out double vy2, out double vz2, out var exitDirection))
                    return 0f;
                var supportAExit = SupportTransformed(localCoordsA, idxA, aw, -exitDirection, xformA).Point;
                var supportBExit = SupportTransformed(localCoordsB, idxB, bw, exitDirection, xformB).Point;
                return ExitLowerBound(vx2, vy2, vz2, supportAExit, supportBExit);
            }

            if (!float.IsFinite(V.X) || !float.IsFinite(V.Y) || !float.IsFinite(V.Z))
                return 0f;

            // A full tetrahedron ends the loop; the distance then comes from the last V.
            if (S.Count == 4) break;
        }

        return MathF.Sqrt(Norm2(V));
    }

    public static bool CheckCollision(
        ReadOnlySpan<Vector3> localCoordsA, in Matrix4x4 xformA,
        ReadOnlySpan<Vector3> localCoordsB, in Matrix4x4 xformB)
    {
        // Any distance at or below the threshold counts as a collision, including the 0 returned
        // for overlap or degenerate input.
        return ComputeMinimumDistance(localCoordsA, in xformA, localCoordsB, in xformB) <= CollisionDistanceEpsilon;
    }

    /// <summary>
    /// Same search with no transforms: both vertex sets are used in whatever shared frame they are
    /// given.
    /// </summary>
    public static float ComputeMinimumDistance(ReadOnlySpan<Vector3> coordsA, ReadOnlySpan<Vector3> coordsB)
    {
        float epsRel = EpsilonRel;
        float epsRel2 = epsRel * epsRel;
        float epsAbs = EpsilonAbs;

        // Vertex 0 of each span is read directly, so both spans must be non-empty.
        var a = coordsA[0];
        var b = coordsB[0];
        var V = a - b;
        var S = new GjkSimplex { Count = 1, V0 = V, V0IdxA = 0, V0IdxB = 0 };

        var aw = a; int idxA = 0;
        var bw = b; int idxB = 0;

        float maxVertS2 = 0;

        for (int iter = 0; iter < MaxIterations; iter++)
        {
            var direction = -V;
            // Support returns an index, and the point is read back from the span at that index.
            int newIdx_A = Support(coordsA, aw, idxA, direction);
            aw = coordsA[newIdx_A]; idxA = newIdx_A;

            int newIdx_B = Support(coordsB, bw, idxB, V);
            bw = coordsB[newIdx_B]; idxB = newIdx_B;

            var w = aw - bw;
            float vw = Norm2(V);
            float delta = vw - Vector3.Dot(V, w);
            if (delta <= epsRel * vw || delta < EpsilonAbs || vw < epsRel2)
                break;

            if (ContainsSupport(ref S, idxA, idxB))
            {
                // The support point repeats, so the simplex cannot shrink any further.
                if (!TryPreciseV(ref S, V, out double xv, out double yv, out double zv, out var exitDirection))
                    return 0f;
                // Supports along the narrowed exit direction feed the double-precision separation
                // bound.
                var supportAExit = coordsA[Support(coordsA, aw, idxA, -exitDirection)];
                var supportBExit = coordsB[Support(coordsB, bw, idxB, exitDirection)];
                return ExitLowerBound(xv, yv, zv, supportAExit, supportBExit);
            }

            int newIdx = S.Count;
            SetVert(ref S, newIdx, w);
            SetIdx(ref S, newIdx, idxA, idxB);
            S.Count++;

            V = Subalgorithm(ref S);

            // Update max vertex magnitude seen on the simplex.
            for (int i = 0; i < S.Count; i++)
            {
                var val = Norm2(GetVert(ref S, i));
                if (val > maxVertS2) maxVertS2 = val;
            }

            float newVS2 = Norm2(V);
            if (newVS2 <= epsAbs * epsAbs * maxVertS2)
            {
                // ReSharper disable once CompareOfFloatsByEqualityOperator
                if (newVS2 == 0f)
                    return 0f;
                if (!TryPreciseV(ref S, V, out double vx, out double vy, out double vz, out var exitDirection))
                    return 0f;
                var supportAExit = coordsA[Support(coordsA, aw, idxA, -exitDirection)];
                var supportBExit = coordsB[Support(coordsB, bw, idxB, exitDirection)];
                return ExitLowerBound(vx, vy, vz, supportAExit, supportBExit);
            }

            if (!float.IsFinite(V.X) || !float.IsFinite(V.Y) || !float.IsFinite(V.Z))
                return 0f;

            if (S.Count == 4) break;
        }

        return MathF.Sqrt(Norm2(V));
    }

    /// <summary>Check collisions between <b>shapes in local space</b>.</summary>
    public static bool CheckCollision(
        ReadOnlySpan<Vector3> coordsA,
        ReadOnlySpan<Vector3> coordsB)
    {
        // Compares the untransformed distance with the collision threshold.
        return ComputeMinimumDistance(coordsA, coordsB) <= CollisionDistanceEpsilon;
    }

    /// <summary>Check collisions between two models (mesh)</summary>
    public static bool CheckCollision(PolyMesh polyMeshA, PolyMesh polyMeshB)
    {
        // Uses each hull's local box and raw vertices, so both meshes are compared in one shared
        // frame without any transform, testing every hull pair in turn.
        var convexHullsA = polyMeshA.CollisionConvexHull;
        var convexHullsB = polyMeshB.CollisionConvexHull;

        // A mesh with no hulls cannot collide with anything.
        if (convexHullsA.Count == 0 || convexHullsB.Count == 0)
            return false;

        for (var i = 0; i < convexHullsA.Count; i++)
        {
            List<Vector3> verticesA = convexHullsA[i].Vertices;
            if (verticesA.Count == 0)
                continue;

            var boxA = convexHullsA[i].LocalBoundingBox;
            var spanA = CollectionsMarshal.AsSpan(verticesA);

            for (var j = 0; j < convexHullsB.Count; j++)
            {
                List<Vector3> verticesB = convexHullsB[j].Vertices;
                if (verticesB.Count == 0)
                    continue;

                var boxB = convexHullsB[j].LocalBoundingBox;

                // Skip pairs whose bounding volumes do not overlap
                if (!BoundingBox.BoxIntersectsBox(boxA, boxB))
                    continue;

                // Only pairs whose boxes overlap reach the distance test; the first pair within
                // the threshold ends the search.
                if (!CheckCollision(spanA, CollectionsMarshal.AsSpan(verticesB)))
                    continue;

                return true;
            }
        }

        return false;
    }

    /// <summary>
    ///     <para>
    ///         Check collisions between two models (meshes) located in world space.
    ///         Alternative to <see cref="CheckCollision(PolyMesh,PolyMesh)"/>.
    ///     </para>
    ///     <para>
    ///         This function transforms the models and their collision meshes into world space
    ///         (like they actually are in the game) and then proceeds to do collision checks between
    ///         these meshes.
    ///     </para>
    /// </summary>
    public static bool CheckCollisionTransformed(PolyMesh polyMeshA, Matrix4x4 xformA, PolyMesh polyMeshB, Matrix4x4 xformB)
    {
        // Same world-space entry point as the overload below, for callers that have no per-hull
        // world boxes.
        var convexHullsA = polyMeshA.CollisionConvexHull;
        var convexHullsB = polyMeshB.CollisionConvexHull;

        if (convexHullsA.Count == 0 || convexHullsB.Count == 0)
            return false;

        // Meshes with many hull components are walked through the cached hull trees, transforming
        // the local boxes of the nodes.
        if (Math.Max(convexHullsA.Count, convexHullsB.Count) >= 24)
            return CheckIndexed(polyMeshA, in xformA, default, polyMeshB, in xformB, default);

        // Meshes below the threshold are handed to CheckUnindexed with the same meshes and
        // transforms.
        return CheckUnindexed(polyMeshA, xformA, polyMeshB, xformB);
    }

    /// <summary>
    ///     As <see cref="CheckCollisionTransformed(PolyMesh,Matrix4x4,PolyMesh,Matrix4x4)"/>, for a
    ///     caller that already holds the per-component <b>world</b> AABBs of both models; component
    ///     pairs are filtered on those boxes.
    /// </summary>
    public static bool CheckCollisionTransformed(
        PolyMesh polyMeshA, Matrix4x4 xformA, ReadOnlySpan<BoundingBox> worldBbAs,
        PolyMesh polyMeshB, Matrix4x4 xformB, ReadOnlySpan<BoundingBox> worldBbBs)
    {
        // Each box span is indexed by hull position, so it needs one world box per hull of its
        // mesh.
        var convexHullsA = polyMeshA.CollisionConvexHull;
        var convexHullsB = polyMeshB.CollisionConvexHull;

        if (convexHullsA.Count == 0 || convexHullsB.Count == 0)
            return false;

        // Meshes with many hull components are walked through the cached hull trees; leaves are
        // filtered on the caller's world boxes.
        if (Math.Max(convexHullsA.Count, convexHullsB.Count) >= 24)
            return CheckIndexed(polyMeshA, in xformA, worldBbAs, polyMeshB, in xformB, worldBbBs);

        // Below the hull threshold the caller's boxes filter every pair directly.
        return CheckFlat(polyMeshA, xformA, worldBbAs, polyMeshB, xformB, worldBbBs);
    }

    private static bool CheckFlat(
        PolyMesh polyMeshA, Matrix4x4 xformA, ReadOnlySpan<BoundingBox> worldBbAs,
        PolyMesh polyMeshB, Matrix4x4 xformB, ReadOnlySpan<BoundingBox> worldBbBs)
    {
        // Tests every hull pair in order, filtering on the caller's world boxes and returning at
        // the first pair within the collision threshold.
        var convexHullsA = polyMeshA.CollisionConvexHull;
        var convexHullsB = polyMeshB.CollisionConvexHull;
        bool simd = Vector256.IsHardwareAccelerated;

        for (var i = 0; i < convexHullsA.Count; i++)
        {
            var verticesA = convexHullsA[i].Vertices;
            if (verticesA.Count == 0)
                continue;

            // The caller's box is read by the same index as the hull, so the two must stay in
            // step.
            var worldBoxA = worldBbAs[i];
            var spanA = CollectionsMarshal.AsSpan(verticesA);

            // SOA data for an A hull is fetched once and reused against every B hull.
            var soaA = simd ? convexHullsA[i].GetSoaVertices(8) : null;

            for (var j = 0; j < convexHullsB.Count; j++)
            {
                var verticesB = convexHullsB[j].Vertices;
                if (verticesB.Count == 0)
                    continue;

                var worldBoxB = worldBbBs[j];
                if (!BoundingBox.BoxIntersectsBox(worldBoxA, worldBoxB))
                    continue;

                // A B hull without SOA data sends the pair down the scalar path, even when A has
                // SOA data.
                var soaB = soaA != null ? convexHullsB[j].GetSoaVertices(8) : null;
                if (soaA != null && soaB != null)
                {
                    float minDistSq = GjkManaged.ComputeMinimumDistanceSimd(soaA, spanA, xformA, soaB, CollectionsMarshal.AsSpan(verticesB), xformB);
                    // The SIMD routine returns a plain distance, which is compared here with the
                    // same threshold CheckCollision uses.
                    if (minDistSq <= CollisionDistanceEpsilon)
                        return true;
                }
                else
                {
                    if (GjkManaged.CheckCollision(spanA, xformA, CollectionsMarshal.AsSpan(verticesB), xformB))
                        return true;
                }
            }
        }

        // No hull pair passed both the box filter and the distance test.
        return false;
    }
}
