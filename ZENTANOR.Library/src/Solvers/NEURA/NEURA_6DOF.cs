/*
 * Solves inverse and forward kinematics for a six-axis arm whose link lengths come from the Z
 * coordinates of its zero-pose axis centers, with optional linear rail, one- or two-joint rotary
 * positioner and AGV external axes. InverseKinematics gets a wrist-center frame from
 * BuildWristTarget, solves axes 2 and 3 from a triangle of the two arm links, takes axis 1 from
 * the yaw still missing after posing them, and reads axes 4 to 6 from dot products between the
 * posed frame and the target orientation. ForwardKinematics turns each axis in base-to-tip order,
 * then applies root, group and external-axis placement built by ApplyExternalAxesFk, and reads the
 * posture with GetStatusfromAxis. Postures are three-character strings of wrist, elbow and arm
 * bits that DecodeStatusBits reads back in the same layout. Angles are degrees on the public
 * surface and radians inside.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using System;
using System.Collections.Generic;
using System.Numerics;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers.Collision;
using ZENTANOR.Library.Solvers.Generic;
using ZENTANOR.Core.Geometry.Extensions;

namespace ZENTANOR.Library.Solvers.NEURA
{
    /// <summary>
    /// Its only static state is the per-thread frame cache below; no instance data is kept between
    /// calls apart from the collision checker.
    /// </summary>
    public class NEURA_6DOF : Solver
    {
        /// <summary>
        /// Created once per solver instance by the property initializer and returned on every read.
        /// </summary>
        public override ICollisionCheck CollisionCheck { get; } = new CollisionCheck_6DOF();

        /// <summary>
        /// [ThreadStatic] gives each thread its own three-slot array, allocated on that thread's
        /// first InverseKinematics call, so concurrent solves never share the slots for axes 1 to
        /// 3.
        /// </summary>
        [ThreadStatic]
        private static MatrixFrame.AxisFrameSlot[] _axisFrameMemo;

        /// <summary>
        /// The posture strings here carry the wrist bit in their first character: GetStatusfromAxis
        /// writes it first and DecodeStatusBits reads posture[0] as the spine bit.
        /// </summary>
        protected internal override string WristFlipped(string posture)
        {
            return Solver.FirstDigitWristFlipped(posture);
        }

        public override string Name => "NEURA_6DOF";
        public override string VariablePrefix => "NEURA";

        /// <summary>
        /// Returns null when the robot or its properties are missing; otherwise an unreachable
        /// target still yields a result, with every axis flagged. Link lengths are Z differences of
        /// zero-pose axis centers: upper arm from center 1 to 2, lower arm from 2 to 4, and
        /// a04Length from 4 to 5, the wrist-center-to-flange step.
        /// </summary>
        public override SimulationData InverseKinematics(CartesianTarget target, Robot robot, IMotionGroup motionGroup, IMotion motion = null)
        {
            IRobotProperties robotData = robot?.Properties;
            if (robotData is null) return null;

            Tool tool = robotData.ToolDictionary[motionGroup.ToolID];
            float rootHeight = robotData.AxisCenter[1].Z;
            float upperArmLength = robotData.AxisCenter[2].Z - robotData.AxisCenter[1].Z;
            float lowerArmLength = robotData.AxisCenter[4].Z - robotData.AxisCenter[2].Z;
            float a04Length = robotData.AxisCenter[5].Z - robotData.AxisCenter[4].Z;

            // The wrist frame comes back with base, external axes and root frame removed; the
            // radius below is measured from the Z axis through the origin.
            Matrix4x4 wristM = BuildWristTarget(target, robotData, tool, motionGroup, a04Length, out Matrix4x4 offsetM);
            Vector3 wristPt = MatrixFrame.Origin(in wristM);

            (int s1, int s2, int s3) = DecodeStatusBits(target.Posture);
            int armPosture = s1;
            int elbowPosture = s2;
            int spinePosture = s3;

            float axis1Radians = 0;
            float axis2Radians = 0;
            float axis3Radians = 0;
            bool isOutOfReach = false;

            // distanceZ_Rot is the wrist's horizontal distance from that Z axis and distanceRoot
            // its height above the shoulder at axis center 1.
            float distanceZ_Rot = MathF.Sqrt(wristPt.X * wristPt.X + wristPt.Y * wristPt.Y);
            float distanceRoot = wristPt.Z - rootHeight;

            // hDist is the shoulder-to-wrist side of a triangle whose other sides are the two
            // links. area is the inradius r = sqrt((s-a)(s-b)(s-c)/s), and tan(C/2) = r/(s-c)
            // gives theta, the angle between the links. Example: a = b = 1, hDist = 1.414 give s =
            // 1.707, r = 0.293, s - hDist = 0.293, theta = 2·atan(1) = 90°. Past full reach the
            // product under the root goes negative and gives NaN; at exactly full reach r/(s -
            // hDist) is 0/0, also NaN.
            float hDist = MathF.Sqrt(distanceRoot * distanceRoot + distanceZ_Rot * distanceZ_Rot);
            float a = upperArmLength;
            float b = lowerArmLength;
            float s = (b + a + hDist) / 2;
            float area = MathF.Sqrt((s - b) * (s - a) * (s - hDist) / s);
            float theta = 2 * MathF.Atan(area / (s - hDist));

            // Only the elbow bit changes the result: elbow 1 gives pi - theta, elbow 0 gives pi +
            // theta, whatever the arm bit. With theta = 90°, elbow 1 gives 90° and elbow 0 gives
            // 270°, which the wrap at the end turns into -90°; GetStatusfromAxis reads that sign
            // back as the same elbow bit. Bits other than 0 and 1 match no branch and leave axis 3
            // at 0.
            if (elbowPosture == 1 & armPosture == 0)
            {
                axis3Radians = theta * -1 + MathF.PI;
            }
            else if (elbowPosture == 0 & armPosture == 0)
            {
                axis3Radians = MathF.PI + theta;
            }
            else if (elbowPosture == 0 & armPosture == 1)
            {
                axis3Radians = MathF.PI + theta;
            }
            else if (elbowPosture == 1 & armPosture == 1)
            {
                axis3Radians = MathF.PI - theta;
            }

            // axis3 rotation is actually standing with the arm up as 90 deg (or pi/2 rad)
            float axis3Zero = axis3Radians - MathF.PI / 2;
            // offset3Y and offset3Z split the lower link against the upper one for the chosen axis
            // 3, and aiR rebuilds the shoulder-to-wrist distance from them, equal to hDist up to
            // rounding for either elbow. Example: axis 3 = 90° gives axis3Zero = 0, offset3Y = 0,
            // offset3Z = b, horizApp = a and aiR = sqrt(a² + b²). offset3Z is an absolute value,
            // never negative.
            float offset3Y = lowerArmLength * MathF.Sin(axis3Zero);
            float offset3Z = lowerArmLength * MathF.Abs(MathF.Cos(axis3Zero));

            float horizApp = upperArmLength - offset3Y;

            float hDistAxis5 = wristPt.Z - rootHeight;
            float aiR = MathF.Sqrt(offset3Z * offset3Z + horizApp * horizApp);
            // theta2argCompare is full-stretch length over aiR; its square times 1e-6, capped at
            // 0.01, is how far AsinBounded lets rounding push the sine ratio past ±1. Example: a =
            // b = 1 and aiR = 1.414 give 1.414, square 2, band 2e-6.
            float theta2argCompare = (upperArmLength + lowerArmLength) / aiR;
            float roundingBand = MathF.Min((theta2argCompare * theta2argCompare) * 1e-6f, 1e-2f);
            // axis1Adjustment is atan2 of horizApp over offset3Z, and axis2BaseAngle the elevation
            // of the wrist above shoulder height; each case below combines the two into axis 2.
            // Example: a = b = 1 at a right angle gives axis1Adjustment = 45°.
            float axis1Adjustment = MathF.Atan2(horizApp, MathF.Abs(offset3Z));

            // NaN when the ratio lies beyond ±1 by more than the band; that NaN reaches axis 2 and
            // trips the reach check below.
            float axis2BaseAngle = AsinBounded(hDistAxis5 / aiR, roundingBand);

            // elbow up positive, elbow down negative, right posture 180 as straight, forward status is 1
            if (elbowPosture == 1 & armPosture == 0)
            {
                // Because offset3Z is an absolute value, the second branch of each case runs only
                // when it is exactly zero or NaN.
                if (offset3Z > 0)
                {
                    axis2Radians = axis1Adjustment - axis2BaseAngle;
                }
                else
                {
                    axis2Radians = MathF.PI - axis1Adjustment - axis2BaseAngle;
                }
            }
            else if (elbowPosture == 0 & armPosture == 1)
            {
                if (offset3Z > 0)
                {
                    axis2Radians = -axis1Adjustment + axis2BaseAngle;
                }
                else
                {
                    axis2Radians = MathF.PI - axis1Adjustment - axis2BaseAngle;
                }
            }
            else if (elbowPosture == 0 & armPosture == 0)
            {
                if (offset3Z > 0)
                {
                    axis2Radians = MathF.PI * 1 - axis1Adjustment - axis2BaseAngle;
                }
                else
                {
                    axis2Radians = axis1Adjustment - axis2BaseAngle;
                }
            }
            else if (elbowPosture == 1 & armPosture == 1)
            {
                if (offset3Z > 0)
                {
                    axis2Radians = MathF.PI + axis1Adjustment + axis2BaseAngle;
                }
                else
                {
                    axis2Radians = axis1Adjustment - axis2BaseAngle;
                }
            }

            // Check if axis values are non-finite
            if (float.IsNaN(axis2Radians) || float.IsNaN(axis3Radians))
            {
                // Fallback pose (axis 2 at -90°, axis 3 at 90°) so the frame construction below
                // still runs; axis 3 and the wrist are overwritten again after the degree
                // conversion.
                isOutOfReach = true;
                axis2Radians = -MathF.PI / 2;
                axis3Radians = MathF.PI / 2;
            }

            // baseFrame starts as a bare translation to the zero-pose wrist center (axis center
            // 4); rotations 2 and 3 carry it to where the solved arm puts the wrist.
            Matrix4x4 baseFrame = MatrixFrame.TranslationFrame(robotData.AxisCenter[4]);
            // Slots 0 to 2 are handed to FromOriginNormalMemo by ref for the frames of axis
            // centers 0 to 2.
            MatrixFrame.AxisFrameSlot[] memo = _axisFrameMemo ?? (_axisFrameMemo = new MatrixFrame.AxisFrameSlot[3]);
            Matrix4x4 cs1 = MatrixFrame.FromOriginNormalMemo(ref memo[0], robotData.AxisCenter[0], robotData.AxisDirection[0]);
            Matrix4x4 cs2 = MatrixFrame.FromOriginNormalMemo(ref memo[1], robotData.AxisCenter[1], robotData.AxisDirection[1]);
            Matrix4x4 cs3 = MatrixFrame.FromOriginNormalMemo(ref memo[2], robotData.AxisCenter[2], robotData.AxisDirection[2]);

            // axis 2 rotates
            Matrix4x4 rot2 = (Matrix4x4)Transform.Rotation(axis2Radians, MatrixFrame.ZAxis(in cs2), MatrixFrame.Origin(in cs2));
            // cs3 must follow axis 2 before rot3 is built, since axis 3's pivot rides on the upper
            // link; built from the unmoved cs3, rot3 would turn about the zero-pose elbow.
            MatrixFrame.Apply(ref baseFrame, in rot2);
            MatrixFrame.Apply(ref cs3, in rot2);

            // axis 3 rotates
            Matrix4x4 rot3 = (Matrix4x4)Transform.Rotation(axis3Radians, MatrixFrame.ZAxis(in cs3), MatrixFrame.Origin(in cs3));
            MatrixFrame.Apply(ref baseFrame, in rot3);

            // axis 1 is the planar angle between the rotated wrist frame and the wrist point
            Vector3 p1 = MatrixFrame.Origin(in baseFrame);
            Vector3 p2 = wristPt;
            // Axis 1 is the yaw that brings the posed wrist direction onto the target wrist
            // direction, both measured from X in the XY plane. Example: posed wrist at 0° and
            // target at 30° give axis 1 = 30°.
            float angleP1 = MathF.Atan2(p1.Y, p1.X);
            axis1Radians = MathF.Atan2(p2.Y, p2.X) - angleP1;

            Matrix4x4 rot1 = (Matrix4x4)Transform.Rotation(axis1Radians, MatrixFrame.ZAxis(in cs1), MatrixFrame.Origin(in cs1));
            // Applying yaw last gives the same frame as turning axis 1 first: rot2 and rot3 were
            // built in unrotated frames, so rot1·rot3'·rot2 equals the base-to-tip product used in
            // ForwardKinematics.
            MatrixFrame.Apply(ref baseFrame, in rot1);

            Vector3 xs7 = MatrixFrame.XAxis(in wristM);
            Vector3 ys7 = MatrixFrame.YAxis(in wristM);
            Vector3 zs7 = MatrixFrame.ZAxis(in wristM);

            // The first three products are the target Z axis expressed along the posed frame's X,
            // Y and Z; the last two are the posed frame's Z along the target's Y and X.
            float v04r1 = Vector3.Dot(MatrixFrame.XAxis(in baseFrame), zs7);
            float v24r1 = Vector3.Dot(MatrixFrame.YAxis(in baseFrame), zs7);
            float v34r1 = Vector3.Dot(MatrixFrame.ZAxis(in baseFrame), zs7);
            float v14r1 = Vector3.Dot(MatrixFrame.ZAxis(in baseFrame), ys7);
            float v44r1 = Vector3.Dot(MatrixFrame.ZAxis(in baseFrame), xs7);

            // With unit axes hDist4 is the sine of the angle between the posed Z and the target Z.
            // axisAng2 is that angle (axis 5), axisAng1 the direction of the target Z in the posed
            // XY plane (axis 4), and axisAng the direction of the posed Z in the target's XY plane
            // (axis 6).
            float hDist4 = MathF.Sqrt(v04r1 * v04r1 + v24r1 * v24r1);

            float axisAng = MathF.Atan2(v14r1 / hDist4, v44r1 / hDist4);
            float axisAng2 = MathF.Atan2(hDist4, v34r1);
            float axisAng1 = MathF.Atan2(v24r1 / hDist4, v04r1 / hDist4);

            // Dividing both atan2 arguments by a positive hDist4 leaves the angle unchanged, so
            // for axisAng1 this branch differs only at hDist4 = 0, where the divisions give NaN.
            // Below 0.01, axis 5 is near 0° or 180° and axes 4 and 6 nearly share one line, so
            // axis 6 comes from WristDecomposition.Alpha using the chosen axis 4 and axis 5.
            if (hDist4 < 1e-2f)
            {
                axisAng1 = MathF.Atan2(v24r1, v04r1);
                axisAng = WristDecomposition.Alpha(MatrixFrame.XAxis(in baseFrame), MatrixFrame.YAxis(in baseFrame), MatrixFrame.ZAxis(in baseFrame), xs7, ys7, axisAng1, axisAng2);
            }

            float axis4 = axisAng1;
            float axis5 = axisAng2;
            // Default wrist solution: axis 6 = 180° minus axisAng.
            float axis6 = axisAng * -1 + MathF.PI;

            // wrist flip
            if (spinePosture == 1)
            {
                // The flipped solution turns axis 4 a further 180°, negates axis 5 and takes axis
                // 6 = -axisAng; a negative axis 5 is what GetStatusfromAxis reads as wrist bit 1.
                // Example: axisAng1 = 30° and axisAng2 = 40° become 210° (wrapped to -150°) and
                // -40°.
                axis4 = MathF.PI + axisAng1;
                axis5 = -axisAng2;
                axis6 = axisAng * -1;
            }

            // convert to degrees
            axis1Radians = axis1Radians / MathF.PI * 180;
            axis2Radians = axis2Radians / MathF.PI * 180;
            axis3Radians = axis3Radians / MathF.PI * 180;
            axis4 = axis4 / MathF.PI * 180;
            axis5 = axis5 / MathF.PI * 180;
            axis6 = axis6 / MathF.PI * 180;

            // Out of reach: axis 1 from the fallback pose and axis 2 at -90° are kept; axis 3 and
            // the wrist are zeroed, with axis 5 a tiny positive value rather than 0.
            if (isOutOfReach)
            {
                axis3Radians = 0;
                axis4 = 0;
                axis5 = 1e-8f;
                axis6 = 0;
            }

            float[] axisValues = { axis1Radians, axis2Radians, axis3Radians, axis4, axis5, axis6 };

            // One shift of 360° per value brings results in (180, 540] or [-540, -180) into range;
            // exactly 180 and -180 stay. Example: axis 3 = 270° becomes -90°.
            for (int i = 0; i < axisValues.Length; i++)
            {
                if (axisValues[i] > 180)
                {
                    axisValues[i] = axisValues[i] - 360;
                }
                if (axisValues[i] < -180)
                {
                    axisValues[i] = axisValues[i] + 360;
                }
            }

            SimulationData result = new SimulationData();
            // IsOutOfReach stays null for a reachable target; otherwise it holds one true entry
            // per axis center.
            if (isOutOfReach)
            {
                result.IsOutOfReach = new bool[robotData.AxisCenter.Length];
                for (int i = 0; i < result.IsOutOfReach.Length; i++)
                {
                    result.IsOutOfReach[i] = true;
                }
            }
            result.JointData = new JointTarget { AxisValues = axisValues, Speed = target.Speed, ExternalAxisValues = target.ExternalAxisValues };
            result.CartesianData = target;
            // OffsetMatrix is the target matrix after BuildWristTarget has applied any positioner
            // moves to it.
            result.OffsetMatrix = offsetM;
            result.HasOffset = true;
            result.Motion = motion;
            result.ToolID = motionGroup.ToolID;

            return result;
        }

        /// <summary>
        /// Sets HasAgv even when returning false. Converts the first six axis values from degrees
        /// into the span (90 becomes 1.5708); returns false without writing when the span or the
        /// axis array has fewer than six entries.
        /// </summary>
        protected internal override bool TryGetLinkFrameFkAngles(JointTarget target, IRobotProperties robotData, Span<float> radians, out LinkFrameFkTraits traits)
        {
            traits = new LinkFrameFkTraits
            {
                HasAgv = true
            };

            if (radians.Length < 6 || target.AxisValues.Length < 6)
            {
                return false;
            }

            for (int i = 0; i < 6; i++)
            {
                radians[i] = target.AxisValues[i] * MathF.PI / 180f;
            }

            return true;
        }

        /// <summary>
        /// Logs and returns null when robot properties are missing or the axis count differs from
        /// the number of axis centers. A given visualizationXForms is cleared and refilled: list 0
        /// for the arm, then one list per external axis.
        /// </summary>
        public override SimulationData ForwardKinematics(JointTarget target, Robot robot, IMotionGroup motionGroup, IMotion motion, List<List<CoordinateSystem>> visualizationXForms = null)
        {
            IRobotProperties robotData = robot?.Properties;
            if (robotData == null)
            {
                Logging.WriteLine("Null reference found. Make sure that you are awaiting all async calls.");
                return null;
            }

            Tool tool = robotData.ToolDictionary[motionGroup.ToolID];

            CoordinateSystem baseCs = new CoordinateSystem(motionGroup.Base.BaseFrame.Matrix);
            CoordinateSystem robotRootCs = new CoordinateSystem(robotData.RootCS);

            // TCP as translation X, Y, Z and angles A, B, C in degrees: the tool frame starts at
            // the zero-pose flange (axis center 5) shifted by that translation, then turns about
            // its own Z, its new Y, then its newer X.
            Euler rotationV = new Euler(tool.TCP);

            if (target.AxisValues.Length != robotData.AxisCenter.Length)
            {
                Logging.WriteLine("Mismatch of axis command. Make sure to use n-DOF axis motions with n-DOF robots.");
                return null;
            }

            CoordinateSystem[] axis = new CoordinateSystem[6];

            for (int i = 0; i < 6; i++)
            {
                axis[i] = new CoordinateSystem(robotData.AxisCenter[i], robotData.AxisDirection[i]);
            }

            float rotZ1 = MathF.PI * rotationV.A / 180;
            float rotY1 = MathF.PI * rotationV.B / 180;
            float rotX1 = MathF.PI * rotationV.C / 180;
            CoordinateSystem localCs = new CoordinateSystem(new Vector3(robotData.AxisCenter[5].X + rotationV.X,
                robotData.AxisCenter[5].Y + rotationV.Y, robotData.AxisCenter[5].Z + rotationV.Z),
                new Vector3(1, 0, 0), new Vector3(0, 1, 0), true);

            Transform rotate1 = Transform.Rotation(rotZ1, localCs.ZAxis, localCs.Origin);
            localCs.Transform((Matrix4x4)rotate1);
            Transform rotate2 = Transform.Rotation(rotY1, localCs.YAxis, localCs.Origin);
            localCs.Transform((Matrix4x4)rotate2);
            Transform rotate3 = Transform.Rotation(rotX1, localCs.XAxis, localCs.Origin);
            localCs.Transform((Matrix4x4)rotate3);

            //align to wristpoint on W plane
            if (tool.ToolType == FrameType.External)
            {
                // With an external tool the chain ends at the flange itself and the motion group
                // base is replaced by WorldXY.
                localCs = new CoordinateSystem(robotData.AxisCenter[5],
                    new Vector3(1, 0, 0), new Vector3(0, 1, 0), true);
                baseCs = CoordinateSystem.WorldXY;
            }            

            Transform baseShift = Transform.CSToCS(baseCs, CoordinateSystem.WorldXY);
            // Zero-pose wrist center; only axes 1 to 3 move it below, and GetStatusfromAxis uses
            // it for the arm bit.
            Vector3 wristPt = robotData.AxisCenter[4];

            InitializeVisualizationXForms(visualizationXForms, target, robotData);

            bool hasPositioner = false;
            CoordinateSystem positionerWorldFrame = CoordinateSystem.WorldXY;
            // Updates baseShift and hasPositioner by ref and transforms the robotRootCs and
            // positionerWorldFrame objects passed in, one external axis at a time in array order.
            ApplyExternalAxesFk(robotData, target, baseCs, robotRootCs, positionerWorldFrame, ref baseShift, ref hasPositioner, visualizationXForms);

            CoordinateSystem axis0AggW = CoordinateSystem.WorldXY;

            // Base-to-tip: each axis turns about its current line and carries every later axis,
            // the tool frame and the later link frames with it, so the next rotation uses the
            // moved axis. The visualization loop reaches index 6 because entry 0 of list 0 is the
            // base and entries 1 to 6 the links.
            for (int i = 0; i < 6; i++)
            {
                float rotateAroundCenter = target.AxisValues[i] * MathF.PI / 180;
                Transform rotate = Transform.Rotation(rotateAroundCenter, axis[i].Normal, axis[i].Origin);

                for (int j = i + 1; j < 6; j++)
                {
                    axis[j].Transform((Matrix4x4)rotate);
                }

                if (visualizationXForms != null)
                {
                    for (int j = i + 1; j < 6 + 1; j++)
                    {
                        visualizationXForms[0][j].Transform((Matrix4x4)rotate);
                    }
                }

                localCs.Transform((Matrix4x4)rotate);

                // axis0AggW holds the axis 1 rotation alone, the frame in which GetStatusfromAxis
                // reads the sign of the wrist point's X.
                if (i == 0)
                {
                    axis0AggW.Transform((Matrix4x4)rotate);
                }

                // The wrist point follows axes 1 to 3 only.
                if (i <= 2)
                {
                    wristPt = wristPt.Transform(rotate);
                }
            }

            CoordinateSystem result = new CoordinateSystem(localCs);

            // base shift
            Transform inverseRootMatrix = Transform.CSToCS(CoordinateSystem.WorldXY, robotRootCs);
            result.Transform((Matrix4x4)inverseRootMatrix);
            // group placement (LCS)
            result.Transform((Matrix4x4)baseShift);

            // Arm frames (list 0) get the root placement as well as the group placement;
            // external-axis frames get the group placement only.
            if (visualizationXForms != null)
            {
                for (int i = 0; i < visualizationXForms.Count; i++)
                {
                    for (int j = 0; j < visualizationXForms[i].Count; j++)
                    {
                        if (i == 0) visualizationXForms[i][j].Transform((Matrix4x4)inverseRootMatrix); // robot root placement
                        visualizationXForms[i][j].Transform((Matrix4x4)baseShift); // group placement (LCS)
                    }
                }
            }

            // Posture uses the commanded axis values and the unplaced wrist point and axis 1
            // frame, so base and external axes do not change it.
            string status = GetStatusfromAxis(robot, target.AxisValues, wristPt, axis0AggW);

            Matrix4x4 parentCs;
            // With a positioner, Parent is the result carried through positionerWorldFrame, while
            // Matrix keeps the result without that step.
            if (hasPositioner)
            {
                var positionerPlacedResult = new CoordinateSystem(result);
                positionerPlacedResult.Transform((Matrix4x4)Transform.CSToCS(positionerWorldFrame, CoordinateSystem.WorldXY));
                parentCs = positionerPlacedResult.GetMatrix4x4;
            }
            else
            {
                parentCs = result.GetMatrix4x4;
            }

            // Redundancy copies the axis value at RedundancyIndex; an index past the end of
            // AxisValues throws.
            SimulationData simData = new SimulationData
            {
                JointData = target,
                CartesianData = new CartesianTarget
                {
                    Posture = status,
                    Position = new CartesianPosition
                    {
                        Matrix = result.GetMatrix4x4,
                        Reference = CartesianReference.Absolute,
                        Parent = parentCs,
                    },
                    Redundancy = target.AxisValues[robotData.RedundancyIndex]
                },

                Motion = motion,
                ToolID = motionGroup.ToolID
            };

            return simData;
        }

        /// <summary>
        /// Read right to left: posture[2] is the arm bit, posture[1] the elbow bit, posture[0] the
        /// spine (wrist) bit, the order GetStatusfromAxis writes. Null or any length but three
        /// gives arm 0, elbow 1, spine 0, as "010" would. Characters are not checked: '2' yields 2,
        /// which no branch in InverseKinematics matches.
        /// </summary>
        private static (int ArmPosture, int ElbowPosture, int SpinePosture) DecodeStatusBits(string posture)
        {
            int s1 = 0, s2 = 1, s3 = 0;
            if (posture != null && posture.Length == 3)
            {
                s1 = posture[2] - '0';
                s2 = posture[1] - '0';
                s3 = posture[0] - '0';
            }
            return (s1, s2, s3);
        }

        /// <summary>
        /// Arcsine that tolerates ratios just outside [-1, 1]: within roundingBand past either end
        /// it returns ±90°, beyond that NaN. Example: with band 2e-6, 1.000001 gives pi/2 and 1.001
        /// gives NaN.
        /// </summary>
        private static float AsinBounded(float ratio, float roundingBand)
        {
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
        /// Turns the flange target into the wrist-center frame in the robot's own coordinates:
        /// steps back a04Length along the target Z, turns it with any positioner joints,
        /// re-expresses it against the base (or only the rail and AGV shifts when a positioner is
        /// present), then removes a non-identity root frame. offsetM starts as the target matrix
        /// and receives the same positioner moves.
        /// </summary>
        private Matrix4x4 BuildWristTarget(CartesianTarget target, IRobotProperties robotData, Tool tool, IMotionGroup motionGroup,
            float a04Length, out Matrix4x4 offsetM)
        {
            offsetM = target.Position.Matrix;

            (Matrix4x4 baseFrame, Matrix4x4 tcp, Matrix4x4 offsetFrame, Matrix4x4 initialBaseFrame) =
                GetIkPreambleWithToolInverse(motionGroup.Base.BaseFrame.GetMatrix(), tool.TCP.GetMatrix());

            // A pure step of -a04Length along Z, the flange-to-wrist-center offset, before it is
            // oriented and placed below.
            Matrix4x4 wristPt = MatrixFrame.TranslationFrame(new Vector3(0, 0, a04Length * -1));
            Matrix4x4 wristM = target.Position.Matrix;

            // External tool: the target is re-expressed against the base and offset frames here,
            // with M44 forced to 1, and both frames are then reset to identity so the later
            // correction steps leave it alone.
            if (tool.ToolType == FrameType.External)
            {
                Matrix4x4 mechanicalBase = wristM;
                Matrix4x4 toolOrigin = Matrix4x4.Identity;
                Matrix4x4 initialCs = MatrixFrame.CsToCs(in toolOrigin, in baseFrame);
                MatrixFrame.Apply(ref mechanicalBase, in initialCs);
                Matrix4x4 initialPose = MatrixFrame.CsToCs(in mechanicalBase, in offsetFrame);
                initialPose.M44 = 1f;
                wristM = initialPose;
                offsetFrame = Matrix4x4.Identity;
                baseFrame = Matrix4x4.Identity;
            }

            // Frame at offsetFrame's origin with the target's X and Y axes; the correction built
            // from it orients the a04Length step with the target.
            Matrix4x4 dCsWq = MatrixFrame.FromOriginXY(
                MatrixFrame.Origin(in offsetFrame),
                MatrixFrame.XAxis(in wristM),
                MatrixFrame.YAxis(in wristM),
                true);

            Matrix4x4 wristCorrection = MatrixFrame.CsToCsWithInverse(in offsetFrame, in initialBaseFrame, in dCsWq);
            MatrixFrame.Apply(ref wristPt, in wristCorrection);

            // D0W3 carries the oriented step from offsetFrame's origin to the target origin; from
            // here wristM is the wrist-center frame whose axes InverseKinematics reads as the
            // target orientation.
            Vector3 D0W3 = MatrixFrame.Origin(in wristM) - MatrixFrame.Origin(in offsetFrame);
            Matrix4x4 wristOriginCorrection = Matrix4x4.CreateTranslation(D0W3);
            MatrixFrame.Apply(ref wristPt, in wristOriginCorrection);

            wristM = wristPt;

            Matrix4x4 baseCs = baseFrame;

            Matrix4x4 invertedBaseFrame = Matrix4x4.Identity;
            bool hasPositioner = false;

            if (robotData.ExternalAxes?.Length > 0)
            {
                // start indexes ExternalAxisValues: each branch reads from start onward (one value
                // for a rail or single rotary, two for a double rotary, three for an AGV), then
                // start moves on by GetDofCount for that type.
                int start = 0;
                for (int eaI = 0; eaI < robotData.ExternalAxes.Length; eaI++)
                {
                    ExternalAxis ea = robotData.ExternalAxes[eaI];
                    if (ea.AxisType == ExternalAxisType.LinearRail)
                    {
                        // The rail runs along its first orientation frame's Z; the base is carried
                        // back by the rail distance (negated) and through the rail's mounting
                        // frame, and invertedBaseFrame takes the same moves without the motion
                        // group base.
                        Vector3 vec = Vector3.Normalize(MatrixFrame.ZAxis(in ea.Orientation[0]));
                        float dist = Solver.GetExternalAxisValue(target.ExternalAxisValues, start);
                        Matrix4x4 translationBack = Matrix4x4.CreateTranslation(vec.X * (dist * -1), vec.Y * (dist * -1), vec.Z * (dist * -1));
                        Matrix4x4 moveBase = Matrix4x4.Identity;                        
                        Matrix4x4 rotationOffset = MatrixFrame.ChangeBasis(in moveBase, in ea.Position.Matrix);
                        MatrixFrame.Apply(ref baseFrame, in translationBack);
                        MatrixFrame.Apply(ref baseFrame, in rotationOffset);
                        MatrixFrame.Apply(ref invertedBaseFrame, in translationBack);
                        MatrixFrame.Apply(ref invertedBaseFrame, in rotationOffset);
                    }
                    else if (ea.AxisType == ExternalAxisType.RotarySingle)
                    {
                        // The turntable axis is the Z of Orientation[0] after toolShift; the
                        // target turns by the joint value about it and is mounted on the
                        // positioner. offsetM takes the positioner shift, tool shift and rotation
                        // so the reported offset moves with the part.
                        float value1 = Solver.GetExternalAxisValue(target.ExternalAxisValues, start) / 180 * MathF.PI * 1;
                        Matrix4x4 externalFrame = ea.Orientation[0];
                        Matrix4x4 emptyTransform = Matrix4x4.Identity;
                        Matrix4x4 toolShift = MatrixFrame.CsToCs(in tcp, in emptyTransform);

                        MatrixFrame.Apply(ref externalFrame, in toolShift);
                        Matrix4x4 poRot = (Matrix4x4)Transform.Rotation(
                            value1, MatrixFrame.ZAxis(in externalFrame), MatrixFrame.Origin(in externalFrame));
                        MatrixFrame.Apply(ref wristM, in poRot);

                        Solver.MountOnPositioner(ref wristM, in baseCs, ref hasPositioner, in ea.Position.Matrix);

                        Matrix4x4 emptyTransform2 = Matrix4x4.Identity;
                        Matrix4x4 positionerShift = MatrixFrame.ChangeBasis(in tcp, in emptyTransform2);

                        MatrixFrame.Apply(ref offsetM, in positionerShift);
                        MatrixFrame.Apply(ref offsetM, in toolShift);
                        MatrixFrame.Apply(ref offsetM, in poRot);
                    }
                    else if (ea.AxisType == ExternalAxisType.RotaryDouble)
                    {
                        // The second joint's frame is turned by the first joint before its own
                        // rotation is built, because it rides on the first; the target then takes
                        // both rotations in that order.
                        float value1 = Solver.GetExternalAxisValue(target.ExternalAxisValues, start) / 180 * MathF.PI * 1;
                        float value2 = Solver.GetExternalAxisValue(target.ExternalAxisValues, start + 1) / 180 * MathF.PI * 1;
                        Matrix4x4 externalFrame = ea.Orientation[0];
                        Matrix4x4 emptyTransform = Matrix4x4.Identity;
                        Matrix4x4 toolShift = MatrixFrame.CsToCs(in tcp, in emptyTransform);
                        MatrixFrame.Apply(ref externalFrame, in toolShift);
                        Matrix4x4 externalFrame2 = ea.Orientation[1];
                        MatrixFrame.Apply(ref externalFrame2, in toolShift);
                        Matrix4x4 poRot = (Matrix4x4)Transform.Rotation(
                            value1, MatrixFrame.ZAxis(in externalFrame), MatrixFrame.Origin(in externalFrame));
                        MatrixFrame.Apply(ref externalFrame2, in poRot);
                        MatrixFrame.Apply(ref wristM, in poRot);
                        Matrix4x4 poRot2 = (Matrix4x4)Transform.Rotation(
                            value2, MatrixFrame.ZAxis(in externalFrame2), MatrixFrame.Origin(in externalFrame2));
                        MatrixFrame.Apply(ref wristM, in poRot2);

                        Solver.MountOnPositioner(ref wristM, in baseCs, ref hasPositioner, in ea.Position.Matrix);

                        Matrix4x4 emptyTransform2 = Matrix4x4.Identity;
                        Matrix4x4 positionerShift = MatrixFrame.ChangeBasis(in tcp, in emptyTransform2);
                        MatrixFrame.Apply(ref offsetM, in positionerShift);
                        MatrixFrame.Apply(ref offsetM, in toolShift);
                        MatrixFrame.Apply(ref offsetM, in poRot);
                        MatrixFrame.Apply(ref offsetM, in poRot2);
                    }
                    else if (ea.AxisType == ExternalAxisType.AGV)
                    {
                        // Values are x, y and heading in degrees; the frame is turned about world
                        // Z at the origin and then moved to (x, y, 0). Example: for an
                        // Orientation[0] at the origin, x = 1000, y = 0, 90° puts it at (1000, 0,
                        // 0) turned 90°.
                        Matrix4x4 externalFrame = ea.Orientation[0];
                        float xv = Solver.GetExternalAxisValue(target.ExternalAxisValues, start);
                        float yv = Solver.GetExternalAxisValue(target.ExternalAxisValues, start + 1);
                        float angle = Solver.GetExternalAxisValue(target.ExternalAxisValues, start + 2) * MathF.PI / 180f;
                        Matrix4x4 rotation = (Matrix4x4)Transform.Rotation(angle, Vector3.UnitZ, new Vector3(0, 0, 0));
                        Matrix4x4 translation = Matrix4x4.CreateTranslation(new Vector3(xv, yv, 0));
                        MatrixFrame.Apply(ref externalFrame, in rotation);
                        MatrixFrame.Apply(ref externalFrame, in translation);
                        Matrix4x4 emptyTransform = Matrix4x4.Identity;
                        Matrix4x4 baseShiftLcs = MatrixFrame.CsToCs(in externalFrame, in emptyTransform);
                        MatrixFrame.Apply(ref baseFrame, in baseShiftLcs);
                        MatrixFrame.Apply(ref invertedBaseFrame, in baseShiftLcs);
                    }

                    start += Solver.GetDofCount(ea.AxisType);
                }
            }

            // With a positioner, MountOnPositioner has already been given the base frame, so only
            // the rail and AGV shifts collected in invertedBaseFrame are removed; otherwise the
            // full baseFrame is.
            Matrix4x4 originFrame = hasPositioner ? invertedBaseFrame : baseFrame;
            Matrix4x4 worldOrigin = Matrix4x4.Identity;
            Matrix4x4 correction = MatrixFrame.ChangeBasis(in originFrame, in worldOrigin);
            MatrixFrame.Apply(ref wristM, in correction);

            // A root frame other than identity is removed last.
            originFrame = robotData.RootCS;
            if (!originFrame.IsIdentity)
            {
                originFrame = robotData.RootCS;
                worldOrigin = Matrix4x4.Identity;
                correction = MatrixFrame.CsToCs(in originFrame, in worldOrigin);
                MatrixFrame.Apply(ref wristM, in correction);
            }

            return wristM;
        }

        /// <summary>
        /// List 0 gets one frame per axis plus one for the base (7 for six axes, the index range
        /// ForwardKinematics uses), then one list per external axis sized by its Geometry count, so
        /// external axis i is list i + 1. ApplyExternalAxesFk writes fixed indices there (up to 2
        /// for a double rotary), so each Geometry array must be at least that long.
        /// </summary>
        private static void InitializeVisualizationXForms(List<List<CoordinateSystem>> visualizationXForms, JointTarget target, IRobotProperties robotData)
        {
            if (visualizationXForms == null) return;

            visualizationXForms.Clear();
            var item1 = new List<CoordinateSystem>();
            for (int xfI = 0; xfI < target.AxisValues.Length + 1; xfI++) item1.Add(new CoordinateSystem());
            visualizationXForms.Add(item1);

            if (robotData.ExternalAxes != null)
            {
                foreach (ExternalAxis ea in robotData.ExternalAxes)
                {
                    var item2 = new List<CoordinateSystem>();
                    for (int xfI = 0; xfI < ea.Geometry.Length; xfI++) item2.Add(new CoordinateSystem());
                    visualizationXForms.Add(item2);
                }
            }
        }

        /// <summary>
        /// Walks the external axes in array order, reading values from start as BuildWristTarget
        /// does. Rails and AGVs move the robot root; rotary positioners turn positionerWorldFrame,
        /// place the root relative to the positioner base and set hasPositioner.
        /// </summary>
        private static void ApplyExternalAxesFk(IRobotProperties robotData, JointTarget target, CoordinateSystem baseCs, 
            CoordinateSystem robotRootCs, CoordinateSystem positionerWorldFrame, ref Transform invertedBaseShift, 
            ref bool hasPositioner,  List<List<CoordinateSystem>> visualizationXForms)
        {
            if (robotData.ExternalAxes == null) return;

            int start = 0;
            for (int eaI = 0; eaI < robotData.ExternalAxes.Length; eaI++)
            {
                ExternalAxis ea = robotData.ExternalAxes[eaI];
                if (ea.AxisType == ExternalAxisType.LinearRail)
                {
                    CoordinateSystem v = new CoordinateSystem(ea.Orientation[0]);
                    Vector3 vec = Vector3.Normalize(v.Normal);
                    float dist = Solver.GetExternalAxisValue(target.ExternalAxisValues, start);
                    
                    // The root is carried along +dist, the opposite sign of BuildWristTarget's
                    // step. Visualization: the moved frame at entry 0, an unmoved frame at entry
                    // 1.
                    robotRootCs.Transform((Matrix4x4)Transform.ChangeBasis(new CoordinateSystem(ea.Position.Matrix), new CoordinateSystem()));
                    Transform moveRootToEA = Transform.Translation(new Vector3(vec.X * dist, vec.Y * dist, vec.Z * dist));
                    robotRootCs.Transform((Matrix4x4)moveRootToEA);

                    if (visualizationXForms != null)
                    {
                        CoordinateSystem xformOrigin = new();
                        xformOrigin.Transform((Matrix4x4)moveRootToEA);
                        visualizationXForms[eaI + 1][0] = xformOrigin;
                        visualizationXForms[eaI + 1][1] = new CoordinateSystem();
                    }
                }
                else if (ea.AxisType == ExternalAxisType.RotarySingle)
                {
                    float value1 = Solver.GetExternalAxisValue(target.ExternalAxisValues, start) / 180 * MathF.PI * 1;

                    CoordinateSystem xformBase = new CoordinateSystem(ea.Position.Matrix.Clone());
                    CoordinateSystem joint1Rotation = new CoordinateSystem(ea.Orientation[0].Clone());

                    // poBaseFix carries joint frames out of base coordinates; entry 1 holds the
                    // unturned positioner base and entry 0 the frame turned by the joint.
                    Transform poBaseFix = Transform.CSToCS(new CoordinateSystem(baseCs), CoordinateSystem.WorldXY);
                    CoordinateSystem xformBaseFixed = new CoordinateSystem();
                    xformBaseFixed.Transform((Matrix4x4)poBaseFix);
                    if (visualizationXForms != null)
                        visualizationXForms[eaI + 1][1] = xformBaseFixed;

                    joint1Rotation.Transform((Matrix4x4)poBaseFix);
                    Transform poRot = Transform.Rotation(value1, joint1Rotation.Normal, joint1Rotation.Origin);

                    // A separate copy of the joint frame, placed the same way, turns
                    // positionerWorldFrame, which ForwardKinematics uses for the posture's Parent.
                    CoordinateSystem tempBaseCs = new CoordinateSystem(ea.Orientation[0].Clone());
                    tempBaseCs.Transform((Matrix4x4)Transform.CSToCS(baseCs, CoordinateSystem.WorldXY));
                    Transform tempJoint1Rotation = Transform.Rotation(value1, tempBaseCs.Normal, tempBaseCs.Origin);

                    positionerWorldFrame.Transform((Matrix4x4)tempJoint1Rotation);
                    hasPositioner = true;

                    if (visualizationXForms != null)
                    {
                        CoordinateSystem xformPoMoved = new CoordinateSystem();
                        xformPoMoved.Transform((Matrix4x4)poBaseFix);
                        xformPoMoved.Transform((Matrix4x4)poRot);
                        visualizationXForms[eaI + 1][0] = xformPoMoved;
                    }                    

                    // The root is placed relative to the positioner base and then by the pending
                    // base shift; the shift is then reset to map WorldXY onto itself so
                    // ForwardKinematics does not apply the base a second time.
                    Transform move5to0reverse = Transform.CSToCS(xformBase, CoordinateSystem.WorldXY);
                    robotRootCs.Transform((Matrix4x4)move5to0reverse);
                    robotRootCs.Transform((Matrix4x4)invertedBaseShift);

                    // From the second external axis on, the previous axis's visualization frames
                    // (list eaI) get the same placement.
                    if (eaI > 0 && visualizationXForms != null)
                    {
                        foreach (CoordinateSystem cs in visualizationXForms[eaI])
                        {
                            cs.Transform((Matrix4x4)move5to0reverse);
                        }
                    }

                    invertedBaseShift = Transform.CSToCS(CoordinateSystem.WorldXY, CoordinateSystem.WorldXY);
                }
                else if (ea.AxisType == ExternalAxisType.RotaryDouble)
                {
                    float value1 = Solver.GetExternalAxisValue(target.ExternalAxisValues, start) / 180 * MathF.PI * 1;
                    float value2 = Solver.GetExternalAxisValue(target.ExternalAxisValues, start + 1) / 180 * MathF.PI * 1;

                    CoordinateSystem xformBase = new CoordinateSystem(ea.Position.Matrix.Clone());
                    // Orientation[0] is the joint turned by value1; Orientation[1] is carried by
                    // that rotation before value2 turns about it. Entries: 0 unturned base, 1
                    // after the first joint, 2 after both.
                    CoordinateSystem joint2Rotation = new CoordinateSystem(ea.Orientation[0].Clone());
                    CoordinateSystem joint1Rotation = new CoordinateSystem(ea.Orientation[1].Clone());

                    Transform poBaseFix = Transform.CSToCS(new CoordinateSystem(baseCs), CoordinateSystem.WorldXY);
                    CoordinateSystem xformBaseFixed = new CoordinateSystem();
                    xformBaseFixed.Transform((Matrix4x4)poBaseFix);
                    if (visualizationXForms != null)
                        visualizationXForms[eaI + 1][0] = xformBaseFixed;

                    joint2Rotation.Transform((Matrix4x4)poBaseFix);
                    Transform poRot = Transform.Rotation(value1, joint2Rotation.Normal, joint2Rotation.Origin);
                    joint1Rotation.Transform((Matrix4x4)poBaseFix);
                    joint1Rotation.Transform((Matrix4x4)poRot);

                    CoordinateSystem xformJ2Moved = new CoordinateSystem();
                    xformJ2Moved.Transform((Matrix4x4)poBaseFix);
                    xformJ2Moved.Transform((Matrix4x4)poRot);
                    if (visualizationXForms != null) visualizationXForms[eaI + 1][1] = xformJ2Moved;

                    Transform poRot2 = Transform.Rotation(value2, joint1Rotation.Normal, joint1Rotation.Origin);

                    CoordinateSystem xformJ1Moved = new CoordinateSystem();
                    xformJ1Moved.Transform((Matrix4x4)poBaseFix);
                    xformJ1Moved.Transform((Matrix4x4)poRot);
                    xformJ1Moved.Transform((Matrix4x4)poRot2);

                    if (visualizationXForms != null)
                    {
                        visualizationXForms[eaI + 1][2] = xformJ1Moved;
                    }

                    // The same chain on fresh copies, to turn positionerWorldFrame by both joints
                    // in order.
                    CoordinateSystem tempCs2 = new CoordinateSystem(ea.Orientation[0].Clone());
                    CoordinateSystem tempCs1 = new CoordinateSystem(ea.Orientation[1].Clone());
                    Transform globalCSToLocalCS = Transform.CSToCS(baseCs, CoordinateSystem.WorldXY);
                    tempCs2.Transform((Matrix4x4)globalCSToLocalCS);
                    tempCs1.Transform((Matrix4x4)globalCSToLocalCS);
                    Transform tempGlobalRot1 = Transform.Rotation(value1, tempCs2.Normal, tempCs2.Origin);
                    tempCs1.Transform((Matrix4x4)tempGlobalRot1);
                    positionerWorldFrame.Transform((Matrix4x4)tempGlobalRot1);
                    Transform tempGlobalRot2 = Transform.Rotation(value2, tempCs1.Normal, tempCs1.Origin);
                    positionerWorldFrame.Transform((Matrix4x4)tempGlobalRot2);
                    hasPositioner = true;

                    Transform move5to0reverse = Transform.CSToCS(xformBase, CoordinateSystem.WorldXY);
                    robotRootCs.Transform((Matrix4x4)move5to0reverse);
                    robotRootCs.Transform((Matrix4x4)invertedBaseShift);

                    if (eaI > 0 && visualizationXForms != null)
                    {
                        foreach (CoordinateSystem cs in visualizationXForms[eaI])
                        {
                            cs.Transform((Matrix4x4)move5to0reverse);
                        }
                    }

                    invertedBaseShift = Transform.CSToCS(CoordinateSystem.WorldXY, CoordinateSystem.WorldXY);
                }
                else if (ea.AxisType == ExternalAxisType.AGV)
                {
                    // The root moves to (x, y, 0) and then turns by the heading about a vertical
                    // line through that point, the same pose BuildWristTarget removes by turning
                    // at the origin before translating.
                    float xValue = Solver.GetExternalAxisValue(target.ExternalAxisValues, start);
                    float yValue = Solver.GetExternalAxisValue(target.ExternalAxisValues, start + 1);
                    float angle = Solver.GetExternalAxisValue(target.ExternalAxisValues, start + 2) * MathF.PI / 180f;

                    Transform moveXY = Transform.Translation(new Vector3(xValue, yValue, 0));
                    Transform rotateZ = Transform.Rotation(angle, Vector3.UnitZ, new Vector3(xValue, yValue, 0));

                    robotRootCs.Transform((Matrix4x4)moveXY);
                    robotRootCs.Transform((Matrix4x4)rotateZ);

                    if (visualizationXForms != null)
                    {
                        CoordinateSystem myXForm = new CoordinateSystem();
                        myXForm.Transform((Matrix4x4)moveXY);
                        myXForm.Transform((Matrix4x4)rotateZ);
                        visualizationXForms[eaI + 1][0] = myXForm;
                    }
                }

                start += Solver.GetDofCount(ea.AxisType);
            }
        }

        /// <summary>
        /// Writes wrist, elbow, arm so DecodeStatusBits reads them back. Arm 0 when the wrist
        /// point, in the frame axis 1 has turned, has X ≥ 0; elbow 1 when axis 3 ≥ 0; wrist 1 when
        /// axis 5 &lt; 0. Example: axis 3 = -90°, axis 5 = 40°, wrist in front give "000". Returns
        /// an empty string without robot properties; axisValues needs at least five entries.
        /// </summary>
        public string GetStatusfromAxis(Robot robot, float[] axisValues, Vector3 wristPt, CoordinateSystem a01Cs)
        {
            if (robot?.Properties == null) return "";

            int armPosture = 0;
            int elbowPostion = 0;
            int wristPosture = 0;
            Transform worldBaseToA01Cs = Transform.ChangeBasis(CoordinateSystem.WorldXY, a01Cs);

            if (wristPt.Transform(worldBaseToA01Cs).X >= 0)
            {
                armPosture = 0;
            }
            else
            {
                armPosture = 1;
            }
            if (axisValues[2] < 0)
            {
                elbowPostion = 0;
            }
            else
            {
                elbowPostion = 1;
            }
            if (axisValues[4] >= 0)
            {
                wristPosture = 0;
            }
            else
            {
                wristPosture = 1;
            }

            string posture = wristPosture.ToString() + elbowPostion.ToString() + armPosture.ToString();
            return posture;
        }

        // Receives 6 axis values. Returns a binary string flagging which axis values are negative.
        public string GetTurnfromAxis(float[] axisValues)
        {
            // Any count other than six logs and returns an empty string.
            if (axisValues.Length != 6)
            {
                Logging.WriteLine("Axis values should be 6. Returning 0.");
                return "";
            }

            string turn1 = "0";
            string turn2 = "0";
            string turn3 = "0";
            string turn4 = "0";
            string turn5 = "0";
            string turn6 = "0";

            if (axisValues[0] < 0)
            {
                turn1 = "1";
            }

            if (axisValues[1] < 0)
            {
                turn2 = "1";
            }

            if (axisValues[2] < 0)
            {
                turn3 = "1";
            }

            if (axisValues[3] < 0)
            {
                turn4 = "1";
            }

            if (axisValues[4] < 0)
            {
                turn5 = "1";
            }

            if (axisValues[5] < 0)
            {
                turn6 = "1";
            }

            // Characters run from axis 6 down to axis 1, and zero counts as non-negative. Example:
            // {-10, 20, -30, 0, 0, 5} gives "000101".
            return $"{turn6}{turn5}{turn4}{turn3}{turn2}{turn1}";
        }
    }
}
