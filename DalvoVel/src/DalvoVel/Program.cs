using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static DalvoVel.Constants.StartupOptions;

namespace DalvoVel
{
    public class Program
    {
        /// <summary>
        /// DalvoVel.exe [options] [output folder]: checks the client's health, repairs it with
        /// "repair", and saves the result (SCCMHealthCheck.xml) and the log in the output folder,
        /// the current folder by default. Exits 0 when the client is healthy, else 1.
        /// </summary>
        public static int Main(string[] args)
        {
            Dictionary<string, bool> options = typeof(Constants.StartupOptions).GetFields()
                .Select(field => (string)field.GetValue(null)).ToDictionary(name => name, name => args.Contains(name));
            if (options[DisplayHelp])
            {
                Console.WriteLine("DalvoVel.exe [" + string.Join("] [", options.Keys) + "] [output folder]  (options are case sensitive)");
                return 0;
            }

            string outputDir = Path.GetFullPath(args.FirstOrDefault(arg => !options.ContainsKey(arg)) ?? ".");
            Directory.CreateDirectory(outputDir);
            Logger.LogFile = Path.Combine(outputDir, "SCCMHealthCheck.log");
            Logger.Silent = options[SilentMode];

            SCCMHealthCheck healthCheck = new SCCMHealthCheck(outputDir);
            bool healthy = healthCheck.Check_Client_info(options[Lanman], options[SitecodeCheck]);
            healthCheck.parser.TempSaveRepairResultToFileBeforeRepair();
            if (options[Repair])
            {
                bool healthyBefore = healthy;
                // The repairs follow the failed tests, each naming its repair (a step whose tests passed
                // is not run); the inventory triggers follow their options. RepairWMI runs RepairSCCM
                // (ccmrepair.exe) first, so the client's tests call for it too.
                List<string> repairs = healthCheck.failedTests.Select(test => test.fixcall).ToList();
                GlobalDefinitions.repair = (repairs.Contains("RepairRegistry") ? RepairOptions.Registry : RepairOptions.None)
                    | (repairs.Contains("RepairServices") ? RepairOptions.Services : RepairOptions.None)
                    | (repairs.Contains("RepairWMI") || repairs.Contains("RepairSCCM") ? RepairOptions.WMI : RepairOptions.None)
                    | (options[Admin] && repairs.Contains("RepairAdminShare") ? RepairOptions.AdminShare : RepairOptions.None)
                    | (options[HardwareInventoy] ? RepairOptions.HWInventory : RepairOptions.None)
                    | (options[SoftwareInventory] ? RepairOptions.SWInventory : RepairOptions.None);
                GlobalDefinitions.HWInventoryEnabled = options[HardwareInventoy];
                GlobalDefinitions.SWInventoryEnabled = options[SoftwareInventory];
                new SCCMRepair(outputDir).RepairSccmClient(healthCheck.SCCMClientVersion, healthCheck.CCMInstallPath, healthCheck.failedTests, options);

                healthCheck = new SCCMHealthCheck(outputDir);
                healthCheck.parser.loadResultBeforeRepair();
                healthy = healthCheck.Check_Client_info(options[Lanman], options[SitecodeCheck]);
                if (!healthyBefore)
                {
                    healthCheck.parser.UpdateOverallRepairResult("OverallStatus", "RepairResult", healthy ? "Repaired" : "Failed");
                }
            }
            healthCheck.parser.SaveRepairResultToFile();
            return healthy ? 0 : 1;
        }
    }
}
