// Stand-in for the SharpShell shell-extension framework (not served by any package registry here):
// the base class of an icon-overlay handler. Explorer calls IShellIconOverlayIdentifier; the base
// turns those calls into the three methods a handler overrides.
using System;
using System.Drawing;
using System.IO;
using SharpShell.Interop;

namespace SharpShell.SharpIconOverlayHandler
{
    public abstract class SharpIconOverlayHandler : IShellIconOverlayIdentifier
    {
        protected abstract bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes);
        protected abstract Icon GetOverlayIcon();
        protected abstract int GetPriority();

        private string overlayIconFile = null;

        int IShellIconOverlayIdentifier.IsMemberOf(string path, FILE_ATTRIBUTE attributes)
        {
            try
            {
                return CanShowOverlay(path, attributes) ? 0 : 1;
            }
            catch (Exception)
            {
                // an extension failure must not reach Explorer: no overlay
                return 1;
            }
        }

        /// <summary>
        /// Explorer draws overlays from an icon file, so the handler's icon is saved once to a
        /// file in the temp folder. No icon gives an empty file name.
        /// </summary>
        int IShellIconOverlayIdentifier.GetOverlayInfo(out string iconFile, out int iconIndex)
        {
            iconIndex = 0;
            if (overlayIconFile == null)
            {
                Icon icon = GetOverlayIcon();
                if (icon != null)
                {
                    string file = Path.Combine(Path.GetTempPath(), GetType().FullName + ".ico");
                    using (FileStream stream = File.Create(file))
                        icon.Save(stream);
                    overlayIconFile = file;
                }
            }
            iconFile = overlayIconFile ?? "";
            return 0;
        }

        int IShellIconOverlayIdentifier.GetPriority(out int priority)
        {
            priority = GetPriority();
            return 0;
        }
    }
}
