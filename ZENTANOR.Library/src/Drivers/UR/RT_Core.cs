/*
 * Drives a UR arm by turning each submitted task into one URScript program, queueing it, and
 * streaming it over the script socket while an RTDE client supplies telemetry. Start launches two
 * loops that share the command queue, the in-flight program and the stop flags. FeedbackLoop
 * forwards user variables and turns each telemetry sample into a RobotState and published
 * variables. CommandLoop dequeues, sends and then tracks each program until the arm starts and
 * settles. Queued submissions wait until the arm has read idle briefly and its joints match the
 * planned start; a non-queued submission or StopMotion clears the backlog and bumps a generation
 * counter so tracking of older programs ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Drivers.UR;

namespace ZENTANOR.Library.Drivers.UR
{
    /// <summary>
    /// Core for the realtime script driver. Motion commands are compiled into a URScript
    /// program and streamed; execution is observed through the RTDE channel
    /// (port 30004) which is also used to write variables such as speed override.
    /// </summary>
    public class RT_Core
    {
        public UR_RT_Driver Driver { get; set; }
        /// <summary>
        /// Set true in Start as soon as the receiver is started, before any telemetry arrives, and
        /// false in Stop.
        /// </summary>
        public bool IsConnected { get; private set; }
        /// <summary>
        /// Text status published as the UR State variable; it moves from Connecting to Idle once
        /// telemetry arrives, and the command loop overwrites it with Queued:, Streaming:, Streamed
        /// or Error.
        /// </summary>
        public string DriverState { get; private set; } = "Offline";
        /// <summary>
        /// Held around each ReturnRobotFeedback call so feedback deliveries do not overlap.
        /// </summary>
        public SemaphoreSlim RobotSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Name of the URScript function each generated motion program is wrapped in.
        /// </summary>
        private const string ProgramName = "zentanor_rt";
        private const double OnsetEpsilon = 0.05;  // rad/s - "the arm has started to move"
        private const double SettleEpsilon = 0.01; // rad/s - "the arm has stopped"
        /// <summary>
        /// How long, in milliseconds, tracking waits for a program to show it has started before
        /// giving up and recording why it did not.
        /// </summary>
        private const int OnsetTimeoutMs = 1500;
        private const int QueueSettleMs = 50; // robot must read settled this long before the next program may stream

        /// <summary>
        /// Created in Start; null before then, which the accessors and loops check for.
        /// </summary>
        private URRtdeClient receiver;
        private URScriptSender sender;

        /// <summary>
        /// Cancelled by Stop; its token ends both loops and the awaits inside them.
        /// </summary>
        private CancellationTokenSource coreCts = new CancellationTokenSource();
        private Task feedbackTask;
        private Task commandTask;

        /// <summary>
        /// Programs waiting to stream, in submission order; every change to it is made under
        /// queueLock so the queue and inFlight change together.
        /// </summary>
        private readonly ConcurrentQueue<URCommand> commandQueue = new ConcurrentQueue<URCommand>();
        // The program currently streaming or being tracked.
        private URCommand inFlight;
        // Guards the queue and the in-flight program.
        private readonly object queueLock = new object();
        // Bumped by a non-queued submission or a stop so tracking of an older group ends.
        private int clearGeneration;
        // Set by StopMotion so tracking ends and the command loop does not report "Streamed".
        private volatile bool stopRequested;
        // First instant the robot read idle with nothing playing, sustained before the next streams.
        private long queueIdleSince;

        /// <summary>
        /// Last failure text, shown as the Error field and the UR Last Error variable; empty until
        /// something fails.
        /// </summary>
        private string lastError = "";
        /// <summary>
        /// Tool used when solving feedback poses; set at submission for non-queued programs and
        /// when streaming starts for queued ones.
        /// </summary>
        private string currentToolID = "0";
        /// <summary>
        /// Last OV value written to the controller; int.MinValue lies outside the clamped range of
        /// 1 to 100, so the first read always differs and is sent.
        /// </summary>
        private int ovBuffer = int.MinValue;
        /// <summary>
        /// Last receiver.Generation seen; a change resets ovBuffer so the current override is
        /// written again.
        /// </summary>
        private int generationBuffer = int.MinValue;
        // Edge state for the Reset variable: holding the variable TRUE must not trigger repeatedly.
        private bool resetBuffer = false;

        public RT_Core(UR_RT_Driver driver)
        {
            Driver = driver;
        }

        #region Lifecycle

        /// <summary>
        /// Reads the ports from the settings, creates the telemetry receiver and the script sender,
        /// then starts both loops; a port string that is not an integer falls back to the default.
        /// </summary>
        public void Start()
        {
            UR_RT_Settings settings = (UR_RT_Settings)Driver.Settings;

            int scriptPort;
            if (!Int32.TryParse(settings.ScriptPort, NumberStyles.Integer, CultureInfo.InvariantCulture, out scriptPort)) { scriptPort = 30002; }
            int rtdePort;
            if (!Int32.TryParse(settings.RTDEPort, NumberStyles.Integer, CultureInfo.InvariantCulture, out rtdePort)) { rtdePort = 30004; }

            receiver = new URRtdeClient(settings.IPAddress, rtdePort, Driver.Robot?.ID ?? "");
            sender = new URScriptSender(settings.IPAddress, scriptPort);

            receiver.Start();
            // Connected here means the channels exist, not that data has arrived; FeedbackLoop
            // moves DriverState to Idle on the first live sample.
            IsConnected = true;
            DriverState = "Connecting";

            // Unwrap makes each stored task represent the whole async loop rather than only the
            // delegate that started it.
            feedbackTask = Task.Factory.StartNew(() => FeedbackLoop(coreCts.Token), coreCts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
            commandTask = Task.Factory.StartNew(() => CommandLoop(coreCts.Token), coreCts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        }

        /// <summary>
        /// Halts motion and shuts both channels down; the sender reference is captured before
        /// StopMotion so the stop program it queues still has a live socket to go out on.
        /// </summary>
        public void Stop()
        {
            IsConnected = false;

            // Disposal is deferred so the stop program sent by StopMotion can go out first.
            URScriptSender stoppedSender = sender;
            // StopMotion runs before cancellation so the queue is cleared and tracking sees
            // stopRequested before the loops exit.
            StopMotion();
            coreCts.Cancel();
            receiver?.Stop();
            DriverState = "Offline";

            if (stoppedSender != null)
            {
                // Disposal waits 500 ms on a pool thread so Stop itself does not block; any
                // disposal error is ignored.
                Task.Run(async () =>
                {
                    await Task.Delay(500);
                    try { stoppedSender.Dispose(); } catch (Exception) { }
                });
            }
        }

        /// <summary>
        /// Stops the robot, drains the queue and cancels in-flight work.
        /// </summary>
        public void StopMotion()
        {
            // This is set before the lock so tracking loops polling Stopping or stopRequested exit
            // promptly. NextCommand clears it again when it dequeues the next command.
            stopRequested = true;
            // Clearing and bumping clearGeneration together means a program CommandLoop already
            // dequeued sees Stopping true and is not sent, and a program being tracked ends its
            // wait.
            lock (queueLock)
            {
                commandQueue.Clear();
                clearGeneration++;
            }

            URScriptSender stopSender = sender;
            if (stopSender != null)
            {
                // The stop program goes out fire-and-forget as its own URScript program; a failure
                // is only logged, so StopMotion returns before the controller has received it.
                Task.Run(async () =>
                {
                    try { await stopSender.SendAsync("def zentanor_stop():\n stopj(2.0)\nend\n", CancellationToken.None); }
                    catch (Exception ex) { Logging.WriteLine("UR stop failed: " + ex.Message, Driver.Robot?.ID ?? ""); }
                });
            }
        }

        #endregion

        #region Queue accessors for the driver layer

        /// <summary>
        /// What holds the queue, or null when it is free. The in-flight program counts.
        /// </summary>
        public string BusyReason()
        {
            URCommand running;
            lock (queueLock) { running = inFlight; }
            return BusyReason(running);
        }

        /// <summary>
        /// Checks in order: a program held by this driver, then no live telemetry meaning free,
        /// then any joint above the settle threshold, then a controller program that is not
        /// stopped. For example inFlight null, all speeds 0 and runtime state 1 give null.
        /// </summary>
        private string BusyReason(URCommand running)
        {
            if (running != null) { return "it runs " + running.Label; }

            URState state = receiver?.Latest;
            if (state == null || !receiver.IsReceiving) { return null; }
            if (state.MaxJointSpeed > SettleEpsilon) { return "the arm is moving"; }
            if (!ProgramBusy(state.RuntimeState)) { return null; }
            return "the controller's program is " + RuntimeStateToString(state.RuntimeState);
        }

        /// <summary>True for every runtime state except stopped.</summary>
        private static bool ProgramBusy(int runtimeState)
        {
            // Lists the non-stopped states explicitly, so STOPPED (1) and any unlisted value,
            // including the int.MinValue the string helpers show as empty, count as not busy.
            return runtimeState == 0 || runtimeState == 2 || runtimeState == 3 || runtimeState == 4 || runtimeState == 5;
        }

        /// <summary>Counts the in-flight program as well as the queued ones.</summary>
        public int QueueDepth(out string busy)
        {
            int queued;
            URCommand running;
            // Count and inFlight are read in one lock so they describe the same moment; BusyReason
            // is then evaluated outside the lock.
            lock (queueLock)
            {
                queued = commandQueue.Count;
                running = inFlight;
            }

            // A busy reason counts as one extra slot; when nothing runs but programs wait, the
            // reason names the queue instead. For example two queued with the arm idle give depth
            // 2 and "2 programs are queued", while the same two behind an in-flight program give
            // depth 3.
            busy = BusyReason(running);
            int depth = queued + (busy != null ? 1 : 0);
            if (busy == null && queued > 0)
            {
                busy = (queued == 1) ? "a program is queued" : (queued.ToString() + " programs are queued");
            }
            return depth;
        }

        /// <summary>Nothing queued and nothing in flight.</summary>
        public bool QueueIdle
        {
            get
            {
                lock (queueLock)
                {
                    return commandQueue.IsEmpty && inFlight == null;
                }
            }
        }

        /// <summary>Whether the robot is moving at all.</summary>
        public bool ArmMoving
        {
            get
            {
                URState state = receiver?.Latest;
                // Needs live telemetry; with no sample or a receiver that is not receiving it
                // reports false.
                return state != null && receiver.IsReceiving && state.MaxJointSpeed > SettleEpsilon;
            }
        }

        /// <summary>The joints where the queue will leave the arm, null when it is empty.</summary>
        public float[] QueueTail
        {
            get
            {
                lock (queueLock)
                {
                    // The last queued program decides the tail; with an empty queue the in-flight
                    // program's PlannedEnd is used, which is itself null when the submitter gave
                    // none.
                    URCommand[] snapshot = commandQueue.ToArray();
                    URCommand last = snapshot.Length > 0 ? snapshot[snapshot.Length - 1] : inFlight;
                    return last?.PlannedEnd;
                }
            }
        }

        /// <summary>
        /// Drops the queued commands and returns how many; the in-flight program keeps playing.
        /// </summary>
        public int ClearQueued()
        {
            // Unlike StopMotion this neither bumps clearGeneration nor sets stopRequested, so the
            // in-flight program keeps being tracked to completion.
            lock (queueLock)
            {
                int cleared = commandQueue.Count;
                commandQueue.Clear();
                return cleared;
            }
        }

        #endregion

        #region Feedback

        /// <summary>
        /// Runs once per FeedbackInterval, floored at 10 ms. Each pass forwards user variables,
        /// then either publishes a telemetry sample and streams it as feedback or marks the driver
        /// offline or connecting. A failure other than cancellation is recorded, published and
        /// logged, and the loop backs off for one second before the next pass.
        /// </summary>
        private async Task FeedbackLoop(CancellationToken ct)
        {
            int currentInterval = Math.Max(10, (int)((UR_RT_Settings)Driver.Settings).FeedbackInterval);
            using (PeriodicTimer timer = new PeriodicTimer(TimeSpan.FromMilliseconds(currentInterval)))
            {
                while (!ct.IsCancellationRequested)
                {
                    // Settings are reread each pass so an interval change takes effect without a
                    // restart; a setting of 5 is raised to 10 ms.
                    UR_RT_Settings settings = (UR_RT_Settings)Driver.Settings;
                    int interval = Math.Max(10, (int)settings.FeedbackInterval);
                    if (interval != currentInterval)
                    {
                        currentInterval = interval;
                        timer.Period = TimeSpan.FromMilliseconds(interval);
                    }

                    long tickStartMs = Environment.TickCount64;
                    try
                    {
                        await GetVariables(ct);

                        URState urState = receiver?.Latest;
                        if (urState != null && receiver.IsReceiving)
                        {
                            // Only Connecting and Offline states are replaced, so a command-loop
                            // state such as Streaming is left alone.
                            if (DriverState == "Connecting" || DriverState.StartsWith("Offline", StringComparison.Ordinal))
                            {
                                DriverState = "Idle";
                            }

                            RobotState state = PublishRobotState(urState);
                            if (state != null)
                            {
                                await StreamRobotState(state);
                            }
                        }
                        else
                        {
                            string error = receiver?.ConnectionError ?? "";
                            // Without live data the state reads Offline with the receiver's error
                            // text, or Connecting while no error is known.
                            DriverState = (error.Length > 0) ? ("Offline: " + error) : "Connecting";
                            PublishConnectionVariables();
                        }

                        // A pass that took a whole interval or longer adds one further interval of
                        // delay before the timer wait; for example a 30 ms pass at a 20 ms
                        // interval waits another 20 ms.
                        if (Environment.TickCount64 - tickStartMs >= currentInterval)
                        {
                            await Task.Delay(currentInterval, ct);
                        }

                        // WaitForNextTickAsync returns false once the timer is disposed, which
                        // ends the loop.
                        if (!await timer.WaitForNextTickAsync(ct)) { return; }
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        lastError = ex.Message;
                        DriverState = "Offline: " + ex.Message;
                        PublishConnectionVariables();
                        Logging.WriteLine("UR feedback error: " + ex.Message, Driver.Robot?.ID ?? "");

                        try { await Task.Delay(1000, ct); }
                        catch (OperationCanceledException) { return; }
                    }
                }
            }
        }

        /// <summary>
        /// Polls the variables the user can write and forwards changes to the controller.
        /// </summary>
        private async Task GetVariables(CancellationToken ct)
        {
            Robot robot = Driver.Robot;

            if (robot != null && robot.VariableDirectory.TryGetValue("Reset", out Variable resetVar))
            {
                bool reset = resetVar.GetStateBool();
                if (reset && !resetBuffer)
                {
                    // ClearQueued leaves the in-flight program running; only the queued ones are
                    // dropped and counted.
                    int cleared = ClearQueued();
                    if (cleared > 0)
                    {
                        Logging.WriteLine("UR Reset: " + cleared.ToString() + " queued program(s) dropped.", robot.ID ?? "");
                    }
                }
                // Updated every pass, including when Reset is false, so the next false-to-true
                // change is caught.
                resetBuffer = reset;
            }

            // Reset handling above runs even without a connection, but the override needs a live
            // connection to write to.
            if (robot == null || sender == null || receiver == null || !receiver.IsReceiving)
            {
                return;
            }

            if (receiver.Generation != generationBuffer)
            {
                generationBuffer = receiver.Generation;
                ovBuffer = int.MinValue;
            }

            if (robot.VariableDirectory.TryGetValue("OV", out Variable ovVar))
            {
                // OV is a percentage clamped to 1..100 and sent as a fraction; for example 150
                // becomes 100 and is written as 1.0, and 0 becomes 1 and is written as 0.01.
                int ov = Math.Clamp(ovVar.GetStateInteger(), 1, 100);
                if (ov != ovBuffer)
                {
                    // The RTDE write is tried first; if it reports failure the same fraction goes
                    // out as a "set speed" line on the script socket. If that send throws,
                    // ovBuffer keeps its old value and the next pass tries again.
                    if (!await receiver.TrySetSpeedSliderAsync(ov / 100.0, ct))
                    {
                        await sender.SendAsync("set speed " + (ov / 100.0).ToString("0.###", CultureInfo.InvariantCulture) + "\n", ct);
                    }
                    ovBuffer = ov;
                }
            }
        }

        #endregion

        #region Feedback conversion

        /// <summary>
        /// Converts one telemetry sample into the platform RobotState and the UR variables; returns
        /// null without publishing anything when the robot, its properties or the solver settings
        /// are missing.
        /// </summary>
        private RobotState PublishRobotState(URState urState)
        {
            Robot robot = Driver.Robot;
            ZENTANOR.Core.Interfaces.IRobotProperties properties = robot?.Properties;
            if (robot == null || properties == null || Driver.SolverSettings == null) { return null; }

            // UR joints arrive in radians.
            JointTarget jtJointPosition = new JointTarget();
            // Always six axes; if the sample carries fewer joints the rest stay 0. For example
            // 1.5708 rad becomes about 90.0 degrees.
            jtJointPosition.AxisValues = new float[6];
            for (int i = 0; i < 6 && i < urState.JointsRad.Length; i++)
            {
                jtJointPosition.AxisValues[i] = (float)(urState.JointsRad[i] * 180.0 / Math.PI);
            }
            jtJointPosition.ExternalAxisValues = Array.Empty<float>();

            // A copy is stored so later changes to the target's array do not alter
            // LastActualPosition.
            Driver.LastActualPosition = new LivePose((float[])jtJointPosition.AxisValues.Clone());

            string robotMode = RobotModeToString(urState.RobotMode);
            string safetyMode = SafetyModeToString(urState.SafetyMode);

            Dictionary<string, string> data = new Dictionary<string, string>();
            data["State"] = DriverState;
            data["Robot Mode"] = robotMode;
            // Safety is left blank when it is NORMAL or unknown, so only abnormal modes show.
            data["Safety"] = (urState.SafetyMode == 1 || urState.SafetyMode == int.MinValue) ? "" : safetyMode;
            data["Program State"] = RuntimeStateToString(urState.RuntimeState);
            data["Moving"] = (urState.MaxJointSpeed > SettleEpsilon) ? "True" : "False";
            // Queued Commands counts only waiting programs, while Queue Depth also counts a busy
            // arm or the in-flight program.
            data["Queued Commands"] = commandQueue.Count.ToString(CultureInfo.InvariantCulture);
            int inFlightQueueDepth = QueueDepth(out _);
            data["Queue Depth"] = inFlightQueueDepth.ToString(CultureInfo.InvariantCulture);
            data["Error"] = lastError;
            data["TCP Actual"] = TcpPoseToString(urState.TcpPose);
            for (int i = 0; i < jtJointPosition.AxisValues.Length; i++)
            {
                data["Axis Position A" + (i + 1).ToString()] = jtJointPosition.AxisValues[i].ToString("0.00", CultureInfo.InvariantCulture);
            }

            // Solving and assigning the state run under Driver.robotLock; a currentToolID missing
            // from the tool dictionary falls back to tool "0" for solving.
            lock (Driver.robotLock)
            {
                string toolId = currentToolID;
                if (!properties.ToolDictionary.ContainsKey(toolId)) { toolId = "0"; }
                RobotState state = ((ZENTANOR.Library.Solvers.Generic.Solver)properties.KinematicsSolver).StateFromJointPosition(jtJointPosition, toolId, properties.InitialBase, Driver.SolverSettings);
                state.Data = data;
                state.RobotID = robot.ID;
                state.LogFeedback = false;
                robot.State = state;
            }

            PublishConnectionVariables();
            robot.VariableDirectory["UR Robot Mode"] = new Variable("UR Robot Mode", robotMode);
            robot.VariableDirectory["UR Safety Mode"] = new Variable("UR Safety Mode", safetyMode);
            string controlVersion = receiver?.ControlVersion ?? "";
            // Control Version is published only once the receiver reports a non-empty value.
            if (controlVersion.Length > 0) { robot.VariableDirectory["UR Control Version"] = new Variable("UR Control Version", controlVersion); }
            // A NaN scaling or slider value is skipped so the variable keeps its previous value;
            // otherwise the fraction is published as a percentage, for example 0.5 as 50.
            if (!double.IsNaN(urState.SpeedScaling))
            {
                robot.VariableDirectory["UR Speed Scaling"] = new Variable("UR Speed Scaling", (float)(urState.SpeedScaling * 100.0));
            }
            if (!double.IsNaN(urState.TargetSpeedFraction))
            {
                robot.VariableDirectory["UR Speed Slider"] = new Variable("UR Speed Slider", (float)(urState.TargetSpeedFraction * 100.0));
            }
            for (int i = 0; i < jtJointPosition.AxisValues.Length; i++)
            {
                robot.VariableDirectory["UR Axis Position A" + (i + 1).ToString()] = new Variable("UR Axis Position A" + (i + 1).ToString(), jtJointPosition.AxisValues[i]);
            }
            // The controller's own TCP pose, in mm and degrees.
            string[] tcpAxes = { "X", "Y", "Z", "RX", "RY", "RZ" };
            for (int i = 0; i < urState.TcpPose.Length && i < 6; i++)
            {
                // For example a position of 0.25 becomes 250 and a rotation of 3.1416 becomes
                // about 180.
                double value = (i < 3) ? urState.TcpPose[i] * 1000.0 : urState.TcpPose[i] * 180.0 / Math.PI;
                robot.VariableDirectory["UR TCP " + tcpAxes[i]] = new Variable("UR TCP " + tcpAxes[i], (float)value);
            }

            return robot.State;
        }

        private async Task StreamRobotState(RobotState state)
        {
            // Skipped when no feedback receiver is attached; the semaphore serializes deliveries,
            // and a delivery error is logged without ending the feedback loop.
            if (Driver.Feedback == null) { return; }

            await RobotSemaphore.WaitAsync();
            try { await Driver.Feedback.ReturnRobotFeedback(state); }
            catch (Exception ex) { Logging.WriteLine("UR feedback error: " + ex.Message, Driver.Robot?.ID ?? ""); }
            finally { RobotSemaphore.Release(); }
        }

        /// <summary>
        /// Lets the driver layer set the error text and publishes it at once instead of waiting for
        /// the next feedback pass.
        /// </summary>
        public void ReportError(string message)
        {
            lastError = message;
            PublishConnectionVariables();
        }

        /// <summary>
        /// Called from both loops and from ReportError; each call writes fresh Variable instances
        /// under fixed names.
        /// </summary>
        private void PublishConnectionVariables()
        {
            Robot robot = Driver.Robot;
            if (robot == null) { return; }

            robot.VariableDirectory["UR State"] = new Variable("UR State", DriverState);
            robot.VariableDirectory["UR Queued Commands"] = new Variable("UR Queued Commands", commandQueue.Count);
            robot.VariableDirectory["UR Queue Depth"] = new Variable("UR Queue Depth", QueueDepth(out _));
            robot.VariableDirectory["UR Last Error"] = new Variable("UR Last Error", lastError);
        }

        private static string TcpPoseToString(double[] pose)
        {
            // Returns empty for a pose with fewer than six values; positions are shown in mm with
            // one decimal and rotations stay in radians with three.
            if (pose.Length < 6) { return ""; }
            return string.Format(CultureInfo.InvariantCulture, "[{0:0.0}, {1:0.0}, {2:0.0}] mm [{3:0.000}, {4:0.000}, {5:0.000}] rad",
                pose[0] * 1000.0, pose[1] * 1000.0, pose[2] * 1000.0, pose[3], pose[4], pose[5]);
        }

        /// <summary>
        /// As in the two helpers below, int.MinValue renders as empty and any other unlisted code
        /// as its number.
        /// </summary>
        private static string RobotModeToString(int mode)
        {
            switch (mode)
            {
                case -1: return "NO_CONTROLLER";
                case 0: return "DISCONNECTED";
                case 1: return "CONFIRM_SAFETY";
                case 2: return "BOOTING";
                case 3: return "POWER_OFF";
                case 4: return "POWER_ON";
                case 5: return "IDLE";
                case 6: return "BACKDRIVE";
                case 7: return "RUNNING";
                case 8: return "UPDATING_FIRMWARE";
                default: return mode == int.MinValue ? "" : mode.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string RuntimeStateToString(int state)
        {
            switch (state)
            {
                case 0: return "STOPPING";
                case 1: return "STOPPED";
                case 2: return "PLAYING";
                case 3: return "PAUSING";
                case 4: return "PAUSED";
                case 5: return "RESUMING";
                default: return state == int.MinValue ? "" : state.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string SafetyModeToString(int mode)
        {
            switch (mode)
            {
                case 1: return "NORMAL";
                case 2: return "REDUCED";
                case 3: return "PROTECTIVE_STOP";
                case 4: return "RECOVERY";
                case 5: return "SAFEGUARD_STOP";
                case 6: return "SYSTEM_EMERGENCY_STOP";
                case 7: return "ROBOT_EMERGENCY_STOP";
                case 8: return "VIOLATION";
                case 9: return "FAULT";
                case 10: return "VALIDATE_JOINT_ID";
                case 11: return "UNDEFINED_SAFETY_MODE";
                default: return mode == int.MinValue ? "" : mode.ToString(CultureInfo.InvariantCulture);
            }
        }

        #endregion

        #region Command loop

        /// <summary>
        /// Streams one program per pass: it takes the next ready program, sends it, tracks it, and
        /// updates DriverState; when nothing is ready it polls again after a short delay. A failed
        /// send drops the rest of the queue, and inFlight is released in every case so the next
        /// program can be picked.
        /// </summary>
        private async Task CommandLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                URCommand command = NextCommand(out int generation, out string waitingFor, out string queueStopped);

                // Queue-mismatch abort: surface it as the driver's last error, log it,
                // and reflect it in the driver state.
                if (queueStopped != null)
                {
                    lastError = queueStopped;
                    DriverState = "Error";
                    PublishConnectionVariables();
                    Logging.WriteLine("UR " + queueStopped, Driver.Robot?.ID ?? "");
                }

                if (command == null)
                {
                    if (waitingFor != null) { DriverState = "Queued: " + waitingFor; }
                    // Polls every 10 ms while a queued program waits for the arm, so it starts
                    // soon after the settle window, and every 20 ms when the queue is empty.
                    try { await Task.Delay((waitingFor != null) ? 10 : 20, ct); }
                    catch (OperationCanceledException) { break; }
                    continue;
                }

                // A stop or clear after the dequeue means this program must not be sent.
                if (Stopping(generation))
                {
                    // The dequeued program is released without being sent, so it is discarded.
                    lock (queueLock) { if (ReferenceEquals(inFlight, command)) { inFlight = null; } }
                    continue;
                }

                DriverState = "Streaming: " + command.Label;
                // Queued programs take over the tool only when they actually stream; a non-queued
                // one already set it in AddData.
                if (command.Queued) { currentToolID = command.ToolID; }

                try
                {
                    await sender.SendAsync(command.Script, ct);

                    // Queued programs are tracked with the generation so a later stop or
                    // non-queued submission ends the wait; non-queued ones use TrackMotion, which
                    // also ends as soon as anything is enqueued.
                    if (command.IsMotion)
                    {
                        if (command.Queued) { await TrackProgram(generation, ct); }
                        else { await TrackMotion(ct); }
                    }

                    // Streamed is shown only when nothing else waits and no stop arrived during
                    // tracking.
                    if (!stopRequested && commandQueue.IsEmpty) { DriverState = "Streamed"; }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    lastError = command.Label + " failed: " + ex.Message;
                    DriverState = "Error";

                    // One send failure cannot know what happened to the ones behind it,
                    // so the rest of the group is not streamed.
                    lock (queueLock) { commandQueue.Clear(); }

                    Logging.WriteLine("UR " + lastError, Driver.Robot?.ID ?? "");
                }
                finally
                {
                    // ReferenceEquals keeps this from clearing a different program that has since
                    // become the one in flight.
                    lock (queueLock)
                    {
                        if (ReferenceEquals(inFlight, command))
                        {
                            inFlight = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The queued program to stream next, or null while something still holds the queue.
        /// </summary>
        private URCommand NextCommand(out int generation, out string waitingFor, out string queueStopped)
        {
            // Outputs start as null so the caller can tell nothing ready from waiting (waitingFor
            // set) and a dropped queue (queueStopped set).
            waitingFor = null;
            queueStopped = null;
            lock (queueLock)
            {
                // The generation is read in the same lock as the dequeue, so any clear after this
                // point makes Stopping(generation) true for this program.
                generation = clearGeneration;
                // An empty queue also resets the idle timer so a later group starts a fresh settle
                // window.
                if (!commandQueue.TryPeek(out URCommand next)) { queueIdleSince = 0; return null; }

                // A queued group builds on where the previous one left the arm and the tool,
                // so it waits for the arm to read settled.
                if (next.Queued)
                {
                    if (!IdleForQueue())
                    {
                        waitingFor = next.Label;
                        return null;
                    }

                    // Only once idle: the actual joints must match where the group was planned to start.
                    string stopped = StreamingModes.StartMismatch(next.PlannedStart, ActualJointsDeg(), 6);
                    // On a mismatch the whole queue, this program included, is dropped; cleared
                    // counts every dropped program and the message goes back through queueStopped.
                    if (stopped != null)
                    {
                        int cleared = commandQueue.Count;
                        commandQueue.Clear();
                        queueIdleSince = 0;
                        queueStopped = StreamingModes.QueueStopped("UR_RT", next.Label, stopped, cleared);
                        return null;
                    }
                }

                // Non-queued programs reach here without the idle wait or start check; a program
                // stays in the queue until this point, so QueueTail and QueueDepth still see it
                // while it waits.
                commandQueue.TryDequeue(out URCommand command);
                inFlight = command;
                // Each dequeue clears any earlier stop so a new program is tracked normally.
                stopRequested = false;
                queueIdleSince = 0;
                return command;
            }
        }

        /// <summary>
        /// True once nothing is in flight and the robot has reported itself free for 50 ms.
        /// </summary>
        private bool IdleForQueue()
        {
            // Called only from NextCommand inside queueLock, so inFlight and queueIdleSince are
            // used without further locking.
            URState state = receiver?.Latest;
            bool settled = inFlight == null
                && state != null && receiver.IsReceiving
                && state.MaxJointSpeed < SettleEpsilon
                && !ProgramBusy(state.RuntimeState);
            if (!settled)
            {
                queueIdleSince = 0;
                return false;
            }

            long now = Environment.TickCount64;
            // A queueIdleSince of 0 means the window has not started; for example first settled at
            // tick 1000, a check at 1040 returns false and one at 1050 returns true, while any
            // unsettled reading restarts it.
            if (queueIdleSince == 0) { queueIdleSince = now; }
            return now - queueIdleSince >= QueueSettleMs;
        }

        /// <summary>Actual joint angles in degrees, or null without feedback.</summary>
        private float[] ActualJointsDeg()
        {
            URState state = receiver?.Latest;
            // Returns null with no live data or fewer than six joints, and that null is passed to
            // StartMismatch as is.
            if (state == null || !receiver.IsReceiving || state.JointsRad.Length < 6) { return null; }
            float[] joints = new float[6];
            for (int i = 0; i < 6; i++)
            {
                joints[i] = (float)(state.JointsRad[i] * 180.0 / Math.PI);
            }
            return joints;
        }

        /// <summary>
        /// Waits for a queued group to start and then to settle before the next may stream.
        /// </summary>
        private async Task TrackProgram(int generation, CancellationToken ct)
        {
            // Two phases: wait up to OnsetTimeoutMs for the program to show it runs, then wait for
            // five consecutive settled readings about 10 ms apart. Either phase ends early on
            // cancellation, a stop or a newer generation.
            long start = Environment.TickCount64;
            bool started = false;

            while (!ct.IsCancellationRequested && !Stopping(generation))
            {
                URState state = receiver?.Latest;
                // Onset counts the controller reporting PLAYING (2) as well as joint motion, so a
                // program that starts slowly is still seen as started.
                if (state != null && receiver.IsReceiving
                    && (state.RuntimeState == 2 || state.MaxJointSpeed > OnsetEpsilon))
                {
                    started = true;
                    break;
                }

                if (Environment.TickCount64 - start > OnsetTimeoutMs) { break; }
                await Task.Delay(10, ct);
            }

            // A program that never shows onset is treated as finished; only an explanatory error
            // may be recorded.
            if (!started)
            {
                ReportNoOnset();
                return;
            }

            // The program has to reach a settled state before it is counted as done.
            int settledSamples = 0;

            while (!ct.IsCancellationRequested && !Stopping(generation))
            {
                URState state = receiver?.Latest;
                // Settled needs both a stopped controller program and all joints below
                // SettleEpsilon; one failing sample resets the count, so the arm must stay still
                // for roughly 50 ms.
                if (state != null && receiver.IsReceiving && !ProgramBusy(state.RuntimeState) && state.MaxJointSpeed < SettleEpsilon)
                {
                    if (++settledSamples >= 5) { return; }
                }
                else
                {
                    settledSamples = 0;
                }

                await Task.Delay(10, ct);
            }
        }

        private void ReportNoOnset()
        {
            URState state = receiver?.Latest;
            // Only a known robot mode other than RUNNING (7) gives a reason; negative values,
            // including int.MinValue and NO_CONTROLLER, leave lastError unchanged.
            if (state != null && state.RobotMode >= 0 && state.RobotMode != 7)
            {
                lastError = "No motion: robot mode is " + RobotModeToString(state.RobotMode) + ".";
            }
        }

        /// <summary>
        /// Like TrackProgram but judged by joint speed alone, and it ends as soon as stopRequested
        /// is set or any program is enqueued, so a non-queued motion does not hold up the next
        /// submission.
        /// </summary>
        private async Task TrackMotion(CancellationToken ct)
        {
            long start = Environment.TickCount64;
            bool started = false;

            while (!ct.IsCancellationRequested && !stopRequested && commandQueue.IsEmpty)
            {
                URState state = receiver?.Latest;
                if (state != null && receiver.IsReceiving && state.MaxJointSpeed > OnsetEpsilon)
                {
                    started = true;
                    break;
                }

                if (Environment.TickCount64 - start > OnsetTimeoutMs) { break; }
                await Task.Delay(10, ct);
            }

            if (!started)
            {
                ReportNoOnset();
                return;
            }

            int settledSamples = 0;
            while (!ct.IsCancellationRequested && !stopRequested && commandQueue.IsEmpty)
            {
                URState state = receiver?.Latest;
                if (state != null && receiver.IsReceiving && state.MaxJointSpeed < SettleEpsilon)
                {
                    if (++settledSamples >= 5) { return; }
                }
                else
                {
                    settledSamples = 0;
                }

                await Task.Delay(10, ct);
            }
        }

        #endregion

        #region Program generation

        /// <summary>
        /// Builds the URScript program at once and enqueues it; the returned task is already
        /// complete and sending happens later in CommandLoop. plannedStart is compared with the
        /// actual joints before a queued program streams, and plannedEnd becomes QueueTail.
        /// </summary>
        public Task AddData(ZENTANOR.Core.Commands.Task task, List<SimulationDataContainer> simulationData, UR_RT_Settings settings, bool queued = false, float[] plannedStart = null, float[] plannedEnd = null)
        {
            ZENTANOR.Core.Commands.Task truncated = TruncateAtEnd(task);
            string script = BuildProgram(truncated, settings);
            string toolID = FirstToolID(truncated);
            // Counts every command kept before End, not only motions, and is used only to label an
            // unnamed task.
            int motionCount = truncated.Commands.Count;

            URCommand command = new URCommand
            {
                Script = script,
                Label = task.Name.Length > 0 ? task.Name : ("zentanor_rt (" + motionCount.ToString() + " commands)"),
                IsMotion = true,
                Queued = queued,
                PlannedStart = plannedStart,
                PlannedEnd = plannedEnd,
                ToolID = toolID
            };

            lock (queueLock)
            {
                if (!queued)
                {
                    // A non-queued submission is a single immediate action: any queued
                    // backlog is stale and must not keep playing after it.
                    commandQueue.Clear();
                    // Bumping the generation also ends tracking of a program already streaming, so
                    // CommandLoop stops waiting on it and moves on to this one.
                    clearGeneration++;
                    currentToolID = toolID;
                }

                commandQueue.Enqueue(command);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Copies the commands up to, but not including, the first End; a task without End is
        /// copied whole.
        /// </summary>
        private static ZENTANOR.Core.Commands.Task TruncateAtEnd(ZENTANOR.Core.Commands.Task task)
        {
            ZENTANOR.Core.Commands.Task truncated = new ZENTANOR.Core.Commands.Task { Name = task.Name, TaskType = task.TaskType };
            foreach (ICommand cmd in task.Commands)
            {
                if (cmd.Type == CommandType.End) { break; }
                truncated.Commands.Add(cmd);
            }
            return truncated;
        }

        /// <summary>
        /// Returns the tool of the first CP, PTP or spline motion group, or "0" when the task has
        /// none.
        /// </summary>
        private static string FirstToolID(ZENTANOR.Core.Commands.Task task)
        {
            foreach (ICommand cmd in task.Commands)
            {
                if (cmd is ZENTANOR.Core.Commands.Motion.Groups.CPMotionGroup cpGroup) { return cpGroup.ToolID; }
                if (cmd is ZENTANOR.Core.Commands.Motion.Groups.PTPMotionGroup ptpGroup) { return ptpGroup.ToolID; }
                if (cmd is ZENTANOR.Core.Commands.Motion.Groups.SplineMotionGroup splineGroup) { return splineGroup.ToolID; }
            }
            return "0";
        }

        /// <summary>
        /// Generates URScript lines for the task, forces the last motion to stop exactly, and wraps
        /// the lines in one function definition ending with a newline.
        /// </summary>
        private string BuildProgram(ZENTANOR.Core.Commands.Task task, UR_RT_Settings settings)
        {
            Dictionary<string, Tool> toolDictionary = Driver.Robot?.Properties?.ToolDictionary ?? new Dictionary<string, Tool>();
            UR_RT_CodeGeneration generator = new UR_RT_CodeGeneration(settings.PTPAcceleration, settings.CPAcceleration, settings.DefaultBlending / 1000.0f, toolDictionary);

            List<string> taskCode = generator.taskToString(task);

            // The queue chains the next group's first motion off this group's final pose, so
            // the last move has to halt there rather than blend.
            for (int i = taskCode.Count - 1; i >= 0; i--)
            {
                string trimmed = taskCode[i].TrimStart();
                if (trimmed.StartsWith("movej(", StringComparison.Ordinal) || trimmed.StartsWith("movel(", StringComparison.Ordinal) || trimmed.StartsWith("movec(", StringComparison.Ordinal))
                {
                    // The last ", r=" is taken as the blend argument; for example "movel(p, a=1.2,
                    // v=0.25, r=0.005)" becomes "movel(p, a=1.2, v=0.25, r=0.000000)". A line with
                    // no blend or not ending in ")" is left as is, and only the last motion line
                    // is ever changed.
                    int blend = taskCode[i].LastIndexOf(", r=", StringComparison.Ordinal);
                    if (blend < 0 || !taskCode[i].EndsWith(")", StringComparison.Ordinal)) { break; }
                    taskCode[i] = taskCode[i].Substring(0, blend) + ", r=0.000000)";
                    break;
                }
            }

            List<string> program = new List<string>(taskCode.Count + 2);
            // Each generated line gets one space of indentation inside the def block.
            program.Add("def " + ProgramName + "():");
            foreach (string line in taskCode) { program.Add(" " + line); }
            program.Add("end");

            return string.Join("\n", program) + "\n";
        }
        #endregion

        /// <summary>
        /// True after StopMotion until the next dequeue, or once a clear has moved clearGeneration
        /// past the value captured at dequeue; Volatile.Read is used because the counter changes
        /// under queueLock on another thread but is read here without it.
        /// </summary>
        private bool Stopping(int generation)
        {
            return stopRequested || Volatile.Read(ref clearGeneration) != generation;
        }
    }
}
