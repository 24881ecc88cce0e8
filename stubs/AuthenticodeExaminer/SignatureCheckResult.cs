// Stands in for the AuthenticodeExaminer library's SignatureCheckResult (not served by any
// registry here): the outcome of an Authenticode check as a Windows HRESULT. Only the members
// the tree names.
namespace AuthenticodeExaminer
{
    public enum SignatureCheckResult : uint
    {
        /// <summary>TRUST_E_NOSIGNATURE.</summary>
        NoSignature = 0x800B0100,
        /// <summary>E_FAIL.</summary>
        UnknownFailure = 0x80004005,
    }
}
