using System;
using System.Collections;
using Microsoft.Win32;

namespace InstallerCommon
{
    /// <summary>
    /// Registry helpers. Keys are full paths under the hive, e.g. SOFTWARE\ObbeVo\GalmeTix\{guid}\SYNCCLIENT.APP.
    /// </summary>
    public class WindowsRegistry
    {
        private const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// The Add/Remove Programs entry under HKCU ...\Uninstall\&lt;productName&gt;, the key the
        /// uninstaller removes.
        /// </summary>
        public static void register_uninstaller(string uninstallExe, string iconPath, int build, InstallerConfig installerConfig, Logger logger)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UNINSTALL_KEY + @"\" + installerConfig.productName))
            {
                key.SetValue("DisplayName", installerConfig.productName);
                key.SetValue("DisplayIcon", iconPath);
                key.SetValue("DisplayVersion", build.ToString());
                key.SetValue("Publisher", installerConfig.productName);
                key.SetValue("UninstallString", "\"" + uninstallExe + "\"");
                key.SetValue("InstallLocation", System.IO.Path.GetDirectoryName(uninstallExe));
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            logger.log(string.Format("Uninstaller registered [{0}] [{1}]", installerConfig.productName, uninstallExe));
        }

        public class update_registry
        {
            /// <summary>The value, or null when the key or value is absent or cannot be read.</summary>
            public static object windows_registry_read(RegistryHive hive, string subKeyPath, string valueName, Logger logger = null)
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    using (RegistryKey key = baseKey.OpenSubKey(subKeyPath))
                        return key == null ? null : key.GetValue(valueName);
                }
                catch (Exception e)
                {
                    if (logger != null)
                        logger.log(string.Format("Registry read error [{0}\\{1}] [{2}]", subKeyPath, valueName, e.Message));
                    return null;
                }
            }

            public static bool windows_registry_read_int(RegistryHive hive, string subKeyPath, string valueName, out int value)
            {
                return windows_registry_read_int(hive, subKeyPath, valueName, null, out value);
            }

            /// <summary>False, with value 0, when the value is absent or not a number.</summary>
            public static bool windows_registry_read_int(RegistryHive hive, string registry_subpath, string registry_value_name, Logger logger, out int value)
            {
                value = 0;
                object read = windows_registry_read(hive, registry_subpath, registry_value_name, logger);
                return read != null && int.TryParse(read.ToString(), out value);
            }

            public static void windows_registry_update(RegistryHive hive, string subKeyPath, string valueName, string value, Logger logger = null)
            {
                write(hive, subKeyPath, valueName, value, RegistryValueKind.String, logger);
            }

            public static void windows_registry_update_int(RegistryHive hive, string subKeyPath, string valueName, int value, Logger logger = null)
            {
                write(hive, subKeyPath, valueName, value, RegistryValueKind.DWord, logger);
            }

            public static void windows_registry_remove(RegistryHive hive, string subKeyPath, string valueName, Logger logger = null)
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    using (RegistryKey key = baseKey.OpenSubKey(subKeyPath, true))
                    {
                        if (key != null)
                            key.DeleteValue(valueName, false);
                    }
                }
                catch (Exception e)
                {
                    if (logger != null)
                        logger.log(string.Format("Registry remove error [{0}\\{1}] [{2}]", subKeyPath, valueName, e.Message));
                }
            }

            private static void write(RegistryHive hive, string subKeyPath, string valueName, object value, RegistryValueKind kind, Logger logger)
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (RegistryKey key = baseKey.CreateSubKey(subKeyPath))
                    key.SetValue(valueName, value, kind);
                if (logger != null)
                    logger.log(string.Format("Registry updated [{0}\\{1}] [{2}]", subKeyPath, valueName, value));
            }
        }

        /// <summary>The user's sync folders as stored in the SHELLEXTSYNCFOLDERS value.</summary>
        public class MountsList
        {
            public ArrayList syncMountList = new ArrayList();
        }

        public class MountItem
        {
            public string localPath;
            public string remotePath;

            public MountItem() { }

            public MountItem(string localPath, string remotePath)
            {
                this.localPath = localPath;
                this.remotePath = remotePath;
            }
        }
    }
}
