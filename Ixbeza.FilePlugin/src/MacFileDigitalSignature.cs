/*
 * Mac code-signature support: validation is handed to the native MacNative library, and
 * certificate details are sought in the file's code-signature extended attribute.
 */
using System.Security.Cryptography.X509Certificates;
using Mono.Unix.Native;
using System.IO;
using System.Runtime.InteropServices;


namespace Ixbeza.FilePlugin
{
	public class MacFileDigitalSignature : IFileDigitalSignature
	{

		/// <summary>
		/// Native check that returns 0 for a valid file; the revocation type and the cache flag are
		/// passed through unchanged.
		/// </summary>
		[DllImport("MacNative", EntryPoint = "IsFileValidEx")]
		static extern int IsFileValidEx(string path, string revocationType, bool cache);

		public object? GetDigitalCertificateDetails(string filePath, string certAttribute)
		{
			object? certDetails = null;

			if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
			{
				byte[] byteData = null;
				// Reads the com.apple.cs.CodeSignature extended attribute. A positive result is
				// its byte length, after which the attribute is read again and its bytes are
				// imported as certificates.
				long result = Syscall.getxattr(filePath, "com.apple.cs.CodeSignature", out byteData);
				if (result > 0)
				{
					byteData = new byte[result];
					result = Syscall.getxattr(filePath, "com.apple.cs.CodeSignature", out byteData);
					if (result > 0)
					{
						X509Certificate2Collection collection = new();
						collection.Import(byteData);
					}
				}
			}

			return certDetails;
		}

		public bool ValidateFile(string filePath, string revocationCheckType, bool useCacheOnlyForRevocationChecks)
		{
			return IsFileValidEx(filePath, revocationCheckType, useCacheOnlyForRevocationChecks) == 0 ;
		}

	}
}
