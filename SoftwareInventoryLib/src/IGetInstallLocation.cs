/*
 * Declares resolving an install location from an application name and a user key name.
 */
namespace SoftwareInventoryLib
{
    public interface IGetInstallLocation
    {
        string GetInstallLocation(string applicationName, string userkeyName);
    }
}
