/*
 * Turns a tree of robot commands into a server-side simulation and KRL program files for six-axis
 * LANDALIA robots, as a Grasshopper component. Each solve reads the inputs and validates the
 * robot. It then connects to the server and re-sends the robot setup only when the robot hash
 * changes or a forced setup is requested. Commands run either as one combined task or, in
 * mass-customization mode, as one task per tree branch. Hash buffers kept between solves mean a
 * full simulation reruns only when commands or settings change; otherwise slider moves just update
 * the robot pose.
 */
using System.Threading.Tasks;
using GrasshopperIO;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GH2.Components.Abstract;
using ZENTANOR.GH2.Params;
using ZENTANOR.GH2.Static;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENTANOR.GH2.Components.Core
{
    /// <summary>
    /// Grasshopper component for LANDALIA KSS robots. It simulates the connected commands on the server
    /// and writes a .src program file whenever the result holds code.
    /// </summary>
    [IoId("f0301063-70a2-4f3a-bc31-37d196b70d25")]
    public sealed class Core_KSS_KRL : Abstract.Core
    {
        #region Icon

        /// <summary>
        /// The icon is built once and shared by every instance of the component.
        /// </summary>
        private static readonly IIcon _icon = AbstractIcon.FromBitmap(new Eto.Drawing.Bitmap[]
        {
            Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.kukaprc_core.png", typeof(Core_KSS_KRL))
        });

        protected override IIcon IconInternal => _icon;

        #endregion

        /// <summary>
        /// Registers the component under the ZENTANOR category in its "01 | Core" section.
        /// </summary>
        public Core_KSS_KRL()
            : base(new Nomen("Core LANDALIA KSS", "Core component for simulating LANDALIA-KSS robots and generating KRL code.", "ZENTANOR", "01 | Core", 1, Rank.ExposureDefaultPrimary))
        {
        }

        // Deserialisation constructor
        public Core_KSS_KRL(IReader reader) : base(reader)
        {
        }

        /// <summary>
        /// Input order matters: Process reads them by index 0 to 5, so inserting or reordering
        /// inputs here must be mirrored there.
        /// </summary>
        protected override void AddInputs(InputAdder inputs)
        {
            ((Parameter<double>)inputs.AddNumber("Simulation Slider", "SIM", "Simulation slider (0-1).", Access.Item)).Set(new double[] { 0.00 });
            ((Parameter<string>)inputs.AddText("Server IP:Port", "IP:PORT", "Server address.", Access.Item)).Set(new string[] { "https://127.0.0.1:5001" });
            // Commands are read as a whole tree, because branch structure decides whether
            // mass-customization produces one program per branch.
            inputs.AddGeneric("ZENTANOR Commands", "CMDS", "ZENTANOR Commands.", Access.Tree, Requirement.Required);
            inputs.AddGeneric("Robot", "ROBOT", "Robot definition.", Access.Item);
            inputs.AddGeneric("Tool Library", "TOOLS", "Tool Library.", Access.Tree, Requirement.Required);
            inputs.AddGeneric("Collision Geometry", "COLLISION", "Collision Geometry from the Collision Geometry Builder.", Access.Item, Requirement.Required);
        }

        /// <summary>
        /// Outputs are filled by SetStandardOutputs at the end of each successful path through
        /// Process.
        /// </summary>
        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddBoolean("Simulation Validity", "VALID", "TRUE if the simulation is valid.", Access.Tree);
            outputs.AddGeneric("Simulation Result", "SIM", "Result of the ZENTANOR simulation.", Access.Tree);
            outputs.AddGeneric("Visualization Reference", "VIZ", "Visualization reference for the Visualizer.", Access.Item);
        }

        /// <summary>
        /// Early returns before the final SetStandardOutputs leave outputs unset for that solve,
        /// for example when the robot is missing or fails validation.
        /// </summary>
        protected override void Process(IDataAccess access)
        {
            // Command-state errors are re-shown after inputs revert
            if (lastErrorMessage != null) access.AddError(lastErrorMessage);
            // Cleared after being shown so a stored error appears once more on the next solve and
            // is then dropped unless the run sets it again.
            lastErrorMessage = null;

            // Prepared before any input checks, so the display exists even when the solve stops
            // early.
            InitializeConduit();

            // Access inputs
            access.GetItem(0, out double simSlider);
            access.GetItem(1, out string ip);
            Tree<ICommand>? zentanorCommands = null;
            access.GetTree(2, ref zentanorCommands);

            // Collect flattened ZENTANOR commands
            List<ICommand> commandList;

            access.GetItem(3, out IRobotProperties robot);

            // Collect robot tools — strict, no defaults.
            Tool[]? tools = null;

            Tree<Tool>? toolTree = null;
            access.GetTree(4, ref toolTree);

            // Tools stay null when the tree is absent or holds only nulls; the collection step
            // below then receives an empty array instead.
            if (!(toolTree is null))
            {
                var toolList = new List<Tool>();
                foreach (var pathItem in toolTree.NonNullItems)
                    toolList.Add(pathItem);
                if (toolList.Count > 0)
                    tools = toolList.ToArray();
            }

            // Optional mesh parameter
            PolyMesh? mesh = null;
            // Any failure reading the collision geometry is swallowed, leaving mesh null.
            try
            {
                access.GetItem(5, out mesh);
            }
            catch { }

            // Without a robot nothing else can be checked, so the solve ends silently with no
            // error.
            if (robot is null) return;

            if (!ValidateRobotBrand(robot, "LANDALIA", access)) return;
            if (!ValidateSixAxisLandalia(robot, access)) return;
            // Index 2 is the command input checked for usable data.
            if (!CheckCommandInput(access, 2)) return;

            // Flatten the ZENTANOR Command tree, discarding desynchronised commands
            commandList = FlattenCommandTree(zentanorCommands);

            bool hasCommands = commandList.Count > 0;

            // Produces the hash used to detect robot changes and the tool lookup sent during
            // setup.
            var (robotHash, toolDictionary) = CollectRobotHashAndTools(robot, tools ?? Array.Empty<Tool>(), mesh, access);

            // A null dictionary means tool collection failed, and the solve stops.
            if (toolDictionary is null) return;

            bool forceRobotSetup = CheckForceSetup();

            if (!EnsureConnection(ip, access)) return;
            CheckSettingsOverrideChanged(access);

            // Setup happens only over a live connection to the same address, and only when the
            // robot hash differs from the last setup or a forced setup was requested.
            bool needsSetup = connectFeedback!.Status == Status.Success && actIP == ip && (robotHash != robotHashBuffer || forceRobotSetup);

            if (needsSetup && !PerformRobotSetup(robot, toolDictionary!, mesh, "LANDALIA.KSS_KRL_Driver", robotHash, access, "landalia_kss"))
                return;

            // The returned dictionary may hold a "ProgramName" entry, which mass-customization
            // reuses per branch.
            var settingsOverride = ApplySettingsOverride(access);

            // With no commands the robot is shown at its default home state instead of simulating.
            if (!hasCommands)
            {
                UpdateToolpath(null);
                UpdateVisualization(CreateDefaultHomeState());
                UpdateMessage("Ready - connect ZENTANOR Commands to simulate");
                // Resetting the buffer makes the next connected command set, whose hash differs
                // from -1, trigger a full run.
                cmdHashBuffer = -1;
                SetStandardOutputs(access);
                return;
            }

            // Mass-Customization: one program per branch of the command tree.
            // Falls back to a combined program when there is only one branch.
            if (massCustomization && zentanorCommands != null && zentanorCommands.PathCount > 1)
            {
                // Each array holds the commands of one tree branch, in branch order.
                zentanorCommands.ToArrays(out ICommand[][] commandGroups);

                // A single hash over all branches lets any change in any branch trigger a rerun of
                // every branch.
                int customizationHash = ComputeBranchedIdentityHash(commandGroups);

                if (customizationHash != cmdHashBuffer || freshSettings)
                {
                    freshSettings = false;
                    lastErrorMessage = null;
                    var results = new List<SimulationResult?>();
                    var validity = new List<bool>();
                    bool allValid = true;
                    var motionCollector = new MotionIssueCollector();
                    // Each branch gets its own copy of the settings so its program name can be set
                    // without changing the shared overrides.
                    string baseName = settingsOverride.ContainsKey("ProgramName") ? StripIndexSuffix(settingsOverride["ProgramName"]) : "";
                    var perProgramOverride = new Dictionary<string, string>(settingsOverride);

                    for (int s = 0; s < commandGroups.Length; s++)
                    {
                        var group = commandGroups[s];
                        // Null or empty branches are skipped entirely, so they add no entry to the
                        // results or validity lists.
                        if (group is null || group.Length == 0) continue;

                        // Branch index s=2 with base name "Part" gives "Part_0003"; the D4 format
                        // pads the one-based index to four digits.
                        perProgramOverride["ProgramName"] = baseName + "_" + (s + 1).ToString("D4");

                        var task = new ZENTANOR.Core.Commands.Task();
                        task.TaskType = TaskType.ExecuteOnSimulationSuccessTask;
                        foreach (var cmd in group)
                        {
                            if (cmd is null) continue;
                            task.Commands.Add(cmd);
                        }
                        task.Name = "Mass-Customization branch " + (s + 1) + ": " + task.Commands.Count + " commands.";

                        UpdateMessage("Processing branch " + (s + 1) + " of " + commandGroups.Length);

                        var feedback = RunTask(task, perProgramOverride);
                        if (feedback.Result != null) motionCollector.Add(task, feedback.Result, s);
                        // A missing result counts as valid, so only a result that reports invalid
                        // clears allValid.
                        bool valid = feedback.Result is null || feedback.Result.IsValid;
                        if (!valid) allValid = false;

                        // Any non-zero status is reported as an error naming the one-based branch.
                        if (feedback.ConnectionFeedback.Status != 0)
                        {
                            lastErrorMessage = $"Error in branch {s + 1}: {feedback.ConnectionFeedback.Message}";
                            access.AddError(lastErrorMessage);
                        }

                        // A file is written only when the server returned program code for this
                        // branch.
                        if (feedback.Result?.Code != null && feedback.Result.Code.Length > 0)
                            WriteToFile(feedback.Result, perProgramOverride, ".src", access);

                        results.Add(feedback.Result);
                        validity.Add(valid);

                        // Only the first branch drives the toolpath preview and robot pose; the
                        // others only contribute results, validity and files.
                        if (s == 0)
                        {
                            simFeedback = feedback;
                            UpdateToolpath(simFeedback.Result);
                            UpdateVisualization(client!.UpdateRobot((float)simSlider!).GetAwaiter().GetResult());
                        }
                    }

                    // Issues from all branches are published together after the loop.
                    PublishMotionIssues(motionCollector);
                    isValid = allValid;
                    massCustomizationResults = results;
                    massCustomizationValidity = validity;
                    UpdateMessage("Mass-Customization: " + commandGroups.Length + " programs generated");
                    // Storing the hash last means a failed pass still records it, so the same
                    // commands will not rerun until they or the settings change.
                    cmdHashBuffer = customizationHash;
                }
                else if (simSlider != simBuffer)
                {
                    // The commands are unchanged, so only the displayed pose moves with the
                    // slider.
                    HandleSimSliderUpdate(simSlider!);
                }

                SetStandardOutputs(access);
                return;
            }

            // A hash of the flattened commands decides whether the single-program simulation must
            // rerun.
            int newHash = ComputeCommandHash(commandList, access);

            // int.MinValue is treated as a failed hash and ends the solve without setting outputs.
            if (newHash == int.MinValue) return;

            // Run simulation
            if (newHash != cmdHashBuffer || freshSettings)
            {
                // Clearing the flag ensures a settings change triggers one rerun only.
                freshSettings = false;
                lastErrorMessage = null;
                var task = new ZENTANOR.Core.Commands.Task();
                task.TaskType = TaskType.ExecuteOnSimulationSuccessTask;
                foreach (var command in commandList)
                    task.Commands.Add(command);
                task.Name = $"Parametric Robot Control: {task.Commands.Count} motion groups / commands.";

                UpdateMessage($"Adding task {task.Name}");
                simFeedback = RunTask(task, settingsOverride);
                UpdateToolpath(simFeedback.Result);
                PublishMotionIssues(task, simFeedback.Result);
                UpdateMessage("Simulation ready");

                if (simFeedback.ConnectionFeedback.Status != 0)
                {
                    lastErrorMessage = $"Error while adding task: {simFeedback.ConnectionFeedback.Message}";
                    access.AddError(lastErrorMessage);
                }

                // As with branches, no result counts as valid.
                isValid = simFeedback.Result is null || simFeedback.Result.IsValid;

                if (simFeedback.Result?.Code != null && simFeedback.Result.Code.Length > 0)
                    WriteToFile(simFeedback.Result, settingsOverride, ".src", access);

                // Blocks until the server returns the pose for the current slider position.
                UpdateVisualization(client!.UpdateRobot((float)simSlider!).GetAwaiter().GetResult());
                cmdHashBuffer = newHash;
            }
            else if (simSlider != simBuffer)
            {
                // Unchanged commands mean only the pose needs updating.
                HandleSimSliderUpdate(simSlider!);
            }

            // Publishes validity, results and the visualization reference from the stored state.
            SetStandardOutputs(access);
        }
    }
}
