/*
 * Declares three registry scans into a payload that share a SignInfo cache: a quick and a full
 * OS-components pass, and an uninstall-registry pass with a quickScan flag. The uninstall pass
 * takes the payload and the cache by reference, so it can replace either object.
 */
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public interface IRegistryScanner
    {
        bool QuickScanOsComponents(IApplicationPayload payload, Dictionary<string, SignInfo> cache);
        bool ScanOsComponents(IApplicationPayload payload, Dictionary<string, SignInfo> cache);
        bool ScanUninstallRegistry(ref IApplicationPayload payload, ref Dictionary<string, SignInfo> cache, bool quickScan);
    }
}
