/*
 * Turns motion groups and program-flow commands into lines of Python that drive a robot through an
 * object named r, one list of lines per command. motionToString dispatches on the group type: CP
 * groups become one or more move_composite calls built from linear and circular child
 * dictionaries, PTP groups become move_joint calls grouped by speed, and spline groups go to the
 * base class. The current tool and base IDs, the last joint and Cartesian speeds and the last
 * Cartesian pose carry over from one command to the next; the speeds and pose are saved, restored
 * and reset through the emit-state overrides. Positions are written in metres and radians, and
 * actions and flow become r.io calls, sleeps and indented Python blocks.
 */
using System.Globalization;
using System.Numerics;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;

namespace ZENTANOR.Library.Drivers.NEURA;

public class NEURA_SIM_CodeGeneration : ZENTANOR.Core.Classes.CodeGeneration
{
    /// <summary>
    /// Last Cartesian pose written by linToString, circularToString or ptpToString, in the
    /// millimetres and degrees of the target before unit conversion; it is part of the saved emit
    /// state.
    /// </summary>
    private RPY _previousCartesian;
    /// <summary>
    /// Both speeds start at float.MinValue and become NaN after InvalidateEmitState; NaN compares
    /// unequal to every speed, so the next target's speed is always taken over.
    /// </summary>
    private float _jointSpeed = float.MinValue;
    private float _cartesianSpeed = float.MinValue;
    private float _defaultAcceleration = 0.5f;
    private float _ptpAcceleration = 25f;
    private float _defaultBlending = 0.05f;
    private float _rotationSpeed = 0.5f;
    /// <summary>
    /// Poses allowed in one move_composite call; values of 1 or more are truncated to an int with a
    /// floor of 4, and smaller values turn splitting off.
    /// </summary>
    private float _targetsPerCall = 250f;
    /// <summary>
    /// One space per nesting level; AddBlock adds one more per block, and Python only needs the
    /// indentation inside a block to be consistent.
    /// </summary>
    private string _indentation = " ";

    public NEURA_SIM_CodeGeneration(float defaultAcceleration, float ptpAcceleration, float defaultBlending, float rotationSpeed, float targetsPerCall)
    {
        _defaultAcceleration = defaultAcceleration;
        _ptpAcceleration = ptpAcceleration;
        _defaultBlending = defaultBlending;
        _rotationSpeed = rotationSpeed;
        _targetsPerCall = targetsPerCall;
    }

    /// <summary>
    /// Adds this class's speeds and last pose to the base state under their field names;
    /// RestoreEmitState reads the same keys back, so the names must stay in step.
    /// </summary>
    protected override Dictionary<string, object> CaptureEmitState()
    {
        Dictionary<string, object> state = base.CaptureEmitState();
        state["_jointSpeed"] = _jointSpeed;
        state["_cartesianSpeed"] = _cartesianSpeed;
        state["_previousCartesian"] = _previousCartesian;
        return state;
    }

    protected override void RestoreEmitState(Dictionary<string, object> state)
    {
        base.RestoreEmitState(state);
        // The unboxing casts require a dictionary from CaptureEmitState: a missing key throws
        // KeyNotFoundException and a value of another type throws InvalidCastException.
        _jointSpeed = (float)state["_jointSpeed"];
        _cartesianSpeed = (float)state["_cartesianSpeed"];
        _previousCartesian = (RPY)state["_previousCartesian"];
    }

    protected override void InvalidateEmitState()
    {
        base.InvalidateEmitState();
        // NaN never equals a speed, so the next PTP, LIN or circular target takes its own speed.
        _jointSpeed = float.NaN;
        _cartesianSpeed = float.NaN;
        // All six components are NaN, so there is no known pose until the next LIN, circular or
        // PTP target is emitted.
        _previousCartesian = new RPY(float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN);
    }

    /// <summary>
    /// Returns an empty list for any command type other than CP, PTP and spline groups; each group
    /// case first emits a tool change when the resolved tool differs from ToolID and records any
    /// base change.
    /// </summary>
    public override List<string> motionToString(Core.Interfaces.ICommand command)
    {
        List<string> code = new();

        switch (command.Type)
        {
            case Core.Primitives.Enums.CommandType.CPGroup:
            {
                // CP motions are emitted as `move_composite` commands whose children are linear and circular moves.
                Core.Commands.Motion.Groups.CPMotionGroup cPMotion = (Core.Commands.Motion.Groups.CPMotionGroup)command;

                // Tool and base
                string resolvedTool = ResolveToolRobotVariable(cPMotion.ToolID);
                // ToolID holds the resolved name, so two IDs that resolve to the same tool emit no
                // second set_tool; toolToString resolves the raw ID again itself.
                if (resolvedTool != ToolID)
                {
                    code.AddRange(toolToString(cPMotion.ToolID));
                    ToolID = resolvedTool;
                }

                // baseToString emits nothing, yet BaseID is still tracked; the base frame reaches
                // the output by being multiplied into each pose in linToString and
                // circularToString.
                if (cPMotion.Base.BaseId != BaseID)
                {
                    code.AddRange(baseToString(cPMotion.Base.BaseId));
                    BaseID = cPMotion.Base.BaseId;
                }

                List<string> childLines = new();
                List<string> linearPoses = new();
                // Speed of the linear group being collected; float.MinValue only until the first
                // LIN sets it.
                float linearSpeed = float.MinValue;

                // The socket server rejects oversized requests, so long paths are split into several consecutive
                // `move_composite` calls once the number of poses per call is reached.
                string previousPose = "";
                // Example: 250 gives 250 poses per call, 2.5 gives Math.Max(4, 2) = 4, and 0.5
                // gives int.MaxValue, so no split happens.
                int maxPosesPerCall = _targetsPerCall >= 1f ? Math.Max(4, (int)_targetsPerCall) : int.MaxValue;
                int posesInChunk = 0;
                // Only chunks after the first get the continuation comment line.
                bool firstChunk = true;

                foreach (Core.Interfaces.IMotion motion in cPMotion.CPMotions)
                {
                    if (motion is Core.Commands.Motion.LIN lin)
                    {
                        // A blend never spans two linear speeds, so a new speed starts a new group
                        float speed = lin.Target.Speed[0];
                        // The flushed group stays in childLines, so a speed change opens a new
                        // child dictionary inside the same move_composite call, not a new call.
                        if (linearPoses.Count > 0 && speed != linearSpeed)
                        {
                            FlushLinear();
                        }
                        linearSpeed = speed;

                        // A linear group starts at the previous end pose, or at the current TCP pose
                        if (linearPoses.Count == 0)
                        {
                            // A new group adds two poses; the command is ended first when they
                            // would not fit.
                            if (posesInChunk > 0 && posesInChunk + 2 > maxPosesPerCall)
                            {
                                // With a limit of 4 and 3 poses already in the chunk, the start
                                // pose plus the first LIN pose would make 5, so the chunk is
                                // emitted first and the new group counts from 0.
                                FlushChunk();
                            }
                            // The first group of each CP command starts at the TCP pose reported
                            // at run time; later groups, including the first one of a continuation
                            // chunk, start at the end pose of the previous LIN or circular.
                            linearPoses.Add(previousPose.Length > 0 ? previousPose : _indentation + _indentation + "r.get_tcp_pose(),");
                            posesInChunk += 1;
                        }

                        List<string> poses = linToString(lin, cPMotion);
                        linearPoses.AddRange(poses);
                        posesInChunk += poses.Count;
                        // Keeps the earlier previousPose when a conversion yields no line, since
                        // poses[^1] would throw on an empty list.
                        if (poses.Count > 0)
                        {
                            previousPose = poses[^1];
                        }

                        // A long linear run is only split at a LIN boundary. One LIN adds one
                        // pose, so a chunk never overshoots the limit.
                        if (posesInChunk >= maxPosesPerCall)
                        {
                            // Trace with a limit of 4: LIN1 adds the start pose plus its own (2),
                            // LIN2 makes 3, LIN3 makes 4 and the chunk is emitted; LIN4 then opens
                            // a new group starting at LIN3's pose, giving 2 again.
                            FlushChunk();
                        }
                    }
                    else if (motion is Core.Commands.Motion.Circular circular)
                    {
                        // A circular motion needs exactly 3 poses, so it always goes as one group of its own. When a
                        // 3-pose group would push the request past the limit, the command is ended first.
                        if (posesInChunk > 0 && posesInChunk + 3 > maxPosesPerCall)
                        {
                            FlushChunk();
                        }
                        // Any linear run collected so far is closed first, so the circle follows
                        // it in the children list and a later LIN opens a fresh group.
                        FlushLinear();

                        List<string> circularPoses = circularToString(circular, cPMotion);
                        childLines.Add(_indentation + _indentation + "{\"circular\": {");
                        // The circle's velocity is its first target's first speed value, written
                        // with three decimals.
                        childLines.Add(_indentation + _indentation + _indentation + FormattableString.Invariant($"\"velocity\": {circular.Targets[0].Speed[0]:F3},"));
                        childLines.Add(_indentation + _indentation + _indentation + "\"target_pose\": [");
                        // Pose lines from circularToString carry two indent levels; one more
                        // places them inside target_pose.
                        childLines.AddRange(circularPoses.Select(pose => _indentation + pose));
                        childLines.Add(_indentation + _indentation + _indentation + "]");
                        childLines.Add(_indentation + _indentation + "}},");

                        if (circularPoses.Count > 0)
                        {
                            // A LIN after the circle begins its group at the circle's end pose.
                            previousPose = circularPoses[^1];
                        }
                        // A circular group is 3 poses
                        posesInChunk += 3;

                        if (posesInChunk >= maxPosesPerCall)
                        {
                            FlushChunk();
                        }
                    }
                }

                // Emits whatever is left; an empty CPMotions list produces no move_composite call,
                // only a tool line if the tool changed.
                FlushChunk();

                // Local function sharing the enclosing variables: it turns the collected linear
                // poses into one child dictionary in childLines and does nothing when no pose is
                // collected.
                void FlushLinear()
                {
                    if (linearPoses.Count == 0)
                    {
                        return;
                    }
                    childLines.Add(_indentation + _indentation + "{\"linear\": {");
                    childLines.Add(_indentation + _indentation + _indentation + FormattableString.Invariant($"\"velocity\": {linearSpeed:F3},"));
                    childLines.Add(_indentation + _indentation + _indentation + "\"target_pose\": [");
                    childLines.AddRange(linearPoses.Select(pose => _indentation + pose));
                    childLines.Add(_indentation + _indentation + _indentation + "]");
                    childLines.Add(_indentation + _indentation + "}},");
                    // Resets the collection, so the next LIN starts a new group with its own start
                    // pose.
                    linearPoses = new();
                }

                // Closes the linear group, then wraps all collected children into one
                // composite_property dictionary and one r.move_composite call, and resets the
                // children and pose count for the next chunk.
                void FlushChunk()
                {
                    FlushLinear();
                    if (childLines.Count == 0)
                    {
                        return;
                    }
                    if (!firstChunk)
                    {
                        code.Add("# CP group continues: the socket server rejects oversized requests, so the group is split");
                    }
                    code.Add("composite_property = {");
                    code.Add(_indentation + FormattableString.Invariant($"\"acceleration\": {_defaultAcceleration:F3},"));
                    // rotation_speed is left out when the setting is zero or negative.
                    if (_rotationSpeed > 0f)
                    {
                        code.Add(_indentation + FormattableString.Invariant($"\"rotation_speed\": {_rotationSpeed:F3},"));
                    }
                    code.Add(_indentation + "\"use_children_velocities\": True,");
                    // Blending needs both a positive default radius and an interpolation that
                    // BlendRule.Blends accepts; otherwise blending is written as disabled.
                    if (_defaultBlending > 0f && Core.Classes.BlendRule.Blends(cPMotion.Interpolation))
                    {
                        code.Add(_indentation + "\"enable_blending\": True,");
                        code.Add(_indentation + "\"blending_mode\": \"static\",");
                        // The radius is written with four decimals, e.g. 0.05 becomes 0.0500.
                        code.Add(_indentation + FormattableString.Invariant($"\"blend_radius\": {_defaultBlending:F4},"));
                    }
                    else
                    {
                        code.Add(_indentation + "\"enable_blending\": False,");
                    }
                    code.Add(_indentation + "\"commands\": [");
                    code.AddRange(childLines);
                    code.Add(_indentation + "],");
                    // The joint angles are read from r when the Python dictionary is built, just
                    // before each move_composite call.
                    code.Add(_indentation + "\"current_joint_angles\": r.get_current_joint_angles()");
                    code.Add("}");
                    code.Add("r.move_composite(**composite_property)");
                    childLines = new();
                    firstChunk = false;
                    // Resetting the count lets the next chunk fill up to the limit again;
                    // previousPose is kept, so the path continues where the last chunk ended.
                    posesInChunk = 0;
                }

                break;
            }
            case Core.Primitives.Enums.CommandType.PTPGroup:
            {
                // PTPs are emitted as `move_joint` with a joint_property dictionary: speed, acceleration, blending and
                // the joint targets. Consecutive PTPs that go at the same speed share the dictionary.
                Core.Commands.Motion.Groups.PTPMotionGroup pTPMotion = (Core.Commands.Motion.Groups.PTPMotionGroup)command;
                List<string> ptpCode = new();

                // Tool and base
                string resolvedTool = ResolveToolRobotVariable(pTPMotion.ToolID);
                if (resolvedTool != ToolID)
                {
                    code.AddRange(toolToString(pTPMotion.ToolID));
                    ToolID = resolvedTool;
                }

                if (pTPMotion.Base.BaseId != BaseID)
                {
                    code.AddRange(baseToString(pTPMotion.Base.BaseId));
                    BaseID = pTPMotion.Base.BaseId;
                }

                // Each group pairs targets with their index in PTPMotions, which ptpToString needs
                // to look up the simulated sample.
                List<List<(int index, Core.Interfaces.IMotion motion)>> ptpGroups = new();
                List<(int index, Core.Interfaces.IMotion motion)> currentGroup = new();
                // The initial value never decides anything, because the first target is always
                // added to the still empty group.
                float currentSpeed = _jointSpeed;

                // Consecutive targets with the same speed are grouped; each target keeps its index in the motion group
                for (int i = 0; i < pTPMotion.PTPMotions.Length; i++)
                {
                    Core.Interfaces.IMotion motion = pTPMotion.PTPMotions[i];

                    // Motions that are neither PTP nor Axis are skipped and neither join nor end a
                    // group.
                    if (motion is Core.Commands.Motion.PTP ptp)
                    {
                        // Speeds are compared by exact float equality. Example: speeds 50, 50, 80
                        // give groups [0, 1] and [2], so two move_joint calls.
                        if (currentGroup.Count == 0 || currentSpeed == ptp.Target.Speed[0])
                        {
                            currentGroup.Add((i, ptp));
                            currentSpeed = ptp.Target.Speed[0];
                        }
                        else
                        {
                            ptpGroups.Add(currentGroup);
                            currentGroup = new List<(int, Core.Interfaces.IMotion)> { (i, ptp) };
                            currentSpeed = ptp.Target.Speed[0];
                        }
                    }
                    else if (motion is Core.Commands.Motion.Axis axis)
                    {
                        if (currentGroup.Count == 0 || currentSpeed == axis.Target.Speed[0])
                        {
                            currentGroup.Add((i, axis));
                            currentSpeed = axis.Target.Speed[0];
                        }
                        else
                        {
                            ptpGroups.Add(currentGroup);
                            currentGroup = new List<(int, Core.Interfaces.IMotion)> { (i, axis) };
                            currentSpeed = axis.Target.Speed[0];
                        }
                    }
                }

                if (currentGroup.Count > 0)
                {
                    ptpGroups.Add(currentGroup);
                }

                foreach (List<(int index, Core.Interfaces.IMotion motion)> group in ptpGroups)
                {
                    switch (group[0].motion)
                    {
                        case Core.Commands.Motion.PTP:
                        {
                            // _jointSpeed takes the group's first speed before the dictionary is
                            // written; since all targets in a group share one speed, it is the
                            // speed of each of them.
                            if (((Core.Commands.Motion.PTP)group[0].motion).Target.Speed[0] != _jointSpeed)
                            {
                                _jointSpeed = ((Core.Commands.Motion.PTP)group[0].motion).Target.Speed[0];
                            }
                            break;
                        }
                        case Core.Commands.Motion.Axis:
                        {
                            if (((Core.Commands.Motion.Axis)group[0].motion).Target.Speed[0] != _jointSpeed)
                            {
                                _jointSpeed = ((Core.Commands.Motion.Axis)group[0].motion).Target.Speed[0];
                            }
                            break;
                        }
                    }

                    ptpCode.AddRange(new[] {
                        "joint_property = {",
                        _indentation + FormattableString.Invariant($"\"speed\": {_jointSpeed:F3},"),
                        _indentation + FormattableString.Invariant($"\"acceleration\": {_ptpAcceleration:F3},"),
                        _indentation + "\"target_joint\": ["
                    });

                    foreach ((int index, Core.Interfaces.IMotion gmotion) in group)
                    {
                        switch(gmotion) {
                            case Core.Commands.Motion.PTP:
                                // The index is the target's position in the whole motion group,
                                // not in this speed group.
                                ptpCode.AddRange(ptpToString((Core.Commands.Motion.PTP)gmotion, pTPMotion, index));
                                break;
                            case Core.Commands.Motion.Axis:
                                // Axis targets use their own axis values, not the simulated
                                // sample.
                                ptpCode.AddRange(axisToString((Core.Commands.Motion.Axis)gmotion, pTPMotion));
                                break;
                        };
                    }

                    ptpCode.Add(_indentation + "],");
                    // Blending is written only for groups of two or more targets, and only under
                    // the same radius and BlendRule checks as CP groups; no radius key is written
                    // here.
                    if (_defaultBlending > 0f && Core.Classes.BlendRule.Blends(pTPMotion.Interpolation) && group.Count > 1)
                    {
                        ptpCode.Add(_indentation + "\"enable_blending\": True,");
                    }
                    ptpCode.AddRange(new[] {
                        _indentation + "\"current_joint_angles\":r.get_current_joint_angles()",
                        "}",
                        "r.move_joint(**joint_property)"
                    });
                }

                // All PTP lines come after any tool line emitted above.
                code.AddRange(ptpCode);
                break;
            }
            case Core.Primitives.Enums.CommandType.SplineGroup:
            {
                Core.Commands.Motion.Groups.SplineMotionGroup splineMotion = (Core.Commands.Motion.Groups.SplineMotionGroup)command;

                // Tool and base
                string resolvedTool = ResolveToolRobotVariable(splineMotion.ToolID);
                if (resolvedTool != ToolID)
                {
                    code.AddRange(toolToString(splineMotion.ToolID));
                    ToolID = resolvedTool;
                }

                if (splineMotion.Base.BaseId != BaseID)
                {
                    code.AddRange(baseToString(splineMotion.Base.BaseId));
                    BaseID = splineMotion.Base.BaseId;
                }

                foreach (Core.Interfaces.IMotion spline in splineMotion.SplineMotions)
                {
                    // The cast throws InvalidCastException when a member of SplineMotions is not a
                    // Spline.
                    code.AddRange(splineToString((Core.Commands.Motion.Spline)spline, splineMotion));
                }

                break;
            }
        }

        return code;
    }

    public override List<string> axisToString(Core.Commands.Motion.Axis axis, Core.Commands.Motion.Groups.PTPMotionGroup motionGroup)
    {
        // Example: axis values 0, 90, 180 in degrees become 0.000000, 1.570796, 3.141593 in one
        // bracketed row; a seventh value is converted the same way.
        List<string> code = new();
        // 6 axes, optionally with an external axis 7
        if (axis.Target.AxisValues.Length != 6 && axis.Target.AxisValues.Length != 7)
        {
            // Any other count, an empty array included, stops generation with an exception.
            throw new Exception("Axis values must be 6 or 7");
        }

        // Emit one element of the joint_property target_joint array per axis, in radians
        code.Add(_indentation + _indentation + "[" + string.Join(", ", axis.Target.AxisValues.Select(v => FormattableString.Invariant($"{v * MathF.PI / 180f:F6}"))) + "],");
        return code;
    }

    public override List<string> circularToString(Core.Commands.Motion.Circular circular, Core.Commands.Motion.Groups.CPMotionGroup motionGroup)
    {
        List<string> code = new();
        // Records the circle's first speed value as the current Cartesian speed.
        if (circular.Targets[0].Speed[0] != _cartesianSpeed)
        {
            _cartesianSpeed = circular.Targets[0].Speed[0];
        }

        // Exactly three targets are read; a Targets array with fewer throws
        // IndexOutOfRangeException.
        RPY p0;
        // With a non-identity base, the target matrix is multiplied by the base frame matrix,
        // target on the left, and turned into an RPY; with identity, the target's own RPY is used
        // and no multiplication happens.
        if (!motionGroup.Base.BaseFrame.GetMatrix().IsIdentity)
        {
            p0 = new RPY(Matrix4x4.Multiply(circular.Targets[0].Position.Matrix, motionGroup.Base.BaseFrame.GetMatrix()));
        }
        else
        {
            p0 = circular.Targets[0].Position.GetRPY();
        }

        RPY p1;
        if (!motionGroup.Base.BaseFrame.GetMatrix().IsIdentity)
        {
            p1 = new RPY(Matrix4x4.Multiply(circular.Targets[1].Position.Matrix, motionGroup.Base.BaseFrame.GetMatrix()));
        }
        else
        {
            p1 = circular.Targets[1].Position.GetRPY();
        }

        RPY p2;
        if (!motionGroup.Base.BaseFrame.GetMatrix().IsIdentity)
        {
            p2 = new RPY(Matrix4x4.Multiply(circular.Targets[2].Position.Matrix, motionGroup.Base.BaseFrame.GetMatrix()));
        }
        else
        {
            p2 = circular.Targets[2].Position.GetRPY();
        }

        // Millimetres to metres, degrees to radians
        code.Add(_indentation + _indentation + FormattableString.Invariant($"[{p0.X / 1000f:F6}, {p0.Y / 1000f:F6}, {p0.Z / 1000f:F6}, {p0.A * MathF.PI / 180f:F6}, {p0.B * MathF.PI / 180f:F6}, {p0.C * MathF.PI / 180f:F6}],"));
        // Example: X = 500 mm becomes 0.500000 and A = 90 degrees becomes 1.570796; each row ends
        // with a comma to sit inside the Python list.
        code.Add(_indentation + _indentation + FormattableString.Invariant($"[{p1.X / 1000f:F6}, {p1.Y / 1000f:F6}, {p1.Z / 1000f:F6}, {p1.A * MathF.PI / 180f:F6}, {p1.B * MathF.PI / 180f:F6}, {p1.C * MathF.PI / 180f:F6}],"));
        code.Add(_indentation + _indentation + FormattableString.Invariant($"[{p2.X / 1000f:F6}, {p2.Y / 1000f:F6}, {p2.Z / 1000f:F6}, {p2.A * MathF.PI / 180f:F6}, {p2.B * MathF.PI / 180f:F6}, {p2.C * MathF.PI / 180f:F6}],"));

        // The circle's last point is kept as the last Cartesian pose.
        _previousCartesian = p2;
        return code;
    }

    public override List<string> splineToString(Core.Commands.Motion.Spline spline, Core.Commands.Motion.Groups.SplineMotionGroup motionGroup)
    {
        return base.splineToString(spline, motionGroup);
    }
    
    public override List<string> linToString(Core.Commands.Motion.LIN lin, Core.Commands.Motion.Groups.CPMotionGroup motionGroup)
    {
        List<string> code = new();
        // Only the first Speed entry is considered.
        if (lin.Target.Speed[0] != _cartesianSpeed)
        {
            _cartesianSpeed = lin.Target.Speed[0];
        }

        RPY p0;
        // Same base handling as in circularToString: a non-identity base frame matrix is
        // multiplied onto the target.
        if (!motionGroup.Base.BaseFrame.GetMatrix().IsIdentity)
        {
            p0 = new RPY(Matrix4x4.Multiply(lin.Target.Position.Matrix, motionGroup.Base.BaseFrame.GetMatrix()));
        }
        else
        {
            p0 = lin.Target.Position.GetRPY();
        }

        // One pose row, e.g. Z = 250 mm and C = 180 degrees give 0.250000 and 3.141593.
        code.Add(_indentation + _indentation + FormattableString.Invariant($"[{p0.X / 1000f:F6}, {p0.Y / 1000f:F6}, {p0.Z / 1000f:F6}, {p0.A * MathF.PI / 180f:F6}, {p0.B * MathF.PI / 180f:F6}, {p0.C * MathF.PI / 180f:F6}],"));

        // motionToString uses the returned line, not this field, as the start of the next linear
        // group.
        _previousCartesian = p0;
        return code;
    }

    public override List<string> ptpToString(Core.Commands.Motion.PTP ptp, Core.Commands.Motion.Groups.PTPMotionGroup motionGroup, int motionGroupIndex)
    {
        // The joint values are taken from the simulated motion group
        List<string> code = new();
        if (ptp.Target.Speed[0] != _jointSpeed)
        {
            _jointSpeed = ptp.Target.Speed[0];
        }

        // The joint values come from the sample at motionGroupIndex, so the index must be the
        // target's position in the group, not a count of emitted targets.
        float[] axes = SimulatedSample(motionGroup, motionGroupIndex).JointData.AxisValues;

        // Degrees to radians, one element of the joint_property target_joint array per axis
        code.Add(_indentation + _indentation + "[" + string.Join(", ", axes.Select(v => FormattableString.Invariant($"{v * MathF.PI / 180f:F6}"))) + "],");
        // The Cartesian pose is the target's own RPY, without the base frame that linToString
        // applies.
        _previousCartesian = ptp.Target.Position.GetRPY();
        return code;
    }

    public override List<string> baseToString(string baseId)
    {
        // A base change produces no code
        return new();
    }

    public override List<string> toolToString(string toolID)
    {
        string tool = ResolveToolRobotVariable(toolID);
        // Example: an ID that resolves to an empty string or to 0 yields set_tool with the name
        // NoTool.
        if (tool.Length == 0 || tool == "0")
        {
            tool = "NoTool";
        }
        // The tool name is placed between the quotes unchanged.
        return new() { $"r.set_tool(tool_name=\"{tool}\")" };
    }

    public override List<string> addComment(string comment)
    {
        return new() { $"# {comment}" };
    }

    public override List<string> addComments(List<string> comments)
    {
        List<string> code = new();
        foreach (string comment in comments)
        {
            code.AddRange(addComment(comment));
        }
        return code;
    }

    public override List<string> holdToString(Core.Commands.Action.Hold hold)
    {
        List<string> code = new();
        // hold.Time is written unchanged in invariant format; time.sleep reads its argument as
        // seconds.
        code.Add(FormattableString.Invariant($"time.sleep({hold.Time})"));
        return code;
    }

    public override List<string> setVariableToString(Core.Commands.Action.SetVariable setVariable)
    {
        Core.Classes.Variable variable = setVariable.VariableToSet;
        // Writes to an output, so a numeric name maps to a DO_ name.
        return new() { $"r.io(\"set\", io_name=\"{VariableToIOName(variable.Name, false)}\", target_value={VariableToPythonValue(variable)})" };
    }

    public override List<string> waitForVariableToString(Core.Commands.Action.WaitForVariable waitForVariable)
    {
        Core.Classes.Variable variable = waitForVariable.WaitVariable;
        // Polls the input every 0.01 s until it equals the wanted value; the emitted loop has no
        // timeout.
        return new()
        {
            $"while r.io(\"get\", io_name=\"{VariableToIOName(variable.Name, true)}\") != {VariableToPythonValue(variable)}:",
            _indentation + "time.sleep(0.01)",
        };
    }

    private static string VariableToIOName(string name, bool isInput)
    {
        // Example: " 3 " trims to 3 and becomes DI_3 for an input or DO_3 for an output; a name
        // that is not an integer is returned trimmed.
        if (int.TryParse(name.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
        {
            return (isInput ? "DI_" : "DO_") + index;
        }
        return name.Trim();
    }

    private static string VariableToPythonValue(Core.Classes.Variable variable)
    {
        // Bool gives True or False, Float and Integer use invariant formatting (1.5, not 1,5), and
        // any other type is wrapped in double quotes unchanged.
        return variable.Type switch
        {
            Core.Primitives.Enums.VariableType.Bool => variable.GetStateBool() ? "True" : "False",
            Core.Primitives.Enums.VariableType.Float => variable.GetStateFloat().ToString(CultureInfo.InvariantCulture),
            Core.Primitives.Enums.VariableType.Integer => variable.GetStateInteger().ToString(CultureInfo.InvariantCulture),
            _ => "\"" + variable.GetStateString() + "\"",
        };
    }

    private static string Condition(Core.Classes.Variable variable)
    {
        // Used by while and if; a wait uses the same read with != instead.
        return $"r.io(\"get\", io_name=\"{VariableToIOName(variable.Name, true)}\") == {VariableToPythonValue(variable)}";
    }

    /// <summary>
    /// Appends the block one indent deeper and adds pass when no line holds code, with blank lines
    /// and # comments not counting. Example: a block holding only # note yields that comment and
    /// then pass, and an empty block yields pass alone.
    /// </summary>
    private void AddBlock(List<string> code, List<string> block)
    {
        bool hasCode = false;
        foreach (string line in block)
        {
            code.Add(_indentation + line);
            string trimmed = line.Trim();
            if (trimmed.Length > 0 && !trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                hasCode = true;
            }
        }
        // Robot blocks may hold only comments, which Python does not accept on their own
        if (!hasCode)
        {
            code.Add(_indentation + "pass");
        }
    }

    public override List<string> whileToString(Core.Commands.Flow.While whileCommand, List<string> body)
    {
        List<string> code = new();
        // The loop condition tests the variable's I/O for equality with its value.
        code.Add($"while {Condition(whileCommand.Condition)}:");
        AddBlock(code, body);
        return code;
    }

    public override List<string> ifElseToString(Core.Commands.Flow.IfElse ifElse, List<string> ifTrue, List<string> ifFalse)
    {
        List<string> code = new();
        code.Add($"if {Condition(ifElse.Condition)}:");
        AddBlock(code, ifTrue);
        // The else branch is always written; an empty ifFalse becomes a pass block.
        code.Add("else:");
        AddBlock(code, ifFalse);
        return code;
    }

    public override List<string> endToString(Core.Commands.Flow.End endCommand)
    {
        return new() { "r.stop()" };
    }

    public override List<string> endSection()
    {
        return new() { "# End of Section" };
    }

    /// <summary>
    /// Sections appear in the output only as comment lines.
    /// </summary>
    public override List<string> startSection(string name)
    {
        return new() { $"# Section {name}" };
    }
}
