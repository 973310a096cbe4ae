/*
 * Fills an IRobotProperties record for a small six-axis arm inside its constructor and attaches
 * its own LANDALIA_6DOF solver. The flange frame is derived from the sixth axis centre, meshes
 * come from an embedded resource, and a single default tool is registered. AxisMap, ExternalAxes
 * and CellGeometry receive no value here and remain null.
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
public class LANDALIA_KR3R540 : IRobotProperties
{
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR3R540()
    {
        Name = "LANDALIA Agilus KR3 R540";
        ShortName = "KR3 R540";
        Instance = "LANDALIA.LANDALIA_KR3R540";

        this.KinematicsSolver = new LANDALIA_6DOF();

        // Index 1 sits 20 off the base in X. Consecutive centres then differ by 260 in Z (1 to 2),
        // 20 in Z (2 to 3), 260 in X (3 to 4) and 75 in X (4 to 5).
        this.AxisCenter = new[] {
            new Vector3 (0,0,0),
            new Vector3 (20,0,345),
            new Vector3 (20,0,605),
            new Vector3 (20,0,625),
            new Vector3 (280,0,625),
            new Vector3 (355,0,625)
        };

        this.AxisDirection = new[] {
            new Vector3 (0,0,1),
            new Vector3 (0,-1,0),
            new Vector3 (0,-1,0),
            new Vector3 (-1,0,0),
            new Vector3 (0,-1,0),
            new Vector3 (1,0,0)
        };

        this.AxisSpeed = new float[] {360, 300, 360, 381, 388, 615};
        // Paired with AxisRangeMax by index. Index 1 spans from -170 to 50, which is 220, and
        // index 3 is limited to ±175.
        this.AxisRangeMin = new float[] {-170, -170, -110, -175, -120, -350};
        this.AxisRangeMax = new float[] {170, 50, 155, 175, 120, 350};

        this.RootCS = Matrix4x4.Identity;
        // Must follow the AxisCenter assignment because the origin is AxisCenter[5], here (355, 0,
        // 625).
        this.FlangeCS = new CoordinateSystem(this.AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), mod_RobotFl: true);

        Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR3R540);

        // A single entry keyed "0" with a default Tool.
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
    /// <summary>
    /// Copies the literal used for Name; editing one does not update the other.
    /// </summary>
    public static string StaticName { get; } = "LANDALIA Agilus KR3 R540";
    public static string StaticShortName { get; } = "KR3 R540";
}
