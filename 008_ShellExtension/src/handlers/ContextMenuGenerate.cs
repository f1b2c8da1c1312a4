using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using ShellExtension.controllers;

namespace ShellExtension.handlers
{
    /// <summary>
    /// The Explorer context menu for selected paths, as the extension reads it:
    /// {"menu_items":[{"type":"submenu"|"separator"|"click","name","iconPath","enabled"}]}. A click
    /// comes back as CONTEXT_CLICK with the item's name.
    /// </summary>
    static class ContextMenuGenerate
    {
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        /// <summary>
        /// Null (no menu) unless every path lies in a sync folder. The product's submenu holds the
        /// actions; Delete is disabled while a sync folder root is selected.
        /// </summary>
        public static string get_context_menu(ArrayList paths)
        {
            if (paths.Count == 0)
                return null;

            bool sync_root_selected = false;
            foreach (string path in paths)
            {
                if (!registerMount.path_in_mount(path))
                    return null;
                if (registerMount.is_sync_mount_root(path))
                    sync_root_selected = true;
            }

            ArrayList menu_items = new ArrayList();
            menu_items.Add(menu_item("submenu", (string)_config["product.name"], (string)_config["shellextension.context.menu.icon"], true));
            menu_items.Add(menu_item("click", "Download", "", true));
            menu_items.Add(menu_item("click", "Offload", "", true));
            menu_items.Add(menu_item("click", "Refresh", "", true));
            menu_items.Add(menu_item("separator", "", "", true));
            menu_items.Add(menu_item("click", "Delete", "", !sync_root_selected));

            Dictionary<string, object> context_menu = new Dictionary<string, object>();
            context_menu["menu_items"] = menu_items;
            return new JavaScriptSerializer().Serialize(context_menu);
        }

        static Dictionary<string, object> menu_item(string type, string name, string icon_path, bool enabled)
        {
            Dictionary<string, object> item = new Dictionary<string, object>();
            item["type"] = type;
            item["name"] = name;
            item["iconPath"] = icon_path;
            item["enabled"] = enabled;
            return item;
        }

        public static void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                _config.Add(key, config[key]);
            }
        }
    }
}
