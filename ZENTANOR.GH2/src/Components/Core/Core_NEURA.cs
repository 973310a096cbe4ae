/*
 * Drives a robot through a simulation server from Grasshopper and writes the generated code as
 * Python or JSON files. Each solve checks the license, reads the inputs and verifies the robot
 * brand. It then sets the robot up on the server when the robot hash changes or a setup is forced,
 * and simulates the commands. Base-class state kept between solves holds the hashes, the last
 * error and the simulation feedback, so unchanged commands and settings only move the simulation
 * slider. With mass customization on and more than one tree path, each branch is simulated and
 * written as its own numbered program; otherwise all commands form one task.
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
    /// Simulates a NEURA robot and generates Python or NeuraPy JSON code.
    /// </summary>
    [IoId("6496444b-77cf-4a48-aed9-991a4698a37b")]
    public sealed class Core_NEURA : Abstract.Core
    {
        /// <summary>
        /// Shared by every instance and built only on first access, so the badge shown depends on
        /// the license state at that moment.
        /// </summary>
        private static IIcon _icon;
        protected override IIcon IconInternal => _icon ??= CreateIcon();

        private static IIcon CreateIcon()
        {
            var bitmap = Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.neura_zentanor.png", typeof(Core_NEURA));
            var license = ZENTANOR.GH2.Static.Configuration.LicenseState;
            // The lock badge is skipped only for an existing, valid, non-community license; a null
            // license state gets the badge.
            if (license != null && license.IsValid && !license.IsCommunity)
                return AbstractIcon.FromBitmap(bitmap);
            return AbstractIcon.FromBitmap(ZENTANOR.GH2.Static.BitmapOperations.OverlayLockBadge(bitmap));
        }

        public Core_NEURA() : base(
            new Nomen(
                "Core NEURA",
                "Core component for simulating NEURA robots and generating code. Experimental. Requires license.",
                "ZENTANOR",
                "01 | Core",
                4, Rank.MainParams))
        { }

        public Core_NEURA(IReader reader) : base(reader) { }

        protected override void AddInputs(InputAdder inputs)
        {
            // Registration order fixes the indices Process reads: slider 0, address 1, commands 2,
            // robot 3, tools 4, collision 5.
            inputs.AddNumber("Simulation Slider", "SIM", "Simulation slider (0-1).", access: Grasshopper2.Parameters.Access.Item).Set(0);
            inputs.AddText("Server IP:Port", "IP:PORT", "Server address.", access: Grasshopper2.Parameters.Access.Item).Set("https://127.0.0.1:5001");
            inputs.AddGeneric("ZENTANOR Commands", "CMDS", "ZENTANOR Commands.", access: Grasshopper2.Parameters.Access.Tree, requirement: Grasshopper2.Parameters.Requirement.Mandatory);
            inputs.AddGeneric("Robot", "ROBOT", "Robot definition.", access: Grasshopper2.Parameters.Access.Item);
            inputs.AddGeneric("Tool Library", "TOOLS", "Tool Library.", access: Grasshopper2.Parameters.Access.Tree, requirement: Grasshopper2.Parameters.Requirement.Mandatory);
            inputs.AddGeneric("Collision Geometry", "COLLISION", "Collision Geometry from the Collision Geometry Builder.", access: Grasshopper2.Parameters.Access.Item, requirement: Grasshopper2.Parameters.Requirement.Mandatory);
        }

        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddBoolean("Simulation Validity", "VALID", "TRUE if the simulation is valid.", Grasshopper2.Parameters.Access.Tree);
            outputs.AddGeneric("Simulation Result", "SIM", "Result of the ZENTANOR simulation.", Grasshopper2.Parameters.Access.Tree);
            outputs.AddGeneric("Visualization Reference", "VIZ", "Visualization reference for the Visualizer.");
        }

        protected override void Process(IDataAccess access)
        {
            if (!ZENTANOR.GH2.Static.Configuration.HasFullLicense())
            {
                access.AddError("This component requires a full ZENTANOR license.");
                return;
            }

            // An error stored during the previous solve is reported once more, then cleared; later
            // steps store it again if the problem remains.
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
            // Null tool items are dropped; an absent or empty tree leaves additionalTools null,
            // which is later replaced by an empty array.
            if (toolTree != null)
            {
                var list = new System.Collections.Generic.List<Tool>();
                foreach (var t in toolTree.NonNullItems) list.Add(t);
                if (list.Count > 0) additionalTools = list.ToArray();
            }
            PolyMesh collisionGeometry = null;
            // Any exception while reading collision geometry is swallowed and the solve continues
            // without it.
            try { access.GetItem(5, out collisionGeometry); }
            catch { collisionGeometry = null; }
            // No robot ends the solve silently, with no error and no outputs set.
            if (robotProperties is null)
                return;

            if (!ValidateRobotBrand(robotProperties, "NEURA", access))
                return;

            // Any axis count is accepted; a robot without AxisCenter is treated as seven-axis for
            // the DOF check.
            var robotDof = robotProperties.AxisCenter?.Length ?? 7;

            if (!CheckCommandInput(access, 2))
                return;

            // Flattening merges every branch; an empty list leads to the no-commands path only
            // after the connection is handled.
            var commandList = FlattenCommandTree(commandTree);
            var commandValid = commandList.Count > 0;

            var (robotHash, toolLibrary) = CollectRobotHashAndTools(
                robotProperties,
                additionalTools ?? Array.Empty<Tool>(),
                collisionGeometry,
                access);
            // A null tool library signals a failure in the collection step and stops the solve.
            if (toolLibrary is null)
                return;

            var forceSetup = CheckForceSetup();

            if (!EnsureConnection(address, access))
                return;

            CheckSettingsOverrideChanged(access);

            // Setup needs a successful connection to the same address as the input, plus a changed
            // robot hash or a forced setup.
            var inputChange = connectFeedback.Status == ZENTANOR.Core.Classes.Status.Success
                              && actIP == address
                              && (robotHash != robotHashBuffer || forceSetup);

            if (inputChange)
            {
                if (!PerformRobotSetup(robotProperties, toolLibrary, collisionGeometry,
                                       "NEURA.NEURA_SIM_Driver", robotHash, access, "neura"))
                    return;
            }

            var settings = ApplySettingsOverride(access);

            if (!commandValid)
            {
                // With no commands, the toolpath is cleared and the robot shows its default home
                // state. The hash is set to -1, so reconnecting commands simulates again unless
                // the new hash equals -1.
                UpdateToolpath(null);

                UpdateVisualization(CreateDefaultHomeState());
                UpdateMessage("Ready - connect ZENTANOR Commands to simulate");
                cmdHashBuffer = -1;
                SetStandardOutputs(access);
                return;
            }

            // Only a tree with more than one path is split into separate programs; a single path
            // uses the one-task path below.
            if (massCustomization && commandTree != null && commandTree.PathCount > 1)
            {
                commandTree.ToArrays(out var branches);
                // This branch hash, together with freshSettings, decides between a full
                // re-simulation of every branch and a slider-only update.
                int multiHash = ComputeBranchedIdentityHash(branches);

                if (multiHash != cmdHashBuffer || freshSettings)
                {
                    freshSettings = false;
                    lastErrorMessage = null;

                    var multiResults = new List<SimulationResult>();
                    var multiValidity = new List<bool>();
                    bool multiIsValid = true;

                    var multiIssues = new MotionIssueCollector();

                    // Example: if the stripped base name is Cell, branch index 0 is written as
                    // Cell_0001 and index 9 as Cell_0010.
                    string multiProgramName = settings.ContainsKey("ProgramName")
                        ? StripIndexSuffix(settings["ProgramName"]) : "";

                    // A single copy is reused for all branches with only ProgramName overwritten,
                    // leaving the shared settings unchanged.
                    var branchSettings = new Dictionary<string, string>(settings);

                    for (int branchIndex = 0; branchIndex < branches.Length; branchIndex++)
                    {
                        var branchCmds = branches[branchIndex];
                        // Skipped branches still consume their index, so numbering follows tree
                        // positions and the result lists may be shorter than the branch count.
                        if (branchCmds == null || branchCmds.Length == 0) continue;

                        branchSettings["ProgramName"] = $"{multiProgramName}_{branchIndex + 1:D4}";

                        var branchTask = new Task
                        {
                            TaskType = TaskType.ExecuteOnSimulationSuccessTask,
                        };
                        foreach (var c in branchCmds)
                        {
                            if (c is null) continue;
                            // A DOF mismatch aborts the solve mid-loop; the hash is not stored, so
                            // the next solve retries all branches.
                            if (!ValidateMotionDof(c, robotDof, access)) return;
                            branchTask.Commands.Add(c);
                        }
                        branchTask.Name = $"Mass-Customization branch {branchIndex + 1}: {branchTask.Commands.Count} commands.";

                        UpdateMessage($"Processing branch {branchIndex + 1} of {branches.Length}");
                        var branchFb = RunTask(branchTask, branchSettings);

                        if (branchFb.Result != null)
                            multiIssues.Add(branchTask, branchFb.Result, branchIndex);

                        // A branch with no result counts as valid; any invalid branch makes the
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
                            // The extension is .py unless the OutputFormat setting equals the JSON
                            // format value exactly. It is read from settings, which matches
                            // branchSettings since only ProgramName differs.
                            string multiExt = ".py";
                            if (settings.ContainsKey("OutputFormat") && settings["OutputFormat"] == "NeuraPy [JSON]") {
                                multiExt = ".json";
                            }
                            WriteToFile(branchFb.Result, branchSettings, multiExt, access);
                        }

                        multiResults.Add(branchFb.Result);
                        multiValidity.Add(branchValid);

                        // Only branch 0 sets the stored feedback, toolpath and visualization; if
                        // it is empty and skipped, none of them is updated here.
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
                    // Saved after the loop, so an early return leaves the previous hash and forces
                    // a rerun next solve.
                    cmdHashBuffer = multiHash;
                }
                else
                {
                    // Unchanged commands and settings lead only to a slider update when the slider
                    // moved.
                    if (simulationSlider != simBuffer)
                        HandleSimSliderUpdate(simulationSlider);
                }

                SetStandardOutputs(access);
                return;
            }

            int hash = ComputeCommandHash(commandList, access);
            // int.MinValue is the failure marker from hashing and ends the solve.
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

                // A null result is treated as valid, as in the branch loop.
                isValid = simFeedback.Result is null || simFeedback.Result.IsValid;

                if (simFeedback.Result?.Code != null && simFeedback.Result.Code.Length > 0)
                {
                    string fileExt = ".py";
                    if (settings.ContainsKey("OutputFormat") && settings["OutputFormat"] == "NeuraPy [JSON]") {
                        fileExt = ".json";
                    }
                    WriteToFile(simFeedback.Result, settings, fileExt, access);
                }

                // The async visualization call is awaited synchronously with the slider as float,
                // so the solve waits for the server.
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
        /// Only PTP motion groups are checked: their DOF text must be absent, empty or equal to the
        /// axis count. For example, a DOF of 7 on a 6-axis robot adds an error and returns false.
        /// Other commands always pass.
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
