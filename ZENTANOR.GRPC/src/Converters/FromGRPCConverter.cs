/*
 * Converts protobuf messages received over gRPC into the core model: commands and tasks, robot
 * state, simulation results, geometry, enums, and robot, tool, base and external-axis
 * descriptions. Nearly every conversion is an extension method named FromGRPC on the message type,
 * and composite messages recurse through the overloads for their parts, so a task payload fans out
 * to motion groups, actions and flows whose bodies are tasks again. Frames sent as targets, tools,
 * bases and external-axis positions go through FromGRPCChecked, which rejects missing frames,
 * non-absolute references and non-finite or mirrored rotations and repairs slightly drifted axes,
 * while the plain CartesianPosition overload accepts whatever it is given. Robot, driver, solver
 * and external-axis presets are resolved by reflection against the Library assembly at run time.
 * Invalid input is reported by throwing.
 */
using System.Numerics;
using Google.Protobuf;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GRPC;

namespace ZENTANOR.GRPC.Converters;

using Matrix4x4 = System.Numerics.Matrix4x4;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

/// <summary>
/// A static holder of extension methods with no fields besides its constants and the catalog
/// formatter, so its conversions can be called in any order.
/// </summary>
public static class FromGRPCConverter
{
    /// <summary>Rotations are normalized once they have drifted further than a transport conversion would produce.</summary>
    private const float FrameTolerance = 1e-5f;

    /// <summary>The device class used when no preset robot class is given: the supervisor's device.</summary>
    private const string SupervisorDeviceClass = "Supervisor.Supervisor_Device";

    /// <summary>The driver class used on the supervised path when no driver class is given: the supervisor's own driver.</summary>
    private const string SupervisorDriverClass = "Supervisor.Supervisor_Driver";

    #region Command
    /// <summary>
    /// Dispatches on the Action oneof to the overload for the member that is set; any other case,
    /// including an unset one, reaches the default and throws.
    /// </summary>
    public static ICommand FromGRPC_Action(this Action action) {
        switch (action.ActionNodeCase) {
            case Action.ActionNodeOneofCase.SetVariableAction:
                return action.SetVariableAction.FromGRPC();
            case Action.ActionNodeOneofCase.WaitForVariableAction:
                return action.WaitForVariableAction.FromGRPC();
            case Action.ActionNodeOneofCase.PingAction:
                return action.PingAction.FromGRPC();
            case Action.ActionNodeOneofCase.HoldAction:
                return action.HoldAction.FromGRPC();
            case Action.ActionNodeOneofCase.InsertCodeAction:
                return action.InsertCodeAction.FromGRPC();
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }

    /// <summary>
    /// Only TimeMs and Payload come from the message; the constructor argument is the constant 0.
    /// </summary>
    public static Core.Commands.Action.Ping FromGRPC(this ZENTANOR.GRPC.Ping pingAction) {
        return new Core.Commands.Action.Ping(0) {
            TimeMs = pingAction.TimeMs,
            Payload = pingAction.Payload
        };
    }

    public static Core.Commands.Action.Hold FromGRPC(this ZENTANOR.GRPC.Hold holdAction) {
        // NaN, infinities and negatives are rejected before the value reaches the core Hold, while
        // zero is accepted; -5 throws, 250 is copied unchanged into Time.
        if (!float.IsFinite(holdAction.HoldMs) || holdAction.HoldMs < 0)
        {
            throw new ArgumentException($"Hold time must be a finite, non-negative number of seconds, not {holdAction.HoldMs}.");
        }
        return new Core.Commands.Action.Hold
        {
            Time = holdAction.HoldMs
        };
    }

    /// <summary>
    /// The await state is required because the core command wraps a converted Variable; the
    /// Variable overload then also rejects a variable whose value oneof is unset.
    /// </summary>
    public static Core.Commands.Action.WaitForVariable FromGRPC(this ZENTANOR.GRPC.WaitForVariable variable) {
        if (variable.AwaitState == null)
        {
            throw new ArgumentException("WaitForVariable needs await_state.");
        }
        return new Core.Commands.Action.WaitForVariable {
            WaitVariable = variable.AwaitState!.FromGRPC()
        };
    }

    /// <summary>
    /// Same rule as WaitForVariable: new_state must be present, and its conversion throws when the
    /// variable carries none of the four value kinds.
    /// </summary>
    public static Core.Commands.Action.SetVariable FromGRPC(this ZENTANOR.GRPC.SetVariable variable) {
        if (variable.NewState == null)
        {
            throw new ArgumentException("SetVariable needs new_state.");
        }
        return new Core.Commands.Action.SetVariable {
            VariableToSet = variable.NewState!.FromGRPC()
        };
    }

    /// <summary>
    /// The repeated code lines are copied into a new list in message order, so the core command
    /// does not share the protobuf collection.
    /// </summary>
    public static Core.Commands.Action.InsertCode FromGRPC(this ZENTANOR.GRPC.InsertCode insertCode) {
        return new Core.Commands.Action.InsertCode {
            Code = insertCode.Code.ToList(),
            IsComment = insertCode.IsComment
        };
    }
    #endregion

    #region Primitives
    /// <summary>
    /// Three outcomes: a null message yields an Error state with a fixed feedback text, a message
    /// without an axis position yields only status and feedback, and otherwise every field is
    /// converted. The nested frames and positions use the plain overloads, not FromGRPCChecked.
    /// </summary>
    public static Core.Primitives.RobotState FromGRPC(this ZENTANOR.GRPC.RobotState state) {
        if (state == null) {
            return new Core.Primitives.RobotState {
                ConnectionFeedback = "No valid robot feedback from server.",
                Status = Core.Primitives.Enums.RobotStatus.Error
            };
        }

        // Without an axis position only the status and the feedback are read; the geometry
        // below would dereference the absent AxisPosition and throw.
        if (state.AxisPosition == null) {
            return new Core.Primitives.RobotState {
                ConnectionFeedback = state.ConnectionFeedback,
                Status = state.Status.FromGRPC()
            };
        }

        // The maps and repeated fields are copied into a new dictionary and new arrays, so later
        // changes to the message do not reach the returned state.
        Core.Primitives.RobotState robotState = new Core.Primitives.RobotState {
            AxisPosition = state.AxisPosition.FromGRPC(),
            RootFrame = state.RootFrame.FromGRPC(),
            ToolID = state.ToolId,
            ToolFrame = state.ToolFrame.FromGRPC(),
            FlangeFrame = state.FlangeFrame.FromGRPC(),
            NormalizedToolpathFactor = state.ToolpathIndex,
            Data = new Dictionary<string, string>(state.Data),
            AxisAlarm = state.AxisAlarm.ToArray(),
            ExternalAxisAlarm = state.ExternalAxisAlarm.ToArray(),
            CommandID = state.CommandId,
            TaskID = state.TaskId,
            RobotID = state.RobotId,
            Status = state.Status.FromGRPC(),
            ConnectionFeedback = state.ConnectionFeedback
        };
        // RobotTransformations becomes a jagged array with one inner array per TransformationArray
        // message, in order; two arrays of 7 and 3 matrices give an outer length 2 with inner
        // lengths 7 and 3.
        robotState.RobotTransformations = new Matrix4x4[state.RobotTransformations.Count][];
        for (int i = 0; i < state.RobotTransformations.Count; i++)
        {
            robotState.RobotTransformations[i] = state.RobotTransformations[i].Transformation
                .Select(x => x.FromGRPC()).ToArray();
        }

        // Each named VariableArray becomes a list of core variables under the same key; Variables
        // is filled in place, so the fresh RobotState must already provide it.
        foreach (KeyValuePair<string, VariableArray> pair in state.Variables)
        {
            robotState.Variables.Add(pair.Key,
                pair.Value.Variables.Select(x => x.FromGRPC()).ToList());
        }

        return robotState;
    }

    /// <summary>
    /// Three branches: null yields only IsValid = false; a result with simulation units gets the
    /// listing, time and per-unit data; a result without units keeps the listing, validity and
    /// metadata but leaves Time and SimulationResultData at their defaults.
    /// </summary>
    public static Core.Classes.SimulationResult FromGRPC(this ZENTANOR.GRPC.SimulationResult simulationResult) {
        // The listing is read once here and used by both non-null branches.
        List<Core.Classes.ProgramFile> files = simulationResult == null
            ? []
            : FilesFromGRPC(simulationResult);

        if (simulationResult != null && simulationResult.SimulationResults.Count > 0) {
            // A non-positive total Time falls back to the last unit's time: with Time 0 and units
            // at 0.1, 0.2 and 0.35, Time becomes 0.35. The Count > 0 test above guarantees Last()
            // has an element.
            Core.Classes.SimulationResult result = new Core.Classes.SimulationResult {
                Files = files,
                Code = PrimaryCode(files, simulationResult.Code),
                Time = simulationResult.Time > 0
                    ? simulationResult.Time
                    : simulationResult.SimulationResults.Last().Time,
                IsValid = simulationResult.IsValid,
                SimulationResultData = new List<ZENTANOR.Core.Classes.SimulationResultUnit>(simulationResult.SimulationResults.Count),
                Data = simulationResult.Data.FromGRPC()
            };
            // The list was sized to the unit count, so appending every converted unit in message
            // order fills it without regrowing.
            foreach (var unit in simulationResult.SimulationResults.Select(x => x.FromGRPC())) {
                result.SimulationResultData.Add(unit);
            }
            return result;
        }
        else if (simulationResult == null) {
            return new Core.Classes.SimulationResult {
                IsValid = false
            };
        }
        else {
            return new Core.Classes.SimulationResult {
                Files = files,
                Code = PrimaryCode(files, simulationResult.Code),
                IsValid = simulationResult.IsValid,
                Data = simulationResult.Data.FromGRPC()
            };
        }
    }

    /// <summary>
    /// <c>Code</c> is the code of the primary file — an empty file means the listing did not
    /// travel, so the flat field falls back rather than returning nothing.
    /// </summary>
    private static string PrimaryCode(List<Core.Classes.ProgramFile> files, string code) {
        // The first file's content wins when it is non-empty, otherwise the flat Code field is
        // used; a first file with content 'Y' yields 'Y' whatever Code holds, and an empty first
        // file yields Code.
        return files.Count > 0 && !string.IsNullOrEmpty(files[0].Content) ? files[0].Content : code;
    }

    /// <summary>The listing of a simulation.</summary>
    private static List<Core.Classes.ProgramFile> FilesFromGRPC(ZENTANOR.GRPC.SimulationResult simulationResult) {
        // Each proto ProgramFile becomes a core ProgramFile with the same name and content,
        // keeping message order so index 0 stays the file PrimaryCode reads.
        List<Core.Classes.ProgramFile> files = new List<Core.Classes.ProgramFile>(simulationResult.Files.Count);
        foreach (ProgramFile file in simulationResult.Files) {
            files.Add(new Core.Classes.ProgramFile(file.Name, file.Content));
        }
        return files;
    }

    /// <summary>
    /// Field names differ between the two sides (Collision to IsColliding, Outofreach to
    /// IsOutOfReach, Alarm to isAlarm), so each field is mapped here by hand. MotionType is parsed
    /// case-insensitively from text, and anything Enum.TryParse rejects becomes CommandType.Unknown
    /// instead of throwing.
    /// </summary>
    public static Core.Classes.SimulationResultUnit FromGRPC(this ZENTANOR.GRPC.SimulationResultUnit unit) {
        return new Core.Classes.SimulationResultUnit {
            AxisValues = unit.AxisValues.ToArray(),
            IsColliding = unit.Collision.ToArray(),
            IsSingularity = unit.Singularity.ToArray(),
            IsOutOfReach = unit.Outofreach.ToArray(),
            Time = unit.Time,
            Position = unit.Position.FromGRPC(),
            ID = unit.Id,
            InterpolationFactor = unit.InterpolationFactor,
            ExternalAxisValues = unit.ExternalAxisValues.ToArray(),
            ExternalAxisOutOfReach = unit.ExternalAxisOutofreach.ToArray(),
            isAlarm = unit.Alarm,
            MotionType = Enum.TryParse(unit.MotionType, true, out CommandType type) ? type : CommandType.Unknown
        };
    }

    /// <summary>
    /// Converts the task header, then walks the payloads in order and appends one command per
    /// payload; flow bodies call back into this method, so a task tree converts recursively. An
    /// unset payload throws and aborts the whole conversion.
    /// </summary>
    public static Core.Commands.Task FromGRPC(this ZENTANOR.GRPC.Task task) {
        Core.Commands.Task commandTask = new Core.Commands.Task();
        commandTask.Data = task.Data.FromGRPC();
        commandTask.TaskType = task.Type.FromGRPC();
        commandTask.Name = task.Name;

        foreach (TaskPayload payload in task.Payload)
        {
            switch (payload.PayloadCase)
            {
                case TaskPayload.PayloadOneofCase.MotionGroupTask:
                    commandTask.Commands.Add(payload.MotionGroupTask.MotionGroupFromGRPC());
                    break;
                case TaskPayload.PayloadOneofCase.ActionTask:
                    commandTask.Commands.Add(payload.ActionTask.FromGRPC_Action());
                    break;
                case TaskPayload.PayloadOneofCase.FlowTask:
                    commandTask.Commands.Add(payload.FlowTask.FromGRPC_Flow());
                    break;
                default:
                    throw new ArgumentOutOfRangeException("enum translation failed.");
            }
        }
        return commandTask;
    }

    /// <summary>
    /// Used for task payloads, where the result is stored as an ICommand; it dispatches like the
    /// IFlow overload below but has no null branch, and an unset flow throws.
    /// </summary>
    public static ICommand FromGRPC_Flow(this Flow flow)
    {
        switch (flow.FlowNodeCase)
        {
            case Flow.FlowNodeOneofCase.None:
                throw new ArgumentOutOfRangeException("enum translation failed.");
            case Flow.FlowNodeOneofCase.IfElseFlow:
                return flow.IfElseFlow.FromGRPC();
            case Flow.FlowNodeOneofCase.WhileFlow:
                return flow.WhileFlow.FromGRPC();
            case Flow.FlowNodeOneofCase.EndFlow:
                return flow.EndFlow.FromGRPC();
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }

    /// <summary>
    /// Returns null only for a null message; an unset flow still throws, so null means absent and
    /// never empty.
    /// </summary>
    public static IFlow? FromGRPC(this Flow? flow) 
    {
        if (flow == null)
            return null;
        
        switch (flow.FlowNodeCase)
        {
            case Flow.FlowNodeOneofCase.None:
                throw new ArgumentOutOfRangeException("enum translation failed.");
            case Flow.FlowNodeOneofCase.IfElseFlow:
                return flow.IfElseFlow.FromGRPC();
            case Flow.FlowNodeOneofCase.WhileFlow:
                return flow.WhileFlow.FromGRPC();
            case Flow.FlowNodeOneofCase.EndFlow:
                return flow.EndFlow.FromGRPC();
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }
    
    /// <summary>
    /// The condition is required, while a missing body becomes an empty Task, so Body is never
    /// null.
    /// </summary>
    public static Core.Commands.Flow.While FromGRPC(this ZENTANOR.GRPC.While flow)
    {
        if (flow.Condition == null)
        {
            throw new ArgumentException("A WHILE needs a condition variable.");
        }
        return new Core.Commands.Flow.While
        {
            Body = flow.Body != null ? flow.Body.FromGRPC() : new Core.Commands.Task(),
            Condition = flow.Condition.FromGRPC(),
        };
    }

    /// <summary>
    /// Each branch is optional and defaults to an empty Task, so Condition is the only required
    /// part; both branches convert recursively through the Task overload.
    /// </summary>
    public static Core.Commands.Flow.IfElse FromGRPC(this ZENTANOR.GRPC.IfElse flow)
    {
        if (flow.Condition == null)
        {
            throw new ArgumentException("An IF needs a condition variable.");
        }
        return new Core.Commands.Flow.IfElse
        {
            IfFalse = flow.IfFalse != null ? flow.IfFalse.FromGRPC() : new Core.Commands.Task(),
            IfTrue = flow.IfTrue != null ? flow.IfTrue.FromGRPC() : new Core.Commands.Task(),
            Condition = flow.Condition.FromGRPC(),
        };
    }

    /// <summary>
    /// End carries no fields; only the presence of the message matters.
    /// </summary>
    public static Core.Commands.Flow.End FromGRPC(this ZENTANOR.GRPC.End flow)
    {
        return new Core.Commands.Flow.End();
    }
    #endregion

    #region Motion
    /// <summary>
    /// Only the joint values are checked for NaN and infinity; external axis values, speed and
    /// acceleration are copied by the JointTarget overload without checks.
    /// </summary>
    public static Axis FromGRPC(this AxisMotion axis) {
        if (axis.Target == null)
        {
            throw new ArgumentException("An axis motion needs a target.");
        }
        foreach (float axisValue in axis.Target.AxisValues)
        {
            if (!float.IsFinite(axisValue))
            {
                throw new ArgumentException("An axis motion's joint values contain NaN or infinite values.");
            }
        }
        return new Axis {
            Target = axis.Target.FromGRPC(),
            Data = axis.Data.FromGRPC()
        };
    }

    /// <summary>
    /// Target is required, and its position goes through the checked Cartesian path, so a target
    /// without a frame or with a non-ABSOLUTE reference also throws from here.
    /// </summary>
    public static LIN FromGRPC(this LINMotion lin) {
        if (lin.Target == null) {
            throw new ArgumentException("A LINMotion needs a target.");
        }
        return new LIN {
            Target = lin.Target.FromGRPC(),
            Data = lin.Data.FromGRPC()
        };
    }
    /// <summary>
    /// Same rules as LIN: the target must be present and its position must pass FromGRPCChecked.
    /// </summary>
    public static PTP FromGRPC(this PTPMotion ptp) {
        if (ptp.Target == null) {
            throw new ArgumentException("A PTPMotion needs a target.");
        }
        return new PTP {
            Target = ptp.Target.FromGRPC(),
            Data = ptp.Data.FromGRPC()
        };
    }
        
    /// <summary>
    /// Exactly three targets are required; two targets throw with the count 2 in the message.
    /// Targets are converted by index, so start, auxiliary and end keep their message order.
    /// </summary>
    public static Circular FromGRPC(this CircularMotion circ) {
        if (circ.Targets.Count != 3)
        {
            throw new ArgumentException($"A circular motion needs 3 targets (start, auxiliary, end), not {circ.Targets.Count}.");
        }
        Circular circular = new Circular {
            Data = circ.Data.FromGRPC(),
            Targets = new Core.Primitives.CartesianTarget[circ.Targets.Count]
        };
        for (int i = 0; i < circ.Targets.Count; i++) {
            circular.Targets[i] = circ.Targets[i].FromGRPC();
        }
        return circular;
    }

    /// <summary>
    /// Builds one of three core groups by MotionGroupType. CP and PTP groups fill a pre-sized array
    /// by index and throw on any command of another kind, including an unset one; the spline group
    /// appends through AddMotion and skips unset commands. All three then copy tool ID, base,
    /// interpolation and metadata the same way.
    /// </summary>
    public static ICommand MotionGroupFromGRPC(this MotionGroup? motionGroupGRPC) {
        switch (motionGroupGRPC.MotionGroupType) {
            case MotionGroupType.Cp:
                var cpMotionGroup = new CPMotionGroup();
                // Sized to the command count so CPMotions[i] matches Commands[i]; a throw inside
                // the loop means no group is returned.
                cpMotionGroup.CPMotions = new IMotion[motionGroupGRPC.Commands.Count];
                // A wrongly-typed or empty command is rejected rather than dropped.
                for (int i = 0; i < motionGroupGRPC.Commands.Count; i++)
                {
                    switch (motionGroupGRPC.Commands[i].CommandCase)
                    {
                        case MotionCommand.CommandOneofCase.CircularMotion:
                            cpMotionGroup.CPMotions[i] = motionGroupGRPC.Commands[i].CircularMotion.FromGRPC();
                            break;
                        case MotionCommand.CommandOneofCase.LinMotion:
                            cpMotionGroup.CPMotions[i] = motionGroupGRPC.Commands[i].LinMotion.FromGRPC();
                            break;
                        default:
                            throw new ArgumentException($"Command {i} of the CP motion group is a {motionGroupGRPC.Commands[i].CommandCase}; a CP group only takes LIN and circular motions.");
                    }
                }
                cpMotionGroup.ToolID = motionGroupGRPC.ToolId;
                // Base.FromGRPC returns null when the message has no base or no base frame, so the
                // group's Base may be null.
                cpMotionGroup.Base = motionGroupGRPC.RobotBase.FromGRPC();
                cpMotionGroup.Interpolation = motionGroupGRPC.Interpolation;
                cpMotionGroup.Data = motionGroupGRPC.Data.FromGRPC();
                return cpMotionGroup;

            case MotionGroupType.Ptp:
                var ptpMotionGroup = new PTPMotionGroup();
                ptpMotionGroup.PTPMotions = new IMotion[motionGroupGRPC.Commands.Count];
                for (int i = 0; i < motionGroupGRPC.Commands.Count; i++)
                {
                    switch (motionGroupGRPC.Commands[i].CommandCase)
                    {
                        case MotionCommand.CommandOneofCase.AxisMotion:
                            ptpMotionGroup.PTPMotions[i] = motionGroupGRPC.Commands[i].AxisMotion.FromGRPC();
                            break;
                        case MotionCommand.CommandOneofCase.PtpMotion:
                            ptpMotionGroup.PTPMotions[i] = motionGroupGRPC.Commands[i].PtpMotion.FromGRPC();
                            break;
                        default:
                            throw new ArgumentException($"Command {i} of the PTP motion group is a {motionGroupGRPC.Commands[i].CommandCase}; a PTP group only takes PTP and axis motions.");
                    }
                }
                ptpMotionGroup.ToolID = motionGroupGRPC.ToolId;
                ptpMotionGroup.Base = motionGroupGRPC.RobotBase.FromGRPC();
                ptpMotionGroup.Interpolation = motionGroupGRPC.Interpolation;
                ptpMotionGroup.Data = motionGroupGRPC.Data.FromGRPC();
                return ptpMotionGroup;

            // The spline group accepts axis, PTP and LIN motions mixed, added in message order.
            case MotionGroupType.Spline:
                var splineMotionGroup = new SplineMotionGroup();
                foreach (MotionCommand command in motionGroupGRPC.Commands)
                {
                    switch (command.CommandCase) {
                    // A spline takes no circular motions.
                    case MotionCommand.CommandOneofCase.AxisMotion:
                        splineMotionGroup.AddMotion(command.AxisMotion.FromGRPC());
                        break;
                    case MotionCommand.CommandOneofCase.CircularMotion:
                        throw new ArgumentException("A spline motion group takes no circular motions.");
                    case MotionCommand.CommandOneofCase.PtpMotion:
                        splineMotionGroup.AddMotion(command.PtpMotion.FromGRPC());
                        break;
                    case MotionCommand.CommandOneofCase.LinMotion:
                        splineMotionGroup.AddMotion(command.LinMotion.FromGRPC());
                        break;
                    default:
                        break; // None (an unset command) adds nothing.
                    }
                }
                splineMotionGroup.ToolID = motionGroupGRPC.ToolId;
                splineMotionGroup.Base = motionGroupGRPC.RobotBase.FromGRPC();
                splineMotionGroup.Interpolation = motionGroupGRPC.Interpolation;
                splineMotionGroup.Data = motionGroupGRPC.Data.FromGRPC();
                return splineMotionGroup;

            default:
                // Any other type value, including numbers the enum does not define, throws with
                // its number in the message.
                throw new ArgumentException($"Unknown motion_group_type {(int)motionGroupGRPC.MotionGroupType}.");
        }
    }
    #endregion

    #region Spacial
    /// <summary>
    /// A null message is the identity, so absent frames get a defined value; present ones are
    /// copied element by element with the same row and column indices, so nothing is transposed
    /// here.
    /// </summary>
    public static Matrix4x4 FromGRPC(this ZENTANOR.GRPC.Matrix4x4? matrix) 
    {
        if (matrix == null) 
            return Matrix4x4.Identity;
        return new Matrix4x4 {
            M11 = matrix.M11,
            M12 = matrix.M12,
            M13 = matrix.M13,
            M14 = matrix.M14,

            M21 = matrix.M21,
            M22 = matrix.M22,
            M23 = matrix.M23,
            M24 = matrix.M24,

            M31 = matrix.M31,
            M32 = matrix.M32,
            M33 = matrix.M33,
            M34 = matrix.M34,

            M41 = matrix.M41,
            M42 = matrix.M42,
            M43 = matrix.M43,
            M44 = matrix.M44,
        };
    }

    /// <summary>
    /// Copies the three components; there is no null branch, so callers check presence first, as
    /// CheckedCoordinateSystem does.
    /// </summary>
    public static Vector3 FromGRPC(this ZENTANOR.GRPC.Vector3 vector) {
        return new Vector3 {
            X = vector.X,
            Y = vector.Y,
            Z = vector.Z
        };
    }

    /// <summary>
    /// Copies all six components unchanged; how A, B and C are read as angles depends on the
    /// format, which EulerMatrix applies.
    /// </summary>
    public static Core.Primitives.Euler FromGRPC(this ZENTANOR.GRPC.Euler euler) {
        return new Core.Primitives.Euler {
            X = euler.X,
            Y = euler.Y,
            Z = euler.Z,
            A = euler.A,
            B = euler.B,
            C = euler.C
        };
    }

    /// <summary>
    /// Origin and axes go straight into the core constructor with no finite, zero-length or
    /// orthogonality checks; CheckedCoordinateSystem is the validating counterpart.
    /// </summary>
    public static ZENTANOR.Core.Geometry.CoordinateSystem FromGRPC(this ZENTANOR.GRPC.CoordinateSystem coordinateSystem) {
        return new ZENTANOR.Core.Geometry.CoordinateSystem(coordinateSystem.Origin.FromGRPC(), coordinateSystem.XAxis.FromGRPC(), coordinateSystem.YAxis.FromGRPC(), true);
    }

    /// <summary>
    /// A null Int4 is the zero vector; the integer components become floats, which are exact up to
    /// 2^24 in magnitude.
    /// </summary>
    public static Vector4 FromGRPC(this Int4? int4){
        if (int4 == null) 
            return Vector4.Zero;
        return new Vector4() {
            X = int4.X,
            Y = int4.Y,
            Z = int4.Z,
            W = int4.W
        };
    }
    #endregion

    #region Enum

    /// <summary>
    /// Maps each named axis one to one; any value outside A1-A7 and E1-E4 throws instead of picking
    /// a default axis.
    /// </summary>
    public static Core.Primitives.Enums.AxisName FromGRPC(this ZENTANOR.GRPC.AxisName axisName) {
        switch (axisName) {
            case ZENTANOR.GRPC.AxisName.A1:
                return Core.Primitives.Enums.AxisName.A1;
            case ZENTANOR.GRPC.AxisName.A2:
                return Core.Primitives.Enums.AxisName.A2;
            case ZENTANOR.GRPC.AxisName.A3:
                return Core.Primitives.Enums.AxisName.A3;
            case ZENTANOR.GRPC.AxisName.A4:
                return Core.Primitives.Enums.AxisName.A4;
            case ZENTANOR.GRPC.AxisName.A5:
                return Core.Primitives.Enums.AxisName.A5;
            case ZENTANOR.GRPC.AxisName.A6:
                return Core.Primitives.Enums.AxisName.A6;
            case ZENTANOR.GRPC.AxisName.A7:
                return Core.Primitives.Enums.AxisName.A7;
            case ZENTANOR.GRPC.AxisName.E1:
                return Core.Primitives.Enums.AxisName.E1;
            case ZENTANOR.GRPC.AxisName.E2:
                return Core.Primitives.Enums.AxisName.E2;
            case ZENTANOR.GRPC.AxisName.E3:
                return Core.Primitives.Enums.AxisName.E3;
            case ZENTANOR.GRPC.AxisName.E4:
                return Core.Primitives.Enums.AxisName.E4;
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }

    /// <summary>
    /// Only Fixed and External are mapped, so tools and bases with any other type throw.
    /// </summary>
    public static Core.Primitives.Enums.FrameType FromGRPC(this ZENTANOR.GRPC.FrameType toolType) {
        switch (toolType)
        {
            case FrameType.Fixed:
                return Core.Primitives.Enums.FrameType.Fixed;
            case FrameType.External:
                return Core.Primitives.Enums.FrameType.External;
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }

    /// <summary>
    /// All three references map one to one; the plain CartesianPosition overload uses this mapping,
    /// while FromGRPCChecked accepts only Absolute and never calls it.
    /// </summary>
    public static Core.Primitives.Enums.CartesianReference FromGRPC(this ZENTANOR.GRPC.CartesianReference cartesianReference) {
        switch (cartesianReference)
        {
            case CartesianReference.Absolute:
                return Core.Primitives.Enums.CartesianReference.Absolute;
            case CartesianReference.Relative:
                return Core.Primitives.Enums.CartesianReference.Relative;
            case CartesianReference.Parent:
                return Core.Primitives.Enums.CartesianReference.Parent;
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }

    /// <summary>
    /// The wire name Agv maps to the core AGV; any value outside the six listed throws.
    /// </summary>
    public static Core.Primitives.Enums.ExternalAxisType FromGRPC(this ZENTANOR.GRPC.ExternalAxisType axisType) {
        switch (axisType) {
            case ExternalAxisType.LinearRail:
                return Core.Primitives.Enums.ExternalAxisType.LinearRail;
            case ExternalAxisType.LinearDouble:
                return Core.Primitives.Enums.ExternalAxisType.LinearDouble;
            case ExternalAxisType.LinearTriple:
                return Core.Primitives.Enums.ExternalAxisType.LinearTriple;
            case ExternalAxisType.RotarySingle:
                return Core.Primitives.Enums.ExternalAxisType.RotarySingle;
            case ExternalAxisType.RotaryDouble:
                return Core.Primitives.Enums.ExternalAxisType.RotaryDouble;
            case ExternalAxisType.Agv:
                return Core.Primitives.Enums.ExternalAxisType.AGV;
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }

    /// <summary>
    /// Five task types map one to one; any other value throws, which aborts the conversion of the
    /// task carrying it.
    /// </summary>
    public static Core.Primitives.Enums.TaskType FromGRPC(this ZENTANOR.GRPC.TaskType taskType) 
    {
        switch (taskType)
        {
            case TaskType.SimulateTask:
                return Core.Primitives.Enums.TaskType.SimulateTask;
            case TaskType.ExecuteTask:
                return Core.Primitives.Enums.TaskType.ExecuteTask;
            case TaskType.ExecuteOnSimulationSuccessTask:
                return Core.Primitives.Enums.TaskType.ExecuteOnSimulationSuccessTask;
            case TaskType.SimulateAndExecuteTask:
                return Core.Primitives.Enums.TaskType.SimulateAndExecuteTask;
            case TaskType.Container:
                return Core.Primitives.Enums.TaskType.Container;
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }

    /// <summary>
    /// Idle, Active and Error map one to one; any other status throws, and the RobotState
    /// conversion passes that on to its caller.
    /// </summary>
    public static Core.Primitives.Enums.RobotStatus FromGRPC(this ZENTANOR.GRPC.RobotStatus robotStatus) 
    {
        switch (robotStatus)
        {
            case ZENTANOR.GRPC.RobotStatus.Idle:
                return Core.Primitives.Enums.RobotStatus.Idle;
            case ZENTANOR.GRPC.RobotStatus.Active:
                return Core.Primitives.Enums.RobotStatus.Active;
            case ZENTANOR.GRPC.RobotStatus.Error:
                return Core.Primitives.Enums.RobotStatus.Error;
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }
    #endregion

    #region Primitives
    public static Core.Primitives.Heartbeat FromGRPC(this ZENTANOR.GRPC.Heartbeat heartbeat) {
        return new Core.Primitives.Heartbeat {
            Beat = heartbeat.Beat
        };
    }

    /// <summary>
    /// The value oneof picks the constructor overload, so the core variable keeps the wire type: a
    /// Boolean case calls the bool constructor, Single the float one, and so on. An unset value
    /// throws with the variable's name.
    /// </summary>
    public static Core.Classes.Variable FromGRPC(this ZENTANOR.GRPC.Variable variable) {
        switch (variable.VariableValueCase)
        {
            case ZENTANOR.GRPC.Variable.VariableValueOneofCase.Boolean:
                return new Core.Classes.Variable(variable.Name, variable.Boolean);
            case ZENTANOR.GRPC.Variable.VariableValueOneofCase.Single:
                return new Core.Classes.Variable(variable.Name, variable.Single);
            case ZENTANOR.GRPC.Variable.VariableValueOneofCase.Integer:
                return new Core.Classes.Variable(variable.Name, variable.Integer);
            case ZENTANOR.GRPC.Variable.VariableValueOneofCase.Text:
                return new Core.Classes.Variable(variable.Name, variable.Text);
            default:
                throw new ArgumentException($"The variable '{variable.Name}' has no value (boolean, single, integer or text).");
        }
    }

    /// <summary>
    /// Every repeated field is copied into its own array; empty fields become empty arrays, not
    /// null.
    /// </summary>
    public static Core.Primitives.JointTarget FromGRPC(this ZENTANOR.GRPC.JointTarget jointTarget) {
        return new Core.Primitives.JointTarget {
            AxisValues = jointTarget.AxisValues.ToArray(),
            Acceleration = jointTarget.Acceleration.ToArray(),
            Speed = jointTarget.Speed.ToArray(),
            ExternalAxisValues = jointTarget.ExternalAxisValues.ToArray()
        };
    }

    /// <summary>
    /// The position is required (emptyIsIdentity: false) and checked like every frame in a target;
    /// posture and redundancy are copied as given.
    /// </summary>
    public static Core.Primitives.CartesianTarget FromGRPC(this ZENTANOR.GRPC.CartesianTarget cartesianTarget)
    {
        return new Core.Primitives.CartesianTarget
        {
            Posture    = cartesianTarget.Posture,
            Position   = cartesianTarget.Position.FromGRPCChecked("A Cartesian target", emptyIsIdentity: false),
            Acceleration = cartesianTarget.Acceleration.ToArray(),
            Speed      = cartesianTarget.Speed.ToArray(),
            ExternalAxisValues = cartesianTarget.ExternalAxisValues.ToArray(),
            Redundancy = cartesianTarget.Redundancy,
        };
    }

    /// <summary>
    /// The permissive conversion: no frame leaves the identity, an unknown Euler format also
    /// becomes the identity, and a cs frame goes through the core CoordinateSystem's explicit
    /// conversion to a matrix. Parent and Reference are converted as well, which FromGRPCChecked
    /// does not set.
    /// </summary>
    public static Core.Primitives.CartesianPosition FromGRPC(this ZENTANOR.GRPC.CartesianPosition cartesianPosition) {
        Matrix4x4 matrix = Matrix4x4.Identity;
        switch (cartesianPosition.FrameCase)
        {
            case ZENTANOR.GRPC.CartesianPosition.FrameOneofCase.Matrix:
                matrix = cartesianPosition.Matrix.FromGRPC();
                break;
            case ZENTANOR.GRPC.CartesianPosition.FrameOneofCase.Euler:
                // EulerMatrix returns null for a format it does not know; here that falls back to
                // the identity instead of throwing.
                matrix = cartesianPosition.Euler.EulerMatrix() ?? Matrix4x4.Identity;
                break;
            case ZENTANOR.GRPC.CartesianPosition.FrameOneofCase.Cs:
                matrix = (Matrix4x4)cartesianPosition.Cs.FromGRPC();
                break;
        }
        return new() {
            Matrix = matrix,
            Parent = cartesianPosition.Parent.FromGRPC(),
            Reference = cartesianPosition.Reference.FromGRPC(),
            Id = cartesianPosition.Id
        };
    }

    /// <summary>The matrix of a GRPC Euler frame, or null when its format is unknown.</summary>
    private static Matrix4x4? EulerMatrix(this ZENTANOR.GRPC.Euler? eulerGRPC)
    {
        // The six components are converted first, then read by format: ZYX through the core
        // Euler's own matrix, axis-angle and roll-pitch-yaw through their core wrappers. Returning
        // null lets the permissive caller fall back to the identity while the checked caller
        // throws.
        Core.Primitives.Euler euler = eulerGRPC.FromGRPC();
        return eulerGRPC!.Format switch
        {
            EulerFormat.Zyx => euler.ToMatrix(),
            EulerFormat.Axisangle => new AxisAngle(euler).ToMatrix(),
            EulerFormat.Rpy => new RPY(euler).ToMatrix(),
            _ => null,
        };
    }

    /// <summary>
    /// <see cref="FromGRPC(ZENTANOR.GRPC.CartesianPosition)"/> with the rejections a wire target
    /// has to pass: a frame, the absolute reference, and a form ZENTANOR can read. The bare
    /// converter takes what it is given — for a message built in this process that is a
    /// programming convenience, but here the message was built across a wire.
    /// </summary>
    public static Core.Primitives.CartesianPosition FromGRPCChecked(this ZENTANOR.GRPC.CartesianPosition? position, string what, bool emptyIsIdentity)
    {
        // A null message and a message with no frame set are treated alike. With emptyIsIdentity
        // the result is a default CartesianPosition that keeps only the message's Id, empty when
        // the message is null; without it the call throws.
        if (position == null || position.FrameCase == ZENTANOR.GRPC.CartesianPosition.FrameOneofCase.None)
        {
            if (emptyIsIdentity)
            {
                return new Core.Primitives.CartesianPosition { Id = position?.Id ?? "" };
            }
            throw new ArgumentException($"{what} needs a frame (matrix, euler or cs); a target without one used to become the base origin.");
        }
        // Only frames in the base are taken; relative positions are resolved by the sender.
        if (position.Reference != ZENTANOR.GRPC.CartesianReference.Absolute)
        {
            throw new ArgumentException($"{what} has reference {position.Reference.ToString().ToUpperInvariant()}, which ZENTANOR does not support: send the frame in the base (ABSOLUTE).");
        }
        // Each frame form has its own validation: a matrix must be a rotation plus translation, an
        // Euler frame needs a known format and finite values, and a cs frame needs finite,
        // non-zero, non-parallel axes. None was excluded above, so the last arm handles cs. Only
        // Matrix and Id are set, so Parent and Reference keep their defaults.
        Matrix4x4 matrix = position.FrameCase switch {
            ZENTANOR.GRPC.CartesianPosition.FrameOneofCase.Matrix => position.Matrix.FromGRPC().CheckedRotation(what),
            ZENTANOR.GRPC.CartesianPosition.FrameOneofCase.Euler => position.Euler.EulerMatrix() is Matrix4x4 euler
                ? IsFinite(euler) ? euler : throw new ArgumentException($"{what} has NaN or infinite values.")
                : throw new ArgumentException($"{what} has the Euler format {(int)position.Euler.Format}, which ZENTANOR does not know (ZYX, AXISANGLE, RPY); it used to become the base origin."),
            _ => position.Cs.CheckedCoordinateSystem(what),
        };
        return new Core.Primitives.CartesianPosition {
            Matrix = matrix,
            Id = position.Id
        };
    }

    /// <summary>
    /// True only when all sixteen elements are finite; one NaN anywhere fails the check.
    /// </summary>
    private static bool IsFinite(Matrix4x4 m)
    {
        return float.IsFinite(m.M11) && float.IsFinite(m.M12) && float.IsFinite(m.M13) && float.IsFinite(m.M14)
            && float.IsFinite(m.M21) && float.IsFinite(m.M22) && float.IsFinite(m.M23) && float.IsFinite(m.M24)
            && float.IsFinite(m.M31) && float.IsFinite(m.M32) && float.IsFinite(m.M33) && float.IsFinite(m.M34)
            && float.IsFinite(m.M41) && float.IsFinite(m.M42) && float.IsFinite(m.M43) && float.IsFinite(m.M44);
    }

    /// <summary>The matrix as a proper rotation with translation: rows 1-3 are the axes, normalized and orthogonalized when they have drifted.</summary>
    private static Matrix4x4 CheckedRotation(this Matrix4x4 m, string what)
    {
        // Finiteness is tested first so the length and dot-product arithmetic below never sees NaN
        // or infinity.
        if (!IsFinite(m))
        {
            throw new ArgumentException($"{what} has NaN or infinite values.");
        }
        // The last column must lie within 1e-3 of 0, 0, 0, 1 before any repair; a column-major
        // matrix with translation 100 in M14 throws here, while 0.0004 passes and is zeroed in the
        // rebuilt matrix below.
        if (MathF.Abs(m.M14) > 1e-3f || MathF.Abs(m.M24) > 1e-3f || MathF.Abs(m.M34) > 1e-3f || MathF.Abs(m.M44 - 1) > 1e-3f)
        {
            throw new ArgumentException(FormattableString.Invariant($"{what} is no transform in ZENTANOR's row-vector convention: the axes are rows 1-3, the translation is m41, m42, m43 and the last column is 0, 0, 0, 1 (got {m.M14}, {m.M24}, {m.M34}, {m.M44}). A column-major (transposed) matrix put the target at the base origin."));
        }
        Vector3 x = new(m.M11, m.M12, m.M13);
        Vector3 y = new(m.M21, m.M22, m.M23);
        Vector3 z = new(m.M31, m.M32, m.M33);
        // The row lengths serve both the zero-axis test and the normalization; a row shorter than
        // 1e-6 cannot be normalized and throws.
        float lx = x.Length();
        float ly = y.Length();
        float lz = z.Length();
        if (lx < 1e-6f || ly < 1e-6f || lz < 1e-6f)
        {
            throw new ArgumentException($"{what} has a zero axis (rows 1-3 of the matrix); it is no rotation.");
        }
        // Mirrored axes (left-handed) are no rotation at all, and the correction below
        // would hide them — it keeps the X axis and puts Z = X x Y.
        if (Vector3.Dot(Vector3.Cross(x, y), z) <= 0)
        {
            // Rows X = (1,0,0), Y = (0,1,0), Z = (0,0,-1) give (X × Y)·Z = -1 and throw; Z =
            // (0,0,1) gives +1 and passes. The test runs on unnormalized rows, which does not
            // change its sign.
            throw new ArgumentException($"{what} is mirrored (its axes are left-handed); it is no rotation.");
        }
        // Normal means every row length is within FrameTolerance of 1; only otherwise are the rows
        // divided by their lengths, so the orthogonality test below runs on unit or near-unit
        // rows.
        bool normal = MathF.Abs(lx - 1) <= FrameTolerance && MathF.Abs(ly - 1) <= FrameTolerance && MathF.Abs(lz - 1) <= FrameTolerance;
        if (!normal)
        {
            x /= lx; y /= ly; z /= lz;
        }
        // X = (1,0,0) and Y = (0.1,1,0) are first normalized because |Y| ≈ 1.005; then X·Y ≈
        // 0.0995 exceeds the tolerance, so the Gram-Schmidt branch runs.
        bool orthogonal = MathF.Abs(Vector3.Dot(x, y)) <= FrameTolerance
            && MathF.Abs(Vector3.Dot(x, z)) <= FrameTolerance
            && MathF.Abs(Vector3.Dot(y, z)) <= FrameTolerance;
        // An input needing no repair and with an exact 0, 0, 0, 1 last column is returned as it
        // came; every other case is rebuilt, which zeroes a last column that only passed the 1e-3
        // test.
        if (normal && orthogonal && m.M14 == 0 && m.M24 == 0 && m.M34 == 0 && m.M44 == 1)
        {
            return m;
        }
        if (!orthogonal)
        {
            // Gram-Schmidt keeping X; Z = X x Y completes the frame, so the corrected
            // rotation is always a proper one.
            y = OrthogonalTo(x, y, what);
            z = Vector3.Cross(x, y); // unit: x and y are unit and orthogonal
        }
        // The rebuilt matrix uses the repaired rows and keeps the translation M41-M43. In the
        // example, Y becomes (0,1,0) after removing 0.0995·X and renormalizing, Z becomes X × Y =
        // (0,0,1), and the third row is discarded. When only the lengths were off, the three
        // normalized rows are used as they are.
        return new Matrix4x4(
            x.X, x.Y, x.Z, 0,
            y.X, y.Y, y.Z, 0,
            z.X, z.Y, z.Z, 0,
            m.M41, m.M42, m.M43, 1);
    }

    /// <summary><c>y</c> with its component along <c>x</c> removed, normalized.</summary>
    private static Vector3 OrthogonalTo(Vector3 x, Vector3 y, string what)
    {
        // Removes the projection of y on x, which assumes x has unit length, as both callers
        // provide; the remainder is then normalized by its own length.
        Vector3 r = y - Vector3.Dot(y, x) * x;
        float l = r.Length();
        // If less than a thousandth of y's length remains, the axes count as parallel: x = (1,0,0)
        // and y = (1,0.0005,0) leave r = (0,0.0005,0), below 0.001 × |y|, so this throws.
        if (l < 1e-3f * y.Length())
        {
            throw new ArgumentException($"{what} has its X and Y axes parallel; it is no frame.");
        }
        return r / l;
    }

    private static Matrix4x4 CheckedCoordinateSystem(this ZENTANOR.GRPC.CoordinateSystem? cs, string what)
    {
        // All three vectors must be present before any of them is converted.
        if (cs.Origin == null || cs.XAxis == null || cs.YAxis == null)
        {
            throw new ArgumentException($"{what}: a cs frame needs origin, x_axis and y_axis.");
        }
        Vector3 origin = cs.Origin.FromGRPC();
        Vector3 x = cs.XAxis.FromGRPC();
        Vector3 y = cs.YAxis.FromGRPC();
        if (!float.IsFinite(origin.X) || !float.IsFinite(origin.Y) || !float.IsFinite(origin.Z)
            || !float.IsFinite(x.X) || !float.IsFinite(x.Y) || !float.IsFinite(x.Z)
            || !float.IsFinite(y.X) || !float.IsFinite(y.Y) || !float.IsFinite(y.Z))
        {
            throw new ArgumentException($"{what} has NaN or infinite values.");
        }
        // Only a zero-length axis is rejected here; non-unit lengths are accepted and handed to
        // the core CoordinateSystem constructor.
        float lx = x.Length();
        float ly = y.Length();
        if (lx < 1e-9f || ly < 1e-9f)
        {
            throw new ArgumentException($"{what} has a zero x_axis or y_axis.");
        }
        // A non-orthogonal Y axis is orthogonalized against the normalized X axis, so a
        // non-unit X is not measured against its own magnitude.
        Vector3 ux = x / lx;
        // The skew test is relative to |y|: with X = (1,0,0) and Y = (0.001,2,0), |Y·ux| = 0.001
        // exceeds 2e-6, so Y is rebuilt as (0,1,0) and X is replaced by its unit form. An
        // orthogonal pair keeps its original lengths.
        if (MathF.Abs(Vector3.Dot(y, ux)) > 1e-6f * ly)
        {
            y = OrthogonalTo(ux, y, what);
            x = ux;
        }
        // The validated axes become a core CoordinateSystem and then a matrix through its explicit
        // conversion, the same conversion the permissive path uses for cs frames.
        return (Matrix4x4)new ZENTANOR.Core.Geometry.CoordinateSystem(origin, x, y, true);
    }
    #endregion

    #region Geometry
    /// <summary>
    /// Faces and the colour both come through the Int4 overload, so they become float vectors and a
    /// missing colour becomes the zero vector; vertices and normals come through the Vector3
    /// overload.
    /// </summary>
    public static ZENTANOR.Core.Geometry.Mesh FromGRPC(this ZENTANOR.GRPC.Mesh mesh) {
        return new ZENTANOR.Core.Geometry.Mesh {
            Faces = mesh.Faces.Select(x => x.FromGRPC()).ToList(),
            Vertices = mesh.Vertices.Select(x => x.FromGRPC()).ToList(),
            Normals = mesh.Normals.Select(x => x.FromGRPC()).ToList(),
            Color = mesh.MeshColor.FromGRPC()
        };
    }

    /// <summary>
    /// Null in, null out; otherwise sub-meshes and collision hulls are converted in order and
    /// appended to the lists a new PolyMesh provides.
    /// </summary>
    public static ZENTANOR.Core.Geometry.PolyMesh? FromGRPC(this ZENTANOR.GRPC.PolyMesh? polyMesh) {
        if (polyMesh == null) {
            return null;
        }
        var pm = new ZENTANOR.Core.Geometry.PolyMesh();
        pm.Meshes.AddRange(polyMesh.Meshes.Select(x => x.FromGRPC()));
        pm.CollisionConvexHull.AddRange(polyMesh.CollisionConvexHull.Select(x => x.FromGRPC()));
        pm.Name = polyMesh.Name;
        // Transform is assigned only when present, so an absent one keeps what the PolyMesh
        // constructor sets rather than the identity the matrix overload returns for null.
        if (polyMesh.Transform != null) {
            pm.Transform = polyMesh.Transform.FromGRPC();
        }
        return pm;
    }
    #endregion

    #region Array
    /// <summary>
    /// Produces a single-column 2D array with one row per matrix; three transformations give a [3,
    /// 1] array whose result[2, 0] holds the last.
    /// </summary>
    public static Matrix4x4[,] FromGRPC(this TransformationArray array) {
        Matrix4x4[,] result = new Matrix4x4[array.Transformation.Count, 1];
        for (int i = 0; i < array.Transformation.Count; i++) {
            result[i, 0] = array.Transformation[i].FromGRPC();
        }
        return result;
    }

    /// <summary>
    /// Converts each variable in order; the first one without a value throws and no list is
    /// returned.
    /// </summary>
    public static List<Core.Classes.Variable> FromGRPC(this VariableArray variableArray) {
        List<Core.Classes.Variable> result = new List<Core.Classes.Variable>();
        foreach (var variable in variableArray.Variables) {
            result.Add(variable.FromGRPC());
        }
        return result;
    }
    #endregion

    #region IRobot
    /// <summary>
    /// Null stays null; the data map is copied into a new dictionary so the metadata does not share
    /// the message's map.
    /// </summary>
    public static Core.Classes.MetaData? FromGRPC(this ZENTANOR.GRPC.MetaData? metaData) {
        if (metaData == null)
            return null;
        return new Core.Classes.MetaData {
            ID = metaData.Id,
            Data = new Dictionary<string, string>(metaData.Data)
        };
    }

    /// <summary>
    /// A GRPC Tool as a Core Tool; null only for an absent one. A present TCP is checked like
    /// any frame from the wire; an absent one is the identity.
    /// </summary>
    public static Core.Classes.Tool? FromGRPC(this ZENTANOR.GRPC.Tool robotTool) {
        // ToolRobotVariable is coalesced to empty text, and ToolType goes through the FrameType
        // mapping, so a type other than Fixed or External throws; TCP errors name the tool ID.
        if (robotTool == null)
            return null;
        return new Core.Classes.Tool {
            TCP = robotTool.Tcp.FromGRPCChecked($"The TCP of the tool '{robotTool.ToolId}'", emptyIsIdentity: true),
            ToolID = robotTool.ToolId,
            ToolRobotVariable = robotTool.ToolRobotVariable ?? "",
            ToolType = robotTool.ToolType.FromGRPC(),
            ToolGeometry = robotTool.ToolGeometry.FromGRPC()
        };
    }

    /// <summary>
    /// The GRPC Base as a Core Base; null for an absent base or an absent frame. An empty
    /// frame is the identity.
    /// </summary>
    public static Core.Classes.Base? FromGRPC(this ZENTANOR.GRPC.Base robotBase) {
        // BaseType also goes through the FrameType mapping and must be Fixed or External, and a
        // present frame must pass FromGRPCChecked, including the ABSOLUTE reference rule.
        if (robotBase == null || robotBase.BaseFrame == null)
            return null;
        return new Core.Classes.Base {
            BaseFrame = robotBase.BaseFrame.FromGRPCChecked($"The base '{robotBase.BaseId}'", emptyIsIdentity: true),
            BaseId = robotBase.BaseId,
            BaseType = robotBase.BaseType.FromGRPC()
        };
    }

    /// <summary>
    /// An <see cref="IRobotProperties"/> by its full type name, resolved in ZENTANOR.Library (so
    /// the GRPC project need not reference it).
    /// </summary>
    private static IRobotProperties CreateRobotProperties(string presetRobotClass)
    {
        // The class name is taken relative to the Robots namespace of the Library assembly;
        // Type.GetType returns null when the type or assembly is not found, and the coalesce turns
        // that into this error.
        Type? type = Type.GetType($"ZENTANOR.Library.Robots.{presetRobotClass}, ZENTANOR.Library")
            ?? throw new InvalidOperationException($"Unknown robot class: '{presetRobotClass}'. Ensure the full type name is correct (e.g. 'LANDALIA.LANDALIA_KR610R11002').");
        // Activator needs a public parameterless constructor, and the cast throws
        // InvalidCastException for a type that does not implement IRobotProperties.
        return (IRobotProperties)Activator.CreateInstance(type)!;
    }

    /// <summary>
    /// An <see cref="IRobotDriver"/> by its full type name, resolved in ZENTANOR.Library — accepting
    /// the documented bare names ('LANDALIA.KSS_KRL_Driver'), which are the preset catalog's
    /// DriverClass entries.
    /// </summary>
    private static IRobotDriver CreateRobotDriver(string driverClass)
    {
        // Tried first as a type name under the Drivers namespace; only when that fails is the name
        // looked up in the catalog and the returned DriverClass tried under the same namespace.
        Type? type = Type.GetType($"ZENTANOR.Library.Drivers.{driverClass}, ZENTANOR.Library");
        if (type == null)
        {
            string? full = DriverClassOfName(driverClass);
            if (full != null)
            {
                type = Type.GetType($"ZENTANOR.Library.Drivers.{full}, ZENTANOR.Library");
            }
        }
        if (type == null)
            throw new InvalidOperationException($"Unknown driver class: '{driverClass}'. Ensure the full type name is correct (e.g. 'LANDALIA.KSS_KRL_Driver').");
        return (IRobotDriver)Activator.CreateInstance(type)!;
    }

    /// <summary>The serializable DriverClass of a preset catalog name, via ZENTANOR.Library — null for an unknown name.</summary>
    private static string? DriverClassOfName(string name)
    {
        // A null or empty name returns null without touching the catalog.
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        // A missing assembly, type or static DriverClassOfName(string) method ends the ?. chain
        // with null, and a non-string result becomes null through the as cast.
        return Type.GetType("ZENTANOR.Library.LibraryCatalog, ZENTANOR.Library")
            ?.GetMethod("DriverClassOfName", [typeof(string)])
            ?.Invoke(null, [name]) as string;
    }

    /// <summary>
    /// A kinematics solver instance by its full type name, resolved in ZENTANOR.Library — the six-DOF
    /// solvers are ZENTANOR.Library.Solvers.LANDALIA.LANDALIA_6DOF and the like; a bare full name is taken as
    /// written.
    /// </summary>
    public static IKinematicSolver CreateKinematicSolver(string solverClass)
    {
        // The name relative to the Solvers namespace is tried first, then the name as written, so
        // an assembly-qualified name that fails the first lookup can still resolve.
        Type? type = Type.GetType($"ZENTANOR.Library.Solvers.{solverClass}, ZENTANOR.Library") ?? Type.GetType(solverClass);
        // The type is checked against IKinematicSolver before it is instanced, so a resolvable but
        // unrelated type gets the same unknown-solver error.
        if (type == null || !typeof(IKinematicSolver).IsAssignableFrom(type))
            throw new InvalidOperationException($"Unknown kinematics solver class: '{solverClass}'. Use a solver from ZENTANOR.Library.Solvers (e.g. 'LANDALIA.LANDALIA_6DOF', 'ABB.ABB_6DOF', 'FANUC.FANUC_6DOF', 'UR.UR_6DOF', 'NEURA.NEURA_6DOF', 'NEURA.NEURA_7DOF', 'LANDALIA.LANDALIA_7DOF', 'IGUS.IGUS_6DOF').");
        return (IKinematicSolver)Activator.CreateInstance(type)!;
    }

    /// <summary>
    /// A GRPC Robot as a Core Robot — by preset class, by inlined custom_robot geometry, or
    /// (neither oneof set) on the supervised path: an empty Robot drives the supervisor itself
    /// through its own driver class (Supervisor.Supervisor_Driver).
    /// </summary>
    public static Core.Classes.Robot FromGRPC(this Robot robotGRPC)
    {
        // The preset path needs the PresetRobotClass case with a non-empty name, the custom path
        // needs the CustomRobot case, and everything else, including a PresetRobotClass case
        // holding an empty name, takes the supervised block at the end.
        if (robotGRPC.RobotDataCase == Robot.RobotDataOneofCase.PresetRobotClass && robotGRPC.PresetRobotClass != "")
        {
            IRobotProperties preset = CreateRobotProperties(robotGRPC.PresetRobotClass);
            // On the preset path the driver class is used as given, with no supervisor fallback,
            // so an unresolvable name throws from CreateRobotDriver.
            IRobotDriver driver = CreateRobotDriver(robotGRPC.RobotDriverClass);
            // Message tools are written into the preset's dictionary by key, replacing a preset
            // tool with the same key and keeping the rest.
            foreach (KeyValuePair<string, Tool> pair in robotGRPC.ToolDictionary)
            {
                preset.ToolDictionary[pair.Key] = pair.Value.FromGRPC();
            }
            // On this path base, cell geometry and metadata are assigned even when absent, so a
            // message without them leaves these values null.
            Core.Classes.Base? initialBase = robotGRPC.InitialBase.FromGRPC();
            preset.InitialBase = initialBase;
            // Collision meshes and external axes always replace the preset's arrays, so empty
            // lists in the message give empty arrays.
            preset.CollisionGeometry = robotGRPC.CollisionGeometry.ToArray().Select(x => x.FromGRPC()!).ToArray();
            preset.CellGeometry = robotGRPC.CellGeometry.FromGRPC();
            preset.ExternalAxes = robotGRPC.ExternalAxes.ToArray().Select(x => x.FromGRPC()).ToArray();
            preset.Data = robotGRPC.Data.FromGRPC();
            return new Core.Classes.Robot(preset, driver, robotGRPC.FriendlyId);
        }
        if (robotGRPC.RobotDataCase == Robot.RobotDataOneofCase.CustomRobot)
        {
            // A custom robot starts from its named preset or, without one, from the supervisor
            // device class; each inlined field below overrides the starting value only when it is
            // non-empty or present.
            IRobotProperties custom = CreateRobotProperties(
                robotGRPC.CustomRobot.PresetRobotClass != "" ? robotGRPC.CustomRobot.PresetRobotClass : SupervisorDeviceClass);
            // Without a preset class the custom robot addresses no device instance.
            if (robotGRPC.CustomRobot.PresetRobotClass == "")
            {
                custom.Instance = "";
            }
            // Repeated fields count as absent when empty: a list of six speeds replaces the
            // starting speeds, an empty list keeps them.
            if (robotGRPC.CustomRobot.AxisSpeed.Count > 0)
            {
                custom.AxisSpeed = robotGRPC.CustomRobot.AxisSpeed.ToArray();
            }
            if (robotGRPC.CustomRobot.AxisRangeMin.Count > 0)
            {
                custom.AxisRangeMin = robotGRPC.CustomRobot.AxisRangeMin.ToArray();
            }
            if (robotGRPC.CustomRobot.AxisRangeMax.Count > 0)
            {
                custom.AxisRangeMax = robotGRPC.CustomRobot.AxisRangeMax.ToArray();
            }
            if (robotGRPC.CustomRobot.AxisCenter.Count > 0)
            {
                custom.AxisCenter = robotGRPC.CustomRobot.AxisCenter.Select(x => x.FromGRPC()).ToArray();
            }
            if (robotGRPC.CustomRobot.AxisDirection.Count > 0)
            {
                custom.AxisDirection = robotGRPC.CustomRobot.AxisDirection.Select(x => x.FromGRPC()).ToArray();
            }
            // The root and flange systems use the unchecked CoordinateSystem conversion, so their
            // axes are taken without validation.
            if (robotGRPC.CustomRobot.RootCs != null)
            {
                custom.RootCS = robotGRPC.CustomRobot.RootCs.FromGRPC();
            }
            if (robotGRPC.CustomRobot.FlangeCs != null)
            {
                custom.FlangeCS = robotGRPC.CustomRobot.FlangeCs.FromGRPC();
            }
            // Name and ShortName are always overwritten, even with empty text, unlike the
            // conditional fields around them.
            custom.Name = robotGRPC.CustomRobot.Name;
            custom.ShortName = robotGRPC.CustomRobot.ShortName;
            // The axis models — empty keeps the preset's geometry.
            if (robotGRPC.CustomRobot.Geometry.Count > 0)
            {
                custom.Geometry = robotGRPC.CustomRobot.Geometry.Select(x => x.FromGRPC()!).ToArray();
            }
            // The solver is resolved by class name; an unknown name throws.
            if (!string.IsNullOrEmpty(robotGRPC.CustomRobot.KinematicsSolverClass))
            {
                custom.KinematicsSolver = CreateKinematicSolver(robotGRPC.CustomRobot.KinematicsSolverClass);
            }
            // A custom robot with axes and no solver could only be dead — movements and the
            // program simulator need FK/IK — so the gap is forbidden at creation.
            if (custom.KinematicsSolver == null && custom.AxisCenter is { Length: > 0 })
            {
                throw new InvalidOperationException("A custom robot with axes needs a kinematics solver: set custom_robot.kinematics_solver_class (e.g. 'LANDALIA.LANDALIA_6DOF') or base the robot on a preset via preset_robot_class.");
            }
        
            // The driver is resolved only after the solver rule has passed, so a missing solver is
            // reported before any driver lookup; as on the preset path there is no supervisor
            // driver fallback.
            IRobotDriver driver = CreateRobotDriver(robotGRPC.RobotDriverClass);
            foreach (KeyValuePair<string, Tool> pair in robotGRPC.ToolDictionary)
            {
                custom.ToolDictionary[pair.Key] = pair.Value.FromGRPC();
            }
            // Base, collision geometry and metadata are overwritten even when absent, but cell
            // geometry replaces the starting value only when present, so a robot built on a preset
            // keeps the preset's cell when none is sent.
            Core.Classes.Base? initialBase = robotGRPC.InitialBase.FromGRPC();
            custom.InitialBase = initialBase;
            custom.CollisionGeometry = robotGRPC.CollisionGeometry.ToArray().Select(x => x.FromGRPC()!).ToArray();
            ZENTANOR.Core.Geometry.PolyMesh? customCell = robotGRPC.CellGeometry.FromGRPC();
            if (customCell != null)
            {
                custom.CellGeometry = customCell;
            }
            custom.ExternalAxes = robotGRPC.ExternalAxes.ToArray().Select(x => x.FromGRPC()).ToArray();
            custom.Data = robotGRPC.Data.FromGRPC();
            return new Core.Classes.Robot(custom, driver, robotGRPC.FriendlyId);
        }
        {
            // Supervised path: no device class means the supervisor — its own device class
            // and driver class, talking to the supervisor's configured device.
            IRobotProperties supervised = CreateRobotProperties(SupervisorDeviceClass);
            // An empty driver class falls back to the supervisor's own driver; a non-empty one
            // must resolve like any other.
            IRobotDriver driver = CreateRobotDriver(robotGRPC.RobotDriverClass != "" ? robotGRPC.RobotDriverClass : SupervisorDriverClass);
            // The friendly ID becomes the device name only when non-empty; it is also passed to
            // the Robot constructor either way.
            if (robotGRPC.FriendlyId != "")
            {
                supervised.Name = robotGRPC.FriendlyId;
            }
            foreach (KeyValuePair<string, Tool> pair in robotGRPC.ToolDictionary)
            {
                supervised.ToolDictionary[pair.Key] = pair.Value.FromGRPC();
            }
            // Base, cell geometry and metadata replace the supervisor device's values only when
            // present, while collision geometry and external axes are always replaced, possibly
            // with empty arrays.
            Core.Classes.Base? supervisedBase = robotGRPC.InitialBase.FromGRPC();
            if (supervisedBase != null)
            {
                supervised.InitialBase = supervisedBase;
            }
            supervised.CollisionGeometry = robotGRPC.CollisionGeometry.ToArray().Select(x => x.FromGRPC()!).ToArray();
            ZENTANOR.Core.Geometry.PolyMesh? supervisedCell = robotGRPC.CellGeometry.FromGRPC();
            if (supervisedCell != null)
            {
                supervised.CellGeometry = supervisedCell;
            }
            supervised.ExternalAxes = robotGRPC.ExternalAxes.ToArray().Select(x => x.FromGRPC()).ToArray();
            Core.Classes.MetaData? supervisedMetaData = robotGRPC.Data.FromGRPC();
            if (supervisedMetaData != null)
            {
                supervised.Data = supervisedMetaData;
            }
            return new Core.Classes.Robot(supervised, driver, robotGRPC.FriendlyId);
        }
    }

    /// <summary>The slim answer as state plus the identifying metadata; null when the answer has no robot metadata.</summary>
    public static Core.Classes.Robot? FromGRPC(this ZENTANOR.GRPC.GetRobotDataReply reply, string id) {
        if (reply?.RobotData == null)
        {
            return null;
        }
        // The robot data goes through the Robot overload, so its path rules, class lookups and
        // frame validation all apply and may throw.
        Core.Classes.Robot? robot = reply.RobotData.FromGRPC();
        if (robot == null)
        {
            return null;
        }
        // The metadata payload does not carry these — the answer does.
        robot.ID = id;
        // The same id is written to the robot and to its state, so both report the identity the
        // caller passed.
        robot.State.RobotID = id;
        // Position and frames replace the state's values only when the reply carries them;
        // otherwise the state keeps what the Robot constructor set.
        if (reply.AxisPosition != null)
        {
            robot.State.AxisPosition = reply.AxisPosition.FromGRPC();
        }
        if (reply.ToolFrame != null)
        {
            robot.State.ToolFrame = reply.ToolFrame.FromGRPC();
        }
        if (reply.FlangeFrame != null)
        {
            robot.State.FlangeFrame = reply.FlangeFrame.FromGRPC();
        }
        // Transformations are always replaced, so a reply without any leaves an empty outer array;
        // each inner array keeps message order.
        robot.State.RobotTransformations = reply.RobotTransformations
            .Select(x => x.Transformation.Select(m => m.FromGRPC()).ToArray()).ToArray();
        if (reply.Variables != null)
        {
            // Variables are stored by name through the indexer, so a repeated name keeps the last
            // value and entries with other names stay.
            foreach (ZENTANOR.GRPC.Variable variable in reply.Variables.Variables)
            {
                Core.Classes.Variable converted = variable.FromGRPC();
                robot.VariableDirectory[converted.Name] = converted;
            }
        }
        // The driver settings on the answer are loaded into the driver.
        if (reply.RobotSettings != null && robot.Driver?.Settings != null)
        {
            // The settings map is copied into a mutable dictionary because FromDictionary takes it
            // by ref; this runs only when the robot has a driver with Settings.
            Dictionary<string, string> settings = new(reply.RobotSettings.SettingsDictionary);
            robot.Driver.Settings.FromDictionary(ref settings);
        }
        return robot;
    }

    /// <summary>The JSON mapping of the catalog answer, with the proto field names and default values.</summary>
    private static readonly JsonFormatter CatalogFormatter = new(JsonFormatter.Settings.Default
        .WithPreserveProtoFieldNames(true)
        .WithFormatDefaultValues(true));

    /// <summary>
    /// Serializes with CatalogFormatter, so keys are proto field names and zero or empty fields
    /// still appear, then parses the text into a JsonObject the caller can edit. A regular message
    /// formats as a JSON object, so AsObject succeeds.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject ToJson(this DescribeLibraryReply reply)
    {
        return System.Text.Json.Nodes.JsonNode.Parse(
            CatalogFormatter.Format(reply))!.AsObject();
    }
    #endregion

    #region External axis
    /// <summary>
    /// A GRPC external axis as a Core one — a preset by its catalog name, with the fields that
    /// are given overriding it, or an axis built from the fields alone.
    /// </summary>
    public static Core.Classes.ExternalAxis FromGRPC(this ZENTANOR.GRPC.ExternalAxis externalAxis) {
        // The preset path needs both the presence bit and a non-empty name; otherwise the axis is
        // built from the fields alone.
        if (externalAxis.HasPresetExternalAxisClass && externalAxis.PresetExternalAxisClass != "") {
            // A present position is validated before the catalog sees it; an absent one is passed
            // as null and the catalog decides the position.
            Core.Classes.ExternalAxis axis = ConstructPresetExternalAxis(externalAxis.PresetExternalAxisClass,
                externalAxis.Position != null
                    ? externalAxis.Position.FromGRPCChecked($"The position of the external axis '{externalAxis.PresetExternalAxisClass}'", emptyIsIdentity: true)
                    : null);
            // A present optional overrides the preset's value; an absent one keeps it.
            if (externalAxis.Name != "")
            {
                axis.Name = externalAxis.Name;
            }
            if (externalAxis.ShortName != "")
            {
                axis.ShortName = externalAxis.ShortName;
            }
            if (externalAxis.Data != null)
            {
                axis.Data = externalAxis.Data.FromGRPC();
            }
            if (externalAxis.Geometry.Count > 0)
            {
                axis.Geometry = externalAxis.Geometry.Select(x => x.FromGRPC()!).ToArray();
            }
            if (externalAxis.Orientation.Count > 0)
            {
                // Each orientation matrix is checked and repaired by CheckedRotation, with the
                // preset class named in errors.
                axis.Orientation = externalAxis.Orientation.Select(x => x.FromGRPC().CheckedRotation(
                    $"An orientation of the external axis '{externalAxis.PresetExternalAxisClass}'")).ToArray();
            }
            if (externalAxis.RangeMax.Count > 0)
            {
                axis.RangeMax = externalAxis.RangeMax.ToArray();
            }
            if (externalAxis.RangeMin.Count > 0)
            {
                axis.RangeMin = externalAxis.RangeMin.ToArray();
            }
            if (externalAxis.Speed.Count > 0)
            {
                axis.Speed = externalAxis.Speed.ToArray();
            }
            return axis;
        }
        // The non-preset axis takes every field directly: the type must be one of the six mapped
        // kinds, and a missing position becomes a default position through emptyIsIdentity.
        var eaxis = new Core.Classes.ExternalAxis {
            AxisType = externalAxis.ExternalAxisType.FromGRPC(),
            Position = externalAxis.Position.FromGRPCChecked($"The position of the external axis '{externalAxis.Name}'", emptyIsIdentity: true),
            Data = externalAxis.Data.FromGRPC(),
            Name = externalAxis.Name,
            ShortName = externalAxis.ShortName
        };
        // The collections are taken from the message as they are, so empty lists give empty
        // arrays; each orientation passes CheckedRotation as on the preset path.
        if (externalAxis.Geometry != null) {
            eaxis.Geometry = externalAxis.Geometry.Select(x => x.FromGRPC()!).ToArray();
        }
        if (externalAxis.Orientation != null) {
            eaxis.Orientation = externalAxis.Orientation.Select(x => x.FromGRPC().CheckedRotation(
                $"An orientation of the external axis '{externalAxis.Name}'")).ToArray();
        }
        if (externalAxis.RangeMax != null) {
            eaxis.RangeMax = externalAxis.RangeMax.ToArray();
        }
        if (externalAxis.RangeMin != null) {
            eaxis.RangeMin = externalAxis.RangeMin.ToArray();
        }
        if (externalAxis.Speed != null) {
            eaxis.Speed = externalAxis.Speed.ToArray();
        }
        return eaxis;
    }

    /// <summary>
    /// A preset external axis by its catalog name, constructed by ZENTANOR.Library's catalog.
    /// </summary>
    private static Core.Classes.ExternalAxis ConstructPresetExternalAxis(string presetClass, Core.Primitives.CartesianPosition? position)
    {
        // The catalog type and its ConstructExternalAxis(string, CartesianPosition) method are
        // found by reflection, each missing piece throwing its own InvalidOperationException; an
        // exception inside the invoked method arrives wrapped in a TargetInvocationException.
        object? result = ((Type.GetType("ZENTANOR.Library.LibraryCatalog, ZENTANOR.Library")
            ?? throw new InvalidOperationException("ZENTANOR.Library is not loaded — external axis presets need it."))
            .GetMethod("ConstructExternalAxis", [typeof(string), typeof(Core.Primitives.CartesianPosition)])
            ?? throw new InvalidOperationException("ZENTANOR.Library.LibraryCatalog.ConstructExternalAxis is missing."))
            .Invoke(null, [presetClass, position]);
        // A null or non-ExternalAxis result is treated as an unknown preset name.
        return result as Core.Classes.ExternalAxis
            ?? throw new InvalidOperationException($"Unknown external axis preset: '{presetClass}'. Ensure the full type name is correct (e.g. 'LANDALIA.LANDALIA_KL4000'); DescribeLibrary lists them.");
    }
    #endregion
}
