/*
 * Describes one six-axis arm as an IRobotProperties object whose constructor fills every setting
 * in one pass. The six-entry arrays AxisCenter, AxisDirection, AxisSpeed, AxisRangeMin and
 * AxisRangeMax are read by shared index, so row i of each belongs to the same axis. FlangeCS is
 * derived from AxisCenter, so the centers must be assigned first, and Geometry is decoded from an
 * embedded resource each time an instance is built.
 */
using ZENTANOR.Core.Geometry;

namespace ZENTANOR.Library.Robots.LANDALIA;

public class LANDALIA_KR10R11003 : Core.Interfaces.IRobotProperties
{
    /// <summary>
    /// Static so the model label can be read without building an instance; the constructor copies
    /// it into the settable Name.
    /// </summary>
    public static string StaticName { get; } = "LANDALIA Agilus ultra KR10 R1100-3";
    public static string StaticShortName { get; } = "KR10 R1100-3";

    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR10R11003()
    {
        Name = StaticName;
        ShortName = StaticShortName;
        Instance = $"LANDALIA.LANDALIA_KR10R11003";
        
        KinematicsSolver = new Solvers.LANDALIA.LANDALIA_6DOF();
        
        AxisCenter = new System.Numerics.Vector3[6]
        {
            new(0, 0, 0),
            new(25, 0, 400),
            new(25, 0, 960),
            new(25, 0, 995),
            new(540, 0, 995),
            new(630, 0, 995),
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
            300,
            230,
            330,
            480,
            400,
            625
        };
        
        // Paired index by index with AxisRangeMax; for example index 1 runs from -190 to +45, a
        // span of 235.
        AxisRangeMin = new float[6]
        {
            -170,
            -190,
            -120,
            -200,
            -120,
            -355
        };
        
        AxisRangeMax = new float[6]
        {
            +170,
            +45,
            +158,
            +200,
            +120,
            +355
        };

        RootCS = new System.Numerics.Matrix4x4(
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1
        );
        
        // Takes AxisCenter[5] as its origin argument, so editing that row also moves the flange;
        // run before AxisCenter is set, the indexer would hit null and throw.
        FlangeCS = (System.Numerics.Matrix4x4)new CoordinateSystem(AxisCenter[5], new System.Numerics.Vector3(0, 0, -1), new System.Numerics.Vector3(0, 1, 0), true);
        
        // Decodes the Brotli-compressed JSON resource into meshes on every construction, so
        // building many instances repeats this work.
        Geometry = Core.Data.Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR10R11003);
        
        ToolDictionary = new Dictionary<string, Core.Classes.Tool>
        {
            ["0"] = new Core.Classes.Tool(),
        };
        
        InitialBase = new Core.Classes.Base();
        Data = new Core.Classes.MetaData();
        
        CollisionGeometry = [];
        RedundancyIndex = 0;
    }

    public Core.Interfaces.IKinematicSolver KinematicsSolver { get; set; }
    /// <summary>
    /// AxisMap, ExternalAxes and CellGeometry are not assigned in the constructor and stay null
    /// unless a caller sets them.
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
