/*
 * Builds a full IRobotProperties definition for one six-axis arm in its constructor. Parallel
 * six-entry arrays hold per-axis centers, directions, speeds and limits under a shared index, and
 * FlangeCS is computed from the last center once the array exists. Meshes are unpacked from a
 * compressed resource, a single default tool is registered, and collision meshes start empty.
 */
using ZENTANOR.Core.Geometry;

namespace ZENTANOR.Library.Robots.LANDALIA;

public class LANDALIA_KR120R1800 : Core.Interfaces.IRobotProperties
{
    public static string StaticName { get; } = "LANDALIA Quantec KR120 R1800 nano";
    public static string StaticShortName { get; } = "KR120 R1800";

    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR120R1800()
    {
        Name = StaticName;
        ShortName = StaticShortName;
        Instance = $"LANDALIA.LANDALIA_KR120R1800";
        
        KinematicsSolver = new Solvers.LANDALIA.LANDALIA_6DOF();
        
        // Along x the centers grow from 250 at index 1 to 1245 at index 5, a total of 995.
        AxisCenter = new System.Numerics.Vector3[6]
        {
            new(0, 0, 0),
            new(250, 0, 500),
            new(250, 0, 1270),
            new(250, 0, 1200),
            new(1030, 0, 1200),
            new(1245, 0, 1200),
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
        
        // Same index order as AxisCenter; index 2 has the lowest value, 86.
        AxisSpeed = new float[6]
        {
            123,
            114,
            86,
            179,
            172,
            220
        };
        
        // Index 0 runs symmetrically from -180 to +180, a span of 360.
        AxisRangeMin = new float[6]
        {
            -180,
            -145,
            -130,
            -350,
            -125,
            -350
        };
        
        AxisRangeMax = new float[6]
        {
            +180,
            +45,
            150,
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
        
        // Reads AxisCenter[5], (1245, 0, 1200), as the origin, so the flange follows whatever that
        // row holds when this line runs.
        FlangeCS = (System.Numerics.Matrix4x4)new CoordinateSystem(AxisCenter[5], new System.Numerics.Vector3(0, 0, -1), new System.Numerics.Vector3(0, 1, 0), true);
        
        Geometry = Core.Data.Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR120R1800);
        
        // Starts with one default tool under the key "0".
        ToolDictionary = new Dictionary<string, Core.Classes.Tool>
        {
            ["0"] = new Core.Classes.Tool(),
        };
        
        InitialBase = new Core.Classes.Base();
        Data = new Core.Classes.MetaData();
        
        // An empty array instead of null, so enumeration needs no null check.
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
