using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixbeza.Common
{
    /// <summary>
    /// An IProcess over System.Diagnostics.Process.
    /// </summary>
    public class ProcessWrapper : IProcess
    {
        private readonly Process _process;
        private readonly System.IO.StreamReader _standardOutput;

        /// <summary>
        /// A given standardOutput is read in place of the process's own, for a process that Process.Start did not start.
        /// </summary>
        public ProcessWrapper(Process process, System.IO.StreamReader standardOutput = null)
        {
            _process = process;
            _standardOutput = standardOutput;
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
        public System.IO.StreamReader StandardOutput => _standardOutput ?? _process.StandardOutput;
        public int ExitCode => _process.ExitCode;
        public ProcessStartInfo StartInfo => _process.StartInfo;

        public void Refresh() => _process.Refresh();
        public void Kill() => _process.Kill();
        public void WaitForExit() => _process.WaitForExit();
        public bool WaitForExit(int timeoutMilliseconds) => _process.WaitForExit(timeoutMilliseconds);
        public void Dispose()
        {
            _standardOutput?.Dispose();
            _process.Dispose();
        }
    }

    /// <summary>
    /// Starts, lists and stops processes. A run succeeds when it exits with the expected code, 0
    /// unless the caller names another.
    /// </summary>
    public class ProcessUtils : IProcessUtils
    {
        private readonly ILogService _logger;

        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const int TokenLinkedToken = 19;
        private const int SecurityIdentification = 1;
        private const int TokenPrimary = 1;
        private const uint CREATE_SUSPENDED = 0x00000004;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint CREATE_NO_WINDOW = 0x08000000;
        private const int STARTF_USESTDHANDLES = 0x00000100;

        /// <summary>
        /// Held while an inheritable pipe end exists, so that no other interactive child inherits it
        /// and keeps the pipe open after its own child has exited.
        /// </summary>
        private static readonly object InheritLock = new object();

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        /// <summary>
        /// Declared for TokenLinkedToken, whose TOKEN_LINKED_TOKEN holds the one handle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, out IntPtr tokenInformation,
            int tokenInformationLength, out int returnLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr phNewToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, StringBuilder lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment,
            string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint ResumeThread(IntPtr hThread);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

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
        /// (WTSQueryUserToken, CreateProcessAsUser), which only Windows has. The command runs in its
        /// own folder; its standard output comes through an anonymous pipe.
        /// </summary>
        public IProcess StartProcessInteractive(uint sessionId, string command, string arguments = "", bool elevate = true, bool redirectStandardOutput = true)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException("StartProcessInteractive needs the Windows session APIs");
            }

            var commandLine = "\"" + command + "\"" + (string.IsNullOrEmpty(arguments) ? string.Empty : " " + arguments);
            AnonymousPipeServerStream pipe;
            PROCESS_INFORMATION processInfo;
            var errorCode = 0;
            bool started;
            lock (InheritLock)
            {
                pipe = redirectStandardOutput ? new AnonymousPipeServerStream(PipeDirection.In, System.IO.HandleInheritability.Inheritable) : null;
                started = CreateProcessInSession(sessionId, commandLine, elevate, System.IO.Path.GetDirectoryName(command), CREATE_SUSPENDED,
                    pipe?.ClientSafePipeHandle.DangerousGetHandle() ?? IntPtr.Zero, out processInfo, ref errorCode);
                pipe?.DisposeLocalCopyOfClientHandle();
            }
            if (!started)
            {
                _logger.Log(LogLevel.Error, "StartProcessInteractive - {0} in session {1} failed: {2}", command, sessionId, errorCode);
                pipe?.Dispose();
                return null;
            }

            try
            {
                // Taken while the process is suspended, so that it cannot have exited yet; the kept
                // handle lets ExitCode be read after it has.
                var process = Process.GetProcessById((int)processInfo.dwProcessId);
                _ = process.Handle;
                return new ProcessWrapper(process, pipe == null ? null : new System.IO.StreamReader(pipe));
            }
            finally
            {
                ResumeThread(processInfo.hThread);
                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
            }
        }

        public uint CreateHiddenInteractiveProcess(uint sessionId, string CommandLine, bool bElevate, ref int createProcessErrorCode)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException("CreateHiddenInteractiveProcess needs the Windows session APIs");
            }

            PROCESS_INFORMATION processInfo;
            if (!CreateProcessInSession(sessionId, CommandLine, bElevate, null, 0, IntPtr.Zero, out processInfo, ref createProcessErrorCode))
            {
                return 0;
            }
            CloseHandle(processInfo.hThread);
            CloseHandle(processInfo.hProcess);
            return processInfo.dwProcessId;
        }

        /// <summary>
        /// Runs commandLine as the session's user on the interactive desktop with no window: the
        /// user's token (with elevate its linked full token, where it has one) made primary, and the
        /// user's environment. stdOutput, when not zero, is inherited as the standard output. On
        /// failure errorCode holds the Win32 error; on success the caller closes the two handles.
        /// </summary>
        private static bool CreateProcessInSession(uint sessionId, string commandLine, bool elevate, string currentDirectory,
            uint creationFlags, IntPtr stdOutput, out PROCESS_INFORMATION processInfo, ref int errorCode)
        {
            processInfo = new PROCESS_INFORMATION();
            IntPtr userToken = IntPtr.Zero, linkedToken = IntPtr.Zero, primaryToken = IntPtr.Zero, environment = IntPtr.Zero;
            try
            {
                if (!WTSQueryUserToken(sessionId, out userToken))
                {
                    errorCode = Marshal.GetLastWin32Error();
                    return false;
                }

                int returnLength;
                var token = userToken;
                if (elevate && GetTokenInformation(userToken, TokenLinkedToken, out linkedToken, IntPtr.Size, out returnLength))
                {
                    token = linkedToken;
                }

                var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = @"winsta0\default" };
                if (stdOutput != IntPtr.Zero)
                {
                    startupInfo.dwFlags = STARTF_USESTDHANDLES;
                    startupInfo.hStdOutput = stdOutput;
                }

                var started = DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityIdentification, TokenPrimary, out primaryToken)
                    && CreateEnvironmentBlock(out environment, primaryToken, false)
                    && CreateProcessAsUser(primaryToken, null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, stdOutput != IntPtr.Zero,
                        CREATE_NO_WINDOW | CREATE_UNICODE_ENVIRONMENT | creationFlags, environment, currentDirectory, ref startupInfo, out processInfo);
                if (!started)
                {
                    errorCode = Marshal.GetLastWin32Error();
                }
                return started;
            }
            finally
            {
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
                if (linkedToken != IntPtr.Zero) CloseHandle(linkedToken);
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
            }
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
