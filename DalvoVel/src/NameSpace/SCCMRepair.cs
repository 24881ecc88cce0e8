/*
 * Runs repair steps for the configuration-manager client on the local machine. The steps are
 * fixing a registry value, making sure key Windows services start automatically and are running,
 * re-running ccmrepair.exe, and rebuilding the WMI repository. RepairSccmClient picks which steps
 * to run by checking the flags in GlobalDefinitions.repair against the policy loaded by XmlParser.
 * Service repair and WMI repair both go through RepairSCCM and CheckServiceStartupAndStart, which
 * report success through SCCMHealthCheck.Check_Client_info. Inventory is triggered at the end
 * through the client's WMI TriggerSchedule method.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;

namespace NameSpace
{
    public class SCCMRepair
    {

        /// <summary>
        /// Each step runs only when its flag is set in GlobalDefinitions.repair and the parser's
        /// policy allows that item. The steps run in a fixed order: registry, admin share,
        /// services, WMI, then inventory.
        /// </summary>
        public void RepairSccmClient(string SCCMClientVersion, string SCCMInstalPath, List<FailedTest> failedtests)
        {
            bool success = false;
            XmlParser parser = new XmlParser();
            parser.loadXMLParameters();

            if (GlobalDefinitions.repair != RepairOptions.None)
            {
                Logger.Log("Repair Sccm Client");

                if ((GlobalDefinitions.repair & RepairOptions.Registry) == RepairOptions.Registry && parser.NeedRepairForItemByPolicy("RegistryCheck"))
                {
                    RepairRegistry();
                }

                // This forces the AdminShare flag on, so the admin share step depends only on the
                // "AdminShareCheck" policy. The flag stays set in the shared
                // GlobalDefinitions.repair after this method returns.
                GlobalDefinitions.repair |= RepairOptions.AdminShare;

                if ((GlobalDefinitions.repair & RepairOptions.AdminShare) == RepairOptions.AdminShare && parser.NeedRepairForItemByPolicy("AdminShareCheck"))
                {
                    RepairAdminShare();
                }

                if ((GlobalDefinitions.repair & RepairOptions.Services) == RepairOptions.Services && parser.NeedRepairForItemByPolicy("Services"))
                {
                    RepairServices(SCCMClientVersion, SCCMInstalPath);
                }

                if ((GlobalDefinitions.repair & RepairOptions.WMI) == RepairOptions.WMI && parser.NeedRepairForItemByPolicy("WMICheck"))
                {
                    success = RepairWMI(SCCMInstalPath);
                }

                // Inventory is triggered in two cases: when WMI repair was not requested, or when
                // it was requested and RepairWMI reported success. If the WMI flag is set but
                // policy skipped the repair, success stays false and no inventory is triggered.
                if ((GlobalDefinitions.repair & RepairOptions.WMI) != RepairOptions.WMI)
                {

                    if (parser.NeedRepairForItemByPolicy("Inventory"))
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
                else if (success == true)
                {

                    if (parser.NeedRepairForItemByPolicy("Inventory"))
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
        }

        /// <summary>
        /// Runs a file without the shell and blocks until it exits. Any exception is logged rather
        /// than thrown, so callers cannot tell whether the command ran.
        /// </summary>
        private void ExecuteCommand(string command)
        {
            try
            {
                Process process = new Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.FileName = command;
                process.Start();
                // Standard output is read to the end before WaitForExit, so a child that writes a
                // lot of output cannot block on a full pipe while this method waits.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            catch (Exception exc)
            {
                Logger.Log(exc.Message);
            }
        }


        private void SetRegistryStringValue(string keyName, string valueName, string value)
        {
            RegistryInfo info = new RegistryInfo();
            info.SetStringValue(keyName, valueName, value);
        }

        private void SetRegistryDWORDValue(string keyName, string valueName, int value)
        {
            RegistryInfo info = new RegistryInfo();
            info.SetDWORDValue(keyName, valueName, value);
        }

        /// <summary>
        /// Sets the service's Start registry value to 2 (automatic) and starts the service if it is
        /// not running. It returns false if the service key is missing, if the service does not
        /// reach Running in time, or if any exception is thrown.
        /// </summary>
        public bool CheckServiceStartupAndStart(string servicename)
        {
            bool result = true;

            try
            {
                Logger.Log("Checking service " + servicename);
                ServiceController svc = new ServiceController(servicename);
                string status = svc.Status.ToString();
                // The key is opened writable so that Start and DelayedAutostart can be rewritten.
                RegistryKey reg = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Services\\" + servicename, true);

                if (reg == null)
                {
                    return false;
                }

                int value = 0;

                if (servicename == "ccmexec")
                {
                    value = (int)reg.GetValue("DelayedAutostart", 0);
                    if (value != 1)
                        reg.SetValue("DelayedAutostart", 1);
                }

                // If Start is absent, the null result cannot be cast to int; the resulting
                // exception is caught below and the method returns false.
                value = (int)reg.GetValue("Start");

                if (value != 2)
                    reg.SetValue("Start", 2);
                reg.Close();
                if (status != "Running")
                {
                    int retries = 0;
                    svc.Start();
                    svc.Refresh();
                    status = svc.Status.ToString();

                    // The status is polled every 250 ms. With retries running from 0 to 10, there
                    // are 11 sleeps, about 2.75 seconds, before the method gives up and returns
                    // false.
                    while (status != "Running")
                    {
                        if (retries > 10)
                        {
                            return false;
                        }

                        Thread.Sleep(250);
                        svc.Refresh();
                        status = svc.Status.ToString();
                        retries++;
                    }
                } 
            }
            catch (Exception exc)
            {
                result = false;
                Logger.Log(exc.Message);
            }

            return result;
        }

        /// <summary>
        /// Runs ccmrepair.exe from the given folder. It judges success only by whether
        /// Check_Client_info passes afterwards, not by the exit code. SCCMpath must end with a path
        /// separator, because the file name is appended directly.
        /// </summary>
        public bool RepairSCCM(string SCCMpath)
        {
            // A 32-bit process on 64-bit Windows is redirected away from the real system32; the
            // sysnative alias reaches it. The match is case-sensitive, so "System32" is left
            // unchanged.
            if (SCCMpath.Contains("system32"))
            {
                SCCMpath = SCCMpath.Replace("system32", "sysnative");
            }
            string path = SCCMpath + "ccmrepair.exe";
            Logger.Log("ccmrepair.exe executed");
            ExecuteCommand(path);
            Logger.Log("ccmrepair.exe finished");           

            SCCMHealthCheck HC = new SCCMHealthCheck();
            if (HC.Check_Client_info(false))
            {
                Logger.Log("ccmrepair.exe succeeded");
                return true;
            }
            else
            {
                Logger.Log("ccmrepair.exe failed");
                return false;
            }
        }

        /// <summary>
        /// Tries ccmrepair.exe first and rebuilds WMI only if that fails. Any exception in the
        /// rebuild is logged and the method returns false.
        /// </summary>
        public bool RepairWMI(string SCCMpath)
        {
            
            // The script stops ccmexec, disables and stops winmgmt, re-registers every DLL in the
            // wbem folder, and re-registers the WMI executables. It then recompiles every .mof and
            // .mfl file, resets the repository, and restarts the services.
            string batContent = "@echo off\r\n"
                         + "                            net stop ccmexec /y\r\n"
                         + "                            sc config winmgmt start= disabled\r\n"
                         + "                            net stop winmgmt /y\r\n"
                         + "                            %systemdrive%\r\n"
                         + "                            cd %windir%\\sysnative\\wbem\r\n"
                         + "                            For /f %%s in ('dir /b *.dll') do regsvr32 /s %%s\r\n"
                         + "                            wmiprvse /regserver\r\n"
                         + "                            winmgmt /regserver\r\n"
                         + "                            for /f %%s in ('dir /b *.mof *.mfl') do mofcomp %%s\r\n"
                         + "                            winmgmt.exe /resetrepository\r\n"
                         + "                            sc config winmgmt start= auto\r\n"
                         + "                            net start winmgmt\r\n"
                         + "                            net start ccmexec\r\n"
                         + "                            net start wscsvc";
            try
            {
                if (RepairSCCM(SCCMpath))
                {
                    return true;
                }
                Logger.Log("Repair WMI started");
                // This changes the current directory for the whole process. The relative file name
                // "wmirepair.bat" below then resolves under the common application data folder.
                System.IO.Directory.SetCurrentDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                using (StreamWriter writer = new StreamWriter("wmirepair.bat", false))
                    {
                    writer.Write(batContent);
                }
                Logger.Log("wmirepair.bat executed");
                ExecuteCommand("wmirepair.bat");
                System.IO.File.Delete("wmirepair.bat");
                Logger.Log("wmirepair.bat finished");

                SCCMHealthCheck HC = new SCCMHealthCheck();
                int i = 0;
                Logger.Log("Wait up to 10 minutes for WMI rebuild");
                // Because of the pre-increment, i runs from 1 to 59. That gives 59 checks with a
                // 10-second sleep after each failed check, about 590 seconds in total. Each pass
                // restarts ccmexec and winmgmt in case they are still stopped.
                while (++i < 60)
                {
                    CheckServiceStartupAndStart("ccmexec");
                    CheckServiceStartupAndStart("winmgmt");

                    if (HC.Check_Client_info(false))
                    {
                        Logger.Log("WMI rebuild finished");
                        return true;
                    }

                    Thread.Sleep(10000);                   
                    if (i % 60 == 0) Logger.Log("In progress..");
                }
            }
            catch (Exception exc)
            {
                Logger.Log(exc.Message);
            }
            Logger.Log("WMI rebuild failed");
            return false;

        }

        /// <summary>
        /// Calls the TriggerSchedule method on the sms_client class in the root\ccm WMI namespace
        /// with the given schedule ID. Failures, such as a missing client namespace, are only
        /// logged.
        /// </summary>
        private void TriggerSchedule(string scheduleID)
        {
            try
            {
                ManagementScope scope = new ManagementScope(String.Format("root\\ccm"));
                ManagementClass manager = new ManagementClass(scope.Path.Path, "sms_client", null);

                // prepare the method parameters
                ManagementBaseObject parameter = manager.GetMethodParameters("TriggerSchedule");
                parameter["sScheduleID"] = scheduleID;

                // execute it
                manager.InvokeMethod("TriggerSchedule", parameter, null);
            }
            catch (Exception exc)
            {
                Logger.Log(exc.Message);
            }
        }

        /// <summary>
        /// Passes a fixed schedule ID to TriggerSchedule. Errors are logged inside TriggerSchedule,
        /// so the finished message is logged either way.
        /// </summary>
        public void TriggerHWInventory()
        {
            Logger.Log("Trigger HW Inventory inventory started");
            TriggerSchedule("{00000000-0000-0000-0000-000000000001}");
            Logger.Log("Trigger HW Inventory inventory finished");
        }

        public void TriggerSWInventory()
        {
            Logger.Log("Trigger SW Inventory inventory started");
            TriggerSchedule("{00000000-0000-0000-0000-000000000002}");
            Logger.Log("Trigger SW Inventory inventory finished");
        }

        /// <summary>
        /// Sets EnableDCOM to "Y" under HKLM SOFTWARE\Microsoft\Ole through RegistryInfo.
        /// </summary>
        public void RepairRegistry()
        {
            Logger.Log("Repair registry started");
            SetRegistryStringValue("SOFTWARE\\Microsoft\\Ole", "EnableDCOM", "Y");
            Logger.Log("Repair registry finished");
        }

        /// <summary>
        /// The admin share repair consists only of making the lanmanserver service automatic and
        /// running.
        /// </summary>
        public void RepairAdminShare()
        {
           CheckServiceStartupAndStart("lanmanserver");
        }

        /// <summary>
        /// SCCMClientVersion is checked only by its first character. For example, "5.00" has '5',
        /// which is greater than '4', so bits is skipped. An empty version string processes every
        /// service, including bits.
        /// </summary>
        public void RepairServices(string SCCMClientVersion, string SCCMpath)
        {
            string serviceNames = "winmgmt lanmanserver rpcss bits ccmexec";
            string[] names = serviceNames.Split(' ');
            Logger.Log("Repair services started");
            foreach (string serviceName in names)
            {
                // do not set startup of bits service on clients newer than version 4
                if (SCCMClientVersion.Length <= 0 ||  serviceName != "bits" || SCCMClientVersion[0] <= '4')
                {
                    bool success = CheckServiceStartupAndStart(serviceName);
                    // Only a failure of ccmexec triggers ccmrepair.exe. Failures of the other
                    // services are left as they are.
                    if (!success && serviceName == "ccmexec")
                    {
                        RepairSCCM(SCCMpath);
                    }
                }                
            }
            Logger.Log("Repair services finished");
        }

        /// <summary>
        /// Invokes RepairClient on sms_client in root\ccm with no parameters, and logs any
        /// exception.
        /// </summary>
        public void RepairClient()
        {
            try
            {
                // create a management scope object
                ManagementScope scope = new ManagementScope("root\\ccm");

                // create object with reference to sms_client class
                ManagementClass manager = new ManagementClass(scope.Path.Path, "sms_client", null);

                // invoke client repair
                manager.InvokeMethod("RepairClient", null, null);
            }
            catch (Exception exc)
            {
                Logger.Log(exc.Message);
            }                  
        }

        /// <summary>
        /// Returns true as soon as at least one process with that name exists. The name must
        /// exclude the ".exe" extension. Exceptions are swallowed and reported as false.
        /// </summary>
        public bool CheckProcess(string app)
        {

            try
            {
                Process[] p = Process.GetProcessesByName(app);
                foreach (Process process in p)
                { return true;}
            }
            catch
            {
            }
            return false;
            
        }
    }
}
