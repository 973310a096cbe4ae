/*
 * Walks the command tree of a task and turns each LIN, circular and PTP motion it meets into an
 * XML frame element, which it appends to Frames in visit order. Collect recurses into nested
 * tasks, into both branches of an IfElse and into While bodies. Each body is visited once, so a
 * motion inside a loop gives one frame however often the loop would run. Every target is expressed
 * in the program base through SunriseXml. One counter numbers the frames across all motion kinds,
 * giving names such as "LIN 1", "PTP 2", "CIR 3".
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Library.Drivers.LANDALIA
{
    /// <summary>
    /// The targets of a program as named frames of LANDALIA.Sunrise.Workbench.
    /// </summary>
    /// <remarks>
    /// One frame is produced per motion. Duplicate points are not removed.
    /// </remarks>
    public sealed class SunriseWorkbenchFrames
    {
        const string RedundancyType = "com.landalia.roboticsAPI.deviceModel.LBRE1Redundancy";
        const string StatusType = "com.landalia.roboticsAPI.deviceModel.StatusTurnRedundancy$StatusParameter";
        const string TurnType = "com.landalia.roboticsAPI.deviceModel.StatusTurnRedundancy$TurnParameter";
        const string E1Type = "com.landalia.roboticsAPI.deviceModel.LBRE1Redundancy$E1Parameter";

        readonly Base _programBase;
        /// <summary>
        /// The running frame number, shared by TargetFrame and PtpFrame. It is pre-incremented, so
        /// the first frame is 1, and it is never reset, so a second Collect on the same instance
        /// continues the numbering.
        /// </summary>
        int _index;

        /// <summary>The frames, in the order in which the program moves to them.</summary>
        public List<XElement> Frames { get; } = new List<XElement>();

        /// <summary>
        /// Frames expressed in the given program base.
        /// </summary>
        public SunriseWorkbenchFrames(Base programBase)
        {
            _programBase = programBase;
        }

        /// <summary>
        /// A frame for every target of the given task, including those reached through a
        /// subroutine, through both branches of a condition or through a loop.
        /// </summary>
        public void Collect(Task task)
        {
            foreach (var command in task.Commands)
                Collect(command);
        }

        void Collect(ICommand command)
        {
            // Commands of any other type add no frame and are not searched further.
            switch (command)
            {
                case CPMotionGroup linear:
                    foreach (var motion in linear.CPMotions)
                    {
                        if (motion is LIN lin)
                            Frames.Add(TargetFrame("LIN", lin.Target, linear));
                        else if (motion is Circular circular)
                            Frames.Add(TargetFrame("CIR", circular.Targets[2], linear));
                    }
                    break;
                case PTPMotionGroup ptp:
                    // The index i is handed on so that Posture and Turn read the data of this
                    // motion in the group. Entries that are not PTP are skipped, but i still
                    // advances so positions stay aligned.
                    for (var i = 0; i < ptp.PTPMotions.Length; i++)
                        if (ptp.PTPMotions[i] is PTP p)
                            Frames.Add(PtpFrame(p, ptp, i));
                    break;
                case Task t:
                    Collect(t);
                    break;
                case IfElse c:
                    // Both branches are visited, IfTrue first, so targets on either path get
                    // frames.
                    Collect((ICommand)c.IfTrue);
                    Collect((ICommand)c.IfFalse);
                    break;
                case While w:
                    Collect((ICommand)w.Body);
                    break;
            }
        }

        XElement TargetFrame(string prefix, ZENTANOR.Core.Primitives.CartesianTarget target,
                             ZENTANOR.Core.Interfaces.IMotionGroup group)
        {
            // The E1 value in the redundancy info is converted from degrees to radians and written
            // as a Double.
            var e = SunriseXml.TargetInBase(target, group, _programBase);
            return new XElement("frame",
                new XAttribute("name", prefix + " " + ++_index),
                Transformation(e),
                new XElement("redundancyData",
                    new XElement("redundancy",
                        new XAttribute("transformationProviderName", "legacy"),
                        new XAttribute("type", RedundancyType),
                        Info(E1Type, SunriseXml.DegToRad(SunriseXml.Redundancy(target)),
                             "java.lang.Double"))));
        }

        XElement PtpFrame(PTP ptp, PTPMotionGroup group, int index)
        {
            var e = SunriseXml.TargetInBase(ptp.Target, group, _programBase);
            // Posture and turn are strings of binary digits: Convert.ToInt32("101", 2) gives 5.
            // Any other character throws a FormatException.
            var posture = SunriseXml.Posture(ptp, group, index);
            var turn = SunriseXml.Turn(group, index);
            var redundancy = new XElement("redundancy",
                new XAttribute("transformationProviderName", "legacy"),
                new XAttribute("type", RedundancyType),
                Info(StatusType, Convert.ToInt32(posture, 2), "java.lang.Integer"));
            // The turn info is added only when Turn returns a non-empty string. E1 always comes
            // last, so the order is status, turn, E1.
            if (turn.Length > 0)
                redundancy.Add(Info(TurnType, Convert.ToInt32(turn, 2), "java.lang.Integer"));
            redundancy.Add(Info(E1Type, SunriseXml.DegToRad(SunriseXml.Redundancy(ptp.Target)),
                                "java.lang.Double"));
            return new XElement("frame",
                new XAttribute("name", "PTP " + ++_index),
                Transformation(e),
                new XElement("redundancyData", redundancy));
        }

        /// <summary>
        /// x, y and z are written as given, while a, b and c are converted from degrees, so 90
        /// becomes about 1.5708.
        /// </summary>
        static XElement Transformation(Euler e) =>
            new XElement("transformation",
                new XAttribute("x", e.X),
                new XAttribute("y", e.Y),
                new XAttribute("z", e.Z),
                new XAttribute("a", SunriseXml.DegToRad(e.A)),
                new XAttribute("b", SunriseXml.DegToRad(e.B)),
                new XAttribute("c", SunriseXml.DegToRad(e.C)));

        static XElement Info(string type, object value, string valueType) =>
            new XElement("info",
                new XAttribute("type", type),
                new XAttribute("value", value),
                new XAttribute("valueType", valueType));
    }
}
