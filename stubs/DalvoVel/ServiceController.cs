using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace DalvoVel
{
    /// <summary>
    /// The members of System.ServiceProcess.ServiceController that this tool calls, asked of the
    /// service control manager through advapi32 (Mono's ServiceController throws
    /// NotImplementedException for them). Being in this namespace, it takes the place of the
    /// framework class wherever this tool names ServiceController.
    /// </summary>
    public class ServiceController
    {
        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint SERVICE_QUERY_STATUS = 0x0004;
        private const uint SERVICE_START = 0x0010;

        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public uint dwServiceType;
            public uint dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatus(IntPtr service, out SERVICE_STATUS status);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool StartService(IntPtr service, int numServiceArgs, string[] serviceArgVectors);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        private readonly string serviceName;
        private ServiceControllerStatus? status;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        /// <summary>
        /// Read once and kept until Refresh, as the framework class does.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null)
                {
                    status = (ServiceControllerStatus)Call(SERVICE_QUERY_STATUS, service =>
                        QueryServiceStatus(service, out SERVICE_STATUS s) ? (int)s.dwCurrentState : -1);
                }
                return status.Value;
            }
        }

        public void Start()
        {
            Call(SERVICE_START, service => StartService(service, 0, null) ? 0 : -1);
        }

        public void Refresh()
        {
            status = null;
        }

        /// <summary>
        /// Opens the service, runs the call (which returns -1 on failure) and closes the handles;
        /// a failure throws InvalidOperationException with the Win32 error, as the framework class does.
        /// </summary>
        private int Call(uint access, Func<IntPtr, int> call)
        {
            IntPtr manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (manager == IntPtr.Zero)
            {
                throw new InvalidOperationException("Cannot open Service Control Manager", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            try
            {
                IntPtr service = OpenService(manager, serviceName, access);
                if (service == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Cannot open " + serviceName + " service", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                try
                {
                    int result = call(service);
                    if (result == -1)
                    {
                        throw new InvalidOperationException("Service " + serviceName + ": call failed", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    return result;
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(manager);
            }
        }
    }
}
