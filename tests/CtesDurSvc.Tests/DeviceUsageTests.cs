using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using CtesDurSvc;
using CtesUsgSvc;
using Ixbeza.Common;
using Ixbeza.Compression;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CtesDurSvc.Tests
{
    /// <summary>
    /// The service's jobs through its own classes, joined as Program joins them, over a folder of
    /// their own (the component folder, the stand-ins' sessions file and the registry).
    /// </summary>
    public class DeviceUsageTests : IDisposable
    {
        // Beside the test assembly: Mono's registry writes its keys back when they are finalized,
        // after the tests end.
        static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        /// <summary>
        /// Runs once, before any test in the class; deleting Root removes the registry and sessions
        /// file that an earlier run left beside the assembly.
        /// </summary>
        static DeviceUsageTests()
        {
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            // Mono keeps its registry as files under Root/registry instead of its default
            // location, so the keys these tests write stay inside the data folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("SECURITY_STUB_DATA", Root);
        }

        readonly string _componentPath;
        readonly NullLog _log = new NullLog();
        readonly Clock _clock = new Clock();

        public DeviceUsageTests()
        {
            // xUnit builds a new instance for each test case, so every test gets its own GUID
            // folder, here kept with a trailing separator.
            _componentPath = Path.Combine(Root, Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(_componentPath);
            // The field is static, so every class reading Constants in this process now sees this
            // test's folder until the next test instance replaces it.
            typeof(Constants).GetField("_componentPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, _componentPath);
            // Resets the private policy-path field to null along with the new component path.
            typeof(Constants).GetField("_componentPolicyPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public void Dispose()
        {
            // Only this test's folder goes; the registry and sessions file under Root stay until
            // the next run's static constructor.
            Directory.Delete(_componentPath, true);
        }

        static void SetSessions(string line)
        {
            // Writes exactly one session line, replacing any earlier one; with the line used here,
            // events report the user as "WORKGROUP\alice", taken from its fifth and sixth fields.
            File.WriteAllText(Path.Combine(Root, "sessions"), line + "\n");
        }

        /// <summary>
        /// A new PolicyConfig on each call, so a test that makes several sees only what is kept in
        /// the policy file and the registry, not state held by an earlier instance.
        /// </summary>
        PolicyConfig NewPolicyConfig()
        {
            var fileSystem = new FileSystemUtils(_log);
            return new PolicyConfig(_log, new FileSystemPolicyStorage(_log, fileSystem), new RegistryUtils(_log), new HashUtils());
        }

        DeviceUsage NewDeviceUsage()
        {
            var fileSystem = new FileSystemUtils(_log);
            var regUtils = new RegistryUtils(_log);
            var sessions = new SessionManagement(_log);
            // The same SessionManagement instance goes to both UserSidHelpers and DeviceUsage, and
            // the test clock goes to both the report factory and DeviceUsage, so report times
            // follow _clock.Now.
            var deviceUsage = new DeviceUsage(_log, regUtils, new UserSidHelpers(regUtils, sessions), new MonitorIpChange(_log), new JSONLib(),
                sessions, new ProcessUtils(_log), fileSystem, new UsageReportFactory(_clock), _clock, new CompressionUtils(_log, fileSystem), NewPolicyConfig());
            // A failed Init stops the test here rather than in a later, less clear assertion.
            Assert.True(deviceUsage.Init());
            return deviceUsage;
        }

        UsageReport ReadReport(DateTime day)
        {
            // Reports are named yyyyMMdd.json in Constants.TempPath; a clock on 5 March 2026 reads
            // "20260305.json".
            var json = File.ReadAllText(Path.Combine(Constants.TempPath, day.ToString("yyyyMMdd") + ".json"));
            return new JSONLib().FromJsonToObject<UsageReport>(json);
        }

        [Theory]
        [InlineData("unlocked", 1)]
        [InlineData("locked", 0)]
        public void CollectUsage_AddsAMinuteToTheHourOnlyForAnActiveUnlockedSession(string lockState, int minutes)
        {
            SetSessions("1 active " + lockState + " local alice WORKGROUP Console");
            _clock.Now = new DateTime(2026, 3, 5, 10, 30, 0);
            var deviceUsage = NewDeviceUsage();

            // One collection at 10:30 must give the hour-10 entry one minute when unlocked and
            // zero when locked.
            deviceUsage.CollectUsage(_clock.Now);

            // Single() also asserts that the report holds exactly one hour entry.
            var entry = ReadReport(_clock.Now).usage.Single();
            Assert.Equal(10, entry.hour);
            Assert.Equal(minutes, entry.minutesInUse);
        }

        [Fact]
        public void Service_RecordsSessionAndPowerEventsIntoTheReport()
        {
            SetSessions("1 active unlocked local alice WORKGROUP Console");
            _clock.Now = new DateTime(2026, 3, 5, 10, 0, 0);
            var service = new Service(_log, NewDeviceUsage(), NewPolicyConfig(), _clock);

            // SessionChangeDescription has no public constructor, so reflection calls its
            // non-public one with reason SessionLock and session 1, the session written above.
            service.SessionChange((SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { SessionChangeReason.SessionLock, 1 }, null));
            service.PowerEvent(PowerBroadcastStatus.Suspend);

            var events = ReadReport(_clock.Now).events;
            // Events appear in the order the handlers were called: the lock first, then the
            // suspend mapped to sleep.
            Assert.Equal(new[] { UsageEventTypes.sessionLock, UsageEventTypes.sleep }, events.Select(e => e.eventType).ToArray());
            Assert.Equal("WORKGROUP\\alice", events[0].userName);
        }

        [Fact]
        public void RecordEvent_CollapsesSleepsAndWakesWithinTheSleepWakeDelay()
        {
            SetSessions("1 active unlocked local alice WORKGROUP Console");
            _clock.Now = new DateTime(2026, 3, 5, 10, 0, 0);
            var deviceUsage = NewDeviceUsage();

            // Trace with the policy in effect here: sleep at 0 s is kept, the wake at 60 s is
            // dropped, the sleep at 120 s is kept with skippedWakes "1", and the wake at 1000 s is
            // kept.
            deviceUsage.RecordEvent(_clock.Now, UsageEventTypes.sleep);
            deviceUsage.RecordEvent(_clock.Now.AddSeconds(60), UsageEventTypes.wake);
            deviceUsage.RecordEvent(_clock.Now.AddSeconds(120), UsageEventTypes.sleep);
            deviceUsage.RecordEvent(_clock.Now.AddSeconds(1000), UsageEventTypes.wake);

            var events = ReadReport(_clock.Now).events;
            Assert.Equal(new[] { UsageEventTypes.sleep, UsageEventTypes.sleep, UsageEventTypes.wake }, events.Select(e => e.eventType).ToArray());
            // skippedWakes is carried as a string, counting the one wake dropped between the two
            // sleeps.
            Assert.Equal("1", events[1].skippedWakes);
            Assert.Equal("WORKGROUP\\alice", events[2].userName);
        }

        [Fact]
        public void DayTurnover_ZipsYesterdaysReportIntoTheOutbox()
        {
            SetSessions("1 active unlocked local alice WORKGROUP Console");
            // 23:59 on the 4th, then 00:00:30 on the 5th: the second collection crosses midnight
            // and turns the day over.
            var yesterday = new DateTime(2026, 3, 4, 23, 59, 0);
            _clock.Now = yesterday;
            var deviceUsage = NewDeviceUsage();
            deviceUsage.CollectUsage(_clock.Now);

            _clock.Now = new DateTime(2026, 3, 5, 0, 0, 30);
            deviceUsage.CollectUsage(_clock.Now);

            // The outbox zip takes "DUR" plus the finished day's yyyyMMdd.
            var zip = Path.Combine(Constants.OutboxPath, "DUR20260304.zip");
            Assert.True(File.Exists(zip));
            // The finished day's JSON must be gone from the temp folder once it is zipped.
            Assert.False(File.Exists(Path.Combine(Constants.TempPath, "20260304.json")));
            // Inside the zip, the entry keeps the JSON file's own name.
            var json = new CompressionUtils(_log, new FileSystemUtils(_log)).DecompressZipEntryToString(zip, "20260304.json");
            var report = new JSONLib().FromJsonToObject<UsageReport>(json);
            Assert.Equal(yesterday.Date, report.reportDate.Date);
            // The minute collected at 23:59 stays in the finished day's hour-23 entry.
            Assert.Equal(1, report.usage.Single(u => u.hour == 23).minutesInUse);
            // The new day's report starts with a single entry, for hour 0.
            Assert.Equal(0, ReadReport(_clock.Now).usage.Single().hour);
        }

        [Fact]
        public void CheckForUpdatedPolicy_AppliesAChangedPolicyAndKeepsItsHashUnderTheServiceKey()
        {
            // Creates the service key up front so it exists before any policy check runs.
            Registry.LocalMachine.CreateSubKey(Constants.ServiceRegKey).Close();
            Directory.CreateDirectory(Constants.ComponentPath);
            File.WriteAllText(Constants.ComponentPolicyPath, "{\"SleepWakeDelay\":100}");
            // The first check records the hash of the policy with delay 100.
            NewPolicyConfig().CheckForUpdatedPolicy();

            File.WriteAllText(Constants.ComponentPolicyPath, "{\"SleepWakeDelay\":200}");
            var policyConfig = NewPolicyConfig();
            // A fresh instance still reports the change, so detection rests on the stored hash,
            // not on state in memory.
            Assert.True(policyConfig.CheckForUpdatedPolicy());
            Assert.Equal(200, policyConfig.CurrentPolicy.SleepWakeDelay);
            Assert.False(policyConfig.CurrentPolicy.IsDefault);

            // The stored value must equal the file's SHA-256 as FileSystemUtils computes it.
            var hash = new FileSystemUtils(_log).FileHash(Constants.ComponentPolicyPath, HashType.Sha256);
            using (var key = Registry.LocalMachine.OpenSubKey(Constants.ServiceRegKey))
            {
                Assert.Equal(hash, key.GetValue(Constants.LastPolicyHashKeyName));
            }
            // A third instance with an unchanged file and stored hash reports no update.
            Assert.False(NewPolicyConfig().CheckForUpdatedPolicy());
        }

        /// <summary>
        /// Exposes ServiceMain's protected OnSessionChange and OnPowerEvent so tests can call them
        /// directly.
        /// </summary>
        class Service : ServiceMain
        {
            public Service(ILogService log, IDeviceUsage deviceUsage, IPolicyConfig policyConfig, IDateTimeUtils clock)
                : base(log, deviceUsage, policyConfig, clock) { }
            public void SessionChange(SessionChangeDescription description) => OnSessionChange(description);
            public void PowerEvent(PowerBroadcastStatus status) => OnPowerEvent(status);
        }

        /// <summary>
        /// Now is a settable field; with Kind Unspecified, ToUniversalTime treats it as local time,
        /// and boot time is always one hour before it.
        /// </summary>
        class Clock : IDateTimeUtils
        {
            public DateTime Now;
            public DateTime CurrentTimeUtc => Now.ToUniversalTime();
            public DateTime CurrentTimeLocal => Now;
            public DateTime LastSystemBootTimeUtc => Now.ToUniversalTime().AddHours(-1);
            /// <summary>
            /// "o" is the round-trip format, which does not depend on culture.
            /// </summary>
            public string GetDateTimeIso8601(DateTime date_time) => date_time.ToString("o");
            public string GetDateTimeIso8601(DateTime date_time, System.Globalization.CultureInfo ci) => date_time.ToString("o", ci);
        }

        /// <summary>
        /// Drops every message while reporting Debug as the current level.
        /// </summary>
        class NullLog : ILogService
        {
            public void Log(LogLevel logLevel, string message, params object[] args) { }
            public void Log(LogLevel logLevel, string message) { }
            public void SetLogLevel(LogLevel logLevel) { }
            public int GetCurrentLogLevel() => (int)LogLevel.Debug;
            public bool IsConsole { get; set; }
        }
    }
}
