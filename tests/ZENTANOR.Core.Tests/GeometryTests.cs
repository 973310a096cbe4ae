/*
 * Exercises Core geometry: mapping one frame onto another, rotations about a point, the
 * Brotli-compressed JSON round trip of PolyMesh parts, Mesh's cached bounding box and padded
 * vertex lanes, baking a workpiece into an external axis's moving piece, and toolpath point
 * reduction. Each test builds its inputs inline and checks them against hand-worked values. Matrix
 * results go through PoseTests.Near, imported statically, which compares entry by entry within
 * 1e-3. The tests share no state.
 */
using System.Numerics;
using System.Text.Json;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Extensions;
using ZENTANOR.Core.Primitives;
using static ZENTANOR.Core.Tests.PoseTests;

namespace ZENTANOR.Core.Tests;

public class GeometryTests
{
    [Fact]
    public void CSToCSMapsOneFrameOntoAnother()
    {
        // The two frames differ in position and in all three angles, so the map must carry both a
        // translation and a rotation.
        var from = new CoordinateSystem(new Euler(10, 0, 0, 90, 0, 0));
        var to = new CoordinateSystem(new Euler(0, 50, 20, 0, 45, 90));
        // CSToCS gives the transform that carries from onto to; applying it to a copy of from must
        // land on to.
        Transform map = Transform.CSToCS(from, to);

        // Transform changes the frame it is called on, so the clone keeps from as it was.
        CoordinateSystem moved = from.Clone();
        moved.Transform(map);
        // CoordinateSystem converts implicitly to Matrix4x4, the type Near compares.
        Near(to, moved);

        // ChangeBasis from a frame to the world gives the frame's own placement.
        Near(to, Transform.ChangeBasis(to, CoordinateSystem.WorldXY));
    }

    [Fact]
    public void RotationTurnsRightHandedAboutItsCenterAndAxisFramesFollowTheirDirection()
    {
        // Worked example: the offset from the center, (10,0,0), turns 90 degrees counter-clockwise
        // seen from +Z to (0,10,0); adding the center back gives (10,10,0).
        Vector3 turned = Vector3.Transform(new Vector3(20, 0, 0), Transform.Rotation(MathF.PI / 2, Vector3.UnitZ, new Vector3(10, 0, 0)));
        Assert.Equal(10f, turned.X, 1e-4f);
        Assert.Equal(10f, turned.Y, 1e-4f);

        // The direction (0,0,-2) is not unit length; the normal comes out as the unit -Z, and the
        // X and Y axes are built perpendicular to it and right-handed with it.
        var axis = new CoordinateSystem(new Vector3(1, 2, 3), new Vector3(0, 0, -2));
        Assert.Equal(-Vector3.UnitZ, axis.Normal);
        Assert.Equal(0f, Vector3.Dot(axis.XAxis, axis.YAxis), 1e-6f);
        Assert.Equal(axis.Normal, Vector3.Cross(axis.XAxis, axis.YAxis));
    }

    [Fact]
    public async Task PolyMeshSurvivesTheBrotliJsonRoundTrip()
    {
        // The second face is a triangle stored as a quad that repeats its last index; the color
        // components lie well above 1, so they must survive unscaled.
        var mesh = new Mesh
        {
            Vertices = { new(0, 0, 0), new(1, 0, 0), new(1, 1, 0), new(0, 1, 2) },
            Faces = { new(0, 1, 2, 3), new(0, 1, 2, 2) },
            Normals = { Vector3.UnitZ, Vector3.UnitZ, Vector3.UnitZ, Vector3.UnitZ },
            Color = new Vector4(255, 155, 155, 155),
        };
        // A non-identity transform shows that the Matrix4x4 survives the round trip.
        var part = new PolyMesh { Name = "link1", Transform = Matrix4x4.CreateTranslation(5, 0, 0) };
        part.Meshes.Add(mesh);
        part.CollisionConvexHull.Add(Mesh.Duplicate(mesh));

        // System.Text.Json skips fields by default, and Vector3, Vector4 and Matrix4x4 keep their
        // values in public fields, so IncludeFields is needed. The default PolyMesh checks that
        // empty defaults also come back.
        string json = JsonSerializer.Serialize(new[] { part, new PolyMesh() }, new JsonSerializerOptions { IncludeFields = true });
        string packed = await json.ToBrotliAsync();
        Assert.Equal(json, await packed.FromBrotliAsync());

        PolyMesh[] loaded = Compression.FromBrotliJson<PolyMesh[]>(packed)!;
        Assert.Equal(2, loaded.Length);
        Assert.Equal("link1", loaded[0].Name);
        Assert.Equal(part.Transform, loaded[0].Transform);
        Assert.Equal(mesh.Vertices, loaded[0].Meshes[0].Vertices);
        Assert.Equal(mesh.Faces, loaded[0].Meshes[0].Faces);
        Assert.Equal(mesh.Normals, loaded[0].Meshes[0].Normals);
        Assert.Equal(mesh.Color, loaded[0].Meshes[0].Color);
        // The bounding box is rebuilt from the loaded vertices: the per-axis maxima of (0,0,0),
        // (1,0,0), (1,1,0) and (0,1,2) give (1,1,2).
        Assert.Equal(new Vector3(1, 1, 2), loaded[0].CollisionConvexHull[0].LocalBoundingBox.Maximum);
        Assert.Empty(loaded[1].Meshes);
        Assert.True(loaded[1].Transform.IsIdentity);
    }

    [Fact]
    public void MeshCachesStayUntilInvalidatedAndVertexLanesArePadded()
    {
        var mesh = new Mesh { Vertices = { new(0, 0, 0), new(1, 2, 3), new(-1, 5, 0) } };
        // A mesh with no vertices has no lanes to give, so the result is null.
        Assert.Null(new Mesh().GetSoaVertices(8));

        // Three vertices fill lanes 0 to 2; lanes 3 to 7 repeat the last vertex, so every padded Y
        // is its 5.
        Mesh.SoaVertexData soa = mesh.GetSoaVertices(8)!;
        Assert.Equal(8, soa.X.Length);
        Assert.All(soa.Y.Skip(3), y => Assert.Equal(5f, y));
        Assert.Equal(new Vector3(1, 5, 3), mesh.LocalBoundingBox.Maximum);

        // Adding a vertex does not refresh the cached box; it keeps (1,5,3) until
        // InvalidateBoundingBox is called.
        mesh.Vertices.Add(new(9, 9, 9));
        Assert.Equal(new Vector3(1, 5, 3), mesh.LocalBoundingBox.Maximum);
        mesh.InvalidateBoundingBox();
        Assert.Equal(new Vector3(9, 9, 9), mesh.LocalBoundingBox.Maximum);
        // There are now four vertices, so lanes 4 to 7 repeat (9,9,9) and X[7] is 9.
        Assert.Equal(9f, mesh.GetSoaVertices(8)!.X[7]);
    }

    [Fact]
    public void WorkpieceIsBakedIntoACopyOfTheMovingPiece()
    {
        var table = new PolyMesh();
        // The axis gets two pieces; MobileGeometryIndex names the one that turns and so carries
        // the workpiece.
        var axis = ExternalAxis.CreateRotarySingle("Table", "E1", null, Vector3.Zero, Vector3.UnitZ, -180, 180, 90, table, new PolyMesh());
        var workpiece = new PolyMesh { Transform = Matrix4x4.CreateTranslation(0, 0, 100) };
        workpiece.Meshes.Add(new Mesh { Vertices = { new(1, 0, 0) } });
        workpiece.CollisionConvexHull.Add(new Mesh { Vertices = { new(1, 0, 0), new(2, 0, 0) } });

        // WithWorkpiece returns a new axis: the table and the workpiece passed in stay unchanged,
        // as the last checks show.
        ExternalAxis carrying = axis.WithWorkpiece(workpiece);

        PolyMesh piece = carrying.Geometry[axis.MobileGeometryIndex];
        // The workpiece's translation is baked into the vertices: (1,0,0) moved up by 100 gives
        // (1,0,100), and the hull's maximum (2,0,0) becomes (2,0,100).
        Assert.Equal(new Vector3(1, 0, 100), piece.Meshes[0].Vertices[0]);
        Assert.Equal(new Vector3(2, 0, 100), piece.CollisionConvexHull[0].LocalBoundingBox.Maximum);
        Assert.Empty(table.Meshes);
        Assert.Equal(new Vector3(1, 0, 0), workpiece.Meshes[0].Vertices[0]);

        // An axis without geometry has no moving piece to carry it.
        Assert.Throws<InvalidOperationException>(() => new ExternalAxis { AxisType = axis.AxisType }.WithWorkpiece(workpiece));
    }

    [Fact]
    public void ToolpathReductionKeepsOnlyPointsBeyondTheTolerance()
    {
        // An L with a slight bump on its first leg: the bump stays within 0.5, the corner does not.
        var path = new List<Vector3> { new(0, 0, 0), new(5, 0.2f, 0), new(10, 0, 0), new(10, 5, 0), new(10, 10, 0) };
        // Each point gets a keep flag, and both ends are kept. At 0.5 the bump, 0.2 off the line
        // from (0,0) to (10,0), is dropped, the corner is kept, and (10,5), which lies on the
        // straight second leg, is dropped. At 0.1 the bump's 0.2 exceeds the tolerance, so it is
        // kept too.
        Assert.Equal(new[] { true, false, true, false, true }, path.ReduceSegments(0.5f));
        Assert.Equal(new[] { true, true, true, false, true }, path.ReduceSegments(0.1f));
    }
}
