using System.Numerics;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Collision;

namespace ZENTANOR.Core.Tests;

/// <summary>Collision hulls as the plug-ins build them, and the GJK check the Library runs on them.</summary>
public class CollisionTests
{
    // A closed prism over a polygon counter-clockwise in XY, from z = 0 to 1, faces outward.
    static Mesh Prism(params Vector2[] outline)
    {
        int n = outline.Length;
        var mesh = new Mesh();
        foreach (var p in outline) mesh.Vertices.Add(new Vector3(p, 0));
        foreach (var p in outline) mesh.Vertices.Add(new Vector3(p, 1));
        for (int i = 1; i < n - 1; i++)
        {
            mesh.Faces.Add(new Vector4(0, i + 1, i, i));
            mesh.Faces.Add(new Vector4(n, n + i, n + i + 1, n + i + 1));
        }
        for (int i = 0; i < n; i++)
            mesh.Faces.Add(new Vector4(i, (i + 1) % n, (i + 1) % n + n, i + n));
        return mesh;
    }

    static Mesh Cube() => Prism(new(0, 0), new(1, 0), new(1, 1), new(0, 1));

    // The L is fanned from its outer corner (0,0), so every fan triangle lies inside it.
    static Mesh LShape() => Prism(new(0, 0), new(3, 0), new(3, 1), new(1, 1), new(1, 3), new(0, 3));

    // How far the point lies outside the hull, negative inside.
    static float Outside(Mesh hull, Vector3 p) => hull.Faces.Max(f =>
    {
        Vector3 a = hull.Vertices[(int)f.X];
        var n = Vector3.Normalize(Vector3.Cross(hull.Vertices[(int)f.Y] - a, hull.Vertices[(int)f.Z] - a));
        return Vector3.Dot(n, p - a);
    });

    [Fact]
    public void ConvexHullOfCubeCornersAndInnerPointsHasTheCornersAndTwelveTriangles()
    {
        var points = Cube().Vertices.Concat(new Vector3[] { new(0.5f), new(0.2f, 0.7f, 0.4f), new(0.5f, 0.5f, 1) }).ToArray();
        var hull = new ConvexHull(points, 1e-6f);

        Assert.Equal(8, hull.Points.Count);
        Assert.All(Cube().Vertices, corner => Assert.Contains(corner, hull.Points));
        Assert.Equal(12, hull.Faces.Count);
        // Outward planes: every point is on or inside each face.
        Assert.All(hull.Faces, face => Assert.All(points, p => Assert.True(face.GetPlaneEquation(hull.Points, out _).Evaluate(p) <= 1e-6f)));
    }

    [Fact]
    public void ConvexHullOfAFlatSetHasNoFaces()
    {
        var hull = new ConvexHull(new Vector3[] { new(0, 0, 0), new(1, 0, 0), new(0, 1, 0), new(1, 1, 0), new(0.5f, 0.5f, 0) }, 1e-6f);
        Assert.Empty(hull.Faces);
    }

    [Fact]
    public void ClosedConvexMeshKeepsItsExactHull()
    {
        Assert.True(CollisionHullBuilder.Build(new[] { Cube() }, new VHACDParameters(), out var hulls));
        Assert.Single(hulls);
        Assert.Equal(8, hulls[0].Vertices.Count);
    }

    [Fact]
    public void ExactHullKeepsThePerHullVertexLimit()
    {
        // A prism over a 12-gon has 24 corners, more than the 16 allowed for one hull.
        var outline = Enumerable.Range(0, 12).Select(i => new Vector2(MathF.Cos(i * MathF.PI / 6), MathF.Sin(i * MathF.PI / 6))).ToArray();
        Assert.True(CollisionHullBuilder.Build(new[] { Prism(outline) }, new VHACDParameters { MaxNumVerticesPerConvexHull = 16 }, out var hulls));
        Assert.All(hulls, hull => Assert.True(hull.Vertices.Count <= 16));
    }

    [Fact]
    public void LShapeDecomposesIntoConvexPartsCoveringIt()
    {
        var shape = LShape();
        Assert.True(CollisionHullBuilder.Build(new[] { shape }, new VHACDParameters(), out var hulls));

        Assert.True(hulls.Count > 1);
        Assert.All(shape.Vertices, v => Assert.True(hulls.Min(h => Outside(h, v)) <= 1e-3f));
        // The inner corner of the L, which its single convex hull would cover, stays free.
        Assert.True(hulls.Min(h => Outside(h, new Vector3(2, 2, 0.5f))) > 0.5f);
    }

    [Fact]
    public void ToleranceHullsOfLShapeKeepTheInnerCornerFree()
    {
        var shape = LShape();
        var result = ToleranceHullBuilder.Build(new[] { shape }, 0.1f, 64, 10.0, default);

        Assert.False(result.ToleranceRaised);
        Assert.True(result.Hulls.Count > 1);
        Assert.All(shape.Vertices, v => Assert.True(result.Hulls.Min(h => Outside(h, v)) <= 1e-3f));
        Assert.True(result.Hulls.Min(h => Outside(h, new Vector3(2, 2, 0.5f))) > 0.5f);
    }

    [Fact]
    public void GjkSeesOverlappingBoxesCollideAndSeparatedOnesClear()
    {
        var a = new PolyMesh { CollisionConvexHull = { Cube() } };
        var b = new PolyMesh { CollisionConvexHull = { Cube() } };

        Assert.True(GjkManaged.CheckCollisionTransformed(a, Matrix4x4.Identity, b, Matrix4x4.CreateTranslation(0.5f, 0.5f, 0.5f)));
        Assert.False(GjkManaged.CheckCollisionTransformed(a, Matrix4x4.Identity, b, Matrix4x4.CreateTranslation(3, 0, 0)));
    }
}
