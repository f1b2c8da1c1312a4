using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace teams.ui.sync_mapping
{
    /// <summary>
    /// Controller of the sync_mapping and unregister views: at most one window per view, user
    /// actions routed to the loader's handler.
    /// </summary>
    class window
    {
        private struct view_item
        {
            public loader.dialog_instance instance;
            public Window view_window;

            public view_item(loader.dialog_instance instance, Window view_window)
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

        public bool view_close_no_exit(int dialog_id)
        {
            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                foreach (var v in new List<view_item>(views.Values))
                {
                    try
                    {
                        v.view_window.Close();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                views = new Dictionary<string, view_item>();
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
            string title, subject, body, unregisterFolder;
            string buttonOneText, buttonOneHandler, buttonOneEvent, buttonTwoText, buttonTwoHandler, buttonTwoEvent;
            bool busy_state;
            object selectedItems;

            services.windows_support.get_bool_value(model, "busy", out busy_state);
            services.windows_support.get_string_value(model, "title", out title);
            services.windows_support.get_string_value(model, "subject", out subject);
            services.windows_support.get_string_value(model, "body", out body);
            services.windows_support.get_string_value(model, "unregisterFolder", out unregisterFolder);
            services.windows_support.get_string_value(model, "buttonOneText", out buttonOneText);
            services.windows_support.get_string_value(model, "buttonOneHandler", out buttonOneHandler);
            services.windows_support.get_string_value(model, "buttonOneEvent", out buttonOneEvent);
            services.windows_support.get_string_value(model, "buttonTwoText", out buttonTwoText);
            services.windows_support.get_string_value(model, "buttonTwoHandler", out buttonTwoHandler);
            services.windows_support.get_string_value(model, "buttonTwoEvent", out buttonTwoEvent);
            services.windows_support.get_object_value(model, "selectedItems", out selectedItems);

            instance.view_close = new loader.view_close_delegate(view_close);
            instance.view_close_no_exit = new loader.view_close_no_exit_delegate(view_close_no_exit);
            view_close(instance.dialog_id);

            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                switch (view)
                {
                    case "sync_mapping":
                    {
                        sync_mapping new_window = new sync_mapping(instance);
                        views.Add(view, new view_item(instance, new_window));
                        new_window.view_dispatch_event += new sync_mapping.view_dispatch_delegate_handler(view_dispatch);
                        new_window.SetModel(title, subject, body, buttonOneText, buttonOneHandler, buttonOneEvent, buttonTwoText, buttonTwoHandler, buttonTwoEvent, busy_state);
                        new_window.Show();
                        break;
                    }
                    case "unregister":
                    {
                        unregister new_window = new unregister(instance);
                        views.Add(view, new view_item(instance, new_window));
                        new_window.view_dispatch_event += new unregister.view_dispatch_delegate_handler(view_dispatch);
                        new_window.SetModel((ArrayList)selectedItems, title, subject, body, unregisterFolder, buttonOneText, buttonOneHandler, buttonOneEvent, buttonTwoText, buttonTwoHandler, buttonTwoEvent, busy_state);
                        new_window.Show();
                        break;
                    }
                    default:
                        Debug.Assert(false);
                        break;
                }
            }));
            return instance;
        }

        /// <summary>
        /// Partial update: missing keys leave the field as it is, "null" clears it. A present
        /// errorMessage replaces the shown error.
        /// </summary>
        public loader.dialog_instance update(loader.dialog_instance instance, Dictionary<string, object> patch_model)
        {
            string view = (string)patch_model["view"];
            string title, subject, body, errorMessage;
            string buttonOneText, buttonOneHandler, buttonOneEvent, buttonTwoText, buttonTwoHandler, buttonTwoEvent;
            bool busy_state;
            object selectedItems;

            bool present = services.windows_support.get_string_value(patch_model, "errorMessage", out errorMessage);
            services.windows_support.get_bool_value(patch_model, "busy", out busy_state);
            services.windows_support.get_string_value(patch_model, "title", out title);
            services.windows_support.get_string_value(patch_model, "subject", out subject);
            services.windows_support.get_string_value(patch_model, "body", out body);
            services.windows_support.get_string_value(patch_model, "buttonOneText", out buttonOneText);
            services.windows_support.get_string_value(patch_model, "buttonOneHandler", out buttonOneHandler);
            services.windows_support.get_string_value(patch_model, "buttonOneEvent", out buttonOneEvent);
            services.windows_support.get_string_value(patch_model, "buttonTwoText", out buttonTwoText);
            services.windows_support.get_string_value(patch_model, "buttonTwoHandler", out buttonTwoHandler);
            services.windows_support.get_string_value(patch_model, "buttonTwoEvent", out buttonTwoEvent);
            services.windows_support.get_object_value(patch_model, "selectedItems", out selectedItems);

            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                switch (view)
                {
                    case "sync_mapping":
                    {
                        var window = (sync_mapping)views[view].view_window;
                        if (present)
                            window.SetErrorModel(errorMessage);
                        window.PatchModel(title, subject, body, buttonOneText, buttonOneHandler, buttonOneEvent, buttonTwoText, buttonTwoHandler, buttonTwoEvent, busy_state);
                        break;
                    }
                    case "unregister":
                    {
                        var window = (unregister)views[view].view_window;
                        if (present)
                            window.SetErrorModel(errorMessage);
                        window.PatchModel((ArrayList)selectedItems, title, subject, body, buttonOneText, buttonOneHandler, buttonOneEvent, buttonTwoText, buttonTwoHandler, buttonTwoEvent, busy_state);
                        break;
                    }
                    default:
                        Debug.Assert(false);
                        break;
                }
            }));
            return instance;
        }
    }
}
