/*
 * Icon overlay handler for locked items whose CanShowOverlay returns false for every path, so its
 * badge is never drawn. It still supplies an overlay icon read from a path in the current user's
 * registry. Reading that path also stores the locked-file display flag in displayLockedIcon.
 */
using System;
using System.Drawing;
namespace ShellExtension {
    using Microsoft.Win32;
    using ShellExtension.controllers.service;
    using SharpShell.Attributes;
    using SharpShell.Interop;
    using SharpShell.SharpIconOverlayHandler;
    using System.Runtime.InteropServices;
    using System.Web.Script.Serialization;


    [ComVisible(true)]
    internal class odrivebluelock : SharpIconOverlayHandler
    {
        /// <summary>
        /// Set only by get_icon_file_from_registry; CanShowOverlay does not read it.
        /// </summary>
        public static bool displayLockedIcon = true;
        protected override bool CanShowOverlay(String path, FILE_ATTRIBUTE attributes)
        {
            // There is no path check or service call here; the answer is fixed.
            return false;
        }

        protected override Icon GetOverlayIcon()
        {
            try
            {
                string icon_file = get_icon_file_from_registry();
                Icon icon = new Icon(icon_file);
                Icon[] icons = IconUtil.Split(icon);
                // Chooses the tallest frame, with ties going to the first. A missing registry
                // value or unreadable file ends in null.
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
        /// Returns the "windows.explorer.badge.lockedfile" value as a string. It returns null when
        /// the key or value is absent, or when converting the display flag throws. The key is
        /// disposed in every case.
        /// </summary>
        public static string get_icon_file_from_registry()
        {
            RegistryKey myKey = null;
            string locked_file_path = null;
            try
            {
                myKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ObbeVo\GalmeTix");
                if (myKey != null)
                {

                    Object display_res = myKey.GetValue("windows.explorer.badge.lockedfile.display");
                    if (display_res != null)
                    {
                        odrivebluelock.displayLockedIcon = Convert.ToBoolean(display_res);
                    }

                    Object value = myKey.GetValue("windows.explorer.badge.lockedfile");
                    if (value != null)
                    {
                        locked_file_path = value.ToString();
                    }
                }
                return locked_file_path;
            }
            catch (Exception)
            {
                return locked_file_path;
            }
            finally
            {
                if (myKey != null)
                    myKey.Dispose();
            }
        }
    }
}
