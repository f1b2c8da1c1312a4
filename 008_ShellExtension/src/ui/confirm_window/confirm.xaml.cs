using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using static ShellExtension.ui.loader;

namespace ShellExtension.ui.confirm_window
{
    /// <summary>
    /// The confirm dialog. Continue dispatches the confirm context and leaves the dialog open for
    /// the handler to update or close; cancel, or closing the dialog, dispatches the cancel context.
    /// Both carry the dialog instance as "dialogInstance".
    /// </summary>
    public partial class confirm : Window
    {
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
        public event view_dispatch_delegate_handler view_dispatch_event;

        public dialog_instance dialog_instance = null;
        /// <summary>
        /// Set once the cancel context was dispatched or the close came from the program, so that
        /// closing does not dispatch it (again).
        /// </summary>
        public bool event_processed = false;

        private Dictionary<string, object> confirm_context = null;
        private Dictionary<string, object> cancel_context = null;

        public confirm(dialog_instance instance)
        {
            dialog_instance = instance;
            InitializeComponent();
            Closing += OnWindowClosing;
        }

        /// <summary>
        /// model: title, messageSubject, messageBody, continueButton, cancelButton (empty hides
        /// it), isDefault, spinnerVisible, confirmContext, cancelContext.
        /// </summary>
        public void SetModel(Dictionary<string, object> model)
        {
            Title = (string)model["title"];
            set_text(textblock_message_subject, (string)model["messageSubject"]);
            set_text(textblock_message_body, (string)model["messageBody"]);
            continue_button.Content = (string)model["continueButton"];
            continue_button.IsDefault = (bool)model["isDefault"];
            continue_button.Visibility = string.IsNullOrEmpty((string)model["continueButton"]) ? Visibility.Collapsed : Visibility.Visible;
            cancel_button.Content = (string)model["cancelButton"];
            cancel_button.Visibility = string.IsNullOrEmpty((string)model["cancelButton"]) ? Visibility.Collapsed : Visibility.Visible;
            spinner.Visibility = (bool)model["spinnerVisible"] ? Visibility.Visible : Visibility.Collapsed;
            confirm_context = (Dictionary<string, object>)model["confirmContext"];
            cancel_context = (Dictionary<string, object>)model["cancelContext"];
        }

        /// <summary>
        /// "/RunBold", "/RunItalic" and "/RunNormal" switch the style of the text after them, e.g.
        /// "/RunBoldDelete a.txt?/RunNormal".
        /// </summary>
        private static void set_text(System.Windows.Controls.TextBlock block, string text)
        {
            block.Inlines.Clear();
            string style = "/RunNormal";
            foreach (string part in Regex.Split(text ?? "", "(/RunBold|/RunItalic|/RunNormal)"))
            {
                if (part == "/RunBold" || part == "/RunItalic" || part == "/RunNormal")
                {
                    style = part;
                    continue;
                }
                Run run = new Run(part);
                if (style == "/RunBold") run.FontWeight = FontWeights.Bold;
                if (style == "/RunItalic") run.FontStyle = FontStyles.Italic;
                block.Inlines.Add(run);
            }
            block.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void continue_button_click(object sender, RoutedEventArgs e)
        {
            dialog_instance.processing_successful = true;
            dialog_instance.processing_status = 1;
            confirm_context["dialogInstance"] = dialog_instance;
            view_dispatch_event((string)confirm_context["continueWindow"], (string)confirm_context["continueView"], confirm_context);
        }

        private void cancel_button_click(object sender, RoutedEventArgs e)
        {
            dispatch_cancel(-1);
            Close();
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            dispatch_cancel(-2);
            loader.Instance.dialog_closed(dialog_instance);
        }

        private void dispatch_cancel(int status)
        {
            if (event_processed)
                return;
            event_processed = true;
            dialog_instance.processing_successful = false;
            dialog_instance.processing_status = status;
            Dictionary<string, object> cancel_parameters = (Dictionary<string, object>)cancel_context["cancelParameters"];
            cancel_parameters["dialogInstance"] = dialog_instance;
            view_dispatch_event((string)cancel_context["cancelWindow"], (string)cancel_context["cancelView"], cancel_parameters);
        }
    }
}
