using System.Collections.Generic;

namespace support_diagnostics.ui.confirm_window
{
    /// <summary>
    /// The confirm dialog. Its contexts name the window, view and parameters to dispatch to
    /// ("continueWindow"/"continueView"/"continueParameters", "cancelWindow"/...); closing it by
    /// hand sends the cancel context.
    /// </summary>
    public class confirm : welderix.framework.dialog
    {
        public loader.dialog_instance dialog_instance = null;
        private readonly diagnostics_view.diagnostic_vm confirm_viewmodel = new diagnostics_view.diagnostic_vm();

        public confirm(loader.dialog_instance instance) : base("confirm_window")
        {
            dialog_instance = instance;
            DataContext = confirm_viewmodel;
            closed = () => loader.Instance.dialog_closed(dialog_instance);
        }

        public void SetModel(string title, string message_body, string message_subject, string display_cancel_button,
                             string continue_button_text, string cancel_button_text,
                             Dictionary<string, object> continue_process_context, Dictionary<string, object> cancel_process_context,
                             string spinner_visible)
        {
            confirm_viewmodel.Title = title;
            confirm_viewmodel.DisplayCancelButton = display_cancel_button;
            confirm_viewmodel.ContinueButtonText = continue_button_text;
            confirm_viewmodel.CancelButtonText = cancel_button_text;
            confirm_viewmodel.SpinnerVisible = spinner_visible;
            set_messages(message_subject, message_body, continue_process_context, cancel_process_context);
        }

        protected override void continue_button_click()
        {
            dialog_instance.processing_successful = true;
            dialog_instance.processing_status = 1;
            dispatch((string)continue_context["continueWindow"], (string)continue_context["continueView"], (Dictionary<string, object>)continue_context["continueParameters"]);
        }

        protected override void cancel_button_click()
        {
            event_processed = true;
            dialog_instance.processing_status = -1;
            user_closed_dialog();
            Close();
        }

        protected override void user_closed_dialog()
        {
            dispatch((string)cancel_context["cancelWindow"], (string)cancel_context["cancelView"], (Dictionary<string, object>)cancel_context["cancelParameters"]);
        }
    }
}
