/*
 * Defines one six-axis arm for IRobotProperties consumers. The constructor fills six-entry
 * per-axis arrays that share one index order, attaches a new LANDALIA_6DOF solver, builds the
 * flange frame from the last axis centre and loads display meshes from an embedded resource.
 * Nothing recomputes the derived values if a setter changes an input later.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using System.Numerics;

namespace ZENTANOR.Library.Robots.LANDALIA;

public class LANDALIA_KR200comp : IRobotProperties {
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR200comp() {
        Name = "LANDALIA KR200 comp";
        ShortName = "KR200 comp";
        Instance = "LANDALIA.LANDALIA_KR200comp";

        KinematicsSolver = new Solvers.LANDALIA.LANDALIA_6DOF();
        // All centres lie in the y = 0 plane. From index 1 to index 2 the centre rises 1800 - 750
        // = 1050 in z. Index 3 sits 45 lower than index 2, and from there the centre runs 1350 -
        // 350 = 1000 along x to index 4.
        AxisCenter = new Vector3[] { new Vector3(0, 0, 0), new Vector3(350, 0, 750), new Vector3(350, 0, 1800), new Vector3(350, 0, 1755), new Vector3(1350, 0, 1755), new Vector3(1560, 0, 1755) };
        AxisDirection = new Vector3[] { new Vector3(0, 0, 1), new Vector3(0, -1, 0), new Vector3(0, -1, 0), new Vector3(-1, 0, 0), new Vector3(0, -1, 0), new Vector3(1, 0, 0) };
        AxisSpeed = new float[] { 90, 85, 85, 117, 120, 195 };
        AxisRangeMin = new float[] { -185, -142, -120, -350, -120, -350 };
        // Min and max pair up by index. For index 1 the range is -142 to 0, so that axis never
        // takes a positive value.
        AxisRangeMax = new float[] { 185, 0, 148, 350, 120, 350 };
        RootCS = Matrix4x4.Identity;
        // AxisCenter[5] is copied into the frame here, so replacing AxisCenter afterwards does not
        // move FlangeCS.
        FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), true);
        // The ! only silences the nullable check, so a null result would be stored unchanged.
        Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR200comp)!;
        ToolDictionary = new() { { "0", new() } };
        InitialBase = new();
        Data = new();
        CollisionGeometry = Array.Empty<PolyMesh>();
        RedundancyIndex = 0;
    }
    /// <summary>
    /// Same text as the Name set in the constructor, and readable without creating an instance.
    /// </summary>
    public static string StaticName { get; } = "LANDALIA KR200 comp";
    public static string StaticShortName { get; } = "KR200 comp";

    public IKinematicSolver KinematicsSolver { get; set; }
    /// <summary>
    /// AxisMap, ExternalAxes and CellGeometry are never assigned in this class and stay null until
    /// a caller sets them.
    /// </summary>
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
}
