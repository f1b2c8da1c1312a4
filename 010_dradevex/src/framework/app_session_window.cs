using System.Windows;

namespace welderix.framework
{
    /// <summary>
    /// The application session: never shown; lifecycle.request_exit closes it, which ends the
    /// application whatever dialogs are still open.
    /// </summary>
    public class app_session_window : Window
    {
        public app_session_window()
        {
            Closed += (sender, e) => Application.Current.Shutdown();
        }
    }
}
