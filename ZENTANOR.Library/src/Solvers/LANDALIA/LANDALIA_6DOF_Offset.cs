/*
 * Converts Cartesian targets into six joint angles and back for an arm whose shoulder and wrist
 * carry side offsets. InverseKinematics turns the target into a wrist frame with BuildWristTarget
 * and reads three branch bits from the posture with DecodeStatusBits. It then solves A1 to A3 from
 * a triangle at the shoulder, searching a circle of candidate wrist points because the wrist sits
 * off the flange axis, and takes A4 to A6 from the forearm frame. ForwardKinematics rotates the
 * axis frames joint by joint and writes the posture with GetStatusfromAxis, in the bit order
 * DecodeStatusBits reads. Base and TCP frames are cached per solver and per thread.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Extensions;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers.Collision;
using ZENTANOR.Library.Solvers.Generic;
using System.Collections.Concurrent;
using System.Numerics;

namespace ZENTANOR.Library.Solvers.LANDALIA;

/// <summary>
/// An implementation for a LANDALIA six-axis industrial robot with a spherical shoulder, spherical wrist, and joint offsets.
/// </summary>
public class LANDALIA_6DOF_Offset : Solver
{
    // Whether joint speed percentages follow the KRC integer semantics. Captured per simulation.
    private bool _integerJointSpeed;

    // Arm dimensions derived from the robot's axis centers, in mm.
    internal readonly struct ArmDimensions(IRobotProperties robotData)
    {
        /// <summary>
        /// The negated offsets cancel in homeWrist and in the zero-pose wrist point of
        /// ForwardKinematics. The wrist lands at X = AxisCenter[1].X + AxisCenter[4].X −
        /// AxisCenter[3].X, Y = AxisCenter[3].Y − AxisCenter[2].Y and Z = AxisCenter[3].Z. Indices
        /// up to 5 are read, so AxisCenter needs at least six entries.
        /// </summary>
        public readonly float A01Length = robotData.AxisCenter[1].Z;                                     // A1 to A2 in Z
        public readonly float A01Offset = robotData.AxisCenter[1].X * -1f;                               // A1 to A2 offset in X
        public readonly float A02Length = robotData.AxisCenter[2].Z - robotData.AxisCenter[1].Z;         // A2 to A3 in Z
        public readonly float A03Length = robotData.AxisCenter[4].X - robotData.AxisCenter[3].X;         // A3 to A4 in X
        public readonly float A03Offset = (robotData.AxisCenter[3].Z - robotData.AxisCenter[2].Z) * -1f; // A3 to A4 offset in Z
        public readonly float A04Length = robotData.AxisCenter[5].X - robotData.AxisCenter[4].X;         // A5 to A6 in X
        /// <summary>
        /// SolveJointsRadians passes A4YOffset to SolveA1A3 as the sideways offset that corrects
        /// A1, and uses |A56YOffset| as the radius of the circle the wrist may lie on.
        /// ForwardKinematics adds both for the flange's Y at the zero pose.
        /// </summary>
        public readonly float A4YOffset = robotData.AxisCenter[3].Y - robotData.AxisCenter[2].Y;         // A3 to A4 offset in Y
        public readonly float A56YOffset = robotData.AxisCenter[5].Y - robotData.AxisCenter[4].Y;        // A5 to A6 offset in Y
    }

    /// <inheritdoc/>
    protected internal override string WristFlipped(string posture) => FirstDigitWristFlipped(posture);

    /// <summary>
    /// External axes use the same rule as the robot's joints, so the integer setting reaches them
    /// too.
    /// </summary>
    protected override float ExternalAxisJointSpeedPercent(JointTarget target) => JointSpeedPercent(target);

    /// <summary>
    /// The base call comes first. The flag is then read from settings and stays on this instance
    /// until the next BeginSimulation, and JointSpeedPercent reads it.
    /// </summary>
    protected override void BeginSimulation(IKinematicSolverSettings settings)
    {
        base.BeginSimulation(settings);
        // Read once per simulation. Settings that are not LANDALIA_6DOF_Settings fall back to the base
        // speed rule.
        _integerJointSpeed = settings is LANDALIA_6DOF_Settings landalia && landalia.IntegerJointSpeedPercent;
    }

    /// <summary>
    /// Under the integer rule only Speed[0] goes to LANDALIA_6DOF.JointMoveSpeedPercent, whatever
    /// the other speed entries hold; otherwise the base class decides.
    /// </summary>
    protected override float JointSpeedPercent(JointTarget target) => _integerJointSpeed
        ? LANDALIA_6DOF.JointMoveSpeedPercent(target.Speed[0])
        : base.JointSpeedPercent(target);

    /// <inheritdoc/>
    protected internal override bool WristCrossesZero => true;

    /// <inheritdoc/>
    public override ICollisionCheck CollisionCheck { get; } = new CollisionCheck_6DOF();

    // Last (base, TCP) pair this thread resolved and the frames built from it.
    [ThreadStatic]
    private static (LANDALIA_6DOF_Offset solver, Matrix4x4 baseFrameMatrix, Matrix4x4 tcpMatrix, (Matrix4x4 Base, Matrix4x4 Tool, Matrix4x4 TcpFrame, Matrix4x4 InvTcpFrame) frames) _wristPreambleLastHit;

    // Cross-thread store of the frames already built for a (base, TCP) pair.
    private readonly ConcurrentDictionary<(Matrix4x4 baseFrameMatrix, Matrix4x4 tcpMatrix), (Matrix4x4 Base, Matrix4x4 Tool, Matrix4x4 TcpFrame, Matrix4x4 InvTcpFrame)> _wristPreambleCache = new();

    // Below this sine of the angle between the forearm and the flange normal the wrist counts as aligned,
    // and the wrist direction is taken from the target position instead of from its atan2.
    private const float AlignedWristSinBeta = 0.01f;

    // Weight of the hand's plane miss in the residual, relative to the flange distance in mm.
    private const float HandMissLeverMm = 10000.0f;

    /// <inheritdoc/>
    public override string Name { get => "LANDALIA_6DOF_Offset"; }

    /// <inheritdoc/>
    public override string VariablePrefix { get => "KSS"; }

    /// <inheritdoc/>
    public override SimulationData InverseKinematics(CartesianTarget target, Robot robot, IMotionGroup motionGroup, IMotion? motion = null) => InverseKinematics(target, robot, motionGroup, motion, null);

    /// <summary>
    /// The plain solve is returned in every case but one. The seeded solve wins when it is
    /// reachable and either the plain solve was out of reach, or the plain solve left the
    /// neighbour's branch and the seeded joints lie strictly closer by JointDistance. A null plain
    /// result, an unreachable neighbour, or neighbour joints that are missing or not six long skip
    /// seeding. step only reaches LeftNeighbour.
    /// </summary>
    protected override SimulationData InverseKinematicsNear(CartesianTarget target, Robot robot, IMotionGroup motionGroup, IMotion? motion, SimulationData neighbour, bool step)
    {
        var result = InverseKinematics(target, robot, motionGroup, motion, null);
        var prev = neighbour.JointData?.AxisValues;
        // A null IsOutOfReach array counts as reachable. An array counts as unreachable as soon as
        // one flag is true. The same test is applied to both solves below.
        bool neighbourSolved = neighbour.IsOutOfReach == null || Array.IndexOf(neighbour.IsOutOfReach, true) < 0;
        if (result == null || !neighbourSolved || prev == null || prev.Length != 6) return result;

        // Solve again seeded from the neighbour's joints when the plain solve failed or left the neighbour's
        // branch. The seeded solve is kept only if it is reachable and, when the plain one was, closer.
        bool closeOut = result.IsOutOfReach == null || Array.IndexOf(result.IsOutOfReach, true) < 0;
        if (closeOut && !LeftNeighbour(result.JointData!.AxisValues, prev, step)) return result;
        var near = InverseKinematics(target, robot, motionGroup, motion, prev);
        if (near.IsOutOfReach != null && Array.IndexOf(near.IsOutOfReach, true) >= 0) return result;
        // Ties go to the plain solve, since only a strictly smaller distance keeps the seeded one.
        if (closeOut && JointDistance(near.JointData!.AxisValues, prev) >= JointDistance(result.JointData!.AxisValues, prev)) return result;
        return near;
    }

    // Single-point IK solving using the spherical-wrist geometry approach.
    private SimulationData? InverseKinematics(CartesianTarget target, Robot robot, IMotionGroup motionGroup, IMotion? motion, float[]? seedDegrees)
    {
        // Missing properties give a null result rather than an exception, and
        // InverseKinematicsNear hands that null straight back.
        IRobotProperties? robotData = robot?.Properties;
        if (robotData == null) return null;

        // The tool is looked up by the motion group's ToolID. The arm dimensions are rebuilt from
        // the axis centers on every call.
        Tool tool = robotData.ToolDictionary[motionGroup.ToolID];
        var dims = new ArmDimensions(robotData);

        // The wrist frame has the target's orientation and an origin one A04Length behind the
        // flange point along its Z axis, expressed in the robot root. SolveJointsRadians adds
        // A04Length back along that axis. offsetM starts as the target matrix, and only rotary
        // positioner axes change it.
        Matrix4x4 targetM = BuildWristTarget(target, robotData, tool, motionGroup, dims.A04Length, out Matrix4x4 offsetM);
        (int statusbit0, int statusbit1, int statusbit2) = DecodeStatusBits(target.Posture);

        // An optimization warm start arrives in the controller's degree convention; the arm IK below
        // works in radians and negated signs, so convert on the way in.
        float[]? seedRadians = seedDegrees == null ? null : new[] {
            -seedDegrees[0] * (float)Math.PI / 180f,
            -(seedDegrees[1] + 90f) * (float)Math.PI / 180f,
            (90f - seedDegrees[2]) * (float)Math.PI / 180f };

        // The seed conversion inverts ConvertToDegreesAndNormalize for A1 to A3. Seed A1 = 30°, A2
        // = −90°, A3 = 90° gives −0.5236, 0 and 0 rad, and with zero A2 and A3 BuildForearmFrame
        // only turns homeWrist about A1. Only the first three seed values are read; the wrist
        // joints are always recomputed.
        float[] axisRadians = SolveJointsRadians(in targetM, robotData, in dims, statusbit0, statusbit1, statusbit2, out bool isOutsideRange, seedRadians);
        // isOutsideRange zeroes A2 to A6 during the conversion and also decides the reach flags
        // below.
        float[] absoluteAngles = ConvertToDegreesAndNormalize(axisRadians, robotData, isOutsideRange);

        JointTarget jointTarget = new()
        {
            AxisValues = absoluteAngles,
            Speed = target.Speed,
            ExternalAxisValues = target.ExternalAxisValues
        };

        SimulationData data = new();
        // A failed solve flags every entry, one per axis center. A solved one leaves IsOutOfReach
        // null, which InverseKinematicsNear reads as reachable. The joint values are stored in
        // both cases.
        if (isOutsideRange)
        {
            data.IsOutOfReach = new bool[robotData.AxisCenter.Length];
            for (int i = 0; i < robotData.AxisCenter.Length; i++)
            {
                data.IsOutOfReach[i] = true;
            }
        }
        data.JointData = jointTarget;
        data.CartesianData = target;
        data.OffsetMatrix = offsetM;
        // HasOffset is set on every solve. OffsetMatrix equals the target matrix unless a rotary
        // positioner turned it in BuildWristTarget.
        data.HasOffset = true;
        data.Motion = motion;
        data.ToolID = motionGroup.ToolID;
        return data;
    }

    /// <inheritdoc/>
    protected internal override bool TryGetLinkFrameFkAngles(JointTarget target, IRobotProperties robotData, Span<float> radians, out LinkFrameFkTraits traits)
    {
        // traits is assigned before the length check because an out parameter must be set on the
        // false path too.
        traits = new LinkFrameFkTraits
        {
            InitCell = CellFrameGate.Hulls,
            RailCell = CellFrameGate.Meshes,
            SingleCell = CellFrameGate.Meshes,
            DoubleCell = CellFrameGate.Hulls
        };

        // Both the span and the joint array need six entries; nothing is written when either is
        // short.
        if (radians.Length < 6 || target.AxisValues.Length < 6)
            return false;

        // This is the same conversion as in ForwardKinematics: A4 keeps its sign, the others are
        // negated, and A2 is shifted by +90° and A3 by −90° first. Example: A2 = −90° and A3 = 90°
        // both give 0 rad, the zero pose of the arm IK.
        radians[0] = target.AxisValues[0] * (float)Math.PI / 180f * -1f;
        radians[1] = (target.AxisValues[1] + 90f) * (float)Math.PI / 180f * -1f;
        radians[2] = (target.AxisValues[2] - 90f) * (float)Math.PI / 180f * -1f;
        radians[3] = target.AxisValues[3] * (float)Math.PI / 180f;
        radians[4] = target.AxisValues[4] * (float)Math.PI / 180f * -1f;
        radians[5] = target.AxisValues[5] * (float)Math.PI / 180f * -1f;

        return true;
    }

    /// <inheritdoc/>
    public override SimulationData ForwardKinematics(JointTarget target, Robot robot, IMotionGroup motionGroup, IMotion? motion, List<List<CoordinateSystem>>? visualizationXForms = null)
    {
        IRobotProperties? robotData = robot?.Properties;
        if (robotData == null)
        {
            // A missing robot or missing properties logs a message and returns null.
            Logging.WriteLine("Null reference found. Make sure that you are awaiting all async calls.");
            return null!;
        }

        Tool tool = robotData.ToolDictionary[motionGroup.ToolID];
        CoordinateSystem baseFrame = new(motionGroup.Base.BaseFrame.Matrix);
        CoordinateSystem originalBaseFrame = new(robotData.RootCS);
        var dims = new ArmDimensions(robotData);
        // Sideways distance of the flange at the zero pose: both wrist Y offsets added.
        float a03Diff = dims.A4YOffset + dims.A56YOffset;

        Euler tcp = new(tool.TCP);
        
        // These conversions must stay the inverse of ConvertToDegreesAndNormalize, so that a
        // solved joint set reproduces the forearm pose the IK found.
        float[] axisValuesInRadians = new float[] {
            target.AxisValues[0] * (float)Math.PI / 180f * -1f,
            (target.AxisValues[1] + 90f) * (float)Math.PI / 180f * -1f,
            (target.AxisValues[2] - 90f) * (float)Math.PI / 180f * -1f,
            target.AxisValues[3] * (float)Math.PI / 180f,
            target.AxisValues[4] * (float)Math.PI / 180f * -1f,
            target.AxisValues[5] * (float)Math.PI / 180f * -1f
        };
        // Each axis frame starts at its center with its direction as the normal. The joint loop
        // below turns the frames of later axes with every earlier joint.
        CoordinateSystem[] axisCS = new CoordinateSystem[6];
        for (int i = 0; i < 6; i++)
        {
            axisCS[i] = new CoordinateSystem(robotData.AxisCenter[i], robotData.AxisDirection[i]);
        }

        // The flange frame's X axis points along world −Z and its Y axis along +Y. That is why the
        // TCP's Z is added along world X and its X is subtracted from world Z when the frame is
        // placed.
        float rotTcpA = (float)Math.PI * tcp.A / 180f;
        float rotTcpB = (float)Math.PI * tcp.B / 180f;
        float rotTcpC = (float)Math.PI * tcp.C / 180f;

        // 6th axis start coordinates
        CoordinateSystem axis6CS = new(new Vector3(
            dims.A01Offset * -1f + dims.A03Length + tcp.Z + dims.A04Length,
            a03Diff + tcp.Y,
            dims.A01Length + dims.A02Length + dims.A03Offset * -1f - tcp.X),
            new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f), true);

        // The tool angles turn the frame about its own axes: A about Z, then B about the new Y,
        // then C about the new X. GetWristPreamble uses the same order for the TCP.
        Transform rot1 = Transform.Rotation(
            rotTcpA,
            axis6CS.ZAxis,
            axis6CS.Origin);
        axis6CS.Transform(rot1);

        Transform rot2 = Transform.Rotation(
            rotTcpB,
            axis6CS.YAxis,
            axis6CS.Origin);
        axis6CS.Transform(rot2);

        Transform rot3 = Transform.Rotation(
            rotTcpC,
            axis6CS.XAxis,
            axis6CS.Origin);
        axis6CS.Transform(rot3);

        // For a base-mounted tool, the rebuilt frame carries neither the TCP offset nor the TCP
        // rotation, so the result is the bare flange pose.
        if (tool.ToolType == FrameType.External)
        {
            // Reset axis6CS
            axis6CS = new CoordinateSystem(new Vector3(
                dims.A01Offset * -1f + dims.A03Length + dims.A04Length,
                a03Diff,
                dims.A01Length + dims.A02Length + dims.A03Offset * -1f),
                new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f), true);

            // A base-mounted tool measures from the world origin.
            baseFrame = CoordinateSystem.WorldXY;
        }

        // Wrist point at the zero pose; it follows the first three axes below for the status bits.
        Transform invertedBaseShift = Transform.CSToCS(baseFrame, CoordinateSystem.WorldXY);
        // Same formula as homeWrist in SolveJointsRadians. The loop turns it by A1 to A3 only, and
        // GetStatusfromAxis reads it together with axisCSmank1.
        Vector3 wristPt = new(
            dims.A01Offset * -1f + dims.A03Length,
            dims.A4YOffset,
            dims.A01Length + dims.A02Length + dims.A03Offset * -1f);

        // This must run before ApplyExternalAxesFk and the joint loop, which write into the lists
        // by fixed index.
        InitializeVisualizationXForms(visualizationXForms, target, robotData);

        bool hasPositioner = false;
        CoordinateSystem positionerWorldFrame = CoordinateSystem.WorldXY;
        // The call may set hasPositioner and may replace invertedBaseShift with the world-to-world
        // transform; both are read after the joint loop.
        ApplyExternalAxesFk(robotData, target, baseFrame, originalBaseFrame, positionerWorldFrame, ref invertedBaseShift, ref hasPositioner, visualizationXForms);

        // Turned by A1 alone in the loop, it is the shoulder frame that GetStatusfromAxis tests
        // the wrist against.
        CoordinateSystem axisCSmank1 = CoordinateSystem.WorldXY;

        // Rotate joints 1 to 6
        for (int a = 0; a < 6; a++)
        {
            // axisCS[a] has already been turned by every earlier joint, so each rotation uses the
            // axis where its parents left it. Only frames with b > a take this rotation, so joint
            // a's own frame stays put.
            Transform rot = Transform.Rotation(
                axisValuesInRadians[a],
                axisCS[a].Normal,
                axisCS[a].Origin);

            for (int b = a + 1; b <= 5; b++)
            {
                axisCS[b].Transform(rot);
            }

            // Frame 0 of the robot's list moves with no joint; frames a+1 to 6 move with joint a.
            if (visualizationXForms != null)
            {
                for(int i = a + 1; i < 7; i++) // the robot's own list holds seven frames
                {
                    visualizationXForms[0][i].Transform(rot);
                }
            }

            axis6CS.Transform(rot);

            if (a == 0)
            {
                axisCSmank1.Transform(rot);
            }
            // The wrist point follows the first three axes only.
            if (a <= 2)
            {
                wristPt = wristPt.Transform(rot);
            }
        }


        // Copying keeps axis6CS intact. The copy goes from the robot root into world with trTool,
        // then out of the motion-group base with invertedBaseShift.
        CoordinateSystem tcpFrame = new(axis6CS);
        Transform trTool = Transform.CSToCS(CoordinateSystem.WorldXY, originalBaseFrame);
        tcpFrame.Transform(trTool);

        tcpFrame.Transform(invertedBaseShift);

        // Move the visualization frames into the same world frame as the flange.
        if (visualizationXForms != null)
        {
            for (int i = 0; i < visualizationXForms.Count; i++)
            {
                for (int j = 0; j < visualizationXForms[i].Count; j++)
                {
                    // Only the robot's list takes trTool. Every list takes invertedBaseShift,
                    // which is world-to-world once a rotary positioner has been applied.
                    if (i == 0)
                    {
                        visualizationXForms[i][j].Transform(trTool);
                    }

                    visualizationXForms[i][j].Transform(invertedBaseShift);
                }
            }
        }

        // wristPt and axisCSmank1 were turned by the joints but never by trTool or
        // invertedBaseShift, so both are still in the robot's own frame, which GetStatusfromAxis
        // needs.
        string cs = GetStatusfromAxis(robot, target.AxisValues, wristPt, axisCSmank1);
        Matrix4x4 axis4CSSimulation = Matrix4x4.Identity;
        // With a positioner, the parent is the flange frame re-expressed through
        // positionerWorldFrame; otherwise it is the flange frame itself.
        if (hasPositioner)
        {
            Transform positionerToWorldMatrix = Transform.CSToCS(positionerWorldFrame, CoordinateSystem.WorldXY);
            CoordinateSystem positionerCSSimulation = new(tcpFrame);
            positionerCSSimulation.Transform(positionerToWorldMatrix);
            axis4CSSimulation = positionerCSSimulation.GetMatrix4x4;
        }
        else
        {
            axis4CSSimulation = (Matrix4x4)tcpFrame;
        }

        // Redundancy carries the degree value of the axis at RedundancyIndex.
        return new SimulationData
        {
            JointData = target,
            CartesianData = new CartesianTarget
            {
                Posture = cs,
                Position = new CartesianPosition()
                {
                    Matrix = (Matrix4x4)tcpFrame,
                    Reference = CartesianReference.Absolute,
                    Parent = axis4CSSimulation,
                },
                Redundancy = target.AxisValues[robotData.RedundancyIndex]
            },
            Motion = motion,
            ToolID = motionGroup.ToolID
        };
    }

    /// <summary>
    /// The frames for one (base, TCP): the base frame the target is measured in, the frame of the base's
    /// axes at its origin, the TCP frame and its inverse. They are built once per pair and reused.
    /// </summary>
    private (Matrix4x4 Base, Matrix4x4 Tool, Matrix4x4 TcpFrame, Matrix4x4 InvTcpFrame) GetWristPreamble(Matrix4x4 baseFrameMatrix, Matrix4x4 tcpMatrix)
    {
        // The thread-static slot is shared by every solver on the thread, so the stored solver
        // must match as well as both matrices. Matrix equality is exact, so a pair that differs in
        // any float misses here and goes to the dictionary.
        ref var last = ref _wristPreambleLastHit;
        if (last.solver == this && last.baseFrameMatrix == baseFrameMatrix && last.tcpMatrix == tcpMatrix) return last.frames;

        var jointsPreambleKey = (baseFrameMatrix, tcpMatrix);
        // Two threads missing the same pair at once both build the frames, and the indexer store
        // lets the later one overwrite an equal value.
        if (!_wristPreambleCache.TryGetValue(jointsPreambleKey, out var frames))
        {
            // Euler angles in degrees become radians. They are applied A about Z, then B about the
            // rotated Y, then C about the rotated X, each about the frame's own origin.
            var robotBaseFrameEuler = new Euler(baseFrameMatrix);
            float rotationBaseFrameX = (float)Math.PI * robotBaseFrameEuler.A / 180f;
            float rotationBaseFrameY = (float)Math.PI * robotBaseFrameEuler.B / 180f;
            float rotationBaseFrameZ = (float)Math.PI * robotBaseFrameEuler.C / 180f;

            var tcpEuler = new Euler(tcpMatrix);

            // Build base frame from world (at world origin), then rotate to match the motion group base.
            Matrix4x4 baseFrame = MatrixFrame.TranslationFrame(new Vector3(robotBaseFrameEuler.X, robotBaseFrameEuler.Y, robotBaseFrameEuler.Z));

            Matrix4x4 rot = (Matrix4x4)Transform.Rotation(rotationBaseFrameX, MatrixFrame.ZAxis(in baseFrame), MatrixFrame.Origin(in baseFrame));
            MatrixFrame.Apply(ref baseFrame, in rot);

            rot = (Matrix4x4)Transform.Rotation(rotationBaseFrameY, MatrixFrame.YAxis(in baseFrame), MatrixFrame.Origin(in baseFrame));
            MatrixFrame.Apply(ref baseFrame, in rot);

            rot = (Matrix4x4)Transform.Rotation(rotationBaseFrameZ, MatrixFrame.XAxis(in baseFrame), MatrixFrame.Origin(in baseFrame));
            MatrixFrame.Apply(ref baseFrame, in rot);

            // This frame has the same origin and X and Y axes as baseFrame, rebuilt through
            // FromOriginXY. BuildWristTarget uses it for the positioner basis changes.
            Matrix4x4 tcpFrameA = MatrixFrame.FromOriginXY(MatrixFrame.Origin(in baseFrame), MatrixFrame.XAxis(in baseFrame), MatrixFrame.YAxis(in baseFrame), true);

            float rotationTcpA = (float)Math.PI * tcpEuler.A / 180f;
            float rotationTcpB = (float)Math.PI * tcpEuler.B / 180f;
            float rotationTcpC = (float)Math.PI * tcpEuler.C / 180f;

            Matrix4x4 tcpFrame = MatrixFrame.TranslationFrame(new Vector3(tcpEuler.X, tcpEuler.Y, tcpEuler.Z));

            rot = (Matrix4x4)Transform.Rotation(rotationTcpA, MatrixFrame.ZAxis(in tcpFrame), MatrixFrame.Origin(in tcpFrame));
            MatrixFrame.Apply(ref tcpFrame, in rot);

            rot = (Matrix4x4)Transform.Rotation(rotationTcpB, MatrixFrame.YAxis(in tcpFrame), MatrixFrame.Origin(in tcpFrame));
            MatrixFrame.Apply(ref tcpFrame, in rot);

            rot = (Matrix4x4)Transform.Rotation(rotationTcpC, MatrixFrame.XAxis(in tcpFrame), MatrixFrame.Origin(in tcpFrame));
            MatrixFrame.Apply(ref tcpFrame, in rot);

            // The inverse is stored with the frame so BuildWristTarget can hand both to
            // CsToCsWithInverse.
            Matrix4x4.Invert(tcpFrame, out Matrix4x4 invTcpFrame);

            frames = (baseFrame, tcpFrameA, tcpFrame, invTcpFrame);
            _wristPreambleCache[jointsPreambleKey] = frames;
        }

        // Every return path leaves the last-hit slot holding this pair, so the next call with the
        // same base and TCP on this thread skips the dictionary.
        last = (this, baseFrameMatrix, tcpMatrix, frames);
        return frames;
    }

    private Matrix4x4 BuildWristTarget(
        CartesianTarget target,
        IRobotProperties robotData,
        Tool tool,
        IMotionGroup motionGroup,
        float a04Length,
        out Matrix4x4 offsetM)
    {
        // offsetM stays the untouched target matrix unless a rotary positioner below applies its
        // basis changes and rotations to it.
        offsetM = target.Position.Matrix;

        (Matrix4x4 baseFrame, Matrix4x4 tcpFrameA, Matrix4x4 tcpFrame, Matrix4x4 invTcpFrame) = GetWristPreamble(motionGroup.Base.BaseFrame.GetMatrix(), tool.TCP.GetMatrix());

        // Apply tool length offset.
        Matrix4x4 targetFrame = MatrixFrame.TranslationFrame(new Vector3(0f, 0f, a04Length * -1f));

        // toolInvOffset starts as the target, measured in the motion-group base.
        Matrix4x4 toolInvOffset = target.Position.Matrix;
        Matrix4x4 tcpFrameB;
        // For a base-mounted tool, the target is carried from world into the base and then taken
        // relative to the TCP frame. tcpFrame and baseFrame then become identity, so the steps
        // below neither subtract a TCP origin nor apply the base a second time.
        if (tool.ToolType == FrameType.External)
        {
            Matrix4x4 worldFrame = Matrix4x4.Identity;
            Matrix4x4 toolInvOffsetBB = MatrixFrame.CsToCs(in worldFrame, in baseFrame);
            MatrixFrame.Apply(ref toolInvOffset, in toolInvOffsetBB);
            tcpFrameB = MatrixFrame.CsToCs(in toolInvOffset, in tcpFrame);
            // M44 is forced to 1 so the result stays a homogeneous transform after the
            // frame-to-frame change.
            tcpFrameB.M44 = 1;
            toolInvOffset = tcpFrameB;
            tcpFrame = Matrix4x4.Identity;
            baseFrame = Matrix4x4.Identity;
        }

        // This frame has the TCP origin but the target's X and Y axes. Mapping from tcpFrame into
        // it turns the withdrawn frame about the TCP origin by the orientation difference; the
        // following translation then moves it by the target origin minus the TCP origin.
        Matrix4x4 holderTargetFrame = MatrixFrame.FromOriginXY(MatrixFrame.Origin(in tcpFrame), MatrixFrame.XAxis(in toolInvOffset), MatrixFrame.YAxis(in toolInvOffset), true);

        Matrix4x4 withdrawInTcp = MatrixFrame.CsToCsWithInverse(in tcpFrame, in invTcpFrame, in holderTargetFrame);
        MatrixFrame.Apply(ref targetFrame, in withdrawInTcp);

        withdrawInTcp = Matrix4x4.CreateTranslation(MatrixFrame.Origin(in toolInvOffset) - MatrixFrame.Origin(in tcpFrame));
        MatrixFrame.Apply(ref targetFrame, in withdrawInTcp);

        // Apply external-axis transforms.
        toolInvOffset = targetFrame;
        Matrix4x4 positionerBase = baseFrame;
        Matrix4x4 basetoolInvOffset = Matrix4x4.Identity;

        bool isPositionerPresent = false;
        // extAxisAcc indexes ExternalAxisValues. For a rail followed by a two-axis positioner, the
        // rail reads index 0 and the positioner reads 1 and 2.
        int extAxisAcc = 0;

        if (robotData.ExternalAxes != null && robotData.ExternalAxes.Length > 0)
        {
            for (int i = 0; i < robotData.ExternalAxes.Length; i++)
            {
                ExternalAxis ext = robotData.ExternalAxes[i];

                if (ext.AxisType == ExternalAxisType.LinearRail)
                {
                    // The rail moves along the normalized Z axis of its first orientation. The
                    // shift is −val here and +val in ApplyExternalAxesFk. It goes into both
                    // baseFrame and basetoolInvOffset, so whichever of the two is chosen at the
                    // end includes the rail.
                    Vector3 sliderDir = Vector3.Normalize(MatrixFrame.ZAxis(in ext.Orientation[0]));
                    float val = GetExternalAxisValue(target.ExternalAxisValues, extAxisAcc);
                    Matrix4x4 translation = Matrix4x4.CreateTranslation(sliderDir.X * -val, sliderDir.Y * -val, sliderDir.Z * -val);
                    Matrix4x4 changeBasis = Matrix4x4.Identity;
                    Matrix4x4 extAxisMatrix = MatrixFrame.ChangeBasis(in changeBasis, in ext.Position.Matrix);
                    MatrixFrame.Apply(ref baseFrame, in translation);
                    MatrixFrame.Apply(ref baseFrame, in extAxisMatrix);
                    MatrixFrame.Apply(ref basetoolInvOffset, in translation);
                    MatrixFrame.Apply(ref basetoolInvOffset, in extAxisMatrix);

                }
                else if (ext.AxisType == ExternalAxisType.RotarySingle)
                {
                    // The table axis is first carried through the change from tcpFrameA. The
                    // target is then turned about that axis's Z by the axis value before it is
                    // mounted on the positioner.
                    float valRad = GetExternalAxisValue(target.ExternalAxisValues, extAxisAcc) / 180f * (float)Math.PI;
                    Matrix4x4 tableOrientation = ext.Orientation[0];
                    Matrix4x4 changeBasis = Matrix4x4.Identity;
                    Matrix4x4 basisChange = MatrixFrame.CsToCs(in tcpFrameA, in changeBasis);
                    MatrixFrame.Apply(ref tableOrientation, in basisChange);
                    Matrix4x4 rotTable = (Matrix4x4)Transform.Rotation(valRad, MatrixFrame.ZAxis(in tableOrientation), MatrixFrame.Origin(in tableOrientation));
                    MatrixFrame.Apply(ref toolInvOffset, in rotTable);
                    MountOnPositioner(ref toolInvOffset, in positionerBase, ref isPositionerPresent, in ext.Position.Matrix);
                    changeBasis = Matrix4x4.Identity;
                    Matrix4x4 baseInverse = MatrixFrame.ChangeBasis(in tcpFrameA, in changeBasis);
                    // offsetM receives the same basis changes and the same table rotation, so the
                    // reported offset follows the table.
                    MatrixFrame.Apply(ref offsetM, in baseInverse);
                    MatrixFrame.Apply(ref offsetM, in basisChange);
                    MatrixFrame.Apply(ref offsetM, in rotTable);
                }
                else if (ext.AxisType == ExternalAxisType.RotaryDouble)
                {
                    float val1Rad = GetExternalAxisValue(target.ExternalAxisValues, extAxisAcc) / 180f * (float)Math.PI;
                    float val2Rad = GetExternalAxisValue(target.ExternalAxisValues, extAxisAcc + 1) / 180f * (float)Math.PI;
                    Matrix4x4 axis1 = ext.Orientation[0];
                    Matrix4x4 changeBasis = Matrix4x4.Identity;
                    Matrix4x4 basisChange = MatrixFrame.CsToCs(in tcpFrameA, in changeBasis);
                    MatrixFrame.Apply(ref axis1, in basisChange);
                    Matrix4x4 axis2 = ext.Orientation[1];
                    MatrixFrame.Apply(ref axis2, in basisChange);
                    Matrix4x4 rot1 = (Matrix4x4)Transform.Rotation(val1Rad, MatrixFrame.ZAxis(in axis1), MatrixFrame.Origin(in axis1));
                    // The second axis is turned with the first before rot2 is built, so it rides
                    // on the first. Both the target and offsetM take rot1 and then rot2, in that
                    // order.
                    MatrixFrame.Apply(ref axis2, in rot1);
                    MatrixFrame.Apply(ref toolInvOffset, in rot1);
                    Matrix4x4 rot2 = (Matrix4x4)Transform.Rotation(val2Rad, MatrixFrame.ZAxis(in axis2), MatrixFrame.Origin(in axis2));
                    MatrixFrame.Apply(ref toolInvOffset, in rot2);
                    MountOnPositioner(ref toolInvOffset, in positionerBase, ref isPositionerPresent, in ext.Position.Matrix);
                    changeBasis = Matrix4x4.Identity;
                    Matrix4x4 baseInverse = MatrixFrame.ChangeBasis(in tcpFrameA, in changeBasis);
                    MatrixFrame.Apply(ref offsetM, in baseInverse);
                    MatrixFrame.Apply(ref offsetM, in basisChange);
                    MatrixFrame.Apply(ref offsetM, in rot1);
                    MatrixFrame.Apply(ref offsetM, in rot2);
                }

                // The index advances by the number of values this axis used, so the next axis
                // reads its own values.
                extAxisAcc += GetDofCount(ext.AxisType);
            }
        }

        // With a positioner present, the final change of basis uses basetoolInvOffset, which holds
        // only the rail moves; otherwise it uses the full base frame, rails included.
        Matrix4x4 targetMatrix = isPositionerPresent ? basetoolInvOffset : baseFrame;
        Matrix4x4 mankenBasis = Matrix4x4.Identity;
        Matrix4x4 tcpFrameTargetWorld = MatrixFrame.ChangeBasis(in targetMatrix, in mankenBasis);
        MatrixFrame.Apply(ref toolInvOffset, in tcpFrameTargetWorld);

        Matrix4x4 targetM = robotData.RootCS;
        // An identity RootCS needs no change; otherwise the wrist frame is taken into the robot
        // root.
        if (!targetM.IsIdentity)
        {
            Matrix4x4 basechanging2 = robotData.RootCS;
            Matrix4x4 basechanging = Matrix4x4.Identity;
            Matrix4x4 robotRootChange = MatrixFrame.CsToCs(in basechanging2, in basechanging);
            MatrixFrame.Apply(ref toolInvOffset, in robotRootChange);
        }

        return toolInvOffset;
    }

    /// <summary>
    /// Posture "101" gives statusbit2 = 1, statusbit1 = 0 and statusbit0 = 1. Posture "010" yields
    /// the same bits as the fallback.
    /// </summary>
    private static (int statusbit0, int statusbit1, int statusbit2) DecodeStatusBits(string posture)
    {
        int statusbit0 = 0;
        int statusbit1 = 1;
        int statusbit2 = 0;
        // Posture is read as three characters, first character first ("orientation branch2
        // branch1"). A null posture or any other length falls back to bits 0, 1, 0. Non-digit
        // characters give values the branches do not match.
        if (posture?.Length == 3){
            statusbit0 = posture[2] - '0';
            statusbit1 = posture[1] - '0';
            statusbit2 = posture[0] - '0';
        }
        return (statusbit0, statusbit1, statusbit2);
    }

    /// <summary>
    /// Returns six angles in radians, in the negated convention that ConvertToDegreesAndNormalize
    /// undoes. A1 to A3 come from SolveA1A3 for a given wrist point, but the side offset leaves the
    /// right wrist point unknown. Without a seed, the code centers the wrist by fixed-point steps
    /// and scans the circle of candidate points if that misses; with a seed, it bisects near the
    /// seed's phase. A4 to A6 then follow from the forearm frame robottip measured against the
    /// target axes.
    /// </summary>
    private static float[] SolveJointsRadians(in Matrix4x4 targetM, IRobotProperties robotData, in ArmDimensions dims,
        int statusbit0, int statusbit1, int statusbit2, out bool isOutsideRange, float[]? seedRadians = null)
    {
        Matrix4x4 robottip;
        Vector3 circleCenter;
        Vector3 uAxis;
        float circleRadius;
        Vector3 vAxis;
        float a01Length = dims.A01Length;
        float a01Offset = dims.A01Offset;
        float a02Length = dims.A02Length;
        float a03Length = dims.A03Length;
        float a03Offset = dims.A03Offset;
        float a04Length = dims.A04Length;
        float a4YOffset = dims.A4YOffset;
        float a56YOffset = dims.A56YOffset;
        // outsiderange, the three arm angles and robottip are shared by the local functions below
        // and overwritten by every solve. Code that evaluates trial phases must evaluate the
        // chosen phase last.
        bool outsiderange = false;

        float a01Rotation = 0;
        float a02Rotation = 0;
        float a03Rotation = 0;

        // HomeWrist: wrist sub-origin at zero configuration (a02=a03=0).
        Vector3 homeWrist = new(a03Length - a01Offset, a4YOffset, a01Length + a02Length - a03Offset);

        // Wrist target frame; the flange target lies one hand length along its Z axis.
        Vector3 wristPt = MatrixFrame.Origin(in targetM);
        Vector3 tgtXAxis = MatrixFrame.XAxis(in targetM);
        Vector3 tgtYAxis = MatrixFrame.YAxis(in targetM);
        Vector3 tgtZAxis = MatrixFrame.ZAxis(in targetM);
        // pFlange undoes the pullback made in BuildWristTarget, so it is the flange point the arm
        // must reach.
        Vector3 pFlange = wristPt + tgtZAxis * a04Length;

        // Computes joint angles 1 to 3 given the wrist pivot point.
        void SolveA1A3(Vector3 wristPt, float yOff)
        {
            // r is the wrist's distance from the A1 axis. The side offset yOff turns A1 by
            // asin(yOff / r) and leaves sqrt(r² − yOff²) as the distance in the arm's plane.
            // Example: r = 500 and yOff = 100 give a correction of 11.54° and a planar distance of
            // 489.9. The clamp and the zero floor keep a wrist inside the offset from giving NaN
            // here.
            float wristRadialDistance = MathF.Sqrt(wristPt.X * wristPt.X + wristPt.Y * wristPt.Y);
            float gammaArcsin = MathF.Asin(MathF.Min(MathF.Max(yOff / wristRadialDistance, -1f), 1f));
            float baseXYDist = MathF.Sqrt(MathF.Max(wristRadialDistance * wristRadialDistance - yOff * yOff, 0f));

            // statusbit0 = 1 adds π to A1 so the arm reaches backwards, which flips the sign of
            // the shoulder offset in the planar distance. statusbit1 picks which of the two
            // triangle solutions the elbow takes. Bit values other than 0 and 1 match no case and
            // leave the angles from the previous call.
            if (statusbit1 == 1 & statusbit0 == 0)
            {
                a01Rotation = MathF.Atan2(wristPt.Y, wristPt.X) - gammaArcsin;
                float planarOffset = baseXYDist; // angle based on frame's center
                float diagonalLength = MathF.Sqrt((wristPt.Z - a01Length) * (wristPt.Z - a01Length) + (planarOffset + a01Offset) * (planarOffset + a01Offset));
                float pitchElevation = MathF.Atan2(wristPt.Z - a01Length, planarOffset + a01Offset);
                float forearmTriHyp = MathF.Sqrt(a03Offset * a03Offset + a03Length * a03Length);
                // triangleArea evaluates to sqrt((s−a)(s−b)(s−c)/s), the inradius r of the
                // triangle with sides forearmTriHyp, a02Length and diagonalLength. So
                // 2·atan(r/(s−x)) is the interior angle opposite side x. Example: all three sides
                // 600 give s = 900, r = 173.2 and 2·atan(173.2/300) = 60°, and with a03Offset = 0
                // this branch yields −30° for A3.
                float semiPerimeter = (forearmTriHyp + a02Length + diagonalLength) / 2f;
                float triangleArea = MathF.Sqrt((semiPerimeter - forearmTriHyp) * (semiPerimeter - a02Length) * (semiPerimeter - diagonalLength) / semiPerimeter);
                a02Rotation = 2f * MathF.Atan(triangleArea / (semiPerimeter - forearmTriHyp)) + pitchElevation - 1.5707964f;
                a03Rotation = 2f * MathF.Atan(triangleArea / (semiPerimeter - diagonalLength)) + MathF.Atan(a03Offset / a03Length) - 1.5707964f;
            }
            else if (statusbit1 == 0 & statusbit0 == 0)
            {
                a01Rotation = MathF.Atan2(wristPt.Y, wristPt.X) - gammaArcsin;
                float planarOffset = baseXYDist; // angle based on frame's center
                float diagonalLength = MathF.Sqrt((wristPt.Z - a01Length) * (wristPt.Z - a01Length) + (planarOffset + a01Offset) * (planarOffset + a01Offset));
                float pitchElevation = MathF.Atan2(wristPt.Z - a01Length, planarOffset + a01Offset);
                float forearmTriHyp = MathF.Sqrt(a03Offset * a03Offset + a03Length * a03Length);
                float semiPerimeter = (forearmTriHyp + a02Length + diagonalLength) / 2f;
                float triangleArea = MathF.Sqrt((semiPerimeter - forearmTriHyp) * (semiPerimeter - a02Length) * (semiPerimeter - diagonalLength) / semiPerimeter);
                // Uses the same two triangle angles with opposite signs, measured from 3π/2, for
                // the other elbow solution.
                a02Rotation = 4.712389f - 2f * MathF.Atan(triangleArea / (semiPerimeter - forearmTriHyp)) + pitchElevation;
                a03Rotation = 4.712389f - 2f * MathF.Atan(triangleArea / (semiPerimeter - diagonalLength)) + MathF.Atan(a03Offset / a03Length);
            }
            else if (statusbit1 == 0 & statusbit0 == 1)
            {
                a01Rotation = MathF.Atan2(wristPt.Y, wristPt.X) + 3.1415927f + gammaArcsin;
                float planarOffset = baseXYDist; // angle based on frame's center
                float diagonalLength = MathF.Sqrt((wristPt.Z - a01Length) * (wristPt.Z - a01Length) + (planarOffset - a01Offset) * (planarOffset - a01Offset));
                float pitchElevation = MathF.Atan2(wristPt.Z - a01Length, planarOffset - a01Offset);
                float forearmTriHyp = MathF.Sqrt(a03Offset * a03Offset + a03Length * a03Length);
                float semiPerimeter = (forearmTriHyp + a02Length + diagonalLength) / 2f;
                float triangleArea = MathF.Sqrt((semiPerimeter - forearmTriHyp) * (semiPerimeter - a02Length) * (semiPerimeter - diagonalLength) / semiPerimeter);
                a02Rotation = 1.5707964f - (2f * MathF.Atan(triangleArea / (semiPerimeter - forearmTriHyp)) + pitchElevation);
                a03Rotation = 4.712389f - 2f * MathF.Atan(triangleArea / (semiPerimeter - diagonalLength)) - MathF.Atan(-1f * a03Offset / a03Length);
            }
            else if (statusbit1 == 1 & statusbit0 == 1)
            {
                a01Rotation = MathF.Atan2(wristPt.Y, wristPt.X) + 3.1415927f + gammaArcsin;
                float planarOffset = baseXYDist; // angle based on frame's center
                float diagonalLength = MathF.Sqrt((wristPt.Z - a01Length) * (wristPt.Z - a01Length) + (planarOffset - a01Offset) * (planarOffset - a01Offset));
                float pitchElevation = MathF.Atan2(wristPt.Z - a01Length, planarOffset - a01Offset);
                float forearmTriHyp = MathF.Sqrt(a03Offset * a03Offset + a03Length * a03Length);
                float semiPerimeter = (forearmTriHyp + a02Length + diagonalLength) / 2f;
                float triangleArea = MathF.Sqrt((semiPerimeter - forearmTriHyp) * (semiPerimeter - a02Length) * (semiPerimeter - diagonalLength) / semiPerimeter);
                a02Rotation = 1.5707964f + 2f * MathF.Atan(triangleArea / (semiPerimeter - forearmTriHyp)) - pitchElevation;
                a03Rotation = -1.5707964f + 2f * MathF.Atan(triangleArea / (semiPerimeter - diagonalLength)) - MathF.Atan(-1f * a03Offset / a03Length);
            }

            // NaN arises when no triangle exists, for example when the diagonal is longer than the
            // two links combined. The arm then falls back to −π/2 and π/2, which
            // ConvertToDegreesAndNormalize maps to A2 = 0° and A3 = 0°. A1 keeps its direction,
            // with π added again when statusbit0 = 1.
            if (float.IsNaN(a02Rotation) || float.IsNaN(a03Rotation))
            {
                if (statusbit0 == 1) { a01Rotation = a01Rotation + 3.1415927f; }
                outsiderange = true;
                a02Rotation = -1.5707964f;
                a03Rotation = 1.5707964f;
            }
        }

        // Offset from the wrist to the flange target for the current forearm frame.
        Vector3 CurrentOffsetWorld()
        {
            return WristOffset(in robottip, tgtZAxis, a04Length, a56YOffset, statusbit2, pFlange);
        }

        // Miss of the hand's direction against the target when the wrist is nearly aligned; zero otherwise.
        float HandMiss()
        {
            // planeX and planeY are the flange normal's components in the forearm's XY plane, and
            // their length is the wrist's sinBeta. The test is written as !(x < limit) so a NaN
            // length counts as not aligned and adds no miss.
            float planeX = Vector3.Dot(MatrixFrame.XAxis(in robottip), tgtZAxis);
            float planeY = Vector3.Dot(MatrixFrame.YAxis(in robottip), tgtZAxis);
            var planeHyp = MathF.Sqrt(planeX * planeX + planeY * planeY);
            if (!(planeHyp < AlignedWristSinBeta)) return 0f;
            if (!TryWristDirectionFromPosition(in robottip, tgtZAxis, a04Length, a56YOffset, statusbit2, pFlange,
                    out float cosGamma, out float sinGamma)) return 0f;
            // This is the distance between the measured in-plane components and the
            // position-derived direction scaled to the same length. It is at most 0.02, since both
            // vectors are shorter than 0.01.
            return MathF.Sqrt((cosGamma * planeHyp - planeX) * (cosGamma * planeHyp - planeX)
                            + (sinGamma * planeHyp - planeY) * (sinGamma * planeHyp - planeY));
        }

        // Flange-target distance plus the hand's weighted miss.
        float CurrentResidual()
        {
            // Example: a 0.5 mm flange miss with a hand miss of 0.0001 gives 0.5 + 10000 × 0.0001
            // = 1.5. A nearly aligned wrist turned the wrong way therefore fails the 0.1 mm
            // tolerance used below.
            return (pFlange - CurrentOffsetWorld() - MatrixFrame.Origin(in robottip)).Length()
                 + HandMissLeverMm * HandMiss();
        }

        // Point on the wrist circle at the given phase.
        Vector3 PointAt(float phase) => circleCenter + uAxis * (circleRadius * MathF.Cos(phase))
                                                     + vAxis * (circleRadius * MathF.Sin(phase));

        // Residual of the arm solved for the circle point at a phase, with the arm angles written back.
        // Returns float.MaxValue when the point is out of reach or the residual is not finite.
        float ResidualAt(float phase)
        {
            // outsiderange is cleared before and after the solve, so the flag never leaks out of a
            // trial. robottip and A1 to A3 are left at this phase's solution, which callers use by
            // evaluating their chosen phase last.
            Vector3 point = PointAt(phase);
            outsiderange = false;
            SolveA1A3(point, a4YOffset);
            if (outsiderange)
            {
                outsiderange = false;
                return float.MaxValue;
            }
            robottip = BuildForearmFrame(homeWrist, robotData, a01Rotation, a02Rotation, a03Rotation);
            float residual = CurrentResidual();
            return float.IsFinite(residual) ? residual : float.MaxValue;
        }

        // Component of the circle offset along the forearm's Z axis at a phase; NaN when unreachable.
        float PerpendicularityAt(float phase)
        {
            // ResidualAt is called here only so that robottip matches this phase. The dot product
            // is zero where the forearm's Z axis is perpendicular to the wrist's radius on the
            // circle, and the bisections below look for its sign changes.
            if (ResidualAt(phase) == float.MaxValue) return float.NaN;
            return Vector3.Dot(MatrixFrame.ZAxis(in robottip), PointAt(phase) - circleCenter);
        }

        // Golden-section search for the phase of minimum residual inside [rLo, rHi].
        float GoldenRefine(float rLo, float rHi)
        {
            // 0.618034 is the inverse golden ratio, so each step reuses one interior point and
            // shrinks the bracket by that factor. Forty steps take a ±15° bracket of 0.5236 rad
            // down to about 2.3e-9 rad. Only a phase is returned, and robottip holds whichever
            // point was evaluated last, so callers evaluate the phase again.
            float p1 = rHi - 0.618034f * (rHi - rLo), p2 = rLo + 0.618034f * (rHi - rLo);
            float r1 = ResidualAt(p1), r2 = ResidualAt(p2);
            for (int it = 0; it < 40; it++)
            {
                if (r1 <= r2) { rHi = p2; p2 = p1; r2 = r1; p1 = rHi - 0.618034f * (rHi - rLo); r1 = ResidualAt(p1); }
                else { rLo = p1; p1 = p2; r1 = r2; p2 = rLo + 0.618034f * (rHi - rLo); r2 = ResidualAt(p2); }
            }
            return r1 <= r2 ? p1 : p2;
        }

        // The first guess ignores the side offset and treats the wrist point as lying in the A1
        // plane.
        SolveA1A3(wristPt, 0f);
        robottip = BuildForearmFrame(homeWrist, robotData, a01Rotation, a02Rotation, a03Rotation);

        // Without a seed, re-center the wrist on the flange target until the offset settles.
        if (!outsiderange && seedRadians == null)
        {
            // Each pass moves the wrist point to pFlange minus the offset the current forearm
            // predicts, then solves the arm again; centerResid is the distance moved. Once
            // centeringDiverged is set it stays set for the rest of the loop. The 0.01 stop reuses
            // AlignedWristSinBeta as a distance in mm.
            bool centeringDiverged = false;
            float previousCenterError = float.MaxValue;
            for (int iter = 0; iter < 50; iter++)
            {
                Vector3 offsetWorld = CurrentOffsetWorld();
                Vector3 centeredOrigin = pFlange - offsetWorld;
                float centerResid = (centeredOrigin - wristPt).Length();
                if (!float.IsFinite(centerResid)) { outsiderange = true; break; }

                // Once a step grows the miss, average successive iterates so an orbit settles at its midpoint.
                if (!centeringDiverged && centerResid > previousCenterError)
                    centeringDiverged = true;
                previousCenterError = centerResid;
                wristPt = centeringDiverged ? (wristPt + centeredOrigin) * 0.5f : centeredOrigin;

                if (centerResid < AlignedWristSinBeta) { break; }

                SolveA1A3(wristPt, a4YOffset);
                if (outsiderange) { break; }

                robottip = BuildForearmFrame(homeWrist, robotData, a01Rotation, a02Rotation, a03Rotation);
            }
        }

        bool needsSearch = outsiderange;
        if (!outsiderange && seedRadians == null)
        {
            // Written as !(x <= 0.1) so a NaN residual also starts the search; an out-of-range
            // centering always does.
            needsSearch = !(CurrentResidual() <= 0.1f);
        }

        // Circle of possible wrist positions around the flange normal.
        Vector3 normal = Vector3.Normalize(tgtZAxis);
        // The helper only needs to be far from the normal so the cross product cannot collapse. It
        // is Z unless the normal is within about 25.8° of Z, and X in that case.
        Vector3 helper = MathF.Abs(normal.Z) < 0.9f ? new Vector3(0f, 0f, 1f) : new Vector3(1f, 0f, 0f);
        uAxis = Vector3.Normalize(Vector3.Cross(normal, helper));
        vAxis = Vector3.Cross(normal, uAxis);
        // The circle's center lies one hand length back from pFlange along the normal. Every point
        // on it is |A56YOffset| from the center, so a zero offset shrinks the circle to a single
        // point.
        circleCenter = pFlange - normal * a04Length;
        circleRadius = MathF.Abs(a56YOffset);

        if (seedRadians != null)
        {
            // Start from the seed's wrist phase and bisect the nearest sign change of the perpendicularity.
            Matrix4x4 seedFrame = BuildForearmFrame(homeWrist, robotData, seedRadians[0], seedRadians[1], seedRadians[2]);
            Vector3 seedOffset = MatrixFrame.Origin(in seedFrame) - circleCenter;
            // Phase of the seed pose's wrist projected onto the circle's plane, measured from
            // uAxis toward vAxis.
            float seedPhase = MathF.Atan2(Vector3.Dot(seedOffset, vAxis), Vector3.Dot(seedOffset, uAxis));
            float seedResidual = float.MaxValue;
            float seedPerp = PerpendicularityAt(seedPhase);
            if (float.IsFinite(seedPerp))
            {
                float nearPhase = seedPhase;
                float nearPerp = seedPerp;
                float farPhase = float.NaN;
                float farPerp = float.NaN;
                // Probes try +span and then −span, with spans of 0.5°, 1°, 2°, 4°, 8° and 16°,
                // until one side has the opposite sign to the seed. An unreachable probe is
                // skipped rather than counted as a sign change.
                for (float span = 0.008726646f; span <= 0.27942723f && float.IsNaN(farPhase); span *= 2f)
                {
                    for (int side = 0; side < 2; side++)
                    {
                        float probe = side == 0 ? seedPhase + span : seedPhase - span;
                        float probePerp = PerpendicularityAt(probe);
                        if (float.IsFinite(probePerp) && MathF.Sign(probePerp) != MathF.Sign(seedPerp))
                        {
                            farPhase = probe;
                            farPerp = probePerp;
                            break;
                        }
                    }
                }

                if (!float.IsNaN(farPhase))
                {
                    // Bisection keeps nearPhase on the seed's sign. It stops after 40 halvings,
                    // below 1e-7 rad, or at an unreachable midpoint, then keeps whichever end has
                    // the smaller perpendicularity.
                    for (int it = 0; it < 40 && MathF.Abs(farPhase - nearPhase) > 1e-07f; it++)
                    {
                        float mid = 0.5f * (nearPhase + farPhase);
                        float midPerp = PerpendicularityAt(mid);
                        if (!float.IsFinite(midPerp)) break;
                        if (MathF.Sign(midPerp) == MathF.Sign(nearPerp)) { nearPhase = mid; nearPerp = midPerp; }
                        else { farPhase = mid; farPerp = midPerp; }
                    }
                    float rootPhase = MathF.Abs(nearPerp) <= MathF.Abs(farPerp) ? nearPhase : farPhase;
                    // Evaluated last so that robottip and A1 to A3 match rootPhase.
                    seedResidual = ResidualAt(rootPhase);
                    wristPt = PointAt(rootPhase);
                }
            }
            // Without a bracket, seedResidual stays float.MaxValue and the solve is marked out of
            // range; a seeded solve never falls back to the scan.
            outsiderange = !(seedResidual <= 0.1f);
        }
        else if (needsSearch)
        {
            // Scan the circle in 15 degree steps and refine every local minimum.
            const float scanStep = 0.2617994f;
            // Twenty-four samples 15° apart cover the full circle; an unreachable phase stores
            // float.MaxValue.
            float[] scan = new float[24];
            for (int k = 0; k < 24; k++)
            {
                scan[k] = ResidualAt(k * scanStep);
            }

            float bestPhase = 0f;
            float bestResidual = float.MaxValue;
            for (int k = 0; k < 24; k++)
            {
                if (scan[k] == float.MaxValue) continue;
                float previous = scan[(k + 24 - 1) % 24];
                float next = scan[(k + 1) % 24];
                // Neighbours wrap around, so sample 0 is compared with samples 23 and 1. Ties
                // count as minima, so every sample of a flat stretch is refined.
                if (!(scan[k] > previous) && !(scan[k] > next))
                {
                    float samplePhase = k * scanStep;
                    float refined = GoldenRefine(samplePhase - scanStep, samplePhase + scanStep);
                    float refinedResidual = ResidualAt(refined);
                    if (refinedResidual < bestResidual)
                    {
                        bestResidual = refinedResidual;
                        bestPhase = refined;
                    }
                }
            }

            // Evaluated last so that robottip and A1 to A3 match bestPhase. If no sample was
            // reachable, bestPhase stays 0 and the residual is float.MaxValue.
            float residual = ResidualAt(bestPhase);
            wristPt = PointAt(bestPhase);

            // Settle the wrist onto the flange target from the best phase.
            if (!(residual <= 0.1f))
            {
                for (int it = 0; it < 20; it++)
                {
                    // Each step moves the wrist halfway toward the point the current forearm asks
                    // for. The loop stops after 20 steps, at an unreachable point, or at a
                    // residual under 0.01.
                    Vector3 centeredOrigin = pFlange - CurrentOffsetWorld();
                    wristPt = (wristPt + centeredOrigin) * 0.5f;
                    outsiderange = false;
                    SolveA1A3(wristPt, a4YOffset);
                    if (outsiderange) break;
                    robottip = BuildForearmFrame(homeWrist, robotData, a01Rotation, a02Rotation, a03Rotation);
                    residual = CurrentResidual();
                    if (residual < AlignedWristSinBeta) break;
                }
            }

            // Fall back to the best scanned sample within tolerance.
            if (!(residual <= 0.1f) | outsiderange)
            {
                // A scanned sample already within 0.1 mm takes priority over an unsettled
                // refinement. ResidualAt also clears outsiderange and puts the arm back at that
                // sample.
                int bestSample = -1;
                for (int k = 0; k < 24; k++)
                {
                    if (scan[k] <= 0.1f && (bestSample < 0 || scan[k] < scan[bestSample]))
                    {
                        bestSample = k;
                    }
                }
                if (bestSample >= 0)
                {
                    residual = ResidualAt(bestSample * scanStep);
                }
            }

            bool anyReachable = false;
            for (int k = 0; k < 24; k++)
            {
                anyReachable |= scan[k] != float.MaxValue;
            }

            // Last resort: bisect every sign change of the perpendicularity and keep the lowest residual.
            if (!(residual <= 0.1f) & anyReachable)
            {
                // The bisection below overwrites the shared arm state with every probe, so the
                // current state is saved and restored if no root beats the present residual.
                float savedA01 = a01Rotation;
                float savedA02 = a02Rotation;
                float savedA03 = a03Rotation;
                float savedResidual = residual;
                Matrix4x4 savedRobottip = robottip;
                Vector3 savedWristPt = wristPt;
                bool savedOutside = outsiderange;
                float rootPhase = float.NaN;
                float rootResidual = residual;
                float lowPerp = scan[0] == float.MaxValue ? float.NaN : PerpendicularityAt(0f);
                // k runs to 24 so the last interval closes at 2π, whose reachability is read from
                // sample 0 via k % 24. lowPerp carries over as the lower end of the next interval.
                for (int k = 1; k <= 24; k++)
                {
                    float lo = (k - 1) * scanStep;
                    float hi = k * scanStep;
                    float highPerp = scan[k % 24] == float.MaxValue ? float.NaN : PerpendicularityAt(hi);
                    if (float.IsFinite(lowPerp) && float.IsFinite(highPerp) && MathF.Sign(lowPerp) != MathF.Sign(highPerp))
                    {
                        float loPerp = lowPerp;
                        for (int it = 0; it < 40 && hi - lo > 1e-07f; it++)
                        {
                            float mid = 0.5f * (lo + hi);
                            float midPerp = PerpendicularityAt(mid);
                            if (!float.IsFinite(midPerp)) break;
                            if (MathF.Sign(midPerp) == MathF.Sign(loPerp)) { lo = mid; loPerp = midPerp; }
                            else { hi = mid; }
                        }
                        float rootCandidate = 0.5f * (lo + hi);
                        float candidateResidual = ResidualAt(rootCandidate);
                        if (candidateResidual < rootResidual)
                        {
                            rootResidual = candidateResidual;
                            rootPhase = rootCandidate;
                        }
                    }
                    lowPerp = highPerp;
                }

                if (float.IsFinite(rootPhase))
                {
                    residual = ResidualAt(rootPhase);
                    wristPt = PointAt(rootPhase);
                }
                else
                {
                    a01Rotation = savedA01;
                    a02Rotation = savedA02;
                    a03Rotation = savedA03;
                    robottip = savedRobottip;
                    wristPt = savedWristPt;
                    outsiderange = savedOutside;
                    residual = savedResidual;
                }
            }

            outsiderange = outsiderange || !(residual <= 0.1f);
        }

        // Wrist angles from the forearm frame against the target frame.
        float xDot = Vector3.Dot(MatrixFrame.XAxis(in robottip), tgtZAxis);
        float yDot = Vector3.Dot(MatrixFrame.YAxis(in robottip), tgtZAxis);
        float zDot = Vector3.Dot(MatrixFrame.ZAxis(in robottip), tgtZAxis);
        float zDotTgtY = Vector3.Dot(MatrixFrame.ZAxis(in robottip), tgtYAxis);
        float zDotTgtX = Vector3.Dot(MatrixFrame.ZAxis(in robottip), tgtXAxis);
        // xDot and yDot are the flange normal's components along the forearm's X and Y axes, and
        // zDot along its Z axis. beta = atan2(sinBeta, zDot) lies in [0, π]. gamma is the
        // direction of the normal's projection in the forearm plane, and alpha is the forearm's Z
        // axis seen in the target's XY plane. The divisions by sinBeta become unstable as sinBeta
        // nears 0.
        float sinBeta = MathF.Sqrt(xDot * xDot + yDot * yDot);
        float alpha = MathF.Atan2(zDotTgtY / sinBeta, zDotTgtX / sinBeta);
        float beta = MathF.Atan2(sinBeta, zDot);
        float gamma = MathF.Atan2(yDot / sinBeta, xDot / sinBeta);
        // Below 0.01 the projection is too short to give a direction. gamma then comes from where
        // the flange target lies, and WristDecomposition recomputes alpha from the full frames
        // with that gamma and beta.
        if (sinBeta < AlignedWristSinBeta)
        {
            // Near the aligned pose the A4 direction comes from the target position instead.
            gamma = MathF.Atan2(yDot, xDot);
            if (sinBeta < AlignedWristSinBeta && TryWristDirectionFromPosition(in robottip, tgtZAxis, a04Length, a56YOffset, statusbit2, pFlange, out float posCos, out float posSin))
            {
                gamma = MathF.Atan2(posSin, posCos);
            }
            alpha = WristDecomposition.Alpha(MatrixFrame.XAxis(in robottip), MatrixFrame.YAxis(in robottip), MatrixFrame.ZAxis(in robottip), tgtXAxis, tgtYAxis, gamma, beta);
        }

        float a04Rotation;
        float a05Rotation;
        float a06Rotation;
        // statusbit2 picks the wrist flip. With 1, A5 = β, which converts to a negative degree
        // value for β > 0, and GetStatusfromAxis reads that back as orientation 1. With 0, A5 = −β
        // gives a non-negative value and orientation 0. Example: γ = 0.5 rad with statusbit2 = 0
        // makes A4 −(2π + 0.5), that is −388.65°, which normalizes to −28.65°.
        if (statusbit2 == 1)
        {
            a04Rotation = 3.1415927f + gamma;
            a05Rotation = beta;
            a06Rotation = -alpha;
        }
        else
        {
            a04Rotation = 6.2831855f + gamma;
            a05Rotation = -beta;
            a06Rotation = 3.1415927f - alpha;
        }
        a04Rotation *= -1f;

        isOutsideRange = outsiderange;
        return new[] { a01Rotation, a02Rotation, a03Rotation, a04Rotation, a05Rotation, a06Rotation };
    }

    // Offset from the wrist to the flange target: the hand length along the flange normal plus the
    // lateral wrist offset, whose direction follows the forearm frame or, near alignment, the target position.
    private static Vector3 WristOffset(in Matrix4x4 forearm, Vector3 flangeNormal, float handLength, float lateralOffset, int wristBranch, Vector3 flangeTarget)
    {
        // Without a side offset, the flange lies straight along the normal from the wrist.
        if (lateralOffset == 0f) return flangeNormal * handLength;

        Vector3 forearmX = MatrixFrame.XAxis(in forearm);
        Vector3 forearmY = MatrixFrame.YAxis(in forearm);
        float cosGamma = Vector3.Dot(forearmX, flangeNormal);
        float sinGamma = Vector3.Dot(forearmY, flangeNormal);
        float sinBeta = MathF.Sqrt(cosGamma * cosGamma + sinGamma * sinGamma);
        if (sinBeta < AlignedWristSinBeta && TryWristDirectionFromPosition(in forearm, flangeNormal, handLength, lateralOffset, wristBranch, flangeTarget, out float posCos, out float posSin))
        {
            cosGamma = posCos;
            sinGamma = posSin;
            sinBeta = 1f;
        }

        // (X·sinγ − Y·cosγ)/sinβ is the unit vector in the forearm's XY plane perpendicular to the
        // normal's projection, and any branch other than 1 flips it. Near alignment the
        // position-based pair already has unit length, so sinBeta is set to 1.
        Vector3 lateral = (forearmX * sinGamma - forearmY * cosGamma) / sinBeta;
        if (wristBranch != 1) lateral = -lateral;
        return flangeNormal * handLength + lateral * lateralOffset;
    }

    // Wrist direction in the forearm's XY plane derived from where the flange target lies relative to the forearm.
    private static bool TryWristDirectionFromPosition(in Matrix4x4 forearm, Vector3 flangeNormal, float handLength, float lateralOffset, int wristBranch, Vector3 flangeTarget, out float cosGamma, out float sinGamma)
    {
        // lateral is what remains of the wrist-to-flange vector once the hand length along the
        // normal is removed. Its direction in the forearm's XY plane is the direction of the side
        // offset.
        Vector3 lateral = flangeTarget - MatrixFrame.Origin(in forearm) - flangeNormal * handLength;
        float alongX = Vector3.Dot(MatrixFrame.XAxis(in forearm), lateral);
        float alongY = Vector3.Dot(MatrixFrame.YAxis(in forearm), lateral);
        float planar = MathF.Sqrt(alongX * alongX + alongY * alongY);
        cosGamma = sinGamma = 0f;
        // A zero, NaN or infinite planar length, or a zero offset, gives no direction; NaN fails
        // the planar > 0 test.
        if (!(planar > 0f) || !float.IsFinite(planar) || lateralOffset == 0f) return false;

        // The sign is chosen so that WristOffset, after its own branch flip and multiplication by
        // lateralOffset, returns |lateralOffset| along the measured direction. The pair s(−y, x)/p
        // becomes s(x·X + y·Y)/p in its formula.
        float sign = (wristBranch == 1 ? 1f : -1f) * MathF.Sign(lateralOffset);
        cosGamma = -alongY / planar * sign;
        sinGamma = alongX / planar * sign;
        return true;
    }

    // Builds the forearm frame at the wrist for the first three joint angles.
    private static Matrix4x4 BuildForearmFrame(Vector3 homeWrist, IRobotProperties robotData, float a1, float a2, float a3)
    {
        (float sinA1, float cos1) = MathF.SinCos(a1);
        (float sin2, float cos2) = MathF.SinCos(a2);
        (float sinA3, float cos3) = MathF.SinCos(a3);

        // Rotate the home wrist about A3, A2 and A1 in turn.
        Vector3 origin = homeWrist - robotData.AxisCenter[2];
        // homeWrist is turned in the XZ plane about AxisCenter[2] by A3, then about AxisCenter[1]
        // by A2, then in the XY plane about AxisCenter[0] by A1. The axis directions in robotData
        // are not read.
        origin = new Vector3(cos3 * origin.X - sinA3 * origin.Z, origin.Y, sinA3 * origin.X + cos3 * origin.Z) + robotData.AxisCenter[2] - robotData.AxisCenter[1];
        origin = new Vector3(cos2 * origin.X - sin2 * origin.Z, origin.Y, sin2 * origin.X + cos2 * origin.Z) + robotData.AxisCenter[1] - robotData.AxisCenter[0];
        origin = new Vector3(cos1 * origin.X - sinA1 * origin.Y, sinA1 * origin.X + cos1 * origin.Y, origin.Z) + robotData.AxisCenter[0];

        // By the angle-sum formulas, cosKs = sin(a2 + a3) and cosKs2 = cos(a2 + a3), since A2 and
        // A3 turn about the same axis.
        float cosKs = sin2 * cos3 + cos2 * sinA3;
        float cosKs2 = cos2 * cos3 - sin2 * sinA3;

        // The rows are the X, Y and Z axes and then the origin. At a1 = a2 = a3 = 0, X is (0, 0,
        // −1), Y is (0, 1, 0) and Z is (1, 0, 0), which matches the zero-pose flange frame built
        // by ForwardKinematics.
        return new Matrix4x4(
            cos1 * cosKs, sinA1 * cosKs, -1 * cosKs2, 0,
            -sinA1, cos1, 0, 0,
            cos1 * cosKs2, sinA1 * cosKs2, cosKs, 0,
            origin.X, origin.Y, origin.Z, 1);
    }

    // Converts raw radians to degrees and applies axis-direction sign conventions and range normalization.
    internal static float[] ConvertToDegreesAndNormalize(float[] jointsRad, IRobotProperties robotData, bool outsiderange)
    {
        float a01Degree = jointsRad[0];
        float a02Degree = jointsRad[1];
        float a03Degree = jointsRad[2];
        float a04Degree = jointsRad[3];
        float a05Degree = jointsRad[4];
        float a06Degree = jointsRad[5];

        // Example: A2 = −π/2 and A3 = π/2 rad become 90 − 90 = 0° and −90 + 90 = 0°.
        a01Degree = (a01Degree / (float)Math.PI * 180f) / -1f; // A1 direction: –1
        a02Degree = (a02Degree / (float)Math.PI * 180f) / -1f - 90f; // A2 direction: –1,  base angle at −90°
        a03Degree = (a03Degree / (float)Math.PI * 180f) / -1f + 90f; // A3 direction: –1,  base angle at +90°
        a04Degree = a04Degree / (float)Math.PI * 180f; // A4 direction: +1
        a05Degree = (a05Degree / (float)Math.PI * 180f) / -1f; // A5 direction: –1
        a06Degree = (a06Degree / (float)Math.PI * 180f) / -1f; // A6 direction: –1

        // A1 is wrapped only when it is outside its range and past ±180°. With a maximum of 185°,
        // 200° becomes −160°, while with a maximum of 170°, 175° stays. A3 and A5 are never
        // wrapped, and A2 only beyond ±270°.
        if (a01Degree > robotData.AxisRangeMax[0]) { if (a01Degree > 180f) { a01Degree -= 360f; } }
        else if (a01Degree < robotData.AxisRangeMin[0]) { if (a01Degree < -180f) { a01Degree += 360f; } }

        if (a02Degree < -270f) { a02Degree += 360f; }
        else if (a02Degree > 270f) { a02Degree -= 360f; }

        // A4 takes at most one 360° step, so a value beyond ±540° stays outside ±180°.
        if (a04Degree > 180f) { a04Degree -= 360f; }
        else if (a04Degree < -180f) { a04Degree += 360f; }

        // A6 gets at most one 360° shift toward its range: 400° with a maximum of 350° becomes
        // 40°.
        float a06Max = robotData.AxisRangeMax[5];
        float a06Min = robotData.AxisRangeMin[5];
        if (a06Degree > a06Max) { a06Degree -= 360f; }
        else if (a06Degree < a06Min) { a06Degree += 360f; }

        // Out of reach, A2 to A6 are replaced while A1 keeps its solved value. A5 becomes 1e-8,
        // which GetStatusfromAxis reads as orientation 0.
        if (outsiderange) { a02Degree = 0f; a03Degree = 0f; a04Degree = 0f; a05Degree = 1e-8f; a06Degree = 0f; }

        return new[] { a01Degree, a02Degree, a03Degree, a04Degree, a05Degree, a06Degree };
    }

    // visualizationXForms[0] holds the robot's axis frames (axisValues.Length+1 entries); each external
    // axis adds its own list with one frame per geometry entry. A collision hull on the cell geometry
    // adds one more list with a single frame.
    private static void InitializeVisualizationXForms(
        List<List<CoordinateSystem>>? visualizationXForms,
        JointTarget target,
        IRobotProperties robotData)
    {
        if (visualizationXForms == null) return;
        // Clearing first makes the layout the same on every call, whatever list the caller passed
        // in.
        visualizationXForms.Clear();

        var axisFrames = new List<CoordinateSystem>(target.AxisValues.Length + 1);
        // Six axis values give seven frames, the count the joint loop in ForwardKinematics writes.
        for (int i = 0; i < target.AxisValues.Length + 1; i++)
            axisFrames.Add(new CoordinateSystem());
        visualizationXForms.Add(axisFrames);

        if (robotData.ExternalAxes != null)
        {
            foreach (var ext in robotData.ExternalAxes)
            {
                var extFrames = new List<CoordinateSystem>(ext.Geometry.Length);
                // ApplyExternalAxesFk writes fixed indexes in these lists: two for a rail or a
                // single rotary table and three for a double one. The geometry arrays need at
                // least that many entries.
                for (int k = 0; k < ext.Geometry.Length; k++)
                    extFrames.Add(new CoordinateSystem());
                visualizationXForms.Add(extFrames);
            }
        }

        // The hull list always comes last, where ApplyExternalAxesFk writes through Count − 1.
        if (robotData.CellGeometry != null && robotData.CellGeometry.CollisionConvexHull.Count > 0)
            visualizationXForms.Add(new List<CoordinateSystem>(1) { new CoordinateSystem() });
    }

    // Applies the external axes to the robot root and the positioner frame, and fills their
    // visualization frames.
    private static void ApplyExternalAxesFk(
        IRobotProperties robotData,
        JointTarget target,
        CoordinateSystem baseCs,
        CoordinateSystem robotRootCs,
        CoordinateSystem positionerWorldFrame,
        ref Transform invertedBaseShift,
        ref bool hasPositioner,
        List<List<CoordinateSystem>>? visualizationXForms)
    {
        if (robotData.ExternalAxes == null || robotData.ExternalAxes.Length == 0)
            return;

        int extAxisAcc = 0;
        for (int i = 0; i < robotData.ExternalAxes.Length; i++)
        {
            var ext = robotData.ExternalAxes[i];
            // The rail places the robot root at the axis position, then moves it by +val along the
            // rail direction; BuildWristTarget uses −val.
            if (ext.AxisType == ExternalAxisType.LinearRail)
            {
                Vector3 sliderDir = Vector3.Normalize(new CoordinateSystem(ext.Orientation[0]).Normal);
                float val = GetExternalAxisValue(target.ExternalAxisValues, extAxisAcc);
                Transform posShift = Transform.ChangeBasis(new CoordinateSystem(ext.Position.Matrix), new CoordinateSystem());
                robotRootCs.Transform(posShift);
                Transform traj = Transform.Translation(new Vector3(sliderDir.X * val, sliderDir.Y * val, sliderDir.Z * val));
                robotRootCs.Transform(traj);

                if (visualizationXForms != null)
                {
                    var extAxisCS = new CoordinateSystem();
                    extAxisCS.Transform(traj);
                    visualizationXForms[i + 1][0] = extAxisCS;
                    visualizationXForms[i + 1][1] = new CoordinateSystem();
                    if (robotData.CellGeometry != null
                        && robotData.CellGeometry.Meshes.Count > 0
                        && robotData.CellGeometry.CollisionConvexHull.Count > 0)
                        visualizationXForms[visualizationXForms.Count - 1][0] = new CoordinateSystem();
                }
            }
            else if (ext.AxisType == ExternalAxisType.RotarySingle)
            {
                float valRad = GetExternalAxisValue(target.ExternalAxisValues, extAxisAcc) / 180f * (float)Math.PI;
                var extShift = new CoordinateSystem(ext.Position.Matrix);
                var localBase = new CoordinateSystem(ext.Orientation[0]);

                // rotMYCS is the motion-group base seen from world. It becomes the table's fixed
                // frame and, when a hull exists, the hull's frame.
                Transform extShiftTrafoMYCS = Transform.CSToCS(new CoordinateSystem(baseCs), CoordinateSystem.WorldXY);
                var rotMYCS = new CoordinateSystem();
                rotMYCS.Transform(extShiftTrafoMYCS);
                if (visualizationXForms != null)
                    visualizationXForms[i + 1][1] = rotMYCS;

                localBase.Transform(extShiftTrafoMYCS);
                // rot turns the visual frame of the table, and rotRobot below turns
                // positionerWorldFrame.
                Transform rot = Transform.Rotation(valRad * 1f, localBase.Normal, localBase.Origin);

                var localBaseBis = new CoordinateSystem(ext.Orientation[0]);
                Transform extShiftTrafoRobot = Transform.CSToCS(baseCs, CoordinateSystem.WorldXY);
                localBaseBis.Transform(extShiftTrafoRobot);

                Transform rotRobot = Transform.Rotation(valRad * 1f, localBaseBis.Normal, localBaseBis.Origin);
                positionerWorldFrame.Transform(rotRobot);
                hasPositioner = true;

                if (visualizationXForms != null)
                {
                    var rotSingCS = new CoordinateSystem();
                    rotSingCS.Transform(extShiftTrafoMYCS);
                    rotSingCS.Transform(rot);
                    visualizationXForms[i + 1][0] = rotSingCS;
                }

                // The robot root is placed through the axis position and then the base shift.
                // invertedBaseShift then becomes world-to-world, so the later shift of the flange
                // and visual frames in ForwardKinematics leaves them unchanged.
                Transform trRobot = Transform.CSToCS(extShift, CoordinateSystem.WorldXY);
                robotRootCs.Transform(trRobot);
                robotRootCs.Transform(invertedBaseShift);
                // From the second external axis on, the previous axis's frames also move through
                // this axis position; that is list i, since list 0 belongs to the robot.
                if (i > 0 && visualizationXForms != null)
                    foreach (var cs in visualizationXForms[i]) cs.Transform(trRobot);
                invertedBaseShift = Transform.CSToCS(CoordinateSystem.WorldXY, CoordinateSystem.WorldXY);

                if (visualizationXForms != null
                    && robotData.CellGeometry != null
                    && robotData.CellGeometry.Meshes.Count > 0
                    && robotData.CellGeometry.CollisionConvexHull.Count > 0)
                    visualizationXForms[visualizationXForms.Count - 1][0] = rotMYCS;
            }
            else if (ext.AxisType == ExternalAxisType.RotaryDouble)
            {
                float val1Rad = GetExternalAxisValue(target.ExternalAxisValues, extAxisAcc) / 180f * (float)Math.PI;
                float val2Rad = GetExternalAxisValue(target.ExternalAxisValues, extAxisAcc + 1) / 180f * (float)Math.PI;
                var extShift = new CoordinateSystem(ext.Position.Matrix);
                var localBase = new CoordinateSystem(ext.Orientation[0]);
                var localBase2 = new CoordinateSystem(ext.Orientation[1]);

                Transform extShiftTrafoMYCS = Transform.CSToCS(new CoordinateSystem(baseCs), CoordinateSystem.WorldXY);
                var rotMYCS = new CoordinateSystem();
                rotMYCS.Transform(extShiftTrafoMYCS);
                if (visualizationXForms != null)
                    visualizationXForms[i + 1][0] = rotMYCS;

                localBase.Transform(extShiftTrafoMYCS);
                localBase2.Transform(extShiftTrafoMYCS);

                // The second table axis is turned with the first before rot4 is built, so it rides
                // on the first axis.
                Transform rot3 = Transform.Rotation(val1Rad * 1f, localBase.Normal, localBase.Origin);
                localBase2.Transform(rot3);

                if (visualizationXForms != null)
                {
                    var rot1SingCS = new CoordinateSystem();
                    rot1SingCS.Transform(extShiftTrafoMYCS);
                    rot1SingCS.Transform(rot3);
                    visualizationXForms[i + 1][1] = rot1SingCS;
                }

                Transform rot4 = Transform.Rotation(val2Rad * 1f, localBase2.Normal, localBase2.Origin);

                if (visualizationXForms != null)
                {
                    var rot2SingCS = new CoordinateSystem();
                    rot2SingCS.Transform(extShiftTrafoMYCS);
                    rot2SingCS.Transform(rot3);
                    rot2SingCS.Transform(rot4);
                    visualizationXForms[i + 1][2] = rot2SingCS;
                }

                var localBaseRobot = new CoordinateSystem(ext.Orientation[0]);
                var localBase2Robot = new CoordinateSystem(ext.Orientation[1]);
                Transform extShiftTrafoRobot = Transform.CSToCS(baseCs, CoordinateSystem.WorldXY);
                localBaseRobot.Transform(extShiftTrafoRobot);
                localBase2Robot.Transform(extShiftTrafoRobot);

                Transform rotRobot1 = Transform.Rotation(val1Rad * 1f, localBaseRobot.Normal, localBaseRobot.Origin);
                localBase2Robot.Transform(rotRobot1);
                Transform rotRobot2 = Transform.Rotation(val2Rad * 1f, localBase2Robot.Normal, localBase2Robot.Origin);

                positionerWorldFrame.Transform(rotRobot1);
                positionerWorldFrame.Transform(rotRobot2);
                hasPositioner = true;

                Transform trRobot = Transform.CSToCS(extShift, CoordinateSystem.WorldXY);
                robotRootCs.Transform(trRobot);
                robotRootCs.Transform(invertedBaseShift);
                if (i > 0 && visualizationXForms != null)
                    foreach (var cs in visualizationXForms[i]) cs.Transform(trRobot);
                invertedBaseShift = Transform.CSToCS(CoordinateSystem.WorldXY, CoordinateSystem.WorldXY);

                if (visualizationXForms != null
                    && robotData.CellGeometry != null
                    && robotData.CellGeometry.CollisionConvexHull.Count > 0)
                    visualizationXForms[visualizationXForms.Count - 1][0] = rotMYCS;
            }

            extAxisAcc += GetDofCount(ext.AxisType);
        }
    }

    /// <summary>
    /// Computes the configuration status string for a solved arm. The string is MSB-first over
    /// the three status bits DecodeStatusBits reads back from posture.
    /// </summary>
    public string GetStatusfromAxis(Robot robot, float[] axisValues, Vector3 wristPt, CoordinateSystem a01Cs)
    {
        IRobotProperties? robotData = robot?.Properties;
        if (robotData == null) return "";

        int branch1;
        int branch2 = 0;
        int orientation;

        // Shoulder bit: side of the wrist point in the frame of axis 1.
        Transform shoulderToWorld = Transform.ChangeBasis(CoordinateSystem.WorldXY, a01Cs);
        // branch1 is 0 when the wrist lies on the +X side of the A1-turned frame and 1 otherwise.
        // DecodeStatusBits reads this bit from the third character.
        Vector3 wristInShoulder = wristPt.Transform(shoulderToWorld);
        if (wristInShoulder.X >= 0) branch1 = 0;
        else branch1 = 1;

        // yTransition is the forearm offset angle in degrees. Example: AxisCenter[3].Z −
        // AxisCenter[2].Z = −35 and AxisCenter[4].X − AxisCenter[3].X = 420 give about −4.76°, so
        // A3 = −10° yields branch2 = 0 and A3 = 0° yields 1.
        double yTransition = Math.Atan((robotData.AxisCenter[3].Z - robotData.AxisCenter[2].Z) / (robotData.AxisCenter[4].X - robotData.AxisCenter[3].X)) * 180d / Math.PI;
        if (axisValues[2] < yTransition) branch2 = 0;
        else branch2 = 1;

        // Orientation bit from the sign of A5.
        if (axisValues[4] >= 0f) orientation = 0;
        else orientation = 1;

        // Orientation comes first, then branch2, then branch1, the order DecodeStatusBits reads
        // back. Example: A5 = −20°, A3 above yTransition and the wrist on the +X side give "110".
        return orientation.ToString() + branch2.ToString() + branch1.ToString();
    }

    /// <summary>
    /// Computes the turn string from axis values.
    /// </summary>
    public string GetTurnfromAxis(float[] axisValues)
    {
        // Any length other than six logs a message and returns an empty string.
        if (axisValues.Length != 6)
        {
            Logging.WriteLine("Axis values should be 6. Returning 0.");
            return "";
        }

        string A1string = "0", A2string = "0", A3string = "0", A4string = "0", A5string = "0", A6string = "0";

        if (axisValues[0] < 0) A1string = "1";
        if (axisValues[1] < 0) A2string = "1";
        if (axisValues[2] < 0) A3string = "1";
        if (axisValues[3] < 0) A4string = "1";
        if (axisValues[4] < 0) A5string = "1";
        if (axisValues[5] < 0) A6string = "1";

        // A6 comes first and A1 last, and each character is 1 for a negative value. Example: {10,
        // −20, 30, 0, −5, 90} gives "010010"; zero counts as non-negative.
        return A6string + A5string + A4string + A3string + A2string + A1string;
    }
}
