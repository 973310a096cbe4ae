using System;
using System.Numerics;
using static System.MathF;

using ZENTANOR.Core.Interfaces;
using ZENTANOR.Library.Solvers.Generic;

namespace ZENTANOR.Library.Solvers.ABB;

/// <summary>
/// The joint solve with the flange offset: the wrist center lies the offset away from the flange normal, in a
/// direction that turns with A06, so A06 is searched until the solved joints put the forearm in the plane of the
/// normal and that direction.
/// </summary>
public partial class ABB_6DOF_Offset
{
    /// <inheritdoc />
    protected override JointSolution SolveJoints(in Matrix4x4 targetM, IRobotProperties robotData, in ArmDimensions dims, string posture, float a06Seed)
    {
        // Without an offset the closed form is exact.
        if (dims.A06Offset == 0f)
            return base.SolveJoints(in targetM, robotData, in dims, posture, a06Seed);

        // The target frame stands A04Length behind the flange on its normal.
        Vector3 normal = Vector3.Normalize(MatrixFrame.ZAxis(in targetM));
        var context = new SolveContext
        {
            normal = normal,
            xAxis = MatrixFrame.XAxis(in targetM),
            yAxis = MatrixFrame.YAxis(in targetM),
            minusX = -MatrixFrame.XAxis(in targetM),
            footPoint = MatrixFrame.Origin(in targetM),
            offset = dims.A06Offset,
            props = robotData,
            dimsCopy = dims,
            postureCopy = posture,
            flangeTarget = MatrixFrame.Origin(in targetM) + normal * dims.A04Length,
            a06Seed = a06Seed,
            bestResidual = float.MaxValue,
            bestSeed = float.NaN,
            shoulderOffset = SignedA01Offset(in dims, posture),
        };

        // Fixed point: A06 decides the wrist center, the wrist center the joints, the joints A06 again. It starts at
        // the seed, else at the A06 of the solve without the offset.
        JointSolution plain = base.SolveJoints(in targetM, robotData, in dims, posture, a06Seed);
        float a06 = float.IsFinite(a06Seed) ? a06Seed : plain.OutOfReach ? 0f : plain.A06;
        for (int pass = 0; pass < FixedPointPasses; pass++)
        {
            JointSolution joints = SolveAt(a06, ref context);
            if (joints.OutOfReach) break;
            float step = Abs(WrapDegrees(joints.A06 - a06));
            a06 = joints.A06;
            if (step <= Max(ConvergenceDeg, ConvergenceFloatSteps * FloatSpacing(a06))) break;
        }
        Keep(a06, ref context);

        // Polish on the root of the forearm projection next to the fixed point.
        if (context.bestResidual > PolishResidualMm)
            TryImprove(a06, ref context.best, ref context.bestResidual, ref context);

        if (context.bestResidual > AcceptResidualMm)
            Sweep(a06, ref context);

        PreferSeedBranch(ref context);

        if (context.bestResidual <= AcceptResidualMm)
            return context.best;

        // No A06 puts the flange on the target: the arm stays where the plain solve left it, the wrist parked.
        return new JointSolution(plain.A01, plain.A02, plain.A03, 0f, 1e-8f, 0f, true);
    }

    /// <summary>
    /// Keeps the solution at an A06 if it beats the best so far.
    /// </summary>
    private static void Keep(float a06Deg, ref SolveContext context)
    {
        float residual = ResidualAt(a06Deg, out JointSolution joints, ref context);
        if (residual < context.bestResidual)
        {
            context.bestResidual = residual;
            context.best = joints;
            context.bestSeed = a06Deg;
        }
    }

    /// <summary>
    /// Samples a whole turn of A06 from <paramref name="start"/> and bisects every sign change of the forearm
    /// projection; where the arm reaches only part of the turn, the edges of the reachable arc close the brackets.
    /// </summary>
    private static void Sweep(float start, ref SolveContext context)
    {
        const float step = 360f / ScanSteps;
        Span<float> angle = stackalloc float[ScanSteps + 1];
        Span<float> value = stackalloc float[ScanSteps + 1];
        float bestMargin = float.NegativeInfinity;
        float lowestResidual = float.MaxValue;
        float lowestAt = start;
        for (int k = 0; k <= ScanSteps; k++)
        {
            angle[k] = start + k * step;
            value[k] = ForearmProjection(angle[k], ref context);
            if (!float.IsFinite(value[k])) continue;

            // The reachable sample deepest inside the arm's reach centers the reachable arc.
            float margin = ReachMarginAt(angle[k], ref context);
            if (margin > bestMargin)
            {
                bestMargin = margin;
                context.arcCenter = angle[k];
            }
            float residual = ResidualAt(angle[k], out _, ref context);
            if (residual < lowestResidual)
            {
                lowestResidual = residual;
                lowestAt = angle[k];
            }
        }

        // Nothing within reach on the whole turn.
        if (float.IsNegativeInfinity(bestMargin)) return;

        var edge = new EdgeState { cCenter = ForearmProjection(context.arcCenter, ref context) };
        for (int k = 0; k < ScanSteps; k++)
        {
            bool here = float.IsFinite(value[k]);
            bool next = float.IsFinite(value[k + 1]);
            if (here && next && Sign(value[k]) != Sign(value[k + 1]))
            {
                BisectBracket(angle[k], value[k], angle[k + 1], ref context);
            }
            else if (here != next)
            {
                // The arc ends between the samples: its edge against the center brackets a root when the signs differ.
                float edgeAngle = ReachableEdge(here ? angle[k + 1] : angle[k], out float cEdge, ref context, ref edge);
                if (Sign(cEdge) != Sign(edge.cCenter))
                    BisectBracket(context.arcCenter, edge.cCenter, edgeAngle, ref context);
            }
        }

        // The sample nearest the target seeds one more root search.
        TryImprove(lowestAt, ref context.best, ref context.bestResidual, ref context);
    }
}
