/*
 * Drives an ABB controller through an RwsClient and keeps the robot model in step with it. AddTask
 * runs one call at a time: it reconnects when needed, post-processes and simulates the task,
 * generates RAPID, and then starts the module at once or puts it on programQueue. The client's
 * RobotUpdated events enter through OnRobotUpdated, which copies joint and Cartesian values into
 * robot variables, applies the OV, Reset and Run variables, and pumps the queue. UpdateSimulation
 * publishes simulated states only while live following is off. The two paths share client,
 * programQueue, lastError and lastExecutionState. Both also take _addTaskGate, and robotLock
 * guards the swapped task data.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Drivers.ABB.RWS;
using ZENTANOR.Library.Drivers.ABB.RWS.Models;
using ZENTANOR.Library.Solvers.ABB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZENTANOR.Library.Drivers.ABB
{
    /// <summary>
    /// Implements IRobotDriver for controllers reached over RWS; AddTask and the client's
    /// RobotUpdated event are the two entry points, and they meet at programQueue and _addTaskGate.
    /// </summary>
    public class ABB_RWS_Driver : IRobotDriver
    {
        /// <summary>
        /// Decided on the first AddTask as whether the robot had an InitialBase with a non-empty
        /// BaseId, and kept for later calls even though InitialBase is overwritten each call.
        /// </summary>
        private bool? clientSuppliedBase;
        private RwsClient? client;
        /// <summary>
        /// Previous Reset value, so ModerateFromVariables acts only on a false-to-true edge.
        /// </summary>
        private bool resetBuffer;
        /// <summary>
        /// Set once a stop was sent for Run off during execution, so later updates don't send
        /// StopRapidAsync again; cleared whenever Run is on or missing.
        /// </summary>
        private bool runStopLatch;
        // Last execution state reported by the controller's update events.
        private volatile ExecutionState lastExecutionState = ExecutionState.Unknown;
        // Queued-module bookkeeping for this driver session.
        private readonly RwsProgramQueue programQueue = new();
        // Re-entrancy guard for PumpQueue: 0 = idle, 1 = pumping.
        private int pumping;
        // Mechanical unit for robots with external axes; null for a plain manipulator.
        private string? StateMechanicalUnit()
        {
            // Any configured external axis makes the connection use the "ROB_1" mechanical unit.
            if (Robot?.Properties?.ExternalAxes is { Length: > 0 })
                return "ROB_1";
            return null;
        }

        // Generates the RAPID code for a task with the base settings of this driver.
        public virtual async Task<string> GenerateRAPID(Core.Commands.Task task, ABB_RWS_Settings settings, AxisOffset axisOffset, Dictionary<string, Tool> toolLibrary, ExternalAxis[]? externalAxes = null)
        {
            // Code generation goes through the RAPID driver, with the RWS base settings copied
            // over and the controller generation fixed to "IRC7/OmniCore".
            var rapid = new ABB_RAPID_Driver();
            var rapidSettings = new ABB_RAPID_Settings
            {
                BaseID = settings.BaseID,
                ProgramName = settings.ProgramName,
                BaseX = settings.BaseX,
                BaseY = settings.BaseY,
                BaseZ = settings.BaseZ,
                BaseQ1 = settings.BaseQ1,
                BaseQ2 = settings.BaseQ2,
                BaseQ3 = settings.BaseQ3,
                BaseQ4 = settings.BaseQ4,
                Header = settings.Header,
                IRCVersion = "IRC7/OmniCore",
            };

            return await rapid.GenerateRAPID(task, rapidSettings, axisOffset, toolLibrary, externalAxes);
        }
        /// <summary>
        /// Replaced on every AddTask, so readers elsewhere take a local copy before use.
        /// </summary>
        public ABB_6DOF_Settings? SolverSettings { get; set; }
        public virtual ZENTANOR.Core.Primitives.AxisOffset AxisOffset { get; } = new ZENTANOR.Core.Primitives.AxisOffset();
        /// <summary>
        /// Guards the swap of CurrentTasks and SimulationData, the write of InitialBase, and the
        /// joint-position solve in OnRobotUpdated.
        /// </summary>
        private readonly object robotLock = new();
        // Serializes AddTask end-to-end.
        private readonly SemaphoreSlim _addTaskGate = new(1, 1);
        public ABB_RWS_Driver()
        {
            Settings = new ABB_RWS_Settings();
        }

        /// <summary>
        /// Most recent error text; it is published as the "ABB Last Error" variable and in the live
        /// feedback "Error" entry, and it is cleared only after a successful program-pointer reset.
        /// </summary>
        private string lastError = "";
        /// <summary>
        /// Last speed ratio sent. int.MinValue never equals a clamped 0–100 value, so the next
        /// update after a connect always sends OV. For example, OV at 50 sends 50 once and then
        /// nothing until it changes.
        /// </summary>
        private int ovBuffer = int.MinValue;

        public string Name => "ABB_RWS";
        public Robot? Robot { get; set; }
        public List<Core.Commands.Task>? CurrentTasks { get; set; }
        public List<SimulationDataContainer>? SimulationData { get; set; }
        public SimulationResult? SimulationResult { get; set; }
        public IRobotDriverSettings? Settings { get; set; }
        public IDriverFeedback? Feedback { get; set; }
        public bool RequiresLicense => true;

        /// <summary>
        /// Concurrent callers wait here in turn, whereas PumpQueue only tries the gate and gives
        /// up, so the two never start modules at the same time.
        /// </summary>
        public async Task<SimulationResult> AddTask(Core.Commands.Task? task)
        {
            await _addTaskGate.WaitAsync();
            try { return await AddTaskCore(task); }
            finally { _addTaskGate.Release(); }
        }

        private async Task<SimulationResult> AddTaskCore(Core.Commands.Task? task)
        {
            CurrentTasks ??= new List<Core.Commands.Task>();

            // An empty task repeats the last one. It only executes while the
            // Run variable is on; otherwise it is simulated again.
            bool continuing = false;
            bool runsImmediately = false;
            // With no previous task, a null or empty task goes on unchanged and normally ends in a
            // null result after post-processing.
            if (task is null || task.Commands.Count == 0)
            {
                if (CurrentTasks.Count > 0)
                {
                    var previous = CurrentTasks[^1];
                    bool runLoopRunning = Robot is not null
                        && Robot.VariableDirectory.TryGetValue("Run", out var variableAdd)
                        && variableAdd.GetStateBool();
                    // A plain simulation is promoted so that a repeat with Run on also executes.
                    // For example, a previous SimulateTask becomes SimulateAndExecuteTask when Run
                    // is true and stays SimulateTask when it is false.
                    var settingType = previous.TaskType == TaskType.SimulateTask ? TaskType.SimulateAndExecuteTask : previous.TaskType;
                    var add = new Core.Commands.Task(previous.Commands, previous.Name)
                    {
                        TaskType = runLoopRunning ? settingType : TaskType.SimulateTask,
                        Data = previous.Data,
                    };
                    task = add;
                    // continuing forces the settings base below, and runsImmediately makes a
                    // repeat be refused while work is already queued.
                    continuing = true;
                    runsImmediately = true;
                }
            }
            // This path returns null rather than a SimulationResult, after CurrentTasks has
            // already been created.
            if (Robot is null)
            {
                Logging.WriteLine("Null reference found. Make sure that you are awaiting all async calls.");
                return null;
            }
            // The cast throws if the robot's solver is not an ABB_6DOF.
            var solver = (ABB_6DOF)Robot.Properties.KinematicsSolver;

            Settings.LoadFromUISettings();
            var s = (ABB_RWS_Settings)Settings;

            // Mode is captured per call. A changed connection drops the queue:
            // its modules were loaded into the old controller.
            var mode = s.Mode;
            // Address, user name and password together form the connection key, so a change in any
            // one of them counts as a new controller.
            var endpoint = $"{s.IPAddress}|{s.Username}|{s.Password}";
            if (client is not null && connectedEndpoint != endpoint)
            {
                // Detaching first stops the old client's updates from reaching the handler while
                // it is being disposed.
                client.RobotUpdated -= OnRobotUpdated;
                int dropped = programQueue.Forget();
                lastExecutionState = ExecutionState.Unknown;
                if (dropped > 0)
                {
                    lastError = $"Queue dropped: the connection settings changed; {dropped} {(dropped == 1 ? "task" : "tasks")} dropped ({Name}).";
                    Logging.WriteLine($"RWS {lastError}", Robot.ID ?? "");
                }
                // Disposal errors are ignored so that the switch to the new settings goes ahead.
                try { await client.DisposeAsync(); }
                catch { }
                client = null;
                connectedEndpoint = null;
            }

            // Determines whether the real program should run or not
            bool liveRun = true;
            // A robot without a Run variable is treated as live.
            if (Robot.VariableDirectory.TryGetValue("Run", out var runApply))
                liveRun = runApply.GetStateBool();

            // Leaving live mode must not leave queued tasks armed.
            if (!liveRun)
                programQueue.Forget();

            // A stop failure is only recorded; the task is still simulated.
            if (!liveRun && client is not null)
            {
                try { await client.StopRapidAsync(); }
                catch (Exception e) { lastError = $"Stop: {e.Message}"; }
            }

            // (Re)connect whenever the driver has no client.
            if (liveRun && client is null)
            {
                client = new RwsClient();
                Logging.WriteLine($"RWS connecting to {s.IPAddress} .");
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try
                {
                    // The 10 s token bounds the connect. Its own cancellation becomes a
                    // TimeoutException; the exception filter lets other cancellations fall through
                    // to the general handler. Every failure clears client and connectedEndpoint,
                    // so the next call connects again.
                    await client.ConnectAsync(
                        s.IPAddress, s.Username, s.Password,
                        TimeSpan.FromMilliseconds(100), "tool0", "wobj0", "Wobj",
                        StateMechanicalUnit(), "T_ROB1",
                        cts.Token);
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    Logging.WriteLine($"RWS connect timed out after 10s — is '{s.IPAddress}' reachable?");
                    client = null;
                    connectedEndpoint = null;
                    throw new TimeoutException($"RWS connect to '{s.IPAddress}' timed out after 10 seconds.");
                }
                catch (RwsException rex)
                {
                    Logging.WriteLine($"RWS connect error: {rex.Message}");
                    client = null;
                    connectedEndpoint = null;
                    throw;
                }
                catch (Exception ex)
                {
                    Logging.WriteLine($"RWS connect error: {ex.Message}");
                    client = null;
                    connectedEndpoint = null;
                    throw;
                }
                Logging.WriteLine($"RWS connected to {s.IPAddress} .");
                connectedEndpoint = endpoint;
                // A new connection may find the controller at its default speed ratio, so OV is sent again.
                ovBuffer = int.MinValue;
                // The handler is attached only after a successful connect.
                client.RobotUpdated += OnRobotUpdated;
            }

            // A client that lost its connection is disposed and replaced.
            if (liveRun && client is not null && !client.IsConnected)
            {
                // Same connect sequence as above, used when the existing client reports it is no
                // longer connected.
                client.RobotUpdated -= OnRobotUpdated;
                try { await client.DisposeAsync(); }
                catch { }
                client = null;
                connectedEndpoint = null;

                client = new RwsClient();
                Logging.WriteLine($"RWS connecting to {s.IPAddress} .");
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try
                {
                    await client.ConnectAsync(
                        s.IPAddress, s.Username, s.Password,
                        TimeSpan.FromMilliseconds(100), "tool0", "wobj0", "Wobj",
                        StateMechanicalUnit(), "T_ROB1",
                        cts.Token);
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    Logging.WriteLine($"RWS connect timed out after 10s — is '{s.IPAddress}' reachable?");
                    client = null;
                    connectedEndpoint = null;
                    throw new TimeoutException($"RWS connect to '{s.IPAddress}' timed out after 10 seconds.");
                }
                catch (RwsException rex)
                {
                    Logging.WriteLine($"RWS connect error: {rex.Message}");
                    client = null;
                    connectedEndpoint = null;
                    throw;
                }
                catch (Exception ex)
                {
                    Logging.WriteLine($"RWS connect error: {ex.Message}");
                    client = null;
                    connectedEndpoint = null;
                    throw;
                }
                Logging.WriteLine($"RWS connected to {s.IPAddress} .");
                connectedEndpoint = endpoint;
                // A new connection may find the controller at its default speed ratio, so OV is sent again.
                ovBuffer = int.MinValue;
                client.RobotUpdated += OnRobotUpdated;
            }

            // Queue admission: a repeated task is not appended behind pending
            // work, and the backlog must fit MaxQueueDepth.
            string? queueNotSent = null;
            bool queueBehind = false;
            // Admission is checked only for a live, connected Queue-mode task that
            // LivePose.Executes accepts; all other tasks skip it.
            if (mode == StreamingMode.Queue && liveRun && task is not null && LivePose.Executes(task) && (client?.IsConnected ?? false))
            {
                // This may be the last reported state if the query fails or the client is not
                // connected.
                var state = await ControllerExecutionState();
                int queueDepth = programQueue.Depth(state != ExecutionState.Stopped);
                int cap = StreamingModes.MaxDepth(s.MaxQueueDepth);
                // A repeat is never refused for depth. With work pending it is simulated but not
                // sent, and QueueOrRun reports the message.
                if (runsImmediately && queueDepth > 0)
                {
                    queueNotSent = StreamingModes.ReplayNotAppended(Name, queueDepth);
                }
                else
                {
                    // For example, a cap of 3 and a depth of 3 return an invalid result here,
                    // before simulation. The blocker text follows the current execution state.
                    if (queueDepth >= cap)
                    {
                        string blocker = state == ExecutionState.Running
                            ? "a program runs"
                            : state == ExecutionState.Unknown
                                ? "its execution state is unknown"
                                : "a module is queued";
                        string rejection = StreamingModes.Rejected(Name, queueDepth, cap, blocker);
                        lastError = rejection;
                        Logging.WriteLine(rejection, Robot.ID ?? "");
                        return new SimulationResult { IsValid = false, Data = new MetaData("Error", rejection) };
                    }
                    // When true, QueueOrRun enqueues the module instead of starting it.
                    queueBehind = queueDepth > 0;
                }
            }

            SolverSettings = new ABB_6DOF_Settings
            {
                StatusTurn = s.StatusTurn,
                CollisionChecking = s.CollisionChecking,
                Robot = Robot,
            };

            // The first character of Speed is dropped and the rest parsed invariantly, so "v100"
            // gives 100. A non-numeric remainder throws.
            var speed = float.Parse(s.Speed[1..], CultureInfo.InvariantCulture);

            var autoBase = new Base();
            var initialBase = Robot.Properties.InitialBase;

            // Initialize first action of program with robot start configuration
            var supplied = clientSuppliedBase.GetValueOrDefault();

            if (!clientSuppliedBase.HasValue)
            {
                supplied = initialBase != null && initialBase.BaseId.Length > 0;
                clientSuppliedBase = supplied;
            }
            // The settings base is used when repeating, when there is no InitialBase, or when the
            // first call found no supplied one. Otherwise the robot's base is copied into the
            // settings and pushed back to the UI.
            if (continuing || initialBase == null || !clientSuppliedBase.Value)
            {
                autoBase.BaseFrame = new(new Quaternion(s.BaseX, s.BaseY, s.BaseZ, s.BaseQ1, s.BaseQ2, s.BaseQ3, s.BaseQ4));
                autoBase.BaseId = s.BaseID;
            }
            else
            {
                autoBase = initialBase;

                s.BaseID = autoBase.BaseId;
                var quaternion = autoBase.BaseFrame.GetQuaternion();
                s.BaseX = quaternion.X;
                s.BaseY = quaternion.Y;
                s.BaseZ = quaternion.Z;
                s.BaseQ1 = quaternion.Q1;
                s.BaseQ2 = quaternion.Q2;
                s.BaseQ3 = quaternion.Q3;
                s.BaseQ4 = quaternion.Q4;

                Settings.UpdateUISettings();
            }

            // Start joints come from the settings; external axes are NaN here.
            var autoJoints = new JointTarget
            {
                AxisValues = [s.AxisStartA1, s.AxisStartA2, s.AxisStartA3, s.AxisStartA4, s.AxisStartA5, s.AxisStartA6],
                Speed = [speed],
                ExternalAxisValues = [float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN]
            };

            // "0" is the default; with two or more tools, the second entry in the dictionary's
            // enumeration order is used.
            var toolID = "0";

            if (Robot.Properties.ToolDictionary.Count >= 2)
            {
                toolID = Robot.Properties.ToolDictionary.ToArray()[1].Key;
            }

            lock (robotLock)
            {
                // The base written here becomes the InitialBase that the next call sees, as well
                // as the one used by the live solve.
                SolverSettings.Robot.Properties.InitialBase = autoBase;
            }

            // Without a configured posture, derive it from the start position.
            if (string.Equals(s.StatusTurn, "None", StringComparison.OrdinalIgnoreCase))
                SolverSettings.StatusTurn = Methods.DerivePostureFromStartPosition(
                    Robot, Robot.Properties, autoJoints, toolID);

            // PostProcessTask can replace task through ref, which is why task is checked for null
            // again after it.
            var autoTask = Methods.PostProcessTask(ref task, Robot.Properties, speed, speed, AxisOffset, autoJoints, toolID, initialStatusTurn: s.StatusTurn);

            if (autoTask.Status != Status.Success)
            {
                Logging.WriteLine($"Post processing error: {autoTask.Message}");
                return new SimulationResult { IsValid = false, Data = new MetaData("Error", $"Postprocessing: {autoTask.Message}") };
            }

            if (task is null)
                return null;

            List<SimulationDataContainer>? simulationData = null;

            SimulationResult? tempSimulationResult = null;
            // ExecuteTask skips simulation and gets an empty result; other task types leave
            // tempSimulationResult null.
            if (task.TaskType == TaskType.SimulateTask || task.TaskType == TaskType.SimulateAndExecuteTask || task.TaskType == TaskType.ExecuteOnSimulationSuccessTask)
            {
                simulationData = await solver.SimulateTask(task, SolverSettings);
                tempSimulationResult = SimulationDataContainer.ToSimulationResult(simulationData, AxisOffset);
            }
            else if (task.TaskType == TaskType.ExecuteTask)
            {
                tempSimulationResult = new();
            }

            lock (robotLock)
            {
                // Only a simulated task replaces the stored tasks and data, so an ExecuteTask
                // leaves the previous data for UpdateSimulation.
                if (simulationData is not null)
                {
                    CurrentTasks = [task];
                    SimulationData = simulationData;
                }
            }
            SimulationResult = tempSimulationResult;

            var final = simulationData;

            // A queued ExecuteTask is simulated anyway, so the queued program still gets end
            // joints from LastSimulatedJoints.
            if (final is null && mode == StreamingMode.Queue && liveRun && task.TaskType == TaskType.ExecuteTask)
            {
                final = await solver.SimulateTask(task, SolverSettings);
            }

            // Executing operations generate RAPID code
            if (task.TaskType == TaskType.ExecuteTask || task.TaskType == TaskType.SimulateAndExecuteTask || task.TaskType == TaskType.ExecuteOnSimulationSuccessTask && SimulationResult.IsValid)
            {
                SimulationResult.Code = await GenerateRAPID(task, s, AxisOffset, Robot.Properties.ToolDictionary, Robot.Properties.ExternalAxes);
                SimulationResult.Files = ABB_RAPID_Module.ProgramFiles(this.SimulationResult.Code, s.ProgramName, "IRC7/OmniCore");

                // Sends RAPID code and triggers a task.
                if (liveRun && (client?.IsConnected ?? false) && mode == StreamingMode.Queue)
                {
                    await QueueOrRun(task, s, final, queueBehind, queueNotSent);
                }
                else if (liveRun && (client?.IsConnected ?? false))
                {
                    // In the other modes, any queue is dropped and the module is started directly;
                    // errors are recorded and rethrown to the caller.
                    programQueue.Forget();
                    try
                    {
                        await client.RunRapidAsync(SimulationResult.Code, s.ProgramName);
                    }
                    catch (TimeoutException tex)
                    {
                        lastError = tex.Message;
                        Logging.WriteLine($"RWS timeout error: {tex.Message}");
                        throw;
                    }
                    catch (RwsException rex)
                    {
                        lastError = rex.Message;
                        Logging.WriteLine($"RWS error: {rex.Message}");
                        throw;
                    }
                }
            }

            return SimulationResult;
        }

        // Dispatches one generated module: it is queued behind pending work or
        // a busy controller, otherwise it is started right away.
        private async System.Threading.Tasks.Task QueueOrRun(Core.Commands.Task task, ABB_RWS_Settings rwsSettings, List<SimulationDataContainer>? endSimulation, bool queueBehind, string? queueNotSent)
        {
            // A refused repeat is reported in the result's Error entry and in the log; nothing is
            // sent to the controller.
            if (queueNotSent is not null)
            {
                this.SimulationResult.Data.Data["Error"] = queueNotSent;
                Logging.WriteLine(queueNotSent, Robot?.ID ?? "");
                return;
            }

            var program = new RwsProgramQueue.Program
            {
                Code = SimulationResult.Code,
                ModuleName = rwsSettings.ProgramName,
                Name = task.Name ?? "",
                End = StreamingModes.LastSimulatedJoints(endSimulation),
            };

            // Evaluation stops early, so the controller is queried only when nothing is pending
            // and the queue is idle. Any state other than Stopped, Unknown included, queues the
            // module.
            bool armed =
                queueBehind
                || !programQueue.Idle
                || await ControllerExecutionState() != ExecutionState.Stopped;

            if (armed)
            {
                programQueue.Enqueue(program);
                return;
            }

            // Latched before the start call so the module is tracked even if
            // the controller changes state within that call.
            programQueue.Begin(program);
            try
            {
                await client!.RunRapidAsync(program.Code, program.ModuleName);
                // The start time is recorded in Environment.TickCount64 milliseconds.
                programQueue.Started(Environment.TickCount64);
            }
            catch (Exception e)
            {
                // A failed start drops the whole queue, and the error goes back to the AddTask
                // caller.
                programQueue.Forget();
                lastError = e.Message;
                Logging.WriteLine($"RWS error: {e.Message}");
                throw;
            }
        }

        // The controller's execution state right now; falls back to the last
        // reported state when disconnected or when the query fails or times out.
        private async System.Threading.Tasks.Task<ExecutionState> ControllerExecutionState()
        {
            // A local copy keeps the same client through the call even if AddTask replaces the
            // field meanwhile.
            var current = client;
            if (current is null || !current.IsConnected)
                return lastExecutionState;
            try
            {
                // The query is limited to 2 s; any failure falls back to lastExecutionState.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                return await current.GetExecutionStateAsync(cts.Token);
            }
            catch (Exception)
            {
                return lastExecutionState;
            }
        }

        // Observes the running module on every update and starts the next
        // queued module once it is due. A no-op when nothing is queued, Run is
        // off, or the driver is disconnected.
        private async Task PumpQueue(RWSRobotState state, float[] joints)
        {
            // One pump observes and dispatches at a time.
            if (Interlocked.Exchange(ref pumping, 1) == 1)
                return;
            try
            {
            string abandoned;
            // Observe gets the reported state, the live joints and the time. It returns the
            // program to start next, or null, and may produce a message that becomes lastError.
            var next = programQueue.Observe(
                state.ExecutionState, joints, Environment.TickCount64,
                out abandoned);
            if (abandoned is not null)
            {
                lastError = abandoned;
                Logging.WriteLine($"RWS {abandoned}", Robot?.ID ?? "");
            }

            var currentClient = client;
            var queueRobot = Robot;
            // The client and robot are read once so the checks and the start use the same objects.
            // A missing Run variable counts as on.
            if (next is null || currentClient is null || !currentClient.IsConnected
                || queueRobot is null || !VariableMissingOrTrue(queueRobot, "Run"))
                return;

            // Never stack behind a running AddTask call; the next update retries.
            if (!await _addTaskGate.WaitAsync(0))
                return;
            try
            {
                // The next program is taken again under the gate; a null result means nothing is
                // started.
                if (programQueue.TakeNext(next) is null)
                    return;

                try
                {
                    await currentClient.RunRapidAsync(next.Code, next.ModuleName);
                    programQueue.Started(Environment.TickCount64);
                }
                catch (Exception e)
                {
                    // Start failures here drop the whole queue and are only recorded, because this
                    // runs inside the event handler and has no caller to rethrow to.
                    int dropped = programQueue.Forget();
                    lastError = $"Queue stopped: '{next.Name}' could not be started ({e.Message}); "
                        + $"{dropped} {(dropped == 1 ? "task" : "tasks")} dropped ({Name}).";
                    Logging.WriteLine($"RWS {lastError}", queueRobot.ID ?? "");
                }
            }
            finally
            {
                _addTaskGate.Release();
            }
            }
            finally
            {
                // Cleared on every exit path, so the next update can pump again.
                Volatile.Write(ref pumping, 0);
            }
        }

        // Computes the simulated robot state and publishes it as feedback
        // unless live controller updates are being followed.
public async Task<RobotState> UpdateSimulation(float normalizedState, bool toStream = true, bool includeVariables = true)
{
    // The properties are read once, so a concurrent AddTask or Dispose can't change them halfway
    // through.
    var r = Robot;
    var properties = r?.Properties;
    var solverSettings = SolverSettings;
    var feedback = Feedback;
    if (r is null || properties is null)
        return new RobotState { RobotID = "" };

    List<SimulationDataContainer> simulationData;
    List<Core.Commands.Task> tasks;
    // Both lists are read under the lock, so they come from the same AddTask.
    lock (robotLock)
    {
        simulationData = SimulationData;
        tasks = CurrentTasks;
    }

    // The casts to object make these plain reference null checks.
    if (simulationData is null || tasks is null || solverSettings is null || (object)solverSettings.Robot is null)
        return new RobotState { RobotID = r.ID ?? "" };

    var rs = ((ABB_6DOF)properties.KinematicsSolver).StateFromSimulationData(simulationData, solverSettings, tasks, normalizedState, includeVariables);
    if (rs is null)
        return new RobotState { RobotID = r.ID ?? "" };
    // Robot.State is updated even when the state is not streamed.
    r.State = rs;
    rs.RobotID = r.ID ?? "";

            bool connected = (client?.IsConnected ?? false);
            bool liveFollow = connected && LiveFollowEnabled();

            // While connected and following live, OnRobotUpdated publishes
            // the controller's feedback instead.
            if (toStream && !liveFollow && (object)feedback is not null)
                await feedback.ReturnRobotFeedback(rs);

            return rs;
}

        /// <summary>
        /// Live following needs both Run and Online to be missing or true.
        /// </summary>
        private bool LiveFollowEnabled()
        {
            var robot = Robot;
            return robot is not null
                && VariableMissingOrTrue(robot, "Run")
                && VariableMissingOrTrue(robot, "Online");
        }

        /// <summary>
        /// A missing or unreadable variable counts as true; for example, a robot without Online
        /// still follows live.
        /// </summary>
        private static bool VariableMissingOrTrue(Robot robot, string name)
        {
            if (!robot.VariableDirectory.TryGetValue(name, out var variable))
                return true;

            try { return variable.GetStateBool(); }
            catch { return true; }
        }

        // Applies the control variables to the controller: OV sets the speed
        // ratio, a rising Reset clears the queue and resets the program
        // pointer, and Run off drops the queue and stops a running program.
        private async Task ModerateFromVariables(RWSRobotState state)
        {
            var currentClient = client;
            if (currentClient is null || Robot is null)
                return;

            if (Robot.VariableDirectory.TryGetValue("OV", out var ovVariable))
            {
                // Values are clamped, so 150 sends 100 and -5 sends 0.
                int ov = Math.Clamp(ovVariable.GetStateInteger(), 0, 100);
                if (ov != ovBuffer)
                {
                    try { await currentClient.SetSpeedRatioAsync(ov); }
                    catch (Exception e) { lastError = $"Speed ratio: {e.Message}"; }
                    // The buffer is updated even after a failed send, so that value is not retried
                    // until OV changes or a reconnect resets it.
                    ovBuffer = ov;
                }
            }

            if (Robot.VariableDirectory.TryGetValue("Reset", out var resetVariable))
            {
                bool reset = resetVariable.GetStateBool();
                // Only the first update that sees Reset true acts; holding it on does nothing
                // more.
                if (reset && !resetBuffer)
                {
                    // Queued modules belong to the cleared program — drop them
                    // before the pointer reset.
                    int dropped = programQueue.Clear();
                    if (dropped > 0)
                        Logging.WriteLine($"RWS Reset: {dropped} queued module(s) dropped.", Robot.ID ?? "");

                    try
                    {
                        await currentClient.ResetProgramPointerAsync();
                        lastError = "";
                    }
                    catch (Exception e) { lastError = $"Reset PP: {e.Message}"; }
                }
                // Updated on every update, so Reset must go false before another edge can fire.
                resetBuffer = reset;
            }

            // While Run is off, the queue is dropped on every update, and a stop is sent once per
            // stretch of Running.
            if (Robot.VariableDirectory.TryGetValue("Run", out var runVariable) && !runVariable.GetStateBool())
            {
                programQueue.Forget();
                if (state.ExecutionState == ExecutionState.Running && !runStopLatch)
                {
                    runStopLatch = true;
                    try { await currentClient.StopRapidAsync(); }
                    catch (Exception e) { lastError = $"Stop: {e.Message}"; }
                }
            }
            else
            {
                runStopLatch = false;
            }
        }

        /// <summary>
        /// Event handler without a caller to await it: every exception is caught below and recorded
        /// in lastError.
        /// </summary>
        private async void OnRobotUpdated(object? sender, RWSRobotState state)
        {
            try
            {
                if (Robot is null || state.Joints is null)
                    return;

                // Updates from a client that has since been replaced are ignored.
                if (!ReferenceEquals(sender, client))
                    return;

                var target = new JointTarget
                {
                    AxisValues = [
                        (float)state.Joints.J1, (float)state.Joints.J2, (float)state.Joints.J3,
                        (float)state.Joints.J4, (float)state.Joints.J5, (float)state.Joints.J6
                    ],
                    ExternalAxisValues = new float[6],
                };

                // Mirror every external axis the controller reported; configured
                // axes are also published as variables.
                var reported = state.Joints.ExternalAxes;
                int configured = AbbExternalAxisLayout.SlotCount(Robot.Properties?.ExternalAxes);
                // At most six slots are filled, limited by the reported length; NaN entries are
                // skipped and keep 0.
                for (int i = 0; i < target.ExternalAxisValues.Length && i < reported.Length; i++)
                {
                    if (double.IsNaN(reported[i]))
                        continue;
                    target.ExternalAxisValues[i] = (float)reported[i];
                    if (i < configured)
                    {
                        // Slot index maps to a letter, so slot 0 is "eax_a" and slot 2 is "eax_c".
                        string name = $"ABB External Axis eax_{(char)('a' + i)}";
                        Robot.VariableDirectory[name] = new Variable(name, (float)reported[i]);
                    }
                }

                Robot.VariableDirectory["ABB Axis Position J1"] = new Variable("ABB Axis Position J1", (float)state.Joints.J1);
                Robot.VariableDirectory["ABB Axis Position J2"] = new Variable("ABB Axis Position J2", (float)state.Joints.J2);
                Robot.VariableDirectory["ABB Axis Position J3"] = new Variable("ABB Axis Position J3", (float)state.Joints.J3);
                Robot.VariableDirectory["ABB Axis Position J4"] = new Variable("ABB Axis Position J4", (float)state.Joints.J4);
                Robot.VariableDirectory["ABB Axis Position J5"] = new Variable("ABB Axis Position J5", (float)state.Joints.J5);
                Robot.VariableDirectory["ABB Axis Position J6"] = new Variable("ABB Axis Position J6", (float)state.Joints.J6);

                if (state.Cartesian is not null)
                {
                    Robot.VariableDirectory["ABB Cartesian Position X"] = new Variable("ABB Cartesian Position X", (float)state.Cartesian.X);
                    Robot.VariableDirectory["ABB Cartesian Position Y"] = new Variable("ABB Cartesian Position Y", (float)state.Cartesian.Y);
                    Robot.VariableDirectory["ABB Cartesian Position Z"] = new Variable("ABB Cartesian Position Z", (float)state.Cartesian.Z);
                    Robot.VariableDirectory["ABB Cartesian Position Q1"] = new Variable("ABB Cartesian Position Q1", (float)state.Cartesian.Q1);
                    Robot.VariableDirectory["ABB Cartesian Position Q2"] = new Variable("ABB Cartesian Position Q2", (float)state.Cartesian.Q2);
                    Robot.VariableDirectory["ABB Cartesian Position Q3"] = new Variable("ABB Cartesian Position Q3", (float)state.Cartesian.Q3);
                    Robot.VariableDirectory["ABB Cartesian Position Q4"] = new Variable("ABB Cartesian Position Q4", (float)state.Cartesian.Q4);
                }

                // Stored as the fallback for ControllerExecutionState.
                lastExecutionState = state.ExecutionState;
                Robot.VariableDirectory["ABB RWS State"] = new Variable("ABB RWS State", state.ExecutionState.ToString());

                // Variables are applied before the pump, so a Reset or Run off in the same update
                // clears the queue before anything is started.
                await ModerateFromVariables(state);
                await PumpQueue(state, target.AxisValues);

                // Depth and error are published after the pump, so they reflect any start made in
                // this update.
                Robot.VariableDirectory["ABB Queue Depth"] = new Variable(
                    "ABB Queue Depth",
                    programQueue.Depth(state.ExecutionState != ExecutionState.Stopped));
                Robot.VariableDirectory["ABB Last Error"] = new Variable("ABB Last Error", lastError);

                // Without live following, only variables are updated and no feedback is sent.
                if (!LiveFollowEnabled())
                {
                    return;
                }

                var toolId = "0";

                if (Robot.Properties is null)
                    return;

                // Same tool choice as in AddTask.
                if (Robot.Properties.ToolDictionary is { Count: >= 2 })
                {
                    toolId = Robot.Properties.ToolDictionary.ToArray()[1].Key;
                }

                var kinematicFeedback = new Dictionary<string, string>
                {
                    ["State"] = state.ExecutionState.ToString(),
                    ["Moving"] = state.ExecutionState == ExecutionState.Running ? "True" : "False",
                    ["Error"] = lastError
                };

                for (int i = 0; i < target.AxisValues.Length; i++)
                {
                    // Two decimals in invariant culture, so 12.3 becomes "12.30".
                    kinematicFeedback[$"Axis Position A{i + 1}"] = target.AxisValues[i].ToString("0.00", CultureInfo.InvariantCulture);
                }

                RobotState robotState;

                lock (robotLock)
                {
                    var solver = SolverSettings;
                    // Before the first AddTask there are no solver settings, so no live state is
                    // solved.
                    if (solver?.Robot is null)
                        return;

                    robotState = ((ABB_6DOF)Robot.Properties.KinematicsSolver).StateFromJointPosition(
                        target, toolId, Robot.Properties.InitialBase, solver);

                    robotState.LogFeedback = false;
                    robotState.Data = kinematicFeedback;
                    robotState.RobotID = Robot.ID ?? "";
                    Robot.State = robotState;
                }

                // Publish the live controller state as feedback.
                if ((object)Feedback is not null)
                    await Feedback.ReturnRobotFeedback(robotState);
            }
            catch (Exception e)
            {
                lastError = $"RWS update: {e.Message}";
                Logging.WriteLine($"Error in OnRobotUpdated: {e.Message}");
            }
        }

        /// <summary>
        /// Connection key of the current client; it is set only after a successful connect and
        /// cleared whenever the client is dropped.
        /// </summary>
        private string? connectedEndpoint;

        public void Dispose()
        {
            // The queue is dropped first; the client is detached and nulled before disposal, so no
            // update is handled afterwards.
            programQueue.Forget();
            if (client is not null)
            {
                var stale = client;
                stale.RobotUpdated -= OnRobotUpdated;
                client = null;
                connectedEndpoint = null;
                // Disposal runs in the background without being awaited, and its errors are
                // ignored.
                _ = Task.Run(async () =>
                {
                    try { await stale.DisposeAsync(); } catch { }
                });
            }
            // Settings is null after this, so a later AddTask on this instance fails at
            // LoadFromUISettings.
            Robot = null;
            CurrentTasks = null;
            SimulationData = null;
            SimulationResult = null;
            Settings = null;
            Feedback = null;
        }
    }
}
