using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace teams.ui.main_window
{
    /// <summary>
    /// Controller of the main window (view "main_view"): one window, shown, minimized or hidden
    /// as start-up asks, updated by the sync monitor.
    /// </summary>
    class window
    {
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
        public event view_dispatch_delegate_handler view_dispatch_event;

        private main_view main_window = null;

        public window(loader.view_dispatch_delegate_handler view_dispatch_handler)
        {
            view_dispatch_event += new view_dispatch_delegate_handler(view_dispatch_handler);
        }

        private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters)
        {
            Task.Run(() => { view_dispatch_event(window_name, view_name, parameters); });
        }

        public bool allow_multiple_windows(Dictionary<string, object> model)
        {
            return main_window == null;
        }

        public bool get_dialog_id(string view_name, out int dialog_id)
        {
            main_view current = main_window;
            if (view_name == "main_view" && current != null)
            {
                dialog_id = current.dialog_instance.dialog_id;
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
                if (main_window != null)
                    main_window.Close();
            }));
            return true;
        }

        public void cleanup_on_close(int dialog_id)
        {
            main_window = null;
        }

        public loader.dialog_instance open(loader.dialog_instance instance, Dictionary<string, object> model)
        {
            bool showMinimized;
            bool showHidden;
            services.windows_support.get_bool_value(model, "showMinimized", out showMinimized);
            services.windows_support.get_bool_value(model, "showHidden", out showHidden);

            instance.view_close = new loader.view_close_delegate(view_close);
            instance.view_close_no_exit = new loader.view_close_no_exit_delegate(view_close_no_exit);

            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                main_view new_window = new main_view(instance);
                new_window.view_dispatch_event += new main_view.view_dispatch_delegate_handler(view_dispatch);
                new_window.SetModel(model);
                main_window = new_window;

                if (showMinimized)
                    new_window.WindowState = WindowState.Minimized;
                if (!showHidden)
                    new_window.Show();
            }));
            return instance;
        }

        public loader.dialog_instance update(loader.dialog_instance instance, Dictionary<string, object> patch_model)
        {
            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                if (main_window != null)
                    main_window.SetModel(patch_model);
            }));
            return instance;
        }

        public void view_show(int dialog_id)
        {
            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                main_window.Show();
                main_window.WindowState = WindowState.Normal;
                main_window.Activate();
            }));
        }

        public void view_minimize(int dialog_id)
        {
            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                main_window.Show();
                main_window.WindowState = WindowState.Minimized;
            }));
        }
    }
}
