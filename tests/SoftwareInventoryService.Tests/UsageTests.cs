/*
 * Covers application usage, the has-run watcher and the collection of unregistered applications.
 * Part of it builds single objects with a settable Clock; the rest resolves the service graph,
 * starts a copied /bin/sleep process and polls the outbox. The static constructor reuses
 * ServiceTests' registry, data folder and component path. Each test redirects console output so
 * log lines can be checked, and Dispose kills the started process, clears the outbox and temp
 * folders, and deletes the scan, has-run and policy files. WriteLastScan supplies the correlated
 * last scan that links an executable path to an application, and WaitFor polls for asynchronous
 * results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Ixbeza.Common;
using Ixbeza.Compression;
using Newtonsoft.Json.Linq;
using SoftwareInventoryLib;
using Xunit;

namespace SoftwareInventoryService.Tests
{
    /// <summary>
    /// Application usage, has-run and unregistered applications, through the service's graph on
    /// the component folder, registry and stand-in data of ServiceTests.
    /// </summary>
    public class UsageTests : IDisposable
    {
        static UsageTests()
        {
            RuntimeHelpers.RunClassConstructor(typeof(ServiceTests).TypeHandle);
        }

        readonly StringWriter console = new StringWriter();
        readonly TextWriter oldConsole = Console.Out;
        /// <summary>
        /// Only the latest process from StartExecutable is tracked, and Dispose kills it.
        /// </summary>
        Process started;

        public UsageTests()
        {
            Directory.CreateDirectory(Constants.ComponentPath);
            Console.SetOut(console);
        }

        public void Dispose()
        {
            Console.SetOut(oldConsole);
            if (started != null && !started.HasExited)
            {
                started.Kill();
                // Waits at most five seconds for the killed process to exit.
                started.WaitForExit(5000);
            }
            foreach (var folder in new[] { Constants.OutboxPath, Constants.TempPath })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            foreach (var file in new[] { "LastScan.json", "HasRunData.json", "policy_configuration.json" })
            {
                File.Delete(Path.Combine(Constants.ComponentPath, file));
            }
        }

        /// <summary>
        /// A clock that the test moves forward by hand. Boot time always equals the current time,
        /// and the ISO formatting methods throw, so any call to them fails the test.
        /// </summary>
        class Clock : IDateTimeUtils
        {
            public DateTime Now = new DateTime(2026, 12, 14, 9, 5, 0, DateTimeKind.Utc);
            public DateTime CurrentTimeUtc => Now;
            public DateTime CurrentTimeLocal => Now.ToLocalTime();
            public DateTime LastSystemBootTimeUtc => Now;
            public string GetDateTimeIso8601(DateTime date_time) => throw new NotImplementedException();
            public string GetDateTimeIso8601(DateTime date_time, System.Globalization.CultureInfo ci) => throw new NotImplementedException();
        }

        static T FieldOf<T>(ServiceMain service, string name)
        {
            // The service keeps its collaborators in private fields, read here by name.
            return (T)typeof(ServiceMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
        }

        /// <summary>
        /// The service with the policy read.
        /// </summary>
        ServiceMain ServiceWithPolicy(string policyJson)
        {
            ServiceTests.WritePolicy(policyJson);
            var service = ServiceTests.BuildContainer(new SngLogService()).Resolve<ServiceMain>();
            // Reads the policy file once, so the service works with this policy without
            // ServiceInit.
            FieldOf<IPolicyConfig>(service, "_policyConfig").CheckForUpdatedPolicy();
            return service;
        }

        /// <summary>
        /// Starts a copy of sleep as tool.exe in a new folder under folder.
        /// </summary>
        string StartExecutable(string folder)
        {
            // A new GUID-named folder for each call keeps two executables from colliding; the file
            // is always named tool.exe.
            var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(Constants.ComponentPath, folder, Guid.NewGuid().ToString("N"))).FullName, "tool.exe");
            File.Copy("/bin/sleep", exe, true);
            // Runs for 30 seconds, enough to outlast the polling.
            started = Process.Start(exe, "30");
            return exe;
        }

        /// <summary>
        /// A correlated last full scan in which the application "Tool" holds exe, read at the
        /// service's start.
        /// </summary>
        static void WriteLastScan(string exe)
        {
            // The path is lowercased, and JsonConvert.ToString escapes it and adds the quotes;
            // hasCorrelated true marks the scan as one the service can match executables against.
            File.WriteAllText(Path.Combine(Constants.ComponentPath, "LastScan.json"), "{\"hasCorrelated\": true, \"applications\": [{\"name\": \"Tool\", \"publisher\": \"Tools Inc\", " +
                "\"evidence\": {\"fileSystem\": {\"files\": [{\"path\": " + Newtonsoft.Json.JsonConvert.ToString(exe.ToLower()) + "}]}}}]}");
        }

        static JObject[] ReadOutboxPayloads(string name)
        {
            var logger = new SngLogService();
            // Matches only zips named with the given prefix and an underscore, for example
            // app_usage_*.zip.
            var zips = Directory.Exists(Constants.OutboxPath) ? Directory.GetFiles(Constants.OutboxPath, name + "_*.zip") : new string[0];
            return zips.Select(zip => JObject.Parse(new CompressionUtils(logger, new FileSystemUtils(logger)).DecompressZipEntryToString(zip))).ToArray();
        }

        static void WaitFor(Func<bool> condition)
        {
            // Up to 100 tries 100 ms apart, about ten seconds; the final Assert checks once more,
            // so a timeout fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        [Fact]
        public void Monitor_SumsAnHourOfTwoMetricsIntoOneSummary()
        {
            var logger = new SngLogService();
            var clock = new Clock();
            var processUtils = new ProcessUtils(logger);
            var sessions = new SessionManagement(logger);
            var app = new Application(logger, new HashUtils(), null) { Name = "Demo" };
            int pid = Process.GetCurrentProcess().Id;
            // Only the logger and the clock are supplied; the other collaborators are null.
            var monitor = new ApplicationMonitor(logger, null, null, null, clock);
            // Both samples are added under the same hour, so they must merge into one summary.
            var hour = new DateTime(2026, 12, 14, 9, 0, 0, DateTimeKind.Local);

            var main = new ApplicationMetric(logger, processUtils, clock, sessions, "demo.exe", pid, 1, "c:\\demo\\demo.exe", app, "WORKGROUP\\alice", true);
            clock.Now = clock.Now.AddSeconds(10);
            // Created ten seconds after the main metric, so when the clock reaches +30 s the main
            // executable has 30 s and the helper 20 s.
            var helper = new ApplicationMetric(logger, processUtils, clock, sessions, "helper.exe", pid, 1, "c:\\demo\\helper.exe", app, "WORKGROUP\\alice", true);
            clock.Now = clock.Now.AddSeconds(20);
            main.UpdateMetrics();
            helper.UpdateMetrics();
            monitor.AddUsage(hour, new[] { main, helper });

            // After the reset, 15 more seconds give each executable 15 s, for totals of 45 s and
            // 35 s.
            main.ResetMetricTimes();
            helper.ResetMetricTimes();
            clock.Now = clock.Now.AddSeconds(15);
            main.UpdateMetrics();
            helper.UpdateMetrics();
            monitor.AddUsage(hour, new[] { main, helper });

            // The payload is a private field of the monitor.
            var report = ((ApplicationUsagePayload)typeof(ApplicationMonitor).GetField("_usagePayload", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor)).AppUsageReport;
            var entry = Assert.Single(Assert.Single(report).Usage);
            Assert.Equal(app.Id, entry.AppId);
            Assert.Equal("WORKGROUP\\alice", entry.User);
            // The application total is 45, not the 80 of both executables added together.
            Assert.Equal(45, entry.TotalSecs);
            Assert.Equal(new[] { 45.0, 35.0 }, entry.Executables.Select(e => e.TotalSecs));
            // Each executable has two samples, one from each AddUsage call.
            Assert.All(entry.Executables, e => Assert.Equal(2, e.NumSamples));
        }

        [Fact]
        public void SessionLock_ReachesTheMonitor()
        {
            var service = ServiceWithPolicy("{\"EnableApplicationUsage\": true}");
            Assert.True(service.CanHandleSessionChangeEvent);
            Assert.True(service.CanShutdown);
            // SessionChangeDescription has no public constructor, so one is built through
            // reflection for a lock of session 1.
            var change = (SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription), BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new object[] { SessionChangeReason.SessionLock, 1 }, null);

            typeof(ServiceMain).GetMethod("OnSessionChange", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { change });

            Assert.Contains("Info: ApplicationMonitor: session change SessionLocked", console.ToString());
            Assert.DoesNotContain("failed", console.ToString());
        }

        [Fact]
        public void Watcher_MarksAnExecutableAsRunOnceItsProcessIsSeen()
        {
            var service = ServiceWithPolicy("{\"EnableHasRun\": true, \"ApplicationMetricIntervalMs\": 200}");
            var hasRunData = FieldOf<HasRunData>(service, "_hasRunData");
            var watcher = FieldOf<IApplicationWatcher>(service, "_applicationWatcher");
            var exe = StartExecutable("hasrun");
            // The record is added with a lowercased path and HasRun false; the lookup below uses
            // the path as started, which contains the uppercase SNG folder.
            hasRunData.HasRunDataAddOrUpdate(exe.ToLower(), false);

            watcher.Start();
            try
            {
                // Passes only when the lookup matches the lowercased key and the watcher has
                // flagged the record as run.
                WaitFor(() => hasRunData.HasRunDataTryGet(exe, out HasRunRecord record) && record.HasRun);
                // The has-run data is also written to HasRunData.json in the component folder.
                WaitFor(() => File.ReadAllText(Path.Combine(Constants.ComponentPath, "HasRunData.json")).Contains("\"HasRun\": true"));
            }
            finally
            {
                watcher.Stop();
            }
        }
    
        [Fact]
        public void UsageFlush_QueuesAnAppUsagePayloadOfTheApplicationRun()
        {
            // The process starts before the last scan and the service, so it is already running at
            // the first check.
            var exe = StartExecutable("tool");
            WriteLastScan(exe);
            var policy = "{\"EnableApplicationUsage\": true, \"EnableApplicationMetrics\": true, \"ApplicationMetricIntervalMs\": 200, " +
                "\"AppUsagePayloadFlushIntervalSecs\": 1, \"MaxMissedFullScanIntervals\": 0, \"PlatformWindows\": {\"UsageMonitorCheckIntervalSec\": 1}}";
            var service = ServiceWithPolicy(policy);

            // The first collection may come right after the process was seen, with no runtime yet.
            Func<JObject> withRuntime = () => ReadOutboxPayloads("app_usage").FirstOrDefault(p => (double?)p.SelectToken("AppUsageReport[0].Usage[0].Executables[0].TotalSecs") > 0);

            // Starts the service's timers and watcher with the policy read above.
            service.ServiceInit();
            try
            {
                WaitFor(() => withRuntime() != null);

                // A change of the metrics setting restarts the watcher; a later change of another
                // setting leaves it running.
                var policyCheck = typeof(ServiceMain).GetMethod("_policyCheckTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance);
                ServiceTests.WritePolicy(policy.Replace("\"EnableApplicationMetrics\": true", "\"EnableApplicationMetrics\": false"));
                policyCheck.Invoke(service, new object[] { null, null });
                ServiceTests.WritePolicy(policy.Replace("\"EnableApplicationMetrics\": true", "\"EnableApplicationMetrics\": false").Replace("\"AppUsagePayloadFlushIntervalSecs\": 1", "\"AppUsagePayloadFlushIntervalSecs\": 2"));
                policyCheck.Invoke(service, new object[] { null, null });
                // Two start lines are expected: one from ServiceInit and one restart after the
                // metrics setting changed; the flush-interval change adds none.
                Assert.Equal(2, Regex.Matches(console.ToString(), "ApplicationWatcher: starting").Count);
            }
            finally
            {
                // Runs in finally, so the timers and watcher stop even when an assertion fails.
                typeof(ServiceMain).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            }

            var payload = withRuntime();
            // The usage payload names the application from the last scan that holds the running
            // executable.
            Assert.Equal("Tool", (string)Assert.Single(payload["Applications"])["Name"]);
            Assert.Equal(exe.ToLower(), (string)payload.SelectToken("AppUsageReport[0].Usage[0].Executables[0].Path"));
            // The header beside the zip tags the payload with the app_usage sub-feature.
            Assert.Contains("\"SubFeature\":\"app_usage\"", File.ReadAllText(Directory.GetFiles(Constants.OutboxPath, "app_usage_*.hdr").First()));
        }

        [Fact]
        public void Watcher_CollectsAnExecutableOfNoApplication_AndQueuesItAsUnregistered()
        {
            // The last scan names a tool.exe path that no process runs from, so the executable
            // started next belongs to no application.
            WriteLastScan(Path.Combine(Constants.ComponentPath, "tool", "tool.exe"));
            var exe = StartExecutable("loose");
            var service = ServiceWithPolicy("{\"EnableUnregisteredAppCollection\": true, \"ApplicationMetricIntervalMs\": 200, " +
                "\"UnregisteredAppPayloadFlushIntervalSecs\": 1, \"MaxMissedFullScanIntervals\": 0}");

            service.ServiceInit();
            try
            {
                // The payload prefix is spelled "uregistered_apps", as the service names its
                // files.
                WaitFor(() => ReadOutboxPayloads("uregistered_apps").Any());
            }
            finally
            {
                typeof(ServiceMain).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            }

            var files = ReadOutboxPayloads("uregistered_apps")[0]["Applications"].SelectMany(a => a["Evidence"]["FileSystem"]["Files"]);
            var file = files.Single(f => (string)f["Path"] == exe.ToLower());
            // The reported size matches the executable's size on disk.
            Assert.Equal(new FileInfo(exe).Length, (long)file["Size"]);
        }
    }
}
