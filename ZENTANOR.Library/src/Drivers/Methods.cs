/*
 * Prepares robot tasks for execution and feeds simulation previews back to a driver.
 * PostProcessTask checks AXIS motion axis counts and may insert a start PTP group at the front of
 * the task. It then walks the command tree through ProcessCommand, TraverseFlow and
 * AssignUnsetFields, which fill unset tool, base, speed, redundancy and external-axis values from
 * the most recent explicit ones. That fill-in state travels as ref arguments shared by the whole
 * walk; IfElse branches each start from the state before the branch, and While bodies are walked
 * once. Finally the collected tool IDs and tool-variable aliases are checked against the robot's
 * tool dictionary, and the first failure becomes an Error result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;

using ZENTANOR.GRPC.Converters;
using ZENTANOR.Library.Solvers.Generic;
using Task = ZENTANOR.Core.Commands.Task;


namespace ZENTANOR.Library.Drivers;

/// <summary>
/// Every member is static, so the class keeps no state between calls.
/// </summary>
public class Methods
{
    /// <summary>
    /// Returns a text form of the first IfElse or While found, or null when there is none. It looks
    /// at the task's own commands and recurses into nested Tasks only, not into flow bodies. For
    /// example, a task holding [PTP group, Task[While c]] yields "WHILE " followed by c's name and
    /// state.
    /// </summary>
    public static string FirstFlowCommand(Task task)
    {
        foreach (var command in task.Commands)
        {
            switch (command)
            {
                case IfElse ifElse:
                    return $"IF {ifElse.Condition.Name} == {ifElse.Condition.State}";
                case While whileLoop:
                    return $"WHILE {whileLoop.Condition.Name} == {whileLoop.Condition.State}";
                case Task nested:
                {
                    // A nested task without flow commands returns null, and the break then moves
                    // the search on to the next sibling command.
                    string found = FirstFlowCommand(nested);
                    if (found is not null)
                    {
                        return found;
                    }

                    // Leaves the switch, not the loop, so the search goes on with the next
                    // command.
                    break;
                }
            }
        }

        // Reached when neither this task nor any nested task holds an IfElse or While.
        return null;
    }

    /// <summary>
    /// Builds the state under robotLock, because it reads the driver's robot, simulation data and
    /// current tasks. It awaits the feedback call after leaving the lock, since C# does not allow
    /// an await inside a lock block.
    /// </summary>
    public static async System.Threading.Tasks.Task StreamSimulationPreview(IRobotDriver driver, IKinematicSolverSettings solverSettings,
        object robotLock)
    {
        // Build a preview state from the planned simulation buffer and deliver it
        // through the driver's feedback path.
        RobotState previewState = null;

        // Lock is used to synchronize access to the robot state
        lock (robotLock)
        {
            var robot = driver.Robot;
            // Returns without a preview when the solver is not of type Solver or no settings are
            // given.
            if (robot?.Properties?.KinematicsSolver is not Solver solver || solverSettings == null) return;
            // An empty or missing simulation buffer or task list also returns without sending
            // anything.
            if (driver.SimulationData == null || driver.SimulationData.Count == 0) return;
            if (driver.CurrentTasks == null || driver.CurrentTasks.Count == 0) return;
            try
            {
                // Evaluates the planned buffer at time 0 with reach data filled.
                previewState = solver.StateFromSimulationData(
                    driver.SimulationData, solverSettings, driver.CurrentTasks, 0f, fillReaches: true);
            }
            catch (Exception ex)
            {
                // A failing solve is logged rather than thrown, so previewState stays null and the
                // method returns below.
                Logging.WriteLine($"Simulation preview skipped: {ex.Message}", robot.ID ?? "");
            }

            if (previewState is null)
            {
                return;
            }

            // Tags the state with the robot ID, using an empty string when the ID is null, while
            // still holding the lock.
            previewState.RobotID = robot.ID ?? "";
            previewState.LogFeedback = false;
        }


        // previewState can only be non-null here if the locked block completed, and nothing is
        // sent when the driver has no feedback sink.
        if (previewState is not null && driver.Feedback != null)
        {
            await driver.Feedback.ReturnRobotFeedback(previewState);
        }
    }

    /// <summary>
    /// Changes the given task in place: it may insert a start group and fills unset motion fields.
    /// Steps run in a fixed order: axis-count check, start-posture filtering, prepend, fill-in
    /// walk, tool check, tool-alias check. The first failing check returns Error, and Success comes
    /// with an empty message.
    /// </summary>
    public static TaskFeedback PostProcessTask(ref Task task, IRobotProperties robotProperties, float cpSpeed,
        float ptpSpeed, AxisOffset axisOffset, JointTarget startAxisMotion = null,
        string initialTool = "0", string initialStatusTurn = "", MetaData startAxisMotionData = null,
        bool alwaysPrependStart = false)
    {
        // Reject AXIS motions whose axis-value count does not match the robot's axis
        // count, with a message that names both counts.
        if (task is not null)
        {
            // The length of AxisCenter serves as the robot's axis count. This check runs before
            // any start group is inserted, so it sees only the caller's motions.
            string axisMismatch = FindAxisCountMismatch(task, robotProperties.AxisCenter.Length, robotProperties.Name);
            if (axisMismatch is not null)
            {
                return new TaskFeedback(Status.Error, axisMismatch);
            }
        }

        // Each buffer is seeded with its initial value. The fill-in code reads the last element
        // (Count - 1), so the buffer is never empty when a motion inherits from it.
        string previousTool = initialTool;
        var bufferedBases = new List<Base>() { robotProperties.InitialBase };
        var bufferedCpSpeed = new List<float>() { cpSpeed }; //Use initialized speed first
        var bufferedPtpSpeed = new List<float>() { ptpSpeed }; //Use initialized speed first
        // Used as a set of every tool ID seen during the walk; the values are always empty
        // strings.
        var toolDictionary = new Dictionary<string, string>()
        {
            { initialTool, "" } //Use Initial tool first
        };

        // Six external axes start at 0, and redundancy starts as NaN, so a motion that inherits
        // before any explicit value gets NaN.
        var previousExternalAxisValues = new List<float>() { 0, 0, 0, 0, 0, 0 };
        var previousRedundancyValue = new List<float>() { float.NaN }; // No redundancy value is present.

        if (startAxisMotion != null)
        {
            // Only prepend when the stored posture matches the robot's axis count; otherwise
            // the stored posture is stale (e.g. saved for a different robot type) and is not prepended.
            if (startAxisMotion.AxisValues.Length != robotProperties.AxisCenter.Length)
            {
                startAxisMotion = null;
            }
        }

        if (startAxisMotion != null)
        {
            // With no task or an empty command list, nothing is prepended even though a start
            // posture was given.
            if (task != null && task.Commands.Count > 0)
            {
                // Convert StartAxisMotion to PTP format
                var startMotions = new List<IMotion>();
                // Prepend the start axis motion so the axis values reach the solver first.
                // Only applied when the first motion group does not already start with an axis motion.
                ICommand firstCpCommand = null;
                // Looks for the first Motion-category command among the top-level commands only,
                // so motion groups inside nested tasks or flow commands are not found here.
                // Despite the variable name, the match may be a PTP group.
                foreach (var cmd in task.Commands)
                {
                    if (cmd.Category == CommandCategory.Motion)
                    {
                        firstCpCommand = cmd;
                        break;
                    }
                }

                // Decides whether to add the Axis start motion. For example, a first PTP group
                // that already begins with an Axis motion gets none unless alwaysPrependStart is
                // set, while a first CP group, an empty PTP group or no motion group at all gets
                // one.
                if (alwaysPrependStart)
                {
                    startMotions.Add(CreateStartAxisMotion(startAxisMotion, startAxisMotionData));
                }
                else if (firstCpCommand is PTPMotionGroup firstPTPGroup)
                {
                    if (firstPTPGroup.PTPMotions.Length == 0 || (firstPTPGroup.PTPMotions[0].Type != CommandType.Axis))
                    {
                        startMotions.Add(CreateStartAxisMotion(startAxisMotion, startAxisMotionData));
                    }
                }
                else
                {
                    startMotions.Add(CreateStartAxisMotion(startAxisMotion, startAxisMotionData));
                }

                // Adds a second start motion only when a posture string other than empty or "None"
                // (in any letter case) is given and the first motion group is a CP group. It goes
                // after the Axis start motion, so the robot moves with that posture to the first
                // CP target.
                if (initialStatusTurn != null && initialStatusTurn != "" &&
                    !string.Equals(initialStatusTurn, "None", StringComparison.OrdinalIgnoreCase) &&
                    firstCpCommand is CPMotionGroup cpGroup)
                {
                    // Find the CartesianTarget of the first CP command and clone it as a PTP with the initial posture
                    CartesianTarget cpTarget = null;
                    if (cpGroup.CPMotions.Length > 0 && cpGroup.CPMotions[0].Type == CommandType.LIN)
                    {
                        // For a LIN, the pose comes from its single target; for a Circular, it
                        // comes from the first of its Targets. Other CP motion types give no
                        // target, and no posture PTP is added.
                        cpTarget = ((LIN)cpGroup.CPMotions[0]).Target;
                    }
                    else if (cpGroup.CPMotions.Length > 0 && cpGroup.CPMotions[0].Type == CommandType.Circular)
                    {
                        cpTarget = ((Circular)cpGroup.CPMotions[0]).Targets[0];
                    }

                    if (cpTarget != null)
                    {
                        // Clone the CartesianTarget via the GRPC round-trip converter
                        var clonedTarget = FromGRPCConverter.FromGRPC(ToGRPCConverter.ToGRPC(cpTarget));
                        // The new PTP takes over the first CP target's pose. Its posture and speed
                        // are then replaced, so it runs at the initial PTP speed as one value.
                        var initialPTP = new PTP();
                        initialPTP.Target = clonedTarget;
                        initialPTP.Target.Posture = initialStatusTurn;
                        // Reset speed to the initial PTP speed
                        initialPTP.Target.Speed = new float[] { ptpSpeed };
                        startMotions.Add(initialPTP);
                    }
                }

                if (startMotions.Count > 0)
                {
                    // The start group names the initial tool and base explicitly, so the fill-in
                    // walk treats them as set values rather than inheriting them.
                    var startPTPGroup = new PTPMotionGroup()
                    {
                        PTPMotions = startMotions.ToArray(),
                        ToolID = initialTool,
                        Base = robotProperties.InitialBase
                    };
                    // Inserted at index 0 so it runs first and is also the first command the
                    // fill-in walk below processes.
                    task.Commands.Insert(0, startPTPGroup);
                }
            }
        }

        if (task is not null)
        {
            // Commands are processed in order, and each one sees the tool, base, speeds and axis
            // values left by the ones before it.
            foreach (var cmd in task.Commands)
            {
                //Check for conflicting tools
                ProcessCommand(cmd, ref previousTool, ref bufferedBases, ref bufferedCpSpeed, ref bufferedPtpSpeed,
                    ref previousExternalAxisValues, ref toolDictionary, ref previousRedundancyValue, axisOffset);
            }
        }


        //Check Tool availability
        foreach (var key in toolDictionary)
        {
            // The empty key stands for motion groups with a null ID and is not looked up. Any
            // other collected ID missing from the robot's dictionary fails the task, and the
            // message names the first such key met.
            if (key.Key != "")
            {
                if (!robotProperties.ToolDictionary.ContainsKey(key.Key))
                {
                    return new TaskFeedback(Status.Error,
                        $"At least one tool is not defined in the tool dictionary: Tool {key.Key} is not defined");
                }
            }
        }

        // Tools sharing a ToolRobotVariable alias one robot variable, so they must
        // have identical TCP and frame type.
        var variableWriters = new Dictionary<string, Tool>();
        // Example: if tools A and B both map to variable "T1", A is kept as the reference, and B
        // fails the task when its ToolType or TCP matrix differs from A's. Null entries are
        // skipped.
        foreach (var toolEntry in robotProperties.ToolDictionary.Values)
        {
            if (toolEntry is null)
            {
                continue;
            }

            string variable = toolEntry.GetToolRobotVariable();
            if (!variableWriters.TryGetValue(variable, out Tool firstTool))
            {
                variableWriters[variable] = toolEntry;
            }
            else if (toolEntry.ToolType != firstTool.ToolType ||
                     toolEntry.TCP.Matrix != firstTool.TCP.Matrix)
            {
                return new TaskFeedback(Status.Error,
                    $"Tools sharing ToolRobotVariable \"{variable}\" must have identical TCP and " +
                    $"FrameType. Mismatch between \"{firstTool.ToolID}\" and \"{toolEntry.ToolID}\".");
            }
        }

        bufferedBases.Clear();
        return new TaskFeedback(Status.Success, "");
    }

    /// <summary>
    /// Derives the status/turn posture of a start posture by a forward kinematic solve with the
    /// robot's own <see cref="IRobotProperties.KinematicsSolver"/>. The <see cref="AxisOffset"/>
    /// is applied to the axis values before solving. A start posture that does not evaluate
    /// yields an empty string.
    /// </summary>
    public static string DerivePostureFromStartPosition(Robot robot, IRobotProperties robotProperties,
        JointTarget startAxisMotion, string initialTool, AxisOffset? axisOffset = null)
    {
        // Any exception from building or solving is caught below and turns into an empty posture.
        try
        {
            // Solve against the solver-space values.
            var target = new JointTarget
            {
                AxisValues = ToSolverAxisValues(startAxisMotion.AxisValues, axisOffset),
                Speed = startAxisMotion.Speed is { Length: > 0 }
                    ? (float[])startAxisMotion.Speed.Clone()
                    : new[] { 100f },
                ExternalAxisValues = new float[6]
            };
            // The Axis motion is put in a one-motion PTP group with the initial base and tool, so
            // the solver has a full group context. The speed is copied or defaults to 100, and
            // external axes are six zeros.
            var startMotion = new Axis(target);
            var motionGroup = new PTPMotionGroup
            {
                Base = robotProperties.InitialBase,
                ToolID = initialTool,
                PTPMotions = new IMotion[] { startMotion }
            };
            // When the properties hold no solver, the null-conditional chain gives null and the
            // method returns an empty string.
            var result = robotProperties.KinematicsSolver?.ForwardKinematics(
                startMotion.Target, robot, motionGroup, startMotion, null);
            return result?.CartesianData?.Posture ?? "";
        }
        catch (Exception)
        {
            // A value that does not evaluate simply keeps no status/turn hint.
            return "";
        }
    }

    /// <summary>
    /// Maps controller-domain axis values to the solver domain by applying
    /// the robot's <see cref="AxisOffset"/> — offset then multiplier per axis.
    /// Inactive or absent offsets return the values unchanged.
    /// </summary>
    public static float[] ToSolverAxisValues(float[] controllerValues, AxisOffset? axisOffset)
    {
        // Works on a copy, so the caller's array is left as it was. Example: values [10, 20],
        // offsets [1, -5] and multipliers [2, -1] give [22, -15].
        float[] values = (float[])controllerValues.Clone();
        if (axisOffset is not { Active: true } offset)
        {
            return values;
        }

        // A length mismatch skips only that step: with six offsets for seven values, the offsets
        // are ignored, but matching multipliers are still applied.
        if (offset.NumericOffsets.Length == values.Length)
        {
            for (int axis = 0; axis < values.Length; axis++)
            {
                values[axis] += offset.NumericOffsets[axis];
            }
        }

        if (offset.OffsetMultipliers.Length == values.Length)
        {
            for (int axis = 0; axis < values.Length; axis++)
            {
                values[axis] *= offset.OffsetMultipliers[axis];
            }
        }

        return values;
    }


    /// <summary>
    /// Wraps the stored joint target in an Axis motion. When no metadata is given, Data keeps
    /// whatever the Axis constructor set.
    /// </summary>
    private static Axis CreateStartAxisMotion(JointTarget startAxisMotion, MetaData startAxisMotionData)
    {
        var startMotion = new Axis(startAxisMotion);
        // Stamp the capture metadata onto the start motion.
        if (startAxisMotionData != null)
        {
            startMotion.Data = startAxisMotionData;
        }

        return startMotion;
    }

    /// <summary>
    /// Dispatches one command in the fill-in walk, threading the shared state through by ref. Null
    /// commands and categories other than Motion, Flow and Task are ignored. Motion commands are
    /// cast to IMotionGroup, so every Motion-category command must implement it.
    /// </summary>
    public static void ProcessCommand(ICommand cmd, ref string previousTool, ref List<Base> bufferedBases,
        ref List<float> bufferedCpSpeed, ref List<float> bufferedPtpSpeed, ref List<float> previousExternalAxisValues,
        ref Dictionary<string, string> toolDictionary, ref List<float> previousRedundancyValue, AxisOffset axisOffset)
    {
        if (cmd is null)
        {
            return;
        }

        // Leaf command
        if (cmd.Category == CommandCategory.Motion)
        {
            // The tool ID is recorded before the fill-in below. An unset ID is stored as it is
            // given (a null ID as an empty key), and only explicit IDs are checked later. Inherited
            // IDs were already recorded when they first appeared.
            toolDictionary[((IMotionGroup)cmd).ToolID ?? ""] = ""; // Store tool ID


            //Assign previous value if nothing is set (only in the task)
            AssignUnsetFields(ref cmd, ref previousTool, ref bufferedBases, ref bufferedCpSpeed, ref bufferedPtpSpeed,
                ref previousExternalAxisValues, ref toolDictionary, ref previousRedundancyValue, axisOffset);
        }
        else if (cmd.Category == CommandCategory.Flow)
        {
            // Flow commands are handed to TraverseFlow, which decides how branches share the
            // state.
            TraverseFlow(cmd, ref previousTool, ref bufferedBases, ref bufferedCpSpeed, ref bufferedPtpSpeed,
                ref previousExternalAxisValues, ref toolDictionary, ref previousRedundancyValue, axisOffset);
        }
        else if (cmd.Category == CommandCategory.Task)
        {
            // Nested task commands use the same state as their parent, so values set inside a
            // subtask carry on to the commands after it.
            foreach (var item in ((Task)cmd).Commands)
            {
                ProcessCommand(item, ref previousTool, ref bufferedBases, ref bufferedCpSpeed, ref bufferedPtpSpeed,
                    ref previousExternalAxisValues, ref toolDictionary, ref previousRedundancyValue, axisOffset);
            }
        }
    }

    /// <summary>
    /// Only IfElse and While are handled, and other flow types are left alone. Example for IfElse:
    /// with tool "1" in effect, a true branch that sets tool "2" does not leak into an unset tool
    /// in the false branch, which gets "1". After the IfElse, following commands inherit whatever
    /// the false branch left.
    /// </summary>
    public static void TraverseFlow(ICommand cmd, ref string previousTool, ref List<Base> bufferedBases,
        ref List<float> bufferedCpSpeed, ref List<float> bufferedPtpSpeed, ref List<float> previousExternalAxisValues,
        ref Dictionary<string, string> toolDictionary, ref List<float> previousRedundancyValue, AxisOffset axisOffset)
    {
        if (cmd.Type == CommandType.IfElse)
        {
            IfElse ifElse = (IfElse)cmd;


            string savedPreviousTool = previousTool;
            // The lists are copied rather than just referenced, because the walk changes them in
            // place through Add and index writes; plain references would let the true branch
            // change the backup.
            var savedBufferedBases = new List<Base>(bufferedBases);
            var savedBufferedCpSpeed = new List<float>(bufferedCpSpeed);
            var savedBufferedPtpSpeed = new List<float>(bufferedPtpSpeed);
            var savedPreviousExternalAxisValues = new List<float>(previousExternalAxisValues);

            var savedPreviousRedundancyValue = new List<float>(previousRedundancyValue);


            //Execute true case, then check false case with previous values
            ProcessCommand(ifElse.IfTrue, ref previousTool, ref bufferedBases, ref bufferedCpSpeed, ref bufferedPtpSpeed,
                ref previousExternalAxisValues, ref toolDictionary, ref previousRedundancyValue, axisOffset);

            // Restore the previous values from backup variables
            previousTool = savedPreviousTool;
            bufferedBases = savedBufferedBases;
            bufferedCpSpeed = savedBufferedCpSpeed;
            bufferedPtpSpeed = savedBufferedPtpSpeed;
            previousExternalAxisValues = savedPreviousExternalAxisValues;
            // toolDictionary is not restored, so the tools used in both branches are collected for
            // the availability check.
            previousRedundancyValue = savedPreviousRedundancyValue;


            // Handle false case
            ProcessCommand(ifElse.IfFalse, ref previousTool, ref bufferedBases, ref bufferedCpSpeed, ref bufferedPtpSpeed,
                ref previousExternalAxisValues, ref toolDictionary, ref previousRedundancyValue, axisOffset);
        }
        else if (cmd.Type == CommandType.While)
        {
            //Only evaluate while loop once
            While whileStatement = (While)cmd;


            // Handle body
            ProcessCommand(whileStatement.Body, ref previousTool, ref bufferedBases, ref bufferedCpSpeed,
                ref bufferedPtpSpeed, ref previousExternalAxisValues, ref toolDictionary, ref previousRedundancyValue, axisOffset);
        }
    }

    /// <summary>
    /// Fills unset fields of one motion group and updates the running state from the fields that
    /// are set. The Undefined flags mark filled values, so a later walk over the same commands
    /// fills them again from the state current then, rather than treating them as explicit.
    /// </summary>
    public static void AssignUnsetFields(ref ICommand cmd, ref string previousTool, ref List<Base> bufferedBases, ref List<float> bufferedCpSpeed,
        ref List<float> bufferedPtpSpeed, ref List<float> previousExternalAxisValues, ref Dictionary<string, string> toolDictionary,
        ref List<float> previousRedundancyValue, AxisOffset axisOffset)
    {
        if (cmd.Category == CommandCategory.Motion)
        {
            IMotionGroup baseCommand = (IMotionGroup)cmd;

            //Assign previous ToolID if it is not set
            if (baseCommand.ToolID is null or "" || baseCommand.ToolIDUndefined)
            {
                baseCommand.ToolID = previousTool;
                baseCommand.ToolIDUndefined = true;
            }
            else
            {
                previousTool = baseCommand.ToolID;
            }

            //Assign previous Base if it is not set
            if (baseCommand.Base is null || baseCommand.BaseUndefined)
            {
                // Takes the most recent explicit base, which is InitialBase until some group sets
                // its own.
                baseCommand.Base = bufferedBases[bufferedBases.Count - 1];
                baseCommand.BaseUndefined = true;
            }
            else
            {
                // Explicit bases are appended, so the last element is always the latest one.
                bufferedBases.Add(baseCommand.Base);
            }


            if (cmd.Type == CommandType.CPGroup)
            {
                CPMotionGroup baseGroup = (CPMotionGroup)baseCommand;

                // Only LIN and Circular motions are filled; other CP motion types are passed over.
                foreach (var motion in baseGroup.CPMotions)
                {
                    switch (motion.Type)
                    {
                        case CommandType.LIN:
                        {
                            LIN linMotion = (LIN)motion;

                            //Assign previous speed if it is not set or negative
                            if (linMotion.Target.Speed.Length == 0 || linMotion.Target.SpeedUndefined)
                            {
                                linMotion.Target.Speed = new[] { bufferedCpSpeed[bufferedCpSpeed.Count - 1] };
                                linMotion.Target.SpeedUndefined = true;
                            }
                            else if (float.IsNaN(linMotion.Target.Speed[0]) || linMotion.Target.Speed[0] <= 0)
                            {
                                linMotion.Target.Speed = new[] { bufferedCpSpeed[bufferedCpSpeed.Count - 1] };
                                linMotion.Target.SpeedUndefined = true;
                            }
                            else
                            {
                                bufferedCpSpeed.Add(linMotion.Target.Speed[0]);
                            }

                            // A NaN redundancy takes the last stored value, which may itself still
                            // be NaN. A given value becomes the new last value.
                            if (float.IsNaN(linMotion.Target.Redundancy))
                            {
                                linMotion.Target.Redundancy = previousRedundancyValue[0];
                            }
                            else
                            {
                                previousRedundancyValue[0] = linMotion.Target.Redundancy;
                            }

                            //Use previous external axis values where an axis value is NaN 
                            if (linMotion.Target.ExternalAxisValues == null || linMotion.Target.ExternalAxisValues.Length == 0 || linMotion.Target.ExternalAxisValuesUndefined)
                            {
                                linMotion.Target.ExternalAxisValues = previousExternalAxisValues.ToArray();
                                linMotion.Target.ExternalAxisValuesUndefined = true;
                            }
                            else
                            {
                                // Merges per index into exactly six values: NaN or missing entries
                                // take the previous value, and entries past the sixth are dropped.
                                // Example: previous [0,0,0,0,0,0] and given [5, NaN] give
                                // [5,0,0,0,0,0], which also becomes the new previous set.
                                float[] newExternalAxisValues = new float[6];
                                for (int i = 0; i < newExternalAxisValues.Length; i++)
                                {
                                    if (linMotion.Target.ExternalAxisValues.Length > i)
                                    {
                                        newExternalAxisValues[i] = linMotion.Target.ExternalAxisValues[i];
                                        if (float.IsNaN(linMotion.Target.ExternalAxisValues[i]))
                                        {
                                            newExternalAxisValues[i] = previousExternalAxisValues[i];
                                        }
                                    }
                                    else
                                    {
                                        newExternalAxisValues[i] = previousExternalAxisValues[i];
                                    }

                                    if (previousExternalAxisValues.Count > i)
                                    {
                                        previousExternalAxisValues[i] = newExternalAxisValues[i];
                                    }
                                }


                                linMotion.Target.ExternalAxisValues = newExternalAxisValues;
                            }

                            break;
                        }
                        case CommandType.Circular:
                        {
                            Circular circMotion = (Circular)motion;
                            // Each circular target is filled on its own with the CP speed buffer.
                            // Redundancy is copied in only when the speed falls back, and a
                            // circular target never updates the stored redundancy.
                            foreach (var target in circMotion.Targets)
                            {
                                //Assign previous speed if it is not set
                                if (target.Speed.Length == 0 || target.SpeedUndefined)
                                {
                                    target.Speed = new[] { bufferedCpSpeed[bufferedCpSpeed.Count - 1] };
                                    target.SpeedUndefined = true;
                                    target.Redundancy = previousRedundancyValue[0];
                                }
                                else if (float.IsNaN(target.Speed[0]) || target.Speed[0] <= 0)
                                {
                                    target.Speed = new[] { bufferedCpSpeed[bufferedCpSpeed.Count - 1] };
                                    target.Redundancy = previousRedundancyValue[0];
                                    target.SpeedUndefined = true;
                                }
                                else
                                {
                                    // A valid circular speed becomes the latest CP speed for later
                                    // LIN and Circular motions.
                                    bufferedCpSpeed.Add(target.Speed[0]);
                                }

                                //Use previous external axis values where an axis value is NaN 
                                if (target.ExternalAxisValues == null || target.ExternalAxisValues.Length == 0 || target.ExternalAxisValuesUndefined)
                                {
                                    target.ExternalAxisValues = previousExternalAxisValues.ToArray();
                                    target.ExternalAxisValuesUndefined = true;
                                }
                                else
                                {
                                    float[] newExternalAxisValues = new float[6];
                                    for (int i = 0; i < newExternalAxisValues.Length; i++)
                                    {
                                        if (target.ExternalAxisValues.Length > i)
                                        {
                                            newExternalAxisValues[i] = target.ExternalAxisValues[i];
                                            if (float.IsNaN(target.ExternalAxisValues[i]))
                                            {
                                                newExternalAxisValues[i] = previousExternalAxisValues[i];
                                            }
                                        }
                                        else
                                        {
                                            newExternalAxisValues[i] = previousExternalAxisValues[i];
                                        }

                                        if (previousExternalAxisValues.Count > i)
                                        {
                                            previousExternalAxisValues[i] = newExternalAxisValues[i];
                                        }
                                    }


                                    target.ExternalAxisValues = newExternalAxisValues;
                                }
                            }

                            break;
                        }
                    }
                }
            }
            else if (cmd.Type == CommandType.PTPGroup)
            {
                PTPMotionGroup baseGroup = (PTPMotionGroup)baseCommand;

                // Only PTP and Axis motions are filled; both use the PTP speed buffer, which is
                // kept apart from the CP speed buffer.
                foreach (var motion in baseGroup.PTPMotions)
                {
                    switch (motion.Type)
                    {
                        case CommandType.PTP:
                        {
                            PTP ptpMotion = (PTP)motion;

                            //Assign previous speed if it is not set or negative
                            if (ptpMotion.Target.Speed.Length == 0 || ptpMotion.Target.SpeedUndefined)
                            {
                                // Same fill rule as for LIN: an empty, flagged, NaN or
                                // non-positive speed takes the last PTP speed, and a positive one
                                // is appended.
                                ptpMotion.Target.Speed = new[] { bufferedPtpSpeed[bufferedPtpSpeed.Count - 1] };
                                ptpMotion.Target.SpeedUndefined = true;
                            }
                            else if (float.IsNaN(ptpMotion.Target.Speed[0]) || ptpMotion.Target.Speed[0] <= 0)
                            {
                                ptpMotion.Target.Speed = new[] { bufferedPtpSpeed[bufferedPtpSpeed.Count - 1] };
                                ptpMotion.Target.SpeedUndefined = true;
                            }
                            else
                            {
                                bufferedPtpSpeed.Add(ptpMotion.Target.Speed[0]);
                            }

                            if (float.IsNaN(ptpMotion.Target.Redundancy))
                            {
                                ptpMotion.Target.Redundancy = previousRedundancyValue[0];
                            }
                            else
                            {
                                previousRedundancyValue[0] = ptpMotion.Target.Redundancy;
                            }

                            //Use previous external axis values where an axis value is NaN 
                            if (ptpMotion.Target.ExternalAxisValues == null || ptpMotion.Target.ExternalAxisValues.Length == 0 || ptpMotion.Target.ExternalAxisValuesUndefined)
                            {
                                ptpMotion.Target.ExternalAxisValues = previousExternalAxisValues.ToArray();
                                ptpMotion.Target.ExternalAxisValuesUndefined = true;
                            }
                            else
                            {
                                // Same six-slot merge as for LIN: NaN or missing entries take the
                                // previous value, and the result replaces the previous set.
                                float[] newExternalAxisValues = new float[6];
                                    for (int i = 0; i < newExternalAxisValues.Length; i++)
                                    {
                                        if (ptpMotion.Target.ExternalAxisValues.Length > i)
                                        {
                                            newExternalAxisValues[i] = ptpMotion.Target.ExternalAxisValues[i];
                                            if (float.IsNaN(ptpMotion.Target.ExternalAxisValues[i]))
                                            {
                                                newExternalAxisValues[i] = previousExternalAxisValues[i];
                                            }
                                        }
                                    else
                                    {
                                        newExternalAxisValues[i] = previousExternalAxisValues[i];
                                    }

                                    if (previousExternalAxisValues.Count > i)
                                        {
                                            previousExternalAxisValues[i] = newExternalAxisValues[i];
                                        }
                                    }

                                
                                    ptpMotion.Target.ExternalAxisValues = newExternalAxisValues;
                            }

                            break;
                        }
                        case CommandType.Axis:
                        {
                            Axis axisMotion = (Axis)motion;

                            // Apply the AxisOffset once per motion: offset then multiplier per axis.
                            // The flag keeps revisited motions (loops, repeats) from compounding it.
                            if (axisOffset is { Active: true } && !axisMotion.AxisOffsetApplied)
                            {
                                axisMotion.AxisOffsetApplied = true;
                                // Changes the motion's own axis array in place, so the
                                // AxisOffsetApplied flag is what prevents a second walk from
                                // adding the offset twice.
                                var offsetTarget = axisMotion.Target.AxisValues;
                                if (axisOffset.NumericOffsets.Length == offsetTarget.Length)
                                {
                                    for (int i = 0; i < offsetTarget.Length; i++)
                                    {
                                        offsetTarget[i] += axisOffset.NumericOffsets[i];
                                    }
                                }

                                if (axisOffset.OffsetMultipliers.Length == offsetTarget.Length)
                                {
                                    for (int i = 0; i < offsetTarget.Length; i++)
                                    {
                                        offsetTarget[i] *= axisOffset.OffsetMultipliers[i];
                                    }
                                }
                            }

                            //Assign previous speed if it is not set or negative
                            if (axisMotion.Target.Speed.Length == 0 || axisMotion.Target.SpeedUndefined)
                            {
                                axisMotion.Target.Speed = new[] { bufferedPtpSpeed[bufferedPtpSpeed.Count - 1] };
                                axisMotion.Target.SpeedUndefined = true;
                            }
                            else if (float.IsNaN(axisMotion.Target.Speed[0]) || axisMotion.Target.Speed[0] <= 0)
                            {
                                axisMotion.Target.Speed = new[] { bufferedPtpSpeed[bufferedPtpSpeed.Count - 1] };
                                axisMotion.Target.SpeedUndefined = true;
                            }
                            else
                            {
                                bufferedPtpSpeed.Add(axisMotion.Target.Speed[0]);
                            }

                            // With exactly seven axis values, the third value (index 2) becomes
                            // the stored redundancy for later motions. Example: [0, 10, 35, …]
                            // stores 35. Other axis counts leave it unchanged.
                            if (axisMotion.Target.AxisValues.Length == 7)
                            {
                                previousRedundancyValue[0] = axisMotion.Target.AxisValues[2];
                            }

                            //Use previous external axis values where an axis value is NaN 
                            if (axisMotion.Target.ExternalAxisValues == null || axisMotion.Target.ExternalAxisValues.Length == 0 || axisMotion.Target.ExternalAxisValuesUndefined)
                            {
                                axisMotion.Target.ExternalAxisValues = previousExternalAxisValues.ToArray();
                                axisMotion.Target.ExternalAxisValuesUndefined = true;
                            }
                            else
                            {
                                // Same six-slot merge as for LIN and PTP motions.
                                float[] newExternalAxisValues = new float[6];
                                for (int i = 0; i < newExternalAxisValues.Length; i++)
                                {
                                    if (axisMotion.Target.ExternalAxisValues.Length > i)
                                    {
                                        newExternalAxisValues[i] = axisMotion.Target.ExternalAxisValues[i];
                                        if (float.IsNaN(axisMotion.Target.ExternalAxisValues[i]))
                                        {
                                            newExternalAxisValues[i] = previousExternalAxisValues[i];
                                        }
                                    }
                                    else
                                    {
                                        newExternalAxisValues[i] = previousExternalAxisValues[i];
                                    }

                                    if (previousExternalAxisValues.Count > i)
                                    {
                                        previousExternalAxisValues[i] = newExternalAxisValues[i];
                                    }
                                }

                                axisMotion.Target.ExternalAxisValues = newExternalAxisValues;
                            }

                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks a command tree and returns a message for the first axis-value mismatch found, or null when every
    /// AXIS motion's value count agrees with the robot's axis count.
    /// </summary>
    public static string FindAxisCountMismatch(ICommand cmd, int robotAxisCount, string robotName)
    {
        // Only Axis motions inside PTP groups are checked, and Axis motions with a null target are
        // skipped.
        if (cmd is null)
        {
            return null;
        }

        if (cmd.Category == CommandCategory.Motion)
        {
            if (cmd.Type == CommandType.PTPGroup)
            {
                foreach (var motion in ((PTPMotionGroup)cmd).PTPMotions)
                {
                    if (motion is Axis axisMot && axisMot.Target is not null &&
                        axisMot.Target.AxisValues.Length != robotAxisCount)
                    {
                        // An empty or null robot name is shown as "the robot". Invariant
                        // formatting keeps the numbers free of culture-specific formatting.
                        string name = string.IsNullOrEmpty(robotName) ? "the robot" : robotName;
                        return FormattableString.Invariant(
                            $"An AXIS motion has {axisMot.Target.AxisValues.Length} axis values, but {name} has {robotAxisCount} axes. Use {robotAxisCount}-DOF AXIS motions for this robot (external axis values are set separately).");
                    }
                }
            }
        }
        else if (cmd.Category == CommandCategory.Flow)
        {
            if (cmd.Type == CommandType.IfElse)
            {
                IfElse ifElse = (IfElse)cmd;
                // The true branch is searched first, and the false branch only when the true
                // branch has no mismatch.
                return FindAxisCountMismatch(ifElse.IfTrue, robotAxisCount, robotName)
                       ?? FindAxisCountMismatch(ifElse.IfFalse, robotAxisCount, robotName);
            }

            if (cmd.Type == CommandType.While)
            {
                return FindAxisCountMismatch(((While)cmd).Body, robotAxisCount, robotName);
            }
        }
        else if (cmd.Category == CommandCategory.Task)
        {
            // Child commands are searched in order, and the first mismatch found ends the search.
            foreach (var item in ((Task)cmd).Commands)
            {
                string mismatch = FindAxisCountMismatch(item, robotAxisCount, robotName);
                if (mismatch is not null)
                {
                    return mismatch;
                }
            }
        }

        // Reached for motion groups without a mismatch, CP groups, other flow types and unknown
        // categories.
        return null;
    }
}
