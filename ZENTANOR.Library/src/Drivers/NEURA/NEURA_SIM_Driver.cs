/*
 * Turns a task into a NEURA simulation, a NeuraPy script or NeuraPy JSON program, or several of
 * these. AddTask builds solver settings from the robot's kinematics solver and post-processes the
 * task. It then stores the task as the only current task and, depending on the task type,
 * simulates it, generates code, or both, caching the outcome in SimulationResult. UpdateSimulation
 * later samples the stored simulation data at a normalized position to build a robot state, which
 * can be streamed through Feedback. robotLock guards the task list and simulation data shared by
 * these two calls, and AddTask must simulate before UpdateSimulation returns a real state.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Library.Solvers.Generic;
using ZENTANOR.Library.Solvers.NEURA;
using System.Text.Json;
using ZENTANOR.Core.Data;

namespace ZENTANOR.Library.Drivers.NEURA;

public class NEURA_SIM_Driver : IRobotDriver
{
    /// <summary>
    /// Settings must be a NEURA_SIM_Settings, because AddTask loads it from the UI and then casts
    /// it to that type.
    /// </summary>
    public NEURA_SIM_Driver()
    {
        Settings = new NEURA_SIM_Settings();
    }

    public IDriverFeedback Feedback { get; set; }

    public IRobotDriverSettings Settings { get; set; }

    public string Name => "NEURA_SIM";
    public bool RequiresLicense => true;
    public Robot Robot { get; set; }
    public List<ZENTANOR.Core.Commands.Task> CurrentTasks { get; set; }
    public List<SimulationDataContainer> SimulationData { get; set; }
    public SimulationResult SimulationResult { get; set; }
    public IKinematicSolverSettings SolverSettings { get; set; }

    /// <summary>
    /// A null task reuses the last stored task, and the call throws if none exists. Post-processing
    /// failures, flow control in JSON mode and exceptions all come back as an invalid result whose
    /// metadata holds an "Error" entry.
    /// </summary>
    public async Task<SimulationResult> AddTask(ZENTANOR.Core.Commands.Task task)
    {
        CurrentTasks ??= new List<ZENTANOR.Core.Commands.Task>();

        if (task == null)
        {
            // CurrentTasks only ever holds one task after an earlier call, so this reuses the
            // previous task.
            if (CurrentTasks.Count > 0) task = CurrentTasks[^1];
            else throw new Exception("No task to add");
        }

        // The explicit cast sits outside the try block, so a solver that is not a Solver throws to
        // the caller instead of becoming an invalid result.
        var solver = (Solver)Robot.Properties.KinematicsSolver;

        // Only NEURA_6DOF gets 6-axis settings, and every other solver falls through to the 7-axis
        // settings.
        SolverSettings = solver switch
        {
            NEURA_6DOF => new NEURA_6DOF_Settings(),
            _ => new NEURA_7DOF_Settings()
        };

        Settings.LoadFromUISettings();
        var settings = (NEURA_SIM_Settings)Settings;
        SolverSettings.StatusTurn = "010";
        SolverSettings.CollisionChecking = settings.CollisionChecking;
        // The NEURA JSON program carries no blend distances, so its output is only valid when every
        // endpoint is an exact stop.
        SolverSettings.BlendRule = settings.OutputFormat == "NeuraPy [JSON]"
            ? BlendRule.ExactStops
            : new NEURA_BlendRule(settings.BlendingRadius > 0, settings.CPTargetsPerCall);
        SolverSettings.Robot = Robot;

        //Set base and tool before posprocessing task
        Base robotBase = new();

        var defaultTool = "0";

        // InitialBase is written under the same lock that UpdateSimulation holds while reading
        // simulation state.
        lock (robotLock){
            SolverSettings.Robot.Properties.InitialBase = robotBase;

            // The dictionary's enumeration order decides the default tool, so with entries
            // {flange, gripper} it becomes "gripper", and with a single entry it stays "0".
            if (Robot.Properties.ToolDictionary.Count >= 2) defaultTool = Robot.Properties.ToolDictionary.ToArray()[1].Key; // First is Flange, no tool.
        }

        // The task is passed by ref, so the post-processed instance is the one stored, simulated
        // and exported below.
        var postProcessResult = Methods.PostProcessTask(ref task, Robot.Properties,
            settings.CPSpeed,
            settings.PTPSpeed, AxisOffset, null, defaultTool);
        if (postProcessResult.Status != Status.Success)
        {
            Logging.WriteLine("Post processing error: " + postProcessResult.Message);
            return new ZENTANOR.Core.Classes.SimulationResult()
            {
                IsValid = false,
                Data = new ZENTANOR.Core.Classes.MetaData("Error", "Postprocessing " + postProcessResult.Message)
            };
        }

        // This check returns before CurrentTasks, SimulationData and SimulationResult are
        // replaced, so a rejected JSON export leaves the previous simulation playable.
        if (settings.OutputFormat == "NeuraPy [JSON]")
        {
            var flow = Methods.FirstFlowCommand(task);
            if (flow != null)
            {
                var message = $"The NeuraPy [JSON] program cannot express the {flow} (it has no IF/ELSE or WHILE, and would leave out their motions). Use the NeuraPy script output, or remove the IF/ELSE and WHILE.";
                Logging.WriteLine(message, Robot.ID ?? "");
                return new SimulationResult
                {
                    IsValid = false,
                    Data = new MetaData("Error", message)
                };
            }
        }

        lock (robotLock)
        {
            // Clearing SimulationData under the lock makes UpdateSimulation return an empty state
            // until the new simulation is stored.
            CurrentTasks = new List<ZENTANOR.Core.Commands.Task> { task };
            SimulationData = null;
        }
        SimulationResult = null;      // invalidate any cached simulation

        try
        {
            // Any task type not listed here leaves SimulationResult null, and that null is
            // returned.
            switch (task.TaskType)
            {
                // Trigger is to queue a simulation
                case TaskType.SimulateTask:
                {
                    SimulationData = await solver.SimulateTask(task, SolverSettings);
                    SimulationResult = SimulationDataContainer.ToSimulationResult(SimulationData, AxisOffset);
                    break;
                }

                // Manipulate result
                case TaskType.ExecuteTask:
                {
                    // No simulation runs here, so SimulationData stays null. An output format
                    // other than the two known ones leaves Code null, and then no file is
                    // attached.
                    SimulationResult = new SimulationResult();
                    if (settings.OutputFormat == "NeuraPy") SimulationResult.Code = await GenerateCode(task, settings, AxisOffset);
                    else if (settings.OutputFormat == "NeuraPy [JSON]") SimulationResult.Code = await GenerateJSONCode(task, settings, AxisOffset);
                    break;
                }

                //Immediately simulate the program in the trigger to show it in the studio
                case TaskType.SimulateAndExecuteTask:
                {
                    SimulationData = await solver.SimulateTask(task, SolverSettings);
                    SimulationResult = SimulationDataContainer.ToSimulationResult(SimulationData, AxisOffset);
                    if (settings.OutputFormat == "NeuraPy") SimulationResult.Code = await GenerateCode(task, settings, AxisOffset);
                    else if (settings.OutputFormat == "NeuraPy [JSON]") SimulationResult.Code = await GenerateJSONCode(task, settings, AxisOffset);
                    break;
                }

                // Trigger and manipulate result
                case TaskType.ExecuteOnSimulationSuccessTask:
                {
                    SimulationData = await solver.SimulateTask(task, SolverSettings);
                    SimulationResult = SimulationDataContainer.ToSimulationResult(SimulationData, AxisOffset);
                    // When the simulation is invalid, the invalid result is returned without code
                    // or files.
                    if (SimulationResult.IsValid)
                    {
                        if (settings.OutputFormat == "NeuraPy") SimulationResult.Code = await GenerateCode(task, settings, AxisOffset);
                        else if (settings.OutputFormat == "NeuraPy [JSON]") SimulationResult.Code = await GenerateJSONCode(task, settings, AxisOffset);
                    }
                    break;
                }
            }

            // Attach the program text as a file in the selected output format.
            if (SimulationResult != null && !string.IsNullOrEmpty(SimulationResult.Code))
            {
                // Only "NeuraPy [JSON]" gives ".json", and any other format gives ".py".
                var extension = settings.OutputFormat == "NeuraPy [JSON]" ? ".json" : ".py";
                SimulationResult.Files = new List<ProgramFile>
                {
                    new(ProgramFile.SanitiseName(settings.ProgramName, "zentanor_project") + extension, SimulationResult.Code)
                };
            }
        }
        catch (Exception e)
        {
            Logging.WriteLine("Error: " + e.Message);
            // The exception may occur before a result exists, so one is created. Existing metadata
            // keeps its other entries, and only "Error" is overwritten.
            SimulationResult ??= new SimulationResult();
            SimulationResult.IsValid = false;
            if (SimulationResult.Data != null)
                SimulationResult.Data.Data["Error"] = e.Message;
            else
                SimulationResult.Data = new MetaData("Error", e.Message);
        }

        return SimulationResult;
    }

    /// <summary>
    /// Returns placeholder states instead of null when there is no robot (empty ID) or nothing
    /// simulated yet (the robot's ID).
    /// </summary>
    public async Task<RobotState?> UpdateSimulation(float normalizedState, bool toStream = true, bool includeVariables = true)
    {
        // Copying Robot locally keeps a concurrent Dispose, which sets Robot to null, from
        // breaking the checks below.
        var robot = Robot; // Local var to allow thread safe acces

        if (robot?.Properties is not {} properties)
            return new RobotState { RobotID = "" };

        if (SimulationData == null || CurrentTasks == null || SolverSettings?.Robot == null)
            return new RobotState { RobotID = robot.ID ?? "" };

        RobotState? robotState;
        lock (robotLock)
        {
            // SimulationData is read again inside the lock because AddTask may clear it after the
            // unlocked check above.
            robotState = SimulationData is { } data
                ? ((Solver)properties.KinematicsSolver).StateFromSimulationData(
                    data, SolverSettings, CurrentTasks, normalizedState, includeVariables)
                : null;

            if (robotState != null)
            {
                // The state is stored on the robot and stamped with its ID, so the streamed and
                // returned object is the robot's own state.
                robot.State = robotState;
                robot.State.RobotID = robot.ID ?? "";
            }
        }

        if (robotState == null)
            return new RobotState { RobotID = robot.ID ?? "" };

        // Streaming is skipped when toStream is false or no Feedback is set, but the state is
        // still returned.
        if (toStream && Feedback != null)
            await Feedback.ReturnRobotFeedback(robot.State);

        return robot.State;
    }
    /// <summary>
    /// After this call, UpdateSimulation returns an empty-ID state, and AddTask can no longer run
    /// because Robot and Settings are null.
    /// </summary>
    public void Dispose()
    {
        Robot = null;
        CurrentTasks = null;
        SimulationData = null;
        SimulationResult = null;
        Settings = null;
        Feedback = null;
    }
    /// <summary>
    /// The lock is public, so outside code can synchronise with the same guard that AddTask and
    /// UpdateSimulation use.
    /// </summary>
    public readonly object robotLock = new();

    /// <summary>
    /// Holds seven zero offsets and seven factors of 1. It is passed to post-processing, result
    /// conversion and both code generators.
    /// </summary>
    public AxisOffset AxisOffset { get; } = new(new float[7], new[] { 1f, 1f, 1f, 1f,1f,1f,1f });

    /// <summary>
    /// Every string from taskToString must be a JSON object that fits JSON_Container. The objects
    /// are re-serialized as one indented camelCase array, so three generated commands become a
    /// three-element array.
    /// </summary>
    public virtual async Task<string> GenerateJSONCode(ZENTANOR.Core.Commands.Task task, NEURA_SIM_Settings settings, AxisOffset axisOffset)
    {
        var codeStrings = new List<string>();
        var codeGen = new NEURA_SIM_JSON_CodeGeneration(settings.DefaultAcceleration, settings.BlendingRadius)
        {
            data = new List<JSON_Container>(),
            UseLinuxLF = true,
            Tools = Robot?.Properties?.ToolDictionary
        };

        // If-Else and While are only logged here and stay in the task. The check looks at
        // top-level commands only.
        if (task.Commands.Any(command => command.Type is CommandType.IfElse or CommandType.While))
            Logging.WriteLine("NEURA JSON output: While / If-Else commands cannot be represented in the JSON program; their bodies were skipped. Use the NeuraPy script output for flow control.", Robot?.ID ?? "");

        if (task.Commands.Any(command => command.Type is CommandType.InsertCode))
        {
            // Insert Code / Functions are arbitrary NeuraPy lines; drop them so the rest of the
            // task still exports rather than the whole export failing on the unknown command.
            Logging.WriteLine("NEURA JSON output: Insert Code commands cannot be represented and were skipped.", Robot?.ID ?? "");
            // A new task with the same name and type replaces the local reference, so the caller's
            // task keeps its Insert Code commands.
            task = new ZENTANOR.Core.Commands.Task(task.Commands.Where(command => command.Type is not CommandType.InsertCode).ToList(), task.Name) { TaskType = task.TaskType };
        }

        codeStrings.AddRange(codeGen.taskToString(task));
        var jsonList = new List<JSON_Container>();
        foreach (var codeString in codeStrings)
        {
            var jsonObject = JsonSerializer.Deserialize<JSON_Container>(codeString);
            jsonList.Add(jsonObject);
        }

        // Serialize the list of JSON objects
        string formattedJson = JsonSerializer.Serialize(jsonList, new JsonSerializerOptions
        {
            WriteIndented = true, // Enable indentation
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase // Optional: format property names to camelCase
        });
        return formattedJson;
    }
    /// <summary>
    /// Prepends the import and automatic-mode header, appends the generated command lines, and
    /// ensures the program ends with a single stop call.
    /// </summary>
    public virtual async Task<string> GenerateCode(ZENTANOR.Core.Commands.Task task, NEURA_SIM_Settings settings, AxisOffset axisOffset)
    {
        var codeStrings = new List<string>()
            {
                "from neurapy.robot import Robot",
                "import time",
                "# Initializing the robot and setting it to Automatic mode",
                "r = Robot()",
                "r.switch_to_automatic_mode()",
                "time.sleep(1)"
            };
        var codeGen = new NEURA_SIM_CodeGeneration(settings.DefaultAcceleration, settings.PTPAcceleration, settings.BlendingRadius, settings.CPRotationSpeed, settings.CPTargetsPerCall)
        {
            UseLinuxLF = true,
            Tools = Robot?.Properties?.ToolDictionary
        };
        codeStrings.AddRange(codeGen.taskToString(task));
        // The six header lines keep the list non-empty, so the ^1 index always exists. Trimming
        // means an indented "  r.stop()" also counts, and no second stop is added.
        if (codeStrings[^1].Trim() != "r.stop()")
        {
            codeStrings.Add("r.stop()");
        }
        // The lines are joined with "\n" to match the UseLinuxLF setting of the generator.
        return string.Join("\n", codeStrings.ToArray());
    }
}
