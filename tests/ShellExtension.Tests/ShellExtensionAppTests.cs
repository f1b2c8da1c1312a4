using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using ShellExtension.controllers;
using ShellExtension.handlers;
using Xunit;

namespace ShellExtension.Tests
{
    /// <summary>
    /// The shell extension app (008) parts that run without WPF: the sync folder bookkeeping and
    /// the badge and context-menu answers built on it.
    /// </summary>
    public class ShellExtensionAppTests
    {
        static readonly string product_key = @"SOFTWARE\ShellExtension.Tests\" + Guid.NewGuid().ToString("N");
        static readonly string app_key = product_key + "-app";
        static string explorer_list_after_start;

        /// <summary>
        /// The mounts start from the list the app saved in the registry on its last run.
        /// </summary>
        static ShellExtensionAppTests()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(product_key))
                key.SetValue("SHELLEXTSYNCFOLDERS", @"{""syncMountList"":[{""localPath"":""C:\\Sync\\"",""remotePath"":""/""},{""localPath"":""C:\\Sync\\Team\\"",""remotePath"":""/team""}]}");

            Dictionary<string, object> config = new Dictionary<string, object>();
            config["daemon.drive.url"] = "http://127.0.0.1:1";
            config["windows.registry.key.product"] = product_key;
            config["shellextension.syncfolders.key"] = "SHELLEXTSYNCFOLDERS";
            config["windows.registry.key.app"] = app_key;
            config["shellextension.tcp.port"] = 5123;
            config["product.name"] = "Larchfield";
            config["shellextension.context.menu.icon"] = "";
            registerMount.update_config(config);
            ContextMenuGenerate.update_config(config);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(app_key))
                explorer_list_after_start = (string)key.GetValue("SHELLEXTSYNCFOLDERS");
        }

        [Fact]
        public void sync_folder_mounts_are_matched_and_removed()
        {
            // the deepest mount wins; segments compare ignoring case
            Assert.Equal("/team", registerMount.get_mount(@"c:\sync\team\a.txt").remote_folder);
            Assert.Equal("/", registerMount.get_mount(@"C:\Sync\Teams\a.txt").remote_folder);
            Assert.False(registerMount.path_in_mount(@"C:\Other\a.txt"));
            Assert.True(registerMount.is_sync_mount_root(@"C:\Sync"));
            Assert.False(registerMount.is_sync_mount_root(@"C:\Sync\a.txt"));

            Assert.True(registerMount.remove_sync_mount(@"C:\Sync\Team"));
            Assert.Equal("/", registerMount.get_mount(@"C:\Sync\Team\a.txt").remote_folder);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(product_key))
                Assert.Equal(@"{""syncMountList"":[{""localPath"":""C:\\Sync\\"",""remotePath"":""/""}]}", key.GetValue("SHELLEXTSYNCFOLDERS"));
            Registry.CurrentUser.DeleteSubKeyTree(product_key);

            // the Explorer extension's list names this app's TCP port for each root
            Assert.Equal(@"{""syncFolderList"":[{""localFolder"":""C:\\Sync\\Team"",""tcpPort"":5123},{""localFolder"":""C:\\Sync"",""tcpPort"":5123}]}", explorer_list_after_start);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(app_key))
                Assert.Equal(@"{""syncFolderList"":[{""localFolder"":""C:\\Sync"",""tcpPort"":5123}]}", key.GetValue("SHELLEXTSYNCFOLDERS"));
            Registry.CurrentUser.DeleteSubKeyTree(app_key);
        }

        [Fact]
        public void context_menu_and_badge_only_for_paths_in_sync_folders()
        {
            string menu = ContextMenuGenerate.get_context_menu(new ArrayList { @"C:\Sync\a.txt", @"C:\Sync\b" });
            ArrayList items = (ArrayList)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(menu)["menu_items"];
            Assert.Equal(new[] { "submenu:Larchfield", "click:Download", "click:Offload", "click:Refresh", "separator:", "click:Delete" },
                items.Cast<Dictionary<string, object>>().Select(i => i["type"] + ":" + i["name"]).ToArray());
            Assert.True((bool)((Dictionary<string, object>)items[5])["enabled"]);

            // the sync folder itself cannot be deleted from the menu
            items = (ArrayList)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(ContextMenuGenerate.get_context_menu(new ArrayList { @"C:\Sync" }))["menu_items"];
            Assert.False((bool)((Dictionary<string, object>)items[5])["enabled"]);

            Assert.Null(ContextMenuGenerate.get_context_menu(new ArrayList { @"C:\Sync\a.txt", @"C:\Other\a.txt" }));
            Assert.Null(Badge.get_badge(@"C:\Other\a.txt"));
        }
    }
}
