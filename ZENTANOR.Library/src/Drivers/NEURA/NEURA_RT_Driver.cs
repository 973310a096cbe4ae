using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Settings;
using ZENTANOR.Library.Solvers.Generic;
using ZENTANOR.Library.Solvers.NEURA;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Library.Drivers.NEURA
{
    /// <summary>
    /// NEURA robot driver sending motion commands to the robot controller in real time via the NeuraPy server.
    /// </summary>
    public class NEURA_RT_Driver : IRobotDriver
    {
        public RT_Core NEURA_Core;

        /// <summary>
        /// Locks access to the shared simulation data between the driver and the feedback thread.
        /// </summary>
        public readonly object robotLock = new object();

        /// <summary>
        /// Axis offset used to post-process the task.
        /// </summary>
        public AxisOffset AxisOffset { get; } = new AxisOffset(new float[7], new float[7] { 1, 1, 1, 1, 1, 1, 1 });

        public string Name => "NEURA_RT";

        public bool RequiresLicense => true;
        public Robot Robot { get; set; }

        public List<Task> CurrentTasks { get; set; }
        public List<SimulationDataContainer> SimulationData { get; set; }
        public SimulationResult SimulationResult { get; set; }

        public IRobotDriverSettings Settings { get; set; }

        public IDriverFeedback Feedback { get; set; }

        public IKinematicSolverSettings SolverSettings { get; set; }

        /// <summary>
        /// The device link endpoint the robot was last connected to, so a changed
        /// IP or port restarts the session.
        /// </summary>
        private string connectedIP;
        private string connectedPort;

        /// <summary>
        /// Tick count at which the current link was opened — the baseline for
        /// LivePose's freshness check.
        /// </summary>
        private long linkStartedTicks;

        /// <summary>
        /// The last actual robot position reported by the NEURA link, used as the
        /// start pose of the simulated task. Null until the first link is open.
        /// </summary>
        private volatile LivePose lastActualPosition;

        /// <summary>
        /// Initializes a new instance of the <see cref="NEURA_RT_Driver"/> class.
        /// </summary>
        public NEURA_RT_Driver()
        {
            Settings = new NEURA_RT_Settings();
        }

        public LivePose LastActualPosition
        {
            get => lastActualPosition;
            internal set => lastActualPosition = value;
        }

        /// <summary>
        /// Adds a new task to the driver.
        /// </summary>
        /// <param name="task">The robot motion task to add.</param>
        public async Task<SimulationResult> AddTask(Task task)
        {
            if (CurrentTasks == null)
            {
                CurrentTasks = new List<Task>();
            }

            // Read once up front, before any replay, so a replayed task keeps the same
            // explicit-run state that the replay is built from.
            bool explicitTask = TaskReplay.RunIsExplicit(Robot);
            bool taskWasReplayed = false;
            // An empty or missing task re-runs the last stored one; only a null task with nothing
            // stored throws, while an empty new task with nothing stored goes on as is.
            if (task == null || task.Commands.Count == 0)
            {
                if (CurrentTasks.Count > 0)
                {
                    // No new task: re-run the last one
                    task = TaskReplay.Of(CurrentTasks[CurrentTasks.Count - 1], explicitTask);
                    taskWasReplayed = true;
                }
                else if (task == null)
                {
                    throw new Exception("No task to add");
                }
            }

            // Whether this call should start motion on the robot; it gates both the fresh-pose
            // wait and the streaming below.
            bool runChanged = TaskReplay.Executes(task, taskWasReplayed, explicitTask);

            // Set the solver settings depending on the robot type
            Solver solver = (Solver)Robot.Properties.KinematicsSolver;
            // Any solver other than NEURA_6DOF gets the 7-axis settings.
            SolverSettings = solver is NEURA_6DOF
                ? new NEURA_6DOF_Settings()
                : new NEURA_7DOF_Settings();

            // Reload from the UI first so the endpoint comparison below sees the current IP and
            // port, not those of the previous call.
            this.Settings.LoadFromUISettings();
            NEURA_RT_Settings Settings = (NEURA_RT_Settings)this.Settings;

            // Restart the link when the endpoint changed
            if (NEURA_Core != null)
            {
                // Dropping the old pose here keeps a pose from the previous controller from being
                // used as this task's start pose.
                if (connectedIP != Settings.IPAddress || connectedPort != Settings.Port)
                {
                    NEURA_Core.Stop();
                    NEURA_Core = null;
                    LastActualPosition = null;
                }
            }

            // Open or close the connection to the robot controller
            bool runRequested = true;
            // Without a "Run" variable the driver defaults to running.
            if (Robot.VariableDirectory.TryGetValue("Run", out Variable val))
            {
                runRequested = val.GetStateBool();
            }

            SolverSettings.StatusTurn = "010";
            SolverSettings.CollisionChecking = Settings.CollisionChecking;

            SolverSettings.BlendRule = new NEURA_BlendRule(
                Settings.Blending,
                Settings.CPTargetsPerCall);

            SolverSettings.Robot = Robot;
            // Default cartesian base
            Base robotBase = new Base();

            PTPMotionGroup group = new PTPMotionGroup();
            group.Base = robotBase;
            group.ToolID = "0";

            Axis axis = new Axis();
            string tool = "0";

            // A new link also resets linkStartedTicks, so the freshness check only accepts
            // positions reported after this connection opened.
            if (runRequested)
            {
                if (NEURA_Core == null || !NEURA_Core.IsConnected)
                {
                    NEURA_Core = new RT_Core(this);
                    NEURA_Core.Start();
                    connectedIP = Settings.IPAddress;
                    connectedPort = Settings.Port;
                    linkStartedTicks = Environment.TickCount64;
                }
            }
            else
            {
                NEURA_Core?.Stop();
                NEURA_Core = null;
            }

            LivePose live = LastActualPosition;
            bool livePoseMissing = false;
            if (runRequested && runChanged)
            {
                // Wait for a fresh position from the controller so the start pose
                // is the actual robot pose
                live = await LivePose.WaitForFresh(
                    () => LastActualPosition,
                    LivePose.MaxAgeMs(Settings.FeedbackInterval),
                    linkStartedTicks);
                // The flag records the timeout even though a stale pose is still used below for
                // the simulation; that task is then not streamed and an error is reported.
                livePoseMissing = live == null;
                if (live == null)
                {
                    live = LastActualPosition;
                }
            }

            lock (robotLock)
            {
                SolverSettings.Robot.Properties.InitialBase = robotBase;

                // Use the external tool if present, otherwise use tool 0
                if (Robot.Properties.ToolDictionary.Count >= 2)
                {
                    tool = Robot.Properties.ToolDictionary.ElementAt(1).Key;
                }

                // Without an AxisCenter array six joints are assumed; a pose with fewer joints
                // than this falls back to all-zero joints.
                int jointCount = Robot.Properties.AxisCenter?.Length ?? 6;
                if (live == null || live.Joints.Length < jointCount)
                {
                    axis.Target = new JointTarget();
                    axis.Target.AxisValues = new float[jointCount];
                    axis.Target.ExternalAxisValues = new float[6];
                    Logging.WriteLine("No actual axis position found.", "");
                }
                else
                {
                    axis.Target = new JointTarget();
                    // Extra reported joints are cut off so the start target matches the robot's
                    // axis count.
                    axis.Target.AxisValues = live.Joints.Take(jointCount).ToArray();
                    axis.Target.ExternalAxisValues = new float[6];
                }
            }

            // Post process
            TaskFeedback processFeedback = Methods.PostProcessTask(ref task, Robot.Properties, Settings.CPSpeed, Settings.PTPSpeed, AxisOffset, null, tool);
            if (processFeedback.Status != Status.Success)
            {
                Logging.WriteLine("Post processing error: " + processFeedback.Message, "");
                return new SimulationResult()
                {
                    IsValid = false,
                    Data = new MetaData("Post Process Error", processFeedback.Message)
                };
            }

            // Flow control cannot be streamed by the realtime driver
            string flowCommand = Methods.FirstFlowCommand(task);
            // Refused after post-processing, so the flow check sees the task as it would be
            // streamed.
            if (flowCommand != null)
            {
                string flowMessage = "The NEURA realtime driver cannot run the " + flowCommand +
                    ": it streams the task's motions without IF/ELSE or WHILE, and would leave out the motions " +
                    "inside them. Use NEURA SIM's NeuraPy script, or remove the IF/ELSE and WHILE.";
                Logging.WriteLine(flowMessage, Robot.ID ?? "");
                return new SimulationResult()
                {
                    IsValid = false,
                    Data = new MetaData("Error", flowMessage)
                };
            }

            var groups = new IMotion[1];
            // The injected start move runs at 100 % speed; it only fixes the simulation's start
            // pose.
            axis.Target.Speed = new float[] { 100 };
            groups[0] = axis;
            group.PTPMotions = groups;

            // The live pose is put in as a leading PTP so the simulation starts from where the
            // robot actually is.
            task.Commands.Insert(0, group);

            var simData = await solver.SimulateTask(task, SolverSettings);
            SimulationResult newSimulationResult = SimulationDataContainer.ToSimulationResult(simData, AxisOffset);

            // Both removals must pair with the insert: the stored task and its simulation data
            // then line up one-to-one without the injected start move.
            task.Commands.RemoveAt(0);
            simData.RemoveAt(0);

            // Swapped under the lock so UpdateSimulation on the feedback thread never sees a task
            // and simulation data from different runs.
            lock (robotLock)
            {
                CurrentTasks.Clear();
                CurrentTasks.Add(task);
                SimulationData = simData;
                SimulationResult = newSimulationResult;
            }

            // Stream the task only when it is run, its start pose is known and the result allows it
            if (runChanged && !livePoseMissing && (task.TaskType != TaskType.ExecuteOnSimulationSuccessTask || SimulationResult.IsValid)
                && NEURA_Core != null && NEURA_Core.IsConnected)
            {
                await NEURA_Core.AddData(task, SimulationData, Settings);
            }

            // Report a pose fetch failure to the Grasshopper preview
            if (livePoseMissing)
            {
                string posMessage = LivePose.NotSentMessage(
                    "NEURA_RT", LastActualPosition, LivePose.MaxAgeMs(Settings.FeedbackInterval));
                Logging.WriteLine(posMessage, Robot.ID ?? "");
                // Written into the already stored result, so callers holding SimulationResult also
                // see the error.
                SimulationResult.Data.Data["Error"] = posMessage;
                NEURA_Core?.ReportError(posMessage);
            }

            if (runRequested == false)
            {
                // Without running, the simulation is only played back as a preview.
                await Methods.StreamSimulationPreview(this, SolverSettings, robotLock);
            }

            return SimulationResult;
        }

        /// <summary>
        /// Converts the normalized state into SimulationResult data.
        /// </summary>
        /// <param name="normalizedState">State in range between 0 and 1.</param>
        /// <param name="toStream">Update only the stream or the robot modeling too.</param>
        /// <param name="includeVariables">Include variable evaluation.</param>
        public async Task<RobotState> UpdateSimulation(float normalizedState, bool toStream = true, bool includeVariables = true)
        {
            Robot robot = Robot;
            IRobotProperties props = robot?.Properties;

            // Returns an empty state instead of throwing while the driver is not yet set up or
            // already disposed.
            if (robot == null || props == null)
            {
                return new RobotState { RobotID = "" };
            }

            if (SimulationData == null || CurrentTasks == null ||
                SolverSettings == null || SolverSettings.Robot == null)
            {
                return new RobotState { RobotID = robot.ID ?? "" };
            }

            lock (robotLock)
            {
                // Checked again inside the lock because AddTask may replace the data between the
                // first check and here.
                if (this.SimulationData != null && this.SimulationData.Count > 0)
                {
                    var simState = ((Solver)props.KinematicsSolver)
                        .StateFromSimulationData(this.SimulationData, SolverSettings, CurrentTasks, normalizedState, includeVariables);

                    // On a null state the previous robot.State is kept and returned.
                    if (simState != null)
                    {
                        robot.State = simState;
                        robot.State.RobotID = robot.ID ?? "";
                    }
                }
            }

            await System.Threading.Tasks.Task.CompletedTask;
            return robot.State;
        }

        /// <summary>
        /// Releases driver resources.
        /// </summary>
        public void Dispose()
        {
            // The link is stopped before the references are dropped so no feedback thread keeps
            // writing into a cleared driver.
            NEURA_Core?.Stop();
            NEURA_Core = null;
            Robot = null;
            CurrentTasks = null;
            SimulationData = null;
            SimulationResult = null;
            Settings = null;
            Feedback = null;
        }
    }
}
