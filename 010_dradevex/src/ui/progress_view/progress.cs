using System.Collections.Generic;

namespace dradevex.ui.progress_view
{
    /// <summary>
    /// The progress dialog, bound to progress_vm.
    /// </summary>
    public class progress : welderix.framework.dialog
    {
        public loader.dialog_instance dialog_instance = null;
        private readonly progress_vm progress_viewmodel = new progress_vm();

        public progress(loader.dialog_instance instance) : base("view.progress")
        {
            dialog_instance = instance;
            DataContext = progress_viewmodel;
            closed = () => loader.Instance.dialog_closed(dialog_instance);
        }

        // Used by the window controller for setting the dialog's state
        public void SetModel(string title, string message_body, string message_subject, string display_cancel_button,
                             string continue_button_text, string cancel_button_text,
                             Dictionary<string, object> continue_process_context, Dictionary<string, object> cancel_process_context,
                             string spinner_visible)
        {
            progress_viewmodel.Title = title;
            progress_viewmodel.DisplayCancelButton = display_cancel_button;
            progress_viewmodel.ContinueButtonText = continue_button_text;
            progress_viewmodel.CancelButtonText = cancel_button_text;
            progress_viewmodel.SpinnerVisible = spinner_visible;
            progress_viewmodel.continue_process_context = continue_process_context;
            progress_viewmodel.cancel_process_context = cancel_process_context;
            set_messages(message_subject, message_body, continue_process_context, cancel_process_context);
        }

        // Used by the window controller for the download percentage
        public void SetModel(string message_subject)
        {
            set_messages(message_subject, null, null, null);
        }
    }
}
