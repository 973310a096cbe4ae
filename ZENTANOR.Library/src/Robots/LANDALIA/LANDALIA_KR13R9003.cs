/*
 * Gives IRobotProperties data for a small six-axis arm, with every value assigned in the
 * constructor. Positions, directions, speeds and joint limits are parallel arrays keyed by joint
 * index. The flange frame is built from the last axis point. AxisMap, ExternalAxes and
 * CellGeometry receive no value and are null on a new instance.
 */
using System.Numerics;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers.LANDALIA;

namespace ZENTANOR.Library.Robots.LANDALIA
{
  /// <summary>
  /// Represents a LANDALIA KR13 R900-3 robot.
  /// </summary>
  public class LANDALIA_KR13R9003 : IRobotProperties
  {
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR13R9003()
    {
      Name = "LANDALIA Agilus ultra KR13 R900-3";
      ShortName = "KR13 R900-3";
      Instance = "LANDALIA.LANDALIA_KR13R9003";
      KinematicsSolver = new LANDALIA_6DOF();
      // The layout is compact. Axis 2 sits 25 ahead and 400 up, axis 3 is 460 above it, and the
      // last point lies 90 beyond index 4 (530 - 440).
      AxisCenter =
      [
        new Vector3(0, 0, 0),
        new Vector3(25, 0, 400),
        new Vector3(25, 0, 860),
        new Vector3(25, 0, 895),
        new Vector3(440, 0, 895),
        new Vector3(530, 0, 895),
      ];
      AxisDirection =
      [
        new Vector3(0, 0, 1),
        new Vector3(0, -1, 0),
        new Vector3(0, -1, 0),
        new Vector3(-1, 0, 0),
        new Vector3(0, -1, 0),
        new Vector3(1, 0, 0),
      ];
      AxisSpeed = [300, 230, 330, 480, 400, 625];
      // Axis 1 is limited to -170..170, axis 4 to -200..200, and axis 6 to the widest range,
      // -355..355.
      AxisRangeMin = [-170, -190, -120, -200, -120, -355];
      AxisRangeMax = [170, 45, 158, 200, 120, 355];
      RootCS = Matrix4x4.Identity;
      // This depends on AxisCenter[5] already being set, so it has to stay below the AxisCenter
      // assignment.
      FlangeCS = new CoordinateSystem(AxisCenter[5], new(0, 0, -1), new(0, 1, 0));
      Geometry = Resources.LANDALIA_KR13R9003.FromBrotliJson<PolyMesh[]>();
      // Each instance gets its own dictionary holding one default Tool under key "0". Tools added
      // to one instance therefore do not appear in another.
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
    public static string StaticName { get; } = "LANDALIA Agilus ultra KR13 R900-3";
    public static string StaticShortName { get; } = "KR13 R900-3";
  }
}
