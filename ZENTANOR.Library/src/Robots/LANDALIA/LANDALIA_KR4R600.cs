/*
 * Describes a six-axis arm as an IRobotProperties object whose constructor assigns every table and
 * a new LANDALIA_6DOF solver. The flange frame is derived from the last axis centre, geometry is
 * decoded from an embedded resource, and one default tool is added. AxisMap, ExternalAxes and
 * CellGeometry are not assigned and remain null.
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
public class LANDALIA_KR4R600 : IRobotProperties
{
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR4R600()
    {
        Name = "LANDALIA Agilus KR4 R600";
        ShortName = "KR4 R600";
        Instance = "LANDALIA.LANDALIA_KR4R600";

        this.KinematicsSolver = new LANDALIA_6DOF();

        // Indices 0 to 3 all sit at X = 0, so the first four centres lie on the Z axis at heights
        // 0, 330, 620 and 640. Indices 4 and 5 then step 310 and 75 along X.
        this.AxisCenter = new[] {
            new Vector3 (0,0,0),
            new Vector3 (0,0,330),
            new Vector3 (0,0,620),
            new Vector3 (0,0,640),
            new Vector3 (310,0,640),
            new Vector3 (385,0,640)
        };

        this.AxisDirection = new[] {
            new Vector3 (0,0,1),
            new Vector3 (0,-1,0),
            new Vector3 (0,-1,0),
            new Vector3 (-1,0,0),
            new Vector3 (0,-1,0),
            new Vector3 (1,0,0)
        };

        this.AxisSpeed = new float[] {360, 360, 488, 600, 529, 800};
        // Index 1 runs from -195 to 40, a span of 235, wider on the negative side than in any
        // other model here.
        this.AxisRangeMin = new float[] {-170, -195, -115, -185, -120, -350};
        this.AxisRangeMax = new float[] {170, 40, 150, 185, 120, 350};

        this.RootCS = Matrix4x4.Identity;
        // The origin is AxisCenter[5], (385, 0, 640), so this must follow the centre assignment.
        this.FlangeCS = new CoordinateSystem(this.AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), mod_RobotFl: true);

        Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR4R600);

        // Begins with one entry, key "0", holding a default Tool.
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
    /// Holds the same literal given to Name; the two are separate copies.
    /// </summary>
    public static string StaticName { get; } = "LANDALIA Agilus KR4 R600";
    public static string StaticShortName { get; } = "KR4 R600";
}
