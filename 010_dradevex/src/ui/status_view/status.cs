using System.Collections.Generic;

namespace dradevex.ui.status_view
{
    /// <summary>
    /// The status dialog, bound to status_vm.
    /// </summary>
    public class status : welderix.framework.dialog
    {
        public loader.dialog_instance dialog_instance = null;
        private readonly status_vm status_viewmodel = new status_vm();

        public status(loader.dialog_instance instance) : base("view.status")
        {
            dialog_instance = instance;
            DataContext = status_viewmodel;
            closed = () => loader.Instance.dialog_closed(dialog_instance);
        }

        // Used by the window controller for setting the dialog's state
        public void SetModel(string title, string message_body, string message_subject, string display_cancel_button,
                             string continue_button_text, string cancel_button_text,
                             Dictionary<string, object> continue_process_context, Dictionary<string, object> cancel_process_context,
                             string spinner_visible)
        {
            status_viewmodel.Title = title;
            status_viewmodel.DisplayCancelButton = display_cancel_button;
            status_viewmodel.ContinueButtonText = continue_button_text;
            status_viewmodel.CancelButtonText = cancel_button_text;
            status_viewmodel.SpinnerVisible = spinner_visible;
            status_viewmodel.continue_process_context = continue_process_context;
            status_viewmodel.cancel_process_context = cancel_process_context;
            set_messages(message_subject, message_body, continue_process_context, cancel_process_context);
        }
    }
}
