using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Library.Solvers.Generic;
using ZENTANOR.Library.Solvers.LANDALIA;
using MDebug = ZENTANOR.Core.Data;
using MEnums = ZENTANOR.Core.Primitives.Enums;
using MInterfaces = ZENTANOR.Core.Interfaces;
using MSettings = ZENTANOR.Core.Settings;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Library.Drivers.LANDALIA;

/// <summary>
/// LANDALIA iiwa driver: postprocessing, simulation, and the output backends - a Sunrise
/// program file (generated XML), or the live Sunrise link (program, follow-target or queue streaming).
/// </summary>
public class LANDALIA_Sunrise_Driver : MInterfaces.IRobotDriver
{
    /// <summary>Robot state of the driver: idle, running a program or following your targets.</summary>
    public const string StateVariable = "Sunrise State";
    public const string StateRunningProgram = "Running program";
    public const string StateFollowingTarget = "Following target";
    /// <summary>Online: Queue streaming - programs waiting on the controller.</summary>
    public const string StateQueued = "Queued";
    /// <summary>Link state: awaiting Run on, disconnected, ...</summary>
    public const string LinkVariable = "Sunrise Link";

    private SunriseTcpLink? _link;
    private readonly object _linkLock = new();
    private string _settingsLine = "";
    private string _settingsLineSent = "";
    private string _toolLine = "";
    private string _sentMode = "";
    private string _currentToolId = "0";
    private bool _stopSent;
    private bool _resetBuffer;
    private readonly SunriseProgramQueue programQueue = new();
    private System.DateTime _nextLiveStateUtc = System.DateTime.MinValue;
    private bool? clientSuppliedBase;

    /// <summary>Minimum interval between live state updates from the link's feedback.</summary>
    public static readonly System.TimeSpan LiveStateInterval = System.TimeSpan.FromMilliseconds(40);

    public string Name => "LANDALIA_SUNRISE";
    public AxisOffset AxisOffset { get; } = new(new float[7], new float[] { 1f, 1f, 1f, 1f, 1f, 1f, 1f });
    public readonly object robotLock = new();
    public ZENTANOR.Core.Classes.Robot? Robot { get; set; }
    public List<Task>? CurrentTasks { get; set; }
    public List<SimulationDataContainer>? SimulationData { get; set; }
    public SimulationResult? SimulationResult { get; set; }
    public MInterfaces.IRobotDriverSettings? Settings { get; set; }
    public MInterfaces.IDriverFeedback? Feedback { get; set; }
    public bool RequiresLicense => true;
    /// <summary>The output the settings selected: "Program File", "Online: Run Program", "Online: Follow Target" or "Online: Queue".</summary>
    public string ExecutionMode { get; private set; } = "Program File";

    /// <summary>Kinematics settings of the most recently simulated task.</summary>
    public LANDALIA_7DOF_Settings? SolverSettings { get; set; }
    /// <summary>Live link to the controller; null while in Program File mode.</summary>
    public SunriseTcpLink? Link => _link;
    /// <summary>The programs waiting in flight on or queued on the controller; empty unless the link is streaming.</summary>
    public SunriseProgramQueue ProgramQueue => programQueue;

    public LANDALIA_Sunrise_Driver()
    {
        Settings = new LANDALIA_Sunrise_Settings();
    }

    /// <summary>
    /// Accepts a seven-axis robot with the LANDALIA_7DOF solver (the LBR iiwa); industrial
    /// robots go through the LANDALIA KSS core.
    /// </summary>
    public static bool IsSupportedRobot(MInterfaces.IRobotProperties? properties)
        => properties is { AxisCenter.Length: 7, KinematicsSolver: LANDALIA_7DOF };

    /// <summary>
    /// Whether the driver's settings select one of the online outputs rather than the program file.
    /// </summary>
    public static bool IsOnlineTarget(MInterfaces.IRobotDriver? driver)
        => (driver as LANDALIA_Sunrise_Driver)?.Settings?.Settings?.Find(item => item.Field == "ExecutionMode") is MSettings.Option option
           && LANDALIA_Sunrise_Settings.ModeOf(option.Value, null) != "Program File";

    public async Task<SimulationResult> AddTask(Task task)
    {
        CurrentTasks ??= new List<Task>();
        // With no task passed, the last received task is replayed.
        bool replayed = false;
        if (task is null || task.Commands.Count == 0)
        {
            if (CurrentTasks.Count > 0)
            {
                Task replay = CurrentTasks[^1];
                task = replay;
                // With Run set, a replayed simulation task goes to the controller as an online task.
                if (RunAllows(out bool runOn) && runOn && replay.TaskType == MEnums.TaskType.SimulateTask)
                    task = new Task(replay.Commands, replay.Name) { TaskType = MEnums.TaskType.SimulateAndExecuteTask, Data = replay.Data };
                replayed = true;
            }
            else
            {
                // Raised only when a task is empty and there is nothing earlier to replay.
                throw new System.Exception("No task to add");
            }
        }

        if (Robot is null)
        {
            MDebug.Logging.WriteLine("Null reference found. Make sure that you are awaiting all async calls.", "");
            // Callers get null here instead of a result; the log line is the only report.
            return null!;
        }
        MInterfaces.IRobotProperties properties = Robot.Properties;
        if (!IsSupportedRobot(properties))
        {
            string warning = $"The LANDALIA Sunrise driver drives the seven-axis LBR iiwa (LANDALIA_7DOF kinematics); {properties.Name} has {properties.AxisCenter?.Length ?? 0} axes with the {properties.KinematicsSolver?.Name ?? "no"} solver. Use the LANDALIA KSS core for KR robots.";
            MDebug.Logging.WriteLine(warning, Robot.ID ?? "");
            return new SimulationResult { IsValid = false, Data = new MetaData("Error", warning) };
        }

        string? unsupported = SunriseXml.FirstUnsupportedCommand(task);
        if (unsupported is not null)
        {
            string warning = $"The LANDALIA Sunrise driver cannot execute {unsupported}: the Sunrise library runs the commands of a task in sequence and has no conditions, loops, input waits or custom code. Remove it from the task.";
            MDebug.Logging.WriteLine(warning, Robot.ID ?? "");
            return new SimulationResult { IsValid = false, Data = new MetaData("Error", warning) };
        }

        Solver solver = (Solver)properties.KinematicsSolver!;
        Settings!.LoadFromUISettings();
        var settings = (LANDALIA_Sunrise_Settings)Settings;
        string mode = LANDALIA_Sunrise_Settings.ModeOf(settings.ExecutionMode, settings.StreamingMode);
        // A replayed task is not appended to a queue that still holds programs.
        string? queueNotSent = null;
        float[]? queueTail = null;
        // The Run check here fills runAllowed, which the replay branch reads below; with Run off
        // the queue checks are skipped entirely.
        if (mode == "Online: Queue" && LivePose.Executes(task) && RunAllows(out bool runAllowed))
        {
            bool controllerOwns = ControllerRunsProgram();
            // Depth counts the program the controller runs now only when its feedback says
            // PROGRAM, so a program that has just finished no longer takes a slot.
            int depth = programQueue.Depth(controllerOwns);
            int maxDepth = StreamingModes.MaxDepth(settings.MaxQueueDepth);
            if (!replayed)
            {
                // A task the user sends: refuse before the simulation, the postprocessing and the program generation run, so the robot keeps its current motion and nothing changes.
                if (depth >= maxDepth)
                {
                    // Describes what fills the queue: the named program in flight, else the count
                    // of pending programs, else a program that the controller reports.
                    string what = programQueue.InFlight?.Name is { } head
                        ? $"it runs {(head.Length > 0 ? $"'{head}'" : "a queued program")}"
                        : programQueue.Pending > 0
                            ? $"{programQueue.Pending} {(programQueue.Pending == 1 ? "program is" : "programs are")} queued"
                            : "the controller runs a program";
                    string warning = StreamingModes.Rejected(Name, depth, maxDepth, what);
                    MDebug.Logging.WriteLine(warning, Robot.ID ?? "");
                    SetVariable(LinkVariable, warning);
                    return new SimulationResult { IsValid = false, Data = new MetaData("Error", warning) };
                }
                // The controller runs a program but the driver's queue is idle, so that program
                // was started outside the driver.
                if (controllerOwns && programQueue.Idle)
                {
                    // A program started outside the driver owns the controller: refuse other programs.
                    string warning = StreamingModes.RejectedOutsideQueue(Name);
                    MDebug.Logging.WriteLine(warning, Robot.ID ?? "");
                    SetVariable(LinkVariable, warning);
                    return new SimulationResult { IsValid = false, Data = new MetaData("Error", warning) };
                }
            }
            else if (runAllowed && depth > 0)
            {
                queueNotSent = StreamingModes.ReplayNotAppended(Name, depth);
            }
            // The tail is the end posture of the last program in the queue. The new program is
            // simulated from it, because that program will start where the last one ends, not
            // where the robot is now.
            if (queueNotSent is null && !programQueue.Idle)
                queueTail = programQueue.Tail;
        }

        SolverSettings = new LANDALIA_7DOF_Settings();
        SolverSettings.StatusTurn = settings.StatusTurn;
        SolverSettings.CollisionChecking = settings.CollisionChecking;
        SolverSettings.SavePath = settings.SaveFolder;
        SolverSettings.BlendRule = new LANDALIA_Sunrise_BlendRule(properties.ToolDictionary, settings.CPBlending, settings.PTPBlending);
        SolverSettings.Robot = Robot;

        var base_ = new Base();
        Base? initialBase = properties.InitialBase;
        // Whether the client supplies the base is decided once, from the first initial base with an ID.
        bool clientBase = clientSuppliedBase ?? (clientSuppliedBase = initialBase is { BaseId.Length: > 0 }).Value;
        // A replayed task always takes the base from the settings grid, even once the client
        // supplied one, so the replay is written in the datum the grid shows.
        if (replayed || initialBase is null || !clientBase)
        {
            base_.BaseFrame = new CartesianPosition(settings.BaseX, settings.BaseY, settings.BaseZ, settings.BaseA, settings.BaseB, settings.BaseC);
            base_.BaseId = initialBase?.BaseId ?? "";
        }
        else
        {
            // The client's base is the datum the program is written in: mirror it in the settings grid.
            base_ = initialBase;
            Euler basePose = base_.BaseFrame.GetEuler();
            settings.BaseX = basePose.X;
            settings.BaseY = basePose.Y;
            settings.BaseZ = basePose.Z;
            settings.BaseA = basePose.A;
            settings.BaseB = basePose.B;
            settings.BaseC = basePose.C;
            // Pushes the copied base values back to the UI, so the next LoadFromUISettings reads
            // the client's base rather than stale grid values.
            Settings.UpdateUISettings();
        }

        var startPosition = new JointTarget
        {
            AxisValues = new float[] { settings.AxisStartA1, settings.AxisStartA2, settings.AxisStartA3 , settings.AxisStartA4, settings.AxisStartA5, settings.AxisStartA6, settings.AxisStartA7 },
            Speed = new float[] { settings.PTPSpeed },
            ExternalAxisValues = new[] { float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN },
        };

        string startToolId = "0";
        // The start tool is the second entry of the tool dictionary, and "0" when there are fewer
        // than two. This relies on the order in which the dictionary enumerates.
        if (properties.ToolDictionary.Count >= 2)
            startToolId = properties.ToolDictionary.ToArray()[1].Key;
        _currentToolId = startToolId;
        // While the link streams, the controller's live pose is the start position.
        SunriseFeedback? livePose = _link is { IsStreaming: true } live ? live.LastFeedback : null;
        // A feedback pose with a different axis count than the robot is ignored, and the start
        // position from the settings is used instead.
        bool livePoseValid = livePose is not null && livePose.AxisValues.Length == properties.AxisCenter.Length;
        // In queue streaming with a program queued or in flight, the new program joins in the controller's tail posture.
        if (queueTail is not null && queueTail.Length == properties.AxisCenter.Length)
        {
            startPosition.AxisValues = (float[])queueTail.Clone();
            // A queue tail counts as a live pose: posture is derived from it and postprocessing
            // gets "None" in place of the configured posture.
            livePoseValid = true;
        }
        else if (livePoseValid)
            startPosition.AxisValues = (float[])livePose!.AxisValues.Clone();
        // Null unless a live or tail pose was used; the queued program then has no start joints,
        // and its End falls back to this null when nothing was simulated.
        float[]? programStart = livePoseValid ? (float[])startPosition.AxisValues.Clone() : null;
        // The initial base is set under robotLock because OnLinkFeedback reads it under the same
        // lock on the link's thread.
        lock (robotLock)
        {
            SolverSettings.Robot!.Properties.InitialBase = base_;
        }
        // With a live start pose or the None posture, the posture is derived from the start position.
        if (livePoseValid || string.Equals(settings.StatusTurn, "None", System.StringComparison.OrdinalIgnoreCase))
            SolverSettings.StatusTurn = Methods.DerivePostureFromStartPosition(Robot, properties, startPosition, startToolId);

        TaskFeedback posProcResult = Methods.PostProcessTask(
            ref task,
            properties,
            settings.CPSpeed,
            settings.PTPSpeed,
            AxisOffset,
            startPosition,
            startToolId,
            livePoseValid ? "None" : settings.StatusTurn,
            null,
            livePoseValid);
        if (posProcResult.Status != Status.Success)
        {
            MDebug.Logging.WriteLine($"Post processing error: {posProcResult.Message}", "");
            return new SimulationResult { IsValid = false, Data = new MetaData("Error", $"Postprocessing: {posProcResult.Message}") };
        }

        List<SimulationDataContainer>? simDatas = null;
        SimulationResult? simResult = null;
        bool simulate = task.TaskType is MEnums.TaskType.SimulateTask or MEnums.TaskType.SimulateAndExecuteTask or MEnums.TaskType.ExecuteOnSimulationSuccessTask;
        try
        {
            if (simulate)
            {
                simDatas = await solver.SimulateTask(task, SolverSettings);
                simResult = SimulationDataContainer.ToSimulationResult(simDatas, AxisOffset);
            }
            else
            {
                simResult = new SimulationResult();
            }

            lock (robotLock)
            {
                CurrentTasks = new List<Task> { task };
                if (simDatas is not null)
                    SimulationData = simDatas;
            }

            // A queued file task is simulated anyway, so its end joints are known for the next program.
            List<SimulationDataContainer>? terminalSimDatas = simDatas;
            // A File task normally skips simulation. In queue mode it is simulated anyway, only to
            // learn its end joints; these results are not stored as SimulationData.
            if (terminalSimDatas is null && mode == "Online: Queue" && task.TaskType == MEnums.TaskType.ExecuteTask)
                terminalSimDatas = await solver.SimulateTask(task, SolverSettings);
            // A Mixed task gets a program only when its simulation is valid; File and Online tasks
            // get one regardless.
            bool hasProgram = task.TaskType is MEnums.TaskType.ExecuteTask or MEnums.TaskType.SimulateAndExecuteTask || task.TaskType == MEnums.TaskType.ExecuteOnSimulationSuccessTask && simResult.IsValid;
            Tool protoTool = properties.ToolDictionary.TryGetValue(startToolId, out Tool? tool) && tool is not null ? tool : new Tool();
            string xml = "";
            if (hasProgram)
            {
                // The link always sends the XML program; the program file may hold the workbench frames instead.
                simResult.Code = GenerateProgram(task, settings, base_, protoTool);
                xml = string.Equals(settings.OutputFormat, "Sunrise Workbench Frames", System.StringComparison.OrdinalIgnoreCase)
                    ? GenerateXml(task, settings, base_, protoTool)
                    : simResult.Code;
            }
            simResult.Files = BuildProgramFiles(simResult.Code, settings);
            SimulationResult = simResult;

            ExecutionMode = mode;
            // Per-mode feed state: a Sunrise program, the follow-target protocol and the
            // queue never share a sent-state belief, whatever the link's endpoint.
            if (ExecutionMode != _sentMode)
            {
                _settingsLineSent = "";
                _toolLine = "";
                _sentMode = ExecutionMode;
            }
            _settingsLine = SunriseLinkProtocol.SettingsLine(settings, base_, protoTool);
            // The settings line is rebuilt before UpdateLink, because OnLinkConnection may send it
            // as soon as a new link connects.
            bool linkJustStarted = UpdateLink(settings);
            if (_link is not null)
            {
                var queued = new SunriseProgramQueue.Program
                {
                    Xml = xml,
                    Name = task.Name ?? "",
                    Start = programStart,
                    End = StreamingModes.LastSimulatedJoints(terminalSimDatas) ?? programStart,
                };
                await SendToRobot(task, base_, xml, hasProgram, replayed, linkJustStarted, queued, queueNotSent);
            }
        }
        catch (System.Exception ex)
        {
            MDebug.Logging.WriteLine($"Error: {ex.Message}", Robot?.ID ?? "");
            // An exception thrown before simulation finishes still yields an invalid result
            // carrying the message, instead of propagating to the caller.
            simResult ??= new SimulationResult();
            simResult.IsValid = false;
            if (simResult.Data is not null)
                simResult.Data.Data["Error"] = ex.Message;
            else
                simResult.Data = new MetaData("Error", ex.Message);
            SimulationResult = simResult;
        }
        // Returns the property and not the local, so the error text SendToRobot added for a queued
        // replay is part of the returned result.
        return SimulationResult;
    }

    /// <summary>The program text: the workbench frames or the XML program, per the output format.</summary>
    protected virtual string GenerateProgram(Task task, LANDALIA_Sunrise_Settings settings, Base programBase, Tool initialTool)
        => string.Equals(settings.OutputFormat, "Sunrise Workbench Frames", System.StringComparison.OrdinalIgnoreCase)
            ? GenerateWorkbenchFrames(task, programBase)
            : GenerateXml(task, settings, programBase, initialTool);

    protected virtual List<ProgramFile> BuildProgramFiles(string code, LANDALIA_Sunrise_Settings settings)
    {
        var files = new List<ProgramFile>();
        if (string.IsNullOrEmpty(code))
            return files;
        files.Add(new ProgramFile(ProgramFile.SanitiseName(settings.ProgramName, "zentanor_project") + ".xml", code));
        return files;
    }

    /// <summary>
    /// The XML program of a task, generated offline (no controller connection needed).
    /// </summary>
    public virtual string GenerateXml(Task task, LANDALIA_Sunrise_Settings settings, Base programBase, Tool initialTool)
    {
        var codegen = new SunriseXmlCodeGeneration(programBase) { Tools = Robot?.Properties?.ToolDictionary! };
        List<string> commands = codegen.taskToString(task);
        var commandsElement = XElement.Parse("<Commands>" + string.Concat(commands) + "</Commands>");

        var program = new XElement("ZENTANORProgram",
            new XAttribute("version", 3),
            new XAttribute("generator", SunriseXml.GeneratorName),
            new XAttribute("robot", Robot?.Properties?.Name ?? ""),
            new XElement("Settings",
                SunriseXml.PoseElement("Base", programBase.BaseFrame.GetEuler()),
                SunriseXml.PoseElement("InitialTool", initialTool.TCP.GetEuler()),
                new XElement("Blending",
                    new XAttribute("cartesian", SunriseXml.Exact(settings.CPBlending)),
                    new XAttribute("ptp", SunriseXml.Exact(settings.PTPBlending))),
                new XElement("Acceleration",
                    new XAttribute("cartesian", SunriseXml.Exact(settings.CPAcceleration) * 1000),
                    new XAttribute("ptp", SunriseXml.Exact(settings.PTPAcceleration))),
                new XElement("Speed",
                    new XAttribute("cartesian", SunriseXml.Exact(settings.CPSpeed) * 1000),
                    new XAttribute("ptp", SunriseXml.Exact(settings.PTPSpeed)))),
            commandsElement);

        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + System.Environment.NewLine + program.ToString();
    }

    /// <summary>
    /// The workbench frames of a task.
    /// </summary>
    public virtual string GenerateWorkbenchFrames(Task task, Base programBase)
    {
        var frames = new SunriseWorkbenchFrames(programBase);
        frames.Collect(task);
        var world = new XElement("RoboticsAPIData",
            new XElement("version", "3"),
            new XElement("world", frames.Frames));
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + System.Environment.NewLine + world.ToString();
    }

    /// <summary>
    /// Whether the streaming controller reports that it runs a program.
    /// </summary>
    private bool ControllerRunsProgram()
        => _link is { IsStreaming: true } link && link.LastFeedback?.Mode == "PROGRAM";

    /// <summary>
    /// Opens, reconfigures or closes the controller link for the selected output.
    /// Returns true when a connection was started, so the first transmission can wait for it.
    /// </summary>
    private bool UpdateLink(LANDALIA_Sunrise_Settings settings)
    {
        lock (_linkLock)
        {
            if (ExecutionMode == "Program File")
            {
                if (_link is not null)
                    CloseLink();
                SetVariable(StateVariable, "Program file");
                SetVariable(LinkVariable, "Program file");
                return false;
            }
            // The port setting is a float and is rounded to the nearest whole port.
            int port = (int)System.Math.Round(settings.RobotPort);
            string endpoint = SunriseTcpLink.EndpointKey(settings.RobotIP, port);
            // Changing IP or port replaces the link; an unchanged endpoint keeps the open link and
            // reports no new start.
            if (_link is not null && _link.Endpoint != endpoint)
                CloseLink();
            if (_link is not null)
                return false;
            var link = new SunriseTcpLink();
            Subscribe(link);
            try
            {
                link.Start(settings.RobotIP, port);
                _link = link;
                // A new link has sent nothing yet, so settings, tool and stop must all go out
                // again.
                _settingsLineSent = "";
                _toolLine = "";
                _stopSent = false;
                SetVariable(StateVariable, $"Connecting to {endpoint}");
                SetVariable(LinkVariable, $"Connecting to {endpoint}");
                return true;
            }
            catch (System.Exception ex)
            {
                // A link that fails to start is unhooked and disposed, so no handler stays
                // attached to a dead object.
                Unsubscribe(link);
                link.Dispose();
                MDebug.Logging.WriteLine($"Sunrise link could not start: {ex.Message}", Robot?.ID ?? "");
                SetVariable(StateVariable, $"Error: {ex.Message}");
                return false;
            }
        }
    }

    private void CloseLink()
    {
        lock (_linkLock)
        {
            SunriseTcpLink? link = _link;
            _link = null;
            if (link is null)
                return;
            // The controller's queue is the driver's; reconfiguring away from streaming clears it, so the driver's list must follow.
            programQueue.Forget();
            Unsubscribe(link);
            link.Stop();
            link.Dispose();
        }
    }

    private void Subscribe(SunriseTcpLink link)
    {
        link.FeedbackReceived += OnLinkFeedback;
        link.LogReceived += OnLinkLog;
        link.WelcomeReceived += OnLinkWelcome;
        link.ProgramEventReceived += OnLinkProgramEvent;
        link.ConnectionChanged += OnLinkConnection;
    }

    private void Unsubscribe(SunriseTcpLink link)
    {
        link.FeedbackReceived -= OnLinkFeedback;
        link.LogReceived -= OnLinkLog;
        link.WelcomeReceived -= OnLinkWelcome;
        link.ProgramEventReceived -= OnLinkProgramEvent;
        link.ConnectionChanged -= OnLinkConnection;
    }

    /// <summary>
    /// Transmits a task to the controller: the program for Online: Run Program, a queued
    /// program for Online: Queue, or the last joint target with its settings and tool for
    /// Online: Follow Target. With Run off a stop is sent instead; a replayed task is
    /// re-sent only when Run is set.
    /// </summary>
    private async System.Threading.Tasks.Task SendToRobot(Task task, Base programBase, string xml, bool generate, bool replayed, bool linkJustStarted,
        SunriseProgramQueue.Program queued, string? queueNotSent)
    {
        SunriseTcpLink? link = _link;
        if (link is null)
            return;
        // Right after opening the link, a first transmission waits for the initial connect attempt.
        if (linkJustStarted && !link.IsConnected)
            await link.WaitForConnection(3200);
        if (!RunAllows(out bool explicitRun))
        {
            // With Run off, queued programs are dropped on every call, even when the stop was
            // already sent.
            programQueue.Forget();
            if (!_stopSent)
            {
                if (!link.Send("STOP"))
                {
                    // The next transmission retries the stop.
                    SetVariable(LinkVariable, $"Stop pending - not connected to {link.Endpoint}");
                    return;
                }
                // The stop is sent once per Run-off period; _stopSent is cleared as soon as Run
                // allows sending again.
                _stopSent = true;
            }
            SetVariable(LinkVariable, "Stopped (Run off)");
            return;
        }
        _stopSent = false;
        if (!generate)
            return;
        // With no Run variable, sending is allowed but explicitRun is false, so a replay is never
        // re-sent unless Run is actually set.
        if (replayed && !explicitRun)
        {
            SetVariable(LinkVariable, link.IsConnected
                ? $"Connected to {link.Endpoint} (task not re-sent without Run)"
                : $"Connecting to {link.Endpoint}");
            return;
        }
        if (!link.IsConnected)
        {
            NotSent(link, "the task");
            return;
        }

        if (ExecutionMode == "Online: Queue")
        {
            if (queueNotSent is not null)
            {
                // The replayed task was not appended to the queue: report why.
                SetVariable(LinkVariable, queueNotSent);
                if (SimulationResult?.Data is not null)
                    SimulationResult.Data.Data["Error"] = queueNotSent;
                MDebug.Logging.WriteLine(queueNotSent, Robot?.ID ?? "");
                return;
            }
            if (string.IsNullOrEmpty(xml))
            {
                SetVariable(LinkVariable, $"Connected to {link.Endpoint} (no program to send)");
                return;
            }
            // The queue sends the program once the controller is ready for it.
            programQueue.Submit(queued);
            int depth = programQueue.Depth(ControllerRunsProgram());
            SetVariable(LinkVariable, $"Program queued ({depth} {(depth == 1 ? "task" : "tasks")})");
            return;
        }
        // The other outputs drop any queued programs.
        int dropped = programQueue.Forget();
        if (dropped > 0)
            MDebug.Logging.WriteLine($"Sunrise queue: {dropped} queued program(s) dropped by a task in another streaming mode.", Robot?.ID ?? "");

        if (ExecutionMode == "Online: Run Program")
        {
            if (string.IsNullOrEmpty(xml))
            {
                SetVariable(LinkVariable, $"Connected to {link.Endpoint} (no program to send)");
                return;
            }
            // A program resets the controller's settings and tool; the next follow-target send repeats them.
            if (!link.SendProgram(xml))
            {
                NotSent(link, "the program");
                return;
            }
            // The controller has reset settings and tool for the program, so follow-target must
            // send them again.
            _settingsLineSent = "";
            _toolLine = "";
            SetVariable(LinkVariable, $"Program sent ({System.Text.Encoding.UTF8.GetByteCount(xml)} bytes)");
            SetVariable("Sunrise Program", "Sent, waiting for the controller");
        }
        else
        {
            if (!TryBuildServoTarget(task, programBase, out string servoLine, out string toolId, out string problem))
            {
                SetVariable(LinkVariable, "Follow target: nothing sent");
                SetVariable("Sunrise Message", problem);
                MDebug.Logging.WriteLine($"Sunrise follow target: {problem}", Robot?.ID ?? "");
                return;
            }
            if (_settingsLine != _settingsLineSent)
            {
                // The servo settings must stand before the target moves the robot.
                if (!link.Send(_settingsLine))
                {
                    NotSent(link, "the target");
                    return;
                }
                _settingsLineSent = _settingsLine;
            }
            var exchange = Robot?.Properties?.ToolDictionary is not null
                && Robot.Properties.ToolDictionary.TryGetValue(toolId, out Tool? tool) && tool is not null
                ? tool.TCP.GetEuler() : default;
            string toolLine = SunriseLinkProtocol.ToolLine(exchange);
            if (toolLine != _toolLine)
            {
                // The tool frame must stand before the target is sent.
                if (!link.Send(toolLine))
                {
                    NotSent(link, "the target");
                    return;
                }
                _toolLine = toolLine;
            }
            if (!link.SendServoTarget(servoLine))
            {
                NotSent(link, "the target");
                return;
            }
            SetVariable(LinkVariable, "Target sent");
        }
    }

    private void NotSent(SunriseTcpLink link, string what)
    {
        SetVariable(LinkVariable, $"Not connected to {link.Endpoint} - {what} not sent");
        MDebug.Logging.WriteLine($"Sunrise link: not connected to {link.Endpoint}, {what} was not sent", Robot?.ID ?? "");
    }

    /// <summary>
    /// The joint target of the task's last point-to-point motion, with its simulated joint values and its tool.
    /// </summary>
    public static bool TryBuildServoTarget(Task task, Base programBase, out string servoLine, out string toolId, out string problem)
    {
        servoLine = "";
        toolId = "0";
        problem = "";
        IMotion? target = null;
        PTPMotionGroup? owner = null;
        int ownerIndex = -1;
        bool cartesianOnly = false;
        foreach (ICommand command in task.Commands)
        {
            // Cartesian targets have no unique joint solution: the last point-to-point target in the task is followed, and a cartesian task end is named separately.
            if (command is CPMotionGroup { CPMotions.Length: > 0 } or SplineMotionGroup)
            {
                cartesianOnly = true;
                target = null;
                owner = null;
                ownerIndex = -1;
            }
            else if (command is PTPMotionGroup group && group.PTPMotions is not null)
            {
                for (int index = 0; index < group.PTPMotions.Length; ++index)
                {
                    // In each group the last PTP or Axis entry wins; other motion types in a PTP
                    // group are skipped.
                    if (group.PTPMotions[index] is PTP or Axis)
                    {
                        cartesianOnly = false;
                        target = group.PTPMotions[index];
                        owner = group;
                        ownerIndex = index;
                    }
                }
            }
        }
        if (target is null || owner is null)
        {
            problem = cartesianOnly
                ? "Servoing follows PTP and axis targets: end the task with a PTP or an axis motion instead of a LIN, circular or spline target - the robot follows in joint space."
                : "Servoing: the task contains no PTP or axis target.";
            return false;
        }
        // The simulation data is indexed by motion index; a missing entry counts as not simulated.
        SimulationData? data = owner.SimulationData is { } ownerData && ownerIndex < ownerData.Length ? ownerData[ownerIndex] : null;
        float[]? axes = data?.JointData?.AxisValues;
        // Only a seven-joint solution with no out-of-reach flag is sent; otherwise the controller
        // keeps its previous target.
        if (data is null || axes is null || axes.Length != 7 || data.IsOutOfReach is not null && data.IsOutOfReach.Any(outOfReach => outOfReach))
        {
            problem = axes is null
                ? "Servoing: the task was not simulated, so the target has no joint solution."
                : "Servoing: the target is out of reach - the previous target is kept.";
            return false;
        }
        servoLine = target is PTP ptp
            ? SunriseLinkProtocol.ServoLine(ptp, owner, ownerIndex, programBase, axes)
            : SunriseLinkProtocol.ServoLine((Axis)target, owner, ownerIndex, programBase, axes);
        toolId = owner.ToolID ?? "0";
        return true;
    }

    /// <summary>
    /// Mirrors the driver running state into the robot's variable directory.
    /// </summary>
    private void SetVariable(string name, string value)
    {
        ZENTANOR.Core.Classes.Robot? robot = Robot;
        if (robot is not null)
            robot.VariableDirectory[name] = new(name, value);
    }

    private void SetVariable(string name, float value)
    {
        ZENTANOR.Core.Classes.Robot? robot = Robot;
        if (robot is not null)
            robot.VariableDirectory[name] = new(name, value);
    }

    private void OnLinkConnection(bool connected)
    {
        SunriseTcpLink? link = _link;
        string endpoint = link?.Endpoint ?? "";
        if (connected)
        {
            // A fresh connection resets the sent-state belief: settings, tool and stop are sent again.
            _toolLine = "";
            _settingsLineSent = "";
            _stopSent = false;
            SetVariable(StateVariable, $"Connected to {endpoint}");
            MDebug.Logging.WriteLine($"Sunrise link connected to {endpoint}", Robot?.ID ?? "");
            if (link is null)
                return;
            if (!RunAllows(out _))
            {
                programQueue.Forget();
                if (link.Send("STOP"))
                {
                    _stopSent = true;
                    SetVariable(LinkVariable, "Stopped (Run off)");
                }
                return;
            }
            SetVariable(LinkVariable, $"Connected to {endpoint}");
            // Follow Target sends its settings at once on connect; the tool and target wait for
            // the next task.
            if (ExecutionMode == "Online: Follow Target" && _settingsLine.Length > 0
                && link.Send(_settingsLine))
            {
                _settingsLineSent = _settingsLine;
            }
        }
        else
        {
            // A link break takes the controller's queue with it; the program list drops in step.
            int queued = programQueue.Forget();
            if (queued > 0)
            {
                string lost = $"Queue stopped: the link to {endpoint} was lost; {queued} {(queued == 1 ? "task" : "tasks")} dropped (LANDALIA_SUNRISE).";
                SetVariable("Sunrise Message", lost);
                MDebug.Logging.WriteLine($"Sunrise {lost}", Robot?.ID ?? "");
            }
            SetVariable(StateVariable, $"Disconnected - reconnecting to {endpoint}");
            SetVariable(LinkVariable, RunAllows(out _) ? "Disconnected" : "Stop pending - disconnected");
            MDebug.Logging.WriteLine($"Sunrise link disconnected from {endpoint}", Robot?.ID ?? "");
        }
    }

    private void OnLinkWelcome(SunriseWelcome welcome)
    {
        SetVariable("Sunrise Controller", welcome.ToString());
        // Version 2 is the only link protocol this driver accepts without a warning.
        if (welcome.ProtocolVersion != 2)
        {
            string warning = $"The controller's ZENTANOR Sunrise library speaks link protocol {welcome.ProtocolVersion}, this ZENTANOR speaks 2 - update the older side (Settings page, Controller Software).";
            SetVariable("Sunrise Message", warning);
            MDebug.Logging.WriteLine(warning, Robot?.ID ?? "");
        }
    }

    private void OnLinkProgramEvent(SunriseProgramEvent programEvent)
    {
        SetVariable("Sunrise Program", programEvent.ToString());
        MDebug.Logging.WriteLine($"Sunrise program {programEvent}", Robot?.ID ?? "");
        // The queue interprets the program event; any returned text is an error that has stopped
        // it.
        string? error = programQueue.ProgramEvent(programEvent.Event, programEvent.Detail);
        if (error is not null)
        {
            // A failing program stops the queue.
            SetVariable(LinkVariable, "Queue stopped");
            SetVariable("Sunrise Message", error);
            MDebug.Logging.WriteLine($"Sunrise {error}", Robot?.ID ?? "");
        }
    }

    private void OnLinkLog(SunriseLogMessage message)
    {
        SetVariable("Sunrise Message", message.ToString());
        MDebug.Logging.WriteLine($"Sunrise controller: {message}", Robot?.ID ?? "");
    }

    /// <summary>
    /// Whether a feedback push that just arrived may write the live session state: at most once per interval.
    /// </summary>
    public static bool LiveStateDue(ref System.DateTime next, System.DateTime now)
    {
        // A push that arrives before the slot writes nothing; the caller leaves the pose untouched
        // and returns.
        if (now < next)
            return false;
        // Paces a steady feed to one write per interval without drifting: if the call is less than
        // an interval late, the next slot is the old slot plus 40 ms, otherwise it restarts from
        // now. With next at 1000 ms, a push at 1010 ms sets next to 1040 ms, while a push at 1100
        // ms sets it to 1140 ms.
        next = now - next < LiveStateInterval ? next + LiveStateInterval : now + LiveStateInterval;
        return true;
    }

    public static string StateText(string mode) => mode switch
    {
        "PROGRAM" => StateRunningProgram,
        "SERVO" => StateFollowingTarget,
        "IDLE" => "Idle",
        _ => mode,
    };

    /// <summary>
    /// Mirrors controller feedback (joint angles, the TCP and the forces) into the robot's variables and state,
    /// and pumps the program queue.
    /// </summary>
    private void OnLinkFeedback(SunriseFeedback feedback)
    {
        try
        {
            ZENTANOR.Core.Classes.Robot? robot = Robot;
            MInterfaces.IRobotProperties? properties = robot?.Properties;
            LANDALIA_7DOF_Settings? solverSettings = SolverSettings;
            if (robot is null || properties is null || solverSettings is null || solverSettings.Robot is null)
                return;
            SunriseTcpLink? link = _link;
            // Reset is checked on every feedback push, so a rising edge drops the queue at the
            // next push after it.
            ReadReset(robot);
            if (link is not null)
            {
                if (!RunAllows(out _))
                {
                    programQueue.Forget();
                    // This retries a stop that could not be sent earlier, once per Run-off period.
                    if (!_stopSent && link.Send("STOP"))
                    {
                        _stopSent = true;
                        SetVariable(LinkVariable, "Stopped (Run off)");
                    }
                }
                else
                {
                    if (_stopSent)
                        _stopSent = false;
                    PumpQueue(link, feedback);
                }
            }
            // While the controller is not running a program, the state shows the queued program
            // name so an idle gap between programs reads as queued.
            string? head = feedback.Mode == "PROGRAM" ? null : programQueue.InFlight?.Name ?? programQueue.Head;
            SetVariable(StateVariable, head is not null ? $"Queued: {(head.Length > 0 ? head : "program")}" : StateText(feedback.Mode));
            SetVariable("Sunrise Queue Depth", programQueue.Depth(feedback.Mode == "PROGRAM"));
            SetVariable("Sunrise Progress", feedback.ProgressText);
            foreach ((string axis, float value) in new[] { ("X", feedback.Cartesian[0]), ("Y", feedback.Cartesian[1]), ("Z", feedback.Cartesian[2]),
                ("A", feedback.Cartesian[3]), ("B", feedback.Cartesian[4]), ("C", feedback.Cartesian[5]) })
                SetVariable("Sunrise TCP " + axis, value);
            foreach ((string axis, float value) in new[] { ("X", feedback.Force[0]), ("Y", feedback.Force[1]), ("Z", feedback.Force[2]) })
                SetVariable("Sunrise Force " + axis, value);
            // TCP, force and progress update on every push; only the costly kinematic state is
            // throttled.
            if (!LiveStateDue(ref _nextLiveStateUtc, System.DateTime.UtcNow))
                return;
            var jointTarget = new JointTarget
            {
                AxisValues = (float[])feedback.AxisValues.Clone(),
                Speed = new float[] { 100 },
                ExternalAxisValues = new float[6],
            };
            RobotState state;
            lock (robotLock)
            {
                // Runs under robotLock because AddTask and UpdateSimulation change the base and
                // state on other threads.
                state = ((Solver)properties.KinematicsSolver!).StateFromJointPosition(
                    jointTarget, _currentToolId, properties.InitialBase ?? new Base(), solverSettings);
                state.RobotID = robot.ID ?? "";
                state.LogFeedback = false;
                // -1 marks a live state, which has no position along a simulated toolpath.
                state.NormalizedToolpathFactor = -1;
                robot.State = state;
            }
            MInterfaces.IDriverFeedback? feedbackHandler = Feedback;
            if (feedbackHandler is not null)
                _ = feedbackHandler.ReturnRobotFeedback(state);
        }
        catch (System.Exception ex)
        {
            MDebug.Logging.WriteLine($"Sunrise feedback error: {ex.Message}", Robot?.ID ?? "");
        }
    }

    /// <summary>
    /// Sends the next queued program when the controller is ready; stops the queue with a report at an error or a failed send.
    /// </summary>
    private void PumpQueue(SunriseTcpLink link, SunriseFeedback feedback)
    {
        // Next may report an error and still return a program; the error is shown first, then the
        // program is sent.
        SunriseProgramQueue.Program? next = programQueue.Next(feedback.Mode, feedback.AxisValues, out string? error);
        if (error is not null)
        {
            SetVariable(LinkVariable, "Queue stopped");
            SetVariable("Sunrise Message", error);
            MDebug.Logging.WriteLine($"Sunrise {error}", Robot?.ID ?? "");
        }
        if (next is null)
            return;
        if (!link.SendProgram(next.Xml))
        {
            // A failed send drops the whole queue, because later programs start from this one's
            // end posture.
            int dropped = programQueue.Forget();
            string stopped = $"Queue stopped: not connected to {link.Endpoint}, {(next.Name.Length > 0 ? $"'{next.Name}'" : "the program")} was not sent; {dropped} {(dropped == 1 ? "task" : "tasks")} dropped (LANDALIA_SUNRISE).";
            SetVariable(LinkVariable, "Queue stopped");
            SetVariable("Sunrise Message", stopped);
            MDebug.Logging.WriteLine($"Sunrise {stopped}", Robot?.ID ?? "");
            return;
        }
        // Each program resets the controller's settings and tool, so follow-target must send them
        // again.
        _settingsLineSent = "";
        _toolLine = "";
        SetVariable(LinkVariable, $"Queued program sent ({System.Text.Encoding.UTF8.GetByteCount(next.Xml)} bytes)");
        SetVariable("Sunrise Program", "Sent, waiting for the controller");
    }

    /// <summary>
    /// A rising Reset variable drops the queued programs.
    /// </summary>
    private void ReadReset(ZENTANOR.Core.Classes.Robot robot)
    {
        bool reset = false;
        if (robot.VariableDirectory.TryGetValue("Reset", out Variable? variable))
        {
            // A Reset that cannot be read as a bool counts as false, which also re-arms edge
            // detection.
            try { reset = variable.GetStateBool(); }
            catch (System.Exception) { reset = false; }
        }
        // Only a rising edge clears the queue; a Reset held true does not clear again on later
        // pushes.
        if (reset && !_resetBuffer)
        {
            int dropped = programQueue.Clear();
            if (dropped > 0)
                MDebug.Logging.WriteLine($"Sunrise Reset: {dropped} queued program(s) dropped.", robot.ID ?? "");
        }
        _resetBuffer = reset;
    }

    /// <summary>
    /// Whether the Run variable allows sending (true when absent); explicitRun tells whether Run is set.
    /// </summary>
    private bool RunAllows(out bool explicitRun)
    {
        explicitRun = false;
        ZENTANOR.Core.Classes.Robot? robot = Robot;
        // With no robot or no Run variable, sending is allowed but not explicit.
        if (robot is null || !robot.VariableDirectory.TryGetValue("Run", out Variable? variable))
            return true;
        try
        {
            explicitRun = variable.GetStateBool();
            return explicitRun;
        }
        catch (System.Exception)
        {
            // An unreadable Run allows sending and leaves explicitRun false.
            return true;
        }
    }

    /// <summary>
    /// Recalculates the robot state at a point of the simulation and, with toStream (default), reports it as feedback;
    /// while the link streams, the live state is kept.
    /// </summary>
    public async Task<RobotState> UpdateSimulation(float normalizedState, bool toStream = true, bool includeVariables = true)
    {
        ZENTANOR.Core.Classes.Robot? robot = Robot;
        MInterfaces.IRobotProperties? properties = robot?.Properties;
        if (robot is null || properties is null)
        {
            return new RobotState { RobotID = "" };
        }
        List<SimulationDataContainer>? simulationData;
        List<Task>? currentTasks;
        lock (robotLock)
        {
            simulationData = SimulationData;
            currentTasks = CurrentTasks;
        }
        if (simulationData is null || currentTasks is null || SolverSettings is null || SolverSettings.Robot is null)
        {
            return new RobotState { RobotID = robot.ID ?? "" };
        }
        // While the link streams, its feedback is canonical: a refresh must not overwrite a live pose.
        if (_link is { IsStreaming: true } && robot.State is not null)
        {
            return robot.State;
        }

        RobotState? state;
        lock (robotLock)
        {
            state = ((Solver)properties.KinematicsSolver!).StateFromSimulationData(
                simulationData, SolverSettings, currentTasks, normalizedState, includeVariables
            );
            if (state is not null)
            {
                robot.State = state;
                robot.State.RobotID = robot.ID ?? "";
            }
        }

        if (state is null)
            return new RobotState { RobotID = robot.ID ?? "" };
        if (toStream && Feedback is not null)
            await Feedback.ReturnRobotFeedback(state);

        return state;
    }

    public void Dispose()
    {
        // Dispose clears the queue explicitly, since CloseLink does that only when a link exists.
        programQueue.Forget();
        CloseLink();
        Robot = null;
        CurrentTasks = null;
        SimulationData = null;
        SimulationResult = null;
        Settings = null;
        Feedback = null;
    }
}
