/*
 * Checks the robot presets and their solvers by round trips: forward kinematics of a pose well
 * inside the joint limits, then inverse kinematics, then forward again, with SamePose comparing
 * the frames. Preset builds a preset from its namespace-relative class name, and Group gives a
 * tool-0 group; ExternalAxisTests reuses both, and SamePose too. Joints picks the test pose from
 * each preset's ranges. Box builds the hull meshes that the collision test places on the arm and
 * in the cell.
 */
using System.Numerics;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;

namespace ZENTANOR.Library.Tests;

/// <summary>The robot presets and their solvers: forward and inverse kinematics agree, reach and collisions are flagged.</summary>
public class KinematicsTests
{
    /// <summary>
    /// Names are relative to ZENTANOR.Library.Robots and loaded from the ZENTANOR.Library assembly.
    /// An unknown name makes Type.GetType return null, which CreateInstance rejects with an
    /// exception.
    /// </summary>
    internal static IRobotProperties Preset(string name) =>
        (IRobotProperties)Activator.CreateInstance(Type.GetType("ZENTANOR.Library.Robots." + name + ", ZENTANOR.Library")!)!;

    internal static PTPMotionGroup Group() => new() { ToolID = "0", Base = new Base() };

    // A pose away from the limits and singularities: each axis a share of its range off the middle.
    static float[] Joints(IRobotProperties robot)
    {
        // There are seven shares, so presets of up to seven axes each get a value.
        float[] share = [0.3f, 0.2f, -0.25f, 0.3f, 0.35f, -0.3f, 0.2f];
        // Each value is the middle of the range plus share times half the span clamped to ±180.
        // For -170..170 and share 0.3 that is 0 + 0.3 × 170 = 51; for -360..360 the span is
        // clamped to 360, giving 54.
        return robot.AxisCenter.Select((_, i) => (robot.AxisRangeMin[i] + robot.AxisRangeMax[i]) / 2f
            + share[i] * (Math.Min(robot.AxisRangeMax[i], 180f) - Math.Max(robot.AxisRangeMin[i], -180f)) / 2f).ToArray();
    }

    internal static void SamePose(Matrix4x4 expected, Matrix4x4 actual)
    {
        // Positions may differ by up to 0.05 mm.
        Assert.True(Vector3.Distance(expected.Translation, actual.Translation) < 0.05f, $"{expected.Translation} != {actual.Translation}");
        var e = new CoordinateSystem(expected);
        var a = new CoordinateSystem(actual);
        // Orientation is checked through the X and Y axis vectors alone, each within 1e-3.
        Assert.True(Vector3.Distance(e.XAxis, a.XAxis) < 1e-3f && Vector3.Distance(e.YAxis, a.YAxis) < 1e-3f);
    }

    [Fact]
    public void EveryRobotPresetBuildsWithItsKinematicsLimitsAndGeometry()
    {
        // Every type below the Robots namespace that implements IRobotProperties counts, so a new
        // preset is picked up here without being listed.
        var presets = typeof(Resources).Assembly.GetTypes()
            .Where(t => (t.Namespace ?? "").StartsWith("ZENTANOR.Library.Robots.") && typeof(IRobotProperties).IsAssignableFrom(t)).ToList();
        // A floor on the count catches a namespace filter that finds few or no presets.
        Assert.True(presets.Count > 70);
        foreach (var type in presets)
        {
            var robot = (IRobotProperties)Activator.CreateInstance(type)!;
            int axes = robot.AxisCenter.Length;
            // The supervisor device alone has no arm.
            Assert.True(axes == 0 ? robot.KinematicsSolver == null : robot.KinematicsSolver != null, type.Name);
            Assert.Equal(axes, robot.AxisDirection.Length);
            Assert.Equal(axes, robot.AxisSpeed.Length);
            Assert.All(Enumerable.Range(0, axes), i => Assert.True(robot.AxisRangeMin[i] < robot.AxisRangeMax[i], type.Name));
            // One mesh more than there are axes, or none for a device without axes.
            Assert.Equal(axes == 0 ? 0 : axes + 1, robot.Geometry.Length);
        }
    }

    [Theory]
    [InlineData("LANDALIA.LANDALIA_KR6R7002")]
    [InlineData("LANDALIA.LANDALIA_LBR12R1260")]
    [InlineData("LANDALIA.LANDALIA_LBR7R800")]
    [InlineData("ABB.ABB_IRB120")]
    [InlineData("ABB.ABB_CRB15000_5_095")]
    [InlineData("FANUC.FANUC_LRMate200iD")]
    [InlineData("UR.UR_5")]
    [InlineData("NEURA.NEURA_LARA_3")]
    [InlineData("NEURA.NEURA_MAIRA_M")]
    [InlineData("IGUS.IGUS_ReBel")]
    public void InverseKinematicsOfAForwardPoseGivesThePoseBackAndAFarPoseIsOutOfReach(string preset)
    {
        var props = Preset(preset);
        var robot = new Robot { Properties = props };
        var solver = props.KinematicsSolver;
        var joints = new JointTarget { AxisValues = Joints(props), Speed = [50f], ExternalAxisValues = new float[6] };

        var pose = solver.ForwardKinematics(joints, robot, Group(), null).CartesianData;
        // The forward result feeds inverse kinematics, and the solution goes forward again. Poses,
        // not joints, are compared, as one pose can have several joint solutions.
        var solved = solver.InverseKinematics(new CartesianTarget(pose) { Speed = [50f] }, robot, Group(), null);
        Assert.True(solved.IsOutOfReach == null || !solved.IsOutOfReach.Contains(true));
        SamePose(pose.Position.Matrix, solver.ForwardKinematics(solved.JointData, robot, Group(), null).CartesianData.Position.Matrix);

        var far = new CartesianTarget(pose) { Speed = [50f] };
        // 20000 mm along world X, because System.Numerics applies the right-hand matrix last;
        // every axis must then be flagged.
        far.Position = new CartesianPosition(pose.Position.Matrix * Matrix4x4.CreateTranslation(20000f, 0f, 0f));
        Assert.All(solver.InverseKinematics(far, robot, Group(), null).IsOutOfReach!, Assert.True);
    }

    [Fact]
    public void AnExternalToolGivesTheSamePostureAsTheFlange()
    {
        var props = Preset("UR.UR_5");
        // Tool 9 is an external frame in the cell at 600, 200, 300 mm with rotations of 30, 0 and
        // 90.
        props.ToolDictionary["9"] = new Tool { ToolID = "9", TCP = new CartesianPosition(600, 200, 300, 30, 0, 90), ToolType = ZENTANOR.Core.Primitives.Enums.FrameType.External };
        var robot = new Robot { Properties = props };
        var joints = new JointTarget { AxisValues = [92f, -33f, -114f, 165f, -133f, -66f], Speed = [50f], ExternalAxisValues = new float[6] };
        var external = Group();
        external.ToolID = "9";
        // For the same joints, the posture from the flange group and from the external-tool group
        // must match.
        Assert.Equal(props.KinematicsSolver.ForwardKinematics(joints, robot, Group(), null).CartesianData.Posture,
            props.KinematicsSolver.ForwardKinematics(joints, robot, external, null).CartesianData.Posture);
    }

    [Theory]
    [InlineData("UR.UR_5")]
    [InlineData("FANUC.FANUC_LRMate200iD")]
    [InlineData("LANDALIA.LANDALIA_LBR12R1260")]
    public void AMissingPostureSolvesWithTheDefaultPosture(string preset)
    {
        var props = Preset(preset);
        var robot = new Robot { Properties = props };
        var pose = props.KinematicsSolver.ForwardKinematics(new JointTarget { AxisValues = Joints(props), Speed = [50f], ExternalAxisValues = new float[6] }, robot, Group(), null).CartesianData;
        // Posture is forced to null, and the solver must still return joints.
        Assert.NotNull(props.KinematicsSolver.InverseKinematics(new CartesianTarget(pose) { Speed = [50f], Posture = null! }, robot, Group(), null).JointData);
    }

    [Fact]
    public void ALinkInsideCollisionGeometryFlagsTheAxisThatMovesIt()
    {
        var props = Preset("LANDALIA.LANDALIA_KR6R7002");
        // The forearm, moved by A3, as a box hull between A4 and A5.
        props.Geometry[3] = Box(props.AxisCenter[3], props.AxisCenter[4]);
        var robot = new Robot { Properties = props };
        // Joints 0, -90, 90, 0, 0, 0. The same sample is checked three times, and its IsColliding
        // is read after each check.
        var sample = new SimulationData { JointData = new JointTarget { AxisValues = [0f, -90f, 90f, 0f, 0f, 0f], Speed = [50f] } };

        // A cell obstacle around the A5 centre, 20 mm each way in X and, after Box's padding, 60
        // mm each way in Y and Z.
        props.CollisionGeometry = [Box(props.AxisCenter[4] - new Vector3(20f), props.AxisCenter[4] + new Vector3(20f))];
        props.KinematicsSolver.CollisionCheck.CheckCollision(ref robot, ref sample, Group());
        // Index 2 is A3, the axis whose link geometry was replaced.
        Assert.Equal([false, false, true, false, false, false], sample.IsColliding);

        // The tool, modelled about the world origin, sits on the flange and flags the last axis.
        props.ToolDictionary["0"] = new Tool { ToolGeometry = Box(new Vector3(-10f, 0f, 60f), new Vector3(10f, 0f, 80f)) };
        // The tool's near end, 60 mm along Z, mapped through FlangeCS.
        var tip = Vector3.Transform(new Vector3(0f, 0f, 60f), props.FlangeCS);
        props.CollisionGeometry = [Box(tip - Vector3.UnitX, tip + Vector3.UnitX)];
        props.KinematicsSolver.CollisionCheck.CheckCollision(ref robot, ref sample, Group());
        // Only the last axis, which carries the tool, is flagged.
        Assert.Equal([false, false, false, false, false, true], sample.IsColliding);

        // Turning A1 half round takes the forearm away.
        sample.JointData.AxisValues[0] = 180f;
        props.KinematicsSolver.CollisionCheck.CheckCollision(ref robot, ref sample, Group());
        Assert.DoesNotContain(true, sample.IsColliding!);
    }

    /// <summary>
    /// Bits 0, 1 and 2 of i pick from or to for X, Y and Z, giving the eight corners. Y and Z grow
    /// 40 mm outward on both sides but X does not, so two points with equal Y still give an 80 mm
    /// thick hull.
    /// </summary>
    static PolyMesh Box(Vector3 from, Vector3 to)
    {
        var hull = new Mesh();
        for (int i = 0; i < 8; i++)
            hull.Vertices.Add(new Vector3((i & 1) == 0 ? from.X : to.X, (i & 2) == 0 ? from.Y - 40f : to.Y + 40f, (i & 4) == 0 ? from.Z - 40f : to.Z + 40f));
        var mesh = new PolyMesh();
        mesh.CollisionConvexHull.Add(hull);
        return mesh;
    }
}
