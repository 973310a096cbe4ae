/*
 * Implements a Grasshopper timeline component that gives robot motions time stamps and turns a
 * playhead position into a 0–1 simulation value. Each solve reads the motions and the length, then
 * resolves every item to a motion and a time. In Capture mode these come from recorded keys, which
 * are stored as protobuf JSON. In Path mode they come from dragged overrides, existing TimeStamp
 * metadata or even spacing. The items are then sorted, stamped, wrapped as goo and output, and the
 * marker list is rebuilt from them. Editing and view methods change the shared State and then
 * re-solve or repaint, and State is persisted through Write/Read and a separate saved-state slot.
 */
using Google.Protobuf;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Static;
using ZENTANOR.GRPC;
using ZENTANOR.GRPC.Converters;
using Rhino;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.Json;
using System.Windows.Forms;
using grpcMotion = ZENTANOR.GRPC.MotionCommand;
using grpcMotionCommand = ZENTANOR.GRPC.MotionCommand.CommandOneofCase;
using MetaData = ZENTANOR.Core.Classes.MetaData;
using PTPMotion = ZENTANOR.GH.Params.PTPMotion;

namespace ZENTANOR.GH.Components.Utilities
{
    using Core = ZENTANOR.Core;
    /// <summary>
    /// A timeline control for robot motions with two sub-modes.
    ///
    /// Capture mode drives a single connected motion through the timeline: drag the playhead and
    /// record a snapshot of the motion at that time, edit the motion target in the viewport and
    /// record it again, until the program is complete. Recorded snapshots can be dragged along
    /// the track to re-time them.
    ///
    /// Path mode arranges a list of connected motions along the timeline: the first motion is at
    /// t = 0, the last at the timeline length, the ones in between are distributed evenly (or sit
    /// at the time stamp they already carry). Motions can be repositioned by dragging their markers.
    ///
    /// The component outputs the motions with their time stamp set, together with the time list
    /// and a simulation value (for the SIM input of a Core component) that is taken directly from
    /// the playhead position.
    /// </summary>
    public class Timeline : GH_Component
    {
        /// <summary>
        /// The base call passes name, nickname, description, category and subcategory, which set
        /// where the component appears in the Grasshopper toolbar.
        /// </summary>
        public Timeline()
            : base("Motion Timeline", "TIMELINE",
                  "Timeline control for robot motions. Capture mode records snapshots of a single connected motion at the " +
                  "playhead position. Path mode arranges the connected motions along the timeline (by their time tag, or evenly spaced) and " +
                  "lets you drag them. Outputs the motions with time stamps set, plus a 0-1 simulation value taken from the playhead - " +
                  "wire it into the SIM input of a ZENTANOR Core component. Zoom with the +/- buttons (the home button restores the full view), pan with " +
                  "Shift+drag or by dragging the overview strip below the track. Use the save/load buttons " +
                  "to store and restore the motion assignment inside the Grasshopper file.",
                  "ZENTANOR Preview", "06 | Utilities")
        { }

        /// <summary>
        /// Metadata dictionary key under which the time is written as an invariant-culture float
        /// string; SolvePath reads the same key back from incoming motions.
        /// </summary>
        internal const string TimeStampKey = "TimeStamp";

        /// <summary>
        /// Persistent editing state (keys, dragged path times, playhead, view window, mode);
        /// Write/Read serialize it with System.Text.Json and LoadState replaces it wholesale.
        /// </summary>
        internal TimelineState State = new TimelineState();
        /// <summary>
        /// Rebuilt from scratch on every solve, one marker per output motion in time order;
        /// EffectiveLength also reads these times.
        /// </summary>
        internal readonly List<TimelineMarker> Markers = new List<TimelineMarker>();
        /// <summary>
        /// Short status text set by the editing actions; recording and toggling the mode clear it.
        /// </summary>
        internal string UiMessage = string.Empty;
        /// <summary>
        /// Explicit snapshot made by SaveState; it stays separate from the live State until
        /// LoadState copies it back.
        /// </summary>
        internal string? SavedStateJson;

        /// <summary>
        /// The single motion that recording snapshots, set only when Capture mode receives exactly
        /// one valid motion; reset to null at the start of each solve.
        /// </summary>
        private IMotion? _captureMotion;
        /// <summary>
        /// Raw count of connected items, including ones that are not motions, so that
        /// RecordAtPlayhead can tell "none" apart from "too many".
        /// </summary>
        private int _inputMotionCount;
        private const int DragExpireIntervalMs = 33;
        /// <summary>
        /// Starts far in the past so that the first drag always passes the throttle check, and
        /// halving it keeps now minus this value from overflowing.
        /// </summary>
        private long _lastDragExpireMs = long.MinValue / 2;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Motions", "MOTIONS", "Motions to place on the timeline. Capture mode expects exactly one motion, Path mode accepts a list.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Timeline Length", "LENGTH", "Length of the timeline in seconds.", GH_ParamAccess.item, 10.0);

            // Optional so that the component still solves and shows recorded keys with nothing
            // connected.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Motions", "MOTIONS", "Motions with their time stamp set, sorted by time.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Times", "TIMES", "Time stamp of each output motion in seconds.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Simulation", "SIM", "Relative playhead position (0-1) where 1 is the time of the last motion in the sequence, for the simulation slider input of a Core component.", GH_ParamAccess.item);
        }

        /// <summary>
        /// SolveInstance rebuilds everything from State plus the inputs. It is the only place where
        /// markers and outputs are produced, so every editing method ends by expiring the solution
        /// or by repainting.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var goos = new List<object>();
            double length = 10.0;

            DA.GetDataList(0, goos);
            DA.GetData(1, ref length);

            // NaN or non-positive lengths fall back to 10 s so that the even spacing and the view
            // math always divide by a positive span.
            if (double.IsNaN(length) || length <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The timeline length must be a positive number of seconds; using 10s instead.");
                length = 10.0;
            }

            // The per-solve fields are reset before the mode handlers run; Markers is empty while
            // they execute, so EffectiveLength then reflects only the length and the keys.
            State.Length = length;
            _captureMotion = null;
            _inputMotionCount = goos.Count;
            Markers.Clear();

            // Each resolved item carries either a KeyIndex (Capture, PathKey null) or a PathKey
            // (Path, KeyIndex -1); markers inherit this so that dragging can write back to the
            // right store.
            var resolved = new List<ResolvedItem>();

            if (State.Mode == TimelineMode.Capture)
                SolveCapture(goos, resolved);
            else
                SolvePath(goos, resolved);

            var sortedMotions = new List<IGH_Goo>();
            var sortedTimes = new List<double>();

            // LINQ OrderBy is stable, so items with equal times keep their input order.
            foreach (var item in resolved.OrderBy(r => r.Time))
            {
                // Path items reference the caller's motion objects and are cloned before stamping;
                // capture items were just deserialized from JSON and are already separate
                // instances.
                var motion = item.PathKey != null ? CloneWithMeta(item.Motion) : item.Motion;
                // The time is cast to float before formatting, which matches the float.TryParse
                // used when stamps are read back in SolvePath.
                motion.Data.Data[TimeStampKey] = ((float)item.Time).ToString(CultureInfo.InvariantCulture);

                var goo = WrapMotion(motion);

                // Motions whose type has no goo wrapper get no output, no time and no marker.
                if (goo is null)
                    continue;

                sortedMotions.Add(goo);
                sortedTimes.Add(item.Time);

                // Markers are added in sorted order, so marker order is time order, while KeyIndex
                // still points into the unsorted State.Keys.
                Markers.Add(new TimelineMarker
                {
                    Time = item.Time,
                    Label = item.Label,
                    KeyIndex = item.KeyIndex,
                    PathKey = item.PathKey
                });
            }

            // The clamp runs after the markers exist because EffectiveLength depends on them; a
            // playhead beyond a shortened timeline is pulled back.
            State.Playhead = Math.Clamp(State.Playhead, 0.0, EffectiveLength);

            // The simulation span is the time of the last output motion, not the timeline length;
            // with no outputs the full effective length is used.
            double outputSpan = sortedTimes.Count > 0 ? sortedTimes[sortedTimes.Count - 1] : EffectiveLength;
            // Example: the last motion at 8 s with the playhead at 4 s gives 0.5, and a playhead
            // at 9 s clamps to 1. A lone motion at t = 0 gives a zero span and therefore 1.
            double sim = outputSpan > 0.0 ? Math.Clamp(State.Playhead / outputSpan, 0.0, 1.0) : 1.0;

            DA.SetDataList(0, sortedMotions);
            DA.SetDataList(1, sortedTimes);
            DA.SetData(2, sim);
        }

        /// <summary>
        /// Validates the live input only to enable recording; the recorded keys are output
        /// regardless of what is connected.
        /// </summary>
        private void SolveCapture(List<object> goos, List<ResolvedItem> resolved)
        {
            // Zero connected items is silent, because recorded keys can still be shown; only one
            // item is usable for recording.
            if (goos.Count == 1)
            {
                var (motion, _) = ExtractMotion(goos[0]);

                if (motion is not null)
                    _captureMotion = motion;
                else
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The connected item is not a ZENTANOR motion (LIN, PTP, Axis or Circular); recording is disabled.");
            }
            else if (goos.Count > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Capture mode expects exactly one motion, but {goos.Count} are connected; recording is disabled.");
            }

            // Keys that fail to deserialize are skipped but stay in State, so their indices stay
            // stable for the markers.
            bool anyRestoreFailed = false;

            for (int i = 0; i < State.Keys.Count; i++)
            {
                var key = State.Keys[i];
                var motion = MotionFromJson(key.MotionJson);

                if (motion is null)
                {
                    anyRestoreFailed = true;
                    continue;
                }

                // i is the index in State.Keys, which lets SetMarkerTime and DeleteMarker reach
                // the key after sorting.
                resolved.Add(new ResolvedItem(motion, key.Time, key.Label, i, null));
            }

            if (anyRestoreFailed)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Some recorded motions could not be restored from their serialized data and were skipped.");
        }

        /// <summary>
        /// Builds a stable key per input occurrence and picks each time by the priority dragged
        /// override, then input time stamp, then even spacing.
        /// </summary>
        private void SolvePath(List<object> goos, List<ResolvedItem> resolved)
        {
            int skippedTypes = 0;
            var instanceCounts = new Dictionary<string, int>();

            var items = new List<(IMotion Motion, string Key, double? InputTime, string Label)>();

            foreach (var goo in goos)
            {
                var (motion, label) = ExtractMotion(goo);

                if (motion is null)
                {
                    skippedTypes++;
                    continue;
                }

                // Motions without metadata all share the empty id, so they are told apart only by
                // their occurrence number.
                string id = motion.Data?.ID ?? string.Empty;
                instanceCounts.TryGetValue(id, out int occurrence);
                instanceCounts[id] = occurrence + 1;

                // Example: the same motion id connected twice yields "id#0" and "id#1", so each
                // copy can keep its own dragged time.
                string key = $"{id}#{occurrence}";

                double? inputTime = null;

                // Only parseable, non-negative stamps count; anything else falls through to even
                // spacing.
                if (motion.Data is not null
                    && motion.Data.Data.TryGetValue(TimeStampKey, out string? stamp)
                    && float.TryParse(stamp, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                    && parsed >= 0f)
                {
                    inputTime = parsed;
                }

                items.Add((motion, key, inputTime, label));
            }

            if (skippedTypes > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{skippedTypes} input item(s) are not ZENTANOR motions (LIN, PTP, Axis or Circular) and were skipped.");

            for (int i = 0; i < items.Count; i++)
            {
                var (motion, key, inputTime, label) = items[i];

                double time;

                // Example for even spacing: 3 items on a 10 s timeline land at 0, 5 and 10 s, and
                // a single item sits at 0.
                if (State.PathTimes.TryGetValue(key, out double dragged))
                    time = dragged;
                else if (inputTime.HasValue)
                    time = inputTime.Value;
                else
                    time = items.Count > 1 ? (State.Length * i) / (items.Count - 1) : 0.0;

                // Dragged or stamped times are floored at 0 but not capped, so EffectiveLength can
                // grow past the length input.
                resolved.Add(new ResolvedItem(motion, Math.Max(0.0, time), label, -1, key));
            }

            // Stale overrides are pruned only when at least one motion is present, so
            // disconnecting every input keeps the dragged times.
            if (items.Count > 0)
            {
                var live = new HashSet<string>(items.Select(it => it.Key));

                foreach (string stale in State.PathTimes.Keys.Where(k => !live.Contains(k)).ToList())
                    State.PathTimes.Remove(stale);
            }
        }

        // ------------------------------------------------------------------ Editing

        /// <summary>
        /// The timeline extends automatically when a motion is dragged or recorded beyond the length
        /// input, so everything can be reached without editing the Length parameter.
        /// </summary>
        internal double EffectiveLength
        {
            get
            {
                // The result is the largest of the length input, every recorded key time and every
                // marker time.
                double length = State.Length;

                foreach (var key in State.Keys)
                    length = Math.Max(length, key.Time);

                foreach (var marker in Markers)
                    length = Math.Max(length, marker.Time);

                // The floor of 0.001 keeps the divisions in the view math and the sim value away
                // from zero.
                return Math.Max(length, 0.001);
            }
        }

        /// <summary>
        /// Uses the same conditions that RecordAtPlayhead checks before it records.
        /// </summary>
        internal bool CanRecord => State.Mode == TimelineMode.Capture && _captureMotion is not null && _inputMotionCount == 1;

        // ------------------------------------------------------------------ Zoomable view

        /// <summary>True when the track is showing only part of the full timeline.</summary>
        internal bool IsViewZoomed => State.ViewSpan > 0.0;

        /// <summary>Smallest visible window.</summary>
        internal double MinViewSpan => Math.Max(0.001, EffectiveLength / 1000.0);

        /// <summary>Start of the visible window in timeline seconds, clamped to the valid range.</summary>
        internal double ViewStart => IsViewZoomed ? Math.Clamp(State.ViewStart, 0.0, Math.Max(0.0, EffectiveLength - ViewSpan)) : 0.0;

        /// <summary>Width of the visible window in seconds, clamped to the valid range.</summary>
        internal double ViewSpan => IsViewZoomed ? Math.Clamp(State.ViewSpan, Math.Min(MinViewSpan, EffectiveLength), EffectiveLength) : EffectiveLength;

        /// <summary>
        /// ViewEnd is derived from the clamped ViewStart and ViewSpan, so it never exceeds
        /// EffectiveLength.
        /// </summary>
        internal double ViewEnd => ViewStart + ViewSpan;

        /// <summary>
        /// Moves/resizes the visible window (clamped to the timeline). When the window covers the
        /// whole timeline the view is reset to the full view.
        /// </summary>
        internal void SetView(double start, double span)
        {
            // A stored ViewSpan of 0 means the full view; IsViewZoomed and the clamped
            // ViewStart/ViewSpan properties depend on that convention.
            double length = EffectiveLength;

            // MinViewSpan never exceeds EffectiveLength, because both are at least 0.001, so this
            // clamp range is valid.
            span = Math.Clamp(span, MinViewSpan, length);

            // A window within 0.1% of the full length snaps back to the full view, so zooming out
            // never leaves a nearly-full zoomed state.
            if (span >= length * 0.999)
            {
                State.ViewStart = 0.0;
                State.ViewSpan = 0.0;
            }
            else
            {
                // The start is clamped so that the window stays inside [0, length].
                State.ViewStart = Math.Clamp(start, 0.0, length - span);
                State.ViewSpan = span;
            }

            // Only a repaint follows, because the view does not change any outputs.
            Instances.ActiveCanvas?.Invalidate();
        }

        /// <summary>Zooms by <paramref name="factor"/> (> 1 zooms in) keeping <paramref name="anchorTime"/> at the same track position.</summary>
        internal void ZoomView(double factor, double anchorTime)
        {
            // Zero or negative factors would make the span infinite or negative, so they are
            // ignored.
            if (factor <= 0.0)
                return;

            double span = ViewSpan;
            double newSpan = span / factor;
            // This keeps the anchor at the same fraction of the window. Example: span 10 from 0,
            // anchor 5, factor 2 gives span 5 starting at 5 − 5·5/10 = 2.5.
            double newStart = anchorTime - (anchorTime - ViewStart) * newSpan / span;
            SetView(newStart, newSpan);
        }

        internal void PanView(double deltaSeconds)
        {
            // SetView clamps the result, so panning past either end stops at the edge.
            SetView(ViewStart + deltaSeconds, ViewSpan);
        }

        internal void ZoomExtents()
        {
            // Writing zeros directly bypasses SetView's clamping, because 0 is the full-view
            // marker.
            State.ViewStart = 0.0;
            State.ViewSpan = 0.0;
            Instances.ActiveCanvas?.Invalidate();
        }

        /// <summary>
        /// Each step changes the span by a factor of 1.6, and ZoomOutStep uses the reciprocal, so
        /// one in-step and one out-step cancel.
        /// </summary>
        internal void ZoomInStep() => ZoomView(1.6, ZoomAnchor());

        internal void ZoomOutStep() => ZoomView(1.0 / 1.6, ZoomAnchor());

        /// <summary>
        /// Buttons and the menu zoom around the playhead while it is visible, otherwise around the
        /// middle of the visible window.
        /// </summary>
        private double ZoomAnchor() => State.Playhead >= ViewStart && State.Playhead <= ViewEnd
            ? State.Playhead
            : ViewStart + ViewSpan / 2.0;

        /// <summary>
        /// Captures a snapshot of the move motion at the playhead time. The snapshots are always
        /// read off the connected motion, so moving the viewport target before recording gives a
        /// freshly computed trajectory each time.
        /// </summary>
        internal void RecordAtPlayhead()
        {
            // Silently ignored in Path mode; the menu item is also disabled there.
            if (State.Mode != TimelineMode.Capture)
                return;

            // Example: with two items connected the message asks for one motion, and with none (or
            // a non-motion) it asks for a motion.
            if (_captureMotion is null || _inputMotionCount != 1)
            {
                UiMessage = _inputMotionCount > 1 ? "CONNECT ONLY ONE MOTION" : "CONNECT A MOTION FIRST";
                Instances.ActiveCanvas?.Invalidate();
                return;
            }

            string json;

            try
            {
                // The motion is converted to its gRPC message and then to protobuf JSON; any
                // exception in the conversion is reported as an unsupported type.
                json = JsonFormatter.Default.Format(ToGRPCConverter.ToGRPC(_captureMotion));
            }
            catch (Exception)
            {
                UiMessage = "MOTION TYPE NOT SUPPORTED";
                Instances.ActiveCanvas?.Invalidate();
                return;
            }

            // The undo point is taken only after serialization succeeds, so failed attempts leave
            // no undo entry.
            RecordUndoEvent("Record Motion");
            UiMessage = string.Empty;

            // Example: with an effective length of 10 s the tolerance is 0.1 s, so recording at
            // 3.05 s overwrites the key at 3.0 s; short timelines keep a floor of 0.01 s.
            double epsilon = Math.Max(0.01, EffectiveLength * 0.01);
            var existing = State.Keys.FirstOrDefault(k => Math.Abs(k.Time - State.Playhead) < epsilon);

            // The label is the motion's command type name, the same form ExtractMotion gives in
            // Path mode.
            string label = _captureMotion.Type.ToString();

            // The first key within tolerance is replaced in place and moved to the exact playhead
            // time, which keeps its index unchanged.
            if (existing is not null)
            {
                existing.MotionJson = json;
                existing.Label = label;
                existing.Time = State.Playhead;
            }
            else
            {
                State.Keys.Add(new TimelineKey
                {
                    Time = State.Playhead,
                    Label = label,
                    MotionJson = json
                });
            }

            // The solve rebuilds the markers and outputs from the updated keys.
            ExpireSolution(true);
        }

        internal void SetPlayhead(double time, bool expire)
        {
            // Clamped to the current effective length; expire re-solves so that the SIM output
            // follows, otherwise only a repaint happens.
            State.Playhead = Math.Clamp(time, 0.0, EffectiveLength);

            if (expire)
                ExpireSolution(true);
            else
                Instances.ActiveCanvas?.Invalidate();
        }

        /// <summary>
        /// Used while dragging the playhead: the solution is re-computed (simulation value followed
        /// to the GH outputs) but no undo snapshot is taken, since dragging the slider constantly
        /// records undo events would otherwise swamp the undo stack.
        /// </summary>
        internal void SetPlayheadDuringDrag(double time)
        {
            // No undo event is recorded here; the playhead is updated on every call even when the
            // solve is throttled.
            State.Playhead = Math.Clamp(time, 0.0, EffectiveLength);

            // Throttled to the display rate so very dense slider drags or heavy downstream
            // solutions cannot pile up; the visual feedback stays immediate, mouse-up always
            // follows through with a final full solution.
            long now = Environment.TickCount64;

            // 33 ms allows about 30 solves per second; calls inside the interval only repaint.
            if (now - _lastDragExpireMs >= DragExpireIntervalMs)
            {
                _lastDragExpireMs = now;
                ExpireSolution(true);
            }
            else
            {
                Instances.ActiveCanvas?.Invalidate();
            }
        }

        /// <summary>
        /// Updates the marker immediately and writes the time back to its origin (a capture key by
        /// index or a path override by key), without undo or re-solve.
        /// </summary>
        internal void SetMarkerTime(TimelineMarker marker, double time)
        {
            time = Math.Clamp(time, 0.0, EffectiveLength);
            marker.Time = time;

            // KeyIndex is checked against the key count first; path markers carry -1 and fall
            // through to the PathKey branch.
            if (marker.KeyIndex >= 0 && marker.KeyIndex < State.Keys.Count)
                State.Keys[marker.KeyIndex].Time = time;
            else if (marker.PathKey is not null)
                State.PathTimes[marker.PathKey] = time;

            // The outputs keep their old times until something expires the solution.
            Instances.ActiveCanvas?.Invalidate();
        }

        internal void DeleteMarker(TimelineMarker marker)
        {
            // In Capture mode the recorded key is deleted; in Path mode only the dragged override
            // is removed, so the motion returns to its stamp or even-spacing slot, and nothing
            // happens if no override exists.
            if (marker.KeyIndex >= 0 && marker.KeyIndex < State.Keys.Count)
            {
                RecordUndoEvent("Delete Recorded Motion");
                State.Keys.RemoveAt(marker.KeyIndex);
                ExpireSolution(true);
            }
            else if (marker.PathKey is not null && State.PathTimes.Remove(marker.PathKey))
            {
                RecordUndoEvent("Reset Motion Time");
                ExpireSolution(true);
            }
        }

        internal void ToggleMode()
        {
            // Keys and PathTimes survive the switch, so each mode finds its data again after
            // toggling back.
            RecordUndoEvent("Toggle Timeline Mode");
            State.Mode = State.Mode == TimelineMode.Capture ? TimelineMode.Path : TimelineMode.Capture;
            UiMessage = string.Empty;
            // The attributes' layout is expired along with the solution, so the canvas redraws the
            // component after the mode change.
            Attributes?.ExpireLayout();
            ExpireSolution(true);
        }

        internal void SaveState()
        {
            RecordUndoEvent("Save Timeline State");
            // Saving records an undo event because it changes SavedStateJson, which is written
            // into the file.
            SavedStateJson = JsonSerializer.Serialize(State);
            UiMessage = "STATE SAVED";
            Instances.ActiveCanvas?.Invalidate();
        }

        internal void LoadState()
        {
            // An empty slot and an unreadable one get different messages; neither changes State
            // nor records undo.
            if (string.IsNullOrEmpty(SavedStateJson))
            {
                UiMessage = "NO SAVED STATE";
                Instances.ActiveCanvas?.Invalidate();
                return;
            }

            // DeserializeState also migrates old path-time keys, so loaded overrides match the
            // current key format.
            var restored = DeserializeState(SavedStateJson);

            if (restored is null)
            {
                UiMessage = "SAVED STATE UNREADABLE";
                Instances.ActiveCanvas?.Invalidate();
                return;
            }

            // The undo point comes after a successful read, then the whole State object is
            // replaced.
            RecordUndoEvent("Load Timeline State");
            State = restored;
            UiMessage = "STATE LOADED";
            ExpireSolution(true);
        }

        internal void ClearKeys()
        {
            // Nothing to clear means no undo entry and no re-solve.
            if (State.Keys.Count == 0 && State.PathTimes.Count == 0)
                return;

            RecordUndoEvent("Clear Timeline");
            State.Keys.Clear();
            State.PathTimes.Clear();
            ExpireSolution(true);
        }

        // ------------------------------------------------------------------ Static helpers

        private static (IMotion? Motion, string Label) ExtractMotion(object? goo)
        {
            // Only CPMotion and PTPMotion wrappers with a non-null value are accepted; every other
            // input maps to (null, "") and is counted as skipped by the caller.
            switch (goo)
            {
                case CPMotion cp when cp.Value is not null:
                    return (cp.Value, cp.Value.Type.ToString());

                case PTPMotion ptp when ptp.Value is not null:
                    return (ptp.Value, ptp.Value.Type.ToString());

                default:
                    return (null, string.Empty);
            }
        }

        /// <summary>
        /// Copy of the motion with a deep copied MetaData (each instance owns its time stamp).
        /// Used in Path mode, where the same motion definition can appear several times while the
        /// time is written onto the output motion.
        /// </summary>
        private static IMotion CloneWithMeta(IMotion motion)
        {
            // The dictionary is copied so that stamping the clone does not change the input
            // motion's metadata; a missing Data gets a fresh GUID id.
            var meta = new MetaData
            {
                ID = motion.Data?.ID ?? Guid.NewGuid().ToString(),
                Data = motion.Data != null ? new Dictionary<string, string>(motion.Data.Data) : new Dictionary<string, string>()
            };

            // Only the four known command types are rebuilt with the new metadata; any other type
            // is returned as is.
            return motion switch
            {
                Core.Commands.Motion.LIN l => new Core.Commands.Motion.LIN { Target = l.Target, Data = meta },
                Core.Commands.Motion.PTP p => new Core.Commands.Motion.PTP { Target = p.Target, Data = meta },
                Core.Commands.Motion.Axis a => new Core.Commands.Motion.Axis { Target = a.Target, Data = meta },
                Core.Commands.Motion.Circular c => new Core.Commands.Motion.Circular { Targets = c.Targets, Data = meta },
                _ => motion
            };
        }

        private static IGH_Goo? WrapMotion(IMotion motion)
        {
            // LIN and Circular use the CPMotion wrapper, while PTP and Axis use PTPMotion, which
            // mirrors the two cases accepted by ExtractMotion.
            switch (motion.Type)
            {
                case CommandType.LIN:
                case CommandType.Circular:
                    return new CPMotion(motion);

                case CommandType.PTP:
                case CommandType.Axis:
                    return new PTPMotion(motion);

                // Other command types yield null, which SolveInstance skips.
                default:
                    return null;
            }
        }

        private static IMotion? MotionFromJson(string? json)
        {
            // Blank JSON counts as a restore failure in SolveCapture.
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                // Unknown fields are ignored so that JSON containing extra fields still parses.
                var message = new JsonParser(JsonParser.Settings.Default.WithIgnoreUnknownFields(true))
                    .Parse<grpcMotion>(json);

                // The oneof case picks the matching converter; an unset or unknown case returns
                // null.
                return message.CommandCase switch
                {
                    grpcMotionCommand.LinMotion => message.LinMotion.FromGRPC(),
                    grpcMotionCommand.PtpMotion => message.PtpMotion.FromGRPC(),
                    grpcMotionCommand.AxisMotion => message.AxisMotion.FromGRPC(),
                    grpcMotionCommand.CircularMotion => message.CircularMotion.FromGRPC(),
                    _ => null
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static TimelineState? DeserializeState(string json)
        {
            try
            {
                // Both a deserialization failure and a null result lead callers to keep or reject
                // the state rather than crash.
                var state = JsonSerializer.Deserialize<TimelineState>(json);

                // Older path-mode keys carry the full instance GUID; migrate them to the short
                // form so an already saved document keeps matching the motions.
                if (state is not null)
                    MigratePathTimeKeys(state);

                return state;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void MigratePathTimeKeys(TimelineState state)
        {
            // States without path overrides skip migration.
            if (state.PathTimes.Count == 0)
                return;

            Dictionary<string, double>? migrated = null;

            foreach (var entry in state.PathTimes)
            {
                // New-format keys are "<Short(instanceGuid)>#<occurrence>".
                int split = entry.Key.LastIndexOf('#');

                // Entries are skipped when there is no '#' or it is the first character (an empty
                // id), and when the prefix is not a full hyphenated GUID.
                if (split <= 0 || !Guid.TryParseExact(entry.Key[..split], "D", out var instanceId))
                    continue;

                // The copy is made lazily on the first key that needs migration, so states that
                // need none keep their dictionary untouched.
                migrated ??= new Dictionary<string, double>(state.PathTimes);

                // The "#<occurrence>" suffix is kept as is, and only the id part is replaced by
                // its Short() form.
                string newKey = instanceId.Short() + entry.Key[split..];

                migrated.Remove(entry.Key);

                // If a short-form key already exists, its value wins over the migrated one.
                if (!migrated.ContainsKey(newKey))
                    migrated[newKey] = entry.Value;
            }

            // The dictionary is swapped only if something changed.
            if (migrated is not null)
                state.PathTimes = migrated;
        }

        /// <summary>
        /// The per-solve pairing of a motion with its resolved time, label and back-reference (a
        /// capture key index or a path key) that becomes an output and a marker.
        /// </summary>
        private sealed record ResolvedItem(IMotion Motion, double Time, string Label, int KeyIndex, string? PathKey);

        // ------------------------------------------------------------------ Serialization

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            try
            {
                // The live State is written on every save, and the saved slot only when it exists.
                writer.SetString("zentanorTimelineLive", JsonSerializer.Serialize(State));

                // Serialization errors are swallowed, so the base component data is still written.
                if (!string.IsNullOrEmpty(SavedStateJson))
                    writer.SetString("zentanorTimelineSaved", SavedStateJson!);
            }
            catch (Exception) { }

            // base.Write stores the standard component data after the timeline entries.
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            try
            {
                // The saved slot is read first, because the live-state fallback below depends on
                // it.
                if (reader.ItemExists("zentanorTimelineSaved"))
                    SavedStateJson = reader.GetString("zentanorTimelineSaved");
            }
            catch (Exception) { }

            // If deserialization fails in either branch, the current State is kept.
            try
            {
                // The live state is written with the file, so the timeline appears exactly as it
                // was when the file was saved; older files fall back to the saved state.
                if (reader.ItemExists("zentanorTimelineLive"))
                    State = DeserializeState(reader.GetString("zentanorTimelineLive")) ?? State;
                else if (!string.IsNullOrEmpty(SavedStateJson))
                    State = DeserializeState(SavedStateJson!) ?? State;
            }
            catch (Exception) { }

            // base.Read restores the standard component data after the timeline state.
            return base.Read(reader);
        }

        public override void CreateAttributes()
        {
            // Custom attributes replace the default component box and receive this instance.
            m_attributes = new TimelineAttributes(this);
        }

        // ------------------------------------------------------------------ Context menu

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            // The two mode items act as radio buttons: each calls ToggleMode only when the other
            // mode is active, and the checked flag shows the current mode.
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "Capture Mode", (s, e) => { if (State.Mode != TimelineMode.Capture) ToggleMode(); }, true, State.Mode == TimelineMode.Capture);
            Menu_AppendItem(menu, "Path Mode", (s, e) => { if (State.Mode != TimelineMode.Path) ToggleMode(); }, true, State.Mode == TimelineMode.Path);
            Menu_AppendSeparator(menu);
            // The trailing arguments enable the items: Record only in Capture mode, Zoom to
            // Extents only when zoomed, Load only with a saved slot, and Clear only when there is
            // something to clear.
            Menu_AppendItem(menu, "Record at Playhead", (s, e) => RecordAtPlayhead(), State.Mode == TimelineMode.Capture);
            Menu_AppendItem(menu, "Zoom to Extents", (s, e) => ZoomExtents(), IsViewZoomed);
            Menu_AppendItem(menu, "Save State", (s, e) => SaveState(), true);
            Menu_AppendItem(menu, "Load State", (s, e) => LoadState(), !string.IsNullOrEmpty(SavedStateJson));
            Menu_AppendItem(menu, "Clear Recorded Motions && Dragged Times", (s, e) => ClearKeys(), State.Keys.Count > 0 || State.PathTimes.Count > 0);
        }

        /// <summary>
        /// senary puts the component in the sixth exposure group of its panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.senary;

        // Built once and re-used: creating a new Bitmap (plus its drop shadow) on every Icon
        // access allocates continuously while GH paints/solves.
        private Bitmap? _cachedIcon;

        /// <summary>
        /// The bitmap is created on first access and the same instance is returned afterwards.
        /// </summary>
        protected override Bitmap Icon => _cachedIcon ?? (_cachedIcon = CreateIconBitmap());

        private static Bitmap CreateIconBitmap()
        {
            using Bitmap icon = new Bitmap(24, 24);
            // The icon is drawn at 24×24 with antialiasing: a grey track bar, two white key dots,
            // and an orange playhead line with a triangle head.
            using (Graphics g = Graphics.FromImage(icon))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;

                using (SolidBrush b = new SolidBrush(Color.FromArgb(70, 70, 76)))
                    g.FillRectangle(b, 3, 10, 18, 4);

                using (Pen p = new Pen(Color.FromArgb(40, 40, 44)))
                    g.DrawRectangle(p, 3, 10, 18, 4);

                using (SolidBrush b = new SolidBrush(Color.White))
                {
                    using Pen p = new Pen(Color.FromArgb(60, 60, 66));
                    g.FillEllipse(b, 4, 9, 6, 6);
                    g.DrawEllipse(p, 4, 9, 6, 6);
                    g.FillEllipse(b, 11, 9, 6, 6);
                    g.DrawEllipse(p, 11, 9, 6, 6);
                }

                // The playhead is drawn after the dots so that it sits on top of them.
                using (Pen p = new Pen(Color.FromArgb(255, 170, 40), 2f))
                    g.DrawLine(p, 19, 4, 19, 20);

                using (SolidBrush b = new SolidBrush(Color.FromArgb(255, 170, 40)))
                {
                    g.FillPolygon(b, new[]
                    {
                        new PointF(16, 3),
                        new PointF(22, 3),
                        new PointF(19, 8)
                    });
                }
            }

            // The drop shadow is applied to the finished drawing, and its result is the bitmap
            // that gets cached.
            return BitmapOperations.AddDropShadow(icon);
        }

        /// <summary>
        /// The GUID identifies the component in saved Grasshopper files, so it must stay fixed for
        /// existing documents to load it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("08c3bc01-bab8-4986-8f4c-65a2168d2b3b");
    }
}
