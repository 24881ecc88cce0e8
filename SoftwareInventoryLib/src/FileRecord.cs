using System;
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// One evidence file: its path, size, times, hash, version resource, signature and the
    /// services it runs, and whether it has run.
    /// </summary>
    public class FileRecord
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public string Sha256 { get; set; }
        public string Company { get; set; }
        public string Copyright { get; set; }
        public string Description { get; set; }
        public string Product { get; set; }
        public string Version { get; set; }
        public string ProductVersion { get; set; }
        public SignInfo SignInfo { get; set; }
        public List<ServiceDetails> ServiceDetails { get; set; } = new List<ServiceDetails>();
        public bool HasRun { get; set; }
        public bool HasRecentlyRun { get; set; }
        public int ProcessStartCount { get; set; }
        public DateTime? FirstStartTimeUtc { get; set; }
        public DateTime? LastStartTimeUtc { get; set; }
    }
}
