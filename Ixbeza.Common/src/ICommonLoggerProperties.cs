/*
 * Read-only settings for the number of log archive files, the size limit and the folder for
 * level-override files.
 */
namespace Ixbeza.Common
{
    public interface ICommonLoggerProperties
    {
        int MaxArchiveFiles { get; }
        long ArchiveAboveSizeMb { get; }
        string LogLevelOverrideFile_Folder { get; }
    }
}
