using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace teams.services
{
    /// <summary>
    /// Windows helpers of the sync app. The registry part (update_registry) is
    /// InstallerCommon.WindowsRegistry's.
    /// </summary>
    class windows_support : InstallerCommon.WindowsRegistry
    {
        /// <summary>
        /// True when the model holds the key. The value is the text of the entry, "" when it is
        /// missing or null, so views can treat "" as "leave unchanged".
        /// </summary>
        public static bool get_string_value(Dictionary<string, object> model, string key, out string value)
        {
            object model_value;
            bool present = model.TryGetValue(key, out model_value);
            value = (model_value == null) ? "" : model_value.ToString();
            return present;
        }

        public static bool get_bool_value(Dictionary<string, object> model, string key, out bool value)
        {
            object model_value;
            value = false;
            if (!model.TryGetValue(key, out model_value) || !(model_value is bool)) return false;

            value = (bool)model_value;
            return true;
        }

        /// <summary>Numbers from JSON arrive as int, long or decimal; all are read as double.</summary>
        public static bool get_double_value(Dictionary<string, object> model, string key, out double value)
        {
            object model_value;
            value = 0;
            if (!model.TryGetValue(key, out model_value) || model_value == null) return false;

            value = Convert.ToDouble(model_value);
            return true;
        }

        public static bool get_object_value(Dictionary<string, object> model, string key, out object value)
        {
            return model.TryGetValue(key, out value);
        }

        public static long to_epoch(DateTime time)
        {
            return InstallerCommon.Utils.to_epoch(time);
        }

        /// <summary>
        /// Adds the sync folder to Explorer's navigation pane as a cloud storage provider: a
        /// per-user shell folder {clsid} that targets the folder, listed under the desktop
        /// namespace and hidden from the desktop itself. The uninstaller removes the same keys.
        /// </summary>
        public static bool register_cloud_storage_provider(string name, string folder_path, string account, string icon_resource, string clsid, bool pin_to_navigation_pane, out string error_message)
        {
            error_message = null;
            try
            {
                string clsid_key = $@"SOFTWARE\Classes\CLSID\{clsid}";
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(clsid_key))
                {
                    key.SetValue("", name);
                    key.SetValue("System.IsPinnedToNameSpaceTree", pin_to_navigation_pane ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("SortOrderIndex", 0x42, RegistryValueKind.DWord);
                }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(clsid_key + @"\DefaultIcon"))
                    key.SetValue("", icon_resource, RegistryValueKind.ExpandString);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(clsid_key + @"\InProcServer32"))
                    key.SetValue("", @"%systemroot%\system32\shell32.dll", RegistryValueKind.ExpandString);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(clsid_key + @"\Instance"))
                    key.SetValue("CLSID", "{0E5AAE11-A475-4c5b-AB00-C66DE400274E}");
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(clsid_key + @"\Instance\InitPropertyBag"))
                {
                    key.SetValue("Attributes", 0x11, RegistryValueKind.DWord);
                    key.SetValue("TargetFolderPath", folder_path, RegistryValueKind.ExpandString);
                }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(clsid_key + @"\ShellFolder"))
                {
                    key.SetValue("FolderValueFlags", 0x28, RegistryValueKind.DWord);
                    key.SetValue("Attributes", unchecked((int)0xF080004D), RegistryValueKind.DWord);
                }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{clsid}"))
                    key.SetValue("", name);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel"))
                    key.SetValue(clsid, 1, RegistryValueKind.DWord);
                return true;
            }
            catch (Exception e)
            {
                error_message = e.Message;
                return false;
            }
        }

        public static void remove_cloud_storage_provider(string name, string account, string clsid)
        {
            Registry.CurrentUser.DeleteSubKeyTree($@"SOFTWARE\Classes\CLSID\{clsid}", false);
            Registry.CurrentUser.DeleteSubKeyTree($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{clsid}", false);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel", true))
            {
                if (key != null)
                    key.DeleteValue(clsid, false);
            }
        }
    }
}
