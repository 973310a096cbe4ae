using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.GRPC.Converters;

/// <summary>
/// Provides methods that convert from Core spatial types to GRPC spatial types
/// </summary>
public static class ToGRPCConverter
{
    /// <summary>
    /// Tries to convert an ICommand to a gRPC Action command.
    /// </summary>
    /// <param name="actionCommand">The ICommand, which is an Action command.</param>
    /// <returns>A gRPC Action command or null if the command is not an Action command.</returns>
    public static Action? ToGRPCAction(this Core.Interfaces.ICommand actionCommand)
    {
        // Returns null for any command that is not an Action. An Action whose Type is not one of
        // the listed cases throws instead.
        if (actionCommand.Category != CommandCategory.Action)
        {
            return null;
        }
        
        Action action = new Action();

        switch (actionCommand.Type)
        {
            case CommandType.SetVariable:
                // The cast relies on Type matching the concrete class. A command whose Type and
                // class disagree throws InvalidCastException.
                action.SetVariableAction = ((Core.Commands.Action.SetVariable)actionCommand).ToGRPC();
                break;
            case CommandType.WaitForVariable:
                action.WaitForVariableAction = ((Core.Commands.Action.WaitForVariable)actionCommand).ToGRPC();
                break;
            case CommandType.Hold:
                action.HoldAction = ((Core.Commands.Action.Hold)actionCommand).ToGRPC();
                break;
            case CommandType.Ping:
                action.PingAction = ((Core.Commands.Action.Ping)actionCommand).ToGRPC();
                break;
            case CommandType.InsertCode:
                action.InsertCodeAction = ((Core.Commands.Action.InsertCode)actionCommand).ToGRPC();
                break;
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }

        return action;
    }
    
    /// <summary>
    /// Converts a core SetVariableAction to a gRPC SetVariableAction.
    /// </summary>
    /// <param name="variable">The core SetVariableAction.</param>
    /// <returns>The gRPC SetVariableAction.</returns>
    public static SetVariable ToGRPC(this Core.Commands.Action.SetVariable variable)
    {
        return new SetVariable
        {
            NewState = variable.VariableToSet.ToGRPC()
        };
    }
    
    /// <summary>
    /// Converts a core WaitForVariableAction to a gRPC WaitForVariableAction.
    /// </summary>
    /// <param name="variable">The core WaitForVariableAction.</param>
    /// <returns>The gRPC WaitForVariableAction.</returns>
    public static WaitForVariable ToGRPC(this Core.Commands.Action.WaitForVariable variable)
    {
        return new WaitForVariable
        {
            AwaitState = variable.WaitVariable.ToGRPC(),
        };
    }
    
    /// <summary>
    /// Converts a core HoldAction to a gRPC HoldAction.
    /// </summary>
    /// <param name="holdAction">The core HoldAction.</param>
    /// <returns>The gRPC HoldAction.</returns>
    public static Hold ToGRPC(this Core.Commands.Action.Hold holdAction)
    {
        return new Hold
        {
            HoldMs = holdAction.Time,
        };
    }
    
    /// <summary>
    /// Converts a core PingAction to a gRPC PingAction.
    /// </summary>
    /// <param name="pingAction">The core PingAction.</param>
    /// <returns>The gRPC PingAction.</returns>
    public static Ping ToGRPC(this Core.Commands.Action.Ping pingAction)
    {
        return new Ping
        {
            TimeMs = pingAction.TimeMs,
            Payload = pingAction.Payload,
        };
    }
    
    /// <summary>
    /// Converts a core InsertCodeAction to a gRPC InsertCodeAction.
    /// </summary>
    /// <param name="insertCodeAction">The core InsertCodeAction.</param>
    /// <returns>The gRPC CodeAction.</returns>
    public static InsertCode ToGRPC(this Core.Commands.Action.InsertCode insertCodeAction)
    {
        return new InsertCode
        {
            Code = { insertCodeAction.Code }, IsComment = insertCodeAction.IsComment,
        };
    }

    /// <summary>
    /// Converts a SimulationResult object to a gRPC SimulationResult object.
    /// </summary>
    /// <param name="simulationResult">The SimulationResult object to convert.</param>
    /// <returns>The gRPC SimulationResult object.</returns>
    public static SimulationResult ToGRPC(this Core.Classes.SimulationResult simulationResult)
    {
        // A null result becomes an empty message so that callers always receive an object to
        // serialize.
        if (simulationResult is null)
        {
            return new SimulationResult();
        }

        // Initialize the SimulationResult with non-complex types
        var grpcSimulationResult = new SimulationResult
        {
            Code = simulationResult.Code ?? "",
            IsValid = simulationResult.IsValid,
            Time = simulationResult.Time,
            Data = simulationResult.Data.ToGRPC(),
        };

        // Handle Simulation Results Data
        grpcSimulationResult.SimulationResults.Capacity = simulationResult.SimulationResultData.Count;
        foreach (var item in simulationResult.SimulationResultData)
        {
            grpcSimulationResult.SimulationResults.Add(item.ToGRPC());
        }

        // This assignment repeats the initializer above; the field already holds the same value.
        if (simulationResult.Code is not null)
        {
            grpcSimulationResult.Code = simulationResult.Code;
        }
        foreach (var file in simulationResult.Files)
        {
            grpcSimulationResult.Files.Add(new ProgramFile
            {
                Name = file.Name ?? "",
                Content = file.Content ?? "",
            });
        }

        return grpcSimulationResult;
    }

    /// <summary>
    /// Converts a SimulationResultUnit object to a gRPC SimulationResultUnit object.
    /// </summary>
    /// <param name="unit">The SimulationResultUnit object to convert.</param>
    /// <returns>The gRPC SimulationResultUnit object.</returns>
    public static SimulationResultUnit ToGRPC(this Core.Classes.SimulationResultUnit unit)
    {
         SimulationResultUnit grpcUnit = new SimulationResultUnit {
             AxisValues = { unit.AxisValues },
             Time = unit.Time,
             Position = unit.Position.ToGRPC(),
             Id = unit.ID,
             InterpolationFactor = unit.InterpolationFactor,
             Alarm = unit.isAlarm,
             MotionType = unit.MotionType == CommandType.Unknown ? string.Empty : unit.MotionType.ToString(),
         };

         // Each flag and value array is optional on the core unit. A null array leaves the
         // repeated field empty, so an empty list cannot be told apart from a missing one.
         if (unit.IsOutOfReach != null)
         {
             grpcUnit.Outofreach.AddRange(unit.IsOutOfReach);
         }
         if (unit.ExternalAxisValues != null)
         {
             grpcUnit.ExternalAxisValues.AddRange(unit.ExternalAxisValues);
         }
         if (unit.IsSingularity != null)
         {
             grpcUnit.Singularity.AddRange(unit.IsSingularity);
         }
         if (unit.IsColliding != null)
         {
             grpcUnit.Collision.AddRange(unit.IsColliding);
         }
         if (unit.ExternalAxisOutOfReach != null)
         {
             grpcUnit.ExternalAxisOutofreach.AddRange(unit.ExternalAxisOutOfReach);
         }

         return grpcUnit;
    }

    /// <summary>
    /// Converts a System.Numerics.Matrix4x4 object to an gRPC TransformationArray object.
    /// </summary>
    /// <param name="matrix">The array object to convert.</param>
    /// <returns>The gRPC TransformationArray object.</returns>
    public static TransformationArray ToGRPCTransformationArray(this System.Numerics.Matrix4x4[] matrix)
    {
        var grpcTransformationArray = new TransformationArray();

        foreach (var mat in matrix)
        {
            grpcTransformationArray.Transformation.Add(mat.ToGRPC());
        }

        return grpcTransformationArray;
    }

    /// <summary>
    /// Converts a list of Variable objects to a VariableArray gRPC object.
    /// </summary>
    /// <param name="variables">The list of Variable objects to convert.</param>
    /// <returns>The gRPC VariableArray object.</returns>
    public static VariableArray ToGRPCVariableArray(this List<Core.Classes.Variable> variables)
    {
        VariableArray variableArray = new VariableArray();

        foreach (Core.Classes.Variable variable in variables)
        {
            variableArray.Variables.Add(item: variable.ToGRPC());
        }

        return variableArray;
    }
    
    /// <summary>
    /// Converts a RobotState object to a gRPC RobotFeedback object.
    /// </summary>
    /// <param name="robotState">The RobotState object to convert.</param>
    /// <returns>The gRPC RobotFeedback object.</returns>
    public static RobotFeedback ToGRPCRobotFeedbackReply(this Core.Primitives.RobotState robotState)
    {
        var robotStateGrpcReply = robotState.ToGRPCRobotState();
        return new RobotFeedback
        {
            RobotStateData = robotStateGrpcReply,
        };
    }
    
    /// <summary>
    /// Converts a RobotState object to a gRPC RobotState object.
    /// </summary>
    /// <param name="robotState">The RobotState object to convert.</param>
    /// <returns>The gRPC RobotState object.</returns>
    public static RobotState ToGRPCRobotState(this Core.Primitives.RobotState robotState)
    {
        // Variables are included by default.
        return robotState.ToGRPCRobotState(false);
    }

    /// <summary>
    /// Converts a RobotState object to a gRPC RobotState object.
    /// </summary>
    /// <param name="robotState">The RobotState object to convert.</param>
    /// <param name="omitVariables">Omit Variables from output</param>
    /// <returns>The gRPC RobotState object.</returns>
    public static RobotState ToGRPCRobotState(this Core.Primitives.RobotState robotState, bool omitVariables)
    {
        // A null state gives a default message instead of throwing, so streaming callers always
        // get a reply.
        if (robotState == null)
        {
            return new RobotState();
        }

        RobotState robotStateReply = new RobotState
        {
            RootFrame = robotState.RootFrame.ToGRPC(),
            AxisPosition = robotState.AxisPosition.ToGRPC(),
            ToolId = robotState.ToolID,
            ToolFrame = robotState.ToolFrame.ToGRPC(),
            FlangeFrame = robotState.FlangeFrame.ToGRPC(),
            ToolpathIndex = robotState.NormalizedToolpathFactor,
            AxisAlarm = { robotState.AxisAlarm },
            ExternalAxisAlarm = { robotState.ExternalAxisAlarm },
            CommandId = robotState.CommandID,
            TaskId = robotState.TaskID,
            RobotId = robotState.RobotID,
            Status = robotState.Status.ToGRPC(),
            ConnectionFeedback = robotState.ConnectionFeedback
        };

        foreach (var transArray in robotState.RobotTransformations)
        {
            robotStateReply.RobotTransformations.Add(transArray.ToGRPCTransformationArray());
        }
        
        // With omitVariables set, the Variables map is left empty, which makes the message smaller
        // for frequent state updates.
        if (!omitVariables)
        {
            foreach (var variable in robotState.Variables)
            {
                // Protobuf map Add throws on a duplicate key; the keys come from a dictionary and
                // so are unique.
                robotStateReply.Variables.Add(variable.Key, variable.Value.ToGRPCVariableArray());
            }
        }

        foreach (var data in robotState.Data)
        {
            // Data entries are copied one by one because the protobuf map field cannot be replaced
            // as a whole.
            robotStateReply.Data.Add(data.Key, data.Value);
        }

        return robotStateReply;
    }
    
    /// <summary>
    /// Converts a Ping object to a gRPC RobotFeedback object.
    /// </summary>
    /// <param name="ping">The Ping object to convert.</param>
    /// <returns>The gRPC RobotFeedback object.</returns>
    public static RobotFeedback ToGRPCRobotFeedbackReply(this Core.Commands.Action.Ping ping)
    {
        return new RobotFeedback
        {
            PingData = ping.ToGRPC()
        };
    }
    
    /// <summary>
    /// Converts a Heartbeat object to a gRPC RobotFeedback object.
    /// </summary>
    /// <param name="heartbeat">The Heartbeat object to convert.</param>
    /// <returns>The gRPC RobotFeedback object.</returns>
    public static RobotFeedback ToGRPCRobotFeedbackReply(this Core.Primitives.Heartbeat heartbeat)
    {
        return new RobotFeedback
        {
            HeartbeatData = heartbeat.ToGRPC()
        };
    }

    /// <summary>
    /// Converts a SettingsDictionary object to a gRPC RobotFeedback object.
    /// </summary>
    /// <param name="settings">The SettingsDictionary object to convert.</param>
    /// <returns>The gRPC RobotFeedback object.</returns>
    public static RobotFeedback ToGRPCRobotFeedbackReply(this Core.Settings.SettingsDictionary settings)
    {
        RobotFeedback robotFeedbackReply = new RobotFeedback();
        robotFeedbackReply.SettingsData = new Settings();

        foreach (var (key, value) in settings.Settings)
        {
            // Add throws if a key appears twice in the source.
            robotFeedbackReply.SettingsData.SettingsDictionary.Add(key, value);
        }

        return robotFeedbackReply;
    }
        
    /// <summary>
    /// Converts an ICommand object to a Task payload object.
    /// </summary>
    /// <param name="command">The ICommand to convert.</param>
    /// <returns>The Task object that is part of the gRPC Task.</returns>
    public static TaskPayload ToGRPCTaskPayload(this Core.Interfaces.ICommand command)
    {
        // Flow and Action commands are dispatched by Category. Motion commands are only accepted
        // as groups, with CP, PTP or Spline types; any other category or type throws.
        switch (command.Category)
        {
            case CommandCategory.Flow:
                return new TaskPayload
                {
                    FlowTask = command.ToGRPCFlow()
                };
            case CommandCategory.Action:
                return new TaskPayload
                {
                    ActionTask = command.ToGRPCAction()
                };
            case CommandCategory.Motion:
                switch (command.Type)
                {
                    case CommandType.CPGroup:
                        return new TaskPayload
                        {
                            MotionGroupTask = ((Core.Commands.Motion.Groups.CPMotionGroup)command).ToGRPC()
                        };
                    case CommandType.PTPGroup:
                        return new TaskPayload
                        {
                            MotionGroupTask = ((Core.Commands.Motion.Groups.PTPMotionGroup)command).ToGRPC()
                        };
                    case CommandType.SplineGroup:
                        return new TaskPayload
                        {
                            MotionGroupTask =
                                ((Core.Commands.Motion.Groups.SplineMotionGroup)command).ToGRPC()
                        };
                    default:
                        throw new ArgumentOutOfRangeException("enum translation failed.");
                }
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }
    
    /// <summary>
    /// Converts a list of ICommand objects to a Task gRPC object.
    /// </summary>
    /// <param name="commands">The list of ICommand objects to convert.</param>
    /// <returns>The gRPC Task object.</returns>
    public static Task ToGRPC(this List<Core.Interfaces.ICommand> commands)
    {
        var task = new Task();

        foreach (var command in commands)
        {
            task.Payload.Add(command.ToGRPCTaskPayload());
        }

        // The Type is set after the payload and is always Container, because a bare command list
        // carries no task type of its own.
        task.Type = TaskType.Container;
        return task;
    }


    /// <summary>
    /// Converts a Task object to a gRPC Task object.
    /// </summary>
    /// <param name="robotTask">The Task object to convert.</param>
    /// <returns>The gRPC Task object.</returns>
    public static Task ToGRPC(this Core.Commands.Task robotTask)
    {
        // A null task gives an empty message, so the Name and Type fields keep their protobuf
        // defaults.
        if (robotTask is null)
        {
            return new Task();
        }

        Task grpcTask = new Task();

        foreach (var command in robotTask.Commands)
        {
            grpcTask.Payload.Add(command.ToGRPCTaskPayload());
        }

        if (robotTask.Data is not null)
        {
            // A new MetaData is created here, and only its Data map is copied; the metadata ID is
            // not carried over on this path.
            grpcTask.Data = new MetaData();
            grpcTask.Data.Data.Add(robotTask.Data.Data);
        }

        // A null Name would make the protobuf setter throw; unlike other fields, this one has no
        // fallback.
        grpcTask.Name = robotTask.Name;
        grpcTask.Type = robotTask.TaskType.ToGRPC();
        return grpcTask;
    }

    /// <summary>
    /// Converts a Flow object to an gRPC Flow object.
    /// </summary>
    /// <param name="flow">The IFlow object to convert.</param>
    /// <returns>The gRPC Flow object.</returns>
    public static Flow? ToGRPC(this Core.Interfaces.IFlow flow)
    {
        // This overload returns null for a null flow, while ToGRPCFlow below throws for a command
        // that is not a flow.
        if (flow == null)
        {
            return null;
        }

        switch (flow.Type)
        {
            case CommandType.IfElse:
                return new Flow {IfElseFlow = ((Core.Commands.Flow.IfElse)flow).ToGRPC()};
            case CommandType.While:
                return new Flow {WhileFlow = ((Core.Commands.Flow.While)flow).ToGRPC()};
            case CommandType.End:
                return new Flow {EndFlow = ((Core.Commands.Flow.End)flow).ToGRPC()};
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }
    
    /// <summary>
    /// Tries to convert an ICommand to a gRPC Flow command.
    /// </summary>
    /// <param name="flow">The ICommand, which is a Flow command.</param>
    /// <returns>A gRPC Flow command.</returns>
    public static Flow? ToGRPCFlow(this Core.Interfaces.ICommand flow)
    {
        // A command that is not a flow throws instead of returning null, unlike ToGRPCAction,
        // which returns null.
        if (flow.Category != CommandCategory.Flow)
        {
            throw new ArgumentOutOfRangeException("enum translation failed.");
        }

        switch (flow.Type)
        {
            case CommandType.IfElse:
                return new Flow {IfElseFlow = ((Core.Commands.Flow.IfElse)flow).ToGRPC()};
            case CommandType.While:
                return new Flow {WhileFlow = ((Core.Commands.Flow.While)flow).ToGRPC()};
            case CommandType.End:
                return new Flow {EndFlow = ((Core.Commands.Flow.End)flow).ToGRPC()};
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }

    /// <summary>
    /// Converts an IfElse object to a gRPC IfFlow object.
    /// </summary>
    /// <param name="flow">The If object to convert.</param>
    /// <returns>The gRPC If object.</returns>
    public static IfElse? ToGRPC(this Core.Commands.Flow.IfElse flow)
    {
        if (flow == null)
        {
            return null;
        }

        // Both branches and the condition are converted through the Task and Variable converters;
        // a null branch becomes an empty Task.
        return new IfElse
        {
            IfFalse = flow.IfFalse.ToGRPC(),
            IfTrue = flow.IfTrue.ToGRPC(),
            Condition = flow.Condition.ToGRPC(),
        };
    }

    /// <summary>
    /// Converts a While object to a gRPC While object.
    /// </summary>
    /// <param name="flow">The While object to convert.</param>
    /// <returns>The gRPC While object.</returns>
    public static While? ToGRPC(this Core.Commands.Flow.While flow)
    {
        if (flow == null)
        {
            return null;
        }

        While whileFlow = new While();
        // Body is converted from its bare command list, which sets Type to Container. The Name is
        // copied only after that, because the list converter does not carry it.
        whileFlow.Body = flow.Body.Commands.ToGRPC();
        whileFlow.Condition = flow.Condition.ToGRPC();
        whileFlow.Body.Name = flow.Body.Name;
        return whileFlow;
    }

    /// <summary>
    /// Converts an End object to an gRPC End object.
    /// </summary>
    /// <param name="flow">The End object to convert.</param>
    /// <returns>The gRPC End object.</returns>
    public static End ToGRPC(this Core.Commands.Flow.End flow)
    {
        return new End();
    }

    /// <summary>
    /// Converts an Axis object to an gRPC AxisMotion object.
    /// </summary>
    /// <param name="axis">The Axis object to convert.</param>
    /// <returns>The gRPC AxisMotion object.</returns>
    public static AxisMotion ToGRPC(this Core.Commands.Motion.Axis axis)
    {
        return new AxisMotion
        {
            Data = axis.Data.ToGRPC(), Target = axis.Target.ToGRPC(),
        };
    }

    /// <summary>
    /// Converts a LIN object to a gRPC LIN object.
    /// </summary>
    /// <param name="lin">The LIN object to convert.</param>
    /// <returns>The gRPC LIN object.</returns>
    public static LINMotion ToGRPC(this Core.Commands.Motion.LIN lin)
    {
        return new LINMotion
        {
            Data = lin.Data.ToGRPC(), Target = lin.Target.ToGRPC(),
        };
    }

    /// <summary>
    /// Converts a PTP object to a gRPC PTP object.
    /// </summary>
    /// <param name="ptp">The PTP object to convert.</param>
    /// <returns>The gRPC PTP object.</returns>
    public static PTPMotion ToGRPC(this Core.Commands.Motion.PTP ptp)
    {
        return new PTPMotion
        {
            Data = ptp.Data.ToGRPC(), Target = ptp.Target.ToGRPC(),
        };
    }

    /// <summary>
    /// Converts a Circular object to a gRPC CircularMotion object.
    /// </summary>
    /// <param name="circ">The Circular object to convert.</param>
    /// <returns>The gRPC CircularMotion object.</returns>
    public static CircularMotion ToGRPC(this Core.Commands.Motion.Circular circ)
    {
        var circularMotion = new CircularMotion {Data = circ.Data.ToGRPC()};

        foreach (var target in circ.Targets)
        {
            circularMotion.Targets.Add(target.ToGRPC());
        }

        return circularMotion!;
    }

    /// <summary>
    /// Converts an IMotion object to a gRPC MotionCommand object.
    /// </summary>
    /// <param name="motion">The IMotion object to convert.</param>
    /// <returns>The gRPC MotionCommand object.</returns>
    public static MotionCommand ToGRPC(this Core.Interfaces.IMotion motion)
    {

        // Unknown motion types give an empty MotionCommand instead of throwing, unlike the flow
        // and action dispatchers.
        switch (motion.Type)
        {
            case CommandType.LIN:
                return new MotionCommand {LinMotion = ((Core.Commands.Motion.LIN)motion).ToGRPC()};
            case CommandType.PTP:
                return new MotionCommand {PtpMotion = ((Core.Commands.Motion.PTP)motion).ToGRPC()};
            case CommandType.Axis:
                return new MotionCommand {AxisMotion = ((Core.Commands.Motion.Axis)motion).ToGRPC()};
            case CommandType.Circular:
                return new MotionCommand
                    {CircularMotion = ((Core.Commands.Motion.Circular)motion).ToGRPC()};
            default:
                return new MotionCommand();
        }
    }

    /// <summary>
    /// Converts a CPMotionGroup object to a gRPC MotionGroup object.
    /// </summary>
    /// <param name="cpMotionGroup">The CPMotionGroup object to convert.</param>
    /// <returns>The gRPC MotionGroup object.</returns>
    public static MotionGroup ToGRPC(this Core.Commands.Motion.Groups.CPMotionGroup cpMotionGroup)
    {
        MotionGroup cpMotionGroupReply = new MotionGroup();
        
        // Motions keep their order. Tool, base, interpolation and data are set after the commands;
        // the order makes no difference to the message.
        foreach (var motion in cpMotionGroup.CPMotions)
        {
            cpMotionGroupReply.Commands.Add(motion.ToGRPC());
        }

        cpMotionGroupReply.ToolId = cpMotionGroup.ToolID;
        cpMotionGroupReply.RobotBase = cpMotionGroup.Base.ToGRPC();
        cpMotionGroupReply.MotionGroupType = MotionGroupType.Cp;
        cpMotionGroupReply.Interpolation = cpMotionGroup.Interpolation;
        cpMotionGroupReply.Data = cpMotionGroup.Data.ToGRPC();
        
        return cpMotionGroupReply;
    }
    
    /// <summary>
    /// Converts a PTPMotionGroup object to a gRPC MotionGroup object.
    /// </summary>
    /// <param name="ptpMotionGroup">The PTPMotionGroup object to convert.</param>
    /// <returns>The gRPC MotionGroup object.</returns>
    public static MotionGroup ToGRPC(this Core.Commands.Motion.Groups.PTPMotionGroup ptpMotionGroup)
    {
        MotionGroup ptpMotionGroupReply = new MotionGroup();
        
        foreach (var motion in ptpMotionGroup.PTPMotions)
        {
            ptpMotionGroupReply.Commands.Add(motion.ToGRPC());
        }

        ptpMotionGroupReply.ToolId = ptpMotionGroup.ToolID;
        ptpMotionGroupReply.RobotBase = ptpMotionGroup.Base.ToGRPC();
        ptpMotionGroupReply.MotionGroupType = MotionGroupType.Ptp;
        ptpMotionGroupReply.Interpolation = ptpMotionGroup.Interpolation;
        ptpMotionGroupReply.Data = ptpMotionGroup.Data.ToGRPC();
        
        return ptpMotionGroupReply;
    }
    
    /// <summary>
    /// Converts a SplineMotionGroup object to a gRPC MotionGroup object.
    /// </summary>
    /// <param name="splineMotionGroup">The SplineMotionGroup object to convert.</param>
    /// <returns>The gRPC MotionGroup object.</returns>
    public static MotionGroup ToGRPC(this Core.Commands.Motion.Groups.SplineMotionGroup splineMotionGroup)
    {
        MotionGroup splineMotionGroupReply = new MotionGroup();
        
        foreach (var motion in splineMotionGroup.SplineMotions)
        {
            splineMotionGroupReply.Commands.Add(motion.ToGRPC());
        }

        splineMotionGroupReply.ToolId = splineMotionGroup.ToolID;
        splineMotionGroupReply.RobotBase = splineMotionGroup.Base.ToGRPC();
        splineMotionGroupReply.MotionGroupType = MotionGroupType.Spline;
        splineMotionGroupReply.Interpolation = splineMotionGroup.Interpolation;
        splineMotionGroupReply.Data = splineMotionGroup.Data.ToGRPC();
        
        return splineMotionGroupReply;
    }
    
    /// <summary>
    /// Converts a System.Numerics.Matrix4x4 object to a gRPC Matrix4x4 object.
    /// </summary>
    /// <param name="matrix">The System.Numerics.Matrix4x4 object to convert.</param>
    /// <returns>The gRPC Matrix4x4 object.</returns>
    public static Matrix4x4 ToGRPC(this System.Numerics.Matrix4x4 matrix)
    {
        return new Matrix4x4
        {
            M11 = matrix.M11, M12 = matrix.M12, M13 = matrix.M13, M14 = matrix.M14,
            M21 = matrix.M21, M22 = matrix.M22, M23 = matrix.M23, M24 = matrix.M24,
            M31 = matrix.M31, M32 = matrix.M32, M33 = matrix.M33, M34 = matrix.M34,
            M41 = matrix.M41, M42 = matrix.M42, M43 = matrix.M43, M44 = matrix.M44,
        };
    }
    
    /// <summary>
    /// Converts a CartesianPosition object to a gRPC CartesianPosition object.
    /// </summary>
    /// <param name="cartesianPosition">The CartesianPosition object to convert.</param>
    /// <returns>The gRPC CartesianPosition object.</returns>
    public static CartesianPosition ToGRPC(this Core.Primitives.CartesianPosition cartesianPosition)
    {
        var cartesianPositionResult = new CartesianPosition
        {
            Matrix = cartesianPosition.Matrix.ToGRPC(),
            Parent = cartesianPosition.Parent.ToGRPC(),
            Reference = cartesianPosition.Reference.ToGRPC(),
            Id = cartesianPosition.Id,
        };
        return cartesianPositionResult;
    }
    
    /// <summary>
    /// Converts a CartesianTarget object to a gRPC CartesianTarget object.
    /// </summary>
    /// <param name="cartesianTarget">The CartesianTarget object to convert.</param>
    /// <returns>The gRPC CartesianTarget object.</returns>
    public static CartesianTarget ToGRPC(this Core.Primitives.CartesianTarget cartesianTarget)
    {
        var cartesianTargetResult = new CartesianTarget
        {
            Posture = cartesianTarget.Posture ?? "",
            Position = cartesianTarget.Position.ToGRPC(),
            Redundancy = cartesianTarget.Redundancy
        };
        // A null Acceleration becomes a zero-filled array as long as Speed, so the two repeated
        // fields always have equal length; for example, three speed values with no acceleration
        // send three zeros. Speed itself is not null-checked, so a null Speed throws here.
        cartesianTargetResult.Acceleration.AddRange(cartesianTarget.Acceleration ?? new float[cartesianTarget.Speed.Length]);
        cartesianTargetResult.Speed.AddRange(cartesianTarget.Speed);
        
        if (cartesianTarget.ExternalAxisValues != null)
        {
            cartesianTargetResult.ExternalAxisValues.AddRange(cartesianTarget.ExternalAxisValues);
        }
        
        return cartesianTargetResult;
    }

    /// <summary>
    /// Converts a JointTarget object to a gRPC JointTarget object.
    /// </summary>
    /// <param name="jointTarget">The JointTarget object to convert.</param>
    /// <returns>The gRPC JointTarget object.</returns>
    public static JointTarget ToGRPC(this Core.Primitives.JointTarget jointTarget)
    {
        var jointTargetResult = new JointTarget();

        // Every array on a joint target is optional, and a null array leaves the matching repeated
        // field empty.
        if (jointTarget.AxisValues != null)
        {
            jointTargetResult.AxisValues.AddRange(jointTarget.AxisValues);
        }
        if (jointTarget.Acceleration != null)
        {
            jointTargetResult.Acceleration.AddRange(jointTarget.Acceleration);
        }
        if (jointTarget.Speed != null)
        {
            jointTargetResult.Speed.AddRange(jointTarget.Speed);
        }
        if (jointTarget.ExternalAxisValues != null)
        {
            jointTargetResult.ExternalAxisValues.AddRange(jointTarget.ExternalAxisValues);
        }

        return jointTargetResult;
    }

    /// <summary>
    /// Converts a Vector3 object to a gRPC Vector3 object.
    /// </summary>
    /// <param name="vector">The Vector3 object to convert.</param>
    /// <returns>The gRPC Vector3 object.</returns>
    public static Vector3 ToGRPC(this System.Numerics.Vector3 vector)
    {
        return new Vector3
        {
            X = vector.X, Y = vector.Y, Z = vector.Z,
        };
    }
    
    /// <summary>
    /// Converts an Euler object to a gRPC Euler object.
    /// </summary>
    /// <param name="euler">The Euler object to convert.</param>
    /// <returns>The gRPC Euler object.</returns>
    public static Euler ToGRPC(this Core.Primitives.Euler euler)
    {
        return new Euler
        {
            X = euler.X,
            Y = euler.Y,
            Z = euler.Z,
            A = euler.A,
            B = euler.B,
            C = euler.C,
            Format = EulerFormat.Zyx
        };
    }
    
    /// <summary>
    /// Converts an RPY object to a gRPC Euler object.
    /// </summary>
    /// <param name="rpy">The RPY object to convert.</param>
    /// <returns>The gRPC Euler object.</returns>
    public static Euler ToGRPC(this Core.Primitives.RPY rpy)
    {
        return new Euler
        {
            X = rpy.X,
            Y = rpy.Y,
            Z = rpy.Z,
            A = rpy.A,
            B = rpy.B,
            C = rpy.C,
            Format = EulerFormat.Rpy
        };
    }
    
    /// <summary>
    /// Converts an AxisAngle object to a gRPC Euler object.
    /// </summary>
    /// <param name="axisAngle">The AxisAngle object to convert.</param>
    /// <returns>The gRPC Euler object.</returns>
    public static Euler ToGRPC(this Core.Primitives.AxisAngle axisAngle)
    {
        return new Euler
        {
            X = axisAngle.X,
            Y = axisAngle.Y,
            Z = axisAngle.Z,
            A = axisAngle.RX,
            B = axisAngle.RY,
            C = axisAngle.RZ,
            Format = EulerFormat.Axisangle
        };
    }
    
    /// <summary>
    /// Converts a CoordinateSystem to a gRPC CoordinateSystem
    /// </summary>
    /// <param name="coordinateSystem"></param>
    /// <returns></returns>
    public static CoordinateSystem ToGRPC(this Core.Geometry.CoordinateSystem coordinateSystem)
    {
        return new CoordinateSystem
        {
            Origin = coordinateSystem.Origin.ToGRPC(),
            XAxis = coordinateSystem.XAxis.ToGRPC(),
            YAxis = coordinateSystem.YAxis.ToGRPC(),
        };
    }
    
    /// <summary>
    /// Converts a Vector4 object to a gRPC Int4 object.
    /// </summary>
    /// <param name="vector">The Vector4 object to convert.</param>
    /// <returns>The gRPC Int4 object.</returns>
    public static Int4 ToGRPC(this System.Numerics.Vector4 vector)
    {
        return new Int4
        {
            X = (int)vector.X, Y = (int)vector.Y, Z = (int)vector.Z, W = (int)vector.W
        };
    }

    /// <summary>
    /// Converts a Variable object to a gRPC Variable object.
    /// </summary>
    /// <param name="variable">The Variable object to convert.</param>
    /// <returns>The gRPC Variable object.</returns>
    public static Variable ToGRPC(this Core.Classes.Variable variable)
    {
        // Only the four listed variable types can be sent, and the getter must match the declared
        // Type. Any other type throws.
        switch (variable.Type)
        {
            case VariableType.Float:
                return new Variable{Name = variable.Name, Single = variable.GetStateFloat()};
            case VariableType.Integer:
                return new Variable{Name = variable.Name, Integer = variable.GetStateInteger()};
            case VariableType.Bool:
                return new Variable{Name = variable.Name, Boolean = variable.GetStateBool()};
            case VariableType.String:
                return new Variable{Name = variable.Name, Text = variable.GetStateString()};
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }
    
    /// <summary>
    /// Converts a Heartbeat object to a gRPC Heartbeat object.
    /// </summary>
    /// <param name="heartbeat">The Heartbeat object to convert.</param>
    /// <returns>The gRPC Heartbeat object.</returns>
    public static Heartbeat ToGRPC(this Core.Primitives.Heartbeat heartbeat)
    {
        var heartbeatReply = new Heartbeat
        {
            Beat = heartbeat.Beat
        };
        return heartbeatReply!;
    }

    /// <summary>
    /// Converts an ExternalAxisType enum to a gRPC ExternalAxisType enum.
    /// </summary>
    /// <param name="axisType"></param>
    /// <returns>gRPC ExternalAxisType</returns>
    public static ExternalAxisType ToGRPC(this Core.Primitives.Enums.ExternalAxisType axisType)
    {
        switch (axisType)
        {
            case Core.Primitives.Enums.ExternalAxisType.LinearRail:
                return ExternalAxisType.LinearRail;
            case Core.Primitives.Enums.ExternalAxisType.LinearDouble:
                return ExternalAxisType.LinearDouble;
            case Core.Primitives.Enums.ExternalAxisType.LinearTriple:
                return ExternalAxisType.LinearTriple;
            case Core.Primitives.Enums.ExternalAxisType.RotarySingle:
                return ExternalAxisType.RotarySingle;
            case Core.Primitives.Enums.ExternalAxisType.RotaryDouble:
                return ExternalAxisType.RotaryDouble;
            case Core.Primitives.Enums.ExternalAxisType.AGV:
                return ExternalAxisType.Agv;
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }
    
    /// <summary>
    /// Converts a CartesianReference enum to a gRPC CartesianReference enum.
    /// </summary>
    /// <param name="cartesianReference"></param>
    /// <returns>gRPC CartesianReference</returns>
    public static CartesianReference ToGRPC(this Core.Primitives.Enums.CartesianReference cartesianReference)
    {
        switch (cartesianReference)
        {
            case Core.Primitives.Enums.CartesianReference.Absolute:
                return CartesianReference.Absolute;
            case Core.Primitives.Enums.CartesianReference.Relative:
                return CartesianReference.Relative;
            case Core.Primitives.Enums.CartesianReference.Parent:
                return CartesianReference.Parent;
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }
    
    /// <summary>
    /// Converts a FrameType enum to a gRPC FrameType enum.
    /// </summary>
    /// <param name="frameType"></param>
    /// <returns>gRPC FrameType</returns>
    public static FrameType ToGRPC(this Core.Primitives.Enums.FrameType frameType)
    {
        switch (frameType)
        {
            case Core.Primitives.Enums.FrameType.Fixed:
                return FrameType.Fixed;
            case Core.Primitives.Enums.FrameType.External:
                return FrameType.External;
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }
    
    /// <summary>
    /// Converts a TaskType enum to a gRPC TaskType enum.
    /// </summary>
    /// <param name="taskType"></param>
    /// <returns>gRPC TaskType</returns>
    public static TaskType ToGRPC(this Core.Primitives.Enums.TaskType taskType)
    {
        switch (taskType)
        {
            case Core.Primitives.Enums.TaskType.SimulateTask:
                return TaskType.SimulateTask;
            case Core.Primitives.Enums.TaskType.ExecuteTask:
                return TaskType.ExecuteTask;
            case Core.Primitives.Enums.TaskType.ExecuteOnSimulationSuccessTask:
                return TaskType.ExecuteOnSimulationSuccessTask;
            case Core.Primitives.Enums.TaskType.SimulateAndExecuteTask:
                return TaskType.SimulateAndExecuteTask;
            case Core.Primitives.Enums.TaskType.Container:
                return TaskType.Container;
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }
    
    /// <summary>
    /// Converts an AxisName enum to a gRPC AxisName enum.
    /// </summary>
    /// <param name="axisName"></param>
    /// <returns>gRPC AxisName</returns>
    public static AxisName ToGRPC(this Core.Primitives.Enums.AxisName axisName)
    {
        switch (axisName)
        {
            case Core.Primitives.Enums.AxisName.A1:
                return AxisName.A1;
            case Core.Primitives.Enums.AxisName.A2:
                return AxisName.A2;
            case Core.Primitives.Enums.AxisName.A3:
                return AxisName.A3;
            case Core.Primitives.Enums.AxisName.A4:
                return AxisName.A4;
            case Core.Primitives.Enums.AxisName.A5:
                return AxisName.A5;
            case Core.Primitives.Enums.AxisName.A6:
                return AxisName.A6;
            case Core.Primitives.Enums.AxisName.A7:
                return AxisName.A7;
            case Core.Primitives.Enums.AxisName.E1:
                return AxisName.E1;
            case Core.Primitives.Enums.AxisName.E2:
                return AxisName.E2;
            case Core.Primitives.Enums.AxisName.E3:
                return AxisName.E3;
            case Core.Primitives.Enums.AxisName.E4:
                return AxisName.E4;
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }
    
    /// <summary>
    /// Converts a RobotStatus enum to a gRPC RobotStatus enum.
    /// </summary>
    /// <param name="robotStatus"></param>
    /// <returns></returns>
    public static RobotStatus ToGRPC(this Core.Primitives.Enums.RobotStatus robotStatus)
    {
        switch (robotStatus)
        {
            case Core.Primitives.Enums.RobotStatus.Idle:
                return RobotStatus.Idle;
            case Core.Primitives.Enums.RobotStatus.Active:
                return RobotStatus.Active;
            case Core.Primitives.Enums.RobotStatus.Error:
                return RobotStatus.Error;
            default:
                throw new ArgumentOutOfRangeException("enum translation failed.");
        }
    }

    /// <summary>
    /// Converts a Mesh object to a gRPC Mesh object.
    /// </summary>
    /// <param name="mesh">The Mesh object to convert.</param>
    /// <returns>The gRPC Mesh object.</returns>
    public static Mesh ToGRPC(this Core.Geometry.Mesh mesh)
    {
        var meshReply = new Mesh
        {
            Faces = {mesh.Faces.Select(x => x.ToGRPC())},
            Vertices = {mesh.Vertices.Select(x => x.ToGRPC())},
            Normals = {mesh.Normals.Select(x => x.ToGRPC())},
            MeshColor = mesh.Color.ToGRPC()
        };

        return meshReply!;
    }

    /// <summary>
    /// Converts a PolyMesh object to a gRPC PolyMesh object.
    /// </summary>
    /// <param name="polyMesh">The PolyMesh object to convert.</param>
    /// <returns>The gRPC PolyMesh object.</returns>
    public static PolyMesh ToGRPC(this Core.Geometry.PolyMesh polyMesh)
    {
        // A null polymesh becomes an empty message, so optional cell geometry never breaks the
        // robot conversion.
        if (polyMesh is null)
        {
            return new PolyMesh();
        }

        PolyMesh polyMeshReply = new PolyMesh();
        polyMeshReply.Meshes.AddRange(polyMesh.Meshes.Select(x => x.ToGRPC()));
        polyMeshReply.CollisionConvexHull.AddRange(polyMesh.CollisionConvexHull.Select(x => x.ToGRPC()));
        // A null Name would make the protobuf setter throw here.
        polyMeshReply.Name = polyMesh.Name;
        polyMeshReply.Transform = polyMesh.Transform.ToGRPC();

        return polyMeshReply;
    }

    /// <summary>
    /// Converts a System.Numerics.Matrix4x4 object to a gRPC TransformationArray object.
    /// </summary>
    /// <param name="matrix">The System.Numerics.Matrix4x4 object to convert.</param>
    /// <returns>The gRPC TransformationArray object.</returns>
    public static TransformationArray ToGRPC(this System.Numerics.Matrix4x4[,] matrix)
    {
        const int dimensionRows = 0;
        const int dimensionColumns = 1;
        TransformationArray grpcTransformationArray = new TransformationArray();
        
        // The loops run from GetLowerBound to GetUpperBound, so arrays with non-zero lower bounds
        // are handled. The result is flattened row by row; a 2x3 array gives six matrices in the
        // order [0,0],[0,1],[0,2],[1,0],[1,1],[1,2]. The row and column counts are not sent.
        for (int i = matrix.GetLowerBound(dimensionRows); i <= matrix.GetUpperBound(dimensionRows); i++)
        {
            for (int j = matrix.GetLowerBound(dimensionColumns); j <= matrix.GetUpperBound(dimensionColumns); j++)
            {
                // Set the 2-Dimension variable to the 2-D array value.
                var unit = matrix[i, j];
                // Now add the unit to the second dimension of the GRPC output
                grpcTransformationArray.Transformation.Add(unit.ToGRPC());
            }
        }
        return grpcTransformationArray;
    }
    
    /// <summary>
    /// Converts a MetaData object to a gRPC MetaData object.
    /// </summary>
    /// <param name="metaData">The MetaData object to convert.</param>
    /// <returns>The gRPC MetaData object.</returns>
    public static MetaData ToGRPC(this Core.Classes.MetaData metaData)
    {
        // Null metadata becomes an empty message, so metadata that is not set can still be
        // assigned to required message fields.
        if (metaData is null)
        {
            return new MetaData();
        }

        MetaData metaDataReply = new MetaData
        {
            Id = metaData.ID,
        };
        // Entries are copied one by one; a duplicate key would throw, but a source dictionary
        // cannot contain one.
        foreach (var (key, value) in metaData.Data)
        {
            metaDataReply.Data.Add(key, value);
        }

        return metaDataReply!;
    }
    
    /// <summary>
    /// Converts a Tool object to a gRPC Tool object.
    /// </summary>
    /// <param name="robotTool">The Tool object to convert.</param>
    /// <returns>The gRPC Tool object.</returns>
    public static Tool ToGRPC(this Core.Classes.Tool robotTool)
    {
     // Geometry is included by default.
     return ToGRPC(robotTool, false);
    }
    
    /// <summary>
    /// Converts a Tool object to a gRPC Tool object.
    /// </summary>
    /// <param name="robotTool">The Tool object to convert.</param>
    /// <param name="excludeGeometry"></param>
    /// <returns>The gRPC Tool object.</returns>
    public static Tool ToGRPC(this Core.Classes.Tool robotTool, bool excludeGeometry)
    {
        // A null tool gives an empty Tool message instead of throwing, so entries in the tool
        // dictionary never fail on null.
        if (robotTool != null)
        {
            var toolReply = new Tool
            {
                Tcp = robotTool.TCP.ToGRPC(),
                ToolId = robotTool.ToolID,
                ToolRobotVariable = robotTool.ToolRobotVariable ?? "",
                ToolType = robotTool.ToolType.ToGRPC()
            };

            // Geometry is skipped when it is excluded or missing, so ToolGeometry is left unset.
            if (!excludeGeometry && robotTool.ToolGeometry is not null)
            {
                toolReply.ToolGeometry = robotTool.ToolGeometry.ToGRPC();
            }

            return toolReply;
        }

        return new Tool();
    }

    /// <summary>
    /// Converts a Base object to a gRPCBase object.
    /// </summary>
    /// <param name="robotBase">The Base object to convert.</param>
    /// <returns>The gRPC Base object.</returns>
    public static Base ToGRPC(this Core.Classes.Base robotBase)
    {
        // A null base gives an empty Base message instead of null.
        if (robotBase != null)
        {
            var baseReply = new Base
            {
                BaseFrame = robotBase.BaseFrame.ToGRPC(),
                BaseId = robotBase.BaseId,
                BaseType = robotBase.BaseType.ToGRPC()
            };
            return baseReply;
        }

        return new Base();
    }

    /// <summary>
    /// Converts a Core.Classes.Robot object to a gRPC Robot object.
    /// </summary>
    /// <param name="robot">The Robot object to convert.</param>
    /// <returns>The gRPC Robot object.</returns>
    public static Robot ToGRPC(this Core.Classes.Robot robot)
    {
        // This variant sends the preset class name and all geometry, and it sends no CustomRobot
        // block.
        var robotReply = new Robot
        {
            FriendlyId = robot.Properties.Name,
            PresetRobotClass = robot.Properties.Instance,
            // Set the dependency property Driver String name. Configures for Composite Pattern on the applications end.
            RobotDriverClass = robot.Driver.Name,
            InitialBase = robot.Properties.InitialBase.ToGRPC(),
            ToolDictionary = {
                robot.Properties.ToolDictionary.ToDictionary(
                    x => x.Key,
                    x => x.Value.ToGRPC())
            },
            CollisionGeometry = {robot.Properties.CollisionGeometry.Select(x => x.ToGRPC())},
            CellGeometry = robot.Properties.CellGeometry.ToGRPC(),
            ExternalAxes = {robot.Properties.ExternalAxes.Select(x => x.ToGRPC())},
            Data = robot.Properties.Data.ToGRPC()
        };

        return robotReply;
    }
    
    /// <summary>
    /// Converts a Core.Classes.Robot object to a gRPC Robot object.
    /// </summary>
    /// <param name="robot">The Robot object to convert.</param>
    /// <returns>The gRPC Robot object.</returns>
    public static Robot ToGRPCFull(this Core.Classes.Robot robot)
    {
        return robot.ToGRPCFull(false);
    }

    /// <summary>
    /// Converts a Core.Classes.Robot object to a gRPC Robot object.
    /// </summary>
    /// <param name="robot">The Robot object to convert.</param>
    /// <param name="excludeGeometry"></param>
    /// <returns>The gRPC Robot object.</returns>
    public static Robot ToGRPCFull(this Core.Classes.Robot robot, bool excludeGeometry)
    {
        var properties = robot.Properties;
        var robotReply = new Robot
        {
            FriendlyId = robot.Name,
            // Set the dependency property Driver String name. Configures for Composite Pattern on the applications end.
            RobotDriverClass = robot.Driver.Name,
            InitialBase = properties.InitialBase.ToGRPC(),
            ToolDictionary = {
                properties.ToolDictionary.ToDictionary(
                    x => x.Key,
                    x => x.Value.ToGRPC(excludeGeometry))
            },
            ExternalAxes = {properties.ExternalAxes.Select(x => x.ToGRPC())},
            Data = properties.Data.ToGRPC(),
            CustomRobot = properties.ToGRPCCustomRobot(excludeGeometry)
        };

        // Collision and cell geometry are only filled when geometry is requested; with
        // excludeGeometry set, CollisionGeometry stays empty and CellGeometry stays unset.
        if (!excludeGeometry)
        {
            robotReply.CollisionGeometry.AddRange(properties.CollisionGeometry.Select(x => x.ToGRPC()));
            robotReply.CellGeometry = properties.CellGeometry.ToGRPC();
        }

        return robotReply;
    }
    
    /// <summary>
    /// Converts a Core.Classes.Robot object to a gRPC GetRobotDataReply object.
    /// </summary>
    /// <param name="robot">The Robot object to convert.</param>
    /// <param name="excludeGeometry"></param>
    /// <returns>The gRPC Robot object.</returns>
    public static GetRobotDataReply ToGRPCRobotDataReply(this Core.Classes.Robot robot, bool excludeGeometry)
    {
        GetRobotDataReply robotReply = new GetRobotDataReply
        {
            Status = "OK",
            RobotData = robot.ToGRPCFull(excludeGeometry),
            RobotSettings = new Settings(),
            Variables = robot.VariableDirectory.Values.ToList().ToGRPCVariableArray(),
            // Configure the axis position and the Tool Frame here.
            AxisPosition = robot.State.AxisPosition.ToGRPC(),
            ToolFrame = robot.State.ToolFrame.ToGRPC(),
            FlangeFrame = robot.State.FlangeFrame.ToGRPC()
        };

        // A missing driver or driver settings leaves RobotSettings as an empty Settings message
        // rather than null.
        if (robot.Driver?.Settings != null)
        {
            foreach (var setting in robot.Driver.Settings.ToDictionary())
            {
                // The indexer is used instead of Add so a repeated key overwrites the earlier
                // value and never throws.
                robotReply.RobotSettings.SettingsDictionary[setting.Key] = setting.Value;
            }
        }
        
        
        // Add the RobotTransformationArrays.
        foreach (var item in robot.State.RobotTransformations)
        {
            robotReply.RobotTransformations.Add(item.ToGRPCTransformationArray());
        }
        
        return robotReply;
    }
    
    /// <summary>
    /// Converts a CustomRobotProperties object to a gRPC CustomRobot object.
    /// </summary>
    /// <param name="properties">The CustomRobotProperties object to convert.</param>
    /// <returns>The gRPC CustomRobot object.</returns>
    public static CustomRobot ToGRPCCustomRobot(this Core.Interfaces.IRobotProperties properties)
    {
        // Geometry is included by default.
        return ToGRPCCustomRobot(properties, false);
    }
    
    /// <summary>
    /// Converts a CustomRobotProperties object to a gRPC CustomRobot object.
    /// </summary>
    /// <param name="properties">The CustomRobotProperties object to convert.</param>
    /// <param name="excludeGeometry"></param>
    /// <returns>The gRPC CustomRobot object.</returns>
    public static CustomRobot ToGRPCCustomRobot(this Core.Interfaces.IRobotProperties properties, bool excludeGeometry)
    {
        CustomRobot customRobotReply = new CustomRobot();

        customRobotReply.RootCs = properties.RootCS.ToGRPC();
        customRobotReply.FlangeCs = properties.FlangeCS.ToGRPC();
        
        // A null or empty array is skipped, and the repeated field stays empty either way.
        if (properties.AxisCenter is not null && properties.AxisCenter.Length != 0)
        {
            customRobotReply.AxisCenter.AddRange(properties.AxisCenter.Select(x => x.ToGRPC()));
        }

        if (properties.AxisDirection is not null && properties.AxisDirection.Length != 0)
        {
            customRobotReply.AxisDirection.AddRange(properties.AxisDirection.Select(x => x.ToGRPC()));
        }
        
        if (properties.AxisSpeed is not null && properties.AxisSpeed.Length != 0)
        {
            customRobotReply.AxisSpeed.AddRange(properties.AxisSpeed);
        }

        if (properties.AxisRangeMin is not null && properties.AxisRangeMin.Length != 0)
        {
            customRobotReply.AxisRangeMin.AddRange(properties.AxisRangeMin);
        }

        if (properties.AxisRangeMax is not null && properties.AxisRangeMax.Length != 0)
        {
            customRobotReply.AxisRangeMax.AddRange(properties.AxisRangeMax);
        }

        customRobotReply.Name = properties.Name ?? "";
        customRobotReply.ShortName = properties.ShortName ?? "";
        // When geometry is excluded, the repeated field stays empty rather than null, so receivers
        // always see an empty list instead of a missing field.
        if (!excludeGeometry && properties.Geometry is not null && properties.Geometry.Length != 0)
        {
            customRobotReply.Geometry.AddRange(properties.Geometry.Select(x => x.ToGRPC()));
        }

        customRobotReply.PresetRobotClass = properties.Instance ?? "";

        var solver = KinematicSolverClassName(properties.KinematicsSolver);
        // Protobuf string fields reject null but accept empty, and an empty solver name is skipped
        // so the field keeps its default value.
        if (solver.Length > 0)
        {
            customRobotReply.KinematicsSolverClass = solver;
        }

        return customRobotReply;
    }

    /// <summary>
    /// Full solver type name for gRPC, including enterprise <c>ZENTANOR.Library.Solvers.*</c> classes when present.
    /// </summary>
    public static string KinematicSolverClassName(Core.Interfaces.IKinematicSolver? solver)
    {
        if (solver == null)
        {
            return "";
        }

        // FullName can be null for some runtime types; the empty-string fallback then means no
        // solver class is set by the callers below.
        var full = solver.GetType().FullName ?? "";
        const string solverNamespacePrefix = "ZENTANOR.Library.Solvers.";
        if (full.StartsWith(solverNamespacePrefix, StringComparison.Ordinal))
        {
            // The shared solver namespace prefix is stripped so the receiver gets a short class
            // name; for example, "ZENTANOR.Library.Solvers.Foo" is sent as "Foo". Any other namespace
            // is sent as its full type name.
            return full[solverNamespacePrefix.Length..];
        }

        return full;
    }

    /// <summary>
    /// Converts a CustomRobotProperties object to a gRPC CustomRobot object.
    /// </summary>
    /// <param name="customRobotProperties">The CustomRobotProperties object to convert.</param>
    /// <returns>The gRPC CustomRobot object.</returns>
    public static CustomRobot ToGRPC(this Core.Classes.CustomRobotProperties customRobotProperties)
    {
        CustomRobot customRobotReply = new CustomRobot();

        // Null properties give an empty CustomRobot message instead of throwing.
        if (customRobotProperties is not null)
        {
            customRobotReply.RootCs = customRobotProperties.RootCS.ToGRPC();
            customRobotReply.FlangeCs = customRobotProperties.FlangeCS.ToGRPC();
            
            if (customRobotProperties.AxisCenter is not null && customRobotProperties.AxisCenter.Length != 0)
            {
                customRobotReply.AxisCenter.AddRange(customRobotProperties.AxisCenter.Select(x => x.ToGRPC()));
            }

            if (customRobotProperties.AxisDirection is not null && customRobotProperties.AxisDirection.Length != 0)
            {
                customRobotReply.AxisDirection.AddRange(customRobotProperties.AxisDirection.Select(x => x.ToGRPC()));
            }
            
            if (customRobotProperties.AxisSpeed is not null && customRobotProperties.AxisSpeed.Length != 0)
            {
                customRobotReply.AxisSpeed.AddRange(customRobotProperties.AxisSpeed);
            }

            if (customRobotProperties.AxisRangeMin is not null && customRobotProperties.AxisRangeMin.Length != 0)
            {
                customRobotReply.AxisRangeMin.AddRange(customRobotProperties.AxisRangeMin);
            }

            if (customRobotProperties.AxisRangeMax is not null && customRobotProperties.AxisRangeMax.Length != 0)
            {
                customRobotReply.AxisRangeMax.AddRange(customRobotProperties.AxisRangeMax);
            }

            customRobotReply.Name = customRobotProperties.Name ?? "";
            customRobotReply.ShortName = customRobotProperties.ShortName ?? "";
            // Geometry is only sent when the robot does not take its meshes from the preset
            // instance, so instance-backed robots do not transmit duplicate meshes.
            if (!customRobotProperties.UseMeshesFromInstance && customRobotProperties.Geometry is not null && customRobotProperties.Geometry.Length != 0)
            {
                customRobotReply.Geometry.AddRange(customRobotProperties.Geometry.Select(x => x.ToGRPC()));
            }
            
            customRobotReply.PresetRobotClass = customRobotProperties.Instance ?? "";

            var solver = KinematicSolverClassName(customRobotProperties.KinematicsSolver);
            if (solver.Length > 0)
            {
                customRobotReply.KinematicsSolverClass = solver;
            }
        }

        return customRobotReply;
    }
    
    /// <summary>
    /// Converts an ExternalAxis object to an gRPC ExternalAxis object.
    /// </summary>
    /// <param name="externalAxis">The ExternalAxis object to convert.</param>
    /// <returns>The gRPC ExternalAxis object.</returns>
    public static ExternalAxis ToGRPC(this Core.Classes.ExternalAxis externalAxis)
    {
        ExternalAxis externalAxisReply = new ExternalAxis
        {
            ExternalAxisType = externalAxis.AxisType.ToGRPC(),
            Position = externalAxis.Position.ToGRPC(),
            Name = externalAxis.Name,
            ShortName = externalAxis.ShortName,
            Data = externalAxis.Data.ToGRPC()
        };
        // A null geometry, orientation, range or speed array leaves the matching repeated field
        // empty.
        if (externalAxis.Geometry != null)
        {
            externalAxisReply.Geometry.AddRange(externalAxis.Geometry.Select(x => x.ToGRPC()));
        }
        if (externalAxis.Orientation != null)
        {
            externalAxisReply.Orientation.AddRange(externalAxis.Orientation.Select(x => x.ToGRPC()));
        }
        if (externalAxis.RangeMax != null)
        {
            externalAxisReply.RangeMax.AddRange(externalAxis.RangeMax);
        }
        if (externalAxis.RangeMin != null)
        {
            externalAxisReply.RangeMin.AddRange(externalAxis.RangeMin);
        }
        if (externalAxis.Speed != null)
        {
            externalAxisReply.Speed.AddRange(externalAxis.Speed);
        }

        return externalAxisReply;
    }
}
