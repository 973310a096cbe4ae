/*
 * Turns the program's motion and action commands into ABB RAPID statement lines, one list of lines
 * per command, which the caller appends in program order. Moves share two pieces of per-instance
 * state: the last Cartesian pose reached, which decides whether a circle needs its own approach
 * MoveL, and the last known external-axis values, which keep zentanor_extax assignments to changes
 * only. The base class can capture, restore and invalidate this state through the three overrides.
 * Target poses are carried from their motion group's base into WorkObjectFrame before formatting.
 * AbbExternalAxisLayout maps the cell's external axes onto RAPID's six eax slots, names positioner
 * units and formats the six values every move prints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using Quaternion = ZENTANOR.Core.Primitives.Quaternion;

namespace ZENTANOR.Library.Drivers.ABB
{
    /// <summary>
    /// Every move reads the public settings wobjdata, defaultZone, ExternalAxes, WorkObjectFrame
    /// and CoordinatedWorkObject, so they have to be set before the first command is converted.
    /// </summary>
    public class ABBCodeGeneration : CodeGeneration
    {
        // RobotStudio's predefined tcp_speed constants: a speed that is not one of
        // them is written out with the \V modifier.
        private static readonly int[] PredefinedTcpSpeeds = new int[] { 5, 10, 20, 30, 40, 50, 60, 80, 100, 150, 200, 300, 400, 500, 600, 800, 1000, 1500, 2000, 2500, 3000, 4000, 5000, 6000, 7000 };

        /// <summary>
        /// Turns a TCP speed in mm/s into a speeddata argument. An exact predefined value is named
        /// directly. Any other value is named with the next larger constant and overridden with \V,
        /// so 75 gives v80 \V:=75.
        /// </summary>
        public static string SpeedArgument(float mmPerSecond)
        {
            // Zero, negative and NaN speeds all fail the > 0 test, so each of them falls back to
            // v500.
            if (!(mmPerSecond > 0)) mmPerSecond = 500;
            foreach (int predefined in PredefinedTcpSpeeds)
            {
                if (MathF.Abs(mmPerSecond - predefined) < 0.0005f) return "v" + predefined.ToString(CultureInfo.InvariantCulture);
            }
            // Array.Find returns 0 when no constant is larger, so 8000 becomes vmax \V:=8000.
            int next = Array.Find(PredefinedTcpSpeeds, (int speed) => speed > mmPerSecond);
            string nearest = next > 0 ? "v" + next.ToString(CultureInfo.InvariantCulture) : "vmax";
            return FormattableString.Invariant($"{nearest} \\V:={mmPerSecond:0.###}");
        }

        // A zone the RAPID controller rejects is replaced by the programmed Default Zone,
        // and the conversion says so, because a fine where a blended move was asked runs
        // the robot to a stop at every point.
        private bool _zoneWarned;

        /// <summary>
        /// Maps the group's interpolation to a zonedata name. A non-blending value gives fine. A
        /// value starting with z is passed through as written. Any other blending value becomes
        /// defaultZone. C_DIS, C_PTP and C_VEL are swapped silently. Other tokens log the warning
        /// once per generator: _zoneWarned is never cleared here, so later bad zones are replaced
        /// without a message.
        /// </summary>
        private string Zone(string interpolation)
        {
            if (!BlendRule.Blends(interpolation)) return "fine";
            // The test is case-sensitive, so z100 passes through while Z100 goes to defaultZone.
            // The name is not checked against RAPID's zone list.
            if (interpolation.StartsWith("z")) return interpolation;
            if (!BlendRule.IsToken(interpolation, "C_DIS") && !BlendRule.IsToken(interpolation, "C_PTP") && !BlendRule.IsToken(interpolation, "C_VEL") && !_zoneWarned)
            {
                _zoneWarned = true;
                Logging.WriteLine(FormattableString.Invariant($"ABB_RAPID code generation: \"{interpolation}\" is not a RAPID zone; the Default Zone setting ({defaultZone}) was used. Syntax: z<n> or fine."), "");
            }
            return defaultZone;
        }

        public string wobjdata = "";
        /// <summary>
        /// Zone used whenever a blend is asked for in a form other than a z-name.
        /// </summary>
        public string defaultZone = "z50";
        public AbbExternalAxisLayout ExternalAxes = AbbExternalAxisLayout.None;
        public AxisOffset offset;
        /// <summary>
        /// When set, a motion group whose base differs from WorkObjectFrame makes InWorkObject
        /// throw rather than convert the pose.
        /// </summary>
        public bool CoordinatedWorkObject;

        /// <summary>
        /// Frame of the program's work object in the cell; every robtarget is expressed relative to
        /// it.
        /// </summary>
        public Matrix4x4 WorkObjectFrame = Matrix4x4.Identity;

        /// <summary>Pose of a target in the program's work object: the target is recorded against
        /// its motion group's base, which is carried over into the work object frame.</summary>
        private CartesianPosition InWorkObject(CartesianTarget target, ZENTANOR.Core.Interfaces.IMotionGroup group)
        {
            // A group with no base, or a base without a frame, counts as sitting at the identity.
            Matrix4x4 baseFrame = group.Base?.BaseFrame?.GetMatrix() ?? Matrix4x4.Identity;
            // When the group's base is the work object, the recorded pose is used unchanged.
            if (SamePose(baseFrame, WorkObjectFrame)) return target.Position;
            if (CoordinatedWorkObject)
            {
                throw new InvalidOperationException($"A motion group uses the base '{group.Base?.BaseId}', which is not the program's work object {wobjdata}: with a coordinated positioner every motion group has to use the program's base (the work object's object frame is that base on the positioner).");
            }
            Matrix4x4 toBase;
            // If WorkObjectFrame cannot be inverted the identity is used, which leaves the pose in
            // cell coordinates.
            if (!Matrix4x4.Invert(WorkObjectFrame, out toBase)) toBase = Matrix4x4.Identity;
            // System.Numerics composes row-vector style, left to right. The pose goes from the
            // base into the cell through baseFrame, then from the cell into the work object
            // through the inverse of WorkObjectFrame.
            return new CartesianPosition(target.Position.Matrix * baseFrame * toBase);
        }

        public bool TracksExternalAxes => _trackExternalAxes;

        /// <summary>
        /// Formats an all-zero array. Modelled slots print 0.000. With modelled axes the other
        /// slots print 9e9. With none, all six print 0.000, since zero is neither NaN nor
        /// undefined.
        /// </summary>
        public string InitialExternalAxes => ExternalAxes.FormatExtax(new float[6], false);

        /// <summary>
        /// Sets whether zentanor_extax is used and treats the axes as holding InitialExternalAxes.
        /// A first defined target equal to those values therefore queues no assignment. The flag is
        /// read on every move, so call this before converting moves.
        /// </summary>
        public void StartExternalAxisTracking(bool track)
        {
            _trackExternalAxes = track;
            _externalAxisState = InitialExternalAxes;
        }

        private bool _trackExternalAxes;

        public const string ExternalAxisVariable = "zentanor_extax";

        /// <summary>
        /// Marks the values as unknown; it cannot equal a FormatExtax result, which holds only
        /// formatted numbers and commas.
        /// </summary>
        private const string UnknownExternalAxes = "?";

        // What the external axes are last known to hold.
        private string _externalAxisState = UnknownExternalAxes;

        /// <summary>
        /// Reports whether a task, or a task nested in it at any depth, holds an IfElse or a While.
        /// Null entries are skipped, and the scan returns at the first match.
        /// </summary>
        public static bool ContainsFlow(ZENTANOR.Core.Commands.Task task)
        {
            foreach (ZENTANOR.Core.Interfaces.ICommand command in task.Commands)
            {
                if (command == null) continue;
                if (command.Category == CommandCategory.Flow)
                {
                    if (command.Type == CommandType.IfElse || command.Type == CommandType.While) return true;
                }
                if (command.Category == CommandCategory.Task && ContainsFlow((ZENTANOR.Core.Commands.Task)command)) return true;
            }
            return false;
        }

        /// <summary>eax_a..eax_f, each padded or truncated to the six values RAPID
        /// carries.</summary>
        private string ExternalAxisArgument(float[] values, bool undefined, List<string> after)
        {
            // Example with one modelled slot and the state at 0.000,9e9,9e9,9e9,9e9,9e9: a target
            // at 10 prints [10.000,9e9,9e9,9e9,9e9,9e9] and queues the assignment. A second target
            // at 10 queues nothing. An undefined target after that reuses
            // [10.000,9e9,9e9,9e9,9e9,9e9].
            string format = ExternalAxes.FormatExtax(values, undefined);
            // Without tracking, every move prints its six values literally and zentanor_extax is never
            // written.
            if (!_trackExternalAxes) return "[" + format + "]";
            // An undefined target repeats the last known values; when none are known the move
            // names zentanor_extax instead, so the controller keeps whatever the variable holds at run
            // time.
            if (undefined) return _externalAxisState != UnknownExternalAxes ? "[" + _externalAxisState + "]" : ExternalAxisVariable;
            // The zentanor_extax assignment goes after the move, and only when the values change, so
            // the variable holds the axes the robot has just reached.
            if (_externalAxisState != format)
            {
                after.Add("zentanor_extax := [" + format + "];");
                _externalAxisState = format;
            }
            return "[" + format + "]";
        }

        /// <summary>
        /// Adds this generator's two pieces of move state to the base snapshot, keyed by field
        /// name. RestoreEmitState reads them back by the same keys, so a snapshot lacking either
        /// key throws there.
        /// </summary>
        protected override Dictionary<string, object> CaptureEmitState()
        {
            Dictionary<string, object> state = base.CaptureEmitState();
            state["_previousCartesian"] = _previousCartesian;
            state["_externalAxisState"] = _externalAxisState;
            return state;
        }

        protected override void RestoreEmitState(Dictionary<string, object> state)
        {
            base.RestoreEmitState(state);
            _previousCartesian = (Matrix4x4?)state["_previousCartesian"];
            _externalAxisState = (string)state["_externalAxisState"];
        }

        /// <summary>
        /// Forgetting both means the next circle gets an approach MoveL, and the next undefined
        /// external-axis target names zentanor_extax instead of repeating values.
        /// </summary>
        protected override void InvalidateEmitState()
        {
            base.InvalidateEmitState();
            _previousCartesian = null;
            _externalAxisState = UnknownExternalAxes;
        }

        /// <summary>A loop body can leave the external axes unknown, and then the
        /// second time round has to say it rather than write the last values.</summary>
        protected override void EnterLoopBody()
        {
            // Without tracking the state is never consulted, so it is left as it is.
            if (_trackExternalAxes) _externalAxisState = UnknownExternalAxes;
        }

        /// <summary>
        /// World pose the last Cartesian move ended at. It is null when unknown: after a joint
        /// move, a tool change or invalidation.
        /// </summary>
        private Matrix4x4? _previousCartesian;

        /// <summary>
        /// Writes a MoveAbsJ from the target's joint values, which need at least six entries.
        /// Angles get three decimals in invariant culture. Any zentanor_extax assignment follows
        /// the move.
        /// </summary>
        public override List<string> axisToString(ZENTANOR.Core.Commands.Motion.Axis axis, PTPMotionGroup motionGroup)
        {
            _previousCartesian = null; // a joint move breaks the Cartesian chain
            float a = axis.Target.AxisValues[0];
            float b = axis.Target.AxisValues[1];
            float c = axis.Target.AxisValues[2];
            float d = axis.Target.AxisValues[3];
            float e = axis.Target.AxisValues[4];
            float f = axis.Target.AxisValues[5];
            string speed = SpeedArgument(axis.Target.Speed[0]);
            string interpolation = Zone(motionGroup.Interpolation);
            List<string> after = new List<string>();
            string extax = ExternalAxisArgument(axis.Target.ExternalAxisValues, axis.Target.ExternalAxisValuesUndefined, after);
            string move = FormattableString.Invariant($"MoveAbsJ [[{a:F3},{b:F3},{c:F3},{d:F3},{e:F3},{f:F3}], {extax}], {speed}, {interpolation}, tool_{ResolveToolRobotVariable(motionGroup.ToolID)}\\WObj:={wobjdata};");
            List<string> lines = new List<string>() { move };
            lines.AddRange(after);
            return lines;
        }

        /// <summary>
        /// Writes a circle from three targets: start, via point and end. MoveC starts from wherever
        /// the robot is, so a MoveL to the start comes first when the last Cartesian pose is
        /// unknown or differs from the start target's world pose. Every statement takes its speed
        /// from the start target only.
        /// </summary>
        public override List<string> circularToString(Circular circular, CPMotionGroup motionGroup)
        {
            // Formats a robtarget in the work object. Its configuration is 0,0,0 plus the
            // posture's cfx, and the external-axis call may queue an assignment in the list
            // passed.
            string BuildRobTarget(CartesianTarget t, List<string> after)
            {
                Quaternion quat = InWorkObject(t, motionGroup).GetQuaternion();
                string translate = FormattableString.Invariant($"{quat.X:F3},{quat.Y:F3},{quat.Z:F3}");
                string rotate = FormattableString.Invariant($"{quat.Q1:F6},{quat.Q2:F6},{quat.Q3:F6},{quat.Q4:F6}");
                string conf = GetAbbConfDataFromJoints(0, 0, 0, 0, 0, 0, t.Posture); // circularToString does not receive the configured axes to derive the quadrants from
                string extax = ExternalAxisArgument(t.ExternalAxisValues, t.ExternalAxisValuesUndefined, after);
                return $"[[{translate}], [{rotate}], [{conf}], {extax}]";
            }

            List<string> result = new List<string>();
            string speed = SpeedArgument(circular.Targets[0].Speed[0]);
            string interpolation = Zone(motionGroup.Interpolation);

            if (!_previousCartesian.HasValue || !SamePose(_previousCartesian.Value, WorldPose(circular.Targets[0], motionGroup)))
            {
                List<string> approach = new List<string>();
                string start = BuildRobTarget(circular.Targets[0], approach);
                result.Add($"MoveL {start}, {speed}, {interpolation}, tool_{ResolveToolRobotVariable(motionGroup.ToolID)}\\WObj:={wobjdata};");
                // The approach move's zentanor_extax update goes before the MoveC, so each assignment
                // follows the move it belongs to.
                result.AddRange(approach);
            }

            List<string> moveAfter = new List<string>();
            // circ1 is built before circ2, so the tracked state advances in that order. When both
            // differ, two assignments follow the MoveC and the end point's values are the ones
            // left in zentanor_extax.
            string circ1 = BuildRobTarget(circular.Targets[1], moveAfter);
            string circ2 = BuildRobTarget(circular.Targets[2], moveAfter);
            result.Add($"MoveC {circ1}, {circ2}, {speed}, {interpolation}, tool_{ResolveToolRobotVariable(motionGroup.ToolID)}\\WObj:={wobjdata};");
            result.AddRange(moveAfter);
            // The end of the arc becomes the chained pose, so a following circle that starts there
            // needs no approach move.
            _previousCartesian = WorldPose(circular.Targets[2], motionGroup);
            return result;
        }

        public override List<string> splineToString(Spline spline, SplineMotionGroup motionGroup)
        {
            return base.splineToString(spline, motionGroup);
        }

        /// <summary>
        /// MoveL to the target's pose in the work object. Its configuration is 0,0,0 with the
        /// posture's cfx. It records the world pose so that a circle starting there continues
        /// without an approach move.
        /// </summary>
        public override List<string> linToString(LIN lin, CPMotionGroup motionGroup)
        {
            Quaternion quat = InWorkObject(lin.Target, motionGroup).GetQuaternion();
            string translate = FormattableString.Invariant($"{quat.X:F3},{quat.Y:F3},{quat.Z:F3}");
            string rotate = FormattableString.Invariant($"{quat.Q1:F6},{quat.Q2:F6},{quat.Q3:F6},{quat.Q4:F6}");
            string speed = SpeedArgument(lin.Target.Speed[0]);
            string interpolation = Zone(motionGroup.Interpolation);
            List<string> after = new List<string>();
            string extax = ExternalAxisArgument(lin.Target.ExternalAxisValues, lin.Target.ExternalAxisValuesUndefined, after);
            string conf = GetAbbConfDataFromJoints(0, 0, 0, 0, 0, 0, lin.Target.Posture); // linToString does not receive the configured axes to derive the quadrants from
            _previousCartesian = WorldPose(lin.Target, motionGroup);
            string move = $"MoveL [[{translate}], [{rotate}], [{conf}], {extax}], {speed}, {interpolation}, tool_{ResolveToolRobotVariable(motionGroup.ToolID)}\\WObj:={wobjdata};";
            List<string> lines = new List<string>() { move };
            lines.AddRange(after);
            return lines;
        }

        /// <summary>
        /// MoveJ written as a Cartesian robtarget. Its configuration quadrants come from this
        /// group's simulated joint values, fetched by index through SimulatedSample, and those need
        /// at least six entries.
        /// </summary>
        public override List<string> ptpToString(PTP ptp, PTPMotionGroup motionGroup, int motionGroupIndex)
        {
            float[] joints = SimulatedSample(motionGroup, motionGroupIndex).JointData.AxisValues;
            float j1 = joints[0];
            float j2 = joints[1];
            float j3 = joints[2];
            float j4 = joints[3];
            float j5 = joints[4];
            float j6 = joints[5];
            Quaternion quat = InWorkObject(ptp.Target, motionGroup).GetQuaternion();
            string translate = FormattableString.Invariant($"{quat.X:F3},{quat.Y:F3},{quat.Z:F3}");
            string rotate = FormattableString.Invariant($"{quat.Q1:F6},{quat.Q2:F6},{quat.Q3:F6},{quat.Q4:F6}");
            string speed = SpeedArgument(ptp.Target.Speed[0]);
            string interpolation = Zone(motionGroup.Interpolation);
            List<string> after = new List<string>();
            string extax = ExternalAxisArgument(ptp.Target.ExternalAxisValues, ptp.Target.ExternalAxisValuesUndefined, after);
            string conf = GetAbbConfDataFromJoints(j1, j2, j3, j4, j5, j6, ptp.Target.Posture);
            _previousCartesian = WorldPose(ptp.Target, motionGroup);
            string move = $"MoveJ [[{translate}], [{rotate}], [{conf}], {extax}], {speed}, {interpolation}, tool_{ResolveToolRobotVariable(motionGroup.ToolID)}\\WObj:={wobjdata};";
            List<string> lines = new List<string>() { move };
            lines.AddRange(after);
            return lines;
        }

        /// <summary>
        /// Quarter-turn index, rounded down: 45 gives 0, 90 gives 1, 269 gives 2, -10 gives -1 and
        /// -180 gives -2.
        /// </summary>
        private static int GetQuadrant(double angleDeg)
        {
            return (int)Math.Floor(angleDeg / 90.0);
        }

        /// <summary>
        /// Builds cf1,cf4,cf6,cfx from joints 1, 4 and 6; the other three joints are accepted but
        /// not read. For example, j1=100, j4=-30, j6=200 with posture "5" give 1,-1,2,5.
        /// </summary>
        public static string GetAbbConfDataFromJoints(double j1Deg, double j2Deg, double j3Deg, double j4Deg, double j5Deg, double j6Deg, string posture = "0")
        {
            int qCf = GetQuadrant(j1Deg);
            int qCr = GetQuadrant(j4Deg);
            int qCt = GetQuadrant(j6Deg);

            int config = 0;
            // A one-character posture is read as decimal and a three-character one as binary
            // ("110" gives 6). Any other length gives 0. Non-digit characters throw
            // FormatException, and a null posture throws on Length.
            if (posture.Length == 1) config = Convert.ToInt32(posture);
            else if (posture.Length == 3) config = Convert.ToInt32(posture, 2);

            return $"{qCf},{qCr},{qCt},{config}";
        }

        public override List<string> baseToString(string baseId)
        {
            return base.baseToString(baseId);
        }

        public override List<string> toolToString(string toolID)
        {
            // After a tool change the chained pose no longer holds, so the next circle
            // re-approaches its start.
            _previousCartesian = null;
            return base.toolToString(toolID);
        }

        public override List<string> addComment(string comment)
        {
            // A line starting with ! is a RAPID comment.
            return new List<string>() { "! " + comment };
        }

        public override List<string> addComments(List<string> comments)
        {
            List<string> lines = new List<string>();
            foreach (string comment in comments)
            {
                lines.AddRange(addComment(comment));
            }
            return lines;
        }

        public override List<string> holdToString(ZENTANOR.Core.Commands.Action.Hold hold)
        {
            // Invariant culture keeps a decimal point: 1.5 gives WaitTime 1.5; whatever the
            // machine's locale.
            return new List<string>() { "WaitTime " + hold.Time.ToString(CultureInfo.InvariantCulture) + ";" };
        }

        /// <summary>
        /// RAPID literal for a variable's current state. Bool becomes TRUE or FALSE. String is put
        /// in double quotes. Float is printed in invariant culture. Every other type is printed as
        /// an integer.
        /// </summary>
        private static string AbbValue(ZENTANOR.Core.Classes.Variable v)
        {
            switch (v.Type)
            {
                case VariableType.Bool: return v.GetStateBool() ? "TRUE" : "FALSE";
                case VariableType.String: return "\"" + v.State + "\"";
                case VariableType.Float: return v.GetStateFloat().ToString(CultureInfo.InvariantCulture);
                default: return v.GetStateInteger().ToString(CultureInfo.InvariantCulture);
            }
        }

        // A digital output (a boolean whose name contains "DO") goes with Set/Reset.
        public override List<string> setVariableToString(ZENTANOR.Core.Commands.Action.SetVariable setVariable)
        {
            ZENTANOR.Core.Classes.Variable v = setVariable.VariableToSet;
            // Contains is case-sensitive and matches anywhere in the name, so MY_DO1 becomes Set
            // or Reset while doneFlag stays an assignment.
            if (v.Type == VariableType.Bool && v.Name.Contains("DO")) return new List<string>() { v.GetStateBool() ? "Set " + v.Name + ";" : "Reset " + v.Name + ";" };
            return new List<string>() { v.Name + " := " + AbbValue(v) + ";" };
        }

        /// <summary>
        /// Boolean names are checked for DI before DO, so a name holding both uses WaitDI; 1 or 0
        /// is the state to wait for. Other booleans, and every other type, wait with WaitUntil
        /// against the variable's state, e.g. WaitUntil flag = TRUE;.
        /// </summary>
        public override List<string> waitForVariableToString(ZENTANOR.Core.Commands.Action.WaitForVariable waitForVariable)
        {
            ZENTANOR.Core.Classes.Variable v = waitForVariable.WaitVariable;
            if (v.Type == VariableType.Bool)
            {
                string value = v.GetStateBool() ? "1" : "0";
                if (v.Name.Contains("DI")) return new List<string>() { $"WaitDI {v.Name}, {value};" };
                if (v.Name.Contains("DO")) return new List<string>() { $"WaitDO {v.Name}, {value};" };
            }
            return new List<string>() { $"WaitUntil {v.Name} = {AbbValue(v)};" };
        }

        public override List<string> whileToString(ZENTANOR.Core.Commands.Flow.While whileCommand, List<string> body)
        {
            // The condition compares the variable with the state it holds in the command, e.g.
            // WHILE running = TRUE DO.
            List<string> result = new List<string>() { $"WHILE {whileCommand.Condition.Name} = {AbbValue(whileCommand.Condition)} DO" };
            result.AddRange(body);
            result.Add("ENDWHILE");
            return result;
        }

        public override List<string> ifElseToString(ZENTANOR.Core.Commands.Flow.IfElse ifElse, List<string> ifTrue, List<string> ifFalse)
        {
            List<string> result = new List<string>() { $"IF {ifElse.Condition.Name} = {AbbValue(ifElse.Condition)} THEN" };
            result.AddRange(ifTrue);
            // ELSE is written even when the false branch is empty.
            result.Add("ELSE");
            result.AddRange(ifFalse);
            result.Add("ENDIF");
            return result;
        }

        public override List<string> endToString(ZENTANOR.Core.Commands.Flow.End endCommand)
        {
            return new List<string>() { "EXIT;" };
        }

        public override List<string> endSection()
        {
            return new List<string>() { "!END SECTION" };
        }

        public override List<string> startSection(string name)
        {
            // Sections are marked only by comment lines, which the controller ignores.
            return new List<string>() { "!SECTION " + name };
        }
    }

    /// <summary>
    /// How the external axes of a cell are carried in RAPID: eax_a..eax_f, in the order
    /// of the cell's own axes list; a rotary or two-axis positioner is a mechanical unit
    /// of its own, and the first one is the positioner a coordinated work object is bound to.
    /// </summary>
    public sealed class AbbExternalAxisLayout
    {
        /// <summary>The robot with no external axes.</summary>
        public static readonly AbbExternalAxisLayout None = new AbbExternalAxisLayout(null, null);

        /// <summary>RAPID's external axes: eax_a..eax_f.</summary>
        public const int MaxLogicalAxes = 6;

        /// <summary>
        /// Taken from the controller version through ABB_RAPID_Module.IsIRC5; it selects the unit
        /// naming scheme and note.
        /// </summary>
        public bool IRC5 { get; }

        /// <summary>
        /// Number 2 gives STN2 when irc5 is set, otherwise UNIT2_1.
        /// </summary>
        public static string PositionerUnitName(int number, bool irc5) => irc5 ? "STN" + number.ToString(CultureInfo.InvariantCulture) : "UNIT" + number.ToString(CultureInfo.InvariantCulture) + "_1";

        /// <summary>
        /// Always positioner 1's name, even in a cell with no positioner.
        /// </summary>
        public string CoordinatedUnit { get; }

        public string UnitNamingNote => IRC5 ? "Positioner unit names as ABB's IRBP positioner templates (STN1, STN2); a generic additional axis carries its own name: rename to match the controller." : "Positioner unit names as RobotWare's motor/gear unit templates (UNITn_1 on drive module 1); an IRBP positioner is STN1: rename to match the controller.";

        private readonly List<string> _description = new List<string>();
        private readonly List<string> _warnings = new List<string>();
        private readonly List<string> _positionerUnits = new List<string>();

        public IReadOnlyList<string> Description => _description;
        public IReadOnlyList<string> Warnings => _warnings;

        /// <summary>
        /// Unit names in the order their positioners appear in the axes list.
        /// </summary>
        public IReadOnlyList<string> PositionerUnits => _positionerUnits;
        public bool HasRail { get; }

        /// <summary>How many of eax_a..eax_f the cell's axes are modelled at; the program
        /// still prints six values.</summary>
        public int ModelledSlots { get; }

        /// <summary>The positioner the program is coordinated with: the first of the cell's
        /// axes that belongs to a mechanical unit of its own, rotary or two-axis.</summary>
        public ZENTANOR.Core.Classes.ExternalAxis CoordinatedPositioner { get; }

        /// <summary>
        /// Last orientation matrix of the coordinated positioner, or the identity when there is
        /// none.
        /// </summary>
        public Matrix4x4 UnitFrame { get; } = Matrix4x4.Identity;

        /// <summary>
        /// Walks the axes in order, giving each one the next run of eax slots by its
        /// degree-of-freedom count. Rotary single and double axes also get a positioner unit name,
        /// and the first of them becomes the coordinated positioner. Null or empty input leaves the
        /// layout with no slots and no positioner.
        /// </summary>
        public AbbExternalAxisLayout(ZENTANOR.Core.Classes.ExternalAxis[] externalAxes, string ircVersion = null)
        {
            IRC5 = ABB_RAPID_Module.IsIRC5(ircVersion);
            CoordinatedUnit = PositionerUnitName(1, IRC5);
            if (externalAxes == null || externalAxes.Length == 0) return;

            int slot = 0;
            int positioners = 0;
            foreach (ZENTANOR.Core.Classes.ExternalAxis axis in externalAxes)
            {
                int count = Solvers.Generic.Solver.GetDofCount(axis.AxisType);
                bool mechanicalUnit = axis.AxisType == ExternalAxisType.RotarySingle || axis.AxisType == ExternalAxisType.RotaryDouble;
                // Letters are taken before slot advances. A one-value axis followed by a two-value
                // one gives eax_a, then eax_b, eax_c.
                string letters = LetterRange(slot, count);
                string unit = "";
                if (mechanicalUnit)
                {
                    // Pre-increment numbers positioners from 1, so the first one matches
                    // CoordinatedUnit.
                    string unitName = PositionerUnitName(++positioners, IRC5);
                    _positionerUnits.Add(unitName);
                    unit = unitName + " ";
                }
                if (axis.AxisType == ExternalAxisType.LinearRail) HasRail = true;
                string name = string.IsNullOrEmpty(axis.Name) ? axis.AxisType.ToString() : axis.Name;
                _description.Add($"{letters}: {unit}{name} ({Kind(axis.AxisType)})");
                if (mechanicalUnit && CoordinatedPositioner == null)
                {
                    CoordinatedPositioner = axis;
                    // An axis with no orientation matrices leaves the unit frame at the identity.
                    UnitFrame = axis.Orientation.Length > 0 ? axis.Orientation[axis.Orientation.Length - 1] : Matrix4x4.Identity;
                }
                slot += count;
            }

            ModelledSlots = Math.Min(slot, MaxLogicalAxes);
            // A count above six is capped, and FormatExtax never prints the values past eax_f.
            if (slot > MaxLogicalAxes) _warnings.Add(FormattableString.Invariant($"The external axes need {slot} values, RAPID has six logical axes (eax_a..eax_f); the values beyond eax_f were dropped."));
            if (positioners > 1) _warnings.Add("The robot has more than one positioner. ZENTANOR's simulation carries the targets on every positioner, a RAPID work object can follow one mechanical unit only; the program is coordinated with " + CoordinatedUnit + ".");
        }

        /// <summary>How many of eax_a..eax_f a set of external axes needs.</summary>
        public static int SlotCount(ZENTANOR.Core.Classes.ExternalAxis[] externalAxes)
        {
            // Uses the same sum and cap as the constructor, without building a layout.
            int slots = 0;
            if (externalAxes != null) foreach (ZENTANOR.Core.Classes.ExternalAxis axis in externalAxes) slots += Solvers.Generic.Solver.GetDofCount(axis.AxisType);
            return Math.Min(slots, MaxLogicalAxes);
        }

        /// <summary>The base frame with the inverse of the unit frame applied.</summary>
        public Matrix4x4 ObjectFrame(Matrix4x4 baseFrame)
        {
            // The return value of Invert is ignored. Row-vector order applies the inverse unit
            // frame after baseFrame.
            Matrix4x4.Invert(UnitFrame, out Matrix4x4 unitFrame);
            return baseFrame * unitFrame;
        }

        public Matrix4x4 UnitFrameInCell()
        {
            // Composes the unit frame with the positioner's own position; the identity when no
            // positioner is coordinated.
            return CoordinatedPositioner == null ? Matrix4x4.Identity : UnitFrame * CoordinatedPositioner.Position.Matrix;
        }
        /// <summary>
        /// Example with ModelledSlots 2 and values {10, NaN}: the result is
        /// 10.000,0.000,9e9,9e9,9e9,9e9. When ModelledSlots &gt; 0, undefined is not read.
        /// </summary>
        public string FormatExtax(float[] values, bool undefined)
        {
            string[] parts = new string[MaxLogicalAxes];
            for (int i = 0; i < MaxLogicalAxes; i++)
            {
                float value = values != null && i < values.Length ? values[i] : float.NaN;
                if (i < ModelledSlots) parts[i] = Number(float.IsNaN(value) ? 0 : value);
                else if (ModelledSlots > 0) parts[i] = "9e9";
                else parts[i] = !undefined && !float.IsNaN(value) ? Number(value) : "9e9";
            }
            return string.Join(",", parts);
        }

        public static string Pose(Matrix4x4 matrix)
        {
            // Formats a matrix as a RAPID pose literal: a translation with three decimals and a
            // quaternion with six.
            Quaternion q = new CartesianPosition { Matrix = matrix }.GetQuaternion();
            return FormattableString.Invariant($"[[{q.X:F3},{q.Y:F3},{q.Z:F3}],[{q.Q1:F6},{q.Q2:F6},{q.Q3:F6},{q.Q4:F6}]]");
        }

        private static string Number(float value)
        {
            return value.ToString("F3", CultureInfo.InvariantCulture);
        }

        private static string LetterRange(int slot, int dof)
        {
            List<string> letters = new List<string>();
            // Slots past the sixth print (none), so slot 5 with two values gives eax_f, (none).
            for (int i = slot; i < slot + dof; i++) letters.Add(i < MaxLogicalAxes ? $"eax_{(char)('a' + i)}" : "(none)");
            return string.Join(", ", letters);
        }

        /// <summary>
        /// Text for the axis description: rails in mm and rotaries in degrees. Other types use the
        /// enum name.
        /// </summary>
        private static string Kind(ExternalAxisType type)
        {
            switch (type)
            {
                case ExternalAxisType.LinearRail: return "rail carrying the robot, mm";
                case ExternalAxisType.RotarySingle: return "rotary positioner, deg";
                case ExternalAxisType.RotaryDouble: return "two-axis positioner, tilt then table, deg";
                default: return type.ToString();
            }
        }
    }
}
