using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZENTANOR.Library.Drivers;

/// <summary>
/// How a streaming driver offers a task to the controller: the wording of the Manual panel's Mode field and of the simulation messages built around it.
/// </summary>
public static class StreamingModes
{
    /// <summary>Planned joint starts this far apart may differ by rounding; a larger difference is a different configuration.</summary>
    public const float StartToleranceDeg = 2f;

    /// <summary>
    /// The controller option selecting the current behavior, Default (Aborting); the value is sent and shown unchanged.
    /// </summary>
    public static string Aborting => "Default (Aborting)";

    /// <summary>The controller option queueing tasks in a program, executed after the current one; the value is sent and shown unchanged.</summary>
    public static string Queue => "Queue";

    /// <summary>The controller option queueing tasks as servo targets executed at the controller cycle; the value is sent and shown unchanged.</summary>
    public static string Servoing => "Servoing";

    /// <summary>Starts the message of a task that was rejected.</summary>
    public static string RejectedPrefix => "Rejected: ";

    /// <summary>
    /// The streaming mode a controller option names; anything but an allowed Queue or Servoing option is the Aborting default.
    /// </summary>
    public static StreamingMode Parse(string? value, bool queue, bool servoing)
    {
        // A null option names no mode and falls through to the Aborting default.
        if (value is not null)
        {
            // Queue is tested before Servo, so an option naming both picks Queue when both are
            // allowed; a disallowed match falls through to the next test or the default.
            if (queue && value.Contains("Queue", StringComparison.OrdinalIgnoreCase))
                return StreamingMode.Queue;
            if (servoing && value.Contains("Servo", StringComparison.OrdinalIgnoreCase))
                return StreamingMode.Servoing;
        }
        return StreamingMode.Aborting;
    }

    /// <summary>The largest number of tasks allowed queued ahead when a task is offered; a setting less than one, or not a number, gives one.</summary>
    public static int MaxDepth(float setting) => float.IsNaN(setting) ? 1 : Math.Max(1, (int)MathF.Round(Math.Min(setting, 1_000_000f)));

    /// <summary>
    /// Singular only for exactly one, so zero reads "0 tasks".
    /// </summary>
    private static string Tasks(int count) => count + (count == 1 ? " task" : " tasks");

    /// <summary>The message of a queued task the queue is full for, with the queue depth and any busy notice.</summary>
    public static string Rejected(string driver, int depth, int maxDepth, string? busy) =>
        $"{RejectedPrefix}the {driver} queue holds {Tasks(depth)} (Max Queue Depth {maxDepth})" + (busy is not null ? $": the robot is busy, {busy}" : "") + "; the task was not simulated.";

    /// <summary>The message of a task rejected while the robot moves outside the queue; a queued task starts where the robot stands when the task is added.</summary>
    public static string RejectedMovingOutsideQueue(string driver, string? busy) => $"{RejectedPrefix}the robot is busy, " + (busy ?? "the arm is moving") + ", and nothing of ZENTANOR's is queued; a queued program starts where the robot stands when the task is added, so send it once the arm stands still (" + driver + "); the task was not simulated.";

    /// <summary>The message of a task rejected while the controller runs a program outside the queue.</summary>
    public static string RejectedOutsideQueue(string driver) => $"{RejectedPrefix}the controller runs a program outside the queue, and nothing of ZENTANOR's is queued; a queued program starts where the one before it ends, which ZENTANOR knows for its own programs only, so send the task once that program has finished (" + driver + "); the task was not simulated.";

    /// <summary>The message of a replay not sent because the queue is running, with the queue depth.</summary>
    public static string ReplayNotAppended(string driver, int depth) => $"Not sent: the queue is running ({Tasks(depth)}); a replay is appended only to an idle queue (" + driver + ").";

    /// <summary>
    /// The axis whose joints differ most from a planned start, as a detail, when that difference exceeds <see cref="StartToleranceDeg"/>; null when the start matches or either record lacks one.
    /// </summary>
    public static string? StartMismatch(float[]? planned, float[]? actual, int axes = 6)
    {
        // Either record lacking joints gives no detail, so a missing start never stops the queue.
        if (planned is null || actual is null) return null;
        // Only axes both arrays hold and at most the given axis count are compared, so a shorter
        // array never indexes out of range.
        int count = Math.Min(axes, Math.Min(planned.Length, actual.Length));
        int worstAxis = -1;
        float worst = 0;
        for (int axis = 0; axis < count; axis++)
        {
            float difference = MathF.Abs(actual[axis] - planned[axis]);
            // A NaN joint is skipped rather than reported; strict greater keeps the first axis on
            // a tie.
            if (!float.IsNaN(difference) && difference > worst)
            {
                worst = difference;
                worstAxis = axis;
            }
        }
        // A difference of exactly the tolerance still matches. For example a planned 10° against
        // an actual 12.5° gives "A1 stands at 12.5°, ... (2.5° off)".
        return worstAxis < 0 || worst <= StartToleranceDeg
            ? null
            : string.Format(CultureInfo.InvariantCulture, "A{0} stands at {1:0.#}°, the queued task was planned from {2:0.#}° ({3:0.#}° off)", worstAxis + 1, actual[worstAxis], planned[worstAxis], worst);
    }

    /// <summary>The message of a queue stopped before a task because the robot is not where the program before it was to end.</summary>
    public static string QueueStopped(string driver, string task, string? mismatch, int dropped) => $"Queue stopped before {(task.Length > 0 ? $"'{task}'" : "the next task")}: the robot is not where the program before it was to end ({mismatch}; stopped on the controller, failed, or a branch ended elsewhere); {Tasks(dropped)} dropped ({driver}).";

    /// <summary>The joints an executed simulation ended in: the last pose of the newest container, flow checks skipped, that has joint values.</summary>
    public static float[]? LastSimulatedJoints(List<Core.Classes.SimulationDataContainer>? simulationData)
    {
        // Searched from the newest container back, so the latest executed simulation wins.
        if (simulationData is null) return null;
        for (int index = simulationData.Count - 1; index >= 0; index--)
        {
            var container = simulationData[index];
            // Flow checks and empty containers carry no executed end pose.
            if (container is null || container.IsFlowCheck || container.SimulationData is null || container.SimulationData.Length == 0) continue;
            var axes = container.SimulationData[^1]?.JointData?.AxisValues;
            // A copy is returned so the caller cannot change the simulation data.
            if (axes is not null && axes.Length > 0) return (float[])axes.Clone();
        }
        return null;
    }
}
