using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using static ShellExtension.ui.loader;

namespace ShellExtension.ui.confirm_window
{
    /// <summary>
    /// Opens, updates and closes confirm dialogs for the loader, on the application's UI thread.
    /// Button presses are dispatched on the thread pool, so the handler may update the dialog.
    /// </summary>
    class window
    {
        private view_dispatch_delegate_handler view_dispatch_handler;
        private Dictionary<int, confirm> dialogs = new Dictionary<int, confirm>();
        private int last_dialog_id = 0;

        public window(view_dispatch_delegate_handler view_dispatch_handler)
        {
            this.view_dispatch_handler = view_dispatch_handler;
        }

        private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters)
        {
            Task.Run(() => view_dispatch_handler(window_name, view_name, parameters));
        }

        /// <summary>
        /// One confirm dialog at a time.
        /// </summary>
        public bool allow_multiple_windows(Dictionary<string, object> model)
        {
            return false;
        }

        /// <summary>
        /// The id of the dialog opened last while it is open.
        /// </summary>
        public bool get_dialog_id(string view_name, out int dialog_id)
        {
            lock (dialogs)
            {
                dialog_id = dialogs.ContainsKey(last_dialog_id) ? last_dialog_id : 0;
            }
            return dialog_id != 0;
        }

        public dialog_instance open(dialog_instance instance, Dictionary<string, object> model)
        {
            instance.view_close = new view_close_delegate(view_close);
            instance.view_close_no_exit = new view_close_no_exit_delegate(view_close_no_exit);

            Application.Current.Dispatcher.Invoke(() =>
            {
                confirm dialog = new confirm(instance);
                dialog.view_dispatch_event += view_dispatch;
                dialog.Closed += (sender, e) => { lock (dialogs) dialogs.Remove(instance.dialog_id); };
                dialog.SetModel(model);
                instance.dialog_window = dialog;
                lock (dialogs)
                {
                    dialogs[instance.dialog_id] = dialog;
                    last_dialog_id = instance.dialog_id;
                }
                if (!(bool)model["modal"])
                    dialog.Show();
            });
            // a modal dialog blocks the UI thread, not the caller, who goes on to update it
            if ((bool)model["modal"])
                Application.Current.Dispatcher.BeginInvoke(new Action(() => instance.dialog_window.ShowDialog()));
            return instance;
        }

        public dialog_instance update(dialog_instance instance, Dictionary<string, object> model)
        {
            Application.Current.Dispatcher.Invoke(() => ((confirm)instance.dialog_window).SetModel(model));
            return instance;
        }

        /// <summary>
        /// Closes the dialog without dispatching its cancel context. This application keeps running
        /// with no dialog open, so view_close_no_exit closes the same way.
        /// </summary>
        public bool view_close(dialog_instance instance)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ((confirm)instance.dialog_window).event_processed = true;
                instance.dialog_window.Close();
            });
            return true;
        }

        public bool view_close_no_exit(dialog_instance instance)
        {
            return view_close(instance);
        }

        /// <summary>
        /// A new dialog (instance null) or an update of an open one. okDispatch and cancelDispatch
        /// hold continueWindow/continueView/continueParameters and
        /// cancelWindow/cancelView/cancelParameters. inDialog has no effect here: every dialog is
        /// a window of its own.
        /// </summary>
        public static dialog_instance show_confirm_dialog(string title, string messageSubject, string messageBody, string continueButton, string cancelButton, bool inDialog, bool isDefault, bool modal, Dictionary<string, object> okDispatch, Dictionary<string, object> cancelDispatch, dialog_instance instance = null, bool displaySpinner = false)
        {
            Dictionary<string, object> model = new Dictionary<string, object>();
            model["title"] = title;
            model["messageSubject"] = messageSubject;
            model["messageBody"] = messageBody;
            model["continueButton"] = continueButton;
            model["cancelButton"] = cancelButton;
            model["isDefault"] = isDefault;
            model["modal"] = modal;
            model["spinnerVisible"] = displaySpinner;
            model["confirmContext"] = okDispatch;
            model["cancelContext"] = cancelDispatch;

            if (instance == null)
                return loader.Instance.open("confirm_window", model);
            loader.Instance.update(instance.dialog_id, model);
            return instance;
        }

        /// <summary>
        /// A message with one OK button; OK, or closing it, closes every dialog ("exit").
        /// </summary>
        public static dialog_instance show_confirm_dialog_with_cancel(string title, string messageSubject, string messageBody, bool displaySpinner = false, dialog_instance instance = null)
        {
            Dictionary<string, object> confirm_context = new Dictionary<string, object>();
            confirm_context["continueWindow"] = "exit";
            confirm_context["continueView"] = "exit";
            confirm_context["continueParameters"] = new Dictionary<string, object>();

            Dictionary<string, object> cancel_context = new Dictionary<string, object>();
            cancel_context["cancelWindow"] = "exit";
            cancel_context["cancelView"] = "exit";
            cancel_context["cancelParameters"] = new Dictionary<string, object>();

            return show_confirm_dialog(title, messageSubject, messageBody, "OK", "", false, true, false, confirm_context, cancel_context, instance, displaySpinner);
        }
    }
}
