using System.Numerics;

namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>
/// The convex hull of a point set, by quickhull: a first tetrahedron grows by the point farthest
/// outside any face until no point is left outside. Faces are triangles wound counter-clockwise
/// seen from outside, every edge shared by exactly two of them; coplanar faces stay split.
/// Points within the epsilon of a face count as on it. A set that spans no solid (fewer than four
/// points, or all on one plane) gives no points and no faces.
/// </summary>
public sealed class ConvexHull
{
    /// <summary>The hull's corners, the only points the faces index.</summary>
    public List<Vector3> Points { get; } = new();

    public List<ConvexHullFace> Faces { get; } = new();

    /// <param name="points">The point set; it is read, not kept.</param>
    /// <param name="epsilon">How far outside a face a point must lie to widen the hull.</param>
    /// <param name="maxVertices">
    /// The growth stops once the hull has this many corners, which leaves the farthest points
    /// of what is left outside it.
    /// </param>
    public ConvexHull(ReadOnlySpan<Vector3> points, float epsilon, int maxVertices = int.MaxValue)
    {
        var builder = new Builder(points, epsilon);
        if (!builder.Start()) return;
        builder.Grow(maxVertices);
        builder.Emit(Points, Faces);
    }

    private sealed class Face
    {
        public int A, B, C;
        public Vector3D Normal;
        public double Offset;
        public readonly List<int> Outside = new();
        // The farthest point of Outside and its distance.
        public int Far = -1;
        public double FarDistance;
        public bool Dead;
        public bool Visible;

        public double Distance(Vector3D p) => Normal.Dot(p) - Offset;
    }

    private sealed class Builder
    {
        private readonly Vector3[] _source;
        private readonly Vector3D[] _p;
        private readonly double _tolerance;
        private List<Face> _faces = new();
        private int _dead;
        private readonly Dictionary<(int, int), Face> _edges = new();
        private readonly HashSet<int> _corners = new();

        public Builder(ReadOnlySpan<Vector3> points, float epsilon)
        {
            _source = points.ToArray();
            _p = new Vector3D[_source.Length];
            double extent = 0;
            for (int i = 0; i < _p.Length; i++)
            {
                _p[i] = new Vector3D(_source[i]);
                extent = Math.Max(extent, Math.Max(Math.Abs(_p[i].X), Math.Max(Math.Abs(_p[i].Y), Math.Abs(_p[i].Z))));
            }
            // Below a few million ulps of the coordinates, a distance is rounding, not geometry.
            _tolerance = Math.Max(epsilon, 1e-10 * extent);
        }

        /// <summary>The first tetrahedron, with every other point handed to a face it lies outside.</summary>
        public bool Start()
        {
            int n = _p.Length;
            if (n < 4) return false;

            // The two farthest apart of the extreme points along the axes.
            Span<int> extremes = stackalloc int[6];
            for (int i = 0; i < n; i++)
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    if (_p[i][axis] < _p[extremes[2 * axis]][axis]) extremes[2 * axis] = i;
                    if (_p[i][axis] > _p[extremes[2 * axis + 1]][axis]) extremes[2 * axis + 1] = i;
                }
            }
            int i0 = 0, i1 = 0;
            double best = 0;
            for (int a = 0; a < 6; a++)
                for (int b = a + 1; b < 6; b++)
                {
                    double d = (_p[extremes[a]] - _p[extremes[b]]).Length();
                    if (d > best) { best = d; i0 = extremes[a]; i1 = extremes[b]; }
                }
            if (!(best > _tolerance)) return false;

            // The point farthest from their line, then the one farthest from the plane of the three.
            var axisDir = (_p[i1] - _p[i0]) / best;
            int i2 = -1;
            best = _tolerance;
            for (int i = 0; i < n; i++)
            {
                double d = axisDir.Cross(_p[i] - _p[i0]).Length();
                if (d > best) { best = d; i2 = i; }
            }
            if (i2 < 0) return false;

            var normal = (_p[i1] - _p[i0]).Cross(_p[i2] - _p[i0]).Normalized();
            int i3 = -1;
            best = _tolerance;
            for (int i = 0; i < n; i++)
            {
                double d = Math.Abs(normal.Dot(_p[i] - _p[i0]));
                if (d > best) { best = d; i3 = i; }
            }
            if (i3 < 0) return false;

            // Wound so that the fourth corner is behind the first face; the other three follow
            // from sharing its edges the other way round.
            if (normal.Dot(_p[i3] - _p[i0]) > 0) (i1, i2) = (i2, i1);
            var first = new[] { Add(i0, i1, i2), Add(i0, i3, i1), Add(i1, i3, i2), Add(i2, i3, i0) };
            _corners.UnionWith(new[] { i0, i1, i2, i3 });

            for (int i = 0; i < n; i++)
                if (!_corners.Contains(i)) Assign(i, first);
            return true;
        }

        /// <summary>Adds the farthest outside point, face by face, until none is left or the corner limit is met.</summary>
        public void Grow(int maxVertices)
        {
            var visible = new List<Face>();
            var horizon = new List<(int From, int To)>();
            var orphans = new List<int>();
            var created = new List<Face>();
            while (_corners.Count < maxVertices)
            {
                Face? from = null;
                foreach (var f in _faces)
                    if (!f.Dead && f.Far >= 0 && (from == null || f.FarDistance > from.FarDistance)) from = f;
                if (from == null) return;
                int eye = from.Far;
                var p = _p[eye];

                // The faces the eye sees, spread from the first across shared edges.
                visible.Clear();
                from.Visible = true;
                visible.Add(from);
                for (int k = 0; k < visible.Count; k++)
                {
                    var f = visible[k];
                    for (int e = 0; e < 3; e++)
                    {
                        var (u, v) = Edge(f, e);
                        var next = _edges[(v, u)];
                        if (!next.Visible && next.Distance(p) > _tolerance)
                        {
                            next.Visible = true;
                            visible.Add(next);
                        }
                    }
                }

                horizon.Clear();
                foreach (var f in visible)
                    for (int e = 0; e < 3; e++)
                    {
                        var (u, v) = Edge(f, e);
                        if (!_edges[(v, u)].Visible) horizon.Add((u, v));
                    }

                // Rounding can make the seen faces other than a disc, whose border is not one
                // loop; such an eye is left out rather than tear the surface.
                if (!IsOneLoop(horizon))
                {
                    foreach (var f in visible) f.Visible = false;
                    from.Outside.Remove(eye);
                    Refresh(from);
                    continue;
                }

                orphans.Clear();
                foreach (var f in visible)
                {
                    f.Dead = true;
                    _dead++;
                    for (int e = 0; e < 3; e++) _edges.Remove(Edge(f, e));
                    foreach (int i in f.Outside)
                        if (i != eye) orphans.Add(i);
                }

                created.Clear();
                foreach (var (u, v) in horizon) created.Add(Add(u, v, eye));
                _corners.Add(eye);
                foreach (int i in orphans) Assign(i, created);

                if (_faces.Count > 64 && _dead * 2 > _faces.Count)
                {
                    _faces = _faces.Where(f => !f.Dead).ToList();
                    _dead = 0;
                }
            }
        }

        /// <summary>The live faces, their corners renumbered in order of first use.</summary>
        public void Emit(List<Vector3> points, List<ConvexHullFace> faces)
        {
            var map = new Dictionary<int, int>();
            int Map(int i)
            {
                if (!map.TryGetValue(i, out int m))
                {
                    m = points.Count;
                    points.Add(_source[i]);
                    map.Add(i, m);
                }
                return m;
            }
            foreach (var f in _faces)
                if (!f.Dead) faces.Add(new ConvexHullFace(new[] { Map(f.A), Map(f.B), Map(f.C) }));
        }

        private Face Add(int a, int b, int c)
        {
            var normal = (_p[b] - _p[a]).Cross(_p[c] - _p[a]).Normalized();
            var face = new Face { A = a, B = b, C = c, Normal = normal, Offset = normal.Dot(_p[a]) };
            _faces.Add(face);
            for (int e = 0; e < 3; e++) _edges[Edge(face, e)] = face;
            return face;
        }

        private static (int, int) Edge(Face f, int e) => e == 0 ? (f.A, f.B) : e == 1 ? (f.B, f.C) : (f.C, f.A);

        // To the first of the faces the point lies outside of; a point outside none is inside the
        // hull for good.
        private void Assign(int i, IEnumerable<Face> faces)
        {
            foreach (var f in faces)
            {
                double d = f.Distance(_p[i]);
                if (d > _tolerance)
                {
                    f.Outside.Add(i);
                    if (d > f.FarDistance || f.Far < 0) { f.Far = i; f.FarDistance = d; }
                    return;
                }
            }
        }

        private void Refresh(Face f)
        {
            f.Far = -1;
            f.FarDistance = 0;
            foreach (int i in f.Outside)
            {
                double d = f.Distance(_p[i]);
                if (f.Far < 0 || d > f.FarDistance) { f.Far = i; f.FarDistance = d; }
            }
        }

        private static bool IsOneLoop(List<(int From, int To)> edges)
        {
            if (edges.Count == 0) return false;
            var next = new Dictionary<int, int>(edges.Count);
            foreach (var (from, to) in edges)
                if (!next.TryAdd(from, to)) return false;
            int start = edges[0].From, at = start, steps = 0;
            do
            {
                if (!next.TryGetValue(at, out at)) return false;
                steps++;
            } while (at != start && steps <= edges.Count);
            return at == start && steps == edges.Count;
        }
    }

    private readonly record struct Vector3D(double X, double Y, double Z)
    {
        public Vector3D(Vector3 v) : this(v.X, v.Y, v.Z) { }

        public double this[int axis] => axis == 0 ? X : axis == 1 ? Y : Z;

        public static Vector3D operator -(Vector3D a, Vector3D b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3D operator /(Vector3D a, double s) => new(a.X / s, a.Y / s, a.Z / s);

        public double Dot(Vector3D b) => X * b.X + Y * b.Y + Z * b.Z;
        public Vector3D Cross(Vector3D b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public double Length() => Math.Sqrt(Dot(this));

        // A zero vector stays zero, so a degenerate face gives distance 0 to everything.
        public Vector3D Normalized()
        {
            double length = Length();
            return length > 0 ? this / length : this;
        }
    }
}

/// <summary>One triangle of a <see cref="ConvexHull"/>, by its three corner indices.</summary>
public sealed class ConvexHullFace
{
    public int[] Index;

    public ConvexHullFace(int[] index) => Index = index;

    /// <summary>
    /// The face's plane with its normal outward, so points inside evaluate negative; invalid
    /// when the three corners are on one line.
    /// </summary>
    public HullPlane GetPlaneEquation(IReadOnlyList<Vector3> points, out bool valid)
    {
        Vector3 a = points[Index[0]], b = points[Index[1]], c = points[Index[2]];
        var normal = Vector3.Cross(b - a, c - a);
        float length = normal.Length();
        valid = length > 0f && float.IsFinite(length);
        if (!valid) return new HullPlane(Vector3.Zero, 0f);
        normal /= length;
        return new HullPlane(normal, -Vector3.Dot(normal, a));
    }
}

/// <summary>A plane as normal · p + offset.</summary>
public readonly struct HullPlane
{
    private readonly Vector3 _normal;
    private readonly float _offset;

    public HullPlane(Vector3 normal, float offset)
    {
        _normal = normal;
        _offset = offset;
    }

    /// <summary>The signed distance of the point, positive on the side the normal points to.</summary>
    public float Evaluate(Vector3 point) => Vector3.Dot(_normal, point) + _offset;
}
