/*
 * Declares the payload file operations that PayloadUtils implements: ensuring the Temp and Outbox
 * folders exist, loading and saving the last scan and has-run files, writing a payload file and
 * compressing it with headers into the Outbox, hashing the application list, and queueing or
 * clearing payloads by name.
 */
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public interface IPayloadUtils
    {
        void EnsureOutboxExists();
        void EnsureTempExists();
        void CleanupPendingPayloads(string payloadName);
        /// <summary>
        /// On success the loaded payload replaces the caller's; on false the caller's object is
        /// left untouched.
        /// </summary>
        bool LoadLastScanFile(ref IApplicationPayload payload);
        bool SaveLastScanFile(string path, IApplicationPayload payload);
        string CreatePayloadFile(string path, IApplicationPayload payload);
        bool CompressAndMoveToOutbox(string payloadFile, Dictionary<string, string> headers);
        string ComputeApplicationsHash(IApplicationPayload payload);
        bool LoadHasRunDataFile(string path, HasRunData hasRunData);
        bool SaveHasRunDataFile(string path, HasRunData hasRunData);
        bool QueueUsagePayload(string payloadName, ApplicationUsagePayload payload);
    }
}
