/*
 * Holds a base filename with lists of regex strings and application names.
 */
using System.Collections.Generic;

namespace SoftwareInventoryLib
{

    public class ServiceLookupData
    {
        public string BaseFilename;

        public List<string> RegexList;
        public List<string> AppNameList;

    }
}
