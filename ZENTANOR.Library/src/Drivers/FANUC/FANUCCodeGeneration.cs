using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers.FANUC;

namespace ZENTANOR.Library.Drivers.FANUC;

/// <summary>
/// Translates a simulated ZENTANOR program into a Fanuc TP listing.
///
/// Line protocol: every line this generator returns from one of its command
/// methods is one instruction. Position literals are written as tokens that the
/// driver later maps onto numbered P[n] blocks. A line carries its own emit kind
/// as a one-character prefix behind a sentinel that cannot occur in any of the
/// generator's instructions.
/// </summary>
public class FANUCCodeGeneration : CodeGeneration
{
    /// <summary>The sentinel character every classified line starts with.</summary>
    private const char TagSentinel = '\x01';

    /// <summary>Plain logic/register statements.</summary>
    public const char KindLogic = 'L';

    /// <summary>A complete J/L motion statement (one vendor line).</summary>
    public const char KindMotion = 'M';

    /// <summary>`C P[b]` — opens an arc group.</summary>
    public const char KindMotionOpen = 'O';

    /// <summary>`P[m] mm/sec CNTn` — continues an arc group.</summary>
    public const char KindContinuation = 'C';

    // Cartesian and joint targets reach the listing as opaque position tokens,
    // `P[@<n>@]`, holding the index of the target in the Positions list. The
    // driver replaces them with the P[] numbers it assigns through
    // CollectPositionTokens and ApplyPositionTokens.
    private const string PositionTokenStart = "P[@";
    private const char PositionTokenEnd = '@';

    private readonly int _defaultCnt;
    private readonly int _defaultPtpSpeed;
    private int _activeUFrame;
    private int _activeUTool;
    private readonly int _programUFrame;
    private int _label;

    /// <summary>Matches a position literal P[n] in a custom code line.</summary>
    private static readonly Regex PositionLiteral = new(@"P\[\s*[0-9]+\s*[\],:]", RegexOptions.CultureInvariant);

    private bool _warnedPositionLiteral;

    private CPMotionGroup? _cpGroup;
    private int _cpDataIndex;
    private Matrix4x4? _previousCartesian;

    /// <summary>
    /// The Fanuc tool number the faceplate is known by, and therefore its UTOOL_NUM.
    /// UTOOL 0 is not a frame the controller has, which is why the faceplate cannot
    /// be tool 0 and tool 1 is used instead.
    /// </summary>
    public const int FaceplateToolNumber = 1;

    /// <summary>
    /// The warning a program carries when at least one of its tools has no Fanuc tool
    /// number of its own.
    /// </summary>
    public const string FaceplateToolWarning = "At least one tool carries no Fanuc tool number (ZENTANOR's default tool has the frame ID \"0\"). UTOOL 0 is not a frame the controller has and a program whose positions carry it does not load, so the program works in UTOOL 1 — untaught, that is the faceplate. Give the tool the controller's tool number as its frame ID to work in a taught tool frame.";

    /// <summary>Taught positions, in the order the action methods created them.</summary>
    public List<FANUCPosition> Positions { get; } = [];

    /// <summary>De-duplicated warnings about settings that could not be written as asked.</summary>
    public List<string> Warnings { get; } = [];

    private readonly HashSet<string> _seenWarnings = [];

    public FANUCCodeGeneration(
        int uFrameNumber,
        int uToolNumber,
        int defaultCNT,
        int defaultPTPSpeedPercent)
    {
        // CNT takes 0 to 100. Joint speed is clamped from 1, since a 0% joint speed would not move
        // the robot.
        _defaultCnt = Math.Clamp(defaultCNT, 0, 100);
        _defaultPtpSpeed = Math.Clamp(defaultPTPSpeedPercent, 1, 100);
        _activeUFrame = uFrameNumber;
        _activeUTool = uToolNumber;
        _programUFrame = uFrameNumber;
    }

    public void AddWarning(string warning)
    {
        if (_seenWarnings.Add(warning)) Warnings.Add(warning);
    }

    // The frame and tool numbers are part of the emit stream only when a change
    // gets written, so a rewind has to restore them too.
    protected override Dictionary<string, object> CaptureEmitState()
    {
        var state = base.CaptureEmitState();
        state["_activeUFrame"] = _activeUFrame;
        state["_activeUTool"] = _activeUTool;
        state["_previousCartesian"] = _previousCartesian;
        return state;
    }

    protected override void RestoreEmitState(Dictionary<string, object> state)
    {
        base.RestoreEmitState(state);
        _activeUFrame = (int)state["_activeUFrame"];
        _activeUTool = (int)state["_activeUTool"];
        _previousCartesian = (Matrix4x4?)state["_previousCartesian"];
        // A negative frame means InvalidateEmitState ran before the capture. The sentinel base ID
        // keeps the base class from skipping the next base command as unchanged.
        if (_activeUFrame < 0)
        {
            // The frame was invalidated: a base ID no valid identifier yields makes
            // the next base command be written.
            BaseID = "\0unknown";
        }
    }

    // Set the frame and tool to "none" — UFRAME_NUM and UTOOL_NUM are never
    // negative, so the next frame or tool command is always written.
    protected override void InvalidateEmitState()
    {
        base.InvalidateEmitState();
        _activeUFrame = -1;
        _activeUTool = -1;
        _previousCartesian = null;
    }

    /// <summary>Reports custom code that the generator's own numbering could silently overwrite.</summary>
    public void CheckCustomCode(string line)
    {
        if (!_warnedPositionLiteral && PositionLiteral.IsMatch(line))
        {
            _warnedPositionLiteral = true;
            AddWarning($"The custom code line \"{line.Trim()}\" refers to a position P[n]. The generated program numbers its own positions, so the reference points at whichever position takes that number rather than at the one you taught; use a position register PR[n] instead.");
        }
    }

    /// <summary>Prefixes a line the generator itself emitted as plain logic.</summary>
    public static string LogicLine(string instruction) => Tag(KindLogic) + instruction;

    /// <summary>Prefixes a whole motion statement.</summary>
    public static string MotionLine(string instruction) => Tag(KindMotion) + instruction;

    /// <summary>Prefixes `C P[b]`, the line that opens an arc group.</summary>
    public static string MotionOpenLine(string instruction) => Tag(KindMotionOpen) + instruction;

    public static string ContinuationLine(string instruction) => Tag(KindContinuation) + instruction;

    private static string Tag(char kind) => $"{TagSentinel}{kind}";

    /// <summary>True for a line this generator emitted.</summary>
    public static bool IsTagged(string line) => line.Length >= 2 && line[0] == TagSentinel;

    /// <summary>The line without its kind prefix; <paramref name="kind"/> receives the kind.</summary>
    public static string StripTag(string line, out char kind)
    {
        kind = KindLogic;
        if (!IsTagged(line)) return line;
        kind = line[1];
        return line[2..];
    }

    private string PushPosition(FANUCPosition position)
    {
        Positions.Add(position);
        // The token holds the index of the position in this generator's list.
        return $"{PositionTokenStart}{Positions.Count - 1}{PositionTokenEnd}]";
    }

    /// <summary>
    /// Finds the position tokens a line refers to, assigning each one an
    /// appearance-order rank (1..n) through <paramref name="localNumbers"/> and
    /// preserving that order in <paramref name="order"/>. Tokens already known are
    /// skipped, so a position referenced on several lines gets one rank.
    /// </summary>
    public static void CollectPositionTokens(string line, Dictionary<int, int> localNumbers, List<int> order)
    {
        var position = 0;
        while (true)
        {
            var start = line.IndexOf(PositionTokenStart, position, StringComparison.Ordinal);
            if (start < 0) return;
            // The end search starts past the "P[@" prefix, so the '@' inside the prefix is never
            // taken as the end marker.
            var end = line.IndexOf(PositionTokenEnd, start + PositionTokenStart.Length);
            if (end < 0) return;
            // A payload that is not an integer is skipped without a rank. An id already ranked is
            // skipped too, so the ranks stay dense: three lines citing tokens 7, 3, 7 rank 7 as 1
            // and 3 as 2.
            if (int.TryParse(line.Substring(start + PositionTokenStart.Length, end - start - PositionTokenStart.Length),
                             NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                && !localNumbers.ContainsKey(id))
            {
                order.Add(id);
                localNumbers[id] = order.Count;
            }
            // Scanning resumes past the '@', so the closing ']' that follows it is copied or
            // skipped as plain text.
            position = end + 1;
        }
    }

    /// <summary>
    /// Replaces every position token with the P[n] number <paramref name="localNumbers"/>
    /// assigned to it. A token without an assigned number keeps its own index.
    /// </summary>
    public static string ApplyPositionTokens(string line, Dictionary<int, int> localNumbers)
    {
        // Lines without a token are returned as the same string, without building a copy.
        if (line.IndexOf(PositionTokenStart, StringComparison.Ordinal) < 0) return line;
        var result = new StringBuilder(line.Length);
        var copied = 0;
        var searchFrom = line.IndexOf(PositionTokenStart, StringComparison.Ordinal);
        while (searchFrom >= 0)
        {
            var end = line.IndexOf(PositionTokenEnd, searchFrom + PositionTokenStart.Length);
            if (end < 0) break;
            var payload = line.Substring(searchFrom + PositionTokenStart.Length, end - searchFrom - PositionTokenStart.Length);
            result.Append(line, copied, searchFrom - copied);
            result.Append("P[");
            if (int.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                && localNumbers.TryGetValue(id, out var number))
            {
                result.Append(number.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                result.Append(payload);
            }
            // The '@' is dropped but the ']' after it is kept, so "P[@4@]" becomes "P[" + number +
            // "]".
            copied = end + 1;
            searchFrom = line.IndexOf(PositionTokenStart, copied, StringComparison.Ordinal);
        }
        result.Append(line, copied, line.Length - copied);
        return result.ToString();
    }

    /// <summary>Formats one P[] block.</summary>
    public static List<string> PositionBlock(int number, FANUCPosition position)
    {
        var lines = new List<string>();
        lines.Add(FormattableString.Invariant($"P[{number}]{{"));
        // GP1 is the only motion group the driver writes programs for.
        lines.Add("   GP1:");
        if (position.IsJoint)
        {
            lines.Add(FormattableString.Invariant($"    UF : {position.UserFrame}, UT : {position.UserTool},"));
            lines.Add(FormattableString.Invariant($"    J1={Snap(position.Joints[0]),10:F3} deg,    J2={Snap(position.Joints[1]),10:F3} deg,    J3={Snap(position.Joints[2]),10:F3} deg,"));
            lines.Add(FormattableString.Invariant($"    J4={Snap(position.Joints[3]),10:F3} deg,    J5={Snap(position.Joints[4]),10:F3} deg,    J6={Snap(position.Joints[5]),10:F3} deg"));
        }
        else
        {
            lines.Add(FormattableString.Invariant($"    UF : {position.UserFrame}, UT : {position.UserTool},       CONFIG : '{position.Config}',"));
            lines.Add(FormattableString.Invariant($"    X ={Snap(position.X),10:F3}  mm,    Y ={Snap(position.Y),10:F3}  mm,    Z ={Snap(position.Z),10:F3}  mm,"));
            lines.Add(FormattableString.Invariant($"    W ={Snap(position.W),10:F3} deg,    P ={Snap(position.P),10:F3} deg,    R ={Snap(position.R),10:F3} deg"));
        }
        lines.Add("};");
        return lines;
    }

    /// <summary>
    /// Values that are float noise around zero are printed as exact zeros so the
    /// Fanuc listing says what the controller will read.
    /// </summary>
    private static float Snap(float value) => MathF.Abs(value) < 0.0005f ? 0f : value;

    /// <summary>
    /// TP listings are written as ASCII. Umlauts and common typographic characters
    /// are transliterated, accents are stripped, and any other character outside
    /// printable ASCII becomes an underscore.
    /// </summary>
    private static readonly (char Original, string Replacement)[] AsciiTransliterations =
    [
        ('Ä', "AE"), ('Ö', "OE"), ('Ü', "UE"),
        ('ä', "ae"), ('ö', "oe"), ('ü', "ue"),
        ('ß', "ss"), ('°', "deg"), ('µ', "u"),
        ('–', "-"), ('—', "-"), ('‘', "'"), ('’', "'"),
        ('“', "\""), ('”', "\"")
    ];

    public static string ToAscii(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var plain = true;
        foreach (var c in text)
        {
            // Any control character, including tab and newline, or any character above '~' sends
            // the text through the slow path; pure printable ASCII is returned as is.
            if (c is < ' ' or > (char)126)
            {
                plain = false;
                break;
            }
        }
        if (plain) return text;

        var transliterated = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            var mapped = false;
            for (var i = 0; i < AsciiTransliterations.Length; i++)
            {
                if (AsciiTransliterations[i].Original == c)
                {
                    transliterated.Append(AsciiTransliterations[i].Replacement);
                    mapped = true;
                    break;
                }
            }
            // Tabs become spaces here; other control characters become underscores in the last
            // pass.
            if (!mapped) transliterated.Append(c == '\t' ? ' ' : c);
        }

        // FormD splits accented letters into a base letter plus combining marks, and the marks are
        // dropped next. For example 'é' becomes 'e'.
        var decomposed = transliterated.ToString().Normalize(NormalizationForm.FormD);
        var ascii = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Characters that have no ASCII base after decomposition, such as CJK text, turn into
            // one underscore per UTF-16 unit.
            ascii.Append(c >= ' ' && c <= (char)126 ? c : '_');
        }
        return ascii.ToString();
    }

    private static float TargetSpeed(float[] speed) => speed is { Length: > 0 } ? speed[0] : 0;

    /// <summary>
    /// A joint motion without a speed uses the connection's Default PTP Speed;
    /// otherwise the solver converts the speed into a percentage.
    /// </summary>
    private int JointSpeedPercent(float speed)
    {
        if (speed <= 0f || float.IsNaN(speed))
        {
            AddWarning("At least one joint motion carries no speed; the default PTP speed was written instead.");
            return _defaultPtpSpeed;
        }
        return FANUC_6DOF.JointMoveSpeedPercent(speed);
    }

    /// <summary>
    /// `mm/sec` expects a whole number of at least 1; the speed is converted from
    /// m/s and rounded.
    /// </summary>
    private int LinearSpeedMmPerSecond(float speed)
    {
        if (speed <= 0f || float.IsNaN(speed))
        {
            AddWarning("At least one Cartesian motion carries no speed; 1 mm/sec was written instead.");
            return 1;
        }
        // Example: 0.25 m/s gives 250 mm/sec. Speeds under 0.0005 m/s round to 0 and are raised to
        // 1.
        return Math.Max(1, (int)MathF.Round(speed * 1000f));
    }

    private string Termination(string interpolation)
    {
        // Interpolations the blend rule does not treat as blending stop exactly at the point.
        if (!BlendRule.Blends(interpolation)) return "FINE";

        var normalized = interpolation.Trim().ToUpperInvariant();
        if (normalized.StartsWith("CNT", StringComparison.Ordinal))
        {
            // Covers CNT and CNT<n>; malformed values fall back to the connection
            // default, out-of-range values are clamped.
            return int.TryParse(normalized[3..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent)
                ? $"CNT{Math.Clamp(percent, 0, 100)}"
                : $"CNT{_defaultCnt}";
        }

        // CR/CD: the letters plus the code number (CR1, CD2) are passed through.
        if ((normalized.StartsWith("CR", StringComparison.Ordinal) || normalized.StartsWith("CD", StringComparison.Ordinal))
            && normalized.Length > 2 && int.TryParse(normalized[2..], NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            return normalized;
        }

        // A bare number such as "50" is read as a CNT percentage.
        if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var plain))
        {
            return $"CNT{Math.Clamp(plain, 0, 100)}";
        }

        // Blend names from other controllers map to the default CNT with no warning.
        if (normalized is "C_DIS" or "C_VEL" or "C_PTP")
        {
            return $"CNT{_defaultCnt}";
        }

        AddWarning($"\"{interpolation.Trim()}\" is not a Fanuc termination type; the Default CNT setting (CNT{_defaultCnt}) was used. Syntax: FINE, CNT0-CNT100, CR<n> or CD<n>.");
        return $"CNT{_defaultCnt}";
    }

    /// <summary>Turn number asserted by a CONFIG J field: the value stays in (turn-180, turn+180].</summary>
    private static int TurnNumber(float degrees) =>
        (int)Math.Ceiling((degrees - 180d) / 360d);

    /// <summary>
    /// CONFIG letters from the target's three-character posture: F or N, U or D,
    /// B or T.
    /// </summary>
    private string PostureLetters(string posture)
    {
        if (posture is null || posture.Length != 3)
        {
            AddWarning("At least one Cartesian target reached code generation without a three-character posture; its CONFIG letters were written for the solver's default branch (N U T). Set a posture on the target, or an initial posture in the driver settings, so the controller solves the branch the simulation used.");
            return "N U T";
        }
        // The characters of the posture string decide the letters in order: position 0 gives F/N,
        // position 1 gives U/D, position 2 gives B/T. Any character other than '1' picks the
        // second letter.
        return $"{(posture[0] == '1' ? 'F' : 'N')} {(posture[1] == '1' ? 'U' : 'D')} {(posture[2] == '1' ? 'B' : 'T')}";
    }

    private string ConfigString(string posture, SimulationData? data, string context)
    {
        int j1 = 0, j4 = 0, j6 = 0;
        // Fewer than six axis values is treated the same as no sample at all.
        var axes = data?.JointData?.AxisValues;
        if (axes is { Length: >= 6 })
        {
            // The letters come from the target's posture (see PostureLetters); the
            // simulated J1/J4/J6 values give the turn numbers.
            j1 = TurnNumber(axes[0]);
            j4 = TurnNumber(axes[3]);
            j6 = TurnNumber(axes[5]);
        }
        else
        {
            AddWarning($"No simulation data available for {context}; turn numbers were written as 0. Simulate the task before generating code so J1/J4/J6 windings are correct.");
        }
        return $"{PostureLetters(posture)}, {j1}, {j4}, {j6}";
    }

    /// <summary>
    /// The simulated sample at the group's current index plus <paramref name="offset"/>,
    /// or null where the group's simulation data holds none.
    /// </summary>
    private SimulationData? CpSimulationData(CPMotionGroup motionGroup, int offset)
    {
        SyncCpGroup(motionGroup);
        var samples = motionGroup.SimulationData;
        // Samples are read by position in the group, so every CP command must advance the index by
        // exactly the number of targets it consumed, or later moves read the wrong sample.
        var index = _cpDataIndex + offset;
        return samples is not null && index >= 0 && index < samples.Length ? samples[index] : null;
    }

    private void AdvanceCpSimulationData(CPMotionGroup motionGroup, int count)
    {
        SyncCpGroup(motionGroup);
        _cpDataIndex += count;
    }

    /// <summary>Restarts the index with every new group.</summary>
    private void SyncCpGroup(CPMotionGroup motionGroup)
    {
        // Reference identity, not value equality, marks a new group, so two distinct groups with
        // equal contents still each start at sample 0.
        if (ReferenceEquals(_cpGroup, motionGroup)) return;
        _cpGroup = motionGroup;
        _cpDataIndex = 0;
    }

    private void CheckExternalAxes(float[]? values, bool undefined)
    {
        // Targets flagged as undefined or carrying no values produce no warning.
        if ((values is null || values.Length == 0) || undefined) return;
        for (var axis = 0; axis < values.Length; axis++)
        {
            // Unset axes are NaN; any other value means a target carries real
            // external axis values this driver cannot write.
            if (!float.IsNaN(values[axis]))
            {
                AddWarning("At least one target carries external axis values. The FANUC_LS driver writes single-group programs only; the external axes were dropped.");
                break;
            }
        }
    }

    /// <inheritdoc />
    public override List<string> axisToString(Axis axis, PTPMotionGroup motionGroup)
    {
        // Exactly six joint values are required, because the P[] block always writes J1 to J6.
        if (axis.Target.AxisValues.Length != 6) throw new Exception("Axis values must be 6");
        CheckExternalAxes(axis.Target.ExternalAxisValues, axis.Target.ExternalAxisValuesUndefined);

        var joints = new float[6];
        for (var index = 0; index < 6; index++) joints[index] = axis.Target.AxisValues[index];
        var joint = new FANUCPosition
        {
            IsJoint = true,
            UserFrame = _activeUFrame,
            UserTool = _activeUTool,
            Joints = joints
        };

        var termination = Termination(motionGroup.Interpolation);
        var positionNumber = PushPosition(joint);
        // Joint targets carry no Cartesian pose, so the next arc cannot assume its start is
        // reached.
        _previousCartesian = null;
        return [FANUCCodeGeneration.MotionLine($"J {positionNumber} {JointSpeedPercent(TargetSpeed(axis.Target.Speed))}% {termination}")];
    }

    /// <inheritdoc />
    public override List<string> ptpToString(PTP ptp, PTPMotionGroup motionGroup, int motionGroupIndex)
    {
        CheckExternalAxes(ptp.Target.ExternalAxisValues, ptp.Target.ExternalAxisValuesUndefined);

        // PTP samples are indexed by the caller's group index, not by the CP counter.
        var data = motionGroup.SimulationData is { } samples && motionGroupIndex >= 0 && motionGroupIndex < samples.Length
            ? samples[motionGroupIndex]
            : null;
        var termination = Termination(motionGroup.Interpolation);
        var positionNumber = PushPosition(CartesianPositionRecord(ptp.Target, data, "a joint move to a Cartesian target"));
        _previousCartesian = WorldPose(ptp.Target, motionGroup);
        return [FANUCCodeGeneration.MotionLine($"J {positionNumber} {JointSpeedPercent(TargetSpeed(ptp.Target.Speed))}% {termination}")];
    }

    /// <inheritdoc />
    public override List<string> linToString(LIN lin, CPMotionGroup motionGroup)
    {
        CheckExternalAxes(lin.Target.ExternalAxisValues, lin.Target.ExternalAxisValuesUndefined);

        var data = CpSimulationData(motionGroup, 0);
        AdvanceCpSimulationData(motionGroup, 1);
        var termination = Termination(motionGroup.Interpolation);
        var positionNumber = PushPosition(CartesianPositionRecord(lin.Target, data, "a linear move"));
        _previousCartesian = WorldPose(lin.Target, motionGroup);
        return [FANUCCodeGeneration.MotionLine($"L {positionNumber} {LinearSpeedMmPerSecond(TargetSpeed(lin.Target.Speed))}mm/sec {termination}")];
    }

    /// <inheritdoc />
    public override List<string> circularToString(Circular circular, CPMotionGroup motionGroup)
    {
        var lines = new List<string>();
        for (var i = 0; i < circular.Targets.Length; i++)
            CheckExternalAxes(circular.Targets[i].ExternalAxisValues, circular.Targets[i].ExternalAxisValuesUndefined);

        // The samples of the start, via and end targets, in the group's order.
        var start = CpSimulationData(motionGroup, 0);
        var via = CpSimulationData(motionGroup, 1);
        var end = CpSimulationData(motionGroup, 2);
        // The index advances by the number of targets even when the arc start line is not written,
        // because the start target still holds its own sample.
        AdvanceCpSimulationData(motionGroup, circular.Targets.Length);
        var termination = Termination(motionGroup.Interpolation);

        // A missing previous pose forces the straight move onto the arc start. Joint moves to axis
        // values and tool changes clear the pose for this reason.
        if (_previousCartesian is null || !SamePose(_previousCartesian.Value, WorldPose(circular.Targets[0], motionGroup)))
        {
            var startNumber = PushPosition(CartesianPositionRecord(circular.Targets[0], start, "the start point of a circular move"));
            lines.Add(FANUCCodeGeneration.MotionLine($"L {startNumber} {LinearSpeedMmPerSecond(TargetSpeed(circular.Targets[0].Speed))}mm/sec {termination}"));
        }

        var viaNumber = PushPosition(CartesianPositionRecord(circular.Targets[1], via, "the via point of a circular move"));
        var endNumber = PushPosition(CartesianPositionRecord(circular.Targets[2], end, "the end point of a circular move"));
        // Without an end speed, the start speed is used.
        var endSpeed = TargetSpeed(circular.Targets[2].Speed);
        // A zero, negative or missing end speed falls back to the start target's speed; if that is
        // also absent, the linear speed conversion writes 1 mm/sec and warns.
        if (endSpeed <= 0f) endSpeed = TargetSpeed(circular.Targets[0].Speed);

        // The arc group — C via, then the end point with speed and termination —
        // is two vendor lines that must keep this order. The straight move onto the
        // arc start is written only when the robot is not already there.
        lines.Add(FANUCCodeGeneration.MotionOpenLine($"C {viaNumber}"));
        lines.Add(FANUCCodeGeneration.ContinuationLine($"{endNumber} {LinearSpeedMmPerSecond(endSpeed)}mm/sec {termination}"));
        _previousCartesian = WorldPose(circular.Targets[2], motionGroup);
        return lines;
    }

    /// <inheritdoc />
    public override List<string> splineToString(Spline spline, SplineMotionGroup motionGroup)
    {
        AddWarning("Spline motions are not supported by the FANUC_LS driver and were omitted from the program. Use LIN/PTP/CIR motions instead.");
        return addComment("SPLINE OMITTED - UNSUPPORTED");
    }

    private FANUCPosition CartesianPositionRecord(CartesianTarget target, SimulationData? sample, string context)
    {
        // The solver's Euler A/B/C are written to R/P/W in reverse order.
        var euler = target.Position.GetEuler();
        return new FANUCPosition
        {
            IsJoint = false,
            UserFrame = _activeUFrame,
            UserTool = _activeUTool,
            Config = ConfigString(target.Posture, sample, context),
            X = euler.X,
            Y = euler.Y,
            Z = euler.Z,
            W = euler.C,
            P = euler.B,
            R = euler.A
        };
    }

    /// <inheritdoc />
    public override List<string> baseToString(string baseId)
    {
        var number = ParseBaseNumber(baseId);
        // Equal numbers write nothing. After InvalidateEmitState the stored -1 can never match a
        // parsed number, so the next base command is always written.
        if (number == _activeUFrame) return [];
        _activeUFrame = number;
        return [FANUCCodeGeneration.LogicLine($"UFRAME_NUM={number}")];
    }

    /// <inheritdoc />
    public override List<string> toolToString(string toolID)
    {
        // The change detection below keeps it to one UTOOL command per change.
        var toolVariable = ResolveToolRobotVariable(toolID);
        if (!TryParseToolNumber(toolVariable, out var number)) throw new Exception(ToolNumberError(toolID ?? string.Empty, toolVariable));
        // Tool 0 has already been mapped to 1 here, so switching between tool IDs "0" and "1"
        // writes no UTOOL line.
        if (number == _activeUTool) return [];
        // A recorded pose belongs to the previous tool.
        _previousCartesian = null;
        _activeUTool = number;
        return [FANUCCodeGeneration.LogicLine($"UTOOL_NUM={number}")];
    }

    /// <summary>
    /// Parses a Fanuc frame or tool identifier: a bare number, optionally padded with
    /// blanks. Empty, non-numeric and negative values are rejected.
    /// </summary>
    public static bool TryParseFrameNumber(string? id, out int number)
    {
        number = 0;
        if (string.IsNullOrWhiteSpace(id)) return false;
        if (!int.TryParse(id.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed < 0) return false;
        number = parsed;
        return true;
    }

    /// <summary>
    /// Parses a Fanuc tool number, with 0 resolved to the faceplate (tool 1).
    /// </summary>
    public static bool TryParseToolNumber(string? id, out int number)
    {
        if (!TryParseFrameNumber(id, out number)) return false;
        // Only the tool path maps 0 to the faceplate; frames go through TryParseFrameNumber, where
        // UFRAME 0 stays 0.
        if (number == 0) number = FaceplateToolNumber;
        return true;
    }

    /// <summary>True for the undefined tool number ZENTANOR's default tool carries (frame ID "0").</summary>
    public static bool IsUnnumberedTool(string? id) =>
        TryParseFrameNumber(id, out var number) && number == 0;

    /// <summary>Spells out why a frame ID cannot be a Fanuc tool number and what would work instead.</summary>
    public static string ToolNumberError(string toolID, string toolVariable) =>
        $"The tool \"{toolID}\" has the frame ID \"{toolVariable}\", which is not a Fanuc tool number. The program selects its tool with UTOOL_NUM, so the tool's frame ID has to be the tool number the controller carries: {FaceplateToolNumber} and up for the tool frames taught on the robot, or 0 for no tool at all, which the program runs as the untaught UTOOL {FaceplateToolNumber}.";

    private int ParseBaseNumber(string? baseId)
    {
        // An invalidated frame (-1) is never used as the fallback; the program's starting UFRAME
        // is used instead.
        var controller = _activeUFrame >= 0 ? _activeUFrame : _programUFrame;
        if (string.IsNullOrWhiteSpace(baseId)) return controller;
        if (TryParseFrameNumber(baseId, out var number)) return number;

        AddWarning($"\"{baseId}\" is not a Fanuc user frame number; the program keeps UFRAME {controller}. Set the base identifier to the UFRAME number calibrated on the controller.");
        return controller;
    }

    /// <inheritdoc />
    public override List<string> holdToString(Hold hold)
    {
        // Two decimals: 1.234 s is written as WAIT 1.23(sec).
        return [FANUCCodeGeneration.LogicLine(FormattableString.Invariant($"WAIT   {hold.Time:F2}(sec)"))];
    }

    /// <summary>
    /// Wraps a negative literal being assigned in parentheses, so TP does not read
    /// "R[14]=-0.85" as a subtraction.
    /// </summary>
    public static string AssignmentLiteral(string formatted) =>
        formatted.StartsWith("-", StringComparison.Ordinal) ? "(" + formatted + ")" : formatted;

    private static string FanucValue(Variable variable, bool flagParentheses)
    {
        switch (variable.Type)
        {
            case VariableType.Bool:
                var literal = variable.GetStateBool() ? "ON" : "OFF";
                // Assignments to F[<index>] flags get the parenthesised literal;
                // every other Boolean target and every condition keeps the bare one.
                if (flagParentheses && variable.Name.TrimStart().StartsWith("F[", StringComparison.OrdinalIgnoreCase))
                    return $"({literal})";
                return literal;
            case VariableType.Float:
                // Up to three decimals with trailing zeros dropped: 0.5 gives "0.5" and 2.0 gives
                // "2".
                return variable.GetStateFloat().ToString("0.###", CultureInfo.InvariantCulture);
            case VariableType.Integer:
                return variable.GetStateInteger().ToString(CultureInfo.InvariantCulture);
            default:
                // Other types pass their stored text through unchanged.
                return variable.State;
        }
    }

    /// <inheritdoc />
    public override List<string> setVariableToString(SetVariable setVariable)
    {
        var variable = setVariable.VariableToSet;
        var value = FanucValue(variable, flagParentheses: true);
        // Only numeric literals can start with '-', so only they are wrapped.
        if (variable.Type == VariableType.Float || variable.Type == VariableType.Integer)
            value = AssignmentLiteral(value);
        return [FANUCCodeGeneration.LogicLine($"{variable.Name}={value}")];
    }

    /// <inheritdoc />
    public override List<string> waitForVariableToString(WaitForVariable waitForVariable)
    {
        // WAIT uses the condition form, so the value is written as a bare literal.
        var variable = waitForVariable.WaitVariable;
        return [FANUCCodeGeneration.LogicLine($"WAIT {variable.Name}={FanucValue(variable, flagParentheses: false)}")];
    }

    /// <inheritdoc />
    public override List<string> whileToString(While whileCommand, List<string> body)
    {
        // Labels come from one counter that only grows, so nested loops never share a label.
        var top = ++_label;
        var end = ++_label;
        var variable = whileCommand.Condition;
        // The loop runs while the variable holds its stored value.
        var condition = variable.Type == VariableType.Bool
            ? $"{variable.Name}={(variable.GetStateBool() ? "OFF" : "ON")}"
            : $"{variable.Name}<>{FanucValue(variable, flagParentheses: false)}";

        var lines = new List<string>
        {
            FANUCCodeGeneration.LogicLine($"LBL[{top}]"),
            FANUCCodeGeneration.LogicLine($"IF {condition},JMP LBL[{end}]")
        };
        lines.AddRange(body);
        lines.Add(FANUCCodeGeneration.LogicLine($"JMP LBL[{top}]"));
        lines.Add(FANUCCodeGeneration.LogicLine($"LBL[{end}]"));
        return lines;
    }

    /// <inheritdoc />
    public override List<string> ifElseToString(IfElse ifElse, List<string> ifTrue, List<string> ifFalse)
    {
        var lines = new List<string>
        {
            FANUCCodeGeneration.LogicLine($"IF ({ifElse.Condition.Name}={FanucValue(ifElse.Condition, flagParentheses: false)}) THEN")
        };
        lines.AddRange(ifTrue);
        lines.Add(FANUCCodeGeneration.LogicLine("ELSE"));
        lines.AddRange(ifFalse);
        lines.Add(FANUCCodeGeneration.LogicLine("ENDIF"));
        return lines;
    }

    /// <inheritdoc />
    public override List<string> endToString(End endCommand)
    {
        // `ABORT` stops the program; `END` only exits one program level.
        return [FANUCCodeGeneration.LogicLine("ABORT")];
    }

    /// <inheritdoc />
    public override List<string> addComment(string comment)
    {
        // Written as ASCII (see ToAscii) and truncated to 32 characters per `!` line.
        var text = ToAscii(comment ?? string.Empty);
        // The cut is made after transliteration, so an expanded character such as 'ä' becomes "ae"
        // and counts as two characters.
        if (text.Length > 32) text = text[..32];
        return [FANUCCodeGeneration.LogicLine($"!{text}")];
    }

    /// <inheritdoc />
    public override List<string> addComments(List<string> comments)
    {
        var lines = new List<string>();
        foreach (var comment in comments) lines.AddRange(addComment(comment));
        return lines;
    }

    /// <inheritdoc />
    public override List<string> startSection(string name)
    {
        // Section boundaries are recorded as comments.
        return addComment("SECTION " + name);
    }

    /// <inheritdoc />
    public override List<string> endSection()
    {
        return addComment("END SECTION");
    }
}
