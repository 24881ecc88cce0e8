using System.Collections.Generic;

namespace pluggableshared
{
    /// <summary>
    /// Represents storage of policy text (i.e. policy json).
    /// </summary>
    public interface IPolicyStorage
    {
        Dictionary<string, string> GetPolicyHashes();
        string GetPolicyConfigHash();
        /// <summary>
        /// Returns the raw policy JSON stored for the named component.
        /// </summary>
        string ReadPolicyFromStorage(string componentName);
    }
}
