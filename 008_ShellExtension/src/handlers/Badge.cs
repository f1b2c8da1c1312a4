using System.IO;
using ShellExtension.controllers;
using ShellExtension.driver;

namespace ShellExtension.handlers
{
    /// <summary>
    /// Answers Explorer's overlay question for one path.
    /// </summary>
    static class Badge
    {
        /// <summary>
        /// The badge the sync daemon last reported, or null: always for paths outside the sync
        /// folders, and for a path not reported yet, whose folder is then asked for. Explorer
        /// browsing a folder also asks the daemon to refresh that folder, unless the request is the
        /// echo of our own change notification.
        /// </summary>
        public static string get_badge(string path)
        {
            string badge_type = null;
            if (registerMount.path_in_mount(path))
            {
                string folder = Path.GetDirectoryName(path);
                badge_type = badge.get_sync_badge(path);
                if (badge_type == null)
                    syncBadgeState.queue_badge_state(folder);
                if (!notify_explorer.isEcho(path))
                    progressive_refresh.queue_refresh(folder);
            }
            stats.increment_badge_request(badge_type ?? "none");
            return badge_type;
        }
    }
}
