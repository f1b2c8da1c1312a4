/*
 * Opens, updates and closes the status dialog and routes its requests. show_status_dialog builds
 * the first model and asks the loader to open it, and the loader then calls open with a dialog
 * instance. open wires this object's close methods into that instance, builds and shows the dialog
 * on the UI thread, and sends a "view.status.event.check" request to the loader's handler. Later,
 * update pushes a new model into the same dialog. Requests coming back from the dialog go through
 * view_dispatch, which closes the dialog on cancel and forwards unknown requests to the loader.
 */
using System.Windows;
using System.Collections.Generic;

namespace dradevex.ui.status_view {
   class window {
      public status status_dialog;
      int current_window_dialog_id;


      public static loader.dialog_instance show_status_dialog() {

         // Both contexts carry the same cancel request, so pressing either button closes the
         // dialog through view_dispatch.
         Dictionary<string, object> confirmContext = new Dictionary<string, object>();
         confirmContext.Add("request", "view.status.event.cancel");
         Dictionary<string, object> cancelContext = new Dictionary<string, object>();
         cancelContext.Add("request", "view.status.event.cancel");

         Dictionary<string, object> model = new Dictionary<string, object>();
         model.Add("title", $"{Product.Package.BuildConfig.welderix_dist_build_product_name} Update");
         model.Add("messageSubject", "/RunBoldChecking for Update/RunNormal");
         model.Add("messageBody", $"Comparing versions with the latest available.");
         // Both buttons are labelled "Cancel" in this first state.
         model.Add("continueButton", "Cancel"); model.Add("cancelButton", "Cancel");
         model.Add("cancelButtonVisible", "Collapsed");
         model.Add("spinnerVisible", "Visible");
         model.Add("confirmContext", confirmContext);
         model.Add("cancelContext", cancelContext);

         int dialog_id;
         // If a status dialog is already open, it is closed without exiting, and the thread waits
         // 300 ms before the new one is opened.
         if(loader.Instance.get_dialog_id("status_view", "status_view", out dialog_id)) {
            loader.Instance.close_no_exit(dialog_id);
            System.Threading.Thread.Sleep(300);
         }
         loader.dialog_instance instance = loader.Instance.open("status_view", model);

         return instance;

      }


      /// <summary>
      /// The handler's signature matches loader.view_dispatch_delegate_handler, so initialize can
      /// wrap the loader's handler in this delegate type.
      /// </summary>
      public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
      public event view_dispatch_delegate_handler view_dispatch_event;

      public window(loader.view_dispatch_delegate_handler view_dispatch_handler) {
         status_dialog = null;
         // A dialog id of 0 means that no dialog has been opened yet; get_dialog_id relies on
         // this.
         current_window_dialog_id = 0;
         initialize(view_dispatch_handler);
      }

      ~window() {

      }

      public void initialize(loader.view_dispatch_delegate_handler view_dispatch_handler) {
         this.view_dispatch_event+=new view_dispatch_delegate_handler(view_dispatch_handler);
      }

      /// <summary>
      /// This reads parameters["request"] before starting the task, so a missing key throws on the
      /// caller's thread. The switch then runs on a pool thread, and view_close_no_exit marshals
      /// its work back to the UI thread.
      /// </summary>
      private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters) {
         string request = (string)parameters["request"];

         System.Threading.Tasks.Task.Run(() => {
            switch(request) {
               case "view.status.event.cancel":
                  view_close_no_exit();
                  break;
               // A close made by the user is dropped here and is not forwarded to the loader.
               case "view.status.event.user.closed.dialog":
                  break;
               default:
                  // This relies on initialize having subscribed a handler. Without one the event
                  // is null, and invoking it inside the task throws there.
                  view_dispatch_event(window_name, view_name, parameters);
                  break;
            }
         });
      }

      public bool allow_multiple_windows(Dictionary<string, object> model) {
         return false;
      }

      public bool get_dialog_id(string view_name, out int dialog_id) {
         // This returns whichever dialog was opened last, whatever view_name is passed in.
         dialog_id = current_window_dialog_id;
         if(dialog_id==0)
            return false;
         return true;
      }

      public bool view_close() {
         System.Windows.Application.Current.Dispatcher.Invoke(() => {
            status_dialog.Close();
         });
         return true;
      }

      public bool view_close_no_exit() {
         System.Windows.Application.Current.Dispatcher.Invoke(() => {
            // The flag is set before Close, so anything that Close triggers on the status dialog
            // already sees it set. This is the one difference from view_close.
            status_dialog.event_processed = true;
            status_dialog.Close();
         });
         return true;
      }

      public loader.dialog_instance open(loader.dialog_instance instance, Dictionary<string, object> model) {
         // Handing these methods to the instance lets the loader close this dialog without holding
         // a reference to this window.
         instance.view_close = this.view_close;
         instance.view_close_no_exit = this.view_close_no_exit;

         System.Windows.Application.Current.Dispatcher.Invoke(delegate { // don't use background, when version is retrieved valid update work fine, but file download seems to take forever
            this.status_dialog = new dradevex.ui.status_view.status(instance);
            // The id is taken from the dialog's instance so that get_dialog_id can report it
            // later.
            this.current_window_dialog_id = this.status_dialog.dialog_instance.dialog_id;
            this.status_dialog.view_dispatch_event+=view_dispatch;
            // The model must contain all nine keys with these types; a missing key or a wrong type
            // throws inside Dispatcher.Invoke.
            this.status_dialog.SetModel((string)model["title"], (string)model["messageBody"], (string)model["messageSubject"], (string)model["cancelButtonVisible"], (string)model["continueButton"], (string)model["cancelButton"], (Dictionary<string, object>)model["confirmContext"], (Dictionary<string, object>)model["cancelContext"], (string)model["spinnerVisible"]);
            this.status_dialog.Show();
            string window_name = "NA";
            string view_name = "NA";
            Dictionary<string, object> patch_model = new Dictionary<string, object>();
            // Once the dialog is shown, a check request is sent to the loader's handler; the
            // window and view names are the placeholder "NA".
            patch_model["request"] = "view.status.event.check";
            this.view_dispatch_event(window_name, view_name, patch_model);
         });
         return instance;
      }

      public loader.dialog_instance update(loader.dialog_instance instance, Dictionary<string, object> patch_model) {
         // Dispatcher.Invoke is synchronous, so the caller waits until the UI thread has applied
         // the new model. The patch needs the same nine keys as open, and status_dialog must
         // already exist.
         System.Windows.Application.Current.Dispatcher.Invoke(() => {
            this.status_dialog.SetModel((string)patch_model["title"], (string)patch_model["messageBody"], (string)patch_model["messageSubject"], (string)patch_model["cancelButtonVisible"], (string)patch_model["continueButton"], (string)patch_model["cancelButton"], (Dictionary<string, object>)patch_model["confirmContext"], (Dictionary<string, object>)patch_model["cancelContext"], (string)patch_model["spinnerVisible"]);
         });
         return instance;
      }

   }

}
