/*
 * Drives the support diagnostics dialog through three states: a start prompt, a busy spinner, and
 * a final success, error or disk-full message. The static show_* methods each build a string-keyed
 * model holding the title, message, button labels and visibility, spinner visibility, and the
 * confirm/cancel contexts. They pass it to loader.Instance, either reopening or updating the
 * "diagnostics_view" dialog. The instance side keeps one diagnostic WPF window in verify_dialog:
 * open creates it on the UI dispatcher and routes its button events to view_dispatch, and update
 * reapplies a model to it. open must run before update or either close method, since those
 * dereference verify_dialog.
 */
using InstallerCommon;
using static support_diagnostics.ui.loader;
using Microsoft.Win32;
using Product.Package;
using support_diagnostics.handlers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace support_diagnostics.ui.diagnostics_view {
    class window {
        /// <summary>
        /// Null until open runs, so calling update, view_close or view_close_no_exit first throws a
        /// NullReferenceException on the dispatcher.
        /// </summary>
        public diagnostic verify_dialog;
        /// <summary>
        /// Zero means no window has been opened; get_dialog_id treats 0 as "no dialog". Nothing
        /// here resets it after a close.
        /// </summary>
        private int current_window_dialog_id;

        /// <summary>
        /// Start prompt: the confirm context sends the start request and the cancel context sends
        /// the exit request. Unlike the other show methods, it replaces an existing dialog instead
        /// of updating it, and returns the new dialog_instance.
        /// </summary>
        public static dialog_instance show_support_diagnostics_dialog() {
            var continue_model = new Dictionary<string, object>() { { "request", "view.diagnostic.event.start.diagnostics" } };
            var cancel_model = new Dictionary<string, object>() { { "request", "view.diagnostic.event.exit.diagnostics" } };
            var model = new Dictionary<string, object>() {
                { "title", string.Format("{0} Support Diagnostics", BuildConfig.welderix_dist_build_product_name) },
                { "messageSubject", string.Format("/RunBoldSupport Diagnostics/RunNormal") },
                { "messageBody", string.Format("Start the support diagnostics.") },
                { "continueButton", "Start Diagnostics" },
                { "cancelButton", "Exit" },
                { "cancelButtonVisible", "Visible" },
                { "spinnerVisible", "Collapsed" },
                { "confirmContext", continue_model },
                { "cancelContext", cancel_model }
            };
            
            // An existing dialog is closed without quitting, then the thread waits 300 ms before
            // the replacement is opened.
            if (loader.Instance.get_dialog_id("diagnostics_view", "diagnostics_view", out var dialog_id)) {
                loader.Instance.close_no_exit(dialog_id);
                System.Threading.Thread.Sleep(300);
            }

            var instance = loader.Instance.open("diagnostics_view", model);
            return instance;
        }

        /// <summary>
        /// Busy state: both buttons are Collapsed and the spinner is Visible while diagnostics run.
        /// The contexts are still supplied because SetModel casts every key unconditionally.
        /// </summary>
        public static void show_diagnostics_busy_dialog() {
            var continue_model = new Dictionary<string, object>() { { "request", "view.diagnostic.event.start.diagnostics" } };
            var cancel_model = new Dictionary<string, object>() { { "request", "view.diagnostic.event.exit.diagnostics" } };
            var model = new Dictionary<string, object>() {
                { "title", string.Format("{0} Support Diagnostics", BuildConfig.welderix_dist_build_product_name) },
                { "messageSubject", string.Format("/RunBoldSupport Diagnostics/RunNormal") },
                { "messageBody", string.Format("Support diagnostics is running.  This may take a little while to complete.") },
                { "continueButton", "Start Diagnostics" },
                { "continueButtonVisible", "Collapsed" },
                { "cancelButton", "Exit" },
                { "cancelButtonVisible", "Collapsed" },
                { "spinnerVisible", "Visible" },
                { "confirmContext", continue_model },
                { "cancelContext", cancel_model }
            };

            // Passing true makes update reset verify_dialog.event_processed to false along with
            // the new model.
            if (loader.Instance.get_dialog_id("diagnostics_view", "diagnostics_view", out var dialog_id)) {
                loader.Instance.update(dialog_id, model, true);
                System.Threading.Thread.Sleep(300);
            } else {
                loader.Instance.open("diagnostics_view", model);
            }
        }

        /// <summary>
        /// Error state. The id is shown in brackets, e.g. "abc" gives "...occured [abc]". The
        /// continue button is relabelled Retry but still sends the start request, so Retry reruns
        /// the whole diagnostics pass.
        /// </summary>
        public static void show_diagnostics_error_dialog(string sentryEventId) {
            var continue_model = new Dictionary<string, object>() { { "request", "view.diagnostic.event.start.diagnostics" } };
            var cancel_model = new Dictionary<string, object>() { { "request", "view.diagnostic.event.exit.diagnostics" } };
            var model = new Dictionary<string, object>() {
                { "title", string.Format("{0} Support Diagnostics", BuildConfig.welderix_dist_build_product_name) },
                { "messageSubject", string.Format("/RunBoldSupport Diagnostics Error/RunNormal") },
                { "messageBody", string.Format("Unable to run the diagnostics. An unexpected error occured [{0}]", sentryEventId) },
                { "continueButton", "Retry" },
                { "cancelButton", "Exit" },
                { "cancelButtonVisible", "Visible" },
                { "spinnerVisible", "Collapsed" },
                { "confirmContext", continue_model },
                { "cancelContext", cancel_model }
            };

            if (loader.Instance.get_dialog_id("diagnostics_view", "diagnostics_view", out var dialog_id)) {
                loader.Instance.update(dialog_id, model, true);
                System.Threading.Thread.Sleep(300);
            } else {
                loader.Instance.open("diagnostics_view", model);
            }
        }

        /// <summary>
        /// Disk-full state. It is chosen in view_dispatch from moduleConfig.fatal_disk_full_error,
        /// not from the run's return value. Retry again sends the start request.
        /// </summary>
        public static void show_diagnostics_disk_full_dialog() {
            var continue_model = new Dictionary<string, object>() { { "request", "view.diagnostic.event.start.diagnostics" } };
            var cancel_model = new Dictionary<string, object>() { { "request", "view.diagnostic.event.exit.diagnostics" } };
            var model = new Dictionary<string, object>() {
                { "title", string.Format("{0} Support Diagnostics", BuildConfig.welderix_dist_build_product_name) },
                { "messageSubject", string.Format("/RunBoldSupport Diagnostics Error/RunNormal") },
                { "messageBody", string.Format("Unable to run the diagnostics. The hard disk is full. The diagnostics cannot be saved.") },
                { "continueButton", "Retry" },
                { "cancelButton", "Exit" },
                { "cancelButtonVisible", "Visible" },
                { "spinnerVisible", "Collapsed" },
                { "confirmContext", continue_model },
                { "cancelContext", cancel_model }
            };

            if (loader.Instance.get_dialog_id("diagnostics_view", "diagnostics_view", out var dialog_id)) {
                loader.Instance.update(dialog_id, model, true);
                System.Threading.Thread.Sleep(300);
            } else {
                loader.Instance.open("diagnostics_view", model);
            }
        }

        /// <summary>
        /// Success state: both contexts send the exit request and the continue button is Collapsed,
        /// so only Exit remains and it quits the application.
        /// </summary>
        public static void show_diagnostics_success_dialog(string diagnostic_zip_path) {
            var continue_model = new Dictionary<string, object>() { { "request", "view.diagnostic.event.exit.diagnostics" } };
            var cancel_model = new Dictionary<string, object>() { { "request", "view.diagnostic.event.exit.diagnostics" } };
            var model = new Dictionary<string, object>() {
                { "title", string.Format("{0} Support Diagnostics", BuildConfig.welderix_dist_build_product_name) },
                { "messageSubject", string.Format("/RunBoldSupport Diagnostics Success/RunNormal") },
                { "messageBody", string.Format("The diagnostics have completed.  The resulting diagnostic file is located here:\r\n'{0}'\r\nThe file can now be sent to Welderix Support.", diagnostic_zip_path) },
                { "continueButton", "Start Diagnostics" },
                { "continueButtonVisible", "Collapsed" },
                { "cancelButton", "Exit" },
                { "cancelButtonVisible", "Visible" },
                { "spinnerVisible", "Collapsed" },
                { "confirmContext", continue_model },
                { "cancelContext", cancel_model }
            };

            if (loader.Instance.get_dialog_id("diagnostics_view", "diagnostics_view", out var dialog_id)) {
                loader.Instance.update(dialog_id, model, true);
                System.Threading.Thread.Sleep(300);
            } else {
                loader.Instance.open("diagnostics_view", model);
            }
        }

        /// <summary>
        /// Registers the caller's handler on view_dispatch_event and exposes this window's
        /// view_dispatch through child_view_dispatch_delegate.
        /// </summary>
        public window(loader.view_dispatch_delegate_handler view_dispatch_handler) {
            verify_dialog = null;
            current_window_dialog_id = 0;

            initialize(view_dispatch_handler);
            child_view_dispatch_delegate = new loader.view_dispatch_delegate_handler(view_dispatch);
        }
        ~window() { }
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
        public event view_dispatch_delegate_handler view_dispatch_event;
        public loader.view_dispatch_delegate_handler child_view_dispatch_delegate = null;

        public void initialize(loader.view_dispatch_delegate_handler view_dispatch_handler) {
            // The loader delegate and this class's delegate share a signature but are distinct
            // types, so the handler's Invoke method is wrapped to convert between them.
            view_dispatch_event += new view_dispatch_delegate_handler(view_dispatch_handler.Invoke);
        }

        /// <summary>
        /// parameters must hold a string under "request". A missing key or a non-string value
        /// throws here, on the caller's thread, before any task starts.
        /// </summary>
        private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters) {
            string request = (string)parameters["request"];

            // Runs on the thread pool so that the long diagnostics run and the 300 ms sleeps do
            // not block the UI thread. The window changes themselves happen through
            // Dispatcher.Invoke in open, update and the close methods.
            Task.Run(() => {
                switch (request) {
                    case "view.diagnostic.event.cancel":
                        // Closes the window with event_processed set, without quitting the
                        // application.
                        view_close_no_exit();
                        break;
                    case "view.diagnostic.event.user.closed.dialog":
                        ((Logger)App.runtime.services["logger"]).log(string.Format("Support Diagnostics application exiting."));
                        // Same handling as the explicit exit request: log, then quit.
                        handlers.Diagnostics.quit();
                        break;
                    case "view.diagnostic.event.exit.diagnostics":
                        ((Logger)App.runtime.services["logger"]).log(string.Format("Support Diagnostics application exiting."));
                        handlers.Diagnostics.quit();
                        break;
                    case "view.diagnostic.event.start.diagnostics":
                        // Shows the spinner first so the user sees progress during the synchronous
                        // support_diagnostics call that follows.
                        show_diagnostics_busy_dialog();
                        bool diagnostics_result = support_diagnostics.handlers.Diagnostics.support_diagnostics(out var sentryEventId, out var diagnostic_zip_path);
                        // The disk-full flag is checked before diagnostics_result, so it wins even
                        // when the run reports success.
                        if (support_diagnostics.handlers.Diagnostics.moduleConfig.fatal_disk_full_error) {
                            show_diagnostics_disk_full_dialog();
                        } else {
                            if (diagnostics_result) {
                                show_diagnostics_success_dialog(diagnostic_zip_path);
                            } else {
                                show_diagnostics_error_dialog(sentryEventId);
                            }
                        }
                        break;
                    default:
                        // An unrecognised request trips the assertion only in debug builds; in
                        // release builds it is silently ignored.
                        Debug.Assert(false);
                        break;
                }
            });
        }

        /// <summary>
        /// Returns false in every case; the model is not inspected.
        /// </summary>
        public bool allow_multiple_windows(Dictionary<string, object> model) {
            var allow_multiple = false;
            return allow_multiple;
        }
        /// <summary>
        /// view_name is ignored, because this class tracks only one window. The result is true once
        /// open has stored a non-zero id.
        /// </summary>
        public bool get_dialog_id(string view_name, out int dialog_id) {
            dialog_id = current_window_dialog_id;

            if (dialog_id == 0)
                return false;

            return true;
        }
        /// <summary>
        /// Closes without touching event_processed, unlike view_close_no_exit.
        /// </summary>
        public bool view_close() {
            Application.Current.Dispatcher.Invoke(() => {
                verify_dialog.Close();
            });
            return true;
        }
        /// <summary>
        /// Sets event_processed to true before Close, inside the same dispatcher call, so the flag
        /// is already set when the window closes.
        /// </summary>
        public bool view_close_no_exit() {
            Application.Current.Dispatcher.Invoke(() => {
                verify_dialog.event_processed = true;
                verify_dialog.Close();
            });
            return true;
        }
        /// <summary>
        /// A missing continueButtonVisible defaults to "Visible", which is why only the busy and
        /// success models set it. This adds the key to the caller's dictionary. Every other key
        /// read below must be present, or the cast inside Invoke throws.
        /// </summary>
        public dialog_instance open(dialog_instance instance, Dictionary<string, object> model) {
            if (!model.ContainsKey("continueButtonVisible"))
                model.Add("continueButtonVisible", "Visible");
            // Gives the dialog_instance this window's close methods, so the instance can close the
            // window it describes.
            instance.view_close = view_close;
            instance.view_close_no_exit = view_close_no_exit;
            Application.Current.Dispatcher.Invoke(() => {
                verify_dialog = new diagnostic(instance);
                // Stores the new window's id so that get_dialog_id reports a live dialog from now
                // on.
                current_window_dialog_id = verify_dialog.dialog_instance.dialog_id;

                // Routes the window's button and close events to view_dispatch, which handles them
                // off the UI thread.
                verify_dialog.view_dispatch_event += new support_diagnostics.ui.diagnostics_view.diagnostic.view_dispatch_delegate_handler(view_dispatch);

                verify_dialog.SetModel((string)model["title"], (string)model["messageBody"], (string)model["messageSubject"], (string)model["continueButtonVisible"], (string)model["cancelButtonVisible"], (string)model["continueButton"], (string)model["cancelButton"], (Dictionary<string, object>)model["confirmContext"], (Dictionary<string, object>)model["cancelContext"], (string)model["spinnerVisible"]);

                verify_dialog.Show();
            });
            return instance;
        }
        /// <summary>
        /// Despite the name patch_model, SetModel replaces every field, so a patch needs the same
        /// full key set as open. It fills in the same continueButtonVisible default. The dialog id
        /// and the returned instance are left unchanged.
        /// </summary>
        public dialog_instance update(dialog_instance instance, Dictionary<string, object> patch_model, bool clear_dialog_event_handled) {
            if (!patch_model.ContainsKey("continueButtonVisible"))
                patch_model.Add("continueButtonVisible", "Visible");
            Application.Current.Dispatcher.Invoke(() => {
                verify_dialog.SetModel((string)patch_model["title"], (string)patch_model["messageBody"], (string)patch_model["messageSubject"], (string)patch_model["continueButtonVisible"], (string)patch_model["cancelButtonVisible"], (string)patch_model["continueButton"], (string)patch_model["cancelButton"], (Dictionary<string, object>)patch_model["confirmContext"], (Dictionary<string, object>)patch_model["cancelContext"], (string)patch_model["spinnerVisible"]);
                if (clear_dialog_event_handled) {
                    verify_dialog.event_processed = false;
                }
            });
            return instance;
        }
    }
}
