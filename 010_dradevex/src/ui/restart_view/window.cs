/*
 * Opens, refreshes and closes the restart-after-update dialog and reacts to the buttons the user
 * presses in it. show_restart_dialog builds a model with text, visibility states and two request
 * contexts. It asks the loader to close any existing restart_view dialog, then to open a new one,
 * which reaches open here. open creates the dialog on the UI dispatcher, records its id and
 * subscribes view_dispatch to it. view_dispatch then routes each request string, reached through
 * the contexts, on a thread-pool task to close, restart or forward.
 */
using System.Collections.Generic;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Threading;
using dradevex;

namespace dradevex.ui.restart_view
{
    internal class window
    {
        public restart restart_dialog;

        /// <summary>
        /// Stays 0 until open records the dialog's id; get_dialog_id treats 0 as "no dialog".
        /// </summary>
        private int current_window_dialog_id;
        /// <summary>
        /// Static, so it is shared by every window instance; the cancel and user-closed requests
        /// set it to false.
        /// </summary>
        public static bool display_update_required_dialog = true;

        public static loader.dialog_instance show_restart_dialog()
        {
            Dictionary<string, object> continue_context = new Dictionary<string, object>();
            continue_context.Add("request", "view.restart.event.restart");
            Dictionary<string, object> cancel_context = new Dictionary<string, object>();
            cancel_context.Add("request", "view.restart.event.cancel");

            Dictionary<string, object> model = new Dictionary<string, object>();
            model.Add("title", $"{Product.Package.BuildConfig.welderix_dist_build_product_name} Update");
            model.Add("messageSubject", "/RunBoldUpdate Completed/RunNormal");
            model.Add("messageBody", $"{Product.Package.BuildConfig.welderix_dist_build_product_name} has been updated.  Your computer needs to be restarted to complete the update.");
            model.Add("continueButton", "Restart");
            model.Add("cancelButton", "Cancel");
            model.Add("cancelButtonVisible", "Visible");
            model.Add("spinnerVisible", "Collapsed");
            model.Add("confirmContext", continue_context);
            model.Add("cancelContext", cancel_context);

            int current_dialog_id = 0;
            // If a restart_view dialog already exists, it is closed without exiting, and the
            // thread waits 300 ms before opening the new one.
            if ( loader.Instance.get_dialog_id("restart_view", "restart_view", out current_dialog_id) == true )
            {
                loader.Instance.close_no_exit(current_dialog_id);
                Thread.Sleep(300);
            }
            
            return loader.Instance.open("restart_view", model);
        }

		public event view_dispatch_delegate_handler view_dispatch_event;
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);

        public window(loader.view_dispatch_delegate_handler view_dispatch_handler)
        {
            restart_dialog = null;
            current_window_dialog_id = 0;
            initialize(view_dispatch_handler);
        }

        ~window()
        {
        }

        public void initialize(loader.view_dispatch_delegate_handler view_dispatch_handler)
        {
			// Wraps the loader's handler so that requests view_dispatch does not recognise are
			// forwarded to the loader.
			view_dispatch_event += new view_dispatch_delegate_handler(view_dispatch_handler.Invoke);
        }

        private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters)
        {
            // The request key is read before Task.Run, so a missing key throws a
            // KeyNotFoundException on the caller's thread rather than inside the task.
            string request = (string)parameters["request"];

            // The switch runs on a thread-pool task; the close calls below go back to the UI
            // thread through Dispatcher.Invoke.
            System.Threading.Tasks.Task.Run(() => { 
                switch (request)
                {
                    case "view.restart.event.cancel":
                        view_close_no_exit();
                        display_update_required_dialog = false;
                        break;
                    // Logs, restarts through handlers.Update.restart, logs again, then quits, in
                    // that order.
                    case "view.restart.event.restart":
                        ((InstallerCommon.Logger)App.runtime.services["logger"]).log($"User performing a system restart to update.");
                        handlers.Update.restart();
                        ((InstallerCommon.Logger)App.runtime.services["logger"]).log($"Auto update application exiting.");
                        handlers.Update.quit();
                        break;
                    case "view.restart.event.user.closed.dialog":
                        display_update_required_dialog = false;
                        break;
                    default:
                        // Any other request goes to the loader's handler registered in initialize.
                        view_dispatch_event(window_name, view_name, parameters);
                        break;
                }
            });
        }

        public bool allow_multiple_windows(Dictionary<string, object> model)
        {
            return false;
        }

        public bool get_dialog_id(string view_name, out int dialog_id)
        {
            dialog_id = current_window_dialog_id;
            if (dialog_id == 0)
                return false;

            return true;
        }

        public bool view_close()
        {
            // Dispatcher.Invoke blocks the caller until the UI thread has closed the dialog, so
            // true is returned only after the close.
            App.Current.Dispatcher.Invoke(() => { 
                restart_dialog.Close();
            });
            return true;
        }

        public bool view_close_no_exit()
        {
            App.Current.Dispatcher.Invoke(() => {
                // The flag is set before Close, so it is already true when the dialog runs its
                // closing logic.
                restart_dialog.event_processed = true;
                restart_dialog.Close();
            });
            return true;
        }

        public loader.dialog_instance open(loader.dialog_instance instance, Dictionary<string, object> model)
        {
            // Installs this window's close methods on the instance, so the loader can close the
            // dialog through it.
            instance.view_close = new loader.view_close_delegate(view_close);
            instance.view_close_no_exit = new loader.view_close_no_exit_delegate(view_close_no_exit);

            App.Current.Dispatcher.Invoke(() => {
                restart_dialog = new ui.restart_view.restart(instance);
                current_window_dialog_id = restart_dialog.dialog_instance.dialog_id;

                restart_dialog.view_dispatch_event += view_dispatch;
                // Each of the nine model keys must be present with the cast type, or the indexer
                // or the cast throws inside the dispatcher call.
                restart_dialog.SetModel((string)model["title"],
                    (string)model["messageBody"],
                    (string)model["messageSubject"],
                    (string)model["cancelButtonVisible"],
                    (string)model["continueButton"],
                    (string)model["cancelButton"],
                    (Dictionary<string, object>)model["confirmContext"],
                    (Dictionary<string, object>)model["cancelContext"],
                    (string)model["spinnerVisible"]);

                restart_dialog.Show();
            });
            
            return instance;
        }

        public loader.dialog_instance update(loader.dialog_instance instance, Dictionary<string, object> patch_model)
        {
            App.Current.Dispatcher.Invoke(() => {
                // Re-applies a full model to the existing dialog; a patch must carry all nine
                // keys, not only the changed ones.
                restart_dialog.SetModel((string)patch_model["title"],
                    (string)patch_model["messageBody"],
                    (string)patch_model["messageSubject"],
                    (string)patch_model["cancelButtonVisible"],
                    (string)patch_model["continueButton"],
                        (string)patch_model["cancelButton"],
                    (Dictionary<string, object>)patch_model["confirmContext"],
                    (Dictionary<string, object>)patch_model["cancelContext"],
                    (string)patch_model["spinnerVisible"]);
            });
            
            return instance;
        }
    }
}
