/*
 * Runs UR robot simulations as a Grasshopper 2 component: it checks the license, reads commands, a
 * UR robot, tools and an optional collision mesh, then talks to a simulation server through the
 * shared client. It sets up the robot on the server when the robot hash changes or a forced setup
 * is requested, applies settings overrides and runs the commands as one task. It can also run one
 * task per tree branch in mass customization mode. Generated code is written to file, and the
 * outputs are published. Hash buffers and the fresh-settings flag skip reruns when nothing
 * changed, so then a moved slider only re-poses the robot.
 */
using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GH2.Static;
using ZENTANOR.GRPC.Client;

namespace ZENTANOR.GH2.Components.Core;

[IoId("67404f77-e6c0-49ff-b7bc-32af07c3ae47")]
public sealed class Core_UR : ZENTANOR.GH2.Components.Abstract.Core
{
    /// <summary>
    /// Cached in a static field, so it is shared by every instance and built once; the license
    /// state at that first request decides the badge for the rest of the session.
    /// </summary>
    private static IIcon? _icon;

    protected override IIcon IconInternal => _icon ??= CreateIcon();

    private static IIcon CreateIcon()
    {
        var bmp = Bitmap.FromResource("ZENTANOR.GH2.Resources.ur_zentanor.png", typeof(Core_UR));
        var license = Configuration.LicenseState;
        // Only a valid, non-community license gets the plain icon; an invalid or community license
        // gets the lock badge overlay.
        return license is { IsValid: true, IsCommunity: false }
            ? AbstractIcon.FromBitmap(bmp)
            : AbstractIcon.FromBitmap(BitmapOperations.OverlayLockBadge(bmp));
    }

    public Core_UR()
        : base(new Nomen(
            name: "Core UR",
            description: "Core component for simulating UR robots and " +
                         "generating URScript code. Preview. " +
                         "Requires license.",
            category: "ZENTANOR",
            subcategory: "01 | Core",
            order: 5,
            rank: Rank.Tertiary))
    {
    }

    public Core_UR(IReader reader) : base(reader)
    {
    }

    /// <summary>
    /// Process reads inputs by position, so this order (0 slider through 5 collision) must stay in
    /// step with the GetItem and GetTree indices there.
    /// </summary>
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddNumber("Simulation Slider", "SIM", "Simulation slider (0-1).").Set(0.0);
        inputs.AddText("Server IP:Port", "IP:PORT", "Server address.").Set("https://127.0.0.1:5001");
        inputs.AddGeneric("ZENTANOR Commands", "CMDS", "ZENTANOR Commands.", Access.List, Requirement.RequiredTree);
        inputs.AddGeneric("Robot", "ROBOT", "Robot definition.");
        inputs.AddGeneric("Tool Library", "TOOLS", "Tool Library.", Access.List, Requirement.RequiredTree);
        inputs.AddGeneric("Collision Geometry", "COLLISION", "Collision Geometry from the " +
                                                             "Collision Geometry Builder.", Access.Item,
            Requirement.RequiredTree);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddBoolean("Simulation Validity", "VALID", "TRUE if the simulation is valid.", Access.List);
        outputs.AddGeneric("Simulation Result", "SIM", "Result of the ZENTANOR simulation.", Access.List);
        outputs.AddGeneric("Visualization Reference", "VIZ", "Visualization reference for the Visualizer.");
    }

    protected override void Process(IDataAccess access)
    {
        // Returns before any output is set, so nothing is produced without a full license.
        if (!Configuration.HasFullLicense())
        {
            access.AddError("This component requires a full ZENTANOR license.");
            return;
        }

        // An error stored during the previous solve is reported once here and then cleared. A
        // server error therefore still shows on the next run even when the hash check skips the
        // simulation.
        if (lastErrorMessage is not null)
            access.AddError(lastErrorMessage);
        lastErrorMessage = null;

        InitializeConduit();

        access.GetItem(0, out double simValue);
        access.GetItem(1, out string serverIP);

        Tree<ICommand>? inputCommandTree = null;
        access.GetTree<ICommand>(2, ref inputCommandTree);
        access.GetItem(3, out IRobotProperties? customRobot);
        Tool[]? toolList = null;
        Tree<Tool>? toolTree = null;
        access.GetTree<Tool>(4, ref toolTree);
        // Only non-null tools are kept; an empty tool tree leaves toolList null, which becomes an
        // empty array when tools are collected.
        if (toolTree is not null)
        {
            var toolBufferList = new List<Tool>();
            foreach (var tool in toolTree.NonNullItems) toolBufferList.Add(tool);
            if (toolBufferList.Count > 0) toolList = toolBufferList.ToArray();
        }

        ZENTANOR.Core.Geometry.PolyMesh? mesh = null;
        // The collision mesh is optional: any exception while reading it is swallowed and mesh
        // stays null.
        try
        {
            access.GetItem(5, out mesh);
        }
        catch
        {
        }

        // Without a robot the component stops quietly and sets no outputs.
        if (customRobot is null) return;

        if (!ValidateRobotBrand(customRobot, "UR", access)) return;

        if (!CheckCommandInput(access, 2)) return;

        var cmds = FlattenCommandTree(inputCommandTree);

        var anyCommands = cmds.Count > 0;

        var (robotHash, toolDict) = CollectRobotHashAndTools(customRobot, toolList ?? Array.Empty<Tool>(), mesh, access);
        // A null tool dictionary means collection failed, so processing stops here.
        if (toolDict is null) return;

        var forceSetup = CheckForceSetup();

        if (!EnsureConnection(serverIP, access)) return;

        CheckSettingsOverrideChanged(access);

        // The single & binds tighter than &&, so this reads (connected & same address) && (hash
        // changed || forced setup); setup only runs against a live connection to the address just
        // requested.
        var newRobot = connectFeedback.Status == Status.Success & actIP == serverIP && (robotHash != robotHashBuffer || forceSetup);

        if (newRobot)
        {
            if (!PerformRobotSetup(customRobot, toolDict, mesh, "UR.UR_Driver", robotHash, access, "ur"))
                return;
        }

        var settingsOverride = ApplySettingsOverride(access);

        // With no commands the preview returns to the default home state instead of simulating.
        if (!anyCommands)
        {
            UpdateToolpath(null);
            UpdateVisualization(CreateDefaultHomeState());
            UpdateMessage("Ready - connect ZENTANOR Commands to simulate");
            // Reset so connecting commands again always runs a fresh simulation even if they hash
            // the same as before.
            cmdHashBuffer = -1;
            SetStandardOutputs(access);
            return;
        }

        // ---------------------------------------------
        // Mass Customization
        // ---------------------------------------------
        if (massCustomization && inputCommandTree is not null && inputCommandTree.PathCount > 1)
        {
            inputCommandTree.ToArrays(out var cmdArrays);
            var hashBuffer = ComputeBranchedIdentityHash(cmdArrays);

            // The batch is skipped only when the branch hash matches the last run and no fresh
            // settings are pending; either change triggers a full rerun of every branch.
            if (!(hashBuffer == cmdHashBuffer & !freshSettings))
            {
                freshSettings = false;
                lastErrorMessage = null;
                var results = new List<SimulationResult>();
                var validDivisions = new List<bool>();
                var allDivisionsValid = true;

                var issues = new MotionIssueCollector();
                // Any existing index suffix is stripped first so reruns don't stack suffixes;
                // branch d gets a four-digit one-based index, e.g. d=0 gives "_0001".
                var baseProgramName = settingsOverride.ContainsKey("ProgramName")
                    ? StripIndexSuffix(settingsOverride["ProgramName"])
                    : "";

                // All divisions share identical settings - clone once instead
                // of rebuilding the dictionary (and its string concatenations)
                // for every branch
                var divisionSettings = new Dictionary<string, string>(settingsOverride);

                for (var d = 0; d < cmdArrays.Length; d++)
                {
                    var cmdArr = cmdArrays[d];
                    // Empty branches are skipped but keep their index, so program numbers follow
                    // the tree paths and can have gaps; results then have fewer entries than there
                    // are paths.
                    if (cmdArr is null || cmdArr.Length == 0) continue;

                    divisionSettings["ProgramName"] = baseProgramName + "_" + (d + 1).ToString("D4");

                    var newTask = new ZENTANOR.Core.Commands.Task();
                    // Each branch becomes its own task of this type, holding that branch's
                    // non-null commands in order.
                    newTask.TaskType = TaskType.ExecuteOnSimulationSuccessTask;
                    foreach (var cmd in cmdArr)
                        if (cmd is not null)
                            newTask.Commands.Add(cmd);

                    newTask.Name = "Mass-Customization branch " + (d + 1) + ": " + newTask.Commands.Count +
                                          " commands.";

                    UpdateMessage("Processing branch " + (d + 1) + " of " + cmdArrays.Length);
                    var feedback = RunTask(newTask, divisionSettings);

                    // Issues are tagged with the branch index d so they can be traced back to
                    // their tree path.
                    if (feedback.Result is not null) issues.Add(newTask, feedback.Result, d);
                    // A branch with no result counts as valid; one invalid branch makes the whole
                    // batch invalid.
                    var divValid = feedback.Result is null || feedback.Result.IsValid;
                    if (!divValid) allDivisionsValid = false;

                    // A failed branch is reported right away, but lastErrorMessage keeps only the
                    // last failing branch for the next solve.
                    if (feedback.ConnectionFeedback.Status != Status.Success)
                    {
                        lastErrorMessage = "Error in branch " + (d + 1) + ": " +
                                           feedback.ConnectionFeedback.Message;
                        access.AddError(lastErrorMessage);
                    }

                    if (feedback.Result?.Code is not null && feedback.Result.Code.Length > 0)
                    {
                        // The extension comes from the unmodified settings, since only ProgramName
                        // differs between branches.
                        WriteToFile(feedback.Result, divisionSettings, UrCodeExtension(settingsOverride), access);
                    }

                    results.Add(feedback.Result);
                    validDivisions.Add(divValid);

                    // Only the first branch drives the toolpath and the robot preview; if branch 0
                    // is empty, none is shown in this pass.
                    if (d == 0)
                    {
                        simFeedback = feedback;
                        UpdateToolpath(simFeedback.Result);
                        // Blocks until the server returns the robot state at the slider position.
                        UpdateVisualization(client.UpdateRobot((float)simValue).GetAwaiter().GetResult());
                    }
                }

                PublishMotionIssues(issues);

                isValid = allDivisionsValid;
                massCustomizationResults = results;
                massCustomizationValidity = validDivisions;
                // The count includes empty, skipped branches, so it can exceed the number of
                // programs written.
                UpdateMessage("Mass-Customization: " + cmdArrays.Length + " programs generated");
                // Stored only after the whole loop, so an interrupted batch reruns on the next
                // solve.
                cmdHashBuffer = hashBuffer;
            }
            else if (simValue != simBuffer)
            {
                // Unchanged commands and settings with a moved slider only re-pose the robot from
                // the existing simulation.
                HandleSimSliderUpdate(simValue);
            }

            SetStandardOutputs(access);
            return;
        }

        // ---------------------------------------------
        // Standard processing
        // ---------------------------------------------
        var cmdHash = ComputeCommandHash(cmds, access);
        // int.MinValue signals that hashing failed; the component stops without setting outputs.
        if (cmdHash == int.MinValue) return;

        // Same skip rule as the mass customization path: rerun only when the command hash changed
        // or new settings are pending.
        if (!(cmdHash == cmdHashBuffer & !freshSettings))
        {
            freshSettings = false;
            lastErrorMessage = null;
            var newTask = new ZENTANOR.Core.Commands.Task();
            newTask.TaskType = TaskType.ExecuteOnSimulationSuccessTask;
            // The flattened commands from all branches run as one task.
            foreach (var cmd in cmds) newTask.Commands.Add(cmd);
            newTask.Name = "Parametric Robot Control: " + newTask.Commands.Count + " motion groups / commands.";

            UpdateMessage("Adding task " + newTask.Name);
            simFeedback = RunTask(newTask, settingsOverride);

            UpdateToolpath(simFeedback.Result);
            PublishMotionIssues(newTask, simFeedback.Result);
            UpdateMessage("Simulation ready");

            if (simFeedback.ConnectionFeedback.Status != Status.Success)
            {
                lastErrorMessage = "Error while adding task: " + simFeedback.ConnectionFeedback.Message;
                access.AddError(lastErrorMessage);
            }

            // A missing result counts as valid, matching the per-branch rule above.
            isValid = simFeedback.Result is null || simFeedback.Result.IsValid;
            if (simFeedback.Result?.Code is not null && simFeedback.Result.Code.Length > 0)
            {
                WriteToFile(simFeedback.Result, settingsOverride, UrCodeExtension(settingsOverride), access);
            }

            UpdateVisualization(client.UpdateRobot((float)simValue).GetAwaiter().GetResult());

            // Saving the hash after a run, even a failed one, prevents retries until the commands
            // or settings change.
            cmdHashBuffer = cmdHash;
        }
        else if (simValue != simBuffer)
        {
            HandleSimSliderUpdate(simValue);
        }

        SetStandardOutputs(access);
    }

    /// <summary>
    /// Picks the URScript file extension from the PolyscopeVersion override.
    /// </summary>
    private static string UrCodeExtension(Dictionary<string, string> settings)
    {
        // A missing PolyscopeVersion key gives null, and FileExtension receives that null.
        settings.TryGetValue("PolyscopeVersion", out var poly);
        return ZENTANOR.Library.Drivers.UR.UR_Driver.FileExtension(poly);
    }
}
