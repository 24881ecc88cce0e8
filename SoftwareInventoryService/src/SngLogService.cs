using System;
using System.IO;
using System.Runtime.InteropServices;
using Ixbeza.Common;

namespace SoftwareInventoryService
{
    /// <summary>
    /// Echoes to the console and forwards every message to the native logging library in
    /// LogServiceWrapper.dll, which writes CommonApplicationData\CTES\logs\sng.log.
    /// </summary>
    public class SngLogService : ISngLogger
    {
        private LogLevel m_logLevel = LogLevel.Info;

        [DllImport("LogServiceWrapper.dll", CharSet = CharSet.Ansi)]
        private static extern int Init(string component, int logLevel, string localLogFilePath, int maxLogSize, int daysToPurge, bool persistLogLevel);

        [DllImport("LogServiceWrapper.dll", EntryPoint = "Log", CharSet = CharSet.Ansi)]
        private static extern int LogService(int logLevel, string message);

        [DllImport("LogServiceWrapper.dll", CharSet = CharSet.Ansi)]
        private static extern int SetLogLevel(int logLevel);

        [DllImport("LogServiceWrapper.dll", CharSet = CharSet.Ansi)]
        private static extern int GetLogLevel();

        private const String COMPONENT_NAME = "SNG";
        private const String LOG_FILE_NAME = "sng.log";
        private const int LOG_ROTATION = 5000;
        private const int PURGE_DAYS = 30;

        public SngLogService()
        {
            var pathName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CTES");
            pathName = Path.Combine(pathName, "logs");
            pathName = Path.Combine(pathName, LOG_FILE_NAME);
            Init(COMPONENT_NAME, (int)m_logLevel, pathName, LOG_ROTATION, PURGE_DAYS, true);
        }

        public void Log(LogLevel loglevel, string message, params object[] args)
        {
            Log(loglevel, String.Format(message, args));
        }

        /// <summary>
        /// Levels at or below the one in force are echoed on the console; every message goes to
        /// the native library, which filters by its own level.
        /// </summary>
        public void Log(LogLevel logLevel, string message)
        {
            if (this.m_logLevel >= logLevel)
            {
                Console.WriteLine("{2} {0}: {1}", logLevel.ToString(), message, DateTime.UtcNow.ToString("o"));
            }
            LogService((int)logLevel, message);
        }

        public int GetCurrentLogLevel()
        {
            return GetLogLevel();
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            m_logLevel = logLevel;
            SetLogLevel((int)logLevel);
        }

        public bool IsConsole { get; set; }
    }
}
