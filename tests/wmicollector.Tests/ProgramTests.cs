/*
 * Runs wmicollector.exe under Mono as a child process with a data folder of its own, passed
 * through SECURITY_WMI_DATA. Each test sends its query on the command line as a base64-encoded
 * JSON request. Run captures the trimmed standard output and the exit code. The tests expect a
 * JSON array of rows on success, and "{}" with exit code 1, 2 or 3 for an unknown class, no
 * argument and bad base64.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace wmicollector.Tests
{
    /// <summary>
    /// Runs wmicollector.exe under Mono as its callers do, with a WMI data folder of the test's own.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A GUID per instance gives every test its own folder, which Dispose deletes.
        /// </summary>
        readonly string _data = Path.Combine(Path.GetTempPath(), "wmicollector-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(_data, "root", "cimv2"));
            // Values are wrapped by type (UInt32, DateTime), and the second row holds nulls. The
            // tests expect plain numbers and strings back, and a null to stay null.
            File.WriteAllText(Path.Combine(_data, "root", "cimv2", "Win32_Process.json"), @"[
  { ""Name"": ""explorer.exe"", ""ProcessId"": { ""UInt32"": 5124 }, ""ExecutablePath"": ""C:\\Windows\\explorer.exe"", ""CreationDate"": { ""DateTime"": ""20261214093000.000000+060"" } },
  { ""Name"": ""System"", ""ProcessId"": { ""UInt32"": 4 }, ""ExecutablePath"": null, ""CreationDate"": null }
]");
        }

        public void Dispose()
        {
            Directory.Delete(_data, true);
        }

        (string Output, int ExitCode) Run(string argument, string timeZone = "UTC")
        {
            // The assembly path is quoted so a path with spaces stays one argument.
            var start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + argument)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["SECURITY_WMI_DATA"] = _data;
            // TZ sets the child's local time zone. The UTC default keeps the other tests
            // independent of the machine's zone.
            start.EnvironmentVariables["TZ"] = timeZone;
            using (var process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps a full pipe from blocking the child.
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return (output, process.ExitCode);
            }
        }

        static string Request(string query)
        {
            // The request is serialized to JSON, then UTF-8, then base64, so quotes and
            // backslashes in the query survive the command line.
            var request = new JObject { ["NameSpace"] = @"root\cimv2", ["Query"] = query };
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(request.ToString()));
        }

        [Fact]
        public void Query_PrintsEveryRow()
        {
            var result = Run(Request("SELECT * FROM Win32_Process"));

            Assert.Equal(0, result.ExitCode);
            var rows = JArray.Parse(result.Output);
            Assert.Equal(2, rows.Count);
            Assert.Equal("explorer.exe", (string)rows[0]["Name"]);
            Assert.Equal(5124, (int)rows[0]["ProcessId"]);
            Assert.Equal("System", (string)rows[1]["Name"]);
            Assert.Equal(JTokenType.Null, rows[1]["CreationDate"].Type);
        }

        [Fact]
        public void Where_KeepsMatchingRowWithSelectedProperties()
        {
            // Each backslash is doubled inside the WQL string literal, which escapes backslashes.
            var result = Run(Request(@"SELECT Name, ProcessId FROM Win32_Process WHERE ExecutablePath = ""C:\\Windows\\explorer.exe"" AND ProcessId > 100"));

            Assert.Equal(0, result.ExitCode);
            // The exact text shows compact JSON holding only the selected properties, in SELECT
            // order.
            Assert.Equal(@"[{""Name"":""explorer.exe"",""ProcessId"":5124}]", result.Output);
        }

        [Fact]
        public void DateTimeValue_PrintsLocalIsoDate()
        {
            // The CIM time 09:30 with an offset of +060 minutes is 08:30 UTC, which prints as
            // 17:30+09:00 in Tokyo.
            var result = Run(Request("SELECT CreationDate FROM Win32_Process WHERE Name = 'explorer.exe'"), "Asia/Tokyo");

            Assert.Equal(0, result.ExitCode);
            Assert.Equal(@"[{""CreationDate"":""2026-12-14T17:30:00+09:00""}]", result.Output);
        }

        [Fact]
        public void UnknownClass_PrintsEmptyObjectAndExits1()
        {
            var result = Run(Request("SELECT * FROM Win32_NoSuchClass"));

            Assert.Equal(1, result.ExitCode);
            Assert.Equal("{}", result.Output);
        }

        [Fact]
        public void NoArgument_PrintsEmptyObjectAndExits2()
        {
            var result = Run("");

            Assert.Equal(2, result.ExitCode);
            Assert.Equal("{}", result.Output);
        }

        [Fact]
        public void BadBase64_PrintsEmptyObjectAndExits3()
        {
            // '-' and '!' are not base64 characters, so decoding fails.
            var result = Run("not-base64!");

            Assert.Equal(3, result.ExitCode);
            Assert.Equal("{}", result.Output);
        }
    }
}
