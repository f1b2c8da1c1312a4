// Stand-in for the SharpShell shell-extension framework (not served by any package registry here):
// the base class of a context-menu extension. Explorer calls IShellExtInit and IContextMenu; the
// base keeps the selected paths and turns the calls into CanShowMenu, CreateMenu and a click.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SharpShell.Interop;

namespace SharpShell.SharpContextMenu
{
    public abstract class SharpContextMenu : IShellExtInit, IContextMenu
    {
        protected abstract bool CanShowMenu();
        protected abstract ContextMenuStrip CreateMenu();
        protected virtual void OnInitialiseMenu(int parentItemIndex) { }

        public IEnumerable<string> SelectedItemPaths { get; private set; } = new string[0];

        /// <summary>
        /// The clickable items of the last menu, depth first, indexed by command offset.
        /// </summary>
        private List<ToolStripMenuItem> commands = new List<ToolStripMenuItem>();

        void IShellExtInit.Initialize(IEnumerable<string> selectedItemPaths)
        {
            SelectedItemPaths = selectedItemPaths.ToList();
        }

        ContextMenuStrip IContextMenu.QueryContextMenu(int indexMenu)
        {
            commands.Clear();
            OnInitialiseMenu(indexMenu);
            if (!CanShowMenu())
                return null;

            ContextMenuStrip menu = CreateMenu();
            if (menu != null)
            {
                foreach (ToolStripMenuItem item in menu.Items.OfType<ToolStripMenuItem>())
                    add_commands(item);
            }
            return menu;
        }

        void IContextMenu.InvokeCommand(int commandOffset)
        {
            commands[commandOffset].PerformClick();
        }

        private void add_commands(ToolStripMenuItem item)
        {
            commands.Add(item);
            foreach (ToolStripMenuItem child in item.DropDownItems.OfType<ToolStripMenuItem>())
                add_commands(child);
        }
    }
}
