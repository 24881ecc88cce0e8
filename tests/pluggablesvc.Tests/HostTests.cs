/*
 * Checks the host from outside and from inside. One test starts a copy of the host build as a
 * separate process, gives it a zipped policy with a one-second periodic trigger, and waits for at
 * least two payloads in Outbox. It then checks that the idle process uses little CPU, stops it
 * with SIGTERM and reads a payload and its header. The other tests each build an in-process Engine
 * and check plug-in lookup by method name, the refusal of a Windows-only method, loading of null
 * policy fields, cron timing and the public IP lookup against a local HTTP listener.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Autofac;
using Ixbeza.PluginManager;
using Mono.Unix.Native;
using Newtonsoft.Json.Linq;
using pluggableshared;
using Xunit;

namespace pluggablesvc.Tests;

public class HostTests
{
    [Fact]
    public void HostWritesPeriodicPayloadsWithHeadersAndStopsOnSigterm()
    {
        var dir = Directory.CreateTempSubdirectory("pluggablesvc-host").FullName;
        try
        {
            Engine.CopyHost(dir);
            var motd = Path.Combine(dir, "motd.txt");
            File.WriteAllText(motd, "hello\n");
            var policy = new JObject
            {
                ["version1"] = new JObject
                {
                    ["payloads"] = new JArray(new JObject
                    {
                        ["payloadId"] = "demo",
                        ["triggers"] = new JObject { ["periodic"] = "1" },
                        ["items"] = JArray.Parse($$"""
                            [ {"dataitem": ["motd", "string", {"fileread": [{{new JValue(motd).ToString(Newtonsoft.Json.Formatting.None)}}]}]},
                              {"dataitem": ["product", "string", {"regvalue": ["LocalMachine", "x64", "SOFTWARE", "Product"]}]},
                              {"dataitem": ["os", "string", {"platform": []}]} ]
                            """)
                    })
                }
            };
            // The policy is stored as policy.json inside policy.zip in the host folder. CopyHost
            // left out any policy.zip from the build, so this is the only policy.
            using (var zip = ZipFile.Open(Path.Combine(dir, "policy.zip"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("policy.json").Open()))
            {
                writer.Write(policy.ToString());
            }

            var output = new StringBuilder();
            using var host = Process.Start(new ProcessStartInfo(Path.Combine(dir, "pluggablesvc")) { RedirectStandardOutput = true, WorkingDirectory = dir });
            // Output lines arrive on another thread, hence the lock. The final null Data at end of
            // stream appends an empty line.
            host.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            host.BeginOutputReadLine();
            var outbox = Path.Combine(dir, "Outbox");
            var waited = Stopwatch.StartNew();
            // Reaching the 30 s limit does not fail the test here. The later count assertion fails
            // instead and prints the host output.
            while ((!Directory.Exists(outbox) || Directory.GetFiles(outbox, "*.zip").Length < 2) && waited.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(200);
            }
            // Without an RPC server, ProviderService still polls once a second rather than spinning.
            var cpu = host.TotalProcessorTime;
            Thread.Sleep(2000);
            // Refresh discards cached process information before the second reading.
            host.Refresh();
            Assert.True(host.TotalProcessorTime - cpu < TimeSpan.FromSeconds(1), $"{host.TotalProcessorTime - cpu} of CPU in 2 s");
            // SIGTERM must give a graceful stop: exit within 15 s, exit code 0 and the stop
            // message on standard output.
            Syscall.kill(host.Id, Signum.SIGTERM);
            Assert.True(host.WaitForExit(15000));
            Assert.Equal(0, host.ExitCode);
            Assert.Contains("pluggablesvc stopped", output.ToString());

            var payloads = Directory.GetFiles(outbox, "*.zip");
            Assert.True(payloads.Length >= 2, output.ToString());
            // Every payload comes from the same policy, so whichever file GetFiles lists first is
            // good enough. Its header is the .hdr file with the same name.
            var header = File.ReadAllText(Path.ChangeExtension(payloads[0], ".hdr"));
            Assert.Contains("\"PayloadId\": \"demo\"", header);
            Assert.Contains("\"Reason\": \"Periodic (1)\"", header);
            using var payload = ZipFile.OpenRead(payloads[0]);
            // Single also asserts that the payload zip holds exactly one entry.
            var json = JObject.Parse(new StreamReader(payload.Entries.Single().Open()).ReadToEnd());
            Assert.Equal("hello\n", (string)json["motd"]);
            Assert.Equal("linux", (string)json["os"]);
            // On Linux the registry item gives no value, so its key is absent, while the other two
            // items still appear.
            Assert.Null(json["product"]);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void PluginManagerMapsTheExecutionNamesOfAllThreePlugins()
    {
        using var engine = new Engine();
        var map = engine.Container.Resolve<IPluginManager>().ExecutionMethodToPlugin;
        // The keys differ in case from the rules ("DataItem", "REGVALUE"), so the map is looked up
        // without regard to case.
        Assert.Equal("builtin", map["DataItem"].Name);
        Assert.Equal("FilePlugin", map["fileread"].Name);
        Assert.Equal("RegistryPlugin", map["REGVALUE"].Name);
    }

    [Fact]
    public void WindowsOnlyMethodIsRefusedWithThePlatformError()
    {
        using var engine = new Engine();
        var trace = new PayloadEvaluationTrace();
        var result = engine.Evaluate("""{"dataitem": ["v", "", {"regenumkeys": ["LocalMachine", "x64", "SOFTWARE"]}]}""", trace);
        Assert.Null(result);
        // The refusal counts as exactly one trace error, and the item gives no dictionary at all.
        Assert.Equal(1, trace.ErrorCount);
        Assert.Contains("Unable to execute method:regenumkeys targeting Windows on operating system:linux", trace.LastError.Message);
    }

    [Fact]
    public void PayloadWithNullTriggersAndThresholdsLoads()
    {
        using var engine = new Engine();
        var policy = engine.Container.Resolve<IPolicySerializer>().DeserializePolicyObject(
            """{"version1": {"payloads": [{"payloadId": "p", "triggers": null, "thresholds": null, "items": []}]}}""");
        var payload = Assert.Single(policy.PolicyVersion1.Payloads);
        // Null triggers load as an empty collection rather than null.
        Assert.Empty(payload.PayloadTriggers);
    }

    [Fact]
    public void CronTriggerGivesTheNextTimeAfterALocalTime()
    {
        using var engine = new Engine();
        var now = DateTime.Now;
        var next = new CronTrigger("*/5 * * * * *", engine.Container.Resolve<Ixbeza.Common.ILogService>()).NextTriggerTime(now);
        // The expression fires every five seconds, so the next time is at most 5 s after the local
        // now.
        Assert.InRange(next - now, TimeSpan.Zero, TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void PublicIpLookupTakesNoAddressFromAnAnswerWithoutOne()
    {
        using var engine = new Engine();
        // Port 0 lets the system pick a free port, which is then read back for the URL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            stream.Read(new byte[4096]);
            var body = "<html><body>Service unavailable<BR></body></html>";
            // The body is ASCII, so its character count equals the Content-Length in bytes. It is
            // a 200 answer that holds no address.
            stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
        });
        // The environment variable is process-wide, so the finally block clears it.
        Environment.SetEnvironmentVariable("PLUGGABLESVC_PUBLIC_IP_URL", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        try
        {
            var monitor = new MonitorNetworkChange(engine.Container.Resolve<Ixbeza.Common.ILogService>(), null, null, null);
            // An answer with no address gives an empty string rather than the page text.
            Assert.Equal("", monitor.GetPublicIP());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PLUGGABLESVC_PUBLIC_IP_URL", null);
            listener.Stop();
        }
    }
}
