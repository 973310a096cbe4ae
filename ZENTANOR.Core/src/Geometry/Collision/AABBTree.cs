using System.Numerics;

namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>
/// A bounding volume tree over an indexed triangle mesh, for the ray casts and nearest-point
/// lookups of the hull decomposition. Triangles face outward by their winding (a, b, c).
/// </summary>
internal sealed class AABBTree
{
    /// <summary>The most triangles a leaf keeps.</summary>
    private const int LeafSize = 4;

    private readonly Vector3[] _vertices = [];
    private readonly Triangle[] _triangles = [];
    // Triangle indices in tree order, so every node owns a contiguous range.
    private readonly int[] _order = [];
    private readonly List<Node> _nodes = new();
    // Per triangle the sum of its corners (three times its centre), and the sort keys of a split.
    private readonly Vector3[] _centres = [];
    private readonly float[] _keys = [];

    /// <summary>An empty tree: every ray misses and no point has a nearest one.</summary>
    public AABBTree()
    {
    }

    public AABBTree(Vector3[] vertices, Triangle[] triangles)
    {
        _vertices = vertices;
        _triangles = triangles;
        _order = Enumerable.Range(0, triangles.Length).ToArray();
        _centres = triangles.Select(t => vertices[t.I0] + vertices[t.I1] + vertices[t.I2]).ToArray();
        _keys = new float[triangles.Length];
        if (triangles.Length > 0) Build(0, triangles.Length);
    }

    /// <summary>
    /// One inside-or-outside vote along a ray: the first surface it meets decides. Leaving through
    /// a triangle's back means the start is inside, a vote in <paramref name="hitCount"/>;
    /// entering through a front, or meeting nothing, is a vote in <paramref name="missCount"/>.
    /// </summary>
    public void TraceRay(Vector3 start, Vector3 direction, out int hitCount, out int missCount)
    {
        bool inside = Nearest(start, direction, float.MaxValue, out _, out int triangle)
            && Vector3.Dot(Normal(triangle), direction) > 0;
        hitCount = inside ? 1 : 0;
        missCount = inside ? 0 : 1;
    }

    /// <summary>
    /// The first triangle on the segment from <paramref name="start"/> to <paramref name="end"/>:
    /// its distance from the start, the side it is met from (1 from behind, -1 from the front) and
    /// the point. False, with zeros, when the segment meets nothing.
    /// </summary>
    public bool TraceRay(Vector3 start, Vector3 end, out float distance, out float faceSign, out Vector3 hitLocation)
    {
        distance = 0f;
        faceSign = 0f;
        hitLocation = Vector3.Zero;
        var delta = end - start;
        float length = delta.Length();
        if (!(length > 0f)) return false;

        var direction = delta / length;
        if (!Nearest(start, direction, length, out distance, out int triangle)) return false;
        faceSign = Vector3.Dot(Normal(triangle), direction) > 0 ? 1f : -1f;
        hitLocation = start + direction * distance;
        return true;
    }

    /// <summary>
    /// The nearest point of the surface to <paramref name="point"/>, if one lies within
    /// <paramref name="maxDistance"/>.
    /// </summary>
    public bool GetClosestPointWithinDistance(Vector3 point, float maxDistance, out Vector3 closest)
    {
        closest = point;
        float best = maxDistance * maxDistance;
        bool found = false;
        if (_nodes.Count == 0) return false;

        Span<int> stack = stackalloc int[128];
        int top = 0;
        stack[top++] = 0;
        while (top > 0)
        {
            var n = _nodes[stack[--top]];
            if (SurfaceQuery.BoxDistanceSquared(point, n.Min, n.Max) > best) continue;
            if (n.Left < 0)
            {
                for (int i = n.Start; i < n.Start + n.Count; i++)
                {
                    var t = _triangles[_order[i]];
                    var q = SurfaceQuery.ClosestOnTriangle(point, _vertices[t.I0], _vertices[t.I1], _vertices[t.I2]);
                    float d = Vector3.DistanceSquared(q, point);
                    if (d <= best)
                    {
                        best = d;
                        closest = q;
                        found = true;
                    }
                }
                continue;
            }
            stack[top++] = n.Left;
            stack[top++] = n.Right;
        }
        return found;
    }

    // The nearest triangle the ray meets in [0, maxDistance], either side counting.
    private bool Nearest(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out int triangle)
    {
        distance = maxDistance;
        triangle = -1;
        if (_nodes.Count == 0) return false;

        var inverse = new Vector3(1f / direction.X, 1f / direction.Y, 1f / direction.Z);
        Span<int> stack = stackalloc int[128];
        int top = 0;
        stack[top++] = 0;
        while (top > 0)
        {
            var n = _nodes[stack[--top]];
            if (!RayMeetsBox(origin, inverse, distance, n.Min, n.Max)) continue;
            if (n.Left < 0)
            {
                for (int i = n.Start; i < n.Start + n.Count; i++)
                {
                    int index = _order[i];
                    var t = _triangles[index];
                    if (RayMeetsTriangle(origin, direction, _vertices[t.I0], _vertices[t.I1], _vertices[t.I2], out float d)
                        && d <= distance)
                    {
                        distance = d;
                        triangle = index;
                    }
                }
                continue;
            }
            stack[top++] = n.Left;
            stack[top++] = n.Right;
        }
        return triangle >= 0;
    }

    private Vector3 Normal(int triangle)
    {
        var t = _triangles[triangle];
        return Vector3.Cross(_vertices[t.I1] - _vertices[t.I0], _vertices[t.I2] - _vertices[t.I0]);
    }

    private int Build(int start, int count)
    {
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        Vector3 cmin = new(float.MaxValue), cmax = new(float.MinValue);
        for (int i = start; i < start + count; i++)
        {
            var t = _triangles[_order[i]];
            Vector3 a = _vertices[t.I0], b = _vertices[t.I1], c = _vertices[t.I2];
            min = Vector3.Min(min, Vector3.Min(a, Vector3.Min(b, c)));
            max = Vector3.Max(max, Vector3.Max(a, Vector3.Max(b, c)));
            cmin = Vector3.Min(cmin, _centres[_order[i]]);
            cmax = Vector3.Max(cmax, _centres[_order[i]]);
        }

        int index = _nodes.Count;
        _nodes.Add(new Node { Min = min, Max = max, Left = -1, Right = -1, Start = start, Count = count });
        if (count <= LeafSize) return index;

        // Split at the median along the widest spread of triangle centres.
        var spread = cmax - cmin;
        int axis = spread.X >= spread.Y && spread.X >= spread.Z ? 0 : spread.Y >= spread.Z ? 1 : 2;
        for (int i = start; i < start + count; i++) _keys[i] = _centres[_order[i]][axis];
        Array.Sort(_keys, _order, start, count);
        int left = Build(start, count / 2);
        int right = Build(start + count / 2, count - count / 2);
        _nodes[index] = _nodes[index] with { Left = left, Right = right };
        return index;
    }

    // Slab test against [0, maxDistance]; an infinite inverse (axis-parallel ray) gives an
    // unbounded slab when the origin lies between the planes and an empty one otherwise.
    private static bool RayMeetsBox(Vector3 o, Vector3 inverse, float maxDistance, Vector3 min, Vector3 max)
    {
        float near = 0f, far = maxDistance;
        for (int axis = 0; axis < 3; axis++)
        {
            float oa = o[axis], inv = inverse[axis];
            float t0 = (min[axis] - oa) * inv, t1 = (max[axis] - oa) * inv;
            if (float.IsNaN(t0) || float.IsNaN(t1))
            {
                // 0 * infinity: the origin lies on a slab plane of a parallel ray.
                if (oa < min[axis] || oa > max[axis]) return false;
                continue;
            }
            if (t0 > t1) (t0, t1) = (t1, t0);
            near = MathF.Max(near, t0);
            far = MathF.Min(far, t1);
            if (near > far) return false;
        }
        return true;
    }

    // Ray and triangle by barycentric coordinates (Cramer's rule on origin + t*d = a + u*e1 + v*e2);
    // edges count as inside, and only hits at t >= 0.
    private static bool RayMeetsTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
    {
        t = 0f;
        var e1 = b - a;
        var e2 = c - a;
        var h = Vector3.Cross(d, e2);
        float det = Vector3.Dot(e1, h);
        if (det == 0f || !float.IsFinite(det)) return false;
        float inv = 1f / det;
        var s = o - a;
        float u = Vector3.Dot(s, h) * inv;
        if (u < 0f || u > 1f) return false;
        var q = Vector3.Cross(s, e1);
        float v = Vector3.Dot(d, q) * inv;
        if (v < 0f || u + v > 1f) return false;
        t = Vector3.Dot(e2, q) * inv;
        return t >= 0f;
    }

    private record struct Node
    {
        public Vector3 Min, Max;
        public int Left, Right;     // -1 at a leaf
        public int Start, Count;    // triangle range in _order
    }
}
