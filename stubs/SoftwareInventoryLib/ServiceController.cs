using System.Linq;
using System.ServiceProcess;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// The members of System.ServiceProcess.ServiceController that the encryption detection calls,
    /// over the service control manager's list that ScmApi reads (Mono's GetServices and GetDevices
    /// throw NotImplementedException). Being in this namespace, it takes the place of the framework
    /// class wherever this library names ServiceController.
    /// </summary>
    public class ServiceController
    {
        public string ServiceName { get; private set; }
        public string DisplayName { get; private set; }

        public static ServiceController[] GetServices()
        {
            return List(false);
        }

        public static ServiceController[] GetDevices()
        {
            return List(true);
        }

        /// <summary>
        /// The Win32 services, or the drivers (kernel and file system), as the framework lists them.
        /// </summary>
        private static ServiceController[] List(bool drivers)
        {
            return new ScmApi().GetAllServices(IncludeServiceTypes.AllServices).Values
                .Where(s => ((s.serviceType & (ServiceType.KernelDriver | ServiceType.FileSystemDriver)) != 0) == drivers)
                .Select(s => new ServiceController { ServiceName = s.serviceName, DisplayName = s.displayName })
                .ToArray();
        }
    }
}
