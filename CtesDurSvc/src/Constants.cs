/*
 * Holds the service's fixed names, registry key, date formats and wake delay, and builds its data
 * folders under the machine-wide application data folder. ComponentPath and ComponentPolicyPath
 * are built on first read and cached in static fields. TempPath, OutboxPath and ComparePath are
 * rebuilt from ComponentPath on each read, so ComparePath lies inside TempPath.
 */
using System;
using System.IO;

namespace CtesDurSvc {
    public static class Constants {
        public const string ServiceName                 = "CtesDurSvc";
        public const string ServiceRegKey               = "SYSTEM\\CurrentControlSet\\Services\\CtesDurSvc";
        public const string LastPolicyHashKeyName       = "LastPolicyHash";
        /// <summary>
        /// The quoted dashes are written literally, and zzz appends the signed UTC offset in hours
        /// and minutes, such as +02:00, right after the day.
        /// </summary>
        public const string DUR_REPORT_DATE_FORMAT      = "yyyy'-'MM'-'ddzzz";
        public const string DUR_DATETIME_FORMAT         = "yyyy'-'MM'-'dd'T'HH':'mm':'sszzz";
        public const int SleepWakeDelaySecs             = 300;

        private static readonly string _durpath         = @"CTES\Components\DUR\";

        private static string _componentPath            = String.Empty;
        private static string _componentPolicyPath      = null;

		public static string AssemblyVersion {
			get {
				var sb = new System.Text.StringBuilder();
				var asm = System.Reflection.Assembly.GetEntryAssembly ();
				// With no entry assembly, as when called from unmanaged code, the calling assembly
				// is used instead; if both are null, an empty string is returned.
				if (asm == null) {
					asm = System.Reflection.Assembly.GetCallingAssembly ();
				}
				if (asm != null) {
					var ver = asm.GetName ().Version;
					sb.Append(ver.Major);
					sb.Append(".");
					sb.Append(ver.Minor);
					sb.Append(".");
					sb.Append(ver.Build);
					sb.Append(".");
					sb.Append(ver.Revision);
				}
				return sb.ToString ();
			}
		}

        public static string ComponentPath {
            get {
                if (String.IsNullOrEmpty(_componentPath))
                {
                    // Because _durpath ends with a separator, the cached path ends with one too.
                    _componentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _durpath);
                }
                return _componentPath;
            }
        }

        public static string ComponentPolicyPath
        {
            get 
            {
                if (String.IsNullOrEmpty(_componentPolicyPath))
                {
                    _componentPolicyPath = Path.Combine(ComponentPath, "policy_configuration.json");
                }
                return _componentPolicyPath;
            }
        }

        public static string TempPath
        {
            get { return Path.Combine(ComponentPath, "Temp"); }
        }

        public static string OutboxPath
        {
            get { return Path.Combine(ComponentPath, "Outbox"); }
        }

        public static string ComparePath
        {
            get { return Path.Combine(TempPath, "cmp"); }
        }
    }
}
