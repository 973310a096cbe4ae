using System.Numerics;

namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>Volume and centroid of closed triangle meshes.</summary>
internal static class MathHelpers
{
    /// <summary>
    /// The enclosed volume: the signed tetrahedra from the first vertex to every triangle, summed.
    /// Positive for outward-facing triangles, 0 without triangles.
    /// </summary>
    public static float ComputeMeshVolume(Vector3[] points, Triangle[] triangles)
    {
        if (points.Length == 0) return 0f;
        var origin = points[0];
        double volume = 0;
        foreach (var t in triangles)
            volume += SignedVolume(points[t.I0] - origin, points[t.I1] - origin, points[t.I2] - origin);
        return (float)volume;
    }

    /// <summary>
    /// The centre of the enclosed volume, each tetrahedron from the vertex average weighted by its
    /// signed volume. A mesh that encloses nothing gets the vertex average, no points the origin.
    /// </summary>
    public static void ComputeCentroid(Vector3[] points, Triangle[] triangles, out Vector3 center)
    {
        center = Vector3.Zero;
        if (points.Length == 0) return;
        var average = Vector3.Zero;
        foreach (var p in points) average += p;
        average /= points.Length;

        double volume = 0;
        Vector3 weighted = Vector3.Zero;
        foreach (var t in triangles)
        {
            Vector3 a = points[t.I0] - average, b = points[t.I1] - average, c = points[t.I2] - average;
            double v = SignedVolume(a, b, c);
            volume += v;
            // The centroid of a tetrahedron is the mean of its corners; the fourth corner is 0.
            weighted += (float)v * (a + b + c) / 4f;
        }
        center = Math.Abs(volume) > 0 ? average + weighted / (float)volume : average;
    }

    private static double SignedVolume(Vector3 a, Vector3 b, Vector3 c) =>
        Vector3.Dot(a, Vector3.Cross(b, c)) / 6.0;
}

/// <summary>Overlap tests between primitives.</summary>
internal static class Intersection
{
    /// <summary>
    /// Whether a triangle and an axis-aligned box share a point, by the separating axis test over
    /// the three box normals, the triangle normal and the nine crossings of box axes and edges.
    /// </summary>
    public static bool TriBoxOverlap(Vector3 boxCenter, Vector3 boxHalfSize, Vector3 t0, Vector3 t1, Vector3 t2)
    {
        // Moved so the box is centred on the origin.
        Vector3 a = t0 - boxCenter, b = t1 - boxCenter, c = t2 - boxCenter;
        if (Separates(Vector3.UnitX, a, b, c, boxHalfSize)
            || Separates(Vector3.UnitY, a, b, c, boxHalfSize)
            || Separates(Vector3.UnitZ, a, b, c, boxHalfSize))
            return false;

        Vector3 e0 = b - a, e1 = c - b, e2 = a - c;
        if (Separates(Vector3.Cross(e0, e1), a, b, c, boxHalfSize))
            return false;

        return !EdgeSeparates(e0, a, b, c, boxHalfSize)
            && !EdgeSeparates(e1, a, b, c, boxHalfSize)
            && !EdgeSeparates(e2, a, b, c, boxHalfSize);
    }

    private static bool EdgeSeparates(Vector3 edge, Vector3 a, Vector3 b, Vector3 c, Vector3 halfSize) =>
        Separates(Vector3.Cross(Vector3.UnitX, edge), a, b, c, halfSize)
        || Separates(Vector3.Cross(Vector3.UnitY, edge), a, b, c, halfSize)
        || Separates(Vector3.Cross(Vector3.UnitZ, edge), a, b, c, halfSize);

    // The triangle's projection onto the axis lies wholly beyond the box's; a zero axis (an edge
    // parallel to a box axis) projects everything to 0 and separates nothing.
    private static bool Separates(Vector3 axis, Vector3 a, Vector3 b, Vector3 c, Vector3 halfSize)
    {
        float pa = Vector3.Dot(axis, a), pb = Vector3.Dot(axis, b), pc = Vector3.Dot(axis, c);
        float radius = halfSize.X * MathF.Abs(axis.X) + halfSize.Y * MathF.Abs(axis.Y) + halfSize.Z * MathF.Abs(axis.Z);
        return MathF.Min(pa, MathF.Min(pb, pc)) > radius || MathF.Max(pa, MathF.Max(pb, pc)) < -radius;
    }
}
