/*
 * Supplies IRobotProperties data for one six-axis arm, all set up in the constructor. The per-axis
 * arrays line up by index, so entry 1 of AxisCenter, AxisDirection, AxisSpeed and both range
 * arrays describes the same joint. FlangeCS is computed from AxisCenter[5], which fixes the order
 * of assignments. AxisMap, ExternalAxes and CellGeometry stay null.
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
  /// Represents a LANDALIA KR12/KR20 R1810 robot.
  /// </summary>
  public class LANDALIA_KR12KR20R1810 : IRobotProperties
  {
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR12KR20R1810()
    {
      Name = "LANDALIA Cybertech KR12-KR20 R1810";
      ShortName = "KR12-KR20 R1810";
      Instance = "LANDALIA.LANDALIA_KR12KR20R1810";
      KinematicsSolver = new LANDALIA_6DOF();
      // Axis 2 is offset 160 along X and 520 up from the base origin. Axis 3 lies 780 above it
      // (1300 - 520).
      AxisCenter =
      [
        new Vector3(0, 0, 0),
        new Vector3(160, 0, 520),
        new Vector3(160, 0, 1300),
        new Vector3(160, 0, 1450),
        new Vector3(1020, 0, 1450),
        new Vector3(1173, 0, 1450),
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
      // Values are listed per axis in index order. Axis 6 has the largest figure, at 630.
      AxisSpeed = [200, 175, 190, 430, 430, 630];
      // Read each entry together with AxisRangeMax at the same index. Axis 2 runs from -185 to 65,
      // and axis 3 from -138 to 175.
      AxisRangeMin = [-185, -185, -138, -350, -130, -350];
      AxisRangeMax = [185, 65, 175, 350, 130, 350];
      RootCS = Matrix4x4.Identity;
      // The origin is taken from AxisCenter[5], so this assignment must follow the AxisCenter
      // array.
      FlangeCS = new CoordinateSystem(AxisCenter[5], new(0, 0, -1), new(0, 1, 0));
      // The meshes are deserialized as a PolyMesh array from the resource of the same name. This
      // happens on every construction.
      Geometry = Resources.LANDALIA_KR12KR20R1810.FromBrotliJson<PolyMesh[]>();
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
    public static string StaticName { get; } = "LANDALIA Cybertech KR12-KR20 R1810";
    public static string StaticShortName { get; } = "KR12-KR20 R1810";
  }
}
