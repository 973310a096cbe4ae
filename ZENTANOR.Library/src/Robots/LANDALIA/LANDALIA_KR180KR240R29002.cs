/*
 * Builds the IRobotProperties description of one six-axis arm in its constructor. The joint
 * positions, directions, speeds and limits are parallel six-entry arrays. The flange frame reuses
 * the final axis point. AxisMap, ExternalAxes and CellGeometry have no assignment and remain null.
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
  /// Represents a LANDALIA KR180/240 R2900-2 robot.
  /// </summary>
  public class LANDALIA_KR180KR240R29002 : IRobotProperties
  {
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR180KR240R29002()
    {
      Name = "LANDALIA Quantec-2 KR180-KR240 R2900";
      ShortName = "KR180-KR240 R2900-2";
      Instance = "LANDALIA.LANDALIA_KR180KR240R29002";
      KinematicsSolver = new LANDALIA_6DOF();
      // Axis 3 lies 1350 above axis 2 (1995 - 645), with a further 115 up to index 3. Index 5 sits
      // 240 beyond index 4 (1790 - 1550).
      AxisCenter =
      [
        new(0, 0, 0),
        new(330, 0, 645),
        new(330, 0, 1995),
        new(330, 0, 2110),
        new(1550, 0, 2110),
        new(1790, 0, 2110),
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
      AxisSpeed = [105, 107, 114, 179, 172, 219];
      AxisRangeMin = [-185, -140, -120, -350, -123, -350];
      // The maximum for axis 2 is -5, so its whole range, -140 to -5, is negative and excludes 0.
      AxisRangeMax = [185, -5, 168, 350, 123, 350];
      RootCS = Matrix4x4.Identity;
      // The origin comes from AxisCenter[5], which makes this line depend on the earlier
      // AxisCenter assignment.
      FlangeCS = new CoordinateSystem(AxisCenter[5], new(0, 0, -1), new(0, 1, 0));
      Geometry = Resources.LANDALIA_KR180KR240R29002.FromBrotliJson<PolyMesh[]>();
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
    /// <summary>
    /// These are static copies of the Name and ShortName text set in the constructor. They can be
    /// read without creating an instance.
    /// </summary>
    public static string StaticName { get; } = "LANDALIA Quantec-2 KR180-KR240 R2900";
    public static string StaticShortName { get; } = "KR180-KR240 R2900-2";
  }
}
