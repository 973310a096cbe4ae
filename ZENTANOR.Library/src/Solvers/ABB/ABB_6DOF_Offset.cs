using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Numerics;
using static System.MathF;

using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Library.Solvers.Generic;
using static ZENTANOR.Library.Solvers.ABB.ABB_6DOF;

namespace ZENTANOR.Library.Solvers.ABB;

/// <summary>
/// The 6DOF kinematics solver for ABB robots with a shoulder offset.
/// </summary>
public partial class ABB_6DOF_Offset : ABB_6DOF
{
    /// <summary>
    /// The wrist axis may pass through zero on this solver, so callers must not assume A05 keeps
    /// one sign along a path.
    /// </summary>
    protected internal override bool WristCrossesZero => true;

    public override string Name => nameof(ABB_6DOF_Offset);

    /// <summary>
    /// The fixed-point sweep's pass budget.
    /// </summary>
    private const int FixedPointPasses = 50;

    /// <summary>
    /// The fixed point's convergence tolerance in degrees and in float-32 steps.
    /// </summary>
    private const float ConvergenceDeg = 1e-5f;
    private const float ConvergenceFloatSteps = 4f;

    /// <summary>
    /// A fixed point's residual is accepted once it is down to 0.1 mm.
    /// </summary>
    private const float AcceptResidualMm = 0.1f;

    /// <summary>
    /// The residual below which a seed needs no further polishing.
    /// </summary>
    private const float PolishResidualMm = 0.01f;

    /// <summary>
    /// The off-axis length that converts the flange orientation error into millimetres. Applied only
    /// inside the A05 ≈ 0 band, where the position residual alone cannot tell solution branches apart.
    /// </summary>
    private const float OrientationLeverMm = 10000f;

    /// <summary>
    /// A solution whose A06 lands this many degrees from the incoming seed is not trusted if a root
    /// closer to the seed is also accepted.
    /// </summary>
    private const float SeedJumpDeg = 10f;

    /// <summary>
    /// The alpha residual sweep's initial sample count.
    /// </summary>
    private const int ScanSteps = 36;

    protected override SimulationData InverseKinematicsNear(CartesianTarget target, Robot robot, IMotionGroup motionGroup, IMotion motion, SimulationData neighbour, Boolean step)
    {
        // Seed A06 from the incoming neighbour only when it is trustworthy: six joint values and
        // no out-of-reach flag.
        var neighbourValues = neighbour.JointData?.AxisValues;
        // A neighbour with any out-of-reach flag, missing joint data or a joint count other than
        // six yields NaN, which turns off every seed-based preference further on.
        var neighbourA06 = (neighbour.IsOutOfReach is null || Array.IndexOf(neighbour.IsOutOfReach, true) < 0)
            && neighbourValues is not null && neighbourValues.Length == 6
            ? neighbourValues[5]
            : Single.NaN;

        // Only A06 is carried over from the neighbour; the step flag is not passed on.
        return InverseKinematics(target, robot, motionGroup, motion, neighbourA06);
    }

    /// <summary>
    /// The flange point reached by the first five joints.
    /// </summary>
    private static Vector3 FlangePoint(IRobotProperties robotData, in JointSolution joints)
    {
        Span<float> angles = stackalloc float[] { joints.A01, joints.A02, joints.A03, joints.A04, joints.A05 };
        var point = robotData.AxisCenter[5];
        // Joints are applied from the wrist outward so that each rotation acts on the point
        // already moved by the joints beyond it.
        for (var i = 4; i >= 0; i--)
        {
            var radians = angles[i] * PI / 180f;
            // A01 turns with the sign of its axis direction while A02 to A06 turn against it; the
            // same sign rule appears in every forward pass here and must stay in step with the
            // joint solver.
            if (i > 0) radians = -radians;
            var rotation = (Matrix4x4)Transform.Rotation(radians, robotData.AxisDirection[i], robotData.AxisCenter[i]);
            point = Vector3.Transform(point, rotation);
        }
        return point;
    }

    /// <summary>
    /// Whether A05 lies in the wrist singularity band |sin A05| &lt; 0.01.
    /// </summary>
    private static bool InSingularBand(in JointSolution joints)
        => Abs(Sin(joints.A05 * PI / 180f)) < 0.01f;

    /// <summary>
    /// The direction of the forearm axis after the first three joints.
    /// </summary>
    private static Vector3 ForearmAxis(IRobotProperties robotData, in JointSolution joints)
    {
        Span<float> angles = stackalloc float[] { joints.A01, joints.A02, joints.A03 };
        var axis = robotData.AxisDirection[3];
        for (var i = 2; i >= 0; i--)
        {
            var radians = angles[i] * PI / 180f;
            if (i > 0) radians = -radians;
            // Only directions are rotated here, so the pivot is the origin and the axis centres
            // play no part.
            axis = Vector3.TransformNormal(axis, (Matrix4x4)Transform.Rotation(radians, robotData.AxisDirection[i], Vector3.Zero));
        }
        return axis;
    }

    /// <summary>
    /// The larger of the deviations of the flange X and Y axes from their targets.
    /// </summary>
    private static float FlangeAxesError(IRobotProperties robotData, in JointSolution joints, Vector3 targetX, Vector3 targetY)
    {
        Span<float> angles = stackalloc float[] { joints.A01, joints.A02, joints.A03, joints.A04, joints.A05, joints.A06 };
        // The flange X axis starts along negative Z and Y along positive Y; these must match the
        // frame the target axes are given in.
        var flangeX = new Vector3(0f, 0f, -1f);
        var flangeY = new Vector3(0f, 1f, 0f);
        for (var i = 5; i >= 0; i--)
        {
            var radians = angles[i] * PI / 180f;
            if (i > 0) radians = -radians;
            var rotation = (Matrix4x4)Transform.Rotation(radians, robotData.AxisDirection[i], Vector3.Zero);
            flangeX = Vector3.TransformNormal(flangeX, rotation);
            flangeY = Vector3.TransformNormal(flangeY, rotation);
        }
        // Both axes are unit vectors, so each error lies between 0 and 2 and the result is a chord
        // length, not an angle.
        return Max((flangeX - targetX).Length(), (flangeY - targetY).Length());
    }

    private static float FloatSpacing(float degrees)
    {
        var magnitude = Abs(degrees);
        // The gap to the next float above the magnitude, e.g. about 1.5e-5 at 180 degrees, sets
        // the smallest step an angle can still resolve.
        return BitIncrement(magnitude) - magnitude;
    }

    private static float WrapDegrees(float degrees)
    {
        // The C# remainder keeps the sign of the dividend, so -540 becomes -180 and 540 becomes
        // 180, and the result stays within -180 to 180.
        degrees %= 360f;
        if (degrees > 180f) degrees -= 360f;
        else if (degrees < -180f) degrees += 360f;
        return degrees;
    }

    /// <summary>
    /// The flange X direction for a tool rotation of <paramref name="a06Deg"/> about the normal.
    /// </summary>
    private static Vector3 FlangeXAt(float a06Deg, ref SolveContext context)
    {
        var rotation = Transform.Rotation(-a06Deg * PI / 180f, context.normal, Vector3.Zero);
        // The minus-X vector is put in the translation row and multiplied by the rotation to
        // rotate it about the normal; the rotation's own translation is zero because its pivot is
        // the origin.
        return Matrix4x4.Multiply(new Matrix4x4 { Translation = context.minusX, M44 = 1f }, (Matrix4x4)rotation).Translation;
    }

    private static Vector3 WristCenterAt(float a06Deg, ref SolveContext context)
        => context.footPoint - context.offset * FlangeXAt(a06Deg, ref context);

    private static JointSolution SolveAtWristCenter(Vector3 wristCenter, ref SolveContext context)
    {
        var frame = MatrixFrame.FromOriginXY(wristCenter, context.xAxis, context.yAxis, true);
        // Dividing by the offset makes the tool axis a unit vector only when the wrist centre came
        // from the offset-length step; a zero offset gives infinities.
        var toolAxis = (context.footPoint - wristCenter) / context.offset;
        return SolveJointsFromWristTarget(in frame, context.props, in context.dimsCopy, context.postureCopy, toolAxis);
    }

    private static JointSolution SolveAt(float a06Deg, ref SolveContext context)
        => SolveAtWristCenter(WristCenterAt(a06Deg, ref context), ref context);

    /// <summary>
    /// The flange position residual of a solution, plus the orientation error inside the singular band.
    /// </summary>
    private static float Residual(in JointSolution joints, ref SolveContext context)
    {
        // float.MaxValue lets unreachable trials lose every comparison without a special case.
        if (joints.OutOfReach) return float.MaxValue;

        var residual = (FlangePoint(context.props, in joints) - context.flangeTarget).Length();
        if (InSingularBand(in joints))
        {
            // With the 10000 mm lever an axis error of 1e-5 adds 0.1 mm, the same as the
            // acceptance limit, so inside the band orientation dominates branch choice.
            residual += OrientationLeverMm * FlangeAxesError(context.props, in joints, context.xAxis, context.yAxis);
        }
        return residual;
    }

    /// <summary>
    /// The projection of the forearm axis onto the normal × flange X direction; NaN when out of reach.
    /// </summary>
    private static float ForearmProjection(float a06Deg, ref SolveContext context)
    {
        var joints = SolveAt(a06Deg, ref context);
        if (joints.OutOfReach) return float.NaN;

        // The root of this projection is the A06 at which the forearm axis lies in the plane of
        // the normal and flange X.
        return Vector3.Dot(ForearmAxis(context.props, in joints), Vector3.Cross(context.normal, FlangeXAt(a06Deg, ref context)));
    }

    private static bool TryImprove(float seed, ref JointSolution bestSoFar, ref float bestResidualSoFar, ref SolveContext context)
    {
        if (!TryRootNear(seed, out var atRoot, out var rootResidual, ref context)) return false;

        if (rootResidual < bestResidualSoFar)
        {
            bestSoFar = atRoot;
            bestResidualSoFar = rootResidual;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Brackets the nearest sign change of the forearm projection around <paramref name="seed"/> by
    /// widening steps, then bisects it.
    /// </summary>
    private static bool TryRootNear(float seed, out JointSolution atRoot, out float rootResidual, ref SolveContext context)
    {
        atRoot = default;
        rootResidual = float.MaxValue;

        var seedValue = ForearmProjection(seed, ref context);
        // An unreachable seed gives no sign to compare against, so no bracket is tried.
        if (!float.IsFinite(seedValue)) return false;

        var lo = seed;
        var clo = seedValue;
        var hi = float.NaN;
        var chi = float.NaN;
        var lastUp = seed;
        var lastDown = seed;
        var edgeUp = false;
        var edgeDown = false;

        // Steps of 0.5, 1, 2, 4, 8 and 16 degrees are probed on both sides, so the bracket can
        // reach at most 16 degrees from the seed.
        for (var stepSize = 0.5f; stepSize <= 16f && float.IsNaN(hi); stepSize *= 2f)
        {
            for (var side = 0; side < 2; side++)
            {
                // Once a side has hit the reach edge, larger steps on that side would only land
                // farther outside.
                if (side == 0 ? edgeUp : edgeDown) continue;

                var probe = side == 0 ? seed + stepSize : seed - stepSize;
                var value = ForearmProjection(probe, ref context);
                if (!float.IsFinite(value))
                {
                    // Walk back to the edge of the reachable interval
                    var inside = side == 0 ? lastUp : lastDown;
                    var outside = probe;
                    // 24 halvings shrink a 16 degree gap below 1e-5 degrees.
                    for (var k = 0; k < 24; k++)
                    {
                        var mid = 0.5f * (inside + outside);
                        if (float.IsFinite(ForearmProjection(mid, ref context))) inside = mid;
                        else outside = mid;
                    }
                    probe = inside;
                    value = ForearmProjection(inside, ref context);
                    if (side == 0) edgeUp = true;
                    else edgeDown = true;
                }

                // Sign returns 0 for an exact zero, so a probe landing on a root also counts as a
                // sign change.
                if (float.IsFinite(value) && Sign(value) != Sign(seedValue))
                {
                    hi = probe;
                    chi = value;
                    break;
                }

                if (side == 0) lastUp = probe;
                else lastDown = probe;
            }
        }

        if (float.IsNaN(hi)) return false;

        for (var k = 0; k < 40 && Abs(hi - lo) > 1e-6f; k++)
        {
            var mid = 0.5f * (lo + hi);
            var value = ForearmProjection(mid, ref context);
            // An unreachable midpoint stops the bisection and keeps the bracket found so far.
            if (!float.IsFinite(value)) break;

            if (Sign(value) == Sign(clo))
            {
                lo = mid;
                clo = value;
            }
            else
            {
                hi = mid;
                chi = value;
            }
        }

        // The end with the smaller projection is taken rather than the midpoint, so the returned
        // angle is one that was actually evaluated.
        var root = Abs(clo) <= Abs(chi) ? lo : hi;
        atRoot = SolveAt(root, ref context);
        rootResidual = Residual(in atRoot, ref context);
        return !atRoot.OutOfReach;
    }

    /// <summary>
    /// Replaces an accepted solution that jumped far from the A06 seed with an accepted root closer to it.
    /// </summary>
    private static void PreferSeedBranch(ref SolveContext context)
    {
        // Runs only with a finite seed and an accepted best that lies more than 10 degrees from
        // it; the replacement must also be accepted and lie closer to the seed.
        if (float.IsFinite(context.a06Seed)
            && !context.best.OutOfReach
            && context.bestResidual <= AcceptResidualMm
            && Abs(WrapDegrees(context.best.A06 - context.a06Seed)) > SeedJumpDeg
            && TryRootNear(WrapDegrees(context.a06Seed), out var nearSeed, out var nearResidual, ref context)
            && nearResidual <= AcceptResidualMm
            && Abs(WrapDegrees(nearSeed.A06 - context.a06Seed)) < Abs(WrapDegrees(context.best.A06 - context.a06Seed)))
        {
            context.best = nearSeed;
            context.bestResidual = nearResidual;
        }
    }

    private static float ResidualAt(float seed, out JointSolution joints, ref SolveContext context)
    {
        joints = SolveAt(seed, ref context);
        return Residual(in joints, ref context);
    }

    private static float ReachMarginAt(float a06Deg, ref SolveContext context)
        => ArmReachMargin(WristCenterAt(a06Deg, ref context), in context.dimsCopy, context.shoulderOffset);

    /// <summary>
    /// Bisects a sign-change bracket and keeps its root if it beats the best solution so far.
    /// </summary>
    private static void BisectBracket(float lo, float clo, float hi, ref SolveContext context)
    {
        for (var k = 0; k < 40 && Abs(hi - lo) > 1e-6f; k++)
        {
            var mid = 0.5f * (lo + hi);
            var value = ForearmProjection(mid, ref context);
            if (!float.IsFinite(value))
            {
                // Here an unreachable midpoint is treated as the far side, which assumes the
                // reachable part starts at lo.
                hi = mid;
            }
            else if (Sign(value) == Sign(clo))
            {
                lo = mid;
                clo = value;
            }
            else
            {
                hi = mid;
            }
        }

        // The midpoint is used because chi is not tracked in this loop.
        var root = 0.5f * (lo + hi);
        var joints = SolveAt(root, ref context);
        var residual = Residual(in joints, ref context);
        if (residual < context.bestResidual)
        {
            context.bestResidual = residual;
            context.best = joints;
            context.bestSeed = root;
        }
    }

    /// <summary>
    /// Bisects between the arc centre and an unreachable angle for the edge of the reachable interval.
    /// </summary>
    private static float ReachableEdge(float outside, out float cEdge, ref SolveContext context, ref EdgeState edge)
    {
        // The search starts from the arc centre, which must be reachable and must match the centre
        // value held in the edge state.
        var inside = context.arcCenter;
        cEdge = edge.cCenter;
        for (var k = 0; k < 24; k++)
        {
            var mid = 0.5f * (inside + outside);
            var value = ForearmProjection(mid, ref context);
            if (float.IsFinite(value))
            {
                inside = mid;
                cEdge = value;
            }
            else
            {
                outside = mid;
            }
        }
        return inside;
    }

    /// <summary>
    /// Auto layout lets the runtime order the fields; the struct is passed by ref and never
    /// marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct SolveContext
    {
        public Vector3 normal;
        public Vector3 minusX;
        public Vector3 footPoint;
        public float offset;
        public Vector3 xAxis;
        public Vector3 yAxis;
        public IRobotProperties props;
        public ArmDimensions dimsCopy;
        public string postureCopy;
        public Vector3 flangeTarget;
        public float a06Seed;
        public JointSolution best;
        public float bestResidual;
        public float shoulderOffset;
        public float bestSeed;
        public float arcCenter;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct EdgeState
    {
        public float cCenter;
    }
}
