using System;
using System.Text;

namespace pluggableshared
{
    /// <summary>
    /// Shared values for payload headers, scheduling limits and evaluation timeouts.
    /// </summary>
    public static class Constants
    {
        public const string CDCComponent = "CDC";
        public const string PayloadSchemaVersion = "1.0";       // THIS IS THE PAYLOAD SCHEMA VERSION NUMBER.  IT ONLY CHANGES IF BREAKING CHANGES HAPPEN TO THE PAYLOAD OR RULE SET
        public const string CdcRpcServerName = "CDC_PRV";
        public const int ActionMessageID = 248;
        /// <summary>
        /// 60000 * 5 = 300000 ms, which is 5 minutes.
        /// </summary>
        public const int maxTriggerProcessingTimeMs = (60000 * 5);  // wait 5 minutes to exit
        public const int MinScheduleIntervalMs = 1000;              // minimum schedule time is 1 second
        /// <summary>
        /// 1000 * 60 * 60 = 3600000 ms, which is 1 hour.
        /// </summary>
        public const int MaxScheduleIntervalMs = 1000 * 60 * 60;    // max schedule time is 1 hour
        public const int RuleEvaluationTimeoutDefaultSec = 60;      // wait 60 seconds and abort the evaluation if it has not yet completed
        public const int SchedulerStartTimeoutMs = 10000;
        /// <summary>
        /// DataContext counts replacements of existing keys and forces a collection after it passes
        /// this count.
        /// </summary>
        public const int GarbageCollectAfterReplacements = 1000;  // after count of replacing value in keystore, force CLR garbage collection
        public const int defaultMaxStaggerInitialScanDelayMinutes = 10;
        public const int defaultMinStaggerInitialScanDelayMinutes = 5;
        /// <summary>
        /// int.MaxValue is the marker for an invalid periodic value, so it cannot also be a real
        /// interval.
        /// </summary>
        public const int PeriodicSecondsInvalidValue = int.MaxValue;

        public static class PayloadHeaderIDs
        {
            public const string XNGmetadata = "X-NG-metadata"; // json formatted
            public const string component = "Component";
            public const string version = "Version";                            // A.B.C.D
            public const string payloadschemaversion = "PayloadSchemaVersion";  // 1.0
            public const string payloadid = "PayloadId";                        // 0
            public const string reason = "Reason";                              // PeriodicScan, CommandedScan, FullSystemScan, Unknown
            public const string completionutc = "CompletionUtc";                // Full system scan and CPSECTEST ONLY, UTC ISO formatted
            public const string outputFormat = "OutputFormat";                  // json, xml, xmlm, xmldc, xmlgen, gzip
        }

        /// <summary>
        /// Formats the version as Major.Minor.Build.Revision; with no argument it uses the caller's
        /// assembly.
        /// </summary>
        public static string AssemblyVersion(System.Reflection.Assembly assembly = null)
        {
            StringBuilder sb = new StringBuilder();

            if (assembly == null)
            {
                assembly = System.Reflection.Assembly.GetCallingAssembly();
            }
            if (assembly != null)
            {
                Version version = assembly.GetName().Version;
                sb.Append(version.Major);
                sb.Append(".");
                sb.Append(version.Minor);
                sb.Append(".");
                sb.Append(version.Build);
                sb.Append(".");
                sb.Append(version.Revision);
            }
            return sb.ToString();
        }

        // default HDR metadata payloads
        public static readonly string DefaultHDRTemplate =
            "X-NG-metadata: " +
            "{" +
            "\"Component\":\"CDC\", " +
            "\"Version\": \"<<Version>>\", " +
            "\"PayloadSchemaVersion\": \"1.0\"," +
            "\"PayloadId\": \"<<PayloadId>>\", " +
            "\"Reason\": \"<<Reason>>\", " +
            "\"CompletionUtc\": \"<<CompletionUtc>>\", " +
            "\"OutputFormat\": \"<<OutputFormat>>\"" +
            "}";
    }
}
