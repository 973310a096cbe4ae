using System;
using System.Collections.Generic;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Classes;
/// <summary>How a motion group's interpolation token links one target to the next.</summary>
/// <remarks>Two decisions: where a <see cref="MotionSequence"/> breaks, and where it ends. This base is ABB IRC5:
/// FINE stops exactly, every other value blends, and a sequence ends where waiting follows or the program ends.</remarks>
public class BlendRule
{
    public static BlendRule Default { get; } = new();

    /// <summary>Every simulated target is taken to be a stop.</summary>
    public static BlendRule ExactStops { get; } = new ExactStopRule();

    /// <summary>A token that names no exact stop, and so lets the robot blend whatever follows.</summary>
    public static bool Blends(string? interpolation)
        => !string.IsNullOrWhiteSpace(interpolation) && !IsToken(interpolation, "FINE");

    /// <summary>
    /// Comparison ignores case and surrounding whitespace, so " fine " matches FINE.
    /// </summary>
    public static bool IsToken(string interpolation, string token)
        => interpolation is not null && interpolation.Trim().Equals(token, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Groups of other types give null, which Blends treats as not blending.
    /// </summary>
    public static string? InterpolationOf(IMotionGroup group) => group switch
    {
        PTPMotionGroup ptp => ptp.Interpolation,
        CPMotionGroup cp => cp.Interpolation,
        SplineMotionGroup spline => spline.Interpolation,
        _ => null,
    };

    /// <summary>Whether this group blends through to the next target.</summary>
    public virtual bool BlendsThrough(IMotionGroup group) => Blends(InterpolationOf(group));

    /// <summary>Whether this group stops at each of its own targets, whatever the tokens around them say.</summary>
    public virtual bool[]? StopsWithin(IMotionGroup group) => null;

    /// <summary>Where the sequence ends, given what stands between this group and the next.</summary>
    /// <remarks>Returns true when something in <paramref name="between"/> waits (a Hold, a wait for a variable) or at
    /// the end of the program.</remarks>
    public virtual bool StopsAfter(IMotionGroup group, IReadOnlyList<ICommand> between, IMotionGroup? next)
    {
        // The last group always ends the sequence, since nothing follows to blend into.
        if (next is null)
            return true;

        foreach (var command in between)
            if (IsWait(command))
                return true;

        return false;
    }

    protected static bool IsWait(ICommand command)
    {
        if (command.Type == CommandType.Hold || command.Type == CommandType.WaitForVariable)
            return true;

        // Searches nested tasks recursively, so a Hold deep inside a task still ends the sequence.
        if (command is Commands.Task task)
            foreach (var inner in task.Commands)
                if (IsWait(inner))
                    return true;

        return false;
    }

    /// <summary>Treats every group as an exact stop.</summary>
    private sealed class ExactStopRule : BlendRule
    {
        /// <summary>
        /// Only blending is overridden; sequence ends still follow the base StopsAfter.
        /// </summary>
        public override bool BlendsThrough(IMotionGroup group) => false;
    }
}
