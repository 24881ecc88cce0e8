/*
 * Declares a driver call that returns an int and debug text, and three hard-disk property strings.
 */
namespace SoftwareInventoryLib
{
    public interface IWin32Utils
    {
        int CallDriver(out string debugStr);
        string GetHDDFirmware();
        string GetHDDModel();
        string GetHDDSerialNumber();
    }
}
