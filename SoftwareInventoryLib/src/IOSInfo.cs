/*
 * Declares a single yes-or-no check of whether the operating system is BitLocker-capable.
 */
namespace SoftwareInventoryLib
{
    public interface IOSInfo
    {
        bool IsOperatingSystemBitlockerCapable();
    }
}
