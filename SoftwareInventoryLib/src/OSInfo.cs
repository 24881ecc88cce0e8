/*
 * Decides whether the running Windows version and edition appear in a fixed BitLocker support
 * table. IsOperatingSystemBitlockerCapable reads OperatingSystemSKU, ProductType and Version from
 * the WMI Win32_OperatingSystem class and splits the version into major and minor numbers.
 * GetOperatingSystemVersion maps those numbers and the product type to an OSNames value, and
 * IsOsInBitLockerMatrix looks for that name and SKU in the table built by InitOSMatrix. The answer
 * is returned and also stored in GlobalEncDefinition.isBitlockerSupported. The table lives in a
 * shared field, so InitOSMatrix must run before the lookup.
 */
using Ixbeza.Common;
using System;
using System.Collections.Generic;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SoftwareInventoryLib
{
    public class OSInfo : IOSInfo
    {
        /// <summary>
        /// Receives the method-name trace at Debug level and caught exceptions at Fatal level.
        /// </summary>
        private readonly ILogService _logger;

        public OSInfo(ILogService logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Values of the ProductType property of Win32_OperatingSystem. GetOperatingSystemVersion
        /// tests only for VER_NT_WORKSTATION, so any other product type gets the server name for
        /// that version.
        /// </summary>
        public const uint VER_NT_WORKSTATION = 0x00000001;
        public const uint VER_NT_DOMAIN_CONTROLLER = 0x00000002;
        public const uint VER_NT_SERVER = 0x00000003;
        /// <summary>
        /// SKU codes compared by equality with OperatingSystemSKU. On a client version, a SKU that
        /// has no matrix entry for that version is reported as not capable.
        /// </summary>
        public const uint PRODUCT_ULTIMATE = 0x00000001;
        public const uint PRODUCT_ENTERPRISE = 0x00000004;
        public const uint PRODUCT_PROFESSIONAL = 0x00000030;
        public const uint PRODUCT_PROFESSIONAL_WMC = 0x00000067;
        public const uint PRODUCT_EDUCATION = 0x00000079;
        public const uint PRODUCT_ENTERPRISE_S = 0x0000007D;
        public const uint PRODUCT_ENTERPRISE_S_EVALUATION = 0x00000081;
        public const uint PRODUCT_ENTERPRISE_S_N = 0x0000007E;
        public const uint PRODUCT_ENTERPRISE_S_N_EVALUATION = 0x00000082;
        public const uint PRODUCT_ULTIMATE_E = 0x00000047;
        public const uint PRODUCT_ULTIMATE_N = 0x0000001C;
        public const uint PRODUCT_ENTERPRISE_E = 0x00000046;
        public const uint PRODUCT_ENTERPRISE_N_EVALUATION = 0x00000054;
        public const uint PRODUCT_ENTERPRISE_N = 0x0000001B;
        /// <summary>
        /// These are int, yet they go into uint pairs without a cast, because C# converts a
        /// non-negative int constant to uint implicitly.
        /// </summary>
        public const int PRODUCT_PROFESSIONAL_N = 0x00000031;
        public const int PRODUCT_EDUCATION_N = 0x0000007A;
        public const int PRODUCT_PRO_WORKSTATION = 0x000000A1;
        public const int PRODUCT_PRO_WORKSTATION_N = 0x000000A2;
        public const int PRODUCT_PRO_EDUCATION = 0x000000A4;
        public const int PRODUCT_PRO_EDUCATION_N = 0x000000A5;
        public const int PRODUCT_CLOUDEDITIONN = 0x000000CA;
        public const int PRODUCT_CLOUDEDITION = 0x000000CB;
        /// <summary>
        /// Wildcard: a matrix entry with this value matches every SKU of its OS name, so server
        /// versions need no per-edition entries.
        /// </summary>
        public const uint ALL_EDITIONS = 0xFFFFFFFF;

        /// <summary>
        /// Native entry point taking a class number from SYSTEM_INFORMATION_CLASS and a
        /// caller-allocated buffer with its length. It returns an NTSTATUS code as int and reports
        /// the needed size through ReturnLength.
        /// </summary>
        [DllImport("ntdll.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NtQuerySystemInformation(SYSTEM_INFORMATION_CLASS SystemInformationClass, IntPtr SystemInformation, int SystemInformationLength, out uint ReturnLength);

        /// <summary>
        /// Pairs of OS name and SKU (or ALL_EDITIONS). It stays null until InitOSMatrix runs, and
        /// the order of entries does not affect the lookup result.
        /// </summary>
        private List<KeyValuePair<OSNames, uint>> _bitLockerMatrix;

        /// <summary>
        /// Replaces the whole table on each call, so repeated calls rebuild the same entries
        /// instead of appending duplicates.
        /// </summary>
        private void InitOSMatrix()
        {
            _bitLockerMatrix = new List<KeyValuePair<OSNames, uint>>
            {
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_7, PRODUCT_ENTERPRISE),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_7, PRODUCT_ULTIMATE),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_SERVER_2008_R2, ALL_EDITIONS),

                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_8, PRODUCT_ENTERPRISE),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_8, PRODUCT_PROFESSIONAL),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_8, PRODUCT_PROFESSIONAL_WMC),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_SERVER_2012, ALL_EDITIONS),

                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_81, PRODUCT_ENTERPRISE),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_81, PRODUCT_PROFESSIONAL),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_81, PRODUCT_PROFESSIONAL_WMC),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_SERVER_2012_R2, ALL_EDITIONS),

                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10, PRODUCT_ENTERPRISE),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10,PRODUCT_PROFESSIONAL),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10,PRODUCT_PROFESSIONAL_WMC),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10, PRODUCT_EDUCATION),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10, PRODUCT_ENTERPRISE_S),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10, PRODUCT_ENTERPRISE_S_EVALUATION),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10, PRODUCT_ENTERPRISE_S_N),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10, PRODUCT_ENTERPRISE_S_N_EVALUATION),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_SERVER_2016, ALL_EDITIONS),

                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_7, PRODUCT_ENTERPRISE_N),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_7,PRODUCT_ENTERPRISE_N_EVALUATION),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_7, PRODUCT_ENTERPRISE_E),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_7, PRODUCT_ULTIMATE_N),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_7, PRODUCT_ULTIMATE_E),

                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_8, PRODUCT_ENTERPRISE_N),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_8,PRODUCT_ENTERPRISE_N_EVALUATION),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_8, PRODUCT_ENTERPRISE_E),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_8, PRODUCT_ULTIMATE_N),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_8, PRODUCT_ULTIMATE_E),

                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_81, PRODUCT_ENTERPRISE_N),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_81,PRODUCT_ENTERPRISE_N_EVALUATION),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_81, PRODUCT_ENTERPRISE_E),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_81, PRODUCT_ULTIMATE_N),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_81, PRODUCT_ULTIMATE_E),

                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10, PRODUCT_ENTERPRISE_N),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10,PRODUCT_ENTERPRISE_N_EVALUATION),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10, PRODUCT_ENTERPRISE_E),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10, PRODUCT_ULTIMATE_N),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10, PRODUCT_ULTIMATE_E),

                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_8,PRODUCT_PROFESSIONAL_N),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_81,PRODUCT_PROFESSIONAL_N),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10,PRODUCT_PROFESSIONAL_N),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10,PRODUCT_EDUCATION_N),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10,PRODUCT_PRO_WORKSTATION),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10, PRODUCT_PRO_WORKSTATION_N),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10, PRODUCT_PRO_EDUCATION),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10, PRODUCT_PRO_EDUCATION_N),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10, PRODUCT_CLOUDEDITION),
                new KeyValuePair<OSNames, uint>(OSNames.WINDOWS_10, PRODUCT_CLOUDEDITIONN)
            };
        }

        /// <summary>
        /// Returns true when the detected OS name and SKU match a matrix entry. It returns false
        /// for unrecognised versions, unlisted SKUs, and after a caught WMI failure.
        /// </summary>
        public bool IsOperatingSystemBitlockerCapable()
        {
            var result = false;
            uint dwProductVersion = 0;
            uint dwMajorVersion = 0;
            uint dwMinorVersion = 0;
            uint dwProductType = 0;
            string szVersion = string.Empty;

            // Cleared up front so that the global flag reads false if anything below throws before
            // the final assignment.
            GlobalEncDefinition.isBitlockerSupported = false;

            try
            {
                _logger.Log(LogLevel.Debug, MethodBase.GetCurrentMethod().Name);
                // Must precede IsOsInBitLockerMatrix, which scans the field this fills.
                InitOSMatrix();

                // Grab OS information
                var moSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");

                // Win32_OperatingSystem normally yields one instance. If several are returned, the
                // values from the last one are used.
                foreach (ManagementObject obj in moSearcher.Get())
                {
                    // These are unboxing casts, so they require the WMI values to be boxed uint. A
                    // value of another type or null throws an exception that the
                    // ManagementException handler does not catch.
                    dwProductVersion = (uint)obj["OperatingSystemSKU"];
                    dwProductType = (uint)obj["ProductType"];
                    szVersion = obj["Version"].ToString();
                }

                // For example, "10.0.19045" splits into ["10","0","19045"], giving major 10 and
                // minor 0. A version with no dot leaves both at 0, which maps to WINDOWS_NONE.
                var split = szVersion.Split('.');
                if (split.Length > 1)
                {
                    // Convert.ToUInt32 throws FormatException for non-numeric text, and that
                    // exception is not caught here.
                    dwMajorVersion = Convert.ToUInt32(split[0]);
                    dwMinorVersion = Convert.ToUInt32(split[1]);
                }

                var os = GetOperatingSystemVersion(dwMajorVersion, dwMinorVersion, dwProductType);

                // For example, a SKU equal to PRODUCT_PROFESSIONAL on Windows 10 finds the
                // (WINDOWS_10, PRODUCT_PROFESSIONAL) entry and returns true.
                result = IsOsInBitLockerMatrix(os, dwProductVersion);
            }
            catch (ManagementException exc)
            {
                // Logs the failure and falls through with result still false, so the method
                // returns false instead of throwing.
                _logger.Log(LogLevel.Fatal, $"{MethodBase.GetCurrentMethod().Name}: Exception: {exc}");
                if (exc.InnerException != null)
                {
                    _logger.Log(LogLevel.Fatal, $"{MethodBase.GetCurrentMethod().Name}: Inner-Exception: {exc.InnerException}");
                }
            }

            // Written on both the success and the caught-failure paths.
            GlobalEncDefinition.isBitlockerSupported = result;
            _logger.Log(LogLevel.Debug, $"{result}");
            return result;
        }

        /// <summary>
        /// WINDOWS_NONE is the fallback for unrecognised versions. It has no matrix entry, so it
        /// always yields false.
        /// </summary>
        private enum OSNames
        {
            WINDOWS_NONE = 0,
            WINDOWS_10,
            WINDOWS_SERVER_2016,
            WINDOWS_81,
            WINDOWS_SERVER_2012_R2,
            WINDOWS_8,
            WINDOWS_SERVER_2012,
            WINDOWS_7,
            WINDOWS_SERVER_2008_R2
        }

        /// <summary>
        /// Numbers passed as the first argument of NtQuerySystemInformation. They must equal the
        /// native class numbers, so entries cannot be renumbered or reordered.
        /// </summary>
        public enum SYSTEM_INFORMATION_CLASS
        {
            SystemBasicInformation = 0,
            SystemProcessorInformation = 1,
            SystemPerformanceInformation = 2,
            SystemTimeOfDayInformation = 3,
            SystemPathInformation = 4,
            SystemProcessInformation = 5,
            SystemCallCountInformation = 6,
            SystemDeviceInformation = 7,
            SystemProcessorPerformanceInformation = 8,
            SystemFlagsInformation = 9,
            SystemCallTimeInformation = 10,
            SystemModuleInformation = 11,
            SystemLocksInformation = 12,
            SystemStackTraceInformation = 13,
            SystemPagedPoolInformation = 14,
            SystemNonPagedPoolInformation = 15,
            SystemHandleInformation = 16,
            SystemObjectInformation = 17,
            SystemPageFileInformation = 18,
            SystemVdmInstemulInformation = 19,
            SystemVdmBopInformation = 20,
            SystemFileCacheInformation = 21,
            SystemPoolTagInformation = 22,
            SystemInterruptInformation = 23,
            SystemDpcBehaviorInformation = 24,
            SystemFullMemoryInformation = 25,
            SystemLoadGdiDriverInformation = 26,
            SystemUnloadGdiDriverInformation = 27,
            SystemTimeAdjustmentInformation = 28,
            SystemSummaryMemoryInformation = 29,
            SystemNextEventIdInformation = 30,
            SystemEventIdsInformation = 31,
            SystemCrashDumpInformation = 32,
            SystemExceptionInformation = 33,
            SystemCrashDumpStateInformation = 34,
            SystemKernelDebuggerInformation = 35,
            SystemContextSwitchInformation = 36,
            SystemRegistryQuotaInformation = 37,
            SystemExtendServiceTableInformation = 38,
            SystemPrioritySeperation = 39,
            SystemPlugPlayBusInformation = 40,
            SystemDockInformation = 41,
            SystemPowerInformation = 42,
            SystemProcessorSpeedInformation = 43,
            SystemCurrentTimeZoneInformation = 44,
            SystemLookasideInformation = 45
        }

        /// <summary>
        /// Fields are laid out sequentially by default, so their order and sizes define the buffer
        /// layout that native code fills.
        /// </summary>
        struct SYSTEM_TIMEOFDAY_INFORMATION
        {
            public long BootTime;
            public long CurrentTime;
            public long TimeZoneBias;
            public ulong CurrentTimeZoneId;
        }

        /// <summary>
        /// Maps a major/minor version pair and a product type to an OSNames value. For example, 6.3
        /// with product type 3 gives WINDOWS_SERVER_2012_R2, and 6.3 with product type 1 gives
        /// WINDOWS_81.
        /// </summary>
        private OSNames GetOperatingSystemVersion(uint dwMajorVersion, uint dwMinorVersion, uint wProductType)
        {
            var windows = OSNames.WINDOWS_NONE;

            switch (dwMajorVersion)
            {
                // Every 10.0 version maps here regardless of build number, and major 10 with any
                // minor other than 0 stays WINDOWS_NONE.
                case 10:
                    switch (dwMinorVersion)
                    {
                        case 0:
                            switch (wProductType)
                            {
                                case VER_NT_WORKSTATION:
                                    windows = OSNames.WINDOWS_10;
                                    break;
                                default:
                                    windows = OSNames.WINDOWS_SERVER_2016;
                                    break;
                            }
                            break;
                    }
                    break;
                // Only minors 1, 2 and 3 are recognised. Any other 6.x, and any major other than 6
                // or 10, returns WINDOWS_NONE.
                case 6:
                    switch (dwMinorVersion)
                    {
                        case 1:
                            switch (wProductType)
                            {
                                case VER_NT_WORKSTATION:
                                    windows = OSNames.WINDOWS_7;
                                    break;
                                default:
                                    windows = OSNames.WINDOWS_SERVER_2008_R2;
                                    break;
                            }
                            break;
                        case 2:
                            switch (wProductType)
                            {
                                case VER_NT_WORKSTATION:
                                    windows = OSNames.WINDOWS_8;
                                    break;
                                default:
                                    windows = OSNames.WINDOWS_SERVER_2012;
                                    break;
                            }
                            break;
                        case 3:
                            switch (wProductType)
                            {
                                case VER_NT_WORKSTATION:
                                    windows = OSNames.WINDOWS_81;
                                    break;
                                default:
                                    windows = OSNames.WINDOWS_SERVER_2012_R2;
                                    break;
                            }
                            break;
                    }
                    break;
            }

            return windows;
        }

        /// <summary>
        /// Does a linear scan and stops at the first entry with the same name whose value is
        /// ALL_EDITIONS or equals the SKU. If the table is still null, the exception is caught and
        /// logged and the method returns false.
        /// </summary>
        private bool IsOsInBitLockerMatrix(OSNames name, uint dwProductVersion)
        {
            var fFound = false;

            try
            {
                foreach (KeyValuePair<OSNames, uint> item in _bitLockerMatrix)
                {
                    if (item.Key == name)
                    {
                        // ALL_EDITIONS is checked first, so a server name matches whatever SKU is
                        // passed.
                        if (item.Value == ALL_EDITIONS || item.Value == dwProductVersion)
                        {
                            fFound = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.Log(LogLevel.Fatal, $"{MethodBase.GetCurrentMethod().Name}: Exception: {exc}");
                if (exc.InnerException != null)
                {
                    _logger.Log(LogLevel.Fatal, $"{MethodBase.GetCurrentMethod().Name}: Inner-Exception: {exc.InnerException}");
                }
            }

            return fFound;
        }
    }
}
