/*
 * Holds a fixed description of a six-axis arm for IRobotProperties, built entirely in the
 * constructor. Axis points, directions, speeds and limits sit in parallel arrays indexed by joint.
 * The flange frame is derived from the last axis point. AxisMap, ExternalAxes and CellGeometry are
 * left unassigned and remain null unless a caller sets them.
 */
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers.LANDALIA;
using System.Numerics;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Data;

namespace ZENTANOR.Library.Robots.LANDALIA
{
  /// <summary>
  /// Represents a LANDALIA KR125-200/2 robot.
  /// </summary>
  public class LANDALIA_KR125200 : IRobotProperties
  {
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR125200()
    {
      Name = "LANDALIA KR125/2-200/2";
      ShortName = "KR125-200";
      Instance = "LANDALIA.LANDALIA_KR125200";
      KinematicsSolver = new LANDALIA_6DOF();
      // The point at index 4 sits 1000 ahead of axis 3 along X (1410 - 410). Index 5 is another
      // 210 further out (1620 - 1410).
      AxisCenter =
      [
        new(0, 0, 0),
        new(410, 0, 865),
        new(410, 0, 1865),
        new(410, 0, 1910),
        new(1410, 0, 1910),
        new(1620, 0, 1910),
      ];
      AxisDirection =
      [
        new(0, 0, 1),
        new(0, -1, 0),
        new(0, -1, 0),
        new(-1, 0, 0),
        new(0, -1, 0),
        new(1, 0, 0),
      ];
      AxisSpeed = [100, 100, 100, 154, 167, 251];
      AxisRangeMin = [-185, -130, -120, -350, -120, -350];
      // Axis 2 has an upper limit of only 3, so its range of -130 to 3 lies almost entirely below
      // zero.
      AxisRangeMax = [185, 3, 148, 350, 120, 350];
      RootCS = Matrix4x4.Identity;
      // This step comes after AxisCenter because it takes its origin from AxisCenter[5]. Moving it
      // earlier would read a null array.
      FlangeCS = new CoordinateSystem(AxisCenter[5], new(0, 0, -1), new(0, 1, 0));
      Geometry = Resources.LANDALIA_KR125200.FromBrotliJson<PolyMesh[]>();
      // The dictionary starts with a single default Tool stored under key "0".
      ToolDictionary = new() { { "0", new Tool() } };
      InitialBase = new Base();
      Data = new MetaData();
      CollisionGeometry = [];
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
    public static string StaticName { get; } = "LANDALIA KR125/2-200/2";
    public static string StaticShortName { get; } = "KR125-200";
  }
}
