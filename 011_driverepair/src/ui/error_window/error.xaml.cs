/*
 * Shows an always-on-top error dialog bound to an error_vm view model. SetModel fills in the
 * title, the body and optional detail text; when there is no detail, it hides the details link,
 * collapses the detail row and resets the height. Clicking the details text shows or hides the
 * detail area by checking and swapping the link's label. However the window closes, it reports its
 * dialog instance to loader.Instance.dialog_closed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace drive_repair.ui.error_window
{
    public partial class error: Window
    {
        /// <summary>
        /// Height the window is set to when SetModel receives no detail text.
        /// </summary>
        private static int default_window_height = 250;
        public delegate void view_dispatch_delegate_handler(
            string window_name,
            string view_name,
            Dictionary<string, object> parameters);

        public event view_dispatch_delegate_handler view_dispatch_event;
        public error_vm error_viewmodel;
        public loader.dialog_instance dialog_instance = null;

        public error(loader.dialog_instance instance)
        {
            dialog_instance = instance;
            this.InitializeComponent();
            // Hooked here so that every way of closing, including the OK button's Close call,
            // notifies the loader.
            this.Closing += OnWindowClosing;
            error_viewmodel = new error_vm();
            DataContext = error_viewmodel;
            this.Topmost = true;
            // Detail text starts collapsed and appears only after the user clicks the toggle.
            error_viewmodel.ErrorDetailVisible = "Collapsed";
        }

        public void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            loader.Instance.dialog_closed(dialog_instance);
        }

        public void SetModel(string title, string message_body, string error_detail)
        {
            if (title != null)
                error_viewmodel.Title = title;
            if(message_body != null)
                error_viewmodel.MessageBody = message_body;
            // An empty string is treated as no detail, the same as null.
            if (error_detail != null && error_detail != "")
            {
                error_viewmodel.ErrorDetail = error_detail;
                error_viewmodel.MoreDetailsVisible = "Visible";
            } else
            {
                error_viewmodel.MoreDetailsVisible = "Hidden";
                error_viewmodel.ErrorDetailVisible = "Collapsed";
                this.Height = default_window_height;
                // The row is looked up by name and skipped if the lookup yields null; a zero
                // height removes the space it takes.
                RowDefinition detailRow = this.FindName("detail_row") as RowDefinition;
                if(detailRow != null)
                    detailRow.Height = new GridLength(0);
            }

        }

        private void okay_button_click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        private void TextBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Hand;
        }

        private void TextBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = null;
        }

        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The toggle's state lives in the label text itself. Only an exact match of "More
            // details" expands the detail; any other text, such as "Less Details", collapses it.
            // This literal and the one set below must stay in step.
            if(error_viewmodel.MoreDetailsMessage == "More details")
            {
                error_viewmodel.MoreDetailsVisible = "Visible";
                error_viewmodel.ErrorDetailVisible = "Visible";
                error_viewmodel.MoreDetailsMessage = "Less Details";
            }
            else
            {
                error_viewmodel.MoreDetailsVisible = "Visible";
                error_viewmodel.ErrorDetailVisible = "Collapsed";
                error_viewmodel.MoreDetailsMessage = "More details";
            }
        }
    }
}
