/*
 * Calls the file plug-in's rule functions through the host's Engine, so each call goes through the
 * evaluator and plug-in manager. Every test gets a temporary folder holding notes.txt with the 14
 * bytes "one\ntwo\nthree\n". Call turns a method name and its arguments into a one-key JSON rule
 * and returns whatever Engine.Value gives back. For example, Call("filelines", path, 2, 2) sends
 * {"filelines": [path, 2, 2]}.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using pluggablesvc.Tests;
using Xunit;

namespace Ixbeza.FilePlugin.Tests;

/// <summary>
/// The file plug-in's jobs as rules call them, through the host's evaluator and plug-in manager,
/// on files made in a temporary folder.
/// </summary>
public class FilePluginTests : IDisposable
{
    private readonly Engine _engine = new Engine();
    /// <summary>
    /// Each instance gets a uniquely named folder under the system temp path, starting with
    /// "fileplugin".
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fileplugin").FullName;
    private readonly string _file;

    public FilePluginTests()
    {
        _file = Path.Combine(_dir, "notes.txt");
        File.WriteAllText(_file, "one\ntwo\nthree\n");
    }

    public void Dispose()
    {
        // The engine is disposed before its folder is deleted.
        _engine.Dispose();
        Directory.Delete(_dir, true);
    }

    private object Call(string method, params object[] args)
    {
        // SerializeObject quotes and escapes each argument; the doubled braces in the interpolated
        // string are literal braces.
        return _engine.Value($"{{\"{method}\": {JsonConvert.SerializeObject(args)}}}");
    }

    [Fact]
    public void ReadsFilesAndLineRanges()
    {
        Assert.Equal("one\ntwo\nthree\n", Call("fileread", _file));
        // A one-line range yields a string, while a longer range yields an array cut to the file's
        // three lines.
        Assert.Equal("two", Call("filelines", _file, 2, 2));
        Assert.Equal(new[] { "two", "three" }, Call("filelines", _file, 2, 9));
        // A missing file reads as an empty string rather than failing.
        Assert.Equal("", Call("fileread", Path.Combine(_dir, "missing.txt")));
        Assert.Equal(true, Call("fileexists", _file));
        // A path to a file is not reported as a directory.
        Assert.Equal(false, Call("directoryexists", _file));
    }

    [Fact]
    public void ReportsFileAttributes()
    {
        // The padded, capitalized name still matches; the size is a long, 3+1+3+1+5+1 = 14 bytes.
        Assert.Equal(14L, Call("fileattr", _file, " Size "));
        // Write time comes back as Unix milliseconds in UTC.
        Assert.Equal(new DateTimeOffset(File.GetLastWriteTimeUtc(_file)).ToUnixTimeMilliseconds(), Call("fileattr", _file, "writetimeutc"));
        // An empty attribute name returns every attribute in a dictionary.
        var all = (Dictionary<string, object>)Call("fileattr", _file, "");
        Assert.Equal("notes.txt", all["name"]);
        Assert.Equal(".txt", all["extension"]);
        // An unknown attribute name gives null.
        Assert.Null(Call("fileattr", _file, "colour"));
    }

    [Fact]
    public void HashesFileContents()
    {
        // Digests are lower-case hex, and the algorithm name is matched whatever its case.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("one\ntwo\nthree\n"))), Call("filehash", _file, "sha256"));
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("one\ntwo\nthree\n"))), Call("filehash", _file, "MD5"));
        // An unsupported algorithm gives an empty string.
        Assert.Equal("", Call("filehash", _file, "crc32"));
    }

    [Fact]
    public void FindsFilesByPattern()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "sub"));
        File.WriteAllText(Path.Combine(_dir, "a.conf"), "");
        File.WriteAllText(Path.Combine(_dir, "sub", "b.conf"), "");
        // With the first flag false the search stays in the top folder; with it true (next line)
        // the file in sub is found as well.
        Assert.Equal(new[] { Path.Combine(_dir, "a.conf") }, Call("findfile", _dir, "*.conf", false, false, false));
        Assert.Equal(2, ((string[])Call("findfile", _dir, "*.conf", true, false, false)).Length);
    }

    [Fact]
    public void JoinsPathsWithOneSeparatorOfThisSystem()
    {
        // Backslashes become this system's "/" and the separators at the join merge into one.
        Assert.Equal("/var/log/app/x.log", Call("pathjoin", "/var\\log\\", "/app/x.log"));
        // Joining onto the root gives a single leading separator.
        Assert.Equal("/etc/hosts", Call("pathjoin", "/", "etc/hosts"));
    }
}
