/*
 * Keeps a JSON list of local folders, each with its TCP port, in one registry value, read and
 * written through the Windows support registry helpers. Registering a folder reads the list, drops
 * any entry with the same path, appends the new one and writes the whole list back. Removing does
 * the same without the append. JavaScriptSerializer maps the JSON onto
 * WindowsRegistrySyncFolderList and WindowsRegistrySyncFolder by their public field names.
 */
using System;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace drive_repair.controllers
{

    class shell_extension_server
    {
        /// <summary>
        /// Replaces rather than duplicates. With a stored entry for C:\Sync on port 5000,
        /// registering c:\sync on port 6000 removes the old entry, because the match ignores case,
        /// and leaves one entry on 6000. If the stored text is absent or fails to parse, the list
        /// starts empty, and that empty list plus the new entry is what gets written back.
        /// </summary>
        public static void register_sync_mount(RegistryHive hive, string app_key, string sub_key, 
                                        string sync_folder_local_path,
                                        int shell_extension_tcp_port)
        {
            WindowsRegistrySyncFolderList reglist = new WindowsRegistrySyncFolderList();

            //
            // Add the new sync folder to the list of registered sync folders at the shell extension
            //
            var reglist_str = drive_repair.services.windows_support.update_registry.windows_registry_read(hive, app_key, sub_key);
            if (reglist_str != null)
            {
                var reglist_rep = reglist_str.ToString();

                try
                {
                    JavaScriptSerializer serializer1 = new JavaScriptSerializer();
                    // Lifts the serializer's default length limit so that a long stored list still
                    // parses.
                    serializer1.MaxJsonLength = Int32.MaxValue;
                    reglist = serializer1.Deserialize<WindowsRegistrySyncFolderList>(reglist_rep);
                }
                catch (Exception) { }
            }


            reglist.deleteItem(sync_folder_local_path);
            reglist.syncFolderList.Add(new WindowsRegistrySyncFolder(sync_folder_local_path, shell_extension_tcp_port));


            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;

            var updated_reglist_str = serializer.Serialize(reglist);
            drive_repair.services.windows_support.update_registry.windows_registry_update(hive, app_key, sub_key, updated_reglist_str);
        }

        public static void remove_sync_mount(RegistryHive hive, 
                                        string app_key, string sub_key,
                                        string sync_folder_local_path)
        {
            WindowsRegistrySyncFolderList reglist = new WindowsRegistrySyncFolderList();

            //
            // Remove the sync folder from the list of registered sync folders at the shell extension
            //
            var reglist_str = drive_repair.services.windows_support.update_registry.windows_registry_read(hive, app_key, sub_key);
            // Unlike the register path, a parse error here is not caught, so the exception leaves
            // the method and nothing is written back.
            if (reglist_str != null)
            {
                var reglist_rep = reglist_str.ToString();

                JavaScriptSerializer serializer1 = new JavaScriptSerializer();
                serializer1.MaxJsonLength = Int32.MaxValue;
                reglist = serializer1.Deserialize<WindowsRegistrySyncFolderList>(reglist_rep);
            }
            reglist.deleteItem(sync_folder_local_path);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;
            var updated_reglist_str = serializer.Serialize(reglist);
            drive_repair.services.windows_support.update_registry.windows_registry_update(hive, app_key, sub_key, updated_reglist_str);
        }

    }


    public class WindowsRegistrySyncFolderList
    {
        public System.Collections.Generic.List<WindowsRegistrySyncFolder> syncFolderList;

        public WindowsRegistrySyncFolderList()
        {
            syncFolderList = new System.Collections.Generic.List<WindowsRegistrySyncFolder>();
        }

        /// <summary>
        /// Removes only the first entry whose path matches, ignoring case, and returns at once
        /// because changing the list inside the foreach would make the next iteration throw.
        /// Returns true when an entry was removed.
        /// </summary>
        public bool deleteItem(string path)
        {
            foreach (WindowsRegistrySyncFolder item in syncFolderList)
            {
                if (item.localFolder.ToLower() == path.ToLower())
                {
                    syncFolderList.Remove(item);
                    return true;
                }
            }
            return false;
        }
    }

    public class WindowsRegistrySyncFolder
    {
        public string localFolder;
        public int tcpPort;
        /// <summary>
        /// The parameterless constructor lets JavaScriptSerializer create entries while
        /// deserializing.
        /// </summary>
        public WindowsRegistrySyncFolder() { }
        public WindowsRegistrySyncFolder(string localFolder, int tcpPort)
        {
            this.localFolder = localFolder;
            this.tcpPort = tcpPort;
        }
    }
}
