/*
 * Declares checks for a logged-on user and for server Windows, and an integer comparison of two
 * version strings.
 */
namespace SoftwareInventoryLib
{
    public interface IUtils
    {
        bool IsUserLoggedOn();
        bool IsWindowsServer();
        int VersionNumberCompare(string version1, string version2);
    }
}
