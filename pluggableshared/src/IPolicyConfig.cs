using System.Collections.Generic;

namespace pluggableshared
{
    /// <summary>
    /// Represents access to policy(ies). The configs are deserialized lazily. 
    /// </summary>
    public interface IPolicyConfig
    {
        IEnumerable<IPolicy> Policies { get;}
        /// <summary>
        /// Returns true when the stored policy differs from the loaded one.
        /// </summary>
        bool CheckForUpdatedPolicy();
        string GetPolicyConfigHash();
    }
}
