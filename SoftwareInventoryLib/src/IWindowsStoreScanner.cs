/*
 * Declares a Windows Store scan that takes the payload and cache by reference, with a quick-scan
 * flag.
 */
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public interface IWindowsStoreScanner
    {
        bool ScanWindowsStore(ref IApplicationPayload payload, ref Dictionary<string, SignInfo> cache, bool quickScan);
    }
}
