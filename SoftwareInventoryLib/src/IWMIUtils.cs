/*
 * Declares running a WMI query by scope and query text, with a timeout in seconds, returning a
 * list of name-to-value dictionaries.
 */
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public interface IWMIUtils
    {
        List<Dictionary<string, object>> ExecuteQuery(string scope, string query, int timeoutSecs);
    }
}
