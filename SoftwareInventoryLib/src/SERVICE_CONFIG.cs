using System.ServiceProcess;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// A service's configuration as the service control manager reports it
    /// (QUERY_SERVICE_CONFIG).
    /// </summary>
    public struct SERVICE_CONFIG
    {
        public ServiceType ServiceType;
        public ServiceStartType StartType;
        public string BinaryPathName;
        public string ServiceStartName;
        public string DisplayName;
    }
}
