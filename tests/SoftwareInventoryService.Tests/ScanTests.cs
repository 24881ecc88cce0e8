/*
 * Seeds uninstall keys in the machine and user hives, program files, package manifests, an
 * installer listing and a services listing. The scans then run either through the program's entry
 * point, with the zipped payloads read back from the outbox, or by resolving a single scanner from
 * the container after a policy read. Key, RunProgram, Payloads and ReadPayload are internal and
 * are also used by DetectionTests through a static import. The constructor seeds every test
 * afresh, and Dispose deletes the outbox, temp folder, program files, scan state, policy and both
 * registry trees. The assembly attribute runs tests one at a time, since all of them share one
 * component folder, registry and process environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Ixbeza.Common;
using Ixbeza.Compression;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SoftwareInventoryLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoftwareInventoryService.Tests
{
    /// <summary>
    /// The inventory scans on a seeded machine: the Uninstall keys of the machine and of a user's
    /// hive in the registry, program files with a Store package, and the services and Windows
    /// Installer data of the stand-ins. Mono's registry has one set of keys for both views, so an
    /// application of the machine is seen through both.
    /// </summary>
    public class ScanTests : IDisposable
    {
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Used both as the Uninstall subkey name and as the product column of the installer lines,
        /// which ties the installer data to that entry.
        /// </summary>
        const string AcmeCode = "{6F1A2B3C-0000-4000-8000-00000000A001}";
        /// <summary>
        /// The static constructor points ProgramW6432 here, and Dispose deletes the folder after
        /// each test.
        /// </summary>
        static readonly string ProgramFiles = Path.Combine(ServiceTests.Root, "pf");
        /// <summary>
        /// Created by ServiceTests' static constructor; the services and msi listings are written
        /// into it.
        /// </summary>
        static readonly string Data = Path.Combine(ServiceTests.Root, "data");

        static ScanTests()
        {
            RuntimeHelpers.RunClassConstructor(typeof(ServiceTests).TypeHandle);
            // Any code that reads ProgramW6432 in this process now sees the seeded program files
            // folder.
            Environment.SetEnvironmentVariable("ProgramW6432", ProgramFiles);
        }

        public ScanTests()
        {
            Directory.CreateDirectory(Constants.ComponentPath);
            // The full-scan test reads LastScanState and the scan times from this service key.
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\QuasaliaSngSvc").Close();
            // The user entry below lives in the Users hive under this profile's SID; Dispose
            // removes the Users subtree but leaves this profile key.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\S-1-5-21-1001").Close();
            // A machine entry with an install location and an MsiExec uninstall string. Mono shows
            // it through both registry views, yet it must be listed only once.
            Key(Registry.LocalMachine, Uninstall + "\\" + AcmeCode, "DisplayName", "Acme Editor", "DisplayVersion", "2.1.0", "Publisher", "Acme Corp",
                "InstallLocation", Path.Combine(ProgramFiles, "Acme"), "UninstallString", "MsiExec.exe /X" + AcmeCode);
            // The full-scan test expects this entry's evidence key to contain the lowercase SID.
            Key(Registry.Users, @"S-1-5-21-1001\" + Uninstall + @"\SketchPad", "DisplayName", "Sketch Pad", "DisplayVersion", "0.9",
                "UninstallString", Path.Combine(ProgramFiles, "SketchPad", "uninstall.exe"));
            // The three files in the editor's folder are the ones the full scan lists as that
            // application's files.
            File(@"Acme\acme.exe", @"Acme\acmehelp.exe", @"Acme\acmesvc.exe", @"WindowsApps\Contoso.Notes_1.2.0.0_x64__abc\Notes.exe");
            Manifest("Contoso.Notes_1.2.0.0_x64__abc", "Contoso.Notes", "<DisplayName>Contoso Notes</DisplayName>");
            // This package is marked as a framework, and no test expects it among the
            // applications.
            Manifest("Contoso.Runtime_1.0.0.0_x64__abc", "Contoso.Runtime", "<DisplayName>Contoso Runtime</DisplayName><Framework>true</Framework>");
            // Both lines name the editor's product code; the first key file is marked local and
            // the second absent, and the installer test expects only the local one.
            System.IO.File.WriteAllLines(Path.Combine(Data, "msi"), new[]
            {
                $"{AcmeCode} {{6F1A2B3C-0000-4000-8000-00000000C001}} machine - local {Path.Combine(ProgramFiles, "Acme", "acme.exe")}",
                $"{AcmeCode} {{6F1A2B3C-0000-4000-8000-00000000C002}} machine - absent {Path.Combine(ProgramFiles, "Acme", "acmehelp.exe")}",
            });
            // A running service whose executable is in the editor's folder; with EnableServiceScan
            // the full scan reports it under that file's serviceDetails.
            System.IO.File.WriteAllText(Path.Combine(Data, "services"), $"acmesvc running auto own {Path.Combine(ProgramFiles, "Acme", "acmesvc.exe")} Acme Update Service\n");
        }

        public void Dispose()
        {
            foreach (var folder in new[] { Constants.OutboxPath, Constants.TempPath, ProgramFiles })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            System.IO.File.Delete(Path.Combine(Constants.ComponentPath, "LastScan.json"));
            // The ServiceTests constructor that also deletes the policy does not run for these
            // tests, so the policy is removed here.
            System.IO.File.Delete(Constants.ComponentPolicyPath);
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall, false);
            Registry.Users.DeleteSubKeyTree("S-1-5-21-1001", false);
        }

        /// <summary>
        /// Takes name/value pairs; with no pairs it only creates the key, and an odd count throws
        /// IndexOutOfRangeException at the last name. For example, ("SystemComponent", 1) sets an
        /// integer value.
        /// </summary>
        internal static void Key(Microsoft.Win32.RegistryKey hive, string path, params object[] nameValues)
        {
            using (var key = hive.CreateSubKey(path))
            {
                for (int i = 0; i < nameValues.Length; i += 2)
                {
                    // SetValue picks the registry kind from the value's type, so an int is stored
                    // as a number and a string as text.
                    key.SetValue((string)nameValues[i], nameValues[i + 1]);
                }
            }
        }

        /// <summary>
        /// This method hides System.IO.File inside the class, which is why the class writes
        /// System.IO.File in full everywhere else.
        /// </summary>
        static void File(params string[] paths)
        {
            foreach (var path in paths.Select(p => Path.Combine(ProgramFiles, p.Replace('\\', Path.DirectorySeparatorChar))))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each file holds its own name, so files differ in content and hash.
                System.IO.File.WriteAllText(path, Path.GetFileName(path));
            }
        }

        static void Manifest(string folder, string name, string properties)
        {
            // Creates the package folder and a placeholder file, which the next statement
            // overwrites with the manifest XML.
            File($@"WindowsApps\{folder}\AppxManifest.xml");
            System.IO.File.WriteAllText(Path.Combine(ProgramFiles, "WindowsApps", folder, "AppxManifest.xml"),
                "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\">" +
                $"<Identity Name=\"{name}\" Publisher=\"CN=Contoso\" Version=\"1.2.0.0\" /><Properties>{properties}<PublisherDisplayName>Contoso</PublisherDisplayName></Properties>" +
                "<Applications><Application Id=\"App\" Executable=\"Notes.exe\" /></Applications></Package>");
        }

        internal static void RunProgram(string command)
        {
            // Calls the service assembly's entry point in this process with one argument, so it
            // shares this process's registry, environment and cached component path.
            typeof(ServiceMain).Assembly.EntryPoint.Invoke(null, new object[] { new[] { command } });
        }

        internal static string[] Payloads()
        {
            // Sorted so that comparisons between calls are stable; returns an empty array before
            // the outbox folder exists.
            return Directory.Exists(Constants.OutboxPath) ? Directory.GetFiles(Constants.OutboxPath, "*.zip").OrderBy(f => f).ToArray() : new string[0];
        }

        internal static JObject ReadPayload(string zip)
        {
            var logger = new SngLogService();
            return JObject.Parse(new CompressionUtils(logger, new FileSystemUtils(logger)).DecompressZipEntryToString(zip));
        }

        /// <summary>
        /// Each call builds a fresh graph and reads the policy file once, so the resolved scanner
        /// sees the policy the test just wrote.
        /// </summary>
        static T Resolve<T>()
        {
            var container = ServiceTests.BuildContainer(new SngLogService());
            container.Resolve<IPolicyConfig>().CheckForUpdatedPolicy();
            return container.Resolve<T>();
        }

        [Fact]
        public void FullScan_ThroughProgram_QueuesThePayloadWithItsHeader_AndKeepsTheScanState()
        {
            ServiceTests.WritePolicy("{\"IncludeFileEvidence\": true, \"IncludeFileHash\": true, \"PlatformWindows\": {\"EnableServiceScan\": true}}");

            RunProgram("fullscan");

            // Single asserts that the full scan queued exactly one zip.
            var zip = Assert.Single(Payloads());
            // The header sits beside the zip under the same name with .hdr.
            var header = System.IO.File.ReadAllText(Path.ChangeExtension(zip, ".hdr"));
            Assert.StartsWith("X-NG-metadata: ", header);
            var metadata = JObject.Parse(header.Substring("X-NG-metadata: ".Length));
            Assert.Equal("SNG", (string)metadata["Component"]);
            Assert.Equal("1.3", (string)metadata["PayloadSchemaVersion"]);
            Assert.True((bool)metadata["ContainsAppData"]);

            var payload = ReadPayload(zip);
            var apps = payload["applications"].ToDictionary(a => (string)a["name"]);
            Assert.Equal(new[] { "Acme Editor", "Contoso Notes", "Sketch Pad" }, apps.Keys.OrderBy(n => n));
            // The header's scan time and the payload's end time must agree to within a
            // millisecond.
            Assert.True(Math.Abs((metadata["ScanTimeUtc"].ToObject<DateTime>() - payload["scanEndTimeUtc"].ToObject<DateTime>()).TotalMilliseconds) < 1);
            var acme = apps["Acme Editor"]["evidence"];
            // The key path is lowercase and joined with the platform separator, so on Mono it ends
            // in "/" and the lowercase product code.
            Assert.Equal(@"hkey_local_machine\software\microsoft\windows\currentversion\uninstall" + Path.DirectorySeparatorChar + AcmeCode.ToLower(),
                (string)acme["uninstallRegistry"]["keys"].Single());
            var files = acme["fileSystem"]["files"].ToDictionary(f => Path.GetFileName((string)f["path"]));
            Assert.Equal(new[] { "acme.exe", "acmehelp.exe", "acmesvc.exe" }, files.Keys.OrderBy(n => n));
            // 64 hex digits, which is the 32 bytes of a SHA-256 hash.
            Assert.Equal(64, ((string)files["acme.exe"]["sha256"]).Length);
            Assert.Equal("acmesvc", (string)files["acmesvc.exe"]["serviceDetails"].Single()["serviceName"]);
            Assert.Contains(@"s-1-5-21-1001", (string)apps["Sketch Pad"]["evidence"]["uninstallRegistry"]["keys"].Single());

            Assert.True(System.IO.File.Exists(Path.Combine(Constants.ComponentPath, "LastScan.json")));
            using (var state = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\QuasaliaSngSvc"))
            {
                Assert.Equal("Idle", state.GetValue("LastScanState"));
                // The stored time is in seconds counted from DateTime's zero tick; the check
                // requires it to be no older than five minutes.
                Assert.True((long)state.GetValue("LastFullPayloadTime") >= (long)TimeSpan.FromTicks(DateTime.UtcNow.AddMinutes(-5).Ticks).TotalSeconds);
                Assert.NotNull(state.GetValue("LastFullScanTime"));
            }
        }

        [Fact]
        public void ChangeScan_WritesNoPayloadWithoutAChange_AndAFullOneAfterAnApplicationIsAdded()
        {
            ServiceTests.WritePolicy("{\"IncludeFileEvidence\": true}");
            RunProgram("fullscan");
            var first = Assert.Single(Payloads());

            RunProgram("changescan");
            // A change scan of an unchanged machine queues nothing.
            Assert.Equal(new[] { first }, Payloads());

            Key(Registry.LocalMachine, Uninstall + @"\ZedViewer", "DisplayName", "Zed Viewer", "DisplayVersion", "1.0", "UninstallString", "zed-uninstall.exe");
            RunProgram("quickscan");

            // The new entry makes the quick scan queue a second payload, and it lists every
            // application, not only the added one.
            var second = Assert.Single(Payloads().Except(new[] { first }));
            Assert.Equal(new[] { "Acme Editor", "Contoso Notes", "Sketch Pad", "Zed Viewer" },
                ReadPayload(second)["applications"].Select(a => (string)a["name"]).OrderBy(n => n));
        }

        [Fact]
        public void RegistryScan_HidesSystemComponents_SkipsNamelessEntries_AndListsAnAppOfBothViewsOnce()
        {
            // SystemComponent 1 keeps the entry in the payload but marks it not visible.
            Key(Registry.LocalMachine, Uninstall + @"\AcmeRuntime", "DisplayName", "Acme Runtime", "SystemComponent", 1, "UninstallString", "x.exe");
            // An entry without DisplayName is skipped entirely.
            Key(Registry.LocalMachine, Uninstall + @"\Nameless", "DisplayVersion", "1.0", "UninstallString", "y.exe");
            ServiceTests.WritePolicy("{}");
            IApplicationPayload payload = new ApplicationPayload();
            var cache = new Dictionary<string, SignInfo>();

            // The machine entry is seen through both views, and the expected list holds it once.
            Assert.True(Resolve<IRegistryScanner>().ScanUninstallRegistry(ref payload, ref cache, false));

            Assert.Equal(new[] { "Acme Editor", "Acme Runtime", "Sketch Pad" }, payload.Applications.Select(a => a.Name).OrderBy(n => n));
            Assert.False(payload.Applications.Single(a => a.Name == "Acme Runtime").IsVisible);
            Assert.True(payload.Applications.Single(a => a.Name == "Acme Editor").IsVisible);
        }

        [Fact]
        public void InstallerAndStoreScans_FindTheLocalKeyFileAndTheAppPackage_FromTheStandInData()
        {
            ServiceTests.WritePolicy("{}");
            IApplicationPayload payload = new ApplicationPayload();
            var cache = new Dictionary<string, SignInfo>();
            Assert.True(Resolve<IRegistryScanner>().ScanUninstallRegistry(ref payload, ref cache, false));

            // Adds the installer's key file to the application that matches its product code; the
            // absent key file is left out.
            Assert.True(Resolve<IWindowsInstallerScanner>().ScanWindowsInstaller(payload, ref cache));
            Assert.True(Resolve<IWindowsStoreScanner>().ScanWindowsStore(ref payload, ref cache, false));

            var acme = payload.Applications.Single(a => a.Name == "Acme Editor");
            Assert.Equal(Path.Combine(ProgramFiles, "Acme", "acme.exe").ToLower(), acme.Evidence.FileSystem.Files.Single().Path);
            // Single also asserts that the framework package produced no application.
            var notes = payload.Applications.Single(a => a.Evidence.AppxManifest != null);
            Assert.Equal(new[] { "Contoso Notes", "Contoso", "1.2.0.0" }, new[] { notes.Name, notes.Publisher, notes.Version });
            Assert.EndsWith("notes.exe", notes.Evidence.FileSystem.Files.Single().Path);
        }

        [Fact]
        public void PayloadRules_WriteAnApplicationWithoutEvidence_AndTakeTheQuotedPathAfterALauncher()
        {
            // An application with a name only and no evidence at all.
            var app = new Application { Name = "Bare", HashUtils = new HashUtils() };
            var settings = new Newtonsoft.Json.JsonSerializerSettings { ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(), NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore };
            settings.Converters.Add(new ApplicationJsonConverter { AllowNonVisible = true });
            // Serialization must succeed without evidence and keep the name in camel case.
            Assert.Equal("Bare", (string)JObject.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(app, settings))["name"]);

            // When a launcher precedes a quoted path, the quoted path is returned without its
            // quotes.
            Assert.Equal(@"C:\Program Files\Acme\acme.exe", Resolve<IAvEsUtils>().ValidatePath(@"launcher.exe ""C:\Program Files\Acme\acme.exe"""));
        }
    }
}
