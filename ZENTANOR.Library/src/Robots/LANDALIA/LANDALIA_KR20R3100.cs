/*
 * Describes a six-axis arm through IRobotProperties. Its constructor sets six-entry arrays of axis
 * centres, directions, speeds and limits, all indexed alike. It places the flange at the last
 * centre, loads meshes from a resource and starts the tool table with one entry.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using System.Numerics;

namespace ZENTANOR.Library.Robots.LANDALIA;

public class LANDALIA_KR20R3100 : IRobotProperties {
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR20R3100() {
        Name = "LANDALIA Iontec KR20 R3100";
        ShortName = "KR20 R3100";
        Instance = "LANDALIA.LANDALIA_KR20R3100";

		KinematicsSolver = new Solvers.LANDALIA.LANDALIA_6DOF();
        // From index 1 to index 2 the centre rises 1865 - 575 = 1290. Index 3 sits 50 higher than
        // index 2, at 1915. The forearm then spans 1810 - 175 = 1635 along x, and the last offset
        // is 1963 - 1810 = 153.
        AxisCenter = new Vector3[] { new Vector3(0, 0, 0), new Vector3(175, 0, 575), new Vector3(175, 0, 1865), new Vector3(175, 0, 1915), new Vector3(1810, 0, 1915), new Vector3(1963, 0, 1915) };
        AxisDirection = new Vector3[] { new Vector3(0, 0, 1), new Vector3(0, -1, 0), new Vector3(0, -1, 0), new Vector3(-1, 0, 0), new Vector3(0, -1, 0), new Vector3(1, 0, 0) };
        AxisSpeed = new float[] { 180, 165, 160, 360, 360, 630 };
        AxisRangeMin = new float[] { -185, -175, -120, -350, -130, -350 };
        // For index 1 the range is -175 to 60, so the zero position lies inside the limits.
        AxisRangeMax = new float[] { 185, 60, 170, 350, 130, 350 };
        RootCS = Matrix4x4.Identity;
        // The flange origin is taken from AxisCenter[5], which is (1963, 0, 1915). The origin is
        // copied, not linked.
        FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), true);
        Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR20R3100)!;
        // Lookups of key "0" succeed from the start, because it holds a default-constructed Tool.
        ToolDictionary = new() { { "0", new() } };
        InitialBase = new();
        Data = new();
		CollisionGeometry = Array.Empty<PolyMesh>();
		RedundancyIndex = 0;
    }
    /// <summary>
    /// Matches the Name string, so the two must be edited together to stay consistent.
    /// </summary>
    public static string StaticName { get; } = "LANDALIA Iontec KR20 R3100";
    public static string StaticShortName { get; } = "KR20 R3100";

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
    /// ExternalAxes, AxisMap and CellGeometry are left unassigned and hold null after construction.
    /// </summary>
    public ExternalAxis[] ExternalAxes { get; set; }
    public Dictionary<string, Tool> ToolDictionary { get; set; }
    public Base InitialBase { get; set; }
    public MetaData Data { get; set; }
    public PolyMesh CellGeometry { get; set; }
    public int RedundancyIndex { get; set; }
}
