using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// The members of System.ServiceProcess.ServiceController that the encryption detection calls,
    /// listed by the service control manager through advapi32's EnumServicesStatusEx, as the
    /// framework class does on Windows (Mono's GetServices and GetDevices throw
    /// NotImplementedException). Being in this namespace, it takes the place of the framework class
    /// wherever this library names ServiceController.
    /// </summary>
    public class ServiceController
    {
        private const uint SC_MANAGER_ENUMERATE_SERVICE = 0x0004;
        private const uint SERVICE_WIN32 = 0x30;
        private const uint SERVICE_DRIVER = 0x0B;
        private const uint SERVICE_STATE_ALL = 0x03;
        private const int ERROR_MORE_DATA = 234;

        [StructLayout(LayoutKind.Sequential)]
        private struct ENUM_SERVICE_STATUS_PROCESS
        {
            public IntPtr lpServiceName;
            public IntPtr lpDisplayName;
            public uint dwServiceType;
            public uint dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
            public uint dwProcessId;
            public uint dwServiceFlags;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool EnumServicesStatusEx(IntPtr manager, int infoLevel, uint serviceType, uint serviceState,
            IntPtr services, int bufSize, out int bytesNeeded, out int servicesReturned, ref int resumeHandle, string groupName);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        public string ServiceName { get; private set; }
        public string DisplayName { get; private set; }
        public ServiceControllerStatus Status { get; private set; }

        public static ServiceController[] GetServices()
        {
            return Enumerate(SERVICE_WIN32);
        }

        public static ServiceController[] GetDevices()
        {
            return Enumerate(SERVICE_DRIVER);
        }

        /// <summary>
        /// Asks once for the size, then for the records; a failure throws InvalidOperationException
        /// with the Win32 error, as the framework class does.
        /// </summary>
        private static ServiceController[] Enumerate(uint serviceType)
        {
            IntPtr manager = OpenSCManager(null, null, SC_MANAGER_ENUMERATE_SERVICE);
            if (manager == IntPtr.Zero)
            {
                throw new InvalidOperationException("Cannot open Service Control Manager", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int resume = 0;
                int count;
                int size = 0;
                while (!EnumServicesStatusEx(manager, 0, serviceType, SERVICE_STATE_ALL, buffer, size, out int needed, out count, ref resume, null))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != ERROR_MORE_DATA || needed <= size)
                    {
                        throw new InvalidOperationException("Cannot enumerate services", new Win32Exception(error));
                    }
                    Marshal.FreeHGlobal(buffer);
                    size = needed;
                    buffer = Marshal.AllocHGlobal(size);
                    resume = 0;
                }
                var controllers = new List<ServiceController>();
                int recordSize = Marshal.SizeOf(typeof(ENUM_SERVICE_STATUS_PROCESS));
                for (int i = 0; i < count; i++)
                {
                    var record = (ENUM_SERVICE_STATUS_PROCESS)Marshal.PtrToStructure(buffer + i * recordSize, typeof(ENUM_SERVICE_STATUS_PROCESS));
                    controllers.Add(new ServiceController
                    {
                        ServiceName = Marshal.PtrToStringUni(record.lpServiceName),
                        DisplayName = Marshal.PtrToStringUni(record.lpDisplayName),
                        Status = (ServiceControllerStatus)record.dwCurrentState
                    });
                }
                return controllers.ToArray();
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                CloseServiceHandle(manager);
            }
        }
    }
}
