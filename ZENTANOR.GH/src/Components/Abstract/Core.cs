/*
 * Runs a robot simulation server session from a Grasshopper component and shows its results in
 * Rhino. Connecting, robot setup, file writing, settings overrides and change hashes are helpers
 * that a solve body calls inside RunSolve, after DebounceSetup has let the solve through.
 * FinalizeAndExpire marks dataReady and schedules a re-solve, in which SetStandardOutputs
 * publishes the validity, the result and the visualization reference. Server events arrive off the
 * UI thread: state updates are coalesced into single UI-thread renders, slider moves into one send
 * loop, and messages into at most one write per 300 ms. PerformRobotSetup fills meshBuffer,
 * BuildDisplayCache derives index-aligned lists from it, and UpdateVisualizationCore turns those
 * lists into the shared PreviewItem that CustomConduit draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Numerics;
using System.Threading.Tasks;
using System.Runtime.InteropServices;


using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Collections;
using Rhino.Geometry.Intersect;
using GH_IO.Serialization;

using Eto.Forms;
using Rhino.UI;

using ZENTANOR.Core.Classes;
using Tool = ZENTANOR.Core.Classes.Tool;
using ZENTANOR.GRPC.Client;

using System.IO;
using ZENTANOR.GH.Static;
using ZENTANOR.GH.Methods;
using ZENTANOR.GH.Converters;
using Clipboard = Eto.Forms.Clipboard;
using DialogResult = Eto.Forms.DialogResult;
using Environment = System.Environment;




namespace ZENTANOR.GH.Components.Abstract
{
    using Action = System.Action;
    /// <summary>
    /// This class is the core ZENTANOR component
    /// </summary>
    public abstract class Core : GH_Component
    {
        //Constructor
        protected Core(string name, string nickname, string description, string category, string subCategory) : base(name, nickname, description, category, subCategory) { }

        //Overridden instance Properties
        public override bool IsPreviewCapable => true;
        /// <summary>
        /// Baking is served by BakeGeometry below, which adds the currently posed preview meshes to
        /// the Rhino document.
        /// </summary>
        public override bool IsBakeCapable => true;

        /// <summary>
        /// This var displays if the component has been intialized once already
        /// </summary>
        internal bool isInitialized = false;

        /// <summary>
        /// Current document as object
        /// </summary>
        internal GH_Document currentGHDocument = new GH_Document();

        /// <summary>
        /// Client object to administrate the server
        /// </summary>
        internal ZENTANOR.GRPC.Client.Client client = new ZENTANOR.GRPC.Client.Client();

        /// <summary>
        /// string which saves the current IP
        /// </summary>
        internal string actIP = "https://127.0.0.1:5001";

        /// <summary>
        /// Current robotID as string
        /// </summary>
        internal string robotID = "";

        /// <summary>
        /// The current robot configuration
        /// </summary>
        internal ZENTANOR.Core.Interfaces.IRobotProperties currentRobot;

        /// <summary>
        /// Displays if the simulation buffer is out of sync with the current simulation
        /// </summary>
        internal bool freshSettings = false;

        /// <summary>
        /// The current simulation data
        /// </summary>
        internal SimulationFeedback simFeedback;

        /// <summary>
        /// Command Hash Buffer, so the current command recipe can be checked. If a change is noted, the setup subroutine will be called
        /// </summary>
        internal int cmdHashBuffer = -1;

        /// <summary>
        /// Robot Hash Buffer
        /// </summary>
        internal int robotHashBuffer = -1;

        /// <summary>
        /// Displays, if there is new data to be displayed
        /// </summary>
        internal bool dataReady = false;

        /// <summary>
        /// Simulation Slider buffer
        /// </summary>
        internal double simBuffer = -1;

        /// <summary>
        /// Holds the geometry for visualizations independent of internal buffers
        /// </summary>
        internal List<List<List<Mesh>>> meshBuffer = new List<List<List<Mesh>>>();

        /// <summary>
        /// Holds a (toolID, Mesh[]) dictionary according to the current robot tools given in the context.
        /// </summary>
        internal Dictionary<string, List<Mesh>> nativeToolDictionary = new Dictionary<string, List<Mesh>>{{ "0", new List<Mesh>() }};

        /// <summary>
        /// Render meshes and base colours, pre-resolved from meshBuffer so the
        /// per-frame drawing path never re-reads vertex colours.
        /// displayMeshCache.Count == meshGroupIndex.Count == meshAxisIndex.Count.
        /// </summary>
        internal List<Mesh> displayMeshCache = new List<Mesh>();
        /// <summary>
        /// Parallel to displayMeshCache: the first vertex colour of each source mesh, or gray when
        /// it has none, captured before BuildDisplayCache clears the vertex colours of the
        /// duplicate.
        /// </summary>
        internal List<System.Drawing.Color> meshBaseColors = new List<System.Drawing.Color>();

        /// <summary>
        /// Per-piece PartLook (matte and gloss materials and crease tint), resolved in lock-step with displayMeshCache.
        /// </summary>
        internal List<PartLook> meshLooks = new List<PartLook>();

        /// <summary>
        /// The resolved visuals for one tool mesh: the mesh without vertex colours and its look.
        /// </summary>
        internal sealed class ToolDisplayPart
        {
            /// <summary>
            /// A duplicate of the source tool mesh, so clearing its vertex colours and caching its
            /// creases leaves nativeToolDictionary unchanged.
            /// </summary>
            public Mesh Mesh;
            /// <summary>
            /// Built by PartLook.Create from the first vertex colour, or gray;
            /// UpdateVisualizationCore uses the shared red alarm look instead while the last robot
            /// axis is in alarm.
            /// </summary>
            public PartLook Look;
        }

        /// <summary>
        /// Tool ID to display parts, rebuilt by EnsureToolDisplayCache; the "0" key is the fallback
        /// when a robot state names a tool that is not in it.
        /// </summary>
        internal Dictionary<string, List<ToolDisplayPart>> toolDisplayCache = new();

        /// <summary>
        /// The tool dictionary the tool display cache was built from.
        /// </summary>
        private object toolDisplayCacheSource;

        /// <summary>
        /// Builds the per-tool display parts from nativeToolDictionary, once per dictionary instance.
        /// </summary>
        internal void EnsureToolDisplayCache()
        {
            // The cache is tied to the dictionary instance, not to its contents: assigning a new
            // dictionary to nativeToolDictionary, as PerformRobotSetup does, triggers a rebuild,
            // while changing the current dictionary in place does not.
            if (ReferenceEquals(toolDisplayCacheSource, nativeToolDictionary))
            {
                return;
            }
            // A new dictionary is filled completely and only then swapped in, so a reader of
            // toolDisplayCache sees either the old cache or the finished new one.
            Dictionary<string, List<ToolDisplayPart>> cache = new();
            foreach (KeyValuePair<string, List<Mesh>> pair in nativeToolDictionary)
            {
                List<ToolDisplayPart> parts = new(pair.Value.Count);
                foreach (Mesh source in pair.Value)
                {
                    // Duplicated because nativeToolDictionary keeps its meshes with their vertex
                    // colours; GetVizGoo also hands that dictionary to the visualization output.
                    Mesh mesh = source.DuplicateMesh();
                    // The first vertex colour stands for the whole piece: a mesh whose vertices
                    // are all orange gets an orange look, and a mesh without vertex colours gets
                    // gray.
                    Color colour = mesh.VertexColors.Count > 0 ? mesh.VertexColors.FirstOrDefault() : Color.Gray;
                    // The colour now lives in the look, so the vertex colours are removed and the
                    // materials alone decide the shaded colour.
                    mesh.VertexColors.Clear();
                    // Computes the crease lines now and caches them on the mesh, so the first
                    // drawn frame does not run the feature-edge search.
                    CustomConduit.Creases(mesh);
                    parts.Add(new ToolDisplayPart { Mesh = mesh, Look = PartLook.Create(colour) });
                }
                cache[pair.Key] = parts;
            }
            // Publish the cache first, then record the dictionary it came from; the reference
            // check at the top compares against this value.
            toolDisplayCache = cache;
            toolDisplayCacheSource = nativeToolDictionary;
        }

        /// <summary>
        /// Parallel to displayMeshCache: group index (0 = robot, 1..n = external axis k-1, then the cell).
        /// </summary>
        internal List<int> meshGroupIndex = new List<int>();

        /// <summary>
        /// Parallel to displayMeshCache: within-group index (axis / mesh object index).
        /// </summary>
        internal List<int> meshAxisIndex = new List<int>();

        /// <summary>
        /// Parallel to displayMeshCache: true for meshes that belong to a tool, false for the
        /// robot body and external axes.
        /// </summary>
        internal List<bool> meshIsTool = new List<bool>();

        /// <summary>
        /// Index of the robot cell's group in meshBuffer, or -1 when the environment has none.
        /// </summary>
        internal int cellGroupIndex = -1;

        /// <summary>
        /// Per-cache-entry style for cell pieces (null for the robot and external axes).
        /// </summary>
        internal List<CellStyle> meshCellStyles = new List<CellStyle>();

        /// <summary>
        /// Parallel to displayMeshCache: the external-axis alarm slots of a piece, precomputed from meshBufferAxes.
        /// </summary>
        internal List<Methods.AlarmSlots> meshAlarmSlots = new List<Methods.AlarmSlots>();

        /// <summary>
        /// The external axes as meshed on the server, in slot order.
        /// </summary>
        internal ZENTANOR.Core.Classes.ExternalAxis[] meshBufferAxes = Array.Empty<ZENTANOR.Core.Classes.ExternalAxis>();

        /// <summary>
        /// Robot state variable for Mass-Customization feature
        /// </summary>
        internal bool massCustomization = false;

        /// <summary>
        /// Simulation Data for Mass-Customization feature
        /// </summary>
        internal Grasshopper.Kernel.Data.GH_Structure<ZENTANOR.GH.Params.SimulationResult> massCustomizationResults;

        /// <summary>
        /// Simulation Validity for Mass-Customization feature
        /// </summary>
        internal Grasshopper.Kernel.Data.GH_Structure<GH_Boolean> massCustomizationValidity;

        /// <summary>
        /// Name of the optional input taking a partial JSON settings override for this component's
        /// server tasks, e.g. {"CPSpeed": 0.25, "ADVANCE": 5}. Invalid JSON and unknown keys are ignored.
        /// </summary>
        internal const string SettingsOverrideParamName = "Settings Override";

        /// <summary>
        /// Whether the Settings Override input is currently registered on this component.
        /// </summary>
        internal bool settingsOverrideVisible = false;

        /// <summary>
        /// Last accepted override text (null: no override in effect).
        /// </summary>
        private string settingsOverrideTextBuffer;

        /// <summary>
        /// Runtime message for this solution's override outcome (ignored text, or multiple values).
        /// </summary>
        private GH_RuntimeMessage settingsOverrideMessage;

        /// <summary>
        /// Settings about the current simulation
        /// </summary>
        internal Dictionary<string, string> settings = new Dictionary<string, string>();

        /// <summary>
        /// To check previous Simulation validity
        /// </summary>
        internal bool isValid = true;

        /// <summary>
        /// To save the feedback from the server
        /// </summary>
        internal TaskFeedback connectFeedback = new TaskFeedback();

        /// <summary>
        /// The last status reported by the server
        /// </summary>
        internal ZENTANOR.Core.Primitives.Enums.RobotStatus previousStatus = ZENTANOR.Core.Primitives.Enums.RobotStatus.Idle;
        /// <summary>
        /// Solve generation in which the file-saved verdict was last reset; -1 before any write, so
        /// the first BeginFileWrite always resets it.
        /// </summary>
        private int fileWriteGeneration = -1;
        /// <summary>
        /// Warning text of the last failed program write in this generation; null means no failure
        /// has been recorded.
        /// </summary>
        private string? fileNotWrittenMessage = null;
        /// <summary>
        /// Read by the state strip, which shows FILE NOT SAVED instead of READY while a warning is
        /// held.
        /// </summary>
        internal bool FileNotSaved => fileNotWrittenMessage != null;

        /// <summary>
        /// Runtime message describing the current outcome.
        /// </summary>
        internal GH_RuntimeMessage actualRuntimeMessage = null;

        /// <summary>
        /// Set when a solution ran no iteration because inputs were missing.
        /// </summary>
        private bool inputMissing = false;
        /// <summary>
        /// Read by the state strip, where missing inputs take precedence over the idle, ready,
        /// invalid and preview states.
        /// </summary>
        internal bool InputMissing => inputMissing;

        /// <summary>
        /// Whether the inputs of the running solution were accepted.
        /// </summary>
        private bool inputsAccepted = false;

        /// <summary>
        /// The state shown on the state strip.
        /// </summary>
        internal ComponentState currentState;

        /// <summary>
        /// Simulation progress in percent.
        /// </summary>
        internal int simulationProgress;

        /// <summary>
        /// Checks periodically whether the server still sends feedback.
        /// </summary>
        private System.Threading.Timer watchdogTimer;

        /// <summary>
        /// Throttling of the component message
        /// </summary>
        private Task delayedMessageWriteTask;
        /// <summary>
        /// Time of the last message written to the component. UpdateMessage compares DateTime.Now
        /// against it to keep 300 ms between writes; MinValue lets the first message be written at
        /// once.
        /// </summary>
        internal DateTime lastMessageUpdate = DateTime.MinValue;
        /// <summary>
        /// Messages that arrived inside the 300 ms window; the delayed writer drains the queue and
        /// keeps only the last one.
        /// </summary>
        internal System.Collections.Concurrent.ConcurrentQueue<string> messageQueue = new System.Collections.Concurrent.ConcurrentQueue<string>();
        /// <summary>
        /// Guards creation of delayedMessageWriteTask, so two callers cannot both start a delayed
        /// writer.
        /// </summary>
        private readonly object messageTaskLock = new object();

        /// <summary>
        /// Counter raised by NewSolveGeneration. An async step compares its captured value through
        /// IsSolveStale to learn that a newer solve has started; it starts at 0.
        /// </summary>
        private int _solveGeneration;
        /// <summary>
        /// Token source of the running solve, replaced and cancelled by each NewSolveGeneration;
        /// while it is null, SolveToken yields CancellationToken.None.
        /// </summary>
        private System.Threading.CancellationTokenSource? _solveCts;

        /// <summary>
        /// True while the toolpath is hidden because no commands are given.
        /// </summary>
        private bool toolpathWithdrawn;

        /// <summary>
        /// Coalesced feedback rendering
        /// </summary>
        private ZENTANOR.Core.Primitives.RobotState _pendingFeedbackState;
        /// <summary>
        /// A separate flag is needed because the queued state itself may be null, which
        /// UpdateVisualizationCore renders as "no response from server".
        /// </summary>
        private bool _hasPendingFeedbackState;
        /// <summary>
        /// True while a UI-thread render is posted or running; further feedback then only replaces
        /// the pending state instead of posting another render.
        /// </summary>
        private bool _feedbackRenderPumpRunning;
        /// <summary>
        /// Guards the three pending-render fields, which QueueVisualization writes and
        /// RenderPendingFeedback reads on the UI thread.
        /// </summary>
        private readonly object _feedbackRenderLock = new object();

        private const int OutputPassDelay = 5;

        /// <summary>
        /// The settings window
        /// </summary>
        private WebViewUI webView;

        /// <summary>
        /// True while the document is closed or unloaded.
        /// </summary>
        private bool documentUnloaded;

        /// <summary>
        /// The drawing data and the conduit drawing it
        /// </summary>
        public PreviewItem CurrentPreviewItem = new PreviewItem();
        /// <summary>
        /// Created without preview data; InitializeConduit attaches CurrentPreviewItem, and the
        /// enabled state follows the Hidden flag and the document context.
        /// </summary>
        public CustomConduit m_conduit = new CustomConduit();

        /// <summary>
        /// Shared by all component instances: 1 until ClaimFirstRun sets it to 0, so the autostart
        /// and culture setup in AddedToDocument run for one component of the session.
        /// </summary>
        private static int firstRunFlag = 1;
        /// <summary>
        /// One shared red look substituted for any piece in alarm, created once because
        /// PartLook.Create builds new materials on each call.
        /// </summary>
        private static readonly PartLook alarmLook = PartLook.Create(System.Drawing.Color.Red);

        /// <summary>
        /// Read-only views used by the attributes class to draw the state strip and its progress
        /// bar.
        /// </summary>
        public ComponentState CurrentState => currentState;
        public int SimulationProgressPercent => simulationProgress;

        /// <summary>
        /// Only on Windows or macOS, and only for the first component of the session, reports the
        /// server autostart outcome in the component message and switches the current thread to the
        /// invariant culture. On Windows the server counts as found when the configured executable
        /// exists; on macOS when the application bundle folder exists.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            bool windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            // ClaimFirstRun is evaluated after the platform test, so on other platforms the
            // first-run flag stays unclaimed.
            if ((windows || RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) && ClaimFirstRun())
            {
                bool serverFound = windows ? File.Exists(Configuration.ServerPath) : Directory.Exists("/Applications/ZENTANOR.Server.app");
                // Disabled autostart is checked before server presence: the message then only
                // reports readiness, even when no server is installed.
                if (!Configuration.LaunchServerOnStart)
                {
                    UpdateMessage("Client ready. Awaiting data.");
                }
                else if (!serverFound)
                {
                    UpdateMessage(windows ? "Autostart failed: server not found. Right-click to set path." : "Autostart failed: Server not found. Right-click to set path.");
                }
                else if (Configuration.RunServer())
                {
                    UpdateMessage("Server autostarted. Awaiting data.");
                }
                else
                {
                    UpdateMessage("Autostart failed: server could not be started.");
                }
                // The invariant culture keeps number formatting on this thread independent of the
                // user's locale; the later connection and setup steps switch the thread to en-US
                // instead.
                var cultureInfo = System.Globalization.CultureInfo.InvariantCulture;
                System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
                System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;
                // The conduit draws only while the component is not hidden; this covers the first
                // component here, and InitializeConduit sets the same flag for every component.
                m_conduit.Enabled = !this.Hidden;
            }
            base.AddedToDocument(document);
        }

        /// <summary>
        /// True for the first component of the session only.
        /// </summary>
        private static bool ClaimFirstRun()
        {
            // Interlocked.Exchange stores 0 and returns the old value in one atomic step, so when
            // two components are added concurrently exactly one of them sees 1.
            return System.Threading.Interlocked.Exchange(ref firstRunFlag, 0) == 1;
        }

        /// <summary>
        /// Entering Simulating from another state resets the progress to 0, so the strip does not
        /// show the previous run's percentage. A detail text goes through UpdateMessage, whose
        /// write also invalidates the canvas; without one, the canvas is repainted here directly.
        /// </summary>
        protected void SetState(ComponentState state, string? detail = null)
        {
            if (state == ComponentState.Simulating && currentState != ComponentState.Simulating)
            {
                simulationProgress = 0;
            }
            currentState = state;
            if (detail != null)
            {
                UpdateMessage(detail);
                return;
            }
            RepaintCanvas();
        }

        /// <summary>
        /// Invalidation is marshalled to the UI thread because this is also reached from client
        /// event handlers and from the watchdog's timer callback.
        /// </summary>
        internal void RepaintCanvas()
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                Grasshopper.Instances.ActiveCanvas?.Invalidate();
            }), Array.Empty<object>());
        }

        /// <summary>
        /// Ignores progress outside the Simulating state and values equal to the current one, then
        /// clamps to 0..100: a reported 130 is shown as 100 and -5 as 0.
        /// </summary>
        internal void SimulationProgressUpdated(object sender, Client.SimulationProgressEventArgs e)
        {
            if (currentState == ComponentState.Simulating && e.Progress != simulationProgress)
            {
                simulationProgress = Math.Min(100, Math.Max(0, e.Progress));
                RepaintCanvas();
            }
        }

        /// <summary>
        /// Runs on a thread-pool timer every 2 s after a 5 s start delay. It declares the server
        /// lost only when a robot ID is set, feedback has arrived at least once, the last feedback
        /// is 5 s or older, and the state is neither connecting, setting up, down nor disconnected.
        /// Example: feedback at t = 0 and a tick at t = 6 s in Ready calls HandleServerLost.
        /// </summary>
        private void WatchdogTick(object? state)
        {
            // Every exception is swallowed, because an exception escaping a thread-pool timer
            // callback would end the process.
            try
            {
                if (robotID == "")
                {
                    return;
                }
                DateTime lastFeedback = client.LastFeedbackUtc;
                // MinValue means no feedback has arrived yet; silence before the first message is
                // not treated as a lost server.
                if (lastFeedback == DateTime.MinValue)
                {
                    return;
                }
                if ((DateTime.UtcNow - lastFeedback).TotalSeconds < 5)
                {
                    return;
                }
                // During connecting and setup, the silence is not judged at all.
                if (currentState == ComponentState.Connecting || currentState == ComponentState.SettingUp)
                {
                    return;
                }
                if (currentState != ComponentState.ServerDown && currentState != ComponentState.Disconnected)
                {
                    HandleServerLost();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A closed feedback stream counts as a lost server at once, without the watchdog's 5 s
        /// wait, under the same guards on robot ID and on being down or disconnected already.
        /// </summary>
        internal void FeedbackStreamClosed(object sender, Client.FeedbackStreamClosedEventArgs e)
        {
            try
            {
                if (robotID == "")
                {
                    return;
                }
                if (currentState != ComponentState.ServerDown && currentState != ComponentState.Disconnected)
                {
                    HandleServerLost();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Setting previousStatus to Error arms CheckForceSetup, so the next solve sets up the
        /// connection and robot again. The message is kept in actualRuntimeMessage, where
        /// FinalizeAndExpire and the diagnostics find it, and the motion issue annotations are
        /// marked stale.
        /// </summary>
        private void HandleServerLost()
        {
            previousStatus = ZENTANOR.Core.Primitives.Enums.RobotStatus.Error;
            actualRuntimeMessage = new GH_RuntimeMessage("Server connection lost. Restart the ZENTANOR Server; the component reconnects on the next solve.", GH_RuntimeMessageLevel.Error);
            SetState(ComponentState.ServerDown, "Server connection lost.");
            MotionIssueAnnotator.MarkStale(this);
        }

        /// <summary>
        /// A collector with no results is not published.
        /// </summary>
        internal void PublishMotionIssues(int solveGeneration, ZENTANOR.Core.Classes.MotionIssueCollector collector)
        {
            if (collector.ResultsAdded == 0)
            {
                return;
            }
            MotionIssueAnnotator.Publish(this, solveGeneration, collector);
        }

        /// <summary>
        /// Wraps a single task and its result in a fresh collector at index 0; a null result
        /// publishes nothing.
        /// </summary>
        internal void PublishMotionIssues(int solveGeneration, ZENTANOR.Core.Commands.Task task, ZENTANOR.Core.Classes.SimulationResult result)
        {
            if (result == null)
            {
                return;
            }
            var collector = new ZENTANOR.Core.Classes.MotionIssueCollector();
            collector.Add(task, result, 0);
            MotionIssueAnnotator.Publish(this, solveGeneration, collector);
        }

        /// <summary>
        /// A running timer is kept, so repeated setups and document reloads do not stack timers.
        /// </summary>
        internal void StartWatchdog()
        {
            if (watchdogTimer == null)
            {
                watchdogTimer = new System.Threading.Timer(WatchdogTick, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(2));
            }
        }

        /// <summary>
        /// Disposing stops future ticks; clearing the field lets StartWatchdog create a new timer
        /// later.
        /// </summary>
        internal void StopWatchdog()
        {
            watchdogTimer?.Dispose();
            watchdogTimer = null;
        }

        /// <summary>
        /// Returns true once after a server error, so the connection and the robot are set up again
        /// </summary>
        protected bool CheckForceSetup()
        {
            // Consumes the Error status by resetting it to Idle, so one server error forces
            // exactly one extra setup. UpdateVisualizationCore also overwrites previousStatus with
            // each rendered state's status.
            if (previousStatus == ZENTANOR.Core.Primitives.Enums.RobotStatus.Error)
            {
                previousStatus = ZENTANOR.Core.Primitives.Enums.RobotStatus.Idle;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Function to check if there is a connection to the HTTPS server
        /// </summary>
        /// <param name="ip">IP to be checked for a connection</param>
        /// <returns>'true' if there is a connection to the server or after a new successful connection</returns>
        protected async Task<bool> EnsureConnection(string ip)
        {
            // Reconnects when the last connect did not succeed, when the IP differs from actIP, or
            // when the gRPC channel reports TransientFailure or Shutdown; otherwise the existing
            // connection is kept and true is returned at once.
            var connectionFailed = client.connectivityState == Grpc.Core.ConnectivityState.TransientFailure || client.connectivityState == Grpc.Core.ConnectivityState.Shutdown;

            if (connectFeedback.Status != Status.Success || actIP != ip || connectionFailed)
            {
                // Switches the calling thread to en-US formatting before talking to the server.
                var cultureInfo = new System.Globalization.CultureInfo("en-US");
                System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
                System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;

                SetState(ComponentState.Connecting, "Connecting to " + ip);
                // The feedback is stored even on failure, so the next call sees a non-success
                // status and tries again.
                connectFeedback = await client.Connect(ip);

                if (connectFeedback.Status != Status.Success)
                {
                    // The error is both shown now and kept in actualRuntimeMessage, so
                    // FinalizeAndExpire reports InvalidResult rather than Ready.
                    actualRuntimeMessage = new GH_RuntimeMessage("Connection failed: " + connectFeedback.Message, GH_RuntimeMessageLevel.Error);
                    this.AddRuntimeMessage(actualRuntimeMessage.Type, actualRuntimeMessage.Message);
                    SetState(ComponentState.ServerDown, "Connection failed: " + connectFeedback.Message);
                    return false;
                }

                UpdateMessage("Connected to " + ip);

                // A different server has no robot set up yet, so the robot hash is invalidated;
                // the comparison must come before actIP is updated, or the change would not be
                // seen.
                if (actIP != ip)
                {
                    //setup later needed for new IP connection
                    robotHashBuffer = -1;
                }

                actIP = ip;
            }
            return true;
        }

        /// <summary>
        /// function, that is called within the solveInstance function to set up the given robot
        /// </summary>
        /// <param name="robot">the robot parameter to be set up</param>
        /// <param name="tools">a dictionary with all the given tools in respect to the tool number.</param>
        /// <param name="collisionMesh">the collision geometry</param>
        /// <param name="driverString">the server driver</param>
        protected async Task<bool> PerformRobotSetup(ZENTANOR.GH.Params.Robot robot, Dictionary<string, Tool> tools, ZENTANOR.GH.Params.CollisionGeometry collisionMesh, String driverString, int robotHash, string setupPrefix = "")
        {
            // Order matters. The robot value is given the tools, a fresh base and the collision
            // geometry before it is wrapped; the server then registers it under a robotID built
            // from the document name and this component's GUID. Only after a successful answer are
            // the event handlers, watchdog, mesh buffer and display caches rebuilt from the
            // wrapped properties. On failure the state becomes LicenseBlocked when the server text
            // mentions "license", otherwise ServerError, and the buffers keep their previous
            // content.
            robot.Value.ToolDictionary = tools;
            robot.Value.InitialBase = new Base();
            // A null collision input becomes an empty array rather than null; otherwise the single
            // polymesh is sent.
            robot.Value.CollisionGeometry = collisionMesh != null ? new ZENTANOR.Core.Geometry.PolyMesh[1] { collisionMesh.Value } : Array.Empty<ZENTANOR.Core.Geometry.PolyMesh>();
            ZENTANOR.Core.Interfaces.IRobotProperties robotProperties = new CustomRobotProperties(robot.Value);

            var cultureInfo = new System.Globalization.CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
            System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;

            // Set before the server call, so currentRobot already holds the new robot even when
            // setup fails.
            currentRobot = robot.Value; //save the robot for other components


            SetState(ComponentState.SettingUp, "Setting up " + robot.Value.Name);

            string textID = ZENTANOR.GH.Static.ZentanorId.Short(this.InstanceGuid);

            // Each character of the project file name that is not a letter or digit becomes "_".
            // Prefix "kss" and name "My Cell.gh" give "kss_My_Cell_gh_" followed by the short
            // GUID; with no prefix and an empty name, the ID is "gh_" plus the short GUID.
            robotID = "";
            if (setupPrefix?.Length > 0)
            {
                robotID = setupPrefix + "_";
            }
            string text = this.currentGHDocument.Properties.ProjectFileName;
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c))
                {
                    robotID += c;
                }
                else
                {
                    robotID += "_";
                }
            }
            if (robotID == string.Empty)
            {
                robotID = "gh";
            }
            robotID += "_" + textID;

            // robotID stays set even if this call fails; the settings window then uses it in its
            // address.
            SetupFeedback setupFeedback = await client.SetupRobot(robotID, robot.Value, driverString);

            if (setupFeedback.TaskFeedback.Status != Status.Success)
            {
                actualRuntimeMessage = new GH_RuntimeMessage("Setup failed: " + setupFeedback.TaskFeedback.Message, GH_RuntimeMessageLevel.Error);
                this.AddRuntimeMessage(actualRuntimeMessage.Type, actualRuntimeMessage.Message);
                // The license case is found by a case-insensitive search for "license" in the
                // server text: "License expired" gives LicenseBlocked, which FinalizeAndExpire
                // leaves in place.
                bool licenseFailure = setupFeedback.TaskFeedback.Message != null && setupFeedback.TaskFeedback.Message.IndexOf("license", StringComparison.OrdinalIgnoreCase) >= 0;
                SetState(licenseFailure ? ComponentState.LicenseBlocked : ComponentState.ServerError, setupFeedback.TaskFeedback.Message ?? "Setup failed.");
                return false;
            }

            UpdateMessage("Finished setting up " + robot.Value.Name);

            // A license state delivered with the setup is published app-wide
            if (setupFeedback.LicenseState != null)
            {
                Configuration.AdoptLicenseState(setupFeedback.LicenseState);
            }

            //check settings, the client has no direct access to the settings from the server, they are just updated with the event, so here the client's buffer is boxed
            if (this.settings.Count == 0)
            {
                // Only an empty buffer is filled, so settings restored from the document by Read,
                // or received earlier through the settings event, take precedence over the
                // server's values.
                this.settings = setupFeedback.Settings;
            }

            //event handling
            this.client.ClearEvents();
            // State updates are queued for UI-thread rendering, settings updates trigger a
            // re-solve, and the progress and stream-closed events feed the state strip and loss
            // detection.
            this.client.RobotStateUpdatedEventHandler += RobotStateUpdated;
            this.client.RobotSettingsUpdatedEventHandler += RobotSettingsUpdated;
            this.client.SimulationProgressEventHandler += SimulationProgressUpdated;
            this.client.FeedbackStreamClosedEventHandler += FeedbackStreamClosed;
            StartWatchdog();

            //fill the mesh buffer
            meshBuffer = new List<List<List<Mesh>>>();
            // Group layout of meshBuffer: index 0 holds the robot's meshes per axis, indices 1..n
            // the external axes in slot order, and the cell, if any, comes last as one entry. Two
            // external axes and a cell give groups 0, 1, 2 and 3, with cellGroupIndex 3.
            meshBufferAxes = robotProperties.ExternalAxes ?? Array.Empty<ZENTANOR.Core.Classes.ExternalAxis>();
            meshBuffer.Add(new List<List<Mesh>>());
            foreach (ZENTANOR.Core.Geometry.PolyMesh polyMesh in robotProperties.Geometry)
            {
                meshBuffer[0].Add(polyMesh.ToRHMeshList());
            }
            if(robotProperties.ExternalAxes != null)
            {
                for (int i = 0; i < robotProperties.ExternalAxes.Length; i++)
                {
                    meshBuffer.Add(new List<List<Mesh>>());
                    foreach (ZENTANOR.Core.Geometry.PolyMesh polyMesh in robotProperties.ExternalAxes[i].Geometry)
                    {
                        meshBuffer[i + 1].Add(polyMesh.ToRHMeshList());
                    }
                }
            }
            // Reset before the check, so a robot without cell geometry does not keep the index of
            // a previous robot's cell.
            cellGroupIndex = -1;
            if (robotProperties.CellGeometry != null)
            {
                meshBuffer.Add(new List<List<Mesh>>());
                meshBuffer[^1].Add(robotProperties.CellGeometry.ToRHMeshList());
                cellGroupIndex = meshBuffer.Count - 1;
            }
            // Records the hash this setup was made for, and sets the command hash to -1 so the
            // next comparison with the commands sees a change.
            robotHashBuffer = robotHash;
            cmdHashBuffer = -1;

            // Pre-resolve base colours for the display cache
            BuildDisplayCache();

            //create visualization again
            nativeToolDictionary = VisualizationMethods.BuildMeshDictionary(robotProperties);

            // nativeToolDictionary is now a new instance, which makes EnsureToolDisplayCache and
            // GetVizGoo rebuild their caches on next use.
            return true;
        }

        /// <summary>
        /// Wrapper of simFeedback.Result reused across output passes; _resultGooSource records
        /// which result object it wraps.
        /// </summary>
        private ZENTANOR.GH.Params.SimulationResult? _resultGooCache = null;
        private ZENTANOR.Core.Classes.SimulationResult? _resultGooSource = null;

        /// <summary>
        /// Returns null when there is no result. A new wrapper is made only when simFeedback.Result
        /// is a different object from the one last wrapped, so repeated output passes of one result
        /// hand downstream the same goo instance.
        /// </summary>
        private ZENTANOR.GH.Params.SimulationResult? GetResultGoo()
        {
            var simulationResult = simFeedback?.Result;
            if (simulationResult == null)
            {
                return null;
            }
            if (_resultGooCache == null || !ReferenceEquals(_resultGooSource, simulationResult))
            {
                _resultGooSource = simulationResult;
                _resultGooCache = new ZENTANOR.GH.Params.SimulationResult(simulationResult);
            }
            return _resultGooCache;
        }

        /// <summary>
        /// Visualization reference cached against the meshBuffer and nativeToolDictionary instances
        /// it was built from.
        /// </summary>
        private ZENTANOR.GH.Params.VisualizationReference? _vizGooCache = null;
        private object? _vizGooMeshSource = null;
        private object? _vizGooToolSource = null;

        /// <summary>
        /// Rebuilt when either source is a different instance, as after each robot setup; the
        /// client and meshBufferAxes are passed in at that moment.
        /// </summary>
        private ZENTANOR.GH.Params.VisualizationReference GetVizGoo()
        {
            if (_vizGooCache == null || !ReferenceEquals(_vizGooMeshSource, meshBuffer) || !ReferenceEquals(_vizGooToolSource, nativeToolDictionary))
            {
                _vizGooMeshSource = meshBuffer;
                _vizGooToolSource = nativeToolDictionary;
                _vizGooCache = new ZENTANOR.GH.Params.VisualizationReference(new ZENTANOR.GH.Params.VisualizationReferenceData(client, meshBuffer, nativeToolDictionary, meshBufferAxes));
            }
            return _vizGooCache;
        }

        /// <summary>
        /// Resets the file-saved verdict once per solve generation, so it always reflects the current write;
        /// repeated writes within one generation keep the first warning.
        /// </summary>
        private void BeginFileWrite()
        {
            // A volatile read, because _solveGeneration is raised with Interlocked by
            // NewSolveGeneration. A write in generation 4 after a failure in generation 3 clears
            // the old warning; a second write in generation 4 keeps a warning raised earlier in 4.
            int solveGeneration = System.Threading.Volatile.Read(ref _solveGeneration);
            if (solveGeneration != fileWriteGeneration)
            {
                fileWriteGeneration = solveGeneration;
                fileNotWrittenMessage = null;
            }
        }

        /// <summary>
        /// Stores the warning for EmitFileNotWrittenMessage and the state strip, emits it now, and
        /// shows the short form as the component message. "File not saved - folder not found: out"
        /// gets " - the program on disk is not this simulation's." appended.
        /// </summary>
        private void FileNotWritten(string message)
        {
            fileNotWrittenMessage = message + " - the program on disk is not this simulation's.";
            EmitFileNotWrittenMessage();
            UpdateMessage(message);
        }

        /// <summary>
        /// Re-emits the file-not-saved runtime message.
        /// </summary>
        protected void EmitFileNotWrittenMessage()
        {
            // Grasshopper clears runtime messages when a solution expires, so the stored warning
            // is added again on each output pass to stay visible.
            if (fileNotWrittenMessage != null)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, fileNotWrittenMessage);
            }
        }

        /// <summary>
        /// Writes the program files of a simulation result into the save folder of the settings.
        /// </summary>
        public void WriteToFile(ZENTANOR.Core.Classes.SimulationResult result, Dictionary<string, string> settings, string extension)
        {
            // BeginFileWrite runs before the null check, so even a null result resets a verdict
            // left from an earlier generation. A result without separate program files is written
            // as result.Code through the string overload. Otherwise each named file goes into
            // SaveFolder and nameless files are skipped.
            BeginFileWrite();
            if (result == null)
            {
                return;
            }
            if (result.Files == null || result.Files.Count == 0)
            {
                WriteToFile(result.Code, settings, extension);
                return;
            }
            if (settings == null || settings.Count == 0)
            {
                return;
            }
            try
            {
                // Convert.ToBoolean accepts "True" or "False" in any letter case; other text
                // throws FormatException, which the catch below reports as a write error.
                if (!settings.ContainsKey("SaveFile") || !Convert.ToBoolean(settings["SaveFile"]))
                {
                    return;
                }
                // SaveFolder is read only when SaveFile is true; if the key is absent, the
                // KeyNotFoundException reaches the catch and is reported as a write error.
                string folder = settings["SaveFolder"];
                if (!Directory.Exists(folder))
                {
                    FileNotWritten("File not saved - folder not found: " + folder);
                    return;
                }
                foreach (ZENTANOR.Core.Classes.ProgramFile programFile in result.Files)
                {
                    if (!string.IsNullOrEmpty(programFile.Name))
                    {
                        // Path.GetFileName drops any directory part of the server-given name, so
                        // "sub/prog.src" is written as "prog.src" directly in SaveFolder.
                        File.WriteAllText(Path.Combine(folder, Path.GetFileName(programFile.Name)), programFile.Content);
                    }
                }
            }
            catch (Exception e)
            {
                FileNotWritten("Error writing file: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the program code as ProgramName + extension into the save folder of the settings.
        /// </summary>
        public void WriteToFile(string code, Dictionary<string, string> settings, string extension)
        {
            // Writes settings["ProgramName"] + extension: "weld" and ".src" give "weld.src" in
            // SaveFolder. A null or empty settings dictionary writes nothing and records no
            // warning.
            BeginFileWrite();
            if (settings == null || settings.Count == 0)
            {
                return;
            }
            try
            {
                if (settings.ContainsKey("SaveFile") && Convert.ToBoolean(settings["SaveFile"]))
                {
                    string folder = settings["SaveFolder"];
                    if (Directory.Exists(folder))
                    {
                        File.WriteAllText(Path.Combine(folder, settings["ProgramName"] + extension), code);
                    }
                    else
                    {
                        FileNotWritten("File not saved - folder not found: " + folder);
                    }
                }
            }
            catch (Exception e)
            {
                FileNotWritten("Error writing file: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the program code with a four-digit index appended to the program name.
        /// </summary>
        public void WriteToFileWithIndex(string code, Dictionary<string, string> settings, string extension, int index)
        {
            // The index is zero-padded by D4: program "weld", index 7 and extension ".src" give
            // "weld_0007.src", while index 12345 gives "weld_12345.src" because D4 only pads.
            // SaveFile is read without a ContainsKey check, so a missing key is reported through
            // the catch as a write error.
            BeginFileWrite();
            if (settings == null || settings.Count == 0)
            {
                return;
            }
            try
            {
                if (Convert.ToBoolean(settings["SaveFile"]))
                {
                    string folder = settings["SaveFolder"];
                    if (Directory.Exists(folder))
                    {
                        string fileName = settings["ProgramName"] + "_" + index.ToString("D4");
                        File.WriteAllText(Path.Combine(folder, fileName + extension), code);
                    }
                    else
                    {
                        FileNotWritten("File not saved - folder not found: " + folder);
                    }
                }
            }
            catch (Exception e)
            {
                FileNotWritten("Error writing file: " + e.Message);
            }
        }

        /// <summary>
        /// Standard output, when the state of the component is valid and ready
        /// </summary>
        /// <param name="DA">Datastream of current component</param>
        protected bool SetStandardOutputs(IGH_DataAccess DA)
        {
            // Publishes once per FinalizeAndExpire: dataReady gates this and is cleared at the
            // end, so a later pass without new data returns false and leaves the outputs to the
            // caller. The override and file warnings are re-added first, because runtime messages
            // do not survive the expiry.
            if (!dataReady)
            {
                return false;
            }

            EmitSettingsOverrideMessage();
            EmitFileNotWrittenMessage();

            // Mass-customization writes whole trees to outputs 0 and 1 when both trees exist;
            // otherwise the single validity flag and the single result are output, even while
            // mass-customization is enabled.
            if (massCustomization && massCustomizationResults != null && massCustomizationValidity != null)
            {
                //custom DataTree structure of Valid and Simulation Output
                DA.SetDataTree(0, massCustomizationValidity);
                DA.SetDataTree(1, massCustomizationResults);
            }
            else
            {
                DA.SetData(0, isValid);
                var simulationResultGoo = GetResultGoo();
                if (simulationResultGoo != null)
                {
                    simFeedback.Result.RobotID = client.clientID; //set ID for later 3D visualization
                    DA.SetData(1, simulationResultGoo);
                }
            }

            // Output 2 carries the visualization reference in both modes. Clearing dataReady
            // afterwards also stops ExpireDownStreamObjects from expiring recipients until the
            // next FinalizeAndExpire.
            DA.SetData(2, GetVizGoo());
            dataReady = false;
            return true;
        }

        /// <summary>
        /// Sets the outputs from the buffered simulation without simulating again; returns false
        /// when nothing is buffered (the caller must do a full solve). When the slider moved,
        /// scrubTask updates the robot state on the server.
        /// </summary>
        protected bool TryScrubOnlySolve(IGH_DataAccess DA, double simSlider, bool useAsyncUpdate, out Task scrubTask)
        {
            // Reuses the buffered result goo, so moving the slider does not simulate again; the
            // outputs are set before the slider update starts. scrubTask stays completed when the
            // slider equals simBuffer, the last value the server confirmed.
            scrubTask = Task.CompletedTask;
            var simulationResultGoo = GetResultGoo();
            if (simulationResultGoo == null)
            {
                return false;
            }
            EmitSettingsOverrideMessage();
            EmitFileNotWrittenMessage();
            DA.SetData(0, isValid);
            simFeedback.Result.RobotID = client.clientID;
            DA.SetData(1, simulationResultGoo);
            DA.SetData(2, GetVizGoo());
            // simBuffer changes only after the server answered, so a value whose update failed is
            // sent again on the next pass.
            if (simSlider != simBuffer)
            {
                scrubTask = HandleSimSliderUpdate(simSlider, useAsyncUpdate);
            }
            return true;
        }

        /// <summary>
        /// Expires the components receiving the visualization output, so they pick up the new robot state.
        /// </summary>
        private void ExpireVisualizationRecipients()
        {
            // Needs at least three outputs, since the visualization is output 2; with no
            // recipients nothing is scheduled.
            if (this.Params.Output.Count <= 2)
            {
                return;
            }
            var vizParam = this.Params.Output[2];
            if (vizParam.Recipients == null || vizParam.Recipients.Count == 0)
            {
                return;
            }
            // On the UI thread, expires the top-level owner of each unlocked recipient, then
            // starts one document solution for all of them rather than one per recipient.
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = this.OnPingDocument();
                if (doc == null)
                {
                    return;
                }
                bool anyExpired = false;
                foreach (var recipient in vizParam.Recipients)
                {
                    // A recipient is a parameter; its top-level object is the component that owns
                    // it, or the parameter itself when it stands alone on the canvas.
                    var obj = recipient.Attributes?.GetTopLevel?.DocObject as IGH_ActiveObject;
                    if (obj != null && !obj.Locked)
                    {
                        obj.ExpireSolution(false);
                        anyExpired = true;
                    }
                }
                if (anyExpired)
                {
                    doc.NewSolution(false);
                }
            }), Array.Empty<object>());
        }

        /// <summary>
        /// Coalesces simulation slider updates: only the newest pending value is sent to the server.
        /// </summary>
        private readonly object _simUpdateLock = new object();
        /// <summary>
        /// Newest slider value not yet sent; the send loop sets it back to null when it takes the
        /// value.
        /// </summary>
        private double? _pendingSimValue = null;
        /// <summary>
        /// True while one HandleSimSliderUpdate call owns the send loop; other calls only replace
        /// the pending value and return.
        /// </summary>
        private bool _simUpdatePumpRunning = false;

        /// <summary>
        /// The first caller runs the send loop until no value is pending. Callers arriving while
        /// the loop awaits the server only overwrite _pendingSimValue and return. Values 0.2, 0.3
        /// and 0.4 arriving during the round-trip for 0.1 lead to only 0.4 being sent next. The
        /// loop clears its running flag in the same lock as the empty check, so a value stored
        /// after that check starts a new loop.
        /// </summary>
        protected async Task HandleSimSliderUpdate(double simSlider, bool useAsyncUpdate)
        {
            lock (_simUpdateLock)
            {
                _pendingSimValue = simSlider;
                if (_simUpdatePumpRunning)
                {
                    return;
                }
                _simUpdatePumpRunning = true;
            }
            try
            {
                while (true)
                {
                    double value;
                    lock (_simUpdateLock)
                    {
                        if (!_pendingSimValue.HasValue)
                        {
                            _simUpdatePumpRunning = false;
                            break;
                        }
                        value = _pendingSimValue.Value;
                        _pendingSimValue = null;
                    }

                    // The value is sent as float; a null answer leaves simBuffer unchanged, and
                    // with useAsyncUpdate the answer is not rendered here.
                    var animState = await client.UpdateRobot((float)value, useAsyncUpdate);
                    if (animState != null)
                    {
                        simBuffer = value;
                    }
                    if (!useAsyncUpdate)
                    {
                        // In synchronous mode a state is drawn only when no newer value arrived
                        // meanwhile, so the preview does not step back to an older pose before the
                        // next send.
                        bool superseded;
                        lock (_simUpdateLock)
                        {
                            superseded = _pendingSimValue.HasValue;
                        }
                        if (!superseded)
                        {
                            UpdateVisualization(animState);
                            ExpireVisualizationRecipients();
                        }
                    }
                }
            }
            catch
            {
                // On an exception the running flag is released before rethrowing, so a later
                // slider move can start a new loop; a pending value is kept.
                lock (_simUpdateLock)
                {
                    _simUpdatePumpRunning = false;
                }
                throw;
            }
            // Only the caller that ran the loop gets here; callers that returned early leave the
            // message as it is.
            UpdateMessage("");
        }

        /// <summary>
        /// Final output, so downstream components (and this one too) notice a new solution
        /// </summary>
        protected void FinalizeAndExpire(bool resolveTerminalState = true)
        {
            // Marks the outputs ready, optionally resolves the strip state, and schedules an
            // expiry of this component 5 ms ahead on the UI thread, so that SetStandardOutputs,
            // which checks dataReady, can publish in the next pass.
            dataReady = true;

            if (resolveTerminalState)
            {
                // An invalid result without a recorded message takes the "Error" entry from the
                // result data, or a generic text when that entry is absent or empty.
                if (!isValid && actualRuntimeMessage == null)
                {
                    string? errorText = null;
                    // When Result or its Data is null, the null-conditional chain skips the call
                    // and errorText stays null.
                    simFeedback?.Result?.Data?.Data.TryGetValue("Error", out errorText);
                    actualRuntimeMessage = new GH_RuntimeMessage(string.IsNullOrEmpty(errorText) ? "Simulation Error! Please check the Analysis page and the Log." : errorText, GH_RuntimeMessageLevel.Error);
                }

                // License and server errors are kept, never overwritten by the outcome.
                if (currentState != ComponentState.LicenseBlocked && currentState != ComponentState.ServerError)
                {
                    // Ready needs both a valid result and no recorded message; an earlier error,
                    // such as a failed connection, makes the outcome InvalidResult.
                    if (isValid && actualRuntimeMessage == null)
                    {
                        SetState(ComponentState.Ready);
                    }
                    else
                    {
                        SetState(ComponentState.InvalidResult);
                    }
                }
            }

            // Expire through a scheduled solution on the UI thread
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // ScheduleSolution runs the callback just before the scheduled solution, and
                // ExpireSolution(false) marks this component there without starting a solution of
                // its own.
                this.OnPingDocument()?.ScheduleSolution(5, (doc) =>
                {
                    ExpireSolution(false);
                });
            }), Array.Empty<object>());
        }

        //---------------------------------------------------------------------------------------------
        //Visualization, UI functions
        //---------------------------------------------------------------------------------------------

        /// <summary>
        /// Pushes a robot state to the preview on the UI thread.
        /// </summary>
        internal void UpdateVisualization(ZENTANOR.Core.Primitives.RobotState robotState)
        {
            // Used for slider and home-pose states; unlike server feedback, each call posts its
            // own UI-thread render.
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                UpdateVisualizationCore(robotState);
            }), Array.Empty<object>());
        }

        /// <summary>
        /// Queues a server feedback state; only the newest queued state is rendered.
        /// </summary>
        private void QueueVisualization(ZENTANOR.Core.Primitives.RobotState robotState)
        {
            // Only a state arriving while no render is pending posts to the UI thread; later
            // states overwrite the pending one. States A, B and C arriving before the UI thread
            // runs give one render, of C.
            lock (_feedbackRenderLock)
            {
                _pendingFeedbackState = robotState;
                _hasPendingFeedbackState = true;
                if (_feedbackRenderPumpRunning)
                {
                    return;
                }
                _feedbackRenderPumpRunning = true;
            }
            PostFeedbackRender();
        }

        private void PostFeedbackRender()
        {
            RhinoApp.InvokeOnUiThread(new Action(RenderPendingFeedback), Array.Empty<object>());
        }

        /// <summary>
        /// Takes and clears the pending state under the lock and renders it outside the lock, so
        /// queueing can go on meanwhile. It then either ends the loop, or posts another pass when a
        /// newer state arrived during rendering.
        /// </summary>
        private void RenderPendingFeedback()
        {
            ZENTANOR.Core.Primitives.RobotState robotState;
            lock (_feedbackRenderLock)
            {
                if (!_hasPendingFeedbackState)
                {
                    _feedbackRenderPumpRunning = false;
                    return;
                }
                robotState = _pendingFeedbackState;
                _pendingFeedbackState = null;
                _hasPendingFeedbackState = false;
            }
            try
            {
                UpdateVisualizationCore(robotState);
            }
            catch
            {
                // If rendering throws, the loop is released so later feedback can start a new one;
                // the exception still propagates.
                lock (_feedbackRenderLock)
                {
                    _feedbackRenderPumpRunning = false;
                }
                throw;
            }
            bool morePending;
            lock (_feedbackRenderLock)
            {
                morePending = _hasPendingFeedbackState;
                if (!morePending)
                {
                    _feedbackRenderPumpRunning = false;
                }
            }
            if (morePending)
            {
                // Posted through Task.Run, so the current UI callback completes before the next
                // render is queued.
                _ = Task.Run(new Action(PostFeedbackRender));
            }
        }

        /// <summary>
        /// Builds the preview (tool, robot, external axes, cell) for a robot state.
        /// </summary>
        private void UpdateVisualizationCore(ZENTANOR.Core.Primitives.RobotState robotState)
        {
            // Every non-null state, posed or not, updates previousStatus; this is how an Error
            // status sent by the server arms CheckForceSetup.
            if (robotState != null)
            {
                previousStatus = robotState.Status;
            }
            // A state with transformations fills three runs in Meshes: the tool parts, then the
            // robot and external-axis pieces, then the cell pieces, each with one transform and
            // one look. CellStart marks where the cell run begins.
            if (robotState != null && robotState.RobotTransformations.Length != 0)
            {
                var looks = new List<PartLook>();
                var transforms = new List<List<Transform>>();
                var frames = new List<Polyline>();
                var frameColors = new List<System.Drawing.Color>();
                VisualizationMethods.DrawFrames(robotState.ToolFrame, 90f, ref frames, ref frameColors);
                CurrentPreviewItem.Frames = frames;
                CurrentPreviewItem.FrameColors = frameColors;
                CurrentPreviewItem.GH_Document = currentGHDocument;

                // Converts each group's matrices into Rhino transforms; the group index follows
                // the meshBuffer layout.
                for (int group = 0; group < robotState.RobotTransformations.Length; group++)
                {
                    transforms.Add(new List<Transform>());
                    for (int axis = 0; axis < robotState.RobotTransformations[group].Length; axis++)
                    {
                        transforms[group].Add(Converters.Geometry.ToTransform(robotState.RobotTransformations[group][axis]));
                    }
                }

                // axisCount comes from the robot stored by PerformRobotSetup, and
                // transforms[0][axisCount] is the entry after the last axis: a six-axis robot has
                // entries 0..6 in group 0, and the tool uses entry 6.
                int axisCount = currentRobot.AxisDirection.Length;
                var meshes = new List<Mesh>();
                var meshXforms = new List<Transform>();

                // the tool is drawn at the flange
                EnsureToolDisplayCache();
                // An unknown tool ID falls back to the "0" entry if the tool dictionary has one;
                // with neither, no tool is drawn.
                if (!toolDisplayCache.TryGetValue(robotState.ToolID, out List<ToolDisplayPart>? toolParts))
                {
                    toolDisplayCache.TryGetValue("0", out toolParts);
                }
                bool toolAlarm = false;
                // The tool shows the alarm of the last axis: with six axes, AxisAlarm[5] turns it
                // red. An alarm array shorter than the axis count leaves the tool without alarm.
                if (axisCount > 0 && axisCount <= robotState.AxisAlarm.Length)
                {
                    toolAlarm = robotState.AxisAlarm[axisCount - 1];
                }
                // Each transform taken from the state is transposed before it is applied, here and
                // for the robot, axis and cell pieces below.
                Transform toolXform = transforms[0][axisCount].Transpose();
                if (toolParts != null)
                {
                    foreach (ToolDisplayPart part in toolParts)
                    {
                        meshes.Add(part.Mesh);
                        meshXforms.Add(toolXform);
                        looks.Add(toolAlarm ? alarmLook : part.Look);
                    }
                }

                // robot and external axes
                for (int i = 0; i < displayMeshCache.Count; i++)
                {
                    // Cell pieces are skipped here and appended in a second pass, so they sit
                    // after all robot parts and CellStart splits the lists at one index.
                    if (meshCellStyles[i] != null)
                    {
                        continue;
                    }
                    int group = meshGroupIndex[i];
                    int axis = meshAxisIndex[i];
                    // Pieces whose group or axis has no transform in this state are left out
                    // together with their look, which keeps the three lists the same length.
                    if (transforms.Count > group && transforms[group].Count > axis)
                    {
                        bool alarm = false;
                        // Robot piece k ≥ 1 shows the alarm of axis k-1, and the base piece 0 also
                        // shows axis 0: piece 3 is red when AxisAlarm[2] is set. External-axis
                        // pieces test their precomputed slots against ExternalAxisAlarm.
                        if (group == 0 && axis > 0 && axis < robotState.AxisAlarm.Length + 1)
                        {
                            alarm = robotState.AxisAlarm[axis - 1];
                        }
                        else if (group == 0 && axis == 0 && robotState.AxisAlarm.Length > 0)
                        {
                            alarm = robotState.AxisAlarm[axis];
                        }
                        else if (group > 0)
                        {
                            alarm = meshAlarmSlots[i].AnyIn(robotState.ExternalAxisAlarm);
                        }
                        meshes.Add(displayMeshCache[i]);
                        meshXforms.Add(transforms[group][axis].Transpose());
                        looks.Add(alarm ? alarmLook : meshLooks[i]);
                    }
                }

                // the cell pieces follow at the end of the arrays
                int cellStart = meshes.Count;
                var cellStyles = new List<CellStyle>();
                for (int i = 0; i < displayMeshCache.Count; i++)
                {
                    CellStyle cellStyle = meshCellStyles[i];
                    if (cellStyle == null)
                    {
                        continue;
                    }
                    int group = meshGroupIndex[i];
                    int axis = meshAxisIndex[i];
                    if (transforms.Count > group && transforms[group].Count > axis)
                    {
                        meshes.Add(displayMeshCache[i]);
                        meshXforms.Add(transforms[group][axis].Transpose());
                        looks.Add(meshLooks[i]);
                        cellStyles.Add(cellStyle);
                    }
                }

                CurrentPreviewItem.Meshes = meshes;
                CurrentPreviewItem.MeshXforms = meshXforms;
                CurrentPreviewItem.Looks = looks;
                CurrentPreviewItem.CellStart = cellStart;
                CurrentPreviewItem.CellStyles = cellStyles;
                // The conduit reads these lists on the next viewport redraw.
                Methods.ViewportRedraw.Request();
                return;
            }

            // Without transformations, or with a null state, the posed geometry is emptied so no
            // robot is drawn; the toolpath and the frames keep their last values.
            CurrentPreviewItem.Meshes = new List<Mesh>();
            CurrentPreviewItem.MeshXforms = new List<Transform>();
            CurrentPreviewItem.Looks = new List<PartLook>();
            Methods.ViewportRedraw.Request();
            // A null state means the server gave no answer; recording it as an error keeps the
            // outcome from becoming Ready.
            if (robotState == null)
            {
                actualRuntimeMessage = new GH_RuntimeMessage("No response from server. Ensure the ZENTANOR Server is running.", GH_RuntimeMessageLevel.Error);
                UpdateMessage("No response from server. Ensure the ZENTANOR Server is running.");
                return;
            }
            // An Error status is recorded as an error; any other status without transforms only
            // shows the server's feedback text.
            if (robotState.Status == ZENTANOR.Core.Primitives.Enums.RobotStatus.Error)
            {
                actualRuntimeMessage = new GH_RuntimeMessage("Server error: " + robotState.ConnectionFeedback, GH_RuntimeMessageLevel.Error);
                UpdateMessage("Server error: " + robotState.ConnectionFeedback);
                return;
            }
            UpdateMessage("Server: " + robotState.ConnectionFeedback);
        }

        /// <summary>
        /// Fills the display cache and its parallel lists from meshBuffer.
        /// </summary>
        internal void BuildDisplayCache()
        {
            // All eight lists are cleared and refilled together, one entry per mesh in meshBuffer
            // order, which keeps them index-aligned for UpdateVisualizationCore. meshBuffer,
            // meshBufferAxes and cellGroupIndex must be set first, since all three are read.
            displayMeshCache.Clear();
            meshBaseColors.Clear();
            meshLooks.Clear();
            meshGroupIndex.Clear();
            meshAxisIndex.Clear();
            meshIsTool.Clear();
            meshCellStyles.Clear();
            meshAlarmSlots.Clear();

            for (int group = 0; group < meshBuffer.Count; group++)
            {
                for (int axis = 0; axis < meshBuffer[group].Count; axis++)
                {
                    // An axis can contribute several meshes; each gets its own entry with the same
                    // group and axis index.
                    foreach (Mesh source in meshBuffer[group][axis])
                    {
                        Mesh mesh = source.DuplicateMesh();
                        Color colour = mesh.VertexColors.Count > 0 ? mesh.VertexColors.FirstOrDefault() : Color.Gray;
                        mesh.VertexColors.Clear();
                        CustomConduit.Creases(mesh);
                        displayMeshCache.Add(mesh);
                        meshBaseColors.Add(colour);
                        meshLooks.Add(PartLook.Create(colour));
                        meshGroupIndex.Add(group);
                        meshAxisIndex.Add(axis);
                        meshIsTool.Add(false);
                        // Cell pieces get a ghost CellStyle; every other entry stores null, which
                        // is how UpdateVisualizationCore tells cell and robot pieces apart.
                        bool isCell = group > 0 && group == cellGroupIndex;
                        meshCellStyles.Add(isCell ? CellStyle.Create(colour) : null);
                        // Only external-axis pieces need alarm slots: group g maps to external
                        // axis g-1, so group 2, axis 0 asks for the slots of external axis 1,
                        // piece 0. Robot and cell pieces store the default value.
                        meshAlarmSlots.Add(group == 0 || isCell ? default : Methods.ExternalAxisAlarms.OfPiece(meshBufferAxes, group - 1, axis));
                    }
                }
            }
        }

        /// <summary>
        /// A robot state with every part at its unposed (identity) location.
        /// </summary>
        protected ZENTANOR.Core.Primitives.RobotState CreateDefaultHomeState()
        {
            // Builds a state with an identity transform for every meshBuffer entry, so each piece
            // is drawn at its unposed coordinates, and with no alarms set. The tool is the first
            // key other than "0", in dictionary enumeration order, whose mesh list is not empty,
            // or "0" when there is none.
            var homeState = new ZENTANOR.Core.Primitives.RobotState();
            homeState.Status = ZENTANOR.Core.Primitives.Enums.RobotStatus.Idle;
            homeState.ToolID = "0";
            if (nativeToolDictionary != null)
            {
                foreach (string toolKey in nativeToolDictionary.Keys)
                {
                    if (toolKey != "0" && nativeToolDictionary[toolKey].Count > 0)
                    {
                        homeState.ToolID = toolKey;
                        break;
                    }
                }
            }
            // Without a stored robot, six axes are assumed.
            int axisCount = currentRobot?.AxisDirection?.Length ?? 6;
            var transformations = new Matrix4x4[meshBuffer.Count][];
            for (int group = 0; group < meshBuffer.Count; group++)
            {
                int count = meshBuffer[group].Count;
                // Group 0 is padded to axisCount + 1 entries because the tool reads
                // transforms[0][axisCount]: six axes with only 4 robot meshes still get 7 identity
                // transforms.
                if (group == 0 && count <= axisCount)
                {
                    count = axisCount + 1;
                }
                transformations[group] = new Matrix4x4[count];
                for (int i = 0; i < count; i++)
                {
                    transformations[group][i] = Matrix4x4.Identity;
                }
            }
            homeState.RobotTransformations = transformations;
            homeState.AxisAlarm = new bool[axisCount];
            // One external alarm per group after the robot; a cell group, if present, is counted
            // as well.
            homeState.ExternalAxisAlarm = new bool[meshBuffer.Count > 1 ? meshBuffer.Count - 1 : 0];
            return homeState;
        }

        /// <summary>
        /// Splits the toolpath of a simulation result into grey (valid) and red (alarm) polylines.
        /// </summary>
        internal void UpdateToolpath(ZENTANOR.Core.Classes.SimulationResult? result)
        {
            // Splits the result's positions into runs of equal alarm state, grey when clean and
            // red in alarm. At each change the first point of the new run is also appended to the
            // run that ends, so consecutive runs touch. Clean, clean, alarm, alarm, clean gives
            // [p0, p1, p2] grey, [p2, p3, p4] red and [p4] grey.
            CurrentPreviewItem.Toolpath = null;
            CurrentPreviewItem.ToolpathColors = null;
            if (result == null)
            {
                // A null result leaves empty lists rather than null.
                CurrentPreviewItem.Toolpath = new List<Polyline>();
                CurrentPreviewItem.ToolpathColors = new List<System.Drawing.Color>();
                return;
            }

            var segments = new List<Polyline>();
            var colours = new List<System.Drawing.Color>();
            var segment = new Polyline();
            bool segmentClean = true;
            for (int i = 0; i < result.SimulationResultData.Count; i++)
            {
                Vector3 position = result.SimulationResultData[i].Position.Translation;
                var point = new Point3d(position.X, position.Y, position.Z);
                bool clean = !result.SimulationResultData[i].isAlarm;
                if (segment.Count > 0 && clean != segmentClean)
                {
                    segment.Add(point);
                    segments.Add(segment);
                    colours.Add(segmentClean ? System.Drawing.Color.Gray : System.Drawing.Color.Red);
                    segment = new Polyline();
                }
                segment.Add(point);
                segmentClean = clean;
            }
            if (segment.Count > 0)
            {
                // Only the last run is passed through ReduceSegments with tolerance 0.2; earlier
                // runs keep every point.
                segment.ReduceSegments(0.2);
                segments.Add(segment);
                colours.Add(segmentClean ? System.Drawing.Color.Gray : System.Drawing.Color.Red);
            }
            CurrentPreviewItem.Toolpath = segments;
            CurrentPreviewItem.ToolpathColors = colours;
        }

        /// <summary>
        /// Sets the component message, at most every 300 ms; faster updates are coalesced to the newest.
        /// </summary>
        public void UpdateMessage(string message)
        {
            // More than 300 ms after the last write, the message is written at once; inside the
            // window it is queued, and one delayed task writes the newest queued message 300 ms
            // later. With messages at 0, 100 and 200 ms, the first is written at once and the one
            // from 200 ms at about 400 ms.
            if ((DateTime.Now - lastMessageUpdate).TotalMilliseconds > 300)
            {
                // What is queued is older than this message: the delayed writer must not write it over this one.
                messageQueue.Clear();
                WriteMessage(message);
                return;
            }
            messageQueue.Enqueue(message);
            lock (messageTaskLock)
            {
                // A delayed writer is started only when none is pending, so a burst of calls
                // creates a single task.
                if (delayedMessageWriteTask == null || delayedMessageWriteTask.IsCompleted)
                {
                    delayedMessageWriteTask = Task.Run(async () =>
                    {
                        await Task.Delay(300);
                        string? latest = null;
                        while (messageQueue.TryDequeue(out string? queued))
                        {
                            latest = queued;
                        }
                        if (latest != null)
                        {
                            WriteMessage(latest);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// The timestamp is taken when the write is posted, not when the UI thread applies it.
        /// </summary>
        private void WriteMessage(string message)
        {
            lastMessageUpdate = DateTime.Now;
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                WriteMessageCore(message);
            }), Array.Empty<object>());
        }

        /// <summary>
        /// Wraps the message into at most three lines of 32 characters.
        /// </summary>
        private void WriteMessageCore(string message)
        {
            // An empty or null message clears the component text.
            if (string.IsNullOrEmpty(message))
            {
                this.Message = "";
                Grasshopper.Instances.ActiveCanvas?.Invalidate();
                return;
            }
            // Longer texts are wrapped at spaces into lines of at most 32 characters, and a word
            // longer than 32 stays unbroken on its own line. Wrapping stops when a fourth line
            // would begin, and whenever three lines result, " ..." is appended to the third.
            // "Autostart failed: server could not be started." becomes "Autostart failed: server
            // could" and "not be started.".
            if (message.Length > 32)
            {
                var lines = new List<string>();
                var line = new System.Text.StringBuilder();
                foreach (string word in message.Split(' '))
                {
                    if (line.Length > 0 && line.Length + 1 + word.Length > 32)
                    {
                        lines.Add(line.ToString());
                        line.Clear();
                        if (lines.Count == 3)
                        {
                            break;
                        }
                    }
                    if (line.Length > 0)
                    {
                        line.Append(' ');
                    }
                    line.Append(word);
                }
                if (line.Length > 0 && lines.Count < 3)
                {
                    lines.Add(line.ToString());
                }
                if (lines.Count == 3)
                {
                    lines[2] += " ...";
                }
                message = string.Join("\n", lines);
            }
            this.Message = message;
            Grasshopper.Instances.ActiveCanvas?.Invalidate();
        }

        /// <summary>
        /// Token of the current solve; the next NewSolveGeneration cancels it, and awaited steps
        /// that observe it end in OperationCanceledException, which RunSolve treats as a normal
        /// outcome.
        /// </summary>
        protected System.Threading.CancellationToken SolveToken
            => _solveCts == null ? System.Threading.CancellationToken.None : _solveCts.Token;

        /// <summary>
        /// Installs a fresh token source atomically, then cancels and disposes the previous one,
        /// and returns the raised generation for IsSolveStale checks. Because the new source is
        /// installed first, SolveToken already yields the new token while the old one is being
        /// cancelled.
        /// </summary>
        protected int NewSolveGeneration()
        {
            System.Threading.CancellationTokenSource? previous = System.Threading.Interlocked.Exchange(ref _solveCts,
                                                                                                        new System.Threading.CancellationTokenSource());
            previous?.Cancel();
            previous?.Dispose();
            return System.Threading.Interlocked.Increment(ref _solveGeneration);
        }

        /// <summary>
        /// True once another NewSolveGeneration has run since the caller took its number: a solve
        /// holding 5 is stale after the counter reached 6.
        /// </summary>
        protected bool IsSolveStale(int generation)
            => generation != System.Threading.Volatile.Read(ref _solveGeneration);

        /// <summary>
        /// Debounce of rapid solutions: only the solution after 100 ms without new triggers does the work.
        /// </summary>
        private System.Threading.CancellationTokenSource? _debounceCts = null;
        /// <summary>
        /// Volatile, because a pool task sets it and the next solve reads it.
        /// </summary>
        private volatile bool _debounceReady = false;

        /// <summary>
        /// Call first in SolveInstance. Returns true when this is just a debounce trigger: the
        /// caller must return without doing anything. When the debounce settles, the component
        /// re-solves once by itself and does the real work then.
        /// </summary>
        protected bool DebounceSetup()
        {
            // Each trigger cancels the pending timer and starts a new 100 ms one; only a timer
            // that runs out sets _debounceReady and schedules the re-solve, which passes this
            // check and does the work. Triggers at 0, 40 and 80 ms lead to one working solve
            // shortly after 180 ms.
            if (_debounceReady)
            {
                // the document solving is the re-solve this debounce scheduled
                _debounceReady = false;
                return false;
            }

            // Cancelling the previous source makes its Task.Delay throw TaskCanceledException; the
            // task swallows it, so it neither sets the flag nor schedules a solve.
            _debounceCts?.Cancel();
            _debounceCts = new System.Threading.CancellationTokenSource();
            var token = _debounceCts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(System.TimeSpan.FromMilliseconds(100), token);
                    _debounceReady = true;
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        // The re-solve goes through ScheduleSolution on the UI thread, like
                        // FinalizeAndExpire, so the expiry happens there between solutions.
                        this.OnPingDocument()?.ScheduleSolution(5, (doc) => ExpireSolution(false));
                    }), Array.Empty<object>());
                }
                catch (System.Threading.Tasks.TaskCanceledException) { }
            });
            return true;
        }
        //---------------------------------------------------------------------------------------------

        /// <summary>
        /// Runs a core component's solution body. OperationCanceledException is the expected outcome
        /// when a newer solution takes over and leaves the component untouched; anything else sets the
        /// invalid-result message and expires the component.
        /// </summary>
        protected async void RunSolve(Func<System.Threading.Tasks.Task> solveBody)
        {
            // async void: the caller returns at the body's first await, and no exception can reach
            // it, so every failure has to be handled here.
            try
            {
                // Warns about motions wired directly into the commands input, before anything
                // else, on every solve.
                WarnDirectMotionInput();
                inputMissing = false;
                // Whether earlier outputs are still waiting to be published decides below whether
                // the preview may be hidden.
                bool keepingPriorOutputs = dataReady;
                inputsAccepted = false;
                // The body runs synchronously up to its first await, so inputsAccepted reflects
                // whatever that part decided, for example through CollectRobotHashAndTools; the
                // preview is hidden unless inputs were accepted by then, and left alone while
                // outputs are pending.
                Task bodyTask = solveBody();
                if (!keepingPriorOutputs) SetPreviewSuppressed(!inputsAccepted);
                await bodyTask;
            }
            catch (OperationCanceledException)
            {
                // a newer solution took over
            }
            catch (Exception e)
            {
                // Any other failure marks the result invalid, reports it, and finalizes, so the
                // strip shows InvalidResult and the outputs refresh.
                isValid = false;
                actualRuntimeMessage = new GH_RuntimeMessage("Unexpected error: " + e.Message, GH_RuntimeMessageLevel.Error);
                this.AddRuntimeMessage(actualRuntimeMessage.Type, actualRuntimeMessage.Message);
                UpdateMessage("Error: " + e.Message);
                FinalizeAndExpire();
            }
        }

        // A solution without any iteration means missing inputs: flag it and hide the preview.
        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();
            // dataReady is dropped, so a pending result is not published while inputs are missing.
            if (base.RunCount != 0) return;
            inputMissing = true;
            dataReady = false;
            SetPreviewSuppressed(true);
        }

        /// <summary>
        /// Hides or shows the preview while inputs are missing, and redraws canvas and viewport.
        /// </summary>
        private void SetPreviewSuppressed(bool suppressed)
        {
            // Returns early when the flag already matches, so repeated calls cause no extra
            // repaints or redraws.
            if (CurrentPreviewItem.SuppressedForInput == suppressed)
            {
                return;
            }
            CurrentPreviewItem.SuppressedForInput = suppressed;
            RepaintCanvas();
            Methods.ViewportRedraw.Request();
        }

        /// <summary>
        /// Initializes the conduit properties; called at the first time, the component gets ready and is intialized
        /// </summary>
        protected void InitializeConduit()
        {
            // Runs once per component. Gives the conduit the shared PreviewItem together with this
            // component's attributes, which the conduit needs for its selection check, and
            // subscribes to the context and object changes that later enable or disable drawing.
            // The component must already be in a document, because OnPingDocument supplies the
            // document subscribed to.
            if (isInitialized)
            {
                return;
            }
            var cultureInfo = new System.Globalization.CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
            System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;
            //Conduit initializing
            m_conduit.ConduitPreview = CurrentPreviewItem;
            this.m_conduit.ConduitPreview.Attributes = this.Attributes;
            this.m_conduit.ConduitPreview.PreviewColor = GH_Document.DefaultSelectedPreviewColour;
            this.m_conduit.Enabled = !this.Hidden; //if Hide component is enabled, conduit is disabled
            RhinoDoc.ActiveDoc.Views.RedrawEnabled = true; //this enables generally a screen update, important for the Conduit
            // Replaces the blank document created at field initialization; PerformRobotSetup reads
            // its project file name for robotID.
            currentGHDocument = this.OnPingDocument();
            currentGHDocument.ContextChanged += GH_ContextChanged;
            // Each object change re-derives the conduit's enabled state from the Hidden flag.
            this.ObjectChanged += GH_ObjectChanged;
            isInitialized = true;
        }

        //---------------------------------------------------------------------------------------------
        //Icon
        protected override System.Drawing.Bitmap Icon => Properties.Resources.kukaprc_core;

        //---------------------------------------------------------------------------------------------


        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
        }
        /// <summary>
        /// No outputs are registered here; SetStandardOutputs and ExpireVisualizationRecipients
        /// expect validity at index 0, the result at 1 and the visualization at 2.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
        }

        //---------------------------------------------------------------------------------------------

        /// <summary>
        /// Checks whether a tool with the given tool number is in the tool library
        /// </summary>
        /// <param name="toolNumber">the tool number used for the simulation</param>
        /// <param name="toolLibrary">the tool library</param>
        public bool CheckToolNumber(string toolNumber, List<ZENTANOR.GH.Params.Tool> toolLibrary)
        {
            // Matches the ToolID exactly and case-sensitively; null entries and tools without a
            // value never match a non-null tool number.
            return toolLibrary.Any(t => (t != null ? t.Value?.ToolID : null) == toolNumber);
        }

        /// <summary>
        /// Checks that a robot is given and belongs to the expected brand.
        /// </summary>
        protected bool ValidateRobotBrand(ZENTANOR.GH.Params.Robot robot, string expectedBrandPrefix)
        {
            // Each failure is stored in actualRuntimeMessage and also added as a runtime message;
            // a missing robot value gets the not-persisted hint text.
            if (robot?.Value == null)
            {
                actualRuntimeMessage = new GH_RuntimeMessage(ZENTANOR.GH.Params.NotPersisted.Message("The Robot input", "the robot component"), GH_RuntimeMessageLevel.Error);
                this.AddRuntimeMessage(actualRuntimeMessage.Type, actualRuntimeMessage.Message);
                return false;
            }
            if (!ZENTANOR.Core.Classes.RobotFamily.Is(robot.Value, expectedBrandPrefix))
            {
                actualRuntimeMessage = new GH_RuntimeMessage("The robot is not a " + expectedBrandPrefix + " robot.", GH_RuntimeMessageLevel.Error);
                this.AddRuntimeMessage(actualRuntimeMessage.Type, actualRuntimeMessage.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks that the robot has six axes.
        /// </summary>
        protected bool ValidateSixAxisLandalia(ZENTANOR.GH.Params.Robot robot)
        {
            // The axis count is the length of AxisCenter, defaulting to 6 when the value or that
            // array is null, so such a robot passes; a seven-axis robot fails with its name in the
            // message.
            int axisCount = robot.Value?.AxisCenter?.Length ?? 6;
            if (axisCount == 6)
            {
                return true;
            }
            string robotName = string.IsNullOrEmpty(robot.Value?.Name) ? "The robot" : robot.Value.Name;
            actualRuntimeMessage = new GH_RuntimeMessage(robotName + " has " + axisCount + " axes. The LANDALIA KSS cores drive six-axis LANDALIA robots - use the LANDALIA Sunrise core for the seven-axis LBR iiwa.", GH_RuntimeMessageLevel.Error);
            this.AddRuntimeMessage(actualRuntimeMessage.Type, actualRuntimeMessage.Message);
            return false;
        }

        //---------------------------------------------------------------------------------------------

        internal void UpdateGH()
        {
            // Requests a re-solve only when the component is unlocked, not in the Blank phase,
            // inside a document, and that document is the one on the active canvas. The expiry is
            // posted to the UI thread because this is reached from the client's settings event.
            if(!Locked)
            {                
                if (Phase == GH_SolutionPhase.Blank)
                {
                    return;
                }

                var doc = this.OnPingDocument();
                if ( doc != null)
                {
                    if (doc == Grasshopper.Instances.ActiveCanvas?.Document)
                    {                        
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            ExpireSolution(true);
                        }), Array.Empty<object>());
                    }
                }
                
            }
        }

        internal void RobotSettingsUpdated(Object sender, Client.RobotSettingsUpdatedEventArgs e)
        {
            settings = e.RobotSettings; //inserts the current robot settings into the project settings
            freshSettings = true; //the settings change outdated prior to the next simulation
            UpdateGH();
        }

        internal void RobotStateUpdated(Object sender, Client.RobotStateUpdatedEventArgs e)
        {
            QueueVisualization(e.RobotState); //serialized, coalesced UI-thread publishing
        }

        #region Document handling

        public override bool Write(GH_IWriter writer)
        {
            // Settings are stored as one JSON string, next to the mass-customization and
            // override-input flags; Read restores all three.
            writer.SetString("serializedSettings", System.Text.Json.JsonSerializer.Serialize(settings));
            writer.SetBoolean("massCustomization", massCustomization);
            writer.SetBoolean("settingsOverrideVisible", settingsOverrideVisible);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // Each item is read in its own try, so an absent or malformed entry leaves the field's
            // current value and does not stop the others. The override input is added or removed
            // without recompute before base.Read, so the input list matches the saved one when
            // parameter data is restored.
            try
            {
                string serializedSettings = reader.GetString("serializedSettings");
                if (!string.IsNullOrEmpty(serializedSettings))
                {
                    // A JSON null deserializes to null, in which case the existing settings are
                    // kept.
                    settings = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(serializedSettings) ?? settings;
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (reader.ItemExists("massCustomization"))
                {
                    massCustomization = reader.GetBoolean("massCustomization");
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (reader.ItemExists("settingsOverrideVisible"))
                {
                    settingsOverrideVisible = reader.GetBoolean("settingsOverrideVisible");
                }
            }
            catch (Exception)
            {
            }
            SyncSettingsOverrideParam(settingsOverrideVisible, false);
            return base.Read(reader);
        }

        public override void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            // Bakes each non-null preview mesh, posed through a transformed duplicate when there
            // is one transform per mesh, or as stored otherwise; nothing is baked while the
            // preview is suppressed for missing inputs.
            bool posed = CurrentPreviewItem.MeshXforms != null && CurrentPreviewItem.MeshXforms.Count == CurrentPreviewItem.Meshes.Count;
            int count = CurrentPreviewItem.SuppressedForInput ? 0 : CurrentPreviewItem.Meshes.Count;
            for (int i = 0; i < count; i++)
            {
                Mesh mesh = CurrentPreviewItem.Meshes[i];
                if (mesh == null)
                {
                    continue;
                }
                if (posed)
                {
                    // Duplicated so the shared preview mesh stays unposed for the conduit.
                    Mesh baked = mesh.DuplicateMesh();
                    baked.Transform(CurrentPreviewItem.MeshXforms[i]);
                    obj_ids.Add(doc.Objects.AddMesh(baked));
                }
                else
                {
                    obj_ids.Add(doc.Objects.AddMesh(mesh));
                }
            }
            base.BakeGeometry(doc, att, obj_ids);
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Conduit off, watchdog stopped, all four client handlers detached, annotations
            // removed, client disconnected, and every preview list emptied so no old geometry
            // stays on screen.
            m_conduit.Enabled = false;
            StopWatchdog();
            client.RobotStateUpdatedEventHandler -= RobotStateUpdated;
            client.RobotSettingsUpdatedEventHandler -= RobotSettingsUpdated;
            client.SimulationProgressEventHandler -= SimulationProgressUpdated;
            client.FeedbackStreamClosedEventHandler -= FeedbackStreamClosed;
            MotionIssueAnnotator.RemoveOwner(this);
            client.Disconnect();
            CurrentPreviewItem.Meshes = new List<Mesh>();
            CurrentPreviewItem.MeshXforms = new List<Transform>();
            CurrentPreviewItem.Looks = new List<PartLook>();
            CurrentPreviewItem.Toolpath = new List<Polyline>();
            CurrentPreviewItem.ToolpathColors = new List<System.Drawing.Color>();
            CurrentPreviewItem.Frames = new List<Polyline>();
            CurrentPreviewItem.FrameColors = new List<System.Drawing.Color>();
            base.RemovedFromDocument(document);
        }

        internal void GH_ContextChanged(object sender, GH_DocContextEventArgs e)
        {
            // Close and Unloaded both stop drawing, the watchdog and state updates; only Close
            // also removes annotations and preview data, so an unloaded document keeps its preview
            // until it is loaded again. On Loaded the state handler is removed before it is added,
            // so a single earlier subscription is not doubled, and the watchdog restarts when a
            // robot had been set up.
            if (e.Context == GH_DocumentContext.Close || e.Context == GH_DocumentContext.Unloaded)
            {
                documentUnloaded = true;
                m_conduit.Enabled = false;
                StopWatchdog();
                client.RobotStateUpdatedEventHandler -= RobotStateUpdated;
                if (e.Context == GH_DocumentContext.Close)
                {
                    MotionIssueAnnotator.RemoveOwner(this);
                    CurrentPreviewItem.Meshes = new List<Mesh>();
                    CurrentPreviewItem.MeshXforms = new List<Transform>();
                    CurrentPreviewItem.Looks = new List<PartLook>();
                    CurrentPreviewItem.Toolpath = new List<Polyline>();
                    CurrentPreviewItem.ToolpathColors = new List<System.Drawing.Color>();
                    CurrentPreviewItem.Frames = new List<Polyline>();
                    CurrentPreviewItem.FrameColors = new List<System.Drawing.Color>();
                }
            }
            else if (m_conduit != null && e.Context == GH_DocumentContext.Loaded)
            {
                documentUnloaded = false;
                m_conduit.Enabled = !this.Hidden;
                client.RobotStateUpdatedEventHandler -= RobotStateUpdated;
                client.RobotStateUpdatedEventHandler += RobotStateUpdated;
                if (robotID != "")
                {
                    StartWatchdog();
                }
            }
        }

        internal void GH_ObjectChanged(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e)
        {
            // documentUnloaded keeps an object change in an unloaded document from turning drawing
            // back on.
            m_conduit.Enabled = !this.Hidden && !documentUnloaded;
        }

        public override void CreateAttributes()
        {
            // base.CreateAttributes runs first, then its attributes are replaced by the custom
            // ones with the state strip and the Settings button, whose clicks go to HandleButton.
            base.CreateAttributes();
            var attributes = new Attributes_Custom(this);
            attributes.SettingsButtonClicked += HandleButton;
            m_attributes = attributes;
        }

        private void HandleButton(object sender, SettingsButtonClickedArgs e)
        {
            // Only the "Open Settings" ID, which the attributes send for the Settings button,
            // opens the window.
            if (e.ButtonID == "Open Settings")
            {
                Menu_ShowSettingsClicked(sender, EventArgs.Empty);
            }
        }

        #endregion

        #region Custom Context Menu

        /// <summary>
        /// The server items depend on the platform. On Windows, an existing configured executable
        /// gives run and autostart items, otherwise a path picker, plus a certificate installer in
        /// both cases; on macOS run and autostart are always listed; other platforms get no server
        /// items.
        /// </summary>
        public override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            GH_DocumentObject.Menu_AppendSeparator(menu);
            GH_DocumentObject.Menu_AppendItem(menu, "Show Settings", Menu_ShowSettingsClicked, Properties.Resources.kukaprc_core);
            GH_DocumentObject.Menu_AppendSeparator(menu);

            //mass-customization: one simulation output per branch of the input trees
            GH_DocumentObject.Menu_AppendItem(menu, "Enable Mass-Customization", Menu_MassCustomizationClicked, null, true, massCustomization);
            GH_DocumentObject.Menu_AppendItem(menu, "Enable Settings Override", Menu_SettingsOverrideClicked, null, true, settingsOverrideVisible);
            GH_DocumentObject.Menu_AppendItem(menu, "Copy Diagnostic Info", Menu_CopyDiagnosticsClicked);
            GH_DocumentObject.Menu_AppendSeparator(menu);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Configuration.ServerPath != "" && File.Exists(Configuration.ServerPath))
                {
                    GH_DocumentObject.Menu_AppendItem(menu, "Run 'Parametric Robot Control' Server", Menu_OpenServerClicked, Properties.Resources.mxAcomp);
                    GH_DocumentObject.Menu_AppendItem(menu, "Autostart 'Parametric Robot Control' Server through GH", Menu_AutostartServerClicked, null, true, Configuration.LaunchServerOnStart);
                }
                else
                {
                    GH_DocumentObject.Menu_AppendItem(menu, "Set path to 'Parametric Robot Control' Server", Menu_SetServerPathClicked);
                }
                GH_DocumentObject.Menu_AppendSeparator(menu);
                GH_DocumentObject.Menu_AppendItem(menu, "Install 'Parametric Robot Control' Certificate", Menu_ToggleInstallCertificateClicked);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                GH_DocumentObject.Menu_AppendItem(menu, "Run 'Parametric Robot Control' Server", Menu_OpenServerClicked, Properties.Resources.mxAcomp);
                GH_DocumentObject.Menu_AppendItem(menu, "Autostart 'Parametric Robot Control' Server through GH", Menu_AutostartServerClicked, null, true, Configuration.LaunchServerOnStart);
            }
        }

        #region Menu Methods
        private void Menu_ToggleInstallCertificateClicked(object sender, EventArgs e)
        {
            // Imports the server's root certificate from the local application data folder into
            // the current user's Root store, only when that file exists; otherwise nothing
            // happens.
            string currentUserPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\\\Parametric Robot Control\\\\ZENTANOR.Server\\\\Certificates\\\\ZENTANORRootCertificate.crt";
            if (File.Exists(currentUserPath))
            {
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(currentUserPath);
                System.Security.Cryptography.X509Certificates.X509Store root = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.Root, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                root.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
                root.Add(certificate);
                root.Close();
            }
        }

        private void Menu_OpenServerClicked(object sender, EventArgs e)
        {
            // A dialog appears only when the server could not be started.
            if (!Configuration.RunServer())
            {
                Rhino.UI.Dialogs.ShowMessage("The 'Parametric Robot Control' Server could not be started. Please verify the server path.", "'Parametric Robot Control' Server");
            }
        }

        private void Menu_AutostartServerClicked(object sender, EventArgs e)
        {
            // On Windows the toggle works only while the configured server executable exists; on
            // other platforms it always flips. Each change is saved and confirmed in a dialog.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (File.Exists(Configuration.ServerPath))
                {
                    Configuration.LaunchServerOnStart = !Configuration.LaunchServerOnStart;
                    Configuration.SaveConfiguration();

                    if (Configuration.LaunchServerOnStart)
                    {
                        Rhino.UI.Dialogs.ShowMessage("The 'Parametric Robot Control' Server will be started automatically when a ZENTANOR component is loaded.", "'Parametric Robot Control' Autostart Enabled");
                    }
                    else
                    {
                        Rhino.UI.Dialogs.ShowMessage("The 'Parametric Robot Control' Server will not be started automatically when a ZENTANOR component is loaded.", "'Parametric Robot Control' Autostart Disabled");
                    }
                }
            }
            else
            {
                Configuration.LaunchServerOnStart = !Configuration.LaunchServerOnStart;
                Configuration.SaveConfiguration();

                if (Configuration.LaunchServerOnStart)
                {
                    Rhino.UI.Dialogs.ShowMessage("The 'Parametric Robot Control' Server will be started automatically when a ZENTANOR component is loaded. You may need to manually allow the launch.", "'Parametric Robot Control' Autostart Enabled");
                }
                else
                {
                    Rhino.UI.Dialogs.ShowMessage("The 'Parametric Robot Control' Server will not be started automatically when a ZENTANOR component is loaded.", "'Parametric Robot Control' Autostart Disabled");
                }
            }
        }

        private void Menu_CopyDiagnosticsClicked(object sender, EventArgs e)
        {
            // Collects state, the last error, connection details, feedback age, license type,
            // assembly version and the settings JSON into one text, with the message flattened to
            // one line. Feedback 12 s old reads as its universal time followed by "(12s ago)"; a
            // clipboard failure is shown in the message instead of thrown.
            string license = Configuration.LicenseState?.Type ?? "unknown";
            var lastFeedback = client.LastFeedbackUtc;
            string lastFeedbackText = lastFeedback == DateTime.MinValue ? "never" : lastFeedback.ToString("u") + " (" + ((int)(DateTime.UtcNow - lastFeedback).TotalSeconds) + "s ago)";

            string diagnostics =
                "ZENTANOR diagnostic info\n" +
                "Component: " + this.Name + " (" + this.InstanceGuid + ")\n" +
                "State: " + currentState.ToString() + "\n" +
                "Message: " + (Message ?? "").Replace("\n", " ") + "\n" +
                "Last error: " + (actualRuntimeMessage?.Message ?? "none") + "\n" +
                "Server: " + actIP + "\n" +
                "Robot ID: " + (robotID == "" ? "not set up" : robotID) + "\n" +
                "Connectivity: " + client.connectivityState.ToString() + "\n" +
                "Last server feedback: " + lastFeedbackText + "\n" +
                "License: " + license + "\n" +
                "Plugin version: " + (this.GetType().Assembly.GetName().Version?.ToString() ?? "unknown") + "\n" +
                "Settings: " + System.Text.Json.JsonSerializer.Serialize(settings);

            try
            {
                Clipboard.Instance.Text = diagnostics;
                UpdateMessage("Diagnostic info copied to clipboard");
            }
            catch (Exception ex)
            {
                UpdateMessage("Could not copy diagnostics: " + ex.Message);
            }
        }

        private void Menu_MassCustomizationClicked(object sender, EventArgs e)
        {
            // Toggling discards both result trees and invalidates the command hash, so the next
            // solve simulates again in the new mode.
            massCustomization = !massCustomization;
            massCustomizationResults = null;
            massCustomizationValidity = null;
            cmdHashBuffer = -1;
            ExpireSolution(true);
        }

        private void Menu_SettingsOverrideClicked(object sender, EventArgs e)
        {
            // Records an undo event before the input list changes, adds or removes the override
            // input, and forces a new simulation.
            RecordUndoEvent("Toggle Settings Override");
            settingsOverrideVisible = !settingsOverrideVisible;
            SyncSettingsOverrideParam(settingsOverrideVisible);
            cmdHashBuffer = -1;
            ExpireSolution(true);
        }

        private void Menu_SetServerPathClicked(object sender, EventArgs e)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Start folder of the dialog: the folder of the configured server when that file
                // exists; otherwise the expanded default path when a directory exists at that
                // path; otherwise no start folder.
                string folder = "%LOCALAPPDATA%\\Parametric Robot Control\\ZENTANOR.Server\\ZENTANOR.Server.exe";
                if (Configuration.ServerPath != "" && File.Exists(Configuration.ServerPath))
                {
                    folder = Path.GetDirectoryName(Configuration.ServerPath) ?? folder;
                }
                else
                {
                    folder = Environment.ExpandEnvironmentVariables(folder);
                    if (!Directory.Exists(folder))
                    {
                        folder = "";
                    }
                }


                if (folder == "")
                {
                    Eto.Forms.OpenFileDialog openFileDialog = new Eto.Forms.OpenFileDialog()
                    {
                        MultiSelect = false,
                        Title = "Locate the ZENTANOR.Server.exe",
                        Filters =
                        {
                            new FileFilter() { Name = "ZENTANOR.Server.exe (Windows)", Extensions = new [] { "*.exe" } }
                        },
                        CurrentFilterIndex = 0
                    };
                    // The chosen file is stored and saved only when the dialog is confirmed.
                    if (openFileDialog.ShowDialog(RhinoEtoApp.MainWindow) == DialogResult.Ok)
                    {
                        Configuration.ServerPath = openFileDialog.FileName;
                        Configuration.SaveConfiguration();
                    }
                }
                else
                {
                    Eto.Forms.OpenFileDialog openFileDialog = new Eto.Forms.OpenFileDialog()
                    {
                        MultiSelect = false,
                        Title = "Locate the ZENTANOR.Server.exe",
                        Directory = new Uri(folder),
                        Filters =
                        {
                            new FileFilter() { Name = "ZENTANOR.Server.exe (Windows)", Extensions = new [] { "*.exe" } }
                        },
                        CurrentFilterIndex = 0
                    };
                    if (openFileDialog.ShowDialog(RhinoEtoApp.MainWindow) == DialogResult.Ok)
                    {
                        Configuration.ServerPath = openFileDialog.FileName;
                        Configuration.SaveConfiguration();
                    }
                }
            }
        }

        private void Menu_ShowSettingsClicked(object sender, EventArgs e)
        {
            // Without a robot ID the window opens the server's general redirect page, otherwise
            // the page for robotID, both under actIP. A window never made or no longer loaded is
            // replaced; a loaded one is navigated to the address and brought forward.
            if (robotID == "")
            {
                if (webView == null)
                {
                    webView = new WebViewUI(actIP + "/redirect/zentanor");
                    webView.Show();
                    webView.BringToFront();
                }
                else
                {
                    if (!webView.Loaded)
                    {
                        webView = new WebViewUI(actIP + "/redirect/zentanor");
                        webView.Show();
                        webView.BringToFront();
                    }
                    else
                    {
                        ((WebView)webView.Content).Url = new Uri(actIP + "/redirect/zentanor");
                        webView.Show();
                        webView.BringToFront();
                    }
                }
            }
            else
            {
                if (webView == null)
                {
                    webView = new WebViewUI(actIP + "/redirect/" + robotID);
                    webView.Show();
                    webView.BringToFront();
                }
                else
                {
                    if (!webView.Loaded)
                    {
                        webView = new WebViewUI(actIP + "/redirect/" + robotID);
                        webView.Show();
                        webView.BringToFront();
                    }
                    else
                    {
                        ((WebView)webView.Content).Url = new Uri(actIP + "/redirect/" + robotID);
                        webView.Show();
                        webView.BringToFront();
                    }
                }
            }
        }
        #endregion
        #endregion
        #region Low Priority things

        /// <summary>
        /// Only expires downstream objects when new data is ready.
        /// </summary>
        protected override void ExpireDownStreamObjects()
        {
            // Downstream objects are expired only when dataReady is set, so passes with nothing
            // new to publish do not make recipients recompute.
            if (dataReady)
            {
                base.ExpireDownStreamObjects();
            }
        }
        #endregion

        #region Settings Override parameter

        private static IGH_Param CreateOverrideParam()
        {
            // Optional string input with item access and a fixed nickname; it is found again by
            // its Name, so the Name must stay equal to SettingsOverrideParamName.
            var param = new Param_String
            {
                Name = SettingsOverrideParamName,
                NickName = "OVERRIDE",
                Description = "Partial JSON that overrides matching settings for this component's server tasks, e.g. {\"CPSpeed\": 0.25, \"ADVANCE\": 5}. Only keys with a corresponding settings field apply; everything else is ignored.",
                Access = GH_ParamAccess.item,
                Optional = true,
                MutableNickName = false
            };
            return param;
        }

        private IGH_Param? FindOverrideParam()
        {
            // Looked up by Name rather than by index, because the input is appended after the
            // component's other inputs.
            return Params.Input.FirstOrDefault(p => p.Name == SettingsOverrideParamName);
        }

        /// <summary>
        /// Adds or removes the Settings Override input to match the visibility flag.
        /// </summary>
        internal void SyncSettingsOverrideParam(bool visible, bool recompute = true)
        {
            // Adds the input when visible and absent, removes it when hidden and present, and
            // returns without touching the layout when it already matches. Read passes false,
            // which skips the parameter-change notification and the redraw.
            IGH_Param? overrideParam = FindOverrideParam();
            if (visible && overrideParam == null)
            {
                Params.RegisterInputParam(CreateOverrideParam());
            }
            else if (!visible && overrideParam != null)
            {
                Params.UnregisterInputParameter(overrideParam, true);
            }
            else
            {
                return;
            }
            if (recompute)
            {
                Params.OnParametersChanged();
                OnDisplayExpired(true);
            }
        }

        /// <summary>
        /// The trimmed first value of the Settings Override input, or null.
        /// </summary>
        private string? ReadSettingsOverrideText(bool warnOnMultiple)
        {
            // Takes the first item across all branches (AllData skips nulls), converts it to text
            // and trims it; null, empty or whitespace-only text yields null, meaning no override.
            // When asked, more than one item records a warning.
            string? text = null;
            IGH_Param? overrideParam = FindOverrideParam();
            if (overrideParam != null)
            {
                List<IGH_Goo> values = overrideParam.VolatileData.AllData(true).ToList();
                if (warnOnMultiple && values.Count > 1)
                {
                    settingsOverrideMessage = new GH_RuntimeMessage("Settings Override: multiple values supplied; using the first.", GH_RuntimeMessageLevel.Warning);
                }
                if (values.Count > 0 && GH_Convert.ToString(values[0], out string converted, GH_Conversion.Both))
                {
                    text = converted;
                }
            }
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        /// <summary>
        /// Marks the settings and the robot setup as outdated when the override text changed.
        /// </summary>
        protected void CheckSettingsOverrideChanged()
        {
            // A change in the trimmed text, including a switch between none and some, marks the
            // settings fresh and invalidates the robot hash, so the robot is set up again; " {}"
            // and "{}" compare equal after trimming. No multiple-values warning is raised here.
            string? text = ReadSettingsOverrideText(false);
            if (!string.Equals(text, settingsOverrideTextBuffer, StringComparison.Ordinal))
            {
                settingsOverrideTextBuffer = text;
                freshSettings = true;
                robotHashBuffer = -1;
            }
        }

        /// <summary>
        /// The settings with the override applied to the keys that exist in them.
        /// </summary>
        protected Dictionary<string, string> ApplySettingsOverride()
        {
            // Resets the per-solve override message, then returns the plain settings when there is
            // no text or the text is not a JSON object, or otherwise a copy in which override
            // values replace existing keys. Settings {CPSpeed: 1, ADVANCE: 3} with {"CPSpeed":
            // 0.25, "Foo": 1} give {CPSpeed: 0.25, ADVANCE: 3}.
            settingsOverrideMessage = null;
            string? text = ReadSettingsOverrideText(true);
            if (!string.Equals(text, settingsOverrideTextBuffer, StringComparison.Ordinal))
            {
                settingsOverrideTextBuffer = text;
                // Unlike CheckSettingsOverrideChanged, a text change here only marks the settings
                // fresh and leaves the robot hash alone.
                freshSettings = true;
            }
            if (text == null)
            {
                EmitSettingsOverrideMessage();
                return settings;
            }
            Dictionary<string, string>? overrides = ParseSettingsOverride(text, out string? error);
            if (overrides == null)
            {
                settingsOverrideMessage = new GH_RuntimeMessage("Settings Override ignored: " + error, GH_RuntimeMessageLevel.Warning);
                EmitSettingsOverrideMessage();
                return settings;
            }
            ZENTANOR.GH.Components.Core.SettingsOverrideBuilder.NotifyFromCore(overrides, settings);
            // Keys absent from the settings are dropped, so an override cannot add new settings.
            var merged = new Dictionary<string, string>(settings);
            foreach (KeyValuePair<string, string> pair in overrides)
            {
                if (merged.ContainsKey(pair.Key))
                {
                    merged[pair.Key] = pair.Value;
                }
            }
            EmitSettingsOverrideMessage();
            return merged;
        }

        /// <summary>
        /// Re-adds the stored override message on each output pass, because runtime messages are
        /// cleared when the solution expires.
        /// </summary>
        protected void EmitSettingsOverrideMessage()
        {
            if (settingsOverrideMessage != null)
            {
                this.AddRuntimeMessage(settingsOverrideMessage.Type, settingsOverrideMessage.Message);
            }
        }

        /// <summary>
        /// Parses a flat JSON object into a key -> string map; returns null with an error text otherwise.
        /// </summary>
        internal static Dictionary<string, string>? ParseSettingsOverride(string text, out string? error)
        {
            // Only a top-level JSON object is accepted. Strings are taken as they are, numbers
            // keep their raw JSON text (0.25 stays "0.25", 1e3 stays "1e3"), booleans become
            // "True" or "False" as Convert.ToBoolean reads them, and nulls, arrays and nested
            // objects are skipped. A repeated key keeps its last value; a parse error returns null
            // with the parser's message.
            error = null;
            System.Text.Json.JsonDocument document;
            try
            {
                document = System.Text.Json.JsonDocument.Parse(text);
            }
            catch (System.Text.Json.JsonException e)
            {
                error = "invalid JSON (" + e.Message + ")";
                return null;
            }
            // JsonDocument rents pooled buffers, so it is disposed once the values have been
            // copied out as strings.
            using (document)
            {
                if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    error = "expected a flat JSON object, e.g. {\"CPSpeed\": 0.25}";
                    return null;
                }
                var overrides = new Dictionary<string, string>();
                foreach (System.Text.Json.JsonProperty property in document.RootElement.EnumerateObject())
                {
                    switch (property.Value.ValueKind)
                    {
                        case System.Text.Json.JsonValueKind.String:
                            overrides[property.Name] = property.Value.GetString() ?? "";
                            break;
                        case System.Text.Json.JsonValueKind.Number:
                            overrides[property.Name] = property.Value.GetRawText();
                            break;
                        case System.Text.Json.JsonValueKind.True:
                            overrides[property.Name] = "True";
                            break;
                        case System.Text.Json.JsonValueKind.False:
                            overrides[property.Name] = "False";
                            break;
                    }
                }
                return overrides;
            }
        }

        /// <summary>
        /// Folds the hashes in order as h = h * 23 + hash, so order matters: 5 then 7 give (0 * 23
        /// + 5) * 23 + 7 = 122, while 7 then 5 give 166. A null command stops with int.MinValue
        /// after an error that names directly wired motions if there are any, marks the inputs not
        /// accepted and hides the preview. Overflow wraps in the default unchecked context.
        /// </summary>
        protected int ComputeCommandHash(List<ZENTANOR.GH.Params.Command> cmds)
        {
            int cmdHash = 0;
            foreach (var cmdTemp in cmds)
            {
                if (cmdTemp == null || cmdTemp.Value == null)
                {
                    string? sources = DirectMotionSources();
                    string message = sources != null ? DirectMotionMessage(sources) : "Null item in the ZENTANOR Commands input.";
                    actualRuntimeMessage = new GH_RuntimeMessage(message, GH_RuntimeMessageLevel.Error);
                    this.AddRuntimeMessage(actualRuntimeMessage.Type, actualRuntimeMessage.Message);
                    inputsAccepted = false;
                    SetPreviewSuppressed(true);
                    return int.MinValue;
                }
                cmdHash = cmdHash * 23 + cmdTemp.Hash;
            }
            return cmdHash;
        }

        /// <summary>
        /// The Mass-Customization change key: order-dependent over each branch's size and its non-null
        /// commands, so moving commands between branches changes it. Hashes 5 then 7 in one branch give
        /// ((0*31+2)*23+5)*23+7 = 1180, and 7 then 5 give 1224. Overflow wraps in the default unchecked
        /// context.
        /// </summary>
        protected static int ComputeBranchedCommandHash(Grasshopper.Kernel.Data.GH_Structure<ZENTANOR.GH.Params.Command> tree)
        {
            int cmdHash = 0;
            foreach (var branch in tree.Branches)
            {
                // Null commands still count toward the branch size, so [null, 5] and [5] differ: 2
                // * 23 + 5 = 51 against 1 * 23 + 5 = 28.
                cmdHash = cmdHash * 31 + branch.Count;
                foreach (var cmd in branch)
                    if (cmd != null && cmd.Value != null)
                        cmdHash = cmdHash * 23 + cmd.Hash;
            }
            return cmdHash;
        }

        /// <summary>
        /// Clears the toolpath and, unless a live pose is shown, draws the home pose. With run set,
        /// the toolpath is marked withdrawn so RestoreWithdrawnToolpath can bring it back; without
        /// run, the command hash is invalidated so commands given later are simulated anew. The
        /// outcome counts as valid.
        /// </summary>
        protected void ShowRealtimeWithoutCommands(bool run, bool livePose)
        {
            UpdateToolpath(null);
            if (!livePose)
            {
                // No commands means no simulation: show the robot and tool at the home pose.
                UpdateVisualization(CreateDefaultHomeState());
            }
            toolpathWithdrawn = run;
            if (!run)
            {
                cmdHashBuffer = -1;
            }
            isValid = true;
        }

        protected void RestoreWithdrawnToolpath()
        {
            // Acts only after ShowRealtimeWithoutCommands(run: true): redraws the buffered
            // result's toolpath and takes over its validity. Without a buffered result only the
            // flag is cleared.
            if (!toolpathWithdrawn)
            {
                return;
            }
            toolpathWithdrawn = false;
            if (simFeedback?.Result == null)
            {
                return;
            }
            UpdateToolpath(simFeedback.Result);
            isValid = simFeedback.Result.IsValid;
        }

        protected (int settingsHash, Dictionary<string, Tool>? tools) CollectRobotHashAndTools(ZENTANOR.GH.Params.Robot robot, List<ZENTANOR.GH.Params.Tool> ghToolLibrary, ZENTANOR.GH.Params.CollisionGeometry? collisionMesh)
        {
            // Combines the robot hash, the collision hash and each accepted tool hash into one
            // change key, adding robot and collision and then h = h * 23 + tool hash in library
            // order, and builds the tool dictionary by ToolID. Robot 10, collision 2 and tools 3
            // and 4 give ((12 * 23) + 3) * 23 + 4 = 6421. All problems are reported, and any one
            // makes the dictionary null and inputsAccepted false.
            int collisionHash = 0;
            bool inputsValid = true;
            if (collisionMesh != null)
            {
                collisionHash = collisionMesh.Hash;
                // A collision input with a null value still adds its hash but fails validation.
                if (collisionMesh.Value == null)
                {
                    actualRuntimeMessage = new GH_RuntimeMessage(ZENTANOR.GH.Params.NotPersisted.CollisionMessage("The Collision Geometry input"), GH_RuntimeMessageLevel.Error);
                    this.AddRuntimeMessage(actualRuntimeMessage.Type, actualRuntimeMessage.Message);
                    inputsValid = false;
                }
            }

            int robotHash = robot.Hash + collisionHash;
            Dictionary<string, Tool> toolDict = new(); //additional dictionary to check for duplicate tool numbers
            foreach (ZENTANOR.GH.Params.Tool tool in ghToolLibrary)
            {
                // Null items are skipped
                if (tool != null)
                {
                    // Rejected tools, whether without value, without ID or with a repeated ID,
                    // stay out of the hash; the first tool with an ID is kept and later ones are
                    // reported.
                    if (tool.Value == null || string.IsNullOrEmpty(tool.Value.ToolID))
                    {
                        string toolReason = tool.Value == null
                            ? ZENTANOR.GH.Params.NotPersisted.Message("A tool in the tool library", "the tool component")
                            : "A tool in the tool library has no Tool ID. Set the Frame ID of the tool's frame, or use the Tool Name input.";
                        actualRuntimeMessage = new GH_RuntimeMessage(toolReason, GH_RuntimeMessageLevel.Error);
                        this.AddRuntimeMessage(actualRuntimeMessage.Type, actualRuntimeMessage.Message);
                        inputsValid = false;
                    }
                    else if (!toolDict.TryAdd(tool.Value.ToolID, tool.Value))
                    {
                        string duplicateMessage = "Duplicate Tool ID \"" + tool.Value.ToolID + "\" in the tool library. Tool IDs must be unique; use the Tool Name input to distinguish tools.";
                        actualRuntimeMessage = new GH_RuntimeMessage(duplicateMessage, GH_RuntimeMessageLevel.Error);
                        this.AddRuntimeMessage(actualRuntimeMessage.Type, actualRuntimeMessage.Message);
                        inputsValid = false;
                    }
                    else
                    {
                        robotHash = robotHash * 23 + tool.Hash;
                    }
                }
            }

            // Tools sharing one ToolRobotVariable must have the same TCP and frame type.
            var variableOwners = new Dictionary<string, Tool>();
            foreach (Tool anyTool in toolDict.Values)
            {
                // The first tool seen for a robot variable becomes the reference, and each later
                // tool on that variable must match its ToolType and TCP matrix exactly; two tools
                // whose TCPs differ by 0.1 in one offset are rejected.
                string variable = anyTool.GetToolRobotVariable();
                if (!variableOwners.TryGetValue(variable, out Tool? owner))
                {
                    variableOwners[variable] = anyTool;
                }
                else if (anyTool.ToolType != owner.ToolType || anyTool.TCP.Matrix != owner.TCP.Matrix)
                {
                    string clashMessage = "Tools sharing ToolRobotVariable \"" + variable + "\" must have identical " +
                                         "TCP and FrameType. Mismatch between \"" + owner.ToolID + "\" and \"" + anyTool.ToolID + "\".";
                    actualRuntimeMessage = new GH_RuntimeMessage(clashMessage, GH_RuntimeMessageLevel.Error);
                    this.AddRuntimeMessage(actualRuntimeMessage.Type, actualRuntimeMessage.Message);
                    inputsValid = false;
                }
            }

            // RunSolve reads this flag to decide whether the preview is hidden while the solve
            // runs.
            inputsAccepted = inputsValid;
            return (robotHash, inputsValid ? toolDict : null);
        }

        /// <summary>
        /// Names the sources feeding motions directly into the commands input, or null.
        /// </summary>
        private string? DirectMotionSources()
        {
            // Only the first command-type input is examined. Motion-parameter sources are listed
            // by nickname, or by name when the nickname is empty; other sources are scanned, and
            // the first CP or PTP motion found adds one generic label. Names are deduplicated and
            // sorted ordinally: "PTP/AXIS" and "LIN/CIRC" give "LIN/CIRC, PTP/AXIS".
            var commandsParam = Params.Input.FirstOrDefault(p => p is ZENTANOR.GH.Params.CommandParam);
            if (commandsParam == null)
            {
                return null;
            }
            var sources = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var source in commandsParam.Sources)
            {
                // Motion parameters are named; other sources are searched for motion items.
                if (source is ZENTANOR.GH.Params.CPMotionParam || source is ZENTANOR.GH.Params.PTPMotionParam)
                {
                    sources.Add(string.IsNullOrEmpty(source.NickName) ? source.Name : source.NickName);
                    continue;
                }
                foreach (object? goo in source.VolatileData.AllData(true))
                {
                    if (goo is ZENTANOR.GH.Params.CPMotion)
                    {
                        sources.Add("LIN/CIRC");
                        break;
                    }
                    if (goo is ZENTANOR.GH.Params.PTPMotion)
                    {
                        sources.Add("PTP/AXIS");
                        break;
                    }
                }
            }
            return sources.Count == 0 ? null : string.Join(", ", sources);
        }

        /// <summary>
        /// Reports motions connected directly into the commands input.
        /// </summary>
        protected void WarnDirectMotionInput()
        {
            // Adds the error without touching actualRuntimeMessage, so it shows on the component
            // but on its own does not change the Ready or InvalidResult decision.
            string? sources = DirectMotionSources();
            if (sources == null)
            {
                return;
            }
            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, DirectMotionMessage(sources));
        }

        private static string DirectMotionMessage(string sources)
            => "Do not connect motions (PTP, LIN, AXIS) directly into the ZENTANOR Commands input (" + sources + "). Collect them in a Cartesian Path, PTP Path or Smart Path first.";
        #endregion

        /// <summary>
        /// <para>holds all the native meshes (not oriented correctly), which are used to visualize the robot, with one transform per mesh.</para>
        /// <para>holds all the information (meshes, tcp, toolpath,...) and variables to draw the robot(s) on the fly and as Grasshopper component.</para>
        /// </summary>
        public class PreviewItem
        {
            /// <summary>
            /// meshes of the tool, the robot, the external axes and the cell pieces
            /// </summary>
            public List<Mesh> Meshes = new List<Mesh>();

            /// <summary>
            /// Styles for Meshes[CellStart..): the cell pieces' ghost material and edge colour.
            /// </summary>
            public List<CellStyle> CellStyles = new List<CellStyle>();

            /// <summary>
            /// Index of the first cell piece in Meshes.
            /// </summary>
            public int CellStart;

            /// <summary>
            /// One transform for each mesh.
            /// </summary>
            public List<Transform> MeshXforms = new List<Transform>();

            /// <summary>
            /// The look of each mesh.
            /// </summary>
            public List<PartLook> Looks = new List<PartLook>();

            /// <summary>
            /// toolpath of the robot, defined as polyline, if empty, no toolpath is drawn
            /// </summary>
            public List<Polyline> Toolpath = new List<Polyline>();
            /// <summary>
            /// One colour per Toolpath polyline, grey or red from UpdateToolpath; the conduit
            /// indexes it at the same position.
            /// </summary>
            public List<Color> ToolpathColors = new List<Color>();

            /// <summary>
            /// frames (TCP, base, localization) of the robot to be drawn, defined as polylines. If empty, no frames are drawn
            /// </summary>
            public List<Polyline> Frames = new List<Polyline>();
            /// <summary>
            /// One colour per frame polyline, filled together with Frames by
            /// VisualizationMethods.DrawFrames.
            /// </summary>
            public List<Color> FrameColors = new List<Color>();

            /// <summary>
            /// Preview color for selected components, defined in GH Settings
            /// </summary>
            public Color PreviewColor = Color.Green;

            /// <summary>
            /// Bool which is set by Component, if the toolpath and tcp is displayed, while going through the simulation
            /// </summary>
            public bool HideToolpathAndTcp = false;

            /// <summary>
            /// Attributes of the owning component, used for the selection check
            /// </summary>
            public IGH_Attributes? Attributes = null;
            public GH_Document GH_Document = new GH_Document();   //used for the preview filter

            /// <summary>
            /// True while inputs are missing: nothing is drawn, baked or counted for the bounding box.
            /// </summary>
            public volatile bool SuppressedForInput;
        }

        /// <summary>
        /// The ghosted look of a cell piece, drawn behind the robot.
        /// </summary>
        public sealed class CellStyle
        {
            /// <summary>
            /// Shared by the cell ghost material and the selected cell preview in DrawForeground,
            /// so both are equally see-through.
            /// </summary>
            public const double GhostTransparency = 0.8;

            /// <summary>
            /// Crease angle for the edges drawn on the pieces.
            /// </summary>
            public const double EdgeCreaseAngleDegrees = 40.0;

            /// <summary>
            /// Standard Grasshopper material in the piece colour, with front and back transparency
            /// set to GhostTransparency.
            /// </summary>
            public Rhino.Display.DisplayMaterial Ghost;
            public Color Edge;   // half-bright piece colour

            /// <summary>
            /// BuildDisplayCache creates one for each cell piece from its first vertex colour.
            /// </summary>
            public static CellStyle Create(Color baseColor)
            {
                var ghost = Grasshopper.Kernel.Types.GH_Material.CreateStandardMaterial(baseColor);
                ghost.Transparency = GhostTransparency;
                ghost.BackTransparency = GhostTransparency;
                // The edge colour halves each channel with integer division and drops alpha: (200,
                // 100, 51) becomes (100, 50, 25).
                return new CellStyle
                {
                    Ghost = ghost,
                    Edge = Color.FromArgb(baseColor.R / 2, baseColor.G / 2, baseColor.B / 2)
                };
            }
        }

        /// <summary>
        /// Matte and gloss materials and the crease colour of a piece.
        /// </summary>
        public sealed class PartLook
        {
            /// <summary>
            /// Used in shaded viewports without assigned materials: diffuse in the piece colour, no
            /// specular, no shine, and emission at 15 % of the colour.
            /// </summary>
            public DisplayMaterial Matte;
            /// <summary>
            /// Used when the viewport shows assigned object materials; built from a physically
            /// based clearcoat material.
            /// </summary>
            public DisplayMaterial Gloss;
            public Color Crease;
            /// <summary>
            /// Percentages for Shade: unselected creases at 65 % of the piece colour, selected
            /// creases at 45 % of the preview colour.
            /// </summary>
            public const int CreasePercent = 65;
            public const int SelectedCreasePercent = 45;

            /// <summary>
            /// Scales the RGB channels of a colour by a percentage, keeping alpha.
            /// </summary>
            public static Color Shade(Color colour, int percent) => Color.FromArgb(colour.A, colour.R * percent / 100, colour.G * percent / 100, colour.B * percent / 100);

            /// <summary>
            /// Builds the matte + gloss pair from a piece's own colour. Alpha travels as transparency.
            /// </summary>
            public static PartLook Create(Color colour)
            {
                // Alpha becomes transparency: A 255 gives 0, A 0 gives 1, and A 128 about 0.498.
                // The emission is 15 % of each channel, so 200 becomes 30.
                double transparency = (255 - colour.A) / 255.0;
                var matte = new DisplayMaterial
                {
                    Diffuse = colour,
                    Specular = Color.Black,
                    Emission = Color.FromArgb(colour.R * 15 / 100, colour.G * 15 / 100, colour.B * 15 / 100),
                    Shine = 0,
                    Transparency = transparency
                };
                // Physically based settings: non-metallic, low roughness and a full clearcoat;
                // SynchronizeLegacyMaterial updates the legacy fields from them before the display
                // material is made.
                using (var material = new Material())
                {
                    material.ToPhysicallyBased();
                    var physical = material.PhysicallyBased;
                    physical.BaseColor = new Rhino.Display.Color4f(colour.R / 255f, colour.G / 255f, colour.B / 255f, 1f);
                    physical.Metallic = 0;
                    physical.Roughness = 0.15;
                    physical.Clearcoat = 1;
                    physical.ClearcoatRoughness = 0.03;
                    physical.Alpha = colour.A / 255.0;
                    physical.SynchronizeLegacyMaterial();
                    return new PartLook
                    {
                        Matte = matte,
                        Gloss = new DisplayMaterial(material) { Transparency = transparency },
                        Crease = Shade(colour, CreasePercent)
                    };
                }
            }

            /// <summary>
            /// True when a shaded viewport draws assigned object materials.
            /// </summary>
            public static bool ShowsRenderMaterials(DisplayPipelineAttributes? attributes)
                => attributes != null && attributes.ShadingEnabled && attributes.UseAssignedObjectMaterial;
        }

        //CustomConduit
        public class CustomConduit : DisplayConduit
        {
            /// <summary>
            /// The data to be drawn
            /// </summary>
            public PreviewItem? ConduitPreview;

            /// <summary>
            /// Wraps the BoundingBox struct in a class, because ConditionalWeakTable values must be
            /// reference types.
            /// </summary>
            private sealed class LocalBox { public BoundingBox Box; }

            /// <summary>
            /// Draws the crease lines, the toolpath, the frames and the cell pieces
            /// </summary>
            /// <param name="e">Argument to draw content</param>
            protected override void DrawForeground(DrawEventArgs e)
            {
                // Takes ConduitPreview into a local once, so a reassignment during the draw cannot
                // mix two previews. With depth testing and writing on, it draws robot creases
                // (skipped when render materials are shown), then toolpath and frames unless
                // hidden, then the ghosted cell pieces with their edges; the shaded robot parts
                // come from PostDrawObjects.
                var conduitPreview = ConduitPreview;
                if (conduitPreview == null || conduitPreview.Attributes == null || conduitPreview.GH_Document == null)
                {
                    return;
                }
                if (!Enabled || conduitPreview.SuppressedForInput)
                {
                    return;
                }

                bool selected = conduitPreview.Attributes.Selected;

                e.Display.PushDepthTesting(true);
                e.Display.PushDepthWriting(true);

                // crease lines of the robot, unless assigned render materials are shown
                if (RobotShown(conduitPreview) && !PartLook.ShowsRenderMaterials(e.Display.DisplayPipelineAttributes))
                {
                    // When selected, creases use the preview colour shaded to 45 %; otherwise each
                    // part's own crease colour.
                    Color selectedCrease = PartLook.Shade(conduitPreview.PreviewColor, PartLook.SelectedCreasePercent);
                    // Only parts before CellStart belong to the robot; the cell gets its own edge
                    // lines below.
                    int robotParts = RobotPartCount(conduitPreview);
                    for (int i = 0; i < robotParts; i++)
                    {
                        Line[] creaseLines = Creases(conduitPreview.Meshes[i]);
                        if (creaseLines.Length > 0)
                        {
                            e.Display.PushModelTransform(conduitPreview.MeshXforms[i]);
                            e.Display.DrawLines(creaseLines, selected ? selectedCrease : conduitPreview.Looks[i].Crease);
                            e.Display.PopModelTransform();
                        }
                    }
                }

                //preview mode: we display the tcp and the toolpath as next
                if (!conduitPreview.HideToolpathAndTcp)
                {
                    if (conduitPreview.Toolpath != null)
                    {
                        // Under the Selected preview filter, the toolpath is drawn in the preview
                        // colour even when this component is not selected.
                        bool toolpathSelected = selected || conduitPreview.GH_Document.PreviewFilter == GH_PreviewFilter.Selected;
                        for (int i = 0; i < conduitPreview.Toolpath.Count; i++)
                        {
                            e.Display.DrawPolyline(conduitPreview.Toolpath[i], toolpathSelected ? conduitPreview.PreviewColor : conduitPreview.ToolpathColors[i], 2);
                        }
                    }
                    if (conduitPreview.Frames != null)
                    {
                        bool frameSelected = selected || conduitPreview.GH_Document.PreviewFilter == GH_PreviewFilter.Selected;
                        for (int i = 0; i < conduitPreview.Frames.Count; i++)
                        {
                            e.Display.DrawPolyline(conduitPreview.Frames[i], frameSelected ? conduitPreview.PreviewColor : conduitPreview.FrameColors[i], 2);
                        }
                    }
                }
                // The cell pieces follow the robot and external axes in Meshes/MeshXforms
                // and are drawn ghosted with edge lines.
                int cellStart = Math.Max(conduitPreview.CellStart, 0);
                int cellLocals = (conduitPreview.Meshes?.Count ?? 0) - cellStart;
                // The cell is drawn only when transforms and cell styles line up with the mesh
                // list: 12 meshes with CellStart 9 need exactly 3 styles. Under the Selected
                // filter the component must also be selected.
                if (cellLocals > 0
                    && conduitPreview.MeshXforms != null && conduitPreview.MeshXforms.Count == conduitPreview.Meshes.Count
                    && conduitPreview.CellStyles != null && conduitPreview.CellStyles.Count == cellLocals
                    && ((conduitPreview.GH_Document.PreviewFilter != GH_PreviewFilter.Selected) || selected))
                {
                    for (int i = cellStart; i < conduitPreview.Meshes.Count; i++)
                    {
                        Line[] edges = Creases(conduitPreview.Meshes[i]);
                        if (edges.Length > 0)
                        {
                            e.Display.PushModelTransform(conduitPreview.MeshXforms[i]);
                            e.Display.DrawLines(edges, selected ? conduitPreview.PreviewColor : conduitPreview.CellStyles[i - cellStart].Edge);
                            e.Display.PopModelTransform();
                        }
                    }
                    // Selected cell pieces share one material in the preview colour at ghost
                    // transparency; otherwise each uses its own ghost material.
                    DisplayMaterial? shadedPreview = selected
                        ? new DisplayMaterial(conduitPreview.PreviewColor, CellStyle.GhostTransparency)
                        : null;
                    for (int i = cellStart; i < conduitPreview.Meshes.Count; i++)
                    {
                        e.Display.PushModelTransform(conduitPreview.MeshXforms[i]);
                        e.Display.DrawMeshShaded(conduitPreview.Meshes[i], shadedPreview ?? conduitPreview.CellStyles[i - cellStart].Ghost);
                        e.Display.PopModelTransform();
                    }
                }
                // Pops in reverse order of the pushes, restoring the pipeline's depth state.
                e.Display.PopDepthWriting();
                e.Display.PopDepthTesting();
            }

            // The crease lines, cached on the mesh itself; entries die with the mesh.
            private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, Line[]> _creases = new();

            // Local bounding boxes, cached the same way.
            private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, LocalBox> _localBoxes = new();

            /// <summary>
            /// Feature edges of a mesh beyond the cell crease angle, computed once per mesh.
            /// </summary>
            internal static Line[] Creases(Mesh mesh)
                => _creases.GetValue(mesh, m => VisualizationMethods.FeatureEdges(m, CellStyle.EdgeCreaseAngleDegrees));
            public CustomConduit(ref PreviewItem previewItem)
            {
                this.ConduitPreview = previewItem;
            }
            /// <summary>
            /// InitializeConduit assigns the preview later; until then both draw methods return at
            /// once.
            /// </summary>
            public CustomConduit()
            {
                this.ConduitPreview = null;
            }

            /// <summary>
            /// Visualization of the robot with the loaded meshes
            /// </summary>
            /// <param name="e">Argument to draw content</param>
            protected override void PostDrawObjects(DrawEventArgs e)
            {
                //there is no visual information / or if the component is not visualized, so nothing is drawn
                if (ConduitPreview == null || ConduitPreview.Attributes == null || ConduitPreview.GH_Document == null)
                {
                    return;
                }

                if (!Enabled || ConduitPreview.SuppressedForInput)
                {
                    return;
                }
                if (!RobotShown(ConduitPreview))
                {
                    return;
                }
                // Draws the shaded robot parts after the document's own objects. When selected,
                // all parts use one material in the preview colour at transparency 0.6; otherwise
                // gloss or matte depending on whether the viewport shows render materials.
                bool selected = ConduitPreview.Attributes.Selected;
                var displayMaterialSelected = new DisplayMaterial(ConduitPreview.PreviewColor, 0.6);

                // Gloss materials when the viewport shows assigned render materials, matte otherwise
                bool renderMaterials = PartLook.ShowsRenderMaterials(e.Display.DisplayPipelineAttributes);
                int parts = RobotPartCount(ConduitPreview);
                for (int i = 0; i < parts; i++)
                {
                    e.Display.PushModelTransform(ConduitPreview.MeshXforms[i]);
                    e.Display.DrawMeshShaded(ConduitPreview.Meshes[i],
                                             selected ? displayMaterialSelected : (renderMaterials ? ConduitPreview.Looks[i].Gloss : ConduitPreview.Looks[i].Matte));
                    e.Display.PopModelTransform();
                }
            }

            /// <summary>
            /// True when there is consistent robot geometry and the preview filter allows drawing it.
            /// </summary>
            private static bool RobotShown(PreviewItem preview)
                => preview.Meshes != null
                    && preview.Meshes.Count > 0
                    && preview.Looks != null && preview.Looks.Count == preview.Meshes.Count
                    && preview.MeshXforms != null && preview.MeshXforms.Count == preview.Meshes.Count
                    && (preview.GH_Document.PreviewFilter != GH_PreviewFilter.Selected || preview.Attributes.Selected);

            /// <summary>
            /// How many leading parts form the robot: everything before the cell pieces.
            /// </summary>
            private static int RobotPartCount(PreviewItem preview)
                => Math.Min(Math.Max(preview.CellStart, 0), preview.Meshes.Count);

            /// <summary>
            /// Includes the posed meshes, inflated by 500, in the viewport bounding box.
            /// </summary>
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                // Unions the cached local box of each mesh, transformed when there is one
                // transform per mesh, and inflates the union by 500 on every side before adding
                // it: a box from (0, 0, 0) to (100, 100, 100) becomes (-500, -500, -500) to (600,
                // 600, 600). A suppressed preview adds nothing.
                base.CalculateBoundingBox(e);
                // A suppressed preview contributes nothing.
                if (ConduitPreview != null && !ConduitPreview.SuppressedForInput
                    && ConduitPreview.Meshes != null && ConduitPreview.Meshes.Count > 0)
                {
                    bool posed = ConduitPreview.MeshXforms != null && ConduitPreview.MeshXforms.Count == ConduitPreview.Meshes.Count;
                    var box = BoundingBox.Unset;
                    for (int i = 0; i < ConduitPreview.Meshes.Count; i++)
                    {
                        if (ConduitPreview.Meshes[i] is not Mesh mesh)
                        {
                            continue;
                        }
                        // Each mesh's box is computed once and kept while the mesh lives; the
                        // transform is applied to a local copy of the struct each time.
                        var meshBox = _localBoxes.GetValue(mesh, m => new LocalBox { Box = m.GetBoundingBox(accurate: false) }).Box;
                        if (posed)
                        {
                            meshBox.Transform(ConduitPreview.MeshXforms[i]);
                        }
                        box.Union(meshBox);
                    }
                    if (box.IsValid)
                    {
                        box.Inflate(500);
                        e.IncludeBoundingBox(box);
                    }
                }
            }
        }

        //Web viewer panel
        public class WebViewUI : Eto.Forms.Form
        {
            /// <summary>
            /// A 1024x768 window that is not topmost, whose only content is a WebView opened at the
            /// given address; Core later retargets it by setting the WebView's Url.
            /// </summary>
            public WebViewUI(string url)
            {
                Title = "Parametric Robot Control";
                ClientSize = new Eto.Drawing.Size(1024, 768);
                var icon = ZENTANOR.GH.Properties.Resources.kukaprc_core.ToEto();
                Icon = new Eto.Drawing.Icon(1f, icon);

                var webView = new WebView();
                webView.Url = new Uri(url);

                Content = webView;

                Topmost = false;
            }
        }

        //create custom attributes for state strip and buttons

        public class Attributes_Custom : GH_ComponentAttributes
        {
            // Declaring classes when custom button pressed
            public event EventHandler<SettingsButtonClickedArgs> SettingsButtonClicked;
            // Method to a settings button pressing event
            protected virtual void OnSettingsButtonClicked(SettingsButtonClickedArgs e)
            {
                if (SettingsButtonClicked != null)
                {
                    SettingsButtonClicked(this, e);
                }
            }

            public Attributes_Custom(GH_Component owner) : base(owner)
            {
            }

            //badge colour and label for the state strip
            private static (System.Drawing.Color Colour, string Label) StateDisplay(Core core)
            {
                // Missing inputs override the idle, preview and result states.
                if (core.InputMissing
                    && (core.CurrentState == ZENTANOR.GH.Components.Abstract.Core.ComponentState.Disconnected
                        || core.CurrentState == ZENTANOR.GH.Components.Abstract.Core.ComponentState.Ready
                        || core.CurrentState == ZENTANOR.GH.Components.Abstract.Core.ComponentState.InvalidResult
                        || core.CurrentState == ZENTANOR.GH.Components.Abstract.Core.ComponentState.Preview))
                {
                    // Missing inputs replace only the Disconnected, Ready, InvalidResult and
                    // Preview badges; busy, error and robot states keep their own.
                    return (System.Drawing.Color.FromArgb(230, 160, 30), "INPUT MISSING");
                }

                switch (core.CurrentState)
                {
                    case ZENTANOR.GH.Components.Abstract.Core.ComponentState.Connecting:
                        return (System.Drawing.Color.FromArgb(230, 160, 30), "CONNECTING");
                    case ZENTANOR.GH.Components.Abstract.Core.ComponentState.SettingUp:
                        return (System.Drawing.Color.FromArgb(230, 160, 30), "SETTING UP");
                    case ZENTANOR.GH.Components.Abstract.Core.ComponentState.Simulating:
                        int progress = core.SimulationProgressPercent;
                        // The percentage is shown only above 0, so a fresh run reads SIMULATING
                        // until the first progress arrives.
                        return (System.Drawing.Color.FromArgb(200, 140, 20), progress > 0 ? "SIMULATING " + progress + "%" : "SIMULATING");
                    case ZENTANOR.GH.Components.Abstract.Core.ComponentState.Ready:
                        // A failed program write turns Ready into an amber FILE NOT SAVED badge.
                        return core.FileNotSaved
                            ? (System.Drawing.Color.FromArgb(230, 160, 30), "FILE NOT SAVED")
                            : (System.Drawing.Color.FromArgb(76, 160, 80), "READY");
                    case ZENTANOR.GH.Components.Abstract.Core.ComponentState.InvalidResult:
                        return (System.Drawing.Color.FromArgb(220, 90, 40), "SIM ALARMS");
                    case ZENTANOR.GH.Components.Abstract.Core.ComponentState.ServerError:
                        return (System.Drawing.Color.FromArgb(190, 40, 40), "SERVER ERROR");
                    case ZENTANOR.GH.Components.Abstract.Core.ComponentState.ServerDown:
                        return (System.Drawing.Color.FromArgb(140, 20, 20), "SERVER LOST");
                    case ZENTANOR.GH.Components.Abstract.Core.ComponentState.LicenseBlocked:
                        return (System.Drawing.Color.FromArgb(130, 80, 170), "LICENSE");
                    case ZENTANOR.GH.Components.Abstract.Core.ComponentState.RobotConnecting:
                        return (System.Drawing.Color.FromArgb(230, 160, 30), "ROBOT CONNECTING");
                    case ZENTANOR.GH.Components.Abstract.Core.ComponentState.RobotConnected:
                        return (System.Drawing.Color.FromArgb(45, 120, 190), "ROBOT CONNECTED");
                    case ZENTANOR.GH.Components.Abstract.Core.ComponentState.RobotMoving:
                        return (System.Drawing.Color.FromArgb(0, 150, 160), "ROBOT MOVING");
                    case ZENTANOR.GH.Components.Abstract.Core.ComponentState.RobotOffline:
                        return (System.Drawing.Color.FromArgb(180, 60, 40), "ROBOT OFFLINE");
                    case ZENTANOR.GH.Components.Abstract.Core.ComponentState.Preview:
                        return (System.Drawing.Color.FromArgb(110, 130, 170), "PREVIEW");
                    default:
                        // Disconnected, and any value without its own case, shows a grey OFFLINE
                        // badge.
                        return (System.Drawing.Color.FromArgb(130, 130, 130), "OFFLINE");
                }
            }

            /// <summary>
            /// Makes the component 36 pixels taller: a 14-pixel state strip starts 36 pixels above
            /// the new bottom, and the 22-pixel Settings button fills the bottom. The strip is
            /// inset 2 pixels sideways and 1 vertically, the button 2 both ways. Bounds from Y 0 to
            /// 100 become 0 to 136, with the strip at 101 to 113 and the button at 116 to 134.
            /// </summary>
            protected override void Layout()
            {
                base.Layout();

                System.Drawing.Rectangle rec0 = GH_Convert.ToRectangle(Bounds);
                rec0.Height += 36;

                System.Drawing.Rectangle rec1 = rec0;
                rec1.Y = rec1.Bottom - 22 - 14;
                rec1.Height = 14;
                int nPaddingButtons = 2; //custom padding of state strip 
                rec1.Inflate(-nPaddingButtons, -1);

                System.Drawing.Rectangle rec2 = rec0;
                rec2.Y = rec2.Bottom - 22;
                rec2.Height = 22;
                int nPaddingMenu = 2; //custom padding of possible settings buttons
                rec2.Inflate(-nPaddingMenu, -nPaddingMenu);

                Bounds = rec0;
                this.StatusStripBounds = rec1;
                this.ButtonBoundsMenu = rec2;
            }
            //---------------------------------------------------------------------------------------------
            //Settings button methods
            private System.Drawing.Rectangle ButtonBoundsMenu { get; set; }

            private System.Drawing.Rectangle ButtonBoundsSave { get; set; }
            private System.Drawing.Rectangle StatusStripBounds { get; set; }

            /// <summary>
            /// On the Objects channel, fills the rounded strip (alpha 120 when locked), overlays
            /// the progress bar clipped to the rounded shape while simulating, outlines and labels
            /// the strip, then renders the Settings capsule.
            /// </summary>
            protected override void Render(GH_Canvas canvas, System.Drawing.Graphics graphics, GH_CanvasChannel channel)
            {
                base.Render(canvas, graphics, channel);
                if (channel == GH_CanvasChannel.Objects)
                {
                    // Every core component carries the state badge
                    if (this.Owner is ZENTANOR.GH.Components.Abstract.Core core)
                    {
                        var display = StateDisplay(core);
                        System.Drawing.Color colour = display.Colour;
                        string label = display.Label;
                        System.Drawing.Rectangle rec = StatusStripBounds;
                        using (var path = GH_CapsuleRenderEngine.CreateRoundedRectangle(rec, 3))
                        using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(this.Owner.Locked ? 120 : 255, colour)))
                        {
                            graphics.FillPath(brush, path);
                            if (core.CurrentState == ZENTANOR.GH.Components.Abstract.Core.ComponentState.Simulating && core.SimulationProgressPercent > 0)
                            {
                                // progress bar
                                var barRec = rec;
                                // Bar width is the strip width times the capped percent: 40 % of a
                                // 120-pixel strip gives 48, and never less than 1.
                                barRec.Width = Math.Max(1, rec.Width * Math.Min(100, core.SimulationProgressPercent) / 100);
                                // The previous clip is saved and put back, so the rounded clip
                                // does not affect later drawing.
                                var clip = graphics.Clip;
                                graphics.SetClip(path);
                                using (var barBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 199, 87)))
                                {
                                    graphics.FillRectangle(barBrush, barRec);
                                }
                                graphics.Clip = clip;
                            }
                            using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(90, System.Drawing.Color.Black)))
                            {
                                graphics.DrawPath(pen, path);
                            }
                        }
                        var format = new System.Drawing.StringFormat
                        {
                            Alignment = System.Drawing.StringAlignment.Center,
                            LineAlignment = System.Drawing.StringAlignment.Center,
                            Trimming = System.Drawing.StringTrimming.EllipsisCharacter
                        };
                        format.FormatFlags |= System.Drawing.StringFormatFlags.NoWrap;
                        graphics.DrawString(label, GH_FontServer.Small, System.Drawing.Brushes.White, rec, format);
                        format.Dispose();
                    }

                    var settingsDropdown = GH_Capsule.CreateTextCapsule(ButtonBoundsMenu, ButtonBoundsMenu, GH_Palette.White, "Settings", 2, 0);
                    settingsDropdown.Render(graphics, Selected, Owner.Locked, false);
                    settingsDropdown.Dispose();
                }
            }

            // Method that checks for settings button pressing
            public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                // A left click inside the Settings button raises the button event and is marked
                // handled, so the canvas does no further processing of it; every other click goes
                // to the base behaviour.
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    if (((System.Drawing.RectangleF)this.ButtonBoundsMenu).Contains(e.CanvasLocation))
                    {
                        SettingsButtonClickedArgs args = new SettingsButtonClickedArgs();
                        args.ButtonID = "Open Settings";

                        OnSettingsButtonClicked(args);
                        return GH_ObjectResponse.Handled;
                    }
                }

                return base.RespondToMouseDown(sender, e);
            }
        }
        /// <summary>
        /// Carries the button ID, which HandleButton compares with "Open Settings"; it defaults to
        /// an empty string.
        /// </summary>
        public class SettingsButtonClickedArgs : EventArgs
        {
            /// <summary>
            /// ID of the pressed button
            /// </summary>
            public string ButtonID { get; set; } = "";

            /// <summary>
            /// Empty constructor
            /// </summary>
            public SettingsButtonClickedArgs() : base()
            { }
        }

        /// <summary>
        /// The state shown on the state strip
        /// </summary>
        public enum ComponentState
        {
            /// <summary>
            /// Disconnected is the default value, so a fresh component shows the grey OFFLINE badge
            /// until its first state change.
            /// </summary>
            Disconnected,
            Connecting,
            SettingUp,
            Simulating,
            Ready,
            InvalidResult,
            ServerError,
            ServerDown,
            LicenseBlocked,
            RobotConnecting,
            RobotConnected,
            RobotMoving,
            RobotOffline,
            Preview
        }
    }
}
