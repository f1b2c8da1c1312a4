using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using Lanvanix.Util;
using Microsoft.Win32;
using teams.controllers;
using teams.services;
using teams.ui;

namespace teams.handlers.view_handlers
{
    /// <summary>
    /// The menu items of the main window. A gateway is a second sync folder: a local folder
    /// mapped to a remote path, set up in the sync_mapping window; its remote path is kept in
    /// the HKCU value GatewayRemotePath, which the start-up worker reads for the menu state.
    /// </summary>
    class sync_menu
    {
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        public static void dispatch(string view_name, Dictionary<string, object> parameters)
        {
            string daemonUrl = (string)_config["daemon.sync.http.url"];
            string title = (string)_config["ui.title"];

            switch (view_name)
            {
                case "open_sync_folder":
                    canopyMount.openSyncFolder();
                    break;

                case "app_signin":
                    canopyMount.openCanopySignin();
                    break;

                case "app_signout":
                    canopyMount.dispatch("confirm_remove_storage", parameters);
                    break;

                case "app_reauthorize":
                    canopyMount.openCanopyReauthorize();
                    break;

                case "add_gateway":
                {
                    Dictionary<string, object> prompt = new Dictionary<string, object>();
                    prompt.Add("view", "sync_mapping");
                    prompt.Add("title", $"{title} - Add Gateway");
                    prompt.Add("subject", "Add Gateway");
                    prompt.Add("body", "Choose a local folder and the storage path it syncs with.");
                    prompt.Add("buttonOneText", "Add");
                    prompt.Add("buttonOneHandler", "sync_menu");
                    prompt.Add("buttonOneEvent", "create_gateway_mapping");
                    prompt.Add("buttonTwoText", "Cancel");
                    prompt.Add("buttonTwoHandler", "");
                    prompt.Add("buttonTwoEvent", "cancel_dialog");
                    loader.Instance.open("sync_mapping", prompt);
                    break;
                }

                case "create_gateway_mapping":
                {
                    loader.dialog_instance di = (loader.dialog_instance)parameters["dialogInstance"];
                    string localPath = (string)parameters["syncFolderLocal"];
                    string remotePath = (string)parameters["syncFolderRemote"];

                    loader.Instance.update(di.dialog_id, new Dictionary<string, object> { { "view", "sync_mapping" }, { "busy", true }, { "errorMessage", "" } });

                    string reason;
                    string status;
                    Dictionary<string, object> syncFolder = SyncFolder.CreateSyncFolder(daemonUrl, localPath, remotePath, false, true, true, 0, 15, out reason, out status);
                    if (syncFolder == null)
                    {
                        loader.Instance.update(di.dialog_id, new Dictionary<string, object> { { "view", "sync_mapping" }, { "busy", false }, { "errorMessage", $"The sync daemon did not add the folder. [{reason}]" } });
                        break;
                    }

                    windows_support.update_registry.windows_registry_update(RegistryHive.CurrentUser, (string)_config["windows.gateway.registry.key"], "GatewayRemotePath", remotePath);
                    menu.setAddGatewayVisibility(false);
                    menu.setRemoveGatewayVisibility(true);
                    menu.setOpenGatewayFolder(true);

                    loader.Instance.close_no_exit(di.dialog_id);
                    break;
                }

                case "remove_gateway":
                {
                    Dictionary<string, object> gateway = get_gateway_folder(daemonUrl);
                    ArrayList selectedItems = new ArrayList();
                    string localPath = "";
                    if (gateway != null)
                    {
                        selectedItems.Add(gateway);
                        localPath = gateway["sync.folder.local.path"].ToString();
                    }

                    Dictionary<string, object> prompt = new Dictionary<string, object>();
                    prompt.Add("view", "unregister");
                    prompt.Add("title", $"{title} - Remove Gateway");
                    prompt.Add("subject", "Remove Gateway");
                    prompt.Add("body", "This folder will no longer sync. Its files stay on this computer.");
                    prompt.Add("unregisterFolder", localPath);
                    prompt.Add("selectedItems", selectedItems);
                    prompt.Add("buttonOneText", "Remove");
                    prompt.Add("buttonOneHandler", "sync_menu");
                    prompt.Add("buttonOneEvent", "delete_gateway_mapping");
                    prompt.Add("buttonTwoText", "Cancel");
                    prompt.Add("buttonTwoHandler", "");
                    prompt.Add("buttonTwoEvent", "cancel_dialog");
                    loader.Instance.open("sync_mapping", prompt);
                    break;
                }

                case "delete_gateway_mapping":
                {
                    loader.dialog_instance di = (loader.dialog_instance)parameters["dialogInstance"];
                    loader.Instance.update(di.dialog_id, new Dictionary<string, object> { { "view", "unregister" }, { "busy", true }, { "errorMessage", "" } });

                    foreach (Dictionary<string, object> folder in (ArrayList)parameters["selectedItems"])
                    {
                        SyncFolder.DeleteFolder(daemonUrl, folder["sync.folder.local.path"].ToString(), folder["sync.folder.remote.path"].ToString());
                    }

                    windows_support.update_registry.windows_registry_remove(RegistryHive.CurrentUser, (string)_config["windows.gateway.registry.key"], "GatewayRemotePath");
                    menu.setAddGatewayVisibility(true);
                    menu.setRemoveGatewayVisibility(false);
                    menu.setOpenGatewayFolder(false);

                    loader.Instance.close_no_exit(di.dialog_id);
                    break;
                }

                case "open_gateway_folder":
                {
                    Dictionary<string, object> gateway = get_gateway_folder(daemonUrl);
                    if (gateway != null)
                        Process.Start(gateway["sync.folder.local.path"].ToString());
                    break;
                }

                case "enable_explorer_access":
                {
                    // Explorer access is on while "explorer" is not excluded from downloads.
                    string serviceUrl = (string)_config["util.mf.server.url"];
                    if (menu.model.ExplorerAccessEnabled)
                    {
                        Infinity.Util.DownloadExclusion.RegisterDownloadExclusion(serviceUrl, "explorer", "File Explorer");
                        menu.setEnableExplorerAccess(false);
                    }
                    else
                    {
                        Infinity.Util.DownloadExclusion.ForgetDownloadExclusion(serviceUrl, "explorer");
                        menu.setEnableExplorerAccess(true);
                    }
                    break;
                }

                default:
                    Debug.Assert(false);
                    break;
            }
        }

        /// <summary>The daemon's sync folder for the remote path in GatewayRemotePath, or null.</summary>
        private static Dictionary<string, object> get_gateway_folder(string daemonUrl)
        {
            object remotePath = windows_support.update_registry.windows_registry_read(RegistryHive.CurrentUser, (string)_config["windows.gateway.registry.key"], "GatewayRemotePath");
            ArrayList syncFolders = SyncFolder.GetSyncFolders(daemonUrl);
            if (remotePath == null || syncFolders == null)
                return null;

            foreach (Dictionary<string, object> folder in syncFolders)
            {
                if (folder["sync.folder.remote.path"].ToString() == remotePath.ToString())
                    return folder;
            }
            return null;
        }

        public static void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                _config[key] = config[key];
            }
        }
    }
}
