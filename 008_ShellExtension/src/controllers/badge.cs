using System;
using System.Collections.Generic;

namespace ShellExtension.controllers
{
    /// <summary>
    /// Badge type per local path ("active", "sync", "error", "none") as last reported by the sync
    /// daemon. Paths compare ignoring case.
    /// </summary>
    static class badge
    {
        static Dictionary<string, string> sync_badges = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static object _sync_badges_lock = new object();

        /// <summary>
        /// Stores the reported badges; Explorer is told about each path whose badge changed so it
        /// asks for the overlay again.
        /// </summary>
        public static void update_sync_badges(Dictionary<string, string> items)
        {
            foreach (KeyValuePair<string, string> item in items)
            {
                string current;
                lock (_sync_badges_lock)
                {
                    sync_badges.TryGetValue(item.Key, out current);
                    sync_badges[item.Key] = item.Value;
                }
                if (current != item.Value)
                    driver.notify_explorer.queue_notify_explorer(item.Key);
            }
        }

        /// <summary>
        /// Null when the daemon has not reported the path yet.
        /// </summary>
        public static string get_sync_badge(string path)
        {
            lock (_sync_badges_lock)
            {
                string value;
                sync_badges.TryGetValue(path, out value);
                return value;
            }
        }
    }
}
