/*
 * Holds the fixed description of one six-axis arm: axis positions and directions, speeds, joint
 * limits, a flange frame, mesh geometry and a default tool. The constructor is the only place
 * values are set here, and the arrays must stay six long and in the same axis order, since index i
 * of each refers to one axis. AxisCenter is assigned before FlangeCS because the flange origin is
 * read from its last row.
 */
using ZENTANOR.Core.Geometry;

namespace ZENTANOR.Library.Robots.LANDALIA;

public class LANDALIA_KR10R1420 : Core.Interfaces.IRobotProperties
{
    public static string StaticName { get; } = "LANDALIA Cybertech nano KR10 R1420";
    public static string StaticShortName { get; } = "KR10 R1420";

    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    /// <summary>
    /// Same layout as the other LANDALIA six-axis definitions; only the numbers differ.
    /// </summary>
    public LANDALIA_KR10R1420()
    {
        Name = StaticName;
        ShortName = StaticShortName;
        Instance = $"LANDALIA.LANDALIA_KR10R1420";
        
        KinematicsSolver = new Solvers.LANDALIA.LANDALIA_6DOF();
        
        // Rows differ along x and z only; for example row 2 minus row 1 gives an offset of 610 in
        // z (1060 - 450).
        AxisCenter = new System.Numerics.Vector3[6]
        {
            new(0, 0, 0),
            new(150, 0, 450),
            new(150, 0, 1060),
            new(150, 0, 1080),
            new(810, 0, 1080),
            new(890, 0, 1080),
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
            220,
            210,
            270,
            381,
            311,
            492
        };
        
        // Index 1 spans -185 to 65 and index 2 spans -137 to 163, so neither range is centred on
        // zero.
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

        // Written out in full, this is the identity matrix, so the root frame adds no offset or
        // rotation.
        RootCS = new System.Numerics.Matrix4x4(
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1
        );
        
        FlangeCS = (System.Numerics.Matrix4x4)new CoordinateSystem(AxisCenter[5], new System.Numerics.Vector3(0, 0, -1), new System.Numerics.Vector3(0, 1, 0), true);
        
        Geometry = Core.Data.Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR10R1420);
        
        // One default tool under the key "0", so a lookup by that key succeeds on a new instance.
        ToolDictionary = new Dictionary<string, Core.Classes.Tool>
        {
            ["0"] = new Core.Classes.Tool(),
        };
        
        InitialBase = new Core.Classes.Base();
        Data = new Core.Classes.MetaData();
        
        // An empty array rather than null, so callers can enumerate it without a null check.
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
