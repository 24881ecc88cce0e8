using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;


namespace Ixbeza.FilePlugin
{


	/// <summary>
	/// Windows Authenticode checks through WinVerifyTrust. The struct layouts below must match the
	/// native WinTrust definitions field for field, because they are marshalled directly to and
	/// from unmanaged memory.
	/// </summary>
	public class WindowsFileDigitalSignature : IFileDigitalSignature
	{
		private const int SGNR_TYPE_TIMESTAMP = 0x00000010;
		private const int WTD_UI_NONE = 2;
		private const int WTD_CHOICE_FILE = 1;
		private const int WTD_REVOKE_NONE = 0;
		private const int WTD_REVOKE_WHOLECHAIN = 1;
		private const int WTD_STATEACTION_IGNORE = 0;
		private const int WTD_STATEACTION_VERIFY = 1;
		private const int WTD_STATEACTION_CLOSE = 2;
		private const int WTD_REVOCATION_CHECK_NONE = 0x00000010;
		private const int WTD_REVOCATION_CHECK_END_CERT = 0x00000020;
		private const int WTD_REVOCATION_CHECK_CHAIN = 0x00000040;
		private const int WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000080;
		private const int WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;
		private const int WTD_UICONTEXT_EXECUTE = 0;
		private const int WSS_VERIFY_SPECIFIC = 1;
		private const int WSS_GET_SECONDARY_SIG_COUNT = 2;

		[DllImport("wintrust.dll")]
		static extern int WinVerifyTrust(IntPtr hWind, IntPtr pgActionID, IntPtr pWVTData);

		[DllImport("wintrust.dll")]
		static extern IntPtr WTHelperProvDataFromStateData(
			IntPtr hStateData);

		[DllImport("wintrust.dll")]
		static extern IntPtr WTHelperGetProvSignerFromChain(
			IntPtr pProvData,
			int idxSigner,
			bool fCounterSigner,
			int idxCounterSigner);

		[DllImport("wintrust.dll")]
		static extern IntPtr WTHelperGetProvCertFromChain(
			IntPtr pSgnr, int idxCert);

		struct CRYPT_PROVIDER_CERT
		{
			internal int cbStruct;
			internal IntPtr pCert;
			internal bool fCommercial;
			internal bool fTrustedRoot;
			internal bool fSelfSigned;
			internal bool fTestCert;
			internal int dwRevokedReason;
			internal int dwConfidence;
			internal int dwError;
			internal IntPtr pTrustListContext;
			internal bool fTrustListSignerCert;
			internal IntPtr pCtlContext;
			internal int dwCtlError;
			internal bool fIsCyclic;
			internal IntPtr pChainElement;
		}

		struct CRYPT_PROVIDER_DATA
		{
			internal int cbStruct;
			internal IntPtr pWintrustData;
			internal bool fOpenedFile;
			internal IntPtr hWndParent;
			internal IntPtr pgActionID;
			internal IntPtr hProv;
			internal int dwError;
			internal int dwRegSecuritySettings;
			internal int dwRegPolicySettings;
			internal IntPtr psPfns;
			internal int cdwTrustStepErrors;
			internal IntPtr padwTrustStepErrors;
			internal int chStores;
			internal IntPtr pahStores;
			internal int dwEncoding;
			internal IntPtr hMsg;
			internal int csSigners;
			internal IntPtr pasSigners;
			internal int csProvPrivData;
			internal IntPtr pasProvPrivData;
			internal int dwSubjectChoice;
			internal IntPtr pPDSip;
			internal IntPtr pszUsageOID;
			internal bool fRecallWithState;
			internal FILETIME sftSystemTime;
			internal IntPtr pszCTLSignerUsageOID;
			internal int dwProvFlags;
			internal int dwFinalError;
			internal IntPtr pRequestUsage;
			internal int dwTrustPubSettings;
			internal int dwUIStateFlags;
		}

		struct CRYPT_PROVIDER_SGNR
		{
			internal int cbStruct;
			internal FILETIME sftVerifyAsOf;
			internal int csCertChain;
			internal IntPtr pasCertChain;
			internal int dwSignerType;
			internal IntPtr psSigner;
			internal int dwError;
			internal int csCounterSigners;
			internal IntPtr pasCounterSigners;
			internal IntPtr pChainContext;
		}

		struct WINTRUST_DATA
		{
			internal int cbStruct;
			internal IntPtr pPolicyCallbackData;
			internal IntPtr pSIPClientData;
			internal int dwUIChoice;
			internal int fdwRevocationChecks;
			internal int dwUnionChoice;
			internal IntPtr pFile;
			internal int dwStateAction;
			internal IntPtr hWVTStateData;
			internal IntPtr pwszURLReference;
			internal int dwProvFlags;
			internal int dwUIContext;
			internal IntPtr pSignatureSettings;
		}
		struct WINTRUST_FILE_INFO
		{
			internal int cbStruct;
			internal IntPtr pcwszFilePath;
			internal IntPtr hFile;
			internal IntPtr pgKnownSubject;
		}
		struct WINTRUST_SIGNATURE_SETTINGS
		{
			public int cbStruct;
			public int dwIndex;
			public int dwFlags;
			public int cSecondarySigs;
			public int dwVerifiedSigIndex;
			public IntPtr pCryptoPolicy;
		}


		
		/// <summary>
		/// Returns an array of per-signer detail dictionaries, or with an attribute name the value
		/// for that key from the first signer only; null when the file is missing, unsigned or the
		/// key is unknown.
		/// </summary>
		public object? GetDigitalCertificateDetails(string filePath, string certAttribute)
		{

			object? signatureDetails = null;

			if (String.IsNullOrEmpty(filePath) || !File.Exists(filePath))
			{
				return signatureDetails;
			}

			List<Dictionary<string, object?>> sigDetailsList = new();
			IntPtr INVALID_HANDLE_VALUE = IntPtr.Zero;


			Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
			byte[] actionGuidBytes = WINTRUST_ACTION_GENERIC_VERIFY_V2.ToByteArray();

			IntPtr filePathPtr = Marshal.StringToHGlobalAuto(filePath);
			//intialize the WINTRUST_FILE_INFO structure
			WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO();
			fileInfo.cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
			fileInfo.pcwszFilePath = filePathPtr;
			fileInfo.hFile = IntPtr.Zero;
			fileInfo.pgKnownSubject = IntPtr.Zero;

			IntPtr fileInfoPtr = Marshal.AllocHGlobal(fileInfo.cbStruct);
			Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

			//intialize the WINTRUST_DATA structure
			WINTRUST_DATA trustData = new WINTRUST_DATA();
			trustData.cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA));
			trustData.pPolicyCallbackData = IntPtr.Zero; //Only pass data if you want to perform additional validation of certs
			trustData.pSIPClientData = IntPtr.Zero; //settings for subject interface package. only specify data if file is subject for signing i.e CAT signing
			trustData.dwUIChoice = WTD_UI_NONE;//don't show any UI
			trustData.fdwRevocationChecks = WTD_REVOKE_NONE; //specify if trying to check for cert revocation
			trustData.dwUnionChoice = WTD_CHOICE_FILE;  //Define what type of trust object i.e catalog, blob or file
			trustData.pFile = fileInfoPtr; //pointer to file structure as WTD_CHOICE_FILE is specified in the dwUnionChoice member
			trustData.dwStateAction = WTD_STATEACTION_IGNORE;
			trustData.hWVTStateData = IntPtr.Zero;
			trustData.pwszURLReference = IntPtr.Zero;

			trustData.dwProvFlags = SGNR_TYPE_TIMESTAMP;

			trustData.dwUIContext = WTD_UICONTEXT_EXECUTE;

			WINTRUST_SIGNATURE_SETTINGS signatureSettings = default;

			// Secondary signature settings are only attached on Windows 8 and later; otherwise
			// only the primary signature is examined.
			bool isWin8OrLater = (Environment.OSVersion.Version > new Version(6, 2, 0, 0));

			IntPtr signatureSettingsPtr = IntPtr.Zero;
			if (isWin8OrLater)
			{
				//Specify that we want to about multiple signatures when validating the file
				signatureSettings = new WINTRUST_SIGNATURE_SETTINGS();
				signatureSettings.cbStruct = Marshal.SizeOf(typeof(WINTRUST_SIGNATURE_SETTINGS));
				signatureSettings.dwIndex = 0;
				// The first call only counts the secondary signatures; each one is verified
				// individually in the loop below.
				signatureSettings.dwFlags = WSS_GET_SECONDARY_SIG_COUNT;
				signatureSettings.cSecondarySigs = 0;
				signatureSettings.dwVerifiedSigIndex = 0;
				signatureSettings.pCryptoPolicy = IntPtr.Zero;

				signatureSettingsPtr = Marshal.AllocHGlobal(signatureSettings.cbStruct);
			}

			try
			{
				if (signatureSettingsPtr != IntPtr.Zero)
				{
					Marshal.StructureToPtr(signatureSettings, signatureSettingsPtr, false);
					trustData.pSignatureSettings = signatureSettingsPtr;
				}

				IntPtr actionGuidPtr = Marshal.AllocHGlobal(actionGuidBytes.Length);
				Marshal.Copy(actionGuidBytes, 0, actionGuidPtr, actionGuidBytes.Length);

				IntPtr trustDataPtr = Marshal.AllocHGlobal(trustData.cbStruct);
				try
				{
					Marshal.StructureToPtr(trustData, trustDataPtr, false);

					// A result of 0 means the file has a valid signature; any other result yields
					// no details.
					int result = WinVerifyTrust(INVALID_HANDLE_VALUE, actionGuidPtr, trustDataPtr);
					//WinVerifyTrust found a valid signature for given file
					if (result == 0)
					{
						//Get the number of secondary signatures that were validated
						if (signatureSettingsPtr != IntPtr.Zero)
						{
							signatureSettings = (WINTRUST_SIGNATURE_SETTINGS)Marshal.PtrToStructure(signatureSettingsPtr, typeof(WINTRUST_SIGNATURE_SETTINGS));
						}
						// The secondary count excludes the primary signature, hence +1; e.g. two
						// secondary signatures give three passes.
						int numSigs = signatureSettings.cSecondarySigs + 1;

						for (int i = 0; i < numSigs; i++)
						{
							//Iterate through each signature and retreive each certificates there

							if (signatureSettingsPtr != IntPtr.Zero)
							{
								signatureSettings.dwIndex = i;
								signatureSettings.dwFlags = WSS_VERIFY_SPECIFIC;
								Marshal.StructureToPtr(signatureSettings, signatureSettingsPtr, false);
							}

							// VERIFY keeps provider state open so signer and certificate data can
							// be read afterwards; the state must be released with CLOSE.
							trustData.dwStateAction = WTD_STATEACTION_VERIFY;
							trustData.hWVTStateData = IntPtr.Zero;
							Marshal.StructureToPtr(trustData, trustDataPtr, false);
							result = WinVerifyTrust(INVALID_HANDLE_VALUE, actionGuidPtr, trustDataPtr);

							try
							{
								if (result == 0)
								{
									//WinVerifyTrust found verified a signature
									trustData = (WINTRUST_DATA)Marshal.PtrToStructure(trustDataPtr, typeof(WINTRUST_DATA));

									IntPtr provData = WTHelperProvDataFromStateData(trustData.hWVTStateData);

									CRYPT_PROVIDER_DATA provDataObj = (CRYPT_PROVIDER_DATA)Marshal.PtrToStructure(provData, typeof(CRYPT_PROVIDER_DATA));

									for (int signerChainIdx = 0; signerChainIdx < provDataObj.csSigners; signerChainIdx++)
									{
										IntPtr sgnrPtr = WTHelperGetProvSignerFromChain(provData, signerChainIdx, false, 0);//0 = signer cert
										CRYPT_PROVIDER_SGNR providerSigner = (CRYPT_PROVIDER_SGNR)Marshal.PtrToStructure(sgnrPtr, typeof(CRYPT_PROVIDER_SGNR));
										IntPtr providerCertPtr = WTHelperGetProvCertFromChain(sgnrPtr, signerChainIdx);//within each signer, go through cert chain to get each cert
										CRYPT_PROVIDER_CERT providerCert = (CRYPT_PROVIDER_CERT)Marshal.PtrToStructure(providerCertPtr, typeof(CRYPT_PROVIDER_CERT));

										Dictionary<string, object?> sigDetails = new()
										{
											{ "hashalgorithm", "" },
											{ "serialnumber", "" },
											{ "subject", "" },
											{ "timestamp", null },
											{ "thumbprint", "" },
											{ "validfrom", null },
											{ "validto", null }
										};

										// A zero cbStruct means no certificate structure was
										// returned, and the empty defaults are kept.
										if (providerCert.cbStruct > 0)
										{
											X509Certificate2 vendorCert = new X509Certificate2(providerCert.pCert);
											sigDetails["validfrom"] = (long)(vendorCert.NotBefore.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds;
											sigDetails["validto"] = (long)(vendorCert.NotAfter.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds;
											sigDetails["hashalgorithm"] = vendorCert.SignatureAlgorithm.FriendlyName;
											sigDetails["serialnumber"] = vendorCert.SerialNumber;
											sigDetails["subject"] = vendorCert.Subject;
											sigDetails["thumbprint"] = vendorCert.Thumbprint;
										}

										/*
										 * To prendict whether the signature was timestamped or not, compare the verifuAsOfTime
										 * to the systemTime. If these are different, then based on the empirical analysis, 
										 * these are timestamped and we'll use verifyAsOfTime to determine the timestamp
										 * Ideally, msTimestamp should only beset when SGNR_TYPE_TIMESTAMP is included 
										 * in the providerFlags member of WINTRUST_DATA structure
										*/
										if ((providerSigner.sftVerifyAsOf.dwHighDateTime != provDataObj.sftSystemTime.dwHighDateTime)
											&& (providerSigner.sftVerifyAsOf.dwLowDateTime != provDataObj.sftSystemTime.dwLowDateTime))
										{
											// A FILETIME is split into two 32-bit halves; the low
											// half is cast to uint so its sign bit does not spread
											// into the high half.
											DateTime timeStampDateTime = DateTime.FromFileTimeUtc(((long)providerSigner.sftVerifyAsOf.dwHighDateTime << 32 | (uint)providerSigner.sftVerifyAsOf.dwLowDateTime));
											sigDetails["timestamp"] = (long)(timeStampDateTime.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds;
										}

										sigDetailsList.Add(sigDetails);
									}
								}
							}
							finally
							{
								// Closing always runs, even after a failed verify, so the provider
								// state from this pass is released before the next signature.
								trustData.dwStateAction = WTD_STATEACTION_CLOSE;
								Marshal.StructureToPtr(trustData, trustDataPtr, false);
								result = WinVerifyTrust(INVALID_HANDLE_VALUE, actionGuidPtr, trustDataPtr);
							}//finally
							Console.WriteLine();
						}//for each signature
					}//signature was found
				}
				finally
				{
					//free the memory allocated for trust data
					Marshal.FreeHGlobal(trustDataPtr);

					//free the memory allocated for guid
					Marshal.FreeHGlobal(actionGuidPtr);
				}

			}
			finally
			{
				Marshal.FreeHGlobal(fileInfoPtr);

				Marshal.FreeHGlobal(filePathPtr);

				if (signatureSettingsPtr != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(signatureSettingsPtr);
				}//(pSignatureSettings != IntPtr.Zero)
			}//finally




			if (!string.IsNullOrEmpty(certAttribute))
			{
				if (sigDetailsList.Count > 0)
				{
					Dictionary<string, object?>? attributes = sigDetailsList[0];
					if (attributes != null && attributes.ContainsKey(certAttribute))
					{
						return attributes[certAttribute];
					}
				}
			}
			else
			{
				signatureDetails = sigDetailsList.ToArray();
			}
			return signatureDetails;
		}

		/// <summary>
		/// Returns true only when WinVerifyTrust returns 0 for the file under the chosen revocation
		/// options.
		/// </summary>
		public bool ValidateFile(string filePath, string revocationCheckType, bool useCacheOnlyForRevocationChecks)
		{

			IntPtr INVALID_HANDLE_VALUE = IntPtr.Zero;

			bool returnVal = false;
			Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
			byte[] actionGuidBytes = WINTRUST_ACTION_GENERIC_VERIFY_V2.ToByteArray();

			//Data must be defined within the structures for verification
			if (String.IsNullOrEmpty(filePath) || !File.Exists(filePath))
			{
				return false;
			}

			IntPtr filePathPtr = Marshal.StringToHGlobalAuto(filePath);
			//intialize the WINTRUST_FILE_INFO structure
			WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO();
			fileInfo.cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
			fileInfo.pcwszFilePath = filePathPtr;
			fileInfo.hFile = IntPtr.Zero;
			fileInfo.pgKnownSubject = IntPtr.Zero;

			IntPtr fileInfoPtr = Marshal.AllocHGlobal(fileInfo.cbStruct);
			Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
			

			//intialize the WINTRUST_DATA structure
			WINTRUST_DATA trustData = new WINTRUST_DATA();
			trustData.cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA));
			trustData.pPolicyCallbackData = IntPtr.Zero; //Only pass data if you want to perform additional validation of certs
			trustData.pSIPClientData = IntPtr.Zero; //settings for subject interface package. only specify data if file is subject for signing i.e CAT signing
			trustData.dwUIChoice = WTD_UI_NONE;//don't show any UI
			trustData.fdwRevocationChecks = WTD_REVOKE_NONE; //specify if trying to check for cert revocation
			trustData.dwUnionChoice = WTD_CHOICE_FILE;  //Define what type of trust object i.e catalog, blob or file
			trustData.pFile = fileInfoPtr; //pointer to file structure as WTD_CHOICE_FILE is specified in the dwUnionChoice member
			trustData.dwStateAction = WTD_STATEACTION_IGNORE; //we don't need to specify anything in this struct as action is specified in the action guid and it is a one time verification and not a workflow
			trustData.hWVTStateData = IntPtr.Zero;
			trustData.pwszURLReference = IntPtr.Zero;
			trustData.dwProvFlags = WTD_UICONTEXT_EXECUTE;
			if (useCacheOnlyForRevocationChecks)
			{
				// Restricts revocation data lookups to what is already cached.
				trustData.dwProvFlags |= WTD_CACHE_ONLY_URL_RETRIEVAL;
			}

			// revocationCheckType must not be null; unknown values fall back to no revocation
			// check.
			switch (revocationCheckType.ToLower())
			{
				case "end_cert"://check only the end certificate, not the entire chain.
					trustData.dwProvFlags |= WTD_REVOCATION_CHECK_END_CERT;
					break;
				case "chain"://Check the full cert chain including the root and the intermediates
					trustData.dwProvFlags |= WTD_REVOCATION_CHECK_CHAIN;
					break;
				case "chain_exclude_root": //Check the full chain but exclude the root CA 
					trustData.dwProvFlags |= WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT;
					break;
				case "none":
				default:
					trustData.dwProvFlags |= WTD_REVOCATION_CHECK_NONE; //default - ie. set no revocation checks
					break;
			}


			IntPtr actionGuidPtr = Marshal.AllocHGlobal(actionGuidBytes.Length);
			Marshal.Copy(actionGuidBytes, 0, actionGuidPtr, actionGuidBytes.Length);

			IntPtr trustDataPtr = Marshal.AllocHGlobal(trustData.cbStruct);
			Marshal.StructureToPtr(trustData, trustDataPtr, false);

			//WinVerifyTrust can take file path, catalog or a blob from memory as validation object
			if(WinVerifyTrust(INVALID_HANDLE_VALUE, actionGuidPtr, trustDataPtr) == 0 )
			{
				returnVal = true;
			}


			//free the global allocated memory for paths
			Marshal.FreeHGlobal(fileInfoPtr);
			
			Marshal.FreeHGlobal(filePathPtr);
			
			//free the memory allocated for guid
			Marshal.FreeHGlobal(actionGuidPtr);

			//free the memory allocated for trust data
			Marshal.FreeHGlobal(trustDataPtr);
			
			return returnVal;
		}
	}
}
