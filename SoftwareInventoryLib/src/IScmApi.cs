/*
 * Declares listing services keyed by name, filtered by IncludeServiceTypes; ScmApi implements it.
 */
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public interface IScmApi
    {
        Dictionary<string, ServiceDetails> GetAllServices(IncludeServiceTypes includeServiceTypes);
    }
}
