/*
 * Builds Grasshopper 2 definitions from JSON text with Definition.Load, solves them and checks
 * what each component outputs. The cases are robot presets, motions and path groups, flow and
 * action commands, frames, toolpath edits and serialization. Other cases cover the messages left
 * by a licence-gated component or by missing inputs. Solve maps each JSON id to its live
 * component, and Item reads the one item on an output, so most tests are a JSON definition
 * followed by assertions on Item results. Box builds the closed mesh a tool needs, and the core
 * tests reuse it. The last test stores a tool, rebuilds it in a new document and checks that its
 * collision hulls are reused.
 */
using Grasshopper2.Components;
using GrasshopperIO;
using Rhino.Geometry;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH2.Components.Tools;

namespace ZENTANOR.GH2.Tests;

/// <summary>Definitions built and solved in the stand-in's document as the example runner does.</summary>
public class ComponentTests
{
    /// <summary>
    /// Asserts that the solve succeeded, so a broken definition fails here rather than at a later,
    /// less clear assertion.
    /// </summary>
    private static Dictionary<string, Component> Solve(string json)
    {
        var document = Definition.Load(json, out var components);
        Assert.True(document.Solve());
        // ToDictionary throws on a repeated id, so every id in a test's JSON must be unique.
        return components.ToDictionary(c => c.Id, c => c.Component);
    }

    /// <summary>
    /// Single throws on zero or several items across all branches, so each call also asserts that
    /// the output holds exactly one item.
    /// </summary>
    private static object? Item(Component component, int output = 0) =>
        component.Parameters.Output(output).Data.AllItems.Single();

    /// <summary>A closed mesh of six quads over the box, as a tool's mesh.</summary>
    internal static Mesh Box(BoundingBox bounds)
    {
        var box = new Mesh();
        foreach (var corner in bounds.GetCorners())
            box.Vertices.Add(corner);
        // With GetCorners' order (0-3 bottom, 4-7 top), the first quad is the bottom wound the
        // other way round, the second is the top, and the rest are the four sides.
        foreach (var (a, b, c, d) in new[] { (0, 3, 2, 1), (4, 5, 6, 7), (0, 1, 5, 4), (1, 2, 6, 5), (2, 3, 7, 6), (3, 0, 4, 7) })
            box.Faces.AddFace(a, b, c, d);
        return box;
    }

    [Fact]
    public void RobotPresetGivesItsRobot()
    {
        var c = Solve("""{ "components": [ { "id": "robot", "type": "LANDALIA_OALego" } ] }""");

        var robot = Assert.IsAssignableFrom<IRobotProperties>(Item(c["robot"]));
        Assert.Equal("LANDALIA OrangeApps Lego", robot.Name);
        // A six-axis preset has one axis centre per joint.
        Assert.Equal(6, robot.AxisCenter.Length);
    }

    [Fact]
    public void MotionsAndPathsGiveTheMotionsTheyDescribe()
    {
        // Each plane has x (0,1,0) and y (1,0,0), so its normal is (0,0,-1) and every target faces
        // down.
        var c = Solve("""
        { "components": [
            { "id": "ptp", "type": "PTP", "inputs": { "Plane": {"plane": {"origin": [400,0,500], "x": [0,1,0], "y": [1,0,0]}} } },
            { "id": "axis", "type": "AXIS_6DOF", "inputs": { "A01": 30 } },
            { "id": "lin1", "type": "LIN", "inputs": { "Plane": {"plane": {"origin": [400,100,400], "x": [0,1,0], "y": [1,0,0]}} } },
            { "id": "lin2", "type": "LIN", "inputs": { "Plane": {"plane": {"origin": [400,-100,400], "x": [0,1,0], "y": [1,0,0]}} } },
            { "id": "ptps", "type": "PTPPath" },
            { "id": "cp", "type": "CartesianPath" } ],
          "wires": [ { "from": "ptp.PTP", "to": "ptps.PTP MOTIONS" }, { "from": "axis.AXIS", "to": "ptps.PTP MOTIONS" },
                     { "from": "lin1.LIN", "to": "cp.CP MOTIONS" }, { "from": "lin2.LIN", "to": "cp.CP MOTIONS" } ] }
        """);

        var ptp = Assert.IsType<PTP>(Item(c["ptp"]));
        Assert.Equal(new System.Numerics.Vector3(400, 0, 500), ptp.Target.Position.GetOrigin());
        var ptpGroup = Assert.IsType<PTPMotionGroup>(Item(c["ptps"]));
        // The path keeps the PTP object itself, not a copy, followed by the axis motion in wire
        // order.
        Assert.Collection(ptpGroup.PTPMotions, m => Assert.Same(ptp, m), m => Assert.IsType<Axis>(m));
        var cp = Assert.IsType<CPMotionGroup>(Item(c["cp"]));
        // The CP motions keep wire order: lin1 at y 100, then lin2 at y -100.
        Assert.Equal([100f, -100f], cp.CPMotions.Select(m => ((LIN)m).Target.Position.GetOrigin().Y));
    }

    [Fact]
    public void FlowAndActionsGiveTheirCommands()
    {
        // The same Hold command feeds both the If branch and the While body, and the one variable
        // is the condition of both.
        var c = Solve("""
        { "components": [
            { "id": "run", "type": "Variable", "inputs": { "NAME": "Run", "VALUE": true } },
            { "id": "hold", "type": "Hold", "inputs": { "TIME": 2 } },
            { "id": "out", "type": "SetDigitalOutput_KSS", "inputs": { "ID": 3, "VALUE": true } },
            { "id": "if", "type": "IfElse" },
            { "id": "while", "type": "While" },
            { "id": "end", "type": "End" } ],
          "wires": [ { "from": "hold.CMD", "to": "if.CMDS TRUE" }, { "from": "out.VAR CMD", "to": "if.CMDS FALSE" },
                     { "from": "run.CONDITION", "to": "if.CONDITION" },
                     { "from": "hold.CMD", "to": "while.LOOP" }, { "from": "run.CONDITION", "to": "while.CONDITION" } ] }
        """);

        var hold = Assert.IsType<Hold>(Item(c["hold"]));
        Assert.Equal(2f, hold.Time);
        var output = Assert.IsType<SetVariable>(Item(c["out"]));
        // Digital output 3 becomes the system variable $OUT[3], set to true.
        Assert.Equal("$OUT[3]", output.VariableToSet.Name);
        Assert.True(output.VariableToSet.GetStateBool());
        var ifElse = Assert.IsType<IfElse>(Item(c["if"]));
        Assert.Equal("Run", ifElse.Condition.Name);
        // Assert.Same shows that the flow commands hold the upstream command objects, not copies.
        Assert.Same(hold, Assert.Single(ifElse.IfTrue.Commands));
        Assert.Same(output, Assert.Single(ifElse.IfFalse.Commands));
        var loop = Assert.IsType<While>(Item(c["while"]));
        Assert.Same(hold, Assert.Single(loop.Body.Commands));
        Assert.IsType<End>(Item(c["end"]));
    }

    [Fact]
    public void FrameComponentsGiveTheSameFrameFromTheSamePose()
    {
        // Each frame component is given the same pose in its own parameters: the origin (100, 200,
        // 300) and a 90° turn about Z.
        var c = Solve("""
        { "components": [
            { "id": "euler", "type": "FrameFromEuler", "inputs": { "X": 100, "Y": 200, "Z": 300, "A": 90 } },
            { "id": "rpy", "type": "FrameFromRPY", "inputs": { "X": 100, "Y": 200, "Z": 300, "C": 90 } },
            { "id": "wpr", "type": "FrameFromXYZWPR", "inputs": { "X": 100, "Y": 200, "Z": 300, "R": 90 } },
            { "id": "quat", "type": "FrameFromQuaternion", "inputs": { "X": 100, "Y": 200, "Z": 300, "Q1": 0.70710678, "Q4": 0.70710678 } },
            { "id": "aa", "type": "FrameFromAxisAngle", "inputs": { "X": 100, "Y": 200, "Z": 300, "RZ": 90 } },
            { "id": "plane", "type": "FrameFromPlane", "inputs": { "Plane": {"plane": {"origin": [100,200,300], "x": [0,1,0], "y": [-1,0,0]}} } } ] }
        """);

        // System.Numerics takes the matrix row by row. The first three rows are the rotated X, Y
        // and Z axes, and the last row is the translation. X maps to (0,1,0) and Y to (-1,0,0), as
        // in the plane component's input.
        var expected = new System.Numerics.Matrix4x4(0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 100, 200, 300, 1);
        // Every component in this definition is checked, so each one must output a
        // CartesianPosition.
        foreach (var (id, component) in c)
        {
            var frame = Assert.IsType<ZENTANOR.Core.Primitives.CartesianPosition>(Item(component));
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    Assert.True(Math.Abs(frame.Matrix[i, j] - expected[i, j]) < 1e-4, $"{id} [{i},{j}] = {frame.Matrix[i, j]}");
        }
    }

    [Fact]
    public void LicenceGatedComponentReportsTheLicenceErrorAndOutputsNothing()
    {
        var c = Solve("""{ "components": [ { "id": "krl", "type": "ImportKRLComponent", "inputs": { "DATA": "PTP {X 1}" } } ] }""");

        // The licence error is the only message, and the output stays empty rather than holding a
        // partial result.
        var message = Assert.Single(c["krl"].Messages);
        Assert.Equal((MessageLevel.Error, "This component requires a full ZENTANOR license."), (message.Level, message.Text));
        Assert.True(c["krl"].Parameters.Output(0).Data.IsEmpty);
    }

    [Fact]
    public void MissingRequiredInputIsAWarningNotACrash()
    {
        // Each component is added with none of its inputs set.
        var c = Solve("""{ "components": [ { "id": "if", "type": "IfElse" }, { "id": "tool", "type": "CustomTool" }, { "id": "safe", "type": "ToolpathSafePlane" } ] }""");

        // Three of IfElse's messages are warnings about inputs that collected nothing, and it
        // outputs no command.
        Assert.Equal(3, c["if"].Messages.Count(m => m.Level == MessageLevel.Warning && m.Text.EndsWith("failed to collect data.")));
        Assert.True(c["if"].Parameters.Output(0).Data.IsEmpty);
        Assert.Equal((MessageLevel.Warning, "Input 'Tool Frame' failed to collect data."), (Assert.Single(c["tool"].Messages).Level, c["tool"].Messages[0].Text));
        Assert.Equal(MessageLevel.Warning, Assert.Single(c["safe"].Messages).Level);
    }

    [Fact]
    public void ToolpathEditsChangeACartesianPathAndSerializeWritesIt()
    {
        // Three LIN targets on one straight line at z 400 (y 100, 0, -100), shared by a reduce, a
        // safe-plane and an offset edit. Only the reduced path goes to Serialize.
        var c = Solve("""
        { "components": [
            { "id": "lin1", "type": "LIN", "inputs": { "Plane": {"plane": {"origin": [400,100,400], "x": [0,1,0], "y": [1,0,0]}} } },
            { "id": "lin2", "type": "LIN", "inputs": { "Plane": {"plane": {"origin": [400,0,400], "x": [0,1,0], "y": [1,0,0]}} } },
            { "id": "lin3", "type": "LIN", "inputs": { "Plane": {"plane": {"origin": [400,-100,400], "x": [0,1,0], "y": [1,0,0]}} } },
            { "id": "cp", "type": "CartesianPath" },
            { "id": "reduce", "type": "ToolpathReduceCartesian", "inputs": { "REDUCE PT": 1, "REDUCE ANG": 1 } },
            { "id": "safe", "type": "ToolpathSafePlane", "inputs": { "SAFE PLANE": {"plane": {"origin": [0,0,500], "x": [1,0,0], "y": [0,1,0]}} } },
            { "id": "offset", "type": "ToolpathOffsetNormal", "inputs": { "OFFSET START": 20, "OFFSET END": 0 } },
            { "id": "json", "type": "Serialize", "inputs": { "DATA": "valid" } } ],
          "wires": [ { "from": "lin1.LIN", "to": "cp.CP MOTIONS" }, { "from": "lin2.LIN", "to": "cp.CP MOTIONS" }, { "from": "lin3.LIN", "to": "cp.CP MOTIONS" },
                     { "from": "cp.CMD", "to": "reduce.CP PATH" }, { "from": "cp.CMD", "to": "safe.CP PATH" }, { "from": "cp.CMD", "to": "offset.CP PATH" },
                     { "from": "reduce.PATH", "to": "json.CMDS" } ] }
        """);

        // Reads the z of every LIN in a component's CP group, in order.
        float[] Z(string id) => ((CPMotionGroup)Item(c[id])!).CPMotions.Select(m => ((LIN)m).Target.Position.GetOrigin().Z).ToArray();
        // The middle target lies on the line between the other two, so reduction drops it and
        // keeps y 100 and -100.
        Assert.Equal([100f, -100f], ((CPMotionGroup)Item(c["reduce"])!).CPMotions.Select(m => ((LIN)m).Target.Position.GetOrigin().Y));
        // The safe plane at z 500 adds one motion at its height before the path and one after it:
        // 500, then the three at 400, then 500.
        Assert.Equal([500f, 400f, 400f, 400f, 500f], Z("safe"));
        // The plane's normal points down (-Z): the offset motion lies 20 mm along it.
        Assert.Equal([380f, 400f, 400f, 400f], Z("offset"));
        string json = Assert.IsType<string>(Item(c["json"]));
        Assert.Contains("\"type\": \"CONTAINER\"", json);
        // Splitting on a substring gives one more piece than it has occurrences, so this counts
        // two linMotion entries for the two reduced motions.
        Assert.Equal(2, json.Split("linMotion").Length - 1);
        Assert.Contains("\"0\": \"valid\"", json);
    }

    [Fact]
    public void AutoHullsAreStoredAndReadBackThroughGrasshopperIO()
    {
        // Loaded without the Solve helper because the tool's mesh has to be set before the first
        // solve.
        var document = Definition.Load("""
            { "components": [ { "id": "frame", "type": "FrameFromEuler" }, { "id": "tool", "type": "CustomTool" } ],
              "wires": [ { "from": "frame.FRAME", "to": "tool.TOOL FRAME" } ] }
            """, out var components);
        // components keeps the JSON order, so index 0 is the frame and 1 is the tool.
        var (frame, tool) = (components[0].Component, (CustomTool)components[1].Component);
        var box = Box(new BoundingBox(0, 0, 0, 50, 50, 100));
        // Input 1 is the tool's mesh; input 0 is the wired tool frame.
        document.SetValue(tool, 1, box);
        document.Solve();
        Assert.NotEmpty(Assert.IsType<Tool>(Item(tool)).ToolGeometry.CollisionConvexHull);
        // The hulls were just computed, so the remark about hulls read from a file must be absent.
        Assert.DoesNotContain(tool.Messages, m => m.Text == "The collision hulls were read from the file: the meshes are unchanged.");

        var file = new Chunk();
        // Stores the tool's state, including the computed hulls, into the chunk the copy is built
        // from.
        tool.Store(file);
        var reloaded = new Grasshopper2.Doc.Document();
        var copy = reloaded.Add(new CustomTool(file));
        // The same frame component is added to the new document to drive the copy's tool frame.
        reloaded.Add(frame);
        reloaded.Wire(frame, 0, copy, 0);
        // The copy gets the same box, which is the case in which it reports that it used the
        // stored hulls.
        reloaded.SetValue(copy, 1, box);
        reloaded.Solve();

        Assert.NotEmpty(Assert.IsType<Tool>(Item(copy)).ToolGeometry.CollisionConvexHull);
        Assert.Contains(copy.Messages, m => m.Level == MessageLevel.Remark && m.Text == "The collision hulls were read from the file: the meshes are unchanged.");
    }
}
