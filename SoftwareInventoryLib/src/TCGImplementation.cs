/*
 * Asks the first physical disk whether it supports the Trusted Computing feature set by sending
 * ATA IDENTIFY DEVICE through DeviceIoControl. GetTCGSupport opens the drive and packs an
 * ATA_PASS_THROUGH_EX header and a 512-byte data area into one unmanaged buffer, which serves as
 * both input and output. It then reads word 48 of the returned data. Each failure is logged and
 * yields false, and the finally block releases the buffer and the handle on every path.
 */
using Ixbeza.Common;
using System;
using System.Runtime.InteropServices;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Whether the first disk supports TCG (a self-encrypting drive), from its ATA IDENTIFY DEVICE
    /// data sent through IOCTL_ATA_PASS_THROUGH.
    /// </summary>
    public class TCGImplementation : ITCGImplementation
    {
        /// <summary>
        /// The ATA command opcode, which is written into the command register slot of the current
        /// task file.
        /// </summary>
        private const byte ATA_IDENTIFY_DEVICE = 0xEC;
        /// <summary>
        /// IDENTIFY DEVICE returns 256 16-bit words, so the data area after the header is this many
        /// bytes.
        /// </summary>
        private const int IdentifySize = 512;
        private readonly ILogService _logger;

        public TCGImplementation(ILogService logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Word 48 of the IDENTIFY data says the Trusted Computing feature set is supported (bit
        /// 0), when its bits 15:14 read 01. A disk that can't be opened or asked has none.
        /// </summary>
        public bool GetTCGSupport()
        {
            // -1 is the invalid-handle value, so starting with it lets the finally block skip
            // CloseHandle when CreateFile never succeeded.
            int handle = -1;
            // Starting at zero lets the finally block call FreeHGlobal even when the allocation
            // was never reached, because freeing IntPtr.Zero does nothing.
            IntPtr buffer = IntPtr.Zero;
            try
            {
                handle = Win32Utils.CreateFile(@"\\.\PhysicalDrive0", Win32Utils.GENERIC_ALL, Win32Utils.FILE_SHARE_READ | Win32Utils.FILE_SHARE_WRITE, IntPtr.Zero, Win32Utils.OPEN_EXISTING, 0, IntPtr.Zero);
                if (-1 == handle)
                {
                    _logger.Log(LogLevel.Debug, $"GetTCGSupport: CreateFile failed due to [{Marshal.GetLastWin32Error()}]");
                    return false;
                }
                var request = new Win32Utils.ATA_PASS_THROUGH_EX
                {
                    AtaFlags = (short)(Win32Utils.ATA_FLAGS_DRDY_REQUIRED | Win32Utils.ATA_FLAGS_DATA_IN),
                    DataTransferLength = IdentifySize,
                    TimeOutValue = 10,
                    PreviousTaskFile = new byte[8],
                    CurrentTaskFile = new byte[8]
                };
                // The marshaled header size, not a fixed number, sets Length and places the data
                // area directly after the header, where the driver writes the IDENTIFY data.
                int headerSize = Marshal.SizeOf(request);
                request.Length = (short)headerSize;
                request.DataBufferOffset = (IntPtr)headerSize;
                request.CurrentTaskFile[6] = ATA_IDENTIFY_DEVICE;
                int size = headerSize + IdentifySize;
                buffer = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(request, buffer, false);
                uint returned = 0;
                if (Win32Utils.DeviceIoControl(handle, Win32Utils.IOCTL_ATA_PASS_THROUGH, buffer, (uint)size, buffer, (uint)size, ref returned, IntPtr.Zero) == 0)
                {
                    _logger.Log(LogLevel.Debug, $"GetTCGSupport: IDENTIFY DEVICE failed due to [{Marshal.GetLastWin32Error()}]");
                    return false;
                }
                // Word 48 starts at byte 96 of the data area, and the ushort cast keeps bit 15
                // from sign-extending. For example, 0x4001 passes both tests, 0xC001 fails the 01
                // check and 0x4000 fails the bit 0 test.
                int word48 = (ushort)Marshal.ReadInt16(buffer, headerSize + 48 * 2);
                return (word48 & 0xC000) == 0x4000 && (word48 & 1) != 0;
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, $"GetTCGSupport: Exception: {ex}");
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                if (-1 != handle)
                    Win32Utils.CloseHandle(handle);
            }
        }
    }
}
