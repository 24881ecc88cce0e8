/*
 * Extends ILogService with a logger's name, its full log file path, a read-only override level and
 * a settable level.
 */
namespace Ixbeza.Common
{
    public interface ICommonLogger : ILogService
    {
        string Name { get; }
        string LogfilenameFullPath { get; }
        LogLevel LogLevelOverride { get; }
        LogLevel LogLevel { get; set; }
    }
}
