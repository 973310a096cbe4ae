/*
 * Constructs an IRobotProperties description of a six-axis arm with fixed per-axis tables and a
 * new LANDALIA_6DOF solver. The flange frame is computed from the last axis centre, geometry is
 * decoded from an embedded resource, and a default tool is stored under one key. AxisMap,
 * ExternalAxes and CellGeometry are never assigned here and stay null.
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
public class LANDALIA_KR480R3330 : IRobotProperties
{
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR480R3330()
    {
        Name = "LANDALIA Fortec KR480 R3330 MT";
        ShortName = "KR480 R3330";
        Instance = "LANDALIA.LANDALIA_KR480R3330";

        this.KinematicsSolver = new LANDALIA_6DOF();

        // The last three centres share Z = 2290. Index 3 to 4 differs by 1525 in X (2025 - 500),
        // and index 4 to 5 differs by 290.
        this.AxisCenter = new[] {
            new Vector3 (0,0,0),
            new Vector3 (500,0,1045),
            new Vector3 (500,0,2345),
            new Vector3 (500,0,2290),
            new Vector3 (2025,0,2290),
            new Vector3 (2315,0,2290)
        };

        this.AxisDirection = new[] {
            new Vector3 (0,0,1),
            new Vector3 (0,-1,0),
            new Vector3 (0,-1,0),
            new Vector3 (-1,0,0),
            new Vector3 (0,-1,0),
            new Vector3 (1,0,0)
        };

        this.AxisSpeed = new float[] {45, 45, 45, 90, 83, 130};
        // Index 2 runs from -100 to 144, a span of 244, while indices 3 and 5 each span 700.
        this.AxisRangeMin = new float[] {-185, -130, -100, -350, -120, -350};
        this.AxisRangeMax = new float[] {185, 20, 144, 350, 120, 350};

        this.RootCS = Matrix4x4.Identity;
        // Reads AxisCenter[5], (2315, 0, 2290), as the origin, so AxisCenter has to be set first.
        this.FlangeCS = new CoordinateSystem(this.AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), mod_RobotFl: true);

        // Decoded from the resource that shares this class's name, on every construction.
        Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR480R3330);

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
    /// Repeats the literal assigned to Name in the constructor as a separate copy.
    /// </summary>
    public static string StaticName { get; } = "LANDALIA Fortec KR480 R3330 MT";
    public static string StaticShortName { get; } = "KR480 R3330";
}
