/*
 * Drives the install-update dialog. The static show_install_dialog builds a model and asks the
 * loader singleton to open "install_view", closing any existing one first. open then creates the
 * install window on the UI dispatcher, fills it through SetModel and subscribes view_dispatch to
 * its events. view_dispatch handles the cancel, install and closed-dialog requests on a background
 * task and passes every other request to the handler registered in initialize. Close operations
 * are marshalled back onto the UI thread with Dispatcher.Invoke.
 */
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System;
using dradevex.handlers;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using InstallerCommon;

namespace dradevex.ui.install_view
{
    class window
    {
        /// <summary>
        /// The dialog id is reset to 0 before registering, because 0 is the value get_dialog_id
        /// treats as "no dialog".
        /// </summary>
        public window(loader.view_dispatch_delegate_handler view_dispatch_handler)
        {
            install_dialog = null;
            current_window_dialog_id = 0;

            initialize(view_dispatch_handler);
        }

        ~window()
        {

        }

        public void initialize(loader.view_dispatch_delegate_handler view_dispatch_handler)
        {
            // Wraps the loader's delegate in this class's delegate type through its Invoke method.
            // Each call to initialize adds one more subscription.
            this.view_dispatch_event += new view_dispatch_delegate_handler(view_dispatch_handler.Invoke);
        }

        public delegate void view_dispatch_delegate_handler(string window_name, string view_name,
            Dictionary<string, object> parameters);
        public event view_dispatch_delegate_handler view_dispatch_event;
        public install install_dialog;
        /// <summary>
        /// Set in open from the created window's dialog instance.
        /// </summary>
        private int current_window_dialog_id;

        /// <summary>
        /// Static, so it is shared by every window instance. It starts true and is set false when
        /// the user cancels or closes the dialog.
        /// </summary>
        public static bool display_update_required_dialog = true;

        private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters)
        {
            // The cast and lookup run on the calling thread. A parameters dictionary without
            // "request" throws here, before any task starts.
            var request = (string)parameters["request"];
            
            // Runs on the thread pool so the dialog's event returns at once. Any UI work reached
            // from here must go through the dispatcher, as the close methods do.
            Task.Run(() => {
                switch (request)
                {
                    case "view.install.event.cancel":
                        {
                            ((Logger)App.runtime.services["logger"]).log(string.Format("User cancelled installing major update."));
                            // The window is closed before the flag is cleared.
                            view_close_no_exit();
                            display_update_required_dialog = false;
                        }   break;
                    case "view.install.event.user.install":
                        {
                            ((Logger)App.runtime.services["logger"]).log(string.Format("User performing major update."));
                            // Installs and then quits. The second log line is written only after
                            // install_major_update returns.
                            Update.install_major_update();
                            ((Logger)App.runtime.services["logger"]).log(string.Format("Auto update application exiting."));
                            Update.quit();
                        }   break;
                    // The window is already closing here, so only the flag is cleared and no close
                    // call is made.
                    case "view.install.event.user.closed.dialog":
                        {
                            ((Logger)App.runtime.services["logger"]).log(string.Format("User cancelled installing major update."));
                            display_update_required_dialog = false;
                        }   break;
                    default:
                        {
                            // Unrecognised requests reach the handler registered in initialize
                            // with their original arguments.
                            view_dispatch_event(window_name, view_name, parameters);
                        }   break;
                }
            });
        }

        /// <summary>
        /// The model is not read; the answer is false for every input.
        /// </summary>
        public bool allow_multiple_windows(Dictionary<string, object> model)
        {
            return false;
        }

        /// <summary>
        /// Returns false while the id is 0, that is, before open has run. For example, after an
        /// open that produced dialog id 3, it yields 3 and true. view_name is not used.
        /// </summary>
        public bool get_dialog_id(string view_name, out int dialog_id)
        {
            dialog_id = current_window_dialog_id;

            if (dialog_id == 0)
                return false;

            return true;
        }

        public bool view_close()
        {          
            // Dispatcher.Invoke blocks until Close has run on the UI thread, so the caller sees
            // the window closed when this returns.
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                install_dialog.Close();
            }));
        
            return true;
        }

        public bool view_close_no_exit()
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                // Setting event_processed before Close is the only difference from view_close.
                install_dialog.event_processed = true;
                install_dialog.Close();
            }));

            return true;
        }

        /// <summary>
        /// Static, so it works through loader.Instance rather than through a window instance.
        /// </summary>
        public static loader.dialog_instance show_install_dialog()
        {
            var confirm = new Dictionary<string, object>();
            // These request strings are the ones view_dispatch matches in its switch.
            confirm.Add("request", "view.install.event.user.install");

            var cancel = new Dictionary<string, object>();
            cancel.Add("request", "view.install.event.cancel");

            var parameters = new Dictionary<string, object>();

            parameters.Add("title", string.Format("{0} Update", Product.Package.BuildConfig.welderix_dist_build_product_name));
            parameters.Add("messageSubject", "/RunBoldUpdate Available (Requires Admin Permission)/RunNormal");
            parameters.Add("messageBody", string.Format("You will need system administrator privileges to install this update. If your Windows user is not an admin for this computer, please contact an admin before installing the update.", Product.Package.BuildConfig.welderix_dist_build_product_name));

            parameters.Add("continueButton", "Install");
            parameters.Add("cancelButton", "Cancel");
            parameters.Add("cancelButtonVisible", "Visible");
            parameters.Add("spinnerVisible", "Collapsed");

            parameters.Add("confirmContext", confirm);
            parameters.Add("cancelContext", cancel);

            int install_dialog_id;
            // An already open install dialog is closed without exit. The calling thread then
            // sleeps 300 ms before the new dialog is opened.
            if (loader.Instance.get_dialog_id("install_view", "install_view", out install_dialog_id)) {
                loader.Instance.close_no_exit(install_dialog_id);
                System.Threading.Thread.Sleep(300);
            }

            return loader.Instance.open("install_view", parameters);
        }

        public loader.dialog_instance open(loader.dialog_instance instance,
            Dictionary<string, object> model)
        {
            // Gives the loader close callbacks bound to this window, which act on install_dialog.
            instance.view_close = this.view_close;
            instance.view_close_no_exit = this.view_close_no_exit;

            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                install_dialog = new install(instance);
                current_window_dialog_id = install_dialog.dialog_instance.dialog_id;
                // Requests raised by the window come back into view_dispatch.
                install_dialog.view_dispatch_event += view_dispatch;
             
                // The model must hold all nine keys with the cast types. A missing key or wrong
                // type throws inside Invoke, and Show is not reached.
                install_dialog.SetModel((string)model["title"],
                    (string)model["messageBody"],
                    (string)model["messageSubject"],
                    (string)model["cancelButtonVisible"],
                    (string)model["continueButton"],
                    (string)model["cancelButton"],
                    (Dictionary<string, object>)model["confirmContext"],
                    (Dictionary<string, object>)model["cancelContext"],
                    (string)model["spinnerVisible"]);
                // Show is non-modal, so Invoke returns as soon as the window is displayed.
                install_dialog.Show();
            }));

            return instance;
        }

        /// <summary>
        /// Needs the same nine keys as open, so a patch must carry the full model. It reuses
        /// install_dialog, which is null until open has run.
        /// </summary>
        public loader.dialog_instance update(loader.dialog_instance instance, Dictionary<string, object> patch_model)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                install_dialog.SetModel((string)patch_model["title"],
                    (string)patch_model["messageBody"],
                    (string)patch_model["messageSubject"],
                    (string)patch_model["cancelButtonVisible"],
                    (string)patch_model["continueButton"],
                    (string)patch_model["cancelButton"],
                    (Dictionary<string, object>)patch_model["confirmContext"],
                    (Dictionary<string, object>)patch_model["cancelContext"],
                    (string)patch_model["spinnerVisible"]);
            }));

            return instance;
        }
    }    
}
