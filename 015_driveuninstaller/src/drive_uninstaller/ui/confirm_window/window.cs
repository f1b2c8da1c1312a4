using System.Collections.Generic;

namespace drive_uninstaller.ui.confirm_window
{
    /// <summary>
    /// The confirm dialog calls of uninstall.cs, shown with install.exe's confirm window.
    /// inner_window reuses the dialog already open; title_imagepath and cancel have nothing to set
    /// in that window, whose closing always sends the cancel parameters.
    /// </summary>
    static class window
    {
        public static loader.dialog_instance show_confirm_dialog_with_cancel(string title, string messageSubject, string messageBody, bool displaySpinner = false, bool inner_window = false)
        {
            return drive_installer.ui.confirm_window.window.show_confirm_dialog_with_cancel(title, messageSubject, messageBody, displaySpinner, null, inner_window);
        }

        public static loader.dialog_instance show_confirm_dialog(string title, string bodyMain, string bodySub, string button1content, string button2content, bool inner_window, bool hide_button2, Dictionary<string, object> continueParameters, Dictionary<string, object> cancelParameters, string title_imagepath = null, bool cancel = true)
        {
            return drive_installer.ui.confirm_window.window.show_confirm_dialog(title, bodyMain, bodySub, button1content, button2content, !hide_button2, false, continueParameters, cancelParameters, null, inner_window);
        }
    }
}
