/*
 * Opens, updates and closes a single progress dialog on the WPF UI thread for a loader that tracks
 * dialogs by id. The static helpers build a model dictionary and pass it to loader.Instance, while
 * open and update receive a dialog instance and model and act on the window. open creates the
 * window, records its id and subscribes to its dispatch events. Requests coming back from the
 * window run on a worker task and either close the window or go to the handler registered at
 * construction. Only one window is allowed at a time, and opening through show_progress_dialog
 * replaces any existing one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;


using System.Windows;


namespace dradevex.ui.progress_view
{
    class window
    {
        /// <summary>
        /// Starts with no window and id 0, which get_dialog_id treats as no dialog open, then
        /// subscribes the given handler.
        /// </summary>
        public window(loader.view_dispatch_delegate_handler view_dispatch_handler)
        {
            progress_dialog = null;
            current_window_dialog_id = 0;
            initialize(view_dispatch_handler);
        }

        public void initialize(loader.view_dispatch_delegate_handler view_dispatch_handler)
        {
            // Wraps the loader's delegate in this class's delegate type; forwarded requests and
            // the get_progress request raised after showing reach this handler.
            view_dispatch_event += new window.view_dispatch_delegate_handler(view_dispatch_handler);
        }
        ~window()
        {
             
        }



        // member variables
        public progress progress_dialog;
        private int current_window_dialog_id;

        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
        public event view_dispatch_delegate_handler view_dispatch_event;


        /// <summary>
        /// Builds every key that open reads, because each lookup there is a direct cast and a
        /// missing key throws; the subject starts at 0%.
        /// </summary>
        public static loader.dialog_instance show_progress_dialog()
        {
            Dictionary<string, object> continue_context = new Dictionary<string, object>();
            continue_context.Add("request", "view.progress.event.cancel");

            Dictionary<string, object> cancel_context = new Dictionary<string, object>();
            cancel_context.Add("request", "view.progress.event.cancel");


            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("title", string.Format("{0} Update", Product.Package.BuildConfig.welderix_dist_build_product_name));
            parameters.Add("messageSubject", "/RunBoldDownloading Update (0%)/RunNormal");
            parameters.Add("messageBody", string.Format(""));
            parameters.Add("continueButton", "Cancel");
            parameters.Add("cancelButton", "Cancel");
            parameters.Add("cancelButtonVisible", "Collapsed");
            parameters.Add("spinnerVisible", "Visible");


            parameters.Add("confirmContext", continue_context);
            parameters.Add("cancelContext", cancel_context);


            int current_dialog_id;
            // An already registered progress dialog is closed without exit first, and the thread
            // then waits 300 ms before opening the replacement.
            if (loader.Instance.get_dialog_id("progress_view", "progress_view", out current_dialog_id))
            {
                loader.Instance.close_no_exit(current_dialog_id);

                Thread.Sleep(300);
            }

            return loader.Instance.open("progress_view", parameters);

        }


        /// <summary>
        /// Patches only the subject with the new percentage, so 42 puts (42%) in the text; does
        /// nothing if the loader has no progress dialog registered.
        /// </summary>
        public static void update_progress_dialog(int download_percent)
        {
            Dictionary<string, object> patch_parameters = new Dictionary<string, object>();
            patch_parameters.Add("messageSubject", string.Format("/RunBoldDownloading Update ({0}%)/RunNormal", download_percent));
            int current_dialog_id;
            if (loader.Instance.get_dialog_id("progress_view", "progress_view", out current_dialog_id))
                loader.Instance.update(current_dialog_id, patch_parameters);
        }


        /// <summary>
        /// The request is read on the caller's thread, then handled on a thread-pool task: cancel
        /// closes without exit, a user close is ignored and anything else is forwarded. parameters
        /// must hold a string under "request" or the indexer throws.
        /// </summary>
        private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters)
        {
            string request = (string)parameters["request"];
            Task.Run(() =>
            {
                switch (request)
                {
                    case "view.progress.event.cancel":
                        view_close_no_exit();
                        break;
                    case "view.progress.event.user.closed.dialog":
                        break;
                    default:
                        view_dispatch_event(window_name, view_name, parameters);
                        break;
                }
            });
        }

        public bool allow_multiple_windows(Dictionary<string, object> model)
        {
            // Refuses multiple windows whatever the model holds.
            return false;
        }

        /// <summary>
        /// view_name is ignored; returns false while the id is still 0, meaning this object has not
        /// opened a window.
        /// </summary>
        public bool get_dialog_id(string view_name, out int dialog_id)
        {
            dialog_id = current_window_dialog_id;
            if (dialog_id == 0)
                return false;
            return true;
        }



        /// <summary>
        /// Closes on the UI thread; progress_dialog is null until open has run.
        /// </summary>
        public bool view_close()
        {
            Application.Current.Dispatcher.Invoke((Action)delegate ()
            {
                progress_dialog.Close();
            });

            return true;
        }


        /// <summary>
        /// Differs from view_close only by setting event_processed on the window before closing it.
        /// </summary>
        public bool view_close_no_exit()
        {
            Application.Current.Dispatcher.Invoke((Action)delegate ()
            {
                progress_dialog.event_processed = true;
                progress_dialog.Close();
            });

            return true;
        }




        /// <summary>
        /// Stores the close methods on the instance so holders of it can close this window, then
        /// builds and shows the window synchronously on the UI thread.
        /// </summary>
        public loader.dialog_instance open(loader.dialog_instance instance, Dictionary<string, object> model)
        {
            instance.view_close = view_close;
            instance.view_close_no_exit = view_close_no_exit;

            Application.Current.Dispatcher.Invoke((Action)delegate ()
            {
                progress_dialog = new progress(instance);

                // This id is what get_dialog_id reports from now on.
                current_window_dialog_id = progress_dialog.dialog_instance.dialog_id;
                progress_dialog.view_dispatch_event += view_dispatch;

                // Each key is cast directly: a missing key throws and a value of the wrong type
                // fails the cast.
                progress_dialog.SetModel((string)model["title"], (string)model["messageBody"], (string)model["messageSubject"], 
                    (string)model["cancelButtonVisible"], 
                    (string)model["continueButton"], (string)model["cancelButton"],
                    (Dictionary<string, object>)model["confirmContext"], (Dictionary<string, object>)model["cancelContext"], 
                    (string)model["spinnerVisible"]);

                progress_dialog.Show();  // show() must keep dispatch thread application.current.dispatcher() running

                //AFTER WINDOW SHOW - MUST CALL TO INITIALIZE UPDATER
                string window_name = "NA";
                // This request goes straight to the registered handler, bypassing the switch in
                // view_dispatch, and runs inside Dispatcher.Invoke on the UI thread.
                string view_name = "NA";
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters["request"] = "view.progress.event.get_progress";
                view_dispatch_event(window_name, view_name, parameters);
            });

            return instance;
        }

        /// <summary>
        /// Only messageSubject is applied and must be present; other keys in patch_model are
        /// ignored.
        /// </summary>
        public loader.dialog_instance update(loader.dialog_instance instance, Dictionary<string, object> patch_model)
        {
            Application.Current.Dispatcher.Invoke((Action)delegate ()
            {
                progress_dialog.SetModel((string)patch_model["messageSubject"]);
            });
            return instance;
        }
    }
}
