/*
 * Tests the Grasshopper 1 core component against the simulation server that the class fixture
 * provides. Each test builds a small canvas of robot, tool, motion and path components, wires them
 * by parameter nickname and solves. It then reads the core's outputs and runtime messages. The
 * first test follows three motions into the program text and on to the Visualizer and Analysis.
 * The second restores the core with mass-customization on and feeds the same command objects in
 * different branch layouts. The third points the core at a port with no listener.
 */
using System.Net;
using System.Net.Sockets;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using ZENTANOR.GH.Components.Tools;
using Components = ZENTANOR.GH.Components;
using Params = ZENTANOR.GH.Params;
using SimulationResult = ZENTANOR.Core.Classes.SimulationResult;
using ZENTANOR.Server.Tests;

namespace ZENTANOR.GH.Tests;

/// <summary>
/// xUnit creates one ServerFixture for all tests in this class and passes it to the constructor, so
/// every test talks to the same server through its Url.
/// </summary>
public class CoreKrlTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public void CoreKssKrlSimulatesTheMotionsIntoAValidProgramThatTheVisualizerAndAnalysisRead()
    {
        using var canvas = new Canvas();
        var robot = canvas.Add<Components.Robots.LANDALIA_KR10R11003>();
        // A tool 100 mm long whose mesh is a 20 mm cube around its tip.
        var toolFrame = canvas.Add<FrameFromEuler>(("Z", 100.0));
        // The eight corners come from BoundingBox.GetCorners: the bottom four at z 90, then the
        // top four at z 110.
        var cube = new Mesh();
        foreach (var corner in new BoundingBox(-10, -10, 90, 10, 10, 110).GetCorners()) cube.Vertices.Add(corner);
        // The first two quads close the bottom and the top. The other four are the sides, so the
        // mesh is closed.
        foreach (var (a, b, c, d) in new[] { (0, 3, 2, 1), (4, 5, 6, 7), (0, 1, 5, 4), (1, 2, 6, 5), (2, 3, 7, 6), (3, 0, 4, 7) }) cube.Faces.AddFace(a, b, c, d);
        var tool = canvas.Add<CustomTool>(("MESH", cube), ("NAME", "pen"));
        // The plane's X axis is X and its Y axis is -Y, so its normal is X × -Y = -Z, and the tool
        // points down at each target.
        var ptp = canvas.Add<Components.Motions.PTP>(("PLN", Canvas.Pose(500, 0, 600, Vector3d.XAxis, -Vector3d.YAxis)), ("VEL", 1.0));
        var lin1 = canvas.Add<Components.Motions.LIN>(("PLN", Canvas.Pose(500, 150, 500, Vector3d.XAxis, -Vector3d.YAxis)), ("VEL", 0.25));
        var lin2 = canvas.Add<Components.Motions.LIN>(("PLN", Canvas.Pose(600, 150, 500, Vector3d.XAxis, -Vector3d.YAxis)), ("VEL", 0.25));
        // The path's tool id matches the custom tool's NAME, so the core moves the pen's tip
        // rather than the bare flange.
        var ptpPath = canvas.Add<Components.Motions.PTPPath>(("TOOL ID", "pen"));
        var linPath = canvas.Add<Components.Motions.CartesianPath>(("TOOL ID", "pen"));
        var core = canvas.Add<Components.Core.Core_KSS_KRL>(("IP:PORT", server.Url));
        var visualizer = canvas.Add<Components.Utilities.Visualizer>();
        var analysis = canvas.Add<Components.Utilities.Analysis>();
        Canvas.Wire(toolFrame, "FRAME", tool, "TOOL FRAME");
        Canvas.Wire(ptp, "PTP", ptpPath, "PTP MOTIONS");
        Canvas.Wire(lin1, "LIN", linPath, "CP MOTIONS");
        Canvas.Wire(lin2, "LIN", linPath, "CP MOTIONS");
        Canvas.Wire(robot, "KR10 R1100-3", core, "ROBOT");
        Canvas.Wire(tool, "TOOL", core, "TOOLS");
        // Both path components feed the same CMDS input, so one program holds the PTP and both
        // LINs.
        Canvas.Wire(ptpPath, "CMD", core, "CMDS");
        Canvas.Wire(linPath, "CMD", core, "CMDS");
        Canvas.Wire(core, "VIZ", visualizer, "VIZ");
        Canvas.Wire(core, "SIM", analysis, "SIM");
        // The core contacts the server during this solve, so the assertions below depend on its
        // reply.
        canvas.Solve();

        Assert.Empty(core.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        Assert.Equal(true, Assert.Single(Canvas.Out(core, "VALID")));
        // Single fails unless the core gave exactly one simulation result. Its Code is the program
        // text checked below.
        string program = Assert.IsType<SimulationResult>(Assert.Single(Canvas.Out(core, "SIM"))).Code;
        // Positions are written with three decimals. Only the start of each motion line is
        // matched, so orientation values are not checked.
        Assert.Contains("PTP {X 500.000, Y 0.000, Z 600.000", program);
        Assert.Contains("LIN {X 500.000, Y 150.000, Z 500.000", program);
        Assert.Contains("LIN {X 600.000, Y 150.000, Z 500.000", program);

        // At the end of the simulation (SIM 1) the tool's tip, and so its cube, is at the last target.
        var shown = Assert.IsType<Mesh>(Assert.Single(Canvas.Out(visualizer, "MESH"))).GetBoundingBox(false).Center;
        // The cube's centre is the tool tip, 100 mm out along the tool frame's Z, so it should lie
        // within 0.1 mm of the last LIN target. The point is printed if it doesn't.
        Assert.True(shown.DistanceTo(new Point3d(600, 150, 500)) < 0.1, shown.ToString());
        // Analysis reads results only with a full licence, which the server never has.
        Assert.Equal("This component requires a full ZENTANOR license.", Assert.Single(analysis.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
    }

    [Fact]
    public void MassCustomizationSimulatesAgainWhenTheSameCommandsAreRegrouped()
    {
        using var canvas = new Canvas();
        var robot = canvas.Add<Components.Robots.LANDALIA_KR10R11003>();
        var ptp = canvas.Add<Components.Motions.PTP>(("PLN", Canvas.Pose(500, 0, 600, Vector3d.XAxis, -Vector3d.YAxis)), ("VEL", 1.0));
        var lin = canvas.Add<Components.Motions.LIN>(("PLN", Canvas.Pose(500, 150, 500, Vector3d.XAxis, -Vector3d.YAxis)), ("VEL", 0.25));
        var ptpPath = canvas.Add<Components.Motions.PTPPath>();
        var linPath = canvas.Add<Components.Motions.CartesianPath>();
        var core = canvas.Add<Components.Core.Core_KSS_KRL>(("IP:PORT", server.Url));
        Canvas.Wire(ptp, "PTP", ptpPath, "PTP MOTIONS");
        Canvas.Wire(lin, "LIN", linPath, "CP MOTIONS");
        Canvas.Wire(robot, "KR10 R1100-3", core, "ROBOT");
        // As a definition saved with Mass-Customization on.
        var file = new GH_LooseChunk("Core_KSS_KRL");
        core.Write(file);
        file.SetBoolean("massCustomization", true);
        core.Read(file);
        // This first solve runs the path components, which produce the command objects reused
        // below.
        canvas.Solve();
        var commands = (Params.CommandParam)core.Params.Input.First(p => p.NickName == "CMDS");
        // Each path gives one command, which the local function below reinserts unchanged.
        var ptpCommand = (Params.Command)ptpPath.Params.Output[0].VolatileData.AllData(true).Single();
        var linCommand = (Params.Command)linPath.Params.Output[0].VolatileData.AllData(true).Single();
        // Replaces the CMDS input's persistent data with one branch {b} per array, recomputes the
        // core and returns the program of every SIM result. CMDS has no wires here, so the
        // persistent data is what the core reads.
        List<string> Programs(params Params.Command[][] branches)
        {
            commands.PersistentData.Clear();
            for (int b = 0; b < branches.Length; b++) commands.PersistentData.AppendRange(branches[b], new GH_Path(b));
            // ExpireSolution(false) marks the core for recomputation without starting a solve
            // itself; the explicit Solve below does that.
            commands.ExpireSolution(false);
            canvas.Solve();
            return Canvas.Out(core, "SIM").Select(result => ((SimulationResult)result).Code).ToList();
        }

        // Two branches give two simulations, one program per branch.
        Assert.Equal(2, Programs([ptpCommand], [linCommand]).Count);
        // The same two commands in one branch give one program with both motions.
        Assert.Contains("LIN {X 500.000, Y 150.000, Z 500.000", Assert.Single(Programs([ptpCommand, linCommand])));
    }

    [Fact]
    public void CoreWithoutAServerReportsTheFailedConnectionAndGivesNoResult()
    {
        // Port 0 makes the OS choose a free port. Stopping the listener right after leaves an
        // address on which nothing is listening.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        string closed = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var canvas = new Canvas();
        var robot = canvas.Add<Components.Robots.LANDALIA_KR10R11003>();
        var core = canvas.Add<Components.Core.Core_KSS_KRL>(("IP:PORT", closed));
        Canvas.Wire(robot, "KR10 R1100-3", core, "ROBOT");
        canvas.Solve();

        // Exactly one error is reported, and it names the failed connection.
        Assert.StartsWith("Connection failed", Assert.Single(core.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
        // After the failure neither VALID nor SIM holds any item.
        Assert.Empty(Canvas.Out(core, "VALID"));
        Assert.Empty(Canvas.Out(core, "SIM"));
    }
}
