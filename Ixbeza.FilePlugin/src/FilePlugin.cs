/*
 * Exposes file-system queries to the plugin host. Each public method tagged with a Plugin
 * attribute is a named operation, such as fileattr, filehash or filelines, with a target platform.
 * Most operations call FileExists first, so a null, empty or missing path gives an empty or null
 * result instead of a file exception. Signature work is handed to IFileDigitalSignature
 * implementations chosen per operating system. Hashing, reading, searching and path joining use
 * System.IO directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixbeza.PluginCore;
using System.Security.Cryptography;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;



namespace Ixbeza.FilePlugin
{
	public class FilePlugin : PluginBase, IFilePlugin
	{
		public override string Name => nameof(FilePlugin);

		public override bool Initialize(string componentPath)
		{
			// No setup is needed: the component path is ignored and initialization always
			// succeeds.
			return true;
		}


		[Plugin("fileattr", TargetPlatform.CrossPlatform)]
		public object FileAttributes(string filePath, string fileAttribute)
		{
			object? attributeValue = null;

			// A missing file gives null for both the single-attribute form and the all-attributes
			// form.
			if (!FileExists(filePath))
				return attributeValue;

			if (!string.IsNullOrEmpty(fileAttribute))
			{
				// Keys are matched case-insensitively after trimming, so " Size " selects the size
				// case.
				string loweredFileAttribute = fileAttribute.ToLower().Trim();

				FileVersionInfo? fileVersionInfo = null;
				// Version resources may be absent or unreadable. A failure leaves fileVersionInfo
				// null, so version keys yield null while the time, size and name keys still work.
				try
				{
					fileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
				}
				catch
				{ }
				
				switch (loweredFileAttribute)
				{
					case "companyname":
						if (fileVersionInfo != null)
							attributeValue = fileVersionInfo.CompanyName;
						break;
					case "description":
						if (fileVersionInfo != null)
							attributeValue = fileVersionInfo.FileDescription;
						break;
					case "productname":
						if (fileVersionInfo != null)
							attributeValue = fileVersionInfo.ProductName;
						break;
					case "productversion":
						if (fileVersionInfo != null)
							attributeValue = fileVersionInfo.ProductVersion;
						break;
					case "versionmajor":
						if (fileVersionInfo != null)
							attributeValue = fileVersionInfo.ProductMajorPart;
						break;
					case "versionminor":
						if (fileVersionInfo != null)
							attributeValue = fileVersionInfo.ProductMinorPart;
						break;
					case "versionstring":
						if (fileVersionInfo != null)
							attributeValue = fileVersionInfo.FileVersion;
						break;
					case "createtimeutc":
						// Converted to whole milliseconds since the Unix epoch, truncated; a file
						// created 1.5 seconds after the epoch gives 1500.
						TimeSpan createDuration = File.GetCreationTimeUtc(filePath) - DateTime.UnixEpoch;
						attributeValue = (long)createDuration.TotalMilliseconds;
						break;
					case "size":
						FileInfo fileInfo = new(filePath);
						attributeValue = fileInfo.Length;
						break;
					case "writetimeutc":
						TimeSpan duration = File.GetLastWriteTimeUtc(filePath) - DateTime.UnixEpoch;
						attributeValue = (long)duration.TotalMilliseconds;
						break;
					case "name":
						attributeValue = Path.GetFileName(filePath);
						break;
					case "extension":
						attributeValue = Path.GetExtension(filePath);
						break;
					// Unrecognized attribute names return null.
					default:
						attributeValue = null;
						break;
				}

				return attributeValue;
			}

			// With no attribute requested, all attributes are returned in one dictionary keyed by
			// the same names as the switch.
			Dictionary<string, object?> resultData = new();
			FileInfo info = new(filePath);
			DateTime creationTime = File.GetCreationTimeUtc(filePath);
			DateTime lastWriteTime = File.GetLastWriteTimeUtc(filePath);

			resultData["name"] = Path.GetFileName(filePath);
			resultData["extension"] = Path.GetExtension(filePath);
			resultData["createtimeutc"] = (long)(creationTime - DateTime.UnixEpoch).TotalMilliseconds;
			resultData["writetimeutc"] = (long)(lastWriteTime - DateTime.UnixEpoch).TotalMilliseconds;
			resultData["size"] = info.Length;

			// If version info cannot be read, the dictionary keeps only name, extension, the two
			// times and size.
			try
			{
				FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
				resultData["companyname"] = fileVersionInfo.CompanyName;
				resultData["description"] = fileVersionInfo.FileDescription;
				resultData["productname"] = fileVersionInfo.ProductName;
				resultData["productversion"] = fileVersionInfo.ProductVersion;
				resultData["size"] = info.Length;
				resultData["versionmajor"] = fileVersionInfo.ProductMajorPart;
				resultData["versionminor"] = fileVersionInfo.ProductMinorPart;
				resultData["versionstring"] = fileVersionInfo.FileVersion;
				
			}
			catch
			{ }

			attributeValue = resultData;

			return attributeValue;
		}


		[Plugin("codesigningdetails", TargetPlatform.Windows)]
		public object? FileDigitalSignatureDetails(string filePath, string signatureAttribute)
		{

			WindowsFileDigitalSignature windowsFileDigitalSignature = new();
			// A null attribute becomes empty, which makes the Windows implementation return the
			// details of every signature instead of one value.
			string loweredSigAttribute = signatureAttribute == null ? "" : signatureAttribute.ToLower();

			return windowsFileDigitalSignature.GetDigitalCertificateDetails(filePath, loweredSigAttribute);
		}


		[Plugin("fileexists", TargetPlatform.CrossPlatform)]
		public bool FileExists(string filePath)
		{
			// Null or empty paths are rejected before File.Exists; the other file methods rely on
			// this guard.
			if (string.IsNullOrEmpty(filePath))
				return false;

			return File.Exists(filePath);
		}


		[Plugin("filehash", TargetPlatform.CrossPlatform)]
		public string FileHash(string filePath, string hashType)
		{
			string computedHash = "";

			if (!FileExists(filePath))
				return computedHash;

			// Algorithm names are case-insensitive; anything other than MD5, SHA1 or SHA256
			// returns an empty string.
			string upperHashType = hashType.ToUpper();
			switch (upperHashType)
			{
				case "MD5":
					// The whole file is read into memory before hashing.
					byte[] dataToHash = File.ReadAllBytes(filePath);
					byte[] hashedData = MD5.Create().ComputeHash(dataToHash);
					computedHash = BytesToString(hashedData);
					break;
				case "SHA1":
					dataToHash = File.ReadAllBytes(filePath);
					hashedData = SHA1.Create().ComputeHash(dataToHash);
					computedHash = BytesToString(hashedData);
					break;
				case "SHA256":
					dataToHash = File.ReadAllBytes(filePath);
					hashedData = SHA256.Create().ComputeHash(dataToHash);
					computedHash = BytesToString(hashedData);
					break;
			}

			return computedHash;
		}


		[Plugin("filelines", TargetPlatform.CrossPlatform)]
		public object FileLine(string filePath, long startingLineNumber, long endingLineNumber)
		{
			List<string> lines = new List<string>();
			if (FileExists(filePath))
			{
				// Line numbers are 1-based and inclusive; a zero or negative start, or a start
				// after the end, gives an empty result.
				if (startingLineNumber > 0 && startingLineNumber <= endingLineNumber)
				{
					using (var streamReader = new StreamReader(filePath))
					{
						for (long i = 1; i <= endingLineNumber; i++)
						{
							if (!streamReader.EndOfStream)
							{
								string? line = streamReader.ReadLine();
								if (i >= startingLineNumber && i <= endingLineNumber)
								{
									lines.Add(line);
									if (i == endingLineNumber)
										break;
								}
							}
						}
					}
				}
			}

			// Exactly one line comes back as a plain string; zero or several lines come back as an
			// array.
			if (lines.Count == 1)
				return lines[0];

			return lines.ToArray();
		}


		[Plugin("fileread", TargetPlatform.CrossPlatform)]
		public string FileRead(string filePath)
		{
			string fileContent = "";

			if (!FileExists(filePath))
				return fileContent;

			// StreamReader detects the encoding from a byte-order mark and otherwise reads UTF-8.
			using (var streamReader = new StreamReader(filePath))
				fileContent = streamReader.ReadToEnd();

			return fileContent;
		}


		[Plugin("findfile", TargetPlatform.CrossPlatform)]
		public string[] FindFile(string directoryPath, string patternToMatch, bool recursive, bool includeHidden, bool includeSystem)
		{
			string[] foundFiles = new string[] { };

			if (string.IsNullOrEmpty(directoryPath))
				return foundFiles;
			if (string.IsNullOrEmpty(patternToMatch))
				return foundFiles;

			if (!Directory.Exists(directoryPath))
				return foundFiles;

			// Inaccessible entries are skipped instead of throwing during enumeration.
			EnumerationOptions enumOptions = new()
			{
				IgnoreInaccessible = true,
				RecurseSubdirectories = false
			};

			if (recursive)
				enumOptions.RecurseSubdirectories = true;
			// AttributesToSkip defaults to Hidden and System, so the XOR clears that flag and lets
			// such files be returned.
			if (includeHidden)
				enumOptions.AttributesToSkip ^= System.IO.FileAttributes.Hidden;
			if (includeSystem)
				enumOptions.AttributesToSkip ^= System.IO.FileAttributes.System;

			// Returned paths begin with directoryPath as it was given, followed by the matched
			// file names.
			foundFiles = Directory.GetFiles(directoryPath, patternToMatch, enumOptions);

			return foundFiles;
		}


		[Plugin("directoryexists", TargetPlatform.CrossPlatform)]
		public bool DirectoryExists(string directorypath)
		{
			if (string.IsNullOrEmpty(directorypath))
				return false;

			return Directory.Exists(directorypath);
		}


		[Plugin("pathjoin", TargetPlatform.CrossPlatform)]
		public string PathJoin(string path1, string path2)
		{
			
			// Separators are normalized for the current OS: backslashes become slashes on macOS
			// and Linux, and slashes become backslashes on Windows.
			if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
			{
				path1 = path1.Replace("\\", "/");
				path2 = path2.Replace("\\", "/");
			}
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				path1 = path1.Replace("/", "\\");
				path2 = path2.Replace("/", "\\");
			}
			string trimmedPath1 = path1.TrimEnd(new char[] { '\\', '/' });
			// Trailing separators on path1 are removed, but a path1 made only of separators keeps
			// its first one so a root survives: "//" becomes "/".
			path1 = trimmedPath1.Length == 0 && path1.Length > 0 ? path1.Substring(0, 1) : trimmedPath1;
			// Leading separators on path2 are dropped so it is appended rather than treated as
			// rooted; on Linux, a\b\ and /c give a/b/c.
			path2 = path2.TrimStart(new char[] { '\\', '/' });

			return Path.Join(path1, path2);
		
		}

		[Plugin("filetrusted", TargetPlatform.Windows | TargetPlatform.Mac)]
		public bool FileTrusted(string filePath, string revocationCheckType, bool useCacheOnlyForRevocationChecks)
		{
			IFileDigitalSignature digitalSignature;
			// The Windows verifier is used when the host reports windows. Any other platform gets
			// the Mac verifier, matching the Windows and Mac targets in the attribute.
			if (GetOSPlatformName().Equals("windows"))
			{
				digitalSignature = new WindowsFileDigitalSignature();
			}
			else
			{
				digitalSignature = new MacFileDigitalSignature();
			}

			return digitalSignature.ValidateFile(filePath, revocationCheckType, useCacheOnlyForRevocationChecks);

		}

		/// <summary>
		/// Writes each byte as two lowercase hex digits, so 0x0A becomes "0a" and a SHA256 digest
		/// becomes 64 characters.
		/// </summary>
		private string BytesToString(byte[] data)
		{
			StringBuilder stringBuilder = new();
			for (int i = 0; i < data.Length; i++)
			{
				stringBuilder.Append(data[i].ToString("x2"));
			}

			return stringBuilder.ToString();
		}

	}

}
