/*
 * Drives CodeGeneration.taskToString over a nested task with an emitter whose hooks each write a
 * short marker line, so the expected list shows the order of traversal and where tool and base
 * lines are repeated. Motion groups carry SimulationData with one solved sample per motion, which
 * the PTP hook reads by index. The second test covers a sample count that doesn't match the
 * motions, a group without a base, and a null command.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using CoreTask = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Core.Tests;

public class TaskTests
{
    // A code generator as the drivers write one: each hook turns its command into a line.
    private sealed class Emitter : CodeGeneration
    {
        public override List<string> toolToString(string toolID) => ["TOOL " + toolID];
        public override List<string> baseToString(string baseID) => ["BASE " + baseID];
        // Cartesian PTPs are written with the joints their simulation solved.
        public override List<string> ptpToString(PTP ptp, PTPMotionGroup motionGroup, int motionGroupIndex) =>
            ["PTP " + SimulatedSample(motionGroup, motionGroupIndex).JointData.AxisValues[0]];
        public override List<string> linToString(LIN lin, CPMotionGroup motionGroup) => ["LIN"];
        public override List<string> setVariableToString(SetVariable setVariable) => ["SET " + setVariable.VariableToSet.Name];
        public override List<string> holdToString(Hold hold) => ["HOLD"];
        public override List<string> whileToString(While whileCommand, List<string> body) => ["WHILE", .. body, "ENDWHILE"];
        public override List<string> ifElseToString(IfElse ifElse, List<string> ifTrue, List<string> ifFalse) => ["IF", .. ifTrue, "ELSE", .. ifFalse, "ENDIF"];
        public override List<string> endToString(End endCommand) => ["END"];
        /// <summary>
        /// Comment lines from InsertCode with its flag set come through this hook, each prefixed
        /// with "; ".
        /// </summary>
        public override List<string> addComments(List<string> comment) => comment.Select(c => "; " + c).ToList();
    }

    /// <summary>
    /// Only the first joint value varies, so the emitted PTP line shows which sample was used.
    /// </summary>
    private static SimulationData Solved(float a1) => new() { JointData = new JointTarget([a1, 0, 0, 0, 0, 0], 1) };

    /// <summary>
    /// Samples 10 and 20 for two motions give "PTP 10" and "PTP 20", so each motion reads the
    /// sample at its own index.
    /// </summary>
    private static PTPMotionGroup Ptp(string tool, string baseId) =>
        new([new PTP(), new PTP()], "") { ToolID = tool, Base = new Base { BaseId = baseId }, SimulationData = [Solved(10), Solved(20)] };

    // An axis motion in a CP group is not written.
    private static CPMotionGroup Lin(string tool) =>
        new([new LIN(), new Axis()], "") { ToolID = tool, Base = new Base { BaseId = "b1" } };

    [Fact]
    public void TaskOfMotionGroupsActionsAndFlowIsTraversedInOrder()
    {
        // One variable serves as the SET target and as the condition of both the loop and the
        // branch.
        var flag = new Variable("done", true);
        var task = new CoreTask(new List<ICommand>
        {
            Ptp("t1", "b1"),
            new SetVariable(flag),
            new InsertCode(["raw"]),
            new InsertCode(["note"], true),
            new While(flag, new CoreTask([Lin("t1"), new Hold(1)], "loop")),
            new IfElse(flag, new CoreTask([Lin("t2")], "yes"), new CoreTask([new Hold(2)], "no")),
            Ptp("t1", "b1"),
            new End(),
        }, "main");

        List<string> code = new Emitter().taskToString(task);

        // Tool and base open the output only because the first group needs them. The closing group
        // matches both, yet the tool is written again because the IF branch switched it to t2.
        Assert.Equal(new[]
        {
            "TOOL t1", "BASE b1", "PTP 10", "PTP 20", "SET done", "raw", "; note",
            // A moving loop body writes tool and base again, it may run any number of times.
            "WHILE", "TOOL t1", "BASE b1", "LIN", "HOLD", "ENDWHILE",
            "IF", "TOOL t2", "LIN", "ELSE", "HOLD", "ENDIF",
            // The branches disagree on the tool, so after them it is written again; the base held.
            "TOOL t1", "PTP 10", "PTP 20", "END",
        }, code);
    }

    [Fact]
    public void AStaleSimulationAndAMissingBaseFail()
    {
        var emitter = new Emitter();
        PTPMotionGroup stale = Ptp("t1", "b1");
        // Two motions but one sample: the emitter refuses the stale simulation with
        // InvalidOperationException.
        stale.SimulationData = [Solved(10)];
        Assert.Throws<InvalidOperationException>(() => emitter.commandToString(stale));
        // A CP group built without a Base fails with NullReferenceException when its base is
        // written.
        Assert.Throws<NullReferenceException>(() => emitter.commandToString(new CPMotionGroup([new LIN()], "")));
        // A null command yields no lines.
        Assert.Empty(emitter.commandToString(null!));
    }
}
