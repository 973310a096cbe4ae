/*
 * Defines the IRobotProperties values for one six-axis arm inside the constructor. Each array
 * position matches one joint across AxisCenter, AxisDirection, AxisSpeed and the two range arrays.
 * FlangeCS is then derived from the sixth axis point. AxisMap, ExternalAxes and CellGeometry are
 * not set and stay null.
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
  /// Represents a LANDALIA KR 150-240 R 2900-2 L110-180 robot.
  /// </summary>
  public class LANDALIA_KR150240L110180 : IRobotProperties
  {
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Instance { get; set; } = string.Empty;

    public LANDALIA_KR150240L110180()
    {
      Name = "LANDALIA KR150-240 - 2 L110/180";
      ShortName = "KR150-240 L110-180";
      Instance = "LANDALIA.LANDALIA_KR150240L110180";
      KinematicsSolver = new LANDALIA_6DOF();
      // Index 3 lies 55 below index 2 (1945 against 2000), while the other points climb. The span
      // from axis 3 to index 4 is 1500 (1850 - 350).
      AxisCenter =
      [
        new(0, 0, 0),
        new(350, 0, 750),
        new(350, 0, 2000),
        new(350, 0, 1945),
        new(1850, 0, 1945),
        new(2080, 0, 1945),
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
      AxisSpeed = [110, 110, 100, 170, 170, 238];
      AxisRangeMin = [-185, -146, -119, -350, -125, -350];
      // The upper limit for axis 2 is 0, so that axis can only take non-positive values, down to
      // -146.
      AxisRangeMax = [185, 0, 155, 350, 125, 350];
      RootCS = Matrix4x4.Identity;
      // This uses AxisCenter[5] as its origin, so AxisCenter must already hold six points.
      FlangeCS = new CoordinateSystem(AxisCenter[5], new(0, 0, -1), new(0, 1, 0));
      Geometry = Resources.LANDALIA_KR150240L110180.FromBrotliJson<PolyMesh[]>();
      ToolDictionary = new() { { "0", new Tool() } };
      InitialBase = new Base();
      Data = new MetaData();
      // Collision meshes start as an empty array, separate from the meshes loaded into Geometry.
      // RedundancyIndex starts at 0.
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
    public static string StaticName { get; } = "LANDALIA KR150-240 - 2 L110/180";
    public static string StaticShortName { get; } = "KR150-240 L110-180";
  }
}
