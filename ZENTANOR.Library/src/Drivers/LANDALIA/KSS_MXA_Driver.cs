using ZENTANOR.Core;
using ZENTANOR.Library.Solvers.Generic;
using System.Collections.Concurrent;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Data;

namespace ZENTANOR.Library.Drivers.LANDALIA
{
    public class KSS_MXA_Driver : IRobotDriver
    {
        public KSS_MXA_Driver()
        {          
            Settings = new KSS_MXA_Settings();  
        }

        private bool? clientSuppliedBase;  // null = not yet established; the first command after (re)load locks the rule
        private KSS_MXA.Core? MXA_Core;
        private string? connectedIP;       // IP the link was started for; a changed setting tears the link down
        private long linkStartedTicks;     // when the current link was started, for LivePose.WaitForFresh

        public string Name
        {
            get
            {
                return "KSS_MXA";
            }
        }

        public bool RequiresLicense { get { return true; } }
        public virtual AxisOffset AxisOffset { get; } = new AxisOffset();
        public Robot? Robot { get; set; }
        public readonly object robotLock = new();
        public List<ZENTANOR.Core.Commands.Task>? CurrentTasks { get; set; }
        public List<ZENTANOR.Core.Classes.SimulationDataContainer>? SimulationData { get; set; }
        public ZENTANOR.Core.Classes.SimulationResult? SimulationResult { get; set; }
        public ZENTANOR.Core.Interfaces.IRobotDriverSettings? Settings { get; set; }
        public IDriverFeedback? Feedback { get; set; }
        public ZENTANOR.Library.Solvers.LANDALIA.LANDALIA_6DOF_Settings? SolverSettings { get; set; }

        public JointTarget? LastActualPosition { get; set; }
        public long LastActualTicks { get; set; }
        public float[]? LastPlannedStart { get; private set; }  // joints the last simulation started at (12 values)
        private LivePose? ReportedPose()
        {
            JointTarget? report = LastActualPosition;
            // A pose needs at least six axes and a nonzero timestamp; LastActualTicks is 0 until
            // the first report and after the link is reset.
            return report?.AxisValues == null || report.AxisValues.Length < 6 || LastActualTicks == 0
                ? null
                : new LivePose(report.AxisValues, LastActualTicks);
        }
        /// <summary>
        /// Adds the given Task to our current list of tasks, and returns metadata about the Simulation results.
        /// </summary>
        public async Task<SimulationResult> AddTask(ZENTANOR.Core.Commands.Task task)
        {
            CurrentTasks ??= new List<ZENTANOR.Core.Commands.Task>();
            task ??= new ZENTANOR.Core.Commands.Task();
            bool runIsExplicit = TaskReplay.RunIsExplicit(Robot);
            bool replay = false;
            bool dataReady;

            //If the task we were given appears to be empty, we'll set the bool that the meta data should also be thrown away, and use the last task in our list if we can
            if (task.Commands.Count == 0)
            {
                if (CurrentTasks.Count > 0)
                {
                    // Replaying the last stored task; whether it then executes depends on
                    // TaskReplay and the Run rule.
                    task = TaskReplay.Of(CurrentTasks[CurrentTasks.Count - 1], runIsExplicit);
                    replay = true;
                }
                dataReady = true;
            }
            else
            {
                dataReady = false;
            }

            bool execute = TaskReplay.Executes(task, replay, runIsExplicit);
            string? unsupported = KSS_KRL_Driver.UnsupportedRobotMessage(Robot!.Properties, "LANDALIA mxAutomation driver");
            if (unsupported != null)
            {
                Logging.WriteLine(unsupported, Robot?.ID ?? "");
                return new SimulationResult() { IsValid = false, Data = new MetaData("Error", unsupported) };
            }
            Solver KinematicsSolver = (Solver)Robot.Properties.KinematicsSolver;

            //Check to see if our settings object needs updated
            Settings.LoadFromUISettings();
            KSS_MXA_Settings settings = (KSS_MXA_Settings)Settings;
            MxaStreamingMode mode = settings.Mode;

            //Build the solver settings.
            SolverSettings = new ZENTANOR.Library.Solvers.LANDALIA.LANDALIA_6DOF_Settings()
            {
                StatusTurn = settings.StatusTurn,
                CollisionChecking = settings.CollisionChecking,
                IntegerJointSpeedPercent = true,
                Robot = Robot
            };

            //Check to see if the IP address changed, if so, stop the server
            //We'll restart it later, if needed
            if (MXA_Core != null && connectedIP != settings.IPAddress)
            {
                // The old link is dropped with its last reported pose, so a pose from the previous
                // controller can never seed a plan for the new one.
                MXA_Core.Stop();
                MXA_Core = null;
                LastActualPosition = null;
                LastActualTicks = 0;
            }

            //Check to see if the run variable is true
            bool run = true;
            if (Robot!.VariableDirectory.TryGetValue("Run", out ZENTANOR.Core.Classes.Variable? runVar))
            {
                run = runVar.GetStateBool();
            }
            // Servoing follows a live stream of joint targets, so only an Axis/PTP task can be fed through it —
            // refused up front. A Run-off release still gets its motions.
            if (mode == MxaStreamingMode.Servoing && run && execute && task.Commands.Count > 0)
            {
                string? servoError = ServoTaskError(task);
                if (servoError != null)
                {
                    Logging.WriteLine(servoError, Robot.ID ?? "");
                    return new SimulationResult() { IsValid = false, Data = new MetaData("Error", servoError) };
                }
            }
            //Start the connection
            if (run)
            {
                if (MXA_Core == null || !MXA_Core.IsConnected)
                {
                    // A disconnected core is replaced rather than restarted, and the start time is
                    // recorded for the freshness check in LivePose.WaitForFresh.
                    MXA_Core = new KSS_MXA.Core(this);
                    MXA_Core.ConfigIP = settings.IPAddress;
                    MXA_Core.Start();
                    connectedIP = settings.IPAddress;
                    linkStartedTicks = Environment.TickCount64;
                }
            }
            else
            {
                MXA_Core?.Stop();
            }

            bool failed = false;
            string? failMessage = null;
            float[]? startOverride = null;  // established tail joints to start streamed tasks from (Queue/Servoing)

            if (run && execute && MXA_Core != null && MXA_Core.IsConnected)
            {
                MXA_Core.StartCommunicationLoop();

                // Both the requested mode and the link's current mode must be Queue; after a mode
                // change the link still runs the old mode, so the task falls through to the
                // live-pose path.
                if (mode == MxaStreamingMode.Queue && MXA_Core.Mode == MxaStreamingMode.Queue && !MXA_Core.QueueIdle)
                {
                    //Busy queue: the task joins at the tail of the stream, so no live pose read is needed.
                    //A replay is only appended to an idle queue, and a full queue rejects the task unsimulated.
                    int pending = MXA_Core.QueueDepth;
                    // MaxQueueDepth is a float setting; it is rounded and floored at 1, so a
                    // setting of 0 or 0.4 still allows one pending task.
                    int maximum = Math.Max(1, (int)MathF.Round(settings.MaxQueueDepth));
                    if (replay)
                    {
                        failed = true;
                        failMessage = $"Not sent: the queue is running ({pending} task" + (pending == 1 ? "" : "s") + "); a replay is appended only to an idle queue (KSS_MXA).";
                    }
                    else if (pending >= maximum)
                    {
                        string rejection = $"Rejected: the mxA queue holds {pending}" + (pending == 1 ? " task" : " tasks") + $" (Max Queue Depth {maximum}); the task was not simulated.";
                        Logging.WriteLine(rejection, Robot.ID ?? "");
                        return new SimulationResult() { IsValid = false, Data = new MetaData("Error", rejection) };
                    }
                    else
                    {
                        startOverride = MXA_Core.QueueTail;
                    }
                }
                else if (mode == MxaStreamingMode.Servoing && MXA_Core.Mode == MxaStreamingMode.Servoing)
                {
                    //Running servo: targets go from the stream's goal, not from the actual pose.
                    ServoSession? session = MXA_Core.Servo;
                    if (session != null)
                    {
                        startOverride = session.Commanded;
                    }
                }

                // Reached on a fresh connection, an idle queue, the Default mode, or a servo link
                // with no session yet; only these need a fresh live pose.
                if (!(failed || startOverride != null))
                {
                    //Live mode, idle restart or fresh connection: the pose is read now so the plan starts where
                    //the arm really stands; without a fresh pose the task is not sent.
                    LivePose? pose = await LivePose.WaitForFresh(ReportedPose, LivePose.MaxAgeMs(0), linkStartedTicks);
                    failed = pose == null;
                }
            }
            else if (run && execute)
            {
                // Run is on and the task should execute but there is no connected link; the
                // failure message below reports the connection problem.
                failed = true;
            }

            //Create a default Base that we can use for simulating magnums
            if (!Robot.VariableDirectory.ContainsKey("mxA State"))
            {
                Robot.VariableDirectory["mxA State"] = new ZENTANOR.Core.Classes.Variable("mxA State", "Offline");
            }

            Base toSimulateWith = new Base();
            Base? robotBase = Robot.Properties.InitialBase;
            // Empty BaseId = client declined to send the base command; we fall back to Settings and pin that
            // mode until the connection is reloaded.
            clientSuppliedBase ??= robotBase != null && robotBase.BaseId.Length > 0;

            // An empty-task replay (dataReady) always simulates with the Settings base, even when
            // the client supplied one earlier.
            if (dataReady || robotBase == null || !clientSuppliedBase.Value)
            {
                //We don't have to fish out the base number from the robot parameters since this driver supports setting it's own base number
                //to be sent to the robot
                toSimulateWith.BaseFrame = new CartesianPosition(settings.BaseX, settings.BaseY, settings.BaseZ, settings.BaseA, settings.BaseB, settings.BaseC);
                toSimulateWith.BaseId = settings.BaseNumber;
                Robot.Properties.InitialBase = toSimulateWith;
            }
            else
            {
                //Sync the settings box with whatever we're about to use, so if the client later goes silent and
                //we flip to Settings, we don't snap to stale defaults
                toSimulateWith = robotBase;
                settings.BaseNumber = toSimulateWith.BaseId;
                Euler currentBaseDim = toSimulateWith.BaseFrame.GetEuler();
                settings.BaseX = currentBaseDim.X;
                settings.BaseY = currentBaseDim.Y;
                settings.BaseZ = currentBaseDim.Z;
                settings.BaseA = currentBaseDim.A;
                settings.BaseB = currentBaseDim.B;
                settings.BaseC = currentBaseDim.C;

                Settings.UpdateUISettings();
            }

            //Get the second tool that should exist on a mxAutomation enabled controller
            string toolNum = "0";
            if (Robot.Properties.ToolDictionary.Count >= 2)
            {
                // Relies on the dictionary's enumeration order; index 1 is taken as the second
                // tool, otherwise tool "0" is used.
                toolNum = Robot.Properties.ToolDictionary.ToArray()[1].Key;
            }

            PTPMotionGroup ptpMotionGroup = new PTPMotionGroup();
            ptpMotionGroup.Base = toSimulateWith;
            ptpMotionGroup.ToolID = "0"; //If we need to change tools, LANDALIA requires you to use the Switch command
                                 //Therefore, this should always be 0 for our needs

            Axis plannedStart = new Axis();
            JointTarget? planningAnchor = null;

            //Streamed tasks start from the established tail joints, others from the actual position; without
            //either, the nominal seed is used.
            lock (robotLock)
            {
                SolverSettings.Robot.Properties.InitialBase = toSimulateWith;

                // startOverride wins over the measured position, so a task appended to a busy
                // queue or running servo is planned from where the committed stream ends, not from
                // where the arm currently is.
                JointTarget? anchor = startOverride != null ? JointTargetOf(startOverride) : LastActualPosition;
                if (anchor == null || anchor.AxisValues == null || anchor.AxisValues.Length < 6)
                {
                    plannedStart.Target = new JointTarget();
                    // Nominal seed used when no pose is known; LastPlannedStart stays null in this
                    // case so callers can tell the plan did not start from a real pose.
                    plannedStart.Target.AxisValues = new float[] { 0, -90, 90, 0, 0, 0 };
                    plannedStart.Target.ExternalAxisValues = new float[] { 0, 0, 0, 0, 0, 0 };
                    Logging.WriteLine("No actual axis position found.", "");
                }
                else
                {
                    planningAnchor = anchor;
                    plannedStart.Target = new JointTarget(anchor);
                }
            }

            //The joints the simulation should start at: later tasks start where the committed stream ends,
            //otherwise where the actual position ended
            LastPlannedStart = planningAnchor != null ? JointsOf(planningAnchor) : null;
            // The actual position is passed to post-processing only when the plan starts at the
            // real arm pose; streamed starts (queue tail or servo goal) and Servoing pass null so
            // post-processing does not re-anchor to the measured pose.
            JointTarget? actualPosition = (mode == MxaStreamingMode.Servoing || startOverride != null) ? null : planningAnchor;

            ZENTANOR.Core.Classes.TaskFeedback postProcessResult = Methods.PostProcessTask(ref task, Robot.Properties, settings.CPSpeed, settings.PTPSpeed, AxisOffset, actualPosition, toolNum);
            if (postProcessResult.Status != ZENTANOR.Core.Classes.Status.Success)
            {
                Logging.WriteLine("Post processing error: " + postProcessResult.Message, "");
                return new SimulationResult() { IsValid = false, Data = new MetaData("Post Process Error", postProcessResult.Message) };
            }

            // The seed motion runs at 100 percent; it only places the simulation start and is
            // removed before anything is sent.
            plannedStart.Target.Speed = [100];
            ptpMotionGroup.PTPMotions = new IMotion[] { plannedStart }; //Insert our custom command into a motion group

            task.Commands.Insert(0, ptpMotionGroup); //Insert our motion group into our task

            List<SimulationDataContainer> simulationData = await KinematicsSolver.SimulateTask(task, SolverSettings);
            SimulationResult tempResult = SimulationDataContainer.ToSimulationResult(simulationData, AxisOffset);
            // The planned-start motion at index 0 was inserted only to seed the simulation from
            // the real pose; removing it from both the task and the data keeps stored tasks and
            // simulation points aligned with what the client sent.
            task.Commands.RemoveAt(0); //Remove all of the special programming we just did.
            // Dropped in step with the command removal above, so SimulationData index 0 again
            // matches the task's first real command; skipping either removal shifts every lookup
            // by one.
            simulationData.RemoveAt(0); //Remove metadata related to the special programming we just did
            lock (robotLock)
            {
                CurrentTasks.Clear();
                CurrentTasks.Add(task);
                SimulationData = simulationData;
                SimulationResult = tempResult;
            }

            // A Field of Motion task whose simulation is invalid is never sent; other task types
            // are sent even when their simulation reports errors.
            if (execute && !failed && !(task.TaskType == TaskType.ExecuteOnSimulationSuccessTask && !SimulationResult.IsValid) && MXA_Core != null && MXA_Core.IsConnected)
            {
                switch (mode)
                {
                    case MxaStreamingMode.Queue:
                    {
                        //The task is appended to the mxA queue
                        await MXA_Core.QueueTask(task, LastSimulatedJoints(SimulationData), settings);
                    }
                        break;
                    case MxaStreamingMode.Servoing:
                    {
                        //The task's final target becomes the stream's new goal and the loop follows it. The only
                        //path that breaks the stream: the task has no Axis/PTP target to take, or the goal is
                        //refused here and the stream keeps following its previous one.
                        List<string> targetWarnings = [];
                        float[]? goal = ServoGoal(task, planningAnchor, targetWarnings, out int percent, out string? goalRefusal);
                        if (goal == null)
                        {
                            failed = true;
                            failMessage = goalRefusal ?? "Not sent: the task has no Axis or PTP target to follow (KSS_MXA).";
                        }
                        else
                        {
                            JointTarget? serverPosition = LastActualPosition;
                            // The servo stream is told the measured pose when one is known, else
                            // the planning anchor, else the goal itself, so the actual value is
                            // never null.
                            float[]? actual = serverPosition?.AxisValues != null && serverPosition.AxisValues.Length >= 6
                                ? JointsOf(serverPosition)
                                : planningAnchor != null ? JointsOf(planningAnchor) : goal;
                            await MXA_Core.ServoTask(goal, percent, actual, task.Name ?? "", settings);
                            if (targetWarnings.Count > 0)
                            {
                                string note = string.Join(" ", targetWarnings);
                                Logging.WriteLine("KSS_MXA servoing: " + note, Robot.ID ?? "");
                                // Servo warnings are appended to any warning the simulation
                                // already produced instead of replacing it.
                                SimulationResult.Data.Data["Warning"] = SimulationResult.Data.Data.TryGetValue("Warning", out string? existing) && existing.Length > 0
                                    ? existing + " " + note
                                    : note;
                            }
                        }
                    }
                        break;
                    default:
                        await MXA_Core.AddData(task, SimulationData, settings);
                        break;
                }
            }

            if (failed)
            {
                string message = failMessage
                    ?? (MXA_Core != null && MXA_Core.IsConnected
                        ? LivePose.NotSentMessage("KSS_MXA", ReportedPose(), LivePose.MaxAgeMs(0))
                        : "Not sent: no connection to the controller (KSS_MXA; check the IP address).");
                Logging.WriteLine(message, Robot?.ID ?? "");
                SimulationResult.Data.Data["Error"] = message;
            }

            // With Run on, motions go to the controller; only with Run off is the simulation
            // previewed locally.
            if (run)
            {
                return SimulationResult;
            }

            await Methods.StreamSimulationPreview(this, SolverSettings, robotLock);
            return SimulationResult;

        }

        /// <summary>
        /// The 12 joints of a pose: the six axes, then the A7-A12 external positions (E1-E6).
        /// </summary>
        internal static float[] JointsOf(JointTarget target)
        {
            // Always 12 values; missing axes stay 0, so an arm with no external axes yields E1-E6
            // as 0.
            float[] joints = new float[12];
            float[] axes = target.AxisValues ?? [];
            float[] external = target.ExternalAxisValues ?? [];
            Array.Copy(axes, joints, Math.Min(6, axes.Length));
            Array.Copy(external, 0, joints, 6, Math.Min(6, external.Length));
            return joints;
        }

        /// <summary>
        /// A JointTarget with explicit A1-A6 and E1-E6 (A7-A12) values; short arrays leave that half 0.
        /// </summary>
        private static JointTarget JointTargetOf(float[] joints)
        {
            JointTarget target = new JointTarget { AxisValues = new float[6], ExternalAxisValues = new float[6] };
            Array.Copy(joints, target.AxisValues, Math.Min(6, joints.Length));
            if (joints.Length > 6)
            {
                // For a 9-value array only E1-E3 are copied, E4-E6 stay 0.
                Array.Copy(joints, 6, target.ExternalAxisValues, 0, Math.Min(6, joints.Length - 6));
            }
            return target;
        }

        /// <summary>
        /// The joints of the last simulated point, skipping flow checks; null when there is none.
        /// </summary>
        internal static float[]? LastSimulatedJoints(List<SimulationDataContainer>? simulationData)
        {
            if (simulationData != null)
            {
                // Walks backward so the last motion point wins; flow-check containers hold no real
                // motion and are skipped.
                for (int index = simulationData.Count - 1; index >= 0; index--)
                {
                    SimulationDataContainer container = simulationData[index];
                    if (!container.IsFlowCheck && container.SimulationData != null && container.SimulationData.Length > 0)
                    {
                        SimulationData tail = container.SimulationData[container.SimulationData.Length - 1];
                        if (tail?.JointData != null)
                        {
                            return JointsOf(tail.JointData);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Servoing follows a stream of joint targets, which only Axis and PTP motions carry. A CP group, a Hold
        /// or a piece of plant logic has no target to follow, so such a task is refused up front. Returns the
        /// refusal message, or null when every command in the task follows.
        /// </summary>
        internal static string? ServoTaskError(ZENTANOR.Core.Commands.Task task)
        {
            int targets = 0;
            string? offending = FirstNonServoCommand(task, ref targets);
            if (offending != null)
            {
                return "The mxA Servoing mode follows Axis and PTP targets only; the task contains " + offending + ". Use the Default (Aborting) or the Queue mode for it, or remove it.";
            }
            // A task with only empty groups has zero targets and is refused too.
            return targets == 0
                ? "The mxA Servoing mode follows Axis and PTP targets, and the task has none."
                : null;
        }

        private static string? FirstNonServoCommand(ZENTANOR.Core.Commands.Task task, ref int targets)
        {
            foreach (ICommand command in task.Commands)
            {
                if (command is PTPMotionGroup group)
                {
                    foreach (IMotion motion in group.PTPMotions)
                    {
                        if (motion.Type == CommandType.Axis || motion.Type == CommandType.PTP)
                        {
                            targets++;
                        }
                        else
                        {
                            // The first non-target motion stops the scan; targets counted so far
                            // are discarded by the caller.
                            return "a " + motion.Type + " motion";
                        }
                    }
                }
                else if (command is ZENTANOR.Core.Commands.Task nested)
                {
                    // Nested tasks are scanned in place, so a refusal deep inside is reported like
                    // a top-level one.
                    string? offending = FirstNonServoCommand(nested, ref targets);
                    if (offending != null)
                    {
                        return offending;
                    }
                }
                else
                {
                    return command.Type switch
                    {
                        CommandType.CPGroup => "a CP group (LIN, CIRC)",
                        CommandType.Hold => "a Hold",
                        CommandType.WaitForVariable => "a WaitForVariable",
                        CommandType.SetVariable => "an output (SetVariable)",
                        CommandType.IfElse => "an IF/ELSE",
                        CommandType.While => "a WHILE",
                        _ => "a " + command.Type,
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// The goal a task sets for the servo stream: its final target as A1-A12 joints, and the percent that
        /// prices the move (from the last target's speed). A PTP target the solver found no joints for is
        /// refused, as is a goal outside the axis limits. Returns null when the task has no target to follow
        /// or the goal is refused.
        /// </summary>
        internal float[]? ServoGoal(ZENTANOR.Core.Commands.Task task, JointTarget? current, List<string> warnings, out int percent, out string? refusal)
        {
            // 10 percent is used when the last target carries no speed or a NaN speed.
            percent = 10;
            refusal = null;
            List<(PTPMotionGroup Group, int Index)> targets = [];
            CollectServoTargets(task, targets);
            if (targets.Count == 0)
            {
                return null;
            }
            (PTPMotionGroup group, int index) = targets[targets.Count - 1];
            IMotion motion = group.PTPMotions[index];
            // Solved joints are preferred over the motion's own target; an Axis motion falls back
            // to its written target when no simulation data exists.
            JointTarget? target = group.SimulationData != null && index < group.SimulationData.Length
                ? group.SimulationData[index]?.JointData
                : null;
            if (target == null && motion is Axis axis)
            {
                target = axis.Target;
            }
            if (target == null || target.AxisValues == null || target.AxisValues.Length < 6)
            {
                return null;
            }
            // Only Axis and PTP are collected, so the cast to PTP cannot fail here.
            float[]? speed = motion is Axis named ? named.Target.Speed : ((PTP)motion).Target.Speed;
            if (speed != null && speed.Length > 0 && !float.IsNaN(speed[0]))
            {
                percent = ZENTANOR.Library.Solvers.LANDALIA.LANDALIA_6DOF.JointMoveSpeedPercent(speed[0]);
            }
            if (targets.Count > 1)
            {
                warnings.Add("The servo follows the task's last target (" + targets.Count + " targets in the task).");
            }
            float[] joints = JointsOf(target);
            // Only PTP goals go through inverse kinematics, so the reach check is limited to them;
            // an Axis target is taken as given.
            if (motion.Type == CommandType.PTP && (IkFailed(target.AxisValues) || Array.Exists(joints, float.IsNaN)))
            {
                refusal = "Not sent: the servo target is out of reach (the solver found no joints for the PTP); the servo goal is unchanged (KSS_MXA).";
                return null;
            }
            //Fitted to the robot's axis limits; a clamped joint refuses the goal.
            List<string> clamped = [];
            // Without a known current pose the goal itself serves as the reference for fitting.
            float[] fitted = ServoAxisLimits.FromProperties(Robot!.Properties).Fit(joints, current != null ? JointsOf(current) : joints, warnings, clamped);
            // Any clamp refuses the goal rather than sending a shortened move, leaving the stream
            // on its previous goal.
            if (clamped.Count > 0)
            {
                refusal = "Not sent: the servo target is outside the axis limits (" + string.Join("; ", clamped) + "); the servo goal is unchanged (KSS_MXA).";
                return null;
            }
            return fitted;
        }

        /// <summary>
        /// The solver's out-of-reach sentinel: 1e-8 in the second-to-last axis value.
        /// </summary>
        private static bool IkFailed(float[] axisValues) => axisValues.Length >= 2 && axisValues[axisValues.Length - 2] == 1e-8f;

        private static void CollectServoTargets(ZENTANOR.Core.Commands.Task task, List<(PTPMotionGroup Group, int Index)> targets)
        {
            foreach (ICommand command in task.Commands)
            {
                if (command is PTPMotionGroup group)
                {
                    for (int index = 0; index < group.PTPMotions.Length; index++)
                    {
                        if (group.PTPMotions[index].Type == CommandType.Axis || group.PTPMotions[index].Type == CommandType.PTP)
                        {
                            targets.Add((group, index));
                        }
                    }
                }
                else if (command is ZENTANOR.Core.Commands.Task nested)
                {
                    CollectServoTargets(nested, targets);
                }
            }
        }

        /// <param name="normalizedState">Varies from 0 to 1. This will be the current loop position / maximum loop iterations</param>
        public async Task<RobotState> UpdateSimulation(float normalizedState, bool toStream = true, bool includeVariables = true)
        {
            Robot? robot = Robot;
            IRobotProperties? properties = robot?.Properties;
            if (robot == null || properties == null)
            {
                return new RobotState() { RobotID = "" };
            }
            // Returns an empty state with the robot's ID until a task has been simulated.
            if (SimulationData == null || CurrentTasks == null || SolverSettings == null || SolverSettings?.Robot == null)
            {
                return new RobotState() { RobotID = robot.ID ?? "" };
            }
            //We have to lock to prevent null reference exceptions from missing simulation data
            lock (robotLock)
            {
                //Update our position
                if (SimulationData != null && SimulationData.Count > 0)
                {
                    RobotState? state = ((Solver)properties.KinematicsSolver).StateFromSimulationData(SimulationData, SolverSettings!, CurrentTasks!, normalizedState, includeVariables);
                    if (state != null)
                    {
                        robot.State = state;
                        robot.State.RobotID = robot.ID ?? "";
                    }
                }
            }
            await System.Threading.Tasks.Task.CompletedTask;
            return robot.State;
        }


        public void Dispose()
        {
            // Stops the link before references are cleared so the core no longer reaches this
            // driver.
            this.MXA_Core?.Stop();

            this.Robot = null;
            this.CurrentTasks = null;
            this.SimulationData = null;
            this.SimulationResult = null;
            this.Settings = null;
            this.Feedback = null;
        }
    }
}
