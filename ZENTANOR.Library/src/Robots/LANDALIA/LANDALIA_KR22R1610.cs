/*
 * Describes a six-axis arm through IRobotProperties. The constructor assigns six-entry arrays that
 * all follow the same axis order and sets a fresh LANDALIA_6DOF solver. It places the flange at
 * AxisCenter[5] and decodes display meshes from the embedded resource, while CollisionGeometry
 * stays empty.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using System.Numerics;

namespace ZENTANOR.Library.Robots.LANDALIA;

public class LANDALIA_KR22R1610 : IRobotProperties {
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR22R1610() {
        Name = "LANDALIA Cybertech KR22 R1610";
        ShortName = "KR22 R1610";
        Instance = "LANDALIA.LANDALIA_KR22R1610";

        KinematicsSolver = new Solvers.LANDALIA.LANDALIA_6DOF();
        // From index 1 to index 2 the centre rises 1300 - 520 = 780. Index 3 sits 150 higher than
        // index 2, at 1450. The forearm spans 815 - 160 = 655 along x, and the final offset is 968
        // - 815 = 153.
        AxisCenter = new Vector3[] { new Vector3(0, 0, 0), new Vector3(160, 0, 520), new Vector3(160, 0, 1300), new Vector3(160, 0, 1450), new Vector3(815, 0, 1450), new Vector3(968, 0, 1450) };
        AxisDirection = new Vector3[] { new Vector3(0, 0, 1), new Vector3(0, -1, 0), new Vector3(0, -1, 0), new Vector3(-1, 0, 0), new Vector3(0, -1, 0), new Vector3(1, 0, 0) };
        AxisSpeed = new float[] { 200, 175, 190, 430, 430, 630 };
        AxisRangeMin = new float[] { -185, -185, -138, -350, -130, -350 };
        // For index 1 the range is -185 to 65. Index 2 is uneven, from -138 to 175.
        AxisRangeMax = new float[] { 185, 65, 175, 350, 130, 350 };
        RootCS = Matrix4x4.Identity;
        // AxisCenter[5], namely (968, 0, 1450), is copied into the frame once. Later changes to
        // AxisCenter do not reach FlangeCS.
        FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), true);
        // The ! only quiets the nullable check, so a null would be stored.
        Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR22R1610)!;
        // Key "0" exists from construction and holds a default Tool.
        ToolDictionary = new() { { "0", new() } };
        InitialBase = new();
        Data = new();
        CollisionGeometry = Array.Empty<PolyMesh>();
        RedundancyIndex = 0;
    }
    /// <summary>
    /// Equals the Name string set in the constructor.
    /// </summary>
    public static string StaticName { get; } = "LANDALIA Cybertech KR22 R1610";
    public static string StaticShortName { get; } = "KR22 R1610";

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
    /// ExternalAxes, AxisMap and CellGeometry have no assignment in this class and are null after
    /// construction.
    /// </summary>
    public ExternalAxis[] ExternalAxes { get; set; }
    public Dictionary<string, Tool> ToolDictionary { get; set; }
    public Base InitialBase { get; set; }
    public MetaData Data { get; set; }
    public PolyMesh CellGeometry { get; set; }
    public int RedundancyIndex { get; set; }
}
