/*
 * Logging contract that writes a message at a LogLevel, with or without format args, and sets the
 * level or returns the current one as an int.
 */
namespace Ixbeza.Common
{
    public interface ILogService
    {
        void Log(LogLevel logLevel, string message, params object[] args);
        void Log(LogLevel logLevel, string message);
        void SetLogLevel(LogLevel logLevel);
        int GetCurrentLogLevel();
        bool IsConsole { get; set; }
    }
}
