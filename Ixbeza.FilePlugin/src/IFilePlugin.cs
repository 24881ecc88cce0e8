/*
 * Plugin contract listing the file operations FilePlugin exposes, on top of the core IPlugin
 * members. Nullable returns cover cases such as a missing file or an unknown attribute.
 */
namespace Ixbeza.FilePlugin
{
	public interface IFilePlugin : Ixbeza.PluginCore.IPlugin
	{
		object? FileAttributes(string filePath, string fileAttribute);
		object? FileDigitalSignatureDetails(string filePath, string signatureAttribute);
		bool FileExists(string filePath);
		string FileHash(string filePath, string hashType);
		object? FileLine(string filePath, long startingLineNumber, long endingLineNumber);
		string FileRead(string filePath);
		string[] FindFile(string directoryPath, string patternToMatch, bool recursive, bool includeHidden, bool includeSystem);
		bool DirectoryExists(string directorypath);
		string PathJoin(string path1, string path2);
		bool FileTrusted(string filePath, string revocationCheckType, bool useCacheOnlyForRevocationChecks);
	}
}
