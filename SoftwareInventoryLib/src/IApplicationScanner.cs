/*
 * Declares the scanner's calls: getting and comparing a version string to get an AppChangeType,
 * updating scan times for that change, asking which ScanTypes value is due, running that scan,
 * checking correlation and looking up an application by path.
 */
namespace SoftwareInventoryLib
{
    public interface IApplicationScanner
    {
        string GetCurrentVersion();
        AppChangeType CheckForVersionChange(string currentVersion);
        void UpdateLastScanTimesOnPolicyChange(AppChangeType changeType);
        ScanTypes CheckIfScanIsDue();
        bool Scan(ScanTypes scanType);
        bool IsLastFullPayloadCorrelated();
        Application GetRegisteredApplication(string executablePath);
    }
}
