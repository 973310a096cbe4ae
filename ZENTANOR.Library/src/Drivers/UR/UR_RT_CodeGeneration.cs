/*
 * Turns motion, flow and I/O commands into URScript lines: joint moves become movej, linear moves
 * movel, arcs movel plus movec, and tool changes set_tcp. Lengths go from mm to m and angles from
 * degrees to rad, always printed with invariant formatting. The current joint speed, Cartesian
 * speed and the world pose where the last motion ended are emit state that the base class can
 * capture, restore or invalidate. An arc reads that pose to skip its approach move when the
 * previous motion already ended at the arc's start.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Drivers.UR;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

namespace ZENTANOR.Library.Drivers.UR
{
    public class UR_RT_CodeGeneration : CodeGeneration
    {
        /// <summary>
        /// Joint acceleration written as a= in every movej.
        /// </summary>
        private readonly float _ptpAcceleration;
        /// <summary>
        /// Cartesian acceleration written as a= in every movel and movec.
        /// </summary>
        private readonly float _cpAcceleration;
        /// <summary>
        /// Blend radius in meters, used when the interpolation keyword gives no radius of its own.
        /// </summary>
        private readonly float _defaultBlending;
        /// <summary>
        /// Each tool's TCP as an AxisAngle, keyed by tool ID and computed once in the constructor.
        /// </summary>
        private readonly Dictionary<string, AxisAngle> _tools;
        /// <summary>
        /// One space per nesting level. Nested bodies arrive already indented, so each enclosing
        /// block adds one more space.
        /// </summary>
        private const string _indentation = " ";

        /// <summary>
        /// Written as v= by JointMove. Each axis or PTP motion sets it from its target's first
        /// speed value before the line is built.
        /// </summary>
        private float _jointSpeed = float.MinValue;
        private float _cartesianSpeed = float.MinValue;

        /// <summary>
        /// World pose at the end of the last PTP, LIN or arc motion. Null means the end pose is
        /// unknown: axis moves and tool changes clear it.
        /// </summary>
        private Matrix4x4? _previousCartesian;

        /// <summary>
        /// Keeps the fallback warning to one per instance.
        /// </summary>
        private bool _blendWarned;

        /// <summary>
        /// codeGeneration constructor.
        /// </summary>
        public UR_RT_CodeGeneration(float ptpAcceleration, float cpAcceleration, float defaultBlendingMeters,
            Dictionary<string, Tool> tools)
        {
            _ptpAcceleration = ptpAcceleration;
            _cpAcceleration = cpAcceleration;
            _defaultBlending = defaultBlendingMeters;
            _tools = new Dictionary<string, AxisAngle>();
            // Each tool is converted once here, so later set_tcp lines only read the cached
            // values.
            foreach (KeyValuePair<string, Tool> item in tools)
                _tools.Add(item.Key, item.Value.TCP.GetAxisAngle());
            Tools = tools;
            UseLinuxLF = true;
        }

        protected override Dictionary<string, object> CaptureEmitState()
        {
            // The speeds and last pose are added to the base state so a later restore gives the
            // same movej, movel and movec output as before the capture.
            Dictionary<string, object> state = base.CaptureEmitState();
            state["_jointSpeed"] = _jointSpeed;
            state["_cartesianSpeed"] = _cartesianSpeed;
            state["_previousCartesian"] = _previousCartesian;
            return state;
        }

        protected override void RestoreEmitState(Dictionary<string, object> state)
        {
            base.RestoreEmitState(state);
            // Unboxing needs the exact stored type. This works because CaptureEmitState stored
            // floats.
            _jointSpeed = (float)state["_jointSpeed"];
            _cartesianSpeed = (float)state["_cartesianSpeed"];
            // A null nullable is boxed as null, and this cast turns it back into an empty
            // Matrix4x4?.
            _previousCartesian = (Nullable<Matrix4x4>)state["_previousCartesian"];
        }

        protected override void InvalidateEmitState()
        {
            base.InvalidateEmitState();
            // NaN, unlike the constructor's float.MinValue, marks the speeds as invalidated.
            // Clearing the pose makes the next arc emit its approach movel.
            _jointSpeed = float.NaN;
            _cartesianSpeed = float.NaN;
            _previousCartesian = default(Nullable<Matrix4x4>);
        }

        /// <summary>
        /// The blend radius, in meters, to use for the next motion. Without a recognized keyword the Default Blending
        /// setting is used, and a warning is written once so a typo is noticed.
        /// </summary>
        private float ResolveBlending(string interpolation)
        {
            // usedDefault is true when the interpolation string was not recognized and
            // _defaultBlending was returned.
            float blending = UR_BlendRule.Radius(interpolation, _defaultBlending, out bool usedDefault);
            if (usedDefault && _blendWarned == false)
            {
                _blendWarned = true;
                Logging.WriteLine(FormattableString.Invariant(
                    $"UR_RT code generation: \"{interpolation}\" is not a blend radius; the Default Blending setting was used. Syntax: C_DIS, C_PTP or C_VEL (Default Blending), FINE (exact stop) or a radius in m."));
            }
            return blending;
        }

        /// <summary>
        /// Invariant formatting. A decimal comma would misread as a different number in the script.
        /// </summary>
        private static string F(float value)
            => value.ToString("F6", CultureInfo.InvariantCulture);

        /// <summary>
        /// A joint move in URScript function syntax: positions in rad, blend radius in m.
        /// </summary>
        private string JointMove(float[] axisValuesDeg, float blending)
        {
            // Degrees to rad, e.g. 90 gives 1.570796. At least six values are needed, or indexing
            // throws.
            string a1 = F(axisValuesDeg[0] * (float)Math.PI / 180);
            string a2 = F(axisValuesDeg[1] * (float)Math.PI / 180);
            string a3 = F(axisValuesDeg[2] * (float)Math.PI / 180);
            string a4 = F(axisValuesDeg[3] * (float)Math.PI / 180);
            string a5 = F(axisValuesDeg[4] * (float)Math.PI / 180);
            string a6 = F(axisValuesDeg[5] * (float)Math.PI / 180);
            // v= uses whatever _jointSpeed holds, so the caller must set it before calling.
            return $"movej([{a1}, {a2}, {a3}, {a4}, {a5}, {a6}], a={F(_ptpAcceleration)}, v={F(_jointSpeed)}, t=0.0, r={F(blending)})";
        }

        /// <summary>
        /// Pose literal in meters and rad.
        /// </summary>
        private static string Pose(AxisAngle target)
        {
            // mm to m, e.g. 250 gives "0.250000". The rotation values go from degrees to rad.
            string x = F(target.X / 1000);
            string y = F(target.Y / 1000);
            string z = F(target.Z / 1000);
            string rx = F(target.RX * (float)Math.PI / 180);
            string ry = F(target.RY * (float)Math.PI / 180);
            string rz = F(target.RZ * (float)Math.PI / 180);
            return $"p[{x}, {y}, {z}, {rx}, {ry}, {rz}]";
        }

        /// <summary>
        /// The pose a motion target names, expressed in the base frame of its motion group.
        /// </summary>
        private static AxisAngle TargetInBase(CartesianPosition position, CPMotionGroup motionGroup)
        {
            // With an identity base frame the target is already in base coordinates and needs no
            // conversion.
            Matrix4x4 baseFrame = motionGroup.Base.BaseFrame.GetMatrix();
            if (baseFrame.IsIdentity)
                return position.GetAxisAngle();
            // Otherwise the target matrix is multiplied by the base frame matrix (System.Numerics
            // row-vector order) and converted back to an AxisAngle.
            return new AxisAngle(Matrix4x4.Multiply(position.Matrix, baseFrame));
        }

        public override List<string> axisToString(Axis axis, PTPMotionGroup motionGroup)
        {
            // The joint target's Cartesian end is not computed here, so the next arc must emit its
            // own approach.
            _previousCartesian = null;
            // Any count other than six throws before any line is emitted.
            if (axis.Target.AxisValues.Length != 6)
                throw new Exception("UR axis motions need 6 joint values.");
            _jointSpeed = axis.Target.Speed[0];
            return new List<string> { JointMove(axis.Target.AxisValues, ResolveBlending(motionGroup.Interpolation)) };
        }

        public override List<string> ptpToString(PTP ptp, PTPMotionGroup motionGroup, int motionGroupIndex)
        {
            _jointSpeed = ptp.Target.Speed[0];
            // The PTP is written as joint values taken from the simulated sample for this group,
            // not from the Cartesian target.
            float[] axisValues = SimulatedSample(motionGroup, motionGroupIndex).JointData.AxisValues;
            List<string> lines = new List<string>();
            lines.Add(JointMove(axisValues, ResolveBlending(motionGroup.Interpolation)));
            // Records the end pose so a following arc can tell whether it already starts there.
            _previousCartesian = WorldPose(ptp.Target, motionGroup);
            return lines;
        }

        public override List<string> linToString(LIN lin, CPMotionGroup motionGroup)
        {
            _cartesianSpeed = lin.Target.Speed[0];
            // The target is written relative to the group's base frame, while the stored previous
            // pose uses WorldPose.
            AxisAngle target = TargetInBase(lin.Target.Position, motionGroup);
            float blending = ResolveBlending(motionGroup.Interpolation);
            List<string> lines = new List<string>();
            lines.Add($"movel({Pose(target)}, a={F(_cpAcceleration)}, v={F(_cartesianSpeed)}, t=0.0, r={F(blending)})");
            _previousCartesian = WorldPose(lin.Target, motionGroup);
            return lines;
        }

        public override List<string> circularToString(Circular circular, CPMotionGroup motionGroup)
        {
            // Targets[0] is the arc's start, [1] the via point and [2] the end, so at least three
            // targets are required.
            _cartesianSpeed = circular.Targets[0].Speed[0];
            AxisAngle target = TargetInBase(circular.Targets[0].Position, motionGroup);
            AxisAngle via = TargetInBase(circular.Targets[1].Position, motionGroup);
            AxisAngle end = TargetInBase(circular.Targets[2].Position, motionGroup);
            float blending = ResolveBlending(motionGroup.Interpolation);
            List<string> lines = new List<string>();
            // The start point of the arc is only approached when the previous motion did not already end there.
            if (_previousCartesian.HasValue == false
                || SamePose(_previousCartesian.Value, WorldPose(circular.Targets[0], motionGroup)) == false)
                lines.Add($"movel({Pose(target)}, a={F(_cpAcceleration)}, v={F(_cartesianSpeed)}, t=0.0, r={F(blending)})");
            // The arc reuses the start's speed and the same blend radius as the approach.
            lines.Add($"movec({Pose(via)}, {Pose(end)}, a={F(_cpAcceleration)}, v={F(_cartesianSpeed)}, r={F(blending)})");
            _previousCartesian = WorldPose(circular.Targets[2], motionGroup);
            return lines;
        }

        /// <summary>
        /// No script line is needed, because TargetInBase already writes every pose relative to its
        /// base.
        /// </summary>
        public override List<string> baseToString(string baseId)
            => new List<string>();

        public override List<string> toolToString(string toolID)
        {
            // After a TCP change the same flange position gives a different pose, so the previous
            // pose no longer holds.
            _previousCartesian = null;
            // An unknown tool ID throws KeyNotFoundException.
            AxisAngle tcp = _tools[toolID];
            return new List<string> { $"set_tcp(p[{F(tcp.X / 1000)}, {F(tcp.Y / 1000)}, {F(tcp.Z / 1000)}, {F(tcp.RX * (float)Math.PI / 180)}, {F(tcp.RY * (float)Math.PI / 180)}, {F(tcp.RZ * (float)Math.PI / 180)}])" };
        }

        public override List<string> holdToString(Hold hold)
            => new List<string> { "sleep(" + hold.Time.ToString(CultureInfo.InvariantCulture) + ")" };

        public override List<string> setVariableToString(SetVariable setVariable)
        {
            Variable variable = setVariable.VariableToSet;
            // A name that parses as an integer (surrounding spaces allowed) is a standard I/O
            // port. For example, name " 3 " of type Float set to 0.5 gives
            // set_standard_analog_out(3, 0.5000). Any other name becomes a script variable
            // assignment.
            if (int.TryParse(variable.Name.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port))
            {
                if (variable.Type == VariableType.Float)
                {
                    float value = variable.GetStateFloat();
                    string text = value.ToString("F4", CultureInfo.InvariantCulture);
                    return new List<string> { $"set_standard_analog_out({port}, {text})" };
                }
                return new List<string> { $"set_standard_digital_out({port}, {(variable.GetStateBool() ? "True" : "False")})" };
            }
            return new List<string> { variable.Name + " = " + variable.GetStateString() };
        }

        public override List<string> waitForVariableToString(WaitForVariable waitForVariable)
        {
            Variable variable = waitForVariable.WaitVariable;
            string condition;
            // A numeric name always polls a digital input, whatever the variable's type.
            if (int.TryParse(variable.Name.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port))
                condition = $"get_standard_digital_in({port}) != {(variable.GetStateBool() ? "True" : "False")}";
            else
                condition = variable.Name + " != " + variable.GetStateString();
            // The loop polls every 0.01 s until the value equals the wanted state. It exits at
            // once if it already does.
            return new List<string> { "while " + condition + ":", " sleep(0.01)", "end" };
        }

        public override List<string> whileToString(While whileCommand, List<string> body)
        {
            // The loop runs while the condition variable equals the state it holds now.
            List<string> lines = new List<string> { FormattableString.Invariant($"while {whileCommand.Condition.Name} == {whileCommand.Condition.GetStateString()}:") };
            foreach (string line in body)
                lines.Add(_indentation + line);
            lines.Add("end");
            return lines;
        }

        public override List<string> ifElseToString(IfElse ifElse, List<string> ifTrue, List<string> ifFalse)
        {
            List<string> lines = new List<string> { FormattableString.Invariant($"if {ifElse.Condition.Name} == {ifElse.Condition.GetStateString()}:") };
            foreach (string line in ifTrue)
                lines.Add(_indentation + line);
            // else: is written even when ifFalse is empty.
            lines.Add("else:");
            foreach (string line in ifFalse)
                lines.Add(_indentation + line);
            lines.Add("end");
            return lines;
        }

        /// <summary>
        /// No script line marks the end of the program.
        /// </summary>
        public override List<string> endToString(End endCommand)
            => new List<string>();

        public override List<string> addComment(string comment)
            => new List<string> { "# " + comment };

        /// <summary>
        /// Each entry becomes its own "# " line through addComment.
        /// </summary>
        public override List<string> addComments(List<string> comments)
        {
            List<string> lines = new List<string>();
            foreach (string comment in comments)
                lines.AddRange(addComment(comment));
            return lines;
        }

        /// <summary>
        /// A script comment marks where the named section starts.
        /// </summary>
        public override List<string> startSection(string name)
            => new List<string> { "# Section " + name };

        public override List<string> endSection()
            => new List<string> { "# End of Section" };
    }
}
