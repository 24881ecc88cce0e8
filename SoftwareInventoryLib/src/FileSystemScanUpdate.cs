using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Class represents file system evidence: the metadata and the list of file records.
    /// </summary>
    public class FileSystemEvidence
    {
        /// <summary>
        /// Gets or sets metaData.
        /// </summary>
        public MetaData metaData;

        /// <summary>
        /// Gets or sets files.
        /// </summary>
        public List<FileRecord> Files { get; set; } = new List<FileRecord>();

    }

    /// <summary>
    /// Contains summary details for a single exe.
    /// </summary>
    public class ExecutableSummary
    {
        /// <summary>
        /// Stores the exact value pulled from sp, rounded off to 2 decimal points when retrieved.
        /// </summary>
        private double _inFocusSecs;
        /// <summary>
        /// Stores the exact value pulled from sp, rounded off to 2 decimal points when retrieved.
        /// </summary>
        private double _totalSecs;

        /// <summary>
        /// Stores the exact value pulled from sp, rounded off to 2 decimal points when retrieved.
        /// </summary>
        private double _cpuTimeMs;

        /// <summary>
        /// Gets or sets the file path, to store the key.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the in focus time in seconds.
        /// </summary>
        public double InFocusSecs
        {
            // Rounding happens on read, so every getter call and JSON serialization sees 2
            // decimals while the backing field keeps full precision for further accumulation.
            get { return System.Math.Round(_inFocusSecs, 2); }
            set { _inFocusSecs = value; }
        }

        /// <summary>
        /// Gets or sets the total time.
        /// </summary>
        public double TotalSecs
        {
            get { return System.Math.Round(_totalSecs, 2); }
            set { _totalSecs = value; }
        }

        /// <summary>
        /// Gets or sets the total CPU time.
        /// </summary>
        public double CpuTimeMs
        {
            get { return System.Math.Round(_cpuTimeMs, 2); }
            set { _cpuTimeMs = value; }
        }

        /// <summary>
        /// Gets or sets the total memory count over all samples.
        /// This is only used to calculate the average bytes, and is not output in the payload
        /// </summary>
        public long SampleMemTotal { get; set; }

        /// <summary>
        /// Gets or sets the current samples memory total, to use to calculate the total amount
        /// </summary>
        public long CurrentSampleTotal { get; set; }

        /// <summary>
        /// Gets or sets the total number of samples.
        /// </summary>
        public long NumSamples { get; set; }

        /// <summary>
        /// Gets the calculcated average memory.
        /// </summary>
        public double AvgMemBytes
        {
            get
            {
                // With no samples the average is 0, which avoids the NaN that 0/0 would give as a
                // double.
                if (NumSamples > 0)
                {
                    // Dividing by a double keeps the fraction, so a total of 10 bytes over 4
                    // samples gives 2.5 rather than 2. Only the average is rounded, and the stored
                    // total stays exact.
                    return System.Math.Round((double)(SampleMemTotal / (double)NumSamples), 2);
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Force the JSon serialisation shrink to remove the CurrentSampleTotal value
        /// We don't want to include it in the packet
        /// </summary>
        public bool ShouldSerializeCurrentSampleTotal()
        {
            // Newtonsoft.Json calls ShouldSerialize plus the property name, so returning false
            // always leaves CurrentSampleTotal out of the JSON. SampleMemTotal and NumSamples are
            // still written.
            return false;
        }
    }

    /// <summary>
    /// Represents a store for an entry of Executable and time details for a user. Used to store SP Data for Apps to send in the payload.
    /// </summary>
    public class UserAppUsageEntry
    {
        /// <summary>
        /// This holds an exact value and is rounded only when TotalSecs is read.
        /// </summary>
        private double _totalSecs;

        /// <summary>
        /// Gets or sets the App Ids.
        /// </summary>
        public string AppId { get; set; }

        /// <summary>
        /// Gets or sets the users pulled from SP.
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// Gets the in focus time count summed over the executables.
        /// </summary>
        public double InFocusSecs
        {
            // Each executable's value is already rounded before the sum, and the sum is rounded
            // again. Three executables at 0.005 each round to 0.01 apiece and total 0.03, while
            // the raw sum of 0.015 would round differently.
            get { return System.Math.Round(Executables.Sum(e => e.InFocusSecs), 2); }
        }

        /// <summary>
        /// Gets or sets the total time count.
        /// </summary>
        public double TotalSecs
        {
            // Unlike InFocusSecs, this total is set directly and is not derived from the
            // executables. It can therefore differ from the sum of the executables' TotalSecs.
            get { return System.Math.Round(_totalSecs, 2); }
            set { _totalSecs = value; }
        }

        /// <summary>
        /// Gets the total CPU times summed over the executables.
        /// </summary>
        public double CpuTimeMs
        {
            // This is derived from Executables only, so there is no setter. Adding to the list is
            // the only way to change this figure.
            get { return System.Math.Round(Executables.Sum(e => e.CpuTimeMs), 2); }
        }

        /// <summary>
        /// Gets the average memory amount summed over the executables.
        /// </summary>
        public double AvgMemBytes
        {
            // Averages are summed rather than averaged, so two executables averaging 100 and 300
            // bytes give 400 for the entry. An empty Executables list gives 0.
            get { return System.Math.Round(Executables.Sum(e => e.AvgMemBytes), 2); }
        }

        /// <summary>
        /// Gets or sets the executables.
        /// </summary>
        public List<ExecutableSummary> Executables { get; set; } = new List<ExecutableSummary>();
    }

    /// <summary>
    /// Contains data relating to usage aggregated into users for a specific time period (hour)
    /// </summary>
    public class HourlyUsageSummary
    {
        /// <summary>
        /// Gets or sets the current hour, based on the time zone it was collected in.
        /// </summary>
        [JsonConverter(typeof(DateFormatConverter), "yyyy'-'MM'-'ddTHH'\\:'00'\\:'00'.'000zzz")]
        public DateTime Hour { get; set; }

        /// <summary>
        /// Gets or sets the list of users/ApplicationSummaries to account for this payload, normall a user will have one of these, but in the event that a user is logged out,
        /// then SystemHost.exe could appear, and we would need the count stored seperately.
        /// </summary>
        public List<UserAppUsageEntry> Usage { get; set; } = new List<UserAppUsageEntry>();
    }

    /// <summary>
    /// Contains all the meta data for the file system payload 
    /// </summary>
    public class MetadataHeaders
    {
        /// <summary>
        /// The component of auditable events.
        /// </summary>
        public string Component { get; set; }

        /// <summary>
        /// The version of Inventory auditable events.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the feature spec version.
        /// </summary>
        public string PayloadSchemaVersion { get; set; }

        /// <summary>
        /// Gets or sets whether the payload contains app data.
        /// </summary>
        public bool ContainsAppData { get; set; }

        /// <summary>
        /// Gets / Sets the dateTime the scan was ran
        /// </summary>
        [JsonConverter(typeof(DateFormatConverter), "yyyy'-'MM'-'ddTHH'\\:'mm'\\:'ss'.'fffZ")]
        public DateTime ScanTimeUtc { get; set; }

        /// <summary>
        /// Gets or sets the sub feature.
        /// </summary>
        public string SubFeature { get; set; }

        /// <summary>
        /// SubFeature is serialized only when it is set.
        /// </summary>
        /// <returns>True when SubFeature is not null or empty.</returns>
        public bool ShouldSerializeSubFeature()
        {
            // Newtonsoft.Json consults this by naming convention. A null or empty SubFeature is
            // left out of the JSON instead of being written as null or "".
            return !String.IsNullOrEmpty(SubFeature);
        }
    }

}
