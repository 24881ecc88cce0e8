/*
 * Declares two bool-returning calls on a payload; the second also takes a SignInfo cache and a
 * service dictionary keyed by string.
 */
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public interface IEncryptionScanner
    {
        bool EncryptionChangeScan(IApplicationPayload payload);
        bool ScanAndReportEncryption(IApplicationPayload payload, Dictionary<string, SignInfo> cache, Dictionary<string, ServiceDetails> ServiceDict);
    }
}
