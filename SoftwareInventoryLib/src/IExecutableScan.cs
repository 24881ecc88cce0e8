/*
 * Declares scanning loose executables into a payload, passing a SignInfo cache by reference.
 */
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public interface IExecutableScan
    {
        bool ScanLooseExecutables(IApplicationPayload payload, ref Dictionary<string, SignInfo> cache);
    }
}
