/*
 * Describes one six-axis arm as an IRobotProperties object by filling every table in the
 * constructor and attaching a new LANDALIA_6DOF solver. The flange frame is derived from the last
 * axis centre, mesh geometry is decoded from an embedded resource, and a single default tool is
 * registered. All properties stay publicly settable, while AxisMap, ExternalAxes and CellGeometry
 * are never assigned here and remain null.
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
public class LANDALIA_KR3060 : IRobotProperties
{
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR3060()
    {
        Name = "LANDALIA KR30/60/HA";
        ShortName = "KR30-60";
        Instance = "LANDALIA.LANDALIA_KR3060";

        this.KinematicsSolver = new LANDALIA_6DOF();

        // There are six centres, one for each index from 0 to 5, and all lie at Y = 0. Consecutive
        // centres differ by 850 in Z (index 1 to 2), 145 in Z (2 to 3), 820 in X (3 to 4) and 170
        // in X (4 to 5).
        this.AxisCenter = new[] {
            new Vector3 (0,0,0),
            new Vector3 (350,0,815),
            new Vector3 (350,0,1665),
            new Vector3 (350,0,1810),
            new Vector3 (1170,0,1810),
            new Vector3 (1340,0,1810)
        };

        this.AxisDirection = new[] {
            new Vector3 (0,0,1),
            new Vector3 (0,-1,0),
            new Vector3 (0,-1,0),
            new Vector3 (-1,0,0),
            new Vector3 (0,-1,0),
            new Vector3 (1,0,0)
        };

        this.AxisSpeed = new float[] {128, 102, 128, 260, 245, 322};
        // These pair by index with AxisRangeMax. Index 1 runs from -135 to 35, a span of 170,
        // while indices 3 and 5 each span 700.
        this.AxisRangeMin = new float[] {-185, -135, -120, -350, -119, -350};
        this.AxisRangeMax = new float[] {185, 35, 158, 350, 119, 350};

        this.RootCS = Matrix4x4.Identity;
        // This must follow the AxisCenter assignment because the flange origin is read from
        // AxisCenter[5], here (1340, 0, 1810). Storing a CoordinateSystem in a Matrix4x4 property
        // relies on a conversion between the two types.
        this.FlangeCS = new CoordinateSystem(this.AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), mod_RobotFl: true);

        Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR3060);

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
    /// Repeats the literal assigned to Name in the constructor; the two are separate copies, so
    /// editing one leaves the other unchanged.
    /// </summary>
    public static string StaticName { get; } = "LANDALIA KR30/60/HA";
    public static string StaticShortName { get; } = "KR30-60";
}
