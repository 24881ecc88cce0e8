/*
 * Builds the host's dependency-injection container in the test process and evaluates payload item
 * rules through it. The constructor takes the builder from Program.Compose with in-process
 * evaluation, adds a TestEnvironment as IEnvironment, and builds the container that Evaluate and
 * Value resolve from. The TestEnvironment gives each Engine its own new temporary component
 * folder, but takes plug-ins from the host build's plugins folder. Dispose disposes the container
 * first and then deletes that folder. CopyHost is separate: it copies the host build so it can be
 * started as a real process.
 */
using Autofac;
using pluggableshared;

namespace pluggablesvc.Tests;

/// <summary>
/// The host's composition (Program.Compose) over a temporary component folder, with the plug-ins
/// of the host's build (its plugins folder).
/// </summary>
public sealed class Engine : IDisposable
{
    /// <summary>
    /// The host's output folder: pluggablesvc/bin/&lt;configuration&gt;/net10.0.
    /// </summary>
    public static readonly string HostDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../../pluggablesvc/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0"));

    public readonly TestEnvironment Environment = new TestEnvironment();
    public readonly Autofac.IContainer Container;

    /// <summary>
    /// Copies the host's build into dir, less what a run there leaves (policies, payloads, state).
    /// </summary>
    public static void CopyHost(string dir)
    {
        // These names are matched only as top-level entries of HostDir, so for example
        // policies/a.json is skipped but plugins/policies would be copied.
        var leftByRuns = new[] { "policy.zip", "policies", "Outbox", "Temp", "cache", "lastscanresults.json" };
        foreach (var file in Directory.GetFiles(HostDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(HostDir, file);
            // The first segment is split on '/', which is the Linux separator these tests run
            // under.
            if (leftByRuns.Contains(relative.Split('/')[0]))
            {
                continue;
            }
            var target = Path.Combine(dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // File.Copy is called without overwrite, so dir must not already hold these files.
            File.Copy(file, target);
        }
    }

    public Engine()
    {
        var builder = Program.Compose(inProcessEvaluation: true);
        // Autofac resolves the last registration by default, so this environment is used over any
        // IEnvironment that Compose registered.
        builder.RegisterInstance(Environment).As<IEnvironment>();
        Container = builder.Build();
    }

    /// <summary>
    /// Evaluates one payload item rule as PayloadGenerator does; null when it gives no dictionary.
    /// </summary>
    public Dictionary<string, object> Evaluate(string rule, PayloadEvaluationTrace trace = null, string triggerId = "test")
    {
        // The item key is always "test". The trace defaults to a new one, and callers that want to
        // inspect errors pass their own.
        return Container.Resolve<IPayloadItemEvaluator>().Evaluate(new EvaluationParams
        {
            key = "test",
            itemRule = rule,
            evaluationTrace = trace ?? new PayloadEvaluationTrace(),
            triggerId = triggerId
        });
    }

    /// <summary>
    /// The value of a rule of the form {"dataitem": ["v", "type", VALUE]}.
    /// </summary>
    public object Value(string valueRule)
    {
        // For example, Value("{\"platform\": []}") evaluates {"dataitem": ["v", "", {"platform":
        // []}]}. A null result gives null, while a dictionary without "v" makes the indexer throw.
        return Evaluate($"{{\"dataitem\": [\"v\", \"\", {valueRule}]}}")?["v"];
    }

    public void Dispose()
    {
        Container.Dispose();
        // The recursive delete also removes Outbox, Temp, cache and any other files that the
        // evaluation wrote under the component path.
        Directory.Delete(Environment.ComponentPath, true);
    }
}

public class TestEnvironment : IEnvironment
{
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();

    /// <summary>
    /// Each instance creates its own folder when it is constructed, so ComponentsFolderPath is the
    /// system temporary folder.
    /// </summary>
    public string ComponentPath { get; } = Directory.CreateTempSubdirectory("pluggablesvc-test").FullName;
    public string PluginsFolder => Path.Combine(Engine.HostDir, "plugins");
    /// <summary>
    /// The flag is set before the token is cancelled, so code woken by the cancellation already
    /// sees IsShuttingDown as true.
    /// </summary>
    public void IssueShutdown() { IsShuttingDown = true; _cts.Cancel(); }
    public bool IsShuttingDown { get; private set; }
    public CancellationToken CancellationToken => _cts.Token;
    public string ComponentsFolderPath => Path.GetDirectoryName(ComponentPath);
    /// <summary>
    /// A null or empty path falls back to Outbox under the component folder.
    /// </summary>
    public string ComponentOutboxPath(string outboxPath) => string.IsNullOrEmpty(outboxPath) ? Path.Combine(ComponentPath, "Outbox") : outboxPath;
    public string ComponentTempPath => Path.Combine(ComponentPath, "Temp");
    public string LastScanResultsFilePath => Path.Combine(ComponentPath, "lastscanresults.json");
    public string PolicyFilePath => Path.Combine(ComponentPath, "policy.zip");
    public string ComponentPoliciesPath => Path.Combine(ComponentPath, "policies");
    public string ProcessName => "pluggablesvc-test";
    public string ExecutableName => "pluggablesvc-test";
    public void PerformCleanup() { }
    public string UserEvaluationFilesPath => Path.Combine(ComponentPath, "user");
    public string DataStoragePath => Path.Combine(ComponentPath, "cache");
    public long DataAgingIntervalSeconds => 3600;
    /// <summary>
    /// This is 30 days.
    /// </summary>
    public long MaxDataAgeSeconds => 2592000;
    public long EvalProcessRecycleTimeSecs => 3600;
    /// <summary>
    /// This is 60 seconds.
    /// </summary>
    public long EvalProcessStartupTimeoutMs => 60000;
    public long PersistedStorageCacheRefreshCheckMs => 30000;
}
