/*
 * Implements ILogService over a native logging library loaded through P/Invoke with ANSI strings.
 * The constructor initializes the native side once with the component name, the starting level,
 * the log file path, a rotation size and a purge age. Each message is echoed to the console only
 * when it passes the local level. Every message is also forwarded to the native Log entry point
 * with a process-id and thread-id prefix, whatever its level. SetLogLevel keeps the local and
 * native levels in step.
 */
namespace CtEumAgent
{
    using Ixbeza.Common;
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    public class EumLogger : ILogService
    {
        [DllImport("LogServiceWrapper.dll", CharSet = CharSet.Ansi)]
        static extern int Init(String component, int logLevel, String localLogFilePath, int maxLogSize, int daysToPurge, bool persistLogLevel);

        [DllImport("LogServiceWrapper.dll", EntryPoint = "Log", CharSet = CharSet.Ansi)]
        static extern int LogService(int logLevel, String message);
        [DllImport("LogServiceWrapper.dll", CharSet = CharSet.Ansi)]
        static extern int SetLogLevel(int logLevel);
        [DllImport("LogServiceWrapper.dll", CharSet = CharSet.Ansi)]
        static extern int GetLogLevel();

        private const string COMPONENT_NAME = "EUM";

        private const int LOG_ROTATION = 5000;

        private const int PURGE_DAYS = 30;

        private LogLevel m_logLevel = LogLevel.Debug;

        /// <summary>
        /// The presence of a flag file in the public folder raises the starting level from Debug to
        /// Debug2 before the native side is initialized.
        /// </summary>
        public EumLogger(String logFilePath)
        {
            string debugFlagPath = Environment.ExpandEnvironmentVariables(@"%public%\debug.eum");

            if (File.Exists(debugFlagPath))
            {
                m_logLevel = LogLevel.Debug2;
            }
            int result = Init(COMPONENT_NAME, (int)this.m_logLevel, logFilePath, EumLogger.LOG_ROTATION, EumLogger.PURGE_DAYS, true);
        }

        private String AddProcessInfoToMessage(String message)
        {
            // Produces "[pid][tid] message", e.g. "[4120][7] Form Load.", so lines from several
            // processes and threads can be told apart in one log.
            return "[" + System.Diagnostics.Process.GetCurrentProcess().Id + "]" + "[" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] " + message;
        }

        public void Log(LogLevel logLevel, string message, params object[] args)
        {
            // String.Format fills {0}, {1}… from args, so the message must be a valid format
            // string when arguments are passed.
            Log(logLevel,String.Format(message, args));
        }

        public void Log(LogLevel logLevel, string message)
        {
            // The comparison uses LogLevel's numeric order: a message is echoed when its level is
            // numerically at or below the configured one.
            if (this.m_logLevel >= logLevel)
            {
                String time = DateTime.UtcNow.ToString("o");
                Console.WriteLine("{2} {0}: {1}", logLevel.ToString(), message, time);
            }
            int result = EumLogger.LogService((int)logLevel, AddProcessInfoToMessage(message));
        }

        public int GetCurrentLogLevel()
        {
            // Reads the level from the native side, not the m_logLevel field.
            return EumLogger.GetLogLevel();
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            m_logLevel = logLevel;
            // Binds to the static extern overload because of the int argument, not to this method,
            // so there is no recursion.
            EumLogger.SetLogLevel((int)logLevel);
        }

        public bool IsConsole { get; set; }
    }
}
