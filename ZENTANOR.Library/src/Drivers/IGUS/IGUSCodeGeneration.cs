using System;
using System.Collections.Generic;
using System.Numerics;
using System.Xml.Linq;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Settings;
using ZENTANOR.Library.Solvers.LANDALIA;

namespace ZENTANOR.Library.Drivers.IGUS
{
    /// <summary>
    /// Emits the iRC XML program one element per command; motion and output elements are numbered
    /// by progCount, while waits and flow elements carry Nr 0 and do not consume a number.
    /// </summary>
    public class IGUSCodeGeneration : CodeGeneration
    {
        /// <summary>
        /// Each distinct rounding warning appears once, however often the same fractional speed
        /// recurs.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        // Sequential counter for the <Joint>, <Linear>, <Circular> and <Output> elements,
        // which consume a slot of the iRC module's sequential motion list.
        private int progCount = 0;

        // Cartesian tool pose of the last linear, circular or PTP motion, expressed in the
        // world frame. A following circular arc anchors its start point at this pose, so a
        // LIN or PTP ending at the arc's start yields no anchor move. Reset after an axis move.
        private Matrix4x4? _previousCartesian = null;

        // IGUS iRC XML program builder ($program_name.xml, managed in "Sequential Motions").
        // Motions are written as <Joint>, <Linear> and <Circular> list elements; tool outputs
        // become <Output> elements and waits <Wait> elements. Motions never address the IO
        // list: they use static 'velPercent' / 'vel' / 'acc' attributes.
        public AxisOffset offset;

        /// <summary>
        /// Maps a joint move speed (% of the joint speed maximum) to the iRC 'velPercent'
        /// attribute, which accepts a whole number from 1 to 100. A fractional speed is
        /// declared through the number the robot acknowledges afterwards, so the system
        /// warns when the declared speed differs from the emitted value.
        /// </summary>
        private int VelPercent(float speed)
        {
            // The speed is compared with the rounded result, so a whole-number speed such as 10
            // passes silently while 12.5 yields a warning.
            int velocity = LANDALIA_6DOF.JointMoveSpeedPercent(speed);
            if (velocity != speed)
            {
                string warning = FormattableString.Invariant($"A joint move speed of {speed:0.###} % is written as velPercent {velocity}: the iRC takes an integer from 1 to 100, and the simulation runs the move at {velocity} %.");
                if (!Warnings.Contains(warning))
                {
                    Warnings.Add(warning);
                }
            }
            return velocity;
        }

        /// <summary>
        /// _previousCartesian joins the captured state so that restoring it decides again whether a
        /// following arc needs its anchor move.
        /// </summary>
        protected override Dictionary<string, object?> CaptureEmitState()
        {
            var state = base.CaptureEmitState();
            state["_previousCartesian"] = _previousCartesian;
            return state;
        }

        protected override void RestoreEmitState(Dictionary<string, object?> state)
        {
            base.RestoreEmitState(state);
            // The stored value is a boxed nullable pose, so a null entry restores to no previous
            // pose.
            _previousCartesian = (Matrix4x4?)state["_previousCartesian"];
        }

        protected override void InvalidateEmitState()
        {
            base.InvalidateEmitState();
            // With no known pose, the next circular move always writes its anchor LIN.
            _previousCartesian = null;
        }

        /// <summary>
        /// Returns the iRC motion-blending amount for a motion's path type: a blended
        /// motion carries 'smooth="100"', all others 'smooth="0"'.
        /// </summary>
        private static string Smooth(string interpolation)
        {
            // Only two values are ever emitted, so partial blending is never written.
            return BlendRule.Blends(interpolation) ? "100" : "0";
        }

        /// <summary>
        /// Serializes an element without declaring an XML version header, since the body it
        /// is compiled into (and the master <Sequential> file) declares its own.
        /// </summary>
        private static string SerializeElement(XElement element)
        {
            return element.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Builds a <Joint> element from already-offset solver axis values, in degrees.
        /// </summary>
        private List<string> JointElement(float[] solverAxisValues, float speedPercent, string interpolation)
        {
            // The offset is applied here, so callers pass raw solver values; applying it again
            // would shift every axis twice.
            float[] axisValues = SimulationDataContainer.ApplyAxisOffset(solverAxisValues, offset);

            // A joint move leaves no Cartesian pose for a following arc to anchor on; ptpToString
            // sets it again afterwards.
            _previousCartesian = null;
            // The counter is incremented before use, so the first numbered element gets Nr 1.
            progCount++;

            XElement element = new XElement("Joint",
                new XAttribute("AbortCondition", "False"),
                new XAttribute("Nr", progCount),
                new XAttribute("Source", "Numerical"),
                new XAttribute("velPercent", VelPercent(speedPercent)),
                new XAttribute("acc", "40"),
                new XAttribute("smooth", Smooth(interpolation)),
                new XAttribute("a1", IgusIrc.Number(axisValues[0])),
                new XAttribute("a2", IgusIrc.Number(axisValues[1])),
                new XAttribute("a3", IgusIrc.Number(axisValues[2])),
                new XAttribute("a4", IgusIrc.Number(axisValues[3])),
                new XAttribute("a5", IgusIrc.Number(axisValues[4])),
                new XAttribute("a6", IgusIrc.Number(axisValues[5])),
                new XAttribute("e1", "0"),
                new XAttribute("e2", "0"),
                new XAttribute("e3", "0"),
                new XAttribute("Descr", ""));

            return new List<string> { SerializeElement(element) };
        }

        ///<inheritdoc/>       
        public override List<string> axisToString(Axis axis, PTPMotionGroup motionGroup)
        {
            return JointElement(axis.Target.AxisValues, axis.Target.Speed[0], motionGroup.Interpolation);
        }

        ///<inheritdoc/>
        public override List<string> ptpToString(PTP ptp, PTPMotionGroup motionGroup, int motionGroupIndex)
        {
            // The joint values come from the simulated sample rather than the target, so the
            // program replays the solver's chosen configuration.
            List<string> lines = JointElement(SimulatedSample(motionGroup, motionGroupIndex).JointData.AxisValues, ptp.Target.Speed[0], motionGroup.Interpolation);
            // Set after JointElement, which clears the pose, so a PTP can serve as an arc's start.
            _previousCartesian = WorldPose(ptp.Target, motionGroup);
            return lines;
        }

        ///<inheritdoc/>
        public override List<string> linToString(LIN lin, CPMotionGroup motionGroup)
        {
            // Recorded before the element is built, so an arc right after this LIN compares
            // against its target.
            _previousCartesian = WorldPose(lin.Target, motionGroup);
            return new List<string> { LinearElement(lin.Target, lin.Target.Speed[0], motionGroup) };
        }

        /// <summary>
        /// Builds a <Linear> element targeting a Cartesian pose in the robot's base frame.
        /// </summary>
        private string LinearElement(CartesianTarget target, float speed, CPMotionGroup motionGroup)
        {
            // Incremented first, so an anchor LIN written by circularToString is numbered before
            // the arc.
            progCount++;
            Euler euler = IgusIrc.InRobotCoordinates(target, motionGroup);

            XElement element = new XElement("Linear",
                new XAttribute("AbortCondition", "False"),
                new XAttribute("Nr", progCount),
                new XAttribute("Source", "Numerical"),
                new XAttribute("vel", IgusIrc.Number(speed * 1000.0)),
                new XAttribute("acc", "40"),
                new XAttribute("smooth", Smooth(motionGroup.Interpolation)),
                new XAttribute("UserFrame", "#base"),
                new XAttribute("x", IgusIrc.Number(euler.X)),
                new XAttribute("y", IgusIrc.Number(euler.Y)),
                new XAttribute("z", IgusIrc.Number(euler.Z)),
                new XAttribute("a", IgusIrc.Number(euler.A)),
                new XAttribute("b", IgusIrc.Number(euler.B)),
                new XAttribute("c", IgusIrc.Number(euler.C)),
                new XAttribute("e1", "0"),
                new XAttribute("e2", "0"),
                new XAttribute("e3", "0"),
                new XAttribute("Descr", ""));

            return SerializeElement(element);
        }

        ///<inheritdoc/>
        public override List<string> circularToString(Circular circular, CPMotionGroup motionGroup)
        {
            List<string> lines = new List<string>();

            // The arc's start point is the preceding motion's end pose, so anchor it with a
            // LIN to the arc's start unless the previous command already ended there.
            if (!_previousCartesian.HasValue ||
                !CodeGeneration.SamePose(_previousCartesian.Value, WorldPose(circular.Targets[0], motionGroup)))
            {
                // The anchor uses the arc end target's speed, so the approach runs at the arc's
                // own speed.
                lines.Add(LinearElement(circular.Targets[0], circular.Targets[2].Speed[0], motionGroup));
            }

            progCount++;
            // Only the end point's orientation is written; the via point contributes its position
            // alone.
            Euler via = IgusIrc.InRobotCoordinates(circular.Targets[1], motionGroup);
            Euler end = IgusIrc.InRobotCoordinates(circular.Targets[2], motionGroup);

            XElement element = new XElement("Circular",
                new XAttribute("Nr", progCount),
                new XAttribute("vel", IgusIrc.Number(circular.Targets[2].Speed[0] * 1000.0)),
                new XAttribute("acc", "40"),
                new XAttribute("smooth", Smooth(motionGroup.Interpolation)),
                new XAttribute("AbortCondition", "False"),
                new XAttribute("UserFrame", "#base"),
                new XAttribute("Source", "Constant"),
                new XAttribute("p1x", IgusIrc.Number(via.X)),
                new XAttribute("p1y", IgusIrc.Number(via.Y)),
                new XAttribute("p1z", IgusIrc.Number(via.Z)),
                new XAttribute("p2x", IgusIrc.Number(end.X)),
                new XAttribute("p2y", IgusIrc.Number(end.Y)),
                new XAttribute("p2z", IgusIrc.Number(end.Z)),
                new XAttribute("a", IgusIrc.Number(end.A)),
                new XAttribute("b", IgusIrc.Number(end.B)),
                new XAttribute("c", IgusIrc.Number(end.C)),
                new XAttribute("e1", "0"),
                new XAttribute("e2", "0"),
                new XAttribute("e3", "0"),
                new XAttribute("useAngle", "False"),
                new XAttribute("angle", "0"),
                new XAttribute("Descr", ""));

            lines.Add(SerializeElement(element));
            // The arc's end becomes the start for a following arc, so consecutive arcs need no
            // anchor between them.
            _previousCartesian = WorldPose(circular.Targets[2], motionGroup);
            return lines;
        }

        ///<inheritdoc/>       
        public override List<string> holdToString(Hold hold)
        {
            XElement element = new XElement("Wait",
                new XAttribute("Nr", 0),
                new XAttribute("Type", "Time"),
                new XAttribute("Seconds", IgusIrc.Number(hold.Time)),
                new XAttribute("Descr", ""));

            return new List<string> { SerializeElement(element) };
        }

        ///<inheritdoc/>        
        public override List<string> waitForVariableToString(WaitForVariable waitForVariable)
        {
            XElement element = new XElement("Wait",
                new XAttribute("Nr", 0),
                new XAttribute("Type", "Conditional"),
                new XAttribute("Condition", IgusIrc.Condition(waitForVariable.WaitVariable, false)),
                new XAttribute("Descr", ""));

            return new List<string> { SerializeElement(element) };
        }

        ///<inheritdoc/>
        public override List<string> ifElseToString(IfElse ifElse, List<string> ifTrue, List<string> ifFalse)
        {
            // The Else element is always written, even when ifFalse is empty.
            List<string> lines = new List<string>
                {
                    SerializeElement(new XElement("If",
                        new XAttribute("Nr", 0),
                        new XAttribute("Condition", IgusIrc.Condition(ifElse.Condition, false)),
                        new XAttribute("Descr", "")))
                };
            lines.AddRange(ifTrue);
            lines.Add(SerializeElement(new XElement("Else",
                new XAttribute("Nr", 0),
                new XAttribute("Descr", ""))));
            lines.AddRange(ifFalse);
            lines.Add(SerializeElement(new XElement("EndIf",
                new XAttribute("Nr", 0),
                new XAttribute("Descr", ""))));
            return lines;
        }

        /// <inheritdoc/>
        public override List<string> whileToString(While whileCommand, List<string> body)
        {
            List<string> lines = new List<string>
                {
                    SerializeElement(new XElement("Loop",
                        new XAttribute("Nr", 0),
                        new XAttribute("Mode", "DIn"),
                        new XAttribute("Condition", IgusIrc.Condition(whileCommand.Condition, true)),
                        new XAttribute("Descr", "")))
                };
            lines.AddRange(body);
            lines.Add(SerializeElement(new XElement("EndLoop",
                new XAttribute("Nr", 0),
                new XAttribute("Descr", ""))));
            return lines;
        }

        ///<inheritdoc/>
        public override List<string> setVariableToString(SetVariable setVariable)
        {
            string channel = IgusIrc.OutputChannel(setVariable.VariableToSet, out bool state);
            // A name with no output channel produces an empty list and leaves progCount unchanged.
            if (channel == null)
            {
                // Unaddressable name: no element is written.
                return new List<string>();
            }

            progCount++;
            XElement element = new XElement("Output",
                new XAttribute("Nr", progCount),
                new XAttribute("Channel", channel),
                new XAttribute("State", state ? "True" : "False"),
                new XAttribute("Descr", ""));

            return new List<string> { SerializeElement(element) };
        }
    }
}
