/*
 * Builds small Grasshopper documents through Canvas, solves them, and checks what the plug-in
 * components output as Core objects. It covers a robot preset, motion components and the path
 * components that group them, a timeline read back in Path mode, flow and action commands, frame
 * components that all describe one pose, a licence-gated component, a missing input and the
 * framework check. Inputs are set as persistent data by parameter name or nickname, and outputs
 * are unwrapped from their goo. Each test disposes its Canvas, which removes the components before
 * closing the document.
 */
using Matrix4x4 = System.Numerics.Matrix4x4;
using Grasshopper.Kernel;
using Rhino.Geometry;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH.Components.Tools;
using Components = ZENTANOR.GH.Components;
using Params = ZENTANOR.GH.Params;
using Vector3 = System.Numerics.Vector3;

namespace ZENTANOR.GH.Tests;

public class ComponentTests
{
    /// <summary>
    /// X runs along world X and Y along -Y, so the plane's Z is X × Y = (0,0,-1): the tool points
    /// down.
    /// </summary>
    private static readonly Plane Target = Canvas.Pose(500, 100, 600, new Vector3d(1, 0, 0), new Vector3d(0, -1, 0));

    [Fact]
    public void RobotPresetGivesItsRobot()
    {
        using var canvas = new Canvas();
        // The preset needs no inputs; its single output is named after the model.
        var preset = canvas.Add<Components.Robots.LANDALIA_KR10R11003>();
        canvas.Solve();

        var robot = Assert.IsAssignableFrom<IRobotProperties>(Assert.Single(Canvas.Out(preset, "KR10 R1100-3")));
        Assert.IsType<Library.Robots.LANDALIA.LANDALIA_KR10R11003>(robot);
        Assert.Equal(Library.Robots.LANDALIA.LANDALIA_KR10R11003.StaticName, robot.Name);
    }

    [Fact]
    public void MotionsAndPathsGiveTheMotionsAndGroupsTheyDescribe()
    {
        using var canvas = new Canvas();
        var ptp = canvas.Add<Components.Motions.PTP>(("PLN", Target), ("VEL", 0.5), ("POSTURE", "110"));
        // Only A01 and A05 are set; the other axes take the component's defaults, which the check
        // reads as -90 and 90 for A02 and A03 and 0 for the rest.
        var axis = canvas.Add<Components.Motions.AXIS_6DOF>(("A01", 10.0), ("A05", 45.0));
        var lin = canvas.Add<Components.Motions.LIN>(("PLN", Target), ("VEL", 0.25));
        var circ = canvas.Add<Components.Motions.Circular>(
            ("START", Canvas.Pose(500, 0, 500, Vector3d.XAxis, -Vector3d.YAxis)),
            ("MIDDLE", Canvas.Pose(550, 50, 500, Vector3d.XAxis, -Vector3d.YAxis)),
            ("END", Canvas.Pose(600, 0, 500, Vector3d.XAxis, -Vector3d.YAxis)), ("VEL", 0.1));
        var ptpPath = canvas.Add<Components.Motions.PTPPath>();
        var cartesianPath = canvas.Add<Components.Motions.CartesianPath>();
        // Two sources wired into one input are collected in wiring order, which is the order the
        // group checks below expect.
        Canvas.Wire(ptp, "PTP", ptpPath, "PTP MOTIONS");
        Canvas.Wire(axis, "AXIS", ptpPath, "PTP MOTIONS");
        Canvas.Wire(lin, "LIN", cartesianPath, "CP MOTIONS");
        Canvas.Wire(circ, "CIRC", cartesianPath, "CP MOTIONS");
        canvas.Solve();

        var ptpMotion = Assert.IsType<PTP>(Assert.Single(Canvas.Out(ptp, "PTP")));
        Assert.Equal(new Vector3(500, 100, 600), ptpMotion.Target.Position.Matrix.Translation);
        Assert.Equal("110", ptpMotion.Target.Posture);
        var axisMotion = Assert.IsType<Axis>(Assert.Single(Canvas.Out(axis, "AXIS")));
        Assert.Equal(new float[] { 10, -90, 90, 0, 45, 0 }, axisMotion.Target.AxisValues);
        var linMotion = Assert.IsType<LIN>(Assert.Single(Canvas.Out(lin, "LIN")));
        Assert.Equal(0.25f, linMotion.Target.Speed[0]);
        var circular = Assert.IsType<Circular>(Assert.Single(Canvas.Out(circ, "CIRC")));
        // Targets holds start, middle and end at indices 0 to 2.
        Assert.Equal(new Vector3(550, 50, 500), circular.Targets[1].Position.Matrix.Translation);
        Assert.Equal(new Vector3(600, 0, 500), circular.Targets[2].Position.Matrix.Translation);

        var ptpGroup = Assert.IsType<PTPMotionGroup>(Assert.Single(Canvas.Out(ptpPath, "CMD")));
        Assert.Equal(new[] { typeof(PTP), typeof(Axis) }, ptpGroup.PTPMotions.Select(m => m.GetType()));
        var cpGroup = Assert.IsType<CPMotionGroup>(Assert.Single(Canvas.Out(cartesianPath, "CMD")));
        Assert.Equal(new[] { typeof(LIN), typeof(Circular) }, cpGroup.CPMotions.Select(m => m.GetType()));
    }

    [Fact]
    public void EmptyMotionWrappersDuplicateIntoEmptyCopies()
    {
        // As Grasshopper duplicates a motion read back from a file, whose value is not saved.
        Assert.Null(Assert.IsType<Params.PTPMotion>(new Params.PTPMotion().Duplicate()).Value);
        // The copy keeps a null Value instead of failing on it.
        Assert.Null(Assert.IsType<Params.CPMotion>(new Params.CPMotion().Duplicate()).Value);
    }

    [Fact]
    public void TimelineInPathModeSpreadsItsMotionsAndKeepsEachForItsPath()
    {
        using var canvas = new Canvas();
        var timeline = canvas.Add<Components.Utilities.Timeline>(("LENGTH", 4.0));
        // A timeline read from a document saved in Path mode.
        var saved = new GH_IO.Serialization.GH_LooseChunk("Timeline");
        saved.SetString("zentanorTimelineLive", "{\"Mode\":1}");
        // The saved mode is read before the solve, so the timeline runs in Path mode from its
        // first solution.
        timeline.Read(saved);
        var axis = canvas.Add<Components.Motions.AXIS_6DOF>();
        var circ = canvas.Add<Components.Motions.Circular>(("START", Target), ("MIDDLE", Canvas.Pose(550, 150, 600, Vector3d.XAxis, -Vector3d.YAxis)),
            ("END", Canvas.Pose(600, 100, 600, Vector3d.XAxis, -Vector3d.YAxis)), ("VEL", 0.1));
        var smartPath = canvas.Add<Components.Motions.SmartPath>();
        Canvas.Wire(axis, "AXIS", timeline, "MOTIONS");
        Canvas.Wire(circ, "CIRC", timeline, "MOTIONS");
        Canvas.Wire(timeline, "MOTIONS", smartPath, "D1");
        canvas.Solve();

        // Two motions spread over a length of 4 start at 0 and 4, the first at the start and the
        // last at the end.
        Assert.Equal(new object[] { 0.0, 4.0 }, Canvas.Out(timeline, "TIMES"));
        var groups = Canvas.Out(smartPath, "CMD");
        // SmartPath splits its input by kind: the axis motion goes into a PTP group and the
        // circular one into a CP group, in input order.
        Assert.IsType<Axis>(Assert.Single(Assert.IsType<PTPMotionGroup>(groups[0]).PTPMotions));
        Assert.IsType<Circular>(Assert.Single(Assert.IsType<CPMotionGroup>(groups[1]).CPMotions));
    }

    [Fact]
    public void FlowAndActionComponentsGiveTheirCommands()
    {
        using var canvas = new Canvas();
        var hold = canvas.Add<Components.Action.Hold>(("TIME", 2.0));
        var code = canvas.Add<Components.Action.InsertCode>(("CODE", new object[] { "WAIT SEC 1", "HALT" }));
        // The output's ID and value become a SetVariable on the variable named "$OUT[3]" holding
        // true.
        var output = canvas.Add<Components.Action.SetDigitalOutput_KSS>(("ID", 3), ("VALUE", true));
        var variable = canvas.Add<Components.Action.Variable>(("NAME", "Ready"), ("VALUE", true));
        var ifElse = canvas.Add<Components.Flow.IfElse>();
        var end = canvas.Add<Components.Flow.End>();
        Canvas.Wire(hold, "CMD", ifElse, "CMDS TRUE");
        Canvas.Wire(code, "CMD", ifElse, "CMDS FALSE");
        // The variable's CONDITION output feeds the branch, whose condition keeps the name
        // "Ready".
        Canvas.Wire(variable, "CONDITION", ifElse, "CONDITION");
        canvas.Solve();

        Assert.Equal(2f, Assert.IsType<Hold>(Assert.Single(Canvas.Out(hold, "CMD"))).Time);
        Assert.Equal(new[] { "WAIT SEC 1", "HALT" }, Assert.IsType<InsertCode>(Assert.Single(Canvas.Out(code, "CMD"))).Code);
        var set = Assert.IsType<SetVariable>(Assert.Single(Canvas.Out(output, "VAR CMD")));
        Assert.Equal(("$OUT[3]", true), (set.VariableToSet.Name, set.VariableToSet.GetStateBool()));
        var branch = Assert.IsType<IfElse>(Assert.Single(Canvas.Out(ifElse, "CMD")));
        Assert.IsType<Hold>(Assert.Single(branch.IfTrue.Commands));
        Assert.IsType<InsertCode>(Assert.Single(branch.IfFalse.Commands));
        Assert.Equal("Ready", branch.Condition.Name);
        // End takes no inputs and still gives its command.
        Assert.IsType<End>(Assert.Single(Canvas.Out(end, "CMD")));
    }

    [Fact]
    public void FrameComponentsGiveTheSameFrameFromTheSamePose()
    {
        // The pose: at (100, 200, 300), turned 90 degrees about Z, given in each component's own terms.
        using var canvas = new Canvas();
        (string, object) x = ("X", 100.0), y = ("Y", 200.0), z = ("Z", 300.0);
        // Each component receives the same pose in its own terms. The plane's X along world Y and
        // Y along -X is a 90 degree turn about Z, and the two quaternion values √½ are cos 45° and
        // sin 45°, half of that turn.
        var frames = new GH_Component[]
        {
            canvas.Add<FrameFromPlane>(("PLN", Canvas.Pose(100, 200, 300, Vector3d.YAxis, -Vector3d.XAxis))),
            canvas.Add<FrameFromEuler>(x, y, z, ("A", 90.0)),
            canvas.Add<FrameFromRPY>(x, y, z, ("C", 90.0)),
            canvas.Add<FrameFromXYZWPR>(x, y, z, ("R", 90.0)),
            canvas.Add<FrameFromAxisAngle>(x, y, z, ("RZ", 90.0)),
            canvas.Add<FrameFromQuaternion>(x, y, z, ("Q1", Math.Sqrt(0.5)), ("Q4", Math.Sqrt(0.5))),
        };
        canvas.Solve();

        // System.Numerics multiplies row vectors, so rotate-then-translate is written R * T and
        // the translation lands in the fourth row.
        var expected = Matrix4x4.CreateRotationZ(MathF.PI / 2) * Matrix4x4.CreateTranslation(100, 200, 300);
        foreach (var frame in frames)
        {
            var matrix = Assert.IsType<CartesianPosition>(Assert.Single(Canvas.Out(frame, "FRAME"))).Matrix;
            // Index i walks the matrix row by row; each entry is compared to 3 decimal places.
            for (int i = 0; i < 16; i++) Assert.Equal(expected[i / 4, i % 4], matrix[i / 4, i % 4], 3);
        }
    }

    [Fact]
    public void LicenceGatedComponentReportsTheLicenceErrorAndGivesNothing()
    {
        using var canvas = new Canvas();
        var hold = canvas.Add<Components.Action.Hold>(("TIME", 1.0));
        var serialize = canvas.Add<Components.Automation.Serialize>();
        Canvas.Wire(hold, "CMD", serialize, "CMDS");
        canvas.Solve();

        // Without a full licence the component posts this exact error and writes no output.
        Assert.Equal("This component requires a full ZENTANOR license.", Assert.Single(serialize.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
        Assert.Empty(Canvas.Out(serialize, "JSON"));
    }

    [Fact]
    public void MissingRequiredInputGivesGrasshoppersWarning()
    {
        using var canvas = new Canvas();
        var ptp = canvas.Add<Components.Motions.PTP>();
        canvas.Solve();

        // With PLN unset, Grasshopper itself warns and skips the solve, so the component reports
        // no error and gives no motion.
        Assert.Contains("Input parameter PLN failed to collect data", ptp.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        Assert.Empty(ptp.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        Assert.Empty(Canvas.Out(ptp, "PTP"));
    }

    [Fact]
    public void FrameworkCheckerOnRhino8AndNet8OpensNoWarning()
    {
        // The check runs when Grasshopper creates the component. Rhino (the stand-in) is 8 and .NET is 8 or later, so no
        // warning: its Eto dialog has no platform here and would throw, and it would look for its suppress marker.
        Assert.Null(Record.Exception(() => new ZENTANOR.FrameworkChecker.FrameworkCheckerComponent()));
    }
}
