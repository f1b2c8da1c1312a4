namespace drive_repair.ui.app_session_window
{
    /// <summary>
    /// install.exe's session window (compiled in by link), named in this program's namespace.
    /// </summary>
    public class app_session_window : drive_installer.ui.app_session_window.app_session_window
    {
    }
}
