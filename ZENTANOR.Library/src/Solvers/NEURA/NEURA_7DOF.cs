/*
 * Computes inverse and forward kinematics for a seven-axis arm whose third joint value comes
 * straight from the target's redundancy angle. InverseKinematics first calls BuildWristTarget,
 * which folds base, tool, external axes and root frame into a wrist-point target. It then solves
 * the arm from triangle geometry selected by posture bits, rotates helper frames through the
 * solved joints to find A1, and reads the last three joints from dot products between that rotated
 * frame and the target axes. ForwardKinematics rotates each axis frame into every downstream
 * frame, applies external-axis transforms through ApplyExternalAxesFk, and builds a posture string
 * with GetStatusfromAxis. That string uses the same three-character wrist-elbow-shoulder layout
 * that DecodeStatusBits reads, so IK and FK postures round-trip.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime;
using ZENTANOR.Library.Solvers.Generic;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Extensions;
using ZENTANOR.Core.Primitives;
using Enums = ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using static ZENTANOR.Library.Solvers.Generic.Solver;

namespace ZENTANOR.Library.Solvers.NEURA
{
    /// <summary>
    /// Solver for seven-axis arms, with a wrist-point inverse solution and a frame-chaining forward
    /// solution; the only state it holds across calls is a per-thread memo of axis frames.
    /// </summary>
    public class NEURA_7DOF : Solver
    {
        /// <summary>
        /// Delegates to the shared helper; the posture strings produced and read in this class put
        /// the wrist bit in the first character.
        /// </summary>
        protected internal override string WristFlipped(string posture) => FirstDigitWristFlipped(posture);

        /// <summary>
        /// Elbow mechanical reference sign from robot geometry (J4 vs J2).
        /// </summary>
        protected static float ElbowSign(IRobotProperties robotData) =>
            Vector3.Dot(robotData.AxisDirection[3], robotData.AxisDirection[1]) < 0f ? -1f : 1f;

        public override string Name => "NEURA_7DOF";
        public override string VariablePrefix => "NEURA";

        /// <summary>
        /// Returns null when the robot or its properties are null; otherwise it always returns
        /// data, falling back to a rest pose with every out-of-reach flag set when J2 or J4 cannot
        /// be solved.
        /// </summary>
        public override SimulationData InverseKinematics(CartesianTarget target, Robot robot, IMotionGroup motionGroup, IMotion? motion = null)
        {
            IRobotProperties? robotData = robot?.Properties;
            if (robotData == null) return null;
            Tool tool = robotData.ToolDictionary[motionGroup.ToolID];

            // Link lengths use only the Z components of the axis centres: shoulder height, upper
            // arm from index 1 to 3, forearm from 3 to 5, and wrist-to-flange from 5 to 6. Any X/Y
            // offset between these centres does not enter the solution.
            float l_B = robotData.AxisCenter[1].Z;
            float l_D = robotData.AxisCenter[3].Z - robotData.AxisCenter[1].Z;
            float l_rod = robotData.AxisCenter[5].Z - robotData.AxisCenter[3].Z;
            float l_E = robotData.AxisCenter[6].Z - robotData.AxisCenter[5].Z;

            // The redundancy angle in degrees becomes radians and is used directly as the third
            // joint, for example 90 becomes π/2.
            float p = target.Redundancy * MathF.PI / 180;

            // Combined NEURA IK preamble: base+tool (TCP) frame inversion, A04 translation compose,
            // target matrix load, tool-type TCP correction, wrist CS construction, and Z offset compose.
            Matrix4x4 target0n = BuildWristTarget(target, robotData, tool, motionGroup, l_E, out Matrix4x4 offsetM);
            // wp is the wrist point, which every arm-joint calculation below works from.
            Vector3 wp = MatrixFrame.Origin(in target0n);

            (int shoulderStatus, int elbowStatus, int wristStatus) = DecodeStatusBits(target.Posture);
            float A1 = 0, A2 = 0, A3 = 0;

            bool ikFault = false;

            // Calculation for axis 3.
            float l_z = MathF.Sqrt( wp.X * wp.X + wp.Y * wp.Y );
            float l_z_B = wp.Z - l_B;
            float solTriapriA = MathF.Sqrt( l_z_B * l_z_B + l_z * l_z );
            float triA = l_D;
            float triB = l_rod;
            float triC = solTriapriA;
            // Half-angle form of Heron's formula: area is the inradius r, and 2·atan(r/(s−c)) is
            // the interior angle between the upper arm and forearm. Example: sides 3, 4 and 5 give
            // s=6 and r=1, so the angle is 2·atan(1)=π/2. A wrist beyond reach makes the product
            // negative and the square root NaN. A fully stretched arm gives 0/0, which is also
            // NaN.
            float semiPerimeter = ( triA + triB + triC ) / 2;
            float area = MathF.Sqrt((semiPerimeter - triA) * (semiPerimeter - triB) * (semiPerimeter - triC) / semiPerimeter);
            float E_big_delta_3 = 2 * MathF.Atan( area / ( semiPerimeter - triC ) );
            // Only the elbow bit changes the result here: elbow 1 gives π minus the triangle
            // angle, and elbow 0 gives π plus it. With an angle of π/2, elbow 1 gives 90° and
            // elbow 0 gives 270°, which is wrapped to −90° later. Status values other than 0 or 1
            // match no branch, and A3 stays 0.
            if ( elbowStatus == 1 & shoulderStatus == 0 ) {
                A3 = ( E_big_delta_3 * -1 ) + MathF.PI;
            } else if ( elbowStatus == 0 & shoulderStatus == 0 ) {
                A3 = MathF.PI + E_big_delta_3;
            } else if ( elbowStatus == 0 & shoulderStatus == 1 ) {
                A3 = MathF.PI + E_big_delta_3;
            } else if ( elbowStatus == 1 & shoulderStatus == 1 ) {
                A3 = MathF.PI - E_big_delta_3;
            }


            // Calculation for axis 2.
            float triAngle1 = A3 - MathF.PI / 2;
            float l_rod_h = l_rod * MathF.Sin(triAngle1);
            float l_rod_i = l_rod * MathF.Abs( MathF.Cos( triAngle1 ) );
            float h_uppArm = l_D - l_rod_h;
            float z_direction_diference = wp.Z - l_B;
            // The cross component is scaled by cos(p), so the redundancy rotation shrinks the
            // in-plane forearm offset: p=0 keeps it at 4, while p=90° makes it 0. l_prime is then
            // the in-plane shoulder-to-wrist distance, 5 in the example.
            float h3_2 = l_rod_i * MathF.Sin( MathF.PI / 2 - p );
            float l_prime = MathF.Sqrt( h3_2 * h3_2 + h_uppArm * h_uppArm );
            // Rounding tolerance for the arcsine grows with the squared ratio of total arm length
            // to l_prime, capped at 0.01. Example: 7/5=1.4 gives 1.96e-6.
            float lambdaRatio = (triB + triA) / l_prime;
            float lambdaPropBand = MathF.Min(lambdaRatio * lambdaRatio * 1e-06f, 0.01f);
            float hypothenusePrim = MathF.Atan2(h_uppArm, MathF.Abs(h3_2));
            // rawRatio is the sine of the elevation from the shoulder to the wrist. AsinBounded
            // snaps small overshoots to ±π/2 and returns NaN for real ones.
            float rawRatio = z_direction_diference / l_prime;
            float E_delta_prim = AsinBounded(rawRatio, lambdaPropBand);
            // Each posture combination picks one of two formulas, depending on whether the cross
            // component h3_2 is positive. With p between −90° and 90°, h3_2 is never negative, so
            // only a zero or a redundancy beyond ±90° selects the second formula. Status values
            // outside 0 or 1 leave A2 at 0.
            if ( elbowStatus == 1 & shoulderStatus == 0 ) {
                A2 = h3_2 > 0 ? hypothenusePrim - E_delta_prim : MathF.PI - hypothenusePrim - E_delta_prim;
            } else if ( elbowStatus == 0 & shoulderStatus == 1 ) {
                A2 = h3_2 > 0 ? ( -hypothenusePrim + E_delta_prim ) : MathF.PI + hypothenusePrim + E_delta_prim;
            } else if ( elbowStatus == 0 & shoulderStatus == 0 ) {
                A2 = h3_2 > 0 ? MathF.PI - hypothenusePrim - E_delta_prim : hypothenusePrim - E_delta_prim;
            } else if ( elbowStatus == 1 & shoulderStatus == 1 ) {
                A2 = h3_2 > 0 ? MathF.PI + hypothenusePrim + E_delta_prim : (-hypothenusePrim + E_delta_prim);
            }

            // NaN from the triangle step or from AsinBounded passes into A2 or A3, so this single
            // check covers both failure paths.
            ikFault = float.IsNaN(A2) || float.IsNaN(A3);
            // Fall back to a rest pose when J2/J3 are unsolvable.
            if (ikFault)
            {
                // Rest values are still in radians here; the frame rotations below and the A1
                // calculation run with them.
                A2 = -MathF.PI / 2f;
                A3 = MathF.PI / 2f;
            }

            // NEURA_MATH: elbow sign = sign(dot(v3,v1)); mechanical joint angle = solved_angle * elbowSign
            float elbowSign = ElbowSign(robotData);
            // The sign is applied after A2 has been solved, so A2 uses the unsigned angle while
            // the frame rotation about J4 uses the mechanical sign.
            A3 *= elbowSign;


            // NEURA_MATH: transform accumulation — each forward kinematic transform applied right-to-left.
            Matrix4x4 cs0 = MatrixFrame.TranslationFrame(robotData.AxisCenter[5]);
            MatrixFrame.AxisFrameSlot[] memo = _axisFrameMemo ??= new MatrixFrame.AxisFrameSlot[4];
            Matrix4x4 cs1 = MatrixFrame.FromOriginNormalMemo(ref memo[0], robotData.AxisCenter[0], robotData.AxisDirection[0]);
            Matrix4x4 cs2 = MatrixFrame.FromOriginNormalMemo(ref memo[1], robotData.AxisCenter[1], robotData.AxisDirection[1]);
            Matrix4x4 cs3 = MatrixFrame.FromOriginNormalMemo(ref memo[2], robotData.AxisCenter[2], robotData.AxisDirection[2]);
            Matrix4x4 cs4 = MatrixFrame.FromOriginNormalMemo(ref memo[3], robotData.AxisCenter[3], robotData.AxisDirection[3]);


            // Rotations go from the shoulder outward. Each one turns only the frames beyond its
            // axis, and each later axis uses a frame already moved by the earlier rotations.
            // Swapping the order would rotate about stale axes. cs1 is not rotated because A1 is
            // not known yet.
            Matrix4x4 trans1 = (Matrix4x4)Transform.Rotation(A2, MatrixFrame.ZAxis(in cs2), MatrixFrame.Origin(in cs2));
            MatrixFrame.Apply(ref cs0, in trans1);
            MatrixFrame.Apply(ref cs3, in trans1);
            MatrixFrame.Apply(ref cs4, in trans1);

            Matrix4x4 trans2 = (Matrix4x4)Transform.Rotation(p, MatrixFrame.ZAxis(in cs3), MatrixFrame.Origin(in cs3));
            MatrixFrame.Apply(ref cs0, in trans2);
            MatrixFrame.Apply(ref cs4, in trans2);

            Matrix4x4 trans3 = (Matrix4x4)Transform.Rotation(A3, MatrixFrame.ZAxis(in cs4), MatrixFrame.Origin(in cs4));
            MatrixFrame.Apply(ref cs0, in trans3);



            // Calculation for axis 1.
            Vector3 A1_apply_current = MatrixFrame.Origin(in cs0);
            Vector3 A1_apply_current_2 = wp;
            float atan1 = MathF.Atan2( A1_apply_current.Y, A1_apply_current.X );
            float atan2 = MathF.Atan2( A1_apply_current_2.Y, A1_apply_current_2.X );
            A1 = atan2 - atan1;

            Matrix4x4 trans4 = (Matrix4x4)Transform.Rotation(A1, MatrixFrame.ZAxis(in cs1), MatrixFrame.Origin(in cs1));

            // After A1 is applied, cs0 fully represents the arm's frame at the wrist, and the
            // wrist joints are measured against it.
            MatrixFrame.Apply(ref cs0, in trans4);

            // Axis 5, 6 and 7
            Vector3 xAxisTarget = MatrixFrame.XAxis(in target0n);
            Vector3 yAxisTarget = MatrixFrame.YAxis(in target0n);
            Vector3 zAxisTarget = MatrixFrame.ZAxis(in target0n);

            // The first three dot products are the target Z axis expressed in cs0 coordinates (x,
            // y, z). The next two are the target Y and X components along cs0's Z.
            float cosE = Vector3.Dot(
                MatrixFrame.XAxis(in cs0),
                zAxisTarget
                );

            float cosEpsilon =
                Vector3.Dot(
                MatrixFrame.YAxis(in cs0),
                zAxisTarget
                );

            float sinE =
                Vector3.Dot(
                MatrixFrame.ZAxis(in cs0),
                zAxisTarget
                );

            float sinEpsilon =
                Vector3.Dot(
                MatrixFrame.ZAxis(in cs0),
                yAxisTarget
                );

            float sinBeta =
                Vector3.Dot(
                MatrixFrame.ZAxis(in cs0),
                xAxisTarget
                );

            // hypo is the length of the target Z projected onto cs0's XY plane. Dividing by this
            // positive value leaves atan2 unchanged unless hypo is 0, where it yields NaN. E_zeta
            // is the angle between cs0 Z and target Z, in the range 0 to π.
            float hypo = MathF.Sqrt(cosE * cosE + cosEpsilon * cosEpsilon);

            float E_delta = MathF.Atan2(sinEpsilon / hypo, sinBeta / hypo);
            float E_zeta =  MathF.Atan2(hypo, sinE);
            float E_psi = MathF.Atan2(cosEpsilon / hypo, cosE / hypo);

            // Below 0.01, which is about 0.57° between the Z axes, the projected components are
            // too small to use. E_psi is recomputed without the division, and E_delta comes from
            // WristDecomposition.Alpha instead.
            if (hypo < 0.01f)
            {
                E_psi = MathF.Atan2(cosEpsilon, cosE);
                E_delta = WristDecomposition.Alpha(
                MatrixFrame.XAxis(in cs0),
                MatrixFrame.YAxis(in cs0),
                MatrixFrame.ZAxis(in cs0),
                xAxisTarget,
                yAxisTarget,
                E_psi,
                E_zeta);
            }

            // The two wrist solutions: bit 0 keeps psi and zeta and uses π−delta, and bit 1 adds π
            // to psi and negates zeta and delta. Example: delta=30° gives 150° for bit 0 and −30°
            // for bit 1. Because zeta is at least 0, bit 0 yields a non-negative J6 and bit 1 a
            // non-positive one, matching GetStatusfromAxis.
            float E_psi_2 = E_psi;
            float E_zeta_2 = E_zeta;
            float E_delta_2 = (E_delta * -1) + MathF.PI;

            if (wristStatus == 1)
            {
                E_psi_2 = MathF.PI + E_psi;
                E_zeta_2 = (-E_zeta);
                E_delta_2 = (E_delta * -1);
            }
            // Converting p back to degrees recovers the input redundancy value.
            A1 = A1 / MathF.PI * 180;
            p = p / MathF.PI * 180;
            A2 = A2 / MathF.PI * 180;
            A3 = A3 / MathF.PI * 180;
            E_psi_2 = E_psi_2 / MathF.PI * 180;
            E_zeta_2 = E_zeta_2 / MathF.PI * 180;
            E_delta_2 = E_delta_2 / MathF.PI * 180;

            // Unsolvable arm: fall back to a rest pose.
            if (ikFault)
            {
                // A1 keeps its computed value and A2 stays at −90° from the earlier fallback; the
                // remaining joints are overridden here.
                p = 0f;
                A3 = 0f;
                E_psi_2 = 0f;
                E_zeta_2 = 1e-8f;
                E_delta_2 = 0f;
            }

            // Joint order is A1, A2, redundancy, A3, then the three wrist angles. Each value gets
            // at most one ±360° shift: 270 becomes −90 and −200 becomes 160. Exactly ±180 is kept,
            // and anything beyond ±540 would stay outside the range.
            float[] jVal = {A1,A2,p,A3,E_psi_2,E_zeta_2,E_delta_2};
            for (int i = 0; i < jVal.Length; ++i)
                if (jVal[i] > 180) jVal[i] = jVal[i] - 360;
                else if (jVal[i] < -180) jVal[i] = jVal[i] + 360;

            var data = new SimulationData();
            if (ikFault)
            {
                // On failure, one flag per axis centre is set to true; on success the array is
                // left untouched.
                data.IsOutOfReach = new bool[robotData.AxisCenter.Length];
                for (int i = 0; i < data.IsOutOfReach.Length; i++)
                {
                    data.IsOutOfReach[i] = true;
                }
            }
            data.JointData = new JointTarget
            {
                AxisValues = jVal,
                Speed = target.Speed,
                ExternalAxisValues = target.ExternalAxisValues
            };
            // The unmodified target is stored as the Cartesian data; offsetM carries the
            // positioner-adjusted target matrix, and HasOffset is set on every path.
            data.CartesianData = target;
            data.OffsetMatrix = offsetM;
            data.HasOffset = true;
            data.Motion = motion;
            data.ToolID = motionGroup.ToolID;
            return data;
        }
        protected internal override bool TryGetLinkFrameFkAngles(JointTarget target, IRobotProperties robotData, Span<float> radians,
            out LinkFrameFkTraits traits)
        {
            // traits is assigned before the length check, so callers get it even on failure. The
            // first seven axis values are converted to radians, for example 90 becomes π/2, and
            // any extra entries are ignored.
            traits = new LinkFrameFkTraits { HasAgv = true };
            if (radians.Length < 7 || target.AxisValues.Length < 7) return false;
            for (int i = 0; i < 7; i++) radians[i] = target.AxisValues[i] * MathF.PI / 180f;
            return true;
        }

        /// <summary>
        /// Returns null, with a log line, when properties are missing or the axis count does not
        /// match the number of axis centres.
        /// </summary>
        public override SimulationData ForwardKinematics(JointTarget target, Robot robot, IMotionGroup motionGroup, IMotion? motion, List<List<CoordinateSystem>>? visualizationXForms = null)
        {
            IRobotProperties? robotData = robot?.Properties;

            if (robotData == null) { Logging.WriteLine("Null reference found. Make sure that you are awaiting all async calls.", ""); return null; }

            Tool tool = robotData.ToolDictionary[motionGroup.ToolID];


            // cs0 is the motion group's base frame. The Euler object read from the TCP supplies
            // both the TCP offset (X, Y, Z) and its orientation (A, B, C in degrees).
            CoordinateSystem cs0 = new CoordinateSystem(motionGroup.Base.BaseFrame.Matrix);
            CoordinateSystem robotRootCs = new CoordinateSystem(robotData.RootCS);
            Euler eulerGrandOrientation = new Euler(tool.TCP);


            // The check compares against the axis-centre count, while the frame arrays and loops
            // below read exactly seven entries.
            if (target.AxisValues.Length != robotData.AxisCenter.Length)
            {
                Logging.WriteLine("Mismatch of axis command. Make sure to use n-DOF axis motions with n-DOF robots.", "");
                return null;
            }

            CoordinateSystem[] cs = new CoordinateSystem[7];
            for (int i = 0; i < 7; i++)
            {
                cs[i] = new CoordinateSystem(robotData.AxisCenter[i], robotData.AxisDirection[i]);
            }

            // Wrist Grand Orientation          --> Euler Angles (Aa, Ba, Gamma).
            // NEURA_MATH: compose flange orientation matrix from euler angles (Aa→Ba→Gamma applied right-to-left)
            float phi = (float)((MathF.PI * eulerGrandOrientation.A) / 180);
            float theta = (float)((MathF.PI * eulerGrandOrientation.B) / 180);
            float psi = (float)((MathF.PI * eulerGrandOrientation.C) / 180);

            // The TCP offset is added in world coordinates to the flange centre before any
            // rotation, and the axes start world-aligned. Each following rotation then uses cs7's
            // own axes as left by the previous one.
            CoordinateSystem cs7 = new CoordinateSystem(new Vector3( robotData.AxisCenter[6].X + eulerGrandOrientation.X,
                                                                     robotData.AxisCenter[6].Y + eulerGrandOrientation.Y,
                                                                     robotData.AxisCenter[6].Z + eulerGrandOrientation.Z   ),
                                                                     new Vector3(1,0,0),
                                                                     new Vector3(0,1,0),
                                                                     true);
            // Apply orientation as rotation transforms about axis_7.
            // NEURA_MATH: apply orientation as RZ(Aa) · RY(Ba) · RX(Gamma) rotation transforms on cs7
            Transform transForm1 = Transform.Rotation(phi, cs7.ZAxis, cs7.Origin);
            cs7.Transform(transForm1);

            Transform transForm2 = Transform.Rotation(theta, cs7.YAxis, cs7.Origin);
            cs7.Transform(transForm2);

            Transform transForm3 = Transform.Rotation( psi, cs7.XAxis, cs7.Origin);
            cs7.Transform(transForm3);


            // An external tool discards the TCP offset and orientation and uses the world as base,
            // so the chain ends at the bare flange centre.
            if (tool.ToolType == Enums.FrameType.External)
            {
                cs7 = new CoordinateSystem(robotData.AxisCenter[6],new Vector3(1, 0, 0),new Vector3(0, 1, 0), true);
                cs0 = CoordinateSystem.WorldXY;
            }
            // Base-to-world transform applied to all results at the end; ApplyExternalAxesFk can
            // replace it when a rotary positioner is present.
            Transform CS0toWorldXY = Transform.CSToCS(cs0, CoordinateSystem.WorldXY);


            // This point starts at the wrist centre and is moved only by the first four joints, so
            // it tracks the same wrist point the IK solves for. GetStatusfromAxis uses it for the
            // shoulder bit.
            Vector3 axis4_center = robotData.AxisCenter[5];
            InitializeVisualizationXForms(visualizationXForms, target, robotData);
            bool hasPositioner = false;
            CoordinateSystem positionerWorldFrame = CoordinateSystem.WorldXY;
            // Runs before the joint loop so the visualization lists exist and the root frame
            // already reflects rails, positioners or an AGV.
            ApplyExternalAxesFk(robotData, target, cs0, robotRootCs, positionerWorldFrame, ref CS0toWorldXY, ref hasPositioner, visualizationXForms);

            // NEURA_MATH: FK loop — apply each rotation transform from axis_normal and origin to all downstream CS frames
            CoordinateSystem tr0Positioner = CoordinateSystem.WorldXY; // A1 frame
            // Each joint rotates about its own frame, which earlier joints have already moved, and
            // the rotation is applied to every downstream frame. Example: joint 0 moves cs[1..6],
            // visualization entries 1 to 7, and the TCP frame. The main visualization list has
            // eight entries, so j<8 stays in range for seven axes.
            for (int i = 0; i < 7; i++)
            {
                float computeRadian = (target.AxisValues[i] * (float)Math.PI / 180);
                Transform transform = Transform.Rotation(computeRadian, cs[i].Normal, cs[i].Origin);

                for (int j = i + 1; j <= 6; j++)
                {
                    cs[j].Transform(transform);
                }

                if (visualizationXForms != null)
                {
                    for (int j = i + 1; j < 8; j++)
                        visualizationXForms[0][j].Transform(transform);
                }

                cs7.Transform(transform);
                if (i == 0) tr0Positioner.Transform(transform);
                if (i <= 3) axis4_center = axis4_center.Transform(transform);
            }

            // The flange/TCP frame is placed first by the robot root frame and then by the
            // base-to-world transform; this order keeps the root mounting inside the base frame.
            CoordinateSystem robotCsResult = new CoordinateSystem(cs7);
            Transform csToWorldXYResult = Transform.CSToCS(CoordinateSystem.WorldXY, robotRootCs);
            robotCsResult.Transform(csToWorldXYResult);
            robotCsResult.Transform(CS0toWorldXY);

            if (visualizationXForms != null)
            {
                for (int i = 0; i < visualizationXForms.Count; i++)
                {
                    for (int j = 0; j < visualizationXForms[i].Count; j++)
                    {
                        // Only the robot's own list (index 0) gets the root-frame transform;
                        // external-axis lists are already in base coordinates and only get the
                        // base-to-world step.
                        if (i == 0) visualizationXForms[i][j].Transform(csToWorldXYResult);
                        visualizationXForms[i][j].Transform(CS0toWorldXY);
                    }
                }
            }

            // The posture string has the same layout DecodeStatusBits reads, so feeding this
            // target back into InverseKinematics selects the same configuration.
            string stringAxis = GetStatusfromAxis(robot, target.AxisValues, axis4_center, tr0Positioner);

            // Compute parent = basePositioner * robotCs
            Matrix4x4 parent;
            // With a positioner, the parent frame is the robot result re-expressed through the
            // accumulated positioner rotation; otherwise it is the robot result itself.
            if (hasPositioner)
            {
                CoordinateSystem parentCs = new CoordinateSystem(robotCsResult);
                parentCs.Transform(Transform.CSToCS(positionerWorldFrame, CoordinateSystem.WorldXY));
                parent = parentCs.GetMatrix4x4;
            }
            else
            {
                parent = robotCsResult; // no positioner — parent = robot world CS
            }

            return new SimulationData
            {
                JointData = target,
                CartesianData = new CartesianTarget
                {
                    Posture = stringAxis,
                    Position = new CartesianPosition
                    {
                        Matrix = robotCsResult,
                        Reference = Enums.CartesianReference.Absolute,
                        Parent = parent
                    },
                    Redundancy = target.AxisValues[robotData.RedundancyIndex],
                },
                Motion = motion,
                ToolID = motionGroup.ToolID,
            };
        }

        /// <summary>
        /// Parses the NEURA IK posture into (shoulder, elbow, wrist) bits.
        /// Posture string is [wrist][elbow][shoulder], each bit a '0'/'1' character.
        /// </summary>
        private static (int shoulder, int elbow, int wrist) DecodeStatusBits(string posture)
        {
            // Defaults apply to null or any length other than 3. Each character minus '0' gives
            // its digit, so a non-digit character produces a value that no IK branch matches.
            int shoulder = 0, elbow = 1, wrist = 0;
            if (posture != null && posture.Length == 3)
            {
                shoulder = posture[2] - '0';
                elbow = posture[1] - '0';
                wrist = posture[0] - '0';
            }
            return (shoulder, elbow, wrist);
        }

        /// <summary>
        /// Returns <c>asin(ratio)</c> as float, clipping to ±π/2 when the NaN is caused by a small
        /// floating-point overshoot. A real NaN is returned only when the ratio genuinely exceeds
        /// <paramref name="roundingBand"/> beyond the [-1, 1] envelope — matching legacy behavior where
        /// only genuinely unsolvable projections reach the fail-fast rest-pose branch.
        /// </summary>
        private static float AsinBounded(float ratio, float roundingBand)
        {
            // Example with band 0.01: 1.005 returns π/2, while 1.02 returns NaN. A NaN input fails
            // both comparisons and Asin returns NaN.
            if (ratio > 1f)
            {
                return ratio <= 1f + roundingBand ? MathF.PI / 2f : float.NaN;
            }
            if (ratio < -1f)
            {
                return ratio >= -1f - roundingBand ? -MathF.PI / 2f : float.NaN;
            }
            return MathF.Asin(ratio);
        }

        /// <summary>
        /// Each thread has its own array, starting null on every thread, so it is created lazily in
        /// InverseKinematics and never shared between concurrent solves.
        /// </summary>
        [ThreadStatic]
        private static MatrixFrame.AxisFrameSlot[]? _axisFrameMemo;

        /// <summary>
        /// Builds the wrist target matrix (0→7 translated by A04 then rotated to the tool/target CS)
        /// in one pass.
        /// </summary>
        private Matrix4x4 BuildWristTarget(CartesianTarget target, IRobotProperties robotData, Tool tool,
            IMotionGroup motionGroup, float a04Length, out Matrix4x4 offsetM)
        {
            // offsetM starts as the raw target matrix; only rotary positioner branches below add
            // transforms to it.
            offsetM = target.Position.Matrix;

            // The base-class helper derives four matrices from the base frame and TCP; M_s is
            // later used as the radial offset for rotary positioners.
            var (M_0, M_s, M_invss, M_invT) = GetIkPreambleWithToolInverse(motionGroup.Base.BaseFrame.GetMatrix(), tool.TCP.GetMatrix());
            // Translation of −l_E along Z, which backs the target off from the flange to the wrist
            // centre once it is mapped into the target frame.
            Matrix4x4 M_A04 = MatrixFrame.TranslationFrame(new Vector3(0, 0, a04Length * -1));
            Matrix4x4 M_target = target.Position.Matrix;

            // For an external tool, the target is re-expressed through the base and tool matrices,
            // and M44 is forced to 1. M_invss and M_0 then become identity, so the steps below add
            // no base or tool offset of their own.
            if (tool.ToolType == Enums.FrameType.External)
            {
                Matrix4x4 M_worldTarget = M_target;
                Matrix4x4 M_tt = Matrix4x4.Identity;
                MatrixFrame.Apply(ref M_worldTarget, MatrixFrame.CsToCs(in M_tt, in M_0));
                Matrix4x4 M_w = MatrixFrame.CsToCs(in M_worldTarget, in M_invss);
                M_w.M44 = 1; // force valid homogeneous
                M_target = M_w;
                M_invss = Matrix4x4.Identity;
                M_0 = Matrix4x4.Identity;
            }

            // The wrist frame takes its origin from M_invss and its X/Y axes from the target, so
            // the −l_E offset is mapped along the target orientation.
            Matrix4x4 M_wristCs = MatrixFrame.FromOriginXY(
                MatrixFrame.Origin(in M_invss),
                MatrixFrame.XAxis(in M_target),
                MatrixFrame.YAxis(in M_target), true);
            Matrix4x4 M_t_toWrist = MatrixFrame.CsToCsWithInverse(in M_invss, in M_invT, in M_wristCs);
            MatrixFrame.Apply(ref M_A04, in M_t_toWrist);

            // The offset between the target origin and the M_invss origin is then added as a plain
            // translation, placing the wrist point relative to the actual target.
            Vector3 zOffset = MatrixFrame.Origin(in M_target) - MatrixFrame.Origin(in M_invss);
            Matrix4x4 zOffsetCs = Matrix4x4.CreateTranslation(zOffset);
            MatrixFrame.Apply(ref M_A04, in zOffsetCs);

            M_target = M_A04;
            // Copies taken before the external-axis loop, because the linear-rail and AGV branches
            // keep modifying M_0.
            Matrix4x4 group_base = M_0, radial_offset = M_s;
            Matrix4x4 positionerBase = Matrix4x4.Identity;
            bool hasPositionerBase = false;

            if (robotData.ExternalAxes != null && robotData.ExternalAxes.Length > 0)
            {
                // off indexes the flat external-axis value array, and each axis advances it by its
                // own DOF count.
                int off = 0;
                for (int k = 0; k < robotData.ExternalAxes.Length; k++)
                {
                    var ea = robotData.ExternalAxes[k];
                    if (ea.AxisType == Enums.ExternalAxisType.LinearRail)
                    {
                        // A rail moves the robot, so the target is shifted by −v along the rail's
                        // Z axis and then into the rail's mounting frame. The same shift goes into
                        // positionerBase.
                        Vector3 motionAxis = Vector3.Normalize(MatrixFrame.ZAxis(in ea.Orientation[0]));
                        float v = GetExternalAxisValue(target.ExternalAxisValues, off);
                        Matrix4x4 subMd = Matrix4x4.CreateTranslation(motionAxis.X * -v, motionAxis.Y * -v, motionAxis.Z * -v);
                        Matrix4x4 M_toPos = MatrixFrame.ChangeBasis(Matrix4x4.Identity, ea.Position.Matrix);
                        MatrixFrame.Apply(ref M_0, in subMd);
                        MatrixFrame.Apply(ref M_0, in M_toPos);
                        MatrixFrame.Apply(ref positionerBase, in subMd);
                        MatrixFrame.Apply(ref positionerBase, in M_toPos);
                    }
                    else if (ea.AxisType == Enums.ExternalAxisType.RotarySingle)
                    {
                        // A single rotary positioner turns the workpiece, so the target is rotated
                        // about the positioner axis, which is first placed by the radial offset.
                        // offsetM receives the same rotation so the stored offset follows the
                        // workpiece.
                        float th = GetExternalAxisValue(target.ExternalAxisValues, off) / 180 * MathF.PI;
                        Matrix4x4 M_cs = ea.Orientation[0];
                        Matrix4x4 M_rad = MatrixFrame.CsToCs(in radial_offset, Matrix4x4.Identity);
                        MatrixFrame.Apply(ref M_cs, in M_rad);
                        Matrix4x4 M_rot = (Matrix4x4)Transform.Rotation(th, MatrixFrame.ZAxis(in M_cs), MatrixFrame.Origin(in M_cs));
                        MatrixFrame.Apply(ref M_target, in M_rot);
                        MountOnPositioner(ref M_target, in group_base, ref hasPositionerBase, ea.Position.Matrix);
                        Matrix4x4 M_outWorld = MatrixFrame.ChangeBasis(in radial_offset, Matrix4x4.Identity);
                        MatrixFrame.Apply(ref offsetM, in M_outWorld);
                        MatrixFrame.Apply(ref offsetM, in M_rad);
                        MatrixFrame.Apply(ref offsetM, in M_rot);
                    }
                    else if (ea.AxisType == Enums.ExternalAxisType.RotaryDouble)
                    {
                        // For a double positioner, the second axis frame is first rotated by the
                        // first axis (R1) before R2 is built about it, so R2 turns about the
                        // already tilted axis.
                        float t1 = GetExternalAxisValue(target.ExternalAxisValues, off) / 180 * MathF.PI;
                        float t2 = GetExternalAxisValue(target.ExternalAxisValues, off + 1) / 180 * MathF.PI;
                        Matrix4x4 A1 = ea.Orientation[0];
                        Matrix4x4 M_rad = MatrixFrame.CsToCs(in radial_offset, Matrix4x4.Identity);
                        MatrixFrame.Apply(ref A1, in M_rad);
                        Matrix4x4 A2 = ea.Orientation[1];
                        MatrixFrame.Apply(ref A2, in M_rad);
                        Matrix4x4 R1 = (Matrix4x4)Transform.Rotation(t1, MatrixFrame.ZAxis(in A1), MatrixFrame.Origin(in A1));
                        MatrixFrame.Apply(ref A2, in R1);
                        MatrixFrame.Apply(ref M_target, in R1);
                        Matrix4x4 R2 = (Matrix4x4)Transform.Rotation(t2, MatrixFrame.ZAxis(in A2), MatrixFrame.Origin(in A2));
                        MatrixFrame.Apply(ref M_target, in R2);
                        MountOnPositioner(ref M_target, in group_base, ref hasPositionerBase, ea.Position.Matrix);
                        Matrix4x4 M_worldOff = MatrixFrame.ChangeBasis(in radial_offset, Matrix4x4.Identity);
                        MatrixFrame.Apply(ref offsetM, in M_worldOff);
                        MatrixFrame.Apply(ref offsetM, in M_rad);
                        MatrixFrame.Apply(ref offsetM, in R1);
                        MatrixFrame.Apply(ref offsetM, in R2);
                    }
                    else if (ea.AxisType == Enums.ExternalAxisType.AGV)
                    {
                        // The AGV pose is applied to its orientation frame as a heading rotation
                        // about world Z at the origin and then an (x, y) translation; the result
                        // is folded into M_0 and positionerBase.
                        Matrix4x4 M = ea.Orientation[0];
                        float x = GetExternalAxisValue(target.ExternalAxisValues, off);
                        float y = GetExternalAxisValue(target.ExternalAxisValues, off + 1);
                        float th = GetExternalAxisValue(target.ExternalAxisValues, off + 2) * MathF.PI / 180;
                        Matrix4x4 T = Matrix4x4.CreateTranslation(new Vector3(x, y, 0));
                        Matrix4x4 R = (Matrix4x4)Transform.Rotation(th, Vector3.UnitZ, new Vector3(0, 0, 0));
                        MatrixFrame.Apply(ref M, in R);
                        MatrixFrame.Apply(ref M, in T);
                        Matrix4x4 M_toPos = MatrixFrame.CsToCs(in M, Matrix4x4.Identity);
                        MatrixFrame.Apply(ref M_0, in M_toPos);
                        MatrixFrame.Apply(ref positionerBase, in M_toPos);
                    }
                    off += GetDofCount(ea.AxisType);
                }
            }

            // hasPositionerBase changes only inside MountOnPositioner; when it is set,
            // positionerBase replaces M_0 as the frame the target is moved out of.
            Matrix4x4 M_invGroup = hasPositionerBase ? positionerBase : M_0;
            Matrix4x4 M_final = MatrixFrame.ChangeBasis(in M_invGroup, Matrix4x4.Identity);
            MatrixFrame.Apply(ref M_target, in M_final);

            Matrix4x4 M_rootInv = robotData.RootCS;
            // A non-identity root frame needs one more mapping into robot-root coordinates;
            // identity is skipped because it would change nothing.
            if (!M_rootInv.IsIdentity)
            {
                Matrix4x4 M_rootInvWorld = robotData.RootCS;
                Matrix4x4 M_ww = Matrix4x4.Identity;
                Matrix4x4 M_toRoot = MatrixFrame.CsToCs(in M_rootInvWorld, in M_ww);
                MatrixFrame.Apply(ref M_target, in M_toRoot);
            }
            return M_target;
        }

        /// <summary>Allocates and nests the visualization-transform lists.</summary>
        private static void InitializeVisualizationXForms(List<List<CoordinateSystem>>? visualizationXForms, JointTarget target, IRobotProperties robotData)
        {
            // Clearing first means repeated calls do not append more lists. Index 0 gets one frame
            // per joint plus one, and each external axis gets one frame per geometry part.
            if (visualizationXForms == null) return;
            visualizationXForms.Clear();
            var mainList = new List<CoordinateSystem>();
            for (int i = 0; i < target.AxisValues.Length + 1; i++) mainList.Add(new CoordinateSystem());
            visualizationXForms.Add(mainList);
            if (robotData.ExternalAxes != null)
            {
                foreach (var ext in robotData.ExternalAxes)
                {
                    var eaList = new List<CoordinateSystem>();
                    for (int i = 0; i < ext.Geometry.Length; i++) eaList.Add(new CoordinateSystem());
                    visualizationXForms.Add(eaList);
                }
            }
        }

        /// <summary>
        /// Applies external-axis rotations/translations onto the robot CS frames and the base offset inverse.
        /// </summary>
        private static void ApplyExternalAxesFk(IRobotProperties robotData, JointTarget target,
            CoordinateSystem baseCs, CoordinateSystem robotRootCs, CoordinateSystem positionerWorldFrame,
            ref Transform invertedBaseShift, ref bool hasPositioner, List<List<CoordinateSystem>>? visualizationXForms)
        {
            // Each external axis writes to list i+1, because list 0 belongs to the arm; when the
            // list argument is non-null, each rail needs at least two entries and each double
            // positioner at least three.
            if (robotData.ExternalAxes == null) return;
            int axisOffset = 0;
            for (int i = 0; i < robotData.ExternalAxes.Length; i++)
            {
                ExternalAxis extAx = robotData.ExternalAxes[i];
                if (extAx.AxisType == Enums.ExternalAxisType.LinearRail)
                {
                    Vector3 externalAxis = Vector3.Normalize(new CoordinateSystem(extAx.Orientation[0]).Normal);
                    float deltaVal = GetExternalAxisValue(target.ExternalAxisValues, axisOffset);
                    robotRootCs.Transform(Transform.ChangeBasis(new CoordinateSystem(extAx.Position.Matrix), new CoordinateSystem()));
                    Transform transform = Transform.Translation(externalAxis * deltaVal);
                    robotRootCs.Transform(transform);
                    if (visualizationXForms != null)
                    {
                        // NEURA_MATH: accumulate external-axis FK transform into visualization CS frame
                        CoordinateSystem front = new CoordinateSystem();
                        front.Transform(transform);
                        visualizationXForms[i + 1][0] = front;
                        visualizationXForms[i + 1][1] = new CoordinateSystem();
                    }
                }
                else if (extAx.AxisType == Enums.ExternalAxisType.RotarySingle)
                {
                    // A rotary positioner does not move the robot. It rotates positionerWorldFrame
                    // about its axis, expressed in world through the base, and marks hasPositioner
                    // for the parent calculation in ForwardKinematics.
                    float th = GetExternalAxisValue(target.ExternalAxisValues, axisOffset) / 180 * MathF.PI;
                    CoordinateSystem extCs0 = new CoordinateSystem(extAx.Position.Matrix.Clone());
                    CoordinateSystem extCs2 = new CoordinateSystem(extAx.Orientation[0].Clone());
                    Transform rootToWorld = Transform.CSToCS(new CoordinateSystem(baseCs), CoordinateSystem.WorldXY);
                    CoordinateSystem extCs2InCs0 = new CoordinateSystem();
                    extCs2InCs0.Transform(rootToWorld);
                    if (visualizationXForms != null)
                        visualizationXForms[i + 1][1] = extCs2InCs0;
                    extCs2.Transform(rootToWorld);
                    Transform transOr = Transform.Rotation(th * 1, extCs2.Normal, extCs2.Origin);
                    CoordinateSystem extAx2Radial = new CoordinateSystem(extAx.Orientation[0].Clone());
                    extAx2Radial.Transform(Transform.CSToCS(baseCs, CoordinateSystem.WorldXY));
                    Transform transRadial = Transform.Rotation(th * 1, extAx2Radial.Normal, extAx2Radial.Origin);
                    positionerWorldFrame.Transform(transRadial);
                    hasPositioner = true;
                    if (visualizationXForms != null)
                    {
                        CoordinateSystem extCs2Rotated = new CoordinateSystem();
                        extCs2Rotated.Transform(rootToWorld);
                        extCs2Rotated.Transform(transOr);
                        visualizationXForms[i + 1][0] = extCs2Rotated;
                    }
                    // The root frame takes the positioner's mounting and the current base shift.
                    // The shift is then replaced by a world-to-world transform, so
                    // ForwardKinematics no longer applies the base frame separately, and a
                    // previous axis's visualization list (index i when i>0) is moved by the
                    // mounting transform.
                    Transform rootToHalo = Transform.CSToCS(extCs0, CoordinateSystem.WorldXY);
                    robotRootCs.Transform(rootToHalo);
                    robotRootCs.Transform(invertedBaseShift);
                    if (i > 0 && visualizationXForms != null)
                        foreach (var s in visualizationXForms[i]) s.Transform(rootToHalo);
                    invertedBaseShift = Transform.CSToCS(CoordinateSystem.WorldXY, CoordinateSystem.WorldXY);
                }
                else if (extAx.AxisType == Enums.ExternalAxisType.RotaryDouble)
                {
                    float th1 = GetExternalAxisValue(target.ExternalAxisValues, axisOffset) / 180 * MathF.PI;
                    float th2 = GetExternalAxisValue(target.ExternalAxisValues, axisOffset + 1) / 180 * MathF.PI;
                    CoordinateSystem extCs0 = new CoordinateSystem(extAx.Position.Matrix.Clone());
                    CoordinateSystem extCs1 = new CoordinateSystem(extAx.Orientation[0].Clone());
                    CoordinateSystem extCs2 = new CoordinateSystem(extAx.Orientation[1].Clone());
                    Transform rootToWorld = Transform.CSToCS(new CoordinateSystem(baseCs), CoordinateSystem.WorldXY);
                    CoordinateSystem extCs1InWorld = new CoordinateSystem();
                    extCs1InWorld.Transform(rootToWorld);
                    if (visualizationXForms != null)
                        visualizationXForms[i + 1][0] = extCs1InWorld;
                    extCs1.Transform(rootToWorld);
                    extCs2.Transform(rootToWorld);
                    // The second axis is rotated by the first axis angle before its own rotation
                    // is built, so th2 always turns about the tilted axis; the visualization
                    // frames store each stage.
                    Transform transOr = Transform.Rotation(th1 * 1, extCs1.Normal, extCs1.Origin);
                    extCs2.Transform(transOr);
                    CoordinateSystem extCs2InWorld = new CoordinateSystem();
                    extCs2InWorld.Transform(rootToWorld);
                    extCs2InWorld.Transform(transOr);
                    if (visualizationXForms != null)
                        visualizationXForms[i + 1][1] = extCs2InWorld;
                    Transform transOr2 = Transform.Rotation(th2 * 1, extCs2.Normal, extCs2.Origin);
                    CoordinateSystem extCs2Final = new CoordinateSystem();
                    extCs2Final.Transform(rootToWorld);
                    extCs2Final.Transform(transOr);
                    extCs2Final.Transform(transOr2);
                    if (visualizationXForms != null)
                        visualizationXForms[i + 1][2] = extCs2Final;
                    CoordinateSystem extAx1Radial = new CoordinateSystem(extAx.Orientation[0].Clone());
                    CoordinateSystem extAx2Radial = new CoordinateSystem(extAx.Orientation[1].Clone());
                    Transform rootToWorldRad = Transform.CSToCS(baseCs, CoordinateSystem.WorldXY);
                    extAx1Radial.Transform(rootToWorldRad);
                    extAx2Radial.Transform(rootToWorldRad);
                    Transform transRadial1 = Transform.Rotation(th1 * 1, extAx1Radial.Normal, extAx1Radial.Origin);
                    extAx2Radial.Transform(transRadial1);
                    Transform transRadial2 = Transform.Rotation(th2 * 1, extAx2Radial.Normal, extAx2Radial.Origin);
                    // Both rotations accumulate into positionerWorldFrame in the same order as the
                    // physical chain: first axis, then second.
                    positionerWorldFrame.Transform(transRadial1);
                    positionerWorldFrame.Transform(transRadial2);
                    hasPositioner = true;
                    Transform rootToHalo = Transform.CSToCS(extCs0, CoordinateSystem.WorldXY);
                    robotRootCs.Transform(rootToHalo);
                    robotRootCs.Transform(invertedBaseShift);
                    if (i > 0 && visualizationXForms != null)
                        foreach (var s in visualizationXForms[i]) s.Transform(rootToHalo);
                    invertedBaseShift = Transform.CSToCS(CoordinateSystem.WorldXY, CoordinateSystem.WorldXY);
                }
                else if (extAx.AxisType == Enums.ExternalAxisType.AGV)
                {
                    float x_val = GetExternalAxisValue(target.ExternalAxisValues, axisOffset);
                    float y_val = GetExternalAxisValue(target.ExternalAxisValues, axisOffset + 1);
                    float th = GetExternalAxisValue(target.ExternalAxisValues, axisOffset + 2);
                    Transform transVer = Transform.Translation(new Vector3(x_val, y_val, 0));
                    // The heading rotation pivots about the translated point (x, y, 0), so the AGV
                    // turns in place after moving; the angle is in degrees.
                    Transform transRad = Transform.Rotation(th * MathF.PI / 180, Vector3.UnitZ, new Vector3(x_val, y_val, 0));
                    robotRootCs.Transform(transVer);
                    robotRootCs.Transform(transRad);
                    if (visualizationXForms != null)
                    {
                        CoordinateSystem haloVis = new CoordinateSystem();
                        haloVis.Transform(transVer);
                        haloVis.Transform(transRad);
                        visualizationXForms[i + 1][0] = haloVis;
                    }
                }
                axisOffset += GetDofCount(extAx.AxisType);
            }
        }

        /// <summary>
        /// This method accepts the axis values and normal positions and outputs a status string
        /// </summary>
        /// <param name="robot">Robot containing the axis magnitude</param>
        /// <param name="axisValues">Axis values in degrees</param>
        /// <param name="wristPt">Wrist point</param>
        /// <param name="a01Cs">A01 Coordinate system</param>
        /// <returns></returns>
        public string GetStatusfromAxis(Robot robot, float[] axisValues, System.Numerics.Vector3 wristPt, CoordinateSystem a01Cs)
        {
            // Returns an empty string when properties are missing. axisValues needs at least six
            // entries.
            IRobotProperties? robotData = robot?.Properties;
            if (robotData == null) return "";
            int shoulderStatus = 0, elbowStatus = 0, wristStatus = 0;
            Transform inverseCs0 = Transform.ChangeBasis(CoordinateSystem.WorldXY, a01Cs);


            // Shoulder bit: 0 when the wrist point lies on the non-negative X side of the A1
            // frame, 1 otherwise.
            if (wristPt.Transform(inverseCs0).X >= 0) shoulderStatus = 0;
            else shoulderStatus = 1;

            // Elbow bit uses the same mechanical sign as the IK. An IK elbow bit of 1 yields J4
            // times sign in [0, 180], so it reads back as 1 here.
            if (axisValues[3] * ElbowSign(robotData) < 0) elbowStatus = 0;
            else elbowStatus = 1;

            if (axisValues[5] >= 0) wristStatus = 0;
            else wristStatus = 1;

            // Order is wrist, elbow, shoulder. Example: wrist point at X=−0.2, J4=30° with sign
            // +1, and J6=−10° give "111".
            return wristStatus.ToString() + elbowStatus.ToString() + shoulderStatus.ToString();
        }

        /// <summary>
        /// This method accepts the axis values in degrees and return Turn string.
        /// </summary>
        /// <param name="axisValues"> Axis values in degrees </param>
        /// <returns></returns>
        public string GetTurnfromAxis(float[] axisValues)
        {
            // Only exactly six values are accepted, so a seven-axis joint array from this solver
            // returns an empty string.
            if (axisValues.Length != 6)
            {
                Logging.WriteLine("Axis values should be 6. Returning 0.", "");
                return "";
            }
            else
            {
                string T1 = "0", T2 = "0", T3 = "0", T4 = "0", T5 = "0", T6 = "0";

                // A negative axis value sets its character to "1", and the string is built last
                // axis first. Example: {−10, 5, 0, 0, 0, −1} gives "100001".
                if (axisValues[0] < 0) T1 = "1";
                if (axisValues[1] < 0) T2 = "1";
                if (axisValues[2] < 0) T3 = "1";
                if (axisValues[3] < 0) T4 = "1";
                if (axisValues[4] < 0) T5 = "1";
                if (axisValues[5] < 0) T6 = "1";

                return  T6 + T5 + T4 + T3 + T2 + T1;
            }
        }
       
        /// <summary>
        /// Each solver instance creates its own collision checker when it is constructed.
        /// </summary>
        public override ICollisionCheck CollisionCheck { get; } = new Collision.CollisionCheck_6DOF();
    }
}
