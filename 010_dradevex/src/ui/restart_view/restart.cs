using System.Collections.Generic;

namespace dradevex.ui.restart_view
{
    /// <summary>
    /// The restart dialog, bound to restart_vm.
    /// </summary>
    public class restart : welderix.framework.dialog
    {
        public loader.dialog_instance dialog_instance = null;
        private readonly restart_vm restart_viewmodel = new restart_vm();

        public restart(loader.dialog_instance instance) : base("view.restart")
        {
            dialog_instance = instance;
            DataContext = restart_viewmodel;
            closed = () => loader.Instance.dialog_closed(dialog_instance);
        }

        // Used by the window controller for setting the dialog's state
        public void SetModel(string title, string message_body, string message_subject, string display_cancel_button,
                             string continue_button_text, string cancel_button_text,
                             Dictionary<string, object> continue_process_context, Dictionary<string, object> cancel_process_context,
                             string spinner_visible)
        {
            restart_viewmodel.Title = title;
            restart_viewmodel.DisplayCancelButton = display_cancel_button;
            restart_viewmodel.ContinueButtonText = continue_button_text;
            restart_viewmodel.CancelButtonText = cancel_button_text;
            restart_viewmodel.SpinnerVisible = spinner_visible;
            restart_viewmodel.continue_process_context = continue_process_context;
            restart_viewmodel.cancel_process_context = cancel_process_context;
            set_messages(message_subject, message_body, continue_process_context, cancel_process_context);
        }
    }
}
