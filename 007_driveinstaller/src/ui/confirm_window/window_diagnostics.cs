using System.Collections.Generic;

namespace drive_installer.ui.confirm_window
{
    partial class window
    {
        /// <summary>
        /// The launch error dialog: Diagnostics sends view "diagnostics" of the launch window with
        /// the diagnostics program's path; Exit and closing the window end the launcher.
        /// </summary>
        public static loader.dialog_instance show_confirm_dialog_with_diagnostics(string diagnostics_path, string title, string messageSubject, string messageBody, bool displaySpinner = false, loader.dialog_instance instance = null, bool use_existing_dialog = true)
        {
            var continueParameters = new Dictionary<string, object>();
            continueParameters.Add("path", diagnostics_path);

            var confirmContext = new Dictionary<string, object>();
            confirmContext.Add("continueWindow", "launch_window");
            confirmContext.Add("continueView", "diagnostics");
            confirmContext.Add("continueParameters", continueParameters);

            var cancelParameters = new Dictionary<string, object>();
            cancelParameters.Add("request", "exit");

            var cancelContext = new Dictionary<string, object>();
            cancelContext.Add("cancelWindow", "exit");
            cancelContext.Add("cancelView", "exit");
            cancelContext.Add("cancelParameters", cancelParameters);

            return show_confirm_dialog(title, messageSubject, messageBody, "Diagnostics", "Exit", true, displaySpinner, confirmContext, cancelContext, instance, use_existing_dialog);
        }
    }
}
