using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers.LANDALIA;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Command = ZENTANOR.Core.Commands;

namespace ZENTANOR.Library.Drivers.LANDALIA
{
    /// <summary>
    /// KRL driver variant that generates a checksummed Path-Table take file from simulation data
    /// and can stream robot states over UDP.
    /// </summary>
    public class KSS_IOB_Driver : KSS_KRL_Driver
    {
        internal KSS_IOB_Udp IOB_Udp;
        /// <summary>Endpoint (ip + ports) the current IOB_Udp instance was started for.</summary>
        private string udpEndpoint;
        /// <summary>
        /// Endpoint of the last UDP start attempt that did not connect. A restart for it is attempted at most every
        /// FailedStartRetryMs instead of on every simulation update.
        /// </summary>
        private string failedEndpoint;
        /// <summary>
        /// Environment.TickCount64 value of the last start attempt, compared against
        /// FailedStartRetryMs.
        /// </summary>
        private long failedTicks;
        private const int FailedStartRetryMs = 2000;
        /// <summary>
        /// Guards IOB_Udp, udpEndpoint, failedEndpoint and failedTicks across concurrent simulation
        /// updates.
        /// </summary>
        private readonly object udpLifecycleLock = new();

        public override string Name => "KSS_IOB";

        public KSS_IOB_Driver()
        {
            Settings = new KSS_IOB_Settings();
        }

        /// <summary>
        /// Exposes the base robot lock so the UDP helper can synchronise with the driver.
        /// </summary>
        internal object RobotLock => robotLock;

        /// <summary>
        /// Joint speeds are not rounded to integer percent. Path-Table uses explicit motion times, spline interpolation
        /// follows the path smoothing setting.
        /// </summary>
        protected override void ConfigureSolverSettings(LANDALIA_6DOF_Settings solverSettings, KSS_KRL_Settings kssSettings)
        {
            solverSettings.IntegerJointSpeedPercent = false;
            KSS_IOB_Settings iobSettings = kssSettings as KSS_IOB_Settings;
            // A null cast result, meaning foreign settings, turns both options off instead of
            // throwing.
            solverSettings.UseExplicitMotionTimes = iobSettings != null && iobSettings.Interaction == "Path-Table";
            solverSettings.SplineInterpolation = iobSettings != null && iobSettings.PathSmoothing == "Spline";
        }

        public override bool RequiresLicense => true;

        /// <summary>Generates the take file in Path-Table mode, otherwise no code.</summary>
        public override Task<string> GenerateKRL(Command.Task task, KSS_KRL_Settings settings, AxisOffset axisOffset)
        {
            KSS_IOB_Settings iobSettings = settings as KSS_IOB_Settings;
            // An empty string leads BuildProgramFiles to produce no files, so Servoing mode writes
            // nothing.
            return System.Threading.Tasks.Task.FromResult(iobSettings != null && iobSettings.Interaction == "Path-Table"
                ? GenerateTakeFile(iobSettings) : string.Empty);
        }

        /// <summary>Writes the generated take file as a JSON program file.</summary>
        protected override System.Collections.Generic.List<ProgramFile> BuildProgramFiles(string code, KSS_KRL_Settings settings)
        {
            System.Collections.Generic.List<ProgramFile> files = new System.Collections.Generic.List<ProgramFile>();
            if (string.IsNullOrEmpty(code))
            {
                return files;
            }

            // The file name is derived from the program name, with "kukaprc_take" as fallback, and
            // gets the .json extension.
            files.Add(new ProgramFile(ProgramFile.SanitiseName(settings.ProgramName, "kukaprc_take") + ".json", code));
            return files;
        }

        /// <summary>
        /// Builds the axis_recorder take file from the simulation data, preceded by a checksum line.
        /// </summary>
        internal string GenerateTakeFile(KSS_IOB_Settings settings)
        {
            if (SimulationData == null || SimulationData.Count == 0)
            {
                Logging.WriteLine("Path-Table: no simulation data available for take file generation. Simulate the task first.", Robot?.ID ?? "");
                return string.Empty;
            }

            // "Per Motion" writes one sample per programmed target; otherwise interpolated steps
            // are used wherever present.
            bool perMotion = settings.PathTableSamples == "Per Motion";
            int externalAxisCount = Robot?.Properties?.ExternalAxes?.Length ?? 0;

            List<object[]> samples = new List<object[]>();
            // Starts at negative infinity so the first sample with a time stamp is always
            // accepted, including one at 0s.
            float lastTime = float.NegativeInfinity;
            foreach (SimulationDataContainer container in SimulationData)
            {
                // Flow check containers are not part of the motion and are left out of the take.
                if (container.IsFlowCheck || container.SimulationData == null)
                {
                    continue;
                }

                foreach (SimulationData item in container.SimulationData)
                {
                    if (!perMotion && item.InterpolatedData != null && item.InterpolatedData.Length > 0)
                    {
                        foreach (SimulationData interpolated in item.InterpolatedData)
                        {
                            AppendTakeSample(samples, interpolated, externalAxisCount, ref lastTime);
                        }
                    }
                    else
                    {
                        AppendTakeSample(samples, item, externalAxisCount, ref lastTime);
                    }
                }
            }

            // Only logs; the file is still written so the user sees the result even with too few
            // keyframes.
            if (samples.Count < 3)
            {
                Logging.WriteLine("Path-Table: the take file contains only " + samples.Count + " sample(s) — the axis_recorder cubic spline needs at least 3 keyframes per axis.",
                    Robot?.ID ?? "");
            }

            //The take file is a checksum line (SHA512 hex of the object JSON) followed by the object itself, which carries
            //the axis samples plus empty metadata tables (axes, metadata, metadata_prototype).
            string objectJson = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["axes"] = new Dictionary<string, object> { ["Samples"] = samples, ["Metadata"] = new Dictionary<string, object>() },
                ["metadata"] = new Dictionary<string, object> { ["Samples"] = new List<object>(), ["Metadata"] = new Dictionary<string, object>() },
                ["metadata_prototype"] = new Dictionary<string, object>(),
            });
            // The hash covers the exact UTF-8 bytes of objectJson, so the object must be emitted
            // unchanged after hashing; re-serialising it would break the checksum.
            string checksum = Convert.ToHexString(System.Security.Cryptography.SHA512.HashData(System.Text.Encoding.UTF8.GetBytes(objectJson))).ToLowerInvariant();
            return "{\"checksum\":\"" + checksum + "\"}\n" + objectJson;
        }

        /// <summary>
        /// Appends one take file sample. Samples with equal or decreasing time stamps are skipped (the spline needs
        /// strictly increasing time), as are samples without joint data.
        /// </summary>
        private static void AppendTakeSample(List<object[]> samples, SimulationData item, int externalAxisCount, ref float lastTime)
        {
            // The negated comparison also rejects NaN times, which would otherwise pass a plain
            // "<=" check.
            if (item?.JointData?.AxisValues == null || !(item.Time > lastTime))
            {
                return;
            }

            lastTime = item.Time;

            Dictionary<string, float> axisValues = new Dictionary<string, float>();
            // Only the first six robot axes become A1..A6; further values in AxisValues are
            // dropped.
            for (int i = 0; i < item.JointData.AxisValues.Length && i < 6; i++)
            {
                axisValues["A" + (i + 1)] = item.JointData.AxisValues[i];
            }

            float[] externalAxes = item.JointData.ExternalAxisValues;
            if (externalAxes != null)
            {
                // Limited to the external axes the robot declares; NaN marks an unused axis and
                // produces no key.
                for (int i = 0; i < externalAxisCount && i < externalAxes.Length; i++)
                {
                    if (!float.IsNaN(externalAxes[i]))
                    {
                        axisValues["E" + (i + 1)] = externalAxes[i];
                    }
                }
            }

            samples.Add(new object[] { item.Time, axisValues });
        }

        /// <summary>
        /// Flattens PTP and LIN groups into one list in command order; other command types are
        /// ignored.
        /// </summary>
        private static List<IMotion> CollectMotions(Command.Task task)
        {
            List<IMotion> motions = new List<IMotion>();
            foreach (ICommand command in task.Commands)
            {
                if (command.Type == CommandType.PTPGroup)
                {
                    motions.AddRange(((PTPMotionGroup)command).PTPMotions);
                }
                else if (command.Type == CommandType.CPGroup)
                {
                    motions.AddRange(((CPMotionGroup)command).CPMotions);
                }
            }

            return motions;
        }

        /// <returns>A validation error message, or null when the task satisfies the file format (start/last time values,
        /// strictly increasing time stamps).</returns>
        internal string PrepareTimeStamps(Command.Task task)
        {
            List<IMotion> motions = CollectMotions(task);
            if (motions.Count == 0)
            {
                return null;
            }

            // Circular motions are rejected before parsing any stamps, so that error wins over a
            // stamp error.
            for (int i = 0; i < motions.Count; i++)
            {
                if (motions[i].Type == CommandType.Circular)
                {
                    return "Circular motions are not supported in Path-Table mode. Use PTP, LIN or Axis motions.";
                }
            }

            float?[] times = new float?[motions.Count];
            for (int i = 0; i < motions.Count; i++)
            {
                Dictionary<string, string> data = motions[i].Data?.Data;
                if (data != null && data.TryGetValue("TimeStamp", out string raw))
                {
                    // Parsed with the invariant culture so "1.5" means 1.5 seconds on every system
                    // locale.
                    if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float time))
                    {
                        return "Motion " + i + ": time stamp '" + raw + "' is not a valid number.";
                    }

                    times[i] = time;
                }
            }

            if (motions[0].Type == CommandType.Axis)
            {
                if (times[0].HasValue && times[0].Value != 0f)
                {
                    Logging.WriteLine("Path-Table: the time stamp of the initial Axis motion (" + times[0].Value.ToString(CultureInfo.InvariantCulture)
                        + "s) is ignored — the start position is always at 0s.", Robot?.ID ?? "");
                }
                // An Axis start is pinned to 0s, so later stamps must be greater than 0.
                times[0] = 0f;
            }
            else
            {
                if (!times[0].HasValue)
                {
                    return "The first motion has no time stamp. When the toolpath does not start with an Axis position, " +
                        "define when the robot should arrive at the first motion (Toolpath: Set Time Stamp).";
                }

                if (times[0].Value <= 0f)
                {
                    //a task without an Axis start gets a generated one at 0s and every motion time stamp would have to be
                    //greater than 0s — block the simulation instead of silently adjusting times
                    return "The automatically added axis start position has the time stamp 0s, so the first motion cannot " +
                        "arrive at " + times[0].Value.ToString(CultureInfo.InvariantCulture) + "s. Either manually set an Axis motion as the start of the toolpath or give the first motion a time stamp greater than 0.";
                }
            }

            int last = times.Length - 1;
            if (!times[last].HasValue)
            {
                return "The last motion has no time stamp. Define at least the last time value (Toolpath: Set Time Stamp).";
            }

            //fill the gaps between stamped motions linearly
            int anchor = 0;
            for (int i = 1; i < times.Length; i++)
            {
                if (!times[i].HasValue)
                {
                    continue;
                }

                if (i - anchor > 1)
                {
                    float start = times[anchor].Value;
                    float end = times[i].Value;
                    for (int j = anchor + 1; j < i; j++)
                    {
                        times[j] = start + (end - start) * (j - anchor) / (i - anchor);
                    }
                }
                anchor = i;
            }

            // All entries hold a value here, since the first and last are stamped and every gap
            // lies between two stamps.
            for (int i = 0; i < motions.Count; i++)
            {
                if (i > 0 && times[i].Value <= times[i - 1].Value)
                {
                    return "Time stamps must be strictly increasing (motion " + i + ": " + times[i].Value.ToString(CultureInfo.InvariantCulture) + "s follows " + times[i - 1].Value.ToString(CultureInfo.InvariantCulture) + "s).";
                }

                if (motions[i].Data == null)
                {
                    motions[i].Data = new MetaData();
                }
                // Writes back every stamp, including interpolated ones, so later solver steps see
                // explicit times for each motion.
                motions[i].Data.Data["TimeStamp"] = times[i].Value.ToString(CultureInfo.InvariantCulture);
            }

            return null;
        }
        
        public override async Task<SimulationResult> AddTask(Command.Task task)
        {
            // Settings must be reloaded first so the Interaction check below uses the current UI
            // values.
            Settings.LoadFromUISettings();
            KSS_IOB_Settings iobSettings = (KSS_IOB_Settings)Settings;
            if (iobSettings.Interaction == "Path-Table" && task != null && task.Commands.Count > 0)
            {
                //validated before the simulation runs
                string validationError = PrepareTimeStamps(task);
                if (validationError != null)
                {
                    Logging.WriteLine("Path-Table validation error: " + validationError, Robot?.ID ?? "");
                    return new SimulationResult { IsValid = false, Data = new MetaData("Error", "Path-Table: " + validationError) };
                }
            }

            SimulationResult result = await base.AddTask(task);
            UpdateUdpLifecycle(iobSettings);
            //send the current robot state to a KRL program waiting in Servoing mode
            KSS_IOB_Udp udp = IOB_Udp;
            if (udp != null && udp.IsConnected && iobSettings.Interaction == "Servoing")
            {
                udp.SendPosition(Robot?.State);
            }

            return result;
        }

        public override async Task<RobotState> UpdateSimulation(float normalizedState, bool toStream = true, bool includeVariables = true)
        {
            bool udpConnected = IOB_Udp != null && IOB_Udp.IsConnected;
            // Streaming is switched off while UDP is connected so the two output paths do not run
            // together.
            RobotState state = await base.UpdateSimulation(normalizedState, udpConnected ? false : toStream, includeVariables);
            //no streaming while the UDP connection is active; in Servoing mode the state is sent over UDP instead
            if (Settings is KSS_IOB_Settings iobSettings)
            {
                UpdateUdpLifecycle(iobSettings);
                KSS_IOB_Udp udp = IOB_Udp;
                if (udp != null && udp.IsConnected && iobSettings.Interaction == "Servoing")
                {
                    udp.SendPosition(state);
                }
            }

            return state;
        }

        /// <summary>
        /// Starts or stops the UDP connection according to the Send variable and the settings.
        /// </summary>
        private void UpdateUdpLifecycle(KSS_IOB_Settings iobSettings)
        {
            bool sendEnabled = false;
            if (Robot != null && Robot.VariableDirectory.TryGetValue("Send", out Variable send) && send.GetStateBool())
            {
                sendEnabled = true;
            }

            //Start, replacement and stop are serialized so concurrent simulation updates never start a second instance
            //on top of one that is still starting. An instance that is switched off is stopped after leaving the lock.
            KSS_IOB_Udp udpToStop = null;
            lock (udpLifecycleLock)
            {
                if (sendEnabled)
                {
                    // The endpoint combines IP and both ports; any change to one of them restarts
                    // the connection.
                    string endpoint = FormattableString.Invariant($"{iobSettings.ExternalIP}:{(int)iobSettings.ExternalPort}:{(int)iobSettings.LocalPort}");
                    if (IOB_Udp != null && IOB_Udp.IsConnected && udpEndpoint != endpoint)
                    {
                        IOB_Udp.Stop();
                        IOB_Udp = null;
                    }

                    if (IOB_Udp == null || !IOB_Udp.IsConnected)
                    {
                        //a failed start for the same endpoint is only retried after FailedStartRetryMs
                        if (endpoint == failedEndpoint && Environment.TickCount64 - failedTicks < FailedStartRetryMs)
                        {
                            // Leaving early inside the lock is fine because nothing has been set
                            // up to stop yet.
                            return;
                        }

                        KSS_IOB_Udp udp = new KSS_IOB_Udp(this);
                        udp.Start(iobSettings.ExternalIP, (int)iobSettings.ExternalPort, (int)iobSettings.LocalPort, iobSettings.DisplayRate);
                        IOB_Udp = udp;
                        udpEndpoint = endpoint;
                        // Only a failed start records the endpoint, so a success clears the retry
                        // back-off.
                        failedEndpoint = udp.IsConnected ? null : endpoint;
                        failedTicks = Environment.TickCount64;
                    }
                    else
                    {
                        IOB_Udp.SetMaxDisplayRate(iobSettings.DisplayRate);
                    }
                }
                else
                {
                    udpToStop = IOB_Udp;
                    IOB_Udp = null;
                }
            }

            // Stopping outside the lock keeps a slow shutdown from blocking other updates that
            // wait on the lock.
            udpToStop?.Stop();
        }

        public override void Dispose()
        {
            IOB_Udp?.Stop();
            IOB_Udp = null;
            base.Dispose();
        }
    }
}
