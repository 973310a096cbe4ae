/*
 * Runs the example definition kss_krl.json in Grasshopper 2 against the fixture's server after
 * rewriting its JSON text. The server address is always replaced with the fixture's Url. The first
 * test also splices in a Visualizer, a frame and a named tool. It checks the validity output, the
 * motions in the .src file, and where the Visualizer places the tool as the core's slider moves.
 * The second test replaces the core with one restored with mass-customization on. It feeds the
 * core through a small Split component that regroups the same path commands into branches.
 */
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using GrasshopperIO;
using Rhino.Geometry;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH2.Components.Core;
using ZENTANOR.Server.Tests;

namespace ZENTANOR.GH2.Tests;

/// <summary>The README's definition against the server, with a tool for the Visualizer to show.</summary>
public class CoreTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public void CoreKssKrlSimulatesTheMotionsWritesTheirProgramAndTheVisualizerFollowsTheSlider()
    {
        // string.Replace changes nothing when its text is absent, so these rewrites depend on the
        // file's exact address, list openings and SmartPath entry. Each inserted fragment ends
        // with a comma so the file's own entries follow it.
        string json = File.ReadAllText("kss_krl.json").Replace("https://127.0.0.1:5001", server.Url)
            .Replace("\"components\": [", """
                "components": [ { "id": "viz", "type": "Visualizer" }, { "id": "frame", "type": "FrameFromEuler" },
                                { "id": "tool", "type": "CustomTool", "inputs": { "NAME": "gripper" } },
                """)
            .Replace("\"wires\": [", """
                "wires": [ { "from": "core.VIZ", "to": "viz.VIZ" }, { "from": "frame.FRAME", "to": "tool.TOOL FRAME" }, { "from": "tool.TOOL", "to": "core.TOOLS" },
                """)
            .Replace("""{ "id": "path", "type": "SmartPath" }""", """{ "id": "path", "type": "SmartPath", "inputs": { "TOOL ID": "gripper" } }""");
        var document = Definition.Load(json, out var components);
        var c = components.ToDictionary(c => c.Id, c => c.Component);
        // The box spans z 0 to 50 in the tool's frame, so its centre is 25 mm along the tool from
        // the flange.
        document.SetValue(c["tool"], 1, ComponentTests.Box(new BoundingBox(-10, -10, 0, 10, 10, 50)));
        Assert.True(document.Solve(1000));

        var core = c["core"];
        Assert.DoesNotContain(core.Messages, m => m.Level == MessageLevel.Error);
        // Output 0 is the validity flag and output 1 the simulation result.
        Assert.Equal(true, core.Parameters.Output(0).Data.AllItems.Single());
        var result = Assert.IsType<SimulationResult>(core.Parameters.Output(1).Data.AllItems.Single());
        // Single with a predicate also requires that exactly one .src file exists among the
        // result's files.
        string program = Assert.Single(result.Files, file => file.Name.EndsWith(".src")).Content;
        Assert.Contains("PTP {X 180.000, Y 0.000, Z 150.000", program);
        Assert.Contains("LIN {X 180.000, Y 40.000, Z 120.000", program);
        Assert.Contains("LIN {X 180.000, Y -40.000, Z 120.000", program);

        // The slider stands at 1: the tool hangs from the flange at the last LIN's target.
        var mesh = Assert.IsType<Mesh>(c["viz"].Parameters.Output(0).Data.AllItems.Single());
        var center = mesh.GetBoundingBox(true).Center;
        // The last LIN target is at z 120 and the box centre is 25 mm below it, giving 95, within
        // 0.5 mm.
        Assert.True(center.DistanceTo(new Point3d(180, -40, 95)) < 0.5, center.ToString());

        // Scrubbing the slider back to the start moves the Visualizer's tool away from the last target.
        document.SetValue(core, 0, 0.0);
        Assert.True(document.Solve(1000));
        mesh = Assert.IsType<Mesh>(c["viz"].Parameters.Output(0).Data.AllItems.Single());
        // The tool must have moved more than 10 mm from where it stood at the end.
        Assert.True(mesh.GetBoundingBox(true).Center.DistanceTo(center) > 10);
    }

    /// <summary>Splits the commands it gets into two branches at SPLIT, keeping the command objects.</summary>
    private sealed class Split() : Component(new Nomen("Split", "", "", ""))
    {
        /// <summary>
        /// Tree access for the commands means one Process call receives every command of every
        /// branch.
        /// </summary>
        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddGeneric("Commands", "CMDS", "", Access.Tree);
            inputs.AddInteger("Split", "SPLIT", "", Access.Item);
        }

        protected override void AddOutputs(OutputAdder outputs) => outputs.AddGeneric("Branches", "CMDS", "", Access.Tree);

        protected override void Process(IDataAccess access)
        {
            access.GetTree(0, out Tree<ICommand> commands);
            access.GetItem(1, out int split);
            var all = commands.AllItems.ToArray();
            // all[..split] and all[split..] give the first split commands and the rest. A split of
            // 0 leaves the first branch empty, and a value above the count throws. TreeFromArrays
            // makes one branch per array.
            access.SetTree(0, Garden.TreeFromArrays([all[..split], all[split..]]));
        }
    }

    [Fact]
    public void MassCustomizationRunsAgainWhenTheSameCommandsAreRegrouped()
    {
        string json = File.ReadAllText("kss_krl.json").Replace("https://127.0.0.1:5001", server.Url);
        var document = Definition.Load(json, out var components);
        var c = components.ToDictionary(c => c.Id, c => c.Component);
        // The loaded core is replaced by one restored from a chunk with the flag set, as if it had
        // been saved that way.
        document.Remove(c["core"]);
        var stored = new Chunk();
        new Core_KSS_KRL().Store(stored);
        stored.Boolean("massCustomization", true);
        var core = document.Add(new Core_KSS_KRL(stored));
        var split = document.Add(new Split());
        // Inputs are wired by index: the path into Split, Split's branches into the core's
        // commands (2) and the robot into input 3. Input 1 gets the server address.
        document.Wire(c["path"], 0, split, 0);
        document.Wire(split, 0, core, 2);
        document.Wire(c["robot"], 0, core, 3);
        document.SetValue(core, 1, server.Url);

        string FirstProgram()
        {
            // Twig(0) is the first branch's results. Each branch gets one simulation, so it holds
            // one result.
            var result = Assert.IsType<SimulationResult>(core.Parameters.Output(1).Data.Twig(0).Single());
            return Assert.Single(result.Files, file => file.Name.EndsWith(".src")).Content;
        }
        // With split 1 the first branch holds only the first path command, so its program has no
        // LIN motion.
        document.SetValue(split, 1, 1);
        Assert.True(document.Solve(1000));
        Assert.DoesNotContain("LIN {", FirstProgram());

        // The same PTP and LIN groups, now both in the first branch.
        document.SetValue(split, 1, 2);
        Assert.True(document.Solve(1000));
        Assert.Contains("LIN {X 180.000, Y 40.000, Z 120.000", FirstProgram());
    }
}
