using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using teams.ui.main_window.components;

namespace teams.ui.main_window
{
    /// <summary>
    /// Interaction logic for main_view.xaml: the sync monitor screens and the app's menu. Closing
    /// it only minimizes it; the app ends through its Exit item or the "exit" command.
    /// </summary>
    public partial class main_view : Window
    {
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
        public event view_dispatch_delegate_handler view_dispatch_event;

        public main_vm main_viewmodel;
        public loader.dialog_instance dialog_instance = null;

        public main_view(loader.dialog_instance dialog_instance)
        {
            this.dialog_instance = dialog_instance;

            InitializeComponent();
            main_viewmodel = new main_vm();
            this.DataContext = main_viewmodel;
            main_menu.DataContext = teams.controllers.menu.model;

            Closing += OnWindowClosing;
        }

        public void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!teams.controllers.lifecycle.application_shutdown)
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
                return;
            }
            loader.Instance.dialog_closed(dialog_instance);
        }

        /// <summary>
        /// Applies a model from the sync monitor: "screen" picks Monitor, Connecting or Message
        /// (NoActivity is a Message), and Progress replaces the pending rows.
        /// </summary>
        public void SetModel(Dictionary<string, object> model)
        {
            string value;
            if (services.windows_support.get_string_value(model, "title", out value))
                main_viewmodel.Title = value;
            if (services.windows_support.get_string_value(model, "message", out value))
                main_viewmodel.Message = value;
            if (services.windows_support.get_string_value(model, "messageSubject", out value))
                main_viewmodel.MessageSubject = value;

            string screen;
            services.windows_support.get_string_value(model, "screen", out screen);
            switch (screen)
            {
                case "Monitor":
                    show_screen("Visible", "Collapsed", "Collapsed");
                    break;
                case "Connecting":
                    show_screen("Collapsed", "Collapsed", "Visible");
                    break;
                case "Message":
                case "NoActivity":
                    show_screen("Collapsed", "Visible", "Collapsed");
                    break;
                case "Progress":
                    object pendingItems;
                    if (services.windows_support.get_object_value(model, "pendingItems", out pendingItems))
                        set_pending_items((ArrayList)pendingItems);
                    break;
            }
        }

        private void show_screen(string monitor, string message, string connecting)
        {
            main_viewmodel.MonitorVisibility = monitor;
            main_viewmodel.MessageVisibility = message;
            main_viewmodel.ConnectingVisibility = connecting;
        }

        private void set_pending_items(ArrayList pendingItems)
        {
            main_viewmodel.PendingItems.Clear();
            foreach (Dictionary<string, object> item in pendingItems)
            {
                string category, localPath, action, message;
                double size, sent;
                services.windows_support.get_string_value(item, "sync.pending.category", out category);
                services.windows_support.get_string_value(item, "sync.pending.local.path", out localPath);
                services.windows_support.get_string_value(item, "sync.pending.action", out action);
                services.windows_support.get_string_value(item, "sync.pending.message", out message);
                services.windows_support.get_double_value(item, "sync.pending.transfer.size", out size);
                services.windows_support.get_double_value(item, "sync.pending.transfer.sent", out sent);

                processing_item_vm row = new processing_item_vm();
                row.monitor_id = (string)item["monitor.id"];
                row.model_type = category;
                row.item_context = localPath;
                row.SourceName = Path.GetFileName(localPath);
                if (category == "transfer")
                    row.SourceStatus = $"{action} {processing_item_vm.formatted_size((ulong)sent)} of {processing_item_vm.formatted_size((ulong)size)}";
                else
                    row.SourceStatus = $"{action} ({category})";
                row.Message = message;
                row.ActionButtonVisibilty = (category == "failed" || category == "dirty") ? "Visible" : "Collapsed";
                main_viewmodel.PendingItems.Add(row);
            }
        }

        /// <summary>Menu items carry "window/view" in their Tag.</summary>
        private void menu_item_Click(object sender, RoutedEventArgs e)
        {
            string[] target = ((string)((MenuItem)sender).Tag).Split('/');
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("dialogInstance", dialog_instance);
            view_dispatch_event(target[0], target[1], parameters);
        }

        private void retry_item_Click(object sender, RoutedEventArgs e)
        {
            processing_item_vm row = (processing_item_vm)((Button)sender).DataContext;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("localPath", row.item_context);
            view_dispatch_event("monitor_window", "retry_failure", parameters);
        }

        private void retry_all_Click(object sender, RoutedEventArgs e)
        {
            view_dispatch_event("monitor_window", "retry_all_failures", new Dictionary<string, object>());
        }
    }
}
