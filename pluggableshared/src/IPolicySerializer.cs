namespace pluggableshared
{
    /// <summary>
    /// Responsible for (possibly lazily) converting raw policy text
    /// into deserialized policy objects.
    /// </summary>
    public interface IPolicySerializer
    {
        /// <summary>
        /// Parsing may be deferred until the policy is first used.
        /// </summary>
        IPolicy DeserializePolicyObject(string policyJson);
    }
}
