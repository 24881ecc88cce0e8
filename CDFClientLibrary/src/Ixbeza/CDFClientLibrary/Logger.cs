/*
 * Appends timestamped lines in local time to CTES/logs/cdf.log under the common application data
 * folder. Blank messages are skipped and every write error is swallowed, so logging never
 * interrupts the caller, and nothing is logged if the folder is missing.
 */
using System;
using System.IO;

namespace Ixbeza.CDFClientLibrary
{
    internal static class Logger
    {
        private static readonly string DEFAULT_LOG_FILE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format("CTES{0}logs{0}cdf.log", Path.DirectorySeparatorChar));

        public static void WriteLog(string message)
        {
            if (message.IsNullOrWhiteSpace())
                return;

            try
            {
                string formattedMessage = string.Format("{0}: {1}{2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), message, Environment.NewLine);

                File.AppendAllText(DEFAULT_LOG_FILE, formattedMessage);
            }
            catch { }
        }
    }
}
