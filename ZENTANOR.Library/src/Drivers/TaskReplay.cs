using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Primitives.Enums;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Library.Drivers;

/// <summary>
/// The explicit replay request: a task run again because Run was set on the robot.
/// </summary>
public static class TaskReplay
{
    /// <summary>The robot asks for a replay: its Run variable is set to true.</summary>
    public static bool RunIsExplicit(Robot? robot) =>
        robot is not null && robot.VariableDirectory.TryGetValue("Run", out var run) && run.GetStateBool();

    /// <summary>The task to execute: for an explicit replay of a normal task, a copy marked as a replay with the same commands, name and data; the given task otherwise.</summary>
    public static Task Of(Task previous, bool explicitRun)
    {
        // Only a normal task is marked; an implicit run, or a task already of another type, is
        // returned as it is.
        if (!explicitRun || previous.TaskType != TaskType.SimulateTask) return previous;
        // The copy shares the commands and data of the task it replays.
        return new Task(previous.Commands, previous.Name) { TaskType = TaskType.SimulateAndExecuteTask, Data = previous.Data };
    }

    /// <summary>Whether a task executes motion: where <see cref="LivePose.Executes"/> holds, and for a replay only where it is explicit.</summary>
    public static bool Executes(Task task, bool replayed, bool explicitRun) => LivePose.Executes(task) && (!replayed || explicitRun);
}
