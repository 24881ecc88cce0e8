/*
 * Declares the read-write shape of a scan payload: an application list, a hash string, a
 * correlation flag, three UTC times and a version string. PayloadUtils writes it to the last scan
 * file and to payload files.
 */
using System;
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public interface IApplicationPayload
    {
        List<Application> Applications { get; set; }
        string ApplicationsHash { get; set; }
        bool HasCorrelated { get; set; }
        DateTime LastRebootUtc { get; set; }
        DateTime ScanEndTimeUtc { get; set; }
        DateTime ScanTimeUtc { get; set; }
        string SngVersion { get; set; }
    }
}
