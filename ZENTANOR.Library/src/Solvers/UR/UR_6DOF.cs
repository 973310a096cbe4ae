using System.Numerics;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using static ZENTANOR.Library.Solvers.Generic.MatrixFrame;
using Extensions = ZENTANOR.Core.Geometry.Extensions.Extensions;

namespace ZENTANOR.Library.Solvers.UR;

/// <summary>
/// Kinematic solver for six-degree-of-freedom UR cobots.
/// </summary>
public class UR_6DOF : Generic.Solver
{
    // |sin(q5)| below which the wrist joint is kinematically singular and q6 (axis 6) is undetermined.
    private const float FreeWristSinBeta = 1e-5f;

    // The eight postures; PostureFromFlags is indexed by the (shoulder, elbow, wrist) flags packed as
    // (shoulder ? 4 : 0) | (elbow ? 2 : 0) | (wrist ? 1 : 0).
    private static readonly string[] PostureCandidates = ["000", "010", "001", "011", "100", "110", "101", "111"];
    /// <summary>
    /// This must be initialised after PostureCandidates, because static initialisers run in textual
    /// order and BuildPostureFromFlags reads that array.
    /// </summary>
    private static readonly string[] PostureFromFlags = BuildPostureFromFlags();

    public override ICollisionCheck CollisionCheck { get; } = new Collision.CollisionCheck_6DOF();

    /// <summary>
    /// Joint acceleration used by the trapezoidal (non-fullSpeed) move-time estimate, in rad/s^2.
    /// </summary>
    private float _jointAcceleration = 1.4f;

    public UR_6DOF() { }

    public override string Name => "UR_6DOF";

    public override string VariablePrefix => "UR";
    
    /// <summary>
    /// Flips the wrist of the arm posture used to reach a target (the same x/y/z position and orientation).
    /// </summary>
    protected internal override string WristFlipped(string posture)
    {
        // The wrist flag is toggled and the code is looked up again, leaving shoulder and elbow
        // unchanged. Example: "001" decodes to (false, false, false), flags 1 selects "101", and
        // "101" decodes back to (false, false, true).
        var (shoulder, elbow, wrist) = DecodePosture(posture ?? "");
        return PostureFromFlags[((shoulder ? 4 : 0) | (elbow ? 2 : 0) | (!wrist ? 1 : 0))];
    }

    /// <summary>
    /// This builds the inverse of DecodePosture: each of the eight codes decodes to a different
    /// flag triple, so every slot 0..7 is filled exactly once. Example: "001" maps to "000" and
    /// goes to slot 0, while "110" maps to "100" and goes to slot 7. If the remap table in
    /// DecodePosture changes, this lookup has to stay a one-to-one mapping, or the posture lookups
    /// will return null.
    /// </summary>
    private static string[] BuildPostureFromFlags()
    {
        var result = new string[8];
        foreach (var candidate in PostureCandidates)
        {
            var (shoulder, elbow, wrist) = DecodePosture(candidate);
            result[(shoulder ? 4 : 0) | (elbow ? 2 : 0) | (wrist ? 1 : 0)] = candidate;
        }

        return result;
    }

    /// <summary>
    /// Returns the joint target corresponding to the given cartesian target and robot data.
    /// </summary>
    public override SimulationData? InverseKinematics(CartesianTarget target, Robot robot, IMotionGroup motionGroup,
        IMotion? motion = null)
    {
        return InverseKinematics(target, robot, motionGroup, motion, float.NaN);
    }

    /// <summary>
    /// Solves near a neighbouring solution: when the neighbour was reachable, its axis 6 value seeds
    /// the otherwise undetermined axis 6 at a free wrist.
    /// </summary>
    protected override SimulationData? InverseKinematicsNear(CartesianTarget target, Robot robot,
        IMotionGroup? motionGroup, IMotion? motion, SimulationData neighbour, bool step)
    {
        var neighbourAxes = neighbour.JointData?.AxisValues;
        // The neighbour's axis 6 is reused only when none of its axes is flagged out of reach and
        // it has exactly six values. The value is converted from degrees to radians. Otherwise NaN
        // is passed, which disables seeding.
        var q6Seed = (neighbour.IsOutOfReach is null || Array.IndexOf(neighbour.IsOutOfReach, true) < 0)
                     && neighbourAxes is { Length: 6 }
            ? neighbourAxes[5] * MathF.PI / 180f
            : float.NaN;
        return InverseKinematics(target, robot, motionGroup, motion, q6Seed);
    }

    /// <summary>
    /// True when the solution is out of reach, has no usable axis values, or sits at a wrist singularity,
    /// where axis 6 depends on the neighbouring configuration.
    /// </summary>
    protected internal override bool TargetDependsOnNeighbour(SimulationData solved)
    {
        if (!OutOfReach(solved))
        {
            var axes = solved.JointData?.AxisValues;
            if (axes is { Length: >= 6 })
                return MathF.Abs(MathF.Sin(axes[4] * MathF.PI / 180f)) < 0.0001f;
        }

        // This is reached both for out-of-reach solutions and for missing or short axis arrays.
        return true;
    }

    /// <summary>
    /// Shared solve: <paramref name="q6Seed"/> is used for axis 6 when the wrist is free (sin q5 ~ 0).
    /// </summary>
    private SimulationData? InverseKinematics(CartesianTarget target, Robot robot, IMotionGroup? motionGroup,
        IMotion? motion, float q6Seed)
    {
        IRobotProperties properties = robot?.Properties;
        if (properties is null)
            return null;

        Tool tool = motionGroup is not null ? properties.ToolDictionary[motionGroup.ToolID] : new Tool();

        // The pose the robot flange must reach in the world.
        var t = BuildFlangeTarget(target, properties, tool, motionGroup, out var offsetM);
        var (shoulder, elbow, wrist) = DecodePosture(target.Posture);

        var dh = new DhParameters(properties);
        // The solver reads the flange pose with the basis vectors in the columns (M13/M23/M33 is
        // the Z axis, M14/M24/M34 the position), so the row-major System.Numerics matrix is
        // transposed first.
        var flangeTransformed = Matrix4x4.Transpose(t);
        var jointSolution = SolveJointsDegrees(in flangeTransformed, in dh, shoulder, elbow, wrist, out var unreachable,
            q6Seed);

        var simulationData = new SimulationData();
        if (unreachable)
        {
            // An unreachable configuration still shows a legible pose.
            ApplyUnreachablePose(jointSolution);
            // Every axis, including the external ones counted in AxisCenter, is flagged out of
            // reach, not just the joint that failed.
            simulationData.IsOutOfReach = new bool[properties.AxisCenter.Length];
            for (int i = 0; i < simulationData.IsOutOfReach.Length; i++)
            {
                simulationData.IsOutOfReach[i] = true;
            }
        }

        simulationData.JointData = new JointTarget
        {
            AxisValues = jointSolution,
            Speed = target.Speed,
            ExternalAxisValues = target.ExternalAxisValues,
        };
        simulationData.CartesianData = target;
        simulationData.OffsetMatrix = offsetM;
        // HasOffset is set unconditionally, since BuildFlangeTarget always fills offsetM, starting
        // from the target matrix.
        simulationData.HasOffset = true;
        simulationData.Motion = motion;
        simulationData.ToolID = motionGroup is not null ? motionGroup.ToolID : "0";

        return simulationData;
    }

    /// <summary>
    /// Exposes the six arm joint angles, in radians, for the generic link-frame engine.
    /// </summary>
    /// <returns>False when fewer than six axis values or output slots are available.</returns>
    protected internal override bool TryGetLinkFrameFkAngles(JointTarget target, IRobotProperties robotData,
        Span<float> radians, out Generic.LinkFrameFkTraits traits)
    {
        traits = default;
        // Both the output span and the axis values need at least six entries; extra entries are
        // ignored.
        if (radians.Length < 6 || target.AxisValues.Length < 6)
        {
            return false;
        }

        for (int i = 0; i < 6; i++)
            radians[i] = target.AxisValues[i] * MathF.PI / 180.0f;
        return true;
    }

    /// <summary>
    /// Calculates the position of the end-effector for a given pose.
    /// </summary>
    public override SimulationData? ForwardKinematics(JointTarget target, Robot robot, IMotionGroup motionGroup,
        IMotion? motion,
        List<List<CoordinateSystem>>? visualizationXForms = null)
    {
        var robotData = robot?.Properties;
        if (robotData is null)
        {
            Logging.WriteLine("Null reference found. Make sure that you are awaiting all async calls.");
            return null;
        }

        var tool = robotData.ToolDictionary[motionGroup.ToolID];

        // The base frame is captured before the external tool check, which may replace it with
        // world XY.
        var baseCs = new CoordinateSystem(motionGroup.Base.BaseFrame.Matrix);
        var robotRootCs = new CoordinateSystem(robotData.RootCS);

        var axisArray = new CoordinateSystem[6];

        // Prepare axis coordinate systems.
        for (var i = 0; i < 6; i++)
        {
            axisArray[i] = new CoordinateSystem(robotData.AxisCenter[i], robotData.AxisDirection[i]);
        }

        // Calculate TCP position.
        var tcpPlane = new CoordinateSystem(tool.TCP.Matrix);
        // The TCP plane is expressed relative to the flange, so rotating it by every joint below
        // carries it along the chain.
        tcpPlane.Transform(Transform.CSToCS(CoordinateSystem.WorldXY, new CoordinateSystem(robotData.FlangeCS)));

        // With an external TCP the robot carries no tool, so the flange itself is tracked and the
        // base shift is neutral.
        if (tool.ToolType == ZENTANOR.Core.Primitives.Enums.FrameType.External)
        {
            tcpPlane = new CoordinateSystem(robotData.FlangeCS);
            baseCs = CoordinateSystem.WorldXY;
        }

        var invertedBaseShift = Transform.CSToCS(baseCs, CoordinateSystem.WorldXY);
        var hasPositioner = false;
        var positionerWorldFrame = CoordinateSystem.WorldXY;

        InitializeVisualizationXForms(visualizationXForms, target, robotData);
        ApplyExternalAxesFk(robotData, target, baseCs, robotRootCs, positionerWorldFrame, ref invertedBaseShift,
            ref hasPositioner,
            visualizationXForms);

        // Joints are applied from the base outwards. Each rotation moves every later axis frame
        // before that axis is used, so the rotations must stay in this order.
        for (var i = 0; i < 6; i++)
        {
            var transform = Transform.Rotation(target.AxisValues[i] * MathF.PI / 180.0f,
                axisArray[i].Normal,
                axisArray[i].Origin);

            // Transform the child axes.
            for (int j = i + 1; j <= 5; j++)
                axisArray[j].Transform(transform);

            // Transform visualization coordinate systems.
            if (visualizationXForms is not null)
            {
                // The first visualization list holds one slot per joint plus one. Slot k is moved
                // by every joint below it, so slot 0 never moves here.
                for (int k = i + 1; k < 7; k++)
                {
                    visualizationXForms[0][k].Transform(transform);
                }
            }

            tcpPlane.Transform(transform);
        }

        var flangePlane = new CoordinateSystem(tcpPlane);
        var baseInvert = Transform.CSToCS(CoordinateSystem.WorldXY, robotRootCs);

        flangePlane.Transform(baseInvert);
        flangePlane.Transform(invertedBaseShift);

        // Transform visualization CoordinateSystems by the flange coordinate system.
        if (visualizationXForms is not null)
        {
            for (int i = 0; i < visualizationXForms.Count; i++)
            {
                for (int j = 0; j < visualizationXForms[i].Count; j++)
                {
                    // Only the joint list is carried into the robot root; the external-axis lists
                    // are already built relative to the root and only get the base shift.
                    if (i == 0)
                    {
                        visualizationXForms[i][j].Transform(baseInvert);
                    }

                    visualizationXForms[i][j].Transform(invertedBaseShift);
                }
            }
        }

        // Calculate status.
        var wp = CoordinateSystem.WorldXY;
        // The status check needs the flange pose, not the TCP pose, so a carried tool's offset is removed
        // before deriving the posture.
        wp.Transform(Transform.CSToCS(
            tool.ToolType == ZENTANOR.Core.Primitives.Enums.FrameType.External
                ? CoordinateSystem.WorldXY
                : new CoordinateSystem(tool.TCP.Matrix), new CoordinateSystem(tcpPlane)));
        var status = GetStatusfromAxis(robot, wp, target);

        // When a positioner was applied, the reported parent is the flange frame carried back through
        // the positioner frame into the world.
        Matrix4x4 parentMatrix;
        if (hasPositioner)
        {
            var flange = new CoordinateSystem(flangePlane);
            flange.Transform(Transform.CSToCS(positionerWorldFrame, CoordinateSystem.WorldXY));
            parentMatrix = flange.GetMatrix4x4;
        }
        else
        {
            parentMatrix = flangePlane;
        }

        return new SimulationData
        {
            JointData = target,
            CartesianData = new CartesianTarget
            {
                Posture = status,
                Position = new CartesianPosition
                {
                    Matrix = flangePlane,
                    Reference = CartesianReference.Absolute,
                    Parent = parentMatrix,
                },
                Redundancy = target.AxisValues[robotData.RedundancyIndex],
            },
            Motion = motion,
            ToolID = motionGroup.ToolID,
        };
    }

    /// <summary>
    /// Determines the posture code of a flange pose. The code is derived from the joint values when possible;
    /// otherwise every posture is solved and the one closest to the given joint target is returned.
    /// </summary>
    public string GetStatusfromAxis(Robot robot, CoordinateSystem target, JointTarget jointTarget)
    {
        var robotData = robot?.Properties;
        if (robotData is null)
        {
            return "";
        }

        // This uses the same flange convention as the inverse solve: transposed, with the basis in
        // the columns.
        var dh = new DhParameters(robotData);
        var flangeTransformed = Matrix4x4.Transpose(target.GetMatrix4x4);
        var actualJoints = jointTarget is not null ? jointTarget.AxisValues : null;
        if (actualJoints is { Length: >= 6 })
        {
            // The fast path accepts a code only if one analytic solution reproduces the recorded
            // joints. Otherwise all eight postures are tried.
            var derived = DeriveStatusFromJoints(in flangeTransformed, in dh, actualJoints);
            if (derived is not null)
            {
                return derived;
            }
        }

        var bestPosture = "";
        var bestDifference = float.MaxValue;
        // The recorded axis 6 seeds free-wrist solutions, so a singular wrist does not create an
        // artificial difference on axis 6.
        var q6Seed = actualJoints is { Length: >= 6 } ? actualJoints[5] * MathF.PI / 180f : float.NaN;
        foreach (var candidate in PostureCandidates)
        {
            var (shoulder, elbow, wrist) = DecodePosture(candidate);
            var axisValues = SolveJointsDegrees(in flangeTransformed, in dh, shoulder, elbow, wrist,
                out var unreachable, q6Seed);
            if (unreachable)
            {
                ApplyUnreachablePose(axisValues);
            }

            var candidateTarget = new JointTarget { AxisValues = axisValues };
            // Candidate axis values are shifted by turns within the axis ranges to sit next to the
            // recorded joints before they are compared. Without this, a 360 deg offset would make
            // the correct posture look distant.
            Generic.Solver.MatchAxisValues(jointTarget.AxisValues, candidateTarget, robotData.AxisRangeMin,
                robotData.AxisRangeMax);
            var difference = candidateTarget.GetJointTargetDifference(jointTarget);
            // A difference below 0.1 returns at once. Otherwise the closest candidate wins, and
            // ties keep the earlier entry in PostureCandidates. If every difference is NaN, the
            // empty string is returned.
            if (difference < 0.1f)
            {
                return candidate;
            }

            if (difference < bestDifference)
            {
                bestPosture = candidate;
                bestDifference = difference;
            }
        }

        return bestPosture;
    }
    
    /// <summary>
    /// Derives the arm posture from the actual joint axis values: for each branch the candidate nearest the
    /// recorded joint is picked, and the code is accepted only when the resulting solution matches the
    /// recorded joints.
    /// </summary>
    /// <returns>The 3-character arm posture key, or null when the configuration is singular
    /// (about 0.75 deg), out of reach or does not match the recorded joints.</returns>
    private static string? DeriveStatusFromJoints(in Matrix4x4 t, in DhParameters dh, float[] actualJoints)
    {
        var u1a = dh.D6 * t.M23 - t.M24;
        var u1b = dh.D6 * t.M13 - t.M14;
        var u1 = u1a * u1a + u1b * u1b;
        // This repeats the shoulder step of SolveJointsDegrees. acos yields NaN when |D4 /
        // sqrt(u1)| > 1, meaning the wrist centre lies inside the shoulder offset circle.
        var cosQ1 = dh.D4 / MathF.Sqrt(u1);
        var t1 = MathF.Acos(cosQ1);
        // 0.013 is about sin(0.745 deg). Near-singular branches are refused, because both
        // candidates would be within noise of the recorded joint.
        if (float.IsNaN(t1) || MathF.Sin(t1) < 0.013f) // singular (~0.75 deg) or out of reach
        {
            return null;
        }

        var d1 = MathF.Atan2(-u1b, u1a);
        var q1Pos = t1 + d1;
        var q1Neg = -t1 + d1;
        // The shoulder pick is the one nearest the recorded shoulder joint.
        var sPos = WrappedAbsDeltaDeg(WrapRadToDeg(q1Neg), actualJoints[0]) <
                   WrappedAbsDeltaDeg(WrapRadToDeg(q1Pos), actualJoints[0]);
        var q1 = sPos ? q1Neg : q1Pos;
        var s1 = MathF.Cos(q1);
        var s2 = MathF.Sin(q1);
        var bend = WristBend(in t, s2, s1);
        if (float.IsNaN(bend) || MathF.Sin(bend) < 0.013f) // singular (~0.75 deg)
        {
            return null;
        }

        var b4Pos = bend;
        // The wrist's second branch is 2pi - bend, as in SolveJointsDegrees. Picking it sets the
        // wrist flag.
        var b4Neg = 2f * MathF.PI - bend;
        // Wrist-bend pick, likewise nearest the recorded wrist joint.
        var wPos = WrappedAbsDeltaDeg(WrapRadToDeg(b4Neg), actualJoints[4]) <
                   WrappedAbsDeltaDeg(WrapRadToDeg(b4Pos), actualJoints[4]);
        var b4 = wPos ? b4Neg : b4Pos;
        var c4 = MathF.Cos(b4);
        var s4 = MathF.Sin(b4);

        // Multiplying both atan2 arguments by sign(sin q5) turns axis 6 by pi on the flipped wrist
        // branch.
        var q6 = MathF.Atan2(
            MathF.Sign(s4) * -(t.M12 * s2 - t.M22 * s1),
            MathF.Sign(s4) * (t.M11 * s2 - t.M21 * s1));
        var c5 = MathF.Cos(q6);
        var s5 = MathF.Sin(q6);

        // Wrist-centre position relative to the shoulder, in the q1-rotated frame.
        var armX = -s4 * (t.M13 * s1 + t.M23 * s2) - c4 * (s5 * (t.M12 * s1 + t.M22 * s2) - c5 * (t.M11 * s1 + t.M21 * s2));
        var armZ = c4 * (t.M31 * c5 - t.M32 * s5) - t.M33 * s4;
        var q2In = dh.D5 * (s5 * (t.M11 * s1 + t.M21 * s2) + c5 * (t.M12 * s1 + t.M22 * s2)) -
                   dh.D6 * (t.M13 * s1 + t.M23 * s2) + t.M14 * s1 + t.M24 * s2;
        var q3In = t.M34 - dh.D1 - dh.D6 * t.M33 + dh.D5 * (t.M32 * c5 + t.M31 * s5);

        // Two-link planar equation; the elbow pick is the candidate nearest the recorded elbow joint.
        var cosQ3 = (q2In * q2In + q3In * q3In - dh.A2 * dh.A2 - dh.A3 * dh.A3) / (2 * dh.A2 * dh.A3);
        var q3Pos = MathF.Acos(cosQ3);
        if (float.IsNaN(q3Pos) || MathF.Sin(q3Pos) < 0.013f) // singular (~0.75 deg) or out of reach
        {
            return null;
        }

        var q3Neg = 2f * MathF.PI - q3Pos;
        var eNeg = WrappedAbsDeltaDeg(WrapRadToDeg(q3Neg), actualJoints[2]) <
                   WrappedAbsDeltaDeg(WrapRadToDeg(q3Pos), actualJoints[2]);
        var q3 = eNeg ? q3Neg : q3Pos;

        var k = dh.A2 * dh.A2 + dh.A3 * dh.A3 + 2 * dh.A2 * dh.A3 * cosQ3;
        // sinQ3 is taken from the positive root on purpose. The elbow-down branch applies the
        // negative sine by swapping the signs inside atan2 below.
        var sinQ3 = MathF.Sin(q3Pos);
        var a21 = dh.A2 + dh.A3 * cosQ3;
        var a22 = dh.A3 * sinQ3;
        var q2 = !eNeg
            ? MathF.Atan2((a21 * q3In - a22 * q2In) / k, (a21 * q2In + a22 * q3In) / k)
            : MathF.Atan2((a21 * q3In + a22 * q2In) / k, (a21 * q2In - a22 * q3In) / k);

        var cosSum = MathF.Cos(q2 + q3);
        var sinSum = MathF.Sin(q2 + q3);
        var q4 = MathF.Atan2(cosSum * armZ - sinSum * armX, armX * cosSum + armZ * sinSum);

        // All six joints must agree with the recorded values within a total of 0.05 deg. Otherwise
        // null is returned and GetStatusfromAxis falls back to the search.
        if (WrappedAbsDeltaDeg(WrapRadToDeg(q1), actualJoints[0]) +
            WrappedAbsDeltaDeg(WrapRadToDeg(q2), actualJoints[1]) +
            WrappedAbsDeltaDeg(WrapRadToDeg(q3), actualJoints[2]) +
            WrappedAbsDeltaDeg(WrapRadToDeg(q4), actualJoints[3]) +
            WrappedAbsDeltaDeg(WrapRadToDeg(b4), actualJoints[4]) +
            WrappedAbsDeltaDeg(WrapRadToDeg(q6), actualJoints[5]) <
            0.05f)
        {
            // The flags are packed as in PostureFromFlags: shoulder 4, elbow 2, wrist 1.
            return PostureFromFlags[(sPos ? 4 : 0) | (eNeg ? 2 : 0) | (wPos ? 1 : 0)];
        }

        return null; // solution does not match the recorded joints
    }

    /// <summary>
    /// A single correction of 2pi is enough for the inputs used here, which lie within [-3pi, 3pi].
    /// Example: 4 rad becomes 4 - 2pi, about -2.283 rad or -130.8 deg.
    /// </summary>
    private static float WrapRadToDeg(float rad)
    {
        if (rad > MathF.PI)
            rad -= 2f * MathF.PI;
        if (rad < -MathF.PI)
            rad += 2f * MathF.PI;
        return rad * 180f / MathF.PI;
    }

    private static float WrappedAbsDeltaDeg(float candidateDeg, float actualDeg)
    {
        // C# % keeps the sign of the dividend, so both corrections are needed to land in [-180,
        // 180]. Example: 350 - (-10) = 360, which gives 0, a difference of 0.
        var delta = (candidateDeg - actualDeg) % 360f;
        if (delta > 180f) delta -= 360f;
        if (delta < -180f) delta += 360f;
        return MathF.Abs(delta);
    }

    /// <summary>
    /// Solves the six revolute joints for a pose using the analytic decoupled inverse.
    /// </summary>
    /// <param name="t">The flange transform (columns are the reference frame basis).</param>
    /// <param name="dh">DH parameters taken from the robot kinematic data.</param>
    /// <param name="shoulder">True for the mirrored shoulder branch.</param>
    /// <param name="elbow">True for the elbow-down branch.</param>
    /// <param name="wrist">True for the flipped wrist branch.</param>
    /// <param name="isUnreachable">Set when the pose cannot be reached in the requested configuration
    /// (the values are still returned).</param>
    /// <param name="q6Seed">Axis 6 value in radians used when the wrist is free.</param>
    /// <returns>The resulting axis values in degrees.</returns>
    private static float[] SolveJointsDegrees(in Matrix4x4 t, in DhParameters dh,
        bool shoulder, bool elbow, bool wrist, out bool isUnreachable, float q6Seed = float.NaN)
    {
        isUnreachable = false;
        var jointAngles = new float[6];

        // Wrist-centre projection onto the base plane gives the shoulder angle.
        var u1a = dh.D6 * t.M23 - t.M24;
        var u1b = dh.D6 * t.M13 - t.M14;
        var u1 = u1a * u1a + u1b * u1b;
        // If u1 is zero the quotient is infinite and acos gives NaN, so the pose is reported
        // unreachable.
        var threeOverU1 = dh.D4 / MathF.Sqrt(u1);
        var theta1 = MathF.Acos(threeOverU1);
        if (float.IsNaN(theta1))
        {
            theta1 = 0;
            // A ratio up to 1.0001 is treated as on the boundary, with theta1 = 0, so rounding at
            // full shoulder offset does not reject a reachable pose.
            if (!(MathF.Abs(threeOverU1) <= 1.0001f))
            {
                isUnreachable = true;
            }
        }

        var sigma1 = MathF.Atan2(-u1b, u1a);
        var posQ1 = theta1 + sigma1;
        var negQ1 = -theta1 + sigma1;
        jointAngles[0] = shoulder ? negQ1 : posQ1;

        var bend = WristBend(in t, MathF.Sin(jointAngles[0]), MathF.Cos(jointAngles[0]));
        // WristBend returns NaN or infinity only from NaN inputs. Axis 5 then defaults to pi and
        // the pose is flagged.
        if (!float.IsFinite(bend))
        {
            bend = MathF.PI;
            isUnreachable = true;
        }

        // The second wrist root is 2pi - bend rather than -bend. The wrap at the end brings it to
        // a negative angle.
        jointAngles[4] = wrist ? 2 * MathF.PI - bend : bend;

        var tm = t;
        var dm = dh;
        var c1 = MathF.Cos(jointAngles[0]);
        var s1 = MathF.Sin(jointAngles[0]);
        var c5 = MathF.Cos(jointAngles[4]);
        var s5 = MathF.Sin(jointAngles[4]);

        // When sin q5 is exactly 0, both arguments are 0 and atan2 returns 0. This is why a seed
        // may replace the value just below.
        jointAngles[5] = MathF.Atan2(
            MathF.Sign(s5) * -(t.M12 * s1 - t.M22 * c1),
            MathF.Sign(s5) * (t.M11 * s1 - t.M21 * c1));

        // Free-wrist (|sin q5| ~ 0) configurations: the pose does not determine axis 6,
        // so a seed from the neighbouring configuration is adopted when supplied.
        if (MathF.Abs(s5) < FreeWristSinBeta && float.IsFinite(q6Seed))
        {
            jointAngles[5] = q6Seed;
        }

        var reached = TrySolveChain(jointAngles[5], out jointAngles[1], out jointAngles[2], out jointAngles[3]);

        // Near a wrist singularity, look for a nearby axis 6 value at which the chain can be solved.
        if (!reached && MathF.Abs(s5) < 0.01f)
        {
            var q6 = jointAngles[5];
            var s = t.M11 * c1 + t.M21 * s1;
            var u = t.M31;
            var v = t.M12 * c1 + t.M22 * s1;
            var w = t.M32;
            var x = -dh.D6 * (t.M13 * c1 + t.M23 * s1) + t.M14 * c1 + t.M24 * s1;
            var y = t.M34 - dh.D1 - dh.D6 * t.M33;
            // solutionPi is the axis 6 angle that lines up the axis 5 offset D5 with the
            // wrist-centre direction in the arm plane. When the shortened reach still exceeds the
            // sum of the squared link lengths, the opposite direction (plus pi) is used instead.
            var solutionPi = MathF.Atan2(x * s + y * u, x * v + y * w);

            var cos = MathF.Cos(q6);
            var sin = MathF.Sin(q6);
            var distance2Sq = x + dh.D5 * (sin * s + cos * v);
            var distance3Sq = y + dh.D5 * (sin * u + cos * w);
            var recovered = distance2Sq * distance2Sq + distance3Sq * distance3Sq >
                            dh.A2 * dh.A2 + dh.A3 * dh.A3
                ? solutionPi + MathF.PI
                : solutionPi;

            if (TrySolveChain(recovered, out _, out _, out _))
            {
                // Bring the candidate next to the current axis 6 value and bisect towards the
                // nearest value at which the chain still solves.
                recovered = q6 + MathF.IEEERemainder(recovered - q6, 2f * MathF.PI);
                var lower = q6;
                var upper = recovered;
                // Twenty-four halvings shrink an interval of up to pi to about 1.9e-7 rad. Upper
                // always stays on the solvable side.
                for (int i = 0; i < 24; i++)
                {
                    var mid = 0.5f * (lower + upper);
                    if (TrySolveChain(mid, out _, out _, out _))
                        upper = mid;
                    else
                        lower = mid;
                }

                // The change in axis 6 is accepted only while the flange error it causes, about
                // |sin q5| times the change, stays under about pi * 1e-5. Example: with sin q5 =
                // 0.001, axis 6 may move at most about 0.0314 rad.
                if (MathF.Abs(s5) * MathF.Abs(upper - q6) <= 3.1415926e-05f &&
                    TrySolveChain(upper, out var recoveredQ2, out var recoveredQ3, out var recoveredQ4))
                {
                    jointAngles[5] = upper;
                    jointAngles[1] = recoveredQ2;
                    jointAngles[2] = recoveredQ3;
                    jointAngles[3] = recoveredQ4;
                    reached = true;
                }
            }
        }

        // Unreachable values are still returned, converted and wrapped, so callers can display a
        // pose.
        if (!reached)
        {
            isUnreachable = true;
        }

        // Each angle gets at most one 2pi correction before conversion, so the output lies in
        // [-180, 180] deg for inputs within [-3pi, 3pi].
        for (int i = 0; i < 6; i++)
        {
            if (jointAngles[i] > MathF.PI)
            {
                jointAngles[i] -= 2 * MathF.PI;
            }

            if (jointAngles[i] < -MathF.PI)
            {
                jointAngles[i] += 2 * MathF.PI;
            }

            // Convert from radians to degrees.
            jointAngles[i] = jointAngles[i] * 180.0f / MathF.PI;
        }

        return jointAngles;

        // Attempts to solve the second, third and fourth joints for a candidate axis 6 value.
        bool TrySolveChain(float q6, out float q2, out float q3, out float q4)
        {
            var c = MathF.Cos(q6);
            var d = MathF.Sin(q6);

            var t31 = -s5 * (tm.M13 * c1 + tm.M23 * s1) -
                      c5 * (d * (tm.M12 * c1 + tm.M22 * s1) - c * (tm.M11 * c1 + tm.M21 * s1));
            var t33 = c5 * (tm.M31 * c - tm.M32 * d) - tm.M33 * s5;
            var t34 = dm.D5 * (d * (tm.M11 * c1 + tm.M21 * s1) + c * (tm.M12 * c1 + tm.M22 * s1)) -
                      dm.D6 * (tm.M13 * c1 + tm.M23 * s1) + tm.M14 * c1 + tm.M24 * s1;
            var t24 = tm.M34 - dm.D1 - dm.D6 * tm.M33 + dm.D5 * (tm.M32 * c + tm.M31 * d);

            // When cosQ3 falls outside [-1, 1] the chain fails, but q3 = 0 still yields finite q2
            // and q4.
            var cosQ3 = (t34 * t34 + t24 * t24 - dm.A2 * dm.A2 - dm.A3 * dm.A3) / (2 * dm.A2 * dm.A3);

            float acos = MathF.Acos(cosQ3);
            var solved = !float.IsNaN(acos);
            if (!solved)
            {
                acos = 0;
            }

            // The elbow-down branch uses 2pi - acos. The sign of its sine is applied through the
            // swapped terms in q2.
            q3 = !elbow ? acos : 2 * MathF.PI - acos;

            var k = dm.A2 * dm.A2 + dm.A3 * dm.A3 + 2 * dm.A2 * dm.A3 * cosQ3;
            var sinQ3 = MathF.Sin(acos);
            var a21 = dm.A2 + dm.A3 * cosQ3;
            var a22 = dm.A3 * sinQ3;

            q2 = !elbow
                ? MathF.Atan2((a21 * t24 - a22 * t34) / k, (a21 * t34 + a22 * t24) / k)
                : MathF.Atan2((a21 * t24 + a22 * t34) / k, (a21 * t34 - a22 * t24) / k);

            var csa = MathF.Cos(q2 + q3);
            var sna = MathF.Sin(q2 + q3);

            q4 = MathF.Atan2(csa * t33 - sna * t31, t31 * csa + t33 * sna);

            return solved;
        }
    }

    /// <summary>
    /// Wrist bend angle (axis 5) for the given shoulder angle sine and cosine.
    /// </summary>
    private static float WristBend(in Matrix4x4 t, float s1, float c1)
    {
        // These are dot products of the flange basis with the rotated shoulder axis. Axis 5 is the
        // angle between the flange Z axis and that axis, and it is always in [0, pi].
        var yAxisDotZAxis = t.M13 * s1 - t.M23 * c1;
        var xAxisDotZAxis = t.M11 * s1 - t.M21 * c1;
        var zAxisDotZAxis = t.M12 * s1 - t.M22 * c1;
        var lengthAroundZ = MathF.Sqrt(xAxisDotZAxis * xAxisDotZAxis + zAxisDotZAxis * zAxisDotZAxis);
        return MathF.Atan2(lengthAroundZ, yAxisDotZAxis);
    }

    /// <summary>
    /// Applies fixed joint values to axis 4, axis 5 and axis 6 for an unreachable pose.
    /// </summary>
    private static void ApplyUnreachablePose(float[] jointsDeg)
    {
        // Fixed, finite wrist values keep an unreachable pose drawable. The 1e-8 values are
        // nonzero but negligible.
        jointsDeg[3] = -90.0f;
        jointsDeg[4] = 1e-8f;
        jointsDeg[5] = 1e-8f;
    }

    /// <summary>
    /// Decodes a three-character posture code to (shoulder, elbow, wrist) flags.
    /// </summary>
    /// <param name="posture">The posture code.</param>
    /// <returns>True for mirrored shoulder, elbow-down, flipped wrist.</returns>
    private static (bool Shoulder, bool Elbow, bool Wrist) DecodePosture(string posture)
    {
        // The posture code is first remapped to the solver's branch code, and then a set shoulder
        // bit inverts the elbow and wrist bits. Example: "000" maps to "110", which decodes to
        // (shoulder true, elbow false, wrist true). A null code, or one that is not three
        // characters long, decodes to (false, true, false).
        var code = posture switch
        {
            "000" => "110",
            "100" => "111",
            "010" => "101",
            "001" => "000",
            "101" => "001",
            "110" => "100",
            "011" => "011",
            "111" => "010",
            _ => posture ?? "",
        };

        var a = 0;
        var b = 1;
        var c = 0;
        if (code.Length == 3)
        {
            a = code[0] - '0';
            b = code[1] - '0';
            c = code[2] - '0';
        }

        var shoulder = a != 0;
        var elbow = b != 0;
        var wrist = c != 0;

        if (shoulder)
        {
            elbow = !elbow;
            wrist = !wrist;
        }

        return (shoulder, elbow, wrist);
    }
    
    /// <summary>
    /// Unwinds the tool, base and external-axis chain and returns the flange target relative to the robot root.
    /// </summary>
    private static Matrix4x4 BuildFlangeTarget(CartesianTarget target, IRobotProperties robotData, Tool tool,
        IMotionGroup motionGroup, out Matrix4x4 offsetM)
    {
        offsetM = target.Position.Matrix;

        // Without a motion group, the identity base and a default tool are used.
        var basePlane = motionGroup is not null ? motionGroup.Base.BaseFrame.GetMatrix() : Matrix4x4.Identity;
        // The final true argument asks FromOriginXY for the inverse of the base frame. It is used
        // to bring external-axis frames into base space.
        Matrix4x4 baseInvert = FromOriginXY(Origin(in basePlane), XAxis(in basePlane), YAxis(in basePlane), true);
        var flangeToTcp = tool.TCP.GetMatrix();
        var tcpTarget = target.Position.Matrix;

        // With an external TCP the target is carried through the base frame and the tool frame
        // is used as the flange mount.
        if (tool.ToolType == Core.Primitives.Enums.FrameType.External)
        {
            var alignedFrame = tcpTarget;
            var neutralRotationDelta = CsToCs(Matrix4x4.Identity, basePlane);
            Apply(ref alignedFrame, in neutralRotationDelta);
            var flangeMountTarget = CsToCs(alignedFrame, flangeToTcp);
            // CsToCs may leave M44 other than 1, so the homogeneous term is reset before the
            // matrix is used as a pose.
            flangeMountTarget.M44 = 1;
            tcpTarget = flangeMountTarget;

            // After the external TCP is folded in, the tool and base are neutral for the rest of
            // the chain.
            flangeToTcp = Matrix4x4.Identity;
            basePlane = Matrix4x4.Identity;
        }

        var flangeTarget = CsToCs(flangeToTcp, tcpTarget);
        flangeTarget.M44 = 1;
        tcpTarget = flangeTarget;

        var workingBasePlane = basePlane;
        var invertedBaseFrame = Matrix4x4.Identity;
        var hasBaseFrame = false;

        if (robotData.ExternalAxes is not null)
        {
            // slot indexes the flat ExternalAxisValues across every external axis. It is advanced
            // by each axis's degree-of-freedom count, so a swiveling positioner consumes two
            // values.
            var slot = 0;
            for (int i = 0; i < robotData.ExternalAxes.Length; i++)
            {
                var externalAxis = robotData.ExternalAxes[i];
                if (externalAxis.AxisType == Core.Primitives.Enums.ExternalAxisType.LinearRail)
                {
                    // Shift the base frame back by the travel along the rail direction.
                    var railDirection = System.Numerics.Vector3.Normalize(ZAxis(externalAxis.Orientation[0]));
                    var travel = Generic.Solver.GetExternalAxisValue(target.ExternalAxisValues, slot);
                    // The rail moves the robot, so the target is shifted by minus the travel along
                    // the rail's Z axis.
                    var railShift = Matrix4x4.CreateTranslation(
                        railDirection.X * -travel,
                        railDirection.Y * -travel,
                        railDirection.Z * -travel);
                    var railLocalMatrix = externalAxis.Position.Matrix;
                    var railLocalInverse = ChangeBasis(Matrix4x4.Identity, in railLocalMatrix);
                    Apply(ref basePlane, in railShift);
                    Apply(ref basePlane, in railLocalInverse);
                    Apply(ref invertedBaseFrame, in railShift);
                    Apply(ref invertedBaseFrame, in railLocalInverse);
                }
                else if (externalAxis.AxisType == Core.Primitives.Enums.ExternalAxisType.RotarySingle)
                {
                    var angleRadians = Generic.Solver.GetExternalAxisValue(target.ExternalAxisValues, slot) /
                                       180.0f * MathF.PI;

                    var locationPlane = externalAxis.Orientation[0];
                    var basePlaneIdentity = Matrix4x4.Identity;
                    var workingFrameToIdentity = CsToCs(baseInvert, basePlaneIdentity);
                    Apply(ref locationPlane, in workingFrameToIdentity);
                    var turningTransform = (Matrix4x4)Transform.Rotation(angleRadians, ZAxis(in locationPlane),
                        Origin(in locationPlane));

                    // A turntable moves the workpiece, so the target is rotated with the table and
                    // then remounted in the positioner's frame.
                    Apply(ref tcpTarget, in turningTransform);

                    Generic.Solver.MountOnPositioner(ref tcpTarget, in workingBasePlane, ref hasBaseFrame,
                        in externalAxis.Position.Matrix);

                    var identityFrame = Matrix4x4.Identity;
                    var armLocalInverse = ChangeBasis(in baseInvert, in identityFrame);
                    // offsetM receives the same positioner rotations, so the reported offset
                    // follows the workpiece.
                    Apply(ref offsetM, in armLocalInverse);
                    Apply(ref offsetM, in workingFrameToIdentity);
                    Apply(ref offsetM, in turningTransform);
                }
                else if (externalAxis.AxisType == Core.Primitives.Enums.ExternalAxisType.RotaryDouble)
                {
                    var firstAngleRadians = Generic.Solver.GetExternalAxisValue(target.ExternalAxisValues, slot) /
                                            180.0f * MathF.PI;
                    var secondAngleRadians = Generic.Solver.GetExternalAxisValue(target.ExternalAxisValues, slot + 1) /
                                             180.0f * MathF.PI;

                    var locationPlane = externalAxis.Orientation[0];
                    var basePlaneIdentity = Matrix4x4.Identity;
                    var workingFrameToIdentity = CsToCs(baseInvert, basePlaneIdentity);
                    Apply(ref locationPlane, in workingFrameToIdentity);

                    var basePlane2 = externalAxis.Orientation[1];
                    Apply(ref basePlane2, in workingFrameToIdentity);

                    var firstTransform = (Matrix4x4)Transform.Rotation(firstAngleRadians,
                        ZAxis(in locationPlane), Origin(in locationPlane));
                    // The second swivel axis rides on the first, so its frame is rotated by the
                    // first angle before the second rotation is built.
                    Apply(ref basePlane2, in firstTransform);
                    Apply(ref tcpTarget, in firstTransform);

                    var secondTransform = (Matrix4x4)Transform.Rotation(secondAngleRadians,
                        ZAxis(in basePlane2), Origin(in basePlane2));
                    Apply(ref tcpTarget, in secondTransform);

                    Generic.Solver.MountOnPositioner(ref tcpTarget, in workingBasePlane, ref hasBaseFrame,
                        in externalAxis.Position.Matrix);

                    var identityFrame = Matrix4x4.Identity;
                    var armLocalInverse = ChangeBasis(in baseInvert, in identityFrame);
                    Apply(ref offsetM, in armLocalInverse);
                    Apply(ref offsetM, in workingFrameToIdentity);
                    Apply(ref offsetM, in firstTransform);
                    Apply(ref offsetM, in secondTransform);
                }

                slot += Generic.Solver.GetDofCount(externalAxis.AxisType);
            }
        }

        // Once a positioner has mounted the target, only the rail inverse is applied. Otherwise
        // the full base plane, including rail moves, is removed.
        var invertedBaseShift = hasBaseFrame ? invertedBaseFrame : basePlane;
        var identityTarget = Matrix4x4.Identity;
        var invertedShiftFrame = ChangeBasis(in invertedBaseShift, in identityTarget);
        Apply(ref tcpTarget, in invertedShiftFrame);

        var robotRootCs = robotData.RootCS;
        // The root inverse is skipped for an identity root, which would leave the target
        // unchanged.
        if (!robotRootCs.IsIdentity)
        {
            var invertedRootCsFrame = robotData.RootCS;
            var identityTargetFrame = Matrix4x4.Identity;
            var invertedRootCs = CsToCs(in invertedRootCsFrame, in identityTargetFrame);
            Apply(ref tcpTarget, in invertedRootCs);
        }

        return tcpTarget;
    }

    /// <summary>
    /// Builds the visualization coordinate-system lists: one list with a slot per joint plus the base slot,
    /// followed by one list per external axis with a slot per geometry part.
    /// </summary>
    private static void InitializeVisualizationXForms(List<List<CoordinateSystem>>? visualizationXForms,
        JointTarget target, IRobotProperties robotData)
    {
        if (visualizationXForms is null) return;
        visualizationXForms.Clear();

        // This makes one slot per joint plus one extra slot; the forward pass fills slots 0 to 6
        // for six joints.
        var jointCs = new List<CoordinateSystem>(target.AxisValues.Length + 1);
        for (int i = 0; i < target.AxisValues.Length + 1; i++)
        {
            jointCs.Add(new CoordinateSystem());
        }

        visualizationXForms.Add(jointCs);

        if (robotData.ExternalAxes is not null)
        {
            foreach (var ea in robotData.ExternalAxes)
            {
                // Each external axis gets one slot per geometry part. Rails write two slots,
                // turntables two and swivel positioners three, so the geometry arrays need at
                // least that many entries.
                var externalCs = new List<CoordinateSystem>(ea.Geometry.Length);
                for (int i = 0; i < ea.Geometry.Length; i++)
                {
                    externalCs.Add(new CoordinateSystem());
                }

                visualizationXForms.Add(externalCs);
            }
        }
    }

    /// <summary>
    /// Walks the external-axis chain, applying each rail / turntable / positioner contribution to
    /// <paramref name="robotRootCs"/>, to the shared positioner world frame <paramref name="positionerWorldFrame"/>,
    /// to the inverted base shift, and to the visualization lists. The slot cursor matches the inverse kinematics pass.
    /// </summary>
    private static void ApplyExternalAxesFk(IRobotProperties robotData, JointTarget target,
        CoordinateSystem baseCs, CoordinateSystem robotRootCs, CoordinateSystem positionerWorldFrame,
        ref Transform invertedBaseShift, ref bool hasPositioner,
        List<List<CoordinateSystem>>? visualizationXForms)
    {
        if (robotData.ExternalAxes is null) return;

        var slot = 0;
        // j indexes the external axis, while slot indexes the flat value array, advanced as in
        // BuildFlangeTarget.
        for (int j = 0; j < robotData.ExternalAxes.Length; j++)
        {
            var externalAxis = robotData.ExternalAxes[j];
            if (externalAxis.AxisType == Core.Primitives.Enums.ExternalAxisType.LinearRail)
            {
                var externalAxisCs = new CoordinateSystem(externalAxis.Orientation[0]);
                var modelMatrix = System.Numerics.Vector3.Normalize(externalAxisCs.Normal);

                var value = Generic.Solver.GetExternalAxisValue(target.ExternalAxisValues, slot);

                var rellocT = externalAxis.Position.Matrix;
                // The rail moves the robot root forward by the travel, the inverse of the shift
                // applied in BuildFlangeTarget.
                robotRootCs.Transform(Transform.ChangeBasis(new CoordinateSystem(rellocT),
                    new CoordinateSystem()));

                var translation = Transform.Translation(new System.Numerics.Vector3(modelMatrix.X * value,
                    modelMatrix.Y * value,
                    modelMatrix.Z * value));
                robotRootCs.Transform(translation);

                if (visualizationXForms is not null)
                {
                    var slidingCs = new CoordinateSystem();
                    slidingCs.Transform(translation);
                    visualizationXForms[j + 1][0] = slidingCs;
                    visualizationXForms[j + 1][1] = new CoordinateSystem();
                }
            }
            else if (externalAxis.AxisType == Core.Primitives.Enums.ExternalAxisType.RotarySingle)
            {
                var firstAngle =
                    Generic.Solver.GetExternalAxisValue(target.ExternalAxisValues, slot) / 180.0f * MathF.PI;

                var positionerCs = new CoordinateSystem(Extensions.Clone(externalAxis.Position.Matrix));
                var orientationCs = new CoordinateSystem(Extensions.Clone(externalAxis.Orientation[0]));

                var basePlaneTransform = Transform.CSToCS(new CoordinateSystem(baseCs), CoordinateSystem.WorldXY);
                var basePointCs = new CoordinateSystem();
                basePointCs.Transform(basePlaneTransform);
                if (visualizationXForms is not null)
                {
                    visualizationXForms[j + 1][1] = basePointCs;
                }

                orientationCs.Transform(basePlaneTransform);
                var rotation = Transform.Rotation(firstAngle,
                    orientationCs.Normal,
                    orientationCs.Origin);

                var rotationBasedCs = new CoordinateSystem(Extensions.Clone(externalAxis.Orientation[0]));
                rotationBasedCs.Transform(Transform.CSToCS(baseCs, CoordinateSystem.WorldXY));
                var referenceTransform =
                    Transform.Rotation(firstAngle, rotationBasedCs.Normal, rotationBasedCs.Origin);
                // positionerWorldFrame accumulates the table rotation and is later used to carry
                // the flange back into the world.
                positionerWorldFrame.Transform(referenceTransform);
                hasPositioner = true;

                if (visualizationXForms is not null)
                {
                    var rotatingCs = new CoordinateSystem();
                    rotatingCs.Transform(basePlaneTransform);
                    rotatingCs.Transform(rotation);
                    visualizationXForms[j + 1][0] = rotatingCs;
                }

                var robotRelocTransform = Transform.CSToCS(positionerCs, CoordinateSystem.WorldXY);
                robotRootCs.Transform(robotRelocTransform);

                // The base shift is applied once, by the first positioner, and then reset to
                // identity, so later positioners do not apply it again.
                robotRootCs.Transform(invertedBaseShift);

                // When an earlier external axis exists, its visualization frames follow the robot
                // relocated onto this positioner.
                if (j > 0 && visualizationXForms is not null)
                {
                    foreach (var cs in visualizationXForms[j])
                    {
                        cs.Transform(robotRelocTransform);
                    }
                }

                invertedBaseShift = Transform.CSToCS(CoordinateSystem.WorldXY, CoordinateSystem.WorldXY);
            }
            else if (externalAxis.AxisType == Core.Primitives.Enums.ExternalAxisType.RotaryDouble)
            {
                var firstAngle =
                    Generic.Solver.GetExternalAxisValue(target.ExternalAxisValues, slot) / 180.0f * MathF.PI;
                var secondAngle = Generic.Solver.GetExternalAxisValue(target.ExternalAxisValues, slot + 1) /
                                  180.0f * MathF.PI;

                var extBase = new CoordinateSystem(Extensions.Clone(externalAxis.Position.Matrix));
                var orientationCs = new CoordinateSystem(Extensions.Clone(externalAxis.Orientation[0]));
                var basePlaneCs = new CoordinateSystem(Extensions.Clone(externalAxis.Orientation[1]));

                var basePlaneTransform = Transform.CSToCS(new CoordinateSystem(baseCs), CoordinateSystem.WorldXY);
                var basePointCs = new CoordinateSystem();
                basePointCs.Transform(basePlaneTransform);

                if (visualizationXForms is not null)
                {
                    visualizationXForms[j + 1][0] = basePointCs;
                }

                orientationCs.Transform(basePlaneTransform);
                basePlaneCs.Transform(basePlaneTransform);
                var rotation = Transform.Rotation(firstAngle,
                    orientationCs.Normal,
                    orientationCs.Origin);
                basePlaneCs.Transform(rotation);

                if (visualizationXForms is not null)
                {
                    var firstCs = new CoordinateSystem();
                    firstCs.Transform(basePlaneTransform);
                    firstCs.Transform(rotation);
                    visualizationXForms[j + 1][1] = firstCs;
                }

                var secondRotation = Transform.Rotation(secondAngle, basePlaneCs.Normal, basePlaneCs.Origin);
                if (visualizationXForms is not null)
                {
                    var secondCs = new CoordinateSystem();
                    secondCs.Transform(basePlaneTransform);
                    secondCs.Transform(rotation);
                    secondCs.Transform(secondRotation);
                    visualizationXForms[j + 1][2] = secondCs;
                }

                var rotationBasedCs = new CoordinateSystem(Extensions.Clone(externalAxis.Orientation[0]));
                var baseBasedCs = new CoordinateSystem(Extensions.Clone(externalAxis.Orientation[1]));
                var refTransformForBase = Transform.CSToCS(baseCs, CoordinateSystem.WorldXY);

                rotationBasedCs.Transform(refTransformForBase);
                baseBasedCs.Transform(refTransformForBase);

                var refRotation1 =
                    Transform.Rotation(firstAngle, rotationBasedCs.Normal, rotationBasedCs.Origin);
                // The second swivel axis is rotated by the first angle before its own rotation,
                // matching the inverse pass.
                baseBasedCs.Transform(refRotation1);
                var refRotation2 = Transform.Rotation(secondAngle, baseBasedCs.Normal, baseBasedCs.Origin);

                positionerWorldFrame.Transform(refRotation1);
                positionerWorldFrame.Transform(refRotation2);
                hasPositioner = true;

                var robotRelocTransform = Transform.CSToCS(extBase, CoordinateSystem.WorldXY);
                robotRootCs.Transform(robotRelocTransform);

                robotRootCs.Transform(invertedBaseShift);

                if (j > 0 && visualizationXForms is not null)
                {
                    foreach (var cs in visualizationXForms[j])
                    {
                        cs.Transform(robotRelocTransform);
                    }
                }

                invertedBaseShift = Transform.CSToCS(CoordinateSystem.WorldXY, CoordinateSystem.WorldXY);
            }

            slot += Generic.Solver.GetDofCount(externalAxis.AxisType);
        }
    }

    /// <summary>
    /// Builds the turn string from the signs of the six axis values.
    /// </summary>
    /// <param name="axisValues">The six axis values.</param>
    /// <returns>The turn as a string of six elements, axis 6 first, or an empty string for a wrong axis count.</returns>
    public string GetTurnfromAxis(float[] axisValues)
    {
        // Only exactly six values are accepted. Any other count logs a message and returns the
        // empty string.
        if (axisValues.Length != 6)
        {
            Logging.WriteLine("Axis values should be 6. Returning 0.");
            return "";
        }

        var turnStringA1 = "0";
        var turnStringA2 = "0";
        var turnStringA3 = "0";
        var turnStringA4 = "0";
        var turnStringA5 = "0";
        var turnStringA6 = "0";

        if (axisValues[0] < 0)
        {
            turnStringA1 = "1";
        }

        if (axisValues[1] < 0)
        {
            turnStringA2 = "1";
        }

        if (axisValues[2] < 0)
        {
            turnStringA3 = "1";
        }

        if (axisValues[3] < 0)
        {
            turnStringA4 = "1";
        }

        if (axisValues[4] < 0)
        {
            turnStringA5 = "1";
        }

        if (axisValues[5] < 0)
        {
            turnStringA6 = "1";
        }

        // The order is axis 6 first and axis 1 last. A bit is 1 for a strictly negative value, so
        // zero gives "0". Example: axes (-10, 20, 0, 5, -1, 30) give "010001".
        return turnStringA6 + turnStringA5 + turnStringA4 + turnStringA3 + turnStringA2 + turnStringA1;
    }

    protected override void BeginSimulation(IKinematicSolverSettings? settings)
    {
        // Robot joint acceleration (rad/s^2) for the trapezoidal move-time estimate.
        _jointAcceleration = settings is UR_6DOF_Settings { JointAcceleration: > 0f } ursettings
            ? ursettings.JointAcceleration
            : 1.4f;
    }

    /// <summary>
    /// Move-time estimate: a trapezoidal profile over the primary (largest-travel) axis by default;
    /// when fullSpeed is requested, the base estimate is used instead.
    /// </summary>
    public override float CalculateAxisTime(SimulationData previousSimulationData, SimulationData currentSimulationData,
        float[] axisSpeed, bool fullSpeed = false, float[]? previousAxisSpeeds = null, bool blending = false,
        float[]? exitAxisSpeeds = null)
    {
        if (fullSpeed)
        {
            return base.CalculateAxisTime(previousSimulationData, currentSimulationData, axisSpeed, fullSpeed,
                previousAxisSpeeds, blending, exitAxisSpeeds);
        }

        var prevAxisValue = previousSimulationData.JointData.AxisValues;
        var currentAxisValue = currentSimulationData.JointData.AxisValues;

        // Primary axis = largest absolute travel across the arm joints.
        var primaryIndex = 0;
        var primaryTravelDeg = 0.0f;
        // The loop runs over the previous axis count, so the current target needs at least as many
        // values. On equal travel the lower index is kept.
        for (int axis = 0; axis < prevAxisValue.Length; axis++)
        {
            float axisDiff = MathF.Abs(currentAxisValue[axis] - prevAxisValue[axis]);
            if (axisDiff > primaryTravelDeg)
            {
                primaryTravelDeg = axisDiff;
                primaryIndex = axis;
            }
        }

        // Peak primary-axis rate: the commanded speed converted to deg/s, capped for every axis by
        // axisSpeed * (primaryTravel / axisTravel) so that no axis exceeds its own rate limit.
        // An unset or negative speed resolves to 0.
        var cruiseDegPerSec = currentSimulationData.JointData.Speed[0] * 180.0f / MathF.PI;
        // The negated comparison also maps NaN to 0.
        if (!(cruiseDegPerSec > 0.0f))
            cruiseDegPerSec = 0.0f;
        for (int axis = 0; axis < prevAxisValue.Length; axis++)
        {
            float axisDiff = MathF.Abs(currentAxisValue[axis] - prevAxisValue[axis]);
            // Axes that do not move, or that have no positive speed limit, impose no cap.
            if (axisDiff > 0 && axisSpeed[axis] > 0)
            {
                cruiseDegPerSec = MathF.Min(cruiseDegPerSec, axisSpeed[axis] * (primaryTravelDeg / axisDiff));
            }
        }

        var entrySpeedDegPerSec = previousAxisSpeeds is not null && primaryIndex < previousAxisSpeeds.Length
            ? previousAxisSpeeds[primaryIndex]
            : 0.0f;

        // Without previous axis speeds the move is entered at cruise speed.
        if (previousAxisSpeeds is null)
            entrySpeedDegPerSec = cruiseDegPerSec;
        var (timeSeconds, exitSpeedDegPerSec) = CalculateTrapezoidalTime(primaryTravelDeg, cruiseDegPerSec,
            entrySpeedDegPerSec, blending, _jointAcceleration * 180.0f / MathF.PI);

        // Entry and exit speed relative to the cruise speed.
        if (cruiseDegPerSec > 0.0f)
        {
            currentSimulationData.StartSpeedFactor = MathF.Min(entrySpeedDegPerSec / cruiseDegPerSec, 1.0f);
            currentSimulationData.EndSpeedFactor = MathF.Min(exitSpeedDegPerSec / cruiseDegPerSec, 1.0f);
        }

        if (exitAxisSpeeds is not null)
        {
            for (int axis = 0; axis < exitAxisSpeeds.Length && axis < prevAxisValue.Length; axis++)
            {
                // Each axis's exit speed is the primary exit speed scaled by its share of the
                // primary travel, so all axes finish together.
                exitAxisSpeeds[axis] = primaryTravelDeg > 0
                    ? exitSpeedDegPerSec * (MathF.Abs(currentAxisValue[axis] - prevAxisValue[axis]) / primaryTravelDeg)
                    : 0.0f;
            }
        }

        return timeSeconds;
    }
    
    /// <summary>
    /// Link lengths are read from the joint centre points in the robot's zero pose, so AxisCenter
    /// needs at least six entries laid out the way these offsets assume.
    /// </summary>
    private readonly struct DhParameters
    {
        public readonly float D1;
        public readonly float D4;
        public readonly float D5;
        public readonly float D6;
        public readonly float A2;
        public readonly float A3;

        public DhParameters(IRobotProperties robotData)
        {
            var center = robotData.AxisCenter;
            D1 = center[1].Z;
            // D4 is the shoulder offset; it is used as the radius that the wrist centre must clear
            // in the shoulder solve.
            D4 = -center[4].Y;
            D5 = center[4].Z - center[5].Z;
            D6 = center[4].Y - center[5].Y;
            A2 = center[2].X;
            // A3 is the X distance from joint 3 to joint 4. Example: centres at X = 0.4 and X =
            // 0.75 give A2 = 0.4 and A3 = 0.35.
            A3 = center[3].X - center[2].X;
        }
    }
}
