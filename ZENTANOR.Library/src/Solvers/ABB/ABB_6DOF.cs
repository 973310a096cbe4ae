/*
 * Converts between Cartesian targets and six joint angles for a serial arm, and estimates move
 * durations. Inverse kinematics first reduces the target to a wrist frame in the robot's root
 * coordinates by removing the tool and undoing linear rails, rotary positioners, base and root
 * frames. It then solves A01 to A03 from a planar arm triangle and A04 to A06 from the remaining
 * wrist rotation, with the posture choosing among the branches. Forward kinematics rotates the
 * axis frames and the tool frame axis by axis, applies the same external axes forward, and derives
 * the posture number from the pose. Posture strings link both directions through DecodePosture,
 * GetStatusfromAxis and the conversion helpers, and the timing methods use a trapezoidal speed
 * profile.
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
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace ZENTANOR.Library.Solvers.ABB {
    /// <summary>
    /// Six-axis solver whose joint values are in degrees; in forward kinematics A01 turns in the
    /// sense of its axis frame while A02 to A06 are applied with the opposite sign.
    /// </summary>
    public class ABB_6DOF : Generic.Solver {
        /// <summary>
        /// The initializer creates one CollisionCheck_6DOF per solver instance, and every read
        /// returns that same object.
        /// </summary>
        public override Core.Interfaces.ICollisionCheck CollisionCheck { get; } = new CollisionCheck_6DOF();

        public override string Name { get { return "ABB_6DOF"; } }
        
        public override string VariablePrefix { get { return "ABB"; } }

        public override string AxisVariableLetter { get { return "J"; } }

        /// <summary>
        /// Public entry point: passes NaN as the A06 seed. The default SolveJoints ignores the
        /// seed, and an override receives it unchanged.
        /// </summary>
        public override SimulationData InverseKinematics(
            CartesianTarget target,
            Robot robot,
            Core.Interfaces.IMotionGroup motionGroup,
            Core.Interfaces.IMotion motion = null) {
            return this.InverseKinematics(target, robot, motionGroup, motion, float.NaN);
        }

        /// <summary>
        /// Builds the wrist frame, solves the joints, then packs them into SimulationData; returns
        /// null when the robot or its properties are null. The result always has HasOffset set, and
        /// its offset matrix equals the target matrix unless a rotary positioner changed it in
        /// BuildWristTarget.
        /// </summary>
        protected SimulationData InverseKinematics(
            CartesianTarget target,
            Robot robot,
            Core.Interfaces.IMotionGroup motionGroup,
            Core.Interfaces.IMotion motion,
            float a06Seed) {
            var robotData = robot?.Properties;
            if (robotData == null) { return null; }  // Should never happen

            Tool t = robotData.ToolDictionary[motionGroup.ToolID];
            // Arm lengths and offsets are re-derived from the axis centers on every call, so edits
            // to the robot properties apply to the next solve.
            ArmDimensions dims = new ArmDimensions(robotData);

            // Configure the wrist target frame
            Matrix4x4 targetM = this.BuildWristTarget(target, robotData, t, motionGroup, dims, out Matrix4x4 offsetM);

            // With the default SolveJoints the angles come back in degrees, with A01, A02 and A04
            // already wrapped by SolveJointsFromWristTarget.
            JointSolution joints = this.SolveJoints(in targetM, robotData, dims, target.Posture, a06Seed);

            float a01 = joints.A01;
            float a02 = joints.A02;
            float a03 = joints.A03;
            float a04 = joints.A04;
            float a05 = joints.A05;
            float a06 = joints.A06;

            // Only a reachable solution is wound: A02 and A06 get at most one ±360 step toward
            // their ranges, read from index 1 and 5 of AxisRangeMin and AxisRangeMax. An
            // out-of-reach result keeps the fixed fallback pose.
            if (!joints.OutOfReach) {
                a02 = WindIntoRange(a02, robotData.AxisRangeMin[1], robotData.AxisRangeMax[1]);
                a06 = WindIntoRange(a06, robotData.AxisRangeMin[5], robotData.AxisRangeMax[5]);
            }

            SimulationData simulationData = new SimulationData();
            // An out-of-reach pose flags every axis; the array length follows AxisCenter, not the
            // six solved values.
            if (joints.OutOfReach) {
                simulationData.IsOutOfReach = new bool[robotData.AxisCenter.Length];
                for (int i = 0; i < robotData.AxisCenter.Length; ++i)
                    simulationData.IsOutOfReach[i] = true;
            }

            simulationData.JointData = new JointTarget {
                AxisValues = new float[] { a01, a02, a03, a04, a05, a06 },
                Speed = target.Speed,
                ExternalAxisValues = target.ExternalAxisValues
            };
            simulationData.CartesianData = target;
            simulationData.OffsetMatrix = offsetM;
            simulationData.HasOffset = true;
            simulationData.Motion = motion;
            simulationData.ToolID = motionGroup.ToolID;
            return simulationData;
        }

        /// <summary>
        /// Wind an angle into a non-empty joint range by ±360 degrees.
        /// </summary>
        private static float WindIntoRange(float value, float min, float max) {
            // A value above max moves down by 360 only if the result still reaches min, and a
            // value below min moves up only if it stays within max; otherwise it is returned
            // unchanged. Example for -170..170: 190 gives -170 and 200 gives -160, but 540 gives
            // 180, because only one step is taken.
            if (value > max && value - 360f >= min)
                return value - 360f;
            if (value < min && value + 360f <= max)
                return value + 360f;
            return value;
        }

        /// <summary>
        /// Calculate the joint axis to get to the target.
        /// </summary>
        /// <param name="targetM">Wrist target frame</param>
        protected virtual JointSolution SolveJoints(in Matrix4x4 targetM, IRobotProperties robotData, in ArmDimensions dims, string posture, float a06Seed) {
            // The default solve ignores a06Seed and passes no offset direction, so near the wrist
            // singularity SolveWristAngles keeps the beta taken from the wrist dot products.
            return SolveJointsFromWristTarget(in targetM, robotData, in dims, posture, default);
        }

        /// <summary>
        /// Closed-form joint solve for a wrist-center target frame <paramref name="targetM"/> (A06 frame).
        /// </summary>
        /// <param name="offsetDirection">
        /// Optional direction used to resolve the wrist ambiguity near the wrist singularity.
        /// Pass <c>default</c> to ignore it.
        /// </param>
        protected static JointSolution SolveJointsFromWristTarget(
            in Matrix4x4 targetM,
            IRobotProperties robotData,
            in ArmDimensions dims,
            string posture,
            Vector3 offsetDirection = default) {
            // Only the origin of the wrist frame feeds the arm solve, with the A01 axis taken as
            // the Z axis through the origin; the frame's orientation is used later by
            // SolveWristAngles.
            Vector3 ptN = MatrixFrame.Origin(in targetM);

            // statusbit0 picks the side of A01, statusbit1 the elbow branch and statusbit2 the
            // wrist flip; DecodePosture yields only 0 or 1 for each.
            var (statusbit0, statusbit1, statusbit2) = DecodePosture(posture);

            float a01 = 0f;

            // The arm configuration will determine what we do for a02 and a03
            float a02 = 0f;
            float a03 = 0f;

            // Since each bit is 0 or 1, exactly one of the four branches runs. With bit0 = 0, A01
            // aims straight at the wrist point and the offsets are used as given. With bit0 = 1,
            // A01 turns half a turn further and both offsets are negated, so the triangle is
            // solved reaching over the back. The angles here are radians in the solver's own sign
            // convention; the flips to joint values come later.
            if (statusbit1 == 1 & statusbit0 == 0) {
                a01 = MathF.Atan2(ptN.Y, ptN.X);
                var (_alpha, _beta, _gamma, kappa) =
                    SolveArmTriangle(ptN, in dims, dims.A01Offset, dims.A03Offset);
                a02 = 0f + _alpha + _gamma - MathF.PI * 0.5f;
                a03 = 0f + _beta + kappa - MathF.PI * 0.5f;

            } else if (statusbit1 == 0 & statusbit0 == 0) {
                a01 = MathF.Atan2(ptN.Y, ptN.X);
                var (_alpha, _beta, _gamma, kappa) =
                    SolveArmTriangle(ptN, in dims, dims.A01Offset, dims.A03Offset);
                a02 = 4.71238898f - _alpha + _gamma;
                a03 = 4.71238898f - _beta + kappa;

            } else if (statusbit1 == 0 & statusbit0 == 1) {
                a01 = MathF.Atan2(ptN.Y, ptN.X) + MathF.PI;
                var (_alpha, _beta, _gamma, kappa) =
                    SolveArmTriangle(ptN, in dims, -1f * dims.A01Offset, -1f * dims.A03Offset);
                a02 = MathF.PI * 0.5f - (_alpha + _gamma);
                a03 = 4.71238898f - _beta - kappa;

            } else if (statusbit1 == 1 & statusbit0 == 1) {
                a01 = MathF.Atan2(ptN.Y, ptN.X) + MathF.PI;
                var (_alpha, _beta, _gamma, kappa) =
                    SolveArmTriangle(ptN, in dims, -1f * dims.A01Offset, -1f * dims.A03Offset);
                a02 = MathF.PI * 0.5f + _alpha - _gamma;
                a03 = -MathF.PI * 0.5f + _beta - kappa;
            }

            // An unreachable wrist center yields NaN; fall back to a fixed arm pose and flag it.
            bool isWristSingular = false;
            // SolveArmTriangle yields NaN when the wrist point is farther than the two arm sides
            // can reach or closer than their difference. The back posture then gives A01 another
            // half turn, A02 and A03 take a fixed pose, and the result is marked out of reach.
            if (float.IsNaN(a02) || float.IsNaN(a03)) {
                if (statusbit0 == 1)
                    a01 += MathF.PI;

                isWristSingular = true;
                a02 = -MathF.PI * 0.5f;
                a03 = +MathF.PI * 0.5f;
            }

            // The wrist angles are solved against the arm pose just found, including the fallback
            // pose; in the fallback case they are overwritten below.
            var (wristAlpha, wristGamma, wristBeta) = SolveWristAngles(robotData, in targetM, in dims, a01, a02, a03, offsetDirection, statusbit2);
            float a04;
            float a05;
            float a06;

            // The two wrist solutions mirror each other: for statusbit2 = 0, A04 and A06 get
            // another half turn and A05 is negated. Example with beta 0.5, gamma 0.8 and alpha 0.2
            // rad: bit 1 gives A04 = π+0.5, A05 = 0.8, A06 = -0.2; bit 0 gives A04 = 2π+0.5, A05 =
            // -0.8, A06 = π-0.2, before the degree conversion.
            if (statusbit2 == 1) {
                a04 = MathF.PI + wristBeta;
                a05 = wristGamma;
                a06 = wristAlpha * -1f;
            }
            else {
                a04 = MathF.PI + wristBeta + MathF.PI;
                a05 = wristGamma * -1f;
                a06 = MathF.PI + wristAlpha * -1f;
            }

            // Radians become degrees; dividing by -1 negates A02, A03 and A05, while A01, A04 and
            // A06 keep their sign. Example: an a02 of -π/2 becomes 90 degrees.
            a01 = a01 / (MathF.PI) * 180f / 1f;
            a02 = a02 / (MathF.PI) * 180f / -1f;
            a03 = a03 / (MathF.PI) * 180f / -1f;
            a04 = a04 / (MathF.PI) * 180f / 1f;
            a05 = a05 / (MathF.PI) * 180f / -1f;
            a06 = a06 / (MathF.PI) * 180f / 1f;
            // The out-of-reach fallback gets a fixed wrist: A04 and A06 are zero and A05 is a tiny
            // non-zero value.
            if (isWristSingular) {
                a04 = 0.0f;
                a05 = 1e-8f;
                a06 = 0.0f;
            }

            // A01 shifts by 360 only when it is both beyond the configured limit and beyond ±180.
            // Example: the back posture can give 270; with a max of 180 this becomes -90. A value
            // of 200 with a max of 220 stays, since it is not above max.
            if (a01 > robotData.AxisRangeMax[0])
            {
                if (a01 > 180)
                    a01 -= 360f;
            }
            else if (a01 < robotData.AxisRangeMin[0] && a01 < -180 )
            {
                 a01 += 360f;
            } 
            


            // A02 is wrapped only outside ±270, one step either way, so 300 becomes -60 and -280
            // becomes 80.
            if (a02 < -270)
            { 
                a02 += 360;
            
            }else if (a02 > 270 )
            {
                a02 -= 360;
            }

            // A04 starts between 0 and 540 degrees from the two wrist branches, so one 360 step
            // brings it into (-180, 180]. Example: 388.6 becomes 28.6.
            if (a04 > 180f) {
                a04 = a04 - 360f;
            }
            else if (a04 < -180) {
                a04 = a04 + 360f;
            }

            // OutOfReach is exactly the fallback flag, set when the arm triangle had no solution.
            bool outOfReach = isWristSingular;
            return new JointSolution(a01, a02, a03, a04, a05, a06, outOfReach);
        }

        /// <summary>
        /// Converts the axis values to radians, inverting every axis except A01.
        /// </summary>
        /// <param name="target">Axis values to solve</param>
        /// <param name="robotData">Properties of the robot</param>
        /// <param name="radians">Receives the joint angles in radians</param>
        protected internal override bool TryGetLinkFrameFkAngles(JointTarget target, IRobotProperties robotData, System.Span<float> radians, out LinkFrameFkTraits traits) {
            // The traits are set before the length check, so the caller gets them even when the
            // method returns false; all four cell kinds use CellFrameGate.Meshes.
            traits = new LinkFrameFkTraits {
                InitCell = CellFrameGate.Meshes,
                RailCell = CellFrameGate.Meshes,
                SingleCell = CellFrameGate.Meshes,
                DoubleCell = CellFrameGate.Meshes,
            };

            // Needs room for six angles and at least six axis values; values beyond the sixth are
            // ignored.
            if (radians.Length < 6 || target.AxisValues.Length < 6)
                return false;

            // Convert from degrees to radians for each axis and handle inverted axis definition
            for (int i = 0; i < 6; ++i) {
                // Same conversion and sign rule as the ForwardKinematics loop: A01 keeps its sign
                // and A02 to A06 are negated. Example: A03 = 45 gives -π/4.
                var x = target.AxisValues[i] * MathF.PI / 180f;
                if (i > 0)
                    x *= -1f;

                radians[i] = x;
            }

            return true;
        }

        /// <summary>
        /// Computes the TCP frame and the posture for the given axis values.
        /// </summary>
        /// <param name="target">Axis values to solve</param>
        /// <param name="robot">Robot whose properties are used</param>
        /// <param name="motionGroup">Robot motion group containing all the configurations like external axes, base, and tool</param>
        /// <param name="motion">A containment structure to organize a series of joint frames and calculate move speed based and other
        /// states of motion.</param>
        public override SimulationData ForwardKinematics(JointTarget target, Robot robot, Core.Interfaces.IMotionGroup motionGroup, Core.Interfaces.IMotion motion, List<List<CoordinateSystem>> visualizationXForms = null) {
            // Builds the zero-pose axis and tool frames, rotates them axis by axis, then moves the
            // result through the robot root and the base or positioner frames. Returns null after
            // logging when the robot properties are missing.
            var robotData = robot?.Properties;
            if (robotData == null) {
                Logging.WriteLine("Null reference found. Make sure that you are awaiting all async calls.");
                return null; // Should never happen
            }

            Tool t = robotData.ToolDictionary[motionGroup.ToolID];
            ArmDimensions dims = new ArmDimensions(robotData);

            CoordinateSystem baseCs = new CoordinateSystem(motionGroup.Base.BaseFrame.Matrix);
            CoordinateSystem robotRootCs = new CoordinateSystem(robotData.RootCS);

            // One frame per axis, built fresh from the axis centers and directions so each call
            // starts from the zero pose.
            var axisCoordinateSystems = new CoordinateSystem[6];
            for (int i = 0; i < 6; i++) {
                axisCoordinateSystems[i] = new CoordinateSystem(robotData.AxisCenter[i], robotData.AxisDirection[i]);
            }
                  
            // TCP Frame
            CoordinateSystem toolCS = BuildFkToolFrame(t, dims);

            // An external tool replaces the tool frame by a fixed frame at the flange point, the
            // same position and axes that BuildFkToolFrame gives for a zero TCP, and makes the
            // base the world frame.
            if (t.ToolType == FrameType.External) {
                toolCS = new CoordinateSystem(new Vector3(dims.A01Offset * -1f + dims.A03Length + dims.A04Length, 0f, dims.A01Length + dims.A02Length + dims.A03Offset * -1f + dims.A06Offset),
                        new Vector3(0f, 0f, -1f),
                        new Vector3(0f, 1f, 0f));
                baseCs = CoordinateSystem.WorldXY;
            }

            //Due to the ToolType translation the root Cell also needs to be translated to the Base position.
            Transform shiftOriginFromBase = Transform.CSToCS(baseCs, CoordinateSystem.WorldXY);
            // Zero-pose wrist point, the flange point without A04Length and A06Offset. It is
            // rotated by A01 to A03 only and feeds the side bit of the posture.
            var a06_0 = new Vector3(dims.A01Offset * -1f + dims.A03Length, 0f, dims.A01Length + dims.A02Length + dims.A03Offset * -1f);

            // Initialize XForms lists for visualization and raw data output
            InitializeVisualizationXForms(visualizationXForms, target, robotData);

            // External axis transform handling
            var hasPositioner = false;
            CoordinateSystem positionerWorldFrame = CoordinateSystem.WorldXY;
            // shiftOriginFromBase is passed by reference; a rotary positioner folds it into the
            // root frame and resets it to identity, so it is not applied a second time below.
            ApplyExternalAxesFk(robotData, target, baseCs, robotRootCs, positionerWorldFrame, ref shiftOriginFromBase, ref hasPositioner, visualizationXForms);

            // Frame rotated by A01 only, used to determine the posture
            var preRotateCS = CoordinateSystem.WorldXY;
            // Rotate each axis and all following frames; every axis except A01 is inverted
            for (int i = 0; i < 6; i++) {
                float a06_Angle = target.AxisValues[i] * MathF.PI / 180; // Convert to Radians
                if (i > 0)
                    a06_Angle *= -1f;   // flip direction for everything except A01 axis

                Transform axisRotation = Transform.Rotation(a06_Angle, axisCoordinateSystems[i].Normal, axisCoordinateSystems[i].Origin);
                
                // Only frames after i are rotated; frame i keeps the place that earlier axes gave
                // it.
                for (int n = i + 1; n <= 5; n++)
                    axisCoordinateSystems[n].Transform(axisRotation);

                // Link frames k from i+1 to 6 follow axis i, so list 0 needs at least seven
                // frames, which InitializeVisualizationXForms provides for six axis values.
                if (visualizationXForms != null)
                    for (int k = i + 1; k < 7; k++)
                        visualizationXForms[0][k].Transform(axisRotation);

                toolCS.Transform(axisRotation);                
                // The wrist point follows only A01 to A03.
                if (i < 3)
                    a06_0 = a06_0.Transform(axisRotation);

                // preRotateCS carries only the A01 rotation; GetStatusfromAxis uses it to tell on
                // which side of A01 the wrist point lies.
                if (i == 0) {
                    preRotateCS.Transform(axisRotation);
                }
            }

            // The rotated tool frame is placed first by the robot root frame and then by the
            // remaining base shift; the visualization frames below use the same order.
            var wristCenterCs = new CoordinateSystem(toolCS);

            Transform instance = Transform.CSToCS(CoordinateSystem.WorldXY, robotRootCs);
            wristCenterCs.Transform(instance);
            wristCenterCs.Transform(shiftOriginFromBase);

            //Also all previously defined visualization XForms need to transform to the WorldXY
            if (visualizationXForms != null){
                for (int i = 0; i < visualizationXForms.Count; i++)
                    for (int j = 0; j < visualizationXForms[i].Count; j++){
                        if (i == 0)
                            visualizationXForms[i][j].Transform(instance);      //Robot to WorldXY
                    visualizationXForms[i][j].Transform(shiftOriginFromBase);   //design Origin to WorldXY
                    } 
            }
            
            // a06_0 and preRotateCS are both still in the robot's own frame, before root and base,
            // so the side test compares points in one frame.
            string nvar = GetStatusfromAxis(robot, target.AxisValues, a06_0, preRotateCS);

            // With a positioner, the parent frame also applies the transform from
            // positionerWorldFrame to WorldXY; otherwise parent and position are the same matrix.
            Matrix4x4 tcpMatrix;
            if (hasPositioner) {
                var tcpFrame = new CoordinateSystem(wristCenterCs);
                tcpFrame.Transform(Transform.CSToCS(positionerWorldFrame, CoordinateSystem.WorldXY));
                tcpMatrix = tcpFrame.GetMatrix4x4;
            } else
                tcpMatrix = wristCenterCs;

            // Input all rotated axes into output and return
            SimulationData simulationData = new SimulationData {
                JointData = target,
                CartesianData = new CartesianTarget() {
                    Posture = nvar,
                    Position = new CartesianPosition() {
                        Matrix = wristCenterCs, Reference = CartesianReference.Absolute,
                        Parent = tcpMatrix
                    },
                    Redundancy = target.AxisValues[robotData.RedundancyIndex]
                },
                Motion = motion,
                ToolID = motionGroup.ToolID
            };
            return simulationData;
        }

        /// <summary>
        /// Applies inverse-kinematics transforms to find the wrist frame for a CartesianTarget, including tool mounting,
        /// external axes and the robot root frame.
        /// </summary>
        private Matrix4x4 BuildWristTarget(CartesianTarget target, IRobotProperties robotData, Tool tool, Core.Interfaces.IMotionGroup motionGroup, in ArmDimensions dims, out Matrix4x4 offsetM) {
            // offsetM starts as the target matrix, and only the rotary positioner branches change
            // it.
            offsetM = target.Position.Matrix;

            // base fix, base frame, tcp and inverse tcp terms
            (Matrix4x4 baseFixM, Matrix4x4 baseFrameM, Matrix4x4 tcpM, Matrix4x4 tcpInvM) =
                GetIkPreambleWithToolInverse(
                    motionGroup.Base.BaseFrame.GetMatrix(),
                    tool.TCP.GetMatrix());

            // Starting wrist offset: A04Length back along local Z, later carried into the target's
            // orientation and position.
            Matrix4x4 newA06ofN2 = MatrixFrame.TranslationFrame(new Vector3(0f, 0f, dims.A04Length * -1f));
            Matrix4x4 targetM = target.Position.Matrix;

            //Mounting Tool is applied locally before any world Transform
            if (tool.ToolType == FrameType.External) {
                Matrix4x4 mountedM = targetM;
                MatrixFrame.Apply(ref mountedM, MatrixFrame.CsToCs(Matrix4x4.Identity, baseFixM));
                Matrix4x4 toolMountingFixM = MatrixFrame.CsToCs(mountedM, tcpM);
                toolMountingFixM.M44 = 1;
                targetM = toolMountingFixM;
                tcpM = Matrix4x4.Identity;
                baseFixM = Matrix4x4.Identity;
            }

            // Build a frame at the tcp origin with the target's X and Y axes and move it into the wrist frame
            Matrix4x4 targetXY = MatrixFrame.FromOriginXY(MatrixFrame.Origin(in tcpM), MatrixFrame.XAxis(in targetM), MatrixFrame.YAxis(in targetM));
            MatrixFrame.Apply(ref newA06ofN2, MatrixFrame.CsToCsWithInverse(in tcpM, in tcpInvM, in targetXY));

            // Move over the A04 arm differential
            var d = MatrixFrame.Origin(in targetM) - MatrixFrame.Origin(in tcpM);
            MatrixFrame.Apply(ref newA06ofN2, Matrix4x4.CreateTranslation(d));

            targetM = newA06ofN2;

            // The base fix is saved before the rails modify it; MountOnPositioner receives the
            // unshifted value.
            Matrix4x4 initialBaseFixM = baseFixM;
            Matrix4x4 invertedBaseAccum = Matrix4x4.Identity;
            bool hasPositioner = false;
            // dofIndex walks ExternalAxisValues; GetDofCount decides how many values each external
            // axis consumes.
            if (robotData.ExternalAxes != null) {
                int dofIndex = 0;
                
                for (int i = 0; i < robotData.ExternalAxes.Length; i++) {
                    var external = robotData.ExternalAxes[i];
                    // The rail shift uses the negative travel, the inverse of the positive shift
                    // in ApplyExternalAxesFk. It goes into baseFixM and into invertedBaseAccum,
                    // which collects only the rail terms. Example: travel 500 along a rail Z of
                    // (1, 0, 0) gives a translation of (-500, 0, 0).
                    if (external.AxisType == ExternalAxisType.LinearRail) {
                        var anchor = Vector3.Normalize(MatrixFrame.ZAxis(external.Orientation[0]));
                        var riseAmount = GetExternalAxisValue(target.ExternalAxisValues, dofIndex);
                        
                        var translation = Matrix4x4.CreateTranslation(anchor.X * -riseAmount, anchor.Y * -riseAmount, anchor.Z * -riseAmount);
                        var change = MatrixFrame.ChangeBasis(Matrix4x4.Identity, external.Position.Matrix);
                        MatrixFrame.Apply(ref baseFixM, translation);
                        MatrixFrame.Apply(ref baseFixM, change);
                        MatrixFrame.Apply(ref invertedBaseAccum, translation);
                        MatrixFrame.Apply(ref invertedBaseAccum, change);
                        
                    } else if (external.AxisType == ExternalAxisType.RotarySingle) {
                        // The positioner value in degrees becomes radians; the positioner axis
                        // frame is taken from the base frame back to world before the target is
                        // rotated about its Z axis through its origin.
                        float axisValue = GetExternalAxisValue(target.ExternalAxisValues, dofIndex) / 180f * MathF.PI;

                        Matrix4x4 positionerBaseZ = external.Orientation[0];
                        Matrix4x4 worldBack = MatrixFrame.CsToCs(baseFrameM, Matrix4x4.Identity);
                        MatrixFrame.Apply(ref positionerBaseZ, worldBack);
                        Matrix4x4 spindle = Transform.Rotation(axisValue, MatrixFrame.ZAxis(in positionerBaseZ), MatrixFrame.Origin(in positionerBaseZ));
                        MatrixFrame.Apply(ref targetM, spindle);

                        // After mounting, the same change of basis, world mapping and spindle
                        // rotation are recorded in offsetM.
                        MountOnPositioner(ref targetM, initialBaseFixM, ref hasPositioner, external.Position.Matrix);
                        MatrixFrame.Apply(ref offsetM, MatrixFrame.ChangeBasis(baseFrameM, Matrix4x4.Identity));
                        MatrixFrame.Apply(ref offsetM, worldBack);
                        MatrixFrame.Apply(ref offsetM, spindle);
                    } else if (external.AxisType == ExternalAxisType.RotaryDouble) {
                        float axisValue1 = GetExternalAxisValue(target.ExternalAxisValues, dofIndex) / 180f * MathF.PI;
                        float axisValue2 = GetExternalAxisValue(target.ExternalAxisValues, dofIndex + 1) / 180f * MathF.PI;
                        
                        Matrix4x4 basePlateZ = external.Orientation[0];
                        Matrix4x4 worldBack = MatrixFrame.CsToCs(baseFrameM, Matrix4x4.Identity);
                        MatrixFrame.Apply(ref basePlateZ, worldBack);
                        // The major arm axis is carried by the first rotation before the second is
                        // built, so it rides on the turned base plate; the target gets the first
                        // and then the second rotation.
                        Matrix4x4 majorArm = external.Orientation[1];
                        MatrixFrame.Apply(ref majorArm, worldBack);
                        
                        //Rotation around base Plate axis
                        Matrix4x4 spindle1 = Transform.Rotation(axisValue1, MatrixFrame.ZAxis(in basePlateZ), MatrixFrame.Origin(in basePlateZ));
                        MatrixFrame.Apply(ref majorArm, spindle1);
                        MatrixFrame.Apply(ref targetM, spindle1);
                        //Rotation around Major Arm axis
                        Matrix4x4 spindle2 = Transform.Rotation(axisValue2, MatrixFrame.ZAxis(in majorArm), MatrixFrame.Origin(in majorArm));
                        MatrixFrame.Apply(ref targetM, spindle2);
                        
                        MountOnPositioner(ref targetM, initialBaseFixM, ref hasPositioner, external.Position.Matrix);
                        MatrixFrame.Apply(ref offsetM, MatrixFrame.ChangeBasis(baseFrameM, Matrix4x4.Identity));
                        MatrixFrame.Apply(ref offsetM, worldBack);
                        MatrixFrame.Apply(ref offsetM, spindle1);
                        MatrixFrame.Apply(ref offsetM, spindle2);
                    }
                    
                    // Increment dofIndex only when an axis value was consumed
                    dofIndex += GetDofCount(external.AxisType);
                }
            }

            // With a positioner only the accumulated linear axis shifts apply, otherwise the base fix
            Matrix4x4 appliedTransform = hasPositioner ? invertedBaseAccum : baseFixM;
            
            // Change back to a world XY CS
            Matrix4x4 toWorld = MatrixFrame.ChangeBasis(appliedTransform, Matrix4x4.Identity);
            MatrixFrame.Apply(ref targetM, toWorld);

            // Orientation of root cell object
            if (!robotData.RootCS.IsIdentity) {
                Matrix4x4 robotFrame = MatrixFrame.CsToCs(robotData.RootCS, Matrix4x4.Identity);
                MatrixFrame.Apply(ref targetM, robotFrame);
            }

            return targetM;
        }

        /// <summary>
        /// Returns the posture with the wrist bit flipped, or null for an unknown format.
        /// </summary>
        /// <param name="posture">Posture as a single digit or as three bits</param>
        protected internal override string WristFlipped(string posture) {
            // Empty or whitespace counts as posture 0, so its flip is "1".
            if (string.IsNullOrWhiteSpace(posture)) {
                return "1";
            }

            // A single digit 0 to 7 flips its lowest bit, the one DecodePosture reads as the wrist
            // flip: "4" gives "5" and "7" gives "6". Subtraction binds before ^, so the digit
            // value is what gets flipped.
            if (posture.Length == 1 && posture[0] >= '0' && posture[0] <= '7') {
                return (posture[0] - '0' ^ 1).ToString(CultureInfo.InvariantCulture);
            }

            // Three characters flip only the last one, which is the lowest bit when DecodePosture
            // reads the string as binary: "010" gives "011". The first two characters are not
            // checked.
            if (posture.Length == 3 && (posture[2] == '0' || posture[2] == '1')) {
                char flippedWristBit = posture[2] == '0' ? '1' : '0';
                return string.Concat(posture.AsSpan(0, 2), new ReadOnlySpan<char> (in flippedWristBit));
            }

            // Other lengths, single characters outside 0 to 7, and three-character strings not
            // ending in 0 or 1 give null.
            return null;
        }

        /// <summary>
        /// Reads a posture into three bits: bit 2 of the number gives statusbit0, bit 1 inverted
        /// gives statusbit1, and bit 0 gives statusbit2. Empty or whitespace means 0, three
        /// characters parse as binary, one character parses as a decimal number, and any other
        /// length throws ArgumentException. Parsing errors from Convert or int.Parse propagate.
        /// Example: "5" is 101 and gives (1, 1, 1); "010" and "2" both give (0, 0, 0).
        /// </summary>
        private static (int Sb0, int Sb1, int Sb2) DecodePosture(string posture) {
            int statusInt;
            if (string.IsNullOrWhiteSpace(posture)) {
                statusInt = 0;
            } else if (posture.Length == 3) {
                statusInt = Convert.ToInt32(posture, 2);
            } else if (posture.Length == 1) {
                statusInt = int.Parse(posture);
            } else {
                throw new ArgumentException("Unexpected posture format: \"" + posture + "\"");
            }

            int sb0 = (statusInt >> 2 & 1);
            int sb1 = ((statusInt >> 1) & 1) ^ 1;
            int sb2 = (statusInt >> 0 & 1);

            return (sb0, sb1, sb2);
        }

        /// <summary>
        /// Solves the triangle formed by the A02 pivot, the A03 pivot and the wrist point in the
        /// vertical plane through A01. l is the wrist point's horizontal distance from the A01
        /// axis, n its height above the A02 pivot, and o its horizontal distance from the pivot
        /// after the signed offset. p is the pivot-to-wrist side and gamma its elevation. q is the
        /// upper arm, and r runs from A03 to the wrist point, including the A03 offset.
        /// </summary>
        private static (float Alpha, float Beta, float Gamma, float Kappa) SolveArmTriangle(
            Vector3 ptN,
            in ArmDimensions dims,
            float signedA01Offset,
            float signedA03Offset) {
            float l = MathF.Sqrt(ptN.X * ptN.X + ptN.Y * ptN.Y);
            float n = ptN.Z - dims.A01Length;
            float o = l + signedA01Offset;
            float p = MathF.Sqrt(n * n + o * o);
            float gamma = MathF.Atan2(n, o);

            float q = dims.A02Length;
            float r = MathF.Sqrt(dims.A03Offset * dims.A03Offset + dims.A03Length * dims.A03Length);
            // The half-angle formula gives alpha, the angle at the A02 pivot opposite r, and beta,
            // the angle at A03 opposite p; t is the inradius. Example q=3, r=4, p=5: s=6, t=1,
            // alpha = 2·atan(0.5) ≈ 53.13 degrees and beta = 2·atan(1) = 90 degrees. A p outside
            // |q-r|..q+r makes the root negative, and both angles become NaN.
            float s = (r + q + p) / 2f;
            float t = MathF.Sqrt((s - r) * (s - q) * (s - p) / s);
            float alpha = 2f * MathF.Atan(t / (s - r));
            float beta = 2f * MathF.Atan(t / (s - p));
            // kappa is the angle between the A03Length direction and the line from A03 to the
            // wrist point; its sign follows the signed offset, while r uses the offset squared.
            float kappa = MathF.Atan(signedA03Offset / dims.A03Length);

            return (alpha, beta, gamma, kappa);
        }

        /// <summary>
        /// The signed A01 offset the IK triangle uses for a posture (sign flips with the posture's A01-side bit).
        /// </summary>
        protected static float SignedA01Offset(in ArmDimensions dims, string posture) {
            // Gives the offset that SolveJointsFromWristTarget passes to SolveArmTriangle for the
            // same posture, so ArmReachMargin measures the triangle the solver will use. An
            // invalid posture throws as in DecodePosture.
            var (statusbit0, _, _) = DecodePosture(posture);
            return statusbit0 == 1 ? -1f * dims.A01Offset : dims.A01Offset;
        }

        /// <summary>
        /// Distance of the wrist center from the edge of the A02/A03 arm-intersection workspace. Positive inside the
        /// reachable window, zero on its boundary, negative outside.
        /// </summary>
        protected static float ArmReachMargin(Vector3 wristCenter, in ArmDimensions dims, float signedA01Offset) {
            // Computes the same chord p as SolveArmTriangle; the triangle closes when p lies
            // between |r-q| and r+q. Example q=3, r=4: p=5 gives min(2, 4) = 2, p=8 gives -1 and
            // p=0.5 gives -0.5.
            float rho = MathF.Sqrt(wristCenter.X * wristCenter.X + wristCenter.Y * wristCenter.Y);
            float n = wristCenter.Z - dims.A01Length;
            float o = rho + signedA01Offset;
            float p = MathF.Sqrt(n * n + o * o);           // chord from the A02 pivot to the wrist center

            float q = dims.A02Length;
            float r = MathF.Sqrt(dims.A03Offset * dims.A03Offset + dims.A03Length * dims.A03Length);
            float outer = r + q;
            float inner = MathF.Abs(r - q);

            return MathF.Min(outer - p, p - inner);
        }

        /// <summary>
        /// Find the rotation of the target frame relative to the wrist frame after rotating A01 to A03.
        /// </summary>
        private static (float Alpha, float Gamma, float Beta) SolveWristAngles(
            IRobotProperties robotData,
            in Matrix4x4 targetM,
            in ArmDimensions dims,
            float a01Rotation,
            float a02Rotation,
            float a03Rotation,
            Vector3 offsetDirection,
            int statusbit2) {
            // csA01 starts as a Z-down frame at the zero-pose wrist point, the point
            // ForwardKinematics calls a06_0, while csA02 and csA03 sit on the A02 and A03 centers.
            // Rotating by A01, then A02, then A03, each moving only the frames further out, places
            // csA01 at the wrist for the solved arm pose.
            var csA01 = MatrixFrame.ZDownFrame(new Vector3(dims.A03Length + dims.A01Offset * -1f, 0f, dims.A01Length + dims.A02Length - dims.A03Offset));
            Matrix4x4 csA02 = MatrixFrame.AxisNegYFrame(robotData.AxisCenter[1]);
            Matrix4x4 csA03 = MatrixFrame.AxisNegYFrame(robotData.AxisCenter[2]);

            // A01 turns about world Z through AxisCenter[0]; the angles are still the solver's
            // radians.
            Matrix4x4 axis0Rot = Transform.Rotation(a01Rotation, new Vector3(0f, 0f, 1f), robotData.AxisCenter[0]);
            MatrixFrame.Apply(ref csA01, axis0Rot);
            MatrixFrame.Apply(ref csA02, axis0Rot);
            MatrixFrame.Apply(ref csA03, axis0Rot);

            Matrix4x4 rot1 = Transform.Rotation(a02Rotation, MatrixFrame.ZAxis(in csA02), MatrixFrame.Origin(in csA02));
            MatrixFrame.Apply(ref csA01, rot1);
            MatrixFrame.Apply(ref csA03, rot1);

            Matrix4x4 rot2 = Transform.Rotation(a03Rotation, MatrixFrame.ZAxis(in csA03), MatrixFrame.Origin(in csA03));
            MatrixFrame.Apply(ref csA01, rot2);

            Vector3 dotX = MatrixFrame.XAxis(in targetM);
            Vector3 dotY = MatrixFrame.YAxis(in targetM);
            Vector3 dotZ = MatrixFrame.ZAxis(in targetM);

            // xx and yx place the target Z in the wrist XY plane, zx is its part along wrist Z,
            // and zy and zz place wrist Z on the target's Y and X axes. m is the length of the
            // in-plane part.
            float xx = Vector3.Dot(MatrixFrame.XAxis(in csA01), dotZ);
            float yx = Vector3.Dot(MatrixFrame.YAxis(in csA01), dotZ);
            float zx = Vector3.Dot(MatrixFrame.ZAxis(in csA01), dotZ);
            float zy = Vector3.Dot(MatrixFrame.ZAxis(in csA01), dotY);
            float zz = Vector3.Dot(MatrixFrame.ZAxis(in csA01), dotX);
            float m = MathF.Sqrt(xx * xx + yx * yx);

            // a06 solution
            float alpha = MathF.Atan2(zy / m, zz / m);
            // a05 solution
            float gamma = MathF.Atan2(m, zx);
            // a04 solution
            float beta = MathF.Atan2(yx / m, xx / m);

            // Near the wrist singularity resolve the angles separately
            Vector3 axX = MatrixFrame.XAxis(in csA01);
            Vector3 axY = MatrixFrame.YAxis(in csA01);
            Vector3 axZ = MatrixFrame.ZAxis(in csA01);

            // Below the 0.01 threshold, beta is recomputed without the division. A non-zero
            // offsetDirection overrides it when its projection onto the wrist XY plane has squared
            // length above 0.25, with the sign set by the wrist flip bit and the sign of zx. alpha
            // is then rebuilt by WristDecomposition.Alpha from the chosen beta, and gamma keeps
            // its value.
            if (m < 0.01f) {
                beta = MathF.Atan2(yx, xx);
                if (offsetDirection != default(Vector3)) {
                    float lx = Vector3.Dot(axX, offsetDirection);
                    float ly = Vector3.Dot(axY, offsetDirection);
                    if (lx * lx + ly * ly > 0.25f) {
                        float flip = (statusbit2 == 1 ? 1f : -1f) * (zx < 0 ? -1f : 1f);
                        beta = MathF.Atan2(flip * ly, flip * lx);
                    }
                }
                alpha = WristDecomposition.Alpha(axX, axY, axZ, dotX, dotY, beta, gamma);
            }

            return (alpha, gamma, beta);
        }

        /// <summary>
        /// Zero-pose tool frame: the flange point plus the TCP offsets, with TCP X subtracted from
        /// robot Z, TCP Y added to Y and TCP Z added to X. The Euler angles, in degrees, then turn
        /// it by A about its Z, B about its Y and C about its X, each step using the axes left by
        /// the step before.
        /// </summary>
        private static CoordinateSystem BuildFkToolFrame(Tool tool, in ArmDimensions dims) {
            Euler euRotate = new Euler(tool.TCP);
            float euA = MathF.PI * euRotate.A / 180f;
            float euB = MathF.PI * euRotate.B / 180f;
            float euC = MathF.PI * euRotate.C / 180f;

            CoordinateSystem cs = new CoordinateSystem(new Vector3(dims.A01Offset * -1f + dims.A03Length + euRotate.Z + dims.A04Length,
                            euRotate.Y, dims.A01Length + dims.A02Length + dims.A03Offset * -1f - euRotate.X + dims.A06Offset),
                            new Vector3(0f, 0f, -1f),
                            new Vector3(0f, 1f, 0f));
            Transform euA_Mat = Transform.Rotation(euA, cs.ZAxis, cs.Origin);
            cs.Transform(euA_Mat);
            Transform euB_Mat = Transform.Rotation(euB, cs.YAxis, cs.Origin);
            cs.Transform(euB_Mat);
            Transform euC_Mat = Transform.Rotation(euC, cs.XAxis, cs.Origin);
            cs.Transform(euC_Mat);
            return cs;
        }

        /// <summary>
        /// Does nothing for a null list; otherwise replaces its content with new frames. Index 0
        /// holds one frame per axis value plus one, index i+1 one frame per geometry of external
        /// axis i, and, when the cell has meshes, a last list holds a single frame.
        /// ApplyExternalAxesFk and the forward loop write into this layout by index.
        /// </summary>
        internal static void InitializeVisualizationXForms(List<List<CoordinateSystem>> visualizationXForms, JointTarget target, IRobotProperties robotData) {
            if (visualizationXForms == null)
                return;

            visualizationXForms.Clear();

            // Frames of the main robot links
            List<CoordinateSystem> baseCoordinateSystem = new List<CoordinateSystem>();
            for (int i = 0; i < target.AxisValues.Length + 1; ++i) {
                baseCoordinateSystem.Add(new CoordinateSystem());
            }
            visualizationXForms.Add(baseCoordinateSystem);

            // Position of mesh elements of external axes, if existing
            if (robotData.ExternalAxes != null) {
                foreach (var ext in robotData.ExternalAxes) {
                    List<CoordinateSystem> coordinate_systems = new List<CoordinateSystem>();
                    for (int i = 0; i < ext.Geometry.Length; ++i)
                        coordinate_systems.Add(new CoordinateSystem());
                    visualizationXForms.Add(coordinate_systems);
                }
            }

            // mesh elements of the robot cell
            if (robotData.CellGeometry != null && robotData.CellGeometry.Meshes.Count > 0)
                visualizationXForms.Add(new List<CoordinateSystem> { new CoordinateSystem() });
        }

        internal static void ApplyExternalAxesFk(
            IRobotProperties robotData,
            JointTarget target,
            CoordinateSystem baseCs,
            CoordinateSystem robotRootCs,
            CoordinateSystem positionerWorldFrame,
            ref Transform invertedBaseShift,
            ref bool hasPositioner,
            List<List<CoordinateSystem>> visualizationXForms) {
            // Without external axes, the root frame, positioner frame and base shift stay as they
            // are.
            if (robotData.ExternalAxes == null) {
                return;
            }

            // The cell list exists only when InitializeVisualizationXForms added it, so every
            // write to it is guarded by hasCell.
            bool hasCell = robotData.CellGeometry != null && robotData.CellGeometry.Meshes.Count > 0;

            int dofIndex = 0;
            
            for (int i = 0; i < robotData.ExternalAxes.Length; i++) {
                var external = robotData.ExternalAxes[i];
                // Rail: the root frame gets the change of basis from the rail position, then a
                // shift of the travel along the rail direction, positive here and negative in
                // BuildWristTarget. The rail's list needs at least two frames: [0] holds the shift
                // and [1] a new frame.
                if (external.AxisType == ExternalAxisType.LinearRail) {
                    Vector3 anchor = new CoordinateSystem(external.Orientation[0]).Normal;
                    anchor = Vector3.Normalize(anchor);
                    var riseAmount = GetExternalAxisValue(target.ExternalAxisValues, dofIndex);

                    robotRootCs.Transform(
                     Transform.ChangeBasis(new CoordinateSystem(external.Position.Matrix), new CoordinateSystem()));

                    var translated = Transform.Translation(new Vector3(anchor.X * riseAmount, anchor.Y * riseAmount, anchor.Z * riseAmount));
                    
                    robotRootCs.Transform(translated);
                    
                    if (visualizationXForms != null) {
                        CoordinateSystem linxf = new CoordinateSystem();
                        linxf.Transform(translated);
                        visualizationXForms[i + 1][0] = linxf;
                        visualizationXForms[i + 1][1] = new CoordinateSystem();
                        if (hasCell)
                            visualizationXForms[visualizationXForms.Count - 1][0] = new CoordinateSystem();
                    }
                    
                } else if (external.AxisType == ExternalAxisType.RotarySingle) {
                    // Single rotary: newBaseXForm carries the base-to-world transform and becomes
                    // frame [1] of this positioner, while frame [0] adds the rotation by the axis
                    // value, so the list needs two frames.
                    float axisValue = GetExternalAxisValue(target.ExternalAxisValues, dofIndex) / 180f * MathF.PI;

                    CoordinateSystem positionerPositionCs = new CoordinateSystem(external.Position.Matrix.Clone());
                    CoordinateSystem rotateCs = new CoordinateSystem(external.Orientation[0].Clone());

                    Transform finalCStoWorldXY = Transform.CSToCS(new CoordinateSystem(baseCs), CoordinateSystem.WorldXY);
                    CoordinateSystem newBaseXForm = new CoordinateSystem();
                    newBaseXForm.Transform(finalCStoWorldXY);

                    if (visualizationXForms != null)
                        visualizationXForms[i + 1][1] = newBaseXForm;

                    // rotateCs and rotateCs2 are built the same way; the first drives only the
                    // visualization, and the second turns positionerWorldFrame, which
                    // ForwardKinematics uses for the parent matrix.
                    rotateCs.Transform(finalCStoWorldXY);

                    var reorienter = Transform.Rotation(axisValue * 1f, rotateCs.Normal, rotateCs.Origin);

                    CoordinateSystem rotateCs2 = new CoordinateSystem(external.Orientation[0].Clone());
                    rotateCs2.Transform(Transform.CSToCS(baseCs, CoordinateSystem.WorldXY));
                    Transform initialPositionerOrientation = Transform.Rotation(axisValue * 1f, rotateCs2.Normal, rotateCs2.Origin);
                    positionerWorldFrame.Transform(initialPositionerOrientation);

                    hasPositioner = true;

                    if (visualizationXForms != null) {
                        CoordinateSystem visXform = new CoordinateSystem();
                        visXform.Transform(finalCStoWorldXY);
                        visXform.Transform(reorienter);
                        visualizationXForms[i + 1][0] = visXform;
                    }

                    // The root frame moves from the positioner mount to world and then takes the
                    // base shift.
                    var finalTransformation = Transform.CSToCS(positionerPositionCs, CoordinateSystem.WorldXY);
                    robotRootCs.Transform(finalTransformation);
                    //Add inverted BaseShift => Root CS Shift = Base CS Shift + Base Pos Mount Shift + Root CS Shift
                    robotRootCs.Transform(invertedBaseShift);

                    //Transport all other visualization axes of main robot into world coordinates
                    if (i > 0 && visualizationXForms != null) {
                        foreach(CoordinateSystem j in visualizationXForms[i]) {
                            j.Transform(finalTransformation);
                        }
                    }
                    // Resetting the shift to identity keeps ForwardKinematics from applying it
                    // again.
                    invertedBaseShift = Transform.CSToCS(CoordinateSystem.WorldXY, CoordinateSystem.WorldXY);
                    
                    if (visualizationXForms != null & hasCell)
                        visualizationXForms[visualizationXForms.Count - 1][0] = newBaseXForm;
                    
                } else if (external.AxisType == ExternalAxisType.RotaryDouble) {
                    // Double rotary: two values are consumed. Frame [0] is the base, [1] adds the
                    // base plate rotation and [2] both rotations, so the list needs three frames.
                    float axisValue1 = GetExternalAxisValue(target.ExternalAxisValues, dofIndex) / 180f * MathF.PI;
                    float axisValue2 = GetExternalAxisValue(target.ExternalAxisValues, dofIndex + 1) / 180f * MathF.PI;

                    CoordinateSystem positionerPositionCs = new CoordinateSystem(external.Position.Matrix.Clone());
                    CoordinateSystem basePlateRotateCs = new CoordinateSystem(external.Orientation[0].Clone());
                    CoordinateSystem majorArmRotateCs = new CoordinateSystem(external.Orientation[1].Clone());

                    Transform finalCStoWorldXY = Transform.CSToCS(new CoordinateSystem(baseCs), CoordinateSystem.WorldXY);
                    CoordinateSystem newBaseXForm = new CoordinateSystem();
                    newBaseXForm.Transform(finalCStoWorldXY);
                    if (visualizationXForms != null)
                        visualizationXForms[i + 1][0] = newBaseXForm;

                    basePlateRotateCs.Transform(finalCStoWorldXY);
                    majorArmRotateCs.Transform(finalCStoWorldXY);

                    // Apply 1st rotation and rotate the reference CS for the 2nd rotation
                    var rotate1 = Transform.Rotation(axisValue1 * 1f, basePlateRotateCs.Normal, basePlateRotateCs.Origin);
                    majorArmRotateCs.Transform(rotate1);

                    CoordinateSystem visXform1 = new CoordinateSystem();
                    visXform1.Transform(finalCStoWorldXY);
                    visXform1.Transform(rotate1);
                    if (visualizationXForms != null)
                        visualizationXForms[i + 1][1] = visXform1;
                    
                    // Apply 2nd rotation
                    var rotate2 = Transform.Rotation(axisValue2 * 1f, majorArmRotateCs.Normal, majorArmRotateCs.Origin);
                    
                    CoordinateSystem visXform2 = new CoordinateSystem();
                    visXform2.Transform(finalCStoWorldXY);
                    visXform2.Transform(rotate1);
                    visXform2.Transform(rotate2);
                    if (visualizationXForms != null)
                        visualizationXForms[i + 1][2] = visXform2;

                    // The same chain is repeated on new copies to turn positionerWorldFrame by the
                    // first and then the second rotation.
                    CoordinateSystem basePlateRotateCs2 = new CoordinateSystem(external.Orientation[0].Clone());
                    CoordinateSystem majorArmRotateCs2 = new CoordinateSystem(external.Orientation[1].Clone());

                    Transform finalCStoWorldXY2 = Transform.CSToCS(baseCs, CoordinateSystem.WorldXY);
                    basePlateRotateCs2.Transform(finalCStoWorldXY2);
                    majorArmRotateCs2.Transform(finalCStoWorldXY2);
                    Transform rotatorXForm = Transform.Rotation(axisValue1 * 1f, basePlateRotateCs2.Normal, basePlateRotateCs2.Origin);
                    majorArmRotateCs2.Transform(rotatorXForm);
                    positionerWorldFrame.Transform(rotatorXForm);
                    Transform rotatorXForm2 = Transform.Rotation(axisValue2 * 1f, majorArmRotateCs2.Normal, majorArmRotateCs2.Origin);
                    positionerWorldFrame.Transform(rotatorXForm2);
                    
                    hasPositioner = true;

                    var finalTransformation = Transform.CSToCS(positionerPositionCs, CoordinateSystem.WorldXY);
                    robotRootCs.Transform(finalTransformation);
                    //Add inverted BaseShift => Root CS Shift = Base CS Shift + Base Pos Mount Shift + Root CS Shift
                    robotRootCs.Transform(invertedBaseShift);

                    //Transport all other visualization axes into world coordinates
                    if (i > 0 && visualizationXForms != null)
                        foreach (CoordinateSystem j in visualizationXForms[i]) {
                            j.Transform(finalTransformation);
                        }

                    if (visualizationXForms != null & hasCell)
                        visualizationXForms[visualizationXForms.Count - 1][0] = newBaseXForm;
                    
                    invertedBaseShift = Transform.CSToCS(CoordinateSystem.WorldXY, CoordinateSystem.WorldXY);
                }
                // Increment dofIndex only when an axis value was consumed
                dofIndex += GetDofCount(external.AxisType);
            }
        }
        
        /// <summary>
        /// Converts a 3-bit LANDALIA posture string into the ABB posture number.
        /// </summary>
        /// <param name="landalia">LANDALIA posture bits, e.g. "010"</param>
        public static int PostureLandaliaToAbb(string landalia) {
            // Only the length is checked; each character is used as its offset from '0'.
            if (landalia == null || landalia.Length != 3) {
                throw new ArgumentException("LANDALIA bits must be a 3-bit string like \"010\".");
            }

            // Example: "101" gives 4 | 2 | 1 = 7, "010" gives 0 and "110" gives 1. DecodePosture
            // does not use this conversion; it reads a three-character posture as plain binary.
            var a = landalia[0] - '0';
            var b = landalia[1] - '0';
            var c = landalia[2] - '0';

            // Convert LANDALIA bit1/bit2 to ABB SB0/SB1
            var sb1 = b ^ 1;
            var sb0 = a;

            // bit2 from the third character, bit1 from the second inverted, bit0 from the first
            return (c << 2) | (sb1 << 1) | sb0;
        }

        /// <summary>
        /// Converts an ABB posture number to a LANDALIA posture bit string.
        /// </summary>
        /// <param name="abb">ABB posture number</param>
        public static string PostureAbbToLandalia(int abb) {
            // Inverse of PostureLandaliaToAbb for strings of 0 and 1, reading only the low three
            // bits: 7 gives "101" and 1 gives "110".
            int sb0 = ((abb >> 2) & 1);
            int sb1 = ((abb >> 1) & 1);
            int sb2 = abb & 1;
            
            // Convert ABB SB0/SB1 to LANDALIA bit1/bit2
            var bit0 = sb2;
            var bit1 = sb1 ^ 1;
            var bit2 = sb0;

            return $"{bit0}{bit1}{bit2}";
        }
        /// <summary>
        /// Gets the posture number from the axis values and the wrist point.
        /// </summary>
        /// <param name="robot">Robot whose properties are used</param>
        /// <param name="axisValues">Our axis values to determine the axis type.</param>
        /// <param name="wristPt">Our wrist point</param>
        /// <param name="a01Cs">Our CS for the A01 value.</param>
        public string GetStatusfromAxis(Robot robot, float[] axisValues, Vector3 wristPt, CoordinateSystem a01Cs) {
            // Returns an empty string when the robot or its properties are null, otherwise a
            // single posture digit.
            var robotData = robot?.Properties;
            if (robotData == null)
                return "";

            int statusbit0, statusbit1, statusbit2;

            // Bits
            statusbit0 = 0; // side of A01 on which the wrist point lies
            statusbit1 = 0; // elbow configuration from A03
            statusbit2 = 0; // this bit is wrist flip

            // side bit calculation
            Transform change = Transform.ChangeBasis(CoordinateSystem.WorldXY, a01Cs);
            var lPoint = new Vector3(wristPt.X, wristPt.Y, wristPt.Z);
            var bb = lPoint.Transform(change);

            if (bb.X >= 0)
            {
                statusbit0 = 0;
            } else
                statusbit0 = 1;

            // elbow bit calculation            
            double lowerAngleRange = Math.Atan((robotData.AxisCenter[3].Z - robotData.AxisCenter[2].Z) /
                                              (robotData.AxisCenter[4].X - robotData.AxisCenter[3].X)) *
                                             180 / Math.PI;
            if (axisValues[2] + 90 < lowerAngleRange)
            {
                statusbit1 = 0;
            }
            else
            {
                statusbit1 = 1;
            }

            // Wrist flip bit calculation
            if (axisValues[4] >= 0)
                statusbit2 = 0;
            else
                statusbit2 = 1;

            // The bits go in as a string, wrist flip first, and PostureLandaliaToAbb turns them
            // into the number that DecodePosture decodes back to the same three bits. Example:
            // side 0, elbow 1 and flip 1 give "110", the number 1, which decodes to (0, 1, 1).
            return PostureLandaliaToAbb(statusbit2 + "" + statusbit1 + "" + statusbit0) + "";
        }
        
        public string GetTurnfromAxis(float[] axisValues) {
            // One character per axis, "1" for a negative value, written A06 first and A01 last;
            // zero counts as "0". Example: [-10, 5, 0, 0, -1, 3] gives "010001". Any length other
            // than six logs and returns an empty string.
            if (axisValues.Length != 6) {
                Logging.WriteLine("Axis values should be 6. Returning 0.");
                return "";
            }
            string bit1, bit2, bit3, bit4, bit5, bit6;
            bit1 = bit2 = bit3 = bit4 = bit5 = bit6 = "0";

            if (axisValues[0] < 0f) {
                bit1 = "1";
            }
            if (axisValues[1] < 0f) {
                bit2 = "1";
            }
            if (axisValues[2] < 0f) {
                bit3 = "1";
            }
            if (axisValues[3] < 0f) {
                bit4 = "1";
            }
            if (axisValues[4] < 0f) {
                bit5 = "1";
            }
            if (axisValues[5] < 0f) {
                bit6 = "1";
            }
            return bit6 + bit5 + bit4 + bit3 + bit2 + bit1;
        }


        public override float CalculateAxisTime(SimulationData previousSimulationData, SimulationData currentSimulationData, float[] axisSpeed, bool fullSpeed = false, float[] previousAxisSpeeds = null, bool blending = false, float[] exitAxisSpeeds = null)
        {
            // With fullSpeed, the time is set by the slowest axis in joint space; otherwise it
            // comes from the straight-line distance between the two target origins.
            if (fullSpeed)
            {
                float maxAxisTime = 0.0f;
                int criticalAxis = 0;

                // The critical axis has the largest distance-to-speed ratio; ties keep the lower
                // index, and if nothing moves, axis 0 stays critical. Example: moves of 30 and 10
                // at speeds 60 and 60 give 0.5 and about 0.17, so axis 0 decides.
                for (int axIdx = 0; axIdx < previousSimulationData.JointData.AxisValues.Length; ++axIdx)
                {
                    float axTime = MathF.Abs(currentSimulationData.JointData.AxisValues[axIdx]
                        - previousSimulationData.JointData.AxisValues[axIdx]) / axisSpeed[axIdx];

                    if (axTime > maxAxisTime)
                    {
                        maxAxisTime = axTime;
                        criticalAxis = axIdx;
                    }
                }

                float axisDist = MathF.Abs(currentSimulationData.JointData.AxisValues[criticalAxis]
                    - previousSimulationData.JointData.AxisValues[criticalAxis]);
                float vMax = axisSpeed[criticalAxis];
                // The start speed is the critical axis's previous exit speed, or 0 if that array
                // is too short; when previousAxisSpeeds is null, the move starts at vMax.
                float vStart = previousAxisSpeeds != null && criticalAxis < previousAxisSpeeds.Length ? previousAxisSpeeds[criticalAxis] : 0f;
                if (previousAxisSpeeds == null) vStart = vMax;
                
                var (time, vEnd) = CalculateTrapezoidalTime(axisDist, vMax, vStart, blending, 250f);
                
                // Set the speed factors so the next move blends correctly
                if (vMax > 0f) {
                    currentSimulationData.StartSpeedFactor = MathF.Min(vStart / vMax, 1.0f);
                    currentSimulationData.EndSpeedFactor = MathF.Min(vEnd / vMax, 1.0f);
                }

                // The critical axis exits at vEnd; with blending, the other axes exit at their
                // average speed, distance over time, and otherwise at 0.
                if (exitAxisSpeeds != null)
                {
                    for (int axIdx = 0; axIdx < exitAxisSpeeds.Length && axIdx < previousSimulationData.JointData.AxisValues.Length; ++axIdx) {
                        if (axIdx == criticalAxis) {
                            exitAxisSpeeds[axIdx] = vEnd;
                        } else if (blending && time > 0f) {
                            float axDist = MathF.Abs(currentSimulationData.JointData.AxisValues[axIdx] - previousSimulationData.JointData.AxisValues[axIdx]);
                            exitAxisSpeeds[axIdx] = axDist / time;
                        } else {
                            exitAxisSpeeds[axIdx] = 0.0f;
                        }
                    }
                }

                return time;
            }
            else
            {
                // The path speed is the first Speed entry of the current joint data.
                float dist = Vector3.Distance(previousSimulationData.CartesianData.Position.GetOrigin(), currentSimulationData.CartesianData.Position.GetOrigin());
                float vMax = currentSimulationData.JointData.Speed[0];

                // A zero distance or non-positive speed gives zero time and zero exit speeds, and
                // the speed factors are left untouched.
                if (dist <= 0f || vMax <= 0f) {
                    if (exitAxisSpeeds != null)
                        for (int axIdx = 0; axIdx < exitAxisSpeeds.Length; ++axIdx)
                            exitAxisSpeeds[axIdx] = 0f;
                    return 0f;
                }
                
                // Same start speed rule as the joint branch, using the first previous speed, then
                // capped at vMax.
                float vStart = previousAxisSpeeds != null && previousAxisSpeeds.Length > 0 ? previousAxisSpeeds[0] : 0f;
                if (previousAxisSpeeds == null) vStart = vMax;
                vStart = MathF.Min(vStart, vMax);

                float time;
                float vEnd;

                // With blending, the move only speeds up from vStart toward vMax and never slows:
                // if the distance covers the ramp d_a, the rest is cruised at vMax. Example:
                // vStart = vMax = 500 and dist 100 give d_a = 0, time 0.2 and vEnd 500.
                if (blending) {
                    float d_a = (vMax * vMax - vStart * vStart) / (2f * 5000f);
                    
                    if (dist >= d_a) {
                        float t_a = (vMax - vStart) / 5000f;
                        float d_cruise = dist - d_a;
                        float t_cruise = d_cruise / vMax;
                        
                        time = t_a + t_cruise;
                        vEnd = vMax;
                    } else {
                        // Too short to reach vMax: the move ends at the speed reached. Example:
                        // vStart 0, vMax 500, dist 10 give vEnd ≈ 316.2 and time ≈ 0.063.
                        vEnd = MathF.Sqrt(vStart * vStart + 2f * 5000f * dist);
                        vEnd = MathF.Min(vEnd, vMax);
                        time = (vEnd - vStart) / 5000f;
                    }
                } else {
                    // Path acceleration of 5000 units/s², the move ends at standstill.
                    float d_a = (vMax * vMax - vStart * vStart) / (2f * 5000f);
                    // Example: vStart 0, vMax 500, dist 100 give d_a = d_d = 25, and the remaining
                    // 50 takes 0.1 at cruise, so the time is 0.1 + 0.1 + 0.1 = 0.3.
                    float d_d = (vMax * vMax) / (2f * 5000f);
                    
                    if (dist >= d_a + d_d) {
                        float t_a = (vMax - vStart) / 5000f;
                        float t_d = vMax / 5000f;
                        float d_cruise = dist - d_a - d_d;
                        float t_cruise = d_cruise / vMax;
                        time = t_a + t_cruise + t_d;
                    } else {
                        // The peak speed follows from dist = (vp² - vStart²)/2a + vp²/2a, which
                        // gives vp² = a·dist + vStart²/2. Example: vStart 0 and dist 10 give vp ≈
                        // 223.6 and time ≈ 0.089.
                        float v_peak_sq = (5000f * dist) + (vStart * vStart / 2f);
                        float v_peak = MathF.Sqrt(MathF.Max(0f, v_peak_sq));
                        v_peak = MathF.Min(v_peak, vMax);
                        
                        float t_a_tri = (v_peak - vStart) / 5000f;
                        float t_d_tri = v_peak / 5000f;
                        time = t_a_tri + t_d_tri;
                    }
                    vEnd = 0.0f;
                }

                if (vMax > 0f) {
                    currentSimulationData.StartSpeedFactor = MathF.Min(vStart / vMax, 1.0f);
                    currentSimulationData.EndSpeedFactor = MathF.Min(vEnd / vMax, 1.0f);
                }

                // Slot 0 gets the path exit speed; with blending, the other axes get their average
                // joint speed over the move, otherwise 0.
                if (exitAxisSpeeds != null) {
                    exitAxisSpeeds[0] = vEnd;
                    for (int axIdx = 1; axIdx < exitAxisSpeeds.Length; ++axIdx) {
                        if (blending && time > 0f) {
                            float axDist = MathF.Abs(currentSimulationData.JointData.AxisValues[axIdx] - previousSimulationData.JointData.AxisValues[axIdx]);
                            exitAxisSpeeds[axIdx] = axDist / time;
                        } else {
                            exitAxisSpeeds[axIdx] = 0.0f;
                        }
                    }
                }

                return time;
            }
            
        }

        public override float CalculateCartesianTime(CartesianTarget previousPosition, CartesianTarget currentPosition)
        {
            return this.CalculateCartesianTime(previousPosition, currentPosition, 0f, false, out float _);
        }

        /// <summary>
        /// Same speed profile as the Cartesian branch of CalculateAxisTime, but the distance is the
        /// given pathLength; the positions supply only the speed. A negative previous speed starts
        /// the move at vMax.
        /// </summary>
        public override float CalculateCartesianTime(CartesianTarget previousPosition, CartesianTarget currentPosition, float pathLength, float previousCartesianSpeed, bool blending, out float exitCartesianSpeed) {
            float dist = pathLength;
            float vMax = currentPosition.Speed[0];
            
            if (previousCartesianSpeed < 0f) previousCartesianSpeed = vMax; // Default to vMax if negative
            
            // Zero or negative length or speed gives zero time and zero exit speed.
            if (dist <= 0f || vMax <= 0f) {
                exitCartesianSpeed = 0f;
                return 0f;
            }
            
            // A previous speed above the new vMax is capped, so the move never starts faster than
            // its own speed.
            float vStart = MathF.Min(previousCartesianSpeed, vMax);

            float time;
            if (blending) {
                float d_a = (vMax * vMax - vStart * vStart) / (2f * 5000f);
                
                if (dist >= d_a) {
                    float t_a = (vMax - vStart) / 5000f;
                    float d_cruise = dist - d_a;
                    float t_cruise = d_cruise / vMax;
                    
                    time = t_a + t_cruise;
                    exitCartesianSpeed = vMax;
                } else {
                    exitCartesianSpeed = MathF.Sqrt(vStart * vStart + 2f * 5000f * dist);
                    exitCartesianSpeed = MathF.Min(exitCartesianSpeed, vMax);
                    time = (exitCartesianSpeed - vStart) / 5000f;
                }
            } else {
                float d_a = (vMax * vMax - vStart * vStart) / (2f * 5000f);
                float d_d = (vMax * vMax) / (2f * 5000f);
                
                if (dist >= d_a + d_d) {
                    float t_a = (vMax - vStart) / 5000f;
                    float t_d = vMax / 5000f;
                    float d_cruise = dist - d_a - d_d;
                    float t_cruise = d_cruise / vMax;
                    time = t_a + t_cruise + t_d;
                } else {
                    float v_peak_sq = (5000f * dist) + (vStart * vStart / 2f);
                    float v_peak = MathF.Sqrt(MathF.Max(0f, v_peak_sq));
                    v_peak = MathF.Min(v_peak, vMax);
                    
                    float t_a_tri = (v_peak - vStart) / 5000f;
                    float t_d_tri = v_peak / 5000f;
                    time = t_a_tri + t_d_tri;
                }
                exitCartesianSpeed = 0.0f;
            }

            return time;
        }

        /// <summary>
        /// Arm lengths and offsets taken from the zero-pose axis centers, indexed from 0 for A01;
        /// needs at least six centers.
        /// </summary>
        protected readonly struct ArmDimensions {
            public readonly float A01Length;
            public readonly float A01Offset;
            public readonly float A02Length;
            public readonly float A03Length;
            public readonly float A03Offset;
            public readonly float A04Length;
            public readonly float A06Offset;

            public ArmDimensions(IRobotProperties robotData) {
                // Example: an A02 center at (150, 0, 400) gives A01Length 400 and A01Offset -150.
                this.A01Length = robotData.AxisCenter[1].Z;
                this.A01Offset = robotData.AxisCenter[1].X * -1f;
                this.A02Length = robotData.AxisCenter[2].Z - robotData.AxisCenter[1].Z;
                // A03Length is the X step from the A04 to the A05 center, and A03Offset is the
                // negated Z step from the A03 to the A04 center.
                this.A03Length = robotData.AxisCenter[4].X - robotData.AxisCenter[3].X;
                this.A03Offset = (robotData.AxisCenter[3].Z - robotData.AxisCenter[2].Z) * -1f;
                this.A04Length = robotData.AxisCenter[5].X - robotData.AxisCenter[4].X;
                this.A06Offset = robotData.AxisCenter[5].Z - robotData.AxisCenter[4].Z;
            }
        }

        /// <summary>
        /// Joint angles in degrees after the solver's wrapping, plus whether the arm triangle had
        /// no solution and the fixed fallback pose was used.
        /// </summary>
        protected readonly struct JointSolution {
            public readonly float A01;
            public readonly float A02;
            public readonly float A03;
            public readonly float A04;
            public readonly float A05;
            public readonly float A06;
            public readonly bool OutOfReach;

            public JointSolution(
                float a01,
                float a02,
                float a03,
                float a04,
                float a05,
                float a06,
                bool outOfReach) {
                this.A01 = a01;
                this.A02 = a02;
                this.A03 = a03;
                this.A04 = a04;
                this.A05 = a05;
                this.A06 = a06;
                this.OutOfReach = outOfReach;
            }
        }
    }
}
