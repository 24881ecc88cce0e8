/*
 * Contract for scanning antivirus products and reporting them into an application payload.
 */
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public interface IAntivirusScanner
    {
        bool ScanAndReportAntivirus(IApplicationPayload payload, Dictionary<string, SignInfo> cache, ScanTypes scanType);
    }
}
