using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Primitives;
using Variable = ZENTANOR.Core.Classes.Variable;

namespace ZENTANOR.Library.Drivers.LANDALIA
{
    /// <summary>
    /// LANDALIA LBR iiwa datagrams: motion, tool change, wait and output commands encoded as
    /// comma-separated text lines.
    /// </summary>
    public static class SunriseUdpProtocol
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Invariant culture keeps '.' as decimal point, because ',' is the field separator.
        /// </summary>
        private static string F(float value) => value.ToString(Inv);
        private static string F(double value) => value.ToString(Inv);
        private static string B(bool value) => value ? "true" : "false";

        public const string Hello = "HELLO";
        public const string Clear = "CLEAR";
        public const string State = "STATE";
        public const string Log = "LOG";

        /// <summary>
        /// Output write line: "DIGOUT" for digital (Boolean) outputs, "ANOUT" for analogue ones.
        /// </summary>
        public static string OutputDatagram(Variable variable)
        {
            // Returns null for variables that are not robot outputs; callers must check for it.
            if (!SunriseXml.TryGetOutput(variable, out var address, out var digital, out var on, out var value))
                return null;
            return digital
                ? "DIGOUT," + address.ToString(Inv) + "," + B(on)
                : "ANOUT," + address.ToString(Inv) + "," + F(value);
        }

        public static string HelloDatagram() => "HELLO," + SunriseXml.GeneratorName;

        /// <summary>
        /// Datagrams of a task, empty lines left out.
        /// </summary>
        public static List<string> Encode(Core.Commands.Task task, Core.Classes.Base programBase,
            Dictionary<string, Core.Classes.Tool> tools)
        {
            var dcg = new SunriseDatagramCodeGeneration(programBase) { Tools = tools };
            var datagrams = dcg.taskToString(task);
            // Empty strings are removed here, so the communicator's own empty filter is a second
            // guard.
            return datagrams.Where(d => d.Length > 0).ToList();
        }

        /// <summary>
        /// Axis move ("AXIS"): seven joints, speed and blending.
        /// </summary>
        public static string AxisDatagram(Axis axis, PTPMotionGroup group)
        {
            var axes = axis.Target.AxisValues;
            // The LBR iiwa has seven joints; any other count is rejected instead of sending a
            // short line.
            if (axes.Length != 7) throw new Exception("Axis values must be 7 (LANDALIA LBR iiwa A1..A7)");
            var sb = new StringBuilder("AXIS");
            for (var i = 0; i < 7; i++) sb.Append(',').Append(F(axes[i]));
            // Only the first speed entry is sent.
            sb.Append(',').Append(F(axis.Target.Speed[0]));
            sb.Append(',').Append(B(SunriseXml.Blend(group.Interpolation)));
            return sb.ToString();
        }

        /// <summary>
        /// Linear move ("LIN", or "LINCOMP" with compliance): target in base coordinates, redundancy,
        /// speed and blending.
        /// </summary>
        public static string LinDatagram(LIN lin, CPMotionGroup group, Core.Classes.Base programBase)
        {
            // stiffness and force are passed on only when compliance was found; otherwise
            // stiffness is null, which selects plain LIN.
            var compliant = SunriseXml.TryGetCompliance(lin.Data, out var stiffness, out var force);
            return LinDatagram(SunriseXml.TargetInBase(lin.Target, group, programBase),
                        SunriseXml.Redundancy(lin.Target), lin.Target.Speed[0],
                        SunriseXml.Blend(group.Interpolation), compliant ? stiffness : null, force);
        }

        /// <summary>
        /// LIN block common to single LIN moves and the points of a Spline.
        /// </summary>
        private static string LinDatagram(ZENTANOR.Core.Primitives.Euler target, float e1,
            float speedMetresPerSecond, bool blend, float[] stiffness, float[] force)
        {
            // The stiffness argument alone decides between LIN and LINCOMP; force is not checked.
            var sb = new StringBuilder(stiffness != null ? "LINCOMP" : "LIN");
            AppendPose(sb, target);
            sb.Append(',').Append(F(e1));
            // Speed is in m/s here and multiplied by 1000, e.g. 0.25 gives 250, presumably mm/s.
            sb.Append(',').Append(F(SunriseXml.Exact(speedMetresPerSecond) * 1000d));
            sb.Append(',').Append(B(blend));
            if (stiffness != null) AppendCompliance(sb, stiffness, force);
            return sb.ToString();
        }

        /// <summary>
        /// Point-to-point move ("PTP", or "PTPCOMP" with compliance): target in base coordinates,
        /// redundancy, speed, blending, posture and turn.
        /// </summary>
        public static string PtpDatagram(PTP ptp, PTPMotionGroup group, int index, Core.Classes.Base programBase)
        {
            var target = SunriseXml.TargetInBase(ptp.Target, group, programBase);
            var compliant = SunriseXml.TryGetCompliance(ptp.Data, out var stiffness, out var force);
            var sb = new StringBuilder(compliant ? "PTPCOMP" : "PTP");
            AppendPose(sb, target);
            // Unlike LIN and CIRC, PTP speed is sent as given, without the Exact step or the 1000
            // factor.
            sb.Append(',').Append(F(SunriseXml.Redundancy(ptp.Target)))
                .Append(',').Append(F(ptp.Target.Speed[0]))
                .Append(',').Append(B(SunriseXml.Blend(group.Interpolation)))
                .Append(',').Append(SunriseXml.Posture(ptp, group, index))
                .Append(',').Append(SunriseXml.Turn(group, index));
            // Compliance fields follow posture and turn, three stiffness then three force values.
            if (compliant) AppendCompliance(sb, stiffness, force);
            return sb.ToString();
        }

        /// <summary>
        /// Circular move ("CIRC"): target and auxiliary points in base coordinates, redundancy of the
        /// target, speed and blending.
        /// </summary>
        public static string CircDatagram(Circular circular, CPMotionGroup group, Core.Classes.Base programBase)
        {
            var sb = new StringBuilder("CIRC");
            // Targets[2] is written as the end pose and Targets[1] as the auxiliary pose, in that
            // order; the speed comes from Targets[0].
            AppendPose(sb, SunriseXml.TargetInBase(circular.Targets[2], group, programBase));
            AppendPose(sb, SunriseXml.TargetInBase(circular.Targets[1], group, programBase));
            sb.Append(',').Append(F(SunriseXml.Redundancy(circular.Targets[2])));
            sb.Append(',').Append(F(SunriseXml.Exact(circular.Targets[0].Speed[0]) * 1000d));
            sb.Append(',').Append(B(SunriseXml.Blend(group.Interpolation)));
            return sb.ToString();
        }

        /// <summary>
        /// Datagrams by which a Spline is executed: one LIN move per target.
        /// </summary>
        public static List<string> SplineDatagrams(Spline spline, SplineMotionGroup group, Core.Classes.Base programBase)
        {
            var result = new List<string>();
            var blend = SunriseXml.Blend(group.Interpolation);
            // Each spline point becomes its own LIN; all share the group's blend flag and none
            // carries compliance.
            foreach (var target in spline.Targets)
            {
                result.Add(LinDatagram(
                    SunriseXml.TargetInBase(target, group, programBase),
                    SunriseXml.Redundancy(target),
                    target.Speed[0],
                    blend,
                    null,
                    Array.Empty<float>()));
            }
            return result;
        }

        /// <summary>
        /// Tool change ("CHANGETOOL") carrying the TCP frame.
        /// </summary>
        public static string ChangeToolDatagram(ZENTANOR.Core.Primitives.Euler tcp)
        {
            var sb = new StringBuilder("CHANGETOOL");
            AppendPose(sb, tcp);
            return sb.ToString();
        }

        /// <summary>
        /// Wait ("WAIT") with its duration.
        /// </summary>
        public static string WaitDatagram(Hold hold) => "WAIT," + F(hold.Time);

        private static void AppendPose(StringBuilder sb, ZENTANOR.Core.Primitives.Euler e)
        {
            sb.Append(',').Append(F(e.X)).Append(',').Append(F(e.Y)).Append(',').Append(F(e.Z));
            sb.Append(',').Append(F(e.A)).Append(',').Append(F(e.B)).Append(',').Append(F(e.C));
        }

        /// <summary>
        /// Both arrays must have at least three elements or indexing throws.
        /// </summary>
        private static void AppendCompliance(StringBuilder sb, float[] stiffness, float[] force)
        {
            for (var i = 0; i < 3; i++) sb.Append(',').Append(F(stiffness[i]));
            for (var i = 0; i < 3; i++) sb.Append(',').Append(F(force[i]));
        }
    }
}
