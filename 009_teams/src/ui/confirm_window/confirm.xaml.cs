using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace teams.ui.confirm_window
{
    /// <summary>
    /// Interaction logic for confirm.xaml: the confirm and error dialog. Buttons dispatch the
    /// window, view and parameters of their process context.
    /// </summary>
    public partial class confirm : Window
    {
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
        public event view_dispatch_delegate_handler view_dispatch_event;

        public confirm_vm confirm_viewmodel;
        public loader.dialog_instance dialog_instance = null;
        public bool event_processed = false;

        public confirm(loader.dialog_instance instance)
        {
            dialog_instance = instance;

            InitializeComponent();

            confirm_viewmodel = new confirm_vm();
            confirm_viewmodel.ContinueButtonText = "Continue";
            confirm_viewmodel.CancelButtonText = "Cancel";
            this.DataContext = this.confirm_viewmodel;

            this.Closing += new CancelEventHandler(OnWindowClosing);
            this.Topmost = true;
        }

        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (this.event_processed == false)
            {
                // closed with the x button: act like a cancel
                this.event_processed = true;
                dialog_instance.processing_successful = false;
                dialog_instance.processing_status = -2;

                Dictionary<string, object> parameters = (Dictionary<string, object>)confirm_viewmodel.cancel_process_context["cancelParameters"];
                parameters["OnWindowClosing"] = "userClosedDialog";
                parameters["dialogInstance"] = dialog_instance;
                view_dispatch_event((string)confirm_viewmodel.cancel_process_context["cancelWindow"], (string)confirm_viewmodel.cancel_process_context["cancelView"], parameters);
            }
            loader.Instance.dialog_closed(dialog_instance);
        }

        /* Sets the properties for the pop up; dialog_visible "Show" shows it, "Hide" hides it */
        public void SetModel(string title, string message_body, string bold_message_subject, string error_message, string display_cancel_button, string continue_button_text, string cancel_button_text, Dictionary<string, object> continue_process_context, Dictionary<string, object> cancel_process_context, string spinner_visible, Dictionary<string, object> third_action_process_context, string third_action_button_text, string display_third_action_button, string checkbox_one_subject, string checkbox_one_detail, string checkbox_two_subject, string checkbox_two_detail, string dialog_visible)
        {
            if (title != null)
                confirm_viewmodel.Title = title;

            if (continue_button_text != null)
            {
                confirm_viewmodel.ContinueButtonText = continue_button_text;
                confirm_viewmodel.DisplayContinueButton = "Visible";
            }
            else
                confirm_viewmodel.DisplayContinueButton = "Collapsed";

            if (third_action_button_text != null)
                confirm_viewmodel.ThirdActionButtonText = third_action_button_text;

            if (message_body != null)
                format_text_block(textblock_message_body, message_body);
            if (bold_message_subject != null && bold_message_subject != "")
            {
                format_text_block(textblock_message_subject, bold_message_subject);
                confirm_viewmodel.BoldMessageVisible = "Visible";
            }
            else
                confirm_viewmodel.BoldMessageVisible = "Collapsed";

            confirm_viewmodel.ErrorMessageBody = error_message ?? "";
            confirm_viewmodel.ErrorMessageVisible = (error_message != null && error_message != "") ? "Visible" : "Collapsed";

            confirm_viewmodel.CheckboxOneVisible = (checkbox_one_subject != null && checkbox_one_subject != "") ? "Visible" : "Collapsed";
            confirm_viewmodel.CheckboxOneSubject = checkbox_one_subject;
            confirm_viewmodel.CheckboxOneDetail = checkbox_one_detail;
            confirm_viewmodel.CheckboxTwoVisible = (checkbox_two_subject != null && checkbox_two_subject != "") ? "Visible" : "Collapsed";
            confirm_viewmodel.CheckboxTwoSubject = checkbox_two_subject;
            confirm_viewmodel.CheckboxTwoDetail = checkbox_two_detail;

            if (display_cancel_button != null)
                confirm_viewmodel.DisplayCancelButton = display_cancel_button;
            if (display_third_action_button != null)
                confirm_viewmodel.DisplayThirdActionButton = display_third_action_button;
            if (cancel_button_text != null)
                confirm_viewmodel.CancelButtonText = cancel_button_text;

            if (continue_process_context != null)
                confirm_viewmodel.continue_process_context = continue_process_context;
            if (cancel_process_context != null)
                confirm_viewmodel.cancel_process_context = cancel_process_context;
            if (third_action_process_context != null)
                confirm_viewmodel.third_action_process_context = third_action_process_context;

            if (spinner_visible != null)
                confirm_viewmodel.SpinnerVisible = spinner_visible;

            if (dialog_visible == "Hide")
                this.Hide();
            else
                this.Show();
        }

        /// <summary>
        /// The text carries /RunNormal, /RunBold and /RunItalic markers; each styles the text
        /// after it, up to the next marker.
        /// </summary>
        private static void format_text_block(TextBlock block, string text)
        {
            block.Inlines.Clear();
            string style = "/RunNormal";
            foreach (string part in Regex.Split(text, "(/RunNormal|/RunBold|/RunItalic)"))
            {
                if (part == "/RunNormal" || part == "/RunBold" || part == "/RunItalic")
                {
                    style = part;
                    continue;
                }
                Run run = new Run(part);
                if (style == "/RunBold") run.FontWeight = FontWeights.Bold;
                if (style == "/RunItalic") run.FontStyle = FontStyles.Italic;
                block.Inlines.Add(run);
            }
        }

        private void okay_button_click(object sender, RoutedEventArgs e)
        {
            dialog_instance.processing_successful = true;
            dialog_instance.processing_status = 1;

            confirm_viewmodel.continue_process_context["checkboxOneChecked"] = confirm_viewmodel._checkbox_one_checked;
            confirm_viewmodel.continue_process_context["checkboxTwoChecked"] = confirm_viewmodel._checkbox_two_checked;
            confirm_viewmodel.continue_process_context["dialogInstance"] = dialog_instance;

            view_dispatch_event((string)confirm_viewmodel.continue_process_context["continueWindow"], (string)confirm_viewmodel.continue_process_context["continueView"], confirm_viewmodel.continue_process_context);
        }

        private void cancel_button_click(object sender, RoutedEventArgs e)
        {
            this.event_processed = true;
            dialog_instance.processing_successful = false;
            dialog_instance.processing_status = -1;

            Dictionary<string, object> parameters = (Dictionary<string, object>)confirm_viewmodel.cancel_process_context["cancelParameters"];
            view_dispatch_event((string)confirm_viewmodel.cancel_process_context["cancelWindow"], (string)confirm_viewmodel.cancel_process_context["cancelView"], parameters);
            this.Close();
        }

        private void third_action_button_click(object sender, RoutedEventArgs e)
        {
            dialog_instance.processing_successful = false;
            dialog_instance.processing_status = -1;

            Dictionary<string, object> parameters = (Dictionary<string, object>)confirm_viewmodel.third_action_process_context["thirdActionParameters"];
            parameters["dialogInstance"] = dialog_instance;
            view_dispatch_event((string)confirm_viewmodel.third_action_process_context["thirdActionWindow"], (string)confirm_viewmodel.third_action_process_context["thirdActionView"], parameters);
        }

        private void Checkbox_one_Click(object sender, RoutedEventArgs e)
        {
            this.confirm_viewmodel._checkbox_one_checked = (this.checkbox_one.IsChecked == true);
        }

        private void Checkbox_two_Click(object sender, RoutedEventArgs e)
        {
            this.confirm_viewmodel._checkbox_two_checked = (this.checkbox_two.IsChecked == true);
        }
    }
}
