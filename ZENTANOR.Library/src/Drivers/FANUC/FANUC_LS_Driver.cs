using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Library.Solvers.FANUC;
using ZENTANOR.Library.Solvers.Generic;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZENTANOR.Core.Primitives.Enums;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Library.Drivers.FANUC
{
    /// <summary>
    /// FANUC_LS Driver: For editing and processing the generated LS code
    /// </summary>
    public class FANUC_LS_Driver : IRobotDriver
    {
        /// <summary>
        /// A fixed creation stamp of valid format for TP attributes.
        /// </summary>
        private const string AttributeDate = "26-08-13";
        private const string AttributeTime = "10:00:00";

        private bool? clientSuppliedBase;
        private readonly object robotLock = new object();

        public FANUC_LS_Driver()
        {
            Settings = new FANUC_LS_Settings();
        }

        public string Name { get { return "FANUC_LS"; } }
        public Robot? Robot { get; set; }
        public List<Task>? CurrentTasks { get; set; }
        public List<SimulationDataContainer>? SimulationData { get; set; }
        public SimulationResult? SimulationResult { get; set; }
        public IRobotDriverSettings? Settings { get; set; }
        public IDriverFeedback? Feedback { get; set; }
        public FANUC_6DOF_Settings SolverSettings { get; set; }
        public bool RequiresLicense { get => true; }

        public virtual AxisOffset AxisOffset { get; } = new AxisOffset();

        /// <summary>
        /// The program files generated for the most recent task: one complete file for the task.
        /// </summary>
        public List<FANUCProgramFile> GeneratedProgramFiles { get; private set; } = new List<FANUCProgramFile>();

        /// <summary>
        /// Warnings from the most recent code generation that did not reflect what was asked for,
        /// or which the machine operator needs to know about. Empty when generation went as
        /// intended.
        /// </summary>
        public List<string> CodeGenerationWarnings { get; private set; } = new List<string>();

        #region Simulation

        /// <summary>
        /// Post-processes and simulates a task and, depending on its type, generates the LS code
        /// </summary>
        /// <param name="task">The task to add; the last task is used again when it is empty</param>
        /// <returns>The simulation result with the generated code and files</returns>
        public async Task<SimulationResult> AddTask(Task task)
        {
            if (CurrentTasks == null) CurrentTasks = new List<Task>();

            bool reusedTask = false;
            if (task == null || task.Commands.Count == 0)
            {
                if (CurrentTasks.Count > 0)
                {
                    task = CurrentTasks[CurrentTasks.Count - 1];
                    reusedTask = true;
                }
                else
                {
                    throw new Exception("No task to add");
                }
            }

            if (Robot == null)
            {
                Logging.WriteLine("Null reference found. Make sure that you are awaiting all async calls.");
                return null;
            }

            Solver solver = (Solver)Robot.Properties.KinematicsSolver;
            SolverSettings = new FANUC_6DOF_Settings();
            Settings.LoadFromUISettings();
            FANUC_LS_Settings settings = (FANUC_LS_Settings)Settings;
            SolverSettings.StatusTurn = settings.StatusTurn;
            SolverSettings.CollisionChecking = settings.CollisionChecking;
            SolverSettings.SavePath = settings.SaveFolder;
            SolverSettings.Robot = Robot;

            // The base comes from the settings unless the client supplied one with an identifier,
            // in which case the settings take over its frame number and values.
            Base taskBase = new Base();
            Base? initialBase = Robot.Properties.InitialBase;
            // Latched on the first call only; later calls keep that first answer even if the
            // robot's initial base changes.
            clientSuppliedBase ??= initialBase != null && initialBase.BaseId.Length > 0;
            // A reused task always takes the base from the settings, so re-running the last task
            // never pushes a client base back into the settings.
            if (reusedTask || initialBase == null || !clientSuppliedBase.Value)
            {
                taskBase.BaseFrame = new CartesianPosition(settings.BaseX, settings.BaseY, settings.BaseZ,
                    settings.BaseR, settings.BaseP, settings.BaseW);
                taskBase.BaseId = settings.UFrameNumber.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                taskBase = initialBase;
                // A non-numeric identifier keeps the client's frame values but leaves the
                // settings' UFRAME number unchanged.
                if (int.TryParse(taskBase.BaseId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int frameNumber))
                {
                    settings.UFrameNumber = frameNumber;
                }
                Euler baseEuler = taskBase.BaseFrame.GetEuler();
                settings.BaseX = baseEuler.X;
                settings.BaseY = baseEuler.Y;
                settings.BaseZ = baseEuler.Z;
                // The settings store W, P and R, while the Euler carries A, B and C: C goes to W
                // and A goes to R, the reverse of the letter order.
                settings.BaseW = baseEuler.C;
                settings.BaseP = baseEuler.B;
                settings.BaseR = baseEuler.A;
                Settings.UpdateUISettings();
            }

            JointTarget startPosition = new JointTarget
            {
                AxisValues = new float[] { settings.AxisStartJ1, settings.AxisStartJ2, settings.AxisStartJ3,
                    settings.AxisStartJ4, settings.AxisStartJ5, settings.AxisStartJ6 },
                Speed = new float[] { settings.PTPSpeedPercent },
                ExternalAxisValues = new float[] { float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN }
            };

            string startToolId = "0";
            if (Robot.Properties.ToolDictionary.Count >= 2)
            {
                // With two or more tools, the second entry in the dictionary's enumeration order
                // is the start tool; otherwise the start tool is "0".
                startToolId = Robot.Properties.ToolDictionary.ToArray()[1].Key;
            }

            lock (robotLock)
            {
                // The solver settings share the driver's robot, so this sets the base the
                // simulation and later state queries read.
                SolverSettings.Robot.Properties.InitialBase = taskBase;
            }

            // "None" means no posture was chosen, so the solver gets one derived from the start
            // joint values and start tool.
            if (string.Equals(settings.StatusTurn, "None", StringComparison.OrdinalIgnoreCase))
            {
                SolverSettings.StatusTurn = Methods.DerivePostureFromStartPosition(Robot, Robot.Properties, startPosition, startToolId, null);
            }

            TaskFeedback postProcessFeedback = Methods.PostProcessTask(ref task, Robot.Properties, settings.CPSpeed,
                settings.PTPSpeedPercent, AxisOffset, startPosition, startToolId, settings.StatusTurn, null, false);
            if (postProcessFeedback.Status != Status.Success)
            {
                Logging.WriteLine("Post processing error: " + postProcessFeedback.Message);
                return new SimulationResult
                {
                    IsValid = false,
                    Data = new MetaData("Error", "Postprocessing: " + postProcessFeedback.Message)
                };
            }

            // This runs after post-processing, so it checks the tools of the final, post-processed
            // task, including those inside branches and loops.
            string? toolNumberError = ValidateToolNumbers(task, Robot.Properties.ToolDictionary);
            if (toolNumberError != null)
            {
                Logging.WriteLine("Tool number error: " + toolNumberError);
                return new SimulationResult
                {
                    IsValid = false,
                    Data = new MetaData("Error", "Tool numbers: " + toolNumberError)
                };
            }

            List<SimulationDataContainer>? simulationData = null;
            SimulationResult? result = null;
            // Any other task type leaves result null, and the code step below would then
            // dereference it.
            if (task.TaskType == TaskType.SimulateTask || task.TaskType == TaskType.SimulateAndExecuteTask
                || task.TaskType == TaskType.ExecuteOnSimulationSuccessTask)
            {
                simulationData = await solver.SimulateTask(task, SolverSettings);
                result = SimulationDataContainer.ToSimulationResult(simulationData, AxisOffset);
            }
            else if (task.TaskType == TaskType.ExecuteTask)
            {
                result = new SimulationResult();
            }

            lock (robotLock)
            {
                // The list is replaced with a single task rather than appended to, so a later
                // empty call reuses only this task.
                CurrentTasks = new List<Task> { task };
                // Generate-only runs keep the previous simulation data, so UpdateSimulation can
                // pair the new task with old data.
                if (simulationData != null)
                {
                    SimulationData = simulationData;
                }
            }

            switch (task.TaskType)
            {
                case TaskType.ExecuteTask:
                case TaskType.SimulateAndExecuteTask:
                    result.Code = await GenerateLS(task, settings, AxisOffset, Robot.Properties.ToolDictionary);
                    break;
                case TaskType.ExecuteOnSimulationSuccessTask:
                    // SimulateAndGenerate writes code only for a valid simulation; ForceGenerate
                    // writes it even when the simulation fails.
                    if (result.IsValid)
                    {
                        result.Code = await GenerateLS(task, settings, AxisOffset, Robot.Properties.ToolDictionary);
                    }
                    break;
            }

            if (result != null && !string.IsNullOrEmpty(result.Code))
            {
                // GeneratedProgramFiles is rebuilt only inside GenerateLS, so this guard stops
                // files from an earlier run from being attached.
                result.Files = GeneratedProgramFiles.Select(f => new ProgramFile(f.Name + ".LS", f.Content)).ToList();
            }

            SimulationResult = result;
            return SimulationResult;
        }

        /// <summary>
        /// The robot state at a point of the simulation, optionally streamed to the feedback
        /// </summary>
        /// <param name="normalizedState">The point in the simulation, from 0 to 1</param>
        /// <param name="toStream">Whether to return the state to the feedback</param>
        /// <param name="includeVariables">Whether to include the variables in the state</param>
        /// <returns></returns>
        public async Task<RobotState> UpdateSimulation(float normalizedState, bool toStream = true, bool includeVariables = true)
        {
            // Each member is read into a local once, so Dispose on another thread cannot null them
            // between the checks and their use.
            Robot? robot = Robot;
            IRobotProperties? properties = robot?.Properties;
            FANUC_6DOF_Settings? solverSettings = SolverSettings;
            IDriverFeedback? feedback = Feedback;
            List<SimulationDataContainer>? simulationData;
            List<Task>? tasks;
            // SimulationData and CurrentTasks are swapped together under the lock in AddTask, so
            // they are read together here.
            lock (robotLock)
            {
                simulationData = SimulationData;
                tasks = CurrentTasks;
            }

            if (robot == null || properties == null || simulationData == null || solverSettings == null
                || solverSettings.Robot == null || tasks == null)
            {
                // An empty RobotID marks a state that could not be computed because nothing has
                // been simulated yet.
                return new RobotState { RobotID = "" };
            }

            RobotState robotState = ((FANUC_6DOF)properties.KinematicsSolver).StateFromSimulationData(
                simulationData, solverSettings, tasks, normalizedState, includeVariables);
            if (robotState == null)
            {
                return new RobotState { RobotID = robot.ID ?? "" };
            }

            robot.State = robotState;
            robotState.RobotID = robot.ID ?? "";
            if (toStream && feedback != null)
            {
                await feedback.ReturnRobotFeedback(robotState);
            }
            return robotState;
        }

        public void Dispose()
        {
            Robot = null;
            CurrentTasks = null;
            SimulationData = null;
            SimulationResult = null;
            Settings = null;
            Feedback = null;
        }
        #endregion

        #region Code Generation

        /// <summary>
        /// Generates the FANUC LS code
        /// </summary>
        /// <param name="task">The task to use for generating the code</param>
        /// <param name="settings">The code generation settings</param>
        /// <param name="axisOffset">Any axis offsets to apply</param>
        /// <param name="toolLibrary">The tool library</param>
        /// <returns></returns>
        public async Task<string> GenerateLS(Task task, FANUC_LS_Settings settings, AxisOffset axisOffset, Dictionary<string, Tool> toolLibrary)
        {
            // The task's frames decide the UFRAME and UTOOL instructions.
            int uFrame = settings.UFrameNumber;
            int uTool = 1;
            string? baseId, toolVariable;
            // Both values start from the settings' UFRAME and UTOOL 1, and each is replaced only
            // when the first motion group carries a number.
            ResolveInitialFrames(task, toolLibrary, ref uFrame, ref uTool, out baseId, out toolVariable);

            FANUCCodeGeneration fanucCodeGen = new FANUCCodeGeneration(uFrame, uTool, settings.DefaultCNT,
                (int)settings.PTPSpeedPercent);
            fanucCodeGen.Tools = toolLibrary;
            if (baseId != null) fanucCodeGen.BaseID = baseId;
            if (toolVariable != null) fanucCodeGen.ToolID = toolVariable;
            // The warning is added at most once, however many motion groups use an unnumbered
            // tool.
            foreach (var motionGroup in MotionGroups(task))
            {
                if (FANUCCodeGeneration.IsUnnumberedTool(ResolveToolVariable(motionGroup.ToolID, toolLibrary)))
                {
                    fanucCodeGen.AddWarning("At least one tool carries no Fanuc tool number (ZENTANOR's default tool has the " +
                        "frame ID \"0\"). UTOOL 0 is not a frame the controller has and a program whose positions carry it " +
                        "does not load, so the program works in UTOOL 1 — untaught, that is the faceplate. Give the tool " +
                        "the controller's tool number as its frame ID to work in a taught tool frame.");
                    break;
                }
            }

            string programName = SanitiseFanucProgramName(settings.ProgramName);

            // The instructions, first. Positions carry keys, and "/POS" names the number each
            // key becomes when the file is built.
            List<string> records = new List<string>();
            if (!string.IsNullOrWhiteSpace(settings.Header))
            {
                foreach (string headerLine in settings.Header.Split('\n'))
                {
                    if (headerLine.Trim().Length == 0) continue;
                    records.AddRange(fanucCodeGen.addComment(headerLine.Trim()));
                }
            }

            if (settings.WriteFrameData)
            {
                records.AddRange(FrameDataLines(settings, toolLibrary, uFrame, uTool, fanucCodeGen));
            }

            // UFRAME_NUM and UTOOL_NUM come before the motion lines and after the frame writes, so
            // the writes go into the frames selected here.
            records.Add(FANUCCodeGeneration.LogicLine(FormattableString.Invariant($"UFRAME_NUM={uFrame}")));
            records.Add(FANUCCodeGeneration.LogicLine(FormattableString.Invariant($"UTOOL_NUM={uTool}")));

            foreach (string line in fanucCodeGen.taskToString(task))
            {
                if (line.Trim().Length == 0) continue;
                // Only untagged lines are checked as custom code; tagged lines were produced by
                // the code generator itself.
                if (!FANUCCodeGeneration.IsTagged(line)) fanucCodeGen.CheckCustomCode(line);
                records.Add(line);
            }

            GeneratedProgramFiles = BuildFanucProgramFiles(programName, records, fanucCodeGen, settings);

            CodeGenerationWarnings = new List<string>(fanucCodeGen.Warnings);
            foreach (string warning in CodeGenerationWarnings)
            {
                Logging.WriteLine($"FANUC_LS code generation: {warning}");
            }

            // The code returned is the first file's content; there is only ever one file.
            return GeneratedProgramFiles.Count > 0 ? GeneratedProgramFiles[0].Content : string.Empty;
        }

        /// <summary>
        /// The name of a FANUC program from the project name: the begin label, the name on the
        /// selection screen and the stem of the .ls file. TP names are at most 36 characters of
        /// A–Z, 0–9 and underscore, beginning with a letter; other characters become underscores,
        /// leading characters that are not letters are dropped and the name is cut to 36 characters.
        /// </summary>
        public static string SanitiseFanucProgramName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "ZENTANOR_PROJECT";
            // The extension is dropped before the name is upper-cased, so "part.v2.ls" becomes
            // "PART_V2".
            string stem = Path.GetFileNameWithoutExtension(raw).ToUpperInvariant();
            StringBuilder sb = new StringBuilder();
            foreach (char c in stem)
            {
                sb.Append((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' ? c : '_');
            }
            while (sb.Length > 0 && (sb[0] < 'A' || sb[0] > 'Z')) sb.Remove(0, 1);
            // A name with no letter at all, such as "123", falls back to the default name.
            if (sb.Length == 0) return "ZENTANOR_PROJECT";
            // The name is cut to length after the leading characters are removed, so up to 36
            // usable characters are kept.
            if (sb.Length > 36) sb.Length = 36;
            return sb.ToString();
        }

        /// <summary>
        /// The message for a task whose tools resolve to anything but a Fanuc TR variable,
        /// or null when every tool does.
        /// </summary>
        private static string ValidateToolNumbers(Task task, Dictionary<string, Tool> toolLibrary)
        {
            foreach (IMotionGroup motionGroup in MotionGroups(task))
            {
                // The first tool that does not resolve to a TR variable stops the check; later
                // tools are not reported.
                string variable = ResolveToolVariable(motionGroup.ToolID, toolLibrary); int toolNumber;
                if (!FANUCCodeGeneration.TryParseToolNumber(variable, out toolNumber))
                {
                    // The error names both the identifier the task used and what it resolved to.
                    return FANUCCodeGeneration.ToolNumberError(motionGroup.ToolID ?? string.Empty, variable);
                }
            }
            return null;
        }

        /// <summary>
        /// The numbered user frame and tool frame a task works in, read from the frames of the
        /// task's first motion group. Frames that carry no number leave the given values as
        /// they are.
        /// </summary>
        private static void ResolveInitialFrames(Task task, Dictionary<string, Tool> toolLibrary,
            ref int uFrame, ref int uTool, out string? baseId, out string? toolVariable)
        {
            baseId = null;
            toolVariable = null;
            // Only the first motion group counts; a program that changes frames later still starts
            // in these.
            IMotionGroup? firstMotionGroup = MotionGroups(task).FirstOrDefault();
            if (firstMotionGroup == null) return;

            int frameNumber;
            if (firstMotionGroup.Base is not null
                && FANUCCodeGeneration.TryParseFrameNumber(firstMotionGroup.Base.BaseId, out frameNumber))
            {
                uFrame = frameNumber;
                baseId = firstMotionGroup.Base.BaseId;
            }

            string resolvedVariable = ResolveToolVariable(firstMotionGroup.ToolID, toolLibrary);
            int toolNumber;
            if (FANUCCodeGeneration.TryParseToolNumber(resolvedVariable, out toolNumber))
            {
                uTool = toolNumber;
                toolVariable = resolvedVariable;
            }
        }

        /// <summary>
        /// The robot variable behind a tool identifier, resolved through the tool library; the
        /// identifier itself when the library holds no such tool.
        /// </summary>
        private static string ResolveToolVariable(string? toolID, Dictionary<string, Tool> toolLibrary)
        {
            string identifier = toolID ?? string.Empty;
            // A missing or null library entry falls back to the raw identifier, so a tool ID that
            // is already a TR variable still resolves.
            if (toolLibrary != null && toolLibrary.TryGetValue(identifier, out Tool? tool) && tool != null)
            {
                return tool.GetToolRobotVariable();
            }
            return identifier;
        }

        /// <summary>
        /// The motion groups appearing anywhere in a program: the task's own commands, and
        /// those of the branches and loop bodies it contains.
        /// </summary>
        private static IEnumerable<IMotionGroup> MotionGroups(Task? task)
        {
            if (task == null) yield break;
            foreach (ICommand command in task.Commands)
            {
                foreach (IMotionGroup motionGroup in MotionGroups(command))
                {
                    yield return motionGroup;
                }
            }
        }

        private static IEnumerable<IMotionGroup> MotionGroups(ICommand? command)
        {
            if (command == null) yield break;
            switch (command.Category)
            {
                case CommandCategory.Motion:
                    // A motion group is returned as a leaf; any commands nested inside it are not
                    // searched.
                    yield return (IMotionGroup)command;
                    break;
                case CommandCategory.Task:
                    foreach (IMotionGroup motionGroup in MotionGroups((Task)command)) yield return motionGroup;
                    break;
                case CommandCategory.Flow:
                    // Only While and IfElse are searched; motion groups in other flow-control
                    // commands are not yielded.
                    if (command.Type == CommandType.While)
                    {
                        foreach (IMotionGroup motionGroup in MotionGroups(((ZENTANOR.Core.Commands.Flow.While)command).Body))
                        {
                            yield return motionGroup;
                        }
                    }
                    else if (command.Type == CommandType.IfElse)
                    {
                        ZENTANOR.Core.Commands.Flow.IfElse ifElse = (ZENTANOR.Core.Commands.Flow.IfElse)command;
                        foreach (IMotionGroup motionGroup in MotionGroups(ifElse.IfTrue)) yield return motionGroup;
                        foreach (IMotionGroup motionGroup in MotionGroups(ifElse.IfFalse)) yield return motionGroup;
                    }
                    break;
            }
        }

        /// <summary>
        /// TP instructions writing the values of the task's tool and user frames through a
        /// reserved position register.
        /// </summary>
        private List<string> FrameDataLines(FANUC_LS_Settings settings, Dictionary<string, Tool> toolLibrary,
            int uFrame, int uTool, FANUCCodeGeneration fanucCodeGen)
        {
            List<string> lines = new List<string>();
            int reservedPr = settings.ReservedPRIndex;

            // Zero and negative register indices are rejected, and no frame lines are written at
            // all.
            if (reservedPr <= 0)
            {
                fanucCodeGen.AddWarning("The tool and base values were to be written into the file, but the " +
                    "reserved position register is not a valid one; no UFRAME/UTOOL values were written.");
                return lines;
            }

            // The tool to write is the one whose number is the program's UTOOL, preferring a
            // numbered tool over an unnumbered one.
            Tool? toolToRecord = null;
            if (toolLibrary != null)
            {
                foreach (Tool candidate in toolLibrary.Values)
                {
                    int candidateNumber;
                    if (candidate == null) continue;
                    if (FANUCCodeGeneration.TryParseToolNumber(candidate.GetToolRobotVariable(), out candidateNumber)
                        && candidateNumber == uTool)
                    {
                        // A numbered match ends the search; an unnumbered match is kept only as a
                        // fallback in case no numbered one follows.
                        if (!FANUCCodeGeneration.IsUnnumberedTool(candidate.GetToolRobotVariable()))
                        {
                            toolToRecord = candidate;
                            break;
                        }
                        if (toolToRecord == null) toolToRecord = candidate;
                    }
                }
            }

            if (toolToRecord != null)
            {
                if (FANUCCodeGeneration.IsUnnumberedTool(toolToRecord.GetToolRobotVariable()))
                {
                    lines.AddRange(fanucCodeGen.addComment("Warning: No tool set in ZENTANOR"));
                    lines.AddRange(fanucCodeGen.addComment(FormattableString.Invariant($"UTOOL {uTool} overwritten with zeros")));
                    // The {1} placeholders always print 1, whatever uTool is.
                    fanucCodeGen.AddWarning(
                        $"The tool carries no Fanuc tool number, so the program works in UTOOL {1} " +
                        $"with the zero TCP — and OVERWRITES the tool frame taught as UTOOL {1} on the robot with all zeros, " +
                        "since a taught value would offset the whole path. Give the tool the controller's UTOOL number as its frame ID to work in a taught tool frame.");
                }
                lines.AddRange(FrameWriteLines(reservedPr, toolToRecord.TCP.GetEuler(), FormattableString.Invariant($"UTOOL[{uTool}]")));
            }
            else
            {
                fanucCodeGen.AddWarning(FormattableString.Invariant(
                    $"The tool and base values were to be written into the file, but no tool resolves to UTOOL number {uTool}; the tool frame was not written."));
            }

            // The user frame written is the robot's current initial base, the one AddTask set, not
            // the first motion group's base.
            CartesianPosition? baseFrame = Robot?.Properties?.InitialBase?.BaseFrame;
            // UFRAME 0 is checked first, so a world-frame program never writes a user frame even
            // when a base frame exists.
            if (uFrame == 0)
            {
                fanucCodeGen.AddWarning("The tool and base values were to be written into the file, but the program works " +
                    "in UFRAME 0, the world frame, which the controller does not allow a program to write; the user " +
                    "frame was not written. Set the base identifier to a numbered user frame.");
            }
            else if (baseFrame != null)
            {
                lines.AddRange(FrameWriteLines(reservedPr, baseFrame.GetEuler(), FormattableString.Invariant($"UFRAME[{uFrame}]")));
            }
            else
            {
                fanucCodeGen.AddWarning("The tool and base values were to be written into the file, but no base frame " +
                    "is available; the user frame was not written.");
            }

            return lines;
        }

        /// <summary>
        /// Builds a position register from a Cartesian in ZENTANOR's degrees, then copies it into the
        /// named destination:
        ///   PR[4]=LPOS
        ///   PR[4,1]=350 ...
        ///   UTOOL[1]=PR[4]
        /// </summary>
        private static List<string> FrameWriteLines(int pr, Euler frame, string destination)
        {
            // The Euler's A, B and C go into elements 4, 5 and 6 in reverse order (C, B, A), the
            // same mapping AddTask uses for W, P and R.
            float[] values = { frame.X, frame.Y, frame.Z, frame.C, frame.B, frame.A };
            List<string> lines = new List<string>();
            // Loading LPOS first gives the register a Cartesian form with a valid configuration,
            // so the elements written next set only its values.
            lines.Add(FANUCCodeGeneration.LogicLine(FormattableString.Invariant($"PR[{pr}]=LPOS")));
            for (int element = 0; element < values.Length; element++)
            {
                // Values are written with three decimals in the invariant culture, so 350.12345
                // becomes 350.123 whatever the locale.
                lines.Add(FANUCCodeGeneration.LogicLine(FormattableString.Invariant(
                    $"PR[{pr},{element + 1}]={FANUCCodeGeneration.AssignmentLiteral(FormattableString.Invariant($"{values[element]:F3}"))}")));
            }
            lines.Add(FANUCCodeGeneration.LogicLine(FormattableString.Invariant($"{destination}=PR[{pr}]")));
            return lines;
        }

        /// <summary>
        /// One TP program file, every instruction on its own numbered line; the controller's
        /// own renumbering on selection changes the line numbers, not the program.
        /// </summary>
        private static List<FANUCProgramFile> BuildFanucProgramFiles(
            string programName, List<string> lines, FANUCCodeGeneration fanucCodeGen, FANUC_LS_Settings settings)
        {
            int maxLines = settings.MaxLinesPerFile;
            if (maxLines > 0)
            {
                int instructionLines = 0;
                foreach (string line in lines)
                {
                    FANUCCodeGeneration.StripTag(line, out char tagType);
                    // Only 'C' records are left out of the count, matching the lines that get no
                    // number in the body.
                    if (tagType != 'C') instructionLines++;
                }
                // An over-long program is still written as one file; the limit only adds a
                // warning.
                if (instructionLines > maxLines)
                {
                    fanucCodeGen.AddWarning(FormattableString.Invariant(
                        $"The program has {instructionLines} instruction lines, more than the configured limit of {maxLines}. It was written as one complete file; split the tool path into several ZENTANOR tasks if the controller cannot hold a program this long."));
                }
            }

            // DEFAULT_GROUP: motion group 1 when the program holds positions.
            string groupMask = fanucCodeGen.Positions.Count == 0 ? "*,*,*,*,*" : "1,*,*,*,*";

            return new List<FANUCProgramFile> { BuildSingleFile(programName, lines, fanucCodeGen.Positions, groupMask) };
        }

        /// <summary>
        /// One complete program: attributes, "/MN" instructions with "/POS" taught by key.
        /// </summary>
        private static FANUCProgramFile BuildSingleFile(
            string name, List<string> records, List<FANUCPosition> positions, string groupMask)
        {
            // Keys are collected in first-use order across all records, so "/POS" numbering
            // follows the order of the instructions.
            Dictionary<int, int> keyToRegister = new Dictionary<int, int>();
            List<int> usedKeys = new List<int>();
            foreach (string record in records)
            {
                FANUCCodeGeneration.CollectPositionTokens(record, keyToRegister, usedKeys);
            }

            // The "/MN" body. 'C' records carry no line number.
            List<string> bodyLines = new List<string>();
            int nextLineNumber = 1;
            foreach (string record in records)
            {
                string text = FANUCCodeGeneration.ApplyPositionTokens(FANUCCodeGeneration.StripTag(record, out char tagType), keyToRegister);
                if (tagType == 'M')
                {
                    // 'M' and 'O' records keep their text as given; 'M' gets the terminator added,
                    // and 'O' is expected to carry its own.
                    bodyLines.Add(FormattableString.Invariant($"{nextLineNumber,4}:{text}    ;"));
                    nextLineNumber++;
                }
                else if (tagType == 'O')
                {
                    bodyLines.Add(FormattableString.Invariant($"{nextLineNumber,4}:{text}"));
                    nextLineNumber++;
                }
                else if (tagType == 'C')
                {
                    // Plain canned text: no line number.
                    bodyLines.Add(FormattableString.Invariant($"    :  {text}    ;"));
                }
                else
                {
                    // Every numbered line ends in a single ";", so a line already ending in one
                    // loses it before the terminator is added.
                    text = text.TrimEnd();
                    if (text.EndsWith(";", StringComparison.Ordinal)) text = text.Substring(0, text.Length - 1).TrimEnd();
                    bodyLines.Add(FormattableString.Invariant($"{nextLineNumber,4}:  {text} ;"));
                    nextLineNumber++;
                }
            }

            List<string> fileLines = new List<string>();
            // The LINE_COUNT passed in is the last line number used, so comment lines are not
            // counted. For example, 10 numbered lines and 3 comments give 10.
            fileLines.AddRange(AttributeSection(name, nextLineNumber - 1, groupMask));
            fileLines.Add("/MN");
            fileLines.AddRange(bodyLines);
            fileLines.Add("/POS");
            for (int position = 0; position < usedKeys.Count; position++)
            {
                // The register numbers here start at 1 in usedKeys order, which must match the
                // numbers ApplyPositionTokens put in the body.
                fileLines.AddRange(FANUCCodeGeneration.PositionBlock(position + 1, positions[usedKeys[position]]));
            }
            fileLines.Add("/END");

            for (int lineIndex = 0; lineIndex < fileLines.Count; lineIndex++)
            {
                // The conversion runs after everything is assembled, so the header text and
                // program name are converted too.
                fileLines[lineIndex] = FANUCCodeGeneration.ToAscii(fileLines[lineIndex]);
            }

            return new FANUCProgramFile
            {
                Name = name,
                Content = string.Join("\r\n", fileLines) + "\r\n"
            };
        }

        /// <summary>
        /// The "/PROG" to "/MN" section of the program file. "OWNER = MNEDITOR" is the value the
        /// controller sets on creation.
        /// </summary>
        private static List<string> AttributeSection(string programName, int lineCount, string groupMask)
        {
            List<string> lines = new List<string>();
            lines.Add(FormattableString.Invariant($"/PROG  {programName}"));
            lines.Add("/ATTR");
            lines.Add("OWNER       = MNEDITOR;");
            lines.Add("COMMENT     = \"ZENTANOR\";");
            // The size fields are zero and left for the controller to work out on load.
            lines.Add("PROG_SIZE   = 0;");
            // "DATE YY-MM-DD TIME HH:MM:SS", not ISO.
            lines.Add(FormattableString.Invariant($"CREATE      = DATE {AttributeDate}  TIME {AttributeTime};"));
            lines.Add(FormattableString.Invariant($"MODIFIED    = DATE {AttributeDate}  TIME {AttributeTime};"));
            lines.Add("FILE_NAME   = ;");
            lines.Add("VERSION     = 0;");
            lines.Add(FormattableString.Invariant($"LINE_COUNT  = {lineCount};"));
            lines.Add("MEMORY_SIZE = 0;");
            lines.Add("PROTECT     = READ_WRITE;");
            lines.Add("TCD:  STACK_SIZE    = 0,");
            lines.Add("      TASK_PRIORITY = 50,");
            lines.Add("      TIME_SLICE    = 0,");
            lines.Add("      BUSY_LAMP_OFF = 0,");
            lines.Add("      ABORT_REQUEST = 0,");
            lines.Add("      PAUSE_REQUEST = 0;");
            lines.Add(FormattableString.Invariant($"DEFAULT_GROUP = {groupMask};"));
            lines.Add("CONTROL_CODE  = 00000000 00000000;");
            return lines;
        }
        #endregion
    }
}
