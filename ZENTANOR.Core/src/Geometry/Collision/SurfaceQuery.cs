using System;
using System.Numerics;

namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>
/// Nearest-point, winding-number and ray queries over a closed surface,
/// answered from a tree whose nodes carry both a box and a bounding sphere.
/// </summary>
internal sealed class SurfaceQuery
{
    /// <summary>The most triangles a leaf keeps, and what building stops at.</summary>
    private const int LeafSize = 4;

    /// <summary>
    /// How many of its own radii a point has to be from a node's sphere centre
    /// before the node's solid angle is read off its area vector rather than
    /// summed triangle by triangle.
    /// </summary>
    private const float WindingBeta = 2f;

    /// <summary>How many of the nearest openings one query probes.</summary>
    private const int MaxOpeningsPerQuery = 16;

    // Triangles in a tree order, so every node owns a contiguous range.
    private readonly Vector3[] _a, _b, _c;
    private readonly int[]      _order;
    private readonly Node[]     _nodes;

    // How far past an opening's target the line to it has to be clear.
    private float _margin;
    private readonly System.Collections.Generic.List<Node> _build = new();

    // The openings daylight is looked for through.
    private SurfaceOpening[] _openings = System.Array.Empty<SurfaceOpening>();

    public SurfaceQuery(System.Collections.Generic.IReadOnlyList<(Vector3, Vector3, Vector3)> triangles)
    {
        int n = triangles.Count;
        _a = new Vector3[n];
        _b = new Vector3[n];
        _c = new Vector3[n];
        for (int i = 0; i < n; i++)
            (_a[i], _b[i], _c[i]) = triangles[i];

        _order = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(0, n));
        if (n > 0) Build(0, n);
        _nodes = _build.ToArray();
    }

    /// <summary>What the openings are, and how far past them there has to be.</summary>
    public void SetOpenings(
        System.Collections.Generic.IReadOnlyList<SurfaceOpening> openings, float margin)
    {
        _openings = System.Linq.Enumerable.ToArray(openings);
        _margin   = margin;
    }

    /// <summary>How many openings are set.</summary>
    public int Openings => _openings.Length;

    private int Build(int start, int count)
    {
        // Bounds, the bounds of the triangle centres, the area vector, and
        // the area-weighted centroid the node's sphere is centred on.
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        Vector3 tmin = new(float.MaxValue), tmax = new(float.MinValue);
        var sum = Vector3.Zero;
        var centroidSum = Vector3.Zero;
        float areaTotal = 0f;

        for (int i = start; i < start + count; i++)
        {
            int t = _order[i];
            min  = Vector3.Min (min,  Vector3.Min (_a[t], Vector3.Min (_b[t], _c[t])));
            max  = Vector3.Max (max,  Vector3.Max (_a[t], Vector3.Max (_b[t], _c[t])));

            var centre = (_a[t] + _b[t] + _c[t]) / 3f;
            tmin = Vector3.Min (tmin, centre);
            tmax = Vector3.Max (tmax, centre);

            var cross = 0.5f * Vector3.Cross(_b[t] - _a[t], _c[t] - _a[t]);
            float a   = cross.Length();
            sum         += cross;
            centroidSum += a * centre;
            areaTotal   += a;
        }

        // A node that encloses no area at all falls back to the centre of its box.
        var round = areaTotal > 0f ? centroidSum / areaTotal : (min + max) / 2f;

        float radius = 0f;
        for (int i = start; i < start + count; i++)
        {
            int t = _order[i];
            radius = System.MathF.Max(radius, System.MathF.Max(
                Vector3.Distance(round, _a[t]),
                System.MathF.Max(
                Vector3.Distance(round, _b[t]),
                Vector3.Distance(round, _c[t]))));
        }

        int index = _build.Count;
        _build.Add(new Node
            {
                Min = min, Max = max, Left = -1, Right = -1, Start = start, Count = count,
                AreaNormal = sum, Center = round, Radius = radius,
            });
        if (count <= LeafSize) return index;

        var ext = tmax - tmin;
        // Splitting along the widest spread of triangle centres, not of the full bounds, keeps a
        // few long triangles from choosing the axis.
        int axis = ext.X >= ext.Y && ext.X >= ext.Z ? 0 : ext.Y >= ext.Z ? 1 : 2;

        System.Array.Sort(
            _order, start, count,
            System.Collections.Generic.Comparer<int>.Create(Compare));

        // Splitting at the median count keeps the tree balanced whatever the geometry.
        int half = count / 2;
        int left  = Build(start, half);
        int right = Build(start + half, count - half);

        Node n = _build[index];
        n.Left = left;
        n.Right = right;
        _build[index] = n;
        return index;

        // The centre sum is not divided by three; only the order matters for sorting.
        float Centre(int t) => (_a[t] + _b[t] + _c[t]) switch
        {
            var v => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z,
        };

        int Compare(int x, int y) => Centre(x).CompareTo(Centre(y));
    }

    /// <summary>
    /// The squared distance from a point to a box, zero inside it.
    /// </summary>
    internal static float BoxDistanceSquared(Vector3 p, Vector3 min, Vector3 max)
    {
        var d = Vector3.Max(Vector3.Max(min - p, p - max), Vector3.Zero);
        return d.LengthSquared();
    }

    /// <summary>
    /// The squared distance to the nearest triangle, or <paramref name="bound"/>
    /// when nothing beats it: a caller that already has an answer good enough
    /// passes it in and gets back something that still compares above it.
    /// </summary>
    public float DistanceSquared(Vector3 p, float bound = float.MaxValue)
        => NearestTriangle(p, bound).Distance;

    public bool Within(Vector3 p, float radius)
        => DistanceSquared(p, radius * radius) < radius * radius;

    /// <summary>The closest triangle to a point, by its index, as well as its squared distance.</summary>
    public (float Distance, int Triangle) NearestTriangle(Vector3 p, float bound = float.MaxValue)
    {
        float best = bound;
        int bestTriangle = -1;
        // An empty surface returns the bound unchanged and triangle -1.
        if (_nodes.Length == 0) return (best, -1);

        // A fixed stack of 128 entries; each pop pushes at most two, so the depth this needs grows
        // with the tree's height, which halving keeps near log2 of the triangle count.
        Span<int> stack = stackalloc int[128];
        int top = 0;
        stack[top++] = 0;
        while (top > 0)
        {
            ref var n = ref _nodes[stack[--top]];
            // Any node whose box is no closer than the best distance so far cannot hold a nearer
            // triangle; with bound passed in, whole subtrees are skipped from the start.
            if (BoxDistanceSquared(p, n.Min, n.Max) >= best) continue;

            if (n.Left < 0)
            {
                for (int i = n.Start; i < n.Start + n.Count; i++)
                {
                    int t = _order[i];
                    float d = (ClosestOnTriangle(p, _a[t], _b[t], _c[t]) - p).LengthSquared();
                    if (d < best) { best = d; bestTriangle = t; }
                }
                continue;
            }

            ref var l = ref _nodes[n.Left];
            ref var r = ref _nodes[n.Right];
            float dl = BoxDistanceSquared(p, l.Min, l.Max);
            float dr = BoxDistanceSquared(p, r.Min, r.Max);
            // The nearer child is pushed last so it is popped first, which shrinks best sooner and
            // prunes more of the farther child.
            if (dl < dr)
            {
                if (dr < best) stack[top++] = n.Right;
                if (dl < best) stack[top++] = n.Left;
            }
            else
            {
                if (dl < best) stack[top++] = n.Left;
                if (dr < best) stack[top++] = n.Right;
            }
        }
        return (best, bestTriangle);
    }

    /// <summary>How far a point is from one triangle.</summary>
    public float DistanceToTriangle(Vector3 p, int t)
        => Vector3.Distance(ClosestOnTriangle(p, _a[t], _b[t], _c[t]), p);

    /// <summary>
    /// The generalized winding number: about 1 inside a closed surface and 0 outside.
    /// Leaves sum their triangles' solid angles one by one; an inner node whose sphere
    /// centre is more than <see cref="WindingBeta"/> radii away contributes through its
    /// area vector instead.
    /// </summary>
    public float Winding(Vector3 p)
    {
        if (_nodes.Length == 0) return 0f;
        double total = 0;

        Span<int> stack = stackalloc int[128];
        int top = 0;
        stack[top++] = 0;
        while (top > 0)
        {
            ref var n = ref _nodes[stack[--top]];

            // Far from everything this node contains, its triangles' total
            // solid angle is its area vector dotted with the direction to
            // its centre, divided by the cube of the distance.
            Vector3 nodeCentre = n.Center;
            float dist = (nodeCentre - p).Length();
            // Leaves never take the far-field shortcut, so every triangle close to p, or in a
            // leaf, is summed exactly.
            if (n.Left >= 0 && dist > WindingBeta * n.Radius)
            {
                // Solid angle of a far cluster ≈ dot(A, c - p) / |c - p|^3; at twice the radius
                // away a cluster of area vector (0,0,2) at distance 4 along z gives 2*4/64 =
                // 0.125.
                total += Vector3.Dot(n.AreaNormal, nodeCentre - p) / (double)(dist * dist * dist);
                continue;
            }

            if (n.Left < 0)
            {
                for (int i = n.Start; i < n.Start + n.Count; i++)
                {
                    int t = _order[i];
                    // SolidAngleHalf returns half the angle, so it is doubled; the total over 4π
                    // is about 1 inside a closed surface and 0 outside.
                    total += 2.0 * SolidAngleHalf(_a[t] - p, _b[t] - p, _c[t] - p);
                }
                continue;
            }
            stack[top++] = n.Left;
            stack[top++] = n.Right;
        }
        return (float)(total / (4.0 * Math.PI));
    }

    /// <summary>
    /// Inside when the surface winds around the point and no nearby opening
    /// lets daylight reach it.
    /// </summary>
    public bool Inside(Vector3 p)
        => Winding(p) > .5f && !SeesDaylight(p);

    /// <summary>Whether a straight line from the point to a target of one of its nearest openings is clear.</summary>
    public bool SeesDaylight(Vector3 p)
    {
        if (_openings.Length == 0 || _nodes.Length == 0) return false;

        int count = _openings.Length;
        var byDistance = new (float Distance, int Index)[count];
        for (int i = 0; i < count; i++)
            byDistance[i] = (Vector3.DistanceSquared(p, _openings[i].Center), i);

        // Only past MaxOpeningsPerQuery is sorting worth doing at all; a model with fewer openings
        // than that keeps its order and asks them all.
        if (count > MaxOpeningsPerQuery)
        {
            System.Array.Sort(byDistance, (x, y) =>
                x.Distance != y.Distance ? x.Distance.CompareTo(y.Distance) : x.Index.CompareTo(y.Index));
            count = MaxOpeningsPerQuery;
        }

        for (int k = 0; k < count; k++)
        foreach (var target in _openings[byDistance[k].Index].Targets)
        {
            var delta = target - p;
            float dist = delta.Length();

            // A point standing on a target has no direction to test,
            // and would divide by zero below.
            if (dist <= 1e-6f) continue;

            // Every triangle of the surface counts as being in the way,
            // including the wall the opening is in.
            if (!RayHits(p, delta / dist, dist + _margin))
                return true;
        }
        return false;
    }

    /// <summary>Whether a ray meets any triangle of the surface short of <paramref name="maxDistance"/>.</summary>
    public bool RayHits(Vector3 origin, Vector3 direction, float maxDistance)
    {
        if (_nodes.Length == 0) return false;

        Span<int> stack = stackalloc int[128];
        int top = 0;
        stack[top++] = 0;
        while (top > 0)
        {
            ref var n = ref _nodes[stack[--top]];
            if (!RayMeetsBox(origin, direction, maxDistance, n.Min, n.Max)) continue;

            if (n.Left < 0)
            {
                for (int i = n.Start; i < n.Start + n.Count; i++)
                {
                    int t = _order[i];
                    if (RayMeetsTriangle(origin, direction, maxDistance, _a[t], _b[t], _c[t]))
                        return true;
                }
                continue;
            }

            stack[top++] = n.Left;
            stack[top++] = n.Right;
        }
        return false;
    }

    /// <summary>The slab method: the ray is in the box across x, y and z at once.</summary>
    private static bool RayMeetsBox(Vector3 o, Vector3 d, float maxDistance, Vector3 min, Vector3 max)
    {
        // The interval starts at [0, maxDistance], so boxes behind the origin or past the limit
        // are rejected.
        float t0 = 0f, t1 = maxDistance;
        if (!Slab(o.X, d.X, min.X, max.X, ref t0, ref t1)) return false;
        if (!Slab(o.Y, d.Y, min.Y, max.Y, ref t0, ref t1)) return false;
        return Slab(o.Z, d.Z, min.Z, max.Z, ref t0, ref t1);
    }

    private static bool Slab(float o, float d, float min, float max, ref float tMin, ref float tMax)
    {
        // A near-zero direction component has no finite slab crossing; the test falls back to
        // whether the origin already lies between the planes.
        if (MathF.Abs(d) < 1e-12f)
        {
            // Parallel to this slab: it is met only if the ray starts inside it.
            return o >= min && o <= max;
        }
        float inv = 1f / d;
        float a = (min - o) * inv, b = (max - o) * inv;
        if (a > b) (a, b) = (b, a);
        tMin = MathF.Max(tMin, a);
        tMax = MathF.Min(tMax, b);
        return tMin <= tMax;
    }

    /// <summary>Möller–Trumbore, ahead of the origin and short of the limit only.</summary>
    private static bool RayMeetsTriangle(Vector3 o, Vector3 d, float maxDistance, Vector3 a, Vector3 b, Vector3 c)
    {
        var edge1 = b - a;
        var edge2 = c - a;
        var p   = Vector3.Cross(d, edge2);
        float det = Vector3.Dot(edge1, p);
        // A ray parallel to the triangle's plane, or a degenerate triangle, never counts as a hit.
        if (MathF.Abs(det) < 1e-12f) return false;

        float inv = 1f / det;
        var tv = o - a;
        float u = Vector3.Dot(tv, p) * inv;
        if (u < 0f || u > 1f) return false;

        var q = Vector3.Cross(tv, edge1);
        float v = Vector3.Dot(d, q) * inv;
        if (v < 0f || u + v > 1f) return false;

        float t = Vector3.Dot(edge2, q) * inv;
        // Hits closer than 1e-6 are ignored so a triangle the origin lies on does not block its
        // own ray.
        return t > 1e-6f && t < maxDistance;
    }

    /// <summary>
    /// Half of the signed solid angle a triangle subtends from the origin
    /// (Van Oosterom &amp; Strackee 1983).
    /// </summary>
    private static float SolidAngleHalf(Vector3 a, Vector3 b, Vector3 c)
    {
        float la = a.Length(), lb = b.Length(), lc = c.Length();
        double num = Vector3.Dot(a, Vector3.Cross(b, c));
        // Lengths and dot products feed the denominator in Van Oosterom–Strackee form; atan2 keeps
        // the sign and handles a zero denominator.
        double den = la * lb * lc + Vector3.Dot(a, b) * lc + Vector3.Dot(b, c) * la + Vector3.Dot(c, a) * lb;
        return MathF.Atan2((float)num, (float)den);
    }

    // The closest point on a triangle, by which Voronoi region the point falls
    // in: one of the three vertices, one of the three edges, or the face.
    internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        var edge1 = b - a;
        var edge2 = c - a;
        var pos = p - a;
        float snorth    = Vector3.Dot(edge1, pos);
        float sprime = Vector3.Dot(edge2, pos);
        // Each test checks a Voronoi region in turn: vertex a, vertex b, edge ab, vertex c, edge
        // ac, edge bc, and otherwise the face.
        if (snorth <= 0f && sprime <= 0f) return a;

        var dst = p - b;
        float tnorth    = Vector3.Dot(edge1, dst);
        float tprime = Vector3.Dot(edge2, dst);
        if (tnorth >= 0f && tprime <= tnorth) return b;

        float vc = snorth * tprime - tnorth * sprime;
        if (vc <= 0f && snorth >= 0f && tnorth <= 0f)
        {
            float w = snorth / (snorth - tnorth);
            return a + w * edge1;
        }

        var nat = p - c;
        float unorth    = Vector3.Dot(edge1, nat);
        float uprime = Vector3.Dot(edge2, nat);
        if (uprime >= 0f && unorth <= uprime) return c;

        float vb = unorth * sprime - snorth * uprime;
        if (vb <= 0f && sprime >= 0f && uprime <= 0f)
        {
            float w = sprime / (sprime - uprime);
            return a + w * edge2;
        }

        float va = tnorth * uprime - unorth * tprime;
        if (va <= 0f && tprime - tnorth >= 0f && unorth - uprime >= 0f)
        {
            float w = (tprime - tnorth) / ((tprime - tnorth) + (unorth - uprime));
            return b + w * (c - b);
        }

        // Face region: barycentric weights v and wgt come from the three region determinants; for
        // p over a right triangle's centroid they are 1/3 each.
        float den = 1f / (va + vb + vc);
        float v = vb * den, wgt = vc * den;
        return a + edge1 * v + edge2 * wgt;
    }

    private struct Node
    {
        public Vector3 Min, Max;
        public int Left, Right;     // -1 at a leaf
        public int Start, Count;    // triangle range in the tree order

        /// <summary>The sum of the area vectors of the node's triangles.</summary>
        public Vector3 AreaNormal;

        /// <summary>
        /// The area-weighted centroid of the node's triangles, or the centre of
        /// its box where they enclose no area; the centre of its bounding sphere.
        /// </summary>
        public Vector3 Center;
        /// <summary>
        /// Farthest vertex from Center, so every triangle of the node lies within the sphere.
        /// </summary>
        public float Radius;
    }
}
