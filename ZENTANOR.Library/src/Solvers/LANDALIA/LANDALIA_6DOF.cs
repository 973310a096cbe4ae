using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Extensions;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers.ABB;
using ZENTANOR.Library.Solvers.Collision;
using ZENTANOR.Library.Solvers.Generic;
using System.Numerics;
using ArmDimensions = ZENTANOR.Library.Solvers.LANDALIA.LANDALIA_6DOF_Offset.ArmDimensions;

namespace ZENTANOR.Library.Solvers.LANDALIA;

/// <summary>
/// Six-axis kinematic solver for LANDALIA robots with a spherical wrist whose axes all lie in the plane of A1: the
/// arm is solved in closed form from the wrist center, the wrist from the flange orientation.
/// Axis values follow the controller: A2 at -90° and A3 at +90° is the modelled pose, A1, A2, A3, A5 and A6 turn
/// against their axis directions and A4 with it. The posture is "orientation branch2 branch1" as on the controller.
/// </summary>
public class LANDALIA_6DOF : Solver
{
    // Whether joint speed percentages follow the controller's integer semantics. Captured per simulation.
    private bool _integerJointSpeed;

    // Below this sine of the A5 bend the wrist counts as aligned, and A4 and A6 are split from their sum.
    private const float AlignedWristSinBeta = 0.01f;

    /// <inheritdoc/>
    public override string Name { get => "LANDALIA_6DOF"; }

    /// <inheritdoc/>
    public override string VariablePrefix { get => "KSS"; }

    /// <inheritdoc/>
    public override ICollisionCheck CollisionCheck { get; } = new CollisionCheck_6DOF();

    /// <inheritdoc/>
    protected internal override string WristFlipped(string posture) => FirstDigitWristFlipped(posture);

    /// <inheritdoc/>
    protected internal override bool WristCrossesZero => true;

    /// <summary>
    /// A joint move speed as the controller takes it: a whole percentage from 1 to 100, rounded to the nearest.
    /// </summary>
    public static int JointMoveSpeedPercent(float speed) => Math.Clamp((int)MathF.Round(speed), 1, 100);

    protected override void BeginSimulation(IKinematicSolverSettings settings)
    {
        base.BeginSimulation(settings);
        // Settings that are not LANDALIA_6DOF_Settings keep the base speed rule.
        _integerJointSpeed = settings is LANDALIA_6DOF_Settings landalia && landalia.IntegerJointSpeedPercent;
    }

    protected override float JointSpeedPercent(JointTarget target) => _integerJointSpeed
        ? JointMoveSpeedPercent(target.Speed[0])
        : base.JointSpeedPercent(target);

    /// <summary>
    /// External axes move at the joint speed of the move.
    /// </summary>
    protected override float ExternalAxisJointSpeedPercent(JointTarget target) => JointSpeedPercent(target);

    /// <inheritdoc/>
    public override SimulationData InverseKinematics(CartesianTarget target, Robot robot, IMotionGroup motionGroup, IMotion? motion = null)
    {
        IRobotProperties? robotData = robot?.Properties;
        if (robotData == null) return null!;

        Tool tool = robotData.ToolDictionary[motionGroup.ToolID];
        var dims = new ArmDimensions(robotData);

        Matrix4x4 targetM = BuildWristTarget(target, robotData, tool, motionGroup, dims.A04Length, out Matrix4x4 offsetM);
        (int statusbit0, int statusbit1, int statusbit2) = DecodeStatusBits(target.Posture);

        float[] axisRadians = SolveJointsRadians(in targetM, robotData, in dims, statusbit0, statusbit1, statusbit2, out bool isOutsideRange);

        SimulationData data = new();
        if (isOutsideRange)
        {
            // Every axis is flagged, one entry per AxisCenter element.
            data.IsOutOfReach = new bool[robotData.AxisCenter.Length];
            Array.Fill(data.IsOutOfReach, true);
        }
        data.JointData = new JointTarget
        {
            AxisValues = LANDALIA_6DOF_Offset.ConvertToDegreesAndNormalize(axisRadians, robotData, isOutsideRange),
            Speed = target.Speed,
            ExternalAxisValues = target.ExternalAxisValues
        };
        data.CartesianData = target;
        data.OffsetMatrix = offsetM;
        data.HasOffset = true;
        data.Motion = motion;
        data.ToolID = motionGroup.ToolID;
        return data;
    }

    /// <inheritdoc/>
    protected internal override bool TryGetLinkFrameFkAngles(JointTarget target, IRobotProperties robotData, Span<float> radians, out LinkFrameFkTraits traits)
    {
        traits = new LinkFrameFkTraits
        {
            InitCell = CellFrameGate.Meshes,
            RailCell = CellFrameGate.Meshes,
            SingleCell = CellFrameGate.Meshes,
            DoubleCell = CellFrameGate.Meshes
        };

        if (radians.Length < 6 || target.AxisValues.Length < 6)
            return false;

        FkRadians(target.AxisValues, radians);
        return true;
    }

    /// <inheritdoc/>
    public override SimulationData ForwardKinematics(JointTarget target, Robot robot, IMotionGroup motionGroup, IMotion? motion, List<List<CoordinateSystem>>? visualizationXForms = null)
    {
        IRobotProperties? robotData = robot?.Properties;
        if (robotData == null)
        {
            Logging.WriteLine("Null reference found. Make sure that you are awaiting all async calls.");
            return null!;
        }

        Tool tool = robotData.ToolDictionary[motionGroup.ToolID];
        CoordinateSystem baseFrame = new(motionGroup.Base.BaseFrame.Matrix);
        CoordinateSystem originalBaseFrame = new(robotData.RootCS);
        var dims = new ArmDimensions(robotData);

        Span<float> axisValuesInRadians = stackalloc float[6];
        FkRadians(target.AxisValues, axisValuesInRadians);
        CoordinateSystem[] axisCS = new CoordinateSystem[6];
        for (int i = 0; i < 6; i++)
        {
            axisCS[i] = new CoordinateSystem(robotData.AxisCenter[i], robotData.AxisDirection[i]);
        }

        // The flange frame in the modelled pose: X down, Y along world Y, Z out of the flange along world X.
        Vector3 flange = new(dims.A01Offset * -1f + dims.A03Length + dims.A04Length, 0f, dims.A01Length + dims.A02Length + dims.A03Offset * -1f);
        CoordinateSystem axis6CS;
        if (tool.ToolType == FrameType.External)
        {
            // An external tool is measured from the world origin; the flange itself is the frame.
            axis6CS = new CoordinateSystem(flange, new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f), true);
            baseFrame = CoordinateSystem.WorldXY;
        }
        else
        {
            // The TCP offset in flange axes, then A about Z, B about the turned Y and C about the turned X.
            Euler tcp = new(tool.TCP);
            axis6CS = new CoordinateSystem(flange + new Vector3(tcp.Z, tcp.Y, -tcp.X), new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f), true);
            axis6CS.Transform(Transform.Rotation(MathF.PI * tcp.A / 180f, axis6CS.ZAxis, axis6CS.Origin));
            axis6CS.Transform(Transform.Rotation(MathF.PI * tcp.B / 180f, axis6CS.YAxis, axis6CS.Origin));
            axis6CS.Transform(Transform.Rotation(MathF.PI * tcp.C / 180f, axis6CS.XAxis, axis6CS.Origin));
        }

        // Wrist point at the modelled pose; it follows the first three axes below for the status bits.
        Transform invertedBaseShift = Transform.CSToCS(baseFrame, CoordinateSystem.WorldXY);
        Vector3 wristPt = new(dims.A01Offset * -1f + dims.A03Length, 0f, dims.A01Length + dims.A02Length + dims.A03Offset * -1f);

        // The link frames are laid out, and the external axes applied, as for ABB_6DOF.
        ABB_6DOF.InitializeVisualizationXForms(visualizationXForms, target, robotData);

        bool hasPositioner = false;
        CoordinateSystem positionerWorldFrame = CoordinateSystem.WorldXY;
        ABB_6DOF.ApplyExternalAxesFk(robotData, target, baseFrame, originalBaseFrame, positionerWorldFrame, ref invertedBaseShift, ref hasPositioner, visualizationXForms);

        CoordinateSystem axisCSmank1 = CoordinateSystem.WorldXY;

        // Each joint turns every later joint frame, the link frames after it and the flange.
        for (int a = 0; a < 6; a++)
        {
            Transform rot = Transform.Rotation(axisValuesInRadians[a], axisCS[a].Normal, axisCS[a].Origin);
            for (int b = a + 1; b <= 5; b++)
                axisCS[b].Transform(rot);

            if (visualizationXForms != null)
                for (int i = a + 1; i < 7; i++)
                    visualizationXForms[0][i].Transform(rot);

            axis6CS.Transform(rot);
            if (a == 0)
                axisCSmank1.Transform(rot);
            if (a <= 2)
                wristPt = wristPt.Transform(rot);
        }

        // Arm frames are built at the robot origin; this moves them to the robot's root, which a rail may have shifted.
        CoordinateSystem tcpFrame = new(axis6CS);
        Transform trTool = Transform.CSToCS(CoordinateSystem.WorldXY, originalBaseFrame);
        tcpFrame.Transform(trTool);
        tcpFrame.Transform(invertedBaseShift);

        if (visualizationXForms != null)
        {
            for (int i = 0; i < visualizationXForms.Count; i++)
            {
                for (int j = 0; j < visualizationXForms[i].Count; j++)
                {
                    // Only the robot's own frames need the root transform; external-axis frames are already placed.
                    if (i == 0)
                        visualizationXForms[i][j].Transform(trTool);
                    visualizationXForms[i][j].Transform(invertedBaseShift);
                }
            }
        }

        string posture = GetStatusfromAxis(robot, target.AxisValues, wristPt, axisCSmank1);
        Matrix4x4 parent;
        if (hasPositioner)
        {
            // On a positioner the parent frame is the flange seen from the turned workpiece.
            CoordinateSystem onPositioner = new(tcpFrame);
            onPositioner.Transform(Transform.CSToCS(positionerWorldFrame, CoordinateSystem.WorldXY));
            parent = onPositioner.GetMatrix4x4;
        }
        else
        {
            parent = (Matrix4x4)tcpFrame;
        }

        return new SimulationData
        {
            JointData = target,
            CartesianData = new CartesianTarget
            {
                Posture = posture,
                Position = new CartesianPosition()
                {
                    Matrix = (Matrix4x4)tcpFrame,
                    Reference = CartesianReference.Absolute,
                    Parent = parent,
                },
                Redundancy = target.AxisValues[robotData.RedundancyIndex]
            },
            Motion = motion,
            ToolID = motionGroup.ToolID
        };
    }

    // Controller axis values in degrees to the rotations about the axis directions, in radians.
    private static void FkRadians(float[] axisValues, Span<float> radians)
    {
        radians[0] = axisValues[0] * MathF.PI / 180f * -1f;
        radians[1] = (axisValues[1] + 90f) * MathF.PI / 180f * -1f;
        radians[2] = (axisValues[2] - 90f) * MathF.PI / 180f * -1f;
        radians[3] = axisValues[3] * MathF.PI / 180f;
        radians[4] = axisValues[4] * MathF.PI / 180f * -1f;
        radians[5] = axisValues[5] * MathF.PI / 180f * -1f;
    }

    /// <summary>
    /// The wrist-center frame of a target in robot root coordinates: the TCP taken off, the hand length backed off
    /// along the flange Z axis, rail travel and positioner turns undone, then the base and the root applied. offsetM
    /// collects the positioner turns so that callers can express the target on the workpiece.
    /// </summary>
    private Matrix4x4 BuildWristTarget(CartesianTarget target, IRobotProperties robotData, Tool tool, IMotionGroup motionGroup, float a04Length, out Matrix4x4 offsetM)
    {
        offsetM = target.Position.Matrix;

        (Matrix4x4 baseFrame, Matrix4x4 baseAxes, Matrix4x4 tcpFrame, Matrix4x4 invTcpFrame) =
            GetIkPreambleWithToolInverse(motionGroup.Base.BaseFrame.GetMatrix(), tool.TCP.GetMatrix());

        Matrix4x4 targetFrame = MatrixFrame.TranslationFrame(new Vector3(0f, 0f, a04Length * -1f));
        Matrix4x4 flangeTarget = target.Position.Matrix;
        if (tool.ToolType == FrameType.External)
        {
            // The part is carried by the robot: the target is expressed relative to the fixed tool, after which tool
            // and base no longer apply.
            MatrixFrame.Apply(ref flangeTarget, MatrixFrame.CsToCs(Matrix4x4.Identity, in baseFrame));
            Matrix4x4 inTool = MatrixFrame.CsToCs(in flangeTarget, in tcpFrame);
            inTool.M44 = 1;
            flangeTarget = inTool;
            tcpFrame = Matrix4x4.Identity;
            baseFrame = Matrix4x4.Identity;
        }

        // The target's axes at the TCP origin, taken back into the flange, then moved onto the target origin.
        Matrix4x4 holder = MatrixFrame.FromOriginXY(MatrixFrame.Origin(in tcpFrame), MatrixFrame.XAxis(in flangeTarget), MatrixFrame.YAxis(in flangeTarget), true);
        MatrixFrame.Apply(ref targetFrame, MatrixFrame.CsToCsWithInverse(in tcpFrame, in invTcpFrame, in holder));
        MatrixFrame.Apply(ref targetFrame, Matrix4x4.CreateTranslation(MatrixFrame.Origin(in flangeTarget) - MatrixFrame.Origin(in tcpFrame)));

        Matrix4x4 positionerBase = baseFrame;
        Matrix4x4 railShift = Matrix4x4.Identity;
        bool isPositionerPresent = false;
        int slot = 0;
        foreach (ExternalAxis ext in robotData.ExternalAxes ?? Array.Empty<ExternalAxis>())
        {
            if (ext.AxisType == ExternalAxisType.LinearRail)
            {
                // The rail moves the base by -value, so the target is expressed relative to the carriage.
                Vector3 direction = Vector3.Normalize(MatrixFrame.ZAxis(in ext.Orientation[0]));
                float value = GetExternalAxisValue(target.ExternalAxisValues, slot);
                Matrix4x4 translation = Matrix4x4.CreateTranslation(direction * -value);
                Matrix4x4 placement = MatrixFrame.ChangeBasis(Matrix4x4.Identity, in ext.Position.Matrix);
                MatrixFrame.Apply(ref baseFrame, in translation);
                MatrixFrame.Apply(ref baseFrame, in placement);
                MatrixFrame.Apply(ref railShift, in translation);
                MatrixFrame.Apply(ref railShift, in placement);
            }
            else if (ext.AxisType == ExternalAxisType.RotarySingle || ext.AxisType == ExternalAxisType.RotaryDouble)
            {
                // A positioner turns the workpiece, so the target turns with it and is mounted on the positioner; a
                // second axis rides on the first.
                Matrix4x4 toBase = MatrixFrame.CsToCs(in baseAxes, Matrix4x4.Identity);
                Matrix4x4 first = ext.Orientation[0];
                MatrixFrame.Apply(ref first, in toBase);
                Matrix4x4 turn = (Matrix4x4)Transform.Rotation(GetExternalAxisValue(target.ExternalAxisValues, slot) / 180f * MathF.PI, MatrixFrame.ZAxis(in first), MatrixFrame.Origin(in first));
                if (ext.AxisType == ExternalAxisType.RotaryDouble)
                {
                    Matrix4x4 second = ext.Orientation[1];
                    MatrixFrame.Apply(ref second, in toBase);
                    MatrixFrame.Apply(ref second, in turn);
                    turn *= (Matrix4x4)Transform.Rotation(GetExternalAxisValue(target.ExternalAxisValues, slot + 1) / 180f * MathF.PI, MatrixFrame.ZAxis(in second), MatrixFrame.Origin(in second));
                }
                MatrixFrame.Apply(ref targetFrame, in turn);
                MountOnPositioner(ref targetFrame, in positionerBase, ref isPositionerPresent, in ext.Position.Matrix);
                MatrixFrame.Apply(ref offsetM, MatrixFrame.ChangeBasis(in baseAxes, Matrix4x4.Identity));
                MatrixFrame.Apply(ref offsetM, in toBase);
                MatrixFrame.Apply(ref offsetM, in turn);
            }

            slot += GetDofCount(ext.AxisType);
        }

        // On a positioner the target already sits in its frame, so only the rail shifts remain to undo.
        MatrixFrame.Apply(ref targetFrame, MatrixFrame.ChangeBasis(isPositionerPresent ? railShift : baseFrame, Matrix4x4.Identity));
        if (!robotData.RootCS.IsIdentity)
        {
            MatrixFrame.Apply(ref targetFrame, MatrixFrame.CsToCs(robotData.RootCS, Matrix4x4.Identity));
        }

        return targetFrame;
    }

    /// <summary>
    /// Reads the posture as "orientation branch2 branch1"; any other length falls back to 0, 1, 0.
    /// </summary>
    private static (int statusbit0, int statusbit1, int statusbit2) DecodeStatusBits(string posture)
    {
        if (posture == null || posture.Length != 3)
            return (0, 1, 0);
        return (posture[2] - '0', posture[1] - '0', posture[0] - '0');
    }

    /// <summary>
    /// The joint rotations about the axis directions, in radians, for a wrist-center frame. A wrist center out of
    /// the arm's reach parks the arm and sets <paramref name="isOutsideRange"/>.
    /// </summary>
    private static float[] SolveJointsRadians(in Matrix4x4 targetM, IRobotProperties robotData, in ArmDimensions dims,
        int statusbit0, int statusbit1, int statusbit2, out bool isOutsideRange)
    {
        Vector3 wristPt = MatrixFrame.Origin(in targetM);
        // Branch1 1 faces A1 away from the wrist, which mirrors the shoulder and forearm offsets.
        bool back = statusbit0 == 1;
        float a01Rotation = MathF.Atan2(wristPt.Y, wristPt.X) + (back ? MathF.PI : 0f);
        float a01Offset = back ? -dims.A01Offset : dims.A01Offset;

        // The triangle of upper arm, forearm and the chord from A2 to the wrist center. Its half angles are
        // atan(r / (s - side)) with s the half perimeter and r the inradius; out of reach the root goes NaN.
        float planar = MathF.Sqrt(wristPt.X * wristPt.X + wristPt.Y * wristPt.Y) + a01Offset;
        float height = wristPt.Z - dims.A01Length;
        float chord = MathF.Sqrt(height * height + planar * planar);
        float elevation = MathF.Atan2(height, planar);
        float forearm = MathF.Sqrt(dims.A03Offset * dims.A03Offset + dims.A03Length * dims.A03Length);
        float s = (forearm + dims.A02Length + chord) / 2f;
        float r = MathF.Sqrt((s - forearm) * (s - dims.A02Length) * (s - chord) / s);
        float shoulder = 2f * MathF.Atan(r / (s - forearm));
        float elbow = 2f * MathF.Atan(r / (s - chord));
        // The forearm's bend: the wrist does not lie on the line from A3 to A4.
        float kappa = MathF.Atan(dims.A03Offset / dims.A03Length);

        // Branch2 picks the elbow on one side of the chord or the other; facing back mirrors the shoulder.
        float a02Rotation = back
            ? (statusbit1 == 1 ? MathF.PI / 2f + shoulder - elevation : MathF.PI / 2f - (shoulder + elevation))
            : (statusbit1 == 1 ? shoulder + elevation - MathF.PI / 2f : 3f * MathF.PI / 2f - shoulder + elevation);
        float a03Rotation = statusbit1 == 1 ? elbow + kappa - MathF.PI / 2f : 3f * MathF.PI / 2f - elbow + kappa;

        isOutsideRange = false;
        if (float.IsNaN(a02Rotation) || float.IsNaN(a03Rotation))
        {
            // The arm parks upright, with A1 still pointing at the wrist.
            if (back) a01Rotation += MathF.PI;
            isOutsideRange = true;
            a02Rotation = -MathF.PI / 2f;
            a03Rotation = MathF.PI / 2f;
        }

        // The forearm frame at the wrist; its axes are those of the flange in the modelled pose turned by A1 to A3.
        (float sin1, float cos1) = MathF.SinCos(a01Rotation);
        (float sin23, float cos23) = MathF.SinCos(a02Rotation + a03Rotation);
        Vector3 forearmX = new(cos1 * sin23, sin1 * sin23, -cos23);
        Vector3 forearmY = new(-sin1, cos1, 0f);
        Vector3 forearmZ = new(cos1 * cos23, sin1 * cos23, sin23);

        Vector3 tgtXAxis = MatrixFrame.XAxis(in targetM);
        Vector3 tgtYAxis = MatrixFrame.YAxis(in targetM);
        Vector3 tgtZAxis = MatrixFrame.ZAxis(in targetM);
        float xDot = Vector3.Dot(forearmX, tgtZAxis);
        float yDot = Vector3.Dot(forearmY, tgtZAxis);
        float zDot = Vector3.Dot(forearmZ, tgtZAxis);
        // sinBeta is the sine of the A5 bend; the other two angles divide by it.
        float sinBeta = MathF.Sqrt(xDot * xDot + yDot * yDot);
        float beta = MathF.Atan2(sinBeta, zDot);
        float gamma = MathF.Atan2(yDot, xDot);
        float alpha = sinBeta < AlignedWristSinBeta
            // Aligned, A4 and A6 turn about one line: A4 keeps the raw direction and A6 takes the rest.
            ? WristDecomposition.Alpha(forearmX, forearmY, forearmZ, tgtXAxis, tgtYAxis, gamma, beta)
            : MathF.Atan2(Vector3.Dot(forearmZ, tgtYAxis) / sinBeta, Vector3.Dot(forearmZ, tgtXAxis) / sinBeta);

        // The two wrist solutions give the same hand: A4 half a turn apart, A5 and A6 mirrored.
        float a04Rotation = statusbit2 == 1 ? MathF.PI + gamma : 2f * MathF.PI + gamma;
        float a05Rotation = statusbit2 == 1 ? beta : -beta;
        float a06Rotation = statusbit2 == 1 ? -alpha : MathF.PI - alpha;

        return new[] { a01Rotation, a02Rotation, a03Rotation, -a04Rotation, a05Rotation, a06Rotation };
    }

    /// <summary>
    /// The posture of a solved arm as "orientation branch2 branch1", the form DecodeStatusBits reads back.
    /// </summary>
    public string GetStatusfromAxis(Robot robot, float[] axisValues, Vector3 wristPt, CoordinateSystem a01Cs)
    {
        IRobotProperties? robotData = robot?.Properties;
        if (robotData == null) return "";

        // Branch1: the side of A1 on which the wrist point lies.
        Vector3 wristInShoulder = wristPt.Transform(Transform.ChangeBasis(CoordinateSystem.WorldXY, a01Cs));
        int branch1 = wristInShoulder.X >= 0 ? 0 : 1;

        // Branch2: A3 against the angle at which the forearm's bend lines the wrist up with A3.
        double yTransition = Math.Atan((robotData.AxisCenter[3].Z - robotData.AxisCenter[2].Z) / (robotData.AxisCenter[4].X - robotData.AxisCenter[3].X)) * 180d / Math.PI;
        int branch2 = axisValues[2] < yTransition ? 0 : 1;

        // Orientation: the sign of A5.
        int orientation = axisValues[4] >= 0f ? 0 : 1;
        return orientation.ToString() + branch2.ToString() + branch1.ToString();
    }
}
