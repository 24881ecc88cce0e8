/*
 * Declares a service scanner that holds its found services in a settable dictionary. It can find
 * them by type filter and clear them, check whether a DLL path is a service DLL, and scan them
 * into a payload with a shared SignInfo cache.
 */
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public interface IServiceScanner
    {
        Dictionary<string, ServiceDetails> ServiceDict { get; set; }
        void ClearServices();
        bool FindAllServices(IncludeServiceTypes includeServiceTypes);
        bool IsServiceDll(string dllPath);
        bool ScanServices(IApplicationPayload payload, ref Dictionary<string, SignInfo> cache);
    }
}
