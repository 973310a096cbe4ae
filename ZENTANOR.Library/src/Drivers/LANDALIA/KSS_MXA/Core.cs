/*
 * Drives one controller axis group over UDP through the MxA function blocks. A cyclic core loop
 * reads the controller's input frame, steps the initialize, autostart, automatic-external, error
 * and override blocks, loads and runs motion and output orders, then sends the output frame back.
 * Orders take one path: a task is walked into MxA orders, queued in CommandSource, moved into
 * CommandBuffer up to maxBuffer, then started one behind another by RunCommands. Three streaming
 * modes feed that path: a single aborting stream, a task queue walked by QueueLoop with per-task
 * order counts, and a servo session that generates axis orders. CommandBufferLock guards the
 * buffers and queue bookkeeping shared by the core loop and the walks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MxA;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA.Classes;
using ZENTANOR.Library.Solvers.Generic;
using ZENTANOR.Library.Solvers.LANDALIA;
using LIN = ZENTANOR.Core.Commands.Motion.LIN;
using PTP = ZENTANOR.Core.Commands.Motion.PTP;

namespace ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA
{
    public class Core
    {
        /// <summary>
        /// Replaced by a fresh dictionary at the start of every ReadAxisGroup and refilled there.
        /// It is then handed to the robot state as its Data by PublishReportedPosition or
        /// PublishErrorState.
        /// </summary>
        public Dictionary<string, string> Debug = new Dictionary<string, string>();
        /// <summary>
        /// Set by Start on a successful connect. Cleared by Stop, by a failed Start and when the
        /// core loop ends. Volatile because the core loop task, the walks and the callers read it
        /// from different threads.
        /// </summary>
        public volatile bool IsConnected;

        /// <summary>
        /// How the MxA command buffer is fed: a single streamed task in the aborting mode, a queue of
        /// tasks, or a servo session.
        /// </summary>
        public MxaStreamingMode Mode { get; private set; }

        /// <summary>
        /// The live servo session, null while no servo session runs.
        /// A new goal replaces the rest of the session instead of queuing behind it.
        /// </summary>
        public ServoSession Servo { get; private set; }
        /// <summary>
        /// While this is non-null, StartCommunicationLoop starts no second core loop.
        /// </summary>
        protected Task CoreTask;
        /// <summary>
        /// The running walk, either the aborting stream of StreamTask or the QueueLoop. Null or
        /// completed means no walk runs, which is what StreamTask and QueueTask test before
        /// starting one.
        /// </summary>
        protected Task DataTask;
        /// <summary>
        /// Cancels the current walk. StopStream replaces it after canceling, so every new walk
        /// starts on an uncanceled source. The Run variable and Stop also cancel it.
        /// </summary>
        protected CancellationTokenSource dataCts = new CancellationTokenSource();
        /// <summary>
        /// Ends the do-while of StartCommunicationLoop after the current cycle. It is replaced only
        /// when the loop task faults.
        /// </summary>
        protected CancellationTokenSource coreLoopCts = new CancellationTokenSource();

        /// <summary>
        /// A task of the task queue, from the time it was queued until the controller has finished its last order.
        /// </summary>
        private sealed class QueuedTask
        {
            /// <summary>
            /// The task whose commands QueueLoop walks into orders.
            /// </summary>
            public readonly ZENTANOR.Core.Commands.Task Task;
            /// <summary>
            /// A number from 1 upward, stamped on every order of this task as TaskSequence so
            /// OrderFinished can find the task again.
            /// </summary>
            public readonly int Sequence;
            /// <summary>
            /// Set by QueueLoop once the walk has returned, whether it completed, was canceled or
            /// threw.
            /// </summary>
            public bool Walked;
            /// <summary>
            /// Counted in EnqueueCommand and compared with OrdersFinished, which OrderFinished
            /// counts. For example, three orders enqueued and two reported ended means the task is
            /// not finished until the third ends.
            /// </summary>
            public int OrdersEnqueued;
            public int OrdersFinished;
            /// <summary>
            /// Set when the queue is dropped. EnqueueCommand then refuses further orders for the
            /// task, and QueueLoop skips it if it was still pending.
            /// </summary>
            public bool Cleared;

            public string Name { get { return Task.Name; } }

            /// <summary>
            /// True once the walk is over and none of its orders is still held by the controller.
            /// A task that enqueues no orders at all is finished as soon as it was walked.
            /// </summary>
            public bool Finished { get { return Walked && OrdersFinished == OrdersEnqueued; } }

            /// <summary>
            /// Counters start at zero, so a task is unfinished until it has been walked.
            /// </summary>
            public QueuedTask(ZENTANOR.Core.Commands.Task task, int sequence)
            {
                Task = task;
                Sequence = sequence;
            }
        }

        /// <summary>
        /// Token of the walk in progress. DataStream points it at dataCts itself, while QueueLoop
        /// gives each task its own source linked to dataCts. ClearQueue and QueuedOrderFailed
        /// therefore cancel it only when it differs from dataCts.
        /// </summary>
        protected CancellationTokenSource walkCts = new CancellationTokenSource();
        /// <summary>
        /// Every queued task not yet finished, in queue order, whether still pending or already
        /// walked. A task leaves the list when its walk is over and all its orders have ended, or
        /// when the queue is dropped.
        /// </summary>
        private readonly List<QueuedTask> queuedTasks = new List<QueuedTask>();
        /// <summary>
        /// Tasks queued but not yet taken up by QueueLoop. It is a concurrent queue, so QueueIdle
        /// can read it without the lock.
        /// </summary>
        private readonly ConcurrentQueue<QueuedTask> pendingTasks = new ConcurrentQueue<QueuedTask>();
        /// <summary>
        /// The task QueueLoop is walking, or null. In the aborting stream it stays null, so the
        /// orders there are counted to no task.
        /// </summary>
        private QueuedTask walkingTask;
        /// <summary>
        /// Pre-incremented in QueueTask, so the first queued task gets sequence 1.
        /// </summary>
        private int taskSequence;
        /// <summary>
        /// Joint values at the end of the last task queued with end joints. Dropped as soon as the
        /// queue empties.
        /// </summary>
        private float[] queueTail;
        /// <summary>
        /// Orders the servo session has generated that are still queued, buffered or executing.
        /// ServoOrderLeft uses this set to tell servo orders apart from any other.
        /// </summary>
        private readonly HashSet<IMXACommand> servoOrders = new HashSet<IMXACommand>();
        /// <summary>
        /// Limits publishing of positions and error states to once per period longer than updateMS
        /// milliseconds.
        /// </summary>
        private Stopwatch updateTimer = new Stopwatch();
        private int updateMS = 40;
        /// <summary>
        /// Parsed as an IP address by Start, and used as the controller's address for sending and
        /// for filtering received frames.
        /// </summary>
        public string ConfigIP = "";
        /// <summary>
        /// At most this many orders sit in CommandBuffer at once; the rest wait in CommandSource.
        /// </summary>
        private int maxBuffer = 20;
        /// <summary>
        /// Orders loaded for execution, oldest first. Index 0 is started first, and RunCommands
        /// removes any order that is done, aborted or in error.
        /// </summary>
        public List<IMXACommand> CommandBuffer = new List<IMXACommand>();
        /// <summary>
        /// Guards CommandBuffer, the queue lists, the task counters, servoOrders and
        /// firstCommandOfTask across the core loop and the walks.
        /// </summary>
        public readonly object CommandBufferLock = new object();
        /// <summary>
        /// Orders waiting to be loaded into CommandBuffer by the core loop.
        /// </summary>
        public ConcurrentQueue<IMXACommand> CommandSource = new ConcurrentQueue<IMXACommand>();
        /// <summary>
        /// Allows one feedback call to the driver at a time.
        /// </summary>
        public SemaphoreSlim RobotSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Refreshed from the MoveEnable variable each cycle. While false, no orders are loaded or
        /// run, and the value is passed to the automatic-external block.
        /// </summary>
        public bool MoveEnable;
        /// <summary>
        /// Override written to the controller each cycle through KRC_SETOVERRIDE. The OV variable
        /// replaces it when present.
        /// </summary>
        public short ConfigPOV = 10;
        /// <summary>
        /// Copied from the error block each cycle.
        /// </summary>
        public int ConfigErrorID;
        public KSS_MXA_Driver Driver;
        /// <summary>
        /// Life counter shown in the debug values. It is incremented on each read and reset to zero
        /// by Start and after a receive timeout.
        /// </summary>
        private ulong myCycle;
        private IPEndPoint receiveEndPoint;
        /// <summary>
        /// Set by Start. Once set, ReadAxisGroup discards datagrams from any other sender.
        /// </summary>
        private IPAddress controllerAddress;
        /// <summary>
        /// The last complete input frame. Only datagrams of at least 246 bytes replace it, so a
        /// short datagram leaves the blocks reading the previous frame.
        /// </summary>
        private byte[] krc4Input;
        /// <summary>
        /// Filled by the write block every cycle and sent whole, all 256 bytes.
        /// </summary>
        private readonly byte[] krc4Output;
        private readonly KRC_ERROR mxAError;
        private readonly KRC_INITIALIZE mxAInit;
        private readonly KRC_AUTOMATICEXTERNAL mxAKrcAutomaticExternal;
        private readonly KRC_READACTUALAXISPOSITION mxAKrcReadactualaxisposition;
        private readonly KRC_READACTUALPOSITION mxAKrcReadactualposition;
        private readonly KRC_SETOVERRIDE mxAKrcSetOverride;
        private readonly KRC_READAXISGROUP mxARag;
        private readonly KRC_WRITEAXISGROUP mxAWag;
        private readonly KRC_DIAG mxAKrcDiag;
        private readonly KRC_AUTOSTART autoStart;
        private readonly KRC_READDIGITALINPUT1TO8 mxAKrcReadDigitalInput1To8;
        // External status of the Automatic External interface, read from
        // KRC_AUTOMATICEXTERNAL.
        private bool ExtStatus;
        /// <summary>
        /// Copies of RC_RDY1, PRO_ACT and VALID from the automatic-external block, refreshed each
        /// cycle.
        /// </summary>
        private bool IStatus;
        private bool RStatus;
        private bool SStatus;
        /// <summary>
        /// Every function block of this class addresses entry 1 of GLOBAL.KRC_AXISGROUPREFARR.
        /// </summary>
        private readonly short axisGroupIdx = 1;
        private readonly UdpClient receiveSocket;
        /// <summary>
        /// Recreated by Start when connecting throws, so a later Start can connect again.
        /// </summary>
        private UdpClient sendSocket;
        /// <summary>
        /// Counts consecutive reads without any datagram. After 51 in a row, an error is reported
        /// and the count starts over.
        /// </summary>
        private int recvTimeout;
        /// <summary>
        /// Lets the debug state show Connecting before the first online report, and Offline after
        /// the group was online once.
        /// </summary>
        private bool wasOnline;
        /// <summary>
        /// Human-readable stream state. It is published as a variable and as the debug State while
        /// the group is online.
        /// </summary>
        public string MxAState = "Idle";
        private string lastError = "";
        /// <summary>
        /// The TOOL value the controller reports, refreshed on every read. It is used to pick the
        /// tool table entry for the published state.
        /// </summary>
        private int toolNr;
        /// <summary>
        /// Previous value of the Reset variable, so only its rising edge clears the task queue.
        /// </summary>
        private bool resetVariableLatched;
        /// <summary>
        /// Reset request passed to the autostart and error blocks. Start, the Reset variable and
        /// the internal reset set it; a DONE autostart or the internal reset clears it.
        /// </summary>
        private bool reset;
        /// <summary>
        /// Internal reset counter. It is zero while the controller reports RC_RDY1 and PRO_ACT,
        /// counts up for each cycle in which they are not reported, and wraps as traced at its use
        /// in CoreLoop. Orders are loaded, and WaitForAvailable returns, only while it is zero.
        /// </summary>
        private int resetCount;
        /// <summary>
        /// When set, the next order EnqueueCommand feeds goes in the aborting mode and the flag
        /// clears. Every path that drops queued work sets it again.
        /// </summary>
        private bool firstCommandOfTask;

        /// <summary>
        /// Binds the receive socket and creates the function blocks. No frame is sent until Start
        /// has connected and the core loop runs.
        /// </summary>
        public Core(KSS_MXA_Driver driver)
        {
            Driver = driver;
            // The receive port depends on the major version of the assembly that holds GLOBAL. A
            // missing version counts as 0, which selects 1337.
            int receivePort = (typeof(GLOBAL).Assembly.GetName().Version?.Major ?? 0) >= 5 ? 1336 : 1337;
            receiveEndPoint = new IPEndPoint(IPAddress.Any, receivePort);
            receiveSocket = new UdpClient();
            // Address reuse is set before Bind, so the bind is not refused when another socket
            // holds the same port.
            receiveSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // A 50 ms receive timeout bounds blocking receives on this socket.
            receiveSocket.Client.ReceiveTimeout = 50;
            receiveSocket.Client.Bind(receiveEndPoint);
            sendSocket = new UdpClient();
            mxARag = new KRC_READAXISGROUP();
            mxAWag = new KRC_WRITEAXISGROUP();
            mxAInit = new KRC_INITIALIZE();
            mxAKrcSetOverride = new KRC_SETOVERRIDE();
            mxAKrcAutomaticExternal = new KRC_AUTOMATICEXTERNAL();
            mxAError = new KRC_ERROR();
            mxAKrcReadactualaxisposition = new KRC_READACTUALAXISPOSITION();
            mxAKrcReadactualposition = new KRC_READACTUALPOSITION();
            mxAKrcDiag = new KRC_DIAG();
            autoStart = new KRC_AUTOSTART();
            mxAKrcReadDigitalInput1To8 = new KRC_READDIGITALINPUT1TO8();
            krc4Output = new byte[256];
            krc4Input = new byte[256];
            reset = false;
            updateTimer.Start();
            // The same value is shown as "Recv.Timeout[ms]" in the variables and debug values.
            GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].HEARTBEATTO = 3000;
        }

        /// <summary>
        /// Publishes one reported position, with the tool number the controller has confirmed and
        /// the diagnostic values shown in the driver log.
        /// </summary>
        /// <returns>The published state, or null if the robot object is no longer available.</returns>
        public static RobotState PublishReportedPosition(KSS_MXA_Driver driver, JointTarget target, int toolNr, Dictionary<string, string> debug)
        {
            // Holding robotLock makes the new state, last position and timestamp change together
            // for readers that take the same lock.
            lock (driver.robotLock)
            {
                IRobotProperties properties = driver.Robot.Properties;
                if (properties == null) return null;

                // The controller echoes the tool variable, the number of the tool itself. The model swaps in
                // the tool of its tool table, so resolve the echoed number to the tool entry.
                string echoedTool = toolNr.ToString();
                string toolKey = "0";
                // The first tool entry whose robot variable equals the echoed number wins. For
                // example, with the echoed 3 and a table of "0" with variable "0" and "Gripper"
                // with variable "3", the key becomes "Gripper". With no match, the key stays "0".
                foreach (var entry in properties.ToolDictionary)
                {
                    if (entry.Value != null && entry.Value.GetToolRobotVariable() == echoedTool)
                    {
                        toolKey = entry.Key;
                        break;
                    }
                }
                if (!properties.ToolDictionary.ContainsKey(toolKey)) toolKey = "0";

                // The solver must be the generic Solver; the cast throws otherwise. The state is
                // built from the joints with the resolved tool and the robot's initial base.
                var myState = ((Solver)properties.KinematicsSolver).StateFromJointPosition(target, toolKey, properties.InitialBase, driver.SolverSettings);
                // The debug dictionary is attached by reference, not copied.
                myState.Data = debug;
                myState.RobotID = driver.Robot.ID;
                myState.LogFeedback = false;

                driver.Robot.State = myState;
                // A new JointTarget is built from the target, so later changes to the caller's
                // target do not reach LastActualPosition through this assignment.
                driver.LastActualPosition = new JointTarget(target);
                // TickCount64 is in milliseconds since system start.
                driver.LastActualTicks = Environment.TickCount64;
                return myState;
            }
        }

        /// <summary>
        /// Feeds the servo session with the current buffer level and whether an order is executing.
        /// The orders it generates are queued for the controller.
        /// </summary>
        private void FeedServo()
        {
            // Called from the core loop while it holds CommandBufferLock. A stopped session (Servo
            // null) feeds nothing.
            ServoSession servo = Servo;
            if (servo == null) return;

            // The session sees every order not yet ended, waiting or loaded, so it can hold its
            // lookahead.
            int buffered = CommandSource.Count + CommandBuffer.Count;
            bool interpolating = false;
            foreach (var command in CommandBuffer)
            {
                if (command.BUSY) { interpolating = true; break; }
            }
            // The time is passed in seconds. The callback turns each step the session emits into
            // an axis order, records it as a servo order for ServoOrderLeft, and queues it behind
            // any orders already waiting.
            servo.Feed(buffered, interpolating, Environment.TickCount64 / 1000.0, (step, aborting) =>
            {
                var command = ServoStepToMXA(step, aborting);
                servoOrders.Add(command);
                CommandSource.Enqueue(command);
            });
            // The state text is refreshed after the feed, so an order just queued counts toward
            // AtTarget.
            MxAState = servo.AtTarget(CommandSource.Count + CommandBuffer.Count) ? "Servo: at target" : "Servoing " + servo.TaskName;
        }

        /// <summary>
        /// One cycle of the communication loop, repeated by StartCommunicationLoop until
        /// coreLoopCts is canceled. The order is: read the frame, read variables, run initialize,
        /// autostart, automatic external, error and override, load and run orders, write the frame,
        /// publish the position, then handle the internal reset.
        /// </summary>
        private async Task CoreLoop()
        {
            try
            {
                // Check if we should still be running
                if (Driver.Robot.VariableDirectory.ContainsKey("Run") && !Driver.Robot.VariableDirectory["Run"].GetStateBool())
                {
                    coreLoopCts.Cancel();
                    dataCts.Cancel();
                }
                //read data from controller
                bool gotFrame = await ReadAxisGroup();

                //Check variables if required
                GetVariables();

                // Initialization runs every cycle. When it reports an error, the cycle ends here
                // without writing a frame or running orders, and the error state is published.
                mxAInit.AXISGROUPIDX = axisGroupIdx;
                mxAInit.OnCycle();
                if (mxAInit.ERROR)
                {
                    // Error 503 is reported with both interface versions. For example, the
                    // controller's 4.1 against the library's 5.0 gives "...interface 4.1, the
                    // library expects 5.0."
                    lastError = mxAInit.ERRORID == 503
                        ? "mxA version mismatch (503): controller reports interface " + mxAInit.KRC_MAJOR + "." + mxAInit.KRC_MINOR
                          + ", the library expects " + mxAInit.PLC_MAJOR + "." + mxAInit.PLC_MINOR + "."
                        : "KRC_INITIALIZE error " + mxAInit.ERRORID;
                    WriteMessage("Error KRC_INITIALIZE", lastError);
                    PublishErrorState();
                    return;
                }

                // From PLC major version 4, a cycle without a fresh frame stops here after 1 ms,
                // so output is written only in answer to input. Older versions run on and pause at
                // the end of the cycle instead.
                if (!gotFrame && GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].PLC_MAJOR >= 4)
                {
                    await Task.Delay(1);
                    return;
                }

                autoStart.AXISGROUPIDX = axisGroupIdx;
                // The same reset request drives the autostart block here and the error block
                // below.
                autoStart.EXECUTERESET = reset;
                autoStart.OnCycle();

                // DRIVES_OFF is asserted for PLC major versions above 3. DRIVES_ON, RESET and the
                // T1, T2 and AUT enables stay false; only the external enable is set.
                bool disableDrives = GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].PLC_MAJOR > 3;
                mxAKrcAutomaticExternal.AXISGROUPIDX = axisGroupIdx;
                mxAKrcAutomaticExternal.MOVE_ENABLE = MoveEnable;
                mxAKrcAutomaticExternal.DRIVES_ON = false;
                mxAKrcAutomaticExternal.DRIVES_OFF = disableDrives;
                mxAKrcAutomaticExternal.RESET = false;
                mxAKrcAutomaticExternal.ENABLE_T1 = false;
                mxAKrcAutomaticExternal.ENABLE_T2 = false;
                mxAKrcAutomaticExternal.ENABLE_AUT = false;
                mxAKrcAutomaticExternal.ENABLE_EXT = true;
                mxAKrcAutomaticExternal.OnCycle();

                ExtStatus = mxAKrcAutomaticExternal.IO_ACTCONF;
                IStatus = mxAKrcAutomaticExternal.RC_RDY1;
                RStatus = mxAKrcAutomaticExternal.PRO_ACT;
                SStatus = mxAKrcAutomaticExternal.VALID;

                mxAError.AXISGROUPIDX = axisGroupIdx;
                mxAError.MESSAGERESET = reset;
                mxAError.OnCycle();
                ConfigErrorID = mxAError.ERRORID;

                mxAKrcSetOverride.AXISGROUPIDX = axisGroupIdx;
                mxAKrcSetOverride.OVERRIDE = ConfigPOV;
                mxAKrcSetOverride.OnCycle();

                // No orders are loaded or run while a reset is pending or motion is disabled. The
                // pending reset clears once autostart reports DONE.
                if (reset || !MoveEnable)
                {
                    if (autoStart.DONE) reset = false;
                }
                else if (resetCount == 0)
                {
                    lock (CommandBufferLock)
                    {
                        // The servo session queues the orders that carry it to its goal.
                        FeedServo();

                        if (CommandSource != null && CommandSource.Count > 0)
                        {
                            // Loads until the buffer holds maxBuffer orders or the source is
                            // empty. For example, 18 buffered and 5 waiting moves 2, leaving 3
                            // waiting.
                            while (CommandBuffer.Count < maxBuffer && CommandSource.TryDequeue(out var dequeuedNewCommand))
                            {
                                CommandBuffer.Add(dequeuedNewCommand);
                            }
                        }

                        // "Streamed", set when a walk has ended, falls back to "Idle" once the
                        // last order is gone.
                        if (CommandBuffer.Count == 0 && MxAState == "Streamed") MxAState = "Idle";
                        // Runs under the same lock as the loading, so OrderFinished and
                        // ServoOrderLeft see consistent counters and sets.
                        RunCommands();
                    }
                }

                // Written on every cycle that reaches this point, including cycles without a fresh
                // frame on PLC versions up to 3.
                await WriteAxisGroup();
                // The position is published only from a fresh frame and only when more than
                // updateMS milliseconds have passed since the last publish.
                if (gotFrame && updateTimer.ElapsedMilliseconds > updateMS && mxAKrcReadactualaxisposition != null)
                {
                    JointTarget robJoints = new JointTarget();
                    robJoints.AxisValues = new float[]
                    {
                        mxAKrcReadactualaxisposition.A1,
                        mxAKrcReadactualaxisposition.A2,
                        mxAKrcReadactualaxisposition.A3,
                        mxAKrcReadactualaxisposition.A4,
                        mxAKrcReadactualaxisposition.A5,
                        mxAKrcReadactualaxisposition.A6,
                    };
                    robJoints.ExternalAxisValues = new float[]
                    {
                        mxAKrcReadactualaxisposition.E1,
                        mxAKrcReadactualaxisposition.E2,
                        mxAKrcReadactualaxisposition.E3,
                        mxAKrcReadactualaxisposition.E4,
                        mxAKrcReadactualaxisposition.E5,
                        mxAKrcReadactualaxisposition.E6,
                    };

                    // The tool the MotionGroup mounts is the tool the controller has confirmed.
                    if (PublishReportedPosition(Driver, robJoints, toolNr, Debug) == null) return;

                    updateTimer.Restart();

                    if (Driver.Feedback != null)
                    {
                        // The semaphore keeps feedback calls from overlapping with any other
                        // holder of RobotSemaphore.
                        await RobotSemaphore.WaitAsync();
                        try { await Driver.Feedback.ReturnRobotFeedback(Driver.Robot.State); }
                        finally { RobotSemaphore.Release(); }
                    }
                }

                // internal reset
                if (mxAKrcAutomaticExternal.RC_RDY1 && mxAKrcAutomaticExternal.PRO_ACT)
                {
                    reset = false;
                    resetCount = 0;
                }
                else
                {
                    resetCount += 1;
                    if (resetCount > 50)
                    {
                        resetCount = -50;
                        reset = false;
                    }

                    if (resetCount == -1)
                    {
                        resetCount = 1;
                        reset = true;
                    }
                }

                // Controllers up to PLC major 3 are paced by this 1 ms pause instead of by
                // incoming frames.
                if (GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].PLC_MAJOR <= 3)
                {
                    await Task.Delay(1);
                }
            }
            catch (Exception ex)
            {
                // An exception ends only this cycle. The loop calls CoreLoop again after the
                // pause.
                lastError = "CoreLoop: " + ex.Message;
                WriteMessage("Exception CoreLoop", "exception" + ex.Message);
                WriteMessage("Exception CoreLoop", ex.StackTrace ?? string.Empty);
                PublishErrorState();
                // The 10 ms pause keeps a repeating fault from spinning. If the loop is canceled
                // meanwhile, the cancellation is swallowed and the loop condition ends it.
                try { await Task.Delay(10, coreLoopCts.Token); } catch (OperationCanceledException) { }
            }
        }

        /// <summary>
        /// True only for exactly three characters, each '0' or '1'. For example, "010" passes,
        /// while "10", "012" and null fail.
        /// </summary>
        private static bool IsStatusString(string posture)
        {
            if (posture == null || posture.Length != 3) return false;
            foreach (char c in posture)
            {
                if (c != '0' && c != '1') return false;
            }
            return true;
        }

        /// <summary>
        /// The controller switches the tool variable by the number of the tool itself, while motions
        /// name the tool by its tool table key. Resolves a tool key to the tool's number.
        /// </summary>
        private short ResolveToolNumber(string toolKey)
        {
            // A key not found in the tool table, or a null table, is parsed as the number itself.
            // For example, key "Gripper" whose robot variable is "3" gives 3, and an unknown key
            // "5" gives 5.
            string toolNumber = toolKey;
            if (Driver?.Robot?.Properties?.ToolDictionary != null
                && Driver.Robot.Properties.ToolDictionary.TryGetValue(toolKey, out var tool)
                && tool != null)
            {
                toolNumber = tool.GetToolRobotVariable();
            }

            // Convert.ToInt16 throws on text that is not a number or is outside the short range.
            return Convert.ToInt16(toolNumber);
        }

        /// <summary>
        /// Assembles the status and turn bits of a PTP destination. The status comes from the target's
        /// posture, or from the posture the forward kinematics gives for the solved axis values; a turn
        /// bit is set for every negative axis value.
        /// </summary>
        /// <returns>The status and turn bits.</returns>
        public static (short Status, short Turn) PtpStatusTurn(KSS_MXA_Driver driver, PTP ptp, float[] axisValues, PTPMotionGroup motionGroup)
        {
            // A valid posture on the target takes precedence over the solved one.
            string posture = ptp.Target.Posture;
            if (!IsStatusString(posture))
            {
                // The target poses know no posture; the forward kinematics of the position the
                // inverse pass just returned carries the posture that was solved for it.
                posture = driver.Robot.Properties.KinematicsSolver.ForwardKinematics(
                    new JointTarget { AxisValues = axisValues, Speed = new float[] { 100 } },
                    driver.Robot, motionGroup, null, null)?.CartesianData?.Posture ?? "";
                if (!IsStatusString(posture)) posture = "010";
            }

            // The posture is read as a binary number. For example, "010" gives status 2 and "110"
            // gives 6.
            short status = Convert.ToInt16(posture, 2);
            short turn = 0;
            // Only the first six axis values set turn bits. For example, values of -10, 20, 30,
            // -5, 0 and 0 set bits 0 and 3, so the turn is 9; a zero counts as not negative.
            for (int i = 0; i < Math.Min(axisValues.Length, 6); i++)
            {
                if (axisValues[i] < 0) turn |= (short)(1 << i);
            }

            return (status, turn);
        }

        /// <summary>
        /// The approximation a rule keeps at a CP end. MxA drives CP motions through the APO union:
        /// a velocity approximation is C_VEL, any other blend is C_DIS, anything else is an exact stop.
        /// </summary>
        public static short CpApproximationMode(string interpolation)
        {
            // 0 means no approximation. Of the blends, C_VEL gives 3 and every other gives 1.
            if (!BlendRule.Blends(interpolation)) return 0;
            return BlendRule.IsToken(interpolation, "C_VEL") ? (short)3 : (short)1;
        }

        /// <summary>
        /// The approximation a rule keeps at a point to point end. A velocity target approximation
        /// is C_VEL, an entry zone is C_PTP.
        /// </summary>
        public static short PtpApproximationMode(string interpolation)
        {
            // 0 means no approximation. C_VEL gives 4 and any other blend gives 1.
            if (!BlendRule.Blends(interpolation)) return 0;
            return BlendRule.IsToken(interpolation, "C_VEL") ? (short)4 : (short)1;
        }

        /// <summary>
        /// Converts LIN
        /// </summary>
        public IMXACommand LINtoMXA(LIN LIN, CPMotionGroup motionGroup)
        {
            var lin = new ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA.Classes.LIN();
            lin.cmd.EXECUTECMD = false;
            lin.cmd.ACCELERATION = 0;
            lin.cmd.AXISGROUPIDX = axisGroupIdx;
            lin.cmd.BUFFERMODE = (short)MXA_BUFFERMODE.MXA_BUFFERED;

            var coordSys = new MxA.COORDSYS();
            // The tool table key is resolved to the tool number; the base id is parsed as a number
            // and throws if it is not one.
            coordSys.TOOL = ResolveToolNumber(motionGroup.ToolID);
            coordSys.BASE = Convert.ToInt16(motionGroup.Base.BaseId);
            lin.cmd.COORDINATESYSTEM = coordSys;

            var apo = new MxA.APO();
            apo.CP_MODE = CpApproximationMode(motionGroup.Interpolation);
            // Only the parameter of the chosen approximation is filled from the driver settings;
            // an exact stop fills neither.
            if (apo.CP_MODE == 1)
            {
                apo.CDIS = ((KSS_MXA_Settings)Driver.Settings).CDIS;
            }
            else if (apo.CP_MODE == 3)
            {
                apo.CVEL = Convert.ToInt16(((KSS_MXA_Settings)Driver.Settings).CVEL);
            }
            lin.cmd.APPROXIMATE = apo;

            // The first speed value is halved and scaled by 100, then rounded to a short. For
            // example, 1.0 gives 50 and 0.5 gives 25. Values past the short range throw an
            // OverflowException.
            lin.cmd.VELOCITY = Convert.ToInt16(((LIN.Target.Speed[0]) / 2d) * 100d);
            var position = new MxA.E6POS();
            // The Cartesian target is sent as X, Y, Z and A, B, C from the position's Euler form.
            var euler = LIN.Target.Position.GetEuler();
            position.X = euler.X;
            position.Y = euler.Y;
            position.Z = euler.Z;
            position.A = euler.A;
            position.B = euler.B;
            position.C = euler.C;

            // External values map in order onto E1 to E6. Values beyond six are ignored, and axes
            // without a value keep the E6POS default.
            for (int i = 0; i < LIN.Target.ExternalAxisValues.Length; i++)
            {
                switch (i)
                {
                    case 0:
                        position.E1 = LIN.Target.ExternalAxisValues[i];
                        break;
                    case 1:
                        position.E2 = LIN.Target.ExternalAxisValues[i];
                        break;
                    case 2:
                        position.E3 = LIN.Target.ExternalAxisValues[i];
                        break;
                    case 3:
                        position.E4 = LIN.Target.ExternalAxisValues[i];
                        break;
                    case 4:
                        position.E5 = LIN.Target.ExternalAxisValues[i];
                        break;
                    case 5:
                        position.E6 = LIN.Target.ExternalAxisValues[i];
                        break;
                }
            }

            lin.cmd.POSITION = position;

            return lin;
        }

        /// <summary>
        /// Sends to PTP to the appropriate command function in MxA wrapper
        /// </summary>
        public IMXACommand PTPtoMXA(PTP PTP, float[] axisValues, PTPMotionGroup motionGroup)
        {
            var ptp = new ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA.Classes.PTP();
            ptp.cmd.EXECUTECMD = false;
            ptp.cmd.ACCELERATION = 0;
            ptp.cmd.AXISGROUPIDX = axisGroupIdx;
            ptp.cmd.BUFFERMODE = (short)MXA_BUFFERMODE.MXA_BUFFERED;
            var coordSys = new MxA.COORDSYS();
            coordSys.TOOL = ResolveToolNumber(motionGroup.ToolID);
            coordSys.BASE = Convert.ToInt16(motionGroup.Base.BaseId);
            ptp.cmd.COORDINATESYSTEM = coordSys;
            var apo = new MxA.APO();
            apo.PTP_MODE = PtpApproximationMode(motionGroup.Interpolation);
            // CPTP is set for any PTP approximation, and CVEL is set as well for C_VEL.
            if (apo.PTP_MODE != 0) apo.CPTP = Convert.ToInt16(((KSS_MXA_Settings)Driver.Settings).CPTP);
            if (apo.PTP_MODE == 4) apo.CVEL = Convert.ToInt16(((KSS_MXA_Settings)Driver.Settings).CVEL);
            ptp.cmd.APPROXIMATE = apo;

            // The percentage is cast to short, which truncates any fraction.
            ptp.cmd.VELOCITY = (short)LANDALIA_6DOF.JointMoveSpeedPercent(PTP.Target.Speed[0]);
            var position = new MxA.E6POS();
            var euler = PTP.Target.Position.GetEuler();
            position.X = euler.X;
            position.Y = euler.Y;
            position.Z = euler.Z;
            position.A = euler.A;
            position.B = euler.B;
            position.C = euler.C;
            var (status, turn) = PtpStatusTurn(Driver, PTP, axisValues, motionGroup);
            position.STATUS = status;
            position.TURN = turn;

            for (int i = 0; i < PTP.Target.ExternalAxisValues.Length; i++)
            {
                switch (i)
                {
                    case 0:
                        position.E1 = PTP.Target.ExternalAxisValues[i];
                        break;
                    case 1:
                        position.E2 = PTP.Target.ExternalAxisValues[i];
                        break;
                    case 2:
                        position.E3 = PTP.Target.ExternalAxisValues[i];
                        break;
                    case 3:
                        position.E4 = PTP.Target.ExternalAxisValues[i];
                        break;
                    case 4:
                        position.E5 = PTP.Target.ExternalAxisValues[i];
                        break;
                    case 5:
                        position.E6 = PTP.Target.ExternalAxisValues[i];
                        break;
                }
            }

            ptp.cmd.POSITION = position;

            return ptp;
        }

        /// <summary>
        /// Converts Axis
        /// </summary>
        public IMXACommand AxistoMXA(ZENTANOR.Core.Commands.Motion.Axis Axis, PTPMotionGroup motionGroup)
        {
            var axis = new ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA.Classes.AXIS();
            axis.cmd.EXECUTECMD = false;
            axis.cmd.ACCELERATION = 0;
            axis.cmd.AXISGROUPIDX = axisGroupIdx;
            axis.cmd.BUFFERMODE = (short)MXA_BUFFERMODE.MXA_BUFFERED;
            var apo = new MxA.APO();
            // Approximation follows the same rules as PTPtoMXA.
            apo.PTP_MODE = PtpApproximationMode(motionGroup.Interpolation);
            if (apo.PTP_MODE != 0) apo.CPTP = Convert.ToInt16(((KSS_MXA_Settings)Driver.Settings).CPTP);
            if (apo.PTP_MODE == 4) apo.CVEL = Convert.ToInt16(((KSS_MXA_Settings)Driver.Settings).CVEL);
            axis.cmd.APPROXIMATE = apo;

            axis.cmd.VELOCITY = (short)LANDALIA_6DOF.JointMoveSpeedPercent(Axis.Target.Speed[0]);

            var position = new MxA.E6AXIS();
            position.A1 = Axis.Target.AxisValues[0];
            position.A2 = Axis.Target.AxisValues[1];
            position.A3 = Axis.Target.AxisValues[2];
            position.A4 = Axis.Target.AxisValues[3];
            position.A5 = Axis.Target.AxisValues[4];
            position.A6 = Axis.Target.AxisValues[5];

            for (int i = 0; i < Axis.Target.ExternalAxisValues.Length; i++)
            {
                switch (i)
                {
                    case 0:
                        position.E1 = Axis.Target.ExternalAxisValues[i];
                        break;
                    case 1:
                        position.E2 = Axis.Target.ExternalAxisValues[i];
                        break;
                    case 2:
                        position.E3 = Axis.Target.ExternalAxisValues[i];
                        break;
                    case 3:
                        position.E4 = Axis.Target.ExternalAxisValues[i];
                        break;
                    case 4:
                        position.E5 = Axis.Target.ExternalAxisValues[i];
                        break;
                    case 5:
                        position.E6 = Axis.Target.ExternalAxisValues[i];
                        break;
                }
            }

            axis.cmd.AXISPOSITION = position;

            return axis;
        }

        /// <summary>
        /// Converts a servo step to the axis command that carries it, approximated with C_PTP at the
        /// velocity the planner ramped to rather than the rule speed. Axes missing from the step are zero.
        /// </summary>
        public IMXACommand ServoStepToMXA(ServoStep step, bool aborting)
        {
            var axis = new ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA.Classes.AXIS();
            axis.cmd.EXECUTECMD = false;
            axis.cmd.ACCELERATION = 0;
            axis.cmd.AXISGROUPIDX = axisGroupIdx;
            axis.cmd.BUFFERMODE = aborting ? (short)MXA_BUFFERMODE.MXA_ABORTING : (short)MXA_BUFFERMODE.MXA_BUFFERED;

            var apo = new MxA.APO();
            // Every servo step is approximated with C_PTP, so consecutive steps blend instead of
            // stopping.
            apo.PTP_MODE = 1;
            apo.CPTP = Convert.ToInt16(((KSS_MXA_Settings)Driver.Settings).CPTP);
            axis.cmd.APPROXIMATE = apo;

            // The velocity is clamped into 1 to 100. For example, 0 becomes 1 and 140 becomes 100.
            axis.cmd.VELOCITY = (short)Math.Clamp(step.Velocity, 1, 100);

            float[] target = step.Target;
            // Indexes 0 to 5 are A1 to A6 and 6 to 11 are E1 to E6. A six-value target therefore
            // leaves all external axes at zero.
            float At(int index)
            {
                return index < target.Length ? target[index] : 0f;
            }

            var position = new MxA.E6AXIS();
            position.A1 = At(0);
            position.A2 = At(1);
            position.A3 = At(2);
            position.A4 = At(3);
            position.A5 = At(4);
            position.A6 = At(5);
            position.E1 = At(6);
            position.E2 = At(7);
            position.E3 = At(8);
            position.E4 = At(9);
            position.E5 = At(10);
            position.E6 = At(11);

            axis.cmd.AXISPOSITION = position;
            return axis;
        }

        /// <summary>
        /// Converts core "outputs" to MxA "outputs"
        /// </summary>
        public IMXACommand SetOutputtoMXA(ZENTANOR.Core.Commands.Action.SetVariable setVariable)
        {
            string number = "";
            if (setVariable.VariableToSet.Name.StartsWith("$OUT["))
            {
                // The number between the first '[' and the first ']' is taken. For example,
                // "$OUT[12]" gives "12", which Convert.ToInt16 then parses.
                number = setVariable.VariableToSet.Name.Substring(setVariable.VariableToSet.Name.IndexOf("[") + 1, setVariable.VariableToSet.Name.IndexOf("]") - setVariable.VariableToSet.Name.IndexOf("[") - 1);
                var setOut = new ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA.Classes.SetDigitalOut();
                setOut.cmd.EXECUTECMD = false;
                setOut.cmd.AXISGROUPIDX = axisGroupIdx;
                setOut.cmd.BUFFERMODE = (short)MXA_BUFFERMODE.MXA_BUFFERED;
                setOut.cmd.NUMBER = Convert.ToInt16(number);
                // The digital value comes from Convert.ToBoolean of the variable's state.
                setOut.cmd.VALUE = Convert.ToBoolean(setVariable.VariableToSet.State);
                setOut.cmd.BCONTINUE = false;

                return setOut;
            }
            else if (setVariable.VariableToSet.Name.StartsWith("$ANOUT["))
            {
                number = setVariable.VariableToSet.Name.Substring(setVariable.VariableToSet.Name.IndexOf("[") + 1, setVariable.VariableToSet.Name.IndexOf("]") - setVariable.VariableToSet.Name.IndexOf("[") - 1);
                var setOut = new ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA.Classes.SetAnalogOut();
                setOut.cmd.EXECUTECMD = false;
                setOut.cmd.AXISGROUPIDX = axisGroupIdx;
                setOut.cmd.BUFFERMODE = (short)MXA_BUFFERMODE.MXA_BUFFERED;
                setOut.cmd.NUMBER = Convert.ToInt16(number);
                // The analog value comes from the variable's state read as a float.
                setOut.cmd.VALUE = setVariable.VariableToSet.GetStateFloat();
                setOut.cmd.BCONTINUE = false;

                return setOut;
            }

            return null;
        }

        /// <summary>
        /// Helper function to pass motions
        /// </summary>
        async Task DataStream(ZENTANOR.Core.Commands.Task task)
        {
            firstCommandOfTask = true;
            walkCts = dataCts;
            await ProcessCommand(task);
        }

        /// <summary>
        /// Feeds one command into the order buffer. The first command of a task is fed in the
        /// aborting mode, so an order left behind by a stopped walk cannot run ahead of the new task.
        /// The following orders are sent buffered.
        /// </summary>
        private void EnqueueCommand(IMXACommand command)
        {
            // The lock makes the drop check, the counting and the enqueue atomic with respect to
            // ClearQueue, the failure paths and OrderFinished.
            lock (CommandBufferLock)
            {
                QueuedTask task = walkingTask;
                // Orders of a canceled walk or a cleared task are dropped without being counted,
                // so they never hold a task unfinished.
                if (walkCts.IsCancellationRequested || (task != null && task.Cleared)) return;

                if (firstCommandOfTask)
                {
                    command.BUFFERMODE = (short)MXA_BUFFERMODE.MXA_ABORTING;
                    firstCommandOfTask = false;
                }

                // Outside the queue mode no task is walking, and the order is counted to none.
                if (task != null)
                {
                    command.TaskSequence = task.Sequence;
                    task.OrdersEnqueued += 1;
                }

                CommandSource.Enqueue(command);
            }
        }

        /// <summary>
        /// Dispatches by category; commands of any other category are skipped. A canceled walk
        /// stops descending here.
        /// </summary>
        private async Task ProcessCommand(ICommand cmd)
        {
            if (walkCts.IsCancellationRequested) return;

            switch (cmd.Category)
            {
                case (CommandCategory.Action):
                    await ProcessAction(cmd);
                    break;
                case (CommandCategory.Motion):
                    await ProcessMotion(cmd);
                    break;
                case (CommandCategory.Task):
                    await ProcessTask((ZENTANOR.Core.Commands.Task)cmd);
                    break;
                case (CommandCategory.Flow):
                    await ProcessFlow(cmd);
                    break;
            }
        }

        /// <summary>
        /// Nested tasks are walked depth first, so their orders keep program order in the single
        /// CommandSource.
        /// </summary>
        private async Task ProcessTask(ZENTANOR.Core.Commands.Task task)
        {
            if (walkCts.IsCancellationRequested) return;
            foreach (ICommand command in task.Commands)
            {
                await ProcessCommand(command);
            }
        }

        /// <summary>
        /// Conditions are read from the robot's variable directory, with state compared by ==. A
        /// variable that is missing counts as not matching.
        /// </summary>
        private async Task ProcessFlow(ICommand cmd)
        {
            switch (cmd.Type)
            {
                case (CommandType.IfElse):
                    IfElse ifElse = (IfElse)cmd;
                    // Waiting until every earlier order has ended means the condition is read
                    // after the preceding motions, not when they were only queued.
                    await WaitForAvailable();
                    Driver.Robot.VariableDirectory.TryGetValue(ifElse.Condition.Name, out var ifVar);
                    if (ifVar == null)
                    {
                        await ProcessCommand(ifElse.IfFalse);
                    }
                    else if (ifVar.State == ifElse.Condition.State)
                    {
                        await ProcessCommand(ifElse.IfTrue);
                    }
                    else
                    {
                        await ProcessCommand(ifElse.IfFalse);
                    }
                    break;
                case (CommandType.While):
                    While whileCommand = (While)cmd;
                    while (true)
                    {
                        await WaitForAvailable();
                        if (walkCts.IsCancellationRequested) break;
                        Driver.Robot.VariableDirectory.TryGetValue(whileCommand.Condition.Name, out var whileVar);
                        // The loop ends when the condition fails or the variable is missing, and
                        // the condition is re-read after the body's orders have drained.
                        if (whileVar == null || whileVar.State != whileCommand.Condition.State) break;
                        await ProcessCommand(whileCommand.Body);
                    }
                    break;
                case (CommandType.End):
                    // End cancels the walk's source. In the aborting stream this is dataCts, so
                    // the whole stream stops; in the queue, only the current task's linked source
                    // is canceled.
                    walkCts.Cancel();
                    break;
            }
        }

        private async Task ProcessAction(ICommand cmd)
        {
            switch (cmd.Type)
            {
                case (CommandType.Hold):
                    ZENTANOR.Core.Commands.Action.Hold hold = (ZENTANOR.Core.Commands.Action.Hold)cmd;
                    await WaitForAvailable();
                    // The hold starts only after earlier orders have ended. Time is in seconds:
                    // 1.5 waits 1500 ms, and a negative time waits 0. Canceling throws
                    // OperationCanceledException to the walk's caller.
                    await Task.Delay(Math.Max(0, (int)MathF.Round(hold.Time * 1000)), walkCts.Token);
                    break;
                case (CommandType.SetVariable):
                    var setVariable = (ZENTANOR.Core.Commands.Action.SetVariable)cmd;
                    var mxaSetVariable = SetOutputtoMXA(setVariable);
                    if (mxaSetVariable != null) EnqueueCommand(mxaSetVariable);
                    break;
                case (CommandType.WaitForVariable):
                    var waitForVariable = (ZENTANOR.Core.Commands.Action.WaitForVariable)cmd;
                    // Polls every 10 ms after the earlier orders have drained. A missing variable
                    // ends the wait at once, and a canceled walk returns.
                    await WaitForAvailable();
                    while (true)
                    {
                        if (walkCts.IsCancellationRequested) return;
                        Driver.Robot.VariableDirectory.TryGetValue(waitForVariable.WaitVariable.Name, out var waitVar);
                        if (waitVar == null || waitVar.State == waitForVariable.WaitVariable.State) break;
                        await Task.Delay(10, walkCts.Token);
                    }
                    break;
            }
        }

        /// <summary>
        /// Converts a whole motion group at once without waiting for execution; the core loop then
        /// paces the orders.
        /// </summary>
        private Task ProcessMotion(ICommand cmd)
        {
            if (walkCts.IsCancellationRequested) return Task.CompletedTask;

            switch (cmd.Type)
            {
                case (CommandType.CPGroup):
                    var commandGroup = (CPMotionGroup)cmd;
                    foreach (var LIN in commandGroup.CPMotions)
                    {
                        if (walkCts.IsCancellationRequested) break;
                        // Every motion of a CP group is treated as a LIN.
                        var linCommand = LINtoMXA((LIN)LIN, commandGroup);
                        EnqueueCommand(linCommand);
                    }
                    break;
                case (CommandType.PTPGroup):
                    var ptpGroup = (PTPMotionGroup)cmd;
                    for (int i = 0; i < ptpGroup.PTPMotions.Length; i++)
                    {
                        if (walkCts.IsCancellationRequested) break;
                        var metadata = ptpGroup.PTPMotions[i];
                        // Motion i pairs with SimulationData[i], whose joint values give the PTP
                        // status and turn. Motions of any other type are skipped.
                        if (metadata.Type == CommandType.PTP)
                        {
                            var axisValues = ptpGroup.SimulationData[i].JointData.AxisValues;
                            var PTP = PTPtoMXA((PTP)metadata, axisValues, ptpGroup);

                            EnqueueCommand(PTP);
                        }
                        else if (metadata.Type == CommandType.Axis)
                        {
                            var AXIS = AxistoMXA((ZENTANOR.Core.Commands.Motion.Axis)metadata, ptpGroup);
                            EnqueueCommand(AXIS);
                        }
                    }
                    break;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns once no reset is in progress and no order is waiting or loaded, or when the walk
        /// is canceled; a cancel during the 10 ms delay throws instead.
        /// </summary>
        private async Task WaitForAvailable()
        {
            // Resets are executed between commands.
            while (resetCount != 0 | CommandBuffer.Count != 0 | CommandSource.Count != 0)
            {
                if (walkCts.IsCancellationRequested) break;
                await Task.Delay(10, walkCts.Token);
            }
        }

        /// <summary>
        /// Connects the send socket to the configured controller address.
        /// </summary>
        public void Start()
        {
            myCycle = 0;
            // The first cycles run with a reset requested.
            reset = true;

            try
            {
                if (IPAddress.TryParse(ConfigIP, out var localIpAddress))
                {
                    var endpoint = new IPEndPoint(localIpAddress, 1336);
                    sendSocket.Connect(endpoint);
                    controllerAddress = localIpAddress;
                    IsConnected = true;
                }
                else
                {
                    lastError = $"IP {ConfigIP} not valid";
                    WriteMessage("Error IP", $"IP {ConfigIP} not valid" + Environment.NewLine);
                    Logging.WriteLine("mxA: " + lastError, Driver.Robot?.ID ?? "");
                    IsConnected = false;
                }
            }
            catch (Exception e)
            {
                // A failed connect replaces the socket so a later Start begins with a fresh one.
                WriteMessage("Exception Start Loop", e.Message + Environment.NewLine);
                sendSocket.Close();
                sendSocket = new UdpClient();
                IsConnected = false;
            }
        }

        /// <summary>
        /// Stop the robot object and sockets
        /// </summary>
        public void Stop()
        {
            IsConnected = false;
            dataCts.Cancel();
            coreLoopCts.Cancel();
            sendSocket.Close();
            receiveSocket.Close();
        }

        /// <summary>
        /// Reads whatever has arrived, runs the read blocks on the last complete frame, and
        /// publishes variables and debug values. It returns true when any datagram from the
        /// controller arrived this cycle, including a short one.
        /// </summary>
        private async Task<bool> ReadAxisGroup()
        {
            //read pending data from the controller
            byte[] mxAPackage = null;
            Debug = new Dictionary<string, string>();

            try
            {
                // Drains every pending datagram and keeps only the last accepted one, so a backlog
                // is skipped instead of processed frame by frame.
                while (receiveSocket.Available > 0)
                {
                    var res = await receiveSocket.ReceiveAsync();
                    var sender = res.RemoteEndPoint.Address;
                    // An IPv4-mapped IPv6 sender is mapped back before the comparison. Until Start
                    // has set the address, datagrams from any sender are accepted.
                    if (controllerAddress != null && !(sender.IsIPv4MappedToIPv6 ? sender.MapToIPv4() : sender).Equals(controllerAddress)) continue;
                    mxAPackage = res.Buffer;
                    receiveEndPoint = res.RemoteEndPoint;
                }

                if (mxAPackage != null)
                {
                    recvTimeout = 0;
                }
                else
                {
                    recvTimeout += 1;
                    // After 51 empty reads in a row, the error is reported, the counter restarts
                    // and the life counter is reset.
                    if (recvTimeout > 50)
                    {
                        lastError = "Did not receive data from robot.";
                        WriteMessage("Error ReadAxisGroup", lastError);
                        recvTimeout = 0;
                        myCycle = 0;
                    }
                }
            }
            catch (SocketException e)
            {
                lastError = "Socket: " + e.Message;
                WriteMessage("Exception Socket", "Socket exception in readAxisGroup with the message: " + e.Message);
            }

            if (mxAPackage != null && mxAPackage.Length >= 246)
            {
                // A controller acknowledgment (version handshake) carries less than the full frame
                // and must not overwrite the last complete input frame.
                krc4Input = mxAPackage;
            }

            // The read blocks run even without a new frame, on the last complete frame kept in
            // krc4Input.
            mxARag.KRC4_INPUT = krc4Input;
            mxARag.AXISGROUPIDX = axisGroupIdx;
            mxARag.OnCycle();

            mxAKrcReadactualaxisposition.AXISGROUPIDX = axisGroupIdx;
            mxAKrcReadactualaxisposition.OnCycle();

            mxAKrcReadactualposition.AXISGROUPIDX = axisGroupIdx;
            mxAKrcReadactualposition.OnCycle();

            // The reported tool is taken before the error check, so it updates even in a cycle
            // that returns false.
            toolNr = mxAKrcReadactualposition.TOOL;

            mxAKrcReadDigitalInput1To8.AXISGROUPIDX = axisGroupIdx;
            mxAKrcReadDigitalInput1To8.OnCycle();

            if (mxARag.ERROR)
            {
                lastError = "KRC_READAXISGROUP error " + mxARag.ERRORID;
                WriteMessage("Error ReadAxisGroup", "Error by readAxisGroup function blocks: " + mxARag.ERRORID);
                // A read error returns false, even if a frame arrived, which makes CoreLoop treat
                // the cycle as frameless. The variables and debug values below are then not
                // refreshed.
                return false;
            }

            mxAKrcDiag.AXISGROUPIDX = axisGroupIdx;
            mxAKrcDiag.SHOWTRACE = false;
            mxAKrcDiag.OnCycle();

            bool errorBit = mxAKrcDiag.ERROR;
            int errorId = mxAKrcDiag.ERRORID;
            int errorIdPcos = mxAKrcDiag.ERRORID_PCOS;
            int errorIdPlc = mxAKrcDiag.ERRORID_PLC;
            int errorIdRi = mxAKrcDiag.ERRORID_RI;
            int errorIdSi = mxAKrcDiag.ERRORID_SI;

            var robot = Driver.Robot;
            robot.VariableDirectory["mxA Initialized"] = new Variable("mxA Initialized", GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].INITIALIZED);
            robot.VariableDirectory["mxA Online"] = new Variable("mxA Online", GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].ONLINE);
            robot.VariableDirectory["mxA Error ID"] = new Variable("mxA Error ID", errorId);
            robot.VariableDirectory["mxA FB Error ID"] = new Variable("mxA FB Error ID", errorIdPlc);
            robot.VariableDirectory["mxA PLC Error ID"] = new Variable("mxA PLC Error ID", errorIdPcos);
            robot.VariableDirectory["mxA ROB Error ID"] = new Variable("mxA ROB Error ID", errorIdRi);
            robot.VariableDirectory["mxA SUB Error ID"] = new Variable("mxA SUB Error ID", errorIdSi);
            robot.VariableDirectory["mxA PLC Version"] = new Variable("mxA PLC Version",
                GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].PLC_MAJOR + "." + GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].PLC_MINOR);
            robot.VariableDirectory["mxA Axis Position A1"] = new Variable("mxA Axis Position A1", mxAKrcReadactualaxisposition.A1);
            robot.VariableDirectory["mxA Axis Position A2"] = new Variable("mxA Axis Position A2", mxAKrcReadactualaxisposition.A2);
            robot.VariableDirectory["mxA Axis Position A3"] = new Variable("mxA Axis Position A3", mxAKrcReadactualaxisposition.A3);
            robot.VariableDirectory["mxA Axis Position A4"] = new Variable("mxA Axis Position A4", mxAKrcReadactualaxisposition.A4);
            robot.VariableDirectory["mxA Axis Position A5"] = new Variable("mxA Axis Position A5", mxAKrcReadactualaxisposition.A5);
            robot.VariableDirectory["mxA Axis Position A6"] = new Variable("mxA Axis Position A6", mxAKrcReadactualaxisposition.A6);
            robot.VariableDirectory["mxA Recv.Timeout[ms]"] = new Variable("mxA Recv.Timeout[ms]", GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].HEARTBEATTO);
            robot.VariableDirectory["mxA Active"] = new Variable("mxA Commands Active", CommandBuffer.Count);
            robot.VariableDirectory["mxA Maximum Buffersize"] = new Variable("mxA Maximum Buffersize", maxBuffer);
            robot.VariableDirectory["mxA State"] = new Variable("mxA State", MxAState);
            robot.VariableDirectory["mxA Last Error"] = new Variable("mxA Last Error", lastError);
            int queueDepth;
            int queuedOrders;
            // The counts are taken under the lock so the queue depth and order count come from the
            // same moment.
            lock (CommandBufferLock)
            {
                queueDepth = queuedTasks.Count;
                queuedOrders = CommandSource.Count + CommandBuffer.Count;
            }
            // Servo is read once, so the values below come from a single session even if it is
            // replaced meanwhile.
            ServoSession servo = Servo;
            float servoRemaining = servo?.Remaining ?? 0f;
            int servoSpeed = servo?.LastVelocity ?? 0;
            robot.VariableDirectory["mxA Queue Depth"] = new Variable("mxA Queue Depth", queueDepth);
            robot.VariableDirectory["mxA Queued Orders"] = new Variable("mxA Queued Orders", queuedOrders);
            robot.VariableDirectory["mxA Servo Remaining"] = new Variable("mxA Servo Remaining", servoRemaining);
            robot.VariableDirectory["mxA Servo Speed"] = new Variable("mxA Servo Speed", servoSpeed);

            // Set debug info
            bool online = GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].ONLINE;
            if (online) wasOnline = true;
            // Offline is shown only after the group was online at least once; before that,
            // Connecting.
            Debug["State"] = online ? MxAState : (wasOnline ? "Offline" : "Connecting");

            bool moving = false;
            lock (CommandBufferLock)
            {
                foreach (var cmd in CommandBuffer)
                {
                    if (cmd.BUSY) { moving = true; break; }
                }
            }
            Debug["Moving"] = moving ? "True" : "False";
            Debug["Error"] = lastError;
            Debug["Initialized"] = GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].INITIALIZED.ToString(CultureInfo.InvariantCulture);
            Debug["Online"] = GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].ONLINE.ToString(CultureInfo.InvariantCulture);
            Debug["Last orderID"] = GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].LASTORDERID.ToString(CultureInfo.InvariantCulture);
            Debug["Read axisGroupInit"] = GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].READAXISGROUPINIT.ToString(CultureInfo.InvariantCulture);
            Debug["Read done"] = GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].READDONE.ToString(CultureInfo.InvariantCulture);
            Debug["Error"] = errorBit.ToString(CultureInfo.InvariantCulture);
            Debug["int_error ID"] = errorId.ToString(CultureInfo.InvariantCulture);
            Debug["int_FBerror"] = errorIdPlc.ToString(CultureInfo.InvariantCulture);
            Debug["KRC_PLC error ID"] = errorIdPcos.ToString(CultureInfo.InvariantCulture);
            Debug["KRC_ROB error ID"] = errorIdRi.ToString(CultureInfo.InvariantCulture);
            Debug["KRC_SUB error ID"] = errorIdSi.ToString(CultureInfo.InvariantCulture);
            Debug["Recv. Timeout[ms]"] = GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].HEARTBEATTO.ToString(CultureInfo.InvariantCulture);
            Debug["PLC Version"] = GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].PLC_MAJOR.ToString(CultureInfo.InvariantCulture) + "." + GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].PLC_MINOR.ToString(CultureInfo.InvariantCulture);
            Debug["DEF VEL CP"] = GLOBAL.KRC_AXISGROUPREFARR[axisGroupIdx].DEF_VEL_CP.ToString(CultureInfo.InvariantCulture);
            Debug["Axis Position A1"] = mxAKrcReadactualaxisposition.A1.ToString("0.00",CultureInfo.InvariantCulture);
            Debug["Axis Position A2"] = mxAKrcReadactualaxisposition.A2.ToString("0.00",CultureInfo.InvariantCulture);
            Debug["Axis Position A3"] = mxAKrcReadactualaxisposition.A3.ToString("0.00",CultureInfo.InvariantCulture);
            Debug["Axis Position A4"] = mxAKrcReadactualaxisposition.A4.ToString("0.00",CultureInfo.InvariantCulture);
            Debug["Axis Position A5"] = mxAKrcReadactualaxisposition.A5.ToString("0.00",CultureInfo.InvariantCulture);
            Debug["Axis Position A6"] = mxAKrcReadactualaxisposition.A6.ToString("0.00",CultureInfo.InvariantCulture);
            Debug["Cartesian position X"] = mxAKrcReadactualposition.X.ToString("0.00", CultureInfo.InvariantCulture);
            Debug["Cartesian position Y"] = mxAKrcReadactualposition.Y.ToString("0.00", CultureInfo.InvariantCulture);
            Debug["Cartesian position Z"] = mxAKrcReadactualposition.Z.ToString("0.00", CultureInfo.InvariantCulture);
            Debug["Cartesian position A"] = mxAKrcReadactualposition.A.ToString("0.00", CultureInfo.InvariantCulture);
            Debug["Cartesian position B"] = mxAKrcReadactualposition.B.ToString("0.00", CultureInfo.InvariantCulture);
            Debug["Cartesian position C"] = mxAKrcReadactualposition.C.ToString("0.00", CultureInfo.InvariantCulture);
            Debug["Position E1"] = mxAKrcReadactualaxisposition.E1.ToString("0.00", CultureInfo.InvariantCulture);
            Debug["Position E2"] = mxAKrcReadactualaxisposition.E2.ToString("0.00", CultureInfo.InvariantCulture);
            Debug["Position E3"] = mxAKrcReadactualaxisposition.E3.ToString("0.00", CultureInfo.InvariantCulture);
            Debug["Position E4"] = mxAKrcReadactualaxisposition.E4.ToString("0.00", CultureInfo.InvariantCulture);
            Debug["Position E5"] = mxAKrcReadactualaxisposition.E5.ToString("0.00", CultureInfo.InvariantCulture);
            Debug["Position E6"] = mxAKrcReadactualaxisposition.E6.ToString("0.00", CultureInfo.InvariantCulture);
            Debug["Status"] = mxAKrcReadactualposition.STATUS.ToString("0.00", CultureInfo.InvariantCulture);
            Debug["Turn"] = mxAKrcReadactualposition.TURN.ToString("0.0",CultureInfo.InvariantCulture);
            Debug["Current Tool"] = mxAKrcReadactualposition.TOOL.ToString("0.0",CultureInfo.InvariantCulture);
            Debug["Current Base"] = mxAKrcReadactualposition.BASE.ToString("0.0",CultureInfo.InvariantCulture);
            Debug["IPO Mode"] = mxAKrcReadactualposition.IPOMODE.ToString("0.0",CultureInfo.InvariantCulture);
            // The life counter advances once per call to this method.
            Debug["Lifecounter"] = (myCycle++).ToString();
            Debug["Commands Active"] = CommandBuffer.Count.ToString();
            Debug["Commands Queued"] = CommandSource.Count.ToString();
            Debug["Streaming Mode"] = Mode.ToString();
            Debug["Queue Depth"] = queueDepth.ToString(CultureInfo.InvariantCulture);
            Debug["Servo Remaining"] = servoRemaining.ToString("0.00", CultureInfo.InvariantCulture);
            Debug["Servo Speed"] = servoSpeed.ToString(CultureInfo.InvariantCulture);
            Debug["Servo Starved"] = (servo?.Starvations ?? 0).ToString(CultureInfo.InvariantCulture);
            return mxAPackage != null;
        }

        /// <summary>
        /// The write block fills krc4Output for the group, and the whole buffer is sent to the
        /// address Start connected.
        /// </summary>
        private async Task WriteAxisGroup()
        {
            mxAWag.AXISGROUPIDX = axisGroupIdx;
            mxAWag.KRC4_OUTPUT = krc4Output;
            mxAWag.OnCycle();

            await sendSocket.SendAsync(krc4Output, krc4Output.Length);
        }

        /// <summary>
        /// Only the latest message per category is kept, and Debug is replaced at the next read.
        /// </summary>
        private void WriteMessage(string category, string text)
        {
            Debug[category] = text;
        }

        /// <summary>
        /// Throttled by the same timer as position publishing, so error states and positions
        /// together come at most once per period.
        /// </summary>
        private void PublishErrorState()
        {
            if (updateTimer.ElapsedMilliseconds <= updateMS) return;
            updateTimer.Restart();

            // Without a position update the debug variables of a faulted driver still reach the
            // robot through this state post.
            lock (Driver.robotLock)
            {
                // The current state is kept and only its Data replaced; with no state, nothing is
                // published.
                var state = Driver.Robot?.State;
                if (state != null) state.Data = Debug;
            }
        }

        /// <summary>
        /// Called by the core loop while it holds CommandBufferLock. Ended orders are removed
        /// first, then reported, and the rest are started and stepped in order.
        /// </summary>
        private void RunCommands()
        {
            int numberOfCommands = CommandBuffer.Count;
            List<IMXACommand> commandsToRemove = null;

            //Remove all completed/aborted commands from buffer
            for (int i = 0; i < numberOfCommands; i++)
            {
                // Stepping back the index after RemoveAt keeps the next order from being skipped.
                if (CommandBuffer[i].ABORTED | CommandBuffer[i].DONE | CommandBuffer[i].ERROR)
                {
                    (commandsToRemove ??= new List<IMXACommand>()).Add(CommandBuffer[i]);
                    CommandBuffer.RemoveAt(i);
                    numberOfCommands--;
                    i--;
                }
            }

            // Report the removed orders.
            if (commandsToRemove != null)
            {
                // Each removed order is reported to the task queue and to the servo session; each
                // report ignores orders that are not its own.
                foreach (IMXACommand removedCommand in commandsToRemove)
                {
                    OrderFinished(removedCommand);
                    ServoOrderLeft(removedCommand);
                }
            }

            // The head is started when it has not been and is stepped once at once; the block
            // below steps it again in the same cycle.
            if (CommandBuffer.Count > 0 && !CommandBuffer[0].EXECUTECMD)
            {
                CommandBuffer[0].EXECUTECMD = true;
                CommandBuffer[0].OnCycle();
            }

            if (CommandBuffer.Count > 0)
            {
                CommandBuffer[0].OnCycle();

                for (int i = 1; i < CommandBuffer.Count; i++)
                {
                    // An order is started once its predecessor reports BUSY, and stays started
                    // after that. For example, with A busy, B is started; C follows once B reports
                    // BUSY.
                    if (CommandBuffer[i - 1].BUSY)
                    {
                        CommandBuffer[i].EXECUTECMD = true;
                    }

                    if (CommandBuffer[i].EXECUTECMD)
                    {
                        CommandBuffer[i].OnCycle();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the OV, Reset and MoveEnable variables each cycle; any that are missing leave
        /// their fields unchanged.
        /// </summary>
        private void GetVariables()
        {
            // Pose override
            if (Driver.Robot.VariableDirectory.ContainsKey("OV"))
            {
                ConfigPOV = (short)Driver.Robot.VariableDirectory["OV"].GetStateInteger();
            }

            // Reset
            if (Driver.Robot.VariableDirectory.ContainsKey("Reset"))
            {
                bool reset = Driver.Robot.VariableDirectory["Reset"].GetStateBool();

                // The variable can only raise the reset request; clearing is left to autostart
                // DONE and the internal reset.
                if (reset)
                {
                    this.reset = reset;
                }

                // A rising reset empties the task queue.
                if (reset && !resetVariableLatched && Mode == MxaStreamingMode.Queue)
                {
                    ClearQueue("Reset");
                }
                resetVariableLatched = reset;
            }

            // Move enable
            if (Driver.Robot.VariableDirectory.ContainsKey("MoveEnable"))
            {
                MoveEnable = Driver.Robot.VariableDirectory["MoveEnable"].GetStateBool();
            }
        }

        /// <summary>
        /// Streams a task in the aborting mode, replacing whatever was streamed before.
        /// </summary>
        /// <param name="task">The task to execute</param>
        /// <param name="simulationData">The simulated states of the task</param>
        /// <param name="settings">The MxA driver settings</param>
        public async Task AddData(ZENTANOR.Core.Commands.Task task, List<SimulationDataContainer> simulationData, KSS_MXA_Settings settings)
        {
            StartCommunicationLoop();

            await SwitchMode(MxaStreamingMode.Aborting);
            await StreamTask(task);
        }

        /// <summary>
        /// Hands one task to the task queue. The queue loop walks the queued tasks one after the other
        /// and starts when the first task arrives at an idle queue.
        /// </summary>
        public async Task QueueTask(ZENTANOR.Core.Commands.Task task, float[] endJoints, KSS_MXA_Settings settings)
        {
            StartCommunicationLoop();
            await SwitchMode(MxaStreamingMode.Queue);
            if (!IsConnected) return;

            // The sequence is taken before the lock, then the task joins both lists under it, so
            // QueueDepth counts it at once.
            var queued = new QueuedTask(task, ++taskSequence);
            lock (CommandBufferLock)
            {
                queuedTasks.Add(queued);
                pendingTasks.Enqueue(queued);
                // The tail is replaced only when end joints come with the task, and is copied so
                // the caller's array can change.
                if (endJoints != null) queueTail = (float[])endJoints.Clone();
            }

            MxAState = "Streaming " + queued.Name + QueueSuffix();
            // A running QueueLoop picks up the new task itself; a loop is started only when none
            // runs.
            if (DataTask == null || DataTask.IsCompleted)
            {
                // The first order of a queue started idle goes in aborting.
                lock (CommandBufferLock)
                {
                    firstCommandOfTask = true;
                }
                // Unwrap makes DataTask complete with the loop itself, not with the start of its
                // first await.
                DataTask = Task.Factory.StartNew(() => QueueLoop(), dataCts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
                ReportStreamFaults(DataTask);
            }
        }

        /// <summary>
        /// Feeds a servoed continuous move through the servo session. The first goal starts the session,
        /// later goals replace its rest.
        /// </summary>
        public async Task ServoTask(float[] goal, int percent, float[] seed, string taskName, KSS_MXA_Settings settings)
        {
            StartCommunicationLoop();
            await SwitchMode(MxaStreamingMode.Servoing);
            if (!IsConnected) return;

            lock (CommandBufferLock)
            {
                ServoSession servo = Servo;
                // The first goal builds a planner from the robot's axis speed limits and the
                // settings, with ServoStepTime divided by 1000, and seeds it from seed. Later
                // goals only reconfigure the running session.
                if (servo == null)
                {
                    var planner = new ServoPlanner(ServoAxisLimits.FromProperties(Driver.Robot?.Properties).Speed,
                        settings.ServoRampTime, settings.ServoStepTime / 1000f, settings.ServoTolerance);
                    planner.Seed(seed);
                    servo = new ServoSession(planner, (int)MathF.Round(settings.ServoLookahead));
                    servoOrders.Clear();
                    Servo = servo;
                }
                else
                {
                    servo.Configure(settings.ServoRampTime, settings.ServoStepTime / 1000f, settings.ServoTolerance, (int)MathF.Round(settings.ServoLookahead));
                }
                // The goal is set under the lock that FeedServo runs under, so the core loop never
                // feeds a half-updated session.
                servo.SetGoal(goal, percent, taskName);
            }
            MxAState = "Servoing " + taskName;
        }

        /// <summary>
        /// Number of queued unfinished tasks.
        /// </summary>
        public int QueueDepth
        {
            // Counts pending and walked tasks whose orders have not all ended.
            get { lock (CommandBufferLock) return queuedTasks.Count; }
        }

        /// <summary>
        /// True while no task waits in the task queue and none is left unfinished.
        /// </summary>
        public bool QueueIdle { get { return QueueDepth == 0 && pendingTasks.IsEmpty; } }

        /// <summary>
        /// Joint end of the queue, the base a servoed motion takes off from.
        /// </summary>
        public float[] QueueTail { get { lock (CommandBufferLock) return queuedTasks.Count == 0 ? null : (float[])queueTail?.Clone(); } }

        /// <summary>
        /// Orders the driver holds, queued or already loaded into the command buffer.
        /// </summary>
        public int OrdersInFlight { get { lock (CommandBufferLock) return CommandSource.Count + CommandBuffer.Count; } }

        /// <summary>
        /// Watches a streaming task for failure. Faults surface on the driver log and the error state instead of going
        /// unobserved, without any further handling.
        /// </summary>
        private void ReportStreamFaults(Task stream)
        {
            // Runs only when the stream faults. The inner exception's message is preferred over
            // the aggregate's.
            _ = stream.ContinueWith(t =>
            {
                string message = t.Exception?.InnerException?.Message ?? t.Exception?.Message ?? "unknown error";
                lastError = "Streaming failed: " + message;
                MxAState = "Error: " + message;
                Logging.WriteLine("mxA streaming failed: " + message, Driver.Robot?.ID ?? "");
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// The walk of a queued task failed. The tasks behind it are dropped and the failure is reported.
        /// </summary>
        private void QueuedTaskFailed(QueuedTask failed, Exception failure)
        {
            int dropped = 0;
            string message;
            lock (CommandBufferLock)
            {
                // Unprocessed queue tasks
                foreach (QueuedTask queued in pendingTasks) { queued.Cleared = true; dropped++; }
                // Walked tasks whose orders may still wait in the command buffer or in the controller
                foreach (QueuedTask queued in queuedTasks) queued.Cleared = true;
                // Once removed from queuedTasks, the cleared tasks are no longer found by
                // OrderFinished, so their late orders are ignored there.
                pendingTasks.Clear();
                queuedTasks.Clear();
                queueTail = null;
                // The next task then starts aborting, from where the robot stands.
                firstCommandOfTask = true;
            }

            message = failure.Message;
            lastError = "Streaming failed in task " + failed.Name + ": " + message
                + (dropped > 0 ? " (" + dropped + " queued task(s) behind it dropped)" : "");
            MxAState = "Error: " + message;
            Logging.WriteLine("mxA " + lastError, Driver.Robot?.ID ?? "");
        }

        /// <summary>
        /// Clears the task queue. The orders of a walk in progress are dropped with it.
        /// </summary>
        /// <param name="reason">Why the queue is cleared, for the driver log</param>
        public void ClearQueue(string reason)
        {
            int cleared;
            lock (CommandBufferLock)
            {
                cleared = queuedTasks.Count;
                // Walked tasks whose orders may still wait in the command buffer or in the controller
                foreach (QueuedTask queued in queuedTasks) queued.Cleared = true;
                pendingTasks.Clear();
                CommandSource.Clear();
                CommandBuffer.Clear();
                queuedTasks.Clear();
                queueTail = null;
                firstCommandOfTask = true;
            }

            CancellationTokenSource walk = walkCts;
            // Only a queue walk's own linked source is canceled; when the walk token is dataCts,
            // it is left alone, so the queue loop keeps waiting for new tasks.
            if (walk != dataCts) walk.Cancel();
            // "Streamed" falls back to "Idle" in the core loop once the buffer is empty.
            MxAState = "Streamed";
            if (cleared > 0)
                Logging.WriteLine("mxA queue cleared (" + reason + "): " + cleared + " task(s) dropped.", Driver.Robot?.ID ?? "");
        }

        /// <summary>
        /// Starts the loop only after Start has connected and only once. When the loop ends, it
        /// closes both sockets and clears IsConnected.
        /// </summary>
        public void StartCommunicationLoop()
        {
            if (IsConnected && CoreTask == null)
            {
                CoreTask = Task.Factory.StartNew(async () =>
                {
                    do { await CoreLoop(); }
                    while (!coreLoopCts.IsCancellationRequested);
                    sendSocket.Close();
                    receiveSocket.Close();
                    IsConnected = false;
                }, coreLoopCts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                .Unwrap()
                .ContinueWith(
                t => { _ = t.Exception; coreLoopCts = new CancellationTokenSource(); },
                TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Switches the streaming mode. A stream in flight is stopped when the mode changes, and always
        /// for the aborting mode.
        /// </summary>
        private async Task SwitchMode(MxaStreamingMode mode)
        {
            // For example, Queue to Queue keeps the stream, Queue to Servoing stops it, and
            // Aborting to Aborting stops it every time.
            bool start = mode == MxaStreamingMode.Aborting || Mode != mode;
            Mode = mode;
            if (start) await StopStream();
        }

        private async Task StopStream()
        {
            if (IsConnected && DataTask != null)
            {
                dataCts.Cancel();
                // Waits at most 2 s for the walk to end. After that the walk is forgotten and a
                // fresh dataCts serves the next one.
                await Task.WhenAny(DataTask, Task.Delay(2000));
                DataTask = null;
                dataCts = new CancellationTokenSource();
            }

            // Ends the servo session, drops the queue and empties both order buffers, so the next
            // stream starts from nothing.
            lock (CommandBufferLock)
            {
                Servo = null;
                servoOrders.Clear();
                foreach (QueuedTask queued in queuedTasks) queued.Cleared = true;
                pendingTasks.Clear();
                CommandSource.Clear();
                CommandBuffer.Clear();
                queuedTasks.Clear();
                queueTail = null;
                walkingTask = null;
            }
        }

        private async Task StreamTask(ZENTANOR.Core.Commands.Task task)
        {
            // Starts only when no walk runs; after SwitchMode to Aborting with a connection,
            // DataTask has been cleared.
            if (IsConnected && DataTask == null)
            {
                DataTask = Task.Factory.StartNew(async () =>
                {
                    // "Streamed" is set once the walk ends, while its orders may still be
                    // executing.
                    MxAState = "Streaming " + task.Name;
                    try { await DataStream(task); }
                    catch (OperationCanceledException) { }
                    MxAState = "Streamed";
                }, dataCts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                .Unwrap();
                ReportStreamFaults(DataTask);
            }
        }

        /// <summary>
        /// The task queue loop of the queue mode. It walks the pending tasks one after the other, each on a
        /// token linked to dataCts, so a canceled task does not abort the next one.
        /// </summary>
        private async Task QueueLoop()
        {
            CancellationToken stream = dataCts.Token;
            while (!stream.IsCancellationRequested)
            {
                QueuedTask task;
                // Polls every 10 ms for a task; cancellation during the wait ends the loop.
                if (!pendingTasks.TryDequeue(out task))
                {
                    try { await Task.Delay(10, stream); }
                    catch (OperationCanceledException) { break; }
                    continue;
                }

                lock (CommandBufferLock)
                {
                    // A task dropped while pending is skipped without being walked.
                    if (task.Cleared) continue;
                }

                // A linked source lets End, ClearQueue or a failed order cancel just this task,
                // while canceling dataCts still cancels it too.
                CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(stream);
                walkCts = cts;
                walkingTask = task;
                MxAState = "Streaming " + task.Name + QueueSuffix();

                Exception failure = null;
                // A cancellation only ends this task; any other exception marks the walk as
                // failed.
                try { await ProcessCommand(task.Task); }
                catch (OperationCanceledException) { }
                catch (Exception e) { failure = e; }

                walkingTask = null;
                lock (CommandBufferLock)
                {
                    // Finished is checked after the walk too, which covers a task that enqueued no
                    // orders, or whose orders all ended before its walk returned.
                    task.Walked = true;
                    if (task.Finished)
                    {
                        queuedTasks.Remove(task);
                        if (queuedTasks.Count == 0) queueTail = null;
                    }

                    // "Streamed" is set only after a clean walk with nothing pending and no stop
                    // requested.
                    if (failure == null && !task.Cleared && pendingTasks.IsEmpty && !stream.IsCancellationRequested)
                        MxAState = "Streamed";
                }

                // The failure is handled outside the lock, and QueuedTaskFailed takes the lock
                // itself.
                if (failure != null) QueuedTaskFailed(task, failure);
            }
        }

        private string QueueSuffix()
        {
            // For example, two tasks still pending give " (+2 queued)".
            int depth = pendingTasks.Count;
            return depth > 0 ? " (+" + depth + " queued)" : "";
        }

        /// <summary>
        /// An order of a queued task reached the end of its life prompted by the controller.
        /// </summary>
        public void OrderFinished(IMXACommand command)
        {
            // Orders counted to no task, such as aborting-stream and servo orders, are ignored.
            if (command.TaskSequence == 0) return;
            for (int i = 0; i < queuedTasks.Count; i++)
            {
                QueuedTask task = queuedTasks[i];
                // An order whose task is no longer queued, because it was cleared, matches none
                // and is ignored.
                if (task.Sequence != command.TaskSequence) continue;
                task.OrdersFinished += 1;
                // The failed order is counted before the queue is dropped.
                if (command.ERROR || command.ABORTED) { QueuedOrderFailed(task, command); return; }
                if (task.Finished)
                {
                    queuedTasks.RemoveAt(i);
                    if (queuedTasks.Count == 0) queueTail = null;
                }
                return;
            }
        }

        /// <summary>
        /// The controller rejected or aborted an order of a queued task. The queue stops: every queued task
        /// is dropped, orders not yet sent are discarded, the walk is canceled, and the next task starts in the
        /// aborting mode from where the robot stands.
        /// </summary>
        /// <param name="failed">The task whose order was rejected</param>
        /// <param name="command">The rejected order</param>
        private void QueuedOrderFailed(QueuedTask failed, IMXACommand command)
        {
            int following = 0;
            bool skipping = false;
            foreach (QueuedTask task in queuedTasks)
            {
                // Counts the tasks queued after the failed one. For example, in a queue of T1, T2
                // (failed), T3 and T4, two tasks are dropped behind it.
                if (skipping) following += 1;
                if (task == failed) skipping = true;
                task.Cleared = true;
            }

            pendingTasks.Clear();
            queuedTasks.Clear();
            queueTail = null;
            // Orders still waiting and loaded orders not yet started are dropped. For example, 3
            // waiting and 2 unstarted give 5; orders already started stay and run out.
            int cancelled = CommandSource.Count + CommandBuffer.RemoveAll(order => !order.EXECUTECMD);
            CommandSource.Clear();
            firstCommandOfTask = true;
            CancellationTokenSource walk = walkCts;
            // The cancel runs on the thread pool, so any callbacks it triggers do not run on this
            // thread, which holds CommandBufferLock.
            if (walk != dataCts) Task.Run(() => walk.Cancel());

            string cause = command.ERROR
                ? "rejected by the controller (error " + command.ERRORID.ToString(CultureInfo.InvariantCulture) + ")"
                : "aborted by the controller";
            lastError = "An order of task " + failed.Name + " was " + cause + "; the queue stopped: " + cancelled
                + (cancelled == 1 ? " order" : " orders") + " not sent, " + following
                + " queued task(s) behind it dropped. The next task starts where the robot stands.";
            MxAState = "Error: queued order " + cause;
            Logging.WriteLine("mxA: " + lastError, Driver.Robot?.ID ?? "");
        }

        /// <summary>
        /// A servo order was rejected or cut off. The servo session cannot resume on top of a half
        /// executed motion, so it ends here and the goal fed next starts a fresh one.
        /// </summary>
        private void ServoOrderLeft(IMXACommand command)
        {
            // Only servo orders are handled, and each one leaves the set when it ends. An order
            // that completes normally ends the check here.
            if (!servoOrders.Remove(command)) return;
            if (!command.ERROR && !command.ABORTED) return;
            // A session already ended by an earlier failure is not ended twice.
            if (Servo == null) return;

            Servo = null;
            // Unstarted servo orders are removed while servoOrders still names them, so the set is
            // cleared only afterward.
            CommandBuffer.RemoveAll(order => !order.EXECUTECMD && servoOrders.Contains(order));
            servoOrders.Clear();
            // Every waiting order is dropped, so nothing of the ended session reaches the
            // controller.
            CommandSource.Clear();

            string cause = command.ERROR
                ? "rejected by the controller (error " + command.ERRORID.ToString(CultureInfo.InvariantCulture) + ")"
                : "aborted by the controller";
            lastError = "A servo order was " + cause + "; the servo session ended. Send the target again to servo from where the robot stands.";
            MxAState = "Error: servo order " + cause;
            Logging.WriteLine("mxA: " + lastError, Driver.Robot?.ID ?? "");
        }
    }
}
