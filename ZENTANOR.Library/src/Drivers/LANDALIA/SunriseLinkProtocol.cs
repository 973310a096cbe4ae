namespace ZENTANOR.Library.Drivers.LANDALIA
{
    using ZENTANOR.Core.Classes;
    using ZENTANOR.Core.Commands.Motion;
    using ZENTANOR.Core.Commands.Motion.Groups;
    using ZENTANOR.Core.Primitives;
    using System;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// The line protocol of the ZENTANOR Sunrise Java library's ZENTANOR_RunOnline application:
    /// one command per line, the fields comma-separated, decimals in the invariant culture,
    /// nothing but the line on the socket.
    ///
    /// Execution mode Online: a PROGRAM header plus its XML program; the controller answers
    /// every program ACCEPTED then exactly one of FINISHED/CANCELLED/FAILED, plus STATE
    /// lines each cycle (program mode) and LOG lines. Streaming Mode Servoing: the program's
    /// SETTINGS message first, then one SERVO or SERVOCOMP line per target; STOP rests the
    /// program on the controller; the controller answers WELCOME, first STATE, then its
    /// traffic — STATE (servo mode: mode, position, current joints) and LOG (rejected
    /// targets, finished validation plans).
    /// </summary>
    public static class SunriseLinkProtocol
    {
        /// <summary>
        /// Every number goes out in the invariant culture so the decimal separator is always a
        /// point; a comma separator would split one field into two on the comma-separated line.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Sent in HELLO; the controller side reads it as the version this program was generated
        /// against, so a change to the field layout of any line goes with a change here.
        /// </summary>
        public const int ProtocolVersion = 2;

        // ZENTANOR -> controller
        public const string Hello = "HELLO";
        public const string Program = "PROGRAM";
        public const string Settings = "SETTINGS";
        public const string Tool = "TOOL";
        public const string Servo = "SERVO";
        public const string ServoComp = "SERVOCOMP";
        public const string Stop = "STOP";

        // controller -> ZENTANOR
        public const string Welcome = "WELCOME";
        public const string State = "STATE";
        public const string Log = "LOG";

        // program events as received from the controller
        public const string ProgramAccepted = "ACCEPTED";
        public const string ProgramRefused = "REFUSED";
        public const string ProgramFinished = "FINISHED";
        public const string ProgramCancelled = "CANCELLED";
        public const string ProgramFailed = "FAILED";

        // modes as they are sent/received
        public const string ModeIdle = "IDLE";
        /// <summary>
        /// Same text as the Program command header; the two are told apart only by where they
        /// appear, a mode field of a STATE line against the first field of an outgoing line.
        /// </summary>
        public const string ModeProgram = "PROGRAM";
        /// <summary>
        /// Same text as the Servo command for the same reason: mode values and command words share
        /// spellings.
        /// </summary>
        public const string ModeServo = "SERVO";

        /// <summary>
        /// Short helpers so every field of every line is formatted the same way; a float keeps its
        /// own shortest round-trip digits rather than being widened to double first.
        /// </summary>
        private static string F(float value)
        {
            return value.ToString(Inv);
        }

        private static string F(double value)
        {
            return value.ToString(Inv);
        }

        /// <summary>
        /// The HELLO line ZENTANOR sends on every new connection: the stack identifier and the
        /// protocol version this program has been generated against.
        /// </summary>
        public static string HelloLine()
        {
            // For example "HELLO,<generator>,2"; the line carries no terminator here, the caller
            // adds it when writing.
            return Hello + "," + SunriseXml.GeneratorName + "," + ProtocolVersion.ToString(Inv);
        }

        /// <summary>
        /// The PROGRAM header announcing the byte length of the XML document that follows.
        /// </summary>
        public static string ProgramHeader(int byteCount)
        {
            // The count is of UTF-8 bytes, not characters, so the receiver can read exactly that
            // many bytes after the newline.
            return Program + "," + byteCount.ToString(Inv);
        }

        /// <summary>
        /// Header plus the XML program, UTF-8 encoded, ready to write to the socket.
        /// </summary>
        public static byte[] ProgramMessage(string xml)
        {
            // A null program is sent as an empty body with a length of 0 rather than failing.
            byte[] body = Encoding.UTF8.GetBytes(xml ?? "");
            // The header length comes from the encoded body, so any non-ASCII character in the XML
            // is counted as its two to four bytes; e.g. a 10-character body with one "é" announces
            // 11.
            byte[] head = Encoding.UTF8.GetBytes(ProgramHeader(body.Length) + "\n");
            // Header and body go into one buffer so they are written to the socket in one piece,
            // header first.
            byte[] message = new byte[head.Length + body.Length];
            Buffer.BlockCopy(head, 0, message, 0, head.Length);
            Buffer.BlockCopy(body, 0, message, head.Length, body.Length);
            return message;
        }

        /// <summary>
        /// The SETTINGS message: the program base frame followed by the initial frame of the
        /// controller's TCP (the program's initial tool). Units are the protocol's: millimetres,
        /// degrees, percent and, for the two continuous-path speed figures, mm/s. Blending is
        /// mm on both sides.
        /// </summary>
        public static string SettingsLine(LANDALIA_Sunrise_Settings settings, Base programBase, Tool initialTool)
        {
            StringBuilder sb = new StringBuilder(Settings);
            // A missing base or missing frame falls back to the default Euler, i.e. all six pose
            // fields sent as zero rather than the line being left short.
            AppendPose(sb, programBase?.BaseFrame?.GetEuler() ?? default(Euler));
            // The same zero fallback for a tool or TCP that is absent, so the line always has its
            // twelve pose fields.
            AppendPose(sb, initialTool?.TCP?.GetEuler() ?? default(Euler));
            // Field order after the two poses is fixed by the receiver: CP blending, PTP blending,
            // CP acceleration, PTP acceleration, CP speed, PTP speed.
            sb.Append(',').Append(F(SunriseXml.Exact(settings.CPBlending)));
            sb.Append(',').Append(F(SunriseXml.Exact(settings.PTPBlending)));
            // The setting is in m/s², the protocol in mm/s²: 1 becomes 1000.
            sb.Append(',').Append(F(SunriseXml.Exact(settings.CPAcceleration) * 1000.0));
            sb.Append(',').Append(F(SunriseXml.Exact(settings.PTPAcceleration)));
            // The setting is in m/s, the protocol in mm/s: the default 0.1 becomes 100.
            sb.Append(',').Append(F(SunriseXml.Exact(settings.CPSpeed) * 1000.0));
            // PTP speed and acceleration are percentages and go out unscaled.
            sb.Append(',').Append(F(SunriseXml.Exact(settings.PTPSpeed)));
            return sb.ToString();
        }

        /// <summary>
        /// A servo-mode tool change: the new TCP as a base-relative pose (millimetres, degrees).
        /// </summary>
        public static string ToolLine(Euler tcp)
        {
            StringBuilder sb = new StringBuilder(Tool);
            AppendPose(sb, tcp);
            return sb.ToString();
        }

        /// <summary>
        /// A PTP in servo mode: the target as a base-relative pose plus its redundancy value,
        /// the target's speed, and the posture and turn of the motion group at
        /// <paramref name="index"/>; compliance set on the PTP makes it the SERVOCOMP variant.
        /// </summary>
        public static string ServoLine(
            PTP ptp,
            PTPMotionGroup group,
            int index,
            Base programBase,
            float[] jointsDeg)
        {
            // Stiffness and force are only read when this returns true; otherwise the shared
            // writer never touches them.
            bool compliant = SunriseXml.TryGetCompliance(ptp.Data, out float[] stiffness, out float[] force);
            return ServoLine(
                SunriseXml.TargetInBase(ptp.Target, group, programBase),
                SunriseXml.Redundancy(ptp.Target),
                ptp.Target.Speed[0],
                SunriseXml.Posture(ptp, group, index),
                SunriseXml.Turn(group, index),
                jointsDeg,
                compliant,
                stiffness,
                force);
        }

        /// <summary>
        /// The SERVO/SERVOCOMP line of an AXIS motion: the joints are the solved ones and the
        /// pose is the simulated one, its E1 taken from the third joint. Exactly seven joint
        /// values are required.
        /// </summary>
        public static string ServoLine(
            Axis axis,
            PTPMotionGroup group,
            int index,
            Base programBase,
            float[] jointsDeg)
        {
            // Checked here too, before jointsDeg[2] is read for E1, so a short array gives this
            // message rather than an index exception.
            if (jointsDeg == null || jointsDeg.Length != 7)
                throw new ArgumentException("A servo target needs the seven solved joint values");
            bool compliant = SunriseXml.TryGetCompliance(axis.Data, out float[] stiffness, out float[] force);
            return ServoLine(
                SunriseXml.SimulatedPoseInBase(group, index, programBase),
                jointsDeg[2],
                axis.Target.Speed[0],
                SunriseXml.Posture(group, index, jointsDeg),
                SunriseXml.Turn(group, index),
                jointsDeg,
                compliant,
                stiffness,
                force);
        }

        private static string ServoLine(
            Euler pose,
            float e1,
            float velocity,
            string status,
            string turn,
            float[] jointsDeg,
            bool compliant,
            float[] stiffness,
            float[] force)
        {
            if (jointsDeg == null || jointsDeg.Length != 7)
                throw new ArgumentException("A servo target needs the seven solved joint values");
            // The command word alone tells the receiver whether the six compliance fields follow.
            StringBuilder sb = new StringBuilder(compliant ? ServoComp : Servo);
            // Field order: pose (6), E1, velocity, status, turn, seven joints, then three
            // stiffness and three force values for SERVOCOMP only; SERVO has 17 fields, SERVOCOMP
            // 23.
            AppendPose(sb, pose);
            sb.Append(',').Append(F(e1));
            sb.Append(',').Append(F(velocity));
            // Status and turn are appended as the strings given, unformatted.
            sb.Append(',').Append(status);
            sb.Append(',').Append(turn);
            for (int i = 0; i < 7; i++)
                sb.Append(',').Append(F(jointsDeg[i]));
            if (compliant)
            {
                // Exactly three of each are written, so the arrays need at least three entries
                // when compliant.
                for (int i = 0; i < 3; i++)
                    sb.Append(',').Append(F(stiffness[i]));
                for (int i = 0; i < 3; i++)
                    sb.Append(',').Append(F(force[i]));
            }

            return sb.ToString();
        }

        private static void AppendPose(StringBuilder sb, Euler e)
        {
            // Position first in mm, then the three angles in degrees, each behind its own comma.
            sb.Append(',').Append(F(e.X)).Append(',').Append(F(e.Y)).Append(',').Append(F(e.Z));
            sb.Append(',').Append(F(e.A)).Append(',').Append(F(e.B)).Append(',').Append(F(e.C));
        }
    }
}
