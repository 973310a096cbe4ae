/*
 * Decides when compaction may run after a large task: callers report completions and activity with
 * timestamps, poll Due, then call Compacted to clear the pending flag.
 */
using System;
using System.Collections.Generic;
using ZENTANOR.Core.Interfaces;
namespace ZENTANOR.Library.Utility;

public sealed class IdleCompaction
{
    /// <summary>
    /// Completions at or above this sample count set the pending flag; smaller ones only reset the
    /// idle clock.
    /// </summary>
    public const int LargeTaskSamples = 200000;
    public static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(10);
    private readonly object _gate = new();
    private DateTime _lastActivity = DateTime.MinValue;
    private bool _pending;

    public void TaskCompleted(int samples, DateTime now)
    {
        lock (_gate)
        {
            _lastActivity = now;
            if (samples >= LargeTaskSamples) _pending = true;
        }
    }


    public void Activity(DateTime now)
    {
        lock (_gate) _lastActivity = now;
    }


    public bool Due(DateTime now, IEnumerable<IRobotDriver> drivers)
    {
        lock (_gate)
        {
            // Example: with last activity at 12:00:00, Due returns false until 12:00:10.
            if (!_pending || now - _lastActivity < IdleDelay) return false;
        }
        // Any online driver postpones compaction, even after the idle delay.
        foreach (var driver in drivers)
            if (LibraryCatalog.IsOnlineDriver(driver))
                return false;
        return true;
    }


    public void Compacted()
    {
        lock (_gate) _pending = false;
    }
}
