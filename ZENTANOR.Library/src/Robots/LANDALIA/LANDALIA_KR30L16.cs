/*
 * Builds a complete IRobotProperties record for a six-axis arm in its constructor and attaches a
 * new LANDALIA_6DOF solver. The flange frame is taken from the sixth axis centre, geometry is
 * decoded from an embedded resource, and one default tool is added. AxisMap, ExternalAxes and
 * CellGeometry are not set and stay null until a caller assigns them.
 */
using System.Numerics;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Robots.LANDALIA;
using ZENTANOR.Library.Solvers.LANDALIA;

namespace ZENTANOR.Library.Robots.LANDALIA;

/// <summary>
/// LANDALIA 6-DOF robot model.
/// </summary>
public class LANDALIA_KR30L16 : IRobotProperties
{
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR30L16()
    {
        Name = "LANDALIA KR30L16";
        ShortName = "KR30L16";
        Instance = "LANDALIA.LANDALIA_KR30L16";

        this.KinematicsSolver = new LANDALIA_6DOF();

        // Consecutive centres differ by 1200 in Z (index 1 to 2), 145 in Z (2 to 3), 1545 in X (3
        // to 4) and 158 in X (4 to 5). Each value is stored in a fixed six-slot array.
        this.AxisCenter = new[] {
            new Vector3 (0,0,0),
            new Vector3 (350,0,815),
            new Vector3 (350,0,2015),
            new Vector3 (350,0,2160),
            new Vector3 (1895,0,2160),
            new Vector3 (2053,0,2160)
        };

        this.AxisDirection = new[] {
            new Vector3 (0,0,1),
            new Vector3 (0,-1,0),
            new Vector3 (0,-1,0),
            new Vector3 (-1,0,0),
            new Vector3 (0,-1,0),
            new Vector3 (1,0,0)
        };

        this.AxisSpeed = new float[] {100, 80, 80, 230, 165, 249};
        this.AxisRangeMin = new float[] {-185, -135, -120, -350, -130, -350};
        // Paired with AxisRangeMin by index. Index 4 is symmetric at ±130, while index 1 runs from
        // -135 to 35, a span of 170.
        this.AxisRangeMax = new float[] {185, 35, 158, 350, 130, 350};

        this.RootCS = Matrix4x4.Identity;
        // Relies on AxisCenter already being set, because the origin is AxisCenter[5], (2053, 0,
        // 2160).
        this.FlangeCS = new CoordinateSystem(this.AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), mod_RobotFl: true);

        Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR30L16);

        // Starts with exactly one entry, key "0", holding a default Tool.
        ToolDictionary = new Dictionary<string, Tool> {
            { "0", new Tool()}
        };

        InitialBase = new Base();
        Data = new MetaData();
        // An empty array rather than null, so any loop over collision meshes runs zero times.
        CollisionGeometry = new PolyMesh[0];
        RedundancyIndex = 0;
    }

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
    public ExternalAxis[] ExternalAxes { get; set; }
    public Dictionary<string, Tool> ToolDictionary { get; set; }
    public Base InitialBase { get; set; }
    public MetaData Data { get; set; }
    public PolyMesh CellGeometry { get; set; }
    public int RedundancyIndex { get; set; }
    public static string StaticName { get; } = "LANDALIA KR30L16";
    public static string StaticShortName { get; } = "KR30L16";
}
