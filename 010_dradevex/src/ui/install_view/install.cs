using System.Collections.Generic;

namespace dradevex.ui.install_view
{
    /// <summary>
    /// The install dialog, bound to install_vm.
    /// </summary>
    public class install : welderix.framework.dialog
    {
        public loader.dialog_instance dialog_instance = null;
        private readonly install_vm install_viewmodel = new install_vm();

        public install(loader.dialog_instance instance) : base("view.install")
        {
            dialog_instance = instance;
            DataContext = install_viewmodel;
            closed = () => loader.Instance.dialog_closed(dialog_instance);
        }

        // Used by the window controller for setting the dialog's state
        public void SetModel(string title, string message_body, string message_subject, string display_cancel_button,
                             string continue_button_text, string cancel_button_text,
                             Dictionary<string, object> continue_process_context, Dictionary<string, object> cancel_process_context,
                             string spinner_visible)
        {
            install_viewmodel.Title = title;
            install_viewmodel.DisplayCancelButton = display_cancel_button;
            install_viewmodel.ContinueButtonText = continue_button_text;
            install_viewmodel.CancelButtonText = cancel_button_text;
            install_viewmodel.SpinnerVisible = spinner_visible;
            install_viewmodel.continue_process_context = continue_process_context;
            install_viewmodel.cancel_process_context = cancel_process_context;
            set_messages(message_subject, message_body, continue_process_context, cancel_process_context);
        }
    }
}
