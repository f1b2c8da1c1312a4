/*
 * Keeps the set of sync folder mounts in memory, keyed by local folder path, and answers whether
 * and under which mount a local path lies. update_config loads the settings and seeds the set from
 * a JSON mount list stored earlier in the current user's registry. add_sync_mounts replaces the
 * set with the folders the sync daemon reports, and remove_sync_mount drops one. After each change
 * the set is written back as two JSON registry values: the mount list under the product key, and
 * the folder list with the TCP port under the app key. Lookups compare lowercased
 * backslash-separated parts and prefer the deepest mount.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Microsoft.Win32;
using System.Net;
using welderix.Util;

namespace ShellExtension.controllers
{
    static class registerMount
    {
        /// <summary>
        /// Filled only by update_config, so the registry keys, daemon URL and port used by every
        /// other method come from there.
        /// </summary>
        static ModuleConfig moduleConfig = new ModuleConfig();
        /// <summary>
        /// add_sync_mounts stores each key with a trailing backslash, and update_config reuses the
        /// local paths that were written to the registry from these entries.
        /// </summary>
        static models.OrderedDictionary sync_folder_mounts = new models.OrderedDictionary();

        public class ModuleConfig
        {
            public string registryAppGuidKey;
            public string registrySyncFolderKey;
            public string syncDaemonUrl;
            public string registryAppKey;
            public int tcpPort;
        };

        public class SyncFolderMount
        {
            public string local_folder;
            public string remote_folder;
            public string[] local_folder_parts;

            public SyncFolderMount(string local, string remote)
            {
                local_folder = local;
                remote_folder = remote;
                // Splitting leaves an empty last segment for a trailing backslash, and the loop
                // drops it: "C:\Sync\" splits into "c:", "sync", "" and keeps "c:" and "sync".
                var local_folder_parts_all = local_folder.ToLower().Split('\\');
                for(int i=0; i< local_folder_parts_all.Length; ++i)
                {
                    if (local_folder_parts_all[i] != "")
                    {
                        // Growing to i + 1 keeps each kept segment at its index in the split, so
                        // it lines up with a split request path.
                        Array.Resize(ref local_folder_parts, i + 1);
                        local_folder_parts[i] = local_folder_parts_all[i];
                    } 
                }
            }
        };

        public class MountsList
        {
            /// <summary>
            /// Untyped: it holds MountItem objects when written, but Deserialize in update_config
            /// fills it with Dictionary&lt;string, object&gt; entries, which is why that loop casts
            /// to dictionaries.
            /// </summary>
            public ArrayList syncMountList;
            public MountsList()
            {
                syncMountList = new ArrayList();
            }
        }

        public class MountItem
        {
            public string localPath;
            public string remotePath;
            public MountItem()
            {
            }

            public MountItem(string localPath, string remotePath)
            {
                this.localPath = localPath;
                this.remotePath = remotePath;
            }
        }

        public static models.OrderedDictionary get_mounts()
        {
            return sync_folder_mounts;
        }

        public static bool path_in_mount(string local_path)
        {
            SyncFolderMount m = get_mount(local_path);
            return m != null;
        }

        /// <summary>
        /// Checks a path against the one mount named by its key, using a case-sensitive string
        /// prefix rather than the lowercased part comparison of get_mount. Example: folder
        /// "C:\Sync\" and path "C:\Sync\a.txt" match, because the folder ends with a backslash.
        /// With a folder "C:\Sync", the path "C:\Syncx" leaves "x", which does not start with a
        /// backslash, so the result is false.
        /// </summary>
        public static bool path_in_mount_path(string local_path, string mount_path)
        {
            SyncFolderMount m = (SyncFolderMount)sync_folder_mounts.get(mount_path);
            if (m != null)
            {
                if (local_path.StartsWith(m.local_folder))
                {
                    string _local_path = local_path.Replace(m.local_folder, "");
                    if (_local_path == "" || _local_path.StartsWith(@"\") || m.local_folder.EndsWith(@"\"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the mount whose parts form the longest prefix of the path's lowercased parts, or
        /// null. Example: with mounts "C:\Sync\" (c:, sync) and "C:\Sync\Team\" (c:, sync, team),
        /// "C:\SYNC\Team\a.txt" matches both, and the three-part one is returned.
        /// </summary>
        public static SyncFolderMount get_mount(string local_path)
        {
            var local_path_parts = local_path.ToLower().Split('\\');
            var mount_matches = new ArrayList();
            foreach (SyncFolderMount m in sync_folder_mounts)
            {
                // A path with fewer parts than the mount cannot lie inside it, and this test also
                // keeps the index below in range.
                if (local_path_parts.Length >= m.local_folder_parts.Length)
                {
                    var path_matches = true;
                    for (int i = 0; path_matches && i < m.local_folder_parts.Length; ++i)
                    {
                        if (m.local_folder_parts[i] != local_path_parts[i])
                            path_matches = false;
                    }

                    if (path_matches)
                    {
                        mount_matches.Add(m);
                    }
                }
            }
            if (mount_matches.Count == 1)
            {
                return (SyncFolderMount)mount_matches[0];
            }
            else if (mount_matches.Count > 1)
            {
                SyncFolderMount m = (SyncFolderMount)mount_matches[0];
                // Only a strictly longer match replaces the pick, so among equal part counts the
                // first mount enumerated wins.
                foreach(SyncFolderMount _m in mount_matches)
                {
                    if (_m.local_folder_parts.Length > m.local_folder_parts.Length)
                        m = _m;
                }
                return m;
            }

            return null;
        }

        /// <summary>
        /// Requires equal part counts, so only the folder itself matches. "C:\Sync" has two parts
        /// and matches the mount "C:\Sync\", while "C:\Sync\" splits into three parts, the last one
        /// empty.
        /// </summary>
        public static bool is_sync_mount_root(string path)
        {
            var path_parts = path.ToLower().Split('\\');
            foreach (SyncFolderMount m in sync_folder_mounts)
            {
                if (path_parts.Length == m.local_folder_parts.Length)
                {
                    var path_matches = true;
                    for (int i = 0; path_matches && i < m.local_folder_parts.Length; ++i)
                    {
                        if (m.local_folder_parts[i] != path_parts[i])
                            path_matches = false;
                    }
                
                    if (path_matches)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Asks the daemon for its folders, retrying failed connections, then rebuilds the set and
        /// both registry values. It returns false, leaving the set and registry as they were, when
        /// the daemon stays unreachable, answers with an HTTP error, or throws. It blocks the
        /// caller for at least one second.
        /// </summary>
        public static bool add_sync_mounts()
        {
            ArrayList sync_folders = null;
            try
            {
                // !design we need some way to protect this process from a refresh storm
                // after a complex suspended or offline state.
                int tries = 50;
                // Up to 50 tries one second apart, so about 50 s at most. If all fail with no
                // response, sync_folders stays null and false is returned below.
                while (sync_folders == null && tries > 0)
                {
                    tries--;
                    // wait out the timing between the agent and the shell
                    System.Threading.Thread.Sleep(1000);
                    try
                    {
                        sync_folders = Lanvanix.Util.SyncFolder.GetSyncFolders(moduleConfig.syncDaemonUrl);
                    }
                    catch(WebException e)
                    {
                        // this is a common spammer in cases where sync is still offline this event
                        // can come at a high rate.
                        if (e.Response != null)
                        {
                            // A response means the daemon answered with an error status, so
                            // retrying stops here. A WebException without one, such as a refused
                            // connection, falls through and the loop tries again.
                            var sentry_event_id = Sentry.SendErrorToSentry(e, "Unexpected WebException in add_sync_mounts() GetSyncFolders.");
                            ((services.logger)App.runtime.services["logger"]).log(
                                "add_sync_mounts GetSyncFolders Unexpected Webexception [" + moduleConfig.syncDaemonUrl + "] [" + e.Message + "] [" + sentry_event_id + "]");
                            return false;
                        }
                    }
                    catch (Exception e)
                    {
                        var sentry_event_id = Sentry.SendErrorToSentry(e, "Unexpected exception (1) in add_sync_mounts() GetSyncFolders.");
                        ((services.logger)App.runtime.services["logger"]).log(
                            "add_sync_mounts GetSyncFolders Unexpected Error [" + moduleConfig.syncDaemonUrl + "] [" +
                            e.Message + "] [" + sentry_event_id + "]");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                var sentry_event_id = Sentry.SendErrorToSentry(e, "Unexpected exception (2) in add_sync_mounts() GetSyncFolders");
                ((services.logger)App.runtime.services["logger"]).log(
                    "add_sync_mounts cannot get sync folders. GetSyncFolders [" + moduleConfig.syncDaemonUrl + "] [" +
                    e.Message + "] [" + sentry_event_id + "]");
                return false;
            }

            if (sync_folders == null)
            {
                return false;
            }

            // The old set is cleared only after the daemon has answered, so a failed call keeps
            // the previous mounts.
            sync_folder_mounts.removeAll();
            foreach (Dictionary<string, object> sf in sync_folders)
            {
                // formatting specified by c# we need FileId = query(/id) which shows the folder path in explorer.exe
                string local_sf_file_id;
                services.windows_support.get_string_value(sf, "sync.folder.local.path", out local_sf_file_id);
                string remote_sf_file_id;
                services.windows_support.get_string_value(sf, "sync.folder.remote.path", out remote_sf_file_id);

                // A missing path stops before either registry write, leaving the set with only the
                // entries added so far in this loop.
                if ((local_sf_file_id == null) || (remote_sf_file_id == null))
                {
                    var sentry_event_id = Sentry.SendErrorToSentry(new Exception("sync.folder.local.path missing in sync folder return"),
                        "Unexpected exception in add_sync_mounts() GetSyncFolders does not have local sync folder.");
                    ((services.logger)App.runtime.services["logger"]).log(
                        "add_sync_mounts cannot get sync folders. GetSyncFolders incomplete return.");
                    return false;
                }
                // The trailing backslash gives the key the same form that remove_sync_mount
                // builds.
                local_sf_file_id += @"\";

                SyncFolderMount v = new SyncFolderMount(local_sf_file_id, remote_sf_file_id);
                sync_folder_mounts.set(local_sf_file_id, v);
                ((services.logger)App.runtime.services["logger"]).log("New sync folder available [" + local_sf_file_id + "]");
            }

            // setup window registry for *DEPRECATED* CFAPI provider
            MountsList mounts = new MountsList();
            // Produces {"syncMountList":[{"localPath":...,"remotePath":...}]}, the same shape that
            // update_config reads back.
            foreach (SyncFolderMount mount in sync_folder_mounts)
            {
                mounts.syncMountList.Add(
                    new MountItem(mount.local_folder, mount.remote_folder));                
            }

            var jsonMounts = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Lifts the serializer's default output limit, so a long mount list does not throw.
            jsonMounts.MaxJsonLength = int.MaxValue;
            string cfapi_configuration = jsonMounts.Serialize(mounts);

            services.windows_support.update_registry.windows_registry_update(
                        RegistryHive.CurrentUser,
                        moduleConfig.registryAppGuidKey,
                        moduleConfig.registrySyncFolderKey,
                        cfapi_configuration);
            update_shell_extension_folders();
            return true;
        }

        /// <summary>
        /// Takes the folder without its trailing backslash: "C:\Sync" looks up the key "C:\Sync\".
        /// Returns false, writing nothing, when the key is absent.
        /// </summary>
        public static bool remove_sync_mount(string local_path)
        {
            local_path = local_path + @"\";
            if (sync_folder_mounts.exists(local_path))
            {
                SyncFolderMount v = (SyncFolderMount)sync_folder_mounts.get(local_path);
                sync_folder_mounts.set(local_path, null);

                // setup window registry for *DEPRECATED* CFAPI provider
                MountsList mounts = new MountsList();
                foreach (SyncFolderMount mount in sync_folder_mounts)
                {
                    mounts.syncMountList.Add(
                        new MountItem(mount.local_folder, mount.remote_folder));
                }

                var jsonMounts = new System.Web.Script.Serialization.JavaScriptSerializer();
                jsonMounts.MaxJsonLength = int.MaxValue;
                string cfapi_configuration = jsonMounts.Serialize(mounts);

                services.windows_support.update_registry.windows_registry_update(
                        RegistryHive.CurrentUser,
                        moduleConfig.registryAppGuidKey,
                        moduleConfig.registrySyncFolderKey,
                        cfapi_configuration);
                update_shell_extension_folders();

                return true;
            }
            return false;
        }

        /// <summary>
        /// The list the Explorer extension reads, {"syncFolderList":[{"localFolder":...,
        /// "tcpPort":...}]} under the application key: each sync root with this app's TCP port
        /// (DLL.PORT), rewritten whenever the roots change.
        /// </summary>
        static void update_shell_extension_folders()
        {
            ArrayList folders = new ArrayList();
            // Trailing backslashes are trimmed here, so the mount "C:\Sync\" is listed as
            // "C:\Sync", and every folder carries the same configured port.
            foreach (SyncFolderMount mount in sync_folder_mounts)
                folders.Add(new Dictionary<string, object> { { "localFolder", mount.local_folder.TrimEnd('\\') }, { "tcpPort", moduleConfig.tcpPort } });
            services.windows_support.update_registry.windows_registry_update(RegistryHive.CurrentUser, moduleConfig.registryAppKey,
                moduleConfig.registrySyncFolderKey, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
                    new Dictionary<string, object> { { "syncFolderList", folders } }));
        }

        /// <summary>
        /// Each key must be present or the indexer throws, and the port must be a boxed int for its
        /// cast to succeed.
        /// </summary>
        public static void update_config(Dictionary<string, object> config)
        {
            moduleConfig.registryAppGuidKey = (string)config["windows.registry.key.product"];
            moduleConfig.registrySyncFolderKey = (string)config["shellextension.syncfolders.key"];
            moduleConfig.syncDaemonUrl = (string)config["daemon.drive.url"];
            moduleConfig.registryAppKey = (string)config["windows.registry.key.app"];
            moduleConfig.tcpPort = (int)config["shellextension.tcp.port"];

            // initialize the DEPRECATED CFAPI path list on start. Should migrate to getting a
            // list of sync folders via daemon.
            var regval = services.windows_support.update_registry.windows_registry_read(
                RegistryHive.CurrentUser,
                moduleConfig.registryAppGuidKey,
                moduleConfig.registrySyncFolderKey);

            if (regval != null)
            {
                var regText = regval.ToString();

                // setup initial paths as "mounted"
                MountsList sfolders1 = new MountsList();
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                serializer.MaxJsonLength = int.MaxValue;
                // Entries are added without clearing the set, each keyed by its stored local path.
                sfolders1 = serializer.Deserialize<MountsList>(regText);
                foreach (Dictionary<string, object> sf in sfolders1.syncMountList)
                {
                    SyncFolderMount v = new SyncFolderMount((string)sf["localPath"], (string)sf["remotePath"]);
                    sync_folder_mounts.set(v.local_folder, v);
                }
                update_shell_extension_folders();
            }
        }
    }
}
