/*
 * Drives a seven-axis robot through a simulation server from Grasshopper, writing each generated
 * program as an .xml file. Each solve runs in a fixed order: license, inputs, robot checks,
 * connection, robot setup, Run variable, then simulation. That order matters because setup clears
 * the stored run state, which the Run step must then resend. Base-class state kept across solves
 * decides whether a solve re-simulates, sets the robot up again or only moves the slider: the
 * command hash, the robot hash, the last error and the simulation feedback. With mass
 * customization on and more than one tree path, every branch becomes its own numbered program.
 * Otherwise all commands form one task. A latch keeps a saved TRUE on RUN from reaching the robot
 * until RUN has been seen FALSE.
 */
#pragma warning disable CS0618
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper2;
using Grasshopper2.Components;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GH2.Components.Abstract;
using ZENTANOR.GH2.Static;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.GH2.Components.Core
{
    /// <summary>
    /// Simulates the LANDALIA LBR iiwa and generates Sunrise XML programs.
    /// </summary>
    [IoId("3d0a6c1e-8f52-4b7a-9e0d-5c2b7a1f6e42")]
    public sealed class Core_LANDALIA_Sunrise : Abstract.Core
    {
        /// <summary>
        /// Shared by every instance and built only on first access, so the badge reflects the
        /// license state at that moment; later license changes do not alter it within the process.
        /// </summary>
        private static IIcon _icon;
        protected override IIcon IconInternal => _icon ??= CreateIcon();

        private static IIcon CreateIcon()
        {
            var bitmap = Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.sunrise_zentanor.png", typeof(Core_LANDALIA_Sunrise));
            var license = ZENTANOR.GH2.Static.Configuration.LicenseState;
            // The plain bitmap is used only when a license state exists, is valid and is not a
            // community license; every other case, including no license state, gets the lock
            // badge.
            if (license != null && license.IsValid && !license.IsCommunity)
                return AbstractIcon.FromBitmap(bitmap);
            return AbstractIcon.FromBitmap(ZENTANOR.GH2.Static.BitmapOperations.OverlayLockBadge(bitmap));
        }

        public Core_LANDALIA_Sunrise() : base(
            new Nomen(
                "Core LANDALIA Sunrise",
                "Core component for simulating the LANDALIA LBR iiwa and generating Sunrise XML programs for the ZENTANOR Sunrise Java library (or a Sunrise Workbench frame file). The Execution Mode driver setting alternatively sends every program to the robot over TCP (ZENTANOR_RunOnline runs it) or lets the robot follow the last PTP or axis target live with a servo motion; RUN starts and stops the online modes. Requires license.",
                "ZENTANOR",
                "01 | Core",
                2, Rank.MainParams))
        { }

        public Core_LANDALIA_Sunrise(IReader reader) : base(reader) { }

        protected override void AddInputs(InputAdder inputs)
        {
            // Registration order fixes the indices Process reads: slider 0, address 1, commands 2,
            // robot 3, tools 4, collision 5, run 6.
            inputs.AddNumber("Simulation Slider", "SIM", "Simulation slider (0-1).", access: Grasshopper2.Parameters.Access.Item).Set(0);
            inputs.AddText("Server IP:Port", "IP:PORT", "Server address.", access: Grasshopper2.Parameters.Access.Item).Set("https://127.0.0.1:5001");
            inputs.AddGeneric("ZENTANOR Commands", "CMDS", "ZENTANOR Commands.", access: Grasshopper2.Parameters.Access.Tree, requirement: Grasshopper2.Parameters.Requirement.Mandatory);
            inputs.AddGeneric("Robot", "ROBOT", "Robot definition.", access: Grasshopper2.Parameters.Access.Item);
            inputs.AddGeneric("Tool Library", "TOOLS", "Tool Library.", access: Grasshopper2.Parameters.Access.Tree, requirement: Grasshopper2.Parameters.Requirement.Mandatory);
            inputs.AddGeneric("Collision Geometry", "COLLISION", "Collision Geometry from the Collision Geometry Builder.", access: Grasshopper2.Parameters.Access.Item, requirement: Grasshopper2.Parameters.Requirement.Mandatory);
            inputs.AddBoolean("Run", "RUN", "Online execution mode only: TRUE sends the program (Streaming Mode Default (Aborting), or appended in Queue) or the target (Servoing) to the ZENTANOR_RunOnline application on the robot, FALSE sends STOP, drops the queue and holds further tasks. Ignored in Program File mode.",
                access: Grasshopper2.Parameters.Access.Item).Set(false);
        }

        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddBoolean("Simulation Validity", "VALID", "TRUE if the simulation is valid.", Grasshopper2.Parameters.Access.Tree);
            outputs.AddGeneric("Simulation Result", "SIM", "Result of the ZENTANOR simulation.", Grasshopper2.Parameters.Access.Tree);
            outputs.AddGeneric("Visualization Reference", "VIZ", "Visualization reference for the Visualizer.");
        }

        /// <summary>
        /// Set by the first solve that reads RUN as FALSE; until then a TRUE on RUN is overridden,
        /// so a document stored with RUN on does not start the robot when opened.
        /// </summary>
        private bool _seenRunFalse = false;
        /// <summary>
        /// Run value last accepted by the server; null means none has been sent to the current
        /// driver, so the next comparison with run always differs and the value is sent.
        /// </summary>
        private bool? runBuffer = null;

        protected override void Process(IDataAccess access)
        {
            if (!ZENTANOR.GH2.Static.Configuration.HasFullLicense())
            {
                access.AddError("This component requires a full ZENTANOR license.");
                return;
            }

            // An error stored during the previous solve is reported again on this one and then
            // cleared; the steps below store it anew if the problem persists.
            if (lastErrorMessage is not null)
                access.AddError(lastErrorMessage);
            lastErrorMessage = null;

            InitializeConduit();

            access.GetItem(0, out double simulationSlider);
            access.GetItem(1, out string address);
            Grasshopper2.Data.Tree<ICommand> commandTree = null;
            access.GetTree(2, ref commandTree);
            access.GetItem(3, out IRobotProperties robotProperties);
            Tool[] additionalTools = null;
            Grasshopper2.Data.Tree<Tool> toolTree = null;
            access.GetTree(4, ref toolTree);
            // Only non-null tool items are kept; an absent or empty tree leaves additionalTools
            // null, which is passed on as an empty array.
            if (toolTree != null)
            {
                var list = new System.Collections.Generic.List<Tool>();
                foreach (var t in toolTree.NonNullItems) list.Add(t);
                if (list.Count > 0) additionalTools = list.ToArray();
            }
            PolyMesh collisionGeometry = null;
            // Any exception while reading the collision item is swallowed and treated as no
            // collision geometry.
            try { access.GetItem(5, out collisionGeometry); }
            catch { collisionGeometry = null; }
            access.GetItem(6, out bool run);

            // Never emit Run=true at load regardless of the saved RUN value.
            if (!run)
            {
                _seenRunFalse = true;
            }
            else if (!_seenRunFalse)
            {
                // Example: a document opens with RUN TRUE, so this branch sends FALSE; after the
                // user sets FALSE and then TRUE again, the latch is set and TRUE passes through.
                run = false;
                access.AddWarning("RUN was true at load. Set RUN to FALSE, then back to TRUE to execute on the robot.");
            }

            // Without a robot the solve ends silently, with no error and no outputs set.
            if (robotProperties is null)
                return;

            if (!ValidateRobotBrand(robotProperties, "LANDALIA", access))
                return;

            // A null AxisCenter also fails this test, because the null-conditional yields null, so
            // every robot passing here has exactly seven axes.
            if (robotProperties.AxisCenter?.Length != 7)
            {
                lastErrorMessage = "The Sunrise core drives the seven-axis LANDALIA LBR iiwa. Use the LANDALIA KSS core for six-axis LANDALIA robots.";
                access.AddError(lastErrorMessage);
                return;
            }

            var robotDof = robotProperties.AxisCenter?.Length ?? 7;

            if (!CheckCommandInput(access, 2))
                return;

            // Commands are flattened across all branches; an empty list is not an error but leads
            // to the no-commands path after connection and run state are handled.
            var commandList = FlattenCommandTree(commandTree);
            var commandValid = commandList.Count > 0;

            var (robotHash, toolLibrary) = CollectRobotHashAndTools(
                robotProperties,
                additionalTools ?? Array.Empty<Tool>(),
                collisionGeometry,
                access);
            // A null tool library marks a failure in the collection step and ends the solve.
            if (toolLibrary is null)
                return;

            var forceSetup = CheckForceSetup();

            if (!EnsureConnection(address, access))
                return;

            CheckSettingsOverrideChanged(access);

            // Setup runs only when the connection succeeded, the connected address equals the
            // input, and either the robot hash differs from the one last set up or a setup was
            // forced.
            var inputChange = connectFeedback.Status == ZENTANOR.Core.Classes.Status.Success
                              && actIP == address
                              && (robotHash != robotHashBuffer || forceSetup);

            if (inputChange)
            {
                if (!PerformRobotSetup(robotProperties, toolLibrary, collisionGeometry,
                                       "LANDALIA.LANDALIA_Sunrise_Driver", robotHash, access, "landalia_sunrise"))
                    return;
                // The new driver has no run state yet, so Run is sent again below.
                runBuffer = null;
            }

            var settings = ApplySettingsOverride(access);

            // Run is sent before the no-commands check, so toggling RUN reaches the server even
            // with no commands connected. On success the command hash is reset to -1, which
            // re-runs the task below under the new state unless the new hash equals -1.
            if (run != runBuffer)
            {
                var res = client.UpdateVariableChecked(new Variable("Run", run))
                                .GetAwaiter().GetResult();
                if (res.Success)
                {
                    runBuffer = run;
                    cmdHashBuffer = -1;
                }
                else
                {
                    lastErrorMessage = $"Run state update failed: {res.Message}";
                    access.AddError(lastErrorMessage);
                    // A failed update while requesting TRUE ends the solve before any task is
                    // sent; a failed FALSE still lets simulation continue.
                    if (run) return;
                }
            }

            if (!commandValid)
            {
                ShowRealtimeWithoutCommands(run);
                UpdateMessage("Ready - connect ZENTANOR Commands to simulate");
                SetStandardOutputs(access);
                return;
            }

            RestoreWithdrawnToolpath();

            // Only a tree with more than one path is split into programs; a single-path tree falls
            // through to the one-task path below.
            if (massCustomization && commandTree != null && commandTree.PathCount > 1)
            {
                commandTree.ToArrays(out var branches);
                // This hash over the branch arrays, together with freshSettings, decides whether
                // all branches are simulated again or only the slider moves.
                int multiHash = ComputeBranchedIdentityHash(branches);

                if (multiHash != cmdHashBuffer || freshSettings)
                {
                    freshSettings = false;
                    lastErrorMessage = null;

                    var multiResults = new List<SimulationResult>();
                    var multiValidity = new List<bool>();
                    bool multiIsValid = true;

                    var multiIssues = new MotionIssueCollector();

                    // Example: if the stripped base name is Part, branch index 0 becomes Part_0001
                    // and index 11 becomes Part_0012; without a ProgramName setting the names
                    // start with the underscore.
                    string multiProgramName = settings.ContainsKey("ProgramName")
                        ? StripIndexSuffix(settings["ProgramName"]) : "";

                    // One copy is reused for every branch with only ProgramName overwritten, so
                    // the shared settings keep their own name.
                    var branchSettings = new Dictionary<string, string>(settings);

                    for (int branchIndex = 0; branchIndex < branches.Length; branchIndex++)
                    {
                        var branchCmds = branches[branchIndex];
                        // Skipped branches still use up their index, so program numbers keep
                        // matching tree positions and the result lists can be shorter than the
                        // branch count.
                        if (branchCmds == null || branchCmds.Length == 0) continue;

                        branchSettings["ProgramName"] = $"{multiProgramName}_{branchIndex + 1:D4}";

                        var branchTask = new Task
                        {
                            TaskType = TaskType.ExecuteOnSimulationSuccessTask,
                        };
                        foreach (var c in branchCmds)
                        {
                            if (c is null) continue;
                            // A DOF mismatch ends the solve mid-loop without storing the hash, so
                            // the next solve runs every branch again.
                            if (!ValidateMotionDof(c, robotDof, access)) return;
                            branchTask.Commands.Add(c);
                        }
                        branchTask.Name = $"Mass-Customization branch {branchIndex + 1}: {branchTask.Commands.Count} commands.";

                        UpdateMessage($"Processing branch {branchIndex + 1} of {branches.Length}");
                        var branchFb = RunTask(branchTask, branchSettings);

                        if (branchFb.Result != null)
                            multiIssues.Add(branchTask, branchFb.Result, branchIndex);

                        // A branch without a result counts as valid; one invalid branch makes the
                        // overall validity FALSE.
                        bool branchValid = branchFb.Result == null || branchFb.Result.IsValid;
                        if (!branchValid) multiIsValid = false;

                        if (branchFb.ConnectionFeedback.Status != Status.Success)
                        {
                            lastErrorMessage = $"Error in branch {branchIndex + 1}: {branchFb.ConnectionFeedback.Message}";
                            access.AddError(lastErrorMessage);
                        }
                        if (branchFb.Result?.Code != null && branchFb.Result.Code.Length > 0)
                        {
                            WriteToFile(branchFb.Result, branchSettings, ".xml", access);
                        }

                        multiResults.Add(branchFb.Result);
                        multiValidity.Add(branchValid);

                        // Only branch 0 drives the stored feedback, toolpath and visualization; if
                        // that branch is empty and skipped, this loop updates none of them.
                        if (branchIndex == 0)
                        {
                            simFeedback = branchFb;
                            UpdateToolpath(simFeedback.Result);
                            var branchVizToken = client.UpdateRobot(
                                (float)simulationSlider, includeVariables: false)
                                .GetAwaiter().GetResult();
                            UpdateVisualization(branchVizToken);
                        }
                    }

                    PublishMotionIssues(multiIssues);
                    isValid = multiIsValid;
                    massCustomizationResults = multiResults;
                    massCustomizationValidity = multiValidity;
                    UpdateMessage($"Mass-Customization: {branches.Length} programs generated");
                    // Stored only after all branches, so any early return above leaves the
                    // previous hash in place.
                    cmdHashBuffer = multiHash;
                }
                else
                {
                    // With commands and settings unchanged, only a moved slider is forwarded and
                    // nothing is simulated again.
                    if (simulationSlider != simBuffer)
                        HandleSimSliderUpdate(simulationSlider);
                }

                SetStandardOutputs(access);
                return;
            }

            int hash = ComputeCommandHash(commandList, access);
            // int.MinValue marks a failed hash and ends the solve.
            if (hash == int.MinValue) return;

            if (hash != cmdHashBuffer || freshSettings)
            {
                freshSettings = false;
                lastErrorMessage = null;

                var task = new Task
                {
                    TaskType = TaskType.ExecuteOnSimulationSuccessTask,
                };
                foreach (var c in commandList)
                {
                    if (!ValidateMotionDof(c, robotDof, access)) return;
                    task.Commands.Add(c);
                }
                task.Name = $"Parametric Robot Control: {task.Commands.Count} motion groups / commands.";
                UpdateMessage($"Adding task {task.Name}");
                simFeedback = RunTask(task, settings);

                UpdateToolpath(simFeedback.Result);
                PublishMotionIssues(task, simFeedback.Result);
                UpdateMessage("Simulation ready");

                if (simFeedback.ConnectionFeedback.Status != Status.Success)
                {
                    lastErrorMessage = $"Error while adding task: {simFeedback.ConnectionFeedback.Message}";
                    access.AddError(lastErrorMessage);
                }

                // A missing result counts as valid, matching the branch loop.
                isValid = simFeedback.Result is null || simFeedback.Result.IsValid;

                // Only non-empty code is written, as .xml, named from the current settings.
                if (simFeedback.Result?.Code != null && simFeedback.Result.Code.Length > 0)
                {
                    WriteToFile(simFeedback.Result, settings, ".xml", access);
                }

                // The slider is cast to float and the async call is waited on synchronously, so
                // the solve blocks until the server returns the visualization state.
                var vizToken = client.UpdateRobot(
                    (float)simulationSlider, includeVariables: false)
                    .GetAwaiter().GetResult();
                UpdateVisualization(vizToken);
                cmdHashBuffer = hash;
            }
            else
            {
                if (simulationSlider != simBuffer)
                    HandleSimSliderUpdate(simulationSlider);
            }

            SetStandardOutputs(access);
        }

        /// <summary>
        /// Only PTP motion groups are checked: their DOF entry must be absent, empty, or equal to
        /// the robot's axis count as text. For example, a DOF of 6 against 7 axes adds an error and
        /// returns false. Every other command type passes.
        /// </summary>
        private static bool ValidateMotionDof(ICommand cmd, int robotDof, IDataAccess access)
        {
            if (cmd.Type == CommandType.PTPGroup)
            {
                var dof = ((PTPMotionGroup)cmd).Data.Data
                    .GetValueOrDefault("DOF", "");
                if (dof.Length > 0 && dof != robotDof.ToString())
                {
                    access.AddError($"Only use {robotDof}-DOF axis motions for a {robotDof}-DOF robot");
                    return false;
                }
            }
            return true;
        }
    }
}
#pragma warning restore CS0618
