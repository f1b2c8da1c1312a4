using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using Lanvanix.Util;
using ValmeLor.support;

namespace ValmeLor
{
    /// <summary>
    /// The sync folders ("mounts") of every registered daemon, as each daemon lists them
    /// (GET /sync/v2/sync_folder). The minifilter watches exactly these folders: a change is sent
    /// to the driver when the dispatcher is connected.
    /// </summary>
    static class MountController
    {
        public class SyncFolderMount
        {
            public string local_folder;
            public string daemon_url;

            public SyncFolderMount(string local_folder, string daemon_url)
            {
                this.local_folder = local_folder;
                this.daemon_url = daemon_url;
            }
        }

        private static readonly object _lock = new object();
        // local folder -> SyncFolderMount
        private static OrderedDictionary mounts = new OrderedDictionary(Int32.MaxValue);

        /// <summary>A snapshot of the mounts, keyed by local folder.</summary>
        public static OrderedDictionary get_mounts()
        {
            OrderedDictionary copy = new OrderedDictionary(Int32.MaxValue);
            lock (_lock)
            {
                foreach (SyncFolderMount m in mounts)
                    copy.set(m.local_folder, m);
            }
            return copy;
        }

        /// <summary>The innermost mount that holds path, or null.</summary>
        public static SyncFolderMount get_mount(string path)
        {
            SyncFolderMount found = null;
            lock (_lock)
            {
                foreach (SyncFolderMount m in mounts)
                {
                    if (path_in_mount_path(path, m.local_folder) && (found == null || m.local_folder.Length > found.local_folder.Length))
                        found = m;
                }
            }
            return found;
        }

        /// <summary>True when path is mount_path or lies below it (case-insensitive, either separator).</summary>
        public static bool path_in_mount_path(string path, string mount_path)
        {
            if (path == null || mount_path == null)
                return false;
            string p = path.TrimEnd('\\', '/');
            string m = mount_path.TrimEnd('\\', '/');
            if (!p.StartsWith(m, StringComparison.OrdinalIgnoreCase))
                return false;
            return p.Length == m.Length || p[m.Length] == '\\' || p[m.Length] == '/';
        }

        /// <summary>
        /// Takes the daemon's sync folders as its mounts (folders it no longer lists are dropped).
        /// False when the daemon cannot be asked.
        /// </summary>
        public static bool add_sync_mounts(string daemon_url, string access_token_path)
        {
            ArrayList folders;
            try
            {
                AccessToken.loadToken(daemon_url, access_token_path);
                folders = SyncFolder.GetSyncFolders(daemon_url);
            }
            catch (Exception e)
            {
                Logger.log_error("MountController unable to get the sync folders of [" + daemon_url + "] [" + e.Message + "]");
                if (!(e is WebException))
                    sentry.SendErrorToSentry(e, "MountController", "Unexpected exception in add_sync_mounts()");
                return false;
            }
            if (folders == null)
                return false;

            lock (_lock)
            {
                foreach (SyncFolderMount m in get_mounts())
                {
                    if (m.daemon_url == daemon_url)
                        mounts.set(m.local_folder, null);
                }
                foreach (Dictionary<string, object> folder in folders)
                {
                    string local_folder;
                    if (SupportLib.get_string_value(folder, "sync.folder.local.path", out local_folder))
                        mounts.set(local_folder, new SyncFolderMount(local_folder, daemon_url));
                }
            }
            Logger.log_ops("Sync folders of [" + daemon_url + "] mounted [" + folders.Count + "]");
            send_mounts_to_driver();
            return true;
        }

        public static bool remove_sync_mount(string daemon_url, string local_path)
        {
            lock (_lock)
            {
                SyncFolderMount m = (SyncFolderMount)mounts.get(local_path);
                if (m == null || m.daemon_url != daemon_url)
                    return false;
                mounts.set(local_path, null);
            }
            Logger.log_ops("Sync folder unmounted [" + local_path + "] [" + daemon_url + "]");
            send_mounts_to_driver();
            return true;
        }

        public static bool updateDaemonUrl(string daemon_url, string update_daemon_url)
        {
            bool changed = false;
            lock (_lock)
            {
                foreach (SyncFolderMount m in mounts)
                {
                    if (m.daemon_url == daemon_url && daemon_url != update_daemon_url)
                    {
                        m.daemon_url = update_daemon_url;
                        changed = true;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// The driver watches the new set at once when it is connected; otherwise the dispatcher
        /// sends the mounts when it connects.
        /// </summary>
        private static void send_mounts_to_driver()
        {
            object adapter;
            if (!EventDispatcher._config.TryGetValue("adapter.command.buffer", out adapter) ||
                !((command_buffer.AdapterCommandBuffer)adapter).isConnected())
                return;
            try
            {
                EventDispatcher.send_minifilter_mount_paths(get_mounts());
            }
            catch (Exception e)
            {
                Logger.log_error("MountController unable to send the watch paths to the filter driver [" + e.Message + "]");
            }
        }
    }
}
