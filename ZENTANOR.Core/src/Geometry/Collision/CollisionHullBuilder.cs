/*
 * Turns meshes into convex collision hulls. Build first drops null and empty meshes. Shells then
 * splits each mesh into groups of faces that share welded vertex positions. ExactHull tries to
 * turn each group into a single convex hull. Any group it rejects is collected, joined into one
 * mesh by Join, and handed to VHACDProcessor. If that processor fails, the whole result is
 * discarded, exact hulls included.
 */
using System.Numerics;

namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>
/// Derives collision hulls from actual collider surfaces instead of voxel volumes.
/// </summary>
public static class CollisionHullBuilder
{
    public const int Version = 1;
    public const float ConvexTolerance = 0.0001f;
    public const float ClosedAreaTolerance = 0.001f;

    /// <summary>
    /// Builds planar convex hulls for valid closed meshes. Open or concave
    /// meshes use the existing VHACD-compatible voxel-surface path instead.
    /// </summary>
    public static bool Build(IEnumerable<Mesh> meshes, VHACDParameters parameters, out List<Mesh> hulls)
    {
        hulls = new();
        var valid = meshes.Where(m => m is not null && m.Vertices.Count > 0 && m.Faces.Count > 0)
            .Select(m => m!).ToList();
        if (valid.Count == 0)
            return false;

        // The per-hull limit is computed in long and clamped to int.MaxValue, so it cannot overflow.
        // Each exact part is a single hull, so the budget is zero only when the per-hull
        // vertex count is zero.
        int pointLimit = (int)Math.Min(int.MaxValue,
            (long)parameters.MaxNumVerticesPerConvexHull);
        // Per source mesh, the face indices that could not become exact hulls and must go through
        // the voxel path.
        var fallbackBoundaries = new List<(Mesh Mesh, List<int> Faces)>();
        bool exactPart = false;

        foreach (var source in valid)
        {
            var fallback = new List<int>();
            foreach (var part in Shells(source))
            {
                // Only groups of in-range faces are tried exactly; the group of out-of-range faces
                // is flagged false, so it always falls back.
                var exact = part.ClosedHint ? ExactHull(source, part.Faces, pointLimit) : null;
                if (exact is not null)
                {
                    hulls.Add(exact);
                    exactPart = true;
                }
                else
                    fallback.AddRange(part.Faces);
            }

            if (fallback.Count > 0)
                fallbackBoundaries.Add((source, fallback));
        }

        if (fallbackBoundaries.Count > 0)
        {
            // If no exact hull was found, every valid mesh is passed whole, with all its faces.
            // Otherwise only the rejected faces are passed, so surfaces already covered by exact
            // hulls are not hulled twice.
            Mesh combined = exactPart ? Join(fallbackBoundaries) :
                Join(valid.Select(m => (m, Enumerable.Range(0, m.Faces.Count).ToList())));
            bool generated;
            List<Mesh> additional;
            // An exception from the processor is treated the same as a false return.
            try { generated = VHACDProcessor.GenerateConvexMeshes(combined, parameters, out additional); }
            catch (Exception) { generated = false; additional = new(); }

            // A failed or empty fallback clears the exact hulls too, so the caller never gets a
            // partial set.
            if (!generated || additional.Count == 0)
            {
                hulls.Clear();
                return false;
            }

            hulls.AddRange(additional);
        }

        return hulls.Count > 0;
    }

    /// <summary>Connected closed and open shells; source orientation is preserved.</summary>
    private static List<(List<int> Faces, bool ClosedHint)> Shells(Mesh mesh)
    {
        int count = mesh.Vertices.Count;
        var mapped = new int[count];
        var keys = new Dictionary<Vector3, int>(count);
        for (int i = 0; i < count; i++)
        {
            var v = mesh.Vertices[i];
            // Adding 0.0f turns negative zero into positive zero, so both weld to one key.
            // Vertices are otherwise welded only when positions are exactly equal.
            var key = new Vector3(v.X + 0.0f, v.Y + 0.0f, v.Z + 0.0f);
            if (!keys.TryGetValue(key, out int id))
            {
                id = keys.Count;
                keys.Add(key, id);
            }
            mapped[i] = id;
        }

        var parent = new int[keys.Count];
        // Union-find over welded vertex ids, using path halving. Union makes the first argument's
        // root the parent.
        int Find(int z)
        {
            while (parent[z] != z)
            {
                parent[z] = parent[parent[z]];
                z = parent[z];
            }
            return z;
        }
        void Union(int a, int b)
        {
            a = Find(a); b = Find(b);
            if (a != b)
                parent[b] = a;
        }
        for (int i = 0; i < parent.Length; i++)
            parent[i] = i;

        var invalid = new List<int>();
        for (int f = 0; f < mesh.Faces.Count; f++)
        {
            if (!TryFace(mesh, f, out int a, out int b, out int c, out int d))
            {
                invalid.Add(f);
                continue;
            }
            // All four corners of the face are joined into one component. A triangle stores its
            // third index twice, so the last union repeats the previous one.
            Union(mapped[a], mapped[b]);
            Union(mapped[a], mapped[c]);
            Union(mapped[a], mapped[d]);
        }

        // Faces are grouped by the root of their first vertex, and groups appear in the order
        // their first face is met.
        var roots = new Dictionary<int, List<int>>();
        var output = new List<(List<int>, bool)>();
        for (int f = 0; f < mesh.Faces.Count; f++)
        {
            if (!TryFace(mesh, f, out int vertex, out _, out _, out _))
                continue;
            int root = Find(mapped[vertex]);
            if (!roots.TryGetValue(root, out var list))
            {
                list = new();
                roots.Add(root, list);
                output.Add((list, true));
            }
            list.Add(f);
        }
        if (invalid.Count > 0)
            output.Add((invalid, false));
        return output;
    }

    private static bool TryFace(Mesh mesh, int f, out int a, out int b, out int c, out int d)
    {
        var face = mesh.Faces[f];
        // A face is a quad (a,b,c,d) whose Vector4 components are truncated to int; it counts as a
        // triangle when c equals d.
        a = (int)face.X; b = (int)face.Y; c = (int)face.Z; d = (int)face.W;
        int n = mesh.Vertices.Count;
        return a >= 0 && a < n && b >= 0 && b < n && c >= 0 && c < n && d >= 0 && d < n;
    }

    private static IEnumerable<(Vector3 A, Vector3 B, Vector3 C)> Triangles(Mesh mesh, List<int> faces)
    {
        foreach (int f in faces)
        {
            // The result is not checked, so callers must pass only faces that passed TryFace.
            TryFace(mesh, f, out int a, out int b, out int c, out int d);
            yield return (mesh.Vertices[a], mesh.Vertices[b], mesh.Vertices[c]);
            if (c != d)
                yield return (mesh.Vertices[a], mesh.Vertices[c], mesh.Vertices[d]);
        }
    }

    private static Mesh? ExactHull(Mesh mesh, List<int> faces, int budget)
    {
        var unique = new HashSet<Vector3>();
        foreach (int f in faces)
        {
            TryFace(mesh, f, out int a, out int b, out int c, out int d);
            unique.Add(mesh.Vertices[a]); unique.Add(mesh.Vertices[b]);
            unique.Add(mesh.Vertices[c]); unique.Add(mesh.Vertices[d]);
        }
        // Fewer than four distinct positions cannot enclose a volume.
        if (unique.Count < 4)
            return null;

        var points = unique.ToArray();
        var min = points[0];
        var max = points[0];
        foreach (var v in points)
        {
            min = Vector3.Min(min, v);
            max = Vector3.Max(max, v);
        }
        float diagonal = Vector3.Distance(min, max);
        // The negated comparison also rejects a NaN diagonal.
        if (!(diagonal > 0.0f) || !float.IsFinite(diagonal))
            return null;

        var hull = new ConvexHull(points, 1.0e-06f);
        var hullFaces = hull.Faces.ToList();
        // A hull whose point count exceeds the per-hull vertex budget is rejected, and the faces
        // go to the fallback.
        if (hull.Points.Count < 4 || hullFaces.Count < 4 || hull.Points.Count > budget)
            return null;

        var planes = new List<HullPlane>(hullFaces.Count);
        double originalArea = 0;
        foreach (var face in hullFaces)
        {
            var plane = face.GetPlaneEquation(hull.Points, out bool valid);
            if (valid) planes.Add(plane);
            originalArea += 0.5 * Vector3.Cross(
                hull.Points[face.Index[1]] - hull.Points[face.Index[0]],
                hull.Points[face.Index[2]] - hull.Points[face.Index[0]]).Length();
        }
        if (planes.Count < 4)
            return null;

        // Scales with the bounding-box size: a diagonal of 10 gives a tolerance of 0.001.
        float tolerance = ConvexTolerance * diagonal;
        // A point counts as on the boundary as soon as one plane's negated evaluation is at most
        // the tolerance. The loop stops at the first such plane.
        bool OnBoundary(Vector3 x)
        {
            float distance = float.MaxValue;
            foreach (var p in planes)
            {
                distance = MathF.Min(distance, -p.Evaluate(x));
                if (distance <= tolerance)
                    return true;
            }
            return distance <= tolerance;
        }

        // Every source vertex, and below every source triangle centroid, must lie on a hull face.
        // Otherwise the shell is concave.
        foreach (var v in points)
            if (!OnBoundary(v))
                return null;

        double sourceArea = 0;
        foreach (var (A, B, C) in Triangles(mesh, faces))
        {
            if (!OnBoundary((A + B + C) / 3.0f))
                return null;
            sourceArea += 0.5 * Vector3.Cross(B - A, C - A).Length();
        }
        // The source surface must cover almost all of the hull area. For a hull area of 6, the
        // source needs at least 5.994; anything less means the shell is open.
        if (sourceArea < (1.0f - ClosedAreaTolerance) * originalArea)
            return null;

        var output = new Mesh
        {
            Vertices = new List<Vector3>(hull.Points),
            Faces = new List<Vector4>(hullFaces.Count)
        };
        foreach (var face in hullFaces)
            output.Faces.Add(new Vector4(face.Index[0], face.Index[1], face.Index[2], face.Index[2]));
        return output;
    }

    private static Mesh Join(IEnumerable<(Mesh Mesh, List<int> Faces)> parts)
    {
        var joined = new Mesh();
        foreach (var (mesh, faces) in parts)
        {
            // Only a part listing as many faces as its mesh is copied whole. Its faces are shifted
            // by the vertex offset in all four components.
            bool all = faces.Count == mesh.Faces.Count;
            int offset = joined.Vertices.Count;
            if (all)
            {
                joined.Vertices.AddRange(mesh.Vertices);
                foreach (var face in mesh.Faces)
                    joined.Faces.Add(face + new Vector4(offset));
                continue;
            }

            var map = new Dictionary<int, int>();
            // In a partial part, a vertex is copied the first time a kept face uses it, so unused
            // vertices are left out.
            int Map(int r)
            {
                if (!map.TryGetValue(r, out int m))
                {
                    m = joined.Vertices.Count;
                    joined.Vertices.Add(mesh.Vertices[r]);
                    map.Add(r, m);
                }
                return m;
            }
            foreach (int f in faces)
                if (TryFace(mesh, f, out int a, out int b, out int c, out int d))
                    joined.Faces.Add(new Vector4(Map(a), Map(b), Map(c), Map(d)));
        }
        return joined;
    }
}
