/*
 * Describes one six-axis arm as an IRobotProperties object. The constructor fills per-axis arrays
 * whose entries correspond by index. It builds the flange frame from AxisCenter[5] and
 * deserializes the mesh set from the embedded resource. The public setters allow every value to be
 * swapped afterwards, but derived values are not refreshed.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using System.Numerics;

namespace ZENTANOR.Library.Robots.LANDALIA;

public class LANDALIA_KR210R31002 : IRobotProperties {
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR210R31002() {
        Name = "LANDALIA Quantec-2 KR210 R3100";
        ShortName = "KR210 R3100-2";
        Instance = "LANDALIA.LANDALIA_KR210R31002";

        KinematicsSolver = new Solvers.LANDALIA.LANDALIA_6DOF();
        // From index 1 to index 2 the centre rises 1995 - 645 = 1350. Index 3 sits 115 higher than
        // index 2, at 2110. The forearm spans 1750 - 330 = 1420 along x, and the last offset is
        // 1990 - 1750 = 240.
        AxisCenter = new Vector3[] { new Vector3(0, 0, 0), new Vector3(330, 0, 645), new Vector3(330, 0, 1995), new Vector3(330, 0, 2110), new Vector3(1750, 0, 2110), new Vector3(1990, 0, 2110) };
        AxisDirection = new Vector3[] { new Vector3(0, 0, 1), new Vector3(0, -1, 0), new Vector3(0, -1, 0), new Vector3(-1, 0, 0), new Vector3(0, -1, 0), new Vector3(1, 0, 0) };
        AxisSpeed = new float[] { 105, 94, 100, 138, 129, 206 };
        AxisRangeMin = new float[] { -185, -140, -120, -350, -123, -350 };
        // For index 1 the range is -140 to -5, which excludes zero. Index 2 allows -120 to 168.
        AxisRangeMax = new float[] { 185, -5, 168, 350, 123, 350 };
        RootCS = Matrix4x4.Identity;
        // The origin is a copy of AxisCenter[5], namely (1990, 0, 2110). Reassigning AxisCenter
        // does not update it.
        FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), true);
        // The ! suppresses only the nullable warning, so a null from the decoder is kept as it is.
        Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR210R31002)!;
        ToolDictionary = new() { { "0", new() } };
        InitialBase = new();
        Data = new();
        CollisionGeometry = Array.Empty<PolyMesh>();
        RedundancyIndex = 0;
    }
    /// <summary>
    /// Mirrors the Name assigned in the constructor, and is available statically.
    /// </summary>
    public static string StaticName { get; } = "LANDALIA Quantec-2 KR210 R3100";
    public static string StaticShortName { get; } = "KR210 R3100-2";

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
    /// ExternalAxes, AxisMap and CellGeometry receive no value here and remain null.
    /// </summary>
    public ExternalAxis[] ExternalAxes { get; set; }
    public Dictionary<string, Tool> ToolDictionary { get; set; }
    public Base InitialBase { get; set; }
    public MetaData Data { get; set; }
    public PolyMesh CellGeometry { get; set; }
    public int RedundancyIndex { get; set; }
}
