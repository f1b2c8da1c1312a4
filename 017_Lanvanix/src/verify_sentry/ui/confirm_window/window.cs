using System.Collections.Generic;
using System.Windows;

// manage the lifetime of a confirm dialog dispatching user events to the application's dispatcher
namespace verify_sentry.ui.confirm_window {
  /// <summary>
  /// The confirm dialog is the verify dialog with the same model keys; its requests go to the
  /// dispatcher the loader was initialized with.
  /// </summary>
  class window {
    public window(loader.view_dispatch_delegate_handler view_dispatch_handler) {
      this.view_dispatch_handler = view_dispatch_handler;
      confirm_dialog = null;
      current_window_dialog_id = 0;
    }

    public bool allow_multiple_windows(Dictionary<string, object> model) {
      return false;
    }

    public bool get_dialog_id(string view_name, out int dialog_id) {
      dialog_id = current_window_dialog_id;
      if (dialog_id == 0)
        return false;
      return true;
    }

    public bool view_close() {
      Application.Current.Dispatcher.Invoke(() => {
        confirm_dialog.Close();
      });
      return true;
    }

    public bool view_close_no_exit() {
      Application.Current.Dispatcher.Invoke(() => {
        confirm_dialog.event_processed = true;
        confirm_dialog.Close();
      });
      return true;
    }

    public loader.dialog_instance open(loader.dialog_instance instance, Dictionary<string, object> model) {
      if (!model.ContainsKey("continueButtonVisible"))
        model.Add("continueButtonVisible", "Visible");

      instance.view_close = new loader.view_close_delegate(view_close);
      instance.view_close_no_exit = new loader.view_close_no_exit_delegate(view_close_no_exit);

      Application.Current.Dispatcher.Invoke(() => {
        confirm_dialog = new verify_view.verify(instance);
        current_window_dialog_id = instance.dialog_id;
        confirm_dialog.view_dispatch_event += (window_name, view_name, parameters) => view_dispatch_handler(window_name, view_name, parameters);
        set_model(model);
        confirm_dialog.Show();
      });
      return instance;
    }

    public loader.dialog_instance update(loader.dialog_instance instance, Dictionary<string, object> patch_model, bool clear_dialog_event_handled) {
      if (!patch_model.ContainsKey("continueButtonVisible"))
        patch_model.Add("continueButtonVisible", "Visible");

      Application.Current.Dispatcher.Invoke(() => {
        set_model(patch_model);
        if (clear_dialog_event_handled)
          confirm_dialog.event_processed = false;
      });
      return instance;
    }

    private void set_model(Dictionary<string, object> model) {
      confirm_dialog.SetModel((string)model["title"],
                              (string)model["messageBody"],
                              (string)model["messageSubject"],
                              (string)model["continueButtonVisible"],
                              (string)model["cancelButtonVisible"],
                              (string)model["continueButton"],
                              (string)model["cancelButton"],
                              (Dictionary<string, object>)model["confirmContext"],
                              (Dictionary<string, object>)model["cancelContext"],
                              (string)model["spinnerVisible"]);
    }

    private loader.view_dispatch_delegate_handler view_dispatch_handler;
    private int current_window_dialog_id;
    private verify_view.verify confirm_dialog;
  }
}
