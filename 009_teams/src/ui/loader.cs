/*
 * A single loader instance holds one controller object per known window type, keyed by a string
 * name, and tracks every open dialog by a numeric id. initialize must run before the routing
 * methods, because it fills loader_windows, and every route casts the entry for a name to its
 * window type; before then the lookup throws KeyNotFoundException. open gives a dialog a new id,
 * records it in open_dialogs, then passes it to its window's controller. update, close,
 * close_no_exit, show and minimize find the dialog by id and route by its dialog_name.
 * dialog_closed removes one entry and runs its cleanup, and close_dialogs empties the whole table
 * and closes each view.
 */
namespace teams.ui
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows;

    /// <summary>Represents a class that manages and controls the detached views.</summary>
    sealed public partial class loader
    {
        /// <summary>Returns the singleton reference to the loader class.</summary>
        public static loader Instance => instance;

        /// <summary>Manages a list of the active UI views currently open.</summary>
        private Dictionary<string, Object> loader_windows = null;

        /// <summary>A dictionary containing open dialogs that are visible and active.</summary>
        private Dictionary<int, dialog_instance> open_dialogs = null;

        /// <summary>A private lock that protects the access to the open dialog.</summary>
        private Object open_dialogs_lock = null;

        /// <summary>A private lock that prevents a dialog from being closed while we are adding to the open dialogs.</summary>
        private Object prevent_adding_dialogs_lock = null;

        /// <summary>A sequentially generated unique ID.</summary>
        private int unique_dialog_id = 0;

        /// <summary>A private, static singleton reference to the instance of the class.</summary>
        private static readonly loader instance;

        /// <summary>Class constructor - instantiates the class and populates the class members with default values.</summary>
        static loader()
        {
            // The static constructor runs once, before Instance is first read, so every caller
            // shares this one object.
            instance = new loader();
        }

        /// <summary>Class constructor - instantiates the class and populates the class members with default values.</summary>
        private loader()
        {
            // loader_windows stays empty here; the controllers only appear when initialize is
            // called.
            open_dialogs = new Dictionary<int, dialog_instance>();
            loader_windows = new Dictionary<string, Object>();
            open_dialogs_lock = new Object();
            prevent_adding_dialogs_lock = new Object();
        }

        /// <summary>Class destructor.</summary>
        ~loader()
        {
        }

        /// <summary>
        /// Pre-increment means the first id handed out is 1, then 2, and so on. Since only open
        /// adds entries and it always uses this counter, the 0 placed in the out parameter of the
        /// string overload never matches a recorded dialog.
        /// </summary>
        protected int get_dialog_id()
        {
            return ++unique_dialog_id;
        }

        /// <summary>
        /// Linear scan of the open dialogs under the lock; it returns true as soon as one entry
        /// carries the given window name, so any single open dialog of that type is enough.
        /// </summary>
        protected bool is_dialog_open(string dialog_name)
        {
            lock (open_dialogs_lock)
            {
                foreach (dialog_instance instance in open_dialogs.Values)
                {
                    if (instance.dialog_name == dialog_name)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Looks up by id, not by name; an id that was closed or dropped by close_dialogs reports
        /// false.
        /// </summary>
        protected bool is_dialog_open(int dialog_id)
        {
            lock (open_dialogs_lock)
            {
                if (open_dialogs.ContainsKey(dialog_id))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when the id is not in the table. update, close, close_no_exit, show and
        /// minimize rely on that null to do nothing for unknown ids.
        /// </summary>
        public dialog_instance get_open_dialog(int dialog_id)
        {
            lock (open_dialogs_lock)
            {
                if (open_dialogs.ContainsKey(dialog_id))
                    return open_dialogs[dialog_id];
            }

            return null;
        }

        public bool get_dialog_id(string window_name, string view_name, out int dialog_id)
        {
            // Assigned first so the out parameter has a value even on the default branch, which
            // returns false.
            dialog_id = 0;

            // Routes to the named window's controller, which resolves view_name to an id. An
            // unrecognised window name fails the assertion in debug builds and returns false with
            // dialog_id still 0.
            switch (window_name)
            {
                case "alert_window":
                    return ((teams.ui.alert_window.window)loader_windows["alert_window"]).get_dialog_id(view_name, out dialog_id);
                case "confirm_window":
                    return ((teams.ui.confirm_window.window)loader_windows["confirm_window"]).get_dialog_id(view_name, out dialog_id);
                case "link_storage":
                    return ((teams.ui.link_storage.window)loader_windows["link_storage"]).get_dialog_id(view_name, out dialog_id);
                case "main_window":
                    return ((teams.ui.main_window.window)loader_windows["main_window"]).get_dialog_id(view_name, out dialog_id);
                case "sync_mapping":
                    return ((teams.ui.sync_mapping.window)loader_windows["sync_mapping"]).get_dialog_id(view_name, out dialog_id);
                case "virtual_drive":
                    return ((teams.ui.virtual_drive.window)loader_windows["virtual_drive"]).get_dialog_id(view_name, out dialog_id);
                default:
                    Debug.Assert(false);
                    return false;
            }
        }

        public void dialog_closed(dialog_instance closing_dialog_instance)
        {
            // Set before taking the lock, so the flag is raised even when the entry is already
            // gone, for example after close_dialogs replaced the table.
            closing_dialog_instance.processing_completed = true;

            lock (open_dialogs_lock)
            {
                // Cleanup and removal happen only while the id is still recorded, so a second call
                // for the same dialog changes nothing beyond the flag. cleanup_on_close runs while
                // open_dialogs_lock is held.
                if (open_dialogs.ContainsKey(closing_dialog_instance.dialog_id))
                {
                    this.cleanup_on_close(closing_dialog_instance);
                    open_dialogs.Remove(closing_dialog_instance.dialog_id);
                }
            }
        }

        public void close_dialogs()
        {
            // Held for the whole method. open takes this lock before adding, so no dialog can
            // enter the new table until every old view has been asked to close.
            lock (prevent_adding_dialogs_lock)
            {
                ArrayList closing_dialogs = new ArrayList();

                // Both this method and open take prevent_adding_dialogs_lock before
                // open_dialogs_lock, in the same order, so the two cannot block each other in
                // opposite order.
                lock (open_dialogs_lock)
                {
                    foreach (dialog_instance it in open_dialogs.Values)
                        closing_dialogs.Add(it);

                    // The table is swapped for a new empty one instead of being cleared. When
                    // dialog_closed runs for these dialogs, it finds no entry and only sets
                    // processing_completed; no controller cleanup_on_close call is made from it.
                    open_dialogs = new Dictionary<int, dialog_instance>();
                }

                if (0 < closing_dialogs.Count)
                {
                    // view_close is invoked on the snapshot after open_dialogs_lock is released,
                    // so close handlers that read the table do not wait on that lock.
                    foreach (dialog_instance it in closing_dialogs)
                    {
                        it.view_close(it.dialog_id);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the named window's controller whether another dialog may open for this model.
        /// Unlike the other routers, an unknown name returns false without an assertion.
        /// </summary>
        public bool multiple_windows(string window, Dictionary<string, Object> model)
        {
            bool status = false;

            switch (window)
            {
                case "alert_window":
                    status = ((teams.ui.alert_window.window)loader_windows["alert_window"]).allow_multiple_windows(model);
                    break;
                case "confirm_window":
                    status = ((teams.ui.confirm_window.window)loader_windows["confirm_window"]).allow_multiple_windows(model);
                    break;
                case "link_storage":
                    status = ((teams.ui.link_storage.window)loader_windows["link_storage"]).allow_multiple_windows(model);
                    break;
                case "main_window":
                    status = ((teams.ui.main_window.window)loader_windows["main_window"]).allow_multiple_windows(model);
                    break;
                case "sync_mapping":
                    status = ((teams.ui.sync_mapping.window)loader_windows["sync_mapping"]).allow_multiple_windows(model);
                    break;
                case "virtual_drive":
                    status = ((teams.ui.virtual_drive.window)loader_windows["virtual_drive"]).allow_multiple_windows(model);
                    break;
                default:
                    status = false;
                    break;
            }

            return status;
        }

        /// <summary>Registers the dispatch handler and creates the controllers for every known window.</summary>
        public void initialize(view_dispatch_delegate_handler view_dispatch_handler)
        {
            // Stored before the controllers are built because each controller receives this
            // handler. A second call to initialize throws ArgumentException, because
            // Dictionary.Add rejects the existing keys.
            this.view_dispatch_handler = view_dispatch_handler;

            loader_windows.Add("alert_window", new teams.ui.alert_window.window(this.view_dispatch_handler));
            loader_windows.Add("confirm_window", new teams.ui.confirm_window.window(this.view_dispatch_handler));
            loader_windows.Add("link_storage", new teams.ui.link_storage.window(this.view_dispatch_handler));
            loader_windows.Add("main_window", new teams.ui.main_window.window(this.view_dispatch_handler));
            loader_windows.Add("sync_mapping", new teams.ui.sync_mapping.window(this.view_dispatch_handler));
            loader_windows.Add("virtual_drive", new teams.ui.virtual_drive.window(this.view_dispatch_handler));
        }

        /// <summary>Opens a new dialog of the given window type, unless one is already open and the window refuses a second one.</summary>
        public dialog_instance open(string window, Dictionary<string, Object> model)
        {
            // Example: a main_window dialog is open and that controller's allow_multiple_windows
            // returns false for this model, so null is returned and no id is consumed. If no
            // dialog of that type is open, multiple_windows is not called at all.
            if (is_dialog_open(window) && !multiple_windows(window, model))
            {
                return null;
            }

            // The window name stored here is what update, close and the other routes later switch
            // on.
            dialog_instance dialog = new dialog_instance(get_dialog_id(), window);

            lock (prevent_adding_dialogs_lock)
            {
                lock (open_dialogs_lock)
                {
                    // The dialog is recorded before the controller opens it, so it can already be
                    // found by id while the controller is still working on it.
                    open_dialogs.Add(dialog.dialog_id, dialog);
                }
            }

            // The caller receives the instance the controller returns, while the table keeps the
            // one added above. For an unknown name, the assertion fails in debug builds and the
            // recorded instance is returned unchanged.
            switch (window)
            {
                case "alert_window":
                    dialog = ((teams.ui.alert_window.window)loader_windows["alert_window"]).open(dialog, model);
                    break;
                case "confirm_window":
                    dialog = ((teams.ui.confirm_window.window)loader_windows["confirm_window"]).open(dialog, model);
                    break;
                case "link_storage":
                    dialog = ((teams.ui.link_storage.window)loader_windows["link_storage"]).open(dialog, model);
                    break;
                case "main_window":
                    dialog = ((teams.ui.main_window.window)loader_windows["main_window"]).open(dialog, model);
                    break;
                case "sync_mapping":
                    dialog = ((teams.ui.sync_mapping.window)loader_windows["sync_mapping"]).open(dialog, model);
                    break;
                case "virtual_drive":
                    dialog = ((teams.ui.virtual_drive.window)loader_windows["virtual_drive"]).open(dialog, model);
                    break;
                default:
                    Debug.Assert(false);
                    break;
            }

            return dialog;
        }

        /// <summary>Pushes a new model to an open dialog.</summary>
        public dialog_instance update(int dialog_id, Dictionary<string, Object> model)
        {
            // An id that is not open yields null, and that null is returned without calling any
            // controller.
            dialog_instance dialog = get_open_dialog(dialog_id);

            if (null != dialog)
            {
                switch (dialog.dialog_name)
                {
                    case "alert_window":
                        // Each branch returns whatever the controller's update gives back in place
                        // of the looked-up instance.
                        dialog = ((teams.ui.alert_window.window)loader_windows["alert_window"]).update(dialog, model);
                        break;
                    case "confirm_window":
                        dialog = ((teams.ui.confirm_window.window)loader_windows["confirm_window"]).update(dialog, model);
                        break;
                    case "link_storage":
                        dialog = ((teams.ui.link_storage.window)loader_windows["link_storage"]).update(dialog, model);
                        break;
                    case "main_window":
                        dialog = ((teams.ui.main_window.window)loader_windows["main_window"]).update(dialog, model);
                        break;
                    case "sync_mapping":
                        dialog = ((teams.ui.sync_mapping.window)loader_windows["sync_mapping"]).update(dialog, model);
                        break;
                    case "virtual_drive":
                        dialog = ((teams.ui.virtual_drive.window)loader_windows["virtual_drive"]).update(dialog, model);
                        break;
                    default:
                        Debug.Assert(false);
                        break;
                }
            }

            return dialog;
        }

        /// <summary>Closes an open dialog.</summary>
        public void close(int dialog_id)
        {
            // close only asks the controller to close the view; the entry stays in open_dialogs
            // until dialog_closed or close_dialogs removes it.
            dialog_instance dialog = get_open_dialog(dialog_id);

            if (null != dialog)
            {
                switch (dialog.dialog_name)
                {
                    case "alert_window":
                        ((teams.ui.alert_window.window)loader_windows["alert_window"]).view_close(dialog_id);
                        break;
                    case "confirm_window":
                        ((teams.ui.confirm_window.window)loader_windows["confirm_window"]).view_close(dialog_id);
                        break;
                    case "link_storage":
                        ((teams.ui.link_storage.window)loader_windows["link_storage"]).view_close(dialog_id);
                        break;
                    case "main_window":
                        ((teams.ui.main_window.window)loader_windows["main_window"]).view_close(dialog_id);
                        break;
                    case "sync_mapping":
                        ((teams.ui.sync_mapping.window)loader_windows["sync_mapping"]).view_close(dialog_id);
                        break;
                    case "virtual_drive":
                        ((teams.ui.virtual_drive.window)loader_windows["virtual_drive"]).view_close(dialog_id);
                        break;
                    default:
                        Debug.Assert(false);
                        break;
                }
            }
        }

        /// <summary>Closes an open dialog without exiting.</summary>
        public void close_no_exit(int dialog_id)
        {
            // Same routing as close, but it calls the controller's view_close_no_exit.
            dialog_instance dialog = get_open_dialog(dialog_id);

            if (null != dialog)
            {
                switch (dialog.dialog_name)
                {
                    case "alert_window":
                        ((teams.ui.alert_window.window)loader_windows["alert_window"]).view_close_no_exit(dialog_id);
                        break;
                    case "confirm_window":
                        ((teams.ui.confirm_window.window)loader_windows["confirm_window"]).view_close_no_exit(dialog_id);
                        break;
                    case "link_storage":
                        ((teams.ui.link_storage.window)loader_windows["link_storage"]).view_close_no_exit(dialog_id);
                        break;
                    case "main_window":
                        ((teams.ui.main_window.window)loader_windows["main_window"]).view_close_no_exit(dialog_id);
                        break;
                    case "sync_mapping":
                        ((teams.ui.sync_mapping.window)loader_windows["sync_mapping"]).view_close_no_exit(dialog_id);
                        break;
                    case "virtual_drive":
                        ((teams.ui.virtual_drive.window)loader_windows["virtual_drive"]).view_close_no_exit(dialog_id);
                        break;
                    default:
                        Debug.Assert(false);
                        break;
                }
            }
        }

        /// <summary>Lets the owning window release the resources of a dialog that is closing.</summary>
        public void cleanup_on_close(dialog_instance instance)
        {
            // A null instance is ignored. From dialog_closed this runs while open_dialogs_lock is
            // held.
            if (null != instance)
            {
                switch (instance.dialog_name)
                {
                    case "alert_window":
                        ((teams.ui.alert_window.window)loader_windows["alert_window"]).cleanup_on_close(instance.dialog_id);
                        break;
                    case "confirm_window":
                        ((teams.ui.confirm_window.window)loader_windows["confirm_window"]).cleanup_on_close(instance.dialog_id);
                        break;
                    case "link_storage":
                        ((teams.ui.link_storage.window)loader_windows["link_storage"]).cleanup_on_close(instance.dialog_id);
                        break;
                    case "main_window":
                        ((teams.ui.main_window.window)loader_windows["main_window"]).cleanup_on_close(instance.dialog_id);
                        break;
                    case "sync_mapping":
                        ((teams.ui.sync_mapping.window)loader_windows["sync_mapping"]).cleanup_on_close(instance.dialog_id);
                        break;
                    case "virtual_drive":
                        ((teams.ui.virtual_drive.window)loader_windows["virtual_drive"]).cleanup_on_close(instance.dialog_id);
                        break;
                    default:
                        Debug.Assert(false);
                        break;
                }
            }
        }

        /// <summary>Hiding is not supported by any window; the dialog is only looked up.</summary>
        public void hide(int dialog_id)
        {
            // The looked-up dialog is discarded, so this call has no effect on any view.
            get_open_dialog(dialog_id);
        }

        /// <summary>Shows an open dialog; only the main window supports this.</summary>
        public void show(int dialog_id)
        {
            // Only main_window is routed; any other open dialog name falls through silently, with
            // no assertion.
            dialog_instance dialog = get_open_dialog(dialog_id);

            if (null != dialog)
            {
                switch (dialog.dialog_name)
                {
                    case "main_window":
                        ((teams.ui.main_window.window)loader_windows["main_window"]).view_show(dialog_id);
                        break;
                }
            }
        }

        /// <summary>Minimizes an open dialog; only the main window supports this.</summary>
        public void minimize(int dialog_id)
        {
            // As with show, only main_window dialogs are minimized; other names are ignored.
            dialog_instance dialog = get_open_dialog(dialog_id);

            if (null != dialog)
            {
                switch (dialog.dialog_name)
                {
                    case "main_window":
                        ((teams.ui.main_window.window)loader_windows["main_window"]).view_minimize(dialog_id);
                        break;
                }
            }
        }

    }
}
