/*
 * Scheduler contract: start, stop, process triggers at a UTC time, and expose a lock object.
 */
using System;

namespace pluggableshared
{
    public interface IScheduler
    {
        DateTimeOffset ProcessTriggers(DateTime scanAndCheckTimeUtc);
        bool Start();
        bool Stop();
        object EvalLock { get;}
    }
}
