using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// The service white-list file: names, or patterns when UseRegex is set.
    /// </summary>
    public class WhitelistRoot
    {
        public bool UseRegex { get; set; }
        public List<string> WhiteList { get; set; } = new List<string>();
    }
}
