using System;
using System.Collections.Generic;
using System.Globalization;
using ZENTANOR.Library.Solvers.Generic;

namespace ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA
{
    /// <summary>
    /// The limits of the axes: six rotational axes always, followed by the external axes in slot order.
    /// A rail is linear, so its travel is millimetres; a rotational external axis counts as rotational
    /// wherever it sits in the chain, so whether a servo target may wrap a full turn never depends on an
    /// axis number.
    /// </summary>
    public sealed class ServoAxisLimits
    {
        /// <summary>
        /// The planner and Fit work on this many joints: 6 robot axes followed by 6 external slots.
        /// </summary>
        public const int SlotCount = 12; // MP_TARGET_AXIS_NUM: the full joint vector

        public float[] Min { get; } = new float[SlotCount];
        public float[] Max { get; } = new float[SlotCount];
        public float[] Speed { get; } = new float[SlotCount];
        public bool[] Rotary { get; } = new bool[SlotCount];
        public string[] Names { get; } = new string[SlotCount];

        public ServoAxisLimits()
        {
            // NaN means no known range, and Fit leaves such joints untouched. Speeds default to 0,
            // which the planner ignores.
            Array.Fill(Min, float.NaN);
            Array.Fill(Max, float.NaN);

            for (int i = 0; i < SlotCount; i++)
            {
                // Slots are named A1..A6, then E1..E6.
                Names[i] = i < 6 ? "A" + (i + 1) : "E" + (i - 5);
            }
        }

        public static ServoAxisLimits FromProperties(ZENTANOR.Core.Interfaces.IRobotProperties props)
        {
            var limits = new ServoAxisLimits();
            if (props == null) return limits;

            for (int i = 0; i < 6; i++)
            {
                limits.Rotary[i] = true;
                if (props.AxisRangeMin != null && props.AxisRangeMax != null && i < props.AxisRangeMin.Length && i < props.AxisRangeMax.Length)
                {
                    limits.Min[i] = props.AxisRangeMin[i];
                    limits.Max[i] = props.AxisRangeMax[i];
                }
                if (props.AxisSpeed != null && i < props.AxisSpeed.Length) limits.Speed[i] = props.AxisSpeed[i];
            }

            int slot = 6;
            // A null axis still takes one slot, so later axes keep their slot positions.
            foreach (var axis in props.ExternalAxes ?? System.Array.Empty<ZENTANOR.Core.Classes.ExternalAxis>())
            {
                if (slot >= SlotCount) break;
                if (axis == null) { slot++; continue; }

                var type = axis.AxisType;
                int dof = Solver.GetDofCount(type);
                // Only the two rotary types are rotational. Every other external slot is treated
                // as linear and never wrapped.
                bool rotary = type == ZENTANOR.Core.Primitives.Enums.ExternalAxisType.RotarySingle ||
                              type == ZENTANOR.Core.Primitives.Enums.ExternalAxisType.RotaryDouble;
                // Core has no axis type on the tool; an axis without RangeMin/RangeMax gets no
                // range, so Fit never changes or reports it.
                bool ranged = true;

                for (int d = 0; d < dof && slot < SlotCount; d++, slot++)
                {
                    limits.Rotary[slot] = rotary;
                    if (ranged && axis.RangeMin != null && axis.RangeMax != null && d < axis.RangeMin.Length && d < axis.RangeMax.Length)
                    {
                        limits.Min[slot] = axis.RangeMin[d];
                        limits.Max[slot] = axis.RangeMax[d];
                    }
                    if (axis.Speed != null && d < axis.Speed.Length) limits.Speed[slot] = axis.Speed[d];
                }
            }
            return limits;
        }

        /// <summary>
        /// The target the driver may send: every joint inside its own range. A rotational axis outside
        /// its range on its own but whole turns away gets the turn nearest its current position, with a
        /// warning; any other joint outside its range is reported in outside.
        /// </summary>
        public float[] Fit(float[] goal, float[] current, List<string> warnings, List<string> outside)
        {
            var fitted = (float[])goal.Clone();
            for (int i = 0; i < goal.Length && i < SlotCount; i++)
            {
                float lower = Min[i];
                float upper = Max[i];
                // Joints with an unknown or empty range are passed through unchanged.
                if (float.IsNaN(lower) || float.IsNaN(upper) || upper <= lower) continue;

                float value = goal[i];
                if (value >= lower && value <= upper) continue;

                string unit = Rotary[i] ? "°" : " mm";
                float? wrapped = null;
                if (Rotary[i])
                {
                    // With no current value the goal itself is the reference, so the wrap nearest
                    // the goal wins.
                    float now = i < current.Length ? current[i] : value;
                    // Wraps up to two full turns either way. In a -185..185 range, 200° becomes
                    // -160°.
                    for (int k = -2; k <= 2; k++)
                    {
                        float candidate = value + 360f * k;
                        if (candidate < lower || candidate > upper) continue;
                        // On a tie the candidate with the lower turn count is kept.
                        if (wrapped == null || Math.Abs(candidate - now) < Math.Abs(wrapped.Value - now)) wrapped = candidate;
                    }
                }

                if (wrapped != null)
                {
                    fitted[i] = wrapped.Value;
                    warnings.Add(string.Format(CultureInfo.InvariantCulture,
                        "{0} target {1:0.##}° is outside {2:0.##}..{3:0.##}°: servoing to {4:0.##}°, the same angle a turn away.",
                        Names[i], value, lower, upper, wrapped.Value));
                }
                else outside.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0} target {1:0.##}{4} is outside {2:0.##}..{3:0.##}{4}", Names[i], value, lower, upper, unit));
            }
            return fitted;
        }
    }
}
