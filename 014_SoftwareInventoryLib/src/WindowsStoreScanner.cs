using System;
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Finds the Windows Store packages. Belongs to the inventory scans; until that work fills it,
    /// it throws.
    /// </summary>
    public class WindowsStoreScanner : IWindowsStoreScanner
    {
        public bool ScanWindowsStore(ref IApplicationPayload payload, ref Dictionary<string, SignInfo> cache, bool quickScan)
        {
            throw new NotImplementedException();
        }
    }
}
