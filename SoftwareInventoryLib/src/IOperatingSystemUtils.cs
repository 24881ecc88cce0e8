/*
 * Declares the WoW64 check, which OperatingSystemUtils answers from the bitness of the process and
 * of the operating system.
 */
namespace SoftwareInventoryLib
{
    public interface IOperatingSystemUtils
    {
        bool IsWow64();
    }
}
