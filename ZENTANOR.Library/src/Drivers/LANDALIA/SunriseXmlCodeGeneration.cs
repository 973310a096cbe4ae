/*
 * Converts motion and action commands into single-line Sunrise XML fragments, returned as lists of
 * strings. The static SunriseXml helpers do the shared work: they move targets into the program
 * base, print floats exactly, take posture and turn bits from simulation data, parse compliance
 * meta data and read output numbers from variable names. SunriseXmlCodeGeneration overrides the
 * CodeGeneration hooks, with one element or comment per command. Its only mutable state is
 * _previousCartesian, the last cartesian goal. Ptp, Lin, Circ and Spline set it, while Axis, tool
 * changes and InvalidateEmitState clear it. circularToString reads it to decide whether a start
 * Lin is needed.
 */
using ZENTANOR.Core;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using System.Numerics;
using System.Xml.Linq;

namespace ZENTANOR.Library.Drivers.LANDALIA;

#region Code generation

/// <summary>
/// Helpers of the Sunrise language, shared by the streaming driver and the XML file
/// generator. <see cref="FormatVersion"/> versions the program format itself.
/// </summary>
public static class SunriseXml
{
    /// <summary>
    /// Version of the program format, separate from the assembly version that GeneratorName
    /// reports.
    /// </summary>
    public const int FormatVersion = 3;
    public const string Declaration = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
    public const string StiffnessKey = "SunriseStiffness";
    public const string AdditionalForceKey = "SunriseAdditionalForce";

    /// <summary>
    /// When the assembly has no version, the null-conditional yields null and the name is "ZENTANOR
    /// " with a trailing space.
    /// </summary>
    public static string GeneratorName =>
        "ZENTANOR " + typeof(LANDALIA_Sunrise_Driver).Assembly.GetName().Version?.ToString();

    /// <summary>The float as the exact double its decimal representation names, so serialization prints "0.1" for 0.1f instead of 0.10000000149011612.</summary>
    public static double Exact(float value) =>
        float.IsFinite(value) && MathF.Abs(value) < 1e15f ? (double)(decimal)value : value;

    /// <summary>
    /// Rounds through Exact first, so 90 degrees gives exactly 90 * π / 180 = π/2 rather than a
    /// value carrying float noise.
    /// </summary>
    public static double DegToRad(float degrees) => Exact(degrees) * Math.PI / 180.0;

    /// <summary>The six pose attributes of a cartesian target.</summary>
    public static IEnumerable<XAttribute> PoseAttributes(Euler e)
    {
        // A lazy iterator: nothing is evaluated until an XElement constructor enumerates it, and
        // all six values pass through Exact.
        yield return new XAttribute("x", Exact(e.X));
        yield return new XAttribute("y", Exact(e.Y));
        yield return new XAttribute("z", Exact(e.Z));
        yield return new XAttribute("a", Exact(e.A));
        yield return new XAttribute("b", Exact(e.B));
        yield return new XAttribute("c", Exact(e.C));
    }

    public static XElement PoseElement(string name, Euler e) => new XElement(name, PoseAttributes(e));

    public static bool Blend(string interpolation) => BlendRule.Blends(interpolation);

    /// <summary>The target expressed in the program's base, the frame a Sunrise motion is taught in.</summary>
    public static Euler TargetInBase(CartesianTarget target, IMotionGroup group, Core.Classes.Base programBase)
    {
        // System.Numerics uses row vectors, so local * from maps the pose from its group's base
        // into world. Multiplying by the inverse of the program base then expresses that world
        // pose in the program base.
        var local = target.Position.Matrix;
        var from = group.Base?.BaseFrame?.GetMatrix() ?? Matrix4x4.Identity;
        var to = programBase?.BaseFrame?.GetMatrix() ?? Matrix4x4.Identity;
        // With identical frames the conversion is skipped, so no rounding from the inverse is
        // added.
        if (from != to)
        {
            // A singular program base falls back to identity, which leaves the pose in world
            // coordinates rather than failing.
            if (!Matrix4x4.Invert(to, out var inverse))
            {
                inverse = Matrix4x4.Identity;
            }

            local *= from * inverse; // relative pose: frame changes keep their world position
        }

        return new CartesianPosition(local).GetEuler();
    }

    /// <summary>The target's redundancy value, 0 when it was left blank (NaN).</summary>
    public static float Redundancy(CartesianTarget target) =>
        !float.IsNaN(target.Redundancy) ? target.Redundancy : 0.0f;

    /// <summary>A point's wrist/elbow/head data, the simulated posture when there is one,
    /// otherwise the target's own, otherwise "010".</summary>
    public static string Posture(Core.Commands.Motion.PTP ptp, Core.Commands.Motion.Groups.PTPMotionGroup group, int index)
    {
        // A missing simulation array, an index past its end or a null entry all yield "", so the
        // target's own posture decides.
        string simulated = group.SimulationData != null && index < group.SimulationData.Length
            ? group.SimulationData[index]?.CartesianData?.Posture ?? ""
            : "";
        // Only a posture of exactly three characters is accepted; any other length falls through
        // to the next source.
        if (simulated.Length == 3)
        {
            return simulated;
        }

        if (ptp.Target.Posture is { Length: 3 })
        {
            return ptp.Target.Posture;
        }

        return "010";
    }

    /// <summary>
    /// Wrist/elbow/head posture. The simulator's own posture wins; failing that the posture is derived from the
    /// joint values: a negative jointsDeg[5] sets the first digit, a negative jointsDeg[3] the second.
    /// </summary>
    public static string Posture(Core.Commands.Motion.Groups.PTPMotionGroup group, int index, float[] jointsDeg)
    {
        // Uses the same simulation lookup as the other overload; only the fallback differs.
        string simulated = group.SimulationData != null && index < group.SimulationData.Length
            ? group.SimulationData[index]?.CartesianData?.Posture ?? ""
            : "";
        if (simulated.Length == 3)
        {
            return simulated;
        }

        // Fewer than seven joints cannot supply index 5, so the default posture is used.
        if (jointsDeg == null || jointsDeg.Length < 7)
        {
            return "010";
        }

        // With 7 values, index 5 is A6 and index 3 is A4. For A6 = -10 and A4 = 30 the result is
        // "100", and the third digit is '0' on this path.
        return new string(new[] { jointsDeg[5] < 0 ? '1' : '0', jointsDeg[3] < 0 ? '1' : '0', '0' });
    }

    /// <summary>The base-relative tcp of the cartesian target the simulator chose for a published joint point.</summary>
    public static Euler SimulatedPoseInBase(Core.Commands.Motion.Groups.PTPMotionGroup group, int index, Core.Classes.Base programBase)
    {
        // The simulated cartesian target is passed to TargetInBase, so it gets the same frame
        // conversion as a taught target.
        var data = group.SimulationData != null && index < group.SimulationData.Length ? group.SimulationData[index]?.CartesianData : null;
        if (data?.Position == null)
        {
            // Without a simulated position, the default Euler is returned instead of null.
            return new Euler();
        }

        return TargetInBase(data, group, programBase);
    }

    /// <summary>
    /// Axis turns 'turn' attribute for a PTP point: one bit per joint, A1 as the last character, 1 for a negative angle.
    /// Empty without simulation data or with fewer than seven joints.
    /// </summary>
    public static string Turn(Core.Commands.Motion.Groups.PTPMotionGroup group, int index)
    {
        // A missing array, an index past its end and a null entry each give "", and ptpToString
        // then omits the turn attribute.
        if (group.SimulationData == null || index >= group.SimulationData.Length || group.SimulationData[index] == null)
        {
            return "";
        }

        var values = group.SimulationData[index].JointData?.AxisValues;
        if (values == null || values.Length < 7)
        {
            return "";
        }

        // Only the first seven axis values are read. Zero counts as non-negative.
        var turn = new char[7];
        for (int i = 0; i < 7; i++)
        {
            // The bits are written in reverse order. For values -10, 20, 0, -5, 0, 0, 30, A1 sets
            // the last character and A4 the fourth, which gives "0001001".
            turn[6 - i] = values[i] < 0 ? '1' : '0';
        }

        return new string(turn);
    }

    /// <summary>
    /// Optional Cartesian diagonals of a PTP/LIN command, carried as string meta data on the motion:
    /// SunriseStiffness (N/m) and SunriseAdditionalForce (N).
    /// </summary>
    public static bool TryGetCompliance(MetaData data, out float[] stiffness, out float[] force)
    {
        // Both arrays are allocated before any check, so callers always get three components and a
        // missing vector reads as zeros.
        stiffness = new float[3];
        force = new float[3];
        if (data?.Data == null)
        {
            return false;
        }

        // Both keys are looked up separately, so a valid force is still reported when the
        // stiffness entry is missing or malformed.
        bool hasStiffness = data.Data.TryGetValue(StiffnessKey, out var s) && TryParseVector(s, stiffness);
        bool hasForce = data.Data.TryGetValue(AdditionalForceKey, out var f) && TryParseVector(f, force);
        return hasStiffness || hasForce;
    }

    static bool TryParseVector(string text, float[] values)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Exactly three comma-separated parts are required. For example, "1000, 1000 ,500" yields
        // 1000, 1000 and 500 after trimming.
        string[] parts = text.Split(',');
        if (parts.Length != 3)
        {
            return false;
        }

        for (int i = 0; i < 3; i++)
        {
            // Invariant culture fixes '.' as the decimal separator whatever the machine locale.
            // NumberStyles.Float also accepts exponents such as "5e2".
            if (!float.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out values[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The output number in the variable's name (RobotOutput12 → 12) and its value: boolean variables are
    /// digital outputs, all others analog.
    /// </summary>
    public static bool TryGetOutput(Variable variable, out int number, out bool isDigital, out bool digitalValue, out double analogValue)
    {
        number = 0;
        isDigital = false;
        digitalValue = false;
        analogValue = 0;
        // A name without trailing digits is not an output, and the out values keep their defaults.
        if (LastInteger(variable.Name) is not int n)
        {
            return false;
        }

        number = n;
        if (variable.Type == VariableType.Bool)
        {
            isDigital = true;
            digitalValue = variable.GetStateBool();
            return true;
        }

        // Values of other types are read from the State string and become 0 when it does not parse
        // as a number.
        analogValue = variable.Type switch
        {
            VariableType.Integer => variable.GetStateInteger(),
            VariableType.Float => variable.GetStateFloat(),
            _ => double.TryParse(variable.State, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0
        };
        return true;
    }

    /// <summary>&lt;DigitalOutput number="3" value="true"/&gt;, &lt;AnalogOutput number="1" value="0.5"/&gt; or null without an output number.</summary>
    public static XElement OutputElement(Variable variable)
    {
        // Returns null instead of throwing, and setVariableToString turns that null into an XML
        // comment.
        if (!TryGetOutput(variable, out int number, out bool isDigital, out bool digitalValue, out double analogValue))
        {
            return null;
        }

        return isDigital
            ? new XElement("DigitalOutput", new XAttribute("number", number), new XAttribute("value", digitalValue))
            : new XElement("AnalogOutput", new XAttribute("number", number), new XAttribute("value", analogValue));
    }

    /// <summary>The number of trailing digits in an I/O variable name, RobotOutput12 → 12.</summary>
    public static int? LastInteger(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        int end = name.Length;
        // Non-digit characters are skipped from the end first, so "Out12_a" still yields 12.
        while (end > 0 && !char.IsDigit(name[end - 1]))
        {
            end--;
        }

        int start = end;
        // Walks back over the digit run. For "Out" both indices stay 0, the substring is empty and
        // the parse returns null.
        while (start > 0 && char.IsDigit(name[start - 1]))
        {
            start--;
        }

        // A digit run too large for an int fails TryParse, so the result is null rather than an
        // overflow.
        return int.TryParse(name[start..end], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int value) ? value : null;
    }

    /// <summary>
    /// An XML comment may not contain "--", so "a--b" becomes " a- -b ". The surrounding spaces
    /// also keep the text from ending in a hyphen.
    /// </summary>
    public static string Comment(string text) => new XComment(" " + (text ?? "").Replace("--", "- -") + " ").ToString();

    /// <summary>The first command the XML format cannot express, or null when there is none.</summary>
    public static string FirstUnsupportedCommand(Core.Commands.Task task)
    {
        if (task == null)
        {
            return null;
        }

        // Searches depth first in command order, so the first offending command in program order
        // is reported.
        foreach (var command in task.Commands)
        {
            if (FirstUnsupportedCommand(command) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    static string FirstUnsupportedCommand(ICommand command)
    {
        switch (command)
        {
            case Core.Commands.Flow.IfElse ifElse:
                return $"the IF/ELSE on '{ifElse.Condition?.Name}' (conditions)";
            case Core.Commands.Flow.While whileCommand:
                return $"the WHILE on '{whileCommand.Condition?.Name}' (loops)";
            case Core.Commands.Action.WaitForVariable waitForVariable:
                return $"the wait for '{waitForVariable.WaitVariable?.Name}' (input waits)";
            case Core.Commands.Action.InsertCode insert:
                // An InsertCode that is a comment is allowed, since it can be emitted as an XML
                // comment.
                if (insert.IsComment)
                {
                    return null;
                }

                // The description quotes only the first line of code, or an empty string when
                // there is none.
                return $"custom code (\"{(insert.Code != null && insert.Code.Count > 0 ? insert.Code[0] : "")}\")";
            case Core.Commands.Task nested:
                // Nested tasks are searched recursively, so an unsupported command at any depth is
                // found.
                return FirstUnsupportedCommand(nested);
            default:
                return null;
        }
    }
}

/// <summary>
/// Code generation producing the Sunrise (LANDALIA LBR iiwa) XML program format. Output positions are
/// converted into the program's base. Loops and conditions are stated as comments around their
/// bodies, which run once.
/// </summary>
public class SunriseXmlCodeGeneration : CodeGeneration
{
    private readonly ZENTANOR.Core.Classes.Base _programBase;
    private Matrix4x4? _previousCartesian; // the goal the robot is at while emitting, for the Circ ↔ Lin ramp

    /// <summary>
    /// Every target is converted into this base. A null base is treated as identity by
    /// TargetInBase.
    /// </summary>
    public SunriseXmlCodeGeneration(Core.Classes.Base programBase) => _programBase = programBase;

    // The robot's position is no longer known; the Circ ↔ Lin ramp must not follow across.
    protected override void InvalidateEmitState()
    {
        base.InvalidateEmitState();
        _previousCartesian = null;
    }

    /// <summary>
    /// Without formatting each element is a single line, so one list entry holds exactly one
    /// command.
    /// </summary>
    static string Serialize(XNode node) => node.ToString(SaveOptions.DisableFormatting);

    public override List<string> axisToString(Core.Commands.Motion.Axis axis, Core.Commands.Motion.Groups.PTPMotionGroup motionGroup)
    {
        var values = axis.Target.AxisValues;
        if (values.Length != 7)
        {
            // An LBR iiwa has seven axes, so any other count is rejected before anything is
            // emitted.
            throw new Exception("Axis values must be 7 (LANDALIA LBR iiwa A1..A7)");
        }

        // No cartesian goal is recorded for a joint move, so a following Circ will get its start
        // Lin.
        _previousCartesian = null;
        var element = new XElement("Axis");
        for (int i = 0; i < 7; i++)
        {
            element.Add(new XAttribute("a" + (i + 1), SunriseXml.Exact(values[i])));
        }
        // Axis and Ptp velocities are written as given, while Lin, Circ and Spline velocities are
        // scaled by 1000.
        element.Add(new XAttribute("velocity", SunriseXml.Exact(axis.Target.Speed[0])));
        element.Add(new XAttribute("blend", SunriseXml.Blend(motionGroup.Interpolation)));

        return new List<string> { Serialize(element) };
    }

    public override List<string> ptpToString(Core.Commands.Motion.PTP ptp, Core.Commands.Motion.Groups.PTPMotionGroup motionGroup, int motionGroupIndex)
    {
        // Posture and turn are looked up by motionGroupIndex, the same index into SimulationData.
        var pose = SunriseXml.TargetInBase(ptp.Target, motionGroup, _programBase);
        string turn = SunriseXml.Turn(motionGroup, motionGroupIndex);

        var element = new XElement("Ptp",
            SunriseXml.PoseAttributes(pose),
            new XAttribute("e1", SunriseXml.Exact(SunriseXml.Redundancy(ptp.Target))),
            new XAttribute("status", SunriseXml.Posture(ptp, motionGroup, motionGroupIndex)));
        if (turn.Length > 0)
        {
            element.Add(new XAttribute("turn", turn));
        }
        element.Add(new XAttribute("velocity", SunriseXml.Exact(ptp.Target.Speed[0])));
        element.Add(new XAttribute("blend", SunriseXml.Blend(motionGroup.Interpolation)));
        // Compliance becomes a child element after the attributes and is added only when meta data
        // supplies a vector.
        AddCompliance(element, ptp.Data);
        // Records the goal before returning, so a Circ that starts here needs no extra Lin.
        _previousCartesian = WorldPose(ptp.Target, motionGroup);

        return new List<string> { Serialize(element) };
    }

    public override List<string> linToString(Core.Commands.Motion.LIN lin, Core.Commands.Motion.Groups.CPMotionGroup motionGroup)
    {
        var pose = SunriseXml.TargetInBase(lin.Target, motionGroup, _programBase);
        var element = new XElement("Lin",
            SunriseXml.PoseAttributes(pose),
            new XAttribute("e1", SunriseXml.Exact(SunriseXml.Redundancy(lin.Target))),
            new XAttribute("velocity", SunriseXml.Exact(lin.Target.Speed[0]) * 1000),
            new XAttribute("blend", SunriseXml.Blend(motionGroup.Interpolation)));
        AddCompliance(element, lin.Data);
        _previousCartesian = WorldPose(lin.Target, motionGroup);

        return new List<string> { Serialize(element) };
    }

    public override List<string> circularToString(Core.Commands.Motion.Circular circular, Core.Commands.Motion.Groups.CPMotionGroup motionGroup)
    {
        var commands = new List<string>();

        // Sunrise's Circ takes its start point from where the robot is — so a preceding motion must
        // have ended exactly at the first circular target, otherwise insert a Lin to it first.
        if (_previousCartesian is null || !SamePose(_previousCartesian.Value, WorldPose(circular.Targets[0], motionGroup)))
        {
            // The inserted Lin drives to Targets[0], using that target's redundancy, speed and the
            // group's blend.
            var start = SunriseXml.TargetInBase(circular.Targets[0], motionGroup, _programBase);
            commands.Add(Serialize(new XElement("Lin",
                SunriseXml.PoseAttributes(start),
                new XAttribute("e1", SunriseXml.Exact(SunriseXml.Redundancy(circular.Targets[0]))),
                new XAttribute("velocity", SunriseXml.Exact(circular.Targets[0].Speed[0]) * 1000),
                new XAttribute("blend", SunriseXml.Blend(motionGroup.Interpolation)))));
        }

        // Targets[0] is the start, Targets[1] the via point, written as the Auxiliary child, and
        // Targets[2] the end.
        var end = SunriseXml.TargetInBase(circular.Targets[2], motionGroup, _programBase);
        var via = SunriseXml.TargetInBase(circular.Targets[1], motionGroup, _programBase);
        var element = new XElement("Circ",
            SunriseXml.PoseAttributes(end),
            new XAttribute("e1", SunriseXml.Exact(SunriseXml.Redundancy(circular.Targets[2]))),
            new XAttribute("velocity", SunriseXml.Exact(circular.Targets[0].Speed[0]) * 1000),
            new XAttribute("blend", SunriseXml.Blend(motionGroup.Interpolation)),
            SunriseXml.PoseElement("Auxiliary", via));
        commands.Add(Serialize(element));
        // The end point becomes the known position, so a second Circ starting there chains without
        // a Lin.
        _previousCartesian = WorldPose(circular.Targets[2], motionGroup);
        return commands;
    }

    public override List<string> splineToString(Core.Commands.Motion.Spline spline, Core.Commands.Motion.Groups.SplineMotionGroup motionGroup)
    {
        var element = new XElement("Spline", new XAttribute("blend", SunriseXml.Blend(motionGroup.Interpolation)));
        foreach (var target in spline.Targets)
        {
            var pose = SunriseXml.TargetInBase(target, motionGroup, _programBase);
            // Each point carries its own velocity and redundancy, while blend is set once on the
            // Spline element.
            element.Add(new XElement("Point",
                SunriseXml.PoseAttributes(pose),
                new XAttribute("e1", SunriseXml.Exact(SunriseXml.Redundancy(target))),
                new XAttribute("velocity", SunriseXml.Exact(target.Speed[0]) * 1000)));
        }
        // An empty spline leaves _previousCartesian unchanged, because there is no last target to
        // record.
        if (spline.Targets.Length > 0)
        {
            _previousCartesian = WorldPose(spline.Targets[^1], motionGroup);
        }
        return new List<string> { Serialize(element) };
    }

    static void AddCompliance(XElement motion, MetaData data)
    {
        if (!SunriseXml.TryGetCompliance(data, out var stiffness, out var force))
        {
            return;
        }

        // All six attributes are written, so a vector that was not supplied appears as zeros.
        motion.Add(new XElement("Compliance",
            new XAttribute("stiffnessX", SunriseXml.Exact(stiffness[0])),
            new XAttribute("stiffnessY", SunriseXml.Exact(stiffness[1])),
            new XAttribute("stiffnessZ", SunriseXml.Exact(stiffness[2])),
            new XAttribute("forceX", SunriseXml.Exact(force[0])),
            new XAttribute("forceY", SunriseXml.Exact(force[1])),
            new XAttribute("forceZ", SunriseXml.Exact(force[2]))));
    }

    public override List<string> baseToString(string baseID)
    {
        // Emits nothing, because every pose has already been converted into the program base.
        return new List<string>();
    }

    public override List<string> toolToString(string toolID)
    {
        // A tool change invalidates the position the circular start check relies on.
        _previousCartesian = null;

        Euler euler = new();
        // An unknown or null tool still produces a ChangeTool element, with a zero pose.
        if (Tools != null && Tools.TryGetValue(toolID, out var tool) && tool != null)
        {
            euler = tool.TCP.GetEuler();
        }

        return new List<string> { Serialize(SunriseXml.PoseElement("ChangeTool", euler)) };
    }

    public override List<string> holdToString(Core.Commands.Action.Hold hold)
    {
        // The hold time is written in seconds through Exact, so 0.5f appears as 0.5.
        return new List<string> { Serialize(new XElement("Wait", new XAttribute("seconds", SunriseXml.Exact(hold.Time)))) };
    }

    public override List<string> setVariableToString(Core.Commands.Action.SetVariable setVariable)
    {
        // Outputs are addressed by number; a variable without one is stated as a comment instead.
        if (SunriseXml.OutputElement(setVariable.VariableToSet) is not { } output)
        {
            // The comment includes the name and state, so the skipped assignment stays visible in
            // the program.
            return new List<string> { SunriseXml.Comment($"Set {setVariable.VariableToSet.Name} = {setVariable.VariableToSet.State}: no output number in the variable name, not sent to the controller") };
        }

        return new List<string> { Serialize(output) };
    }

    public override List<string> waitForVariableToString(Core.Commands.Action.WaitForVariable waitForVariable)
    {
        return new List<string> { SunriseXml.Comment($"Wait for {waitForVariable.WaitVariable.Name} == {waitForVariable.WaitVariable.State}: not supported by the Sunrise library") };
    }

    public override List<string> whileToString(Core.Commands.Flow.While whileCommand, List<string> body)
    {
        // The body is emitted once, between the opening and ENDWHILE comments.
        var commands = new List<string> { SunriseXml.Comment($"WHILE {whileCommand.Condition.Name} == {whileCommand.Condition.State}: loops are not supported by the Sunrise library, the body runs once") };
        commands.AddRange(body);
        commands.Add(SunriseXml.Comment("ENDWHILE"));
        return commands;
    }

    public override List<string> ifElseToString(Core.Commands.Flow.IfElse ifElse, List<string> ifTrue, List<string> ifFalse)
    {
        // Both branch lists are emitted back to back, separated only by comments, so their
        // commands run in sequence.
        var commands = new List<string> { SunriseXml.Comment($"IF {ifElse.Condition.Name} == {ifElse.Condition.State}: conditions are not supported by the Sunrise library, both branches run") };
        commands.AddRange(ifTrue);
        commands.Add(SunriseXml.Comment("ELSE"));
        commands.AddRange(ifFalse);
        commands.Add(SunriseXml.Comment("ENDIF"));
        return commands;
    }

    public override List<string> endToString(Core.Commands.Flow.End endCommand)
    {
        // The trailing comma in the initializer has no effect; the list holds one comment.
        return new List<string> { SunriseXml.Comment("END"), };
    }

    public override List<string> addComment(string comment)
    {
        return new List<string> { SunriseXml.Comment(comment) };
    }

    public override List<string> addComments(List<string> comments)
    {
        // Each comment becomes its own XML comment, in the given order.
        var commands = new List<string>();
        foreach (var comment in comments)
        {
            commands.AddRange(addComment(comment));
        }

        return commands;
    }

    public override List<string> startSection(string name)
    {
        // The section name goes through Comment, so any "--" in it is split as well.
        return new List<string> { SunriseXml.Comment($"Section {name}") };
    }

    public override List<string> endSection()
    {
        return new List<string> { SunriseXml.Comment("End of section") };
    }
}

#endregion
