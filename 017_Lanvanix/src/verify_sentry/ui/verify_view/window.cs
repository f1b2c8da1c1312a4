/*
 * Builds dictionary models for four states of a single "verify_view" dialog (ready, busy, error
 * and success) and either opens it or patches it through loader.Instance. It also routes the
 * request strings that come back from the dialog to actions. Those requests are handled on a
 * thread-pool task: "send.sentry" shows the busy state, calls handlers.VerifySentry.verify_sentry,
 * then shows success or error, and the exit requests quit. The instance methods open and update
 * run on the WPF dispatcher to create the verify window or call SetModel on it. They share
 * verify_dialog and current_window_dialog_id, so view_close, view_close_no_exit and update depend
 * on open having run first.
 */
using System.Windows.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Product.Package;
using InstallerCommon;

// manage the lifetime of a view window dispatching user events
//   and response(s) from verify_main.cs
namespace verify_sentry.ui.verify_view {
  class window {
    /// <summary>
    /// initialize adds the constructor's handler to this event.
    /// </summary>
    public event view_dispatch_delegate_handler view_dispatch_event;
    public delegate void view_dispatch_delegate_handler(string window_name,
                                                        string view_name,
                                                        Dictionary<string, object> parameters);

    /// <summary>
    /// Ready state: continue sends "view.verify.event.send.sentry" and cancel sends
    /// "view.verify.event.exit.verify". continueButtonVisible is left out, and this class's open
    /// and update add it as "Visible" when it is absent. This is the only show method that returns
    /// the instance.
    /// </summary>
    public static loader.dialog_instance show_verify_sentry_dialog() {
      Dictionary<string, object> confirm_request = new Dictionary<string, object>();
      confirm_request.Add("request", "view.verify.event.send.sentry");

      Dictionary<string, object> cancel_request = new Dictionary<string, object>();
      cancel_request.Add("request", "view.verify.event.exit.verify");

      Dictionary<string, object> model = new Dictionary<string, object>();
      model.Add("title", $"{BuildConfig.welderix_dist_build_product_name} Verify Sentry");
      // The /RunBold and /RunNormal markers are part of the subject string and are passed
      // unchanged to SetModel.
      model.Add("messageSubject", $"/RunBoldVerify Sentry Alert/RunNormal");
      model.Add("messageBody", $"Send a test alert to Sentry.");

      model.Add("continueButton", "Send Alert");
      model.Add("cancelButton", "Exit");

      model.Add("cancelButtonVisible", "Visible");
      model.Add("spinnerVisible", "Collapsed");

      model.Add("confirmContext", confirm_request);
      model.Add("cancelContext", cancel_request);

      // close dialog if its already opened
      int dialog_id;
      // An existing dialog is closed without exiting the application and then fully reopened after
      // a 300 ms pause, rather than being patched in place.
      if (loader.Instance.get_dialog_id("verify_view", "verify_view", out dialog_id)) {
        loader.Instance.close_no_exit(dialog_id);
        Thread.Sleep(300);
      }

      loader.dialog_instance instance = loader.Instance.open("verify_view", model);
      return instance;
    }

    /// <summary>
    /// Busy state: both buttons are Collapsed and the spinner is Visible, so the user has nothing
    /// to click while the send runs.
    /// </summary>
    public static void show_verify_busy_dialog() {
      Dictionary<string, object> confirm_request = new Dictionary<string, object>();
      confirm_request.Add("request", "view.verify.event.send.sentry");

      Dictionary<string, object> cancel_request = new Dictionary<string, object>();
      cancel_request.Add("request", "view.verify.event.exit.verify");

      Dictionary<string, object> model = new Dictionary<string, object>();
      model.Add("title", $"{BuildConfig.welderix_dist_build_product_name} Verify Sentry");
      model.Add("messageSubject", $"/RunBoldVerify Sentry Alert/RunNormal");
      model.Add("messageBody", $"Send a test alert to Sentry.");

      model.Add("continueButton", "Send Alert");
      model.Add("continueButtonVisible", "Collapsed");
      model.Add("cancelButton", "Exit");
      model.Add("cancelButtonVisible", "Collapsed");
      model.Add("spinnerVisible", "Visible");

      model.Add("confirmContext", confirm_request);
      model.Add("cancelContext", cancel_request);

      int dialog_id;
      if (loader.Instance.get_dialog_id("verify_view", "verify_view", out dialog_id)) {
        // An existing dialog is patched rather than reopened. In this class's update, true resets
        // verify_dialog.event_processed to false.
        loader.Instance.update(dialog_id, model, true);
        Thread.Sleep(300);
      }
      else {
        loader.Instance.open("verify_view", model);
      }
    }

    /// <summary>
    /// Error state: the continue button is relabelled Retry but still sends "send.sentry", so
    /// pressing it repeats the whole busy, send and result sequence.
    /// </summary>
    public static void show_verify_error_dialog() {
      Dictionary<string, object> confirm_request = new Dictionary<string, object>();
      confirm_request.Add("request", "view.verify.event.send.sentry");

      Dictionary<string, object> cancel_request = new Dictionary<string, object>();
      cancel_request.Add("request", "view.verify.event.exit.verify");

      Dictionary<string, object> model = new Dictionary<string, object>();
      model.Add("title", $"{BuildConfig.welderix_dist_build_product_name} Verify Sentry");
      model.Add("messageSubject", $"/RunBoldVerify Sentry Error/RunNormal");
      model.Add("messageBody", $"Unable to send the alert to Sentry.");

      model.Add("continueButton", "Retry");
      model.Add("cancelButton", "Exit");

      model.Add("cancelButtonVisible", "Visible");
      model.Add("spinnerVisible", "Collapsed");

      model.Add("confirmContext", confirm_request);
      model.Add("cancelContext", cancel_request);

      int dialog_id;
      if (loader.Instance.get_dialog_id("verify_view", "verify_view", out dialog_id)) {
        loader.Instance.update(dialog_id, model, true);
        Thread.Sleep(300);
      }
      else {
        loader.Instance.open("verify_view", model);
      }
    }

    /// <summary>
    /// Success state: both contexts request exit and the continue button is Collapsed, so Exit is
    /// the only action.
    /// </summary>
    public static void show_verify_success_dialog(string sentryResponseCode) {
      Dictionary<string, object> confirm_request = new Dictionary<string, object>();
      confirm_request.Add("request", "view.verify.event.exit.verify");

      Dictionary<string, object> cancel_request = new Dictionary<string, object>();
      cancel_request.Add("request", "view.verify.event.exit.verify");

      Dictionary<string, object> model = new Dictionary<string, object>();
      model.Add("title", $"{BuildConfig.welderix_dist_build_product_name} Verify Sentry");
      model.Add("messageSubject", $"/RunBoldVerify Sentry Success/RunNormal");
      // The CRLF puts the returned event id on its own line under the success message.
      model.Add("messageBody", $"Success.  The test alert was sent to Sentry.\r\n[Sentry Envent ID:{sentryResponseCode}]");

      model.Add("continueButton", "Send Alert");
      model.Add("continueButtonVisible", "Collapsed");
      model.Add("cancelButton", "Exit");

      model.Add("cancelButtonVisible", "Visible");
      model.Add("spinnerVisible", "Collapsed");

      model.Add("confirmContext", confirm_request);
      model.Add("cancelContext", cancel_request);

      int dialog_id;
      if (loader.Instance.get_dialog_id("verify_view", "verify_view", out dialog_id)) {
        loader.Instance.update(dialog_id, model, true);
        Thread.Sleep(300);
      }
      else {
        loader.Instance.open("verify_view", model);
      }
    }

    /// <summary>
    /// Starts with no dialog, since an id of 0 makes get_dialog_id report none. It subscribes the
    /// caller's handler and wraps view_dispatch in child_view_dispatch_delegate.
    /// </summary>
    public window(loader.view_dispatch_delegate_handler view_dispatch_handler) {
      verify_dialog = null;
      current_window_dialog_id = 0;

      // initialize events
      initialize(view_dispatch_handler);
      child_view_dispatch_delegate = new loader.view_dispatch_delegate_handler(view_dispatch);

    }
    ~window() {
    }

    // initialize 
    public void initialize(loader.view_dispatch_delegate_handler view_dispatch_handler) {
      // Each call adds another subscription, so calling initialize again with the same handler
      // subscribes it twice.
      view_dispatch_event += new view_dispatch_delegate_handler(view_dispatch_handler);
    }

    // dispatch user action(s) and response(s) from main to child views.
    private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters) {
      // parameters must hold a string under "request". A missing key throws before the task
      // starts, and a non-string value fails the cast.
      string request = (string)parameters["request"];

      // The switch runs on a thread-pool thread so the caller is not held up by the send or the
      // 300 ms sleeps. UI work in view_close_no_exit, open and update is marshalled with
      // Dispatcher.Invoke.
      Task.Run(() => {
        switch (request) {
          case "view.verify.event.cancel":
            view_close_no_exit();
            break;
          // A user-closed dialog and an exit request are handled the same way: log and quit.
          case "view.verify.event.user.closed.dialog":
            // ensure exit
            ((Logger)App.runtime.services["logger"]).log($"Verify Sentry application exiting.");
            handlers.VerifySentry.quit();
            break;
          // exit the verify application
          case "view.verify.event.exit.verify": {
            ((Logger)App.runtime.services["logger"]).log($"Verify Sentry application exiting.");
            handlers.VerifySentry.quit();
            break;
          }
          // send a test alert and show the result
          case "view.verify.event.send.sentry": {
            // The busy state must be shown before the blocking verify_sentry call so the spinner
            // is visible while it runs. The success or error state then replaces it through
            // update.
            show_verify_busy_dialog();

            string sentryResponseCode = "";
            // verify_sentry reports success as its return value and hands back the event id
            // through sentryResponseCode, which then goes into the success message.
            if (handlers.VerifySentry.verify_sentry(out sentryResponseCode)) {
              show_verify_success_dialog(sentryResponseCode);
            }
            else {
              show_verify_error_dialog();
            }
            break;
          }
          default:
            // An unknown request fails the assertion in debug builds and is otherwise ignored.
            Debug.Assert(false);
            break;
        }
      });
    }

    /// <summary>
    /// Always false, so only one verify window is allowed, whatever the model holds.
    /// </summary>
    public bool allow_multiple_windows(Dictionary<string, object> model) {
      return false;
    }
    /// <summary>
    /// view_name is ignored and the single stored id is reported. An id of 0 counts as no dialog.
    /// </summary>
    public bool get_dialog_id(string view_name, out int dialog_id) {
      dialog_id = current_window_dialog_id;
      if (dialog_id == 0)
        return false;
      return true;
    }
    /// <summary>
    /// Requires a prior open, because verify_dialog is null until then.
    /// </summary>
    public bool view_close() {

      // dispatch to UI thread
      Application.Current.Dispatcher.Invoke(() => {
        verify_dialog.Close();
      });
      return true;
    }
    public bool view_close_no_exit() {
      // dispatch to UI thread
      Application.Current.Dispatcher.Invoke(() => {
        // Setting event_processed before Close is the only difference from view_close. update with
        // clear_dialog_event_handled set to true sets it back to false.
        verify_dialog.event_processed = true;
        verify_dialog.Close();
      });
      return true;
    }

    public loader.dialog_instance open(loader.dialog_instance instance, Dictionary<string, object> model) {

      // This adds the default to the caller's own dictionary, so the model passed in is changed.
      if (!model.ContainsKey("continueButtonVisible"))
        model.Add("continueButtonVisible", "Visible");

      // The instance's close delegates are bound to this window's methods, so later closes go to
      // the dialog this open creates.
      instance.view_close = new loader.view_close_delegate(view_close);
      instance.view_close_no_exit = new loader.view_close_no_exit_delegate(view_close_no_exit);

      Application.Current.Dispatcher.Invoke(() => {
        // The verify window must be created on the UI thread. Its dialog_instance supplies the id
        // recorded for get_dialog_id.
        verify_dialog = new verify( instance );
        current_window_dialog_id = verify_dialog.dialog_instance.dialog_id;
        // Requests raised by the dialog come back into view_dispatch on this window.
        verify_dialog.view_dispatch_event += new verify.view_dispatch_delegate_handler(view_dispatch);
        // Body comes before subject in the argument order. All ten keys are read, so a missing key
        // throws inside the dispatcher call.
        verify_dialog.SetModel((string)model["title"], 
                               (string)model["messageBody"], 
                               (string)model["messageSubject"] ,
                               (string)model["continueButtonVisible"],
                               (string)model["cancelButtonVisible"],
                               (string)model["continueButton"],
                               (string)model["cancelButton"],
                               (Dictionary<string, object>)model["confirmContext"],
                               (Dictionary<string, object>)model["cancelContext"],
                               (string)model["spinnerVisible"]);
        verify_dialog.Show();
      });
      return instance;
    }

    /// <summary>
    /// Despite the name, patch_model must carry every key that open reads, because all ten are read
    /// again here. It reuses the existing verify_dialog rather than creating one.
    /// </summary>
    public loader.dialog_instance update(loader.dialog_instance instance, Dictionary<string, object> patch_model, bool clear_dialog_event_handled) {

      if (!patch_model.ContainsKey("continueButtonVisible"))
        patch_model.Add("continueButtonVisible", "Visible");

      Application.Current.Dispatcher.Invoke(() => {
        verify_dialog.SetModel((string)patch_model["title"],
                               (string)patch_model["messageBody"],
                               (string)patch_model["messageSubject"], 
                               (string)patch_model["continueButtonVisible"],
                               (string)patch_model["cancelButtonVisible"],
                               (string)patch_model["continueButton"],
                               (string)patch_model["cancelButton"],
                               (Dictionary<string, object>)patch_model["confirmContext"],
                               (Dictionary<string, object>)patch_model["cancelContext"],
                               (string)patch_model["spinnerVisible"]);

        if (clear_dialog_event_handled) {
          verify_dialog.event_processed = false;
        }
      });
      return instance;
    }

    /// <summary>
    /// This is set only in the constructor and in open, so closing the dialog does not reset it.
    /// </summary>
    private int current_window_dialog_id;
    /// <summary>
    /// Assigned in the constructor to a loader delegate that wraps view_dispatch.
    /// </summary>
    public loader.view_dispatch_delegate_handler child_view_dispatch_delegate = null;
    public verify verify_dialog;
  }
}
