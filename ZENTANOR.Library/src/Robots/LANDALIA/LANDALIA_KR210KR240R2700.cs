/*
 * Describes a six-axis arm whose display name covers two load variants in one class. The
 * constructor writes index-aligned arrays for six axes and hands a fresh LANDALIA_6DOF solver to
 * KinematicsSolver. It derives FlangeCS from the last axis centre and decodes the mesh resource on
 * every construction.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using System.Numerics;

namespace ZENTANOR.Library.Robots.LANDALIA;

public class LANDALIA_KR210KR240R2700 : IRobotProperties {
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR210KR240R2700() {
        Name = "LANDALIA Quantec KR210-KR240 R2700 prime";
        ShortName = "KR210-KR240 R2700";
        Instance = "LANDALIA.LANDALIA_KR210KR240R2700";

        KinematicsSolver = new Solvers.LANDALIA.LANDALIA_6DOF();
        // From index 1 to index 2 the centre rises 1825 - 675 = 1150. Index 3 sits 41 lower than
        // index 2, at 1784. The forearm runs 1550 - 350 = 1200 along x, and the final offset is
        // 1790 - 1550 = 240.
        AxisCenter = new Vector3[] { new Vector3(0, 0, 0), new Vector3(350, 0, 675), new Vector3(350, 0, 1825), new Vector3(350, 0, 1784), new Vector3(1550, 0, 1784), new Vector3(1790, 0, 1784) };
        AxisDirection = new Vector3[] { new Vector3(0, 0, 1), new Vector3(0, -1, 0), new Vector3(0, -1, 0), new Vector3(-1, 0, 0), new Vector3(0, -1, 0), new Vector3(1, 0, 0) };
        AxisSpeed = new float[] { 105, 105, 107, 136, 129, 206 };
        AxisRangeMin = new float[] { -185, -140, -120, -350, -122, -350 };
        // Index 1 is limited to -140 through -5, so it can reach neither zero nor any positive
        // value.
        AxisRangeMax = new float[] { 185, -5, 155, 350, 122, 350 };
        RootCS = Matrix4x4.Identity;
        // The flange frame is built once from AxisCenter[5]. A later change to AxisCenter leaves
        // it at (1790, 0, 1784).
        FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), true);
        // Each new instance decodes the resource again. The ! does not guard against a null
        // result.
        Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR210KR240R2700)!;
        // The table starts with exactly one default Tool under key "0".
        ToolDictionary = new() { { "0", new() } };
        InitialBase = new();
        Data = new();
        CollisionGeometry = Array.Empty<PolyMesh>();
        RedundancyIndex = 0;
    }
    /// <summary>
    /// Holds the same text as Name, for use before any instance exists.
    /// </summary>
    public static string StaticName { get; } = "LANDALIA Quantec KR210-KR240 R2700 prime";
    public static string StaticShortName { get; } = "KR210-KR240 R2700";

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
    /// <summary>
    /// No value is given to ExternalAxes here, and the same holds for AxisMap and CellGeometry, so
    /// all three are null until set.
    /// </summary>
    public ExternalAxis[] ExternalAxes { get; set; }
    public Dictionary<string, Tool> ToolDictionary { get; set; }
    public Base InitialBase { get; set; }
    public MetaData Data { get; set; }
    public PolyMesh CellGeometry { get; set; }
    public int RedundancyIndex { get; set; }
}
