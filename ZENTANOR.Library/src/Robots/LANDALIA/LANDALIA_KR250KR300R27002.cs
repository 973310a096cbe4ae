/*
 * Describes one six-axis arm as an IRobotProperties object. The constructor sets per-axis arrays
 * in a shared index order and a new solver instance. It derives FlangeCS from the last axis centre
 * and loads meshes from the embedded resource. Values set through the public setters later are not
 * propagated into FlangeCS or any other derived value.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using System.Numerics;

namespace ZENTANOR.Library.Robots.LANDALIA;

/// <summary>
/// Same layout as the other arm classes; the base offsets match LANDALIA_KR210R31002, with shorter
/// links.
/// </summary>
public class LANDALIA_KR250KR300R27002 : IRobotProperties {
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR250KR300R27002() {
        Name = "LANDALIA Quantec-2 KR250-KR300 R2700";
        ShortName = "KR250-KR300 R2700-2";
        Instance = "LANDALIA.LANDALIA_KR250KR300R27002";

        KinematicsSolver = new Solvers.LANDALIA.LANDALIA_6DOF();
        // From index 1 to index 2 the centre rises 1795 - 645 = 1150. Index 3 sits 115 higher than
        // index 2, at 1910. The forearm runs 1550 - 330 = 1220 along x, and the final offset is
        // 1790 - 1550 = 240. The x values of 1550 and 1790 also appear in
        // LANDALIA_KR210KR240R2700, though that class places them at a height of 1784.
        AxisCenter = new Vector3[] { new Vector3(0, 0, 0), new Vector3(330, 0, 645), new Vector3(330, 0, 1795), new Vector3(330, 0, 1910), new Vector3(1550, 0, 1910), new Vector3(1790, 0, 1910) };
        AxisDirection = new Vector3[] { new Vector3(0, 0, 1), new Vector3(0, -1, 0), new Vector3(0, -1, 0), new Vector3(-1, 0, 0), new Vector3(0, -1, 0), new Vector3(1, 0, 0) };
        AxisSpeed = new float[] { 105, 101, 107, 140, 113, 180 };
        AxisRangeMin = new float[] { -185, -140, -120, -350, -125, -350 };
        // Index 1 is held between -140 and -5, so zero is outside its range. Index 4 spans -125 to
        // 125.
        AxisRangeMax = new float[] { 185, -5, 168, 350, 125, 350 };
        RootCS = Matrix4x4.Identity;
        // The origin is copied from AxisCenter[5], namely (1790, 0, 1910), and is not tied to the
        // array afterwards.
        FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), true);
        // The resource is decoded per instance, and the ! does not check for null.
        Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR250KR300R27002)!;
        ToolDictionary = new() { { "0", new() } };
        InitialBase = new();
        Data = new();
        CollisionGeometry = Array.Empty<PolyMesh>();
        RedundancyIndex = 0;
    }
    /// <summary>
    /// Holds the same text as Name for static access.
    /// </summary>
    public static string StaticName { get; } = "LANDALIA Quantec-2 KR250-KR300 R2700";
    public static string StaticShortName { get; } = "KR250-KR300 R2700-2";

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
    /// ExternalAxes, AxisMap and CellGeometry are not assigned here and stay null unless a caller
    /// sets them.
    /// </summary>
    public ExternalAxis[] ExternalAxes { get; set; }
    public Dictionary<string, Tool> ToolDictionary { get; set; }
    public Base InitialBase { get; set; }
    public MetaData Data { get; set; }
    public PolyMesh CellGeometry { get; set; }
    public int RedundancyIndex { get; set; }
}
