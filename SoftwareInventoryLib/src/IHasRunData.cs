/*
 * Declares loading, saving and syncing has-run data with a payload, and recording a run by path,
 * process id and an optional start time.
 */
using System;

namespace SoftwareInventoryLib
{
    public interface IHasRunData
    {
        bool HasRunDataLoad();
        bool HasRunDataSave();
        bool HasRunDataSync(IApplicationPayload payload);
        void HasRunDataUpdateWithTrue(string filePath, int pid, DateTime? startTimeUtc);
    }
}
