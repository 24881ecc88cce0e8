using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DalvoVel.Tests
{
    /// <summary>
    /// The tool through its start on a registry, services and WMI data of the tests' own. Mono
    /// reads MONO_REGISTRY_PATH once a process and writes the registry out at its exit, so the
    /// tests share one registry folder beside the test assembly, reseed it and run in turn (one class).
    /// </summary>
    public class SCCMHealthCheckTests : IDisposable
    {
        /// <summary>
        /// Registry.SetValue and GetValue take full key names that begin with the hive name.
        /// </summary>
        const string HKLM = "HKEY_LOCAL_MACHINE\\";
        static SCCMHealthCheckTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
        }

        /// <summary>
        /// Field initializers run before the constructor body, so root already exists when the
        /// subfolders below are derived from it.
        /// </summary>
        readonly string root = NewFolder();
        readonly string output;
        readonly string ccmPath;
        readonly string data;
        readonly string wmi;

        public SCCMHealthCheckTests()
        {
            // Only named here; the run itself writes SCCMHealthCheck.xml and SCCMHealthCheck.log
            // into it.
            output = Path.Combine(root, "out");
            // The trailing separator lets SeedClient append "CcmExec.exe" directly to form the
            // service's ImagePath.
            ccmPath = Directory.CreateDirectory(Path.Combine(root, "CCM")).FullName + Path.DirectorySeparatorChar;
            data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
            Environment.SetEnvironmentVariable("SECURITY_STUB_DATA", data);
            wmi = Directory.CreateDirectory(Path.Combine(root, "wmi")).FullName;
            Environment.SetEnvironmentVariable("SECURITY_WMI_DATA", wmi);
            // Passing false keeps a missing subtree from throwing; the registry folder is shared,
            // so this removes what the previous test seeded.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.LocalMachine.DeleteSubKeyTree("System", false);
            // These statics outlive a test, so a repair test would otherwise leave repairs
            // switched on for the next one.
            GlobalDefinitions.repair = RepairOptions.None;
            Logger.LogFile = null;
            Logger.Silent = true;
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dalvovel-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// A client with its services and registry; an unhealthy one has ccmexec stopped (its key
        /// without Start and DelayedAutostart) and EnableDCOM "N".
        /// </summary>
        void SeedClient(bool healthy)
        {
            // One service per line: name, state, start mode, sharing, image and display name, with
            // only ccmexec's state changing between healthy and unhealthy.
            File.WriteAllText(Path.Combine(data, "services"),
                "winmgmt running auto shared svchost.exe Windows Management Instrumentation\n" +
                "lanmanserver running auto shared svchost.exe Server\n" +
                "rpcss running auto shared svchost.exe Remote Procedure Call (RPC)\n" +
                "bits running demand shared svchost.exe Background Intelligent Transfer Service\n" +
                "ccmexec " + (healthy ? "running" : "stopped") + " auto own CcmExec.exe SMS Agent Host\n");
            // The unhealthy seed's "N" is what makes "Check registry" fail.
            Registry.SetValue(HKLM + @"SOFTWARE\Microsoft\Ole", "EnableDCOM", healthy ? "Y" : "N");
            Registry.SetValue(HKLM + @"SOFTWARE\Microsoft\SMS\Client\Configuration\Client Properties", "Local SMS Path", ccmPath);
            foreach (string service in new[] { "winmgmt", "lanmanserver", "rpcss", "bits" })
            {
                // An int value is stored as a DWORD; the four other services get Start 2 in both
                // seeds.
                Registry.SetValue(HKLM + @"System\CurrentControlSet\Services\" + service, "Start", 2);
            }
            Registry.SetValue(HKLM + @"System\CurrentControlSet\Services\ccmexec", "ImagePath", ccmPath + "CcmExec.exe");
            // Only the healthy seed gives ccmexec a Start value; the unhealthy one also has no
            // DelayedAutostart, which the repair test expects to be written.
            if (healthy)
            {
                Registry.SetValue(HKLM + @"System\CurrentControlSet\Services\ccmexec", "Start", 2);
            }
        }

        /// <summary>
        /// The client's WMI: the repository, the client, its site and management point, and
        /// inventory cycles of yesterday.
        /// </summary>
        void SeedWmi()
        {
            // Cycles of one day ago count as recent; the overdue test overwrites one of them with
            // a date twelve days back.
            DateTime yesterday = DateTime.UtcNow.AddDays(-1);
            WriteWmiData(@"root\cimv2", "Win32_OperatingSystem", new Dictionary<string, object> { ["LastBootUpTime"] = yesterday });
            WriteWmiData(@"root\cimv2", "Win32_ComputerSystem", new Dictionary<string, object> { ["Domain"] = "CORP" });
            WriteWmiData(@"root\ccm", "SMS_Client", new Dictionary<string, object> { ["ClientVersion"] = "5.00.9106.1000" });
            // The test expects AssignedSite "P01", the part of Name after "SMS:".
            WriteWmiData(@"root\ccm", "SMS_Authority", new Dictionary<string, object> { ["Name"] = "SMS:P01", ["CurrentManagementPoint"] = "mp01.corp.example" });
            // Each InventoryActionID here is the sScheduleID that a repair run later passes to
            // SMS_Client.TriggerSchedule.
            WriteWmiData(@"root\ccm\invagt", "InventoryActionStatus",
                new Dictionary<string, object> { ["InventoryActionID"] = "{00000000-0000-0000-0000-000000000001}", ["LastCycleStartedDate"] = yesterday },
                new Dictionary<string, object> { ["InventoryActionID"] = "{00000000-0000-0000-0000-000000000002}", ["LastCycleStartedDate"] = yesterday });
        }

        /// <summary>
        /// Writes the class's instances into the WMI stand-in's data folder, DateTime values as
        /// DMTF dates marked as such.
        /// </summary>
        void WriteWmiData(string nameSpace, string className, params Dictionary<string, object>[] instances)
        {
            // Each namespace segment becomes a nested folder, so root\ccm\invagt lands in
            // wmi/root/ccm/invagt.
            string folder = Directory.CreateDirectory(Path.Combine(new[] { wmi }.Concat(nameSpace.Split('\\')).ToArray())).FullName;
            // DateTime values become {"DateTime": "yyyyMMddHHmmss.ffffff+000"} in UTC, so
            // 10:05:30.25 UTC ends in "100530.250000+000"; every other value goes through
            // JToken.FromObject.
            JArray array = new JArray(instances.Select(instance => new JObject(instance.Select(property => new JProperty(property.Key,
                property.Value is DateTime time ? new JObject(new JProperty("DateTime", time.ToUniversalTime().ToString("yyyyMMddHHmmss.ffffff") + "+000")) : JToken.FromObject(property.Value))))));
            // One file per class, rewritten on each call, so a later call replaces every instance
            // written earlier.
            File.WriteAllText(Path.Combine(folder, className + ".json"), array.ToString());
        }

        /// <summary>
        /// The ManagementClass.InvokeMethod calls that the WMI stand-in recorded.
        /// </summary>
        string InvokedMethods()
        {
            string calls = Path.Combine(wmi, "calls");
            // No calls file means nothing was invoked, which reads as an empty string.
            return File.Exists(calls) ? File.ReadAllText(calls) : string.Empty;
        }

        XmlDocument SavedResult()
        {
            XmlDocument result = new XmlDocument();
            result.Load(Path.Combine(output, "SCCMHealthCheck.xml"));
            return result;
        }

        static string Test(XmlDocument result, string description, string attribute = "TestStatus")
        {
            // Finds the HealthCheck by its TestDescription; the description sits inside single
            // quotes in the XPath, and a missing node fails the test with an exception at .Value.
            return result.SelectSingleNode("/SCCMHealthCheck/Tests/HealthCheck[@TestDescription='" + description + "']/@" + attribute).Value;
        }

        [Fact]
        public void Healthy_client_passes_every_test()
        {
            SeedClient(healthy: true);
            SeedWmi();

            // The first argument is the output folder and the rest are options; a fully healthy
            // run returns 0.
            Assert.Equal(0, Program.Main(new[] { output, "lanman", "sitecode", "silent" }));

            XmlDocument result = SavedResult();
            Assert.All(result.SelectNodes("//HealthCheck/@TestStatus").Cast<XmlAttribute>(), status => Assert.Equal("True", status.Value));
            Assert.Equal("True", result.SelectSingleNode("//OverallStatus/@Health").Value);
            Assert.Equal("P01", result.SelectSingleNode("//AgentInfo/@AssignedSite").Value);
            Assert.Equal("mp01.corp.example", result.SelectSingleNode("//AgentInfo/@ManagementPoint").Value);
            Assert.Equal("5.00.9106.1000", result.SelectSingleNode("//AgentInfo/@SCCMClientVersion").Value);
            // Yesterday's seeded inventory cycle gives a non-empty last hardware scan.
            Assert.NotEmpty(result.SelectSingleNode("//InventoryScans/@LastHWScan").Value);
        }

        [Fact]
        public void Stopped_ccmexec_and_wrong_EnableDCOM_fail_their_tests()
        {
            SeedClient(healthy: false);

            // A run with failed tests returns 1; this one passes no sitecode option and seeds no
            // WMI data.
            Assert.Equal(1, Program.Main(new[] { output, "lanman", "silent" }));

            XmlDocument result = SavedResult();
            Assert.Equal("False", Test(result, "Check CCM Service Status"));
            Assert.Equal("False", Test(result, "Check services"));
            Assert.Equal("False", Test(result, "Check registry"));
            Assert.Equal("True", Test(result, "Check admin share"));
            Assert.Equal("True", Test(result, "Check Local CCM Path"));
            // Under those conditions the assigned-site test's status comes out as an empty string
            // rather than True or False.
            Assert.Equal("", Test(result, "Check assigned site"));
            Assert.Equal("False", result.SelectSingleNode("//OverallStatus/@Health").Value);
        }

        [Fact]
        public void Repair_sets_EnableDCOM_and_starts_ccmexec_without_start_values_or_options()
        {
            SeedClient(healthy: false);
            // Both repair kinds at once, combined as flags.
            GlobalDefinitions.repair = RepairOptions.Registry | RepairOptions.Services;

            // Called directly with no failed tests and an empty map, the repair must still set the
            // registry and start the service.
            new SCCMRepair(output).RepairSccmClient("5.00.9106.1000", ccmPath, new List<FailedTest>(), new Dictionary<string, bool>());

            Assert.Equal("Y", Registry.GetValue(HKLM + @"SOFTWARE\Microsoft\Ole", "EnableDCOM", null));
            // Start 2 and DelayedAutostart 1 are written although the unhealthy seed had neither
            // value.
            Assert.Equal(2, Registry.GetValue(HKLM + @"System\CurrentControlSet\Services\ccmexec", "Start", null));
            Assert.Equal(1, Registry.GetValue(HKLM + @"System\CurrentControlSet\Services\ccmexec", "DelayedAutostart", null));
            Assert.Contains("ccmexec running", File.ReadAllText(Path.Combine(data, "services")));
        }

        [Fact]
        public void Repair_run_mends_the_client_and_triggers_both_inventories()
        {
            SeedClient(healthy: false);
            SeedWmi();

            // With "repair" and both inventory options the run returns 0, because the failed tests
            // were repaired.
            Assert.Equal(0, Program.Main(new[] { output, "repair", "hwinventory", "swinventory", "silent" }));

            XmlDocument result = SavedResult();
            Assert.Equal("Repaired", Test(result, "Check registry", "RepairResult"));
            Assert.Equal("Repaired", Test(result, "Check CCM Service Status", "RepairResult"));
            Assert.Equal("Repaired", result.SelectSingleNode("//OverallStatus/@RepairResult").Value);
            string calls = InvokedMethods();
            Assert.Contains(@"root\ccm SMS_Client TriggerSchedule sScheduleID={00000000-0000-0000-0000-000000000001}", calls);
            Assert.Contains(@"root\ccm SMS_Client TriggerSchedule sScheduleID={00000000-0000-0000-0000-000000000002}", calls);
        }

        [Fact]
        public void Overdue_inventory_alone_triggers_both_inventories_without_ccmrepair_or_WMI_rebuild()
        {
            SeedClient(healthy: true);
            SeedWmi();
            // Overwrites the seeded cycles so only the action ending in 2 is overdue, at twelve
            // days.
            WriteWmiData(@"root\ccm\invagt", "InventoryActionStatus",
                new Dictionary<string, object> { ["InventoryActionID"] = "{00000000-0000-0000-0000-000000000001}", ["LastCycleStartedDate"] = DateTime.UtcNow.AddDays(-1) },
                new Dictionary<string, object> { ["InventoryActionID"] = "{00000000-0000-0000-0000-000000000002}", ["LastCycleStartedDate"] = DateTime.UtcNow.AddDays(-12) });

            // The exit code is not checked; only the calls and the log matter here.
            Program.Main(new[] { output, "repair", "hwinventory", "swinventory", "silent" });

            string calls = InvokedMethods();
            Assert.Contains(@"root\ccm SMS_Client TriggerSchedule sScheduleID={00000000-0000-0000-0000-000000000001}", calls);
            Assert.Contains(@"root\ccm SMS_Client TriggerSchedule sScheduleID={00000000-0000-0000-0000-000000000002}", calls);
            // The log goes beside the XML in the output folder and must name neither ccmrepair.exe
            // nor wmirepair.bat.
            string log = File.ReadAllText(Path.Combine(output, "SCCMHealthCheck.log"));
            Assert.DoesNotContain("ccmrepair.exe", log);
            Assert.DoesNotContain("wmirepair.bat", log);
        }

        [Fact]
        public void Saved_result_loads_after_a_second_run()
        {
            SeedClient(healthy: false);
            // The second run writes its result over the first run's file in the same output
            // folder.
            Program.Main(new[] { output, "silent" });
            SeedClient(healthy: true);
            Program.Main(new[] { output, "silent" });

            // "Check registry" is True only if the file now loaded holds the healthy second run's
            // result.
            Assert.Equal("True", Test(SavedResult(), "Check registry"));
        }
    }
}
