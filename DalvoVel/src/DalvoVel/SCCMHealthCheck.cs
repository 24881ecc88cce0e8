/*
 * Runs the SCCM client health tests and records them in the result XML. The constructor loads the
 * template into an XmlParser. Check_Client_info then gathers each test as an SCCMTest
 * (description, passed text, details, repair name) from WMI queries, registry values and service
 * states. It writes status and details for each test, rebuilds failedTests from the tests whose
 * status is "False", and fills the OverallStatus, AgentInfo and InventoryScans values. Query,
 * ToUtc and IsRunning are the shared probes, and CheckInventory adds the two inventory tests.
 * SCCMClientVersion and CCMInstallPath are filled along the way for the repair step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace DalvoVel
{
    /// <summary>
    /// Checks the health of the SCCM client: runs the tests of the result template, records each
    /// into the XmlParser with the client's AgentInfo and InventoryScans, and keeps the failed ones.
    /// </summary>
    public class SCCMHealthCheck
    {
        /// <summary>
        /// An inventory whose last cycle started longer ago than this is overdue.
        /// </summary>
        const int INVENTORY_MAX_AGE_DAYS = 7;
        /// <summary>
        /// Matched against InventoryActionID in root\ccm\invagt to pick the hardware inventory
        /// cycle; SW_INVENTORY_ID does the same for software.
        /// </summary>
        const string HW_INVENTORY_ID = "{00000000-0000-0000-0000-000000000001}";
        const string SW_INVENTORY_ID = "{00000000-0000-0000-0000-000000000002}";
        /// <summary>
        /// Used both to write UTC times and, in CheckInventory, to parse them back, so the two uses
        /// must stay identical.
        /// </summary>
        const string TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Created and loaded from the template in the constructor; callers use it after the check
        /// to save or compare results.
        /// </summary>
        public XmlParser parser;
        /// <summary>
        /// Rebuilt on each Check_Client_info call; each entry carries the repair name its test
        /// named.
        /// </summary>
        public List<FailedTest> failedTests = new List<FailedTest>();
        /// <summary>
        /// Both are filled by Check_Client_info and stay empty until it runs, or when the value is
        /// not found.
        /// </summary>
        public string SCCMClientVersion = string.Empty;
        public string CCMInstallPath = string.Empty;

        public SCCMHealthCheck(string outputDir)
        {
            parser = new XmlParser(outputDir);
            parser.loadXMLTemplate();
        }

        /// <summary>
        /// Runs the tests; true when none failed. The admin share (lanmanserver) is checked only with
        /// lanman, the assigned site code only with sitecodeCheck; a test not run keeps an empty status.
        /// </summary>
        public bool Check_Client_info(bool lanman, bool sitecodeCheck)
        {
            // Tests are recorded in the order they are added here.
            List<SCCMTest> tests = new List<SCCMTest>();
            string state;

            // A null result, from an exception or no instance, fails the WMI test with the reason
            // from error; LastBootUpTime is reused at the end.
            ManagementBaseObject os = Query(@"root\cimv2", "SELECT LastBootUpTime FROM Win32_OperatingSystem", out string error);
            tests.Add(new SCCMTest("Check WMI", (os != null).ToString(), os != null ? "WMI responds" : "WMI query failed: " + error, "RepairWMI"));
            // Only Domain is used later, with an empty fallback; this query's error is overwritten
            // before it is ever read.
            ManagementBaseObject computer = Query(@"root\cimv2", "SELECT Domain FROM Win32_ComputerSystem", out error);

            if (lanman)
            {
                bool shared = IsRunning("lanmanserver", out state);
                tests.Add(new SCCMTest("Check admin share", shared.ToString(), "lanmanserver: " + state, "RepairAdminShare"));
            }
            else
            {
                // An empty status is neither True nor False, so a disabled test is never counted
                // as failed or repaired.
                tests.Add(new SCCMTest("Check admin share", string.Empty, "ADMIN$ check disabled", "RepairAdminShare"));
            }

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\SMS\Client\Configuration\Client Properties"))
            {
                // A missing key (null) or a non-string value both give an empty path.
                CCMInstallPath = key?.GetValue("Local SMS Path") as string ?? string.Empty;
            }
            // Fails both when the value is absent and when it names a folder that does not exist.
            bool pathFound = CCMInstallPath.Length > 0 && Directory.Exists(CCMInstallPath);
            tests.Add(new SCCMTest("Check Local CCM Path", pathFound.ToString(), pathFound ? CCMInstallPath : "CCM path not found: " + CCMInstallPath, "RepairSCCM"));

            ManagementBaseObject client = Query(@"root\ccm", "SELECT ClientVersion FROM SMS_Client", out error);
            // A missing namespace, instance or property leaves the version empty. That fails this
            // test and also turns off the bits skip below.
            SCCMClientVersion = client?["ClientVersion"]?.ToString() ?? string.Empty;
            tests.Add(new SCCMTest("Check client version", (SCCMClientVersion.Length > 0).ToString(),
                SCCMClientVersion.Length > 0 ? SCCMClientVersion : "No client version: " + error, "RepairSCCM"));

            ManagementBaseObject authority = Query(@"root\ccm", "SELECT Name, CurrentManagementPoint FROM SMS_Authority", out error);
            // Empty when SMS_Authority cannot be read, which fails the test with the query's
            // error.
            string managementPoint = authority?["CurrentManagementPoint"]?.ToString() ?? string.Empty;
            tests.Add(new SCCMTest("Check client variables", (managementPoint.Length > 0).ToString(),
                managementPoint.Length > 0 ? "Management point " + managementPoint : "No management point: " + error, "RepairSCCM"));

            // The authority is named "SMS:" and the site code.
            string site = authority?["Name"]?.ToString() ?? string.Empty;
            // For example, "SMS:ABC" becomes "ABC", with the prefix matched ignoring case; a name
            // without the prefix is kept whole.
            site = site.StartsWith("SMS:", StringComparison.OrdinalIgnoreCase) ? site.Substring(4) : site;
            // The site is computed either way, because AgentInfo AssignedSite is written even when
            // its test is disabled.
            if (sitecodeCheck)
            {
                tests.Add(new SCCMTest("Check assigned site", (site.Length > 0).ToString(), site.Length > 0 ? "Assigned site " + site : "No assigned site", "RepairSCCM"));
            }
            else
            {
                tests.Add(new SCCMTest("Check assigned site", string.Empty, "Site code check disabled", "RepairSCCM"));
            }

            bool ccmexec = IsRunning("ccmexec", out state);
            tests.Add(new SCCMTest("Check CCM Service Status", ccmexec.ToString(), "ccmexec: " + state, "RepairServices"));

            // The services that RepairServices sets to automatic start and starts.
            string failedServices = string.Empty;
            // Each listed service must be running and have Start 2, the automatic start the
            // details text names. Any service that is not is appended to failedServices.
            foreach (string servicename in "winmgmt lanmanserver rpcss bits ccmexec".Split(' '))
            {
                // bits is not checked when the client version starts with a digit above '4'. For
                // example, "5.00.9040" skips it, while an empty version keeps it.
                if ((SCCMClientVersion.Length > 0) && (servicename == "bits") && (SCCMClientVersion[0] > '4')) continue;
                // Without lanman, the Server service is left out here as well as from the admin
                // share test.
                if ((lanman == false) && (servicename == "lanmanserver")) continue;

                object start;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\" + servicename))
                {
                    // Null when the service key or its Start value is missing, which then fails
                    // the Equals check.
                    start = key?.GetValue("Start");
                }
                // Equals(start, 2) matches only a boxed int 2, the type a DWORD value comes back
                // as. For example, a stopped bits with Start 3 adds "bits (Stopped, Start 3) ".
                if (!IsRunning(servicename, out state) || !Equals(start, 2))
                {
                    failedServices += servicename + " (" + state + ", Start " + start + ") ";
                }
            }
            // Trim drops the trailing space left by the last appended entry.
            tests.Add(new SCCMTest("Check services", (failedServices.Length == 0).ToString(),
                failedServices.Length == 0 ? "All services automatic and running" : "Not automatic or not running: " + failedServices.Trim(), "RepairServices"));

            string enableDCOM;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Ole"))
            {
                // The value must be the string "Y"; a missing key or value gives null and prints
                // "EnableDCOM = " with nothing after it.
                enableDCOM = key?.GetValue("EnableDCOM") as string;
            }
            tests.Add(new SCCMTest("Check registry", (enableDCOM == "Y").ToString(), "EnableDCOM = " + enableDCOM, "RepairRegistry"));

            // Each call appends one test and returns the last start time text for InventoryScans.
            string lastHWScan = CheckInventory(tests, "Check hardware inventory", HW_INVENTORY_ID, "TriggerHWInventory");
            string lastSWScan = CheckInventory(tests, "Check software inventory", SW_INVENTORY_ID, "TriggerSWInventory");

            // Cleared first, so a repeated call on the same instance lists only this run's
            // failures.
            failedTests.Clear();
            foreach (SCCMTest test in tests)
            {
                // Status and details are written for every test, including disabled ones whose
                // status is empty.
                parser.UpdateItemRepairResult(test.description, "TestStatus", test.passed);
                parser.UpdateItemRepairResult(test.description, "TestResultDetails", XmlParser.ValidateXml(test.details));
                // Against the result saved before a repair: a test that failed then is now repaired or not.
                if (parser.GetItemValue(test.description, "TestStatus") == bool.FalseString)
                {
                    parser.UpdateItemRepairResult(test.description, "RepairResult", test.passed == bool.TrueString ? "Repaired" : "Failed");
                }
                // Only the text "False" counts as failed, so a disabled test never lands in
                // failedTests.
                if (test.passed == bool.FalseString)
                {
                    failedTests.Add(new FailedTest(test));
                }
            }

            bool healthy = failedTests.Count == 0;
            parser.UpdateOverallRepairResult("OverallStatus", "Health", healthy.ToString());
            // The invariant culture keeps the timestamp text the same on every locale.
            parser.UpdateOverallRepairResult("OverallStatus", "ClientTimestampUTC", DateTime.UtcNow.ToString(TIME_FORMAT, CultureInfo.InvariantCulture));
            // Empty when the first WMI query returned nothing.
            parser.UpdateOverallRepairResult("OverallStatus", "LastRebootUTC", ToUtc(os?["LastBootUpTime"]));
            parser.UpdateOverallRepairResult("AgentInfo", "CCMInstallPath", CCMInstallPath);
            parser.UpdateOverallRepairResult("AgentInfo", "AssignedSite", site);
            parser.UpdateOverallRepairResult("AgentInfo", "ManagementPoint", managementPoint);
            parser.UpdateOverallRepairResult("AgentInfo", "SCCMClientVersion", SCCMClientVersion);
            parser.UpdateOverallRepairResult("AgentInfo", "Domain", computer?["Domain"]?.ToString() ?? string.Empty);
            parser.UpdateOverallRepairResult("InventoryScans", "LastHWScan", lastHWScan);
            parser.UpdateOverallRepairResult("InventoryScans", "LastSoftwareScan", lastSWScan);
            Logger.Log("Client health: " + healthy);
            return healthy;
        }

        /// <summary>
        /// Adds the test of one inventory cycle and returns when it last started (UTC), or empty.
        /// </summary>
        private static string CheckInventory(List<SCCMTest> tests, string description, string inventoryId, string fixcall)
        {
            // The action ID is concatenated into the WQL text; only the two constant IDs are
            // passed in.
            ManagementBaseObject status = Query(@"root\ccm\invagt",
                "SELECT LastCycleStartedDate FROM InventoryActionStatus WHERE InventoryActionID = '" + inventoryId + "'", out string error);
            // Empty when the query fails or the property is null.
            string last = ToUtc(status?["LastCycleStartedDate"]);
            // The text is parsed back with the TIME_FORMAT that ToUtc wrote. The comparison is
            // strict: a cycle started 8 days ago, or exactly 7 days ago, fails, while 6 days
            // passes.
            bool recent = last.Length > 0 && DateTime.UtcNow - DateTime.ParseExact(last, TIME_FORMAT, CultureInfo.InvariantCulture) < TimeSpan.FromDays(INVENTORY_MAX_AGE_DAYS);
            tests.Add(new SCCMTest(description, recent.ToString(), last.Length > 0 ? "Last cycle started " + last + " UTC" : "No inventory cycle: " + error, fixcall));
            return last;
        }

        /// <summary>
        /// The first instance the query returns, or null with the reason in error.
        /// </summary>
        private static ManagementBaseObject Query(string scope, string query, out string error)
        {
            // Stays "no instance" when the query runs but returns nothing, so a null result always
            // comes with a reason.
            error = "no instance";
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementBaseObject result in results)
                    {
                        // Only the first instance is returned; any further ones are ignored.
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a bad namespace or no access, is reported through the
                // message instead of being thrown.
                error = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// A WMI (DMTF) date as UTC text, or empty when there is none.
        /// </summary>
        private static string ToUtc(object dmtfDate)
        {
            // The converted time is turned to UTC and written with TIME_FORMAT in the invariant
            // culture, the form CheckInventory parses back.
            return dmtfDate == null ? string.Empty : ManagementDateTimeConverter.ToDateTime(dmtfDate.ToString()).ToUniversalTime().ToString(TIME_FORMAT, CultureInfo.InvariantCulture);
        }

        private static bool IsRunning(string servicename, out string state)
        {
            try
            {
                // Reading Status throws for a service that cannot be queried, such as one not
                // installed; its message becomes the state.
                state = new ServiceController(servicename).Status.ToString();
            }
            catch (Exception ex)
            {
                state = ex.Message;
                return false;
            }
            // Only Running passes; states such as Stopped or StartPending give false.
            return state == "Running";
        }
    }
}
