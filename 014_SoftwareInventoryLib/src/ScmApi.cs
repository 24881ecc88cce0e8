using System;
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Lists the services of the service control manager. Belongs to the inventory scans; until
    /// that work fills it, it throws.
    /// </summary>
    public class ScmApi : IScmApi
    {
        public Dictionary<string, ServiceDetails> GetAllServices(IncludeServiceTypes includeServiceTypes)
        {
            throw new NotImplementedException();
        }
    }
}
