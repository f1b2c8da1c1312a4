/*
 * Manages a single confirm dialog for the loader. open and update add defaults for optional model
 * keys and then push the whole model into the dialog's SetModel on the WPF dispatcher thread. Only
 * one dialog is tracked at a time, through confirm_option_dialog and current_window_dialog_id,
 * which cleanup_on_close resets; the dialog_id arguments are never used to choose a dialog.
 * Dispatches raised by the dialog are forwarded to the loader's handler on a thread-pool task. The
 * static show_confirm_dialog helpers build exit-routed models and either open a new dialog through
 * loader.Instance or update the one passed in.
 */
using teams.services;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace teams.ui.confirm_window {
    class window {
        /// <summary>
        /// confirm_option_dialog and current_window_dialog_id describe the one open dialog; an id
        /// of 0 means none is tracked.
        /// </summary>
        public confirm confirm_option_dialog = null;
        private int current_window_dialog_id = 0;
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
        public event view_dispatch_delegate_handler view_dispatch_event;

        public window(loader.view_dispatch_delegate_handler view_dispatch_handler) {
            confirm_option_dialog = null;
            current_window_dialog_id = 0;
            // initialize adds a subscription each time it runs, so calling it again after
            // construction makes every dispatch reach the handler one more time.
            initialize(view_dispatch_handler);
        }

        ~window() {
        }

        public void initialize(loader.view_dispatch_delegate_handler view_dispatch_handler) {
            // The loader's delegate is wrapped through its Invoke method because the two delegate
            // types are distinct even though their signatures match.
            view_dispatch_event += new view_dispatch_delegate_handler(view_dispatch_handler.Invoke);
        }

        private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters) {
            // The event runs on a thread-pool task, so the dialog's thread that raised the
            // dispatch returns at once. Only TaskCanceledException is caught; any other exception
            // stays inside the task, which nothing awaits.
            Task.Run(() => {
                try {
                    view_dispatch_event(window_name, view_name, parameters);
                } catch (TaskCanceledException) {

                }
            });
        }

        /// <summary>
        /// Returns false for every model, telling callers that this window keeps one dialog at a
        /// time.
        /// </summary>
        public bool allow_multiple_windows(Dictionary<string, object> model) {
            return false;
        }

        /// <summary>
        /// view_name is not consulted; the result is the current id, with false when that id is 0,
        /// for example after cleanup_on_close.
        /// </summary>
        public bool get_dialog_id(string view_name, out int dialog_id) {
            dialog_id = current_window_dialog_id;
            if (dialog_id == 0) return false;
            return true;
        }

        public bool view_close(int dialog_id) {
            // Dispatcher.Invoke runs the close synchronously on the UI thread that owns the
            // dialog; dialog_id is ignored, so whichever dialog is current gets closed.
            Application.Current.Dispatcher.Invoke(delegate {
                confirm_option_dialog.Close();
            });
            return true;
        }

        public bool view_close_no_exit(int dialog_id) {
            Application.Current.Dispatcher.Invoke(delegate {
                try {
                    // event_processed is set before Close, so it already holds true while closing
                    // runs; any exception inside, including one from having no dialog, is
                    // swallowed.
                    confirm_option_dialog.event_processed = true;
                    confirm_option_dialog.Close();
                } catch (Exception) {
                }
            });
            return true;
        }

        /// <summary>
        /// Clearing both fields makes a later get_dialog_id return false and lets the next open
        /// start from a clean state.
        /// </summary>
        public void cleanup_on_close(int dialog_id) {
            confirm_option_dialog = null;
            current_window_dialog_id = 0;
        }

        public loader.dialog_instance open(loader.dialog_instance instance, Dictionary<string, object> model) {
            string out_string = null;
            // SetModel below reads every key by indexer, so optional keys are filled in here
            // first; without them the indexer would throw inside the dispatcher call. The caller's
            // dictionary itself gains these entries.
            bool ret = teams.services.windows_support.get_string_value(model, "thirdActionButton", out out_string);
            // The three third-action defaults are added together only when thirdActionButton is
            // absent, so a caller that supplies that key must also supply thirdActionButtonVisible
            // and thirdActionContext.
            if (!ret) {
                model.Add("thirdActionButton", "NA");
                model.Add("thirdActionButtonVisible", "Collapsed");
                model.Add("thirdActionContext", new Dictionary<string, object>());
            }

            out_string = null;
            ret = teams.services.windows_support.get_string_value(model, "checkboxOneSubject", out out_string);
            // In the same way, checkboxOneDetail is defaulted only together with
            // checkboxOneSubject, and the checkbox-two pair below follows the same rule.
            if (!ret) {
                model.Add("checkboxOneSubject", "");
                model.Add("checkboxOneDetail", "");
            }

            out_string = null;
            ret = teams.services.windows_support.get_string_value(model, "checkboxTwoSubject", out out_string);
            if (!ret) {
                model.Add("checkboxTwoSubject", "");
                model.Add("checkboxTwoDetail", "");
            }

            out_string = null;
            ret = teams.services.windows_support.get_string_value(model, "dialogVisible", out out_string);
            if (!ret) {
                model.Add("dialogVisible", "Show");
            }

            out_string = null;
            ret = teams.services.windows_support.get_string_value(model, "errorMessage", out out_string);
            if (!ret) {
                // A null errorMessage is stored as the default; the (string) cast below accepts
                // null.
                model.Add("errorMessage", null);
            }

            // The close delegates are attached before the dialog is built, so instance carries
            // them even if construction fails.
            instance.view_close = new loader.view_close_delegate(view_close);
            instance.view_close_no_exit = new loader.view_close_no_exit_delegate(view_close_no_exit);

            // Both catch blocks swallow every error, so open returns instance even when no dialog
            // was created, and current_window_dialog_id may keep its earlier value.
            try {

                Application.Current.Dispatcher.Invoke(delegate {
                    try {
                        confirm_option_dialog = new confirm(instance);
                        // The id comes from the dialog's own instance, so later get_dialog_id
                        // calls report this dialog.
                        current_window_dialog_id = confirm_option_dialog.dialog_instance.dialog_id;

                        // Dispatches raised by the dialog go through view_dispatch and on to the
                        // loader's handler.
                        confirm_option_dialog.view_dispatch_event += new confirm.view_dispatch_delegate_handler(view_dispatch);
                        // Keys with no default above (title, messageBody, messageSubject,
                        // cancelButtonVisible, continueButton, cancelButton, confirmContext,
                        // cancelContext, spinnerVisible) must come from the caller;
                        // show_confirm_dialog supplies all of them.
                        confirm_option_dialog.SetModel((string)model["title"],
                            (string)model["messageBody"],
                            (string)model["messageSubject"],
                            (string)model["errorMessage"],
                            (string)model["cancelButtonVisible"],
                            (string)model["continueButton"],
                            (string)model["cancelButton"],
                            (Dictionary<string, object>)model["confirmContext"],
                            (Dictionary<string, object>)model["cancelContext"],
                            (string)model["spinnerVisible"],
                            (Dictionary<string, object>)model["thirdActionContext"],
                            (string)model["thirdActionButton"],
                            (string)model["thirdActionButtonVisible"],
                            (string)model["checkboxOneSubject"],
                            (string)model["checkboxOneDetail"],
                            (string)model["checkboxTwoSubject"],
                            (string)model["checkboxTwoDetail"],
                            (string)model["dialogVisible"]);
                    } catch {

                    }
                });
            } catch {

            }

            return instance;
        }

        public loader.dialog_instance update(loader.dialog_instance instance, Dictionary<string, object> patch_model) {
            string out_string = null;
            // update applies the same defaults as open before a full SetModel, so a patch must
            // still carry every required key, not only the changed ones.
            bool ret = teams.services.windows_support.get_string_value(patch_model, "thirdActionButton", out out_string);
            if (!ret) {
                patch_model.Add("thirdActionButton", "NA");
                patch_model.Add("thirdActionButtonVisible", "Collapsed");
                patch_model.Add("thirdActionContext", new Dictionary<string, object>());
            }

            out_string = null;
            ret = teams.services.windows_support.get_string_value(patch_model, "checkboxOneSubject", out out_string);
            if (!ret) {
                patch_model.Add("checkboxOneSubject", "");
                patch_model.Add("checkboxOneDetail", "");
            }

            out_string = null;
            ret = teams.services.windows_support.get_string_value(patch_model, "checkboxTwoSubject", out out_string);
            if (!ret) {
                patch_model.Add("checkboxTwoSubject", "");
                patch_model.Add("checkboxTwoDetail", "");
            }

            out_string = null;
            ret = teams.services.windows_support.get_string_value(patch_model, "dialogVisible", out out_string);
            if (!ret) {
                patch_model.Add("dialogVisible", "Show");
            }

            // Only presence is checked here, so an errorMessage key already in the patch is kept
            // whatever its value.
            if (!patch_model.ContainsKey("errorMessage")) {
                patch_model.Add("errorMessage", null);
            }
            // Unlike open, this call has no try/catch, so a missing key or a null
            // confirm_option_dialog raises an exception to the caller. The instance's dialog_id is
            // not used to choose the dialog.
            Application.Current.Dispatcher.Invoke(delegate {
                confirm_option_dialog.SetModel((string)patch_model["title"],
                    (string)patch_model["messageBody"],
                    (string)patch_model["messageSubject"],
                    (string)patch_model["errorMessage"],
                    (string)patch_model["cancelButtonVisible"],
                    (string)patch_model["continueButton"],
                    (string)patch_model["cancelButton"],
                    (Dictionary<string, object>)patch_model["confirmContext"],
                    (Dictionary<string, object>)patch_model["cancelContext"],
                    (string)patch_model["spinnerVisible"],
                    (Dictionary<string, object>)patch_model["thirdActionContext"],
                    (string)patch_model["thirdActionButton"],
                    (string)patch_model["thirdActionButtonVisible"],
                    (string)patch_model["checkboxOneSubject"],
                    (string)patch_model["checkboxOneDetail"],
                    (string)patch_model["checkboxTwoSubject"],
                    (string)patch_model["checkboxTwoDetail"],
                    (string)patch_model["dialogVisible"]);
            });
            return instance;
        }

        public static loader.dialog_instance show_confirm_dialog_with_cancel(string title, string messageSubject, string messageBody, bool displaySpinner = false, loader.dialog_instance instance = null, string button_text = "Exit", bool dialog_visible = true, bool exit_application = false) {
            // window_css names the window that both buttons dispatch to: "exit" by default, or
            // "exit_application" when exit_application is true.
            string window_css = "exit";
            if (exit_application) window_css = "exit_application";
            //create the continue context (what happens on continue click)
            Dictionary<string, object> confirmed_active = new Dictionary<string, object>();
            confirmed_active.Add("request", "exit");
            Dictionary<string, object> confirm_context = new Dictionary<string, object>();
            // Continue-context keys use the continue prefix and cancel-context keys the cancel
            // prefix; both route to view "exit" with request "exit".
            confirm_context.Add("continueWindow", window_css);
            confirm_context.Add("continueView", "exit");
            confirm_context.Add("continueParameters", confirmed_active);

            //create the cancel context (what happens if the user presses cancel)
            Dictionary<string, object> cancel_active = new Dictionary<string, object>();
            cancel_active.Add("request", "exit");
            Dictionary<string, object> cancel_context = new Dictionary<string, object>();
            cancel_context.Add("cancelWindow", window_css);
            cancel_context.Add("cancelView", "exit");
            cancel_context.Add("cancelParameters", cancel_active);

            // The cancel caption is empty and cancelButtonVisible is false, so only the continue
            // button, labelled button_text, shows; dialog_visible is passed through unchanged.
            return show_confirm_dialog(title, messageSubject, messageBody, button_text, "", false, displaySpinner, confirm_context, cancel_context, instance, dialog_visible);
        }

        public static loader.dialog_instance show_confirm_dialog_with_ok(string title, string messageSubject, string messageBody, bool displaySpinner = false, loader.dialog_instance instance = null, string button_text = "OK") {
            //create the continue context (what happens on continue click)
            Dictionary<string, object> confirmed_active = new Dictionary<string, object>();
            confirmed_active.Add("request", "exit");
            Dictionary<string, object> confirm_context = new Dictionary<string, object>();
            // Both buttons here route to window "exit", view "exit" and request "exit", whatever
            // exit_application would have chosen in the helper above.
            confirm_context.Add("continueWindow", "exit");
            confirm_context.Add("continueView", "exit");
            confirm_context.Add("continueParameters", confirmed_active);

            //create the cancel context (what happens if the user presses cancel)
            Dictionary<string, object> cancel_active = new Dictionary<string, object>();
            cancel_active.Add("request", "exit");
            Dictionary<string, object> cancel_context = new Dictionary<string, object>();
            cancel_context.Add("cancelWindow", "exit");
            cancel_context.Add("cancelView", "exit");
            cancel_context.Add("cancelParameters", cancel_active);

            bool cancel_button_visible = true;

            // cancel_button_visible fills the dialog_visible slot, so the dialog is shown, while
            // the false passed before displaySpinner keeps the cancel button collapsed.
            return show_confirm_dialog(title, messageSubject, messageBody, button_text, "", false, displaySpinner, confirm_context, cancel_context, instance, cancel_button_visible);
        }

        public static loader.dialog_instance show_confirm_dialog(string title,
            string messageSubject,
            string messageBody,
            string continueButton,
            string cancelButton,
            bool cancelButtonVisible,
            bool displaySpinner,
            Dictionary<string, object> confirm_context,
            Dictionary<string, object> cancel_context,
            loader.dialog_instance instance,
            bool dialog_visible) {
            // Booleans become the view's strings: for example, cancelButtonVisible false,
            // displaySpinner true and dialog_visible true give "Collapsed", "Visible" and "Show".
            Dictionary<string, object> confirm_property_model = new Dictionary<string, object>();
            confirm_property_model.Add("title", title);
            confirm_property_model.Add("messageSubject", messageSubject);
            confirm_property_model.Add("messageBody", messageBody);
            confirm_property_model.Add("continueButton", continueButton);
            confirm_property_model.Add("cancelButton", cancelButton);
            if (cancelButtonVisible) confirm_property_model.Add("cancelButtonVisible", "Visible");
            else confirm_property_model.Add("cancelButtonVisible", "Collapsed");
            if (displaySpinner) confirm_property_model.Add("spinnerVisible", "Visible");
            else confirm_property_model.Add("spinnerVisible", "Collapsed");
            if (dialog_visible) confirm_property_model.Add("dialogVisible", "Show");
            else confirm_property_model.Add("dialogVisible", "Hide");
            // No thirdAction, checkbox or errorMessage keys are set here; open and update add
            // their defaults.
            confirm_property_model.Add("confirmContext", confirm_context);
            confirm_property_model.Add("cancelContext", cancel_context);

            // With no instance, a new confirm_window is opened through loader.Instance; otherwise
            // the existing dialog is updated by its id and the same instance is returned.
            if (instance == null) return loader.Instance.open("confirm_window", confirm_property_model);
            else {
                loader.Instance.update(instance.dialog_id, confirm_property_model);
                return instance;
            }
        }
    }
}
