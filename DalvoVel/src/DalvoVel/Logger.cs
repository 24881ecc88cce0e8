using System;
using System.IO;

namespace DalvoVel
{
    /// <summary>
    /// Writes each message with its time into the log file that the start names, and to the
    /// console unless the tool runs silent.
    /// </summary>
    public static class Logger
    {
        public static string LogFile;
        public static bool Silent;
        private static readonly object sync = new object();

        public static void Log(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message;
            lock (sync)
            {
                if (!Silent)
                {
                    Console.WriteLine(line);
                }
                if (LogFile != null)
                {
                    File.AppendAllText(LogFile, line + Environment.NewLine);
                }
            }
        }
    }
}
