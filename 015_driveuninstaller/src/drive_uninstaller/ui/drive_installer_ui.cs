// uninstall.exe shows install.exe's dialogs (005_driveinstaller/src/drive_installer/ui, compiled in
// by link). These classes name them in this program's namespace; their members are the shared ones.

namespace drive_uninstaller.ui
{
    public class loader : drive_installer.ui.loader
    {
    }
}

namespace drive_uninstaller.ui.app_session_window
{
    public class app_session_window : drive_installer.ui.app_session_window.app_session_window
    {
    }
}
