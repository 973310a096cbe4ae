/*
 * Turns a tree of task commands into lines of robot program text. commandToString walks tasks in
 * order and sends motion groups to motionToString, actions to their hooks and loops and branches
 * through the flow cases. The virtual *ToString hooks all return empty lists here, so a subclass
 * supplies the target language. ToolID and BaseID record which tool and base were last written, so
 * a selection is emitted only when it changes. Loops and branches snapshot, invalidate and merge
 * that state through the virtual Capture/Restore/Invalidate methods, which a subclass can widen
 * with keys of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Extensions;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Core.Classes;

public class CodeGeneration
{
    /// <summary>
    /// Only affects InsertCode lines, whose "\r\n" pairs become "\n" before they are added.
    /// </summary>
    public bool UseLinuxLF = false;

    /// <summary>
    /// Holds the resolved robot variable of the last tool written, not the program's tool key,
    /// because motionToString compares against ResolveToolRobotVariable's result.
    /// </summary>
    public string ToolID = "";
    /// <summary>
    /// Compared directly with a motion group's Base.BaseId; a mismatch writes the base again.
    /// </summary>
    public string BaseID = "";

    // Guard value for compiler state that emission cannot safely continue to use.
    public const string UnknownState = "\0unknown";

    /// <summary>
    /// Maps a program's tool key to its Tool; while null, keys are used as the robot variable names
    /// unchanged.
    /// </summary>
    public Dictionary<string, Tool>? Tools = null;

    /// <summary>
    /// Resolve a program's ToolID back to the robot variable name to use in the target language.
    /// </summary>
    protected string ResolveToolRobotVariable(string toolKey)
    {
        // The key itself is the fallback in three cases: no map, key not present, or a null entry.
        if (Tools == null)
            return (toolKey);

        if (Tools.TryGetValue(toolKey, out var tool) && tool != null)
            return tool.GetToolRobotVariable();

        return (toolKey);
    }

    /// <summary>
    /// The joints a simulated Cartesian motion was solved through.
    /// A stale simulation must not silently turn into a program whose orientation was never simulated.
    /// </summary>
    protected static SimulationData SimulatedSample(IMotionGroup motionGroup, int index)
    {
        // A Cartesian PTP at position index reads its joints from the entry at the same index, so
        // a sample list that is shorter or has a gap fails here instead of emitting an unsimulated
        // orientation.
        SimulationData[] samples = motionGroup.SimulationData;

        // Throws for a missing array, an out-of-range index, a null sample or a sample without
        // joint axis values.
        if (samples == null || index < 0 || index >= samples.Length || samples[index]?.JointData?.AxisValues == null)
            throw new InvalidOperationException("A Cartesian PTP is written with the joints its simulation solved, and this one was not simulated: simulate the task to generate its program.");

        return (samples[index]);
    }

    /// <summary>
    /// A target expressed in the world: its relative position composed with the group's base.
    /// </summary>
    protected static Matrix4x4 WorldPose(CartesianTarget target, IMotionGroup group)
    {
        Matrix4x4 relative = target.Position.Matrix;
        Matrix4x4? robotBase = group.Base?.BaseFrame?.GetMatrix();

        // System.Numerics uses row vectors, so the relative pose is applied first and the base
        // second; with a base translated by (1000,0,0) and no rotation, a target at (10,0,0) lands
        // at (1010,0,0). A group without a base frame uses the identity.
        return (relative * (robotBase ?? Matrix4x4.Identity));
    }

    /// <summary>
    /// Whether two world poses are the same to within solve error.
    /// </summary>
    protected static bool SamePose(Matrix4x4 a, Matrix4x4 b)
    {
        // A squared distance of 1e-6 allows 0.001 units of translation; each of the nine rotation
        // entries may differ by 1e-5. The fourth column and the rest of the fourth row are not
        // compared.
        return (Vector3.DistanceSquared(a.Translation, b.Translation) <= 1e-6f
            && MathF.Abs(a.M11 - b.M11) <= 1e-5f && MathF.Abs(a.M12 - b.M12) <= 1e-5f && MathF.Abs(a.M13 - b.M13) <= 1e-5f
            && MathF.Abs(a.M21 - b.M21) <= 1e-5f && MathF.Abs(a.M22 - b.M22) <= 1e-5f && MathF.Abs(a.M23 - b.M23) <= 1e-5f
            && MathF.Abs(a.M31 - b.M31) <= 1e-5f && MathF.Abs(a.M32 - b.M32) <= 1e-5f && MathF.Abs(a.M33 - b.M33) <= 1e-5f);
    }

    /// <summary>
    /// The tool and base the emitter currently believes are in effect.
    /// </summary>
    protected virtual Dictionary<string, object> CaptureEmitState()
    {
        // The keys here must be the same ones RestoreEmitState reads and InvalidateEmitState
        // resets, because MergeEmitStates looks up every captured key in an invalidated capture.
        return new Dictionary<string, object>
        {
            { "ToolID", ToolID },
            { "BaseID", BaseID }
        };
    }

    protected virtual void RestoreEmitState(Dictionary<string, object> state)
    {
        // Casts without checks, so a state missing either key throws KeyNotFoundException.
        ToolID = (string)state["ToolID"];
        BaseID = (string)state["BaseID"];
    }

    /// <summary>
    /// Mark the tool and base selection as unknown, so the next motion writes them again.
    /// </summary>
    protected virtual void InvalidateEmitState()
    {
        // Both fields take the guard value, so the inequality tests in motionToString fail for the
        // next motion group and it writes its tool and base again.
        ToolID = UnknownState;
        BaseID = UnknownState;
    }

    /// <summary>
    /// Clear facts a loop iteration can invalidate before its body is emitted.
    /// </summary>
    protected virtual void EnterLoopBody()
    {
    }

    /// <summary>
    /// Whether a loop's body can move the robot.
    /// </summary>
    private static bool ContainsMotionGroup(Task? task)
    {
        // A null task has no commands, so it cannot move the robot.
        if (task == null)
            return false;

        // Searches the body's commands in order and returns true at the first motion group it
        // finds, directly or nested inside loop bodies, either if/else branch or sub-tasks. Any
        // other command is ignored.
        foreach (ICommand command in task.Commands)
        {
            switch (command)
            {
                case IMotionGroup:
                    return (true);
                case ZENTANOR.Core.Commands.Flow.While loop:
                    if (ContainsMotionGroup(loop.Body))
                        return (true);
                    break;
                case IfElse choice:
                    if (ContainsMotionGroup(choice.IfTrue) || ContainsMotionGroup(choice.IfFalse))
                        return (true);
                    break;
                case Task nested:
                    if (ContainsMotionGroup(nested))
                        return (true);
                    break;
            }
        }

        return (false);
    }

    /// <summary>
    /// Keeps a value only where both states hold an equal one and replaces the others with that
    /// key's unknown value. With first {ToolID "t1", BaseID "b1"} and second {ToolID "t1", BaseID
    /// "b2"}, the result is {ToolID "t1", BaseID UnknownState}. Keys present only in second are
    /// dropped.
    /// </summary>
    private Dictionary<string, object> MergeEmitStates(Dictionary<string, object> first, Dictionary<string, object> second)
    {
        Dictionary<string, object>? unknown = null;
        Dictionary<string, object> merged = new Dictionary<string, object>(first.Count);

        foreach (KeyValuePair<string, object> item in first)
        {
            if (second.TryGetValue(item.Key, out object? other) && Equals(item.Value, other))
            {
                merged[item.Key] = item.Value;
                continue;
            }

            // The unknown state is built at most once, and only when some key disagrees.
            if (unknown == null)
            {
                // The subclass's own Invalidate override defines what unknown means for each key.
                // The live state is saved and put back so that building that sample leaves the
                // emitter unchanged.
                Dictionary<string, object> current = CaptureEmitState();
                InvalidateEmitState();
                unknown = CaptureEmitState();
                RestoreEmitState(current);
            }

            merged[item.Key] = unknown[item.Key];
        }

        return (merged);
    }

    /// <summary>
    /// Commands are emitted in sequence, each seeing the emit state the previous one left behind.
    /// </summary>
    public List<string> taskToString(Task task)
    {
        List<string> code = new List<string>();

        for (int i = 0; i < task.Commands.Count; i++)
            code.AddRange(commandToString(task.Commands[i]));

        return (code);
    }

    public List<string> commandToString(ICommand command)
    {
        List<string> code = new List<string>();

        // A null command yields an empty list.
        if (command != null)
        {
            switch (command.Category)
            {
                case CommandCategory.Task:
                    // The cast relies on a command reporting the Task category only when it is a
                    // Task.
                    code.AddRange(taskToString((Task)command));
                    break;
                case CommandCategory.Motion:
                    code.AddRange(motionToString(command));
                    break;
                case CommandCategory.Action:
                    {
                        switch (command.Type)
                        {
                            // Generic and unknown actions write nothing.
                            case CommandType.Action: break;
                            case CommandType.Unknown: break;
                            case CommandType.Hold:
                                {
                                    Hold hold = (Hold)command;
                                    code.AddRange(holdToString(hold));
                                }
                                break;
                            case CommandType.WaitForVariable:
                                {
                                    WaitForVariable waitForVariable = (WaitForVariable)command;
                                    code.AddRange(waitForVariableToString(waitForVariable));
                                }
                                break;
                            case CommandType.SetVariable:
                                {
                                    SetVariable setVariable = (SetVariable)command;
                                    code.AddRange(setVariableToString(setVariable));
                                }
                                break;
                            case CommandType.InsertCode:
                                {
                                    InsertCode insertCode = (InsertCode)command;

                                    // Line endings are converted before comment formatting, so
                                    // addComments sees the converted lines. With the base
                                    // addComments, a comment insert produces no lines.
                                    if (UseLinuxLF)
                                    {
                                        if (insertCode.IsComment)
                                            code.AddRange(addComments(setLinuxCR(insertCode.Code)));
                                        else
                                            code.AddRange(setLinuxCR(insertCode.Code));
                                    }
                                    else
                                    {
                                        if (insertCode.IsComment)
                                            code.AddRange(addComments(insertCode.Code));
                                        else
                                            code.AddRange(insertCode.Code);
                                    }
                                }
                                break;
                        }
                    }
                    break;
                case CommandCategory.Flow:
                    {
                        switch (command.Type)
                        {
                            case CommandType.While:
                                {
                                    ZENTANOR.Core.Commands.Flow.While whileCommand = (ZENTANOR.Core.Commands.Flow.While)command;

                                    // Saved before the body is emitted, because the loop may run
                                    // zero times and the code after it can then only rely on this
                                    // state.
                                    Dictionary<string, object> entering = CaptureEmitState();

                                    EnterLoopBody();
                                    // From the second iteration on, the robot arrives at the top
                                    // of the body with whatever the end of the previous pass
                                    // selected. Forcing unknown makes the body's first motion
                                    // write its tool and base.
                                    if (ContainsMotionGroup(whileCommand.Body))
                                        InvalidateEmitState();
                                    List<string> body = taskToString(whileCommand.Body);

                                    // Example: entering with ToolID "t1", a body moving with "t1"
                                    // ends at "t1", so the merge keeps "t1" and a later "t1"
                                    // motion writes no tool. Had the body ended with "t2", ToolID
                                    // would become unknown.
                                    Dictionary<string, object> advance = MergeEmitStates(entering, CaptureEmitState());

                                    RestoreEmitState(advance);

                                    // The body is rendered before the loop wrapper, so
                                    // whileToString receives finished lines.
                                    code.AddRange(whileToString(whileCommand, body));
                                }
                                break;
                            case CommandType.End:
                                {
                                    ZENTANOR.Core.Commands.Flow.End end = (ZENTANOR.Core.Commands.Flow.End)command;

                                    code.AddRange(endToString(end));
                                }
                                break;
                            case CommandType.IfElse:
                                {
                                    IfElse ifElse = (IfElse)command;

                                    // Both branches are emitted from the entering state; afterwards only
                                    // what both branches agree on is kept.
                                    Dictionary<string, object> entering = CaptureEmitState();

                                    // The true branch runs from the entering state, and its end
                                    // state is kept for the merge.
                                    List<string> trueBranch = commandToString(ifElse.IfTrue);
                                    Dictionary<string, object> afterTrue = CaptureEmitState();

                                    // The false branch must start from the entering state too, not
                                    // from where the true branch left off.
                                    RestoreEmitState(entering);
                                    List<string> falseBranch = commandToString(ifElse.IfFalse);

                                    // Only selections both branches agree on survive; any key that
                                    // differs becomes unknown, so the next motion writes it again.
                                    RestoreEmitState(MergeEmitStates(afterTrue, CaptureEmitState()));

                                    code.AddRange(ifElseToString(ifElse, trueBranch, falseBranch));
                                }
                                break;
                        }
                    }
                    break;
                // Categories without a case write nothing.
                default:
                    break;
            }
        }

        return (code);
    }

    /// <summary>
    /// Generate code for robot's supported motions.
    /// </summary>
    /// <param name="command">The command to generate code for.</param>
    /// <returns>Code generated.</returns>
    public virtual List<string> motionToString(ICommand command)
    {
        // All three group kinds write the tool first, then the base, then their motions. Each
        // selection is written only if it differs from the recorded one.
        List<string> code = new List<string>();

        switch (command.Type)
        {
            case CommandType.CPGroup:
                {
                    CPMotionGroup motionGroup = (CPMotionGroup)command;

                    // Resolve the ToolID to the robot variable the target language expects.
                    string toolVariable = ResolveToolRobotVariable(motionGroup.ToolID);

                    // toolToString receives the program's key, while the recorded value is the
                    // resolved variable, so two keys resolving to the same variable write the tool
                    // only once.
                    if (toolVariable != ToolID)
                    {
                        code.AddRange(toolToString(motionGroup.ToolID));
                        ToolID = toolVariable;
                    }

                    if (motionGroup.Base.BaseId != BaseID)
                    {
                        code.AddRange(baseToString(motionGroup.Base.BaseId));
                        BaseID = motionGroup.Base.BaseId;
                    }

                    // Only LIN and Circular motions produce code; any other entry is skipped
                    // without output.
                    for (int i = 0; i < motionGroup.CPMotions.Length; i++)
                    {
                        IMotion motion = motionGroup.CPMotions[i];

                        switch (motion.Type)
                        {
                            case CommandType.LIN:
                                code.AddRange(linToString((LIN)motion, motionGroup));
                                break;
                            case CommandType.Circular:
                                code.AddRange(circularToString((Circular)motion, motionGroup));
                                break;
                            default:
                                break;
                        }
                    }
                }
                break;
            case CommandType.PTPGroup:
                {
                    PTPMotionGroup motionGroup = (PTPMotionGroup)command;

                    // Resolve the ToolID to the robot variable the target language expects.
                    string toolVariable = ResolveToolRobotVariable(motionGroup.ToolID);

                    if (toolVariable != ToolID)
                    {
                        code.AddRange(toolToString(motionGroup.ToolID));
                        ToolID = toolVariable;
                    }

                    if (motionGroup.Base.BaseId != BaseID)
                    {
                        code.AddRange(baseToString(motionGroup.Base.BaseId));
                        BaseID = motionGroup.Base.BaseId;
                    }

                    for (int i = 0; i < motionGroup.PTPMotions.Length; i++)
                    {
                        IMotion motion = motionGroup.PTPMotions[i];

                        switch (motion.Type)
                        {
                            case CommandType.PTP:
                                // The position i is passed so an override can find this motion's
                                // simulation sample, as SimulatedSample does.
                                code.AddRange(ptpToString((PTP)motion, motionGroup, i));
                                break;
                            case CommandType.Axis:
                                // Axis motions take no position, unlike PTPs.
                                code.AddRange(axisToString((ZENTANOR.Core.Commands.Motion.Axis)motion, motionGroup));
                                break;
                            default:
                                break;
                        }
                    }
                }
                break;
            case CommandType.SplineGroup:
                {
                    SplineMotionGroup motionGroup = (SplineMotionGroup)command;

                    // Resolve the ToolID to the robot variable the target language expects.
                    string toolVariable = ResolveToolRobotVariable(motionGroup.ToolID);

                    if (toolVariable != ToolID)
                    {
                        code.AddRange(toolToString(motionGroup.ToolID));
                        ToolID = toolVariable;
                    }

                    if (motionGroup.Base.BaseId != BaseID)
                    {
                        code.AddRange(baseToString(motionGroup.Base.BaseId));
                        BaseID = motionGroup.Base.BaseId;
                    }

                    for (int i = 0; i < motionGroup.SplineMotions.Count; i++)
                    {
                        IMotion motion = motionGroup.SplineMotions[i];

                        // Every entry must be a Spline; the cast throws InvalidCastException
                        // otherwise.
                        code.AddRange(splineToString((Spline)motion, motionGroup));
                    }
                }
                break;
        }

        return (code);
    }

    /// <summary>
    /// Every hook from here on returns an empty list, so a subclass that does not override one
    /// emits nothing for that command.
    /// </summary>
    public virtual List<string> ptpToString(PTP ptp, PTPMotionGroup motionGroup, int motionGroupIndex)
    {
        return (new List<string>());
    }

    public virtual List<string> linToString(LIN lin, CPMotionGroup motionGroup)
    {
        return (new List<string>());
    }

    public virtual List<string> circularToString(Circular cir, CPMotionGroup motionGroup)
    {
        return (new List<string>());
    }

    public virtual List<string> axisToString(ZENTANOR.Core.Commands.Motion.Axis axis, PTPMotionGroup motionGroup)
    {
        return (new List<string>());
    }

    public virtual List<string> splineToString(Spline spline, SplineMotionGroup motionGroup)
    {
        return (new List<string>());
    }

    /// <summary>
    /// Receives the raw base id, the same value stored in BaseID afterwards.
    /// </summary>
    public virtual List<string> baseToString(string baseID)
    {
        return (new List<string>());
    }

    /// <summary>
    /// Receives the program's tool key, not the resolved robot variable.
    /// </summary>
    public virtual List<string> toolToString(string toolID)
    {
        return (new List<string>());
    }

    public virtual List<string> holdToString(Hold hold)
    {
        return (new List<string>());
    }

    public virtual List<string> waitForVariableToString(WaitForVariable waitForVariable)
    {
        return (new List<string>());
    }

    /// <summary>
    /// Generate code for robot's supported setVariable commands.
    /// </summary>
    /// <param name="setVariable">The command to generate code for.</param>
    /// <returns>Code generated.</returns>
    public virtual List<string> setVariableToString(SetVariable setVariable)
    {
        return (new List<string>());
    }

    /// <summary>
    /// body holds the already rendered lines, emitted with the emit state set up in
    /// commandToString.
    /// </summary>
    public virtual List<string> whileToString(ZENTANOR.Core.Commands.Flow.While whileCommand, List<string> body)
    {
        return (new List<string>());
    }

    public virtual List<string> endToString(ZENTANOR.Core.Commands.Flow.End endCommand)
    {
        return (new List<string>());
    }

    /// <summary>
    /// Both branches arrive already rendered, each from the same entering state.
    /// </summary>
    public virtual List<string> ifElseToString(IfElse ifElse, List<string> ifTrue, List<string> ifFalse)
    {
        return (new List<string>());
    }

    /// <summary>
    /// Single-line counterpart to addComments; not called from commandToString.
    /// </summary>
    public virtual List<string> addComment(string comment)
    {
        return (new List<string>());
    }

    public virtual List<string> addComments(List<string> comment)
    {
        return (new List<string>());
    }

    public virtual List<string> startSection(string name)
    {
        return (new List<string>());
    }

    public virtual List<string> endSection()
    {
        return (new List<string>());
    }

    /// <summary>
    /// Returns a new list and leaves the input unchanged. Each line's "\r\n" pairs become "\n", so
    /// "A\r\nB" becomes "A\nB"; a lone "\r" stays.
    /// </summary>
    private List<string> setLinuxCR(List<string> code)
    {
        List<string> output = new List<string>();

        for (int i = 0; i < code.Count; i++)
            output.Add(code[i].Replace("\r\n", "\n"));

        return (output);
    }
}
