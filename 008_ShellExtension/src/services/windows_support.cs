using System;
using System.Collections.Generic;
using System.IO;

namespace ShellExtension.services
{
    /// <summary>
    /// Registry access (update_registry) comes from InstallerCommon.WindowsRegistry.
    /// </summary>
    class windows_support : InstallerCommon.WindowsRegistry
    {
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Milliseconds since 1970 (UTC); the queues compare these against millisecond deltas.
        /// </summary>
        public static ulong to_epoch(DateTime time)
        {
            return (ulong)(time.ToUniversalTime() - epoch).TotalMilliseconds;
        }

        /// <summary>
        /// False, with value left null, when the key is absent or its value is null.
        /// </summary>
        public static bool get_string_value(Dictionary<string, object> dict, string key, out string value)
        {
            value = null;
            object o;
            if (!dict.TryGetValue(key, out o) || o == null)
                return false;
            value = o.ToString();
            return true;
        }

        public static bool get_long_value(Dictionary<string, object> dict, string key, out ulong value)
        {
            value = 0;
            object o;
            if (!dict.TryGetValue(key, out o) || o == null)
                return false;
            value = Convert.ToUInt64(o);
            return true;
        }

        public static bool directory_exists(string path)
        {
            return Directory.Exists(ToLongPath(path));
        }

        public static string ToLongPath(string path)
        {
            int offset;
            return InstallerCommon.Utils.GetLongPath(path, out offset);
        }

        /// <summary>
        /// A folder is returned as is; anything else gives its parent folder.
        /// </summary>
        public static string get_directory_path_if_file(string path)
        {
            if (directory_exists(path))
                return path;
            return Path.GetDirectoryName(path);
        }
    }
}
