using System.Windows;

namespace teams.ui.app_session_window
{
    /// <summary>
    /// The application session: never shown; lifecycle.request_exit closes it, which ends the
    /// application whatever windows are still open.
    /// </summary>
    public class app_session_window : Window
    {
        public app_session_window()
        {
            Closed += (sender, e) => Application.Current.Shutdown();
        }
    }
}
