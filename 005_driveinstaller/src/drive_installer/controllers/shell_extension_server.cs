/*
 * Keeps a JSON list of local sync folders and their TCP ports in one registry value. Each method
 * reads the value through windows_support.update_registry and deserializes it into
 * WindowsRegistrySyncFolderList. It then drops any entry for the given path, appends a new entry
 * when registering, and writes the whole list back as JSON. JavaScriptSerializer maps the public
 * fields, which gives the form {"syncFolderList":[{"localFolder":"C:\\Sync","tcpPort":5000}]}.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace drive_installer.controllers
{
    class shell_extension_server
    {
        public static void register_sync_mount(RegistryHive hive, string app_key,string sub_key, string sync_folder_local_path, int shell_extension_tcp_port)
        {
            WindowsRegistrySyncFolderList syncFolderList = new WindowsRegistrySyncFolderList();
            // When the read returns null, the empty list created above is kept and the write
            // creates the value with only the new entry.
            object read_sync_folders = drive_installer.services.windows_support.update_registry.windows_registry_read(hive, app_key, sub_key);
            if (read_sync_folders != null)
            {
                string jsonString = read_sync_folders.ToString();
                // Malformed JSON is swallowed and the empty list is kept. The write below then
                // replaces the stored value with just the new entry, so any earlier entries are
                // lost.
                try
                {
                    // Int32.MaxValue lifts the serializer's default length limit, so a long folder
                    // list still parses.
                    var serializer2 = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                    syncFolderList = serializer2.Deserialize<WindowsRegistrySyncFolderList>(jsonString); 
                }
                catch (Exception)
                {

                }
            }

            // Removing before adding leaves one entry per path. For example, if c:\sync is stored
            // with port 5000, registering C:\Sync with port 6000 leaves only C:\Sync on 6000.
            syncFolderList.deleteItem(sync_folder_local_path);
            syncFolderList.syncFolderList.Add(new WindowsRegistrySyncFolder(sync_folder_local_path, shell_extension_tcp_port));

            var serializer3 = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            string update_registry_string = serializer3.Serialize(syncFolderList);
            drive_installer.services.windows_support.update_registry.windows_registry_update(hive, app_key, sub_key, update_registry_string);
        }

        public static void remove_sync_mount(RegistryHive hive, string app_key, string sub_key, string sync_folder_local_path)
        {
            WindowsRegistrySyncFolderList syncFolderList = new WindowsRegistrySyncFolderList();
            object read_sync_folders = drive_installer.services.windows_support.update_registry.windows_registry_read(hive, app_key, sub_key);
            if (read_sync_folders != null)
            {
                string jsonString = read_sync_folders.ToString();
                // Unlike register_sync_mount, a deserialization exception here reaches the caller,
                // and nothing is written.
                var serializer2 = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                syncFolderList = serializer2.Deserialize<WindowsRegistrySyncFolderList>(jsonString);
            }

            // If the path is not listed, the list is unchanged but is still written back in
            // re-serialized form.
            syncFolderList.deleteItem(sync_folder_local_path);

            var serializer3 = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            string update_registry_string = serializer3.Serialize(syncFolderList);
            drive_installer.services.windows_support.update_registry.windows_registry_update(hive, app_key, sub_key, update_registry_string);

        }
    }

    public class WindowsRegistrySyncFolderList
    {
        public List<WindowsRegistrySyncFolder> syncFolderList;
        public WindowsRegistrySyncFolderList()
        {
            syncFolderList = new List<WindowsRegistrySyncFolder>();

        }

        /// <summary>
        /// Compares lower-cased paths, removes only the first match and returns true, or returns
        /// false if nothing matches. Returning right after Remove stops the foreach before its
        /// enumerator sees the changed list.
        /// </summary>
        public Boolean deleteItem(string path)
        {
            foreach (WindowsRegistrySyncFolder registrySyncFolder in syncFolderList)
            {
                if (registrySyncFolder.localFolder.ToLower() == path.ToLower())
                {
                    syncFolderList.Remove(registrySyncFolder);
                    return true;
                }
            }
            return false;
        }
    }

    public class WindowsRegistrySyncFolder{
        public string localFolder;
        public int tcpPort;

        /// <summary>
        /// JavaScriptSerializer needs this parameterless constructor to create entries before it
        /// fills their fields.
        /// </summary>
        public WindowsRegistrySyncFolder()
        {

        }
        public WindowsRegistrySyncFolder(string localFolder, int tcpPort)
        {
            this.localFolder = localFolder;
            this.tcpPort = tcpPort;
        }
    }
}
