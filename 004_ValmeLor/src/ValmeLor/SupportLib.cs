using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ValmeLor
{
    /// <summary>
    /// Small helpers the controllers share: epoch time in milliseconds, typed reads from settings
    /// dictionaries, JSON pretty-printing and the JSON values kept under the app's registry key
    /// (HKLM, key "windows.registry.key.app", e.g. SOFTWARE\...\GalmeTix\{guid}).
    /// </summary>
    class SupportLib : InstallerCommon.WindowsRegistry
    {
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Milliseconds since 1970-01-01 UTC.</summary>
        public static long to_epoch(DateTime time)
        {
            return (long)(time.ToUniversalTime() - epoch).TotalMilliseconds;
        }

        /// <summary>Local time of an epoch given in seconds.</summary>
        public static DateTime from_epoch(long seconds)
        {
            return epoch.AddSeconds(seconds).ToLocalTime();
        }

        /// <summary>False, with value null, when the key is absent or its value is null.</summary>
        public static bool get_string_value<T>(Dictionary<string, T> dict, string key, out string value)
        {
            value = null;
            T v;
            if (dict == null || !dict.TryGetValue(key, out v) || v == null)
                return false;
            value = v.ToString();
            return true;
        }

        public static string FormatOutput(string json)
        {
            return InstallerCommon.Utils.FormatOutput(json);
        }

        public static void windows_registry_update(string app_key, string value_name, string json)
        {
            update_registry.windows_registry_update(RegistryHive.LocalMachine, app_key, value_name, json);
        }

        /// <summary>The value, or null when it was never written.</summary>
        public static object windows_registry_read(string app_key, string value_name)
        {
            return update_registry.windows_registry_read(RegistryHive.LocalMachine, app_key, value_name);
        }
    }
}
