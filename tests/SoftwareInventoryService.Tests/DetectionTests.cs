/*
 * Seeds a machine for each test and then checks where the antivirus and encryption details land in
 * the scan output. The seed is made of WMI instance files, registry keys, empty vendor files, a
 * services listing and a running process. Each test either runs the program's full and change
 * scans and reads the queued payload, or resolves the encryption parser directly. The constructor
 * writes everything a test needs. Dispose kills the process and removes the outbox, temp folder,
 * seeded folder, scan state and the Uninstall tree, so every test starts from the same machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SoftwareInventoryLib;
using Xunit;
using static SoftwareInventoryService.Tests.ScanTests;

namespace SoftwareInventoryService.Tests
{
    /// <summary>
    /// Antivirus and encryption detection in the scans, on a seeded machine: Security Center's
    /// products and the disk in WMI data of the tests, the vendors' registry keys and files, a
    /// service of the advapi32 stand-in and a running process named as an encryption agent.
    /// </summary>
    public class DetectionTests : IDisposable
    {
        /// <summary>
        /// Dispose deletes this whole HKLM tree, so every entry a test adds beneath it goes away
        /// with it.
        /// </summary>
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Seed and Wmi write beneath this folder and Dispose removes it; it lies under
        /// ServiceTests.Root, so it depends on ServiceTests' static setup.
        /// </summary>
        static readonly string Folder = Path.Combine(ServiceTests.Root, "detect");
        /// <summary>
        /// Started by the constructor. The change-scan test kills it early and Dispose kills it
        /// otherwise.
        /// </summary>
        readonly Process agent;

        static DetectionTests()
        {
            // Makes sure ServiceTests' static setup has run (registry path, data folder, cached
            // component folder) before any scan code reads them.
            RuntimeHelpers.RunClassConstructor(typeof(ServiceTests).TypeHandle);
        }

        public DetectionTests()
        {
            // The scans write LastScan.json into this folder, so it must exist first.
            Directory.CreateDirectory(Constants.ComponentPath);
            // Names the folder that holds the WMI class files written below; Dispose sets it back
            // to null.
            Environment.SetEnvironmentVariable("SECURITY_WMI_DATA", Path.Combine(Folder, "wmi"));
            Wmi(@"cimv2\Win32_DiskDrive", new { DeviceID = @"\\.\PHYSICALDRIVE0", Model = "TEST DISK 512", FirmwareRevision = "FW01" });
            // The full-scan test expects this serial back as "SN42", so the space is dropped on
            // the way to the payload.
            Wmi(@"cimv2\Win32_PhysicalMedia", new { Tag = @"\\.\PHYSICALDRIVE0", SerialNumber = "SN 42" });
            Wmi(@"cimv2\Win32_SystemDriver", new { Name = "disk", DisplayName = "Disk Driver", State = "Running" });
            // Each product path is an empty file made by Seed, so every path named here exists on
            // disk; the product states are kept as given and reported back as strings.
            Wmi(@"SecurityCenter2\AntivirusProduct",
                new { displayName = "ESET Endpoint Antivirus", versionNumber = "9.1", productState = 266240, pathToSignedProductExe = Seed(@"eset\egui.exe"), pathToSignedReportingExe = Seed(@"eset\ekrn.exe") },
                new { displayName = "Sentinel Agent", versionNumber = "23.1.2.400", productState = 397312, pathToSignedProductExe = Seed(@"s1\SentinelUI.exe"), pathToSignedReportingExe = Seed(@"s1\SentinelAgent.exe") });
            // Gives the first product a definitions file under the folder that AppDataDir names
            // below; the full-scan test only expects a non-empty defDate.
            Seed(@"eset\Updfiles\lastupd.ver");
            // The full scan reports ProductVersion as the application's version and ScannerVersion
            // as defFile; AppDataDir ends with a separator.
            Key(Registry.LocalMachine, @"Software\ESET\ESET Security\CurrentVersion\Info", "ProductVersion", "9.1.2051.0", "ScannerVersion", "27400 (20230612)",
                "AppDataDir", Path.Combine(Folder, "eset") + Path.DirectorySeparatorChar);
            // Its DisplayName equals the first Security Center product's, which lets the antivirus
            // data attach to this existing application instead of a new one.
            Key(Registry.LocalMachine, Uninstall + @"\ESET Security", "DisplayName", "ESET Endpoint Antivirus", "UninstallString", "eset-uninstall.exe");
            // The encryption data is expected on this Uninstall entry, matched by its DisplayName.
            Key(Registry.LocalMachine, Uninstall + @"\SGEasy", "DisplayName", "SafeGuard Easy", "DisplayVersion", "4.60.1", "UninstallString", "sge-uninstall.exe");
            Key(Registry.LocalMachine, @"SOFTWARE\Utimaco\SGEasy", "Version", "4.60.1");
            // No Uninstall entry goes with this key, so the full scan has to add an application of
            // its own for this product.
            Key(Registry.LocalMachine, @"Software\Dell\Dell Data Protection", "ProductVersion", "10.2.0");
            // The scans keep their state values under this service key, so it is created ahead of
            // them.
            Key(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\QuasaliaSngSvc");
            Key(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            // Replaces the services listing with one running service, in the same line form as
            // ScanTests uses; its executable is an empty seeded file.
            File.WriteAllText(Path.Combine(ServiceTests.Root, "data", "services"), $"SgeCtl running auto own {Seed(@"sge\SgeCtl.exe")} SafeGuard Easy Control\n");
            ServiceTests.WritePolicy("{\"EnableRealTimeProtection\": true, \"EnableEncryption\": true, \"IncludeFileEvidence\": true}");
            // A copy of a program, run under the process name of an encryption product's agent.
            File.Copy("/bin/sleep", Seed("DPAgent"), true);
            // Runs the copy directly, without the shell, for 120 seconds, which outlasts each
            // test; Dispose or the change-scan test ends it.
            agent = Process.Start(new ProcessStartInfo(Path.Combine(Folder, "DPAgent"), "120") { UseShellExecute = false });
        }

        public void Dispose()
        {
            // The change-scan test may already have killed it; WaitForExit then runs in both cases
            // so the process is reaped.
            if (!agent.HasExited)
            {
                agent.Kill();
            }
            agent.WaitForExit();
            Environment.SetEnvironmentVariable("SECURITY_WMI_DATA", null);
            // Removing the outbox and temp folders keeps earlier payloads out of the next test's
            // Payloads() count.
            foreach (var folder in new[] { Constants.OutboxPath, Constants.TempPath, Folder })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            File.Delete(Path.Combine(Constants.ComponentPath, "LastScan.json"));
            // The false argument means a tree that is already gone raises no exception.
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall, false);
        }

        /// <summary>
        /// An empty file under the test's folder; returns its path.
        /// </summary>
        static string Seed(string file)
        {
            // Backslash paths become platform paths, so the setup can name files as on Windows;
            // for example @"eset\egui.exe" becomes Folder/eset/egui.exe.
            string path = Path.Combine(Folder, file.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "");
            return path;
        }

        static void Wmi(string classPath, params object[] instances)
        {
            // Seed creates the nested folders (for example wmi/root/cimv2) and an empty file, and
            // the next line overwrites it with a JSON array of the instances.
            Seed(@"wmi\root\" + classPath + ".json");
            File.WriteAllText(Path.Combine(Folder, "wmi", "root", classPath.Replace('\\', Path.DirectorySeparatorChar) + ".json"), JArray.FromObject(instances).ToString());
        }

        static JObject App(JObject payload, string name)
        {
            // Single throws when the name is missing or present twice, so each lookup also asserts
            // exactly one application of that name.
            return (JObject)payload["applications"].Single(a => (string)a["name"] == name);
        }

        [Fact]
        public void FullScan_AttachesAntivirusAndEncryptionToTheirApplications_AndAddsApplicationsForProductsNoneMatches()
        {
            RunProgram("fullscan");

            var payload = ReadPayload(Assert.Single(Payloads()));
            var eset = App(payload, "ESET Endpoint Antivirus");
            Assert.Equal("9.1.2051.0", (string)eset["version"]);
            // status is the Security Center productState written as a decimal string; errorCode
            // "AVP200" is expected for both products.
            Assert.Equal(new[] { "27400 (20230612)", "266240", "AVP200" }, new[] { "defFile", "status", "errorCode" }.Select(p => (string)eset["antivirus"][p]));
            Assert.NotEqual("", (string)eset["antivirus"]["defDate"]);
            var sentinel = App(payload, "Sentinel Agent");
            Assert.Equal(new[] { "SentinelOne Inc", "23.1.2.400", "AVP200" }, new[] { (string)sentinel["publisher"], (string)sentinel["version"], (string)sentinel["antivirus"]["errorCode"] });
            // The evidence keeps the pathToSignedReportingExe value, now a real seeded path.
            Assert.Equal(Path.Combine(Folder, "s1", "SentinelAgent.exe"), (string)sentinel["evidence"]["antivirus"]["reportingPath"]);

            var safeGuard = App(payload, "SafeGuard Easy")["encryption"];
            // These disk values come from the WMI disk files seeded above.
            Assert.Equal(new[] { "TEST DISK 512", "FW01", "SN42", "No" }, new[] { "hddDescription", "hddFirmware", "hddSerialNumber", "hwEncryption" }.Select(p => (string)safeGuard[p]));
            // This application has no Uninstall entry; the scan adds it. Its encryption status is
            // "Running" because the DPAgent process is alive.
            var dell = App(payload, "Dell Encryption");
            Assert.Equal(new[] { "Dell", "10.2.0", "Running" }, new[] { (string)dell["publisher"], (string)dell["version"], (string)dell["encryption"]["status"] });
            Assert.Equal("DPAgent", (string)dell["evidence"]["encryption"]["process"]);
        }

        [Fact]
        public void ChangeScan_FindsTheEncryptionProductsAgain_AndScansAnewWhenOneHasGone()
        {
            // Mono's registry keeps no key times, so a change scan parses every key again; with the
            // version in its key, ESET's entry parses to the Id that the full scan stored.
            Key(Registry.LocalMachine, Uninstall + @"\ESET Security", "DisplayVersion", "9.1.2051.0");
            RunProgram("fullscan");
            var first = Assert.Single(Payloads());

            RunProgram("changescan");
            // An unchanged machine produces no new payload, so the outbox still holds only the
            // first one.
            Assert.Equal(new[] { first }, Payloads());

            // Ending the agent process removes one encryption product, which is the change the
            // next change scan has to notice.
            agent.Kill();
            agent.WaitForExit();
            RunProgram("changescan");

            // Except drops the first payload, and Single asserts that the change scan queued
            // exactly one new one.
            var second = ReadPayload(Assert.Single(Payloads().Except(new[] { first })));
            Assert.DoesNotContain("Dell Encryption", second["applications"].Select(a => (string)a["name"]));
            // The product found through its registry keys is still reported after the process is
            // gone.
            Assert.NotNull(App(second, "SafeGuard Easy")["encryption"]);
        }

        [Fact]
        public void EncryptionScan_FindsAVeraCryptDevice_AndReportsTheDriverItCannotAsk()
        {
            // Replaces the services listing with one running kernel driver whose name the device
            // detection matches.
            File.WriteAllText(Path.Combine(ServiceTests.Root, "data", "services"), "veracrypt running system kernel C:\\Windows\\System32\\drivers\\veracrypt.sys VeraCrypt\n");
            Key(Registry.LocalMachine, Uninstall + @"\VeraCrypt", "DisplayVersion", "1.26.7");

            // Builds a fresh graph without reading the policy and picks the one product whose
            // DetectedBy is "device".
            var product = ServiceTests.BuildContainer(new SngLogService()).Resolve<IEncryptionParser>().GetAllEncryptionProduct(false, ScanTypes.Full)
                .Single(p => p.DetectedBy == "device");

            Assert.Equal(new[] { "VeraCrypt", "1.26.7", "veracrypt", "N/A" }, new[] { product.Name, product.Ver, product.DetectedValue, product.Algorithm });
            // The product is still reported when the driver answers nothing; the error string
            // records that.
            Assert.Equal("The driver gave no boot drive properties", product.ErrorString);
        }
    }
}
