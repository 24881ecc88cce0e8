/*
 * Writes per-process Internet Explorer feature-control values under the current user's registry
 * hive, and validates date and email strings. SetBrowserFeatureControl is the only public entry to
 * the registry part. It names the values after the running executable and gets the emulation mode
 * from GetBrowserEmulationMode, which maps the installed IE major version to a mode number. Any
 * failure there is logged rather than thrown.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Globalization;
using Ixbeza.Common;
using Microsoft.Win32;

namespace CtEumAgent
{
    public class EumUtils
    {
        private const string DATE_FORMAT = "MM/dd/yyyy";
        /// <summary>
        /// The anchors mean the whole string must match. IsEmailValid tests this pattern before it
        /// checks the length limit.
        /// </summary>
        private const string VALID_EMAIL_REGEX = @"^(([^<>()[\].,;:\s@""]+(\.[^<>()[\].,;:\s@""]+)*)|("".+""))@(([^<>()[\].,;:\s@""]+\.)+[^<>()[\].,;:\s@""]{2,})$";
        private readonly ILogService m_logger;

        // This is the max length of the CDF field.
        private const int EMAIL_CDF_FIELD_LENGTH = 250;
        /// <summary>
        /// Built once per instance and reused by every IsEmailValid call.
        /// </summary>
        private readonly Regex m_emailRegex = new Regex(VALID_EMAIL_REGEX);

        public EumUtils(ILogService logger)
        {
            m_logger = logger;
        }

        private void SetBrowserFeatureControlKey(string feature, string appName, uint value)
        {
            // Creates the key if it is missing and stores the value as a DWORD named after the
            // executable, so the setting applies only to processes running under that file name.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main\FeatureControl\" + feature, appName, value, RegistryValueKind.DWord);
        }

        // Get the browser version.
        private uint GetBrowserEmulationMode()
        {
            // TryParse below overwrites this 7 and yields 0 when the leading part is not a number;
            // 0 falls to the default case and gives 11000.
            int browserVersion = 7;
            using (var ieKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer",
                RegistryKeyPermissionCheck.ReadSubTree,
                System.Security.AccessControl.RegistryRights.QueryValues))
            {
                // svcVersion is read first, and Version only when svcVersion is absent.
                var version = ieKey.GetValue("svcVersion");
                if (null == version)
                {
                    version = ieKey.GetValue("Version");
                    if (null == version)
                        throw new ApplicationException("Microsoft Internet Explorer is required!");
                }

                // Only the major part counts: "11.0.9600" gives 11, which hits the default and
                // yields 11000, while "9.0.8112" gives 9 and 9000.
                int.TryParse(version.ToString().Split('.')[0], out browserVersion);
            }

            uint mode = 11000;
            switch (browserVersion)
            {
                case 7:
                    mode = 7000;
                    break;
                case 8:
                    mode = 8000;
                    break;
                case 9:
                    mode = 9000;
                    break;
                case 10:
                    mode = 10000;
                    break;
                default:
                    break;
            }

            return mode;
        }

        public void SetBrowserFeatureControl()
        {
            try
            {
                // Feature-control values are keyed by the bare file name of the running module,
                // not its full path.
                string appName = System.IO.Path.GetFileName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

                // IE emulation
                SetBrowserFeatureControlKey("FEATURE_BROWSER_EMULATION", appName, GetBrowserEmulationMode());

                SetBrowserFeatureControlKey("FEATURE_ENABLE_CLIPCHILDREN_OPTIMIZATION", appName, 1);

                SetBrowserFeatureControlKey("FEATURE_LOCALMACHINE_LOCKDOWN", appName, 1);
            }
            catch(Exception exception)
            {
                // Any failure, including a missing Internet Explorer key or the exception thrown
                // above, is logged. The agent then carries on with whatever values were already
                // written.
                m_logger.Log(LogLevel.ERROR, "Failed enable browser feature control, error {0}", exception.Message);
            }
            
        }

        public bool IsDateValid(string dateStr)
        {
            // Quick reject: MM/dd/yyyy is exactly 10 characters, so "1/2/2020" fails here, while
            // "02/30/2020" passes this check but fails parsing.
            if (string.IsNullOrEmpty(dateStr) || dateStr.Length != DATE_FORMAT.Length)
            {
                return false;
            }

            DateTime date;
            // Invariant culture keeps the slash literal whatever the machine's date separator is.
            return DateTime.TryParseExact(dateStr, DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        public bool IsEmailValid(string emailStr)
        {
            if (string.IsNullOrEmpty(emailStr))
            {
                return false;
            }

            // An address that matches but is longer than 250 characters is rejected, because it
            // would not fit the field.
            return m_emailRegex.IsMatch(emailStr) && emailStr.Length <= EMAIL_CDF_FIELD_LENGTH;
        }
    }
}
