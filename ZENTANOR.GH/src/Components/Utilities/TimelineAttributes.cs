/*
 * Draws the timeline control that sits under the component's standard box and handles its mouse
 * input: a header line, a zoomable track with ruler ticks, markers and a playhead, an overview
 * strip covering the whole recording with a draggable view window, and a row of buttons. Layout
 * works out every sub-rectangle and stores it in fields, and Render and the mouse handlers read
 * those fields, so hit tests match what was laid out last. Times map to canvas x in two ways:
 * against the current view window for the track, and across the full effective length for the
 * overview. A mouse-down picks a DragTarget and saves anchor values, mouse-moves apply that drag
 * to the owning Timeline, and mouse-up clears it. Hover state kept between moves decides which
 * elements are drawn highlighted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace ZENTANOR.GH.Components.Utilities;

/// <summary>
/// The constructor accepts only a Timeline, which is what lets TimelineOwner cast Owner without a
/// check.
/// </summary>
public class TimelineAttributes : GH_ComponentAttributes
{
    /// <summary>
    /// Names the interaction the current mouse capture is driving. It is None between drags, and
    /// mouse-move only reaches hover tracking when no drag is active, or when a marker drag has
    /// lost its marker.
    /// </summary>
    private enum DragTarget { None, Playhead, Marker, PanTrack, ViewWindow, ViewLeftEdge, ViewRightEdge }
    /// <summary>
    /// Names the part of the overview strip a point falls on. None means outside the enlarged hover
    /// area; Background means inside it but away from the view window and its edges.
    /// </summary>
    private enum OverviewZone { None, Window, LeftEdge, RightEdge, Background }

    /// <summary>
    /// If the standard component box is narrower than this, Layout widens it evenly on both sides
    /// so the header and button row have room.
    /// </summary>
    private const float MinInnerWidth = 244.0f;
    private const int PanelMargin = 3;
    private const int HeaderHeight = 13;
    private const int TrackHeight = 40;
    private const int OverviewHeight = 8;
    private const int OverviewGap = 3;
    private const int ButtonRowHeight = 18;
    /// <summary>
    /// Horizontal inset from the track's left edge to the x where the view start is drawn.
    /// </summary>
    private const int TrackPadX = 9;
    private const float OverviewPadX = 2.0f;
    private const float MarkerRadius = 5.0f;
    private const float MarkerHitRadius = 8.0f;
    /// <summary>
    /// Also subtracted from the track width in every time-to-x mapping. With TrackPadX at 9, the
    /// view end lands 9px inside the right edge, matching the left pad.
    /// </summary>
    private const float ZoomButtonWidth = 18.0f;

    /// <summary>
    /// Canvas-space rectangles that each Layout call rewrites; drawing and hit testing both read
    /// them.
    /// </summary>
    private RectangleF _panelBounds;
    private RectangleF _headerBounds;
    private RectangleF _trackBounds;
    private RectangleF _overviewBounds;
    private RectangleF _recBounds;
    private RectangleF _zoomOutBounds;
    private RectangleF _zoomInBounds;
    private RectangleF _fitBounds;
    private RectangleF _modeBounds;
    private RectangleF _saveBounds;
    private RectangleF _loadBounds;

    private DragTarget _drag = DragTarget.None;
    /// <summary>
    /// Marker being dragged, compared by reference in RenderMarkers to draw it emphasized; cleared
    /// on mouse-up.
    /// </summary>
    private TimelineMarker _dragMarker;
    private TimelineMarker _hoverMarker;
    private OverviewZone _hoverZone = OverviewZone.None;
    /// <summary>
    /// Snapshot taken at mouse-down of the view bounds and of the overview time under the cursor.
    /// View-window and edge drags are computed from these, not from the live view, so the offsets
    /// do not build up from one move to the next.
    /// </summary>
    private double _dragViewStart0;
    private double _dragViewEnd0;
    private double _dragAnchorTime;
    /// <summary>
    /// Cursor x at the last shift-pan move; each move pans by the difference from it and then
    /// stores the new x.
    /// </summary>
    private float _panLastX;

    private Timeline TimelineOwner => (Timeline)Owner;

    /// <summary>
    /// Id of the button under the cursor, or empty; the render methods compare it with their own
    /// ids to pick the hover fill.
    /// </summary>
    private string _hoverButton = string.Empty;

    public TimelineAttributes(Timeline owner) : base(owner) { }

    protected override void Layout()
    {
        // Starts from the standard component box, which is then widened and extended downward to
        // hold the control panel.
        m_innerBounds = LayoutComponentBox(Owner);
        if (m_innerBounds.Width < MinInnerWidth)
        {
            // Inflates by half the shortfall on each side; for example, a 200px box grows 22px
            // left and right to reach 244px.
            m_innerBounds.Inflate((MinInnerWidth - m_innerBounds.Width) / 2.0f, 0.0f);
        }

        // Parameters are laid out against the widened box so their grips line up with its edges.
        LayoutInputParams(Owner, m_innerBounds);
        LayoutOutputParams(Owner, m_innerBounds);

        Bounds = LayoutBounds(Owner, m_innerBounds);
        // Sums the stacked rows with their 3px and 2px paddings: 3+13+2+40+3+8+3+18+3 = 93px.
        // Bounds then grow by 93 plus the 3px bottom margin.
        float controlHeight = 3 + HeaderHeight + 2 + TrackHeight + OverviewGap + OverviewHeight + OverviewGap + ButtonRowHeight + 3;
        RectangleF bounds = Bounds;
        bounds.Height += controlHeight + PanelMargin;
        Bounds = bounds;

        // The panel is anchored to the bottom of the grown bounds, inset by PanelMargin on the
        // sides and at the bottom.
        _panelBounds = new RectangleF(bounds.X + PanelMargin, bounds.Bottom - controlHeight - PanelMargin,
                                      bounds.Width - PanelMargin * 2.0f, controlHeight);
        _headerBounds = new RectangleF(_panelBounds.X + 5.0f, _panelBounds.Y + 3.0f,
                                       _panelBounds.Width - 10.0f, HeaderHeight);
        _trackBounds = new RectangleF(_panelBounds.X + 4.0f, _headerBounds.Bottom + 2.0f,
                                      _panelBounds.Width - 8.0f, TrackHeight);
        // The overview begins TrackPadX − OverviewPadX = 7px inside the track, so after its own
        // 2px pad its time zero lines up horizontally with the track's 9px time origin.
        _overviewBounds = new RectangleF(_trackBounds.X + TrackPadX - OverviewPadX, _trackBounds.Bottom + OverviewGap,
                                         _trackBounds.Width - (TrackPadX - OverviewPadX) * 2.0f, OverviewHeight);

        float buttonTop = _overviewBounds.Bottom + OverviewGap;
        _recBounds = new RectangleF(_panelBounds.X + 6.0f, buttonTop + 1.0f, 14.0f, 14.0f);
        // The REC button is only laid out in Capture mode, and the zoom buttons shift to the right
        // of it. Because this is decided here, a mode change only moves them at the next layout.
        float flatX = TimelineOwner.State.Mode == TimelineMode.Capture ? _recBounds.Right + 9.0f : _panelBounds.X + 6.0f;
        _zoomOutBounds = new RectangleF(flatX, buttonTop, ZoomButtonWidth, ButtonRowHeight - 2.0f);
        _zoomInBounds = new RectangleF(_zoomOutBounds.Right + 3.0f, buttonTop, ZoomButtonWidth, ButtonRowHeight - 2.0f);
        _fitBounds = new RectangleF(_zoomInBounds.Right + 3.0f, buttonTop, ZoomButtonWidth, ButtonRowHeight - 2.0f);
        // Mode, save and load are right-aligned from the panel edge with 4px gaps: load 42px, then
        // save 42px, then mode 58px.
        float rightP = _panelBounds.Right - 6.0f;
        _loadBounds = new RectangleF(rightP - 42.0f, buttonTop, 42.0f, ButtonRowHeight - 2.0f);
        _saveBounds = new RectangleF(_loadBounds.X - 4.0f - 42.0f, buttonTop, 42.0f, ButtonRowHeight - 2.0f);
        _modeBounds = new RectangleF(_saveBounds.X - 4.0f - 58.0f, buttonTop, 58.0f, ButtonRowHeight - 2.0f);
    }

    // time -> canvas x, against the current view window (not the full recording)
    private float TimeToX(double time)
    {
        var t = TimelineOwner;
        float usable = _trackBounds.Width - ZoomButtonWidth;
        // Maps ViewStart to fraction 0 and ViewEnd to 1 without clamping, so times outside the
        // view land outside the track. Callers skip such times or draw under a clip. Example: view
        // 2s–6s with 200px usable puts 3s at track X + 9 + 50.
        double frac = (time - t.ViewStart) / t.ViewSpan;
        return _trackBounds.X + TrackPadX + (float)(frac * usable);
    }

    private double XToTime(float x)
    {
        var t = TimelineOwner;
        float usable = _trackBounds.Width - ZoomButtonWidth;
        // Guards the division when the track is no wider than ZoomButtonWidth.
        if (usable <= 0.0f)
        {
            return t.ViewStart;
        }
        // The fraction is clamped, so clicks in the padding map to the view's ends rather than
        // beyond them.
        double frac = Math.Clamp((x - _trackBounds.X - TrackPadX) / usable, 0.0, 1.0);
        return t.ViewStart + frac * t.ViewSpan;
    }

    // XToTime plus edge auto-pan: dragging into the track's edge margins scrolls the view
    // so markers and the playhead can reach beyond the zoom window.
    private double DragTimeWithEdgePan(float x)
    {
        var t = TimelineOwner;
        float usable = _trackBounds.Width - ZoomButtonWidth;
        if (usable <= 0.0f)
        {
            return t.ViewStart;
        }
        // Same mapping as XToTime, but not clamped to the view, so the cursor can reach times
        // outside it; the result is limited only to the recording, 0 to EffectiveLength.
        double raw = t.ViewStart + (x - _trackBounds.X - TrackPadX) / usable * t.ViewSpan;
        raw = Math.Clamp(raw, 0.0, t.EffectiveLength);
        // When the time falls outside the view, the overshoot is passed to PanView. Example: view
        // 10s–14s with the cursor at 15s calls PanView(1). Each later move repeats this check, so
        // the view keeps moving as long as the cursor moves past the edge.
        if (raw < t.ViewStart)
        {
            t.PanView(raw - t.ViewStart);
        }
        else if (raw > t.ViewEnd)
        {
            t.PanView(raw - t.ViewEnd);
        }
        return raw;
    }

    // time -> canvas x across the WHOLE recording (overview strip)
    private float OverviewTimeToX(double time)
    {
        double length = TimelineOwner.EffectiveLength;
        float inner = _overviewBounds.Width - OverviewPadX * 2.0f;
        // Time is taken as a fraction of the whole effective length and clamped, so out-of-range
        // times are pinned to the strip's ends.
        return _overviewBounds.X + OverviewPadX + (float)(Math.Clamp(time / length, 0.0, 1.0) * inner);
    }

    private double OverviewXToTime(float x)
    {
        double length = TimelineOwner.EffectiveLength;
        float inner = _overviewBounds.Width - OverviewPadX * 2.0f;
        // Guards the division when the strip is no wider than its padding.
        if (inner <= 0.0f)
        {
            return 0.0;
        }
        return Math.Clamp((x - _overviewBounds.X - OverviewPadX) / inner, 0.0, 1.0) * length;
    }

    private (float winL, float winR) OverviewWindowX()
    {
        var t = TimelineOwner;
        float winL = OverviewTimeToX(t.ViewStart);
        float winR = OverviewTimeToX(t.ViewEnd);
        if (winR - winL < 6.0f)   // keep the window grabbable when zoomed to a sliver
        {
            // Widens the window around its own center to 6px, so its position on the strip stays
            // the same.
            float center = (winL + winR) / 2.0f;
            winL = center - 3.0f;
            winR = center + 3.0f;
        }
        return (winL, winR);
    }

    private OverviewZone OverviewZoneAt(PointF canvasPoint)
    {
        RectangleF hover = _overviewBounds;
        // The hit area is the strip enlarged by 2px on each side and 3px above and below, so the
        // thin 8px strip is easier to grab.
        hover.Inflate(OverviewPadX, 3.0f);
        if (!hover.Contains(canvasPoint))
        {
            return OverviewZone.None;
        }
        var (winL, winR) = OverviewWindowX();
        const float edgeHit = 3.0f;
        // Edges are tested before the interior, so a point within 3px of an edge counts as that
        // edge. When the window is at its 6px minimum, every point inside it is within 3px of an
        // edge, so it reports LeftEdge or RightEdge rather than Window, with the left edge winning
        // at the exact center.
        if (Math.Abs(canvasPoint.X - winL) <= edgeHit) return OverviewZone.LeftEdge;
        if (Math.Abs(canvasPoint.X - winR) <= edgeHit) return OverviewZone.RightEdge;
        if (canvasPoint.X > winL && canvasPoint.X < winR) return OverviewZone.Window;
        return OverviewZone.Background;
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        // The base call draws the standard component; the panel is added only on the Objects
        // channel so it is not drawn again for other channels.
        base.Render(canvas, graphics, channel);
        if (channel != GH_CanvasChannel.Objects)
        {
            return;
        }
        Timeline timeline = TimelineOwner;
        var previousSmoothing = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // A locked component draws the whole panel at alpha 120; Fade caps each color to this
        // value.
        int panelAlpha = Owner.Locked ? 120 : 255;
        RenderPanel(graphics, panelAlpha);
        RenderHeader(graphics, timeline, panelAlpha);
        RenderTrack(graphics, timeline, panelAlpha);
        RenderOverview(graphics, timeline, panelAlpha);
        RenderButtons(graphics, timeline, panelAlpha);
        // Restores the caller's smoothing mode, which was switched to antialiasing only for the
        // panel.
        graphics.SmoothingMode = previousSmoothing;
    }

    /// <summary>
    /// Already partly transparent at alpha 240, and Fade never raises an alpha, so the unlocked
    /// panel stays at 240.
    /// </summary>
    private static readonly Color PanelColor = Color.FromArgb(240, 39, 39, 43);
    private static readonly Color TrackColor = Color.FromArgb(24, 24, 27);
    private static readonly Color AccentColor = Color.FromArgb(255, 170, 40);
    private static readonly Color TextColor = Color.FromArgb(210, 210, 214);
    private static readonly Color TextDimColor = Color.FromArgb(135, 135, 142);
    private static readonly Color ButtonColor = Color.FromArgb(58, 58, 64);
    private static readonly Color ButtonHoverColor = Color.FromArgb(82, 82, 90);
    private static readonly Color RecordColor = Color.FromArgb(226, 68, 68);

    /// <summary>
    /// Keeps the lower of the color's own alpha and the cap. Example: PanelColor gives 240 when
    /// unlocked (cap 255) and 120 when locked.
    /// </summary>
    private static Color Fade(Color color, int alpha) => Color.FromArgb(Math.Min(color.A, alpha), color);

    private void RenderPanel(Graphics graphics, int alpha)
    {
        using (GraphicsPath path = GH_CapsuleRenderEngine.CreateRoundedRectangle(_panelBounds.ToRectangle(), 6))
        using (var brush = new SolidBrush(Fade(PanelColor, alpha)))
        {
            graphics.FillPath(brush, path);
            using (var border = new Pen(Color.FromArgb(Math.Min(90, alpha), Color.Black)))
            {
                graphics.DrawPath(border, path);
            }
        }
    }

    private void RenderHeader(Graphics graphics, Timeline timeline, int alpha)
    {
        string modeTag = timeline.State.Mode == TimelineMode.Capture ? "CAPTURE" : "PATH";
        // Pluralizes by count, for example "1 KEY" but "0 KEYS" or "3 KEYS"; Path mode counts
        // markers instead of capture keys.
        string countTag = timeline.State.Mode == TimelineMode.Capture
            ? $"{timeline.State.Keys.Count} KEY{(timeline.State.Keys.Count == 1 ? string.Empty : "S")}"
            : $"{timeline.Markers.Count} MOTION{(timeline.Markers.Count == 1 ? string.Empty : "S")}";
        string left = modeTag + "  ·  " + countTag;
        if (timeline.IsViewZoomed)
        {
            // Shows the zoom factor as recording length over view span; 20s over a 5s view reads
            // "×4", and 20s over 8s reads "×2.5".
            left += $"  ·  ×{timeline.EffectiveLength / timeline.ViewSpan:0.#}";
        }
        using var format = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        format.FormatFlags |= StringFormatFlags.NoWrap;
        using (var accentBrush = new SolidBrush(Fade(AccentColor, alpha)))
        using (var textBrush = new SolidBrush(Fade(TextDimColor, alpha)))
        {
            graphics.DrawString(left, GH_FontServer.Small, accentBrush, _headerBounds, format);
            // A non-empty UiMessage takes the right-hand slot in the accent color; otherwise the
            // slot shows playhead time over total length in the dim color.
            string right = string.IsNullOrEmpty(timeline.UiMessage)
                ? $"{timeline.State.Playhead:0.00}s / {timeline.EffectiveLength:0.00}s"
                : timeline.UiMessage;
            // The same format object is reused; only its alignment changes, so the right text is
            // drawn flush to the far edge of the header box.
            format.Alignment = StringAlignment.Far;
            graphics.DrawString(right, GH_FontServer.Small,
                                string.IsNullOrEmpty(timeline.UiMessage) ? textBrush : accentBrush, _headerBounds, format);
        }
    }

    private void RenderTrack(Graphics graphics, Timeline timeline, int alpha)
    {
        using (GraphicsPath path = GH_CapsuleRenderEngine.CreateRoundedRectangle(_trackBounds.ToRectangle(), 4))
        {
            using (var brush = new SolidBrush(Fade(TrackColor, alpha)))
            {
                graphics.FillPath(brush, path);
            }
            // Computed once and used for both the progress fill and the playhead line.
            float playheadX = TimeToX(timeline.State.Playhead);
            using (var clip = graphics.Clip)
            {
                // Clips to the rounded track so the progress fill and the ruler labels cannot
                // spill past its corners.
                graphics.SetClip(path);
                // The fill runs from the track's left edge to the playhead. It is skipped when the
                // playhead is at or before the edge, and when the playhead is past the view the
                // clip trims the overflow.
                float progress = playheadX - _trackBounds.X;
                if (progress > 0.0f)
                {
                    using (var brush = new SolidBrush(Color.FromArgb(Math.Min(38, alpha), AccentColor)))
                    {
                        graphics.FillRectangle(brush, _trackBounds.X, _trackBounds.Y, progress, _trackBounds.Height);
                    }
                }
                RenderRuler(graphics, timeline, alpha);
                graphics.Clip = clip;
            }
            using (var border = new Pen(Color.FromArgb(Math.Min(110, alpha), Color.Black)))
            {
                graphics.DrawPath(border, path);
            }
            // Markers and the playhead are drawn after the clip is restored, so marker labels and
            // the playhead head above the track are not cut off.
            RenderMarkers(graphics, timeline, alpha);
            RenderPlayhead(graphics, timeline, playheadX, alpha);
        }
    }

    private void RenderRuler(Graphics graphics, Timeline timeline, int alpha)
    {
        float usable = _trackBounds.Width - ZoomButtonWidth;
        double viewStart = timeline.ViewStart;
        double viewSpan = timeline.ViewSpan;
        // No ticks when the track has no usable width or the view has zero span, because the
        // interval search divides by them.
        if (usable <= 0.0f || viewSpan <= 0.0)
            {
                return;
            }
        // pick the smallest "nice" interval that gives at least 34px spacing
        double[] niceIntervals = new[] { 0.001, 0.002, 0.005, 0.01, 0.025, 0.05, 0.1, 0.25, 0.5, 1.0, 2.0, 5.0, 10.0, 15.0, 30.0, 60.0, 120.0, 300.0, 600.0, 1800.0, 3600.0 };
        // Example: 200px usable over a 10s view is 20px per second. A 1s interval gives 20px,
        // which is too tight, so 2s is chosen because it gives 40px.
        double pixelsPerSecond = usable / viewSpan;
        // If no interval reaches 34px, the largest one is used.
        double interval = niceIntervals[niceIntervals.Length - 1];
        foreach (double candidate in niceIntervals)
            {
                if (candidate * pixelsPerSecond >= 34.0)
                {
                    interval = candidate;
                    break;
                }
            }
        while (viewSpan / interval > 200.0)   // guard against pathological tick counts
        {
            interval *= 2.0;
        }
        using var majorTick = new Pen(Color.FromArgb(Math.Min(255, alpha), 62, 62, 70));
        using var minorTick = new Pen(Color.FromArgb(Math.Min(255, alpha), 46, 46, 52));
        using var textBrush = new SolidBrush(Fade(TextDimColor, alpha));
        using var format = new StringFormat { Alignment = StringAlignment.Center };
        // Ticks are placed every half interval, and the index i counts half intervals from zero,
        // so even indexes fall on whole intervals and become labelled major ticks.
        double minorInterval = interval / 2.0;
        // The 0.001 tolerance keeps a tick that sits on a view edge despite floating-point error;
        // with a 4s start and 1s minor spacing, the ceiling of 3.999 keeps tick 4.
        int first = (int)Math.Ceiling(viewStart / minorInterval - 0.001);
        int last = (int)Math.Floor((viewStart + viewSpan) / minorInterval + 0.001);
        for (int i = first; i <= last; i++)
        {
            double time = i * minorInterval;
            float x = TimeToX(time);
            bool major = i % 2 == 0;
            graphics.DrawLine(major ? majorTick : minorTick,
                              x, _trackBounds.Bottom - (major ? 10 : 6), x, _trackBounds.Bottom - 1.0f);
            if (major)
            {
                // Label precision follows the interval: up to three decimals below 0.1s, one to
                // three decimals below 1s, whole seconds otherwise.
                string label = (interval < 0.1 ? time.ToString("0.###") : interval < 1.0 ? time.ToString("0.0##") : time.ToString("0")) + "s";
                graphics.DrawString(label, GH_FontServer.Small, textBrush, new PointF(x, _trackBounds.Bottom - 22.0f), format);
            }
        }
    }

    private void RenderMarkers(Graphics graphics, Timeline timeline, int alpha)
    {
        float centerY = _trackBounds.Y + _trackBounds.Height * 0.32f;
        double viewStart = timeline.ViewStart;
        double viewEnd = timeline.ViewEnd;
        foreach (TimelineMarker marker in timeline.Markers)
        {
            // The 1e-9 tolerance keeps markers that sit exactly on a view edge.
            if (marker.Time < viewStart - 1.0e-9 || marker.Time > viewEnd + 1.0e-9)
            {
                continue;
            }
            float x = TimeToX(marker.Time);
            // A marker is emphasized when it is hovered or being dragged, matched by reference.
            bool emphasized = ReferenceEquals(marker, _hoverMarker) || ReferenceEquals(marker, _dragMarker);
            float radius = emphasized ? MarkerRadius + 1.5f : MarkerRadius;
            // A marker counts as a tween when its PathKey is present in the state's PathTimes.
            bool tween = marker.PathKey != null && timeline.State.PathTimes.ContainsKey(marker.PathKey);
            using (var brush = new SolidBrush(Fade(emphasized ? Color.White : Color.FromArgb(228, 228, 232), alpha)))
            {
                graphics.FillEllipse(brush, x - radius, centerY - radius, radius * 2.0f, radius * 2.0f);
            }
            // The ring is drawn in the accent color for emphasized markers, tweens and markers
            // with a KeyIndex of zero or more, and in grey otherwise.
            using (var pen = new Pen(Fade(emphasized || tween || marker.KeyIndex >= 0 ? AccentColor : Color.FromArgb(90, 90, 98), alpha),
                                      emphasized ? 2.0f : 1.4f))
            {
                graphics.DrawEllipse(pen, x - radius, centerY - radius, radius * 2.0f, radius * 2.0f);
            }
            if (emphasized)
            {
                // The label with name and time is drawn only for the emphasized marker, above the
                // track.
                string label = $"{marker.Label}  {marker.Time:0.00}s";
                using var brush = new SolidBrush(Fade(Color.White, alpha));
                using var format = new StringFormat { Alignment = StringAlignment.Center };
                graphics.DrawString(label, GH_FontServer.Small, brush, new PointF(x, _trackBounds.Y - 1.0f), format);
            }
        }
    }

    private void RenderPlayhead(Graphics graphics, Timeline timeline, float playheadX, int alpha)
    {
        double playhead = timeline.State.Playhead;
        // Uses the same edge tolerance as the markers, so a playhead exactly at ViewEnd is still
        // drawn.
        if (playhead < timeline.ViewStart - 1.0e-9 || playhead > timeline.ViewEnd + 1.0e-9)
        {
            return;   // playhead is outside the current view window
        }
        using (var pen = new Pen(Fade(AccentColor, alpha), 1.6f))
        {
            graphics.DrawLine(pen, playheadX, _trackBounds.Y - 2.0f, playheadX, _trackBounds.Bottom + 1.0f);
        }
        using (var brush = new SolidBrush(Fade(AccentColor, alpha)))
        {
            // A downward triangle from 6px above the track top to 1px below it.
            var head = new[]
            {
                new PointF(playheadX - 4.5f, _trackBounds.Y - 6.0f),
                new PointF(playheadX + 4.5f, _trackBounds.Y - 6.0f),
                new PointF(playheadX, _trackBounds.Y + 1.0f)
            };
            graphics.FillPolygon(brush, head);
            // The time readout below the track appears only while the playhead is being scrubbed.
            if (_drag == DragTarget.Playhead)
            {
                using var textBrush = new SolidBrush(Fade(Color.White, alpha));
                using var format = new StringFormat { Alignment = StringAlignment.Center };
                graphics.DrawString($"{playhead:0.00}s", GH_FontServer.Small, textBrush,
                                    new PointF(playheadX, _trackBounds.Bottom + 3.0f), format);
            }
        }
    }

    private void RenderOverview(Graphics graphics, Timeline timeline, int alpha)
    {
        using GraphicsPath overviewPath = GH_CapsuleRenderEngine.CreateRoundedRectangle(_overviewBounds.ToRectangle(), 2);
        using (var brush = new SolidBrush(Fade(TrackColor, alpha)))
        {
            graphics.FillPath(brush, overviewPath);
        }

        // marker ticks across the whole recording
        float tickTop = _overviewBounds.Y + 1.5f;
        // Every marker gets a tick, including those outside the current view, because the overview
        // covers the whole recording.
        float tickBottom = _overviewBounds.Bottom - 1.5f;
        using (var tickPen = new Pen(Fade(Color.FromArgb(150, 150, 158), alpha)))
        {
            foreach (TimelineMarker marker in timeline.Markers)
            {
                float x = OverviewTimeToX(marker.Time);
                graphics.DrawLine(tickPen, x, tickTop, x, tickBottom);
            }
        }

        // playhead position across the whole recording
        using (var playPen = new Pen(Fade(AccentColor, alpha), 1.4f))
        {
            float x = OverviewTimeToX(timeline.State.Playhead);
            graphics.DrawLine(playPen, x, _overviewBounds.Y + 0.5f, x, _overviewBounds.Bottom - 0.5f);
        }

        // zoom window
        var (winL, winR) = OverviewWindowX();
        // The window is highlighted while it or an edge is dragged or hovered, but not when the
        // pointer is only over the background.
        bool windowActive = _drag == DragTarget.ViewWindow || _drag == DragTarget.ViewLeftEdge ||
                            _drag == DragTarget.ViewRightEdge || _hoverZone == OverviewZone.Window ||
                            _hoverZone == OverviewZone.LeftEdge || _hoverZone == OverviewZone.RightEdge;
        RectangleF windowRect = new RectangleF(winL, _overviewBounds.Y + 0.5f, winR - winL, _overviewBounds.Height - 1.0f);
        // A brighter fill, alpha 60 instead of 42, marks the active window.
        using (var fill = new SolidBrush(Color.FromArgb(Math.Min(windowActive ? 60 : 42, alpha), 235, 235, 242)))
        {
            graphics.FillRectangle(fill, windowRect);
        }
        using (var pen = new Pen(Fade(windowActive ? AccentColor : Color.FromArgb(120, 120, 128), alpha)))
        {
            graphics.DrawRectangle(pen, windowRect.X, windowRect.Y, windowRect.Width, windowRect.Height);
        }
        // Thicker accent lines on both edges show that the window can be resized.
        if (windowActive)
        {
            using var edgePen = new Pen(Fade(AccentColor, alpha), 2.0f);
            graphics.DrawLine(edgePen, winL, windowRect.Y, winL, windowRect.Bottom);
            graphics.DrawLine(edgePen, winR, windowRect.Y, winR, windowRect.Bottom);
        }
        using (var border = new Pen(Color.FromArgb(Math.Min(110, alpha), Color.Black)))
        {
            graphics.DrawPath(border, overviewPath);
        }
    }

    private void RenderButtons(Graphics graphics, Timeline timeline, int alpha)
    {
        if (timeline.State.Mode == TimelineMode.Capture)
        {
            // The REC button looks disabled when recording is not possible or the component is
            // locked, and in that state hover does not brighten it.
            bool canRecord = timeline.CanRecord && !Owner.Locked;
            Color recFill = canRecord ? RecordColor : Color.FromArgb(95, 95, 102);
            if (_hoverButton == "REC" && canRecord)
            {
                recFill = Color.FromArgb(245, 96, 96);
            }
            using (var brush = new SolidBrush(Fade(recFill, alpha)))
            {
                graphics.FillEllipse(brush, _recBounds);
            }
            using (var pen = new Pen(Fade(Color.FromArgb(235, 235, 240), alpha), 1.5f))
            {
                graphics.DrawEllipse(pen, _recBounds.X, _recBounds.Y, _recBounds.Width, _recBounds.Height);
            }
        }
        bool zoomedIn = timeline.IsViewZoomed;
        // Zoom in stays enabled while the span is more than 0.1% above MinViewSpan; the margin
        // keeps a span that has just reached the minimum from showing as zoomable.
        bool canZoomFurther = timeline.ViewSpan > timeline.MinViewSpan * 1.001;
        // Zoom out and fit are enabled only when the view is zoomed. The enabled flag only changes
        // how they are drawn; RespondToMouseDown calls the actions either way.
        RenderZoomButton(graphics, _zoomOutBounds, "ZOUT", zoomedIn, alpha);
        RenderZoomButton(graphics, _zoomInBounds, "ZIN", canZoomFurther, alpha);
        RenderZoomButton(graphics, _fitBounds, "FIT", zoomedIn, alpha);
        string modeLabel = timeline.State.Mode == TimelineMode.Capture ? "CAPTURE" : "PATH";
        // The mode button shows the current mode as its label, but its hover id is always "MODE".
        RenderFlatButton(graphics, _modeBounds, modeLabel, "MODE", alpha);
        RenderFlatButton(graphics, _saveBounds, "SAVE", "SAVE", alpha);
        RenderFlatButton(graphics, _loadBounds, "LOAD", "LOAD", alpha);
    }

    private void RenderZoomButton(Graphics graphics, RectangleF rect, string id, bool enabled, int alpha)
    {
        using GraphicsPath path = GH_CapsuleRenderEngine.CreateRoundedRectangle(rect.ToRectangle(), 3);
        // The hover fill is used only when the button is enabled.
        using (var brush = new SolidBrush(Fade(_hoverButton == id && enabled ? ButtonHoverColor : ButtonColor, alpha)))
        {
            graphics.FillPath(brush, path);
        }
        using (var border = new Pen(Color.FromArgb(Math.Min(70, alpha), Color.Black)))
        {
            graphics.DrawPath(border, path);
        }
        float cx = rect.X + rect.Width / 2.0f;
        float cy = rect.Y + rect.Height / 2.0f;
        using var sign = new Pen(Fade(enabled ? TextColor : Color.FromArgb(105, 105, 112), alpha), 1.4f);
        // The id selects the glyph; ids not listed in the cases get a button with no glyph.
        switch (id)
        {
            case "ZOUT":   // zoom out: minus
                graphics.DrawLine(sign, cx - 3.5f, cy, cx + 3.5f, cy);
                break;
            case "ZIN":    // zoom in: plus
                graphics.DrawLine(sign, cx - 3.5f, cy, cx + 3.5f, cy);
                graphics.DrawLine(sign, cx, cy - 3.5f, cx, cy + 3.5f);
                break;
            case "FIT":    // fit extents: roof over a box
                sign.LineJoin = LineJoin.Round;
                graphics.DrawLines(sign, new[]
                {
                    new PointF(cx - 4.0f, cy - 0.2f),
                    new PointF(cx, cy - 4.0f),
                    new PointF(cx + 4.0f, cy - 0.2f)
                });
                graphics.DrawLines(sign, new[]
                {
                    new PointF(cx - 2.6f, cy - 0.2f),
                    new PointF(cx - 2.6f, cy + 3.4f),
                    new PointF(cx + 2.6f, cy + 3.4f),
                    new PointF(cx + 2.6f, cy - 0.2f)
                });
                break;
        }
    }

    private void RenderFlatButton(Graphics graphics, RectangleF rect, string label, string id, int alpha)
    {
        using GraphicsPath path = GH_CapsuleRenderEngine.CreateRoundedRectangle(rect.ToRectangle(), 3);
        // Hover is matched by id rather than label, because the mode button's label changes.
        using (var brush = new SolidBrush(Fade(_hoverButton == id ? ButtonHoverColor : ButtonColor, alpha)))
        {
            graphics.FillPath(brush, path);
        }
        using (var border = new Pen(Color.FromArgb(Math.Min(70, alpha), Color.Black)))
        {
            graphics.DrawPath(border, path);
        }
        using var textBrush = new SolidBrush(Fade(TextColor, alpha));
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        format.FormatFlags |= StringFormatFlags.NoWrap;
        graphics.DrawString(label, GH_FontServer.Small, textBrush, rect, format);
    }

    private TimelineMarker MarkerAt(PointF canvasPoint)
    {
        Timeline timeline = TimelineOwner;
        // Must stay equal to the marker line in RenderMarkers so hits fall on the drawn dots.
        float centerY = _trackBounds.Y + _trackBounds.Height * 0.32f;
        double viewStart = timeline.ViewStart;
        double viewEnd = timeline.ViewEnd;
        TimelineMarker best = null;
        // The search starts at MarkerHitRadius, so only markers strictly closer than 8px count.
        // The nearest one wins, and on a tie the first in list order is kept.
        float bestDistance = MarkerHitRadius;
        foreach (TimelineMarker marker in timeline.Markers)
        {
            if (marker.Time < viewStart - 1.0e-9 || marker.Time > viewEnd + 1.0e-9)
            {
                continue;
            }
            // Straight-line distance to the marker's center; it ignores the drawn radius, so the
            // hit area is wider than the dot.
            float dx = canvasPoint.X - TimeToX(marker.Time);
            float dy = canvasPoint.Y - centerY;
            float distance = (float)Math.Sqrt(dx * dx + dy * dy);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = marker;
            }
        }
        return best;
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // Right clicks, other buttons and locked components fall through to the base behavior,
        // such as selection.
        if (e.Button != System.Windows.Forms.MouseButtons.Left || Owner.Locked)
        {
            return base.RespondToMouseDown(sender, e);
        }
        Timeline timeline = TimelineOwner;
        // In Capture mode REC is tested first, against a 20×20 area around the 14px dot.
        if (timeline.State.Mode == TimelineMode.Capture)
        {
            if (InflatedRec().Contains(e.CanvasLocation))
            {
                timeline.RecordAtPlayhead();
                return GH_ObjectResponse.Handled;
            }
        }
        // After REC, the tests run in this order: zoom and file buttons, the overview, shift-pan
        // on the track, a marker hit, then scrubbing on the track.
        if (_zoomOutBounds.Contains(e.CanvasLocation)) { timeline.ZoomOutStep(); return GH_ObjectResponse.Handled; }
        if (_zoomInBounds.Contains(e.CanvasLocation)) { timeline.ZoomInStep(); return GH_ObjectResponse.Handled; }
        if (_fitBounds.Contains(e.CanvasLocation)) { timeline.ZoomExtents(); return GH_ObjectResponse.Handled; }
        if (_modeBounds.Contains(e.CanvasLocation)) { timeline.ToggleMode(); return GH_ObjectResponse.Handled; }
        if (_saveBounds.Contains(e.CanvasLocation)) { timeline.SaveState(); return GH_ObjectResponse.Handled; }
        if (_loadBounds.Contains(e.CanvasLocation)) { timeline.LoadState(); return GH_ObjectResponse.Handled; }
        OverviewZone overviewZone = OverviewZoneAt(e.CanvasLocation);
        if (overviewZone != OverviewZone.None)
        {
            if (overviewZone == OverviewZone.Background)
            {
                // center the zoom window on the clicked recording position, then drag it
                double clickTime = OverviewXToTime(e.CanvasLocation.X);
                // Recenters the view on the clicked time and keeps its span.
                timeline.SetView(clickTime - timeline.ViewSpan / 2.0, timeline.ViewSpan);
                // Treated as a window grab, so the moves that follow drag the view that was just
                // recentered.
                overviewZone = OverviewZone.Window;
            }
            _drag = overviewZone switch
            {
                OverviewZone.LeftEdge => DragTarget.ViewLeftEdge,
                OverviewZone.RightEdge => DragTarget.ViewRightEdge,
                _ => DragTarget.ViewWindow
            };
            // The anchor and view snapshot are taken after any recentering, so mouse-move offsets
            // start from the view the user now sees.
            _dragAnchorTime = OverviewXToTime(e.CanvasLocation.X);
            _dragViewStart0 = timeline.ViewStart;
            _dragViewEnd0 = timeline.ViewEnd;
            // Capture sends the following mouse moves and the mouse-up to this object until
            // release.
            return GH_ObjectResponse.Capture;
        }
        // The track hit area reaches 7px above and below the track, so clicks on the playhead
        // head, which is drawn 6px above, still count.
        RectangleF taller = _trackBounds;
        taller.Inflate(0.0f, 7.0f);
        // Shift is tested before markers, so a shift-drag that starts on a marker pans the view
        // instead of moving the marker.
        if (taller.Contains(e.CanvasLocation) && (Control.ModifierKeys & Keys.Shift) == Keys.Shift)
        {
            _drag = DragTarget.PanTrack;
            _panLastX = e.CanvasLocation.X;
            return GH_ObjectResponse.Capture;
        }
        TimelineMarker marker = MarkerAt(e.CanvasLocation);
        if (marker != null)
        {
            // The undo point is recorded before the marker moves, so undo restores its time from
            // before the drag.
            Owner.RecordUndoEvent("Move Timeline Motion");
            _drag = DragTarget.Marker;
            _dragMarker = marker;
            return GH_ObjectResponse.Capture;
        }
        if (taller.Contains(e.CanvasLocation))
        {
            Owner.RecordUndoEvent("Scrub Timeline");
            _drag = DragTarget.Playhead;
            // The playhead jumps to the click at once; XToTime clamps to the view, so a click does
            // not pan, while later drag moves can.
            timeline.SetPlayhead(XToTime(e.CanvasLocation.X), true);
            return GH_ObjectResponse.Capture;
        }
        return base.RespondToMouseDown(sender, e);
    }

    private RectangleF InflatedRec()
    {
        RectangleF r = _recBounds;
        // Grows the 14px REC circle to a 20×20 target.
        r.Inflate(3.0f, 3.0f);
        return r;
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        Timeline timeline = TimelineOwner;
        // While a drag is active, each move is applied and returns early, so hover state is not
        // updated until the drag ends.
        switch (_drag)
        {
            case DragTarget.Marker:
                // A marker drag with no marker breaks out to hover handling.
                if (_dragMarker != null)
                {
                    timeline.SetMarkerTime(_dragMarker, DragTimeWithEdgePan(e.CanvasLocation.X));
                    return GH_ObjectResponse.Handled;
                }
                break;
            case DragTarget.Playhead:
                timeline.SetPlayheadDuringDrag(DragTimeWithEdgePan(e.CanvasLocation.X));
                return GH_ObjectResponse.Handled;
            case DragTarget.PanTrack:
            {
                float usable = _trackBounds.Width - ZoomButtonWidth;
                if (usable > 0.0f)
                {
                    // Converts the pixel change into seconds of view span; with 200px usable and a
                    // 10s span, a 20px move to the left pans by +1s.
                    timeline.PanView((_panLastX - e.CanvasLocation.X) * timeline.ViewSpan / usable);  // drag left -> see later part of the recording
                }
                // Stored even when no pan happens, so the next move measures from here.
                _panLastX = e.CanvasLocation.X;
                return GH_ObjectResponse.Handled;
            }
            case DragTarget.ViewWindow:
            {
                // dragging the window keeps it under the cursor
                double t = OverviewXToTime(e.CanvasLocation.X);
                // The offset is measured from the saved anchor, not from the last move. Example:
                // anchor 5s and start 4s; with the cursor at 7s the view starts at 6s with its
                // span unchanged.
                double delta = t - _dragAnchorTime;
                timeline.SetView(_dragViewStart0 + delta, _dragViewEnd0 - _dragViewStart0);
                return GH_ObjectResponse.Handled;
            }
            case DragTarget.ViewLeftEdge:
            {
                // The right end stays at its value from mouse-down, and the left edge is capped so
                // the span never falls below MinViewSpan. With end 10s and a 0.5s minimum, a
                // cursor at 9.8s gives a start of 9.5s.
                double t = Math.Min(OverviewXToTime(e.CanvasLocation.X), _dragViewEnd0 - timeline.MinViewSpan);
                timeline.SetView(t, _dragViewEnd0 - t);
                return GH_ObjectResponse.Handled;
            }
            case DragTarget.ViewRightEdge:
            {
                // Mirror of the left edge: the start is fixed and the right edge stays at least
                // MinViewSpan beyond it.
                double t = Math.Max(OverviewXToTime(e.CanvasLocation.X), _dragViewStart0 + timeline.MinViewSpan);
                timeline.SetView(_dragViewStart0, t - _dragViewStart0);
                return GH_ObjectResponse.Handled;
            }
        }
        // Finds the hovered button in priority order; REC counts only in Capture mode, matching
        // the click logic.
        string button = string.Empty;
        if (timeline.State.Mode == TimelineMode.Capture && InflatedRec().Contains(e.CanvasLocation))
        {
            button = "REC";
        }
        else if (_zoomOutBounds.Contains(e.CanvasLocation)) button = "ZOUT";
        else if (_zoomInBounds.Contains(e.CanvasLocation)) button = "ZIN";
        else if (_fitBounds.Contains(e.CanvasLocation)) button = "FIT";
        else if (_modeBounds.Contains(e.CanvasLocation)) button = "MODE";
        else if (_saveBounds.Contains(e.CanvasLocation)) button = "SAVE";
        else if (_loadBounds.Contains(e.CanvasLocation)) button = "LOAD";
        OverviewZone hoverZone = OverviewZoneAt(e.CanvasLocation);
        // Markers are not hovered while the pointer is over the overview strip.
        TimelineMarker hoverMarker = hoverZone == OverviewZone.None ? MarkerAt(e.CanvasLocation) : null;
        // The canvas is redrawn only when something under the pointer changes, not on every move.
        if (button != _hoverButton || hoverZone != _hoverZone || !ReferenceEquals(hoverMarker, _hoverMarker))
        {
            _hoverButton = button;
            _hoverZone = hoverZone;
            _hoverMarker = hoverMarker;
            sender.Invalidate();
        }
        return base.RespondToMouseMove(sender, e);
    }

    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (_drag == DragTarget.None)
        {
            return base.RespondToMouseUp(sender, e);
        }
        // Records what kind of drag ended before the state is cleared.
        bool movedMarker = _drag == DragTarget.Marker;
        bool scrubbed = _drag == DragTarget.Playhead;
        _drag = DragTarget.None;
        // Clearing the dragged marker also removes its emphasis at the next redraw.
        _dragMarker = null;
        // Only marker moves and scrubs expire the solution once the drag is released; panning and
        // view-window drags only change the view and skip this.
        if (movedMarker)
        {
            Owner.ExpireSolution(true);
        }
        else if (scrubbed)
        {
            Owner.ExpireSolution(true);
        }
        // Release ends the capture started in RespondToMouseDown.
        return GH_ObjectResponse.Release;
    }

    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (e.Button == System.Windows.Forms.MouseButtons.Left && !Owner.Locked)
        {
            // A marker under the pointer takes priority over the overview.
            TimelineMarker marker = MarkerAt(e.CanvasLocation);
            if (marker != null)
            {
                TimelineOwner.DeleteMarker(marker);
                // Drops the hover reference so the deleted marker is no longer emphasized.
                _hoverMarker = null;
                return GH_ObjectResponse.Handled;
            }
            // A double-click anywhere on the overview strip restores the full view.
            if (OverviewZoneAt(e.CanvasLocation) != OverviewZone.None)
            {
                TimelineOwner.ZoomExtents();
                return GH_ObjectResponse.Handled;
            }
        }
        return base.RespondToMouseDoubleClick(sender, e);
    }
}
