/*
 * Defines one six-axis arm as an IRobotProperties object whose constructor sets every value it
 * provides. The per-axis data are parallel arrays of six under one index, and the flange matrix is
 * computed from the final axis center after those arrays are in place. Meshes are decoded from a
 * compressed resource per instance, while AxisMap, ExternalAxes and CellGeometry remain null.
 */
using ZENTANOR.Core.Geometry;

namespace ZENTANOR.Library.Robots.LANDALIA;

public class LANDALIA_KR120R3900K : Core.Interfaces.IRobotProperties
{
    public static string StaticName { get; } = "LANDALIA Quantec KR120 R3900K";
    public static string StaticShortName { get; } = "KR120 R3900K";

    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR120R3900K()
    {
        Name = StaticName;
        ShortName = StaticShortName;
        Instance = $"LANDALIA.LANDALIA_KR120R3900K";
        
        KinematicsSolver = new Solvers.LANDALIA.LANDALIA_6DOF();
        
        // Index 4 lies 1800 along x beyond index 3 (2550 - 750), and index 5 a further 215.
        AxisCenter = new System.Numerics.Vector3[6]
        {
            new(0, 0, 0),
            new(750, 0, 590),
            new(750, 0, 1940),
            new(750, 0, 1899),
            new(2550, 0, 1899),
            new(2765, 0, 1899),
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
            105,
            101,
            107,
            292,
            258,
            284
        };
        
        AxisRangeMin = new float[6]
        {
            -185,
            -120,
            -120,
            -350,
            -125,
            -350
        };
        
        // Index 1 spans -120 to +70, a span of 190 that is not centred on zero.
        AxisRangeMax = new float[6]
        {
            +185,
            +70,
            155,
            350,
            125,
            350
        };
        
        // Identity matrix spelled out, so the root frame applies no offset or rotation.
        RootCS = new System.Numerics.Matrix4x4(
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1
        );
        
        // Stored as a Matrix4x4 value from AxisCenter[5], so later edits to AxisCenter leave it
        // unchanged.
        FlangeCS = (System.Numerics.Matrix4x4)new CoordinateSystem(AxisCenter[5], new System.Numerics.Vector3(0, 0, -1), new System.Numerics.Vector3(0, 1, 0), true);
        
        // Decodes the Brotli-compressed JSON resource into the mesh array on every construction.
        Geometry = Core.Data.Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR120R3900K);
        
        ToolDictionary = new Dictionary<string, Core.Classes.Tool>
        {
            ["0"] = new Core.Classes.Tool(),
        };
        
        InitialBase = new Core.Classes.Base();
        Data = new Core.Classes.MetaData();
        
        // Empty rather than null, and the redundancy index starts at the int default of 0.
        CollisionGeometry = [];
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
