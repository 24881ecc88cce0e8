/*
 * Code-signature contract with one implementation per platform; FilePlugin picks the Windows or
 * Mac one at runtime.
 */
namespace Ixbeza.FilePlugin
{
	public interface IFileDigitalSignature
	{
		bool ValidateFile(string filePath, string revocationCheckType, bool useCacheOnlyForRevocationChecks);
		object? GetDigitalCertificateDetails(string filePath, string certAttribute);
	}
}
