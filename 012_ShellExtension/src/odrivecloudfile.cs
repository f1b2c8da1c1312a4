/*
 * Icon overlay handler that badges files marked sparse on disk, with no call to the local service.
 * CanShowOverlay reads the file's attributes directly. GetOverlayIcon loads the icon named in the
 * current user's registry, and while doing so it stores the cloud-file display flag that
 * CanShowOverlay checks.
 */
using System;
using System.Drawing;
namespace ShellExtension {
    using Microsoft.Win32;
    using ShellExtension.controllers.service;
    using SharpShell.Attributes;
    using SharpShell.Interop;
    using SharpShell.SharpIconOverlayHandler;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Web.Script.Serialization;


    [ComVisible(true)]
    public class odrivecloudfile : SharpIconOverlayHandler
    {
        /// <summary>
        /// Static and shared by all instances; only get_icon_file_from_registry changes it.
        /// </summary>
        public static bool displayCloudIcon = true;
        protected override bool CanShowOverlay(String path, FILE_ATTRIBUTE attributes)
        {
            try
            {
                if (displayCloudIcon)
                {
                    // The path passes through GetLongPath before its attributes are read.
                    path = tcp_client.GetLongPath(path);
                    FileAttributes fa = File.GetAttributes(path);
                    // Bit test on the sparse flag: Archive | SparseFile gives true, and Archive
                    // alone gives false.
                    bool is_cloud_file = ((fa & FileAttributes.SparseFile) == FileAttributes.SparseFile);
                    return is_cloud_file;
                }

                return false;
            }
            catch (Exception)
            {
                // A missing or inaccessible path makes GetAttributes throw, and the badge is then
                // not shown.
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
                // Keeps the tallest frame, with the first winning a tie; any load failure returns
                // null.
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
            // Priority 0, the highest overlay priority.
            return 0;
        }

        /// <summary>
        /// Reads the cloud-file display flag into displayCloudIcon and returns the icon path. The
        /// result is null if the key or value is missing or the flag conversion throws. The key is
        /// always disposed.
        /// </summary>
        public static string get_icon_file_from_registry()
        {
            RegistryKey myKey = null;
            string cloud_file_path = null;
            try
            {
                myKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ObbeVo\GalmeTix");
                if (myKey != null)
                {

                    Object display_res = myKey.GetValue("windows.explorer.badge.cloudfile.display");
                    if (display_res != null)
                    {
                        odrivecloudfile.displayCloudIcon = Convert.ToBoolean(display_res);
                    }

                    Object value = myKey.GetValue("windows.explorer.badge.cloudfile");
                    if (value != null)
                    {
                        cloud_file_path = value.ToString();
                    }
                }
                return cloud_file_path;
            }
            catch (Exception)
            {
                return cloud_file_path;
            }
            finally
            {
                if (myKey != null)
                    myKey.Dispose();
            }
        }
    }
}
