/*
 * Builds a case-insensitive map from service name to ServiceDetails by querying the local service
 * control manager through advapi32 P/Invoke. GetAllServices opens the manager and enumerates the
 * chosen service types, in every state, into one unmanaged buffer. For each entry, QueryConfig
 * opens the service and reads its configuration into a SERVICE_CONFIG. Both native reads use the
 * same two calls: a zero-size call that reports the bytes needed, then a call into a buffer of
 * that size. Handles and buffers are released in finally blocks, and strings are copied out before
 * their buffer is freed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Lists the services of the service control manager (advapi32): EnumServicesStatusEx for the
    /// names, QueryServiceConfig for each one's configuration.
    /// </summary>
    public class ScmApi : IScmApi
    {
        /// <summary>
        /// Access right the manager handle needs so that EnumServicesStatusEx can list services.
        /// </summary>
        private const uint SC_MANAGER_ENUMERATE_SERVICE = 0x0004;
        /// <summary>
        /// The only right requested on each service, which is enough for QueryServiceConfig.
        /// </summary>
        private const uint SERVICE_QUERY_CONFIG = 0x0001;
        /// <summary>
        /// Info level 0 makes EnumServicesStatusEx fill ENUM_SERVICE_STATUS_PROCESS entries, the
        /// struct read below.
        /// </summary>
        private const uint SC_ENUM_PROCESS_INFO = 0;
        /// <summary>
        /// The kernel, file-system and recognizer driver bits combined: 0x1 | 0x2 | 0x8 = 0x0B.
        /// </summary>
        private const uint SERVICE_DRIVER = 0x0000000B;
        /// <summary>
        /// Own-process 0x10 plus shared-process 0x20, so both kinds of Win32 service are listed.
        /// </summary>
        private const uint SERVICE_WIN32 = 0x00000030;
        /// <summary>
        /// Active 0x1 plus inactive 0x2, so stopped services are listed as well as running ones.
        /// </summary>
        private const uint SERVICE_STATE_ALL = 0x00000003;

        /// <summary>
        /// Sequential layout makes the managed struct match the native entry field for field, so
        /// the stride in GetAllServices equals the native one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ENUM_SERVICE_STATUS_PROCESS
        {
            /// <summary>
            /// Both name pointers point into the same enumeration buffer, so they are only valid
            /// until that buffer is freed.
            /// </summary>
            public IntPtr lpServiceName;
            public IntPtr lpDisplayName;
            /// <summary>
            /// These are the native SERVICE_STATUS_PROCESS fields laid out inline; only the service
            /// name is read from each entry.
            /// </summary>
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

        /// <summary>
        /// Native QUERY_SERVICE_CONFIG layout; its string pointers point into the buffer that holds
        /// the struct itself.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct QUERY_SERVICE_CONFIG
        {
            public uint dwServiceType;
            public uint dwStartType;
            public uint dwErrorControl;
            /// <summary>
            /// Of these fields, QueryConfig copies the type, start type, binary path, start name
            /// and display name into SERVICE_CONFIG.
            /// </summary>
            public IntPtr lpBinaryPathName;
            public IntPtr lpLoadOrderGroup;
            public uint dwTagId;
            public IntPtr lpDependencies;
            public IntPtr lpServiceStartName;
            public IntPtr lpDisplayName;
        }

        /// <summary>
        /// Null machine and database names open the active service database on the local computer;
        /// CharSet.Unicode binds the wide-character entry point.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);

        /// <summary>
        /// Returns IntPtr.Zero when the service is gone or the requested right is denied.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        /// <summary>
        /// A null group name lists services regardless of group; the resume handle passed as 0
        /// starts from the first service.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool EnumServicesStatusEx(IntPtr hSCManager, uint infoLevel, uint dwServiceType, uint dwServiceState,
            IntPtr lpServices, uint cbBufSize, out uint pcbBytesNeeded, out uint lpServicesReturned, ref uint lpResumeHandle, string pszGroupName);

        /// <summary>
        /// With a too-small buffer this fails and reports in pcbBytesNeeded the size to allocate.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryServiceConfig(IntPtr hService, IntPtr lpServiceConfig, uint cbBufSize, out uint pcbBytesNeeded);

        /// <summary>
        /// Closes both the manager handle and service handles.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        /// <summary>
        /// Every Win32 service, and the drivers too unless ExcludeDrivers, by service name.
        /// Throws Win32Exception when the service control manager cannot be asked.
        /// </summary>
        public Dictionary<string, ServiceDetails> GetAllServices(IncludeServiceTypes includeServiceTypes)
        {
            // Service names are case-insensitive on Windows, so a lookup with any casing finds the
            // entry.
            var services = new Dictionary<string, ServiceDetails>(StringComparer.OrdinalIgnoreCase);
            // ExcludeDrivers gives 0x30; AllServices gives 0x30 | 0x0B = 0x3B.
            uint serviceTypes = includeServiceTypes == IncludeServiceTypes.ExcludeDrivers ? SERVICE_WIN32 : SERVICE_WIN32 | SERVICE_DRIVER;
            IntPtr manager = OpenSCManager(null, null, SC_MANAGER_ENUMERATE_SERVICE);
            if (manager == IntPtr.Zero)
            {
                // Nothing has been allocated yet, so throwing here needs no cleanup.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // Starting at zero lets the finally block free safely even if nothing was allocated.
            IntPtr buffer = IntPtr.Zero;
            try
            {
                uint resume = 0;
                // This call has no buffer, so it fails on purpose and only fills needed; its
                // result and count are not used.
                EnumServicesStatusEx(manager, SC_ENUM_PROCESS_INFO, serviceTypes, SERVICE_STATE_ALL, IntPtr.Zero, 0, out uint needed, out uint count, ref resume, null);
                buffer = Marshal.AllocHGlobal((int)needed);
                // A failure here throws, after the finally block has freed the buffer and closed
                // the manager.
                if (!EnumServicesStatusEx(manager, SC_ENUM_PROCESS_INFO, serviceTypes, SERVICE_STATE_ALL, buffer, needed, out needed, out count, ref resume, null))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // The entries form a packed array at the start of the buffer, and their strings
                // sit after it. On a 64-bit process the size is 2 × 8 + 9 × 4 = 52 bytes, padded
                // to 56, so entry 2 starts at buffer + 112.
                int entrySize = Marshal.SizeOf(typeof(ENUM_SERVICE_STATUS_PROCESS));
                for (int i = 0; i < count; i++)
                {
                    var entry = (ENUM_SERVICE_STATUS_PROCESS)Marshal.PtrToStructure(buffer + i * entrySize, typeof(ENUM_SERVICE_STATUS_PROCESS));
                    // The name is copied into a managed string now, while the buffer is still
                    // allocated.
                    string name = Marshal.PtrToStringUni(entry.lpServiceName);
                    // A service whose configuration cannot be read is skipped, so one vanished or
                    // protected service does not fail the whole list.
                    if (QueryConfig(manager, name, out SERVICE_CONFIG config))
                    {
                        // Assigning through the indexer overwrites a repeated name instead of
                        // throwing.
                        services[name] = new ServiceDetails(name, ref config, false);
                    }
                }
            }
            finally
            {
                // These run on success and on every throw alike.
                Marshal.FreeHGlobal(buffer);
                CloseServiceHandle(manager);
            }
            return services;
        }

        /// <summary>
        /// False when the service has gone or its configuration cannot be read.
        /// </summary>
        private static bool QueryConfig(IntPtr manager, string name, out SERVICE_CONFIG config)
        {
            // Assigned first so the out parameter is set on every early false return.
            config = new SERVICE_CONFIG();
            IntPtr service = OpenService(manager, name, SERVICE_QUERY_CONFIG);
            if (service == IntPtr.Zero)
            {
                // The service can vanish between enumeration and this open; reporting false makes
                // the caller skip it.
                return false;
            }
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // The sizing call again: it fails with no buffer and reports the size needed.
                QueryServiceConfig(service, IntPtr.Zero, 0, out uint needed);
                buffer = Marshal.AllocHGlobal((int)needed);
                if (!QueryServiceConfig(service, buffer, needed, out needed))
                {
                    // The finally block still frees the buffer and closes the service handle.
                    return false;
                }
                var raw = (QUERY_SERVICE_CONFIG)Marshal.PtrToStructure(buffer, typeof(QUERY_SERVICE_CONFIG));
                // These are plain casts from the native codes: 0x10 becomes
                // ServiceType.Win32OwnProcess and start type 2 becomes ServiceStartType.Automatic.
                config.ServiceType = (ServiceType)raw.dwServiceType;
                config.StartType = (ServiceStartType)raw.dwStartType;
                // Each string is copied before the finally block frees the buffer; a null pointer
                // yields a null string.
                config.BinaryPathName = Marshal.PtrToStringUni(raw.lpBinaryPathName);
                config.ServiceStartName = Marshal.PtrToStringUni(raw.lpServiceStartName);
                config.DisplayName = Marshal.PtrToStringUni(raw.lpDisplayName);
                return true;
            }
            finally
            {
                // Frees the buffer and closes the service handle whether the read succeeded or
                // not.
                Marshal.FreeHGlobal(buffer);
                CloseServiceHandle(service);
            }
        }
    }
}
