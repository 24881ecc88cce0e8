using System;
using System.Management;
using Microsoft.Win32;

namespace DalvoVel
{
    /// <summary>
    /// Writes the machine's settings (HKLM) and tells whether changes to the device persist.
    /// </summary>
    public class RegistryInfo
    {
        public void SetStringValue(string keyName, string valueName, string value)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
                {
                    key.SetValue(valueName, value, RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("SetStringValue " + keyName + "\\" + valueName + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A device is frozen when the Unified Write Filter is on: what is written is discarded at
        /// the next restart. Without the filter (its WMI namespace is missing) the device is not frozen.
        /// </summary>
        public bool IsDeviceFrozen()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\standardcimv2\embedded", "SELECT CurrentEnabled FROM UWF_Filter"))
                using (ManagementObjectCollection filters = searcher.Get())
                {
                    foreach (ManagementBaseObject filter in filters)
                    {
                        if (Convert.ToBoolean(filter["CurrentEnabled"]))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
