/*
 * Describes a six-axis arm for IRobotProperties users. It sets six index-aligned entries for axis
 * centres, directions, speeds and limits. It creates a new solver instance and fixes the flange
 * frame at the last centre. It also unpacks meshes from a resource and seeds the tool table with
 * key "0".
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

using System.Numerics;

namespace ZENTANOR.Library.Robots.LANDALIA;

public class LANDALIA_KR210R3300K : IRobotProperties {
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR210R3300K() {
        Name = "LANDALIA Quantec KR210 R3300K ultra";
        ShortName = "KR210 R3300K";
        Instance = "LANDALIA.LANDALIA_KR210R3300K";

        KinematicsSolver = new Solvers.LANDALIA.LANDALIA_6DOF();
        // The base offset along x is 750. From index 1 to index 2 the centre rises 1940 - 590 =
        // 1350. Index 3 sits 41 lower than index 2, at 1899. The forearm covers 1950 - 750 = 1200
        // along x, and the last offset is 2190 - 1950 = 240.
        AxisCenter = new Vector3[] { new Vector3(0, 0, 0), new Vector3(750, 0, 590), new Vector3(750, 0, 1940), new Vector3(750, 0, 1899), new Vector3(1950, 0, 1899), new Vector3(2190, 0, 1899) };
        AxisDirection = new Vector3[] { new Vector3(0, 0, 1), new Vector3(0, -1, 0), new Vector3(0, -1, 0), new Vector3(-1, 0, 0), new Vector3(0, -1, 0), new Vector3(1, 0, 0) };
        AxisSpeed = new float[] { 105, 101, 107, 136, 129, 206 };
        AxisRangeMin = new float[] { -185, -120, -120, -350, -123, -350 };
        // Index 1 spans -120 to 70, and index 4 spans -123 to 123.
        AxisRangeMax = new float[] { 185, 70, 155, 350, 123, 350 };
        RootCS = Matrix4x4.Identity;
        // The flange origin is fixed at the copied value (2190, 0, 1899) and does not follow later
        // edits to AxisCenter.
        FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), true);
        // The meshes are decoded on every construction. A null result passes through the !
        // unchanged.
        Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR210R3300K)!;
        ToolDictionary = new() { { "0", new() } };
        InitialBase = new();
        Data = new();
        CollisionGeometry = Array.Empty<PolyMesh>();
        RedundancyIndex = 0;
    }

    /// <summary>
    /// Carries the same text as Name, so it can be read without an instance.
    /// </summary>
    public static string StaticName { get; } = "LANDALIA Quantec KR210 R3300K ultra";
    public static string StaticShortName { get; } = "KR210 R3300K";

    public IKinematicSolver KinematicsSolver { get; set; }
    public AxisName[] AxisMap { get; set; }
    public Vector3[] AxisCenter { get; set; }
    public Vector3[] AxisDirection { get; set; }
    public Matrix4x4 RootCS { get; set; }
    public Matrix4x4 FlangeCS { get; set; }
    public float[] AxisSpeed { get; set; }
    public float[] AxisRangeMin { get; set; }
    public float[] AxisRangeMax { get; set; }
    public PolyMesh[] Geometry { get; set; }
    public PolyMesh[] CollisionGeometry { get; set; }
    /// <summary>
    /// ExternalAxes, AxisMap and CellGeometry are not set in the constructor and stay null.
    /// </summary>
    public ExternalAxis[] ExternalAxes { get; set; }
    public Dictionary<string, Tool> ToolDictionary { get; set; }
    public Base InitialBase { get; set; }
    public MetaData Data { get; set; }
    public PolyMesh CellGeometry { get; set; }
    public int RedundancyIndex { get; set; }
}
