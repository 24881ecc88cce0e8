/*
 * Maps evaluation group names to schedulers, starts and stops schedulers, and checks for expired
 * data at a UTC time.
 */
using System;

namespace pluggableshared
{
    public interface ISchedulerManager
    {
        IScheduler GetSchedulerForEvalGroup(string groupName);
        void StartSchedulers();
        void StopSchedulers();
        void CheckForExpiredData(DateTime scanAndCheckTimeUtc);
    }
}
