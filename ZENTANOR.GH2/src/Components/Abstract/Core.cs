/*
 * Base class for Grasshopper 2 components that drive a robot server through a gRPC client: it
 * connects, sends a robot setup, runs simulation tasks and draws the answered pose, toolpath and
 * cell geometry in the Rhino viewport. Helpers such as EnsureConnection, CollectRobotHashAndTools,
 * PerformRobotSetup, RunTask, UpdateToolpath and SetStandardOutputs form a solve, and hash buffers
 * let a solve skip setup or simulation when inputs are unchanged. PerformRobotSetup fills the mesh
 * buffer, display cache and currentRobot that every later pose render reads, so it must succeed
 * before a server state is drawn. Server events arrive off the UI thread and are coalesced into
 * UI-thread renders that replace the lists of a shared PreviewItem, which the nested CustomConduit
 * reads whenever Rhino draws. Settings, the mass-customization flag and the visibility of an
 * optional JSON override input are stored with the document and restored by the reader
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Globalization;
using System.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Grasshopper2.Components;
using Grasshopper2.Undo;
using Grasshopper2.Doc;
using Grasshopper2.Data;
using Grasshopper2.Display;
using Grasshopper2.UI;
using Grasshopper2.UI.Toolbar;
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using ZENTANOR.GH2.Static;
using ZENTANOR.GH2.Converters;
using ZENTANOR.GH2.Methods;
using ZENTANOR.GRPC.Client;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives.Enums;
using static ZENTANOR.GRPC.Client.Client;
using Eto.Forms;
using Eto.Drawing;
using Rhino.DocObjects;
using Grpc.Core;
using GrasshopperIO;
using ZENTANOR.GH2.Params;
using ZENTANOR.Core.Interfaces;
using ICommand = ZENTANOR.Core.Interfaces.ICommand;
using Tool = ZENTANOR.Core.Classes.Tool;
using Mesh = Rhino.Geometry.Mesh;
using Environment = System.Environment;
using Point3d = Rhino.Geometry.Point3d;
using Control = Eto.Forms.Control;
using Color = System.Drawing.Color;
using Button = Eto.Forms.Button;

namespace ZENTANOR.GH2.Components.Abstract
{
    using Action = System.Action;

    /// <summary>
    /// Implements IRemovalAware so that PrepareForRemoval can detach server and document events,
    /// stop the watchdog, disconnect the client and clear the viewport preview when the component
    /// is deleted.
    /// </summary>
    public abstract class Core : Grasshopper2.Components.Component, IRemovalAware
    {
        protected Core(Grasshopper2.UI.Nomen nomen)
            : base(nomen)
        {
        }

        /// <summary>
        /// Restores the three items that Store writes, each in its own try block, so one unreadable
        /// item does not discard the others; whatever cannot be read keeps the field initialiser's
        /// default.
        /// </summary>
        protected Core(GrasshopperIO.IReader reader)
            : base(reader)
        {
            try
            {
                // HasItem is checked first so that files without the key leave the settings
                // dictionary empty, which lets PerformRobotSetup adopt the server's settings on
                // the first setup.
                if (reader.HasItem("serializedSettings"))
                {
                    var json = reader.String("serializedSettings");
                    if (!string.IsNullOrEmpty(json))
                        settings = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? settings;
                }
            }
            catch { /* malformed settings state keeps the defaults */ }

            try
            {
                // Items absent in older saves keep the defaults above.
                if (reader.HasItem("massCustomization"))
                    massCustomization = reader.Boolean("massCustomization");
            }
            catch { /* item absent in saves from before this state was persisted */ }

            try
            {
                if (reader.HasItem("settingsOverrideVisible"))
                    settingsOverrideVisible = reader.Boolean("settingsOverrideVisible");
            }
            catch { /* item absent in saves from before this state was persisted */ }

            // The graph is the source of truth: a saved override parameter keeps the
            // optional input after a reload, whatever the stored toggle says.
            if (HasOverrideParam())
                settingsOverrideVisible = true;
            else if (settingsOverrideVisible)
                SyncSettingsOverrideParam(true); // re-create the input
        }

        /// <summary>
        /// Writes the keys the reader constructor looks for; renaming any key here without renaming
        /// it there loses that state on reload.
        /// </summary>
        public override void Store(GrasshopperIO.IWriter writer)
        {
            base.Store(writer);
            // Settings are kept as one JSON string so the whole string-to-string dictionary is
            // stored as a single item.
            writer.String("serializedSettings", System.Text.Json.JsonSerializer.Serialize(settings));
            writer.Boolean("massCustomization", massCustomization);
            writer.Boolean("settingsOverrideVisible", settingsOverrideVisible);
        }

        // Only the first instance to run reads the configuration.
        static int firstRunFlag = 1;
        /// <summary>
        /// Interlocked.Exchange sets the shared flag to 0 and returns the previous value, so across
        /// every Core-derived instance in the process exactly one caller sees 1 and gets true, even
        /// when two solves race.
        /// </summary>
        private static bool ClaimFirstRun() => Interlocked.Exchange(ref firstRunFlag, 0) == 1;

        /// <summary>
        /// Builds a shaded material whose emission is 30% of each channel and whose transparency
        /// comes from alpha; for example colour (A 128, R 200, G 100, B 0) gives emission (128, 60,
        /// 30, 0) and transparency (255 - 128) / 255, about 0.5.
        /// </summary>
        internal static Rhino.Display.DisplayMaterial CreateShadedMaterial(Color colour)
        {
            var material = new Rhino.Display.DisplayMaterial();
            material.Diffuse = colour;
            material.Specular = Color.White;
            material.Emission = Color.FromArgb(colour.A,
                Convert.ToInt32(colour.R * .3),
                Convert.ToInt32(colour.G * .3),
                Convert.ToInt32(colour.B * .3));
            material.Shine = .5;
            material.Transparency = (255 - colour.A) / (double)255;
            return material;
        }

        // Per-tool display copies; rebuilt only when the source dictionary is replaced.
        internal void EnsureToolDisplayCache()
        {
            // The cache is rebuilt only when nativeToolDictionary is a different instance than the
            // one it was built from; adding meshes to the same dictionary in place does not
            // refresh it, so callers replace the dictionary instead.
            if (ReferenceEquals(toolDisplayCacheSource, nativeToolDictionary))
                return;
            var cache = new Dictionary<string, List<ToolDisplayPart>>();
            foreach (var kvp in nativeToolDictionary)
            {
                var parts = new List<ToolDisplayPart>(kvp.Value.Count);
                foreach (var source in kvp.Value)
                {
                    // Meshes are duplicated so clearing vertex colours below does not alter the
                    // source meshes, which are also handed to downstream components through
                    // VisualizationReferenceData.
                    var copy = source.DuplicateMesh();
                    // The part colour is taken from the first vertex colour, or grey when there is
                    // none; the colours are then cleared so the part's appearance comes only from
                    // its PartLook.
                    var colour = copy.VertexColors.Count > 0
                        ? copy.VertexColors.FirstOrDefault()
                        : Color.Gray;
                    copy.VertexColors.Clear();
                    CustomConduit.Creases(copy); // pre-warm the memoized crease detection
                    parts.Add(new ToolDisplayPart { Mesh = copy, Look = PartLook.Create(colour) });
                }
                cache[kvp.Key] = parts;
            }
            toolDisplayCache = cache;
            // Recording the source reference after the cache is complete makes the next call
            // return at once until the dictionary is replaced again.
            toolDisplayCacheSource = nativeToolDictionary;
        }

        #region Custom Parameters Section

        /// <summary>
        /// Shared with m_conduit through InitializeConduit; renders replace its lists rather than
        /// editing them, so a draw sees either the old or the new set.
        /// </summary>
        public PreviewItem CurrentPreviewItem = new PreviewItem();
        public CustomConduit m_conduit = new CustomConduit();

        // Whether robot meshes and wires are drawn, from the component's and the document's display settings.
        internal (bool Drawn, bool Baked) PreviewShown()
        {
            // Preview is shown only while the document is in the LooseObject state; any other
            // state or a missing document hides everything.
            var doc = this.Document;
            if (doc == null || doc.State != DocumentState.LooseObject)
                return (false, false);
            // The component itself must be active (Hot) and set to mesh display, otherwise both
            // flags are false.
            if (!(this.Activity == ObjectActivity.Hot && this.Display == ObjectDisplay.Mesh))
                return (false, false);
            var swallow = doc.Display;
            if (swallow == null || !swallow.Enabled)
                return (false, false);
            // Drawn follows the document's mesh setting and controls robot meshes, creases and
            // cell pieces; Baked follows the wire setting and controls the toolpath and frames in
            // DrawForeground.
            return (swallow.DrawMeshes, swallow.DrawWires);
        }

        /// <summary>
        /// Cache for SelectionLook, keyed by the guise instance it was built from.
        /// </summary>
        private Grasshopper2.Display.Guises selectionGuises = null;
        private Rhino.Display.DisplayMaterial selectionMaterial = null;
        private Color selectionWireColour = Color.Yellow;

        /// <summary>
        /// Returns the shaded material and wire colour used for every part while the component is
        /// selected, rebuilding them only when the document's guise object changes or on first use.
        /// </summary>
        internal (Rhino.Display.DisplayMaterial Material, Color WireColour) SelectionLook()
        {
            // Without a document or display settings the user default guises are used, so a
            // selection look is always available.
            var guises = this.Document?.Display?.Guises ?? Grasshopper2.Display.Defaults.UserDefault;
            if (selectionMaterial == null || !ReferenceEquals(guises, selectionGuises))
            {
                selectionMaterial = CreateShadedMaterial(Color.FromArgb(guises.Selected.PlanarNatural.Colour.ToArgb()));
                selectionWireColour = Color.FromArgb(guises.Selected.Curves.Colour.ToArgb());
                selectionGuises = guises;
            }
            return (selectionMaterial, selectionWireColour);
        }

        /// <summary>
        /// When true, each command branch is simulated separately and SetStandardOutputs writes one
        /// validity and one result per branch.
        /// </summary>
        internal bool massCustomization = false;
        /// <summary>
        /// Filled in parallel with massCustomizationValidity, one entry per branch; null means no
        /// branched result yet, and SetStandardOutputs then falls back to the single-result
        /// outputs.
        /// </summary>
        internal List<SimulationResult> massCustomizationResults = null;
        internal List<bool> massCustomizationValidity = null;

        /// <summary>
        /// Guards InitializeConduit so conduit set-up and the document subscription happen once per
        /// instance.
        /// </summary>
        internal bool isInitialized = false;
        /// <summary>
        /// Each component owns its own client, and so its own channel, robot and event handlers.
        /// </summary>
        internal ZENTANOR.GRPC.Client.Client client = new ZENTANOR.GRPC.Client.Client();
        /// <summary>
        /// Server address of the current connection; EnsureConnection reconnects when a solve asks
        /// for a different address and stores the new one only after a successful connect.
        /// </summary>
        internal string actIP = "https://127.0.0.1:5001";
        /// <summary>
        /// Empty until PerformRobotSetup builds it; the watchdog and the stream-closed handler
        /// ignore events while it is empty, and the settings window falls back to a fixed id.
        /// </summary>
        internal string robotID = "";

        #endregion

        #region Private Variables

        /// <summary>
        /// Document whose StateChanged event this instance is subscribed to, kept so the handler
        /// can be removed from exactly that document.
        /// </summary>
        private Grasshopper2.Doc.Document _subscribedDocument;
        // Set while a task awaits the server; progress messages are shown only then.
        internal volatile bool taskInFlight = false;
        // Detects server silence after feedback has started.
        private System.Threading.Timer watchdogTimer;

        /// <summary>
        /// Hash of the last simulated commands; -1 forces the next solve to simulate again, which
        /// setup and several panel toggles rely on.
        /// </summary>
        internal int cmdHashBuffer = -1;
        /// <summary>
        /// Hash of the last robot, tools and collision mesh sent in a setup; -1 forces a new setup,
        /// for example after the channel was lost or the override text changed.
        /// </summary>
        internal int robotHashBuffer = -1;
        /// <summary>
        /// Last slider value the server answered with a state; -1 until the first answer.
        /// </summary>
        internal double simBuffer = -1;
        /// <summary>
        /// Reset to false at the start of every Process call and set by the input checks; when it
        /// is still false afterwards the viewport preview is suppressed.
        /// </summary>
        internal volatile bool inputsAccepted = false;
        /// <summary>
        /// Meshes indexed as group, then part, then mesh: group 0 holds the robot links, groups 1
        /// to N the external axes in order, and, when present, a final group holds the cell
        /// geometry (see cellGroupIndex).
        /// </summary>
        internal List<List<List<Mesh>>> meshBuffer = new List<List<List<Mesh>>>();
        /// <summary>
        /// Tool id to tool meshes; the key "0" is the fallback used when a state names an unknown
        /// tool and is skipped when choosing a home tool.
        /// </summary>
        internal Dictionary<string, List<Mesh>> nativeToolDictionary = new Dictionary<string, List<Mesh>>() { { "0", new List<Mesh>() } };
        /// <summary>
        /// Display copies of every buffered mesh, flattened; meshBaseColors, meshLooks,
        /// meshGroupIndex, meshAxisIndex, meshIsTool, meshCellStyles and meshAlarmSlots are
        /// parallel lists with the same index.
        /// </summary>
        internal List<Mesh> displayMeshCache = new List<Mesh>();
        internal List<Color> meshBaseColors = new List<Color>();
        // Shading materials, one per cached mesh.
        public sealed class PartLook
        {
            // Crease colour brightness in percent.
            public const int CreasePercent = 65;
            // Crease colour brightness of selected parts in percent.
            public const int SelectedCreasePercent = 45;

            /// <summary>
            /// Matte is drawn when the pipeline does not use assigned object materials, Gloss when
            /// it does, and Crease colours the feature edges.
            /// </summary>
            public Rhino.Display.DisplayMaterial Matte = null;
            public Rhino.Display.DisplayMaterial Gloss = null;
            public Color Crease;

            // Builds a matte and a glossy material for a part colour.
            public static PartLook Create(Color colour)
            {
                // Alpha maps linearly to transparency: alpha 255 gives 0, alpha 0 gives 1.
                double transparency = (255 - colour.A) / (double)255;
                // The matte material has no specular highlight and a dim emission of 15% per
                // channel using integer division, so R 200 gives 30 and R 5 gives 0.
                var matte = new Rhino.Display.DisplayMaterial
                {
                    Diffuse = colour,
                    Specular = Color.Black,
                    Emission = Color.FromArgb(colour.R * 15 / 100, colour.G * 15 / 100, colour.B * 15 / 100),
                    Shine = 0,
                    Transparency = transparency,
                };
                // Temporary material exists only to derive the gloss material's PBR fields.
                using (var legacy = new Rhino.DocObjects.Material())
                {
                    // Converting the temporary legacy material gives it physically based fields to
                    // fill; they are written back with SynchronizeLegacyMaterial before the
                    // display material is built from it.
                    legacy.ToPhysicallyBased();
                    var pbr = legacy.PhysicallyBased;
                    // The base colour is always opaque; alpha is carried separately in pbr.Alpha
                    // and in the Transparency set on the display material.
                    pbr.BaseColor = new Rhino.Display.Color4f(
                        colour.R / (float)255,
                        colour.G / (float)255,
                        colour.B / (float)255,
                        1.0f);
                    pbr.Metallic = 0;
                    pbr.Roughness = 0.15;
                    pbr.Clearcoat = 1.0;
                    pbr.ClearcoatRoughness = 0.03;
                    pbr.Alpha = colour.A / (double)255;
                    // Pushes the PBR values back into the legacy fields, which the DisplayMaterial
                    // constructor below reads.
                    pbr.SynchronizeLegacyMaterial();
                    // Transparency is set again explicitly so the gloss material matches the matte
                    // one for the same colour alpha.
                    var gloss = new Rhino.Display.DisplayMaterial(legacy)
                    {
                        Transparency = transparency,
                    };
                    return new PartLook
                    {
                        Matte = matte,
                        Gloss = gloss,
                        Crease = Shade(colour, CreasePercent),
                    };
                }
            }

            // Scales the colour channels, keeping alpha.
            public static Color Shade(Color colour, int percent)
                => Color.FromArgb(
                    colour.A,
                    colour.R * percent / 100,
                    colour.G * percent / 100,
                    colour.B * percent / 100);

            // Render materials are used only when the pipeline shades with assigned object materials.
            public static bool ShowsRenderMaterials(Rhino.Display.DisplayPipelineAttributes attributes)
                => attributes != null
                   && attributes.ShadingEnabled
                   && attributes.UseAssignedObjectMaterial;
        }

        /// <summary>
        /// One PartLook per cached mesh, built from that mesh's base colour; alarmed parts are
        /// drawn with alarmLook instead.
        /// </summary>
        internal List<PartLook> meshLooks = new List<PartLook>();
        /// <summary>
        /// Index into the server's transformation groups for each cached mesh; 0 is the robot.
        /// </summary>
        internal List<int> meshGroupIndex = new List<int>();
        /// <summary>
        /// Row within that group's transformations, equal to the part index inside the group.
        /// </summary>
        internal List<int> meshAxisIndex = new List<int>();
        internal List<bool> meshIsTool = new List<bool>();

        // Index of the appended cell group in the mesh buffer (-1 = none).
        internal int cellGroupIndex = -1;

        // Display style of cell pieces; null for robot pieces.
        public sealed class CellStyle
        {
            /// <summary>
            /// Cell pieces are drawn at 80% transparency on both faces, whatever the alpha of their
            /// colour.
            /// </summary>
            public const double GhostTransparency = 0.8;
            /// <summary>
            /// Feature-edge angle passed to VisualizationMethods.FeatureEdges when creases are
            /// computed, for robot and cell parts alike.
            /// </summary>
            public const double EdgeCreaseAngleDegrees = 40;
            public Rhino.Display.DisplayMaterial Ghost = null;
            public Color Edge;
            public static CellStyle Create(Color baseColor)
            {
                // CreateShadedMaterial sets transparency from alpha; both transparency values are
                // then replaced with the fixed ghost value.
                var ghost = CreateShadedMaterial(baseColor);
                ghost.Transparency = GhostTransparency; // CreateShadedMaterial derives its transparency from baseColor.A
                ghost.BackTransparency = GhostTransparency;
                // The edge colour halves each channel and is opaque, for example (200, 100, 50)
                // gives (100, 50, 25).
                return new CellStyle
                {
                    Ghost = ghost,
                    Edge = Color.FromArgb(baseColor.R / 2, baseColor.G / 2, baseColor.B / 2),
                };
            }
        }

        /// <summary>
        /// Non-null only for meshes of the cell group; UpdateVisualizationCore uses null to tell
        /// robot and axis parts from cell pieces.
        /// </summary>
        internal List<CellStyle> meshCellStyles = new List<CellStyle>();

        // Per-piece external axis alarm slots, built with the display cache.
        internal List<AlarmSlots> meshAlarmSlots = new List<AlarmSlots>();

        // External axes of the set-up robot, buffered with the mesh buffer.
        internal ZENTANOR.Core.Classes.ExternalAxis[] meshBufferAxes = Array.Empty<ZENTANOR.Core.Classes.ExternalAxis>();
        /// <summary>
        /// Tool id to display parts built by EnsureToolDisplayCache from nativeToolDictionary.
        /// </summary>
        internal Dictionary<string, List<ToolDisplayPart>> toolDisplayCache =
            new Dictionary<string, List<ToolDisplayPart>>();
        /// <summary>
        /// The nativeToolDictionary instance the tool display cache was built from; compared by
        /// reference.
        /// </summary>
        private object toolDisplayCacheSource = null;
        /// <summary>
        /// Robot of the last setup; UpdateVisualizationCore reads its axis count, so it must be set
        /// before a non-empty state is rendered.
        /// </summary>
        internal IRobotProperties currentRobot = null;

        /// <summary>
        /// Server settings used for tasks; replaced by RobotSettingsUpdated, filled from the setup
        /// reply when empty, and merged with override JSON per solve without being changed.
        /// </summary>
        internal Dictionary<string, string> settings = new Dictionary<string, string>();
        /// <summary>
        /// Raised whenever settings or the override text change.
        /// </summary>
        internal bool freshSettings = false;

        /// <summary>
        /// Result of the last connect; EnsureConnection connects again whenever its Status is not
        /// Success.
        /// </summary>
        internal TaskFeedback connectFeedback = new TaskFeedback();
        internal SimulationFeedback simFeedback = null;

        internal bool isValid = true;

        /// <summary>
        /// Status of the last rendered state; Error makes CheckForceSetup force a new setup and
        /// stops the watchdog and stream handler from reporting the loss again.
        /// </summary>
        internal RobotStatus previousStatus = RobotStatus.Idle;

        /// <summary>
        /// Last error text, shown by CopyDiagnostics.
        /// </summary>
        internal string lastErrorMessage = null;

        // Component state; SetState also updates the label.
        public enum ComponentState
        {
            Disconnected,     // initial
            Connecting,       // establishing the gRPC channel
            SettingUp,        // robot setup in flight
            Simulating,       // awaiting simulation result
            Ready,            // success
            InvalidResult,    // simulation completed with alarms
            ServerError,      // setup or server error
            ServerDown,       // server unreachable or stream closed
            LicenseBlocked,   // license rejected by the server
            RobotConnecting,
            RobotConnected,
            RobotMoving,
            RobotOffline,
            Preview,          // simulated start position
        }

        /// <summary>
        /// Updated only through SetState; the watchdog checks it to ignore silence during
        /// connecting and setup.
        /// </summary>
        internal ComponentState currentState = ComponentState.Disconnected;

        // Whether the optional settings override input is shown.
        internal bool settingsOverrideVisible = false;

        /// <summary>
        /// Adds or removes the override input so that it matches the requested visibility; a call
        /// that asks for the current state does nothing.
        /// </summary>
        internal void SyncSettingsOverrideParam(bool visible)
        {
            int index = IndexOfOverrideParam();
            if (visible && index < 0)
            {
                // The input is found again by IndexOfOverrideParam through its name, so the name
                // constant must stay unique among the inputs.
                var parameter = new TextParameter(
                    SettingsOverrideParamName, "OVERRIDE",
                    "EXPERT ONLY: partial JSON that overrides matching settings for this component's server "
                    + "tasks, e.g. {\"CPSpeed\": 0.25, \"ADVANCE\": 5}. Only keys with a corresponding settings "
                    + "field apply; everything else is ignored. The stored settings are not modified. Hiding "
                    + "this input removes any connected wire.",
                    Grasshopper2.Parameters.Access.Item);
                parameter.Requirement = Grasshopper2.Parameters.Requirement.CanBeEmpty; // optional
                // Appended after all other inputs so the indices of the fixed inputs do not change
                // when the override input is shown or hidden.
                Parameters.AddInput(parameter, Parameters.InputCount, null);
            }
            else if (!visible && index >= 0)
            {
                // Removing the input drops any wire connected to it, as the description says.
                Parameters.RemoveInput(index, null);
            }
        }

        internal const string SettingsOverrideParamName = "Settings Override";
        // Last override text read by a solve.
        private string settingsOverrideTextBuffer = null;

        /// <summary>
        /// Time of the last label write; UpdateMessage throttles against it.
        /// </summary>
        internal DateTime lastMessageUpdate = DateTime.MinValue;
        /// <summary>
        /// Messages that arrived within the throttle window, drained by the delayed writer.
        /// </summary>
        internal System.Collections.Concurrent.ConcurrentQueue<string> messageQueue = new System.Collections.Concurrent.ConcurrentQueue<string>();
        private System.Threading.Tasks.Task delayedMessageWriteTask = null;
        /// <summary>
        /// Serialises the check-and-start of the delayed writer so two callers do not start two
        /// writers.
        /// </summary>
        private readonly object messageTaskLock = new object();

        /// <summary>
        /// Set by ShowRealtimeWithoutCommands when a run hides the toolpath;
        /// RestoreWithdrawnToolpath brings it back once.
        /// </summary>
        private bool toolpathWithdrawn = false;

        /// <summary>
        /// Guards _pendingSimValue and _simUpdatePumpRunning for the slider pump in
        /// HandleSimSliderUpdate.
        /// </summary>
        private readonly object _simUpdateLock = new object();
        private double? _pendingSimValue = null;
        private bool _simUpdatePumpRunning = false;

        /// <summary>
        /// Guards the pending state and pump flag used by QueueVisualization and
        /// RenderPendingFeedback.
        /// </summary>
        private readonly object _feedbackRenderLock = new object();
        private RobotState _pendingFeedbackState = null;
        private bool _hasPendingFeedbackState = false;
        private bool _feedbackRenderPumpRunning = false;

        /// <summary>
        /// Settings window, reused while it stays loaded.
        /// </summary>
        private WebViewUI webView = null;

        /// <summary>
        /// One shared red look for every alarmed part, built once for all instances.
        /// </summary>
        private static readonly PartLook alarmLook = PartLook.Create(Color.Red);

        #endregion

        #region Message Queueing Section

        /// <summary>
        /// Writes a message to the component label on the Grasshopper canvas, but throttles the update rate to 300ms.
        /// </summary>
        /// <param name="message">Message to be displayed on the component label</param>
        public void UpdateMessage(string message)
        {
            // Example: a message at 0 ms is written at once; messages at 100 ms and 200 ms are
            // queued and a delayed task started by the first of them writes only the 200 ms one
            // about 300 ms later.
            if ((DateTime.Now - lastMessageUpdate).TotalMilliseconds > 300)
            {
                // What is queued is older than this message: the delayed writer must not write it over this one.
                messageQueue.Clear();
                WriteMessage(message);
            }
            else
            {
                messageQueue.Enqueue(message);
                // A new delayed writer starts only when none exists or the last one finished;
                // later messages join the queue that the running writer will drain.
                lock (messageTaskLock)
                {
                    if (delayedMessageWriteTask == null || delayedMessageWriteTask.IsCompleted)
                    {
                        delayedMessageWriteTask = System.Threading.Tasks.Task.Run(async () =>
                        {
                            await System.Threading.Tasks.Task.Delay(300);
                            string latestMessage = null;
                            // Drains the whole queue and keeps only the newest entry, so
                            // intermediate messages are dropped.
                            while (messageQueue.TryDequeue(out var msg))
                            {
                                latestMessage = msg;
                            }
                            if (latestMessage != null)
                                WriteMessage(latestMessage);
                        });
                    }
                }
            }
        }

        private void WriteMessage(string message)
        {
            // The timestamp is updated before the label so messages arriving just after this write
            // are throttled against it.
            lastMessageUpdate = DateTime.Now;
            // A null message clears the label.
            Label = message ?? "";
        }

        #endregion

        #region Server Communication Section

        /// <summary>
        /// Resets a previous error status, which forces a new robot setup.
        /// </summary>
        /// <returns>Returns true if the previous status was an error. Otherwise false will be returned.</returns>
        protected bool CheckForceSetup()
        {
            // Consumes the error flag: the first call after an error returns true and resets the
            // status to Idle, so the forced setup happens only once.
            if (previousStatus == RobotStatus.Error)
            {
                previousStatus = RobotStatus.Idle;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Run a provided task, using the given settings, against the current robot. Returns the SimulationFeedback.
        /// </summary>
        /// <param name="robotTask">Task containing the robotCommands</param>
        /// <param name="taskSettings">Settings used for this task</param>
        /// <returns>Returns the feedback of the server for the task.</returns>
        protected SimulationFeedback RunTask(ZENTANOR.Core.Commands.Task robotTask, Dictionary<string, string> taskSettings)
        {
            // Marks the blocking wait so SimulationProgressUpdated shows progress only while a
            // task is pending.
            taskInFlight = true;
            try
            {
                var simTask = client.AddTask(robotTask, taskSettings);
                // Blocks the calling solve thread until the server answers; exceptions from the
                // task reach the caller.
                return simTask.GetAwaiter().GetResult();
            }
            finally
            {
                // Cleared in finally so a failed task does not leave progress messages enabled.
                taskInFlight = false;
            }
        }

        /// <summary>
        /// Returns true when a usable connection exists; it reconnects when the last connect
        /// failed, the address changed, or the channel state is Shutdown or TransientFailure.
        /// </summary>
        protected bool EnsureConnection(string ip, IDataAccess access)
        {
            bool channelLost = client.connectivityState == ConnectivityState.Shutdown
                || client.connectivityState == ConnectivityState.TransientFailure;
            if (connectFeedback.Status != ZENTANOR.Core.Classes.Status.Success || actIP != ip || channelLost)
            {
                // The current thread's culture is set to en-US so numbers are formatted with a dot
                // as decimal separator during the connect.
                var culture = new CultureInfo("en-US");
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;

                SetState(ComponentState.Connecting, "Connecting to " + ip);
                // Blocks until the client reports success or failure of the connect.
                connectFeedback = client.Connect(ip, false, null).GetAwaiter().GetResult();
                if (connectFeedback.Status == ZENTANOR.Core.Classes.Status.Success)
                {
                    UpdateMessage("Connected to " + ip);
                    actIP = ip;
                    // After a lost channel the old robot setup is gone with it, so clearing
                    // robotHashBuffer makes the next check run a full setup on the new channel.
                    if (channelLost)
                        robotHashBuffer = -1;
                }
                else
                {
                    // On failure the component shows ServerDown and returns false; actIP keeps the
                    // previous address, so the next solve tries again.
                    lastErrorMessage = "Connection failed: " + connectFeedback.Message;
                    access.AddError(lastErrorMessage, "");
                    SetState(ComponentState.ServerDown, "Connection failed: " + connectFeedback.Message);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends the robot with its tools and collision mesh to the server, subscribes to server
        /// events, rebuilds the mesh buffer and display caches and records the robot hash; returns
        /// false with an error and a state on failure.
        /// </summary>
        protected bool PerformRobotSetup(IRobotProperties robot, Dictionary<string, Tool> tools, PolyMesh collisionMesh, string driverString, int robotHash, IDataAccess access, string setupPrefix = "")
        {
            // The robot object is modified in place: tools, a new empty base and the collision
            // geometry (an empty array when there is no collision mesh) are assigned before it is
            // sent.
            robot.ToolDictionary = tools;
            robot.InitialBase = new ZENTANOR.Core.Classes.Base();
            robot.CollisionGeometry = collisionMesh != null ? new PolyMesh[] { collisionMesh } : Array.Empty<PolyMesh>();
            currentRobot = robot;

            SetState(ComponentState.SettingUp, "Setting up " + robot.Name);

            // The robot id is built from the optional prefix, the document name with every
            // non-letter-or-digit replaced by an underscore, and a short instance id; for prefix
            // "KR" and document "My cell.gh" it becomes "KR_My_cell_gh_" followed by the short id.
            string instanceId = ZentanorId.Short(InstanceId);
            robotID = "";
            if (setupPrefix?.Length > 0)
                robotID = setupPrefix + "_";
            // Unsaved documents without a file name fall back to "gh".
            string documentName = Document?.File?.DisplayText?.ToString() ?? "gh";
            foreach (char c in documentName)
                robotID += char.IsLetterOrDigit(c) ? c : '_';
            // Only reached when there is no prefix and the name is empty, so the id never starts
            // with the separator.
            if (robotID == string.Empty)
                robotID = "gh";
            robotID = robotID + "_" + instanceId;

            SetupFeedback setup = client.SetupRobot(robotID, robot, driverString).GetAwaiter().GetResult();
            if (setup.TaskFeedback.Status != ZENTANOR.Core.Classes.Status.Success)
            {
                lastErrorMessage = "Setup failed: " + setup.TaskFeedback.Message;
                access.AddError(lastErrorMessage, "");
                // A setup reply that mentions "license" in any letter case is shown as
                // LicenseBlocked; any other failure as ServerError.
                bool licenseIssue = setup.TaskFeedback.Message != null
                    && setup.TaskFeedback.Message.IndexOf("license", StringComparison.OrdinalIgnoreCase) >= 0;
                SetState(licenseIssue ? ComponentState.LicenseBlocked : ComponentState.ServerError,
                    setup.TaskFeedback.Message ?? "Setup failed.");
                return false;
            }

            UpdateMessage("Finished setting up " + robot.Name);
            if (setup.LicenseState != null)
                Configuration.AdoptLicenseState(setup.LicenseState);
            // Settings restored from the document or received earlier are kept; the server's
            // defaults are used only when none exist.
            if (settings.Count == 0)
                settings = setup.Settings;

            // ClearEvents runs before the four handlers are attached; PrepareForRemoval and
            // Document_StateChanged detach the same four.
            client.ClearEvents();
            client.RobotStateUpdatedEventHandler += RobotStateUpdated;
            client.RobotSettingsUpdatedEventHandler += RobotSettingsUpdated;
            client.SimulationProgressEventHandler += SimulationProgressUpdated;
            client.FeedbackStreamClosedEventHandler += FeedbackStreamClosed;
            // The watchdog starts only after a successful setup, since it ignores ticks while
            // robotID is empty anyway.
            StartWatchdog();

            // The buffer is rebuilt from scratch: robot links into group 0, then one group per
            // external axis, in order.
            meshBuffer = new List<List<List<Mesh>>>();
            // Kept with the buffer so BuildDisplayCache can map each external axis piece to its
            // alarm slots.
            meshBufferAxes = robot.ExternalAxes ?? Array.Empty<ZENTANOR.Core.Classes.ExternalAxis>();
            meshBuffer.Add(new List<List<Mesh>>());
            foreach (PolyMesh part in robot.Geometry)
                meshBuffer[0].Add(Converters.Geometry.ToRHMeshList(part));
            if (robot.ExternalAxes != null)
            {
                for (int i = 0; i < robot.ExternalAxes.Length; i++)
                {
                    meshBuffer.Add(new List<List<Mesh>>());
                    foreach (PolyMesh part in robot.ExternalAxes[i].Geometry)
                        meshBuffer[i + 1].Add(Converters.Geometry.ToRHMeshList(part));
                }
            }
            // Reset before the optional cell group so a robot without cell geometry leaves no
            // stale cell index.
            cellGroupIndex = -1;
            if (robot.CellGeometry != null)
            {
                meshBuffer.Add(new List<List<Mesh>>());
                meshBuffer[meshBuffer.Count - 1].Add(Converters.Geometry.ToRHMeshList(robot.CellGeometry));
                // The cell group is always the last group, one index past the external axes.
                cellGroupIndex = meshBuffer.Count - 1;
            }

            // Storing the robot hash marks this setup as current, while clearing cmdHashBuffer
            // forces the commands to be simulated again on the new robot.
            robotHashBuffer = robotHash;
            cmdHashBuffer = -1;
            // Must run after meshBuffer, meshBufferAxes and cellGroupIndex are set, because it
            // reads all three.
            BuildDisplayCache();
            // Replacing the dictionary instance is what makes EnsureToolDisplayCache rebuild the
            // tool display parts on the next render.
            nativeToolDictionary = VisualizationMethods.BuildMeshDictionary(robot);
            return true;
        }

        /// <summary>
        /// Sends slider positions to the server through a single background pump; only the newest
        /// pending value is sent, so fast slider moves do not pile up requests.
        /// </summary>
        protected void HandleSimSliderUpdate(double simSlider)
        {
            lock (_simUpdateLock)
            {
                // Overwrites any value not yet taken, and returns when a pump is already running,
                // because that pump will pick this value up.
                _pendingSimValue = simSlider;
                if (_simUpdatePumpRunning)
                    return;
                _simUpdatePumpRunning = true;
            }

            System.Threading.Tasks.Task.Run(async () =>
            {
                while (true)
                {
                    double value;
                    lock (_simUpdateLock)
                    {
                        // The pump stops and clears its flag inside the lock, so a value queued
                        // after this check starts a new pump.
                        if (!_pendingSimValue.HasValue)
                        {
                            _simUpdatePumpRunning = false;
                            break;
                        }
                        value = _pendingSimValue.Value;
                        _pendingSimValue = null;
                    }

                    try
                    {
                        // The two false flags are passed through unchanged to the client's update
                        // call.
                        RobotState state = await client.UpdateRobot((float)value, false, false);
                        if (state != null)
                            simBuffer = value;
                        bool hasNewer;
                        lock (_simUpdateLock)
                        {
                            hasNewer = _pendingSimValue.HasValue;
                        }
                        // A state is rendered only when no newer value is waiting, so the viewport
                        // does not flash through outdated poses.
                        if (!hasNewer)
                            UpdateVisualization(state);
                        // Solving again hands the answered pose on to the components downstream,
                        // such as the Visualizer, which read the client's state when they solve.
                        if (!hasNewer && state != null)
                            Document?.Solution.DelayedExpire(this);
                    }
                    catch (Exception ex)
                    {
                        // On failure the error stays on the label and the pump moves on to the
                        // next pending value, if any.
                        UpdateMessage("Slider update failed: " + ex.Message);
                        continue;
                    }
                    // A successful update clears the label.
                    UpdateMessage("");
                }
            });
        }

        internal void SimulationProgressUpdated(object sender, SimulationProgressEventArgs e)
        {
            // Progress is shown only while a task is pending and only strictly between 0 and 100,
            // so start and end reports do not overwrite the final message.
            if (taskInFlight && e.Progress > 0 && e.Progress < 100) UpdateMessage("Simulating " + e.Progress + "%");
        }

        /// <summary>
        /// Called every 2 seconds after a 5 second delay; reports a lost server when feedback has
        /// stopped for 5 seconds or more.
        /// </summary>
        private void WatchdogTick(object _)
        {
            try
            {
                // No robot set up yet means no feedback is expected.
                if (robotID == "") return;
                var last = client.LastFeedbackUtc;
                if (last == DateTime.MinValue) return; // no feedback yet (server loading)
                if ((DateTime.UtcNow - last).TotalSeconds < 5) return;
                if (currentState == ComponentState.Connecting || currentState == ComponentState.SettingUp)
                    return; // synchronous wait, not silence
                // Skipped when the status is already Error, so the loss is reported once until a
                // new setup succeeds.
                if (previousStatus != RobotStatus.Error) HandleServerLost();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Called when the client's feedback stream ends; handled like watchdog silence.
        /// </summary>
        internal void FeedbackStreamClosed(object sender, FeedbackStreamClosedEventArgs e)
        {
            try
            {
                if (robotID == "") return;
                if (previousStatus != RobotStatus.Error) HandleServerLost();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Marks the status as Error, which makes the next CheckForceSetup return true and blocks
        /// repeat reports from the watchdog and stream handler.
        /// </summary>
        private void HandleServerLost()
        {
            previousStatus = RobotStatus.Error;
            lastErrorMessage = "Server connection lost. Restart the ZENTANOR Server; the component reconnects on the next solve.";
            SetState(ComponentState.ServerDown, "Server connection lost.");
            // Earlier motion issue annotations are marked stale because they no longer match a
            // live server.
            MotionIssueAnnotator.MarkStale(this);
        }

        internal void PublishMotionIssues(MotionIssueCollector collector)
        {
            // Nothing is published when the collector holds no results, so earlier annotations
            // stay in place.
            if (collector.ResultsAdded == 0)
                return;
            // Each publish gets a new, increasing generation number for this component.
            MotionIssueAnnotator.Publish(this, Interlocked.Increment(ref motionIssueGeneration), collector);
        }

        /// <summary>
        /// Wraps a single task and result into a collector with index 0; a null result publishes
        /// nothing.
        /// </summary>
        internal void PublishMotionIssues(ZENTANOR.Core.Commands.Task robotTask, SimulationResult result)
        {
            if (result == null)
                return;
            var collector = new MotionIssueCollector();
            collector.Add(robotTask, result, 0);
            PublishMotionIssues(collector);
        }

        internal void StartWatchdog()
        {
            // The timer is created only when none exists, so repeated setups do not start several
            // timers.
            if (watchdogTimer == null)
                watchdogTimer = new System.Threading.Timer(WatchdogTick, null,
                    TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(2));
        }

        internal void StopWatchdog()
        {
            // Disposing stops further ticks; the field is cleared so StartWatchdog can create a
            // new timer later.
            watchdogTimer?.Dispose();
            watchdogTimer = null;
        }

        private int motionIssueGeneration;

        private void InitializeConfiguration()
        {
            // Runs for one instance per process only, even across several components.
            if (!ClaimFirstRun()) return;   // Only the first instance reads/initializes the configuration

            try
            {
                // Blocks the solve until the configuration is loaded.
                Configuration.GetConfiguration().GetAwaiter().GetResult();

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // On Windows the server is autostarted only when autostart is on and the
                    // configured executable exists; the label reports which of the three outcomes
                    // occurred.
                    if (Configuration.LaunchServerOnStart && System.IO.File.Exists(Configuration.ServerPath))
                        Label = Configuration.RunServer() ? "Server autostarted. Awaiting data." : "Autostart failed: server could not be started.";
                    else if (Configuration.LaunchServerOnStart && !System.IO.File.Exists(Configuration.ServerPath))
                        Label = "Autostart failed: server not found.";
                    else
                        Label = "Client ready. Awaiting data.";
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // On macOS the server is looked for as an application bundle at a fixed path
                    // instead of the configured path.
                    if (Configuration.LaunchServerOnStart && System.IO.Directory.Exists("/Applications/ZENTANOR.Server.app"))
                        Label = Configuration.RunServer() ? "Server autostarted. Awaiting data." : "Autostart failed: server could not be started.";
                    else if (Configuration.LaunchServerOnStart && !System.IO.Directory.Exists("/Applications/ZENTANOR.Server.app"))
                        Label = "Autostart failed: Server not found.";
                    else
                        Label = "Client ready. Awaiting data.";
                }
            }
            catch { /* GetConfiguration/RunServer can throw; never block the first run */ }
        }

        #endregion

        #region Handle Events

        /// <summary>
        /// Wires the conduit to the shared preview item, enables it and subscribes to the
        /// document's state changes; isInitialized keeps this to one run per instance.
        /// </summary>
        protected void InitializeConduit()
        {
            // Register event handlers and initialize conduit
            if (isInitialized)
                return;

            var culture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = culture;      // To dispaly number with decimals
            Thread.CurrentThread.CurrentUICulture = culture;    // To dispaly number with decimals

            // The conduit draws from the same PreviewItem instance that renders replace lists on,
            // and reads selection and display flags through its Owner.
            m_conduit.ConduitPreview = CurrentPreviewItem;
            m_conduit.Owner = this;
            CurrentPreviewItem.PreviewColor = Color.FromArgb(0, 150, 0);
            m_conduit.Enabled = true;
            // Make sure viewport redraws are enabled.
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() => { Rhino.RhinoDoc.ActiveDoc.Views.RedrawEnabled = true; }));

            // Subscribes only when the document is new for this instance, removing the handler
            // from the old document first so events are not received twice.
            if (this.Document is Grasshopper2.Doc.Document doc && !ReferenceEquals(_subscribedDocument, doc))
            {
                // Guard against double subscription when attached to a different document.
                if (_subscribedDocument != null)
                    _subscribedDocument.StateChanged -= Document_StateChanged;
                doc.StateChanged += Document_StateChanged;
                _subscribedDocument = doc;
            }

            isInitialized = true;
        }

        /// <summary>
        /// Clears everything a live component keeps active: document subscription, conduit,
        /// watchdog, client event handlers, motion issue annotations and the client connection.
        /// </summary>
        public void PrepareForRemoval(ActionList actions)
        {
            if (_subscribedDocument != null)
            {
                _subscribedDocument.StateChanged -= Document_StateChanged;
                _subscribedDocument = null;
            }
            m_conduit.Enabled = false;
            StopWatchdog();

            client.RobotStateUpdatedEventHandler -= RobotStateUpdated;
            client.RobotSettingsUpdatedEventHandler -= RobotSettingsUpdated;
            client.SimulationProgressEventHandler -= SimulationProgressUpdated;
            client.FeedbackStreamClosedEventHandler -= FeedbackStreamClosed;
            MotionIssueAnnotator.RemoveOwner(this);
            client.Disconnect();

            // Clear preview so orphaned geometry doesn't remain in the viewport.
            CurrentPreviewItem.Meshes = new List<Mesh>();
            // All preview lists are replaced by empty ones so the conduit has nothing left to draw
            // before the redraw below.
            CurrentPreviewItem.MeshXforms = new List<Rhino.Geometry.Transform>();
            CurrentPreviewItem.Looks = new List<PartLook>();
            CurrentPreviewItem.Toolpath = new List<Polyline>();
            CurrentPreviewItem.ToolpathColors = new List<Color>();
            CurrentPreviewItem.Frames = new List<Polyline>();
            CurrentPreviewItem.FrameColors = new List<Color>();
            if (Rhino.RhinoDoc.ActiveDoc != null)
                Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
        }

        private void Document_StateChanged(object sender, DocumentStateEventArgs e)
        {
            // Unloading and closing both stop drawing and detach events, but only Closing
            // disconnects the client.
            if (e.NewState == DocumentState.Unloading || e.NewState == DocumentState.Closing)
            {
                m_conduit.Enabled = false;
                StopWatchdog();
                client.RobotStateUpdatedEventHandler -= RobotStateUpdated;
                client.RobotSettingsUpdatedEventHandler -= RobotSettingsUpdated;
                client.SimulationProgressEventHandler -= SimulationProgressUpdated;
                client.FeedbackStreamClosedEventHandler -= FeedbackStreamClosed;
                MotionIssueAnnotator.RemoveOwner(this);
                if (e.NewState == DocumentState.Closing) client.Disconnect();

                // Clear preview data so stale visuals aren't drawn after document unload.
                CurrentPreviewItem.Meshes = new List<Mesh>();
                CurrentPreviewItem.MeshXforms = new List<Rhino.Geometry.Transform>();
                CurrentPreviewItem.Looks = new List<PartLook>();
                CurrentPreviewItem.Toolpath = new List<Polyline>();
                CurrentPreviewItem.ToolpathColors = new List<Color>();
                CurrentPreviewItem.Frames = new List<Polyline>();
                CurrentPreviewItem.FrameColors = new List<Color>();
                if (Rhino.RhinoDoc.ActiveDoc != null)
                    Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
            }
            else
            {
                // Any other state change only asks for a redraw on the UI thread, since display
                // settings may have changed.
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() => { Rhino.RhinoDoc.ActiveDoc?.Views.Redraw(); }));
            }
        }

        #endregion

        #region Process Helpers (Solution 2 refactor)

        public ComponentState CurrentState => currentState;

        /// <summary>
        /// Every state change also updates the label, with the given detail or the fixed text for
        /// the state.
        /// </summary>
        protected void SetState(ComponentState state, string detail = null)
        {
            currentState = state;
            UpdateMessage(detail ?? StateLabel(state));
        }

        /// <summary>
        /// States without a case, which includes Disconnected, read as "Offline".
        /// </summary>
        private static string StateLabel(ComponentState state)
        {
            switch (state)
            {
                case ComponentState.Connecting: return "Connecting";
                case ComponentState.SettingUp: return "Setting up";
                case ComponentState.Simulating: return "Simulating";
                case ComponentState.Ready: return "Done";
                case ComponentState.InvalidResult: return "Sim Alarms! Check the Analysis page.";
                case ComponentState.ServerError: return "Server error";
                case ComponentState.ServerDown: return "Server connection lost.";
                case ComponentState.LicenseBlocked: return "License required";
                case ComponentState.RobotConnecting: return "Robot: connecting";
                case ComponentState.RobotConnected: return "Robot: connected";
                case ComponentState.RobotMoving: return "Robot: moving";
                case ComponentState.RobotOffline: return "Robot: offline";
                case ComponentState.Preview: return "Preview: simulated start position";
                default: return "Offline";
            }
        }

        // Removes a trailing "_0000"-style index from a name.
        protected static string StripIndexSuffix(string name)
        {
            // Removes an underscore followed by exactly four digits: "Tool_0012" becomes "Tool",
            // while "Tool_12" and "Tool_001a" are returned unchanged.
            int n = name.Length;
            if (n >= 5 && name[n - 5] == '_'
                && char.IsDigit(name[n - 4]) && char.IsDigit(name[n - 3])
                && char.IsDigit(name[n - 2]) && char.IsDigit(name[n - 1]))
                return name.Substring(0, n - 5);
            return name;
        }

        protected bool ValidateRobotBrand(IRobotProperties robot, string expectedBrandPrefix, IDataAccess access)
        {
            // On a mismatch the error is added and the method returns false without changing the
            // state.
            if (!RobotFamily.Is(robot, expectedBrandPrefix))
            {
                lastErrorMessage = "The robot is not a " + expectedBrandPrefix + " robot.";
                access.AddError(lastErrorMessage, "");
                return false;
            }
            return true;
        }

        protected bool ValidateSixAxisLandalia(IRobotProperties robot, IDataAccess access)
        {
            // A robot without AxisCenter data is treated as six-axis and passes.
            int axisCount = robot.AxisCenter?.Length ?? 6;
            if (axisCount == 6)
                return true;
            string robotName = string.IsNullOrEmpty(robot.Name) ? "The robot" : robot.Name;
            lastErrorMessage = robotName + " has " + axisCount + " axes. The LANDALIA KSS cores drive six-axis LANDALIA robots - use the LANDALIA Sunrise core for the seven-axis LBR iiwa.";
            access.AddError(lastErrorMessage, "");
            return false;
        }

        /// <summary>
        /// Returns the robot hash and a tool dictionary keyed by ToolID, or null tools when any
        /// tool is rejected; it also sets inputsAccepted, which decides whether the preview is
        /// suppressed.
        /// </summary>
        protected (int, Dictionary<string, Tool>) CollectRobotHashAndTools(IRobotProperties robot, Tool[] toolLibrary, PolyMesh collisionMesh, IDataAccess access = null)
        {
            // The collision mesh contributes its content hash; no mesh contributes 0.
            int collisionHash = collisionMesh != null ? ContentHash.OfPolyMesh(collisionMesh) : 0;
            int robotHash = ContentHash.OfRobot(robot) + collisionHash;
            bool accepted = true;
            var tools = new Dictionary<string, Tool>();

            // A null tool library yields an empty tool dictionary and the plain robot hash.
            if (toolLibrary != null)
            {
                foreach (Tool tool in toolLibrary)
                {
                    // Null entries in the library are skipped without an error.
                    if (tool == null)
                        continue;
                    if (string.IsNullOrEmpty(tool.ToolID))
                    {
                        lastErrorMessage = "A tool in the tool library has no Tool ID. Set the Frame ID of the tool's frame, or use the Tool Name input.";
                        access?.AddError(lastErrorMessage, "");
                        accepted = false;
                    }
                    else if (!tools.TryAdd(tool.ToolID, tool))
                    {
                        lastErrorMessage = "Duplicate Tool ID \"" + tool.ToolID + "\" in the tool library. Tool IDs must be unique; use the Tool Name input to distinguish tools.";
                        access?.AddError(lastErrorMessage, "");
                        accepted = false;
                    }
                    else
                    {
                        // Only accepted tools change the hash, each folded in by multiplying by 23
                        // and adding the tool hash, so tool order changes the result.
                        robotHash = robotHash * 23 + ContentHash.OfTool(tool);
                    }
                }
            }

            // Tools that map to the same robot variable must agree in tool type and TCP matrix;
            // the first tool seen for a variable is the reference for the rest.
            var toolsByVariable = new Dictionary<string, Tool>();
            foreach (Tool tool in tools.Values)
            {
                string variable = tool.GetToolRobotVariable();
                if (!toolsByVariable.TryGetValue(variable, out Tool existing))
                {
                    toolsByVariable[variable] = tool;
                }
                else if (tool.ToolType != existing.ToolType || tool.TCP.Matrix != existing.TCP.Matrix)
                {
                    lastErrorMessage = $"Tools sharing ToolRobotVariable \"{variable}\" must have identical TCP and "
                        + $"FrameType. Mismatch between \"{existing.ToolID}\" and \"{tool.ToolID}\".";
                    access?.AddError(lastErrorMessage, "");
                    accepted = false;
                }
            }

            // Any rejection in either loop leaves accepted false, so every error is reported in
            // one pass before returning.
            inputsAccepted = accepted;
            return (robotHash, accepted ? tools : null);
        }

        /// <summary>
        /// Folds the content hash of each command into the running hash by multiplying by 23; a
        /// null command adds an error, rejects the inputs and returns int.MinValue.
        /// </summary>
        protected int ComputeCommandHash(List<ICommand> cmds, IDataAccess access)
        {
            int hash = 0;
            foreach (ICommand cmd in cmds)
            {
                if (cmd == null)
                {
                    lastErrorMessage = "Null error: Check the ZENTANOR Command input - only connect ZENTANOR Commands, NOT ZENTANOR Motions.";
                    access.AddError(lastErrorMessage, "");
                    inputsAccepted = false;
                    return int.MinValue;
                }
                hash = hash * 23 + ContentHash.OfCommand(cmd);
            }
            return hash;
        }

        /// <summary>
        /// The Mass-Customization change key: the identity hashes of each branch's non-null commands
        /// in order, then a branch boundary. The same command objects in the same branches give the
        /// same key; rebuilt commands give a new one even when their contents are equal, and so does
        /// regrouping the same commands. Overflow wraps.
        /// </summary>
        protected static int ComputeBranchedIdentityHash(ICommand?[][] branches)
        {
            // Example: commands a and b in one branch fold as ((a) * 23 + b) * 31 + 1, while a and
            // b in two branches add a boundary after each, so regrouping changes the key.
            int hash = 0;
            for (int b = 0; b < branches.Length; b++)
            {
                // A null branch counts as empty and still adds its boundary term.
                foreach (var cmd in branches[b] ?? [])
                {
                    if (cmd != null) hash = unchecked(hash * 23 + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(cmd));
                }
                hash = unchecked(hash * 31 + b + 1);
            }
            return hash;
        }

        /// <summary>
        /// Clears the toolpath and, unless a live pose is shown, draws the home pose; with run true
        /// the toolpath is marked as withdrawn so it can be restored, and with run false the
        /// command hash is cleared to force a new simulation.
        /// </summary>
        protected void ShowRealtimeWithoutCommands(bool run, bool livePose = false)
        {
            UpdateToolpath(null);
            if (!livePose)
                UpdateVisualization(CreateDefaultHomeState());
            toolpathWithdrawn = run;
            if (!run)
                cmdHashBuffer = -1;
            isValid = true;
        }

        /// <summary>
        /// Restores the toolpath of the last simulation once after a withdrawal, together with its
        /// validity; nothing happens when no toolpath was withdrawn or no result exists.
        /// </summary>
        protected void RestoreWithdrawnToolpath()
        {
            if (!toolpathWithdrawn)
                return;
            toolpathWithdrawn = false;
            if (simFeedback?.Result == null)
                return;
            UpdateToolpath(simFeedback.Result);
            isValid = simFeedback.Result.IsValid;
        }

        /// <summary>
        /// Output 0 receives validity, output 1 the simulation results and output 2 the data
        /// downstream visualisation components read.
        /// </summary>
        protected void SetStandardOutputs(IDataAccess access)
        {
            if (!isValid)
            {
                string error = null;
                // Uses the server's "Error" entry when present, otherwise a generic error.
                simFeedback?.Result?.Data?.Data.TryGetValue("Error", out error);
                if (string.IsNullOrEmpty(error))
                    access.AddError("Simulation Error!", "Please check the Analysis page and the Log.");
                else
                    access.AddError(error, "");
                UpdateMessage("Sim Alarms! Check the Analysis page.");
            }

            if (massCustomization && massCustomizationResults != null && massCustomizationValidity != null)
            {
                // Each branch's validity and result become a one-item branch, so the trees line up
                // branch by branch.
                bool[][] validity = massCustomizationValidity.Select(v => new[] { v }).ToArray();
                access.SetTree(0, Garden.TreeFromArrays(validity, null, null));
                SimulationResult[][] results = massCustomizationResults.Select(r =>
                {
                    if (r != null)
                        r.RobotID = client.clientID;
                    return new[] { r };
                }).ToArray();
                access.SetTree(1, Garden.TreeFromArrays(results, null, null));
            }
            else
            {
                access.SetTree(0, Garden.TreeFromArrays(new[] { new[] { isValid } }, null, null));
                if (simFeedback?.Result != null)
                {
                    simFeedback.Result.RobotID = client.clientID;
                    access.SetTree(1, Garden.TreeFromArrays(new[] { new[] { simFeedback.Result } }, null, null));
                }
            }

            // Output 2 hands the client and the current buffers to downstream components, which
            // read the client's state when they solve.
            access.SetItem(2, new VisualizationReferenceData(client, meshBuffer, nativeToolDictionary, meshBufferAxes));
        }

        /// <summary>
        /// Returns true when the input is missing or holds only commands; nulls and motions fail
        /// with an error, while other object types only warn and are skipped.
        /// </summary>
        protected bool CheckCommandInput(IDataAccess access, int index)
        {
            Tree<object> tree = null;
            if (!access.GetTree<object>(index, ref tree) || tree == null)
                return true;
            if (tree.NullCount > 0)
            {
                access.AddError("Null item in the ZENTANOR Commands input.", "");
                return false;
            }

            // An ordinal SortedSet lists each motion type once in a fixed order for the error
            // text.
            var motionTypes = new SortedSet<string>(StringComparer.Ordinal);
            foreach (object item in tree.NonNullItems)
            {
                if (item is ICommand)
                    continue;
                if (item is IMotion motion)
                    motionTypes.Add(motion.Type.ToString());
                else
                    access.AddWarning("ZENTANOR Commands: an item of type '" + item.GetType().Name + "' is not a ZENTANOR command and was skipped.", "");
            }

            if (motionTypes.Count == 0)
                return true;

            lastErrorMessage = "Do not connect motions (PTP, LIN, AXIS) directly into the ZENTANOR Commands input ("
                + string.Join(", ", motionTypes)
                + "). Collect them in a Cartesian Path, PTP Path or Smart Path first.";
            access.AddError(lastErrorMessage, "");
            // A failed check also clears the toolpath and pose so a stale preview does not stay on
            // screen.
            UpdateToolpath(null);
            UpdateVisualization(null);
            return false;
        }

        /// <summary>
        /// Returns the non-null commands in tree order; a null tree gives an empty list.
        /// </summary>
        protected List<ICommand> FlattenCommandTree(Tree<ICommand> tree)
        {
            var commands = new List<ICommand>();
            if (tree == null)
                return commands;
            foreach (ICommand cmd in tree.NonNullItems)
                commands.Add(cmd);
            return commands;
        }

        internal void UpdateVisualization(RobotState robotState)
        {
            // Rendering always happens on the UI thread, because it edits the preview item the
            // conduit reads.
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() => UpdateVisualizationCore(robotState)));
        }

        // Coalesces server feedback: only the latest pending state is rendered.
        private void QueueVisualization(RobotState robotState)
        {
            // Stores only the newest state; if a render is already scheduled it will pick this one
            // up, otherwise a new render is posted.
            lock (_feedbackRenderLock)
            {
                _pendingFeedbackState = robotState;
                _hasPendingFeedbackState = true;
                if (_feedbackRenderPumpRunning)
                    return;
                _feedbackRenderPumpRunning = true;
            }
            PostFeedbackRender();
        }

        private void PostFeedbackRender()
        {
            Rhino.RhinoApp.InvokeOnUiThread(new Action(RenderPendingFeedback));
        }

        /// <summary>
        /// Takes the pending state on the UI thread, renders it, and posts another render if a
        /// newer state arrived meanwhile.
        /// </summary>
        private void RenderPendingFeedback()
        {
            RobotState state;
            lock (_feedbackRenderLock)
            {
                if (!_hasPendingFeedbackState)
                {
                    _feedbackRenderPumpRunning = false;
                    return;
                }
                state = _pendingFeedbackState;
                _pendingFeedbackState = null;
                _hasPendingFeedbackState = false;
            }

            try
            {
                UpdateVisualizationCore(state);
            }
            catch
            {
                // If rendering throws, the pump flag is cleared first so the next queued state can
                // start a new pump, then the exception is rethrown.
                lock (_feedbackRenderLock)
                {
                    _feedbackRenderPumpRunning = false;
                }
                throw;
            }

            bool more;
            lock (_feedbackRenderLock)
            {
                more = _hasPendingFeedbackState;
                if (!more)
                    _feedbackRenderPumpRunning = false;
            }
            if (more)
                System.Threading.Tasks.Task.Run(new Action(PostFeedbackRender));
        }

        /// <summary>
        /// Turns a server state into meshes, transforms and looks for the preview; a null or empty
        /// state clears the robot meshes and writes a status message.
        /// </summary>
        private void UpdateVisualizationCore(RobotState robotState)
        {
            // The last status is recorded even for empty states, so an Error reply enables the
            // forced setup.
            if (robotState != null)
                previousStatus = robotState.Status;

            if (robotState != null && robotState.RobotTransformations.Length != 0)
            {
                var looks = new List<PartLook>();
                var transforms = new List<List<Rhino.Geometry.Transform>>();
                var frames = new List<Polyline>();
                var frameColors = new List<Color>();

                // Tool frame polylines are drawn at size 90.
                VisualizationMethods.DrawFrames(robotState.ToolFrame, 90f, ref frames, ref frameColors);
                CurrentPreviewItem.Frames = new List<Polyline>(frames);
                CurrentPreviewItem.FrameColors = new List<Color>(frameColors);

                // Server matrices are converted group by group; group and row indices match
                // meshGroupIndex and meshAxisIndex.
                for (int g = 0; g < robotState.RobotTransformations.Length; g++)
                {
                    transforms.Add(new List<Rhino.Geometry.Transform>());
                    for (int p = 0; p < robotState.RobotTransformations[g].Length; p++)
                        transforms[g].Add(Converters.Geometry.ToTransform(robotState.RobotTransformations[g][p]));
                }

                // Requires currentRobot from a successful setup.
                int axisCount = currentRobot.AxisDirection.Length;
                var meshes = new List<Mesh>();
                var xforms = new List<Rhino.Geometry.Transform>();

                // Tool parts follow the flange.
                EnsureToolDisplayCache();
                // Unknown tool ids fall back to the tool parts stored under "0".
                if (!toolDisplayCache.TryGetValue(robotState.ToolID, out List<ToolDisplayPart> toolParts))
                    toolDisplayCache.TryGetValue("0", out toolParts);

                bool toolAlarm = false;
                // The tool alarm reads the last robot axis slot (axisCount - 1). An AxisAlarm
                // array without that slot means no alarm.
                if (axisCount > 0 && axisCount <= robotState.AxisAlarm.Length)
                    toolAlarm = robotState.AxisAlarm[axisCount - 1];
                // The flange is the row right after the last robot axis in group 0;
                // CreateDefaultHomeState keeps this row present.
                Rhino.Geometry.Transform flange = transforms[0][axisCount].Transpose();
                if (toolParts != null)
                {
                    foreach (ToolDisplayPart part in toolParts)
                    {
                        meshes.Add(part.Mesh);
                        xforms.Add(flange);
                        // Every tool part shares the flange transform and turns red as a whole
                        // when the tool alarm is set.
                        looks.Add(toolAlarm ? alarmLook : part.Look);
                    }
                }

                // Robot and external axis parts.
                for (int i = 0; i < displayMeshCache.Count; i++)
                {
                    // Cell pieces are skipped here and appended in the second loop so they sit
                    // after CellStart.
                    if (meshCellStyles[i] != null)
                        continue;
                    int group = meshGroupIndex[i];
                    int axis = meshAxisIndex[i];
                    // Parts whose group or row is missing from the state are left out of this
                    // frame.
                    if (transforms.Count <= group || transforms[group].Count <= axis)
                        continue;
                    bool alarm = false;
                    // Robot part p maps to alarm slot p - 1, so part 0, the base, never alarms;
                    // for example part 3 reads AxisAlarm[2].
                    if (group == 0 && axis > 0 && axis < robotState.AxisAlarm.Length + 1)
                        alarm = robotState.AxisAlarm[axis - 1];
                    else if (group > 0)
                        alarm = meshAlarmSlots[i].AnyIn(robotState.ExternalAxisAlarm);
                    meshes.Add(displayMeshCache[i]);
                    xforms.Add(transforms[group][axis].Transpose());
                    looks.Add(alarm ? alarmLook : meshLooks[i]);
                }

                // Cell parts come last.
                int cellStart = meshes.Count;
                // One style per cell mesh in the same order, which the conduit indexes from
                // CellStart.
                var cellStyles = new List<CellStyle>();
                for (int i = 0; i < displayMeshCache.Count; i++)
                {
                    CellStyle style = meshCellStyles[i];
                    if (style == null)
                        continue;
                    int group = meshGroupIndex[i];
                    int axis = meshAxisIndex[i];
                    if (transforms.Count <= group || transforms[group].Count <= axis)
                        continue;
                    meshes.Add(displayMeshCache[i]);
                    xforms.Add(transforms[group][axis].Transpose());
                    looks.Add(meshLooks[i]);
                    cellStyles.Add(style);
                }

                CurrentPreviewItem.Meshes = meshes;
                CurrentPreviewItem.MeshXforms = xforms;
                CurrentPreviewItem.Looks = looks;
                CurrentPreviewItem.CellStart = cellStart;
                CurrentPreviewItem.CellStyles = cellStyles;
                // ViewportRedraw.Request asks for a redraw after the preview lists are replaced.
                ViewportRedraw.Request();
            }
            else
            {
                // Toolpath and frames are kept; only the robot meshes are cleared.
                CurrentPreviewItem.Meshes = new List<Mesh>();
                CurrentPreviewItem.MeshXforms = new List<Rhino.Geometry.Transform>();
                CurrentPreviewItem.Looks = new List<PartLook>();
                ViewportRedraw.Request();

                // A null state means the server did not answer; an Error state shows the server's
                // connection feedback.
                if (robotState == null)
                {
                    lastErrorMessage = "No response from server. Ensure the ZENTANOR Server is running.";
                    UpdateMessage("No response from server. Ensure the ZENTANOR Server is running.");
                }
                else if (robotState.Status == RobotStatus.Error)
                {
                    lastErrorMessage = "Server error: " + robotState.ConnectionFeedback;
                    UpdateMessage("Server error: " + robotState.ConnectionFeedback);
                }
                else
                {
                    UpdateMessage("Server: " + robotState.ConnectionFeedback);
                }
            }
        }

        // IComponent override: the first-run configuration runs once, whatever the instance count.
        protected override void BeforeProcess(Grasshopper2.Doc.Solution solution)
        {
            // The base runs first, then the one-time configuration for the first instance in the
            // process.
            base.BeforeProcess(solution);
            InitializeConfiguration();
        }

        // The preview is suppressed for every solve whose inputs were not accepted.
        protected override void Process(Grasshopper2.Components.IDataAccess[] iterations, System.Threading.CancellationToken token)
        {
            // Cleared before the iterations so only checks passing in this solve can enable the
            // preview.
            inputsAccepted = false;
            base.Process(iterations, token);
            SetPreviewSuppressed(!inputsAccepted);
        }

        // Only request a redraw when the state changes.
        private void SetPreviewSuppressed(bool suppressed)
        {
            // The redraw is skipped when the suppression state does not change.
            if (CurrentPreviewItem.SuppressedForInput == suppressed) return;
            CurrentPreviewItem.SuppressedForInput = suppressed;
            ViewportRedraw.Request();
        }

        /// <summary>
        /// Rebuilds all parallel display lists from meshBuffer: each mesh is duplicated, coloured
        /// from its first vertex colour or grey, and given a look, group, row, cell style and alarm
        /// slots.
        /// </summary>
        internal void BuildDisplayCache()
        {
            displayMeshCache.Clear();
            meshBaseColors.Clear();
            meshLooks.Clear();
            meshGroupIndex.Clear();
            meshAxisIndex.Clear();
            meshIsTool.Clear();
            meshCellStyles.Clear();
            meshAlarmSlots.Clear();
            // Group 0 = robot parts.
            if (meshBuffer.Count > 0)
            {
                // Group 0 pieces get no cell style and empty alarm slots, because robot alarms
                // come from AxisAlarm by row.
                for (int iP = 0; iP < meshBuffer[0].Count; iP++)
                {
                    foreach (var m in meshBuffer[0][iP])
                    {
                        var src = m.DuplicateMesh();
                        var sc = src.VertexColors.Count > 0 ? src.VertexColors.FirstOrDefault() : Color.Gray;
                        src.VertexColors.Clear();
                        CustomConduit.Creases(src); // pre-warm the memoized crease detection
                        displayMeshCache.Add(src);
                        meshBaseColors.Add(sc);
                        meshLooks.Add(PartLook.Create(sc));
                        meshGroupIndex.Add(0);
                        meshAxisIndex.Add(iP);
                        meshIsTool.Add(false);
                        meshCellStyles.Add(null);
                        meshAlarmSlots.Add(default(AlarmSlots));
                    }
                }
            }
            // Groups 1..N = external axes and the cell.
            if (meshBuffer.Count > 1)
            {
                for (int iG = 1; iG < meshBuffer.Count; iG++)
                {
                    for (int iP = 0; iP < meshBuffer[iG].Count; iP++)
                    {
                        foreach (var m in meshBuffer[iG][iP])
                        {
                            var src = m.DuplicateMesh();
                            var sc = src.VertexColors.Count > 0 ? src.VertexColors.FirstOrDefault() : Color.Gray;
                            src.VertexColors.Clear();
                            CustomConduit.Creases(src); // pre-warm the memoized crease detection
                            displayMeshCache.Add(src);
                            meshBaseColors.Add(sc);
                            meshLooks.Add(PartLook.Create(sc));
                            meshGroupIndex.Add(iG);
                            meshAxisIndex.Add(iP);
                            meshIsTool.Add(false);
                            // Only the group at cellGroupIndex gets a cell style, which marks its
                            // meshes as cell pieces.
                            meshCellStyles.Add(iG == cellGroupIndex ? CellStyle.Create(sc) : null);
                            // External axis iG uses meshBufferAxes[iG - 1], since group 0 is the
                            // robot; cell pieces get empty slots.
                            meshAlarmSlots.Add(
                                iG == cellGroupIndex ? default(AlarmSlots)
                                : ExternalAxisAlarms.OfPiece(meshBufferAxes, iG - 1, iP));
                        }
                    }
                }
            }
        }

        // Home state: identity transforms and the first non-empty tool.
        protected RobotState CreateDefaultHomeState()
        {
            // Builds a state with identity transforms for every buffered group, an Idle status and
            // cleared alarms, used to show the robot at home.
            RobotState state = new RobotState();
            state.Status = RobotStatus.Idle;
            state.ToolID = "0";
            if (nativeToolDictionary != null)
            {
                foreach (string key in nativeToolDictionary.Keys)
                {
                    // Chooses the first tool, in dictionary order, whose key is not "0" and that
                    // has meshes; otherwise the fallback "0" stays.
                    if (key != "0" && nativeToolDictionary[key].Count > 0)
                    {
                        state.ToolID = key;
                        break;
                    }
                }
            }
            // Six axes are assumed when no robot is set up.
            int robotAxes = currentRobot?.AxisDirection?.Length ?? 6;
            int groupCount = meshBuffer.Count;
            System.Numerics.Matrix4x4[][] transformations = new System.Numerics.Matrix4x4[groupCount][];
            for (int g = 0; g < groupCount; g++)
            {
                // Robot group keeps the flange row.
                int rows = g == 0 ? Math.Max(meshBuffer[0].Count, robotAxes + 1) : meshBuffer[g].Count;
                transformations[g] = new System.Numerics.Matrix4x4[rows];
                for (int r = 0; r < rows; r++)
                    transformations[g][r] = System.Numerics.Matrix4x4.Identity;
            }
            state.RobotTransformations = transformations;
            // One alarm per robot axis and one per non-robot group, all false.
            state.AxisAlarm = new bool[robotAxes];
            int externalGroups = groupCount > 1 ? groupCount - 1 : 0;
            state.ExternalAxisAlarm = new bool[externalGroups];
            return state;
        }

        internal void UpdateToolpath(SimulationResult result)
        {
            // Cleared first so the conduit never draws half-built lists.
            CurrentPreviewItem.Toolpath = null;
            CurrentPreviewItem.ToolpathColors = null;

            if (result != null)
            {
                List<Polyline> polylines = new List<Polyline>();
                List<Color> polylineColors = new List<Color>();
                Polyline polyline = new Polyline();
                bool firstEntry = true;

                // firstEntry is true while the current polyline holds normal points (grey) and
                // false while it holds alarm points (red).
                for (int i = 0; i < result.SimulationResultData.Count; i++)
                {
                    System.Numerics.Vector3 tVec = result.SimulationResultData[i].Position.Translation;
                    var point = new Point3d(tVec.X, tVec.Y, tVec.Z);

                    // Split at alarm boundaries so a colour change never draws a bridging segment.
                    if (result.SimulationResultData[i].isAlarm)
                    {
                        // Trace: normal, normal, alarm, alarm, normal gives a grey run ending at
                        // the first alarm point, a red run from there to the last normal point,
                        // and a one-point grey run; boundary points belong to both neighbours.
                        if (!firstEntry && polyline.Count > 0)
                        {
                            polyline.Add(point);
                        }
                        else if (firstEntry && polyline.Count > 0)
                        {
                            polyline.Add(point);
                            polylines.Add(polyline);
                            polylineColors.Add(Color.Gray);
                            polyline = new Polyline();
                            polyline.Add(point);
                            firstEntry = false;
                        }
                        else
                        {
                            polyline.Add(point);
                            firstEntry = false;
                        }
                    }
                    else
                    {
                        if (firstEntry && polyline.Count > 0)
                        {
                            polyline.Add(point);
                        }
                        else if (!firstEntry && polyline.Count > 0)
                        {
                            polyline.Add(point);
                            polylines.Add(polyline);
                            polylineColors.Add(Color.Red);
                            polyline = new Polyline();
                            polyline.Add(point);
                            firstEntry = true;
                        }
                        else
                        {
                            polyline.Add(point);
                            firstEntry = true;
                        }
                    }
                }
                if (polyline.Count > 0)
                {
                    // The final polyline is simplified with a tolerance of 0.2 before it is added.
                    polyline.ReduceSegments(0.2);
                    polylines.Add(polyline);
                    // The colour of the last run follows the flag left by the last point.
                    polylineColors.Add(firstEntry ? Color.Gray : Color.Red);
                }
                CurrentPreviewItem.Toolpath = polylines;
                CurrentPreviewItem.ToolpathColors = polylineColors;
            }
            else
            {
                // A null result gives empty lists, so the conduit draws no toolpath.
                CurrentPreviewItem.Toolpath = new List<Polyline>();
                CurrentPreviewItem.ToolpathColors =new List<Color>();
            }
        }

        /// <summary>
        /// Writes each named program file of the result into the save folder; results without a
        /// file list fall back to writing their Code through the string overload.
        /// </summary>
        public void WriteToFile(SimulationResult result, Dictionary<string, string> fileSettings, string extension, IDataAccess access = null)
        {
            if (result == null)
                return;
            if (result.Files == null || result.Files.Count == 0)
            {
                WriteToFile(result.Code, fileSettings, extension, access);
                return;
            }
            if (fileSettings == null || fileSettings.Count == 0)
                return;

            try
            {
                // Saving happens only when the "SaveFile" entry exists and converts to true.
                if (!fileSettings.ContainsKey("SaveFile") || !Convert.ToBoolean(fileSettings["SaveFile"]))
                    return;
                if (!System.IO.Directory.Exists(fileSettings["SaveFolder"]))
                {
                    string warning = "File not saved - folder not found: " + fileSettings["SaveFolder"];
                    access?.AddWarning(warning, "");
                    UpdateMessage(warning);
                    return;
                }
                foreach (ProgramFile file in result.Files)
                {
                    // Files without a name are skipped.
                    if (string.IsNullOrEmpty(file.Name))
                        continue;
                    // GetFileName drops any directory part of the name, so each file lands
                    // directly in the save folder.
                    System.IO.File.WriteAllText(
                        System.IO.Path.Combine(fileSettings["SaveFolder"], System.IO.Path.GetFileName(file.Name)),
                        file.Content);
                }
            }
            catch (Exception ex)
            {
                string warning = "Error writing file: " + ex.Message;
                access?.AddWarning(warning, "");
                UpdateMessage(warning);
            }
        }

        /// <summary>
        /// Writes one program to SaveFolder as ProgramName plus the extension when saving is
        /// enabled; missing keys throw inside the try and are reported as a warning.
        /// </summary>
        public void WriteToFile(string code, Dictionary<string, string> fileSettings, string extension, IDataAccess access = null)
        {
            if (fileSettings == null || fileSettings.Count == 0)
                return;

            try
            {
                if (Convert.ToBoolean(fileSettings["SaveFile"]))
                {
                    if (System.IO.Directory.Exists(fileSettings["SaveFolder"]))
                    {
                        string path = System.IO.Path.Combine(fileSettings["SaveFolder"], fileSettings["ProgramName"] + extension);
                        System.IO.File.WriteAllText(path, code);
                    }
                    else
                    {
                        string warning = "File not saved - folder not found: " + fileSettings["SaveFolder"];
                        access?.AddWarning(warning, "");
                        UpdateMessage(warning);
                    }
                }
            }
            catch (Exception ex)
            {
                string warning = "Error writing file: " + ex.Message;
                access?.AddWarning(warning, "");
                UpdateMessage(warning);
            }
        }

        #endregion

        #region Settings Override

        private bool HasOverrideParam() => IndexOfOverrideParam() >= 0;

        /// <summary>
        /// Finds the override input by its name and returns its index, or -1 when it is not shown.
        /// </summary>
        private int IndexOfOverrideParam()
        {
            for (int i = 0; i < Parameters.InputCount; i++)
            {
                if (((IDocumentObject)Parameters.Input(i)).Nomen.Name == SettingsOverrideParamName)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the trimmed override text, or null when the input is absent, blank or cannot be
        /// read; read errors are swallowed.
        /// </summary>
        private string ReadSettingsOverrideText(IDataAccess access)
        {
            string text = null;
            int index = IndexOfOverrideParam();
            if (index >= 0)
            {
                try
                {
                    access.GetItem(index, out string value);
                    text = value;
                }
                catch { }
            }
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        /// <summary>
        /// Like ApplySettingsOverride it records a changed override text and marks settings fresh,
        /// but it also clears robotHashBuffer so the next check runs a new setup.
        /// </summary>
        protected void CheckSettingsOverrideChanged(IDataAccess access)
        {
            string text = ReadSettingsOverrideText(access);
            if (!string.Equals(text, settingsOverrideTextBuffer, StringComparison.Ordinal))
            {
                settingsOverrideTextBuffer = text;
                freshSettings = true;
                robotHashBuffer = -1;
            }
        }

        /// <summary>
        /// Returns the stored settings or, when override text is present and valid, a copy with
        /// matching keys replaced; invalid JSON only warns and leaves the stored settings in use.
        /// </summary>
        protected Dictionary<string, string> ApplySettingsOverride(IDataAccess access)
        {
            string text = ReadSettingsOverrideText(access);
            if (!string.Equals(text, settingsOverrideTextBuffer, StringComparison.Ordinal))
            {
                settingsOverrideTextBuffer = text;
                freshSettings = true;
            }
            if (text == null)
                return settings;

            Dictionary<string, string> overrides = ParseSettingsOverride(text, out string error);
            if (overrides == null)
            {
                access.AddWarning("Settings Override ignored: " + error, "");
                return settings;
            }

            // Both dictionaries are passed to SettingsOverrideBuilder.NotifyFromCore before
            // merging.
            ZENTANOR.GH2.Components.Core.SettingsOverrideBuilder.NotifyFromCore(overrides, settings);
            var merged = new Dictionary<string, string>(settings);
            // Keys unknown to the stored settings are ignored; for example settings {CPSpeed:
            // "0.5", ADVANCE: "3"} with override {"CPSpeed": 0.25, "Foo": 1} give {CPSpeed:
            // "0.25", ADVANCE: "3"}.
            foreach (var kvp in overrides)
            {
                if (merged.ContainsKey(kvp.Key))
                    merged[kvp.Key] = kvp.Value;
            }
            return merged;
        }

        /// <summary>
        /// Parses a flat JSON object into string values; returns null with an error text for
        /// invalid JSON or a non-object root.
        /// </summary>
        internal static Dictionary<string, string> ParseSettingsOverride(string text, out string error)
        {
            error = null;
            System.Text.Json.JsonDocument document;
            try
            {
                document = System.Text.Json.JsonDocument.Parse(text);
            }
            catch (System.Text.Json.JsonException ex)
            {
                error = "invalid JSON (" + ex.Message + ")";
                return null;
            }

            using (document)
            {
                if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    error = "expected a flat JSON object, e.g. {\"CPSpeed\": 0.25}";
                    return null;
                }

                var values = new Dictionary<string, string>();
                // Strings keep their value, numbers keep their raw text (0.25 stays "0.25"),
                // booleans become "True" or "False", and null, arrays and nested objects are
                // dropped; a repeated key keeps its last value.
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    switch (property.Value.ValueKind)
                    {
                        case System.Text.Json.JsonValueKind.String:
                            values[property.Name] = property.Value.GetString() ?? "";
                            break;
                        case System.Text.Json.JsonValueKind.Number:
                            values[property.Name] = property.Value.GetRawText();
                            break;
                        case System.Text.Json.JsonValueKind.True:
                            values[property.Name] = "True";
                            break;
                        case System.Text.Json.JsonValueKind.False:
                            values[property.Name] = "False";
                            break;
                    }
                }
                return values;
            }
        }

        #endregion

        #region Input Panel

        /// <summary>
        /// Panel items carry only a name and a tooltip.
        /// </summary>
        private static Nomen PanelNomen(string name, string info)
            => new Nomen(name, info, null, null, 0, Rank.Normal, null);

        public override void AppendToInputPanel(Grasshopper2.UI.InputPanel.InputPanel panel)
        {
            base.AppendToInputPanel(panel);

            using (panel.BeginCategory("ZENTANOR Settings"))
            {
                // The button opens the settings window on the UI thread.
                panel.AddBar(false, new BarItem[]
                {
                    new PushButton(null, PanelNomen("Launch Settings", "Open the ZENTANOR Settings WebView"),
                        () => Rhino.RhinoApp.InvokeOnUiThread(new Action(() => OpenSettingsWebView()))),
                });
            }

            using (panel.BeginCategory("Diagnostics"))
            {
                panel.AddBar(false, new BarItem[]
                {
                    new PushButton(null, PanelNomen("Copy Diagnostic Info", "Copy connection and state details to the clipboard"),
                        () => Rhino.RhinoApp.InvokeOnUiThread(new Action(() => CopyDiagnostics()))),
                });
            }

            using (panel.BeginCategory("Mass-Customization"))
            {
                panel.AddBar(false, new BarItem[]
                {
                    new RadioToggle(null, PanelNomen("Enable Mass-Customization", "When enabled, each data tree branch generates a separate program file."),
                        massCustomization, value =>
                        {
                            // Switching mode drops earlier branched results and clears the command
                            // hash, so the next solve simulates again in the new mode.
                            massCustomization = value;
                            massCustomizationResults = null;
                            massCustomizationValidity = null;
                            cmdHashBuffer = -1;
                            if (Document != null)
                                Document.Solution.DelayedExpire(this);
                        }),
                });
            }

            using (panel.BeginCategory("Expert"))
            {
                panel.AddBar(false, new BarItem[]
                {
                    new RadioToggle(null, PanelNomen("Settings Override Input", "Adds a text input accepting partial JSON (e.g. {\"CPSpeed\": 0.25}) that overrides matching settings per solve without changing the stored settings. Hiding the input removes any connected wire."),
                        settingsOverrideVisible, value =>
                        {
                            // The input is added or removed at once and the component is expired
                            // so the change is applied in the next solve.
                            settingsOverrideVisible = value;
                            SyncSettingsOverrideParam(value);
                            cmdHashBuffer = -1;
                            if (Document != null)
                                Document.Solution.DelayedExpire(this);
                        }),
                });
            }

            // Local factories so the same button and toggle can be placed in the Windows and macOS
            // bars.
            BarItem RunServerButton() => new PushButton(null, PanelNomen("Run Server", "Launch the ZENTANOR Server"), () =>
            {
                if (!Configuration.RunServer())
                    Rhino.UI.Dialogs.ShowMessage("The 'Parametric Robot Control' Server could not be started. Please verify the server path.", "'Parametric Robot Control' Server");
            });

            BarItem AutostartToggle() => new RadioToggle(null, PanelNomen("Autostart Server", "Auto-launch ZENTANOR Server on load"),
                Configuration.LaunchServerOnStart, value =>
                {
                    Configuration.LaunchServerOnStart = value;
                    // The autostart choice is written to the configuration at once.
                    Configuration.SaveConfiguration();
                });

            using (panel.BeginCategory("Server"))
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // On Windows the run and autostart controls appear only when a server
                    // executable path is configured and exists; otherwise a button to locate it is
                    // shown.
                    if (!string.IsNullOrEmpty(Configuration.ServerPath) && System.IO.File.Exists(Configuration.ServerPath))
                    {
                        panel.AddBar(false, new BarItem[] { RunServerButton(), AutostartToggle() });
                    }
                    else
                    {
                        panel.AddBar(false, new BarItem[]
                        {
                            new PushButton(null, PanelNomen("Set Server Path", "Locate ZENTANOR.Server.exe"),
                                () => Rhino.RhinoApp.InvokeOnUiThread(new Action(() => SetServerPath()))),
                        });
                    }
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    panel.AddBar(false, new BarItem[] { RunServerButton(), AutostartToggle() });
                }
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                using (panel.BeginCategory("Utility"))
                {
                    panel.AddBar(false, new BarItem[]
                    {
                        new PushButton(null, PanelNomen("Install Certificate", "Install ZENTANOR root certificate"),
                            () => InstallCertificate()),
                    });
                }
            }
        }

        private void CopyDiagnostics()
        {
            string license = Configuration.LicenseState?.Type ?? "unknown";
            // The feedback time is printed in universal format with the seconds elapsed, or
            // "never" when none arrived.
            string lastFeedback = client.LastFeedbackUtc == DateTime.MinValue
                ? "never"
                : client.LastFeedbackUtc.ToString("u") + " (" + (int)(DateTime.UtcNow - client.LastFeedbackUtc).TotalSeconds + "s ago)";
            string info = "ZENTANOR diagnostic info"
                + "\nComponent: " + Nomen.Name + " (" + InstanceId + ")"
                + "\nLabel: " + Label
                + "\nLast error: " + (lastErrorMessage ?? "none")
                + "\nServer: " + actIP
                + "\nRobot ID: " + (robotID == "" ? "not set up" : robotID)
                + "\nConnectivity: " + client.connectivityState
                + "\nLast server feedback: " + lastFeedback
                + "\nLicense: " + license
                + "\nPlugin version: " + (GetType().Assembly.GetName().Version?.ToString() ?? "unknown")
                + "\nSettings: " + System.Text.Json.JsonSerializer.Serialize(settings);

            try
            {
                // Clipboard errors are reported on the label instead of thrown.
                Clipboard.Instance.Text = info;
                UpdateMessage("Diagnostic info copied to clipboard");
            }
            catch (Exception ex)
            {
                UpdateMessage("Could not copy diagnostics: " + ex.Message);
            }
        }

        private void OpenSettingsWebView()
        {
            // Without a robot id the page is opened with a fixed id.
            string id = string.IsNullOrEmpty(robotID) ? "zentanor" : robotID;
            string url = actIP + "/redirect/" + id;
            // A closed or unloaded window is replaced; an open one is pointed at the new address.
            if (webView == null || !webView.Loaded)
                webView = new WebViewUI(url);
            else
                ((Eto.Forms.WebView)webView.Content).Url = new Uri(url);
            webView.Show();
            webView.BringToFront();
        }

        private void SetServerPath()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return;

            string initialDirectory = "";
            // The file dialog starts in the folder of the current server path, or in the default
            // install folder when that exists.
            if (!string.IsNullOrEmpty(Configuration.ServerPath) && System.IO.File.Exists(Configuration.ServerPath))
            {
                initialDirectory = System.IO.Path.GetDirectoryName(Configuration.ServerPath) ?? "";
            }
            else
            {
                string defaultDirectory = Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%\\Parametric Robot Control\\ZENTANOR.Server");
                if (System.IO.Directory.Exists(defaultDirectory))
                    initialDirectory = defaultDirectory;
            }

            var dialog = new OpenFileDialog
            {
                MultiSelect = false,
                Title = "Locate the ZENTANOR.Server.exe",
            };
            dialog.Filters.Add(new FileFilter("ZENTANOR.Server.exe (Windows)", "*.exe"));
            dialog.CurrentFilterIndex = 0;
            if (!string.IsNullOrEmpty(initialDirectory) && System.IO.Directory.Exists(initialDirectory))
                dialog.Directory = new Uri(initialDirectory);

            // Only a confirmed choice is saved to the configuration.
            if (dialog.ShowDialog(RhinoEtoApp.MainWindow) == DialogResult.Ok)
            {
                Configuration.ServerPath = dialog.FileName;
                Configuration.SaveConfiguration();
            }
        }

        private void InstallCertificate()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return;

            // Looks for the root certificate in the server's folder under the local application
            // data folder; nothing happens when it is missing.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                + "\\Parametric Robot Control\\ZENTANOR.Server\\Certificates\\ZENTANORRootCertificate.crt";
            if (System.IO.File.Exists(path))
            {
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(path);
                var store = new System.Security.Cryptography.X509Certificates.X509Store(
                    System.Security.Cryptography.X509Certificates.StoreName.Root,
                    System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                // The certificate is added to the current user's trusted root store.
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
                store.Add(certificate);
                store.Close();
            }
        }

        #endregion

        // Robot state updated from server
        internal void RobotSettingsUpdated(object sender, RobotSettingsUpdatedEventArgs e)
        {
            // The server's settings replace the local ones and the component is expired so the
            // next solve uses them.
            settings = e.RobotSettings;
            freshSettings = true;
            if (Document != null)
                Document.Solution.DelayedExpire(this);
        }

        internal void RobotStateUpdated(object sender, RobotStateUpdatedEventArgs e)
        {
            // States are coalesced so only the newest one is rendered.
            QueueVisualization(e.RobotState);
        }

        public bool CheckToolNumber(string toolNumber, Tool[] toolLibrary)
        {
            // True when any non-null tool in the library has this id; a null library gives false.
            return toolLibrary != null && toolLibrary.Any(t => t?.ToolID == toolNumber);
        }

        internal sealed class ToolDisplayPart
        {
            public Mesh Mesh = null;
            public PartLook Look = null;
        }

        /// <summary>
        /// Everything the conduit draws; Meshes, Looks and MeshXforms are parallel lists, robot and
        /// tool parts first and cell pieces from CellStart on.
        /// </summary>
        public class PreviewItem
        {
            public List<Mesh> Meshes = new List<Mesh>();
            public List<PartLook> Looks = new List<PartLook>();
            public List<Rhino.Geometry.Transform> MeshXforms = new List<Rhino.Geometry.Transform>();
            public List<Polyline> Toolpath = new List<Polyline>();
            public List<Color> ToolpathColors = new List<Color>();
            public List<Polyline> Frames = new List<Polyline>();
            public List<Color> FrameColors = new List<Color>();
            public bool HideToolpathAndTcp = false;
            /// <summary>
            /// Volatile because Process sets it while the conduit reads it during drawing.
            /// </summary>
            public volatile bool SuppressedForInput = false;
            // Meshes from this index on are cell pieces.
            public int CellStart = 0;
            public List<CellStyle> CellStyles = new List<CellStyle>();
            public Color PreviewColor = Color.FromArgb(0, 150, 0);
        }

        /// <summary>
        /// Draws the preview item: shaded robot parts after objects, then creases, toolpath, frames
        /// and translucent cell pieces in the foreground.
        /// </summary>
        public class CustomConduit : Rhino.Display.DisplayConduit
        {
            public PreviewItem ConduitPreview;
            public Core Owner;

            /// <summary>
            /// Creases and local bounding boxes are memoized per mesh instance; entries go away
            /// when the mesh is collected, so rebuilt meshes are computed anew.
            /// </summary>
            private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, Rhino.Geometry.Line[]> _creases
                = new System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, Rhino.Geometry.Line[]>();
            private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, LocalBox> _localBoxes
                = new System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, LocalBox>();

            private sealed class LocalBox
            {
                public Rhino.Geometry.BoundingBox Box;
            }

            public CustomConduit(ref PreviewItem previewItem)
            {
                ConduitPreview = previewItem;
            }

            public CustomConduit()
            {
                ConduitPreview = null;
            }

            /// <summary>
            /// Without an owner both meshes and wires count as shown.
            /// </summary>
            private (bool Drawn, bool Baked) Shown() => Owner == null ? (true, true) : Owner.PreviewShown();

            /// <summary>
            /// Robot meshes are drawn only when looks and transforms match the mesh count, which
            /// guards against a preview caught between updates.
            /// </summary>
            private static bool RobotShown(PreviewItem preview)
                => preview.Meshes != null && preview.Meshes.Count > 0
                   && preview.Looks != null && preview.Looks.Count == preview.Meshes.Count
                   && preview.MeshXforms != null && preview.MeshXforms.Count == preview.Meshes.Count;

            /// <summary>
            /// Clamps CellStart into the mesh count, so CellStart 5 with 3 meshes gives 3 robot
            /// parts.
            /// </summary>
            private static int RobotPartCount(PreviewItem preview)
                => Math.Min(Math.Max(preview.CellStart, 0), preview.Meshes.Count);

            // Memoized feature edges per mesh.
            internal static Rhino.Geometry.Line[] Creases(Mesh mesh)
                => _creases.GetValue(mesh, m => VisualizationMethods.FeatureEdges(m, CellStyle.EdgeCreaseAngleDegrees));

            /// <summary>
            /// Shades each robot and tool part with its own transform; a selected owner uses the
            /// selection material for all parts, otherwise gloss or matte depends on the pipeline's
            /// material mode.
            /// </summary>
            protected override void PostDrawObjects(Rhino.Display.DrawEventArgs e)
            {
                if (ConduitPreview == null || !Enabled || ConduitPreview.SuppressedForInput)
                    return;
                if (!Shown().Drawn || !RobotShown(ConduitPreview))
                    return;

                Rhino.Display.DisplayMaterial selectionMaterial = Owner != null && Owner.Selected ? Owner.SelectionLook().Material : null;
                bool renderMaterials = PartLook.ShowsRenderMaterials(e.Display.DisplayPipelineAttributes);
                int robotParts = RobotPartCount(ConduitPreview);
                for (int i = 0; i < robotParts; i++)
                {
                    e.Display.PushModelTransform(ConduitPreview.MeshXforms[i]);
                    e.Display.DrawMeshShaded(ConduitPreview.Meshes[i],
                        selectionMaterial ?? (renderMaterials ? ConduitPreview.Looks[i].Gloss : ConduitPreview.Looks[i].Matte));
                    e.Display.PopModelTransform();
                }
            }

            /// <summary>
            /// Depth testing and writing stay on, so foreground lines and cell pieces are still
            /// hidden behind closer geometry.
            /// </summary>
            protected override void DrawForeground(Rhino.Display.DrawEventArgs e)
            {
                PreviewItem preview = ConduitPreview;
                if (preview == null || !Enabled || preview.SuppressedForInput)
                    return;
                var (drawn, baked) = Shown();
                if (!drawn && !baked)
                    return;

                bool selected = Owner != null && Owner.Selected;
                Rhino.Display.DisplayMaterial selectionMaterial = null;
                Color selectionWire = default(Color);
                if (selected)
                    (selectionMaterial, selectionWire) = Owner.SelectionLook();

                e.Display.PushDepthTesting(true);
                e.Display.PushDepthWriting(true);

                // Robot part creases.
                if (drawn && RobotShown(preview) && !PartLook.ShowsRenderMaterials(e.Display.DisplayPipelineAttributes))
                {
                    // Selected parts use a darker shade of the selection colour for their creases.
                    Color selectedCrease = selectionMaterial != null
                        ? PartLook.Shade(selectionMaterial.Diffuse, PartLook.SelectedCreasePercent)
                        : default(Color);
                    int robotParts = RobotPartCount(preview);
                    for (int i = 0; i < robotParts; i++)
                    {
                        Rhino.Geometry.Line[] creases = Creases(preview.Meshes[i]);
                        if (creases.Length == 0)
                            continue;
                        e.Display.PushModelTransform(preview.MeshXforms[i]);
                        e.Display.DrawLines(creases, selected ? selectedCrease : preview.Looks[i].Crease);
                        e.Display.PopModelTransform();
                    }
                }

                // Toolpath and frames.
                if (baked && !preview.HideToolpathAndTcp)
                {
                    if (preview.Toolpath != null && preview.ToolpathColors != null)
                    {
                        for (int i = 0; i < preview.Toolpath.Count; i++)
                            e.Display.DrawPolyline(preview.Toolpath[i], selected ? selectionWire : preview.ToolpathColors[i], 2);
                    }
                    if (preview.Frames != null)
                    {
                        for (int i = 0; i < preview.Frames.Count; i++)
                            e.Display.DrawPolyline(preview.Frames[i], selected ? selectionWire : preview.FrameColors[i], 2);
                    }
                }

                // Cell pieces: edges, then translucent shading.
                int cellStart = Math.Max(preview.CellStart, 0);
                // Cell pieces are everything from CellStart on; they are drawn only when the style
                // count matches that number.
                int cellCount = (preview.Meshes?.Count ?? 0) - cellStart;
                bool cellShown = drawn && cellCount > 0
                    && preview.MeshXforms != null && preview.MeshXforms.Count == preview.Meshes.Count
                    && preview.CellStyles != null && preview.CellStyles.Count == cellCount;
                if (cellShown)
                {
                    // The selected ghost material is built anew on every draw from the selection
                    // colour.
                    Rhino.Display.DisplayMaterial selectedGhost = selectionMaterial == null ? null : CellStyle.Create(selectionMaterial.Diffuse).Ghost;
                    for (int i = cellStart; i < preview.Meshes.Count; i++)
                    {
                        Rhino.Geometry.Line[] creases = Creases(preview.Meshes[i]);
                        if (creases.Length == 0)
                            continue;
                        e.Display.PushModelTransform(preview.MeshXforms[i]);
                        e.Display.DrawLines(creases, selected ? selectionWire : preview.CellStyles[i - cellStart].Edge);
                        e.Display.PopModelTransform();
                    }
                    // Edges are drawn before the translucent shading.
                    for (int i = cellStart; i < preview.Meshes.Count; i++)
                    {
                        e.Display.PushModelTransform(preview.MeshXforms[i]);
                        e.Display.DrawMeshShaded(preview.Meshes[i], selectedGhost ?? preview.CellStyles[i - cellStart].Ghost);
                        e.Display.PopModelTransform();
                    }
                }

                e.Display.PopDepthWriting();
                e.Display.PopDepthTesting();
            }

            /// <summary>
            /// Adds the union of all preview meshes, each local box moved by its transform, then
            /// grown by 500 units so the preview is not clipped.
            /// </summary>
            protected override void CalculateBoundingBox(Rhino.Display.CalculateBoundingBoxEventArgs e)
            {
                base.CalculateBoundingBox(e);

                bool hasMeshes = false;
                if (ConduitPreview != null && !ConduitPreview.SuppressedForInput)
                {
                    var (drawn, baked) = Shown();
                    if ((drawn || baked) && ConduitPreview.Meshes != null)
                        hasMeshes = ConduitPreview.Meshes.Count > 0;
                }
                if (!hasMeshes)
                    return;

                bool transformed = ConduitPreview.MeshXforms != null && ConduitPreview.MeshXforms.Count == ConduitPreview.Meshes.Count;
                Rhino.Geometry.BoundingBox bounds = Rhino.Geometry.BoundingBox.Unset;
                for (int i = 0; i < ConduitPreview.Meshes.Count; i++)
                {
                    Mesh mesh = ConduitPreview.Meshes[i];
                    if (mesh == null)
                        continue;
                    // The local bounding box is computed once per mesh instance, then transformed
                    // by value each frame.
                    Rhino.Geometry.BoundingBox box = _localBoxes.GetValue(mesh, m => new LocalBox { Box = m.GetBoundingBox(false) }).Box;
                    if (transformed)
                        box.Transform(ConduitPreview.MeshXforms[i]);
                    bounds.Union(box);
                }
                if (bounds.IsValid)
                {
                    bounds.Inflate(500);
                    e.IncludeBoundingBox(bounds);
                }
            }
        }

        /// <summary>
        /// Plain window hosting a web view at the given address, used to show the server's settings
        /// page.
        /// </summary>
        public class WebViewUI : Form
        {
            public WebViewUI(string url)
            {
                Title = "Parametric Robot Control";
                ClientSize = new Eto.Drawing.Size(1024, 768);
                var webView = new Eto.Forms.WebView();
                webView.Url = new Uri(url);
                Content = webView;
                Topmost = false;
            }
        }
    }
}
