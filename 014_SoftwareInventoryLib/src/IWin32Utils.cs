namespace SoftwareInventoryLib
{
    public interface IWin32Utils
    {
        string GetHDDFirmware();
        string GetHDDModel();
        string GetHDDSerialNumber();
    }
}
