/*
 * Runs the pluggablesvc host twice as a separate process on one temporary folder, and checks which
 * triggers fired from the payload files it writes to Outbox. HostRuns, an xUnit class fixture,
 * prepares the folder once. It copies the host, writes a zipped policy of eleven payloads, a FIFO,
 * a shell script named nmcli and a lastscanresults.json, and answers the public IP lookup from a
 * loopback TCP listener. Its constructor runs the host until every payload and a second counter
 * payload appear, reads the demo store's counter, then runs the host again. TriggerTests only
 * reads the lists and value left behind.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Unix.Native;
using Newtonsoft.Json.Linq;
using Xunit;

// Each host start kills the other pluggablesvc processes (CdcEnvironment.PerformCleanup), so the
// host runs of this project's tests must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pluggablesvc.Tests;

/// <summary>
/// Two runs of the host on one component folder. The first starts after a system restart, with
/// another public IP and another Wi-Fi network remembered in lastscanresults.json; a local HTTP
/// server answers the public IP lookup and an nmcli on PATH names the Wi-Fi network. Every rule is
/// evaluated by the host's evaluation children.
/// </summary>
public sealed class HostRuns : IDisposable
{
    /// <summary>
    /// Public so the tests can read lastscanresults.json after both runs.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("pluggablesvc-triggers").FullName;
    /// <summary>
    /// Payloads of each run in Outbox file-name order, with Id parsed from the header and Reason
    /// from the payload JSON.
    /// </summary>
    public readonly List<(string Id, string Reason, JObject Payload, string Header)> First, Second;
    /// <summary>
    /// The demo store's runs value is read between the runs, because the second run increments it.
    /// </summary>
    public readonly long StoredAfterFirst;

    public HostRuns()
    {
        Engine.CopyHost(Dir);
        // Opening a FIFO for reading blocks until a writer appears, and none ever does, so the
        // slow payload's fileread can only end through its Timeout threshold.
        Syscall.mkfifo(Path.Combine(Dir, "never.fifo"), FilePermissions.S_IRUSR | FilePermissions.S_IWUSR);
        var bin = Directory.CreateDirectory(Path.Combine(Dir, "bin")).FullName;
        // The script answers the terse -t query with the SSID line, and anything else with details
        // of a connected Wi-Fi device named HomeNet. HomeNet differs from the OldNet remembered
        // below.
        File.WriteAllText(Path.Combine(bin, "nmcli"), """
            #!/bin/sh
            if [ "$1" = "-t" ]; then echo "802-11-wireless.ssid:HomeNet"; exit 0; fi
            printf 'GENERAL.NM-MANAGED:yes\nGENERAL.TYPE:wifi\nGENERAL.CONNECTION:HomeNet\nGENERAL.STATE:100 (connected)\n'
            """);
        // ACCESSPERMS grants every permission bit, which includes execute, so the script can run.
        Syscall.chmod(Path.Combine(bin, "nmcli"), FilePermissions.ACCESSPERMS);
        // Each remembered value differs from what the first run sees, so the restart, public IP
        // and SSID payloads are expected to fire there.
        File.WriteAllText(Path.Combine(Dir, "lastscanresults.json"),
            """{"LastProcessedSystemRestart": "2000-01-01T00:00:00Z", "LastPublicIPAddress": "203.0.113.1", "LastSSID": "OldNet"}""");

        // Both stagger delays are zero. The default item stores the trigger reason under "reason",
        // and more is spliced in before items to add fields.
        string Payload(string id, string triggers, string items = """[{"dataitem": ["reason", "string", {"trigger": ["none"]}]}]""", string more = "")
            => $$"""{"payloadId": "{{id}}", "zippedPayload": false, "triggers": {{triggers}}, "minStaggerInitialScanDelay_minutes": 0, "maxStaggerInitialScanDelay_minutes": 0 {{more}}, "items": {{items}}}""";
        // counter increments runs in the demo store and raises probe-alert with "hot", which the
        // datapoint:runs and custom:probe-alert payloads wait for. cool fires often but has a
        // 3600-second cooloff, longer than any run. alone has an empty evaluationGroup. slow pairs
        // the FIFO read with a Timeout threshold of 1500. Periodic appears both as a number and as
        // a string.
        var policy = "{\"version1\": {\"payloads\": [" + string.Join(",",
            Payload("counter", """{"periodic": 3}""",
                """[{"dataitem": ["runs", "number", {"set": ["runs", {"+": [{"get": ["runs", "demo"]}, 1]}, "demo"]}]}, {"raiseevent": ["probe-alert", "hot"]}]""",
                """, "hdrtemplates": ["Id: <<PayloadId>>; Reason: <<Reason>>; Runs: <<Storage demo:runs>>; Os: <<osplatform>>", "Hash: <<PayloadHash>>"]"""),
            Payload("cron", """{"cron": "*/5 * * * * *"}"""),
            Payload("changed", """{"events": ["payloadchange"]}"""),
            Payload("datapoint", """{"events": ["datapoint:runs"]}"""),
            Payload("custom", """{"events": ["custom:probe-alert"]}"""),
            Payload("restart", """{"events": ["systemrestart"]}"""),
            Payload("publicip", """{"events": ["publicipchange"]}"""),
            Payload("wifi", """{"events": ["ssidchange"]}"""),
            Payload("cool", """{"cron": "*/2 * * * * *"}""", more: """, "cooloffPeriodSecs": 3600"""),
            Payload("alone", """{"periodic": "3600"}""", """[{"dataitem": ["os", "string", {"platform": []}]}]""", """, "evaluationGroup": "" """),
            Payload("slow", """{"periodic": "3600"}""",
                """[{"dataitem": ["os", "string", {"platform": []}]}, {"dataitem": ["stuck", "string", {"fileread": ["never.fifo"]}]}]""",
                """, "outputFormat": "jsonWithTrace", "thresholds": [{"Name": "quick", "Type": "Timeout", "Level": "error", "Value": 1500, "StatusCode": "Timeout"}]""")) + "]}}";
        // The using order disposes the writer before the archive, so the policy.json entry is
        // complete when the zip closes.
        using (var zip = ZipFile.Open(Path.Combine(Dir, "policy.zip"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("policy.json").Open()))
        {
            writer.Write(policy);
        }

        // The public IP lookup, answered on 127.0.0.1 until the runs are over.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The two-minute token ends the server loop even if a run hangs, and the finally block
        // cancels it sooner.
        using var serving = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        Task.Run(async () =>
        {
            while (!serving.IsCancellationRequested)
            {
                // Each connection gets one read that ignores the request, then a fixed answer,
                // after which the connection closes.
                using var client = await listener.AcceptTcpClientAsync(serving.Token);
                var stream = client.GetStream();
                await stream.ReadAsync(new byte[4096], serving.Token);
                var body = "Your IP address is: 203.0.113.7<BR>";
                // The body is ASCII, so its character count equals the byte count sent as
                // Content-Length.
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"), serving.Token);
            }
        });
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        try
        {
            var ids = new[] { "counter", "cron", "changed", "datapoint", "custom", "restart", "publicip", "wifi", "cool", "alone", "slow" };
            // The first run waits for every id plus a second counter payload, which proves the
            // periodic trigger repeated. The second run needs only one counter payload.
            First = Run(bin, url, p => ids.All(id => p.Any(x => x.Id == id)) && p.Count(x => x.Id == "counter") >= 2);
            // The store file keeps each entry's value under Data, the key, then value.
            StoredAfterFirst = (long)JObject.Parse(File.ReadAllText(Path.Combine(Dir, "cache", "demo.json")))["Data"]["runs"]["value"];
            Second = Run(bin, url, p => p.Any(x => x.Id == "counter"));
        }
        finally
        {
            // Stops the server even when a run throws.
            serving.Cancel();
            listener.Stop();
        }
    }

    /// <summary>
    /// Starts the host, stops it with SIGTERM once the payloads it wrote meet done (or after 40 s)
    /// and returns those payloads in the order written.
    /// </summary>
    private List<(string Id, string Reason, JObject Payload, string Header)> Run(string bin, string url, Func<List<(string Id, string Reason, JObject Payload, string Header)>, bool> done)
    {
        var outbox = Path.Combine(Dir, "Outbox");
        // Files already in Outbox from the earlier run are left out, so each list holds only what
        // this run wrote.
        var before = Directory.Exists(outbox) ? Directory.GetFiles(outbox, "*.json").ToHashSet() : new HashSet<string>();
        var start = new ProcessStartInfo(Path.Combine(Dir, "pluggablesvc")) { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
        // bin comes first on PATH, so the host finds the nmcli script before any other one.
        start.Environment["PATH"] = bin + ":" + start.Environment["PATH"];
        start.Environment["PLUGGABLESVC_PUBLIC_IP_URL"] = url;
        using var host = Process.Start(start);
        // Draining both redirected streams keeps a full pipe from stalling the host.
        host.BeginOutputReadLine();
        host.BeginErrorReadLine();
        var payloads = new List<(string Id, string Reason, JObject Payload, string Header)>();
        var waited = Stopwatch.StartNew();
        // Polls every 250 ms and rebuilds the list each pass. A missing Outbox keeps the previous
        // list.
        while (!done(payloads) && waited.Elapsed < TimeSpan.FromSeconds(40))
        {
            Thread.Sleep(250);
            // Only .json files whose .hdr file exists are taken. Id comes from a JSON header's
            // PayloadId or from the template's "Id: " part. Reason comes from a top-level reason
            // or, in jsonWithTrace output, from payload.reason.
            payloads = !Directory.Exists(outbox) ? payloads : Directory.GetFiles(outbox, "*.json").Where(f => !before.Contains(f)).Order()
                .Where(f => File.Exists(Path.ChangeExtension(f, ".hdr")))
                .Select(f => (Header: File.ReadAllText(Path.ChangeExtension(f, ".hdr")), Payload: JObject.Parse(File.ReadAllText(f))))
                .Select(p => (Id: Regex.Match(p.Header, "(?:\"PayloadId\": \"|Id: )([^\";]+)").Groups[1].Value, Reason: (string)p.Payload["reason"] ?? (string)p.Payload["payload"]?["reason"], p.Payload, p.Header))
                .ToList();
        }
        // SIGTERM asks the host to exit, and the fixture fails if it is still running after 15 s.
        Syscall.kill(host.Id, Signum.SIGTERM);
        Assert.True(host.WaitForExit(15000));
        return payloads;
    }

    public void Dispose()
    {
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// All tests share one HostRuns, so the two host runs happen once for the whole class.
/// </summary>
public class TriggerTests : IClassFixture<HostRuns>
{
    private readonly HostRuns _runs;

    public TriggerTests(HostRuns runs)
    {
        _runs = runs;
    }

    /// <summary>
    /// Reads only the first run; tests inspect Second directly.
    /// </summary>
    private List<(string Id, string Reason, JObject Payload, string Header)> Of(string id)
    {
        return _runs.First.Where(p => p.Id == id).ToList();
    }

    [Fact]
    public void NumericPeriodicTriggerRunsItsPayloadRepeatedly()
    {
        Assert.True(Of("counter").Count >= 2);
        // Every counter header shows the expanded template, with the reason in its periodic form.
        Assert.All(Of("counter"), p => Assert.StartsWith("Id: counter; Reason: Periodic (3); Runs: ", p.Header));
    }

    [Fact]
    public void CronTriggerRunsItsPayload()
    {
        Assert.Equal("Cron (*/5 * * * * *)", Of("cron").First().Reason);
    }

    [Fact]
    public void PayloadChangeRunsOnlyWhenThePolicyChanged()
    {
        Assert.Equal("PayloadChange", Assert.Single(Of("changed")).Reason);
        // The second run sees the same policy, so payloadchange must not fire again.
        Assert.DoesNotContain(_runs.Second, p => p.Id == "changed");
    }

    [Fact]
    public void DataPointTriggerRunsWhenAnotherPayloadYieldsTheKey()
    {
        // The datapoint payload's reason is the key, runs, that counter's item yields.
        Assert.Equal("runs", Of("datapoint").First().Reason);
    }

    [Fact]
    public void CustomEventRaisedByARuleRunsItsPayload()
    {
        // The custom event's argument, "hot", becomes the reason.
        Assert.Equal("hot", Of("custom").First().Reason);
    }

    [Fact]
    public void SystemRestartSeenFromLastScanResultsRunsOnce()
    {
        Assert.Equal("SystemRestart", Assert.Single(Of("restart")).Reason);
        // The first run updated lastscanresults.json, so the second sees no new restart.
        Assert.DoesNotContain(_runs.Second, p => p.Id == "restart");
    }

    [Fact]
    public void PublicIpChangeRunsItsPayload()
    {
        Assert.Equal("PublicIpChange", Assert.Single(Of("publicip")).Reason);
        // The lookup's answer is written back to lastscanresults.json.
        Assert.Contains("\"LastPublicIPAddress\":\"203.0.113.7\"", File.ReadAllText(Path.Combine(_runs.Dir, "lastscanresults.json")));
    }

    [Fact]
    public void SsidChangeOnLinuxRunsItsPayload()
    {
        Assert.Equal("SSIDChange", Assert.Single(Of("wifi")).Reason);
        Assert.Contains("\"LastSSID\":\"HomeNet\"", File.ReadAllText(Path.Combine(_runs.Dir, "lastscanresults.json")));
    }

    [Fact]
    public void CooloffKeepsAFrequentTriggerToOnePayload()
    {
        // A cron every two seconds inside a 3600-second cooloff yields exactly one payload.
        Assert.Single(Of("cool"));
    }

    [Fact]
    public void StorageSurvivesAHostRestart()
    {
        Assert.True(_runs.StoredAfterFirst >= 2);
        // If the first run left runs at 3, the second run's first counter payload must report 4,
        // read back from the stored file.
        Assert.Equal(_runs.StoredAfterFirst + 1, (long)_runs.Second.First(p => p.Id == "counter").Payload["runs"]);
    }

    [Fact]
    public void TimeoutThresholdCutsTheItemAndTracesIt()
    {
        // jsonWithTrace nests items under payload, each with val, status, statusCode and trace.
        var payload = Assert.Single(Of("slow")).Payload["payload"];
        Assert.Equal("linux", (string)payload["os"]["val"]);
        Assert.Equal("error", (string)payload["stuck"]["status"]);
        Assert.Equal(2, (int)payload["stuck"]["statusCode"]);
        Assert.Contains("exceeded Timeout error threshold 'quick'", (string)payload["stuck"]["trace"]["lastError"]["Message"]);
    }

    [Fact]
    public void OneShotEvaluationChildEvaluatesAPayloadWithoutAGroup()
    {
        // Without jsonWithTrace, the item sits at the top level as a plain value.
        Assert.Equal("linux", (string)Assert.Single(Of("alone")).Payload["os"]);
    }
}
