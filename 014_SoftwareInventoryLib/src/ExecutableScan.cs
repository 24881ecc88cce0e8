using System;
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Finds executables that no application claims. Belongs to the inventory scans; until that
    /// work fills it, it throws.
    /// </summary>
    public class ExecutableScan : IExecutableScan
    {
        public bool ScanLooseExecutables(IApplicationPayload payload, ref Dictionary<string, SignInfo> cache)
        {
            throw new NotImplementedException();
        }
    }
}
