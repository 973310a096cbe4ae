/*
 * Talks to the fixture's running server through the gRPC client, plus one plain HTTP/2 request to
 * the license endpoint. Each test connects its own Client and sets up robots under distinct names,
 * so tests sharing the one server do not clash. It then adds tasks, updates variables or queries
 * the library. The settings a setup returns can be passed back to AddTask, and UpdateRobot's
 * argument picks a point in the last simulation.
 */
using System.Net;
using System.Text.Json.Nodes;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GRPC.Client;

namespace ZENTANOR.Server.Tests;

/// <summary>The server's jobs through 005's Client, as the plug-ins' Core components call them.</summary>
public class ServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    private async Task<Client> Connected(bool grpcWeb = false)
    {
        Client client = new();
        // The connect status must be Success before a test goes on; grpcWeb switches the client to
        // gRPC-Web.
        Assert.Equal(Status.Success, (await client.Connect(server.Url, grpcWeb)).Status);
        return client;
    }

    // A reachable flange-down pose of the KR10 R1100-3, y mm to the side.
    private static CartesianTarget Target(float y, float speed) => new(new CartesianPosition(540f, y, 805f, 180f, 0f, 180f), speed);

    private static void Near(float[] expected, float[] actual)
    {
        // Six axes are expected, with each pair within 0.01; Zip stops at the shorter array.
        Assert.Equal(6, actual.Length);
        Assert.All(expected.Zip(actual), pair => Assert.Equal(pair.First, pair.Second, 0.01f));
    }

    [Fact]
    public async Task AKrlRobotSimulatesAPtpAndALinAndAnswersItsStatesItsProgramAndHeartbeats()
    {
        using Client client = await Connected();
        SetupFeedback setup = await client.SetupRobot("server_test_krl", new Library.Robots.LANDALIA.LANDALIA_KR10R11003(), "LANDALIA.KSS_KRL_Driver");
        Assert.Equal(Status.Success, setup.TaskFeedback.Status);
        // No license is valid on this server, yet the setup still succeeds for this driver.
        Assert.False(setup.LicenseState.IsValid);
        // The driver's settings come back with the setup and are handed to AddTask below.
        Assert.Contains("AxisStartA1", setup.Settings.Keys);

        ZENTANOR.Core.Commands.Task task = new() { TaskType = ZENTANOR.Core.Primitives.Enums.TaskType.ExecuteOnSimulationSuccessTask };
        task.Commands.Add(new PTPMotionGroup([new PTP(Target(0f, 50f))], "") { ToolID = "0" });
        task.Commands.Add(new CPMotionGroup([new LIN(Target(50f, 0.2f))], "") { ToolID = "0" });
        SimulationFeedback feedback = await client.AddTask(task, setup.Settings);
        Assert.Equal(Status.Success, feedback.ConnectionFeedback.Status);
        Assert.True(feedback.Result.IsValid, string.Join("; ", feedback.Result.Data.Data));
        // Exactly one generated file ends in .src, and its content holds the program text.
        string program = Assert.Single(feedback.Result.Files, file => file.Name.EndsWith(".src")).Content;
        Assert.Contains("PTP ", program);
        Assert.Contains("LIN ", program);

        List<SimulationResultUnit> units = feedback.Result.SimulationResultData;
        // UpdateRobot(0) must put the axes at the first simulated unit, and UpdateRobot(1) at the
        // last.
        Near(units[0].AxisValues, (await client.UpdateRobot(0f))!.AxisPosition.AxisValues);
        Near(units[^1].AxisValues, (await client.UpdateRobot(1f))!.AxisPosition.AxisValues);

        // Waits up to 50 × 100 ms, about 5 s, for the first heartbeat to set LastFeedbackUtc.
        for (int i = 0; i < 50 && client.LastFeedbackUtc == DateTime.MinValue; i++) await Task.Delay(100);
        Assert.NotEqual(DateTime.MinValue, client.LastFeedbackUtc);
    }

    [Fact]
    public async Task ACustomRobotWithoutAPresetSimulatesOnItsOwnAxesAndSolver()
    {
        using Client client = await Connected();
        // As the CustomRobot component hands it on: no preset instance, axes and solver of its own.
        var robot = new CustomRobotProperties(new Library.Robots.LANDALIA.LANDALIA_KR10R11003()) { Instance = "", Name = "Custom" };
        Assert.Equal(Status.Success, (await client.SetupRobot("server_test_custom", robot, "LANDALIA.KSS_KRL_Driver")).TaskFeedback.Status);
        ZENTANOR.Core.Commands.Task task = new();
        task.Commands.Add(new PTPMotionGroup([new PTP(Target(0f, 50f))], "") { ToolID = "0" });
        // AddTask runs here without settings; on failure the connection message is shown.
        SimulationFeedback feedback = await client.AddTask(task);
        Assert.True(feedback.Result.IsValid, feedback.ConnectionFeedback.Message);
    }

    [Fact]
    public async Task ADriverThatRequiresALicenseIsRefusedAndNoLicenseIsEverValid()
    {
        using HttpClient http = ServerFixture.Http();
        // The request demands HTTP/2 exactly and fails rather than falling back to an older
        // version.
        HttpRequestMessage request = new(HttpMethod.Get, server.Url + "/license") { Version = HttpVersion.Version20, VersionPolicy = HttpVersionPolicy.RequestVersionExact };
        JsonNode license = JsonNode.Parse(await (await http.SendAsync(request)).Content.ReadAsStringAsync())!["licenseState"]!;
        Assert.False(license["isValid"]!.GetValue<bool>());

        using Client client = await Connected();
        SetupFeedback setup = await client.SetupRobot("server_test_ur", new Library.Robots.UR.UR_5(), "UR.UR_Driver");
        // This driver class requires a license, and none is valid here, so the setup returns an
        // error with that message.
        Assert.Equal(Status.Error, setup.TaskFeedback.Status);
        Assert.Contains("requires a license", setup.TaskFeedback.Message);
    }

    [Fact]
    public async Task TheSupervisorSeesAVariableAppliedToAMachineAndItsData()
    {
        using Client machine = await Connected();
        Assert.Equal(Status.Success, (await machine.SetupRobot("server_test_machine", new Library.Robots.LANDALIA.LANDALIA_KR10R11003(), "LANDALIA.KSS_KRL_Driver")).TaskFeedback.Status);
        // The checked update reports success and lists variables by robot name; the machine's list
        // must hold Gripper.
        Client.VariableUpdateResult update = await machine.UpdateVariableChecked(new Variable("Gripper", true));
        Assert.True(update.Success, update.Message);
        Assert.Contains(update.Variables["server_test_machine"], variable => variable.Name == "Gripper");

        using Client supervisor = await Connected();
        Assert.Equal(Status.Success, (await supervisor.SetupRobot("server_test_supervisor", new Library.Robots.Supervisor.Supervisor_Device(), "Supervisor.Supervisor_Driver")).TaskFeedback.Status);
        // The supervisor's state data lists the machine under Machines by its setup name.
        Assert.Contains("server_test_machine", (await supervisor.UpdateRobot(0f))!.Data["Machines"]);
        Robot? robot = await supervisor.GetMachineData("server_test_machine");
        // The machine's data carries its driver's short name and its variables.
        Assert.Equal("KSS_KRL", robot!.Driver!.Name);
        Assert.True(robot.VariableDirectory.ContainsKey("Gripper"));
    }

    [Fact]
    public async Task AnUnknownDriverClassIsAnErrorAndTheServerKeepsServing()
    {
        using Client client = await Connected();
        SetupFeedback setup = await client.SetupRobot("server_test_unknown", new Library.Robots.LANDALIA.LANDALIA_KR10R11003(), "LANDALIA.No_Such_Driver");
        Assert.Equal(Status.Error, setup.TaskFeedback.Status);
        Assert.Contains("Unknown driver class", setup.TaskFeedback.Message);
        // A ping after the error shows the server still answers.
        await client.Ping();
    }

    [Fact]
    public async Task TheLibraryIsDescribedOverGrpcWeb()
    {
        using Client client = await Connected(grpcWeb: true);
        JsonArray drivers = (await client.DescribeLibrary())!["drivers"]!.AsArray();
        // The described library marks one driver class as free to use and the other as needing a
        // license.
        Assert.False(drivers.Single(driver => driver!["robot_driver_class"]!.GetValue<string>() == "LANDALIA.KSS_KRL_Driver")!["requires_license"]!.GetValue<bool>());
        Assert.True(drivers.Single(driver => driver!["robot_driver_class"]!.GetValue<string>() == "UR.UR_Driver")!["requires_license"]!.GetValue<bool>());
    }
}
