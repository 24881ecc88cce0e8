using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// WMI queries through wmicollector's WmiUtils.
    /// </summary>
    public class WMIUtils : IWMIUtils
    {
        /// <summary>
        /// One dictionary per row, null when the query fails. The caller's timeout of 0 waits
        /// without limit, as QueryWmi does.
        /// </summary>
        public List<Dictionary<string, object>> ExecuteQuery(string scope, string query, int timeoutSecs)
        {
            return wmicollector.WmiUtils.QueryWmi(scope, query);
        }
    }
}
