/*
 * Turns motion and flow commands into URScript lines for Universal Robots arms. Each override
 * returns the lines for one command. Moves convert millimetres to metres and degrees to radians,
 * and they share the default acceleration and a blend radius from ResolveBlending. The fields
 * _jointSpeed, _cartesianSpeed and _previousCartesian carry state from one emitted move to the
 * next, so the output depends on the order in which commands are converted. The capture, restore
 * and invalidate overrides save, put back or reset that state together with the base class state.
 */
namespace ZENTANOR.Library.Drivers.UR;

using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Primitives;
using System;
using System.Collections.Generic;
using System.Numerics;

public class URCodeGeneration : CodeGeneration
{
  // All angles in radians and cartesian positions in meters, see https://docs.universal-robots.com/Universal_Robots_ROS_Documentation/doc/ur_script_manual_e_series/URScript_ebook/index.html
  private float _jointSpeed = -float.MaxValue;
  private float _cartesianSpeed = -float.MaxValue;

  private float _defaultAcceleration = 0.5f; // rad/s^2
  /// <summary>
  /// Fallback radius passed to UR_BlendRule.Radius; the constructor overwrites both of these
  /// defaults.
  /// </summary>
  private float _defaultBlending = 0.05f; // m

  // The last cartesian pose a move was emitted for with the current tool, null if unknown.
  private Matrix4x4? _previousCartesian = null;

  // The tcp for every tool ID.
  private Dictionary<string, AxisAngle> _tools;

  /// <summary>
  /// Each enclosing block adds one such space, so a body line inside two nested blocks starts with
  /// two spaces.
  /// </summary>
  private string _indentation = " ";

  /// <summary>
  /// Each tool's TCP is converted to an axis-angle once here, so toolToString only has to format
  /// it; the original dictionary is also handed to Tools.
  /// </summary>
  public URCodeGeneration(float defaultAcceleration, float defaultBlending, Dictionary<string, ZENTANOR.Core.Classes.Tool> tools)
  {
    _defaultAcceleration = defaultAcceleration;
    _defaultBlending = defaultBlending;

    _tools = new Dictionary<string, AxisAngle>();
    foreach (KeyValuePair<string, ZENTANOR.Core.Classes.Tool> tool in tools)
    {
      _tools.Add(tool.Key, tool.Value.TCP.GetAxisAngle());
    }

    Tools = tools;
  }

  // The last emitted speeds and pose are captured and restored along with the base state.
  protected override Dictionary<string, object?> CaptureEmitState()
  {
    // Entries are keyed by field name and hold boxed values, so RestoreEmitState must receive a
    // dictionary made by this method, or its lookups and casts throw.
    var state = base.CaptureEmitState();
    state["_jointSpeed"] = _jointSpeed;
    state["_cartesianSpeed"] = _cartesianSpeed;
    state["_previousCartesian"] = _previousCartesian;
    return state;
  }

  protected override void RestoreEmitState(Dictionary<string, object?> state)
  {
    base.RestoreEmitState(state);
    _jointSpeed = (float)state["_jointSpeed"];
    _cartesianSpeed = (float)state["_cartesianSpeed"];
    _previousCartesian = (Matrix4x4?)state["_previousCartesian"];
  }

  protected override void InvalidateEmitState()
  {
    base.InvalidateEmitState();
    // NaN compares unequal to every speed, so the next move always stores its own speed. Clearing
    // the pose forces the next circular move to emit its approach movel.
    _jointSpeed = float.NaN;
    _cartesianSpeed = float.NaN;
    _previousCartesian = null;
  }

  // Returns the blend radius for the URScript r argument of a move.
  // An unknown interpolation falls back to the default blending setting with a single warning.
  private bool _blendWarned = false;
  private float ResolveBlending(string interpolation)
  {
    // unknown is set when the interpolation string is not read as a radius. The warning is logged
    // once per generator instance, not once per move.
    var radius = UR_BlendRule.Radius(interpolation, _defaultBlending, out var unknown);
    if (unknown && !_blendWarned)
    {
      _blendWarned = true;
      Logging.WriteLine(FormattableString.Invariant($"UR code generation: \"{interpolation}\" is not a blend radius; the Default Blending setting was used. Syntax: C_DIS, C_PTP or C_VEL (Default Blending), FINE (exact stop) or a radius in m."), "");
    }

    return radius;
  }

  public override List<string> axisToString(Axis axis, PTPMotionGroup motionGroup)
  {
    // A joint move leaves the cartesian pose unknown.
    _previousCartesian = null;

    var universalRobot = new List<string>();
    // movej takes exactly six joint values, and any other count stops generation.
    if (axis.Target.AxisValues.Length != 6)
    {
      throw new Exception("Axis values must be 6");
    }
    // The field keeps the latest speed so later moves compare against it; the emitted v is always
    // this target's first speed value.
    if (axis.Target.Speed[0] != _jointSpeed)
    {
      _jointSpeed = axis.Target.Speed[0];
    }
    var blending = ResolveBlending(motionGroup.Interpolation);

    // Degrees become radians, so 90 gives 1.570796. FormattableString.Invariant keeps a decimal
    // point whatever the culture.
    universalRobot.Add(FormattableString.Invariant($"movej([{(axis.Target.AxisValues[0] * MathF.PI / 180f):F6}, {(axis.Target.AxisValues[1] * MathF.PI / 180f):F6}, {(axis.Target.AxisValues[2] * MathF.PI / 180f):F6}, {(axis.Target.AxisValues[3] * MathF.PI / 180f):F6}, {(axis.Target.AxisValues[4] * MathF.PI / 180f):F6}, {(axis.Target.AxisValues[5] * MathF.PI / 180f):F6}], a={_defaultAcceleration:F6}, v={_jointSpeed:F6}, t=0.0, r={blending:F6})"));

    return universalRobot;
  }

  public override List<string> circularToString(Circular circular, CPMotionGroup motionGroup)
  {
    var universalRobot = new List<string>();

    // Only the first target's speed drives both the approach and the arc.
    if (circular.Targets[0].Speed[0] != _cartesianSpeed)
    {
      _cartesianSpeed = circular.Targets[0].Speed[0];
    }

    // movec runs from the current pose through the via pose to the target pose.
    // The base frame is applied to the targets.
    var v0 = new AxisAngle();
    // Multiply(target, base) applies the target first and then the base frame, because
    // System.Numerics uses row vectors. With an identity base the multiply is skipped and the
    // target's own axis-angle is used.
    if (!motionGroup.Base.BaseFrame.GetMatrix().IsIdentity)
    {
      v0 = new AxisAngle(Matrix4x4.Multiply(circular.Targets[0].Position.Matrix, motionGroup.Base.BaseFrame.GetMatrix()));
    }
    else
    {
      v0 = circular.Targets[0].Position.GetAxisAngle();
    }

    // The same base handling is repeated for the via pose and the end pose.
    var v1 = new AxisAngle();
    if (!motionGroup.Base.BaseFrame.GetMatrix().IsIdentity)
    {
      v1 = new AxisAngle(Matrix4x4.Multiply(circular.Targets[1].Position.Matrix, motionGroup.Base.BaseFrame.GetMatrix()));
    }
    else
    {
      v1 = circular.Targets[1].Position.GetAxisAngle();
    }

    var v2 = new AxisAngle();
    if (!motionGroup.Base.BaseFrame.GetMatrix().IsIdentity)
    {
      v2 = new AxisAngle(Matrix4x4.Multiply(circular.Targets[2].Position.Matrix, motionGroup.Base.BaseFrame.GetMatrix()));
    }
    else
    {
      v2 = circular.Targets[2].Position.GetAxisAngle();
    }
    var blending = ResolveBlending(motionGroup.Interpolation);

    // Approach the start of the arc with a movel if the last motion did not end at that pose.
    if (_previousCartesian is null || !SamePose(_previousCartesian.Value, WorldPose(circular.Targets[0], motionGroup)))
    {
      // Millimetres become metres, so X = 500 gives 0.500000.
      universalRobot.Add(FormattableString.Invariant($"movel(p[{(v0.X / 1000):F6}, {(v0.Y / 1000):F6}, {(v0.Z / 1000):F6}, {(v0.RX * MathF.PI / 180f):F6}, {(v0.RY * MathF.PI / 180f):F6}, {(v0.RZ * MathF.PI / 180f):F6}], a={_defaultAcceleration:F6}, v={_cartesianSpeed:F6}, t=0.0, r={blending:F6})"));
    }

    // movec takes the via and end poses in one call and has no t argument; it uses the same blend
    // radius as the approach.
    universalRobot.Add(FormattableString.Invariant($"movec(p[{(v1.X / 1000):F6}, {(v1.Y / 1000):F6}, {(v1.Z / 1000):F6}, {(v1.RX * MathF.PI / 180f):F6}, {(v1.RY * MathF.PI / 180f):F6}, {(v1.RZ * MathF.PI / 180f):F6}], p[{(v2.X / 1000):F6}, {(v2.Y / 1000):F6}, {(v2.Z / 1000):F6}, {(v2.RX * MathF.PI / 180f):F6}, {(v2.RY * MathF.PI / 180f):F6}, {(v2.RZ * MathF.PI / 180f):F6}], a={_defaultAcceleration:F6}, v={_cartesianSpeed:F6}, r={blending:F6})"));
    // Recording the end pose lets a following arc that starts here skip its approach.
    _previousCartesian = WorldPose(circular.Targets[2], motionGroup);

    return universalRobot;
  }

  public override List<string> splineToString(Spline spline, SplineMotionGroup motionGroup)
  {
    // Spline output is left entirely to the base class.
    return base.splineToString(spline, motionGroup);
  }

  public override List<string> linToString(LIN lin, CPMotionGroup motionGroup)
  {
    var universalRobot = new List<string>();

    if (lin.Target.Speed[0] != _cartesianSpeed)
    {
      _cartesianSpeed = lin.Target.Speed[0];
    }

    var targetPosition = new AxisAngle();
    // Translate the target position
    if (!motionGroup.Base.BaseFrame.GetMatrix().IsIdentity)
    {
      targetPosition = new AxisAngle(Matrix4x4.Multiply(lin.Target.Position.Matrix, motionGroup.Base.BaseFrame.GetMatrix()));
    }
    else
    {
      targetPosition = lin.Target.Position.GetAxisAngle();
    }
    var blending = ResolveBlending(motionGroup.Interpolation);

    universalRobot.Add(FormattableString.Invariant($"movel(p[{(targetPosition.X / 1000):F6}, {(targetPosition.Y / 1000):F6}, {(targetPosition.Z / 1000):F6}, {(targetPosition.RX * MathF.PI / 180f):F6}, {(targetPosition.RY * MathF.PI / 180f):F6}, {(targetPosition.RZ * MathF.PI / 180f):F6}], a={_defaultAcceleration:F6}, v={_cartesianSpeed:F6}, t=0.0, r={blending:F6})"));
    _previousCartesian = WorldPose(lin.Target, motionGroup);
    return universalRobot;
  }

  public override List<string> ptpToString(PTP ptp, PTPMotionGroup motionGroup, int motionGroupIndex)
  {
    var universalRobot = new List<string>();

    if (ptp.Target.Speed[0] != _jointSpeed)
    {
      _jointSpeed = ptp.Target.Speed[0];
    }

    // The joint values come from SimulatedSample for this motion group index, not from the target,
    // and at least six axis values are read.
    var jointData = SimulatedSample(motionGroup, motionGroupIndex).JointData;
    var axis0 = jointData.AxisValues[0];
    var axis1 = jointData.AxisValues[1];
    var axis2 = jointData.AxisValues[2];
    var axis3 = jointData.AxisValues[3];
    var axis4 = jointData.AxisValues[4];
    var axis5 = jointData.AxisValues[5];
    var blending = ResolveBlending(motionGroup.Interpolation);

    universalRobot.Add(FormattableString.Invariant($"movej([{(axis0 * MathF.PI / 180f):F6}, {(axis1 * MathF.PI / 180f):F6}, {(axis2 * MathF.PI / 180f):F6}, {(axis3 * MathF.PI / 180f):F6}, {(axis4 * MathF.PI / 180f):F6}, {(axis5 * MathF.PI / 180f):F6}], a={_defaultAcceleration:F6}, v={_jointSpeed:F6}, t=0.0, r={blending:F6})"));
    // The target's world pose is known even though this is a joint move, so a following circular
    // move can compare against it.
    _previousCartesian = WorldPose(ptp.Target, motionGroup);
    return universalRobot;
  }

  /// <summary>
  /// The base frame is instead folded into each cartesian target by linToString and
  /// circularToString, so no line is emitted here.
  /// </summary>
  public override List<string> baseToString(string baseId)
  {
    // Does nothing
    return new List<string>();
  }

  public override List<string> toolToString(string toolID)
  {
    // Setting a new tcp invalidates the last cartesian pose.
    _previousCartesian = null;

    // An ID that was not in the constructor's dictionary throws KeyNotFoundException.
    var tool = _tools[toolID];

    var universalRobot = new List<string>();

    // The TCP uses the same millimetre-to-metre and degree-to-radian conversion as the moves.
    universalRobot.Add(FormattableString.Invariant($"set_tcp(p[{(tool.X / 1000):F6}, {(tool.Y / 1000):F6}, {(tool.Z / 1000):F6}, {(tool.RX * MathF.PI / 180f):F6}, {(tool.RY * MathF.PI / 180f):F6}, {(tool.RZ * MathF.PI / 180f):F6}])"));
    return universalRobot;
  }

  public override List<string> addComment(string comment)
  {
    return new List<string> { $"# {comment}" };
  }

  public override List<string> addComments(List<string> comments)
  {
    var universalRobot = new List<string>();
    foreach (string comment in comments)
    {
      universalRobot.AddRange(addComment(comment));
    }

    return universalRobot;
  }

  public override List<string> holdToString(Hold hold)
  {
    var universalRobot = new List<string>();
    // Hold.Time is written in its default invariant format rather than F6, so 1.5 becomes
    // sleep(1.5).
    universalRobot.Add(FormattableString.Invariant($"sleep({hold.Time})"));
    return universalRobot;
  }

  public override List<string> setVariableToString(SetVariable setVariable)
  {
    return new List<string> { $"{setVariable.VariableToSet.Name} = {setVariable.VariableToSet.GetStateString()}" };
  }

  public override List<string> waitForVariableToString(WaitForVariable waitForVariable)
  {
    // Polls every 0.01 s until the variable reaches the requested state.
    return new List<string>
    {
      $"while {waitForVariable.WaitVariable.Name} != {waitForVariable.WaitVariable.GetStateString()}:",
      $"{_indentation}sleep(0.01)",
      "end"
    };
  }

  public override List<string> whileToString(While whileCommand, List<string> body)
  {
    var universalRobot = new List<string>();

    // Repeats while the condition variable equals its state string. Each body line, already
    // indented for its own nesting, gains one more level.
    universalRobot.Add($"while {whileCommand.Condition.Name} == {whileCommand.Condition.GetStateString()}:");

    foreach (var line in body)
    {
      universalRobot.Add(_indentation + line);
    }

    universalRobot.Add("end");

    return universalRobot;
  }

  public override List<string> ifElseToString(IfElse ifElse, List<string> ifTrue, List<string> ifFalse)
  {
    var universalRobot = new List<string>();

    universalRobot.Add($"if {ifElse.Condition.Name} == {ifElse.Condition.GetStateString()}:");

    foreach (var line in ifTrue)
    {
      universalRobot.Add(_indentation + line);
    }

    // "else:" is written even when ifFalse is empty, which leaves an empty else branch before end.
    universalRobot.Add("else:");

    foreach (var line in ifFalse)
    {
      universalRobot.Add(_indentation + line);
    }

    universalRobot.Add("end");

    return universalRobot;
  }

  public override List<string> endToString(End endCommand)
  {
    // halt stops the URScript program at this point.
    return new List<string> { "halt" };
  }

  public override List<string> endSection()
  {
    // Sections only appear as comment lines and change no robot state.
    return new List<string> { "# End of Section" };
  }

  public override List<string> startSection(string name)
  {
    return new List<string> { $"# Section {name}" };
  }
}
