/*
 * Builds a private root beside the test assembly and points Mono's registry and the data folder at
 * it. It also overwrites Constants' cached component path through reflection, so every test class
 * in the assembly works in the same folder. The tests cover the program's verify command, how
 * PolicyConfig classifies successive policy files and keeps the last one, and the timer intervals
 * that ServiceInit takes from the policy or its default. BuildContainer reproduces the service's
 * object graph by reflection and is shared with the other test classes. Each test captures console
 * output to check log lines and restores the old writer in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Ixbeza.Common;
using Microsoft.Win32;
using SoftwareInventoryLib;
using SoftwareInventoryService;
using Xunit;

namespace SoftwareInventoryService.Tests
{
    /// <summary>
    /// The service through its start and its policy, on a component folder and a registry of the
    /// tests' own beside the test assembly. Mono reads MONO_REGISTRY_PATH once a process and
    /// Constants caches the component folder, so the tests share both and run in turn (ScanTests
    /// too: the assembly runs no two tests at once).
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// The static constructor deletes this root, so files and registry data from an earlier run
        /// never reach a new one.
        /// </summary>
        internal static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sng-test");
        /// <summary>
        /// Ends with a directory separator, and this exact value is stored into Constants below.
        /// </summary>
        static readonly string ComponentFolder = Path.Combine(Root, "SNG") + Path.DirectorySeparatorChar;

        static ServiceTests()
        {
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            // Set before anything opens the registry, since Mono reads the variable once per
            // process.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            // No sessions: no user is logged on, so no scan is due.
            Environment.SetEnvironmentVariable("SECURITY_STUB_DATA", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
            // Writes the private static field directly, so Constants.ComponentPath and the paths
            // built from it fall under Root.
            typeof(Constants).GetField("_componentPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, ComponentFolder);
        }

        readonly StringWriter console = new StringWriter();
        /// <summary>
        /// Captured when the instance is created, so Dispose can put back the writer that was
        /// active before this test.
        /// </summary>
        readonly TextWriter oldConsole = Console.Out;

        public ServiceTests()
        {
            Directory.CreateDirectory(ComponentFolder);
            // Every test starts without a policy file, so PolicyConfig starts out on its default
            // policy.
            File.Delete(Constants.ComponentPolicyPath);
            Console.SetOut(console);
        }

        public void Dispose()
        {
            Console.SetOut(oldConsole);
        }

        internal static void WritePolicy(string json)
        {
            File.WriteAllText(Constants.ComponentPolicyPath, json);
        }

        /// <summary>
        /// The graph Program builds: each interface of the service's libraries to its one class.
        /// </summary>
        internal static SimpleContainer BuildContainer(ILogService logger)
        {
            var container = new SimpleContainer();
            container.Register<ILogService>(logger);
            // Picks the Register overload with two type arguments (interface, class) so it can be
            // closed over types found at runtime.
            var register = typeof(SimpleContainer).GetMethods().Single(m => m.Name == "Register" && m.GetGenericArguments().Length == 2);
            // Collects every public concrete class from the assemblies of these three types.
            var classes = new[] { typeof(PolicyConfig), typeof(RegistryUtils), typeof(Ixbeza.Compression.CompressionUtils) }
                .SelectMany(a => a.Assembly.GetTypes()).Where(t => t.IsClass && t.IsPublic && !t.IsAbstract).ToList();
            // Pairs each interface with each class implementing it and keeps interfaces that have
            // exactly one class; an interface with two classes is left unregistered, and
            // ILogService is skipped because the instance above is registered.
            foreach (var group in classes.SelectMany(c => c.GetInterfaces().Select(i => new { i, c })).GroupBy(p => p.i).Where(g => g.Count() == 1 && g.Key != typeof(ILogService)))
            {
                // Singletons are per container, so each BuildContainer call yields a fresh graph.
                register.MakeGenericMethod(group.Key, group.Single().c).Invoke(container, new object[] { ContainerLifestyles.Singleton });
            }
            container.Register<ServiceMain, ServiceMain>();
            return container;
        }

        static ServiceMain BuildService(ILogService logger)
        {
            return BuildContainer(logger).Resolve<ServiceMain>();
        }

        static Timer TimerOf(ServiceMain service, string name)
        {
            // The timers are private fields, read by name through reflection.
            return (Timer)typeof(ServiceMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
        }

        [Fact]
        public void Verify_ThroughProgram_BuildsTheGraphAndStops()
        {
            WritePolicy("{\"PolicyCheckIntervalSecs\": 30}");

            typeof(ServiceMain).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "verify" } });

            Assert.Contains("Info: SNG service verified successfully.", console.ToString());
            Assert.Contains("Info: Service stop completed.", console.ToString());
        }

        [Fact]
        public void PolicyConfig_ReportsEachChangeWithItsType_AndRemembersTheLastAcrossRestarts()
        {
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\GalneDex").Close();
            var logger = new SngLogService();
            var fileSystemUtils = new FileSystemUtils(logger);
            Func<PolicyConfig> newPolicyConfig = () => new PolicyConfig(logger, new FileSystemPolicyStorage(logger, fileSystemUtils), new RegistryUtils(logger), new HashUtils());
            var policyConfig = newPolicyConfig();

            // With no policy file there is nothing to apply, so the result is None and the default
            // policy stays current.
            Assert.Equal(AppChangeType.None, policyConfig.CheckForUpdatedPolicy());
            Assert.True(policyConfig.CurrentPolicy.IsDefault);

            WritePolicy("{\"PolicyCheckIntervalSecs\": 30, \"PlatformWindows\": {\"EnableServiceScan\": false}}");
            // The first policy read from the file counts as a change that forces a full scan.
            Assert.Equal(AppChangeType.ForceFullscanChange, policyConfig.CheckForUpdatedPolicy());
            Assert.False(policyConfig.CurrentPolicy.IsDefault);
            Assert.Equal(30, policyConfig.CurrentPolicy.PolicyCheckIntervalSecs);
            // Reading an unchanged file reports None.
            Assert.Equal(AppChangeType.None, policyConfig.CheckForUpdatedPolicy());

            WritePolicy("{\"PolicyCheckIntervalSecs\": 45, \"PlatformWindows\": {\"EnableServiceScan\": false}}");
            // A change of the check interval alone is reported as OtherChange.
            Assert.Equal(AppChangeType.OtherChange, policyConfig.CheckForUpdatedPolicy());
            Assert.Equal(45, policyConfig.CurrentPolicy.PolicyCheckIntervalSecs);

            WritePolicy("{\"PolicyCheckIntervalSecs\": 45, \"PlatformWindows\": {\"EnableServiceScan\": true}}");
            // Turning on the service scan changes what a scan collects, so it forces a full scan.
            Assert.Equal(AppChangeType.ForceFullscanChange, policyConfig.CheckForUpdatedPolicy());
            Assert.True(policyConfig.CurrentPolicy.PlatformWindows.EnableServiceScan);

            var restarted = newPolicyConfig();
            // A new instance with new storage reports None and already holds the interval 45, so
            // the last policy survives the restart.
            Assert.Equal(AppChangeType.None, restarted.CheckForUpdatedPolicy());
            Assert.Equal(45, restarted.CurrentPolicy.PolicyCheckIntervalSecs);
        }

        [Fact]
        public void ServiceInit_SetsTheTimersFromThePolicy_AndStopDisablesThem()
        {
            // Policy values are in seconds and timer intervals are in milliseconds: 7 becomes 7000
            // and 11 becomes 11000.
            WritePolicy("{\"PolicyCheckIntervalSecs\": 7, \"ScanCheckIntervalSecs\": 11, \"MaxMissedFullScanIntervals\": 0}");
            var service = BuildService(new SngLogService());

            service.ServiceInit();

            Assert.Equal(7000, TimerOf(service, "_policyCheckTimer").Interval);
            Assert.Equal(11000, TimerOf(service, "_scanCheckTimer").Interval);
            Assert.True(TimerOf(service, "_policyCheckTimer").Enabled);
            Assert.True(TimerOf(service, "_scanCheckTimer").Enabled);
            Assert.Contains("Info: Setting policy check interval to 7 secs", console.ToString());
            Assert.Contains("Info: Setting scan check interval to 11 secs", console.ToString());
            Assert.DoesNotContain("Using default policy", console.ToString());

            // OnStop is not public, so it is invoked through reflection.
            typeof(ServiceMain).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            Assert.False(TimerOf(service, "_policyCheckTimer").Enabled);
            Assert.False(TimerOf(service, "_scanCheckTimer").Enabled);
        }

        [Fact]
        public void ServiceInit_WithoutPolicy_UsesTheDefaultPolicyAndRunsNoScan()
        {
            var service = BuildService(new SngLogService());

            service.ServiceInit();

            Assert.Contains("Info: Using default policy, scanning is disabled until server policy received.", console.ToString());
            // The default policy sets 600 seconds for the policy check and 60 seconds for the scan
            // check.
            Assert.Equal(600000, TimerOf(service, "_policyCheckTimer").Interval);
            Assert.Equal(60000, TimerOf(service, "_scanCheckTimer").Interval);
            // With the default policy no scan runs, so no scan state is written.
            Assert.False(File.Exists(Path.Combine(Constants.ComponentPath, "LastScan.json")));
        }
    }
}
