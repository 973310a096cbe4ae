/*
 * Plain data holders for a timeline: a state with its length, keys, per-path times, playhead, view
 * window and mode, plus key and marker records.
 */
using System.Collections.Generic;

namespace ZENTANOR.GH.Components.Utilities;

public sealed class TimelineState
{
    /// <summary>
    /// A new state starts with a length of 10.0 rather than zero.
    /// </summary>
    public double Length { get; set; } = 10.0;
    public List<TimelineKey> Keys { get; set; } = [];
    public Dictionary<string, double> PathTimes { get; set; } = [];
    public double Playhead { get; set; }
    public double ViewStart { get; set; }
    public double ViewSpan { get; set; }
        public TimelineMode Mode { get; set; }
}

public sealed class TimelineKey
{
    public double Time { get; set; }
    public string Label { get; set; } = string.Empty;
    public string MotionJson { get; set; } = string.Empty;
}

public sealed class TimelineMarker
{
    public double Time { get; set; }
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Stays -1 until a key index is assigned.
    /// </summary>
    public int KeyIndex { get; set; } = -1;
    public string? PathKey { get; set; }
}
