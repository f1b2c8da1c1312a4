using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace teams.ui.link_storage
{
    /// <summary>
    /// Controller of the authorize and deauthorize views: at most one window per view, user
    /// actions routed to the loader's handler.
    /// </summary>
    class window
    {
        private struct view_item
        {
            public loader.dialog_instance instance;
            public link_storage view_window;

            public view_item(loader.dialog_instance instance, link_storage view_window)
            {
                this.instance = instance;
                this.view_window = view_window;
            }
        };

        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
        public event view_dispatch_delegate_handler view_dispatch_event;

        private Dictionary<string, view_item> views;

        public window(loader.view_dispatch_delegate_handler view_dispatch_handler)
        {
            views = new Dictionary<string, view_item>();
            view_dispatch_event += new view_dispatch_delegate_handler(view_dispatch_handler);
        }

        private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters)
        {
            switch (view_name)
            {
                case "cancel_dialog":
                    view_dispatch_event("exit", "NOP", parameters);
                    break;
                default:
                    Task.Run(() => { view_dispatch_event(window_name, view_name, parameters); });
                    break;
            }
        }

        public bool allow_multiple_windows(Dictionary<string, object> model)
        {
            int dialog_id = 0;
            return !get_dialog_id((string)model["view"], out dialog_id);
        }

        public bool get_dialog_id(string view_name, out int dialog_id)
        {
            if (views.ContainsKey(view_name))
            {
                dialog_id = views[view_name].instance.dialog_id;
                return true;
            }

            dialog_id = 0;
            return false;
        }

        public bool view_close(int dialog_id)
        {
            return view_close_no_exit(dialog_id);
        }

        /// <summary>Closes the window of this dialog.</summary>
        public bool view_close_no_exit(int dialog_id)
        {
            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                foreach (var v in new List<view_item>(views.Values))
                {
                    if (v.instance.dialog_id != dialog_id)
                        continue;
                    v.view_window.closed_by_controller = true;
                    v.view_window.Close();
                }
            }));

            return true;
        }

        /// <summary>Forgets the view of a closed dialog, so get_dialog_id no longer finds it.</summary>
        public void cleanup_on_close(int dialog_id)
        {
            foreach (var v in new List<string>(views.Keys))
            {
                if (views[v].instance.dialog_id == dialog_id)
                    views.Remove(v);
            }
        }

        public loader.dialog_instance open(loader.dialog_instance instance, Dictionary<string, object> model)
        {
            string view = (string)model["view"];
            instance.view_close = new loader.view_close_delegate(view_close);
            instance.view_close_no_exit = new loader.view_close_no_exit_delegate(view_close_no_exit);

            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                link_storage new_window = new link_storage(instance, view);
                views.Add(view, new view_item(instance, new_window));
                new_window.view_dispatch_event += new link_storage.view_dispatch_delegate_handler(view_dispatch);
                apply_model(new_window, model);
                new_window.Show();
            }));
            return instance;
        }

        public loader.dialog_instance update(loader.dialog_instance instance, Dictionary<string, object> patch_model)
        {
            string view = (string)patch_model["view"];
            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                if (views.ContainsKey(view))
                    apply_model(views[view].view_window, patch_model);
            }));
            return instance;
        }

        /// <summary>
        /// Missing keys leave a field unchanged and "null" clears it. A present errorMessage or
        /// checkboxOneSubject replaces the shown one; selectedItems goes back with the buttons.
        /// </summary>
        private static void apply_model(link_storage view_window, Dictionary<string, object> model)
        {
            string title, iconPath, subject, body, errorMessage, checkboxOneSubject;
            string buttonOneText, buttonOneHandler, buttonOneEvent, buttonTwoText, buttonTwoHandler, buttonTwoEvent;
            bool busy_state, checkboxOneControlsContinueButton;
            object selectedItems;

            services.windows_support.get_bool_value(model, "busy", out busy_state);
            services.windows_support.get_string_value(model, "title", out title);
            services.windows_support.get_string_value(model, "iconPath", out iconPath);
            services.windows_support.get_string_value(model, "subject", out subject);
            services.windows_support.get_string_value(model, "body", out body);
            services.windows_support.get_string_value(model, "buttonOneText", out buttonOneText);
            services.windows_support.get_string_value(model, "buttonOneHandler", out buttonOneHandler);
            services.windows_support.get_string_value(model, "buttonOneEvent", out buttonOneEvent);
            services.windows_support.get_string_value(model, "buttonTwoText", out buttonTwoText);
            services.windows_support.get_string_value(model, "buttonTwoHandler", out buttonTwoHandler);
            services.windows_support.get_string_value(model, "buttonTwoEvent", out buttonTwoEvent);

            if (services.windows_support.get_string_value(model, "errorMessage", out errorMessage))
                view_window.SetErrorModel(errorMessage);

            bool checkbox_present = services.windows_support.get_string_value(model, "checkboxOneSubject", out checkboxOneSubject);
            services.windows_support.get_bool_value(model, "checkboxOneControlsContinueButton", out checkboxOneControlsContinueButton);
            if (checkbox_present || subject != "")
                view_window.SetCheckbox(checkboxOneSubject, checkboxOneControlsContinueButton);

            if (services.windows_support.get_object_value(model, "selectedItems", out selectedItems))
                view_window.selectedItems = (ArrayList)selectedItems;

            view_window.PatchModel(title, iconPath, subject, body, buttonOneText, buttonOneHandler, buttonOneEvent, buttonTwoText, buttonTwoHandler, buttonTwoEvent, busy_state);
        }
    }
}
