/*
 * Checks each external-axis preset's shape, the library catalog's description of the presets, and
 * that forward and inverse kinematics follow a rail or a positioner. Preset, Group and SamePose
 * come from KinematicsTests through the static using, so these tests share its robot construction
 * and pose tolerance.
 */
using System.Numerics;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.ExternalAxes.LANDALIA;
using ZENTANOR.Library.ExternalAxes.NEURA;
using static ZENTANOR.Library.Tests.KinematicsTests;

namespace ZENTANOR.Library.Tests;

/// <summary>The external-axis presets, the catalog that describes them, and a LANDALIA robot moved by them.</summary>
public class ExternalAxisTests
{
    [Fact]
    public void EachExternalAxisPresetBuildsWithOneRangeAndSpeedPerValueAndItsPieces()
    {
        var position = new CartesianPosition(1500f, 0f, 500f, 0f, 0f, 0f);
        // All presets share one base position; the modular rail also takes two travel limits and a
        // direction.
        ExternalAxis[] presets =
        [
            new LANDALIA_KL4000(position), new LANDALIA_KL4000_Modular(position, 1500f, -1500f, Vector3.UnitY), new LANDALIA_KP1V(position),
            new LANDALIA_DKP400(position), new LANDALIA_DKP500(position), new LANDALIA_KP2HV500(position), new NEURA_MAV500()
        ];
        foreach (var axis in presets)
        {
            // The solver's degree-of-freedom count for the axis type fixes how many ranges and
            // speeds each preset needs.
            int values = Solvers.Generic.Solver.GetDofCount(axis.AxisType);
            Assert.Equal(values, axis.RangeMin.Length);
            Assert.Equal(values, axis.Speed.Length);
            Assert.All(Enumerable.Range(0, values), i => Assert.True(axis.RangeMin[i] < axis.RangeMax[i]));
            // Geometry pieces: three for a double rotary, one for an AGV and two for every other
            // type.
            Assert.Equal(axis.AxisType switch { ExternalAxisType.RotaryDouble => 3, ExternalAxisType.AGV => 1, _ => 2 }, axis.Geometry.Length);
        }
        // The limits are given as 1500 then -1500, and the minimum still comes out as -1500.
        Assert.Equal(-1500f, presets[1].RangeMin[0]);
        // Equal limits of 200 and 200 leave no travel and must throw.
        Assert.Throws<ArgumentException>(() => new LANDALIA_KL4000_Modular(position, 200f, 200f, Vector3.UnitX));
    }

    [Fact]
    public void CatalogDescribesTheRobotAndExternalAxisPresets()
    {
        var reply = LibraryCatalog.Describe();
        var robot = reply.Robots.Single(r => r.PresetRobotClass == "LANDALIA.LANDALIA_KR6R7002");
        Assert.Equal(6, robot.AxisCount);
        Assert.Equal("LANDALIA", robot.Vendor);
        Assert.Contains("LANDALIA_6DOF", robot.Solver);
        // The positioner's two values show up as two minimum ranges in the catalog.
        Assert.Contains(reply.ExternalAxes, a => a.PresetExternalAxisClass == "LANDALIA.LANDALIA_DKP400" && a.RangeMin.Count == 2);
        // An unknown driver name yields a status text rather than an exception.
        Assert.Equal("Unknown driver class: 'NoSuchDriver'", LibraryCatalog.Describe("NoSuchDriver").Status);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ARailMovesTheRobotAndAPositionerTurnsTheWorkpieceAndTheSolverFollows(bool rail)
    {
        var props = Preset("LANDALIA.LANDALIA_KR6R7002");
        // The rail sits at the origin, and the positioner stands 800 mm along X from it.
        props.ExternalAxes = [rail ? new LANDALIA_KL4000(new CartesianPosition()) : new LANDALIA_KP1V(new CartesianPosition(800f, 0f, 0f, 0f, 0f, 0f))];
        var robot = new Robot { Properties = props };
        var solver = props.KinematicsSolver;
        float[] joints = [10f, -80f, 100f, 20f, 40f, 30f];
        // 900 is the rail travel in mm; 90 is the turn in degrees.
        float value = rail ? 900f : 90f;
        // Forward kinematics with the same six joints, where only the external value changes.
        CartesianTarget At(float external) => solver.ForwardKinematics(new JointTarget { AxisValues = joints, Speed = [50f], ExternalAxisValues = [external] }, robot, Group(), null).CartesianData;

        var start = At(0f).Position;
        var moved = At(value).Position;
        // The rail carries the TCP along X; the table turns the workpiece, so the TCP seen from it turns back.
        SamePose(rail ? start.Matrix * Matrix4x4.CreateTranslation(value, 0f, 0f) : start.Parent * Matrix4x4.CreateRotationZ(-MathF.PI / 2f), rail ? moved.Matrix : moved.Parent);

        // The target keeps the forward result's data but takes moved.Parent as its position and
        // the same external value, so the solver must undo the rail or table move.
        var target = new CartesianTarget(At(value)) { Speed = [50f], ExternalAxisValues = [value] };
        target.Position = new CartesianPosition(moved.Parent);
        var solved = solver.InverseKinematics(target, robot, Group(), null).JointData.AxisValues;
        // Without a neighbour the solver may give a joint a whole turn off.
        Assert.All(Enumerable.Range(0, 6), i => Assert.Equal(0f, MathF.IEEERemainder(joints[i] - solved[i], 360f), 0.01f));
    }
}
