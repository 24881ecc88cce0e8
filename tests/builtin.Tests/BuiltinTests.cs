/*
 * Runs the builtin rule functions end to end by giving JSON rule text to an Engine. Its Value
 * method returns one function's result, and its Evaluate method returns a payload's data items,
 * with errors and raised events recorded in an optional PayloadEvaluationTrace. The storage test
 * reads a named store back through a separate FileSystemStorageContainer built on the engine's
 * Environment. The session test points the session functions at a temporary folder through a
 * process environment variable that it sets and removes through libc.
 */
using System.Runtime.InteropServices;
using pluggableshared;
using pluggablesvc.Tests;
using Xunit;

namespace builtin.Tests;

/// <summary>
/// The builtin functions as rules call them, through the host's evaluator and plug-in manager.
/// </summary>
public class BuiltinTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test gets its own engine,
    /// and Dispose releases it when that test ends.
    /// </summary>
    private readonly Engine _engine = new Engine();

    // The native stand-ins read the process environment, which Environment.SetEnvironmentVariable leaves alone.
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Removes the variable again so later tests in the same process do not see the deleted
    /// temporary folder.
    /// </summary>
    [DllImport("libc")]
    private static extern int unsetenv(string name);

    public void Dispose()
    {
        _engine.Dispose();
    }

    [Fact]
    public void DataitemKeepsItsValueOnlyOnTheNamedPlatforms()
    {
        // The sixth argument lists platforms. The first list includes linux, the platform these
        // tests expect, so the item keeps "x". The second list omits it, and the whole evaluation
        // returns null.
        Assert.Equal(new Dictionary<string, object> { ["v"] = "x" }, _engine.Evaluate("""{"dataitem": ["v", "string", "x", null, null, ["windows", "linux"]]}"""));
        Assert.Null(_engine.Evaluate("""{"dataitem": ["v", "string", "x", null, null, ["windows", "osx"]]}"""));
    }

    [Fact]
    public void StringFunctions()
    {
        Assert.Equal("ABC", _engine.Value("""{"strcase": ["upper", "abc"]}"""));
        Assert.Equal("a-b-c", _engine.Value("""{"join": [{"split": ["a,b,c", ","]}, "-"]}"""));
        Assert.Equal("xbx", _engine.Value("""{"replace": ["aba", "a", "x"]}"""));
        // "--abc  " trimmed with "-" gives "abc", so a null third argument still strips the
        // trailing spaces as well as the leading dashes.
        Assert.Equal("abc", _engine.Value("""{"trim": ["--abc  ", "-", null]}"""));
        // escapestr makes the dot literal, so the pattern matches inside "xa.by" but not "axb",
        // which an unescaped dot would have matched.
        Assert.Equal(true, _engine.Value("""{"strregex": [{"escapestr": ["a.b"]}, "xa.by"]}"""));
        Assert.Equal(false, _engine.Value("""{"strregex": [{"escapestr": ["a.b"]}, "axb"]}"""));
        // The third argument turns on case-insensitive comparison: "he" matches "Hello" with true,
        // while "LO" fails against "lo" with false.
        Assert.Equal(true, _engine.Value("""{"startswith": ["Hello", "he", true]}"""));
        Assert.Equal(false, _engine.Value("""{"endswith": ["Hello", "LO", false]}"""));
        // "a" occurs at 0 and 3, so the expected 3 shows that true selects the last occurrence.
        Assert.Equal(3, _engine.Value("""{"indexof": ["a", "abca", true]}"""));
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", _engine.Value("""{"strhash": ["abc", "sha256"]}"""));
    }

    [Fact]
    public void DateFunctions()
    {
        // dateparse yields Unix milliseconds as a long, and dateformat with "utc" turns that same
        // number back into text in UTC.
        Assert.Equal(1704164645000L, _engine.Value("""{"dateparse": ["2024-01-02T03:04:05Z"]}"""));
        Assert.Equal("2024-01-02 03:04", _engine.Value("""{"dateformat": [1704164645000, "yyyy-MM-dd HH:mm", "utc"]}"""));
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Assert.InRange((long)_engine.Value("""{"time": []}"""), now - 5000, now + 5000);
        // TickCount64 counts milliseconds since system start, so the system start cannot be later
        // than now minus it, plus five seconds of slack.
        Assert.InRange((long)_engine.Value("""{"systemstart": []}"""), 0, now - System.Environment.TickCount64 + 5000);
    }

    [Fact]
    public void CollectionFunctions()
    {
        // Numbers written in the rule come back as doubles, so the sorted array holds 3.0, 2.0 and
        // 1.0.
        Assert.Equal(new object[] { 3.0, 2.0, 1.0 }, _engine.Value("""{"sort": [[1, 3, 2], "desc"]}"""));
        Assert.Equal(new object[] { "c", "b", "a" }, _engine.Value("""{"reverse": [["a", "b", "c"]]}"""));
        // Index 1 replaces "b" with "x", and index 2, one past the end, appends "y".
        Assert.Equal(new object[] { "a", "x", "y" }, _engine.Value("""{"setelem": [{"setelem": [["a", "b"], 1, "x"]}, 2, "y"]}"""));
        // createobj takes both a keyvaluepair result and a plain two-element array as an entry, so
        // the object has two keys.
        Assert.Equal(2, _engine.Value("""{"len": [{"createobj": [[{"keyvaluepair": ["k", 1]}, ["j", 2]]]}]}"""));
        Assert.Equal(1.0, _engine.Value("""{"val": ["k", {"createobj": [[{"keyvaluepair": ["k", 1]}]]}]}"""));
        // copy yields an equal object, so objcompare compares the nested arrays by content and
        // returns true.
        Assert.Equal(true, _engine.Value("""{"objcompare": [{"keyvaluepair": ["k", [1, "a"]]}, {"copy": [{"keyvaluepair": ["k", [1, "a"]]}]}]}"""));
        Assert.Equal("array", _engine.Value("""{"typeof": [[1]]}"""));
    }

    [Fact]
    public void StorageFunctionsKeepValuesForTheRuleOrInANamedStore()
    {
        // A set without a store name lasts only for its own evaluation: the sequence reads 5 back,
        // but the next Value call finds nothing.
        Assert.Equal(5.0, _engine.Value("""{"sequence": [[{"set": ["k", 5]}], {"get": ["k"]}]}"""));
        Assert.Null(_engine.Value("""{"get": ["k"]}"""));

        _engine.Value("""{"set": ["k", "kept", "mystore"]}""");
        _engine.Value("""{"set": ["o", {"keyvaluepair": ["since", {"dateparse": ["2024-01-02"]}]}, "mystore"]}""");
        Assert.Equal("kept", _engine.Value("""{"get": ["k", "mystore"]}"""));

        // A new process reads the store back from its file, values with their types.
        var logger = new pluggablesvc.ConsoleLogService();
        // Built on the engine's Environment, the container reads the same store files the engine
        // wrote mystore to.
        var reloaded = new FileSystemStorageContainer(logger, new Ixbeza.Common.FileSystemUtils(logger), new Ixbeza.Common.Serialization.Json.JsonObjectSerializer(), _engine.Environment).GetStorage("mystore");
        Assert.Equal("kept", reloaded.GetValue("k"));
        // The reloaded timestamp is a long, not a double, so the value's type survives the file.
        Assert.Equal(new Dictionary<string, object> { ["since"] = 1704153600000L }, reloaded.GetValue("o"));
    }

    [Fact]
    public void ErrorAndEventFunctions()
    {
        var trace = new PayloadEvaluationTrace();
        // An error inside the item drops it, so Evaluate returns null, and the trace counts one
        // error carrying the message text.
        Assert.Null(_engine.Evaluate("""{"dataitem": ["v", "", {"error": ["boom"]}]}""", trace));
        Assert.Equal(1, trace.ErrorCount);
        Assert.Contains("boom", trace.LastError.Message);

        trace = new PayloadEvaluationTrace();
        // skip also drops the item, but the trace records no error.
        Assert.Null(_engine.Evaluate("""{"dataitem": ["v", "", {"skip": []}]}""", trace));
        Assert.Equal(0, trace.ErrorCount);

        trace = new PayloadEvaluationTrace();
        _engine.Evaluate("""{"dataitem": ["v", "", {"raiseevent": ["myevent", "arg1"]}]}""", trace);
        Assert.Equal("myevent", trace.TriggeredEvents.Single().Id);
        Assert.Equal("arg1", trace.TriggeredEvents.Single().Arg);

        // trigger returns the reason passed as Evaluate's third argument, and returns its own
        // argument only when that reason is null.
        Assert.Equal("Periodic (60)", _engine.Evaluate("""{"dataitem": ["v", "", {"trigger": ["simulated"]}]}""", null, "Periodic (60)")["v"]);
        Assert.Equal("simulated", _engine.Evaluate("""{"dataitem": ["v", "", {"trigger": ["simulated"]}]}""", null, null)["v"]);
    }

    [Fact]
    public void SessionFunctionsReadTheUserSessions()
    {
        var data = Directory.CreateTempSubdirectory("builtin-sessions").FullName;
        File.WriteAllText(Path.Combine(data, "sessions"), "1 disconnected unlocked local bob WORKGROUP Console\n2 active locked remote alice CORP RDP-Tcp#0\n");
        // The overwrite flag 1 replaces any existing value.
        setenv("SECURITY_STUB_DATA", data, 1);
        try
        {
            var sessions = (object[])_engine.Value("""{"usersessions": []}""");
            // Sessions come back in file order, each one a dictionary keyed by field name.
            Assert.Equal(new object[] { "bob", "alice" }, sessions.Select(s => ((Dictionary<string, object>)s)["username"]));
            var console = (Dictionary<string, object>)_engine.Value("""{"consolesession": []}""");
            // The expected console session is alice's active, locked one, not bob's disconnected
            // line that ends in Console.
            Assert.Equal("alice", console["username"]);
            Assert.Equal(true, console["locked"]);
        }
        finally
        {
            // Runs even when an assertion fails, so neither the variable nor the folder outlives
            // the test.
            unsetenv("SECURITY_STUB_DATA");
            Directory.Delete(data, true);
        }
    }
}
