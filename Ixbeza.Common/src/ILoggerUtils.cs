/*
 * Contract that derives a log file's full path, the path and name of its level-override file, and
 * a display string for a LogLevel.
 */
namespace Ixbeza.Common
{
    public interface ILoggerUtils
    {
        string GetLogfilename_FullPath(string logfilename);
        string GetLogLevelOverrideFile_FullPath(string logfilename_FullPath, string logleveloverridefile_folder);
        string GetLogLevelOverrideFile_Filename(string logfilename_FullPath);
        string GetNiceLogLevel(LogLevel level);
    }
}
