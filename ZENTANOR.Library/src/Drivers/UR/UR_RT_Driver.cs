using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Drivers.UR;
using ZENTANOR.Library.Solvers.Generic;
using ZENTANOR.Library.Solvers.UR;
using System;
using System.Collections.Generic;
using System.Linq;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Library.Drivers.UR
{
    public class UR_RT_Driver : IRobotDriver
    {
        public RT_Core UR_Core;

        /// <summary>
        /// The endpoint of the live link. A changed endpoint closes the link so the next run reconnects.
        /// </summary>
        private string connectedEndpoint;

        /// <summary>
        /// Ticks when the live link started. The wait for an actual position measures from here.
        /// </summary>
        private long linkStartedTicks;

        /// <summary>
        /// Volatile because the link thread writes it while AddTask reads it.
        /// </summary>
        private volatile LivePose lastActualPosition;

        /// <summary>
        /// Lock for all robot methods.
        /// </summary>
        public readonly object robotLock = new object();

        /// <summary>
        /// Zero offsets and unit factors on all seven axes.
        /// </summary>
        public AxisOffset AxisOffset { get; } = new AxisOffset(new float[7], new float[] { 1, 1, 1, 1, 1, 1, 1 });

        public UR_RT_Driver()
        {
            Settings = new UR_RT_Settings();
        }

        public string Name => "UR_RT";
        public bool RequiresLicense => true;
        public Robot Robot { get; set; }
        public List<Task> CurrentTasks { get; set; }
        public List<SimulationDataContainer> SimulationData { get; set; }
        public SimulationResult SimulationResult { get; set; }
        public IRobotDriverSettings Settings { get; set; }
        public IDriverFeedback Feedback { get; set; }
        public IKinematicSolverSettings SolverSettings { get; set; }

        /// <summary>
        /// The last actual axis position reported by the robot. `null` until the first value has been received.
        /// </summary>
        public LivePose LastActualPosition
        {
            get => lastActualPosition;
            internal set => lastActualPosition = value;
        }

        /// <summary>
        /// Simulate a motion program and stream it to the robot.
        /// </summary>
        /// <param name="task"> The motion program to add. </param>
        /// <returns> The simulation result of the added motion program. </returns>
        public async System.Threading.Tasks.Task<SimulationResult> AddTask(Task task)
        {
            if (CurrentTasks == null)
                CurrentTasks = new List<Task>();

            // Read before an empty task is replaced, since the replay depends on it.
            bool runExists = TaskReplay.RunIsExplicit(Robot);

            // The preview always needs a program: replay the previous one when this one is empty.
            bool replaysPrevious = false;
            if (task == null || task.Commands.Count == 0)
            {
                if (CurrentTasks.Count > 0)
                {
                    // An empty task with a previous one replays the last program; an empty one
                    // with no history passes through unchanged.
                    task = TaskReplay.Of(CurrentTasks[^1], runExists);
                    replaysPrevious = true;
                }
                else if (task == null)
                    throw new Exception("No task to add");
            }
            bool executes = TaskReplay.Executes(task, replaysPrevious, runExists);

            // Using kinematic solver values
            Solver solver = (Solver)Robot.Properties.KinematicsSolver;
            SolverSettings = new UR_6DOF_Settings();
            Settings.LoadFromUISettings();
            UR_RT_Settings driverSettings = (UR_RT_Settings)Settings;
            StreamingMode mode = driverSettings.Mode;

            // IP and both ports form the key, so a change to any of them forces a reconnect.
            string endpoint = $"{driverSettings.IPAddress}:{driverSettings.ScriptPort}:{driverSettings.RTDEPort}";
            if (UR_Core != null && connectedEndpoint != endpoint)
            {
                UR_Core.Stop();
                UR_Core = null;
                // A position from the old endpoint must not seed a program for the new one.
                LastActualPosition = null;
            }

            bool live = true;
            // Without a Run variable the driver is live by default.
            if (Robot.VariableDirectory.TryGetValue("Run", out Variable run))
                live = run.GetStateBool();

            SolverSettings.StatusTurn = "010";
            SolverSettings.CollisionChecking = driverSettings.CollisionChecking;
            ((UR_6DOF_Settings)SolverSettings).JointAcceleration = driverSettings.PTPAcceleration;
            // Default blending is set in millimeters; the blend rule takes meters.
            SolverSettings.BlendRule = new UR_BlendRule(driverSettings.DefaultBlending / 1000);
            SolverSettings.Robot = Robot;

            Base initialBase = new Base();
            PTPMotionGroup startGroup = new PTPMotionGroup();
            startGroup.Base = initialBase;
            startGroup.ToolID = "0";
            Axis programStart = new Axis();

            // The second tool is the default, falling back on the first one if it is the only one.
            string endFlangeToolID = "0";

            if (live)
            {
                if (UR_Core == null || UR_Core.IsConnected == false)
                {
                    UR_Core = new RT_Core(this);
                    UR_Core.Start();
                    connectedEndpoint = endpoint;
                    // Freshness of the first position is measured from this moment, not from the
                    // wait.
                    linkStartedTicks = Environment.TickCount64;
                }
            }
            else
            {
                UR_Core?.Stop();
                UR_Core = null;
            }

            LivePose actualFast = LastActualPosition;
            bool notSent = false;
            string notSentMessage = null;
            // Judged once here, before the awaits, so a link lost later cannot switch modes
            // partway through.
            bool appendsByTail = mode == StreamingMode.Queue && UR_Core != null && UR_Core.IsConnected;
            if (live && executes)
            {
                bool fromTail = false;
                // In queue mode with a program already on the arm, the next program continues from the queue's tail.
                if (appendsByTail && UR_Core.QueueIdle == false)
                {
                    float[] queueTail = UR_Core.QueueTail;
                    if (queueTail != null)
                    {
                        // Cloned so the caller's tail array cannot change while the program is
                        // simulated.
                        actualFast = new LivePose((float[])queueTail.Clone());
                        fromTail = true;
                    }
                }

                if (fromTail == false)
                {
                    actualFast = await LivePose.WaitForFresh(() => LastActualPosition,
                        LivePose.MaxAgeMs(driverSettings.FeedbackInterval), linkStartedTicks);
                    // No fresh position within the age limit blocks sending, but the stale one is
                    // still used for the preview.
                    notSent = actualFast == null;
                    if (actualFast == null)
                        actualFast = LastActualPosition;
                }

                if (notSent == false && appendsByTail)
                {
                    int queued = UR_Core.QueueDepth(out string tail);
                    int wanted = StreamingModes.MaxDepth(driverSettings.MaxQueueDepth);

                    // A replay is never appended behind queued programs; it would repeat motions
                    // already on the arm.
                    if (replaysPrevious && queued > 0)
                    {
                        notSent = true;
                        notSentMessage = StreamingModes.ReplayNotAppended(Name, queued);
                        // The replay preview starts from the arm, not from the tail it will not
                        // follow.
                        if (fromTail) actualFast = LastActualPosition;
                    }
                    else
                    {
                        // A full queue rejects the program before simulation, and the queue is
                        // left unchanged.
                        if (queued >= wanted)
                        {
                            string rejected = StreamingModes.Rejected(Name, queued, wanted, tail);
                            Logging.WriteLine(rejected, Robot.ID ?? "");
                            UR_Core.ReportError(rejected);
                            return new SimulationResult()
                            {
                                IsValid = false,
                                Data = new MetaData("Error", rejected)
                            };
                        }
                        // An empty queue with the arm moving means the motion came from outside
                        // the queue, so a program built from this position would start wrong.
                        if (UR_Core.QueueIdle && UR_Core.ArmMoving)
                        {
                            string rejected = StreamingModes.RejectedMovingOutsideQueue(Name, tail);
                            Logging.WriteLine(rejected, Robot.ID ?? "");
                            UR_Core.ReportError(rejected);
                            return new SimulationResult()
                            {
                                IsValid = false,
                                Data = new MetaData("Error", rejected)
                            };
                        }
                    }
                }
            }

            // Snapshotted here so that a position arriving during the simulation does not change
            // what the next program is connected to while it is being built.
            float[] actualPosition = actualFast != null && actualFast.Joints.Length >= 6
                ? (float[])actualFast.Joints.Clone() : null;

            lock (robotLock)
            {
                SolverSettings.Robot.Properties.InitialBase = initialBase;

                // Dictionary order decides which tool is the second one.
                if (Robot.Properties.ToolDictionary.Count >= 2)
                    endFlangeToolID = Robot.Properties.ToolDictionary.ToArray()[1].Key;

                if (actualFast == null || actualFast.Joints.Length < 6)
                {
                    programStart.Target = new JointTarget();
                    // Writing teach pendant reference point
                    programStart.Target.AxisValues = new float[] { 0, -90, 90, 0, 0, 0 };
                    programStart.Target.ExternalAxisValues = new float[6];
                    Logging.WriteLine("No actual axis position found.");
                }
                else
                {
                    programStart.Target = new JointTarget();
                    programStart.Target.AxisValues = (float[])actualFast.Joints.Clone();
                    programStart.Target.ExternalAxisValues = new float[6];
                }
            }

            TaskFeedback feedback = Methods.PostProcessTask(
                ref task,
                Robot.Properties,
                driverSettings.CPSpeed,
                driverSettings.PTPSpeed,
                AxisOffset,
                initialTool: endFlangeToolID);
            if (feedback.Status != ZENTANOR.Core.Classes.Status.Success)
            {
                Logging.WriteLine("Post processing error: " + feedback.Message);
                return new SimulationResult()
                {
                    IsValid = false,
                    Data = new MetaData("Post Process Error", feedback.Message)
                };
            }

            // PTP to the actual axis position of the physical robot as the very first command.
            programStart.Target.Speed = new float[] { 100 };
            startGroup.PTPMotions = new IMotion[] { programStart };
            // Inserted first so the simulation starts at the arm's position; removed again after
            // SimulateTask.
            task.Commands.Insert(0, startGroup);

            List<SimulationDataContainer> data = await solver.SimulateTask(task, SolverSettings);

            SimulationResult result = SimulationDataContainer.ToSimulationResult(data, AxisOffset);

            // Remove the first PTP motion again, it was only added for the actual feedback values
            task.Commands.RemoveAt(0);
            // Both lists drop index 0 so the task commands and simulation data stay aligned.
            data.RemoveAt(0);

            lock (robotLock)
            {
                CurrentTasks.Clear();
                CurrentTasks.Add(task);

                SimulationData = data;
                SimulationResult = result;
            }

            // Send to robot.
            if (executes && (task.TaskType != TaskType.ExecuteOnSimulationSuccessTask || SimulationResult.IsValid)
                && notSent == false && UR_Core != null && UR_Core.IsConnected)
            {
                // With no simulated joints the program is taken to end where it started.
                float[] lastJoints = StreamingModes.LastSimulatedJoints(SimulationData) ?? actualPosition;
                await UR_Core.AddData(task, SimulationData, driverSettings,
                    mode == StreamingMode.Queue, actualPosition, lastJoints);
            }

            if (notSent)
            {
                if (notSentMessage == null)
                    notSentMessage = LivePose.NotSentMessage("UR_RT", LastActualPosition,
                        LivePose.MaxAgeMs(driverSettings.FeedbackInterval));
                Logging.WriteLine(notSentMessage, Robot.ID ?? "");
                // The result is still returned with the simulation, but the error explains why
                // nothing reached the arm.
                SimulationResult.Data.Data["Error"] = notSentMessage;
                UR_Core?.ReportError(notSentMessage);
            }

            // Without a live link the program is shown as a simulation preview.
            if (live == false)
            {
                await Methods.StreamSimulationPreview(this, SolverSettings, robotLock);
            }

            return SimulationResult;
        }

        /// <summary>
        /// Update the simulation.
        /// </summary>
        /// <param name="normalizedState"> The state to update the simulation to. </param>
        /// <param name="toStream"> To keep simulation file in sync. </param>
        /// <returns> The robot state. </returns>
        public async System.Threading.Tasks.Task<RobotState> UpdateSimulation(float normalizedState, bool toStream = true,
            bool includeVariables = true)
        {
            Robot robot = Robot;
            IRobotProperties properties = robot?.Properties;
            if (robot == null || properties == null)
                return new RobotState() { RobotID = "" };

            // Nothing has been added yet: an empty state stands in until the first task is added.
            if (SimulationData == null || CurrentTasks == null || SolverSettings == null
                || SolverSettings.Robot == null)
                return new RobotState() { RobotID = robot.ID ?? "" };

            lock (robotLock)
            {
                // Re-checked under the lock because AddTask may replace the data after the
                // unlocked check.
                if (SimulationData != null && SimulationData.Count > 0)
                {
                    RobotState state = ((Solver)properties.KinematicsSolver).StateFromSimulationData(SimulationData,
                        SolverSettings, CurrentTasks, normalizedState, includeVariables: includeVariables);
                    if (state != null)
                    {
                        robot.State = state;
                        robot.State.RobotID = robot.ID ?? "";
                    }
                }
            }

            await System.Threading.Tasks.Task.CompletedTask;

            // When no state was produced, the previous robot state is returned.
            return robot.State;
        }

        /// <summary>
        /// Dispose the robot driver.
        /// </summary>
        public void Dispose()
        {
            UR_Core?.Stop();
            UR_Core = null;
            Robot = null;
            CurrentTasks = null;
            SimulationData = null;
            SimulationResult = null;
            Settings = null;
            Feedback = null;
        }
    }
}
