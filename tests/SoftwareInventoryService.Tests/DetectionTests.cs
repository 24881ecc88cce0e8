using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Ixbeza.Common;
using Microsoft.Win32;
using SoftwareInventoryLib;
using Xunit;

// The detection tests point the stand-ins' environment at folders of their own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoftwareInventoryService.Tests
{
    /// <summary>
    /// Antivirus and encryption detection as the scans run it: WMI answers from a data folder of
    /// the tests, the services from the advapi32 stand-in's file, the vendors' keys from the
    /// tests' registry (the one ServiceTests sets up).
    /// </summary>
    public class DetectionTests : IDisposable
    {
        readonly string data = Path.Combine(Path.GetTempPath(), "sng-detect-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> started = new List<Process>();

        public DetectionTests()
        {
            RuntimeHelpers.RunClassConstructor(typeof(ServiceTests).TypeHandle);
            Environment.SetEnvironmentVariable("SECURITY_WMI_DATA", data);
            Environment.SetEnvironmentVariable("SECURITY_STUB_DATA", data);
            Wmi(@"root\cimv2\Win32_DiskDrive", "[{\"DeviceID\": \"\\\\\\\\.\\\\PHYSICALDRIVE0\", \"Model\": \"TEST DISK 512\", \"FirmwareRevision\": \"FW01\"}]");
            Wmi(@"root\cimv2\Win32_PhysicalMedia", "[{\"Tag\": \"\\\\\\\\.\\\\PHYSICALDRIVE0\", \"SerialNumber\": \"SN 42\"}]");
            Wmi(@"root\cimv2\Win32_SystemDriver", "[{\"Name\": \"disk\", \"DisplayName\": \"Disk Driver\", \"PathName\": \"C:\\\\Windows\\\\system32\\\\drivers\\\\disk.sys\", \"State\": \"Running\"}]");
            Wmi(@"root\cimv2\Win32_OperatingSystem", "[{\"Version\": \"10.0.19045\", \"OperatingSystemSKU\": {\"UInt32\": 4}, \"ProductType\": {\"UInt32\": 1}}]");
            foreach (var field in new[] { "sHDDModel", "sHDDFirmwareRev", "sHDDSerialNumber" })
            {
                typeof(GlobalEncDefinition).GetField(field).SetValue(null, "");
            }
        }

        public void Dispose()
        {
            started.ForEach(p => { p.Kill(); p.WaitForExit(); });
            Directory.Delete(data, true);
        }

        void Wmi(string classPath, string json)
        {
            string file = Path.Combine(data, "wmi", classPath.Replace('\\', Path.DirectorySeparatorChar) + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, json);
            Environment.SetEnvironmentVariable("SECURITY_WMI_DATA", Path.Combine(data, "wmi"));
        }

        static void SetValue(string key, string name, string value)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(key))
            {
                k.SetValue(name, value);
            }
        }

        /// <summary>
        /// A copy of a program under the process name an encryption product's agent has.
        /// </summary>
        void StartProcess(string name)
        {
            string exe = Path.Combine(data, name);
            File.Copy("/bin/sleep", exe);
            started.Add(Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false }));
        }

        /// <summary>
        /// The classes Program registers, each interface of the service's libraries to its one class.
        /// </summary>
        static T Resolve<T>()
        {
            var container = new SimpleContainer();
            container.Register<ILogService>(new SngLogService());
            var register = typeof(SimpleContainer).GetMethods().Single(m => m.Name == "Register" && m.GetGenericArguments().Length == 2);
            var classes = new[] { typeof(PolicyConfig), typeof(RegistryUtils), typeof(Ixbeza.Compression.CompressionUtils) }
                .SelectMany(a => a.Assembly.GetTypes()).Where(t => t.IsClass && t.IsPublic && !t.IsAbstract).ToList();
            foreach (var group in classes.SelectMany(c => c.GetInterfaces().Select(i => new { i, c })).GroupBy(p => p.i).Where(g => g.Count() == 1 && g.Key != typeof(ILogService)))
            {
                register.MakeGenericMethod(group.Key, group.Single().c).Invoke(container, new object[] { ContainerLifestyles.Singleton });
            }
            return container.Resolve<T>();
        }

        static Application App(string name)
        {
            var app = new Application(new SngLogService(), new HashUtils(), null) { Name = name, IsVisible = true };
            app.Evidence.FileSystem = new FileSystemEvidence();
            return app;
        }

        [Fact]
        public void EncryptionFullScan_FindsAProductByItsServiceAndOneByItsProcess_WithVersionsAndDisk()
        {
            File.WriteAllText(Path.Combine(data, "services"), "SgeCtl running auto own C:\\SGEasy\\SgeCtl.exe SafeGuard Easy Control\nspooler running auto own C:\\Windows\\spoolsv.exe Print Spooler\n");
            SetValue(@"SOFTWARE\Utimaco\SGEasy", "Version", "4.60.1");
            SetValue(@"Software\Dell\Dell Data Protection", "ProductVersion", "10.2.0");
            StartProcess("DPAgent");
            var payload = new ApplicationPayload();
            payload.Applications.Add(App("SafeGuard Easy"));
            payload.Applications.Add(App("Dell Encryption"));

            Assert.True(Resolve<IEncryptionScanner>().ScanAndReportEncryption(payload, new Dictionary<string, SignInfo>(), new Dictionary<string, ServiceDetails>()));

            var byService = payload.Applications[0].Encryption;
            Assert.Equal(new[] { "service", "SgeCtl", "4.60.1", "Running" }, new[] { byService.DetectedBy, byService.DetectedValue, byService.Ver, byService.Status });
            var byProcess = payload.Applications[1].Encryption;
            Assert.Equal(new[] { "process", "DPAgent", "10.2.0", "Running" }, new[] { byProcess.DetectedBy, byProcess.DetectedValue, byProcess.Ver, byProcess.Status });
            Assert.Equal(Path.Combine(data, "DPAgent"), byProcess.PathNames.Single());
            Assert.Equal(new[] { "TEST DISK 512", "FW01", "SN42" }, new[] { byProcess.HDDDescription, byProcess.HDDFirmware, byProcess.HDDSerialNumber });
            Assert.Equal("No", byProcess.HWEncryption);
        }

        [Fact]
        public void EncryptionScan_FindsAVeraCryptDevice_AndReportsTheDriverItCannotAsk()
        {
            File.WriteAllText(Path.Combine(data, "services"), "veracrypt running system kernel C:\\Windows\\System32\\drivers\\veracrypt.sys VeraCrypt\n");
            SetValue(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\VeraCrypt", "DisplayVersion", "1.26.7");

            var product = Resolve<IEncryptionParser>().GetAllEncryptionProduct(false, ScanTypes.Full).Single();

            Assert.Equal(new[] { "VeraCrypt", "1.26.7", "device", "veracrypt" }, new[] { product.Name, product.Ver, product.DetectedBy, product.DetectedValue });
            Assert.Equal("N/A", product.Algorithm);
            Assert.Equal("The driver gave no boot drive properties", product.ErrorString);
        }

        [Fact]
        public void EncryptionChangeScan_FlagsTheApplicationWhoseEvidenceNamesTheFinding()
        {
            File.WriteAllText(Path.Combine(data, "services"), "SgeCtl running auto own C:\\SGEasy\\SgeCtl.exe SafeGuard Easy Control\n");
            var known = App("SafeGuard Easy");
            known.Evidence.AddEncryptionEvidence("service", "SgeCtl");
            var other = App("SafeGuard Easy");
            other.Evidence.AddEncryptionEvidence("process", "SgeCtl");
            var payload = new ApplicationPayload();
            payload.Applications.AddRange(new[] { known, other });

            Assert.True(Resolve<IEncryptionScanner>().EncryptionChangeScan(payload));

            Assert.True(known.QuickScanFound);
            Assert.False(other.QuickScanFound);
        }
    }
}
