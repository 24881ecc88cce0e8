using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Ixbeza.Common
{
    /// <summary>
    /// An IProcess over System.Diagnostics.Process.
    /// </summary>
    public class ProcessWrapper : IProcess
    {
        private readonly Process _process;

        public ProcessWrapper(Process process)
        {
            _process = process;
        }

        public int Id => _process.Id;
        public string Name => _process.ProcessName;
        public string Path => _process.MainModule?.FileName ?? string.Empty;
        public TimeSpan TotalProcessorTime => _process.TotalProcessorTime;
        public DateTime StartTime => _process.StartTime;
        public string MainWindowTitle => _process.MainWindowTitle;
        public IntPtr Handle => _process.Handle;
        public int SessionId => _process.SessionId;
        public long WorkingSet64 => _process.WorkingSet64;
        public bool HasExited => _process.HasExited;
        public System.IO.StreamReader StandardOutput => _process.StandardOutput;
        public int ExitCode => _process.ExitCode;
        public ProcessStartInfo StartInfo => _process.StartInfo;

        public void Refresh() => _process.Refresh();
        public void Kill() => _process.Kill();
        public void WaitForExit() => _process.WaitForExit();
        public bool WaitForExit(int timeoutMilliseconds) => _process.WaitForExit(timeoutMilliseconds);
        public void Dispose() => _process.Dispose();
    }

    /// <summary>
    /// Starts, lists and stops processes. A run succeeds when it exits with the expected code, 0
    /// unless the caller names another.
    /// </summary>
    public class ProcessUtils : IProcessUtils
    {
        private readonly ILogService _logger;

        public ProcessUtils(ILogService logger)
        {
            _logger = logger;
        }

        public bool StartProcessAndWait(string command, string arguments)
        {
            return StartProcessAndWait(command, arguments, -1, 0);
        }

        public bool StartProcessAndWait(string command, string arguments, int timeout)
        {
            return StartProcessAndWait(command, arguments, timeout, 0);
        }

        public bool StartProcessAndWait(string command, string arguments, int timeout, int expectedSuccessCode)
        {
            string output = null;
            return StartProcessAndWait(command, arguments, ref output, timeout, expectedSuccessCode);
        }

        public bool StartProcessAndWait(string command, string arguments, ref string output)
        {
            return StartProcessAndWait(command, arguments, ref output, -1, 0);
        }

        public bool StartProcessAndWait(string command, string arguments, ref string output, int timeout, int expectedSuccessCode)
        {
            try
            {
                using (var process = StartProcess(command, arguments))
                {
                    var reading = process.StandardOutput.ReadToEndAsync();
                    if (!process.WaitForExit(timeout))
                    {
                        _logger.Log(LogLevel.Warning, "StartProcessAndWait - {0} did not exit within {1} ms", command, timeout);
                        process.Kill();
                        return false;
                    }
                    output = reading.Result;
                    return process.ExitCode == expectedSuccessCode;
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "StartProcessAndWait - {0} {1} failed: {2}", command, arguments, ex.Message);
                return false;
            }
        }

        public IProcess StartProcess(string command, string arguments = "", bool redirectStandardOutput = true, bool createHiddenWindow = true, string workingDirectory = "")
        {
            var startInfo = new ProcessStartInfo(command, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = redirectStandardOutput,
                CreateNoWindow = createHiddenWindow,
                WorkingDirectory = workingDirectory ?? string.Empty,
            };
            return new ProcessWrapper(Process.Start(startInfo));
        }

        /// <summary>
        /// Starting a process in another user's session needs that session's token
        /// (WTSQueryUserToken, CreateProcessAsUser), which only Windows has.
        /// </summary>
        public IProcess StartProcessInteractive(uint sessionId, string command, string arguments = "", bool elevate = true, bool redirectStandardOutput = true)
        {
            throw new PlatformNotSupportedException("StartProcessInteractive needs the Windows session APIs");
        }

        public uint CreateHiddenInteractiveProcess(uint sessionId, string CommandLine, bool bElevate, ref int createProcessErrorCode)
        {
            throw new PlatformNotSupportedException("CreateHiddenInteractiveProcess needs the Windows session APIs");
        }

        public IEnumerable<IProcess> GetProcesses(string processName = "")
        {
            var processes = string.IsNullOrEmpty(processName) ? Process.GetProcesses() : Process.GetProcessesByName(processName);
            return processes.Select(p => (IProcess)new ProcessWrapper(p)).ToList();
        }

        public bool KillProcess(int pid)
        {
            try
            {
                using (var process = Process.GetProcessById(pid))
                {
                    process.Kill();
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warning, "KillProcess - {0} failed: {1}", pid, ex.Message);
                return false;
            }
        }

        public void KillProcessTree(uint pid)
        {
            using (var process = Process.GetProcessById((int)pid))
            {
#if NETFRAMEWORK
                process.Kill();
#else
                process.Kill(true);
#endif
            }
        }

        public int GetCurrentProcessId()
        {
            using (var process = Process.GetCurrentProcess())
            {
                return process.Id;
            }
        }

        public IProcess GetProcessById(int pid)
        {
            return new ProcessWrapper(Process.GetProcessById(pid));
        }

        public bool IsCurrentProcessWow64()
        {
            return Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess;
        }
    }
}
