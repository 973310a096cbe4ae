/*
 * Fills an IRobotProperties object with the data for one six-axis arm, all inside the constructor.
 * Axis centers, directions, speeds and limits sit in parallel arrays of six, one row per axis, and
 * every row index must mean the same axis across them. FlangeCS is computed from AxisCenter[5]
 * after the centers exist, and the meshes come from a Brotli-compressed JSON resource.
 */
using ZENTANOR.Core.Geometry;

namespace ZENTANOR.Library.Robots.LANDALIA;

/// <summary>
/// Heavy-payload definition sharing the LANDALIA six-axis axis layout and solver.
/// </summary>
public class LANDALIA_KR120KR150R31002 : Core.Interfaces.IRobotProperties
{
    public static string StaticName { get; } = "LANDALIA Quantec-2 KR120-KR150 R3100";
    public static string StaticShortName { get; } = "KR120-KR150 R3100-2";

    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR120KR150R31002()
    {
        Name = StaticName;
        ShortName = StaticShortName;
        // A fixed literal matching the namespace tail and class name; it is not derived from the
        // type.
        Instance = $"LANDALIA.LANDALIA_KR120KR150R31002";
        
        // A new solver object per instance, so instances do not share a solver unless one is
        // assigned afterwards.
        KinematicsSolver = new Solvers.LANDALIA.LANDALIA_6DOF();

        // Index 4 sits 1420 further along x than index 3 (1750 - 330), and index 5 another 215
        // beyond it.
        AxisCenter = new System.Numerics.Vector3[6]
        {
            new(0, 0, 0),
            new(330, 0, 645),
            new(330, 0, 1995),
            new(330, 0, 2110),
            new(1750, 0, 2110),
            new(1965, 0, 2110),
        };

        AxisDirection = new System.Numerics.Vector3[6]
        {
            new(0, 0, 1),
            new(0, -1, 0),
            new(0, -1, 0),
            new(-1, 0, 0),
            new(0, -1, 0),
            new(1, 0, 0),
        };
        
        AxisSpeed = new float[6]
        {
            120,
            115,
            120,
            190,
            180,
            260
        };
        
        AxisRangeMin = new float[6]
        {
            -185,
            -140,
            -120,
            -350,
            -125,
            -350
        };
        
        // Index 1 runs from -140 to -5, so its whole range lies below zero and 0 itself is outside
        // it.
        AxisRangeMax = new float[6]
        {
            +185,
            -5,
            168,
            350,
            125,
            350
        };

        RootCS = new System.Numerics.Matrix4x4(
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1
        );
        
        FlangeCS = (System.Numerics.Matrix4x4)new CoordinateSystem(AxisCenter[5], new System.Numerics.Vector3(0, 0, -1), new System.Numerics.Vector3(0, 1, 0), true);
        
        // The resource is picked by a member named after this class; pointing it elsewhere would
        // load another mesh set.
        Geometry = Core.Data.Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR120KR150R31002);
        
        ToolDictionary = new Dictionary<string, Core.Classes.Tool>
        {
            ["0"] = new Core.Classes.Tool(),
        };
        
        InitialBase = new Core.Classes.Base();
        Data = new Core.Classes.MetaData();
        
        CollisionGeometry = [];
        // Left at 0, the int default, written out so the starting value is visible.
        RedundancyIndex = 0;
    }

    public Core.Interfaces.IKinematicSolver KinematicsSolver { get; set; }
    public Core.Primitives.Enums.AxisName[] AxisMap { get; set; }
    public System.Numerics.Vector3[] AxisCenter { get; set; }
    public System.Numerics.Vector3[] AxisDirection { get; set; }
    public System.Numerics.Matrix4x4 RootCS { get; set; }
    public System.Numerics.Matrix4x4 FlangeCS { get; set; }
    public float[] AxisSpeed { get; set; }
    public float[] AxisRangeMin { get; set; }
    public float[] AxisRangeMax { get; set; }
    public PolyMesh[] Geometry { get; set; }
    public PolyMesh[] CollisionGeometry { get; set; }
    public Core.Classes.ExternalAxis[] ExternalAxes { get; set; }
    public Dictionary<string, Core.Classes.Tool> ToolDictionary { get; set; }
    public Core.Classes.Base InitialBase { get; set; }
    public Core.Classes.MetaData Data { get; set; }
    public PolyMesh CellGeometry { get; set; }
    public int RedundancyIndex { get; set; }
}
