/*
 * TaskFeedback pairs a Status with a message for reporting an operation's outcome.
 */
namespace ZENTANOR.Core.Classes
{
    public enum Status
    {
        Success, Error, Warning, Unset, NotFound
    }

    public struct TaskFeedback
    {
        public string Message { get; set; }
        public Status Status { get; set; }

        public TaskFeedback(Status status, string message)
        {
            Message = message;
            Status = status;
        }

        /// <summary>
        /// Uses Unset here, whereas default(TaskFeedback) skips this constructor and gives Success
        /// with a null message.
        /// </summary>
        public TaskFeedback()
        {
            Message = "";
            Status = Status.Unset;
        }

    }
}
