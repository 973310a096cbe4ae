/*
 * Driver feedback item carrying an integer beat value, always reporting itself as heartbeat
 * feedback.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Primitives
{
    public struct Heartbeat : IDriverFeedbackItem
    {
        public int Beat;
        public FeedbackType FeedbackType => FeedbackType.Heartbeat;
    }
}
