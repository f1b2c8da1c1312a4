/*
 * Icon overlay handler that badges an Explorer item when the local service reports its state as
 * "active". CanShowOverlay skips paths under C:\Windows and the user's AppData folder, then asks
 * the service ports in order for the item's badge. GetOverlayIcon loads the icon file named in the
 * current user's registry. As a side effect it updates the static displayActiveIcon flag that
 * CanShowOverlay checks, so a change to that registry flag takes effect only after the icon has
 * been read.
 */
using Microsoft.Win32;
namespace ShellExtension
{
    using SharpShell.Attributes;
    using SharpShell.Interop;
    using SharpShell.SharpIconOverlayHandler;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Web.Script.Serialization;
    using System.Collections;
    using ShellExtension.controllers.service;
    using System;

    [ComVisible(true)]
    public class odriveactive : SharpIconOverlayHandler
    {
        /// <summary>
        /// Static, so every instance in the process shares it; it starts true and only
        /// get_icon_file_from_registry changes it.
        /// </summary>
        public static bool displayActiveIcon = true;
        protected override bool CanShowOverlay(String path, FILE_ATTRIBUTE attributes)
        {
            try
            {
                if (displayActiveIcon)
                {
                    String rootDriveC = @"C:\Windows";
                    // A profile folder P gives P\AppData; the StartsWith checks below are
                    // case-sensitive.
                    String rootWinAppData = (Environment.ExpandEnvironmentVariables("%USERPROFILE%") + "\\AppData");
                    if (path.StartsWith(rootDriveC) || path.StartsWith(rootWinAppData))
                    {
                        return false;
                    }
                    ArrayList portNumbers = tcp_client.get_shellextension_ports();
                    if (portNumbers.Count == 0)
                        return false;
                    // Returns true on the first "active" answer, false as soon as
                    // CheckAvailableServerPort returns true for a port, and false when every port
                    // answers something else. Example: ports [A, B] answering "sync" then "active"
                    // give true.
                    for (int i = 0; i < portNumbers.Count; i++)
                    {
                        int tcp_server_port = (int)portNumbers[i];
                        if (tcp_client.CheckAvailableServerPort(tcp_server_port))
                            return false;

                        string res = tcp_client.get_badge(path, tcp_server_port);
                        if (res == "active")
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
                // Any exception, such as a failed service call, hides the badge instead of
                // reaching Explorer.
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
                // Keeps the tallest frame, and the first one wins a tie. A missing registry value
                // or an unreadable file makes the constructor or the split throw, and null is
                // returned.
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
            // Overlay priority 0, the highest that Windows allows.
            return 0;
        }

        /// <summary>
        /// Reads two values from the current user's registry key. The display flag goes through
        /// Convert.ToBoolean into displayActiveIcon; the icon path is returned. A missing key or
        /// value leaves the path null. If the conversion throws, the path is still null because the
        /// flag is read first, and the key is disposed in every case.
        /// </summary>
        public static string get_icon_file_from_registry()
        {
            RegistryKey myKey = null;
            string active_file_path = null;
            try
            {
                myKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ObbeVo\GalmeTix");
                if (myKey != null)
                {
                    Object display_res = myKey.GetValue("windows.explorer.badge.activefile.display");
                    if (display_res != null)
                    {
                        odriveactive.displayActiveIcon = Convert.ToBoolean(display_res);
                    }

                    Object value = myKey.GetValue("windows.explorer.badge.activefile");
                    if (value != null)
                    {
                        active_file_path = value.ToString();
                    }
                }
                return active_file_path;
            }
            catch (Exception)
            {
                return active_file_path;
            }
            finally
            {
                if (myKey != null)
                    myKey.Dispose();
            }
        }
    }
}
