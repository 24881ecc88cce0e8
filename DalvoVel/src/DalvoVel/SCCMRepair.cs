/*
 * Repairs a Configuration Manager client on the local machine according to the bits in
 * GlobalDefinitions.repair. RepairSccmClient is the entry point: it fixes a registry value, the
 * admin share, a set of Windows services and WMI in that order, then triggers hardware and
 * software inventory through the client's WMI interface. Success is judged not by exit codes but
 * by running a fresh SCCMHealthCheck and looking for failed tests whose fixcall names RepairWMI or
 * RepairSCCM. RepairWMI tries the client's own ccmrepair.exe first and only then rebuilds the WMI
 * repository with a generated batch file, polling for about ten minutes.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;

namespace DalvoVel
{
    /// <summary>
    /// repair SCCM client
    /// </summary>
    public class SCCMRepair
    {
        /// <summary>
        /// Directory handed to every SCCMHealthCheck created for the post-repair checks.
        /// </summary>
        private readonly string outputDir;
        public SCCMRepair(string outputDirectory)
        {
            this.outputDir = outputDirectory;
        }

        /// <summary>
        /// repair SCCM client, it include  some case: registry, given services, WMI, inventory, 
        /// </summary>
        public void RepairSccmClient(string SCCMClientVersion, string SCCMInstalPath, List<FailedTest> failedtests, Dictionary<string,bool> options)
        {
            // Stays false unless the WMI bit is set and RepairWMI succeeds; it gates the inventory
            // triggers in the else branch below.
            bool wmiRepaired = false;
            // A key the caller's dictionary lacks counts as false.
            options.TryGetValue(Constants.StartupOptions.Lanman, out bool lanman);
            options.TryGetValue(Constants.StartupOptions.SitecodeCheck, out bool sitecodeCheck);

            // Any set bit makes repair greater than None; with no bits set nothing runs, not even
            // the log line.
            if (GlobalDefinitions.repair > RepairOptions.None)
            {
                Logger.Log("Repair Sccm Client");
                if ((GlobalDefinitions.repair & RepairOptions.Registry) == RepairOptions.Registry)
                {
                    RepairRegistry();
                }

                // The admin share is repaired only when both the AdminShare bit and the lanman
                // startup option are set.
                if ((GlobalDefinitions.repair & RepairOptions.AdminShare) == RepairOptions.AdminShare && lanman)
                {
                    RepairAdminShare();
                }

                if ((GlobalDefinitions.repair & RepairOptions.Services) == RepairOptions.Services)
                {
                    RepairServices(SCCMClientVersion, SCCMInstalPath, lanman, sitecodeCheck);
                }

                if ((GlobalDefinitions.repair & RepairOptions.WMI) == RepairOptions.WMI)
                {
                    wmiRepaired = RepairWMI(SCCMInstalPath, sitecodeCheck);
                }
                // Inventories need a working WMI: without the WMI bit they are triggered straight
                // away, but with it they run only if RepairWMI reported success. For example
                // repair = WMI | HWInventory (0x14) with hardware inventory enabled triggers
                // nothing when the rebuild times out.
                if((GlobalDefinitions.repair & RepairOptions.WMI) != RepairOptions.WMI)
                {
                    if ((GlobalDefinitions.repair & RepairOptions.HWInventory) == RepairOptions.HWInventory &&
                       GlobalDefinitions.HWInventoryEnabled)
                    {
                        TriggerHWInventory();
                    }

                    if ((GlobalDefinitions.repair & RepairOptions.SWInventory) == RepairOptions.SWInventory &&
                        GlobalDefinitions.SWInventoryEnabled)
                    {
                        TriggerSWInventory();
                    }
                }
                else if (wmiRepaired)
                {
                    if ((GlobalDefinitions.repair & RepairOptions.HWInventory) == RepairOptions.HWInventory && GlobalDefinitions.HWInventoryEnabled)
                    {
                        TriggerHWInventory();
                    }

                    if ((GlobalDefinitions.repair & RepairOptions.SWInventory) == RepairOptions.SWInventory && GlobalDefinitions.SWInventoryEnabled)
                    {
                        TriggerSWInventory();
                    }
                }
            }
        }

        /// <summary>
        /// Runs a program without a shell and waits for it to end; standard output is read to the
        /// end before waiting so the child cannot stall on a full output pipe, and the text is
        /// discarded. Start failures are logged and swallowed and the exit code is not read, so
        /// callers judge the outcome by a later health check.
        /// </summary>
        private void ExecuteCommand(string command)
        {
            try
            {
                Process prc = new Process
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        FileName = command,
                    }
                };
                prc.Start();

                prc.StandardOutput.ReadToEnd();
                prc.WaitForExit();
            }
            catch (Exception ex)
            {
                Logger.Log("ExcecuteCommand failed: " + ex.Message);
            }
        }

        private void SetRegistryStringValue(string keyName, string valueName, string value)
        {
            RegistryInfo info = new RegistryInfo();
            info.SetStringValue(keyName, valueName, value);
        }

        /// <summary>
        /// Makes a service start automatically and brings it to Running. Returns false when the
        /// service has no key under CurrentControlSet\Services, when it is still not Running after
        /// the polling below, or on any exception, such as lacking rights to open the key for
        /// writing; otherwise true.
        /// </summary>
        public bool CheckServiceStartupAndStart(string servicename)
        {
            bool result = true;
            try
            {
                Logger.Log("Checking service " + servicename);
                // get service handle
                ServiceController service = new ServiceController(servicename);
                // Status is read before the registry edits and decides below whether Start is
                // called; reading it for an unknown service name throws, which ends in the catch
                // and a false result.
                string sstatus = service.Status.ToString();

                // update service registry
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\" + servicename, true))
                {
                    if (key == null)
                    {
                        // sorry, the service does not exist
                        return false;
                    }

                    // Only ccmexec additionally gets DelayedAutostart = 1. The (int) casts throw
                    // if a value is stored as another type, which also ends in the catch and
                    // false.
                    if (servicename == "ccmexec")
                    {
                        // A missing value counts as 0.
                        if ((int)key.GetValue("DelayedAutostart", 0) != 1)
                        {
                            key.SetValue("DelayedAutostart", 1);
                        }
                    }

                    // automatic start
                    if ((int)key.GetValue("Start", 0) != 2)
                    {
                        key.SetValue("Start", 2);
                    }
                }

                // start service
                if (sstatus != "Running")
                {
                    // Polls in 250 ms steps after Start; a service still starting when trys passes
                    // 10 makes the method return false even though the start request was sent.
                    int trys = 0;
                    service.Start();
                    service.Refresh();
                    sstatus = service.Status.ToString();
                    while (sstatus != "Running")
                    {
                        // wait up to 10 * 1/4 sec = 2.5 sec
                        if (trys > 10) return false;
                        Thread.Sleep(250);
                        service.Refresh();
                        sstatus = service.Status.ToString();
                        trys++;
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
                Logger.Log("CheckServiceStartupAndStart failed:" + ex.Message);
            }
            return result;
        }

        public bool RepairSCCM(string SCCMpath, bool sitecodeCheck)
        {
            // A 32-bit process asking for system32 is redirected to SysWOW64, while sysnative
            // reaches the real 64-bit folder. The match is case-sensitive, so only the exact
            // lower-case text is replaced.
            if (SCCMpath.Contains("system32"))
            {
                SCCMpath = SCCMpath.Replace("system32", "sysnative");
            }

            // SCCMpath must end with a path separator because the file name is appended directly;
            // for example C:\Windows\system32\CCM\ becomes C:\Windows\sysnative\CCM\ccmrepair.exe.
            string cmd = SCCMpath + @"ccmrepair.exe";

            Logger.Log(@"ccmrepair.exe executed");
            ExecuteCommand(cmd);
            Logger.Log(@"ccmrepair.exe finished");
            // Success is decided by a fresh health check rather than by anything ccmrepair.exe
            // reports.
            var sccmHealthCheck = new SCCMHealthCheck(outputDir);
            if (ClientAnswers(sccmHealthCheck, sitecodeCheck))
            {
                Logger.Log(@"ccmrepair.exe succeeded");
                return true;
            }

            Logger.Log(@"ccmrepair.exe failed");
            return false;
        }

        /// <summary>
        /// Checks the client as its repair is judged: by the tests that RepairWMI and RepairSCCM
        /// mend (WMI, the client answering), not by the inventories triggered only afterwards.
        /// </summary>
        private static bool ClientAnswers(SCCMHealthCheck sccmHealthCheck, bool sitecodeCheck)
        {
            sccmHealthCheck.Check_Client_info(false, sitecodeCheck);
            // Any failed test whose fixcall names either repair counts as the client not
            // answering; failures with other fixcall values are ignored here.
            return !sccmHealthCheck.failedTests.Exists(test => test.fixcall == "RepairWMI" || test.fixcall == "RepairSCCM");
        }

        /// <summary>
        /// The cheaper ccmrepair.exe runs first. The WMI repository is rebuilt only when WMI or the
        /// client still fail their tests afterwards.
        /// </summary>
        public bool RepairWMI(string SCCMpath, bool sitecodeCheck)
        {
            // The script stops ccmexec and winmgmt and disables winmgmt so it cannot restart
            // mid-rebuild. It then re-registers every DLL in the 64-bit wbem folder and the WMI
            // provider host and service, recompiles every MOF and MFL file and resets the
            // repository. Finally it re-enables and restarts winmgmt, ccmexec and wscsvc. %%s is
            // the batch-file form of a for-loop variable.
            string batContent = "@echo off\r\n" +
                            "                            net stop ccmexec /y\r\n" +
                            "                            sc config winmgmt start= disabled\r\n" +
                            "                            net stop winmgmt /y\r\n" +
                            "                            %systemdrive%\r\n" +
                            "                            cd %windir%\\sysnative\\wbem\r\n" +
                            "                            For /f %%s in ('dir /b *.dll') do regsvr32 /s %%s\r\n" +
                            "                            wmiprvse /regserver\r\n" +
                            "                            winmgmt /regserver\r\n" +
                            "                            for /f %%s in ('dir /b *.mof *.mfl') do mofcomp %%s\r\n" +
                            "                            winmgmt.exe /resetrepository\r\n" +
                            "                            sc config winmgmt start= auto\r\n" +
                            "                            net start winmgmt\r\n" +
                            "                            net start ccmexec\r\n" +
                            "                            net start wscsvc";

            try
            {
                // If ccmrepair.exe alone leaves WMI and the client passing, the repository is
                // never touched.
                if (RepairSCCM(SCCMpath, sitecodeCheck))
                {
                    return true;
                }

                Logger.Log("Repair WMI started");
                // Changing the process's current directory lets the relative name wmirepair.bat
                // resolve to the common application data folder for writing, running and deleting;
                // the change stays in effect for the rest of the process.
                Environment.CurrentDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                using (StreamWriter sw = new StreamWriter("wmirepair.bat", false))
                {
                    sw.Write(batContent);
                }

                Logger.Log("wmirepair.bat executed");
                ExecuteCommand("wmirepair.bat");
                File.Delete("wmirepair.bat");
                Logger.Log("wmirepair.bat finished");
                var sccmHealthCheck = new SCCMHealthCheck(outputDir);

                Logger.Log("Wait up to 10 minutes for WMI rebuild");
                // At most 59 passes of about 10 seconds each, roughly ten minutes. Each service is
                // retried on every pass until one start attempt succeeds, after which its flag
                // stays true and it is left alone.
                int trys = 0;
                bool ccmexecStarted = false;
                bool winmgmtStarted = false;
                while (++trys < 60)
                {
                    if (ccmexecStarted == false)
                    {
                        ccmexecStarted = CheckServiceStartupAndStart("ccmexec");
                    }
                    if (winmgmtStarted == false)
                    {
                        winmgmtStarted = CheckServiceStartupAndStart("winmgmt");
                    }
                    if (ClientAnswers(sccmHealthCheck, sitecodeCheck))
                    {
                        Logger.Log("WMI rebuild finished");
                        return true;
                    }

                    Thread.Sleep(10000);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any step, including writing or deleting the batch file, end the
                // attempt as a failure.
                Logger.Log(ex.Message);
            }

            Logger.Log("WMI rebuild failed");
            return false;
        }

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/hh246672.aspx
        /// </summary>
        private void TriggerSchedule(string scheduleID)
        {
            // Calls the TriggerSchedule method of the sms_client class in the local root\ccm
            // namespace with the given schedule ID; any WMI error is logged and swallowed, so
            // callers cannot tell success from failure.
            try
            {
                ManagementScope sccmManagementScope = new ManagementScope(@"root\ccm");
                ManagementClass sccmTrigger = new ManagementClass(sccmManagementScope.Path.Path, "sms_client", null);
                ManagementBaseObject inParams = sccmTrigger.GetMethodParameters("TriggerSchedule");
                inParams["sScheduleID"] = scheduleID;
                sccmTrigger.InvokeMethod("TriggerSchedule", inParams, null);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
            }
        }

        public void TriggerHWInventory()
        {
            Logger.Log("Trigger HW Inventory inventory started");
            TriggerSchedule("{00000000-0000-0000-0000-000000000001}");
            // Logged even when the trigger failed, because TriggerSchedule swallows its errors.
            Logger.Log("Trigger HW Inventory inventory finished");
        }

        public void TriggerSWInventory()
        {
            Logger.Log("Trigger SW Inventory inventory started");
            TriggerSchedule("{00000000-0000-0000-0000-000000000002}");
            Logger.Log("Trigger SW Inventory inventory finished");
        }

        public void RepairRegistry()
        {
            Logger.Log("Repair registry started");
            SetRegistryStringValue(@"SOFTWARE\Microsoft\Ole", "EnableDCOM", "Y");
            Logger.Log("Repair registry finished");
        }

        public void RepairAdminShare()
        {
            RegistryInfo info = new RegistryInfo();
            // A frozen device is left alone; otherwise lanmanserver is set to automatic start and
            // started, and the result is ignored.
            if (info.IsDeviceFrozen())
            {
                Logger.Log("Repair Admin Share skipped because device is frozen");
                return;
            }

            CheckServiceStartupAndStart("lanmanserver");
        }

        public void RepairServices(string SCCMClientVersion, string SCCMpath, bool lanman, bool sitecodeCheck)
        {
            // winmgmt = winmgmt
            // ccmexec = Client
            // bits = BITS
            // lanmanserver = server
            // rpcss = Remote Procedure Call (RPC)
            string[] services = "winmgmt lanmanserver rpcss bits ccmexec".Split(' ');

            Logger.Log("Repair services started");

            // check and repair services
            foreach (string servicename in services)
            {
                // bits is skipped for client versions 5 and later
                if ((SCCMClientVersion.Length > 0) && (servicename == "bits") && (SCCMClientVersion[0] > '4')) continue;

                // A new RegistryInfo is created for every service, but the frozen check only
                // affects lanmanserver.
                RegistryInfo info = new RegistryInfo();
                if (info.IsDeviceFrozen() && servicename == "lanmanserver")
                {
                    Logger.Log("Repair lanmanserver skipped because device is frozen");
                    continue;
                }

                if ((lanman == false) && (servicename == "lanmanserver")) continue; //ADMIN$ check disabled

                // A ccmexec that cannot be started triggers ccmrepair.exe, whose outcome is not
                // checked; other services that fail only leave the log lines written by
                // CheckServiceStartupAndStart.
                if (!CheckServiceStartupAndStart(servicename))
                {
                    if (servicename == "ccmexec")
                    {
                        RepairSCCM(SCCMpath, sitecodeCheck);
                    }
                }
            }

            Logger.Log("Repair services finished");
        }
    }
}
