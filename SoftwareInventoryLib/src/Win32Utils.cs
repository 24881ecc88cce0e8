/*
 * Probes the first physical disk and a disk-encryption driver through Win32 P/Invoke and WMI to
 * collect inventory facts. CheckStandardMBR and ReadSafeBootDevice open device paths with
 * CreateFile; their results come from whether the open succeeds and, for the MBR check, from the
 * first byte of sector 0. CallDriver sends a volume-properties IOCTL to a driver device and
 * returns the ea field of the reply. GetHDDFirmware, GetHDDModel and GetHDDSerialNumber query WMI
 * for PHYSICALDRIVE0 and cache their answers in static fields of GlobalEncDefinition, which also
 * carries flags and error codes between these methods and their callers. Each probing method
 * catches its own exceptions, logs them and returns a fallback value instead of throwing.
 */
using Ixbeza.Common;
using System;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Instances hold only the injected logger and registry helper. The cached disk strings live in
    /// GlobalEncDefinition statics, so every instance shares them.
    /// </summary>
    public class Win32Utils : IWin32Utils
    {
        /// <summary>
        /// The int backing type makes this enum marshal as a 4-byte field inside
        /// BootEncryptionStatus.
        /// </summary>
        public enum BootEncryptionSetupMode : int
        {
            SetupNone = 0,
            SetupEncryption = 1,
            SetupDecryption = 2
        }

        /* ATA_FLAGS */
        public const uint
            ATA_FLAGS_DRDY_REQUIRED = 0x1,
            ATA_FLAGS_DATA_IN = 0x2,
            ATA_FLAGS_DATA_OUT = 0x4,
            ATA_FLAGS_48BIT_COMMAND = 0x8,
            ATA_FLAGS_USE_DMA = 0x10,
            ATA_FLAGS_NO_MULTIPLE = 0x20;

        /* IOCTL_ATA_PASS_THROUGH */
        public const uint
            IOCTL_ATA_PASS_THROUGH = 0x4D02C,
            IOCTL_ATA_PASS_THROUGH_DIRECT = 0x4D030;

        /// <summary>
        /// Win32 constants are passed unchanged to the imported kernel32 functions below, so their
        /// values must match what those functions and the driver expect.
        /// </summary>
        public const uint FSCTL_SET_COMPRESSION = 0x9C040;
        public const ushort COMPRESSION_FORMAT_DEFAULT = 1;
        public const uint GENERIC_ALL = 0x10000000;
        public const uint GENERIC_READ = 0x80000000;
        public const uint FILE_SHARE_READ = 0x0000_0001;
        public const uint FILE_SHARE_WRITE = 0x00000002;
        public const uint TC_MAX_PATH = 260;
        /// <summary>
        /// With OPEN_EXISTING, CreateFile fails instead of creating anything when the path is
        /// absent, so the probes can treat a failed open as a negative answer.
        /// </summary>
        public const uint OPEN_EXISTING = 3;
        /// <summary>
        /// IOCTL codes sent through DeviceIoControl. CallDriver uses the boot-drive
        /// volume-properties code.
        /// </summary>
        public const uint TC_IOCTL_GET_BOOT_DRIVE_VOLUME_PROPERTIES = 0x00222598;
        public const uint TC_IOCTL_IS_ANY_VOLUME_MOUNTED = 0x222548;
        public const uint TC_IOCTL_GET_BOOT_ENCRYPTION_STATUS = 0x222588;

        /// <summary>
        /// The handle comes back as an int, and -1 (the invalid-handle value) marks failure.
        /// SetLastError = true is what lets Marshal.GetLastWin32Error report the failure
        /// afterwards.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern int CreateFile(string FileName, uint DesiredAccess, uint ShareMode, IntPtr lpSecurityAttributes, uint CreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// Passing IntPtr.Zero for Overlapped makes the read synchronous. The count of bytes
        /// actually read is written back through the ref argument.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool ReadFile(Int32 hFile, byte[] pBuffer, Int32 NumberOfBytesToRead, ref Int32 pNumberOfBytesRead, IntPtr Overlapped);

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetFileSize(int hDevice, IntPtr lpFileSizeHigh);

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int CloseHandle(int hObject);

        /// <summary>
        /// Returns nonzero on success and 0 on failure. CallDriver branches on exactly this value
        /// and then reads the last Win32 error.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int DeviceIoControl(Int32 hDevice,
                    uint IoControlCode, IntPtr lpInBuffer, uint InBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize,
                    ref uint lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// Both imports bind to kernel32 exports by EntryPoint, so the managed names differ from
        /// the exported ones.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "RtlZeroMemory")]
        public static extern void ZeroMemory(IntPtr dest, int size);
        [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(IntPtr Destination, IntPtr Source,
            uint Length);

        /// <summary>
        /// Marshal.SizeOf of this struct sets the output buffer length given to the driver, so
        /// field order and sizes must match the driver's reply layout. By default each bool field
        /// marshals as a 4-byte BOOL, not 1 byte.
        /// </summary>
        private struct VOLUME_PROPERTIES_STRUCT
        {
            public int driveNo;
            public int uniqueId;
            /// <summary>
            /// ByValArray with SizeConst embeds exactly 520 bytes inline. Changing it shifts every
            /// later field and the total size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 520)]
            public Byte[] wszVolume;
            public Int64 diskLength;
            public int ea;
            public int mode;
            public int pkcs5;
            public int pkcs5Iterations;
            public bool hiddenVolume;
            public bool readOnly;
            public bool removable;
            public bool partitionInInactiveSysEncScope;             /* If TRUE, this partition resides entirely within an inactive system encryption scope (i.e. within unencrypted space). */
            public int volumeHeaderFlags;       /* Bitfield indicator of present volume header flags (see the VOLUME_HEADER_XXX flags at the top of this file for more information). */
            public long totalBytesRead;          /* Total number of host bytes read, including dummy/fake read operations. */
            public long totalBytesWritten;       /* Total number of host bytes written, including dummy/fake write operations. */
            public int hiddenVolProtection;
            public int volFormatVersion;            /* Version of the volume format (ie: is the disk partition a VeraCrypt volume or a TrueCrypt one) */
        }

        /// <summary>
        /// Starts with the same fields as VOLUME_PROPERTIES_STRUCT and appends volumePim, a label,
        /// a flag and volumeID, which makes it larger. CallDriver retries with this layout when the
        /// first buffer is rejected.
        /// </summary>
        private struct VOLUME_PROPERTIES_STRUCT2
        {
            public int driveNo;
            public int uniqueId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 520)]
            public Byte[] wszVolume;
            public Int64 diskLength;
            public int ea;
            public int mode;
            public int pkcs5;
            public int pkcs5Iterations;
            public bool hiddenVolume;
            public bool readOnly;
            public bool removable;
            public bool partitionInInactiveSysEncScope;             /* If TRUE, this partition resides entirely within an inactive system encryption scope (i.e. within unencrypted space). */
            public int volumeHeaderFlags;       /* Bitfield indicator of present volume header flags (see the VOLUME_HEADER_XXX flags at the top of this file for more information). */
            public long totalBytesRead;          /* Total number of host bytes read, including dummy/fake read operations. */
            public long totalBytesWritten;       /* Total number of host bytes written, including dummy/fake write operations. */
            public int hiddenVolProtection;
            public int volFormatVersion;            /* Version of the volume format (ie: is the disk partition a VeraCrypt volume or a TrueCrypt one) */
            public int volumePim;               /* PIM used to mount this volume or 0 if default PIM */
            /// <summary>
            /// Fixed 66-byte inline label buffer. Its size counts toward the buffer length sent to
            /// the driver.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 66)]
            public Byte[] wszLabel;             /* Volume label (if TC_IOCTL_GET_VOLUME_PROPERTIES was actually triggered by a TC_IOCTL_SET_VOLUME_PROPERTIES operation, contains the volume new label) */
            public bool bDriverSetLabel;        /* FALSE by default, TRUE if drive letter has been assigned by driver letter (see TC_IOCTL_DISK_IS_MOUNTED) */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public Byte[] volumeID;             /* a hash of the volume header Salt + VolumeCreationTime */
        }

        /// <summary>
        /// DataBufferOffset is an IntPtr, so its width, and the struct size, follow the process
        /// bitness. Both task-file arrays are fixed at 8 bytes.
        /// </summary>
        public struct ATA_PASS_THROUGH_EX
        {
            public Int16 Length;
            public Int16 AtaFlags;
            public byte PathId;
            public byte TargetId;
            public byte Lun;
            public byte ReservedAsUchar;
            public Int32 DataTransferLength;
            public Int32 TimeOutValue;
            public Int32 ReservedAsUlong;
            public IntPtr DataBufferOffset;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] PreviousTaskFile;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] CurrentTaskFile;
        };

        /// <summary>
        /// Fields are kept in the driver's order. The bools marshal as 4 bytes and SetupMode as an
        /// int, so the managed size tracks the native one.
        /// </summary>
        private struct BootEncryptionStatus
        {
            // For detailed explanations of individual items, see the source code of the driver.
            public bool DeviceFilterActive;
            public UInt16 BootLoaderVersion;// BootLoaderVersion=VERSION_NUM  - e.g.Version 1.19=0x119
            public bool DriveMounted;
            public bool VolumeHeaderPresent;
            public bool DriveEncrypted;
            public Int64 BootDriveLength;
            public Int64 ConfiguredEncryptedAreaStart;			// -1 if none
            public Int64 ConfiguredEncryptedAreaEnd;			// -1 if none
            public Int64 EncryptedAreaStart;					// -1 if none
            public Int64 EncryptedAreaEnd;						// -1 if none
            public UInt32 VolumeHeaderSaltCrc32;
            public bool SetupInProgress;
            public BootEncryptionSetupMode SetupMode;
            public bool TransformWaitingForIdle;
            public UInt32 HibernationPreventionCount;		// If non-zero, hibernation cannot and will not be performed (e.g. because 
                                                            // a file handled by an inactive filesystem driver is open).
            public bool HiddenSystem;						// If true, hidden operating system is active (i.e. windows booted from the hidden system partition).
            public Int64 HiddenSystemPartitionStart;			// -1 if none
            public UInt32 HiddenSysLeakProtectionCount;	// If non-zero, there are writes to NTFS reserved areas taking place (for instance,
                                                        // someone is modifying an MFT record located in other partition than the system one).
        }
        /// <summary>
        /// Both dependencies come from the constructor and are never reassigned.
        /// </summary>
        private readonly ILogService _logger;
        private readonly IRegistryUtils _registryUtils;
        public Win32Utils(ILogService logger, IRegistryUtils registryUtils)
        {
            _logger = logger;
            _registryUtils = registryUtils;
        }

        /*
        *  this function is used to check whether the Standard MBR is replaced
        *  encryption software(e.g.Vera Crypt) need replace Standard MBR with their
        *  own which boot software needs. if Standard MBR has been replaced,we
        *  need skip Standard MBR check in API
        */
        public bool CheckStandardMBR()
        {
            // Starting at -1 lets the finally block close only a handle that was really opened,
            // including when an exception occurs before CreateFile returns.
            int iHandle = -1;
            try
            {
                string strFileName = @"\\.\PhysicalDrive0";
                // Share mode 0 asks for exclusive access to the raw disk. If another handle holds
                // it, the open fails and the error path below runs.
                iHandle = CreateFile(strFileName, Win32Utils.GENERIC_ALL, 0, IntPtr.Zero, Win32Utils.OPEN_EXISTING, 0, IntPtr.Zero);
                if (-1 == iHandle)
                {
                    // Recorded in GlobalEncDefinition statics so callers can see why the check
                    // returned false. The error is read immediately, before any other call can
                    // overwrite it.
                    GlobalEncDefinition.isExceptionOpenVolumeFail = true;
                    GlobalEncDefinition.iErrorCode = Marshal.GetLastWin32Error();
                    string sMsg = string.Format("{0} CreateFile for [{1}] failed due to [{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, strFileName, GlobalEncDefinition.iErrorCode);
                    _logger.Log(LogLevel.ERROR, sMsg);
                }
                else
                {
                    // Reads 512 bytes from offset 0 of PhysicalDrive0, which is the first sector.
                    // The ReadFile result and byte count are not checked before the buffer is
                    // inspected.
                    byte[] bytBuffer = new byte[512];
                    Int32 iBytes = 0;
                    ReadFile(iHandle, bytBuffer, 512, ref iBytes, IntPtr.Zero);
                    // true is returned only when the first byte equals the character '3'.
                    // Returning inside try still runs the finally block, so the handle is closed.
                    if (bytBuffer[0] == '3')
                    {
                        // not process boot loader. just close the handle
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged at INFO, with the inner exception when there is one, and
                // then control falls through to return false.
                if (ex.InnerException != null)
                {
                    _logger.Log(LogLevel.INFO, string.Format("{0}: Exception: {1}. Inner-Exception: {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex, ex.InnerException));
                }
                else
                {
                    _logger.Log(LogLevel.INFO, string.Format("{0}: Exception: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex));
                }
            }
            finally
            {
                if (-1 != iHandle)
                    CloseHandle(iHandle);
            }

            // Reached when the open fails, an exception is caught, or the first byte is anything
            // other than '3'.
            return false;
        }
        // wrapper to instruct the driver to read from physical hard disk
        // this function will return corresponding data
        // which is defined at global scope now
        public bool ReadSafeBootDevice()
        {
            // ret stays false unless the open below succeeds.
            int iHandle = -1;
            bool ret = false;
            _logger.Log(LogLevel.DEBUG, System.Reflection.MethodBase.GetCurrentMethod().Name);
            try
            {
                // The \\?\GLOBALROOT prefix addresses an NT device-namespace path directly, so
                // this file exists only if that device is present.
                string strFileName = @"\\?\GLOBALROOT\Device\SafeBootFSVolumes\Disk0\DataStore\DATASTORE.DAT";
                // Opened read-only with read sharing. Success is decided by the open alone; the
                // file is closed in finally without being read.
                iHandle = CreateFile(strFileName, Win32Utils.GENERIC_READ, Win32Utils.FILE_SHARE_READ, IntPtr.Zero, Win32Utils.OPEN_EXISTING, 0, IntPtr.Zero);
                //possible the driver not injected correctly
                if (-1 == iHandle)
                {
                    int iErrorCode = Marshal.GetLastWin32Error();
                    string sMsg = string.Format("{0} CreateFile for [{1}] failed due to [{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, strFileName, iErrorCode);
                    _logger.Log(LogLevel.ERROR, sMsg);
                }
                else
                {
                    // A valid handle is the only condition for returning true.
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    _logger.Log(LogLevel.INFO, string.Format("{0}: Exception: {1}. Inner-Exception: {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex, ex.InnerException));
                }
                else
                {
                    _logger.Log(LogLevel.INFO, string.Format("{0}: Exception: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex));
                }
            }
            finally
            {
                if (-1 != iHandle)
                    CloseHandle(iHandle);
            }
            // false covers both a failed open and a caught exception.
            return ret;
        }

        /*
        * this function is used to judge whether installed 
        * encryption software is Vera Crypt or Truecrypt
        * Vera Crypt reuse truecrypt driver, so Vera Crypt will open 
        * the Truecrypt driver
        * 
        */
        public int CallDriver(out string debugStr)
        {
            // -1 is the result for every failure path: open failure, allocation failure, an IOCTL
            // error other than the retried one, or an exception.
            int iHandle = -1;
            Int32 iEncAlg = -1;
            // debugStr stays empty unless an IOCTL call fails, in which case it holds the last
            // error code as text.
            debugStr = "";
            _logger.Log(LogLevel.DEBUG, System.Reflection.MethodBase.GetCurrentMethod().Name);
            try
            {
                string strFileName = @"\\.\truecrypt";
                // GlobalEncDefinition.fVeraCrypt picks which driver device name is opened.
                if (GlobalEncDefinition.fVeraCrypt)
                    strFileName = @"\\.\veracrypt";
                iHandle = CreateFile(strFileName, GENERIC_ALL, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                if (-1 == iHandle)
                {
                    int iErrorCode = Marshal.GetLastWin32Error();
                    string sMsg = string.Format("{0} CreateFile for [{1}] failed due to [{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, strFileName, iErrorCode);
                    _logger.Log(LogLevel.ERROR, sMsg);
                }
                else
                {
                    // The first attempt sizes the unmanaged buffer to the smaller struct layout.
                    int len = Marshal.SizeOf(new VOLUME_PROPERTIES_STRUCT());
                    IntPtr data = Marshal.AllocHGlobal(len);
                    if (IntPtr.Zero == data)
                    {
                        var iterror = Marshal.GetLastWin32Error();
                        string sMsg = string.Format("{0} AllocHGlobal 1 failed due to No Memory. Error = [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, iterror);
                        _logger.Log(LogLevel.ERROR, sMsg);
                    }
                    else
                    {
                        uint bytesrequest = 0;
                        int ret;
                        // No input buffer is sent. The driver writes its reply into data, up to
                        // len bytes.
                        ret = DeviceIoControl(iHandle, TC_IOCTL_GET_BOOT_DRIVE_VOLUME_PROPERTIES, IntPtr.Zero, 0, data, (uint)len, ref bytesrequest, IntPtr.Zero);
                        if (ret == 0)
                        {
                            // Captured right after the failed call, since later P/Invoke calls
                            // could replace the last error.
                            int icommand = Marshal.GetLastWin32Error();
                            debugStr = "Sending command TC_IOCTL_GET_BOOT_DRIVE_VOLUME_PROPERTIES to driver return " + icommand.ToString();
                            // The small buffer is freed here, and data is reset to zero so the
                            // cleanup at the end of the branch does not free it twice.
                            Marshal.FreeHGlobal(data);
                            data = IntPtr.Zero;
                            VOLUME_PROPERTIES_STRUCT2 vol1 = new VOLUME_PROPERTIES_STRUCT2();
                            // Only error 122 triggers a second attempt, with the larger
                            // VOLUME_PROPERTIES_STRUCT2 buffer. Any other error leaves the result
                            // at -1.
                            if (icommand == 122)
                            {
                                // For example, if the first call fails with 122, this reallocates
                                // at the struct2 size and sends the same IOCTL again; success
                                // returns vol1.ea, and a second failure just updates debugStr.
                                len = Marshal.SizeOf(vol1);
                                data = Marshal.AllocHGlobal(len);
                                if (IntPtr.Zero == data)
                                {
                                    var iterror = Marshal.GetLastWin32Error();
                                    string sMsg = string.Format("{0} AllocHGlobal 2failed due to No Memory. Error = [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, iterror);
                                    _logger.Log(LogLevel.ERROR, sMsg);
                                }
                                else
                                {
                                    bytesrequest = 0;
                                    ret = DeviceIoControl(iHandle, TC_IOCTL_GET_BOOT_DRIVE_VOLUME_PROPERTIES, IntPtr.Zero, 0, data, (uint)len, ref bytesrequest, IntPtr.Zero);
                                    if (ret == 0)
                                    {
                                        icommand = Marshal.GetLastWin32Error();
                                        debugStr = "Sending command TC_IOCTL_GET_BOOT_DRIVE_VOLUME_PROPERTIES to driver return " + icommand.ToString();
                                    }
                                    else
                                    {
                                        // Copies the unmanaged reply into a managed struct before
                                        // the buffer is freed below.
                                        vol1 = (VOLUME_PROPERTIES_STRUCT2)Marshal.PtrToStructure(data, typeof(VOLUME_PROPERTIES_STRUCT2));
                                        iEncAlg = vol1.ea;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The first call succeeded, so the smaller layout is read from the
                            // same buffer.
                            VOLUME_PROPERTIES_STRUCT vol = (VOLUME_PROPERTIES_STRUCT)Marshal.PtrToStructure(data, typeof(VOLUME_PROPERTIES_STRUCT));
                            iEncAlg = vol.ea;
                        }
                        // Frees whichever buffer is still held: the first one on success, or the
                        // second one after a retry.
                        if (data != IntPtr.Zero)
                            Marshal.FreeHGlobal(data);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    _logger.Log(LogLevel.INFO, string.Format("{0}: Exception: {1}. Inner-Exception: {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex, ex.InnerException));
                }
                else
                {
                    _logger.Log(LogLevel.INFO, string.Format("{0}: Exception: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex));
                }
            }
            finally
            {
                if (-1 != iHandle)
                    CloseHandle(iHandle);
            }
            // The ea value reported by the driver, or -1.
            return iEncAlg;
        }

        public string GetHDDFirmware()
        {
            // A non-empty cached value is returned without a WMI query. An empty cache, including
            // one left by an earlier failed lookup, causes a fresh query.
            if (GlobalEncDefinition.sHDDFirmwareRev != "")
                return GlobalEncDefinition.sHDDFirmwareRev;
            try
            {
                _logger.Log(LogLevel.DEBUG, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // After C# unescaping, the WQL text holds \\\\.\\PHYSICALDRIVE0, and WQL unescapes
                // that again to match the DeviceID \\.\PHYSICALDRIVE0.
                string diskQuery = "Select * from Win32_DiskDrive Where DeviceID=\"\\\\\\\\.\\\\PHYSICALDRIVE0\"";

                using ( ManagementObjectSearcher searcher = new ManagementObjectSearcher(diskQuery) )
                {
                    using ( ManagementObjectCollection drivesInformation = searcher.Get() )
                    {
                        // Any guards First, so an empty result skips to the empty-string return
                        // instead of throwing.
                        if ( drivesInformation.OfType<ManagementObject>().Any() )
                        {
                            using ( ManagementObject disk = drivesInformation.OfType<ManagementObject>().First() )     // take the first PHYSICALDRIVE0
                            {
                                // If the property is null, ToString throws, and the catch block
                                // logs it before the method returns an empty string.
                                string firmwareRev = disk["FirmwareRevision"].ToString();
                                _logger.Log(LogLevel.DEBUG, firmwareRev);
                                // The cleaned string, not the raw one, is what gets cached and
                                // returned. The debug log above shows the raw value.
                                firmwareRev = AvEsUtils.RemoveControlCharAndSymbols(firmwareRev);
                                GlobalEncDefinition.sHDDFirmwareRev = firmwareRev;
                                return firmwareRev;
                            }
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                _logger.Log(LogLevel.INFO, string.Format("{0}: Exception: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex));
                if ( ex.InnerException != null )
                {
                    _logger.Log(LogLevel.INFO, string.Format("{0}: Inner-Exception: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex.InnerException));
                }
            }

            // Reached when no drive matches or an exception was caught. Nothing is cached, so the
            // next call queries again.
            return "";
        }

        public string GetHDDModel()
        {
            // Uses the same caching rule as GetHDDFirmware, but with
            // GlobalEncDefinition.sHDDModel.
            if (GlobalEncDefinition.sHDDModel != "")
                return GlobalEncDefinition.sHDDModel;
            try
            {
                _logger.Log(LogLevel.DEBUG, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // Same escaped DeviceID filter as in GetHDDFirmware, for the first physical drive.
                string diskQuery = "Select * from Win32_DiskDrive Where DeviceID=\"\\\\\\\\.\\\\PHYSICALDRIVE0\"";
                using ( ManagementObjectSearcher searcher = new ManagementObjectSearcher(diskQuery) )
                {
                    using ( ManagementObjectCollection drivesInformation = searcher.Get() )
                    {
                        if ( drivesInformation.OfType<ManagementObject>().Any() )
                        {
                            using ( ManagementObject disk = drivesInformation.OfType<ManagementObject>().First() )     // take the first PHYSICALDRIVE0
                            {
                                // A null Model property throws here and ends in the catch block.
                                string model = disk["Model"].ToString();
                                _logger.Log(LogLevel.DEBUG, model);
                                model = AvEsUtils.RemoveControlCharAndSymbols(model);
                                GlobalEncDefinition.sHDDModel = model;
                                return model;
                            }
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                _logger.Log(LogLevel.INFO, string.Format("{0}: Exception: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex));
                if ( ex.InnerException != null )
                {
                    _logger.Log(LogLevel.INFO, string.Format("{0}: Inner-Exception: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex.InnerException));
                }
            }

            // Empty when no match or an exception occurred. The model cache is left unset.
            return "";
        }

        public string GetHDDSerialNumber()
        {
            // The serial number has its own cache field and follows the same non-empty check as
            // the other two getters.
            if (GlobalEncDefinition.sHDDSerialNumber != "")
                return GlobalEncDefinition.sHDDSerialNumber;
            try
            {
                _logger.Log(LogLevel.DEBUG, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // Win32_PhysicalMedia is matched on Tag rather than DeviceID, using the same
                // escaped drive path.
                string diskQuery = "Select * from Win32_PhysicalMedia Where Tag=\"\\\\\\\\.\\\\PHYSICALDRIVE0\"";
                ManagementObjectSearcher pmSearch = new ManagementObjectSearcher(diskQuery);
                string serial = "";
                // Every matching object is visited, so if several have a non-null SerialNumber,
                // the last one wins. Null entries are skipped.
                foreach (ManagementObject o in pmSearch.Get())
			    {
				    if( o["SerialNumber"] != null )
				    {
					    serial = o["SerialNumber"].ToString();
				    }
			    }
                // All spaces are removed before cleaning, for example " AB 12 " becomes "AB12".
                string strSerial = serial.Replace(" ", "");
                strSerial = AvEsUtils.RemoveControlCharAndSymbols(strSerial);
                _logger.Log(LogLevel.DEBUG, strSerial);
                // Unlike the other getters, this caches even an empty result, but the empty check
                // above means an empty cache still triggers a new query.
                GlobalEncDefinition.sHDDSerialNumber = strSerial;
                return strSerial;
            }
            catch ( Exception ex )
            {
                _logger.Log(LogLevel.INFO, string.Format("{0}: Exception: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex));
            }
            // Only an exception reaches this point, because the try block always returns.
            return "";
        }
    }
}
