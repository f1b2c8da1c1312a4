/*
 * Icon overlay handler that badges an Explorer item when the local service answers "sync" for it.
 * It excludes paths under C:\Windows and the user's AppData folder before any service call, then
 * asks the ports one at a time. The overlay icon comes from a file path in the current user's
 * registry. Reading that path also refreshes the static displaySyncedIcon flag that gates
 * CanShowOverlay, so the flag follows the registry only once GetOverlayIcon has run.
 */
using System;
using System.Drawing;
namespace ShellExtension {
    using Microsoft.Win32;
    using SharpShell.Attributes;
    using SharpShell.Interop;
    using SharpShell.SharpIconOverlayHandler;
    using System.Runtime.InteropServices;
    using System.Web.Script.Serialization;
    using System.Collections;
    using ShellExtension.controllers.service;

    [ComVisible(true)]
    public class odrivebluecheck : SharpIconOverlayHandler
    {
        /// <summary>
        /// Shared by all instances; only get_icon_file_from_registry resets it from the registry.
        /// </summary>
        public static bool displaySyncedIcon = true;
        protected override bool CanShowOverlay(String path, FILE_ATTRIBUTE attributes)
        {
            try
            {
                if (displaySyncedIcon)
                {
                    String rootDriveC = @"C:\Windows";
                    // Builds the profile AppData prefix, e.g. P\AppData for a profile folder P;
                    // matching is case-sensitive.
                    String rootWinAppData = (Environment.ExpandEnvironmentVariables("%USERPROFILE%") + "\\AppData");
                    if (path.StartsWith(rootDriveC) || path.StartsWith(rootWinAppData))
                    {
                        return false;
                    }
                    ArrayList portNumbers = tcp_client.get_shellextension_ports();
                    if (portNumbers.Count == 0)
                        return false;
                    // Ports are tried in order. The first "sync" answer shows the badge, and a
                    // true result from CheckAvailableServerPort ends the search with false. If no
                    // port answers "sync", the method falls through to false.
                    for (int i = 0; i < portNumbers.Count; i++)
                    {
                        int tcp_server_port = (int)portNumbers[i];
                        if (tcp_client.CheckAvailableServerPort(tcp_server_port))
                            return false;
                        string res = tcp_client.get_badge(path, tcp_server_port);
                        if (res == "sync")
                            return true;
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // Exceptions from the path checks or the service calls suppress the badge.
                return false;
            }
        }

        protected override Icon GetOverlayIcon()
        {
            try
            {
                string icon_file = get_icon_file_from_registry();
                Icon icon = new Icon(icon_file);
                Icon[] icons = IconUtil.Split(icon);
                // Picks the frame with the greatest height; equal heights keep the earlier frame.
                // Any failure, including a null path from the registry, returns null.
                Icon largest_icon = icons[0];
                foreach (Icon item in icons)
                {
                    if (item.Height > largest_icon.Height)
                        largest_icon = item;
                }
                return largest_icon;
            }
            catch
            {
                return null;
            }
        }

        protected override int GetPriority()
        {
            // Priority 0, the top of the 0 to 100 overlay range.
            return 0;
        }

        /// <summary>
        /// Returns the "windows.explorer.badge.syncedfile" value as text, or null when the key or
        /// value is absent. The "display" value is converted with Convert.ToBoolean into
        /// displaySyncedIcon. If that conversion throws, null is returned, and the finally block
        /// disposes the key either way.
        /// </summary>
        public static string get_icon_file_from_registry()
        {
            RegistryKey myKey = null;
            string synced_file_path = null;
            try
            {
                myKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ObbeVo\GalmeTix");
                if (myKey != null)
                {
                    Object display_res = myKey.GetValue("windows.explorer.badge.syncedfile.display");
                    if (display_res != null)
                    {
                        odrivebluecheck.displaySyncedIcon = Convert.ToBoolean(display_res);
                    }

                    Object value = myKey.GetValue("windows.explorer.badge.syncedfile");
                    if (value != null)
                    {
                        synced_file_path = value.ToString();
                    }
                }
                return synced_file_path;
            }
            catch (Exception)
            {
                return synced_file_path;
            }
            finally
            {
                if (myKey != null)
                    myKey.Dispose();
            }
        }
    }
}
