using System.Windows;

namespace drive_installer.ui.app_session_window
{
    /// <summary>
    /// The window that lives for the whole run and is never shown. lifecycle.request_exit closes
    /// it, and closing it ends the application.
    /// </summary>
    public class app_session_window : Window
    {
        public app_session_window()
        {
            ShowInTaskbar = false;
            Closed += (sender, e) => Application.Current.Shutdown();
        }
    }
}
