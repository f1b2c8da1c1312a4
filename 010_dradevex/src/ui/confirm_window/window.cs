using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace dradevex.ui.confirm_window
{
    /// <summary>
    /// Adapter the loader uses to open, update and close one confirm dialog at a time.
    /// </summary>
    class window
    {
        public confirm confirm_option_dialog;
        private int current_window_dialog_id;

        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
        public event view_dispatch_delegate_handler view_dispatch_event;

        public window(loader.view_dispatch_delegate_handler view_dispatch_handler)
        {
            confirm_option_dialog = null;
            current_window_dialog_id = 0;
            view_dispatch_event += view_dispatch_handler.Invoke;
        }

        // button requests go back to the loader's handler off the UI thread
        private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters)
        {
            Task.Run(() => view_dispatch_event(window_name, view_name, parameters));
        }

        public bool allow_multiple_windows(Dictionary<string, object> model)
        {
            return false;
        }

        public bool get_dialog_id(string view_name, out int dialog_id)
        {
            dialog_id = current_window_dialog_id;
            return dialog_id != 0;
        }

        public bool view_close()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => confirm_option_dialog.Close());
            return true;
        }

        public bool view_close_no_exit()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                confirm_option_dialog.event_processed = true;
                confirm_option_dialog.Close();
            });
            return true;
        }

        public loader.dialog_instance open(loader.dialog_instance instance, Dictionary<string, object> model)
        {
            instance.view_close = view_close;
            instance.view_close_no_exit = view_close_no_exit;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                confirm_option_dialog = new confirm(instance);
                current_window_dialog_id = confirm_option_dialog.dialog_instance.dialog_id;
                confirm_option_dialog.view_dispatch_event += view_dispatch;
                apply_model(model);
                confirm_option_dialog.Show();
            });
            return instance;
        }

        public loader.dialog_instance update(loader.dialog_instance instance, Dictionary<string, object> patch_model)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => apply_model(patch_model));
            return instance;
        }

        private void apply_model(Dictionary<string, object> model)
        {
            confirm_option_dialog.SetModel((string)model["title"], (string)model["messageBody"], (string)model["messageSubject"], (string)model["cancelButtonVisible"], (string)model["continueButton"], (string)model["cancelButton"], (Dictionary<string, object>)model["confirmContext"], (Dictionary<string, object>)model["cancelContext"], (string)model["spinnerVisible"]);
        }

        /// <summary>
        /// Shows a single Exit button; Exit and closing the dialog both send the request "exit" to
        /// the "exit" window and view.
        /// </summary>
        public static loader.dialog_instance show_confirm_dialog_with_cancel(string title, string messageSubject, string messageBody, bool displaySpinner = false, loader.dialog_instance instance = null, bool use_existing_dialog = true)
        {
            var confirmContext = new Dictionary<string, object> {
                { "continueWindow", "exit" }, { "continueView", "exit" },
                { "continueParameters", new Dictionary<string, object> { { "request", "exit" } } },
            };
            var cancelContext = new Dictionary<string, object> {
                { "cancelWindow", "exit" }, { "cancelView", "exit" },
                { "cancelParameters", new Dictionary<string, object> { { "request", "exit" } } },
            };
            var model = new Dictionary<string, object> {
                { "title", title },
                { "messageSubject", messageSubject },
                { "messageBody", messageBody },
                { "continueButton", "Exit" },
                { "cancelButton", "" },
                { "cancelButtonVisible", "Collapsed" },
                { "spinnerVisible", displaySpinner ? "Visible" : "Collapsed" },
                { "confirmContext", confirmContext },
                { "cancelContext", cancelContext },
            };

            // an instance given is updated; otherwise an open dialog is updated or replaced
            if (instance != null)
            {
                loader.Instance.update(instance.dialog_id, model);
                return instance;
            }
            int dialog_id;
            if (loader.Instance.get_dialog_id("confirm_window", "confirm_window", out dialog_id))
            {
                if (use_existing_dialog && loader.Instance.update(dialog_id, model) != null)
                    return null;
                loader.Instance.close_no_exit(dialog_id);
                Thread.Sleep(300);
            }
            return loader.Instance.open("confirm_window", model);
        }
    }
}
