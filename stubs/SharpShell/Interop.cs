// Stand-in for the SharpShell shell-extension framework (not served by any package registry here):
// the shell interfaces Explorer calls on an extension, in managed form. Explorer is the host and
// is not rebuilt; whatever plays its part calls these.
using System.Collections.Generic;
using System.Windows.Forms;

namespace SharpShell.Interop
{
    /// <summary>
    /// File attribute bits Explorer passes with the path it asks an overlay about.
    /// </summary>
    [System.Flags]
    public enum FILE_ATTRIBUTE : uint
    {
        FILE_ATTRIBUTE_READONLY = 0x00000001,
        FILE_ATTRIBUTE_HIDDEN = 0x00000002,
        FILE_ATTRIBUTE_SYSTEM = 0x00000004,
        FILE_ATTRIBUTE_DIRECTORY = 0x00000010,
        FILE_ATTRIBUTE_ARCHIVE = 0x00000020,
        FILE_ATTRIBUTE_NORMAL = 0x00000080,
        FILE_ATTRIBUTE_SPARSE_FILE = 0x00000200,
        FILE_ATTRIBUTE_OFFLINE = 0x00001000
    }

    /// <summary>
    /// IShellIconOverlayIdentifier: IsMemberOf answers S_OK (0) to show the overlay and S_FALSE (1)
    /// not to; GetOverlayInfo names the icon file Explorer draws.
    /// </summary>
    public interface IShellIconOverlayIdentifier
    {
        int IsMemberOf(string path, FILE_ATTRIBUTE attributes);
        int GetOverlayInfo(out string iconFile, out int iconIndex);
        int GetPriority(out int priority);
    }

    /// <summary>
    /// IShellExtInit: Explorer hands the extension the selected items before it asks for the menu.
    /// </summary>
    public interface IShellExtInit
    {
        void Initialize(IEnumerable<string> selectedItemPaths);
    }

    /// <summary>
    /// IContextMenu: QueryContextMenu gives the menu whose items Explorer merges into its own (null
    /// when the extension declines); InvokeCommand runs the item at a command offset, counting the
    /// menu's items depth first.
    /// </summary>
    public interface IContextMenu
    {
        ContextMenuStrip QueryContextMenu(int indexMenu);
        void InvokeCommand(int commandOffset);
    }
}
