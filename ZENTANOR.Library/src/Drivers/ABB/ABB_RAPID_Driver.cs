/*
 * Turns a ZENTANOR task into work for an ABB robot. AddTask post-processes the task against the
 * robot's properties, then, by task type, simulates it with the ABB_6DOF solver, writes a RAPID
 * module with GenerateRAPID, or both. UpdateSimulation later reads a robot state out of the stored
 * simulation data at a normalized time and can stream it through Feedback. AddTask and
 * UpdateSimulation share CurrentTasks, SimulationData and SolverSettings. UpdateSimulation returns
 * only an empty state until AddTask has produced simulation data. robotLock is held around the
 * swap of tasks and data and around the state read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Google.Protobuf;
using ZENTANOR.Core;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Library.Solvers.ABB;
using Task = ZENTANOR.Core.Commands.Task;
using Enums = ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Library.Drivers.ABB {
    /// <summary>
    /// IRobotDriver for ABB controllers, registered under the name ABB_RAPID; it needs a license.
    /// </summary>
    public class ABB_RAPID_Driver: IRobotDriver {
        // Whether the robot's InitialBase is used instead of the base in the Settings.
        // Decided on the first task and kept for the following ones.
        private bool? clientSuppliedBase;

        /// <summary>
        /// Builds the module as a list of lines joined with "\n", in a fixed order: the
        /// external-axis notes, the wobjdata, the tracking variable, the user header, the tooldata
        /// and then main. Every declaration comes before main, which uses them. toolLibrary is
        /// enumerated, so it must not be null.
        /// </summary>
        public virtual async Task<string> GenerateRAPID(Task task, ABB_RAPID_Settings settings, AxisOffset axisOffset, Dictionary<string, Tool> toolLibrary, ExternalAxis[] externalAxes = null) {
            var rapid_program = new List<string>();
            var abbCode = new ABBCodeGeneration();
            abbCode.offset = axisOffset;
            abbCode.wobjdata = settings.BaseID;	// WorkObject ID
            // The same settings base pose is written into the wobjdata below, so the frame the
            // moves are computed in matches the declared work object.
            abbCode.WorkObjectFrame = new CartesianPosition(new Quaternion(settings.BaseX, settings.BaseY, settings.BaseZ, settings.BaseQ1, settings.BaseQ2, settings.BaseQ3, settings.BaseQ4)).Matrix;
            // A null or empty DefaultZone falls back to z50.
            abbCode.defaultZone = string.IsNullOrEmpty(settings.DefaultZone) ? "z50" : settings.DefaultZone;	// Rapid zone to correspond with default move 
            abbCode.Tools = toolLibrary;

            // The layout supplies the description lines, the positioner units to activate, the
            // warnings and the coordinated positioner, if there is one, for the code below.
            var axes = new AbbExternalAxisLayout(externalAxes, settings.IRCVersion);
            abbCode.ExternalAxes = axes;
            abbCode.CoordinatedWorkObject = axes.CoordinatedPositioner != null;
            // External-axis values are tracked only when modelled slots exist and the task has
            // flow control. Otherwise zentanor_extax is neither declared nor read.
            abbCode.StartExternalAxisTracking(axes.ModelledSlots > 0 && ABBCodeGeneration.ContainsFlow(task));

            // Only a null name is replaced. An empty ProgramName is kept and gives "MODULE " with
            // no name.
            string programName = settings.ProgramName ?? "ZENTANOR_ABB";
            rapid_program.Add("MODULE " + programName);
            rapid_program.Add("");
            
            // The comment block is written only when the layout describes at least one axis. With
            // no description lines, the module has no axis notes and no warnings.
            if (axes.Description.Count > 0) {
                rapid_program.Add("    ! External axes, as this program assumes the controller configuration:");
                foreach (var line in axes.Description) rapid_program.Add("    !   " + line);
                if (axes.PositionerUnits.Count > 0) {
                    rapid_program.Add("    ! main activates " + string.Join(", ", axes.PositionerUnits) + " (ActUnit).");
                    rapid_program.Add("    ! " + axes.UnitNamingNote);
                }
                if (axes.HasRail) rapid_program.Add("    ! The track's unit has no assumed name: set it to Activate at Start Up, an inactive axis ignores its values.");
                if (abbCode.TracksExternalAxes) rapid_program.Add("    ! zentanor_extax holds the last programmed external axis values; a move after IF/ELSE or in a WHILE that keeps them reads it.");
                if (axes.CoordinatedPositioner != null) {
                    rapid_program.Add($"    ! {settings.BaseID} follows {axes.CoordinatedUnit}: its object frame is the ZENTANOR base in the {axes.CoordinatedUnit} user frame,");
                    rapid_program.Add($"    ! assumed at 0 deg on the table axis (Z along it) at {AbbExternalAxisLayout.Pose(axes.UnitFrameInCell())}");
                    rapid_program.Add("    ! in the frame the positioner is placed in (robot base frame; rail frame with a rail).");
                }
                // Each warning is written both into the program and to the log.
                foreach (var warning in axes.Warnings) {
                    rapid_program.Add("    ! WARNING: " + warning);
                    Logging.WriteLine("ABB_RAPID code generation: " + warning);
                }
                rapid_program.Add("");
            }
            
            // An uncoordinated wobjdata keeps the ZENTANOR base in the user frame and leaves the object
            // frame at identity.
            if (axes.CoordinatedPositioner == null) {
                // In RAPID wobjdata the fields are robhold, ufprog, ufmec, uframe and oframe.
                // ufprog TRUE gives a fixed user frame. Invariant formatting keeps '.' as the
                // decimal separator whatever the machine culture is.
                rapid_program.AddRange(new List<string> {
                    "    PERS wobjdata " + settings.BaseID + " := [",
                    "        FALSE, TRUE, \"\",",
                    FormattableString.Invariant($"        [[{settings.BaseX},{settings.BaseY},{settings.BaseZ}],[{settings.BaseQ1},{settings.BaseQ2},{settings.BaseQ3},{settings.BaseQ4}]],"),
                    "        [[0,0,0],[1,0,0,0]]",
                    "    ];"
                });
            } else {
                // The object frame is the ZENTANOR base expressed in the coordinated unit's user frame.
                var basePosition = new CartesianPosition(new Quaternion(settings.BaseX, settings.BaseY, settings.BaseZ, settings.BaseQ1, settings.BaseQ2, settings.BaseQ3, settings.BaseQ4)).Matrix;
                // ufprog FALSE with ufmec set to the coordinated unit makes the user frame move
                // with that unit. The user frame stays at identity and the base pose goes into the
                // object frame instead.
                rapid_program.AddRange(new List<string> {
                    "    PERS wobjdata " + settings.BaseID + " := [",
                    "        FALSE, FALSE, \"" + axes.CoordinatedUnit + "\",",
                    "        [[0,0,0],[1,0,0,0]],",
                    $"        {AbbExternalAxisLayout.Pose(axes.ObjectFrame(basePosition))}",
                    "    ];"
                });
            }

            // Declared before main() so that the moves can read it. Cells that do not track external axes declare nothing.
            if (abbCode.TracksExternalAxes) rapid_program.Add($"    VAR extjoint zentanor_extax := [{abbCode.InitialExternalAxes}];");

            // A null or empty Header adds nothing. Otherwise each line is indented, and its
            // trailing '\r' is trimmed, so a header with CRLF endings leaves no stray returns.
            if (settings.Header != null && settings.Header.Length > 0) {
                rapid_program.Add("    ! USER HEADER BEGIN");
                string[] header_as_lines = settings.Header.Split('\n');
                foreach (string line in header_as_lines)
                    rapid_program.Add("    " + line.TrimEnd('\r'));
                rapid_program.Add("    ! USER HEADER END");
            }

            // HashSet.Add returns false for a name it already holds, so only the first tool with a
            // given robot variable is declared. For example, two tools that both return "gripper"
            // produce a single tool_gripper.
            var toolnamePlaceholderList = new HashSet<string>();
            foreach (Tool tool in toolLibrary.Values) {
                string currenttool = tool.GetToolRobotVariable();
                if (toolnamePlaceholderList.Add(currenttool)) {
                    Quaternion toolTCPatFlange = tool.TCP.GetQuaternion();
                    // robhold is TRUE and tframe is the TCP pose at the flange. The load data is
                    // fixed: mass 0.001 with its centre of gravity at [0,0,0.001].
                    rapid_program.Add(FormattableString.Invariant($"    PERS tooldata tool_{currenttool} := [\r\n        TRUE,\r\n        [[{toolTCPatFlange.X},{toolTCPatFlange.Y},{toolTCPatFlange.Z}],[{toolTCPatFlange.Q1},{toolTCPatFlange.Q2},{toolTCPatFlange.Q3},{toolTCPatFlange.Q4}]],\r\n        [0.001, [0,0,0.001], [1,0,0,0],0,0,0]\r\n        ];"));
                }
            }

            // Task body, emitted after the declarations above.
            rapid_program.Add("");
            rapid_program.Add("    PROC main()");
            // In RAPID, ConfL \Off turns off configuration supervision for linear moves, and ConfJ
            // \On keeps it on for joint moves.
            rapid_program.Add("        ConfL \\Off;");
            rapid_program.Add("        ConfJ \\On;");
            // Positioner units are activated before the first move of the task body.
            foreach (string activation in axes.PositionerUnits) rapid_program.Add("        ActUnit " + activation + ";");
            // Each generated line is trimmed and then indented by eight spaces, so the indentation
            // from ABBCodeGeneration is replaced.
            rapid_program.AddRange(abbCode.taskToString(task).Select(line => "        " + line.Trim()));
            rapid_program.Add("    ENDPROC");
            rapid_program.Add("ENDMODULE");
            return string.Join("\n", rapid_program.ToArray());
        }

        /// <summary>
        /// The same offset instance is passed to post-processing, to the simulation-result
        /// conversion and to code generation.
        /// </summary>
        public virtual AxisOffset AxisOffset { get; } = new AxisOffset();
        private readonly object robotLock = new();
        /// <summary>
        /// AddTask casts Settings to ABB_RAPID_Settings, so any other settings type assigned later
        /// makes that cast throw.
        /// </summary>
        public ABB_RAPID_Driver() {
            Settings = new ABB_RAPID_Settings();
        }

        public string Name => "ABB_RAPID";

        public Robot Robot { get; set; }
        public List<Task> CurrentTasks { get; set; }
        public List<SimulationDataContainer> SimulationData { get; set; }
        public SimulationResult SimulationResult { get; set; }
        public IRobotDriverSettings Settings { get; set; }
        public IDriverFeedback Feedback { get; set; }
        public ABB_6DOF_Settings SolverSettings { get; set; }
        public bool RequiresLicense => true;

        /// <summary>
        /// Chooses the base, post-processes the task, keeps it as the only current task and then
        /// acts on its TaskType. Speed is read from a setting such as "S250", which parses
        /// invariantly as 250 and serves as both speeds of post-processing and as the start
        /// target's speed.
        /// </summary>
        public async Task<SimulationResult> AddTask(Task task) {
            if (CurrentTasks == null)
                CurrentTasks = new List<Task>();

            bool postconditionReplay = false;
            // A null task or one with no commands replays the last stored task; with nothing
            // stored it throws. The null check comes first, so task.Commands is never read on
            // null.
            if (task == null || task.Commands.Count == 0) {
                if (CurrentTasks.Count > 0) {
                    task = CurrentTasks[CurrentTasks.Count - 1];
                    postconditionReplay = true;
                } else
                    throw new Exception("No task to add");
            }

            // Without a Robot, the call logs and returns null before any settings or stored tasks
            // are touched.
            if (Robot == null) {
                Logging.WriteLine("Null reference found. Make sure that you are awaiting all async calls.");
                return null;
            }

            // Initialize the ABB solver settings
            var ABBsolver = (ABB_6DOF)Robot.Properties.KinematicsSolver;
            // A fresh solver-settings object is built on each call, after LoadFromUISettings has
            // refreshed the driver settings it copies from.
            SolverSettings = new ABB_6DOF_Settings();
            Settings.LoadFromUISettings();
            var settings = (ABB_RAPID_Settings)Settings;
            SolverSettings.StatusTurn = settings.StatusTurn;
            SolverSettings.CollisionChecking = settings.CollisionChecking;
            SolverSettings.SavePath = settings.SaveFolder;
            SolverSettings.Robot = Robot;
            // Speed trimmed to strip the "S" prefix
            var taskspeed = float.Parse(settings.Speed.Substring(1), CultureInfo.InvariantCulture);

            // Pull the initial Base Frame
            var taskbase = new Base();
            // "0" is kept as the tool name when the robot has fewer than two tools.
            string toolname = "0";

            var initialBase = Robot.Properties.InitialBase;
            bool useInitialBase = clientSuppliedBase ?? (clientSuppliedBase = initialBase != null && initialBase.BaseId.Length > 0).Value;
            // A replay always uses the settings base. If InitialBase was chosen earlier, the
            // settings already hold its pose, written at 177–185.
            if (postconditionReplay || initialBase == null || !useInitialBase) {
                taskbase.BaseFrame = new CartesianPosition(new Quaternion(settings.BaseX, settings.BaseY, settings.BaseZ, settings.BaseQ1, settings.BaseQ2, settings.BaseQ3, settings.BaseQ4));
                taskbase.BaseId = settings.BaseID;
            } else {
                // The client base is copied into the settings and pushed to the UI, so the
                // wobjdata that GenerateRAPID writes from the settings shows this base.
                taskbase = initialBase;
                settings.BaseID = taskbase.BaseId;
                var q = taskbase.BaseFrame.GetQuaternion();
                settings.BaseX = q.X;
                settings.BaseY = q.Y;
                settings.BaseZ = q.Z;
                settings.BaseQ1 = q.Q1;
                settings.BaseQ2 = q.Q2;
                settings.BaseQ3 = q.Q3;
                settings.BaseQ4 = q.Q4;
                Settings.UpdateUISettings();
            }

            // Pull the initial joint target
            var initialJointTarget = new JointTarget() {
                AxisValues = [settings.AxisStartA1, settings.AxisStartA2, settings.AxisStartA3, settings.AxisStartA4, settings.AxisStartA5, settings.AxisStartA6],
                Speed = [taskspeed],
                ExternalAxisValues = [float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN]
            };

            // Pull the tool name if there is one (ignore the suggested robot tool because we rely on the computation side to tell us tool change)
            if (Robot.Properties.ToolDictionary.Count >= 2) {
                // Takes the key of the second entry in enumeration order; the first entry is
                // skipped.
                toolname = Robot.Properties.ToolDictionary.ToArray()[1].Key;
            }

            lock (robotLock) {
                // SolverSettings.Robot is Robot, so this sets the base on the robot's own
                // properties. The lock is the one UpdateSimulation reads under.
                SolverSettings.Robot.Properties.InitialBase = taskbase;
            }

            // Without a given status/turn, derive the posture from the start position.
            if (string.Equals(settings.StatusTurn, "None", StringComparison.OrdinalIgnoreCase)) {
                // A "None" StatusTurn, in any letter case, is replaced only in the solver
                // settings, with a posture derived from the start joints and the tool.
                SolverSettings.StatusTurn = Methods.DerivePostureFromStartPosition(Robot, Robot.Properties, initialJointTarget, toolname);
            }

            // Post-processing replaces task through ref, so the stored task, the simulation and
            // the RAPID code all use the processed commands.
            var postProcessResult = Methods.PostProcessTask(ref task, Robot.Properties, taskspeed, taskspeed, AxisOffset, initialJointTarget, toolname, settings.StatusTurn);
            // On failure, the stored tasks and simulation data from the last successful call are
            // left in place.
            if (postProcessResult.Status != Status.Success) {
                Logging.WriteLine("Post processing error: " + postProcessResult.Message);
                return new SimulationResult { IsValid = false, Data = new MetaData("Error", "Postprocessing: " + postProcessResult.Message) };
            }

            // Only one task is kept at a time. A later empty call replays this post-processed
            // task. Its simulation data is cleared with it, so UpdateSimulation never pairs this
            // task with the data of an earlier one.
            lock (robotLock) {
                CurrentTasks = new List<Task> { task };
                SimulationData = null;
            }
            // A TaskType not listed below leaves the result null, so no files are built and null
            // is returned.
            SimulationResult = null;
            switch (task.TaskType) {
                // With ExecuteTask, SimulationData stays null, so UpdateSimulation returns only a
                // state with the robot ID.
                case Enums.TaskType.ExecuteTask:
                    SimulationResult = new SimulationResult();
                    SimulationResult.Code = await GenerateRAPID(task, settings, AxisOffset, Robot.Properties.ToolDictionary, Robot.Properties.ExternalAxes);
                    break;
                case Enums.TaskType.SimulateTask:
                    SimulationData = await ABBsolver.SimulateTask(task, SolverSettings);
                    SimulationResult = SimulationDataContainer.ToSimulationResult(SimulationData, AxisOffset);
                    break;
                case Enums.TaskType.SimulateAndExecuteTask:
                    SimulationData = await ABBsolver.SimulateTask(task, SolverSettings);
                    SimulationResult = SimulationDataContainer.ToSimulationResult(SimulationData, AxisOffset);
                    SimulationResult.Code = await GenerateRAPID(task, settings, AxisOffset, Robot.Properties.ToolDictionary, Robot.Properties.ExternalAxes);
                    break;
                // Code is generated only when the simulation result is valid.
                case Enums.TaskType.ExecuteOnSimulationSuccessTask:
                    SimulationData = await ABBsolver.SimulateTask(task, SolverSettings);
                    SimulationResult = SimulationDataContainer.ToSimulationResult(SimulationData, AxisOffset);
                    if (SimulationResult.IsValid) {
                        SimulationResult.Code = await GenerateRAPID(task, settings, AxisOffset, Robot.Properties.ToolDictionary, Robot.Properties.ExternalAxes);
                    }
                    break;
            }
            if (SimulationResult != null) {
                // The module files are built from the generated code, the program name and the IRC
                // version.
                SimulationResult.Files = ABB_RAPID_Module.ProgramFiles(SimulationResult.Code, settings.ProgramName, settings.IRCVersion);
            }
            return SimulationResult;
        }

        /// <summary>
        /// Processes the current task simulation state according to a normalized state (0-1) and passes information back to the interface if necessary.
        /// </summary>
        public async Task<RobotState> UpdateSimulation(float normalizedState, bool toStream = true, bool includeVariables = true)
        {
            // A missing robot or properties object gives a state with an empty RobotID.
            if (Robot?.Properties is not IRobotProperties robotProperties) {
                return new RobotState { RobotID = "" };
            }

            // Until AddTask has stored simulation data, only the robot ID comes back.
            if (SimulationData == null || CurrentTasks == null || SolverSettings == null || SolverSettings.Robot == null) {
                return new RobotState { RobotID = Robot.ID ?? "" };
            }

            RobotState state;
            lock (robotLock) {
                // The state is computed under the same lock that AddTask takes to replace
                // CurrentTasks, so tasks and data are not swapped in the middle of the read.
                state = SimulationData is { } data ? ((ABB_6DOF)robotProperties.KinematicsSolver).StateFromSimulationData(data, SolverSettings, CurrentTasks, normalizedState, includeVariables) : null;
            }
            if (state == null) {
                return new RobotState { RobotID = Robot.ID ?? "" };
            }
            // The new state replaces Robot.State, and its RobotID is reset to the robot's own ID,
            // or to "" if that is null.
            Robot.State = state;
            Robot.State.RobotID = Robot.ID ?? "";

            // The state is streamed only when toStream is set and a Feedback receiver exists. It
            // is returned either way.
            if (toStream && Feedback != null)
                await Feedback.ReturnRobotFeedback(Robot.State);
            return Robot.State;
        }

        /// <summary>
        /// Clears the references. clientSuppliedBase, SolverSettings and AxisOffset keep their
        /// values.
        /// </summary>
        public void Dispose() {
            Robot = null;
            CurrentTasks = null;
            SimulationData = null;
            SimulationResult = null;
            Settings = null;
            Feedback = null;
        }
    }
}
