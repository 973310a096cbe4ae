/*
 * Builds editable robot descriptions from an existing IRobotProperties object.
 * CloneForModification takes one of two paths: it creates a new instance of the source's own type
 * through a public parameterless constructor, or it wraps the source in a CustomRobotProperties
 * through the copying constructor. That constructor assigns each interface property in turn.
 * Arrays, the tool dictionary and Data therefore end up shared with the source, while the matrix
 * values are copied.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Geometry;
using Vector3 = System.Numerics.Vector3;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace ZENTANOR.Core.Classes;

public class CustomRobotProperties : IRobotProperties
{
    public IKinematicSolver KinematicsSolver { get; set; }
    public AxisName[] AxisMap { get; set; }
    public Vector3[] AxisCenter { get; set; }
    public Vector3[] AxisDirection { get; set; }
    public Matrix4x4 RootCS { get; set; }
    public Matrix4x4 FlangeCS { get; set; }
    public float[] AxisSpeed { get; set; }
    public float[] AxisRangeMin { get; set; }
    public float[] AxisRangeMax { get; set; }
    public string Name { get; set; }
    public string ShortName { get; set; }
    public string Instance { get; set; }
    public PolyMesh[] Geometry { get; set; }
    public PolyMesh[] CollisionGeometry { get; set; }
    public PolyMesh CellGeometry { get; set; }
    public bool UseMeshesFromInstance { get; set; }
    public Dictionary<string, Tool> ToolDictionary { get; set; }
    public Base InitialBase { get; set; }
    public ExternalAxis[] ExternalAxes { get; set; }
    public int RedundancyIndex { get; set; }
    public MetaData Data { get; set; } = new();

    /// <summary>Creates a fresh instance of the robot's own type when it has a parameterless constructor; otherwise
    /// returns a copy wrapped in <see cref="CustomRobotProperties"/>.</summary>
    public static IRobotProperties CloneForModification(IRobotProperties robot)
    {
        // GetConstructor with Type.EmptyTypes finds only a public parameterless instance
        // constructor. The new object is filled by that constructor, so none of robot's current
        // values carry over.
        if (robot.GetType().GetConstructor(Type.EmptyTypes) != null)
        {
            return (IRobotProperties)Activator.CreateInstance(robot.GetType())!;
        }

        // UseMeshesFromInstance is not part of the interface copy. A CustomRobotProperties source
        // passes its own value through; for any other source the flag is true exactly when
        // Instance is non-empty.
        var clone = new CustomRobotProperties(robot)
        {
            UseMeshesFromInstance = robot is CustomRobotProperties source
                ? source.UseMeshesFromInstance
                : !string.IsNullOrEmpty(robot.Instance)
        };

        return clone;
    }

    /// <summary>
    /// Replacing an array on this object leaves the source untouched, but writing into a shared
    /// array or dictionary changes both objects.
    /// </summary>
    public CustomRobotProperties(IRobotProperties robot)
    {
        KinematicsSolver = robot.KinematicsSolver;
        AxisMap = robot.AxisMap;
        AxisCenter = robot.AxisCenter;
        AxisDirection = robot.AxisDirection;
        RootCS = robot.RootCS;
        FlangeCS = robot.FlangeCS;
        AxisSpeed = robot.AxisSpeed;
        AxisRangeMin = robot.AxisRangeMin;
        AxisRangeMax = robot.AxisRangeMax;
        Name = robot.Name;
        ShortName = robot.ShortName;
        Instance = robot.Instance;
        Geometry = robot.Geometry;
        CollisionGeometry = robot.CollisionGeometry;
        CellGeometry = robot.CellGeometry;
        ToolDictionary = robot.ToolDictionary;
        InitialBase = robot.InitialBase;
        ExternalAxes = robot.ExternalAxes;
        RedundancyIndex = robot.RedundancyIndex;
        Data = robot.Data;
    }
}
