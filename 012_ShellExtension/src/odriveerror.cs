/*
 * Icon overlay handler that badges an Explorer item when the local service reports "error" for it.
 * Paths under C:\Windows and the user's AppData folder are rejected before any port is asked. The
 * remaining paths are sent to each port in order. GetOverlayIcon reads the icon path from the
 * current user's registry. That read also sets the static displayErrorIcon flag used by
 * CanShowOverlay, so registry changes to the flag apply only after the icon is fetched.
 */
using System;
using System.Drawing;
namespace ShellExtension
{
    using Microsoft.Win32;
    using ShellExtension.controllers.service;
    using SharpShell.Attributes;
    using SharpShell.Interop;
    using SharpShell.SharpIconOverlayHandler;
    using System.Collections;
    using System.Runtime.InteropServices;
    using System.Web.Script.Serialization;

    [ComVisible(true)]
    public class odriveerror : SharpIconOverlayHandler
    {
        /// <summary>
        /// Shared across instances; it starts true and only get_icon_file_from_registry updates it.
        /// </summary>
        public static bool displayErrorIcon = true;
        protected override bool CanShowOverlay(String path, FILE_ATTRIBUTE attributes)
        {
            try
            {
                if (displayErrorIcon)
                {
                    String rootDriveC = @"C:\Windows";
                    // For a profile folder P this gives P\AppData; StartsWith compares
                    // case-sensitively.
                    String rootWinAppData = (Environment.ExpandEnvironmentVariables("%USERPROFILE%") + "\\AppData");
                    if (path.StartsWith(rootDriveC) || path.StartsWith(rootWinAppData))
                    {
                        return false;
                    }
                    ArrayList portNumbers = tcp_client.get_shellextension_ports();
                    if (portNumbers.Count == 0)
                        return false;
                    // Returns true at the first port answering "error". It stops with false when
                    // CheckAvailableServerPort returns true for a port, and returns false if all
                    // ports answer otherwise. Example: answers "sync", "error" give true.
                    for (int i = 0; i < portNumbers.Count; i++)
                    {
                        int tcp_server_port = (int)portNumbers[i];
                        if (tcp_client.CheckAvailableServerPort(tcp_server_port))
                            return false;

                        string res = tcp_client.get_badge(path, tcp_server_port);
                        if (res == "error")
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
                // Any exception from the checks or the service hides the badge.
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
                // Picks the tallest frame, with the earliest winning a tie; any failure, including
                // a null registry path, returns null.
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
            // Priority 0, the highest in the overlay range.
            return 0;
        }

        /// <summary>
        /// Returns the "windows.explorer.badge.errorfile" value as a string, or null if the key or
        /// value is absent. Its display flag is converted into displayErrorIcon first, and if that
        /// conversion throws, null is returned. The key is disposed in all cases.
        /// </summary>
        public static string get_icon_file_from_registry()
        {
            RegistryKey myKey = null;
            string error_file_path = null;
            try
            {
                myKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ObbeVo\GalmeTix");
                if (myKey != null)
                {
                    Object display_res = myKey.GetValue("windows.explorer.badge.errorfile.display");
                    if (display_res != null)
                    {
                        odriveerror.displayErrorIcon = Convert.ToBoolean(display_res);
                    }

                    Object value = myKey.GetValue("windows.explorer.badge.errorfile");
                    if (value != null)
                    {
                        error_file_path = value.ToString();
                    }
                }
                return error_file_path;
            }
            catch (Exception)
            {
                return error_file_path;
            }
            finally
            {
                if (myKey != null)
                    myKey.Dispose();
            }
        }
    }
}
