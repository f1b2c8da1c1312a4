using static ShellExtension.ui.loader;

namespace ShellExtension.ui.error_window
{
    /// <summary>
    /// Error dialogs are confirm dialogs (open, update) under their own window name.
    /// </summary>
    class window : confirm_window.window
    {
        public window(view_dispatch_delegate_handler view_dispatch_handler) : base(view_dispatch_handler)
        {
        }
    }
}
