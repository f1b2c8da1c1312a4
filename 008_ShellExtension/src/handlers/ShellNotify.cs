/*
 * Tells the Windows shell that items changed, so its views can refresh them, by calling
 * SHChangeNotify with SHCNE_UPDATEITEM and a UTF-16 path. send_shell_request notifies every path
 * in a list. send_shell_request_drive_mount notifies one path and then each parent folder, as long
 * as the path starts with a mounted drive's key. Each path is copied into unmanaged memory for its
 * call and freed right after. update_config copies config entries into _config.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;

using static ShellExtension.ui.loader;
using ShellExtension.services;
using ShellExtension.driver;
using ShellExtension.controllers;
using ShellExtension.models;
using ShellExtension.ui.confirm_window;
using Lanvanix.Util;
using welderix.Util;
using SharpRaven.Data;

namespace ShellExtension.handlers
{
    public static class ShellNotify
    {
        //-- send_shell_request
        private static volatile int request_counter = 0;
        public static void send_shell_request(ArrayList paths)
        {
            // Each call takes the next number, which tags its log lines so the lines of one
            // request can be grouped.
            int current_request = request_counter += 1;

            uint shell_notify_event = Convert.ToUInt32(windows_structures.SHChangeNotifyEventID.SHCNE_UPDATEITEM);
            // SHCNF_PATHW makes the item argument a UTF-16 path string; SHCNF_FLUSHNOWAIT flushes
            // pending notifications without waiting for them to be handled.
            ushort shell_notify_flag = Convert.ToUInt16(windows_structures.SHCNF.SHCNF_PATHW | windows_structures.SHCNF.SHCNF_FLUSHNOWAIT);
            
            // Paths are notified from the last in the list to the first.
            for (int i = paths.Count - 1; i >= 0; i--)
            { 
                string local_full_path = (string)paths[i];

                // This native UTF-16 buffer is handed to SHChangeNotify and is freed with
                // Marshal.FreeHGlobal afterwards.
                IntPtr ipLocalFullPath = Marshal.StringToHGlobalUni(local_full_path);

                // The second item argument is not used for SHCNE_UPDATEITEM, so IntPtr.Zero is
                // passed.
                windows_structures.SHChangeNotify(shell_notify_event, shell_notify_flag, ipLocalFullPath, IntPtr.Zero);
                Marshal.FreeHGlobal(ipLocalFullPath);
                string info = string.Format("SHChangeNotify(0x{0:X}, 0x{1:X}, {2}", shell_notify_event, shell_notify_flag, local_full_path);
                ((logger)App.runtime.services["logger"]).log("[" + current_request.ToString() + "] [" + info + "]");
            }

        }


        public static void send_shell_request_drive_mount(string file_path)
        {
            uint shell_notify_event = Convert.ToUInt32(windows_structures.SHChangeNotifyEventID.SHCNE_UPDATEITEM);
            ushort shell_notify_flag = Convert.ToUInt16(windows_structures.SHCNF.SHCNF_PATHW | windows_structures.SHCNF.SHCNF_FLUSHNOWAIT);

            OrderedDictionary drives = registerMount.get_mounts();

            // Each mounted drive key is tested as a prefix of file_path; a path on no mounted
            // drive sends nothing.
            foreach (string drive in drives.values.Keys)
            {
                // if the drive letter is in the path (D:\\)
                string path = file_path;
                bool in_drive = path != null && path.StartsWith(drive);
                // Walks up the parents until the prefix no longer matches or the root is passed.
                // With drive "D:\" and "D:\a\b.txt", it notifies "D:\a\b.txt", "D:\a" and "D:\";
                // then GetDirectoryName("D:\") returns null and the walk stops.
                while (in_drive)
                {
                    IntPtr ipLocalFullPath = Marshal.StringToHGlobalUni(path);
                    windows_structures.SHChangeNotify(shell_notify_event, shell_notify_flag, ipLocalFullPath, IntPtr.Zero);
                    Marshal.FreeHGlobal(ipLocalFullPath);
                    string info = string.Format("SHChangeNotify(0x{0:X}, 0x{1:X}, {2}", shell_notify_event, shell_notify_flag, path);
                    ((logger)App.runtime.services["logger"]).log("webhook shell notify [" + info + "]");

                    path = Path.GetDirectoryName(path);
                    in_drive = path != null && path.StartsWith(drive);
                }
            }
        }


        //-- update_config
        public static Dictionary<string, object> _config = new Dictionary<string, object>();
        public static void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                // Add throws ArgumentException for a key already present, so each key can be
                // supplied only once.
                _config.Add(key, config[key]);
            }
        }
        //-- update_config
    }
}
