/*
 * Sets up a six-axis arm as an IRobotProperties instance, with all tables assigned in the
 * constructor and a new LANDALIA_6DOF solver attached. The flange frame reads the last axis
 * centre, so it is built after AxisCenter, and geometry is decoded from an embedded resource.
 * Members not touched by the constructor (AxisMap, ExternalAxes, CellGeometry) stay null.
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
public class LANDALIA_KR3605002 : IRobotProperties
{
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR3605002()
    {
        Name = "LANDALIA KR360-500-2";
        ShortName = "KR360-500-2";
        Instance = "LANDALIA.LANDALIA_KR3605002";

        this.KinematicsSolver = new LANDALIA_6DOF();

        // Consecutive centres differ by 1300 in Z (index 1 to 2), 55 in Z (2 to 3), 1025 in X (3
        // to 4) and 290 in X (4 to 5).
        this.AxisCenter = new[] {
            new Vector3 (0,0,0),
            new Vector3 (500,0,1045),
            new Vector3 (500,0,2345),
            new Vector3 (500,0,2400),
            new Vector3 (1525,0,2400),
            new Vector3 (1815,0,2400)
        };

        this.AxisDirection = new[] {
            new Vector3 (0,0,1),
            new Vector3 (0,-1,0),
            new Vector3 (0,-1,0),
            new Vector3 (-1,0,0),
            new Vector3 (0,-1,0),
            new Vector3 (1,0,0)
        };

        // One value per axis index; the lowest here is 69, shared by indices 0 to 2, and the
        // highest is 120 at index 5.
        this.AxisSpeed = new float[] {69, 69, 69, 77, 76, 120};
        this.AxisRangeMin = new float[] {-185, -130, -94, -350, -118, -350};
        // Index 2 runs from -94 to 150, a span of 244, and index 1 from -130 to 20, a span of 150.
        this.AxisRangeMax = new float[] {185, 20, 150, 350, 118, 350};

        this.RootCS = Matrix4x4.Identity;
        // The origin is AxisCenter[5], (1815, 0, 2400), so moving this line above the AxisCenter
        // assignment would read a null array.
        this.FlangeCS = new CoordinateSystem(this.AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), mod_RobotFl: true);

        Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR3605002);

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
    /// Holds the same literal that the constructor gives Name; the two are independent copies.
    /// </summary>
    public static string StaticName { get; } = "LANDALIA KR360-500-2";
    public static string StaticShortName { get; } = "KR360-500-2";
}
