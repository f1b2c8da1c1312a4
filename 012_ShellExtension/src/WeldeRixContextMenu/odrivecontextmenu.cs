/*
 * Builds a Windows Explorer context menu for selected files and folders, or for a folder
 * background, from a menu description that a local service sends over TCP. CanShowMenu asks the
 * ports returned for the first selected path for a menu. It stores the first JSON answer other
 * than "none" in generated_context_menu. CreateMenu then turns that stored description into a
 * ContextMenuStrip, so CanShowMenu must run before it. Clicking an entry sends the selected paths
 * and the entry's text back to the ports.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;
using SharpShell.Interop;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Collections;
using ShellExtension.controllers.service;

namespace ShellExtension.WeldeRixContextMenu
{
    [ComVisible(true)]
    [COMServerAssociation(AssociationType.Class, @"Directory\Background")]
    [COMServerAssociation(AssociationType.AllFilesAndFolders)]
    [COMServerAssociation(AssociationType.AllFiles)]
    public class odrivecontextmenu : SharpContextMenu
    {
        /// <summary>
        /// Filled by CanShowMenu and read by CreateMenu; while it is null, CreateMenu returns null
        /// and no menu is built.
        /// </summary>
        public context_menu generated_context_menu = null;

        /// <summary>
        /// One entry of the menu description; its type is "submenu", "separator" or "click", and
        /// the builder skips any other type.
        /// </summary>
        public class context_menu_item
        {
            public string type;
            public string name;
            public string iconPath;
            public bool enabled;

            /// <summary>
            /// JavaScriptSerializer needs this parameterless constructor to create entries while
            /// deserializing; it then sets the fields from the JSON members of the same names.
            /// </summary>
            public context_menu_item()
            {

            }
            public context_menu_item(string type, string name, string iconPath, bool enabled)
            {
                this.type = type;
                this.name = name;
                this.iconPath = iconPath;
                this.enabled = enabled;
            }
        }

        /// <summary>
        /// Root of the JSON answer: an object whose menu_items array lists the entries in display
        /// order.
        /// </summary>
        public class context_menu
        {
            public List<context_menu_item> menu_items;
            public context_menu()
            {
                menu_items = new List<context_menu_item>();
            }
        }

        /// <summary>
        /// A single static serializer, shared by every instance of this handler.
        /// </summary>
        public static JavaScriptSerializer serializer = new JavaScriptSerializer();

        protected override bool CanShowMenu()
        {
            // Copies the selected paths into an ArrayList, the form that the tcp_client calls
            // take.
            ArrayList files = new ArrayList();
            foreach (string filePath in this.SelectedItemPaths)
                files.Add(filePath);
            if (files.Count > 0)
            {
                // Only the first selected path decides which ports are asked, after it passes
                // through tcp_client.GetLongPath.
                string actual_menu_path = tcp_client.GetLongPath(files[0].ToString());
                ArrayList portNumbers = tcp_client.get_shellextension_ports(actual_menu_path);
                if (portNumbers.Count == 0)
                    return false;
                // Ports are asked in order. If CheckAvailableServerPort returns true for a port,
                // the menu is hidden at once and no later port is tried; a "none" answer moves on
                // to the next port. Example: with ports [A, B], if A answers "none" and B answers
                // JSON, B's menu is shown.
                for (int i = 0; i < portNumbers.Count; i++)
                {
                    int tcp_server_port = (int)portNumbers[i];
                    if (tcp_client.CheckAvailableServerPort(tcp_server_port))
                        return false;
                    string GeneratedMenu = tcp_client.get_item_context_menu(files, tcp_server_port);
                    if (GeneratedMenu != "none")
                    {
                        // A malformed answer makes Deserialize throw, and this method has no catch
                        // for it.
                        generated_context_menu = serializer.Deserialize<context_menu>(GeneratedMenu);
                        return true;
                    }
                }
                return false;
            }
            else
                return false;

        }

        protected override void OnInitialiseMenu(int parentItemIndex)
        {
            
        }

        protected override ContextMenuStrip CreateMenu()
        {
            if (generated_context_menu != null)
            {
                return CreateContextMenu();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the strip in one pass over menu_items. The first "submenu" becomes a top-level
        /// item, and last_submenu_pos keeps its index. After that, every "click" and "separator"
        /// goes into its dropdown, while entries before it stay at the top level. Example: [click
        /// A, submenu S, click B, separator, click C] gives top-level A and S, with B, a separator
        /// and C under S.
        /// </summary>
        protected ContextMenuStrip CreateContextMenu()
        {
            int last_submenu_pos = -1;
            ContextMenuStrip menu = new ContextMenuStrip();
            foreach (context_menu_item menu_item in this.generated_context_menu.menu_items)
            {
                switch (menu_item.type)
                {
                    case "submenu":
                        ToolStripMenuItem submenu = new ToolStripMenuItem()
                        {
                            Text = menu_item.name,
                            Image = GetContextImage(menu_item.iconPath),
                            Enabled = menu_item.enabled
                        };
                        // Only the first submenu becomes an item; a later "submenu" entry adds a
                        // separator to the first submenu's dropdown instead.
                        if (last_submenu_pos == -1)
                        {
                            last_submenu_pos = menu.Items.Add(submenu);
                        }
                        else
                        {
                            ((menu.Items[last_submenu_pos]) as ToolStripMenuItem).DropDownItems.Add(new ToolStripSeparator());
                        }
                        break;
                    case "separator":
                        // menu.Items[last_submenu_pos] is the submenu wherever it sits among the
                        // top-level entries.
                        if (last_submenu_pos >= 0)
                        {
                            ((menu.Items[last_submenu_pos]) as ToolStripMenuItem).DropDownItems.Add(new ToolStripSeparator());
                        }
                        else
                        {
                            menu.Items.Add(new ToolStripSeparator());
                        }
                        break;
                    case "click":
                        ToolStripMenuItem toolStripMenuItem = new ToolStripMenuItem()
                        {
                            Text = menu_item.name,
                            Image = GetContextImage(menu_item.iconPath),
                            Enabled = menu_item.enabled
                        };
                        // The handler receives only the sender, and the item is identified later
                        // by its Text, so two entries with the same name send the same request.
                        toolStripMenuItem.Click += new EventHandler((object sender, EventArgs args) => item_clicked_handler(sender));
                        if (last_submenu_pos >= 0)
                        {
                            ((menu.Items[last_submenu_pos]) as ToolStripMenuItem).DropDownItems.Add(toolStripMenuItem);
                        }
                        else
                        {
                            menu.Items.Add(toolStripMenuItem);
                        }
                        break;
                }
            }
            return menu;
        }

        /// <summary>
        /// Reports a click: the selected paths and the clicked item's text go to the ports in turn.
        /// </summary>
        private void item_clicked_handler(object sender)
        {
            if (this.SelectedItemPaths.Count() > 0)
            {
                ArrayList files = new ArrayList();
                foreach (string filePath in this.SelectedItemPaths)
                {
                    files.Add(filePath);
                }
                ToolStripItem item = (ToolStripItem)sender;
                // Unlike CanShowMenu, this uses the first path as given, without GetLongPath.
                ArrayList portNumbers = tcp_client.get_shellextension_ports((string)files[0]);
                if (portNumbers.Count == 0)
                    return;
                // Every port gets the request, not only the one that supplied the menu; the loop
                // ends early only when CheckAvailableServerPort returns true.
                for (int i = 0; i < portNumbers.Count; i++)
                {
                    int tcp_server_port = (int)portNumbers[i];
                    if (tcp_client.CheckAvailableServerPort(tcp_server_port))
                        return;
                    tcp_client.process_click_request(files, item.Text, tcp_server_port);
                }
                return;
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Loads an .ico file and returns its tallest frame as a bitmap; when heights tie, the
        /// earliest frame wins. Any failure in loading or splitting the icon returns null, and the
        /// menu item is then shown without an image.
        /// </summary>
        public static Bitmap GetContextImage(string icon_path)
        {
            try
            {
                Icon icon = new Icon(icon_path);
                Icon[] icons = IconUtil.Split(icon);
                Icon largest_icon = icons[0];
                foreach (Icon item in icons)
                {
                    if (item.Height > largest_icon.Height)
                        largest_icon = item;
                }
                return largest_icon.ToBitmap();
            }
            catch
            {
                return null;
            }
        }
    }
}
