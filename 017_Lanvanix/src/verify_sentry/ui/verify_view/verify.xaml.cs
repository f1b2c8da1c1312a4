using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace verify_sentry.ui.verify_view {
  /// <summary>
  /// The dialog: title, bold subject, body, continue and cancel buttons and a spinner. A button
  /// dispatches its request context; closing the window any other way dispatches
  /// "view.verify.event.user.closed.dialog".
  /// </summary>
  public partial class verify : Window {
    public delegate void view_dispatch_delegate_handler(string window_name,
                                                        string view_name,
                                                        Dictionary<string, object> parameters);
    public event view_dispatch_delegate_handler view_dispatch_event;

    public verify_vm verify_viewmodel;

    // dialog instance tracked by the loader
    public loader.dialog_instance dialog_instance = null;

    // set once a request is dispatched, so closing the window does not send another one
    public bool event_processed = false;

    public verify(loader.dialog_instance instance) {
      dialog_instance = instance;

      InitializeComponent();

      verify_viewmodel = new verify_vm();
      this.DataContext = verify_viewmodel;

      Closing += OnWindowClosing;
    }

    public void OnWindowClosing(object sender, CancelEventArgs e) {
      if (!event_processed) {
        event_processed = true;

        Dictionary<string, object> closed_request = new Dictionary<string, object>();
        closed_request.Add("request", "view.verify.event.user.closed.dialog");
        view_dispatch_event(dialog_instance.dialog_name, dialog_instance.dialog_name, closed_request);
      }

      // let loader know dialog instance has closed
      loader.Instance.dialog_closed(dialog_instance);
    }

    // Used by the window controller to set the dialog's state. The subject's /RunBold and
    // /RunNormal marks are shown as one bold line.
    public void SetModel(string title,
                         string message_body,
                         string bold_message_subject,
                         string display_continue_button,
                         string display_cancel_button,
                         string continue_button_text,
                         string cancel_button_text,
                         Dictionary<string, object> continue_process_context,
                         Dictionary<string, object> cancel_process_context,
                         string spinner_visible) {
      verify_viewmodel.Title = title;
      verify_viewmodel.BoldMessageSubject = bold_message_subject.Replace("/RunBold", "").Replace("/RunNormal", "");
      textblock_message_body.Text = message_body;
      verify_viewmodel.DisplayContinueButton = display_continue_button;
      verify_viewmodel.DisplayCancelButton = display_cancel_button;
      verify_viewmodel.ContinueButtonText = continue_button_text;
      verify_viewmodel.CancelButtonText = cancel_button_text;
      verify_viewmodel.continue_process_context = continue_process_context;
      verify_viewmodel.cancel_process_context = cancel_process_context;
      verify_viewmodel.SpinnerVisible = spinner_visible;
    }

    private void continue_button_click(object sender, RoutedEventArgs e) {
      event_processed = true;
      view_dispatch_event(dialog_instance.dialog_name, dialog_instance.dialog_name, verify_viewmodel.continue_process_context);
    }

    private void cancel_button_click(object sender, RoutedEventArgs e) {
      event_processed = true;
      view_dispatch_event(dialog_instance.dialog_name, dialog_instance.dialog_name, verify_viewmodel.cancel_process_context);
    }
  }
}
