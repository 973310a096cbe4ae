using ZENTANOR.Core.Classes;
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ZENTANOR.Core.Geometry;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Methods;
using ZENTANOR.GRPC.Client;
using Rhino;
using Rhino.Geometry;
using Mesh = Rhino.Geometry.Mesh;
using System.Linq;
using System.Threading;
using GH_IO.Serialization;
using Google.Protobuf.WellKnownTypes;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH.Params;
using Transform = Rhino.Geometry.Transform;

namespace ZENTANOR.GH.Components.Utilities;

public class Visualizer : GH_Component
{
    private Client clientReference;

    internal List<List<List<Mesh>>> meshBuffer = [];
    internal Dictionary<string, List<Mesh>> nativeToolDictionary = new() { { "0", [] } };
    internal ExternalAxis[] externalAxes = [];
    
    private List<Mesh> displayMeshes = [];
    private List<Color> displayMaterials = [];

    // Transformation-invariant base parts, cached per loaded model. The meshes never change, only the axis
    // transformations do - so the per-frame work does not re-duplicate and recolour every source mesh.
    private sealed class BasePart
    {
        public Mesh Mesh;
        public Color BaseColor;
        public int Group;
        public int Axis;
        public AlarmSlots Slots;
    }

    private readonly List<BasePart> _robotParts = [];
    private readonly Dictionary<string, List<BasePart>> _toolParts = [];

    // Source collections the base cache was built from.
    private object _baseSourceMeshes;
    private object _baseSourceTools;
    private object _baseSourceAxes;

    // The newest state is parked (latest wins) and the rebuild is throttled independently: at most ~10 per
    // second via a trailing-edge timer.
    private readonly object _stateLock = new();
    private RobotState _latestState;
    private RobotState _builtState;
    /// <summary>
    /// Starts far in the past so the very first state always passes the interval check and rebuilds
    /// immediately.
    /// </summary>
    private long _lastRebuildMs = -(1L << 62);
    private bool _trailingArmed;
    private bool _rebuildInFlight;
    private bool _removed;
    private System.Threading.Timer _trailingTimer;
    private const int RebuildIntervalMs = 100;

    public Visualizer() : base("Robot Visualizer", "VISUALIZER", "Outputs the current robot state in Rhino geometry.", "ZENTANOR Preview", "06 | Utilities") { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new VisualizationReferenceParam(), "Visualization Reference", "VIZ", "Visualization reference.", GH_ParamAccess.item);

        pManager[0].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddMeshParameter("Meshes", "MESH", "Meshes representing the robot state.", GH_ParamAccess.list);
        pManager.AddColourParameter("Materials", "MAT", "Materials for the meshes.", GH_ParamAccess.list);
        pManager.AddTextParameter("Additional Data", "DATA", "Additional data.", GH_ParamAccess.list);
    }
    
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        VisualizationReference reference = new();

        DA.GetData(0, ref reference);

        // Link to the client of the visualization reference.
        if(reference is not null && reference.Value is not null)
        {
            if(reference.Value.ClientReference is not null)
            {
                if(clientReference is not null)
                {
                    // The handler is detached from the previous client first, so switching
                    // references never subscribes twice.
                    clientReference.RobotStateUpdatedEventHandler -= RobotStateUpdated;
                }

                clientReference = reference.Value.ClientReference;
                meshBuffer = reference.Value.RobotMeshBufferReference;
                externalAxes = reference.Value.ExternalAxesReference ?? [];
                nativeToolDictionary = reference.Value.ToolDictionaryReference;

                clientReference.RobotStateUpdatedEventHandler += RobotStateUpdated;

                if (clientReference.robotState is not null)
                {
                    UpdateVisualization(clientReference.robotState);
                }
            }
        }

        // Output the visualized robot
        if(displayMeshes != null)
        {
            DA.SetDataList(0, displayMeshes);
        }
        if(displayMaterials != null)
        {
            List<GH_Colour> GH_Colours = [];

            foreach (Color color in displayMaterials)
            {
                GH_Colours.Add(new GH_Colour(color));
            }

            DA.SetDataList(1, GH_Colours);
        }
        if(clientReference is not null && clientReference.robotState is not null)
        {
            List<string> additionalData = [];

            foreach (KeyValuePair<string, string> reg in clientReference.robotState.Data)
            {
                additionalData.Add(reg.Key + ": " + reg.Value);
            }

            DA.SetDataList(2, additionalData);
        }
    }

    internal void RobotStateUpdated(object sender, Client.RobotStateUpdatedEventArgs e)
    {
        UpdateVisualization(e.RobotState, true);
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        if(clientReference is not null)
        {
            clientReference.RobotStateUpdatedEventHandler -= RobotStateUpdated;
        }
        lock(_stateLock)
        {
            // Keeps a racing timer/push rebuild from resurrecting the timer.
            _removed = true;
            // Disposed under the lock, so a timer callback cannot recreate it after removal.
            _trailingTimer?.Dispose();
            _trailingTimer = null;
        }
        base.RemovedFromDocument(document);
    }

    public override void AddedToDocument(GH_Document document)
    {
        lock(_stateLock)
        {
            // Re-added (e.g. by undo): rebuilds may run again and the timer is recreated on demand.
            _removed = false;
            _trailingArmed = false;
        }
        base.AddedToDocument(document);
    }

    private static BasePart MakeBasePart(Mesh source, int group, int axis)
    {
        Mesh mesh = source.DuplicateMesh();
        // A mesh's first vertex colour stands for the whole part; vertex colours are cleared
        // because the display colour comes from the material output.
        Color color = mesh.VertexColors.Count > 0 ? mesh.VertexColors.FirstOrDefault() : Color.Gray;
        mesh.VertexColors.Clear();
        return new BasePart { Mesh = mesh, BaseColor = color, Group = group, Axis = axis };
    }

    // The caches are keyed by reference identity of the source collections.
    private void EnsureBaseCache()
    {
        // Rebuilding happens only when the source collections are replaced by other instances;
        // in-place edits to the same collections are not picked up.
        if(ReferenceEquals(_baseSourceMeshes, meshBuffer) &&
           ReferenceEquals(_baseSourceTools, nativeToolDictionary) &&
           ReferenceEquals(_baseSourceAxes, externalAxes))
        {
            return;
        }

        _robotParts.Clear();
        _toolParts.Clear();

        for (int g = 0; g < meshBuffer.Count; g++)
        {
            for (int j = 0; j < meshBuffer[g].Count; j++)
            {
                // Group 0 is the robot itself; groups from 1 on map to external axis g - 1, each
                // piece with its own alarm slots.
                AlarmSlots slots = g > 0 ? ExternalAxisAlarms.OfPiece(externalAxes, g - 1, j) : default;
                foreach (Mesh mesh in meshBuffer[g][j])
                {
                    var part = MakeBasePart(mesh, g, j);
                    part.Slots = slots;
                    _robotParts.Add(part);
                }
            }
        }

        foreach (var toolEntry in nativeToolDictionary)
        {
            var parts = new List<BasePart>(toolEntry.Value.Count);
            foreach (Mesh mesh in toolEntry.Value)
            {
                parts.Add(MakeBasePart(mesh, 0, 0));
            }
            _toolParts[toolEntry.Key] = parts;
        }

        _baseSourceMeshes = meshBuffer;
        _baseSourceTools = nativeToolDictionary;
        _baseSourceAxes = externalAxes;
    }

    // Triggers a rebuild of the displayed state at most every RebuildIntervalMs, picking up the newest state.
    private void TryRebuild(bool expireAfter)
    {
        RobotState state;
        lock(_stateLock)
        {
            if(_removed) return;
            state = _latestState;
            if(state is null || ReferenceEquals(state, _builtState))
                return;

            long ms = Environment.TickCount64;
            long delta = ms - _lastRebuildMs;
            if(delta < RebuildIntervalMs || _rebuildInFlight)
            {
                // Too soon (or a rebuild already running whose exit re-check covers this state): make sure a
                // trailing-edge rebuild picks up the newest state after the interval.
                if(!_trailingArmed)
                {
                    _trailingArmed = true;
                    // The timer is created once and reused; it fires once per Change call, never
                    // periodically.
                    _trailingTimer ??= new System.Threading.Timer(_ =>
                    {
                        // The armed flag is cleared before rebuilding so that a too-early rebuild
                        // can arm the timer again.
                        lock(_stateLock) { _trailingArmed = false; }
                        TryRebuild(true);
                    }, null, Timeout.Infinite, Timeout.Infinite);
                    // Fires for the remainder of the interval, e.g. 30 ms after the last rebuild
                    // it waits 70 ms; at least 1 ms, since a rebuild in flight can leave the delta
                    // at or past the interval.
                    _trailingTimer.Change(Math.Max(1, RebuildIntervalMs - delta), Timeout.Infinite);
                }
                return;
            }

            _lastRebuildMs = ms;
            // The state is marked as built before the rebuild runs, so concurrent callers with the
            // same state return early instead of queuing.
            _builtState = state;
            _rebuildInFlight = true;
        }

        try
        {
            DoRebuild(state);
        }
        finally
        {
            // A newer state may have been parked while the rebuild ran - pick it up rather than wait
            // for the trailing timer.
            bool again;
            lock(_stateLock)
            {
                _rebuildInFlight = false;
                // Skipped when the timer is armed, as the timer will pick up the newest state
                // itself.
                again = !_removed && _latestState is not null && !ReferenceEquals(_latestState, _builtState)
                        && !_trailingArmed;
            }
            if(again)
            {
                // This recursive call may rebuild immediately or arm the timer, depending on the
                // elapsed interval.
                TryRebuild(true);
            }
        }

        if(expireAfter)
        {
            UpdateGH();
        }
    }

    // Expires this component on the UI thread, as long as it sits in the document of the active canvas.
    internal void UpdateGH()
    {
        if(Locked) return;
        if (Phase == GH_SolutionPhase.Blank) return;
        GH_Document doc = OnPingDocument();
        // Only the document on the active canvas is expired, so background documents do not
        // recompute on every robot state push.
        if (doc is null || doc != Instances.ActiveCanvas?.Document) return;

        RhinoApp.InvokeOnUiThread(() => ExpireSolution(true));
    }

    internal void UpdateVisualization(RobotState robotState, bool manualRefresh = false)
    {
        // A state without transformations is not parked, so the previously displayed state stays
        // in place.
        if (robotState is null || robotState.RobotTransformations.Length == 0)
        {
            // Display data not yet complete.
            return;
        }

        // Park the newest state for the throttled rebuild (latest wins).
        lock(_stateLock)
        {
            _latestState = robotState;
        }
        TryRebuild(manualRefresh);
    }

    // Only the transformation-dependent rendering runs here, on the cached base parts (see EnsureBaseCache).
    private void DoRebuild(RobotState robotState)
    {
        EnsureBaseCache();

        List<Mesh> meshContainer = new(_robotParts.Count + 8);
        List<Color> materialContainer = new(_robotParts.Count + 8);

        // Convert the transformations of all groups.
        List<List<Transform>> robotMatrixContainer = new();
        for (int i = 0; i < robotState.RobotTransformations.Length; i++)
        {
            robotMatrixContainer.Add(new List<Transform>());
            for (int j = 0; j < robotState.RobotTransformations[i].Length; j++)
            {
                robotMatrixContainer[i].Add(robotState.RobotTransformations[i][j].ToTransform());
            }
        }

        // The last transformation of group 0 is the flange, so the count minus one is the number
        // of robot axes; e.g. 7 transformations give 6 axes, and index 6 is the flange.
        int activeGroupCount = robotMatrixContainer[0].Count - 1;

        // The tool parts are picked by tool ID, with the parts of the empty tool "0" as the fallback.
        if(!_toolParts.TryGetValue(robotState.ToolID, out List<BasePart> toolParts))
        {
            _toolParts.TryGetValue("0", out toolParts);
        }

        bool wristAlarm = false;
        if(activeGroupCount > 0 && activeGroupCount <= robotState.AxisAlarm.Length)
        {
            // The alarm of the last robot axis colours the whole tool red.
            wristAlarm = robotState.AxisAlarm[activeGroupCount - 1];
        }

        // The tool meshes are placed with the transposed flange transformation.
        Transform toolTransformation = robotMatrixContainer[0][activeGroupCount];
        // The matrices arrive transposed relative to RhinoCommon's convention, so each one is
        // transposed before use.
        Transform toolInverse = toolTransformation.Transpose();

        if(toolParts is not null)
        {
            foreach (BasePart part in toolParts)
            {
                Mesh mesh = part.Mesh.DuplicateMesh();
                mesh.Transform(toolInverse);
                meshContainer.Add(mesh);
                materialContainer.Add(wristAlarm ? Color.Red : part.BaseColor);
            }
        }

        foreach (BasePart part in _robotParts)
        {
            // Parts whose group or axis has no transformation in this state are left out of the
            // display rather than drawn untransformed.
            if (robotMatrixContainer.Count > part.Group && robotMatrixContainer[part.Group].Count > part.Axis)
            {
                bool alarm = false;
                if (part.Group == 0)
                {
                    // Part 0 (the base) has no alarm slot.
                    if (part.Axis > 0 && part.Axis - 1 < robotState.AxisAlarm.Length)
                    {
                        alarm = robotState.AxisAlarm[part.Axis - 1];
                    }
                }
                else
                {
                    alarm = part.Slots.AnyIn(robotState.ExternalAxisAlarm);
                }

                Mesh newMesh = part.Mesh.DuplicateMesh();
                newMesh.Transform(robotMatrixContainer[part.Group][part.Axis].Transpose());
                meshContainer.Add(newMesh);
                materialContainer.Add(alarm ? Color.Red : part.BaseColor);
            }
        }
        
        // New lists are assigned rather than filled in place, so SolveInstance on the UI thread
        // never sees a half-built list.
        displayMeshes = meshContainer;
        displayMaterials = materialContainer;
    }

    protected override System.Drawing.Bitmap Icon => Properties.Resources.visualizer;

    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    public override Guid ComponentGuid => new("871aec6c-fbc1-4c49-9fbd-908276f1b96e");
}
