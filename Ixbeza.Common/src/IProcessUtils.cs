/*
 * Contract for starting, finding and ending processes. The StartProcessAndWait overloads run a
 * command and return a bool, and they can add a timeout, an expected success exit code, or output
 * captured through a ref string. StartProcess and StartProcessInteractive return an IProcess that
 * the caller should dispose, and the interactive form targets a given session and can elevate.
 */
using System.Collections.Generic;

namespace Ixbeza.Common
{
    public interface IProcessUtils
    {
        bool StartProcessAndWait(string command, string arguments);
        bool StartProcessAndWait(string command, string arguments, int timeout);
        bool StartProcessAndWait(string command, string arguments, int timeout, int expectedSuccessCode);
        bool StartProcessAndWait(string command, string arguments, ref string output);
        bool StartProcessAndWait(string command, string arguments, ref string output, int timeout, int expectedSuccessCode);
        IProcess StartProcess(string command, string arguments = "", bool redirectStandardOutput = true, bool createHiddenWindow = true, string workingDirectory = "");
        IProcess StartProcessInteractive(uint sessionId, string command, string arguments = "", bool elevate = true, bool redirectStandardOutput = true);
        IEnumerable<IProcess> GetProcesses(string processName = "");
        /// <summary>
        /// Returns a uint and passes the creation error code back through the ref parameter.
        /// </summary>
        uint CreateHiddenInteractiveProcess(uint sessionId, string CommandLine, bool bElevate, ref int createProcessErrorCode);
        bool KillProcess(int pid);
        void KillProcessTree(uint pid);
        int GetCurrentProcessId();
        IProcess GetProcessById(int pid);
        bool IsCurrentProcessWow64();
    }
}
