// Example for the SharpShell stand-in: does Explorer's part for the Explorer extension
// (ShellExtension.dll). Explorer is not rebuilt; this only makes the calls it makes.
//
//   mono explorer_example.exe [--click ITEM] PATH...
//
// Like registration, it takes the extension's public COM-visible overlay handlers and context
// menus, asks each overlay about each path, shows the context menu for all paths together and,
// with --click, clicks the menu item with that text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SharpShell.Interop;

namespace explorer_example
{
    static class Program
    {
        static int Main(string[] args)
        {
            List<string> paths = args.ToList();
            string click = null;
            int click_arg = paths.IndexOf("--click");
            if (click_arg >= 0 && click_arg + 1 < paths.Count)
            {
                click = paths[click_arg + 1];
                paths.RemoveRange(click_arg, 2);
            }
            if (paths.Count == 0)
            {
                Console.WriteLine("usage: explorer_example.exe [--click ITEM] PATH...");
                return 2;
            }

            List<Type> extensions = Assembly.Load("ShellExtension").GetExportedTypes()
                .Where(t => !t.IsAbstract && t.GetCustomAttribute<ComVisibleAttribute>()?.Value == true)
                .ToList();

            foreach (string path in paths)
            {
                Console.WriteLine("overlays for " + path);
                foreach (Type type in extensions.Where(t => typeof(IShellIconOverlayIdentifier).IsAssignableFrom(t)))
                {
                    IShellIconOverlayIdentifier overlay = (IShellIconOverlayIdentifier)Activator.CreateInstance(type);
                    string icon_file;
                    int icon_index, priority;
                    overlay.GetOverlayInfo(out icon_file, out icon_index);
                    overlay.GetPriority(out priority);
                    bool shown = overlay.IsMemberOf(path, FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL) == 0;
                    Console.WriteLine("  {0,-16} {1,-9} priority {2}  icon [{3}]", type.Name, shown ? "badge" : "no badge", priority, icon_file);
                }
            }

            foreach (Type type in extensions.Where(t => typeof(IContextMenu).IsAssignableFrom(t)))
            {
                object extension = Activator.CreateInstance(type);
                ((IShellExtInit)extension).Initialize(paths);
                ContextMenuStrip menu = ((IContextMenu)extension).QueryContextMenu(0);
                Console.WriteLine("context menu " + type.Name + " for " + paths.Count + " item(s)" + (menu == null ? ": none" : ""));
                if (menu == null)
                    continue;

                menu.Show(new Point(100, 100));
                Application.DoEvents();
                List<ToolStripMenuItem> commands = new List<ToolStripMenuItem>();
                foreach (ToolStripItem item in menu.Items)
                    print(item, "  ", commands);
                menu.Close();

                if (click != null)
                {
                    int offset = commands.FindIndex(c => c.Text == click);
                    if (offset < 0)
                    {
                        Console.WriteLine("no item [" + click + "]");
                        return 1;
                    }
                    ((IContextMenu)extension).InvokeCommand(offset);
                    Console.WriteLine("clicked " + click);
                }
            }
            return 0;
        }

        /// <summary>
        /// Lists the item and its submenu items depth first, the order of the command offsets.
        /// </summary>
        static void print(ToolStripItem item, string indent, List<ToolStripMenuItem> commands)
        {
            ToolStripMenuItem menu_item = item as ToolStripMenuItem;
            if (menu_item == null)
            {
                Console.WriteLine(indent + "----");
                return;
            }
            commands.Add(menu_item);
            Console.WriteLine(indent + menu_item.Text + (menu_item.Enabled ? "" : " (disabled)"));
            foreach (ToolStripItem child in menu_item.DropDownItems)
                print(child, indent + "  ", commands);
        }
    }
}
