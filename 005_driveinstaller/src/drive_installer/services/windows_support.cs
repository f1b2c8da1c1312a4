using System.Collections.Generic;
using Microsoft.Win32;

namespace drive_installer.services
{
    /// <summary>
    /// Windows helpers of install.exe and launch.exe. The registry part (update_registry) is
    /// InstallerCommon.WindowsRegistry's.
    /// </summary>
    class windows_support : InstallerCommon.WindowsRegistry
    {
        /// <summary>
        /// Windows 10 or later. CurrentMajorVersionNumber exists from Windows 10 on; the reported
        /// OS version is not used, since Windows reports 6.2 to programs without a manifest.
        /// </summary>
        public static bool is_valid_windows_version()
        {
            object major = update_registry.windows_registry_read(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber");
            return major is int && (int)major >= 10;
        }

        /// <summary>
        /// True, with the value, when the model holds a string under the key.
        /// </summary>
        public static bool get_string_value(Dictionary<string, object> model, string key, out string value)
        {
            object model_value;
            value = null;
            if (!model.TryGetValue(key, out model_value) || !(model_value is string)) return false;

            value = (string)model_value;
            return true;
        }
    }
}
