/*
 * Checks the shared library's pieces one by one: the dependency container, the hash helpers,
 * atomic file writes, ISO 8601 text, zip compression and extraction, and registry reads. Most
 * tests make their own GUID folder under the temporary path and delete it at the end. The registry
 * test points Mono at a fresh folder and writes keys before reading them back through
 * RegistryUtils. NullLog stands in for ILogService wherever a class needs a log.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Ixbeza.Common;
using Ixbeza.Compression;
using Microsoft.Win32;
using Xunit;

namespace Ixbeza.Common.Tests
{
    /// <summary>
    /// Discards every message and reports level 0.
    /// </summary>
    public class NullLog : ILogService
    {
        public void Log(LogLevel logLevel, string message, params object[] args) { }
        public void Log(LogLevel logLevel, string message) { }
        public void SetLogLevel(LogLevel logLevel) { }
        public int GetCurrentLogLevel() => 0;
        public bool IsConsole { get; set; }
    }

    public class ContainerTests
    {
        public interface IGreeter { string Greet(); }
        /// <summary>
        /// Needs an IHashUtils in its constructor, so resolving it only works once that interface
        /// is registered.
        /// </summary>
        public class Greeter : IGreeter
        {
            private readonly IHashUtils _hash;
            public Greeter(IHashUtils hash) { _hash = hash; }
            public string Greet() => _hash.GetHash("a");
        }

        [Fact]
        public void ResolvesConstructorDependenciesAndRefusesUnregisteredOnes()
        {
            var container = new SimpleContainer();
            container.Register<IGreeter, Greeter>();
            // Assert.Throws matches the exact type, so the container must throw Exception itself,
            // not a subclass.
            Assert.Throws<Exception>(() => container.Resolve<IGreeter>());

            container.Register<IHashUtils, HashUtils>();
            var greeter = container.Resolve<IGreeter>();
            // The standard MD5 of "a", the digest GetHash gives with no hash type.
            Assert.Equal("0cc175b9c0f1b6a831c399e269772661", greeter.Greet());
            // A second Resolve must return the same instance.
            Assert.Same(greeter, container.Resolve<IGreeter>());
        }
    }

    public class HashTests
    {
        [Fact]
        public void KnownDigests()
        {
            var hash = new HashUtils();
            // The standard test vectors for "abc" in MD5 (the default), SHA-1 and SHA-256.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", hash.GetHash("abc"));
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", hash.GetHash("abc", HashType.SHA1));
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", hash.GetHash(Encoding.ASCII.GetBytes("abc"), HashType.Sha256));
        }

        [Fact]
        public void Sha256InstanceGivesTheSameHashOnEveryCall()
        {
            // This is the library's SHA256 class, which takes a log, not the one in
            // System.Security.Cryptography.
            var sha = new SHA256(new NullLog());
            var bytes = Encoding.ASCII.GetBytes("abc");
            const string expected = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
            Assert.Equal(expected, sha.GetHash(bytes));
            // A repeated call on the same bytes must give the same hash, so no state from the
            // first hash carries into the second.
            Assert.Equal(expected, sha.GetHash(bytes));
            Assert.Equal(expected, sha.GetHash("abc"));
            // Non-ASCII text must hash the same here as through HashUtils, so both turn text into
            // the same bytes.
            Assert.Equal(new HashUtils().GetHash("d\u00e9j\u00e0", HashType.Sha256), sha.GetHash("d\u00e9j\u00e0"));
        }
    }

    public class FileAndDateTests
    {
        [Fact]
        public void AtomicWriteReplacesTheFileAndLeavesNoTemporaryFile()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "state.json");
            var fs = new FileSystemUtils(new NullLog());

            Assert.True(fs.FileWriteAtomic(file, Encoding.UTF8.GetBytes("first")));
            Assert.True(fs.FileWriteAtomic(file, Encoding.UTF8.GetBytes("second")));

            Assert.Equal("second", fs.FileReadAllText(file));
            // One file left after two writes shows the temporary file was renamed or removed each
            // time.
            Assert.Single(Directory.GetFiles(dir));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Iso8601TextHasFixedSeparatorsWhateverTheCulture()
        {
            var utils = new DateTimeUtils();
            var date = new DateTime(2024, 2, 3, 4, 5, 6, 789, DateTimeKind.Utc);
            // Seven fractional digits and a "Z" for a UTC value.
            Assert.Equal("2024-02-03T04:05:06.7890000Z", utils.GetDateTimeIso8601(date));
            // de-DE uses other date and time separators in its own formats, but the text must come
            // out the same.
            Assert.Equal("2024-02-03T04:05:06.7890000Z", utils.GetDateTimeIso8601(date, new CultureInfo("de-DE")));
        }
    }

    public class CompressionTests
    {
        [Fact]
        public void ZipRoundTripAndRefusalOfAnEntryOutsideTheFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "in"));
            Directory.CreateDirectory(Path.Combine(dir, "out"));
            Directory.CreateDirectory(Path.Combine(dir, "evil"));
            File.WriteAllText(Path.Combine(dir, "in", "a.txt"), "payload");
            var zip = new CompressionUtils(new NullLog(), new FileSystemUtils(new NullLog()));

            Assert.True(zip.CompressFile(Path.Combine(dir, "in", "a.txt"), Path.Combine(dir, "a.zip")));
            Assert.True(zip.DecompressZip(Path.Combine(dir, "a.zip"), Path.Combine(dir, "out")));
            Assert.Equal("payload", File.ReadAllText(Path.Combine(dir, "out", "a.txt")));

            using (var stream = new MemoryStream())
            {
                // IsStreamOwner false keeps the MemoryStream open after the writer is disposed, so
                // it can be rewound and read.
                using (var writer = new ZipOutputStream(stream) { IsStreamOwner = false })
                {
                    // An entry naming its parent folder would land in dir, beside "evil", if
                    // extracted as named.
                    writer.PutNextEntry(new ZipEntry("../escaped.txt"));
                    var bytes = Encoding.UTF8.GetBytes("x");
                    writer.Write(bytes, 0, bytes.Length);
                }
                stream.Position = 0;
                // The return value is not asserted; only where the file ends up matters.
                zip.DecompressZip(stream, Path.Combine(dir, "evil"));
            }
            Assert.False(File.Exists(Path.Combine(dir, "escaped.txt")));
            Directory.Delete(dir, true);
        }
    }

    public class RegistryTests
    {
        [Fact]
        public void ReadsHklmValuesOfBothViewsFromMonosRegistry()
        {
            var registryDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // A fresh folder per run, so values written here do not mix with any registry left by
            // other tests.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registryDir);
            // Written through the 64-bit view; the reads below expect the default HKLM read and
            // the 64-bit read to find the same value.
            using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\TestVendor"))
            {
                key.SetValue("Name", "Agent");
                key.SetValue("Count", 42);
                // Written explicitly as a QWord so that the Int64 read gets a 64-bit value.
                key.SetValue("Big", 1700000000L, RegistryValueKind.QWord);
            }

            var utils = new RegistryUtils(new NullLog());
            Assert.Equal("Agent", utils.GetRegistryValueHKLM(@"SOFTWARE\TestVendor", "Name"));
            Assert.Equal("Agent", utils.GetRegistryValueHKLM64(@"SOFTWARE\TestVendor", "Name"));
            Assert.Equal(42, utils.GetRegistryValueHKLMInt32(@"SOFTWARE\TestVendor", "Count"));
            Assert.Equal(1700000000L, utils.GetRegistryValueHKLMInt64(@"SOFTWARE\TestVendor", "Big"));
            // A missing value reads as an empty string, not null.
            Assert.Equal("", utils.GetRegistryValueHKLM(@"SOFTWARE\TestVendor", "Missing"));
            using (var hive = utils.OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.Registry64))
            using (var sub = hive.OpenSubKey(@"SOFTWARE\TestVendor"))
            {
                // ToString gives the key's full name with the hive; case is ignored in the
                // comparison.
                Assert.Equal(@"HKEY_LOCAL_MACHINE\SOFTWARE\TestVendor", sub.ToString(), ignoreCase: true);
            }
        }
    }
}
