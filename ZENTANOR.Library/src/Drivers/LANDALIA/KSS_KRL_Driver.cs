/*
 * Turns a motion task into controller program text and simulates it for six-axis robots. AddTask
 * is the entry point. It checks the robot's solver, loads settings and picks the working base. It
 * then post-processes and, depending on the task type, simulates the task. Finally it calls
 * GenerateKRL and BuildProgramFiles to attach program files to the result, and may queue an
 * upload. UpdateSimulation later reads the tasks and simulation data that AddTask stored under
 * robotLock to build a robot state for a normalised time. Settings is cast to KSS_KRL_Settings
 * throughout, so it must hold that type; Dispose clears the shared state and the upload
 * coordinator.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Settings;
using ZENTANOR.Library.Drivers.LANDALIA.DeviceManager;
using ZENTANOR.Library.Solvers.Generic;
using ZENTANOR.Library.Solvers.LANDALIA;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Library.Drivers.LANDALIA
{
    public class KSS_KRL_Driver : IRobotDriver
    {
        /// <summary>
        /// When set, BuildProgramFiles adds a companion .dat file next to the .src, but only when
        /// KSSVersion is the "iiQKA.OS 2 (KSS &gt;= 9.0)" value.
        /// </summary>
        public static readonly bool EmitIiqkaDataList;

        /// <summary>
        /// Backing field for IiqkaUpload. It is created on first read of that property and disposed
        /// and cleared in Dispose.
        /// </summary>
        private DeviceManager.IiqkaUploadCoordinator _iiqkaUpload;

        /// <summary>
        /// Null until the first AddTask. It is then fixed to whether the robot already carried a
        /// base with a non-empty BaseId, which decides whether later tasks reuse the robot's base
        /// or rebuild it from settings.
        /// </summary>
        private bool? clientSuppliedBase;

        /// <summary>
        /// Generates the complete KRL source for a task.
        /// </summary>
        public virtual async Task<string> GenerateKRL(Task task, KSS_KRL_Settings settings, AxisOffset axisOffset)
        {
            List<string> code = new List<string>();
            KRLCodeGeneration codeGeneration = new KRLCodeGeneration();
            // Points the public warning list at the generator's own list, so warnings added during
            // taskToString are what ReportCodeGenerationWarnings later logs and merges.
            CodeGenerationWarnings = codeGeneration.Warnings;
            codeGeneration.UseSplineMotions = settings.UseSplineMotions;
            codeGeneration.Tools = Robot?.Properties?.ToolDictionary;
            codeGeneration.Robot = Robot;
            // Sanitised the same way as in BuildProgramFiles, so the DEF name matches the .src
            // file name.
            string programName = SanitiseKrlIdentifier(settings.ProgramName); // chosen .src name, no extension

            // File header: access level, release, template, edit mask and program definition.
            code.Add("&ACCESS RVP");
            code.Add("&REL 1");
            code.Add("&PARAM TEMPLATE = C:\\KRC\\Roboter\\Template\\vorgabe");
            code.Add("&PARAM EDITMASK = *");
            code.Add("DEF " + programName + "()");

            // Initialisation.
            code.Add(";FOLD INI");
            code.Add(";FOLD BASISTECH INI");
            // Interrupt on stop messages.
            code.Add("GLOBAL INTERRUPT DECL 3 WHEN $STOPMESS==TRUE DO IR_STOPM ( )");
            code.Add("INTERRUPT ON 3");
            code.Add("BAS (#INITMOV,0 )");
            // Custom header text goes inside the BASISTECH INI fold, split on '\n' into one entry
            // per line.
            if (settings.Header != null && settings.Header.Length > 0)
            {
                code.AddRange(settings.Header.Split('\n', StringSplitOptions.None));
            }
            code.Add(";ENDFOLD (BASISTECH INI)");
            code.Add(";ENDFOLD (INI)");
            code.Add("$BWDSTART = FALSE"); // no BACKWARD processing at program start

            // Motion settings: point-to-point defaults, frames and approximation values.
            code.Add(";FOLD MOTION SETTINGS");
            // Negative settings fall back to these defaults. For example, CPTP = -1 gives APO_DIST
            // 40 and PTPAcceleration = -1 gives ACC 100; fractional values are truncated by the
            // int cast.
            const int defaultApo = 40;
            const int defaultAccel = 100;
            int cpVal = settings.CPTP >= 0 ? (int)settings.CPTP : defaultApo;
            int accelVal = settings.PTPAcceleration >= 0 ? (int)settings.PTPAcceleration : defaultAccel;
            // Only the legacy version string selects the BAS(#PTP_DAT) / BAS(#FRAMES) sequence
            // further down. Every other version uses FDAT_ACT plus BAS(#PTP_PARAMS).
            bool emitVarChanges = string.Equals(settings.KSSVersion, "KRC1-KRC2 Legacy", StringComparison.OrdinalIgnoreCase);
            // The newest-OS variant writes PDAT_ACT without VEL. The other variants include VEL,
            // which defaults to 10 when PTPSpeed is negative.
            if (string.Equals(settings.KSSVersion, "iiQKA.OS 2 (KSS >= 9.0)", StringComparison.OrdinalIgnoreCase))
            {
                code.Add($"PDAT_ACT = {{ACC {accelVal},APO_DIST {cpVal}}}");
            }
            else
            {
                int velVal = settings.PTPSpeed >= 0 ? (int)settings.PTPSpeed : 10;
                code.Add($"PDAT_ACT = {{VEL {velVal},ACC {accelVal},APO_DIST {cpVal}}}");
            }

            // Invalid or negative base numbers become 0. For example, "7" gives 7, while "-3",
            // "abc" or blank give 0. The same value is handed to the generator as its header base.
            int baseNo = ParseNumericId(settings.BaseNumber, 0);
            codeGeneration.HeaderBaseId = baseNo.ToString(CultureInfo.InvariantCulture);

            // Use the second tool dictionary entry when available.
            string toolRaw = "0";
            if (Robot?.Properties?.ToolDictionary != null &&
                Robot.Properties.ToolDictionary.Count >= 2)
            {
                // ToArray()[1] takes the second entry in the dictionary's enumeration order. Its
                // robot variable is parsed like the base number, so a non-numeric value yields
                // tool 0.
                KeyValuePair<string, Tool> second =
                    Robot.Properties.ToolDictionary.ToArray()[1];
                toolRaw = second.Value.GetToolRobotVariable();
            }
            int toolNo = ParseNumericId(toolRaw, 0);

            // Both branches write the same FDAT_ACT frame line. Only the surrounding BAS calls and
            // the speed macro name differ.
            if (emitVarChanges)
            {
                code.Add("BAS(#PTP_DAT)");
                code.Add($"FDAT_ACT = {{TOOL_NO {toolNo},BASE_NO {baseNo},IPO_FRAME #BASE}}");
                code.Add("BAS (#FRAMES)");

                // A negative PTPSpeed omits the speed call. Otherwise the generator converts the
                // speed to the joint-speed percent written into the macro.
                if (settings.PTPSpeed >= 0)
                {
                    code.Add($"BAS (#VEL_PTP,{codeGeneration.JointSpeedPercent(settings.PTPSpeed)})");
                }
            }
            else
            {
                code.Add($"FDAT_ACT = {{TOOL_NO {toolNo},BASE_NO {baseNo},IPO_FRAME #BASE}}");
                if (settings.PTPSpeed >= 0)
                {
                    code.Add($"BAS (#PTP_PARAMS, {codeGeneration.JointSpeedPercent(settings.PTPSpeed)})");
                }
            }

            // Optional fine-tuning: negative values skip the corresponding write so
            // the controller defaults remain in effect.
            if (settings.ADVANCE >= 0)
            {
                code.Add($"$ADVANCE = {(int)settings.ADVANCE}");
            }
            if (settings.CDIS >= 0)
            {
                // Formatted with up to three decimals in invariant culture, so 2.5 becomes "2.5"
                // and 1.23456 becomes "1.235", with no comma decimal separator.
                code.Add("$APO.CDIS = " + settings.CDIS.ToString("0.###", CultureInfo.InvariantCulture));
            }
            if (settings.CPTP >= 0)
            {
                // CPTP therefore drives both APO_DIST in PDAT_ACT and $APO.CPTP when non-negative.
                code.Add($"$APO.CPTP = {(int)settings.CPTP}");
            }
            if (settings.CORI >= 0)
            {
                code.Add("$APO.CORI = " + settings.CORI.ToString("0.###", CultureInfo.InvariantCulture));
            }
            if (settings.CVEL >= 0)
            {
                code.Add($"$APO.CVEL = {(int)settings.CVEL}");
            }

            code.Add(";ENDFOLD (MOTION SETTINGS)");

            // Convert task into KRL motion lines.
            code.AddRange(codeGeneration.taskToString(task));
            // END closes the program definition from the file header above.
            code.Add("END");

            // Join with CRLF to match the platform's output.
            return string.Join("\r\n", code);
        }

        /// <summary>
        /// Minimal .dat for controllers that require a matching data companion; empty program data only.
        /// </summary>
        public static string GenerateKrlDataList(string programName)
        {
            // The name is used as given; callers pass an already sanitised identifier so DEFDAT
            // matches the .src DEF.
            return string.Join("\r\n", new[]
            {
                "&ACCESS RVP",
                "&REL 1",
                "DEFDAT " + programName + " PUBLIC",
                "ENDDAT",
            });
        }

        /// <summary>
        /// Returns an empty list when there is no code, as for SimulateTask or a failed
        /// ExecuteOnSimulationSuccessTask. AddTask then queues no upload. Otherwise the .src comes
        /// first, which BuildIiqkaUploadRequest relies on.
        /// </summary>
        protected virtual List<ProgramFile> BuildProgramFiles(string code, KSS_KRL_Settings settings)
        {
            List<ProgramFile> files = new List<ProgramFile>();
            if (string.IsNullOrEmpty(code))
            {
                return files;
            }

            string programName = SanitiseKrlIdentifier(settings.ProgramName);
            files.Add(new ProgramFile(programName + ".src", code));
            if (EmitIiqkaDataList &&
                string.Equals(settings.KSSVersion, "iiQKA.OS 2 (KSS >= 9.0)", StringComparison.OrdinalIgnoreCase))
            {
                files.Add(new ProgramFile(programName + ".dat", GenerateKrlDataList(programName)));
            }

            return files;
        }

        /// <summary>
        /// Accepts only non-negative invariant-culture integers. For example, " 12" gives 12
        /// because NumberStyles.Integer allows surrounding whitespace, while "1.5" or "-1" give the
        /// fallback.
        /// </summary>
        private static int ParseNumericId(string raw, int fallback)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }

            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) && id >= 0
                ? id
                : fallback;
        }

        /// <summary>
        /// Produces a program name from letters, digits and underscores, at most 24 characters, not
        /// starting with a digit. For example, "C:\jobs\My Prog-1.src" becomes "My_Prog_1" and
        /// "3axis.src" becomes "_3axis". Null or blank input returns a fixed default name.
        /// </summary>
        public static string SanitiseKrlIdentifier(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "kukaprc_project";
            }

            // Strips any directory and extension, so only the file stem is sanitised.
            string stem = Path.GetFileNameWithoutExtension(raw);
            StringBuilder builder = new StringBuilder();
            foreach (char ch in stem)
            {
                bool valid = (ch >= 'A' && ch <= 'Z') ||
                             (ch >= 'a' && ch <= 'z') ||
                             (ch >= '0' && ch <= '9') ||
                             ch == '_';
                builder.Append(valid ? ch : '_');
            }

            // A leading underscore is added for an empty stem or a leading digit. This happens
            // before truncation, so the prefix counts towards the 24-character limit.
            if (builder.Length == 0 || char.IsDigit(builder[0]))
            {
                builder.Insert(0, '_');
            }

            if (builder.Length > 24)
            {
                builder.Length = 24;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Axis offset applied to joint commands during post-processing and simulation.
        /// </summary>
        public virtual AxisOffset AxisOffset { get; } = new AxisOffset();

        /// <summary>Per-instance lock object guarding the task and simulation state.</summary>
        protected readonly object robotLock = new object();

        /// <summary>Warnings produced while turning the most recent task into KRL.</summary>
        public List<string> CodeGenerationWarnings { get; protected set; } = new List<string>();

        /// <summary>
        /// The concrete settings type created here is what AddTask and IsIiqkaTarget later cast
        /// Settings back to.
        /// </summary>
        public KSS_KRL_Driver()
        {
            Settings = new KSS_KRL_Settings();
        }

        // --- IRobotDriver implementation --------------------------------------------------

        public virtual string Name => "KSS_KRL";

        public Robot Robot { get; set; }

        public List<Task> CurrentTasks { get; set; }

        public List<SimulationDataContainer> SimulationData { get; set; }

        public SimulationResult SimulationResult { get; set; }

        public IRobotDriverSettings Settings { get; set; }

        public IDriverFeedback Feedback { get; set; }

        public LANDALIA_6DOF_Settings SolverSettings { get; set; }

        public virtual bool RequiresLicense => false;

        /// <summary>
        /// Hook for subclasses: null means the post-processed task is acceptable, while any string
        /// aborts AddTask with that text as an error result.
        /// </summary>
        protected virtual string ValidateProcessedTask(Task task)
        {
            return null;
        }

        /// <summary>
        /// LazyInitializer creates the coordinator with its parameterless constructor on first read
        /// and stores a single instance even if threads race.
        /// </summary>
        public DeviceManager.IiqkaUploadCoordinator IiqkaUpload =>
            LazyInitializer.EnsureInitialized(ref _iiqkaUpload);

        public static bool IsIiqkaTarget(IRobotDriver driver)
        {
            // Returns false for other driver types or missing settings. Otherwise it looks up the
            // KSSVersion option among the UI settings items rather than the typed property.
            List<ISettingsItem> settings = (driver as KSS_KRL_Driver)?.Settings?.Settings;
            if (settings == null)
            {
                return false;
            }

            Option variant = settings.Find(
                item => item.Field == nameof(KSS_KRL_Settings.KSSVersion)) as Option;
            return variant != null && string.Equals(variant.Value, "iiQKA.OS 2 (KSS >= 9.0)", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSupportedRobot(IRobotProperties properties)
        {
            // Only the two LANDALIA six-axis solvers are accepted. Any other solver, or missing
            // properties, is rejected.
            return properties?.KinematicsSolver is LANDALIA_6DOF || properties?.KinematicsSolver is LANDALIA_6DOF_Offset;
        }

        /// <summary>
        /// Returns null for a supported robot. Otherwise it returns a readable message naming the
        /// robot, its axis count (0 if unknown) and its solver name ("no" if absent).
        /// </summary>
        public static string UnsupportedRobotMessage(IRobotProperties properties, string driverName)
        {
            if (IsSupportedRobot(properties))
            {
                return null;
            }
            return "The " + driverName + " drives six-axis LANDALIA robots (LANDALIA_6DOF kinematics); " +
                   (string.IsNullOrEmpty(properties?.Name) ? "the robot" : properties.Name) +
                   " has " + (properties?.AxisCenter?.Length ?? 0) +
                   " axes with the " + (properties?.KinematicsSolver?.Name ?? "no") +
                   " solver. Use the LANDALIA Sunrise core for the seven-axis LBR iiwa.";
        }

        /// <summary>
        /// The first file becomes the main program (FileName and Code), and the rest go to
        /// AdditionalFiles. The list must be non-empty, which AddTask checks before calling.
        /// </summary>
        public static DeviceManager.IiqkaUploadRequest BuildIiqkaUploadRequest(
            KSS_KRL_Settings settings, IReadOnlyList<ProgramFile> files)
        {
            return new DeviceManager.IiqkaUploadRequest
            {
                Address = settings.ControllerAddress,
                Username = settings.ControllerUsername,
                Password = settings.ControllerPassword,
                Instance = settings.ControllerInstance,
                RemoteFolder = settings.ControllerFolder,
                FileName = files[0].Name,
                Code = files[0].Content,
                AdditionalFiles = files.Skip(1).ToList()
            };
        }

        /// <summary>
        /// Append a task to the robot's running program.
        /// Simulates and validates, generates the program files and optionally queues an upload.
        /// </summary>
        public virtual async Task<SimulationResult> AddTask(Task task)
        {
                // Initialise the running task list lazily.
                if (this.CurrentTasks == null) { this.CurrentTasks = new List<Task>(); }

                // If the caller passed no commands, fall back to the last appended task.
                bool undoMode = false;
                // An empty or null task re-runs the last stored task. undoMode also forces the
                // base to be rebuilt from settings below.
                if (task == null || task.Commands.Count == 0)
                {
                    if (this.CurrentTasks.Count > 0)
                    {
                        task = this.CurrentTasks[this.CurrentTasks.Count - 1];
                        undoMode = true;
                    }
                    else
                        throw new Exception("No task to add");

                }

                // Returns null instead of throwing when no robot is attached.
                if (this.Robot == null)
                {
                    Logging.WriteLine("Null reference found. Make sure that you are awaiting all async calls.", "");
                    return null;
                }

                // Unsupported kinematics yield an invalid result carrying the message, before any
                // settings are loaded.
                string unsupported = UnsupportedRobotMessage(Robot.Properties, "LANDALIA KSS driver");
                if (unsupported != null)
                {
                    Logging.WriteLine(unsupported, Robot.ID ?? "");
                    return new SimulationResult
                    {
                        IsValid = false,
                        Data = new MetaData("Error", unsupported),
                    };
                }

                // The cast is valid here because UnsupportedRobotMessage accepted only the two
                // six-axis solver types.
                Solver solver = (Solver)Robot.Properties.KinematicsSolver;
                SolverSettings = new LANDALIA_6DOF_Settings();
                // UI values must be loaded before the cast settings are read below.
                Settings.LoadFromUISettings();
                KSS_KRL_Settings settings = (KSS_KRL_Settings)Settings;

                // Push KSS-specific preferences into the solver settings.
                SolverSettings.StatusTurn = settings.StatusTurn;
                SolverSettings.CollisionChecking = settings.CollisionChecking;
                SolverSettings.SavePath = settings.SaveFolder;
                SolverSettings.Robot = this.Robot;
                // Called after the base fields are copied, so subclass overrides can adjust or
                // replace those values.
                ConfigureSolverSettings(SolverSettings, settings);

                // Determine the working base for this task.
                Base taskBase = new Base();
                Base previousBase = Robot.Properties.InitialBase;
                // Computed only on the first call. After that, InitialBase holds the base this
                // driver wrote, so reading it again would no longer reflect what the caller
                // supplied.
                if (clientSuppliedBase == null)
                {
                    clientSuppliedBase = previousBase != null && previousBase.BaseId.Length > 0;
                }
                // The base comes from the settings fields on undo, when the robot has no base, or
                // when the caller supplied none. Otherwise the robot's existing base is kept.
                if (undoMode || previousBase == null || clientSuppliedBase == false)
                {
                    taskBase.BaseFrame = new CartesianPosition(settings.BaseX, settings.BaseY, settings.BaseZ, settings.BaseA, settings.BaseB, settings.BaseC);
                    taskBase.BaseId = settings.BaseNumber;
                }
                else
                {
                    // Reuse the base the caller already configured on the robot.
                    taskBase = previousBase;
                    // Copies the reused base back into the settings and refreshes the UI, so the
                    // generated header and displayed values match the robot's base.
                    settings.BaseNumber = taskBase.BaseId;
                    Euler eulerBase = taskBase.BaseFrame.GetEuler();
                    settings.BaseX = eulerBase.X;
                    settings.BaseY = eulerBase.Y;
                    settings.BaseZ = eulerBase.Z;
                    settings.BaseA = eulerBase.A;
                    settings.BaseB = eulerBase.B;
                    settings.BaseC = eulerBase.C;
                    Settings.UpdateUISettings();
                }

                // Starting posture from the driver settings.
                JointTarget startPosition = new JointTarget
                {
                    AxisValues = new float[] { settings.AxisStartA1, settings.AxisStartA2, settings.AxisStartA3, settings.AxisStartA4, settings.AxisStartA5, settings.AxisStartA6 },
                    Speed = new float[] { settings.PTPSpeed },
                    ExternalAxisValues = new float[] { float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN },
                };

                // Resolve the second tool id (index 1) for the post-processor.
                string toolStr = "0";
                // Here the tool string is the dictionary key, whereas GenerateKRL reads the tool's
                // robot variable.
                if (this.Robot.Properties.ToolDictionary.Count >= 2)
                    toolStr = this.Robot.Properties.ToolDictionary.ToArray()[1].Key;

                lock (robotLock)
                {
                    // Overwrites the robot's initial base. On the next call, previousBase is this
                    // task's base.
                    SolverSettings.Robot.Properties.InitialBase = taskBase;
                }

                // If posture is "None", derive it from the configured start position so the
                // solver knows which IK branch to step into.
                if (string.Equals(settings.StatusTurn, "None", StringComparison.OrdinalIgnoreCase))
                {
                    // Only when StatusTurn is "None" is the solver's posture replaced by one
                    // derived from the start joints and the chosen tool. The post-processing below
                    // still receives settings.StatusTurn.
                    SolverSettings.StatusTurn = Methods.DerivePostureFromStartPosition(Robot, Robot.Properties, startPosition, toolStr, AxisOffset);
                }

                // Explicit motion times pass a time stamp to the post-processing.
                MetaData stamp = SolverSettings.UseExplicitMotionTimes ? new MetaData("TimeStamp", "0") : null;
                // The task is passed by ref, so everything after this line, including the stored
                // task, uses the post-processed version.
                var postRes = Methods.PostProcessTask(ref task, Robot.Properties, settings.CPSpeed, settings.PTPSpeed, AxisOffset, startPosition, toolStr, settings.StatusTurn, stamp);
                // A non-zero status aborts with an invalid result that carries the post-processor
                // message.
                if (postRes.Status != 0)
                {
                    Logging.WriteLine("Post processing error: " + postRes.Message, "");
                    return new SimulationResult
                    {
                        IsValid = false,
                        Data = new MetaData("Error", "Postprocessing: " + postRes.Message),
                    };
                }

                string taskValidationError = ValidateProcessedTask(task);
                if (taskValidationError != null)
                {
                    Logging.WriteLine(taskValidationError, Robot.ID ?? "");
                    return new SimulationResult
                    {
                        IsValid = false,
                        Data = new MetaData("Error", taskValidationError),
                    };
                }

                // Run IK simulation (command-only tasks skip it).
                List<SimulationDataContainer> simResult = null;
                SimulationResult result = null;
                // Task types other than these four leave result null, which later skips file
                // building and stores null as SimulationResult.
                if (task.TaskType == TaskType.ExecuteOnSimulationSuccessTask || task.TaskType == TaskType.SimulateTask || task.TaskType == TaskType.SimulateAndExecuteTask)
                {
                    // The three simulating task types are simulated. ExecuteTask gets an empty
                    // result and skips the solver.
                    simResult = await solver.SimulateTask(task, SolverSettings);
                    result = SimulationDataContainer.ToSimulationResult(simResult, AxisOffset);
                }
                else if (task.TaskType == TaskType.ExecuteTask)
                {
                    result = new SimulationResult();
                }

                // Record the task + simulation output under lock for the live state stream.
                lock (robotLock)
                {
                    // Stores only the latest task, so the undo path in the next call re-runs
                    // exactly this task.
                    this.CurrentTasks = new List<Task> { task };
                    if (simResult != null)
                        this.SimulationData = simResult;
                }

                // Cleared before generation so warnings from an earlier task are not reported
                // again. GenerateKRL then replaces it with the generator's list.
                this.CodeGenerationWarnings = new List<string>();

                // ExecuteTask and SimulateAndExecuteTask always emit KRL, ExecuteOnSimulationSuccessTask
                // only when the simulation is valid, SimulateTask never.
                switch (task.TaskType)
                {

                    case TaskType.ExecuteTask:
                    case TaskType.SimulateAndExecuteTask:
                        result.Code = await GenerateKRL(task, settings, AxisOffset);
                        break;

                    case TaskType.ExecuteOnSimulationSuccessTask:
                        if (result.IsValid)
                        {
                            result.Code = await GenerateKRL(task, settings, AxisOffset);
                        }

                        break;
                }

                // Files are built even without code, giving an empty list, so consumers can rely
                // on Files being set whenever a result exists.
                if (result != null)
                {
                    result.Files = BuildProgramFiles(result.Code, settings);
                    ReportCodeGenerationWarnings(result);
                }

                this.SimulationResult = result;

                // Queue an upload to iiQKA.OS 2 controllers when enabled.
                if (settings.AutoUpload && result != null)
                {
                    List<ProgramFile> uploadFiles = result.Files;
                    if (uploadFiles != null && uploadFiles.Count > 0 &&
                        string.Equals(settings.KSSVersion, "iiQKA.OS 2 (KSS >= 9.0)", StringComparison.OrdinalIgnoreCase))
                    {
                        IiqkaUpload.TryQueueUpload(
                            BuildIiqkaUploadRequest(settings, uploadFiles),
                            DeviceManager.IiqkaUploadCoordinator.DefaultTimeout);
                    }
                }

                return this.SimulationResult;
        }

        private void ReportCodeGenerationWarnings(SimulationResult result)
        {
            // Nothing is reported when there are no warnings or when no program was generated.
            if (CodeGenerationWarnings.Count == 0 || string.IsNullOrEmpty(result.Code))
            {
                return;
            }

            foreach (string message in CodeGenerationWarnings)
            {
                Logging.WriteLine(Name + " code generation: " + message, Robot?.ID ?? "");
            }

            string combined = string.Join("; ", CodeGenerationWarnings);
            // Merges with any existing warning text. For example, an existing "A" plus warnings
            // ["B","C"] gives "A; B; C".
            result.Data.Data["Warning"] = result.Data.Data.TryGetValue("Warning", out string existing) && !string.IsNullOrEmpty(existing)
                ? existing + "; " + combined
                : combined;
        }

        protected virtual void ConfigureSolverSettings(LANDALIA_6DOF_Settings solverSettings, KSS_KRL_Settings kssSettings)
        {
            // Only an ADVANCE of exactly 0 (after the int cast) requests exact stops. For example,
            // ADVANCE 0 or 0.7 gives ExactStops, while 3 or -1 gives Default.
            solverSettings.BlendRule = kssSettings.ADVANCE >= 0 && (int)kssSettings.ADVANCE == 0
                ? BlendRule.ExactStops
                : BlendRule.Default;
            solverSettings.IntegerJointSpeedPercent = true;
        }

        public virtual async Task<RobotState> UpdateSimulation(float normalizedState, bool toStream = true, bool includeVariables = true)
        {
            // Properties are copied to locals, and the two shared lists are read under robotLock,
            // so a concurrent AddTask or Dispose cannot swap them mid-call.
            Robot robot = Robot;
            IRobotProperties properties = robot?.Properties;
            LANDALIA_6DOF_Settings solverSettings = SolverSettings;
            IDriverFeedback feedback = Feedback;
            List<SimulationDataContainer> simulationData;
            List<Task> currentTasks;
            lock (robotLock)
            {
                simulationData = SimulationData;
                currentTasks = CurrentTasks;
            }
            // Missing state returns a placeholder with an empty RobotID instead of throwing.
            if (robot == null || properties == null || simulationData == null || solverSettings == null
                || solverSettings.Robot == null || currentTasks == null)
            {
                return new RobotState { RobotID = "" };
            }

            // The solver turns the stored simulation data and the normalised position into a
            // state. A null answer returns a placeholder tagged with the robot ID.
            RobotState state = ((Solver)properties.KinematicsSolver).StateFromSimulationData(
                simulationData, solverSettings, currentTasks, normalizedState, includeVariables);
            if (state == null)
            {
                return new RobotState { RobotID = robot.ID ?? "" };
            }

            // The state is stored on the robot before being streamed. Feedback is sent only when
            // requested and a feedback target exists.
            robot.State = state;
            state.RobotID = robot.ID ?? "";
            if (toStream && feedback != null)
            {
                await feedback.ReturnRobotFeedback(state);
            }

            return state;
        }

        public virtual void Dispose()
        {
            // Disposes the upload coordinator if it was ever created. The field is then cleared,
            // so a later IiqkaUpload read would create a new one.
            _iiqkaUpload?.Dispose();
            _iiqkaUpload = null;
            Robot = null;
            CurrentTasks = null;
            SimulationData = null;
            SimulationResult = null;
            Settings = null;
            Feedback = null;
        }
    }
}
