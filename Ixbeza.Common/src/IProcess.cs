/*
 * Puts a process behind an interface that exposes its id, name, path, timing, memory, session and
 * window data, along with kill, wait, exit code and standard output access. Because it extends
 * IDisposable, whoever obtains an IProcess should dispose it when finished.
 */
using System;
using System.Diagnostics;

namespace Ixbeza.Common
{
    public interface IProcess : IDisposable
    {
        int Id { get; }
        string Name { get; }
        /// <summary>
        /// The full path of the process's main module.
        /// </summary>
        string Path { get; }
        TimeSpan TotalProcessorTime { get; }
        DateTime StartTime { get; }
        string MainWindowTitle { get; }
        IntPtr Handle { get; }
        int SessionId { get; }
        long WorkingSet64 { get; }

        void Refresh();

        bool HasExited { get; }
        void Kill();
        void WaitForExit();
        bool WaitForExit(int timeoutMilliseconds);
        System.IO.StreamReader StandardOutput { get; }
        int ExitCode { get; }
        ProcessStartInfo StartInfo { get; }
    }
}
