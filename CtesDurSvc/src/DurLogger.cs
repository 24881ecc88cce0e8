/*
 * Routes log messages for the DUR component to a native logging library called through P/Invoke,
 * and echoes some messages to the console with a UTC timestamp. The constructor must run first,
 * because it initializes the native side with the component name, a log file under the common
 * application data folder, and rotation and purge settings. SetLogLevel updates both the managed
 * field and the native level, but the console filter reads only the field.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Ixbeza.Common;

namespace CtesDurSvc
{
    public class DurLogger : ILogService
    {
        private LogLevel m_logLevel =  LogLevel.Info;

        #region DLLImports

        [DllImport("LogServiceWrapper.dll", CharSet = CharSet.Ansi)]
        private static extern int Init(string component, int logLevel, string localLogFilePath, int maxLogSize, int daysToPurge, bool persistLogLevel);

        /// <summary>
        /// EntryPoint binds the native Log export to the managed name LogService, leaving the name
        /// Log free for the interface methods.
        /// </summary>
        [DllImport("LogServiceWrapper.dll", EntryPoint = "Log", CharSet = CharSet.Ansi)]
        private static extern int LogService(int logLevel, string message);

        [DllImport("LogServiceWrapper.dll", CharSet = CharSet.Ansi)]
        private static extern int SetLogLevel(int logLevel);

        [DllImport("LogServiceWrapper.dll", CharSet = CharSet.Ansi)]
        private static extern int GetLogLevel();

        #endregion

        #region Constants

        private const LogLevel DEFAULT_LOG_LEVEL = LogLevel.Warning;
        private const String COMPONENT_NAME = "DUR";
        private const String LOG_FILE_NAME = "dur.log";
        private const int LOG_ROTATION = 5000;
        private const int PURGE_DAYS = 30;

        #endregion

        #region DurLogger

        public DurLogger()
        {
            // On a typical Windows install these three Combine calls build
            // C:\ProgramData\CTES\logs\dur.log.
            var pathName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CTES");
            
            pathName = Path.Combine(pathName, "logs");
            
            pathName = Path.Combine(pathName, LOG_FILE_NAME);
            
            // Passes the field's level at construction time (Info), the rotation value, the purge
            // days and true for persistLogLevel.
            Init(COMPONENT_NAME, (int) m_logLevel, pathName, LOG_ROTATION, PURGE_DAYS, true);
        }

        #endregion

        #region ILogService

        public void Log(LogLevel loglevel, string message, params object[] args)
        {
            // String.Format throws FormatException when the placeholders in message do not match
            // args, and that exception reaches the caller.
            Log(loglevel, String.Format(message, args));
        }

        public void Log(LogLevel logLevel, string message)
        {
            // Whether a message is echoed depends on how LogLevel values compare; the native call
            // below runs for every message either way.
            if (this.m_logLevel >= logLevel)
            {
                DateTime utcNow = DateTime.UtcNow;
                // The timestamp comes first, in the round-trip "o" format such as
                // 2016-07-27T14:50:48.0000000Z, then the level name, then the message.
                Console.WriteLine("{2} {0}: {1}", logLevel.ToString(), message, utcNow.ToString("o"));
            }
                
            LogService((int)logLevel, message);
        }

        public int GetCurrentLogLevel()
        {
            // Reads the level back from the native library, not from m_logLevel.
            return GetLogLevel();
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            m_logLevel = logLevel;
            // The int cast selects the native SetLogLevel(int) overload instead of recursing into
            // this method.
            SetLogLevel((int)logLevel);
        }

        #endregion

        public bool IsConsole { get; set; }
    }
}
