/*
 * Drives whole tasks through each robot driver and checks the program text it writes, then checks
 * single driver rules on their own. Cell attaches a preset and a driver to a new robot. PtpLinLin
 * builds the same three-motion task for every driver: one point-to-point move, then two linear
 * moves in one group. The marker counts in Generators depend on that task's shape. Each theory
 * case builds a fresh cell through GeneratorCell for each task, so no state from one AddTask
 * reaches the next.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Drivers;
using ZENTANOR.Library.Drivers.ABB;
using ZENTANOR.Library.Drivers.FANUC;
using ZENTANOR.Library.Drivers.IGUS;
using ZENTANOR.Library.Drivers.LANDALIA;
using ZENTANOR.Library.Drivers.NEURA;
using ZENTANOR.Library.Drivers.Supervisor;
using ZENTANOR.Library.Drivers.UR;
using ZENTANOR.Library.Robots.ABB;
using ZENTANOR.Library.Robots.FANUC;
using ZENTANOR.Library.Robots.IGUS;
using ZENTANOR.Library.Robots.LANDALIA;
using ZENTANOR.Library.Robots.NEURA;
using ZENTANOR.Library.Robots.Supervisor;
using ZENTANOR.Library.Robots.UR;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Library.Tests;

public class DriverTests
{
    /// <summary>A preset robot with tool "1", driven by the given driver.</summary>
    internal static Robot Cell(IRobotProperties preset, IRobotDriver driver)
    {
        // Tool "1" has its TCP 100 mm along Z. The upload tests also build their cell through this
        // helper, so a change here changes their setup too.
        preset.ToolDictionary["1"] = new Tool { ToolID = "1", TCP = new CartesianPosition(0, 0, 100) };
        return new Robot(preset, driver, "robot");
    }

    /// <summary>A PTP to the pose, then LINs 50 mm to either side; the first LIN rises by lift. Time stamps at 2, 4 and 6 s.</summary>
    internal static Task PtpLinLin(float[] pose, float lift = 0)
    {
        // Only Y and Z are offset, in mm, and the orientation is kept. For a pose at y 0, the LINs
        // end at y 50 and y -50, and the first is also raised by lift.
        CartesianTarget Target(float dy, float dz, float speed) => new()
        {
            Position = new CartesianPosition(pose[0], pose[1] + dy, pose[2] + dz, pose[3], pose[4], pose[5]),
            Speed = new[] { speed }
        };
        // The PTP gets speed 50 and each LIN gets 0.2.
        IMotion[] motions = { new PTP(Target(0, 0, 50)), new LIN(Target(50, lift, 0.2f)), new LIN(Target(-50, 0, 0.2f)) };
        // For i = 0, 1, 2 this stores 2, 4 and 6 in each motion's data dictionary; the KSS_IOB
        // markers look for exactly these numbers.
        for (int i = 0; i < motions.Length; i++)
            ((IGeneric)motions[i]).Data.Data["TimeStamp"] = (2 * i + 2).ToString();
        Task task = new() { TaskType = TaskType.ExecuteOnSimulationSuccessTask, Name = "PTP LIN LIN" };
        task.Commands.Add(new PTPMotionGroup(new[] { motions[0] }, ""));
        // The CP group at Commands[1] holds both LINs, and the tool-id test below reaches it by
        // that index.
        task.Commands.Add(new CPMotionGroup(new[] { motions[1], motions[2] }, ""));
        return task;
    }

    /// <summary>
    /// Each marker reads "text|count": the text must occur exactly count times in the code. Poses
    /// are in mm and degrees. The metre-based markers read x 457 mm as 0.457000 and the LIN offsets
    /// of ±50 mm as ±0.050000.
    /// </summary>
    public static TheoryData<string, float[], string[]> Generators => new()
    {
        // driver, a reachable flange-down pose (x, y, z, a, b, c), then each marker of the three motions with its count
        { "KSS_KRL", new float[] { 540, 0, 805, 180, 0, 180 }, new[] { "PTP {X 540.000, Y 0.000|1", "LIN {X|2" } },
        { "ABB_RAPID", new float[] { 302, 0, 458, 180, 0, 180 }, new[] { "MoveJ [[302.000,0.000|1", "MoveL [[|2" } },
        { "UR", new float[] { -486.9f, -109.2f, 331.9f, 90, 0, 180 }, new[] { "movej(|1", "movel(p[|2" } },
        { "FANUC_LS", new float[] { 385, 0, 185, 0, 0, 180 }, new[] { "J P[2]|1", "L P[|2" } },
        { "NEURA_SIM", new float[] { 457, 0, 157.4f, 180, 0, 180 }, new[] { "r.move_joint(|1", "[0.457000, 0.050000|1", "[0.457000, -0.050000|1" } },
        { "IGUS", new float[] { 415.5f, 0, 231.2f, 180, 0, 180 }, new[] { "<Joint AbortCondition=\"False\" Nr=\"2\"|1", "<Linear |2" } },
        { "LANDALIA_Sunrise", new float[] { 600, 0, 460.4f, 180, 0, 180 }, new[] { "<Ptp x=\"600\"|1", "<Lin |2" } },
        { "KSS_IOB", new float[] { 540, 0, 805, 180, 0, 180 }, new[] { "[2,{|1", "[4,{|1", "[6,{|1" } },
    };

    /// <summary>
    /// Any key not matched, KSS_IOB included, falls to the last arm.
    /// </summary>
    private static Robot GeneratorCell(string driver) => driver switch
    {
        "KSS_KRL" => Cell(new LANDALIA_KR10R11003(), new KSS_KRL_Driver()),
        "ABB_RAPID" => Cell(new ABB_IRB120(), new ABB_RAPID_Driver()),
        "UR" => Cell(new UR_5(), new UR_Driver()),
        "FANUC_LS" => Cell(new FANUC_LRMate200iD(), new FANUC_LS_Driver()),
        "NEURA_SIM" => Cell(new NEURA_LARA_3(), new NEURA_SIM_Driver()),
        "IGUS" => Cell(new IGUS_ReBel(), new IGUS_Driver()),
        "LANDALIA_Sunrise" => Cell(new LANDALIA_LBR7R800(), new LANDALIA_Sunrise_Driver()),
        _ => Cell(new LANDALIA_KR10R11003(), new KSS_IOB_Driver()),
    };

    [Theory]
    [MemberData(nameof(Generators))]
    public async System.Threading.Tasks.Task AddTaskSimulatesAndWritesTheProgram(string driver, float[] pose, string[] markers)
    {
        // AddTask both simulates and generates. On failure, the result's data entries become the
        // assert message.
        SimulationResult result = await GeneratorCell(driver).Driver.AddTask(PtpLinLin(pose));

        Assert.True(result.IsValid, string.Join("; ", result.Data.Data));
        Assert.NotEmpty(result.Files);
        foreach (string marker in markers)
        {
            string[] parts = marker.Split('|');
            // Splitting on the text gives one more piece than there are non-overlapping hits: "LIN
            // {X a LIN {X" gives 3 pieces, so 2 hits.
            Assert.True(result.Code.Split(parts[0]).Length - 1 == int.Parse(parts[1]), $"'{parts[0]}' in:\n{result.Code}");
        }

        // A lift of 5000 raises the first LIN 5000 mm above the pose, which the test expects no
        // arm here to reach.
        SimulationResult unreachable = await GeneratorCell(driver).Driver.AddTask(PtpLinLin(pose, lift: 5000));

        Assert.False(unreachable.IsValid);
        // At least one simulated unit must flag an axis out of reach; a null IsOutOfReach counts
        // as no flag.
        Assert.Contains(unreachable.SimulationResultData, unit => unit.IsOutOfReach?.Any(axis => axis) == true);
    }

    [Fact]
    public void TheMoveToACircleStartTakesTheStartsExternalAxes()
    {
        // Each point's single external-axis value is 200 plus its y, so the start At(0) has 200,
        // the via point 250 and the end 300.
        CartesianTarget At(float y) => new() { Position = new CartesianPosition(500, y, 600, 0, 0, 0), Speed = new[] { 0.2f }, ExternalAxisValues = new[] { 200 + y } };

        List<string> lines = new KRLCodeGeneration().circularToString(new Circular(new[] { At(0), At(50), At(100) }), new CPMotionGroup());

        // lines[1] is the approach to the circle start and must carry E1 200.000, the start's
        // value, not the via or end value.
        Assert.Equal("LIN {X 500.000, Y 0.000, Z 600.000, A 0.000, B 0.000, C 0.000, E1 200.000} ", lines[1]);
    }

    [Fact]
    public void ALegacyQueueExecutionModeStaysAQueue()
    {
        LANDALIA_Sunrise_Settings settings = new() { ExecutionMode = LANDALIA_Sunrise_Settings.ModeQueueProgram };

        // True reports that the mode was changed. The queue behaviour moves to StreamingMode while
        // the mode itself becomes online.
        Assert.True(settings.NormalizeLegacyExecutionMode());
        Assert.Equal(LANDALIA_Sunrise_Settings.ModeOnline, settings.ExecutionMode);
        Assert.Equal(StreamingModes.Queue, settings.StreamingMode);
    }

    [Fact]
    public async System.Threading.Tasks.Task AGroupWithoutAToolIdTakesTheToolBeforeIt()
    {
        Task task = PtpLinLin(new float[] { 540, 0, 805, 180, 0, 180 });
        ((IMotionGroup)task.Commands[1]).ToolID = null!;

        // With the CP group's tool id null, the driver must take the PTP group's tool before it
        // and still simulate.
        SimulationResult result = await GeneratorCell("KSS_KRL").Driver.AddTask(task);

        Assert.True(result.IsValid, string.Join("; ", result.Data.Data));
    }

    [Fact]
    public void ANewLinRunThatDoesNotFitStartsTheNextNeuraChunk()
    {
        // Only the speed differs between these LINs: Lin(2) after three Lin(1) begins the new run,
        // and 5 is the chunk size in poses.
        LIN Lin(float speed) => new(new CartesianTarget { Position = new CartesianPosition(), Speed = [speed] });
        // Three LINs of one run fill four of five poses; the new run's two poses go to the next chunk.
        Assert.Equal([false, false, true, false], NEURA_BlendRule.ChunkSeams([Lin(1), Lin(1), Lin(1), Lin(2)], 5));
    }

    [Fact]
    public async System.Threading.Tasks.Task SupervisorReportsAndTakesNoTask()
    {
        Supervisor_Driver driver = new();
        // Only the side effects of building the robot are used; the returned robot is discarded.
        Cell(new Supervisor_Device(), driver);

        SimulationResult result = await driver.AddTask(PtpLinLin(new float[] { 0, 0, 0, 0, 0, 0 }));
        // This asks for the state at time 0 without streaming; it must still be idle and carry the
        // Machines key.
        RobotState state = await driver.UpdateSimulation(0, toStream: false);

        Assert.False(result.IsValid);
        Assert.Equal("The Supervisor Driver does not support adding tasks", result.Data.Data["Error"]);
        Assert.Equal(RobotStatus.Idle, state.Status);
        Assert.True(state.Data.ContainsKey("Machines"));
    }
}
