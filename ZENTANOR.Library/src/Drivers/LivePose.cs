using ZENTANOR.Core.Primitives.Enums;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Library.Drivers;

/// <summary>
/// A joint pose reported by a live controller link, with the tick count (Environment.TickCount64)
/// at which it arrived. The online drivers start a streamed task from it only while it is fresh.
/// </summary>
public sealed class LivePose
{
    public LivePose(float[] joints) : this(joints, Environment.TickCount64) { }

    public LivePose(float[] joints, long ticks)
    {
        Joints = joints;
        Ticks = ticks;
    }

    /// <summary>The reported axis values in degrees.</summary>
    public float[] Joints { get; }

    /// <summary>Environment.TickCount64 when the pose was reported.</summary>
    public long Ticks { get; }

    /// <summary>Age of the pose in milliseconds.</summary>
    public long AgeMs => Environment.TickCount64 - Ticks;

    /// <summary>Whether a task executes motion on the controller: every task type but the simulate-only task and the container.</summary>
    public static bool Executes(Task task) =>
        task is not null && task.TaskType is not (TaskType.SimulateTask or TaskType.Container);

    /// <summary>How old a pose may be to count as the arm's actual pose: four feedback intervals (in ms), and at least half a second.</summary>
    public static int MaxAgeMs(float interval) => Math.Max(500, (int)(interval * 4));

    /// <summary>
    /// Waits until the getter returns a pose reported after sinceTicks and no older than maxAgeMs,
    /// for at most four times maxAgeMs and at least two seconds; null when none arrives in time.
    /// </summary>
    public static async System.Threading.Tasks.Task<LivePose?> WaitForFresh(Func<LivePose?> getter, int maxAgeMs, long sinceTicks)
    {
        long deadline = Environment.TickCount64 + Math.Max(2000, 4L * maxAgeMs);
        while (true)
        {
            LivePose? pose = getter();
            if (pose is not null && pose.Ticks >= sinceTicks && pose.AgeMs <= maxAgeMs)
                return pose;
            if (Environment.TickCount64 >= deadline)
                return null;
            await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(false);
        }
    }

    /// <summary>The error shown when a task was not sent because no fresh pose was at hand.</summary>
    public static string NotSentMessage(string driver, LivePose? pose, int maxAgeMs) =>
        pose is null
            ? $"Not sent: no position was reported by the controller ({driver}; check the connection)."
            : $"Not sent: the last position reported by the controller is {pose.AgeMs} ms old, more than {maxAgeMs} ms ({driver}; check the connection).";
}
