using System.Collections.Generic;

namespace dradevex.ui.update_view
{
    /// <summary>
    /// The update dialog, bound to update_vm.
    /// </summary>
    public class update : welderix.framework.dialog
    {
        public loader.dialog_instance dialog_instance = null;
        private readonly update_vm update_viewmodel = new update_vm();

        public update(loader.dialog_instance instance) : base("view.update")
        {
            dialog_instance = instance;
            DataContext = update_viewmodel;
            closed = () => loader.Instance.dialog_closed(dialog_instance);
        }

        // Used by the window controller for setting the dialog's state
        public void SetModel(string title, string message_body, string message_subject, string display_continue_button, string display_cancel_button,
                             string continue_button_text, string cancel_button_text,
                             Dictionary<string, object> continue_process_context, Dictionary<string, object> cancel_process_context,
                             string spinner_visible)
        {
            update_viewmodel.Title = title;
            update_viewmodel.DisplayContinueButton = display_continue_button;
            update_viewmodel.DisplayCancelButton = display_cancel_button;
            update_viewmodel.ContinueButtonText = continue_button_text;
            update_viewmodel.CancelButtonText = cancel_button_text;
            update_viewmodel.SpinnerVisible = spinner_visible;
            update_viewmodel.continue_process_context = continue_process_context;
            update_viewmodel.cancel_process_context = cancel_process_context;
            set_messages(message_subject, message_body, continue_process_context, cancel_process_context);
        }
    }
}
