/*
 * Populates an IRobotProperties description of a six-axis arm entirely in its constructor and
 * pairs it with a fresh LANDALIA_6DOF solver. Joint centres, directions, speeds and limits are
 * fixed six-entry arrays, and the flange frame depends on the last centre, so the order of
 * assignments matters. AxisMap, ExternalAxes and CellGeometry are left unassigned and therefore
 * null.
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
public class LANDALIA_KR3070R2100 : IRobotProperties
{
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR3070R2100()
    {
        Name = "LANDALIA Iontec KR30-70 R2100";
        ShortName = "KR30-70 R2100";
        Instance = "LANDALIA.LANDALIA_KR3070R2100";

        this.KinematicsSolver = new LANDALIA_6DOF();

        // All six centres lie in the Y = 0 plane. Consecutive centres differ by 890 in Z (index 1
        // to 2), 50 in Z (2 to 3), 1035 in X (3 to 4) and 185 in X (4 to 5).
        this.AxisCenter = new[] {
            new Vector3 (0,0,0),
            new Vector3 (175,0,575),
            new Vector3 (175,0,1465),
            new Vector3 (175,0,1515),
            new Vector3 (1210,0,1515),
            new Vector3 (1395,0,1515)
        };

        // Unit vectors paired by index with AxisCenter: index 0 points along +Z, indices 1, 2 and
        // 4 along -Y, index 3 along -X and index 5 along +X.
        this.AxisDirection = new[] {
            new Vector3 (0,0,1),
            new Vector3 (0,-1,0),
            new Vector3 (0,-1,0),
            new Vector3 (-1,0,0),
            new Vector3 (0,-1,0),
            new Vector3 (1,0,0)
        };

        this.AxisSpeed = new float[] {180, 165, 180, 250, 250, 360};
        this.AxisRangeMin = new float[] {-185, -175, -120, -180, -125, -350};
        // Index 1 allows -175 to 60, a span of 235, and index 3 is limited to ±180, narrower than
        // the ±350 of index 5.
        this.AxisRangeMax = new float[] {185, 60, 165, 180, 125, 350};

        this.RootCS = Matrix4x4.Identity;
        // The origin comes from AxisCenter[5], (1395, 0, 1515), so this line has to run after the
        // centres are filled.
        this.FlangeCS = new CoordinateSystem(this.AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), mod_RobotFl: true);

        // Decoded from the resource named after this class, once for every instance constructed.
        Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR3070R2100);

        ToolDictionary = new Dictionary<string, Tool> {
            { "0", new Tool()}
        };

        InitialBase = new Base();
        Data = new MetaData();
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
    public static string StaticName { get; } = "LANDALIA Iontec KR30-70 R2100";
    public static string StaticShortName { get; } = "KR30-70 R2100";
}
