using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Library.Solvers.UR;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Library.Drivers.UR
{
    public class UR_Driver : IRobotDriver
    {
        /// <summary>
        /// The file extension a generated program is downloaded with.
        /// </summary>
        /// <param name="polyscopeVersion">The selected Polyscope version preset.</param>
        public static string FileExtension(string polyscopeVersion)
        {
            // Polyscope 5 output is an XML program file; every other choice is plain URScript.
            return UR_Settings.NormalizePolyscopeVersion(polyscopeVersion) == "Polyscope 5 (.urp)" ?
                ".urp" : ".script";
        }

        /// <summary>
        /// The program as a downloadable file, named after the program name in the
        /// settings. An empty code yields no file.
        /// </summary>
        /// <param name="code">The generated URScript.</param>
        /// <param name="settings">The driver settings the code was generated with.</param>
        public static List<ProgramFile> ProgramFiles(string code, UR_Settings settings)
        {
            List<ProgramFile> files = new List<ProgramFile>();

            if (string.IsNullOrEmpty(code))
            {
                return files;
            }

            files.Add(new ProgramFile(
                ProgramFile.SanitiseName(settings.ProgramName, "zentanor_project") +
                    FileExtension(settings.PolyscopeVersion),
                code));

            return files;
        }

        public virtual async Task<string> GenerateURScript(Task task, UR_Settings settings, AxisOffset axisOffset, Dictionary<string, Tool> tools)
        {
            List<string> codeGen = new List<string>();
            // Blending is given in mm in the settings and divided by 1000 for code generation; for
            // example 5 mm becomes 0.005.
            URCodeGeneration tgen = new URCodeGeneration(settings.DefaultAcceleration, settings.DefaultBlending / 1000, tools);
            // Use LF line ends.
            tgen.UseLinuxLF = true;

            codeGen.Add("# " + settings.ProgramName + "()");
            if (settings.Header != null && settings.Header.Length > 0)
            {
                // Each header line is indented like the task body. A CRLF header keeps its CR at
                // the end of each line.
                string[] header = settings.Header.Split('\n');
                foreach (string ln in header.ToList())
                {
                    codeGen.Add(_indentation + ln);
                }
            }

            List<string> taskCode = tgen.taskToString(task);
            foreach (string code in taskCode)
            {
                codeGen.Add(_indentation + code);
            }
            codeGen.Add("# End: " + settings.ProgramName);

            // If Polyscope 5 build the code in that format
            if (UR_Settings.NormalizePolyscopeVersion(settings.PolyscopeVersion) == "Polyscope 5 (.urp)")
            {
                // The joined script is wrapped, and HTML-encoded, inside the .urp XML.
                return buildForPolyscope5(codeGen, settings);
            }
            else
            {
                return string.Join("\n", codeGen.ToArray());
            }
        }
        private string _indentation = " ";
        /// <summary>
        /// Guards the update of the solver robot's initial base.
        /// </summary>
        public readonly object robotLock = new object();
        public AxisOffset AxisOffset { get; } = new AxisOffset(
            new float[7] { 0, 0, 0, 0, 0, 0, 0 },
            new float[7] { 1, 1, 1, 1, 1, 1, 1 });

        public UR_Driver()
        {
            Settings = new UR_Settings();
        }

        /// <summary>
        /// Driver's name
        /// </summary>
        public string Name { get { return "UR"; } }

        /// <summary>
        /// Driver does require a license
        /// </summary>
        public bool RequiresLicense { get { return true; } }

        /// <summary>
        /// Robot the driver is binded to
        /// </summary>
        public Robot Robot { get; set; }

        /// <summary>
        /// Current robot tasks
        /// </summary>
        public List<Task> CurrentTasks { get; set; }

        /// <summary>
        /// Simulation data output from the Robot solver ( joint degrees )
        /// </summary>
        public List<SimulationDataContainer> SimulationData { get; set; }

        /// <summary>
        /// Simulation data output from the Robot solver ( cartesian coordinates )
        /// </summary>
        public SimulationResult SimulationResult { get; set; }

        /// <summary>
        /// Driver settings for the connection between pc and robot
        /// </summary>
        public IRobotDriverSettings Settings { get; set; }

        /// <summary>
        /// Driver settings in regards to which feedback signals should be used for updating the simulation
        /// </summary>
        public IDriverFeedback Feedback { get; set; }

        public UR_6DOF_Settings SolverSettings { get; set; }

        /// <summary>
        /// Post-processes, simulates and generates code for a single task. The driver keeps only
        /// the latest task.
        /// </summary>
        public async Task<SimulationResult> AddTask(Task task)
        {
            // Allow to plan tasks by simply calling driver.AddTask()
            if (CurrentTasks == null) { CurrentTasks = new List<Task>(); }
            bool reSim = false;
            // An empty or null task re-simulates the last task and resets the base from the
            // settings.
            if (task == null || task.Commands.Count == 0)
            {
                if (CurrentTasks.Count > 0)
                {
                    task = CurrentTasks[CurrentTasks.Count - 1];
                    reSim = true;
                }
                else { throw new Exception("No task to add"); }
            }

            if (Robot == null)
            {
                Logging.WriteLine("Null reference found. Make sure that you are awaiting all async calls.", "");
                return null;
            }
            UR_6DOF kinematicSolver = (UR_6DOF)Robot.Properties.KinematicsSolver;
            SolverSettings = new UR_6DOF_Settings();

            // Update Solver Settings
            Settings.LoadFromUISettings();
            UR_Settings settings = (UR_Settings)Settings;
            SolverSettings.StatusTurn = "010";
            SolverSettings.CollisionChecking = settings.CollisionChecking;
            SolverSettings.JointAcceleration = settings.DefaultAcceleration;
            // The blending the program would request: the group's interpolation, the
            // default blending for the groups that defer to it.
            SolverSettings.BlendRule = new UR_BlendRule(settings.DefaultBlending / 1000);

            SolverSettings.Robot = Robot;

            // Update Base Dictionary from Settings
            Base baseFrame = new Base();
            // On re-simulation or without a usable initial base, the settings define the base;
            // otherwise the robot's base overwrites the settings so the two agree.
            if (reSim || Robot.Properties.InitialBase == null || Robot.Properties.InitialBase.BaseId.Length == 0)
            {
                baseFrame.BaseFrame = new CartesianPosition(new AxisAngle(settings.BaseX, settings.BaseY, settings.BaseZ,
                                                                        settings.BaseRX, settings.BaseRY, settings.BaseRZ));
                Robot.Properties.InitialBase = baseFrame;
            }
            else
            {
                // Update the settings frame from the initial base
                baseFrame = Robot.Properties.InitialBase;
                AxisAngle aa = baseFrame.BaseFrame.GetAxisAngle();
                settings.BaseX = aa.X;
                settings.BaseY = aa.Y;
                settings.BaseZ = aa.Z;
                settings.BaseRX = aa.RX;
                settings.BaseRY = aa.RY;
                settings.BaseRZ = aa.RZ;
            }

            // Grab the second tool in the tool list, if there is one
            string toolID = "0";
            // Uses the second dictionary entry, in enumeration order; with fewer than two tools
            // the ID stays "0".
            if (Robot.Properties.ToolDictionary.Count >= 2)
            {
                toolID = Robot.Properties.ToolDictionary.ToArray()[1].Key;
            }

            lock (robotLock)
            {
                SolverSettings.Robot.Properties.InitialBase = baseFrame;
            }

            // Post Process Task
            TaskFeedback postProcess = Methods.PostProcessTask(ref task, Robot.Properties, settings.CPSpeed, settings.PTPSpeed, AxisOffset, null, toolID, "", null, false);
            // Any status other than Success is treated as a failure, and the task list is left
            // untouched.
            if (postProcess.Status != Status.Success)
            {
                Logging.WriteLine("Post processing error: " + postProcess.Message, "");
                return new SimulationResult() { IsValid = false, Data = new MetaData("Error", "Postprocessing " + postProcess.Message) };
            }
            // Cleared only after post-processing succeeds, so a failed task leaves the previous
            // one in place for playback.
            // Its simulation data is cleared with it, so UpdateSimulation never pairs this task
            // with the data of an earlier one.
            lock (robotLock)
            {
                CurrentTasks = new List<Task> { task };
                SimulationData = null;
            }
            // Reset so the catch block can tell whether a result existed before the failure.
            SimulationResult = null;

            // Simulate task based on task type
            try
            {
                switch (task.TaskType)
                {
                    case TaskType.ExecuteTask:
                        SimulationResult = new SimulationResult();
                        SimulationResult.Code = await GenerateURScript(task, settings, AxisOffset, SolverSettings.Robot.Properties.ToolDictionary);
                        break;
                    case TaskType.SimulateAndExecuteTask:
                        SimulationData = await kinematicSolver.SimulateTask(task, SolverSettings);
                        SimulationResult = SimulationDataContainer.ToSimulationResult(SimulationData, AxisOffset);
                        SimulationResult.Code = await GenerateURScript(task, settings, AxisOffset, SolverSettings.Robot.Properties.ToolDictionary);
                        break;
                    case TaskType.ExecuteOnSimulationSuccessTask:
                        SimulationData = await kinematicSolver.SimulateTask(task, SolverSettings);
                        SimulationResult = SimulationDataContainer.ToSimulationResult(SimulationData, AxisOffset);

                        // Simulation tasks get code only for a valid simulation; Both generates it
                        // regardless.
                        if (SimulationResult.IsValid)
                        {
                            SimulationResult.Code = await GenerateURScript(task, settings, AxisOffset, SolverSettings.Robot.Properties.ToolDictionary);
                        }
                        break;
                    case TaskType.SimulateTask:
                        SimulationData = await kinematicSolver.SimulateTask(task, SolverSettings);
                        SimulationResult = SimulationDataContainer.ToSimulationResult(SimulationData, AxisOffset);
                        break;
                }

                if (SimulationResult != null)
                {
                    // With no code, for example in SimulationOnly, this is an empty list.
                    SimulationResult.Files = ProgramFiles(SimulationResult.Code, settings);
                }
            }
            catch (Exception ex)
            {
                Logging.WriteLine("Error: " + ex.Message, "");
                if (SimulationResult == null) { SimulationResult = new SimulationResult(); }
                SimulationResult.IsValid = false;
                // Keeps any metadata already set and adds or overwrites the Error entry.
                if (SimulationResult.Data != null)
                {
                    SimulationResult.Data.Data["Error"] = ex.Message;
                }
                else
                {
                    SimulationResult.Data = new MetaData("Error", ex.Message);
                }
            }

            return SimulationResult;
        }

        /// <summary>
        /// Plays back the stored simulation at a normalized position. Whenever there is nothing to
        /// show, it returns an empty state carrying only the robot ID, never null.
        /// </summary>
        public async Task<RobotState> UpdateSimulation(float normalizedState, bool toStream = true, bool includeVariables = true)
        {
            if (Robot == null || Robot.Properties == null)
            {
                return new RobotState { RobotID = "" };
            }
            else if (SimulationData == null || CurrentTasks == null)
            {
                return new RobotState { RobotID = Robot?.ID ?? "" };
            }
            // SolverSettings is set only by AddTask, so playback before any task is added returns
            // early here.
            if (SolverSettings == null || SolverSettings.Robot == null)
            {
                return new RobotState { RobotID = Robot?.ID ?? "" };
            }

            RobotState state;
            lock (robotLock)
            {
                state = SimulationData is { } data ? ((UR_6DOF)Robot.Properties.KinematicsSolver).StateFromSimulationData(data, SolverSettings, CurrentTasks, normalizedState, includeVariables) : null;
            }
            if (state == null)
            {
                return new RobotState { RobotID = Robot?.ID ?? "" };
            }

            Robot.State = state;
            // The solver's state is given the robot's ID before it is streamed.
            Robot.State.RobotID = Robot.ID ?? "";
            if (toStream && Feedback != null) { await Feedback.ReturnRobotFeedback(Robot.State); }

            return Robot.State;
        }

        public string buildForPolyscope5(List<string> codeGen, UR_Settings settings)
        {
            string code = string.Join("\n", codeGen.ToArray());

            // Suffix for the script file name
            string rndString = (DateTime.Now.Second - new DateTime(2025, 1, 1).Second).ToString("x");
            // Encoding keeps characters such as < and & in the script from breaking the XML.
            code = HttpUtility.HtmlEncode(code);

            string ps5_file =
                "<URProgram name=\"" + settings.ProgramName.ToLower() + "\"" +
                    " installation=\"" + settings.PS5Installation + "\"" +
                    " installationRelativePath=\"" + settings.PS5Installation + "\"" +
                    " createdIn=\"5.12.6.1102099\" lastSavedIn=\"5.12.6.1102099\">\r\n" +
                    "  <children>\r\n" +
                    "    <MainProgram runOnlyOnce=\"true\" InitVariablesNode=\"false\">\r\n" +
                    "      <children>\r\n" +
                    "        <Script type=\"File\">\r\n" +
                    "          <cachedContents>" + code + "\r\n</cachedContents>\r\n" +
                    "          <file>" + settings.ProgramName.ToLower() + "_" + rndString + ".script</file>\r\n" +
                    "        </Script>\r\n" +
                    "      </children>\r\n" +
                    "    </MainProgram>\r\n" +
                    "  </children>\r\n" +
                    "</URProgram>";

            return ps5_file;
        }

        /// <summary>
        /// Clears references only; it does not close any connection or stop any running task.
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
    }
}
