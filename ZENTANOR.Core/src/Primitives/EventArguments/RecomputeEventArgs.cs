/*
 * Event data for a recompute that stores the UTC time at which it was created.
 */
using System;

namespace ZENTANOR.Core.Primitives.EventArguments
{
    public class RecomputeEventArgs : EventArgs
    {
        public DateTime RecomputeTime { get; }

        public RecomputeEventArgs()
        {
            RecomputeTime = DateTime.UtcNow;
        }
    }
}
