/*
 * Grasshopper 2 component that simulates IGUS robots through a server client and writes the
 * generated program code to .xml files. Each solution checks the license, reads the six inputs by
 * index, validates the robot brand and flattens the command tree. It then connects and, when the
 * robot hash changes or a setup is forced, sets the robot up again. It then shows a home state for
 * an empty pipeline, runs one task per branch in mass-customization mode, or runs one task for all
 * commands. Fields kept between solutions (cmdHashBuffer, simBuffer, freshSettings,
 * lastErrorMessage) decide whether to re-simulate or only move the simulation slider.
 */
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GH2.Static;
using ZENTANOR.GRPC.Client;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.GH2.Components.Core
{
    [IoId("6c321531-f4d9-4f1a-abd8-a10fc2233e23")]
    public sealed class Core_IGUS : Abstract.Core
    {
        /// <summary>
        /// Cached in a static field, so the lock badge reflects the license state at the first icon
        /// request and is not rebuilt if the license changes later in the session.
        /// </summary>
        private static IIcon? _icon;
        protected override IIcon IconInternal => _icon ??= CreateIcon();

        /// <summary>Brand-specific icon loaded from an embedded resource, with a lock badge when unlicensed.</summary>
        private static IIcon CreateIcon()
        {
            Eto.Drawing.Bitmap bitmap =
                Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.igus_zentanor.png", typeof(Core_IGUS));
            // Show the lock overlay only when there is no valid, non-community lease.
            LicenseState? ls = Configuration.LicenseState;
            // The property pattern is false for a null license state, an invalid one or a
            // community one, so each of those cases gets the locked icon.
            bool unlocked = ls is { IsValid: true, IsCommunity: false };
            return AbstractIcon.FromBitmap(unlocked ? new[] { bitmap } : new[] { BitmapOperations.OverlayLockBadge(bitmap) });
        }

        /// <summary>
        /// Parameterless constructor for a newly placed component; the display name, description,
        /// category, position and rank all go to the base class.
        /// </summary>
        public Core_IGUS() : base(new Nomen(
            "Core IGUS",
            "Core component for simulating IGUS ReBel robots and generating XML code. Preview. Requires license.",
            "ZENTANOR", "01 | Core",
            7, // COM wall position
            Rank.Primary)) { }

        /// <summary>
        /// Rebuilds the component from stored data through the base class.
        /// </summary>
        public Core_IGUS(IReader reader) : base(reader) { }
      
        protected override void AddInputs(InputAdder inputs)
        {
            // Process reads inputs by position (0 to 5), so reordering these calls means changing
            // every GetItem and GetTree index there.
            inputs.AddNumber("Simulation Slider", "SIM", "Simulation slider (0-1).", Access.Item).Set(new[] { 0.0 });
            inputs.AddText("Server IP:Port", "IP:PORT", "Server address.", Access.Item).Set(new[] { "https://127.0.0.1:5001" });
            inputs.AddGeneric("ZENTANOR Commands", "CMDS", "ZENTANOR Commands.", Access.Tree, Requirement.Required);
            inputs.AddGeneric("Robot", "ROBOT", "Robot definition.", Access.Item);
            inputs.AddGeneric("Tool Library", "TOOLS", "Tool Library.", Access.Tree, Requirement.Required);
            inputs.AddGeneric("Collision Geometry", "COLLISION", "Collision Geometry from the Collision Geometry Builder.", Access.Item, Requirement.Required);
        }

        protected override void AddOutputs(OutputAdder outputs)
        {
            // Output order matters in the same way for whatever fills them by index.
            outputs.AddBoolean("Simulation Validity", "VALID", "TRUE if the simulation is valid.", Access.Tree);
            outputs.AddGeneric("Simulation Result", "SIM", "Result of the ZENTANOR simulation.", Access.Tree);
            outputs.AddGeneric("Visualization Reference", "VIZ", "Visualization reference for the Visualizer.", Access.Item);
        }
        
        /// <inheritdoc />
        protected override void Process(IDataAccess access)
        {
            // Check for valid Configuration
            if (!Configuration.HasFullLicense())
            {
                // Returning here skips error replay, connection and outputs entirely.
                access.AddError("This component requires a full ZENTANOR license.");
                return;
            }

            // Report the last error message once, then clear it
            if (lastErrorMessage != null)
                access.AddError(lastErrorMessage);
            // Cleared whether or not it was reported, so a stored error appears in exactly one
            // later solution unless it is set again.
            lastErrorMessage = null;
            
            // Initialize the conduit if it does not exist
            InitializeConduit();
            
            // --------------------------------------
            // --- INPUTS ---
            // --------------------------------------
            
            access.GetItem(0, out double simValue);
            access.GetItem(1, out string ipInput);
            // May be null here; CheckCommandInput on input 2 decides later whether to stop.
            access.GetTree(2, out Tree<ICommand>? cmdTree);
            
            // Robot input
            access.GetItem(3, out IRobotProperties? robot);
            
            // Tool arrays
            Tool[]? toolArray = null;
            // Only non-null tools are kept; an empty or all-null tree leaves toolArray null, which
            // is passed on as an empty array.
            access.GetTree(4, out Tree<Tool>? toolTree);
            if (toolTree != null)
            {
                var items = new System.Collections.Generic.List<Tool>();
                foreach (var tool in toolTree.NonNullItems) items.Add(tool);
                if (items.Count > 0) toolArray = items.ToArray();
            }
            
            // Collision geometry - try to get, but optional
            PolyMesh? collisionGeometry = null;
            // Any exception from reading input 5 is swallowed and leaves collisionGeometry null,
            // so the run goes on without collision geometry.
            try { access.GetItem(5, out collisionGeometry); } catch { /* Optional input */ }
            
            // A missing robot ends the solution silently, with no error and no outputs set.
            if (robot == null) return;
            if (!ValidateRobotBrand(robot, expectedBrandPrefix: "IGUS", access: access)) return;
            
            // --------------------------------------
            // --- OPERATION ---
            // --------------------------------------
            
            // Check the ZENTANOR command input
            if (!CheckCommandInput(access, 2)) return;
            
            // Flatten / tag commands
            var commands = FlattenCommandTree(cmdTree);
            
            // Treat empty pipelines as a home / no-op call.
            bool emptyPipeline = commands.Count == 0;

            // Robot definition - get the hash and the tools
            var (robotHash, tools) = CollectRobotHashAndTools(robot, toolArray ?? [], collisionGeometry, access);
            // A null tool set means CollectRobotHashAndTools failed, so processing stops here.
            if (tools == null) return;
            
            // Check the force setup input
            bool forceSetupBool = CheckForceSetup();
            
            // Robot connection
            if (!EnsureConnection(ipInput, access)) return;
            
            // Check if the settings have changed
            CheckSettingsOverrideChanged(access);
            
            // Set up the robot again if connected to the same address and the robot changed or a setup is forced
            bool needsSetup = connectFeedback is { Status: Status.Success } & actIP == ipInput &
                              (robotHash != robotHashBuffer || forceSetupBool);
            // The bools are joined with non-short-circuit &, so every operand is evaluated. Setup
            // needs a successful connection to the same address as the current input and either a
            // changed robot hash or a forced setup. A failed setup aborts the solution.
            if (needsSetup && !PerformRobotSetup(robot, tools, collisionGeometry, "IGUS.IGUS_Driver", robotHash, access, setupPrefix: "igus"))
                return;
            
            // --------------------------------------
            // --- COMPUTE ---
            // --------------------------------------
            
            // Check if the settings have been overridden
            var overriddenSettings = ApplySettingsOverride(access);

            // HOME state: no commands were queued.
            // Short-circuit the sim — the robot visualizer will see the home state.
            if (emptyPipeline)
            {
                // With no commands, the toolpath is cleared and the visualizer gets a default home
                // state instead of a simulation.
                UpdateToolpath(null);
                UpdateVisualization(CreateDefaultHomeState());
                UpdateMessage("Ready - connect ZENTANOR Commands to simulate");
                // -1 acts as a sentinel so the first non-empty command set is always simulated.
                cmdHashBuffer = -1;   // force a fresh sim once the next group arrives
                SetStandardOutputs(access);
            }
            // No change in commands, settings, robot ---> update the sim slider
            // Yes, a change ---> process with the new robot definition
            else if (massCustomization && cmdTree != null && cmdTree.PathCount > 1)
            {
                // --- MASS CUSTOMIZATION MODE: process each branch separately ---
                cmdTree.ToArrays(out ICommand?[][] branches);
                // Mass-customization mode is used only when there is more than one path. The
                // branched hash is compared with the stored one, so an unchanged tree with
                // unchanged settings falls through to the slider branch.
                int hash = ComputeBranchedIdentityHash(branches);
                if (hash != cmdHashBuffer || freshSettings)
                {
                    freshSettings = false;
                    lastErrorMessage = null;
                    var results = new System.Collections.Generic.List<SimulationResult?>();
                    var validities = new System.Collections.Generic.List<bool>();
                    bool allValid = true;
                    var motionIssues = new MotionIssueCollector();
                    string baseProgram = overriddenSettings.ContainsKey("ProgramName")
                        ? StripIndexSuffix(overriddenSettings["ProgramName"])
                        : "";
                    // Copying the settings lets each branch overwrite ProgramName without changing
                    // overriddenSettings.
                    var programSettings = new System.Collections.Generic.Dictionary<string, string>(overriddenSettings);
                    for (int i = 0; i < branches.Length; i++)
                    {
                        var branch = branches[i];
                        // Null or empty branches are skipped but still use up an index. Program
                        // numbers can therefore have gaps, and the results and validity lists can
                        // be shorter than the branch array.
                        if (branch is not { Length: > 0 }) continue;
                        // Example: base "Part" and i = 0 give "Part_0001", and i = 11 gives
                        // "Part_0012". With no ProgramName setting the base is empty and the name
                        // is "_0001".
                        programSettings["ProgramName"] = $"{baseProgram}_{i + 1:D4}";
                        var task = new Task { TaskType = TaskType.ExecuteOnSimulationSuccessTask };
                        foreach (var cmd in branch) if (cmd != null) task.Commands.Add(cmd);
                        task.Name = $"Mass-Customization branch {i + 1}: {task.Commands.Count} commands.";
                        UpdateMessage($"Processing branch {i + 1} of {branches.Length}");
                        var fb = RunTask(task, programSettings);
                        if (fb.Result != null)
                            motionIssues.Add(task, fb.Result, i);
                        // A missing result counts as valid; only an explicit IsValid of false
                        // clears allValid.
                        bool valid = fb.Result == null || fb.Result.IsValid;
                        if (!valid) allValid = false;
                        // A connection error is recorded per branch; the loop goes on, and
                        // lastErrorMessage keeps only the last failing branch.
                        if (fb.ConnectionFeedback.Status != Status.Success)
                        {
                            lastErrorMessage = $"Error in branch {i + 1}: {fb.ConnectionFeedback.Message}";
                            access.AddError(lastErrorMessage);
                        }
                        if (fb.Result?.Code is { Length: > 0 })
                            WriteToFile(fb.Result, programSettings, ".xml", access);
                        results.Add(fb.Result);
                        validities.Add(valid);
                        // Only branch 0 sets simFeedback, the toolpath and the visualization. If
                        // branch 0 is skipped as empty, none of them is updated in this run.
                        if (i == 0)
                        {
                            simFeedback = fb;
                            UpdateToolpath(simFeedback.Result);
                            // Blocks synchronously on the client call, with the slider value
                            // narrowed to float.
                            UpdateVisualization(client.UpdateRobot((float)simValue, false, false).GetAwaiter().GetResult());
                        }
                    }
                    PublishMotionIssues(motionIssues);
                    isValid = allValid;
                    massCustomizationResults = results;
                    massCustomizationValidity = validities;
                    UpdateMessage($"Mass-Customization: {branches.Length} programs generated");
                    // The hash is stored only after every branch has run, so the next unchanged
                    // solution takes the slider path.
                    cmdHashBuffer = hash;
                }
                else if (simValue != simBuffer)
                {
                    // Without a command or settings change, only a moved slider triggers work.
                    HandleSimSliderUpdate(simValue);
                }
                SetStandardOutputs(access);
            }
            else
            {
                var taskHash = ComputeCommandHash(commands, access);
                // int.MinValue is the failure sentinel from ComputeCommandHash, which has already
                // reported the error.
                if (taskHash == int.MinValue)
                    return;   // error already added to access

                // freshSettings forces a re-simulation even when the command hash is unchanged,
                // and it is reset at once so it fires only once.
                if (taskHash != cmdHashBuffer || freshSettings)
                {
                    freshSettings = false;
                    lastErrorMessage = null;
                    // Add a task
                    Task task = new() { TaskType = TaskType.ExecuteOnSimulationSuccessTask };
                    foreach (var cmd in commands)
                        task.Commands.Add(cmd);
                    task.Name = $"Parametric Robot Control: {task.Commands.Count} motion groups / commands.";
                    UpdateMessage($"Adding task {task.Name}");
                    simFeedback = RunTask(task, overriddenSettings);
                    UpdateToolpath(simFeedback.Result);
                    PublishMotionIssues(task, simFeedback.Result);
                    UpdateMessage("Simulation ready");
                    if (simFeedback.ConnectionFeedback.Status != Status.Success)
                    {
                        lastErrorMessage = $"Error while adding task: {simFeedback.ConnectionFeedback.Message}";
                        access.AddError(lastErrorMessage);
                    }
                    // As in mass-customization mode, a null result is treated as valid.
                    isValid = simFeedback.Result == null || simFeedback.Result.IsValid;
                    if (simFeedback.Result?.Code is { Length: > 0 })
                        WriteToFile(simFeedback.Result, overriddenSettings, ".xml", access);
                    // Positions the robot at the current slider value right after simulating, so
                    // the view matches the slider without a separate slider update.
                    UpdateVisualization(client.UpdateRobot((float)simValue, false, false).GetAwaiter().GetResult());
                    // Stored last, after the task has run and its code has been written.
                    cmdHashBuffer = taskHash;
                }
                else if (simValue != simBuffer)
                {
                    HandleSimSliderUpdate(simValue);
                }
                SetStandardOutputs(access);
            }
        }
    }
}
