using ZENTANOR.Core.Commands;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA
{
    /// <summary>
    /// One motion command of the driver queue and the number of MXAutomation orders it fanned out to.
    /// </summary>
    public sealed class QueuedTask
    {
        public QueuedTask(Task task, int sequence)
        {
            Task = task;
            Sequence = sequence;
            Name = task.Name ?? "";
        }

        public Task Task { get; }
        public int Sequence { get; }
        public string Name { get; }
        public int OrdersEnqueued { get; set; }
        public int OrdersFinished { get; set; }
        public bool Walked { get; set; }
        public bool Cleared { get; set; }

        /// <summary>
        /// Also requires Walked, so a task with zero orders is not finished until it has been
        /// walked.
        /// </summary>
        public bool Finished => Walked && OrdersFinished >= OrdersEnqueued;
    }
}
