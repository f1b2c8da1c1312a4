/*
 * Keeps a JSON list of local sync folders and their shell-extension TCP ports in one registry
 * value. Both methods read the value, deserialize it into WindowsRegistrySyncFolderList, drop
 * every entry with the given port and write the whole list back. register_sync_mount also appends
 * the new folder before writing. Because old entries for a port are removed first, a port appears
 * at most once after either call.
 */
using drive_uninstaller;
using InstallerCommon;
using drive_uninstaller.services;
using Microsoft.Win32;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace drive_uninstaller.controllers
{
    class shell_extension_server
    {
        /// <summary>
        /// A value that is not valid JSON throws out of this method, unlike remove_sync_mount.
        /// Example: the list [{A,5000},{B,6000}] registered with C on port 5000 becomes
        /// [{B,6000},{C,5000}].
        /// </summary>
        public static void register_sync_mount(RegistryHive hive, string app_key, string sub_key, string sync_folder_local_path, int shell_extension_tcp_port)
        {

            WindowsRegistrySyncFolderList windowsRegistrySyncFolderList = new WindowsRegistrySyncFolderList();
            object ValueRead = windows_support.update_registry.windows_registry_read(hive, app_key, sub_key);
            if (ValueRead != null)
            {
                string lastValue = ValueRead.ToString();
                JavaScriptSerializer J = new JavaScriptSerializer();
                // Lifts the serializer's default length limit so a long stored list can still be
                // read.
                J.MaxJsonLength = int.MaxValue;
                windowsRegistrySyncFolderList = J.Deserialize<WindowsRegistrySyncFolderList>(lastValue);
            }
            windowsRegistrySyncFolderList.deleteItems(shell_extension_tcp_port);
            windowsRegistrySyncFolderList.syncFolderList.Add
            (
                new WindowsRegistrySyncFolder(sync_folder_local_path, shell_extension_tcp_port)
            );
            //
            //  Serialize
            //
            {
                JavaScriptSerializer J = new JavaScriptSerializer();
                J.MaxJsonLength = int.MaxValue;
                string sObject = J.Serialize(windowsRegistrySyncFolderList);
                windows_support.update_registry.windows_registry_update(hive, app_key, sub_key, sObject);
            }
        }

        /// <summary>
        /// Unparseable JSON is ignored and an empty list is used instead, so writing back then
        /// replaces the stored value with an empty list.
        /// </summary>
        public static void remove_sync_mount(RegistryHive hive, string app_key, string sub_key, int shell_extension_tcp_port)
        {
            WindowsRegistrySyncFolderList windowsRegistrySyncFolderList = new WindowsRegistrySyncFolderList();
            object ValueRead = windows_support.update_registry.windows_registry_read(hive, app_key, sub_key);
            if (ValueRead != null)
            {
                string lastValue = ValueRead.ToString();
                try
                {
                    JavaScriptSerializer J = new JavaScriptSerializer();
                    J.MaxJsonLength = int.MaxValue;
                    windowsRegistrySyncFolderList = J.Deserialize<WindowsRegistrySyncFolderList>(lastValue);
                }
                catch (System.Exception) { }
            }
            windowsRegistrySyncFolderList.deleteItems(shell_extension_tcp_port);

            //
            //  Serialize
            //
            {
                JavaScriptSerializer J = new JavaScriptSerializer();
                J.MaxJsonLength = int.MaxValue;
                string sObject = J.Serialize(windowsRegistrySyncFolderList);
                windows_support.update_registry.windows_registry_update(hive, app_key, sub_key, sObject);
            }

        }//remove_sync_mount
    }//class

    /// <summary>
    /// Serialized as an object with a single syncFolderList array; the public field names become
    /// the JSON keys.
    /// </summary>
    public class WindowsRegistrySyncFolderList
    {
        public List<WindowsRegistrySyncFolder> syncFolderList;
        public WindowsRegistrySyncFolderList()
        {
            this.syncFolderList = new List<WindowsRegistrySyncFolder>();
        }
        /// <summary>
        /// Matches are collected first and removed afterwards, because removing from a List while
        /// enumerating it with foreach throws InvalidOperationException.
        /// </summary>
        public void deleteItems(int port)
        {
            ArrayList removeItems = new ArrayList();
            foreach (WindowsRegistrySyncFolder windowsRegistrySyncFolder in syncFolderList)
            {
                if (windowsRegistrySyncFolder.tcpPort == port)
                {
                    removeItems.Add(windowsRegistrySyncFolder);
                }
            }
            foreach (WindowsRegistrySyncFolder windowsRegistrySyncFolder in removeItems)
            {
                syncFolderList.Remove(windowsRegistrySyncFolder);
            }
        }
    }

    public class WindowsRegistrySyncFolder
    {
        public string localFolder;
        public int tcpPort;

        /// <summary>
        /// The parameterless constructor is what JavaScriptSerializer uses to create instances
        /// while deserializing.
        /// </summary>
        public WindowsRegistrySyncFolder() { }
        public WindowsRegistrySyncFolder(string localFolder, int tcpPort)
        {
            this.localFolder = localFolder;
            this.tcpPort = tcpPort;
        }
    }
}
