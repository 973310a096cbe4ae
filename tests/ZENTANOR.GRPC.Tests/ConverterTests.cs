/*
 * Tests the converters between the core command and robot types and their gRPC protobuf messages.
 * A full task and the robot setup parts must survive a round trip, and a server simulation result
 * must convert along with its alarm flags. Every enum value must map back to itself, and malformed
 * wire messages must be rejected with ArgumentException. Round trips are checked by comparing
 * re-encoded messages, which protobuf compares by value, and by comparing the rebuilt objects'
 * matrices and fields. Target builds the one pose shape that every motion here uses, varying only
 * x and y.
 */
using Google.Protobuf;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GRPC.Converters;
using CoreTask = ZENTANOR.Core.Commands.Task;
using Msg = ZENTANOR.GRPC;

namespace ZENTANOR.GRPCTests; // not under ZENTANOR.GRPC, whose messages would hide Core's types

public class ConverterTests
{
    private static CartesianTarget Target(float x, float y) => new(new CartesianPosition(x, y, 500, 0, 90, 0), 0.25f);

    [Fact]
    public void TaskRoundTripGivesBackTheSameTask()
    {
        // One command of each kind: a PTP group with a tool id, a CP group with a LIN and a
        // three-point circle, a spline group, a hold, a boolean set, and an if-else with an
        // integer condition, one filled branch and one empty branch.
        var task = new CoreTask(new List<ICommand>
        {
            new PTPMotionGroup([new PTP(Target(800, 0))], "") { ToolID = "1" },
            new CPMotionGroup([new LIN(Target(800, 200)), new Circular([Target(800, 200), Target(900, 300), Target(800, 400)])], "C_DIS"),
            new SplineMotionGroup { SplineMotions = [new LIN(Target(700, 0))] },
            new Hold(1.5f),
            new SetVariable(new Variable("gripper", true)),
            new IfElse(new Variable("part", 3), new CoreTask([new Hold(0.5f)], "yes"), new CoreTask()),
        }, "job") { TaskType = TaskType.ExecuteTask };

        Msg.Task message = task.ToGRPC();
        CoreTask back = message.FromGRPC();

        // Generated protobuf messages compare field by field, so an equal re-encoding means
        // converting back lost nothing the message carries.
        Assert.Equal(message, back.ToGRPC());
        Assert.Equal(("job", TaskType.ExecuteTask, 6), (back.Name, back.TaskType, back.Commands.Count));
        var ptp = Assert.IsType<PTPMotionGroup>(back.Commands[0]);
        Assert.Equal(Target(800, 0).Position.Matrix, Assert.IsType<PTP>(ptp.PTPMotions[0]).Target.Position.Matrix);
        var cp = Assert.IsType<CPMotionGroup>(back.Commands[1]);
        Assert.IsType<LIN>(cp.CPMotions[0]);
        Assert.Equal(3, Assert.IsType<Circular>(cp.CPMotions[1]).Targets.Length);
        Assert.IsType<LIN>(Assert.Single(Assert.IsType<SplineMotionGroup>(back.Commands[2]).SplineMotions));
        Assert.Equal(1.5f, Assert.IsType<Hold>(back.Commands[3]).Time);
        Assert.True(Assert.IsType<SetVariable>(back.Commands[4]).VariableToSet.GetStateBool());
        var ifElse = Assert.IsType<IfElse>(back.Commands[5]);
        // The integer condition keeps both its type and its value 3.
        Assert.Equal((VariableType.Integer, 3), (ifElse.Condition.Type, ifElse.Condition.GetStateInteger()));
        Assert.IsType<Hold>(Assert.Single(ifElse.IfTrue.Commands));
    }

    [Fact]
    public void RobotSetupPartsRoundTrip()
    {
        // The tool, base and external axis that Client.SetupRobot puts into the Robot message.
        var tool = new Tool { ToolID = "2", TCP = new CartesianPosition(0, 0, 150, 0, 0, 0), ToolType = FrameType.External };
        var robotBase = new Base { BaseId = "3", BaseFrame = new CartesianPosition(1000, 0, 0, 90, 0, 0), BaseType = FrameType.Fixed };
        var axis = new ExternalAxis
        {
            Name = "Rail", ShortName = "KL", AxisType = ExternalAxisType.LinearRail,
            RangeMin = [0], RangeMax = [4000], Speed = [2], Position = new CartesianPosition(0, -500, 0, 0, 0, 0),
        };
        var robot = new Msg.Robot { ToolDictionary = { ["2"] = tool.ToGRPC() }, InitialBase = robotBase.ToGRPC(), ExternalAxes = { axis.ToGRPC() } };
        // Serializing to bytes and parsing again also covers the binary encoding, not just the
        // in-memory message.
        robot = Msg.Robot.Parser.ParseFrom(robot.ToByteArray());

        // The converters return nullable results; ! asserts that these are present.
        Tool toolBack = robot.ToolDictionary["2"].FromGRPC()!;
        Assert.Equal((tool.ToolID, tool.ToolType, tool.TCP.Matrix), (toolBack.ToolID, toolBack.ToolType, toolBack.TCP.Matrix));
        Base baseBack = robot.InitialBase.FromGRPC()!;
        Assert.Equal((robotBase.BaseId, robotBase.BaseType, robotBase.BaseFrame.Matrix), (baseBack.BaseId, baseBack.BaseType, baseBack.BaseFrame.Matrix));
        ExternalAxis axisBack = robot.ExternalAxes[0].FromGRPC();
        Assert.Equal((axis.Name, axis.ShortName, axis.AxisType, axis.Position.Matrix), (axisBack.Name, axisBack.ShortName, axisBack.AxisType, axisBack.Position!.Matrix));
        // The spread concatenates the three one-element arrays in order.
        Assert.Equal([0f, 4000f, 2f], [.. axisBack.RangeMin, .. axisBack.RangeMax, .. axisBack.Speed]);
    }

    [Fact]
    public void ServerSimulationResultConvertsWithItsAlarms()
    {
        var message = new Msg.SimulationResult
        {
            IsValid = false,
            Code = "flat listing",
            Files = { new Msg.ProgramFile { Name = "job.src", Content = "DEF job()\nEND" } },
            SimulationResults =
            {
                new Msg.SimulationResultUnit { AxisValues = { 0, -90, 90, 0, 0, 0 }, Time = 0.5f, Collision = { false, true }, Outofreach = { true }, Alarm = true, MotionType = "LIN" },
                new Msg.SimulationResultUnit { Time = 1.25f },
            },
        };

        SimulationResult result = message.FromGRPC();

        Assert.False(result.IsValid);
        Assert.Equal(("DEF job()\nEND", 1.25f), (result.Code, result.Time)); // the primary file's code; the last unit's time
        SimulationResultUnit alarm = result.SimulationResultData[0];
        // The alarm flag, the second collision entry and the first out-of-reach entry all come
        // through true, and the text "LIN" maps to the LIN command type.
        Assert.Equal((true, true, true, CommandType.LIN), (alarm.isAlarm, alarm.IsColliding[1], alarm.IsOutOfReach[0], alarm.MotionType));
        // An empty motion type converts to Unknown, and Unknown converts back to an empty string.
        Assert.Equal(CommandType.Unknown, result.SimulationResultData[1].MotionType);
        Assert.Equal("", result.SimulationResultData[1].ToGRPC().MotionType);
    }

    [Fact]
    public void BothEnumDirectionsAgree()
    {
        // Round-trips every declared value of T, so a case missing from either direction fails.
        static void RoundTrips<T>(Func<T, T> roundTrip) where T : struct, Enum
        {
            foreach (T value in Enum.GetValues<T>()) Assert.Equal(value, roundTrip(value));
        }
        RoundTrips<FrameType>(v => v.ToGRPC().FromGRPC());
        RoundTrips<CartesianReference>(v => v.ToGRPC().FromGRPC());
        RoundTrips<ExternalAxisType>(v => v.ToGRPC().FromGRPC());
        RoundTrips<TaskType>(v => v.ToGRPC().FromGRPC());
        RoundTrips<RobotStatus>(v => v.ToGRPC().FromGRPC());
        RoundTrips<AxisName>(v => v.ToGRPC().FromGRPC());
    }

    [Fact]
    public void WireMessagesThatBreakTheRulesAreRejected()
    {
        var target = Target(800, 0).ToGRPC();
        // Two targets are one fewer than the three the circular motion above had, and conversion
        // throws.
        var twoPointCircle = new Msg.CircularMotion { Targets = { target, target } };
        Assert.Throws<ArgumentException>(() => twoPointCircle.FromGRPC());

        // A PTP motion inside a group marked CP is rejected.
        var ptpInCpGroup = new Msg.MotionGroup { MotionGroupType = Msg.MotionGroupType.Cp, Commands = { new Msg.MotionCommand { PtpMotion = new Msg.PTPMotion { Target = target } } } };
        Assert.Throws<ArgumentException>(() => ptpInCpGroup.MotionGroupFromGRPC());

        // Cloned so that changing the reference does not touch the shared target message.
        var relative = target.Clone();
        relative.Position.Reference = Msg.CartesianReference.Relative;
        Assert.Throws<ArgumentException>(() => relative.FromGRPC());
    }
}
