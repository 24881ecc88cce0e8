// Stands in for the AuthenticodeExaminer library's SignatureCheckResult (not served by any
// registry here): the outcome of an Authenticode check as a Windows HRESULT. Only the members
// the tree names and SoftwareInventoryLib's AuthenticodeService answers.
namespace AuthenticodeExaminer
{
    public enum SignatureCheckResult : uint
    {
        /// <summary>S_OK: the signature checks out.</summary>
        Valid = 0,
        /// <summary>TRUST_E_NOSIGNATURE.</summary>
        NoSignature = 0x800B0100,
        /// <summary>CERT_E_UNTRUSTEDROOT.</summary>
        UntrustedRoot = 0x800B0109,
        /// <summary>E_FAIL: the check itself failed (the file could not be read).</summary>
        UnknownFailure = 0x80004005,
    }
}
