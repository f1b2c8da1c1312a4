using System.Collections.Generic;
using System.Diagnostics;
using teams.controllers;
using teams.services;
using teams.ui;
using welderix.Util;

namespace teams.handlers.view_handlers
{
    /// <summary>
    /// The virtual drive window: lists the drive letters and maps the picked one onto the sync
    /// folder through canopyMount.mountVirtualDrive. "None" gives up the stored drive.
    /// </summary>
    class virtualDrive
    {
        public static Dictionary<string, string> _config = new Dictionary<string, string>();

        public static void dispatch(string view_name, Dictionary<string, object> parameters)
        {
            switch (view_name)
            {
                case "open_virtual_drive":
                {
                    string mounted = canopyState.getCanopyVirtualDriveMount();

                    Dictionary<string, object> prompt = new Dictionary<string, object>();
                    prompt.Add("view", "virtual_drive");
                    prompt.Add("title", $"{_config["ui.title"]} - Virtual Drive");
                    prompt.Add("subject", "Virtual Drive");
                    prompt.Add("body", "Choose the drive letter that shows your sync folder.");
                    prompt.Add("buttonOneText", "Assign");
                    prompt.Add("buttonOneHandler", "virtual_drive");
                    prompt.Add("buttonOneEvent", "mount_virtual_drive");
                    prompt.Add("buttonTwoText", "Cancel");
                    prompt.Add("buttonTwoHandler", "");
                    prompt.Add("buttonTwoEvent", "cancel_dialog");
                    prompt.Add("virtualDriveMounted", mounted ?? "");
                    prompt.Add("volumeInformation", DevicePathMapper.GetVolumes());
                    loader.Instance.open("virtual_drive", prompt);
                    break;
                }

                case "mount_virtual_drive":
                {
                    loader.dialog_instance di = (loader.dialog_instance)parameters["dialogInstance"];
                    string driveLetter = (string)parameters["selectedVirtualDrive"];

                    loader.Instance.update(di.dialog_id, new Dictionary<string, object> { { "view", "virtual_drive" }, { "busy", true }, { "errorMessage", "" } });

                    if (driveLetter == "None")
                    {
                        canopyState.setCanopyVirtualDrive("None");
                        canopyState.setCanopyVirtualDriveMount("None");
                        loader.Instance.close_no_exit(di.dialog_id);
                        break;
                    }

                    string syncFolder = canopyState.getCanopySyncFolder();
                    if (syncFolder == null || syncFolder == "")
                        syncFolder = _config["drive.folder.local.folder"];

                    if (canopyMount.mountVirtualDrive(driveLetter, syncFolder, _config["windows.product.registry.key"]))
                    {
                        ((logger)App.runtime.services["logger"]).log($"Virtual drive mounted [{driveLetter}] [{syncFolder}]");
                        loader.Instance.close_no_exit(di.dialog_id);
                    }
                    else
                    {
                        loader.Instance.update(di.dialog_id, new Dictionary<string, object> { { "view", "virtual_drive" }, { "busy", false }, { "errorMessage", $"The drive {driveLetter} could not be assigned. Choose None first to change the drive." } });
                    }
                    break;
                }

                default:
                    Debug.Assert(false);
                    break;
            }
        }

        public static void module_static_config(Dictionary<string, string> config)
        {
            foreach (string key in config.Keys)
            {
                _config[key] = config[key];
            }
        }
    }
}
