/*
 * Builds the complete property set for one six-axis arm inside its constructor, ready for a solver
 * and a renderer to read. Kinematic data lives in parallel six-entry arrays indexed by axis, the
 * flange matrix is derived from the last axis center, and the mesh array is unpacked from a
 * compressed resource. AxisMap, ExternalAxes and CellGeometry are left null by the constructor.
 */
using ZENTANOR.Core.Geometry;

namespace ZENTANOR.Library.Robots.LANDALIA;

public class LANDALIA_KR10R14402 : Core.Interfaces.IRobotProperties
{
    public static string StaticName { get; } = "LANDALIA Cybertech nano KR10 R1440-2";
    public static string StaticShortName { get; } = "KR10 R1440-2";

    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR10R14402()
    {
        Name = StaticName;
        ShortName = StaticShortName;
        // Built from a literal, so renaming the class does not update it.
        Instance = $"LANDALIA.LANDALIA_KR10R14402";
        
        KinematicsSolver = new Solvers.LANDALIA.LANDALIA_6DOF();

        // The last row, (930, 0, 1055), becomes the flange origin when FlangeCS is built below.
        AxisCenter = new System.Numerics.Vector3[6]
        {
            new(0, 0, 0),
            new(170, 0, 425),
            new(170, 0, 1035),
            new(170, 0, 1055),
            new(830, 0, 1055),
            new(930, 0, 1055),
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
        
        // One value per axis in the AxisCenter order; the sixth axis has the highest value, 472.
        AxisSpeed = new float[6]
        {
            220,
            210,
            270,
            381,
            311,
            472
        };
        
        AxisRangeMin = new float[6]
        {
            -170,
            -185,
            -137,
            -185,
            -120,
            -350
        };
        
        AxisRangeMax = new float[6]
        {
            +170,
            65,
            163,
            185,
            120,
            350
        };

        RootCS = new System.Numerics.Matrix4x4(
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1
        );
        
        // The cast turns the CoordinateSystem into the Matrix4x4 value the property stores; being
        // a struct copy, it does not follow later edits to AxisCenter.
        FlangeCS = (System.Numerics.Matrix4x4)new CoordinateSystem(AxisCenter[5], new System.Numerics.Vector3(0, 0, -1), new System.Numerics.Vector3(0, 1, 0), true);
        
        Geometry = Core.Data.Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR10R14402);
        
        ToolDictionary = new Dictionary<string, Core.Classes.Tool>
        {
            ["0"] = new Core.Classes.Tool(),
        };
        
        InitialBase = new Core.Classes.Base();
        Data = new Core.Classes.MetaData();
        
        CollisionGeometry = [];
        // Set explicitly to 0, which is also the int default.
        RedundancyIndex = 0;
    }

    public Core.Interfaces.IKinematicSolver KinematicsSolver { get; set; }
    /// <summary>
    /// Never assigned in the constructor, so it reads null on a new instance.
    /// </summary>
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
