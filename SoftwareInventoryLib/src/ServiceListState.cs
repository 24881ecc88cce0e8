/*
 * Records whether a service list is complete and which service types it covers. Set marks it
 * complete, Clear resets it, and IsReady checks both.
 */
namespace SoftwareInventoryLib
{
    public class ServiceListState
    {
        public ServiceListStatus Status { get; private set; }
        public IncludeServiceTypes ServiceTypes { get; private set; }

        public void Clear()
        {
            // ServiceTypes is left unchanged, but IsReady still returns false after Clear.
            this.Status = ServiceListStatus.Clear;

        }

        public void Set(IncludeServiceTypes serviceTypes)
        {
            this.Status = ServiceListStatus.Complete;
            this.ServiceTypes = serviceTypes;

        }

        public bool IsReady(IncludeServiceTypes serviceTypes)
        {
            // Requires an exact match, so a list built for a different service-type value counts
            // as not ready.
            return this.Status == ServiceListStatus.Complete && serviceTypes == this.ServiceTypes;

        }

    }
}
