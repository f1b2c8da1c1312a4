using System.Collections.Generic;

namespace support_diagnostics.ui.diagnostics_view
{
    /// <summary>
    /// The support diagnostics dialog, bound to diagnostic_vm.
    /// </summary>
    public class diagnostic : welderix.framework.dialog
    {
        public loader.dialog_instance dialog_instance = null;
        private readonly diagnostic_vm diagnostic_viewmodel = new diagnostic_vm();

        public diagnostic(loader.dialog_instance instance) : base("view.diagnostic")
        {
            dialog_instance = instance;
            DataContext = diagnostic_viewmodel;
            closed = () => loader.Instance.dialog_closed(dialog_instance);
        }

        // Used by the window controller for setting the dialog's state
        public void SetModel(string title, string message_body, string message_subject, string display_continue_button, string display_cancel_button,
                             string continue_button_text, string cancel_button_text,
                             Dictionary<string, object> continue_process_context, Dictionary<string, object> cancel_process_context,
                             string spinner_visible)
        {
            diagnostic_viewmodel.Title = title;
            diagnostic_viewmodel.DisplayContinueButton = display_continue_button;
            diagnostic_viewmodel.DisplayCancelButton = display_cancel_button;
            diagnostic_viewmodel.ContinueButtonText = continue_button_text;
            diagnostic_viewmodel.CancelButtonText = cancel_button_text;
            diagnostic_viewmodel.SpinnerVisible = spinner_visible;
            set_messages(message_subject, message_body, continue_process_context, cancel_process_context);
        }
    }
}
