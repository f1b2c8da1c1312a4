/*
 * Keeps at most one open WPF dialog per view name and builds, patches and closes the
 * "virtual_drive" dialog from a dictionary model. open first closes every open window, then
 * creates the new window on the UI thread and registers it in views under the model's "view" name.
 * update finds that same entry to patch the live window. Clicks in the dialog come back through
 * view_dispatch, which hands them to the loader handler attached in initialize.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;


namespace teams.ui.virtual_drive
{
    class window
    {
        /// <summary>
        /// Pairs a dialog instance with the window showing it, so a view name leads to both the
        /// dialog id and the window to close or patch.
        /// </summary>
        private struct view_item
        {
            public loader.dialog_instance instance;
            public Window view_window;

            public view_item(loader.dialog_instance instance, Window view_window)
            {
                this.instance = instance;
                this.view_window = view_window;
            }
        };

        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
        public event view_dispatch_delegate_handler view_dispatch_event;

        /// <summary>
        /// Keyed by view name, so Dictionary.Add in open permits only one window per name.
        /// view_close swaps in a new empty dictionary instead of clearing this one.
        /// </summary>
        private Dictionary<string, view_item> views;

        public window(loader.view_dispatch_delegate_handler view_dispatch_handler)
        {
            views = new Dictionary<string, view_item>();
            initialize(view_dispatch_handler);
        }
        ~window()
        {
        }
        /// <summary>
        /// Each call adds another subscription, so calling it again after the constructor makes
        /// every dispatch run the handler once more.
        /// </summary>
        public void initialize(loader.view_dispatch_delegate_handler view_dispatch_handler)
        {             
            view_dispatch_event += new view_dispatch_delegate_handler(view_dispatch_handler);
        }

        /// <summary>
        /// "cancel_dialog" is forwarded at once as ("exit", "NOP"), dropping the window and view
        /// names. Any other action runs the handler on a thread-pool task, so the window's event
        /// returns at once and the handler runs off the UI thread.
        /// </summary>
        private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters)
        {
            switch (view_name)
            {
                case "cancel_dialog":
                    view_dispatch_event("exit", "NOP", parameters);
                    break;
                default:
                    Task.Run(() => { view_dispatch_event(window_name, view_name, parameters); });
                    break;
            }
        }
        /// <summary>
        /// Returns false when a window for the model's "view" is already registered. A model
        /// without a "view" key throws KeyNotFoundException.
        /// </summary>
        public bool allow_multiple_windows(Dictionary<string, object> model)
        {
            //we're not allowing multiple dialog boxes to be created simultaneously

            int dialog_id = 0;
            bool found = get_dialog_id((string)model["view"], out dialog_id);

            return ! found;
        } 

        /// <summary>
        /// A miss returns false with dialog_id set to 0, so callers must check the result before
        /// using the id.
        /// </summary>
        public bool get_dialog_id(string view_name, out int dialog_id)
        {
            if (views.ContainsKey(view_name))
            {
                dialog_id = views[view_name].instance.dialog_id;
                return true;
            }

            dialog_id = 0;
            return false;
        }

        /// <summary>
        /// The dialog_id argument is not used: every registered window is closed. Dispatcher.Invoke
        /// blocks until the UI thread has done this. Always returns true.
        /// </summary>
        public bool view_close(int dialog_id)
        {
            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                foreach (var v in views.Values)
                {
                    // A window whose Close throws InvalidOperationException is skipped, so the
                    // remaining windows still close and the map is still reset.
                    try
                    {
                        v.view_window.Close();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                views = new Dictionary<string, view_item>();
            }));

            return true;
        }
        
        /// <summary>
        /// Has the same body as view_close: it ignores the id, closes all windows and resets the
        /// map.
        /// </summary>
        public bool view_close_no_exit(int dialog_id)
        {
            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                foreach (var v in views.Values)
                {
                    try
                    {
                        v.view_window.Close();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                views = new Dictionary<string, view_item>();
            }));

            return true;
        }
        public void cleanup_on_close(int dialog_id)
        {
        }
        
        /// <summary>
        /// Returns the same instance it was given, after setting its close delegate. For an unknown
        /// view name the windows are still closed and no new one is made.
        /// </summary>
        public loader.dialog_instance open(loader.dialog_instance instance, Dictionary<string, object> model)
        {
            string view = (string)model["view"];
            string title;
            string subject;
            string body;
            string buttonOneText;
            string buttonOneHandler;
            string buttonOneEvent;
            string buttonTwoText;
            string buttonTwoHandler;
            string buttonTwoEvent;
            bool busy_state;

            services.windows_support.get_bool_value(model, "busy", out busy_state);
            services.windows_support.get_string_value(model, "title", out title);
            services.windows_support.get_string_value(model, "subject", out subject);
            services.windows_support.get_string_value(model, "body", out body);
            services.windows_support.get_string_value(model, "buttonOneText", out buttonOneText);
            services.windows_support.get_string_value(model, "buttonOneHandler", out buttonOneHandler);
            services.windows_support.get_string_value(model, "buttonOneEvent", out buttonOneEvent);
            services.windows_support.get_string_value(model, "buttonTwoText", out buttonTwoText);
            services.windows_support.get_string_value(model, "buttonTwoHandler", out buttonTwoHandler);
            services.windows_support.get_string_value(model, "buttonTwoEvent", out buttonTwoEvent);

            // Gives the instance a way to close its window later. The call after it empties views
            // so the Add below cannot hit a duplicate key.
            instance.view_close = new loader.view_close_delegate(view_close);
            view_close(instance.dialog_id);

            switch (view)
            {
                case "virtual_drive":
                    // WPF windows must be created and shown on the UI thread, so all window work
                    // happens inside this blocking Invoke.
                    Application.Current.Dispatcher.Invoke(new Action(delegate
                {
                    ui.virtual_drive.virtual_drive new_window = new ui.virtual_drive.virtual_drive(instance);

                    views.Add(view, new view_item(instance, new_window));
                    // Hooked up before Show, so actions the user takes in the new window reach
                    // view_dispatch.
                    new_window.view_dispatch_event += new ui.virtual_drive.virtual_drive.view_dispatch_delegate_handler(view_dispatch);

                    new_window.SetModel(title, subject, body, buttonOneText, buttonOneHandler, buttonOneEvent, buttonTwoText, buttonTwoHandler, buttonTwoEvent, busy_state);

                    string virtualDriveMounted;
                    services.windows_support.get_string_value(model, "virtualDriveMounted", out virtualDriveMounted);

                    object volumeInformation;
                    // Volume details are applied only when the model has them, and the stored
                    // object must be an ArrayList or the cast throws. virtualDriveMounted goes
                    // along with them.
                    bool has_volume_information = services.windows_support.get_object_value(model, "volumeInformation", out volumeInformation);
                    if (has_volume_information)
                    {
                        new_window.SetModelVirtualDrive((ArrayList)volumeInformation, virtualDriveMounted);
                    }

                    new_window.Show();

                    // Runs after Show, so the window is visible when it enters its busy state.
                    if (busy_state)
                        new_window.SetBusy();
                }));
                    break;

                default:
                    Debug.Assert(false);
                    break;
            }
            return instance;
        }

        /// <summary>
        /// Patches the already open window for the patch model's view. views[view] throws
        /// KeyNotFoundException if open has not registered that view.
        /// </summary>
        public loader.dialog_instance update(loader.dialog_instance instance, Dictionary<string, object> patch_model)
        {
            string view = (string)patch_model["view"];
            bool present;
            string errorMessage;
            // present records whether the patch carried an errorMessage key, whatever its value.
            // This is separate from the message text itself.
            present = services.windows_support.get_string_value(patch_model, "errorMessage", out errorMessage);

            bool busy_state;
            services.windows_support.get_bool_value(patch_model, "busy", out busy_state);

            string title;
            services.windows_support.get_string_value(patch_model, "title", out title);

            string subject;
            services.windows_support.get_string_value(patch_model, "subject", out subject);

            string body;
            services.windows_support.get_string_value(patch_model, "body", out body);

            string buttonOneText;
            services.windows_support.get_string_value(patch_model, "buttonOneText", out buttonOneText);

            string buttonOneHandler;
            services.windows_support.get_string_value(patch_model, "buttonOneHandler", out buttonOneHandler);

            string buttonOneEvent;
            services.windows_support.get_string_value(patch_model, "buttonOneEvent", out buttonOneEvent);

            string buttonTwoText;
            services.windows_support.get_string_value(patch_model, "buttonTwoText", out buttonTwoText);

            string buttonTwoHandler;
            services.windows_support.get_string_value(patch_model, "buttonTwoHandler", out buttonTwoHandler);

            string buttonTwoEvent;
            services.windows_support.get_string_value(patch_model, "buttonTwoEvent", out buttonTwoEvent);

            switch (view)
            {
                case "virtual_drive":
                    var window = (ui.virtual_drive.virtual_drive)views[view].view_window;
                    // The error display changes only when the patch names it. For example,
                    // errorMessage "disk full" is shown, an empty or null value clears it with "",
                    // and a patch without the key leaves the current error unchanged.
                    if (present)
                    {
                        if (errorMessage != null && errorMessage != "")
                            window.SetErrorModel(errorMessage);
                        else
                            window.SetErrorModel("");
                    }

                    // Gets the same ten values open passes to SetModel, but through PatchModel on
                    // the existing window.
                    window.PatchModel(title, subject, body, buttonOneText, buttonOneHandler, buttonOneEvent, buttonTwoText, buttonTwoHandler, buttonTwoEvent, busy_state);
                    string virtualDriveMounted;
                    services.windows_support.get_string_value(patch_model, "virtualDriveMounted", out virtualDriveMounted);

                    object volumeInformation;
                    // As in open, volume data is pushed only when present, so a patch without it
                    // keeps the drive list the window already has.
                    bool has_volume_information = services.windows_support.get_object_value(patch_model, "volumeInformation", out volumeInformation);
                    if (has_volume_information)
                    {
                        window.SetModelVirtualDrive((ArrayList)volumeInformation, virtualDriveMounted);
                    }
                    break;

                // An unknown view fails the assert in debug builds. In release builds the patch is
                // ignored and the instance is returned unchanged.
                default:
                    Debug.Assert(false);
                    break;
            }
            return instance;
        }
    }
}
