/*
 * Sets up one six-axis arm definition in a single constructor pass and exposes the results as
 * settable properties. The axis arrays are parallel and six long, so a change to one row must be
 * matched in the others for the same index. The flange frame depends on AxisCenter, so the
 * assignment order in the constructor matters, while AxisMap, ExternalAxes and CellGeometry are
 * never filled.
 */
using ZENTANOR.Core.Geometry;

namespace ZENTANOR.Library.Robots.LANDALIA;

public class LANDALIA_KR120KR210R27002 : Core.Interfaces.IRobotProperties
{
    public static string StaticName { get; } = "LANDALIA Quantec-2 KR120-KR210 R2700";
    public static string StaticShortName { get; } = "KR120-KR210 R2700-2";

    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR120KR210R27002()
    {
        Name = StaticName;
        ShortName = StaticShortName;
        Instance = $"LANDALIA.LANDALIA_KR120KR210R27002";
        
        KinematicsSolver = new Solvers.LANDALIA.LANDALIA_6DOF();

        // Row 2 minus row 1 gives a z offset of 1150 (1795 - 645); rows 3 to 5 share z 1910 and
        // step along x.
        AxisCenter = new System.Numerics.Vector3[6]
        {
            new(0, 0, 0),
            new(330, 0, 645),
            new(330, 0, 1795),
            new(330, 0, 1910),
            new(1550, 0, 1910),
            new(1790, 0, 1910),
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
        
        // Index 4 is limited to ±123 and index 3 to ±350.
        AxisRangeMin = new float[6]
        {
            -185,
            -140,
            -120,
            -350,
            -123,
            -350
        };
        
        // Index 1 tops out at -5, so a value of 0 on that axis falls outside its range.
        AxisRangeMax = new float[6]
        {
            +185,
            -5,
            168,
            350,
            123,
            350
        };

        RootCS = new System.Numerics.Matrix4x4(
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1
        );
        
        // Origin comes from AxisCenter[5], (1790, 0, 1910); AxisCenter must be assigned before
        // this line or the indexer throws.
        FlangeCS = (System.Numerics.Matrix4x4)new CoordinateSystem(AxisCenter[5], new System.Numerics.Vector3(0, 0, -1), new System.Numerics.Vector3(0, 1, 0), true);
        
        // Decodes the compressed mesh array from the resource each time an instance is created.
        Geometry = Core.Data.Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR120KR210R27002);
        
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
