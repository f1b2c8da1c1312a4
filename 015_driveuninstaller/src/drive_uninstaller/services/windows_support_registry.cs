using System;
using Microsoft.Win32;

namespace drive_uninstaller.services
{
    /// <summary>
    /// Windows helpers of uninstall.exe. The registry part (update_registry) is
    /// InstallerCommon.WindowsRegistry's.
    /// </summary>
    class windows_support : InstallerCommon.WindowsRegistry
    {
        /// <summary>
        /// Removes the Explorer navigation-pane entry the sync app registers for the sync folder:
        /// the per-user shell folder {clsid}, its desktop namespace entry and its hidden-desktop-icon
        /// value.
        /// </summary>
        public static void remove_cloud_storage_provider(string storage_provider_id, string account_id, string clsid)
        {
            Registry.CurrentUser.DeleteSubKeyTree($@"SOFTWARE\Classes\CLSID\{clsid}", false);
            Registry.CurrentUser.DeleteSubKeyTree($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{clsid}", false);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel", true))
            {
                if (key != null)
                    key.DeleteValue(clsid, false);
            }
        }

        public static long to_epoch(DateTime time)
        {
            return InstallerCommon.Utils.to_epoch(time);
        }
    }
}
