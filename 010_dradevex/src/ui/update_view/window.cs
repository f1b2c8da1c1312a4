/*
 * Drives the single update dialog of the updater and routes the requests its dialogs send back.
 * Static helpers build model dictionaries holding a title, message, button labels, visibility
 * words and confirm/cancel contexts, each context carrying a "request" key, then ask the loader
 * singleton to open, patch or replace the "update_view" dialog. The instance methods open, update,
 * view_close and view_close_no_exit act on one WPF window, always through the application
 * dispatcher. view_dispatch moves every request onto a pool task and switches on its request
 * string to check status, download and install, close, retry or quit. download_in_progress is the
 * flag shared between the install path and the progress-polling thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using welderix.framework;
using dradevex.ui.status_view;
using dradevex.ui.update_view;
using dradevex.ui.install_view;
using dradevex.handlers;
using dradevex.ui.progress_view;
using System.Windows;
using System.Threading.Tasks;
using InstallerCommon;

namespace dradevex.ui.update_view {
    class window {
        /// <summary>
        /// The one WPF window this instance drives. It is replaced on each open and stays null
        /// until then, so view_close, view_close_no_exit and update all require open to have run
        /// first.
        /// </summary>
        public update update_dialog;
        /// <summary>
        /// Zero means no dialog has been opened. open sets it from the new dialog's instance, and
        /// nothing in this class resets it after a close.
        /// </summary>
        private int current_window_dialog_id;
        /// <summary>
        /// Written by _view_status_event_install and read by the polling thread that get_progress
        /// starts; that thread loops only while this flag is true.
        /// </summary>
        private bool download_in_progress;

        public static void show_install_dialog() {
            // Does nothing at all while the install view's flag is false, so callers such as
            // driver_major_update and the MajorUpgrade branches can end up showing no dialog.
            if( !install_view.window.display_update_required_dialog) return;
            // Every open dialog is closed first, so the install dialog replaces whatever was on
            // screen.
            loader.Instance.close_dialogs();
            loader.dialog_instance dialog = dradevex.ui.install_view.window.show_install_dialog();
        }

        public static void show_progress_dialog() {
            loader.Instance.close_dialogs();
            loader.dialog_instance dialog = dradevex.ui.progress_view.window.show_progress_dialog();
        }

        public static void show_status_dialog() {
            loader.Instance.close_dialogs();
            loader.dialog_instance dialog = dradevex.ui.status_view.window.show_status_dialog();
        }

        /// <summary>
        /// Retry sends "view.update.event.error.retry", which reopens the status dialog, and Cancel
        /// sends "view.update.event.cancel", which closes this window without exiting. No
        /// continueButtonVisible entry is given, so open adds "Visible".
        /// </summary>
        public static loader.dialog_instance show_update_error_dialog(string subject, string body) {
            Dictionary<string, object> retry_context = new Dictionary<string, object> {
                {"request", "view.update.event.error.retry" }, //dradevex.ui.update_view.window.view_dispatch
            };
            Dictionary<string, object> cancel_context = new Dictionary<string, object> {
                {"request", "view.update.event.cancel" }, //dradevex.ui.update_view.window.view_dispatch
            };
            Dictionary<string, object> model = new Dictionary<string, object> {
                { "title", string.Format("{0} Update", Product.Package.BuildConfig.welderix_dist_build_product_name) },
                { "messageSubject", subject },
                { "messageBody", body },
                { "continueButton", "Retry" },
                { "cancelButton", "Cancel" },
                { "cancelButtonVisible", "Visible" },
                { "spinnerVisible", "Collapsed"},
                {"confirmContext", retry_context},
                {"cancelContext", cancel_context},
            };

            //if a dialog with this name is already present, close it without exiting...
            int dialog_id;
            // The existing update dialog is closed without ending the app, and there is a 300 ms
            // pause before the replacement opens; the returned instance is the new dialog, not the
            // old one.
            if (loader.Instance.get_dialog_id("update_view", "update_view", out dialog_id)) {
                loader.Instance.close_no_exit(dialog_id);
                System.Threading.Thread.Sleep(300);
            }

            //open the new dialog...
            return loader.Instance.open("update_view", model);
        }

        /// <summary>
        /// Both buttons are collapsed and the spinner is shown, so the user has nothing to click
        /// while the install runs; both contexts still map to the cancel request.
        /// </summary>
        public static void show_update_processing_dialog() {
            Dictionary<string, object> cancel_context = new Dictionary<string, object>
            {
                {"request", "view.update.event.cancel" }, //dradevex.ui.update_view.window.view_dispatch
            };
            Dictionary<string, object> confirm_context = new Dictionary<string, object>
            {
                {"request", "view.update.event.cancel" }, //dradevex.ui.update_view.window.view_dispatch
            };
            Dictionary<string, object> model = new Dictionary<string, object> {
                { "title", string.Format("{0} Update", Product.Package.BuildConfig.welderix_dist_build_product_name) },
                { "messageSubject", "/RunBoldInstalling Update/RunNormal" },
                { "messageBody", "The update is being installed." },
                { "continueButton", "" },
                { "continueButtonVisible", "Collapsed" },
                { "cancelButton", "" },
                { "cancelButtonVisible", "Collapsed" },
                { "spinnerVisible", "Visible"},
                {"confirmContext", confirm_context},
                {"cancelContext", cancel_context},
           };

            //if a dialog with this name is already present, update it ...otherwise create it  new...
            int dialog_id;
            // An existing update dialog is patched in place rather than closed, so no 300 ms gap
            // or flicker occurs, unlike the error helpers.
            if (loader.Instance.get_dialog_id("update_view", "update_view", out dialog_id)) {
                loader.Instance.update(dialog_id, model);
            } else {
                loader.Instance.open("update_view", model);
            }
        }

        /// <summary>
        /// The only visible button is labelled Exit, because cancel is collapsed. Both contexts
        /// send "view.update.event.exit.update", so either path logs and calls Update.quit.
        /// </summary>
        public static loader.dialog_instance show_update_restore_error_dialog(string subject, string body) {

            Dictionary<string, object> cancel_context = new Dictionary<string, object>
            {
                {"request", "view.update.event.exit.update" }, //dradevex.ui.update_view.window.view_dispatch
            };
            Dictionary<string, object> confirm_context = new Dictionary<string, object>
            {
                {"request", "view.update.event.exit.update" }, //dradevex.ui.update_view.window.view_dispatch
            };
            Dictionary<string, object> model = new Dictionary<string, object> {
                { "title", string.Format("{0} Update", Product.Package.BuildConfig.welderix_dist_build_product_name) },
                { "messageSubject", subject },
                { "messageBody", body },
                { "continueButton", "Exit" },
                { "cancelButton", "Cancel" },
                { "cancelButtonVisible", "Collapsed" },
                { "spinnerVisible", "Collapsed"},
                {"confirmContext", confirm_context},
                {"cancelContext", cancel_context},
            };

            //if a dialog with this name is already present, close it without exiting...
            int dialog_id;
            if (loader.Instance.get_dialog_id("update_view", "update_view", out dialog_id)) {
                loader.Instance.close_no_exit(dialog_id);
                System.Threading.Thread.Sleep(300);
            }

            //open the new dialog...
            return loader.Instance.open("update_view", model);
        }

        #region shared methods

        /// <summary>
        /// Forwards to show_install_dialog, so it is a no-op whenever that method's install-view
        /// flag is false.
        /// </summary>
        public static void driver_major_update() {
            show_install_dialog();
        }
        #endregion


        #region startup
        /// <summary>
        /// Subscribes the caller's handler to view_dispatch_event and exposes this instance's own
        /// view_dispatch through child_view_dispatch_delegate, so child dialogs can route requests
        /// back here.
        /// </summary>
        public window(loader.view_dispatch_delegate_handler view_dispatch_handler) {
            update_dialog = null;
            current_window_dialog_id = 0;
            initialize(view_dispatch_handler);
            child_view_dispatch_delegate = new loader.view_dispatch_delegate_handler(view_dispatch);
        }

        ~window() {
        }

        /// <summary>
        /// Uses +=, so calling this again after the constructor subscribes the same handler a
        /// second time.
        /// </summary>
        public void initialize(loader.view_dispatch_delegate_handler view_dispatch_handler) {
            view_dispatch_event += new view_dispatch_delegate_handler(view_dispatch_handler);
        }
        #endregion

        //the main event receiver for window events...
        public loader.view_dispatch_delegate_handler child_view_dispatch_delegate = null;
        /// <summary>
        /// The request is read on the caller's thread before the task starts. A missing "request"
        /// key throws KeyNotFoundException and a non-string value throws InvalidCastException, both
        /// to the sender. Everything after that runs on a thread-pool task, so the caller returns
        /// at once and exceptions inside the switch are not reported back to it.
        /// </summary>
        private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters) {
            string request = (string)parameters["request"]; //allow null reference to alert to error in calling code
            Task.Run(() => {
                    switch (request) {
                        case "view.progress.event.get_progress":
                            //run thread to provide update to progress control
                            ThreadStart ts = () => {
                                // Polls Update.get_progress every 100 ms and pushes it to the
                                // progress dialog. If download_in_progress is already false when
                                // the thread starts, the loop ends without a single update.
                                while (download_in_progress) {
                                    int progress = dradevex.handlers.Update.get_progress();
                                    dradevex.ui.progress_view.window.update_progress_dialog(progress);
                                    Thread.Sleep(100);
                                }
                            };
                            Thread t = new Thread(ts);
                            // Marked as a background thread, so a still-running poll does not keep
                            // the process alive after the foreground threads end.
                            t.IsBackground = true;
                            t.Start();
                            break;
                        case "view.status.event.check":
                            this._view_status_event_check();
                            break;
                        case "view.status.event.user.update":
                            this._view_status_event_install();
                            break;
                        case "view.update.event.cancel":
                            this.view_close_no_exit();
                            break;
                        case "view.update.event.user.closed.dialog":
                            // user clicked on close button...do nothing...
                            break;
                        case "view.update.event.error.retry":
                            // A retry goes back to the start of the flow: all dialogs close and
                            // the status dialog reopens rather than repeating the failed step.
                            show_status_dialog();
                            break;
                        case "view.update.event.exit.update":
                            ((Logger)App.runtime.services["logger"]).log(string.Format("Auto update application exiting."));
                            dradevex.handlers.Update.quit();
                            break;
                        default:
                            // Debug.Assert only acts in debug builds; in a release build an
                            // unrecognised request string is silently ignored.
                            System.Diagnostics.Debug.Assert(false);
                            break;
                    }
            });
        }

        /// <summary>
        /// Asks Update.get_status(true) for the update state, waits one second, then rewrites the
        /// open status_view dialog to show the result. An UpdateException replaces everything with
        /// the retry error dialog.
        /// </summary>
        public void _view_status_event_check() {
            //check to see if an update is awailable...
            try{
                System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
                stopwatch.Start();

                dradevex.handlers.Update.UpdateState updateState = dradevex.handlers.Update.get_status(true);

                // A fixed one-second pause between the status query and any dialog change.
                Thread.Sleep(1000);


                //if there is an update...
                if (updateState.updateInstallState != dradevex.handlers.Update.UpdateState.UpdateInstallState.NoUpgrade) {
                    int dialog_id;
                    // The result is applied only if a status_view dialog is still open; otherwise
                    // it is dropped without any message.
                    if (loader.Instance.get_dialog_id("status_view", "status_view", out dialog_id)) {

                        // Example: MajorUpgrade with downloadPending false goes to the install
                        // dialog; MajorUpgrade with downloadPending true, or any other state but
                        // NoUpgrade, falls into the else branch and offers "Install Update".
                        if (!updateState.downloadPending && updateState.updateInstallState == dradevex.handlers.Update.UpdateState.UpdateInstallState.MajorUpgrade) {
                            //do the processing in the install control...
                            show_install_dialog();
                        } else {
                            Dictionary<string, object> confirmContext = new Dictionary<string, object> {
                                { "request", "view.status.event.user.update" },
                            };
                            Dictionary<string, object> cancelContext = new Dictionary<string, object> {
                                { "request", "view.status.event.cancel" },
                            };

                            Dictionary<string, object> model = new Dictionary<string, object> {
                                { "title", string.Format("{0} Update", Product.Package.BuildConfig.welderix_dist_build_product_name) },
                                { "messageSubject", "/RunBoldA newer version is available!/RunNormal" },
                                { "messageBody", string.Format("Please update right away for the best possible experience.") },
                                { "continueButton", "Install Update"  },
                                { "cancelButton", "Close" },
                                { "cancelButtonVisible", "Visible" },
                                { "spinnerVisible", "Collapsed"},
                                {"confirmContext", confirmContext},
                                {"cancelContext", cancelContext}
                            };

                            //patch the dialog...
                            loader.Instance.update(dialog_id, model);
                        }
                    }
                } else {
                    int dialog_id;
                    // there are no updates
                    if (loader.Instance.get_dialog_id("status_view", "status_view", out dialog_id)) {
                        Dictionary<string, object> confirmContext = new Dictionary<string, object> {
                            { "request", "view.status.event.cancel" },
                        };
                        Dictionary<string, object> cancelContext = new Dictionary<string, object> {
                            { "request", "view.status.event.cancel" },
                        };
                        // Both contexts send the same cancel request, and the cancel button is
                        // collapsed, so only a single Close button shows.
                        Dictionary<string, object> model = new Dictionary<string, object> {
                            { "title", string.Format("{0} Update", Product.Package.BuildConfig.welderix_dist_build_product_name) },
                            { "messageSubject", "/RunBoldNo Updates Available/RunNormal" },
                            { "messageBody", string.Format("You have the latest version installed.") },
                            { "continueButton", "Close" },
                            { "cancelButton", "Close" },
                            { "cancelButtonVisible", "Collapsed" },
                            { "spinnerVisible", "Collapsed"},
                            {"confirmContext", confirmContext},
                            {"cancelContext", cancelContext}
                        };

                        loader.Instance.update(dialog_id, model);
                    }
                }

            } catch(dradevex.handlers.Update.UpdateException e) {
                //close the other dialog..
                loader.Instance.close_dialogs();

                //re-open a new dialog displaying the error with a retry button...
                string message = "/RunBoldError Getting the Update Status/RunNormal";
                // The exception text is shown to the user unchanged as the dialog body.
                string body = e.Message;
                show_update_error_dialog(message, body);
            }
        }

        /// <summary>
        /// Sets download_in_progress, shows the progress dialog, downloads, clears the flag, then
        /// re-reads the status with get_status(false). A MajorUpgrade goes to the install dialog;
        /// anything else is installed silently through Update.update and then followed by
        /// Update.quit. Each failure type maps to its own error dialog.
        /// </summary>
        public void _view_status_event_install() {
            try {
                try {
                    // start pumping status updates to the user, and install in the background
                    download_in_progress = true;
                    show_progress_dialog();

                    //download the update...
                    dradevex.handlers.Update.download_update();
                    // Cleared right after the download so the polling thread stops before the
                    // status and install steps.
                    download_in_progress = false;

                    dradevex.handlers.Update.UpdateState status = dradevex.handlers.Update.get_status(false);

                    // check before install to see if we will need elevation
                    if (status.updateInstallState == dradevex.handlers.Update.UpdateState.UpdateInstallState.MajorUpgrade) {
                        // show the install dialog, letting the user know that the install will require elevation
                        show_install_dialog();
                    } else {
                        //close the update control...
                        loader.Instance.close_dialogs();

                        // show progress dialog
                        show_update_processing_dialog();

                        // we should be able to install silently
                        dradevex.handlers.Update.update();

                        //now that an update has been installed, close the app
                        dradevex.handlers.Update.quit();
                    }
                } catch (dradevex.handlers.Update.UpdateException e) {
                    //close the update control...
                    loader.Instance.close_dialogs();

                    //re-open a new dialog displaying the error with a retry button...
                    string message = "/RunBoldError Downloading the Update/RunNormal";
                    string body = e.Message;
                    show_update_error_dialog(message, body);
                } catch (dradevex.handlers.Update.RestartException) {
                    ((Logger)App.runtime.services["logger"]).log(string.Format("Error restarting applications after auto-update. Starting launch.exe to launch prior version."));

                    // On false, neither version is running, so the retry error dialog stays up and
                    // the updater process keeps running.
                    if (!dradevex.handlers.Update.start_launcher()) {
                        ((Logger)App.runtime.services["logger"]).log(string.Format("Restart error when upgrading. Unable to restart to launch prior version of the applications."));
                        ((Logger)App.runtime.services["logger"]).log("updater process will remain running.");

                        //close the update control...
                        loader.Instance.close_dialogs();

                        string message = "/RunBoldError Restarting the New Update/RunNormal";
                        string body = string.Format("The new update could not be started.  The prior version could not be restarted. Please restart your computer.");
                        //re-open a new dialog displaying the error with a retry button...
                        show_update_error_dialog(message, body);
                        return;
                    } else {
                        //close the update control...
                        loader.Instance.close_dialogs();

                        string message = "/RunBoldError Restarting the New Update/RunNormal";
                        string body = string.Format("The new update could not be started.  The prior version has been restored and is running.");
                        //re-open a new dialog displaying the error with an exit button...
                        show_update_restore_error_dialog(message, body);
                        return;
                    }
                } catch (Exception e) {
                    //close the update control...
                    loader.Instance.close_dialogs();

                    //re-open a new dialog displaying the error with a retry button...
                    string message = "/RunBoldError Downloading the Update/RunNormal";
                    string body = string.Format("Unexpected Error [{0}]", e.Message);
                    show_update_error_dialog(message, body);
                }
            } finally {
                // Runs on every path, including an exception thrown during the download, so the
                // polling thread always sees false and ends.
                download_in_progress = false;
            }
        }


        #region operational methods
        public bool allow_multiple_windows(Dictionary<string, object> model) {
            // Returns false whatever the model holds.
            return false;
        }

        /// <summary>
        /// view_name is ignored; the result reflects only the last opened dialog id, and false
        /// means zero.
        /// </summary>
        public bool get_dialog_id(string view_name, out int dialog_id) {
            dialog_id = current_window_dialog_id;
            if (dialog_id == 0) return false; else return true;
        }

        public bool view_close() {
            // Dispatcher.Invoke runs the close on the WPF UI thread and blocks the caller until it
            // finishes; update_dialog must be non-null.
            Application.Current.Dispatcher.Invoke(() => {
                update_dialog.Close();
            });
            return true;
        }

        public bool view_close_no_exit() {
            Application.Current.Dispatcher.Invoke(() => {
                // Differs from view_close only by setting event_processed on the window before
                // Close runs.
                update_dialog.event_processed = true;
                update_dialog.Close();
            });
            return true;
        }

        public loader.dialog_instance open(loader.dialog_instance instance, Dictionary<string, object> model) {
            // Adds a "Visible" default into the caller's own dictionary, so the model passed in is
            // changed by this call.
            if (!model.ContainsKey("continueButtonVisible")) model.Add("continueButtonVisible", "Visible");
            // Hooks this object's close methods onto the loader instance, so the loader's
            // close_no_exit lands in view_close_no_exit.
            instance.view_close = view_close;
            instance.view_close_no_exit = view_close_no_exit;
            Application.Current.Dispatcher.Invoke(() => {
                update_dialog = new update(instance);
                current_window_dialog_id = update_dialog.dialog_instance.dialog_id;
                // Subscribes view_dispatch so that button requests from this window come back into
                // the switch above.
                update_dialog.view_dispatch_event += new update.view_dispatch_delegate_handler(view_dispatch); // local events
                // Every key read here must be present or a KeyNotFoundException is thrown on the
                // UI thread. Note that messageBody is passed before messageSubject.
                update_dialog.SetModel((string)model["title"], (string)model["messageBody"], (string)model["messageSubject"], (string)model["continueButtonVisible"], (string)model["cancelButtonVisible"], (string)model["continueButton"], (string)model["cancelButton"], (Dictionary<string, object>)model["confirmContext"], (Dictionary<string, object>)model["cancelContext"], (string)model["spinnerVisible"]);
                update_dialog.Show();
            });
            return instance;
        }

        public loader.dialog_instance update(loader.dialog_instance instance, Dictionary<string, object> patch_model) {
            // Example: a patch without continueButtonVisible gets "Visible", so a button collapsed
            // by an earlier model reappears. A patch must also carry every key that SetModel
            // reads.
            if (!patch_model.ContainsKey("continueButtonVisible")) patch_model.Add("continueButtonVisible", "Visible");
            Application.Current.Dispatcher.Invoke(() => {
                // Re-applies the full model to the existing window; no new window is created and
                // current_window_dialog_id is left unchanged.
                update_dialog.SetModel((string)patch_model["title"], (string)patch_model["messageBody"], (string)patch_model["messageSubject"], (string)patch_model["continueButtonVisible"], (string)patch_model["cancelButtonVisible"], (string)patch_model["continueButton"], (string)patch_model["cancelButton"], (Dictionary<string, object>)patch_model["confirmContext"], (Dictionary<string, object>)patch_model["cancelContext"], (string)patch_model["spinnerVisible"]);
            });
            return instance;
        }

        #endregion operational methods

        #region event implementation
        /// <summary>
        /// Has the same parameter list as loader.view_dispatch_delegate_handler, so the handler
        /// given to the constructor can be wrapped in this type.
        /// </summary>
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
#pragma warning disable 67
        public event view_dispatch_delegate_handler view_dispatch_event;
#pragma warning restore 67

        #endregion event implementation
    }
}
