/*
 * Turns motion, tool, base, flow and I/O commands into lines of KRL-style robot program text,
 * returning one list of strings per command. Speed lines are written only when the speed differs
 * from the last one written, which is held in the joint and Cartesian speed fields. The last
 * Cartesian end pose decides whether a circular move needs a leading linear move to its start.
 * These fields and the orientation flag are saved, restored and reset through the base class's
 * emit-state hooks, so what a method writes depends on which commands were emitted before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers.LANDALIA;

namespace ZENTANOR.Library.Drivers.LANDALIA;

public class KRLCodeGeneration : CodeGeneration
{
    /// <summary>
    /// Holds each distinct message once, because duplicates are checked with Contains before
    /// adding.
    /// </summary>
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// When true, PTP, LIN and CIRC become SPTP, SLIN and SCIRC, and every blended move is tagged
    /// C_SPL.
    /// </summary>
    public bool UseSplineMotions;
    /// <summary>
    /// Read only by PtpStatus to reach a kinematics solver; when it is null, the status falls back.
    /// </summary>
    public Robot? Robot;

    /// <summary>
    /// Used by baseToString when it is given a null or empty id; "0" becomes $NULLFRAME.
    /// </summary>
    public string HeaderBaseId = "0";

    /// <summary>
    /// Starts at float.MinValue, so the first move writes its speed unless that speed is itself
    /// float.MinValue.
    /// </summary>
    private float _jointSpeed = float.MinValue;
    private float _cartesianSpeed = float.MinValue;
    private bool _cirOriSet;
    /// <summary>
    /// World pose at the end of the last Cartesian move, or null when it is unknown.
    /// </summary>
    private Matrix4x4? _previousCartesian;

    /// <summary>
    /// The helper's result is compared with the float input, so a warning is recorded only when the
    /// helper changes the value.
    /// </summary>
    public int JointSpeedPercent(float speed)
    {
        var percent = LANDALIA_6DOF.JointMoveSpeedPercent(speed);
        if (percent != speed)
        {
            var warning = FormattableString.Invariant($"A joint move speed of {speed:0.###} % is written as {percent} %: $VEL_AXIS holds an integer from 1 to 100, and the simulation runs the move at {percent} %.");
            // The message holds both numbers, so each distinct input/output pair is recorded only
            // once.
            if (!Warnings.Contains(warning)) Warnings.Add(warning);
        }
        return percent;
    }

    protected override Dictionary<string, object?> CaptureEmitState()
    {
        var state = base.CaptureEmitState();
        // These keys must match the ones RestoreEmitState reads.
        state["_jointSpeed"] = _jointSpeed;
        state["_cartesianSpeed"] = _cartesianSpeed;
        state["_cirOriSet"] = _cirOriSet;
        state["_previousCartesian"] = _previousCartesian;
        return state;
    }

    protected override void RestoreEmitState(Dictionary<string, object?> state)
    {
        base.RestoreEmitState(state);
        // The casts expect a dictionary made by CaptureEmitState; a missing key throws.
        _jointSpeed = (float)state["_jointSpeed"]!;
        _cartesianSpeed = (float)state["_cartesianSpeed"]!;
        _cirOriSet = (bool)state["_cirOriSet"]!;
        _previousCartesian = (Matrix4x4?)state["_previousCartesian"];
    }

    protected override void InvalidateEmitState()
    {
        base.InvalidateEmitState();
        // NaN compares unequal to every value, so after invalidation the next move always writes
        // its speed.
        _jointSpeed = float.NaN;
        _cartesianSpeed = float.NaN;
        _cirOriSet = false;
        // Null forces the next circular move to emit a lead-in linear move.
        _previousCartesian = null;
    }

    /// <summary>
    /// Returns an empty string when the rule does not blend. A blended Cartesian move without
    /// splines gets C_DIS, and a blended joint move gets C_PTP.
    /// </summary>
    private string GetInterpolation(string? interpolation, bool cartesian)
    {
        if (!BlendRule.Blends(interpolation)) return "";
        if (UseSplineMotions) return "C_SPL";
        return cartesian ? "C_DIS" : "C_PTP";
    }

    private static string FormatExternalAxes(float[]? values, bool undefined)
    {
        // A null or empty array, or the undefined flag, produces no text at all.
        if (values == null || values.Length == 0 || undefined) return "";
        // Only the first six values are written. NaN entries are skipped but keep their numbering,
        // so {1, NaN, 2} gives ", E1 1.000, E3 2.000".
        var axes = Math.Min(values.Length, 6);
        var output = new StringBuilder();
        for (var index = 0; index < axes; index++)
        {
            if (float.IsNaN(values[index])) continue;
            output.Append(FormattableString.Invariant($", E{index + 1} {values[index]:F3}"));
        }
        return output.ToString();
    }

    /// <summary>
    /// Three decimals in invariant culture, so the decimal separator is always a dot.
    /// </summary>
    private static string FormatFrame(Euler e)
        => FormattableString.Invariant($"X {e.X:F3}, Y {e.Y:F3}, Z {e.Z:F3}, A {e.A:F3}, B {e.B:F3}, C {e.C:F3}");

    /// <summary>
    /// Bool state strings are upper-cased; the state strings of other types pass through unchanged.
    /// </summary>
    private static string KrlBool(Variable v)
        => v.Type == VariableType.Bool ? v.GetStateString().ToUpperInvariant() : v.GetStateString();

    public override List<string> axisToString(Axis axis, PTPMotionGroup motionGroup)
    {
        // A joint-space target leaves no known Cartesian pose here, so a following circular move
        // gets a lead-in.
        _previousCartesian = null;
        var lines = new List<string>();
        // Exactly six joint values are required, matching A1 to A6 below.
        if (axis.Target.AxisValues.Length != 6) throw new Exception("Axis values must be 6");

        // Only the first speed element is compared and written.
        if (axis.Target.Speed[0] != _jointSpeed)
        {
            _jointSpeed = axis.Target.Speed[0];
            lines.Add($"BAS(#VEL_PTP,{JointSpeedPercent(_jointSpeed)})");
        }

        var external = FormatExternalAxes(axis.Target.ExternalAxisValues, axis.Target.ExternalAxisValuesUndefined);
        // Doubled braces produce literal braces in the KRL position aggregate.
        lines.Add(FormattableString.Invariant($"{(UseSplineMotions ? "SPTP" : "PTP")} {{A1 {axis.Target.AxisValues[0]:F3}, A2 {axis.Target.AxisValues[1]:F3}, A3 {axis.Target.AxisValues[2]:F3}, A4 {axis.Target.AxisValues[3]:F3}, A5 {axis.Target.AxisValues[4]:F3}, A6 {axis.Target.AxisValues[5]:F3}{external}}} {GetInterpolation(motionGroup.Interpolation, false)}"));
        return lines;
    }

    public override List<string> circularToString(Circular circular, CPMotionGroup motionGroup)
    {
        var lines = new List<string>();
        // The speed of the whole arc comes from its start target.
        if (circular.Targets[0].Speed[0] != _cartesianSpeed)
        {
            _cartesianSpeed = circular.Targets[0].Speed[0];
            lines.Add(FormattableString.Invariant($"$VEL.CP={_cartesianSpeed:F4}"));
        }

        var auxiliaryExternal = FormatExternalAxes(circular.Targets[1].ExternalAxisValues, circular.Targets[1].ExternalAxisValuesUndefined);
        var end = FormatExternalAxes(circular.Targets[2].ExternalAxisValues, circular.Targets[2].ExternalAxisValuesUndefined);
        var start = circular.Targets[0].Position.GetEuler();
        var auxiliary = circular.Targets[1].Position.GetEuler();
        var target = circular.Targets[2].Position.GetEuler();

        // The lead-in move to the arc start is written only when the last end pose is unknown or
        // differs from the start pose.
        var startPose = CodeGeneration.WorldPose(circular.Targets[0], motionGroup);
        if (_previousCartesian == null || !CodeGeneration.SamePose(_previousCartesian.Value, startPose))
        {
            lines.Add($"{(UseSplineMotions ? "SLIN" : "LIN")} {{{FormatFrame(start)}{FormatExternalAxes(circular.Targets[0].ExternalAxisValues, circular.Targets[0].ExternalAxisValuesUndefined)}}} {GetInterpolation(motionGroup.Interpolation, true)}");
        }
        // $ORI_TYPE is written once, then skipped until the state is invalidated or restored.
        if (!_cirOriSet)
        {
            lines.Add("$ORI_TYPE=#VAR");
            _cirOriSet = true;
        }
        lines.Add($"{(UseSplineMotions ? "SCIRC" : "CIRC")} {{{FormatFrame(auxiliary)}{auxiliaryExternal}}}, {{{FormatFrame(target)}{end}}} {GetInterpolation(motionGroup.Interpolation, true)}");
        // Recording the end pose lets a following arc that starts here skip its lead-in.
        _previousCartesian = CodeGeneration.WorldPose(circular.Targets[2], motionGroup);
        return lines;
    }

    public override List<string> splineToString(Spline spline, SplineMotionGroup motionGroup)
    {
        throw new NotSupportedException("Spline motions are not yet supported by the KSS_KRL driver. Use LIN/PTP/CIRC, or wait for the SPL/SPLINE emitter.");
    }

    public override List<string> linToString(LIN lin, CPMotionGroup motionGroup)
    {
        var lines = new List<string>();
        if (lin.Target.Speed[0] != _cartesianSpeed)
        {
            _cartesianSpeed = lin.Target.Speed[0];
            lines.Add(FormattableString.Invariant($"$VEL.CP={_cartesianSpeed:F4}"));
        }
        var external = FormatExternalAxes(lin.Target.ExternalAxisValues, lin.Target.ExternalAxisValuesUndefined);
        var e = lin.Target.Position.GetEuler();
        lines.Add($"{(UseSplineMotions ? "SLIN" : "LIN")} {{{FormatFrame(e)}{external}}} {GetInterpolation(motionGroup.Interpolation, true)}");
        // Recording this pose lets a following arc that starts here skip its lead-in.
        _previousCartesian = CodeGeneration.WorldPose(lin.Target, motionGroup);
        return lines;
    }

    public override List<string> ptpToString(PTP ptp, PTPMotionGroup motionGroup, int motionGroupIndex)
    {
        var lines = new List<string>();
        if (ptp.Target.Speed[0] != _jointSpeed)
        {
            _jointSpeed = ptp.Target.Speed[0];
            lines.Add($"BAS(#VEL_PTP,{JointSpeedPercent(_jointSpeed)})");
        }

        var external = FormatExternalAxes(ptp.Target.ExternalAxisValues, ptp.Target.ExternalAxisValuesUndefined);
        var e = ptp.Target.Position.GetEuler();
        // The three-digit status from PtpStatus is placed inside S'B...'.
        lines.Add($"{(UseSplineMotions ? "SPTP" : "PTP")} {{{FormatFrame(e)}{external}, S'B{PtpStatus(ptp, motionGroup, motionGroupIndex)}'}} {GetInterpolation(motionGroup.Interpolation, false)}");
        _previousCartesian = CodeGeneration.WorldPose(ptp.Target, motionGroup);
        return lines;
    }

    private string PtpStatus(PTP ptp, PTPMotionGroup motionGroup, int motionGroupIndex)
    {
        // The status is taken in this order: the target's own posture, then the forward kinematics
        // of the simulated joints, then "010".
        if (IsStatusString(ptp.Target.Posture)) return ptp.Target.Posture!;

        // The index is bounds-checked, so an out-of-range or negative index yields null instead of
        // throwing.
        var data = motionGroup.SimulationData != null && motionGroupIndex >= 0 && motionGroupIndex < motionGroup.SimulationData.Length
            ? motionGroup.SimulationData[motionGroupIndex]
            : null;

        var solver = Robot?.Properties?.KinematicsSolver;
        // Forward kinematics runs only when a solver exists and the simulated joint data has six
        // values.
        if (solver is { } && data?.JointData?.AxisValues is { Length: 6 })
        {
            var posture = solver.ForwardKinematics(data.JointData, Robot, motionGroup, null, null)?.CartesianData?.Posture;
            if (IsStatusString(posture)) return posture!;
        }
        return "010";
    }

    private static bool IsStatusString(string? posture)
    {
        // Accepts only exactly three characters of 0 or 1, so "011" passes while "01" and "012"
        // fail.
        if (posture is not { Length: 3 }) return false;
        return posture.All(c => c == '0' || c == '1');
    }

    public override List<string> baseToString(string baseId)
    {
        // An empty or null id falls back to HeaderBaseId before the "0" check.
        if (string.IsNullOrEmpty(baseId)) baseId = HeaderBaseId;
        if (baseId == "0") return new List<string> { "$BASE = $NULLFRAME" };
        return new List<string> { "BAS (#BASE, " + baseId + ")" };
    }

    public override List<string> toolToString(string toolID)
    {
        // A tool change makes the last Cartesian pose unusable, so the next arc emits its lead-in
        // move.
        _previousCartesian = null;
        var slot = ResolveToolRobotVariable(toolID);
        // Slot "0" clears the tool frame instead of selecting a numbered tool.
        if (slot == "0") return new List<string> { "$TOOL = $NULLFRAME" };
        return new List<string> { "BAS (#TOOL, " + slot + ")" };
    }

    public override List<string> addComment(string comment) => new() { "; " + comment };

    public override List<string> addComments(List<string> comments)
    {
        var result = new List<string>();
        foreach (var c in comments)
            result.AddRange(addComment(c));
        return result;
    }

    public override List<string> holdToString(Hold hold)
    {
        var lines = new List<string>();
        // Invariant formatting keeps a dot as the decimal separator in the wait time.
        lines.Add(FormattableString.Invariant($"WAIT SEC {hold.Time}"));
        return lines;
    }

    public override List<string> setVariableToString(SetVariable setVariable)
        => new() { setVariable.VariableToSet.Name + " = " + KrlBool(setVariable.VariableToSet) };

    public override List<string> waitForVariableToString(WaitForVariable waitForVariable)
        => new() { "WAIT FOR " + waitForVariable.WaitVariable.Name + " == " + KrlBool(waitForVariable.WaitVariable) };

    public override List<string> whileToString(While whileCommand, List<string> body)
    {
        // The loop condition compares the variable with its current stored state.
        var lines = new List<string> { "WHILE " + whileCommand.Condition.Name + " == " + KrlBool(whileCommand.Condition) };
        lines.AddRange(body);
        lines.Add("ENDWHILE");
        return lines;
    }

    public override List<string> ifElseToString(IfElse ifElse, List<string> ifTrue, List<string> ifFalse)
    {
        var lines = new List<string> { $"IF {ifElse.Condition.Name} == {KrlBool(ifElse.Condition)} THEN" };
        lines.AddRange(ifTrue);
        // ELSE is written even when ifFalse is empty.
        lines.Add("ELSE");
        lines.AddRange(ifFalse);
        lines.Add("ENDIF");
        return lines;
    }

    public override List<string> endToString(End endCommand) => new() { "HALT" };

    /// <summary>
    /// Closes the fold opened by startSection, so the two calls must be paired.
    /// </summary>
    public override List<string> endSection() => new() { ";ENDFOLD" };

    public override List<string> startSection(string name) => new() { ";FOLD Section " + name };
}
