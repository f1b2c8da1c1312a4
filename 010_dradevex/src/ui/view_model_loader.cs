/*
 * A singleton keeps six window objects keyed by name and routes open, update and close requests to
 * them by that name string. initialize fills the window table and must run before any other
 * routing call, because every dispatch indexes loader_windows directly and a missing key throws
 * KeyNotFoundException. Each opened dialog gets a dialog_instance with an incrementing id, kept in
 * a list guarded by open_dialogs_lock. Windows report closure through dialog_closed, which removes
 * the entry, and open refuses a second instance of a name unless that window's
 * allow_multiple_windows agrees. view_model is a base for bindable view models with overridable
 * hooks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace dradevex.ui
{
    // A class to abstract interim loading, unloading, and interaction with the IOC.
    public sealed class loader
    {
        /// <summary>
        /// close_dialogs removes a dialog from the open list only when this delegate returns true,
        /// so a false result leaves the entry in place.
        /// </summary>
        public delegate bool view_close_delegate();
        /// <summary>
        /// Same shape as view_close_delegate and stored per instance alongside it.
        /// </summary>
        public delegate bool view_close_no_exit_delegate();


        // Defines how tasks are offloaded.
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);


        // Dialog states.
        public class dialog_instance
        {
            /// <summary>
            /// A new instance starts as not completed, not successful, with status 0. view_close is
            /// cleared here, and view_close_no_exit keeps its field default of null until a window
            /// assigns one.
            /// </summary>
            public dialog_instance(int dialog_id, string dialog_name)
            {
                this.dialog_id = dialog_id;
                this.dialog_name = dialog_name;
                this.processing_completed = false;
                this.processing_successful = false;
                this.processing_status = 0;
                this.view_close = null;
            }

            /// <summary>
            /// Unique per loader run and assigned from get_dialog_id(). update, close and
            /// close_no_exit look dialogs up by this value.
            /// </summary>
            public int dialog_id;
            /// <summary>
            /// Holds the window key, such as "status_view". open, update, close and close_no_exit
            /// switch on it to pick the window object from loader_windows.
            /// </summary>
            public string dialog_name;
            /// <summary>
            /// Volatile so that another thread reading this flag sees the true written by
            /// dialog_closed without taking open_dialogs_lock.
            /// </summary>
            public volatile bool processing_completed;
            public bool processing_successful;
            public int processing_status;
            /// <summary>
            /// close_dialogs invokes this on every open dialog without a null check, so it must be
            /// assigned by the time a forced shutdown runs.
            /// </summary>
            public view_close_delegate view_close;
            public view_close_no_exit_delegate view_close_no_exit;
        }


        /// <summary>
        /// Set by initialize and handed straight to the confirm and update windows. The child
        /// windows get the update window's delegate instead.
        /// </summary>
        public view_dispatch_delegate_handler view_dispatch_handler;
        /// <summary>
        /// Maps each window name to its window object. initialize fills it once, and the switch
        /// statements cast each entry back to its concrete window type.
        /// </summary>
        private Dictionary<string, Object> loader_windows = null;
        /// <summary>
        /// Every read and write of this list happens inside a lock on open_dialogs_lock.
        /// </summary>
        private List<dialog_instance> open_dialogs = null;
        private object open_dialogs_lock = null;
        /// <summary>
        /// Starts at 0 and is pre-incremented, so the first id handed out is 1 and 0 never names a
        /// real dialog.
        /// </summary>
        private int dialog_id = 0;


        // Singleton / Constructor
        private static readonly loader instance = new loader();
        /// <summary>
        /// An empty static constructor makes the runtime initialize the static instance field on
        /// first use of the type rather than at an earlier, unspecified point.
        /// </summary>
        static loader()
        { }
        /// <summary>
        /// Private, so the only instance is the one held in the static field.
        /// </summary>
        private loader()
        {
            this.open_dialogs = new List<dialog_instance>();
            this.loader_windows = new Dictionary<string, Object>();
            this.open_dialogs_lock = new object();
        }


        // Finalization.
        ~loader()
        {
        }


        // Static properties.
        public static loader Instance
        {
            get { return instance; }
        }


        // Dialog id's, and handling.
        protected int get_dialog_id()
        {
            // Pre-increment yields 1, 2, 3 and so on across calls. open calls this once per new
            // dialog.
            return (++this.dialog_id);
        }

        /// <summary>
        /// Returns true if any open dialog has this name. open uses it to decide whether the
        /// multiple-window check is needed.
        /// </summary>
        protected bool is_dialog_open(string dialog_name)
        {
            lock (this.open_dialogs_lock)
            {
                foreach (dialog_instance open_dialog in this.open_dialogs)
                {
                    if (open_dialog.dialog_name == dialog_name)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Same scan as the name overload, but matches on the numeric id.
        /// </summary>
        protected bool is_dialog_open(int dialog_id)
        {
            lock (this.open_dialogs_lock)
            {
                foreach (dialog_instance open_dialog in this.open_dialogs)
                {
                    if (open_dialog.dialog_id == dialog_id)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Returns the first dialog with the id, or null when none matches. update, close and
        /// close_no_exit treat null as "do nothing".
        /// </summary>
        protected dialog_instance get_open_dialog(int dialog_id)
        {
            lock (this.open_dialogs_lock)
                foreach (dialog_instance open_dialog in this.open_dialogs)
                    if (open_dialog.dialog_id == dialog_id)
                        return open_dialog;
            return null;
        }
        /// <summary>
        /// Asks the named window to map view_name to a dialog id. The out value stays 0 when the
        /// window finds no match or the window name is unknown, and an unknown name also trips
        /// Debug.Assert in debug builds.
        /// </summary>
        public bool get_dialog_id(string window_name, string view_name, out int dialog_id)
        {
            dialog_id = 0;

            switch (window_name)
            {
                case "confirm_window":
                    {
                        ui.confirm_window.window cur_window = loader_windows["confirm_window"] as ui.confirm_window.window;
                        if (cur_window.get_dialog_id(view_name, out dialog_id))
                        {
                            return true;
                        }
                    }
                    break;

                case "install_view":
                    {
                        ui.install_view.window cur_window = loader_windows["install_view"] as ui.install_view.window;
                        if (cur_window.get_dialog_id(view_name, out dialog_id))
                        {
                            return true;
                        }
                    }
                    break;

                case "progress_view":
                    {
                        ui.progress_view.window cur_window = loader_windows["progress_view"] as ui.progress_view.window;
                        if (cur_window.get_dialog_id(view_name, out dialog_id))
                        {
                            return true;
                        }
                    }
                    break;

                case "restart_view":
                    {
                        ui.restart_view.window cur_window = loader_windows["restart_view"] as ui.restart_view.window;
                        if (cur_window.get_dialog_id(view_name, out dialog_id))
                        {
                            return true;
                        }
                    }
                    break;

                case "status_view":
                    {
                        ui.status_view.window cur_window = loader_windows["status_view"] as ui.status_view.window;
                        if (cur_window.get_dialog_id(view_name, out dialog_id))
                        {
                            return true;
                        }
                    }
                    break;

                case "update_view":
                    {
                        ui.update_view.window cur_window = loader_windows["update_view"] as ui.update_view.window;
                        if (cur_window.get_dialog_id(view_name, out dialog_id))
                        {
                            return true;
                        }
                    }
                    break;

                default:
                    Debug.Assert(false);
                    break;
            }

            return false;
        }

        // Called by the window when it closes.
        public void dialog_closed(dialog_instance closing_dialog_instance)
        {
            // The flag is set before the list is touched, so it becomes true even when the id is
            // no longer in the list.
            closing_dialog_instance.processing_completed = true;
            lock (this.open_dialogs_lock)
            {
                foreach (dialog_instance open_dialog in this.open_dialogs)
                {
                    if (open_dialog.dialog_id == closing_dialog_instance.dialog_id)
                    {
                        // Returning right after Remove stops the foreach before the modified list
                        // is enumerated again, which would otherwise throw
                        // InvalidOperationException.
                        this.open_dialogs.Remove(open_dialog);
                        return;
                    }
                }
            }
        }

        // Called by the main dispatcher to forcefully shutdown the program.
        public void close_dialogs()
        {
            // Works on a snapshot so that view_close callbacks run without holding the lock, and
            // so that removals during the loop do not disturb the iteration.
            dialog_instance[] open_dialogs = null;
            lock (loader.Instance.open_dialogs_lock)
                open_dialogs = loader.Instance.open_dialogs.ToArray();
            // Each dialog is removed only if its view_close returns true. If dialog_closed already
            // removed it, List.Remove simply returns false.
            if (open_dialogs.Length > 0)
                foreach (dialog_instance open_dialog in open_dialogs)
                    if (open_dialog.view_close())
                        lock (loader.Instance.open_dialogs_lock)
                            loader.Instance.open_dialogs.Remove(open_dialog);
        }

        /// <summary>
        /// Lets the named window decide from the model whether another copy may open. Unknown names
        /// answer false.
        /// </summary>
        public bool multiple_windows(string window, Dictionary<string, object> model)
        {
            bool allow_multiple_windows = false;
            switch (window)
            {
                // Confirmation
                case "confirm_window":
                    allow_multiple_windows = (loader_windows["confirm_window"] as ui.confirm_window.window).allow_multiple_windows(model);
                    break;

                // Install: View Of Installation
                case "install_view":
                    allow_multiple_windows = (loader_windows["install_view"] as ui.install_view.window).allow_multiple_windows(model);
                    break;

                // Software Progress
                case "progress_view":
                    allow_multiple_windows = (loader_windows["progress_view"] as ui.progress_view.window).allow_multiple_windows(model);
                    break;

                // Update: Restart Required For Update To Be In Affect
                case "restart_view":
                    allow_multiple_windows = (loader_windows["restart_view"] as ui.restart_view.window).allow_multiple_windows(model);
                    break;

                // Update: Default Status
                case "status_view":
                    allow_multiple_windows = (loader_windows["status_view"] as ui.status_view.window).allow_multiple_windows(model);
                    break;

                // Update: Master Updater
                case "update_view":
                    allow_multiple_windows = (loader_windows["update_view"] as ui.update_view.window).allow_multiple_windows(model);
                    break;

                default:
                    allow_multiple_windows = false;
                    break;
            }

            return allow_multiple_windows;
        }

        /// <summary>
        /// Initializes a master window.
        /// </summary>
        public void initialize(view_dispatch_delegate_handler view_dispatch_handler)
        {
            // update_view is created before the child windows because install, progress, restart
            // and status windows are built with its child_view_dispatch_delegate, so their
            // dispatches pass through the master window rather than the top-level handler. A
            // second call would throw ArgumentException from Dictionary.Add on the duplicate keys.
            this.view_dispatch_handler = view_dispatch_handler;
            loader_windows.Add("confirm_window", new ui.confirm_window.window(this.view_dispatch_handler));

            ui.update_view.window update_view = new ui.update_view.window(this.view_dispatch_handler);
            loader_windows.Add("update_view", update_view); // Master

            // Child Windows
            loader_windows.Add("install_view", new ui.install_view.window(update_view.child_view_dispatch_delegate));
            loader_windows.Add("progress_view", new ui.progress_view.window(update_view.child_view_dispatch_delegate));
            loader_windows.Add("restart_view", new ui.restart_view.window(update_view.child_view_dispatch_delegate));
            loader_windows.Add("status_view", new ui.status_view.window(update_view.child_view_dispatch_delegate));
        }

        /// <summary>
        /// Occurs AFTER the dispatcher thread triggers an open.
        /// </summary>
        public dialog_instance open(string window, Dictionary<string, object> model)
        {
            // If the dialog is not supporting multiple instances, return nothing.
            if (is_dialog_open(window))
            {
                // Example: with a "status_view" already open and allow_multiple_windows returning
                // false, open returns null and registers nothing, so callers must handle null.
                if (!multiple_windows(window, model))
                {
                    return null;
                }
            }

            // The instance is added to open_dialogs before the window's open runs. The method
            // returns whatever that window's open returns, and for an unknown name it returns the
            // registered instance unchanged after the assert.
            dialog_instance dialog_instance = new dialog_instance(get_dialog_id(), window);
            lock (this.open_dialogs_lock)
            {
                this.open_dialogs.Add(dialog_instance);
            }

            switch (window)
            {
                // Confirmation
                case "confirm_window":
                    dialog_instance = (loader_windows["confirm_window"] as ui.confirm_window.window).open(dialog_instance, model);
                    break;

                // Install: View Of Installation
                case "install_view":
                    dialog_instance = (loader_windows["install_view"] as ui.install_view.window).open(dialog_instance, model);
                    break;

                // Software Progress
                case "progress_view":
                    dialog_instance = (loader_windows["progress_view"] as ui.progress_view.window).open(dialog_instance, model);
                    break;

                // Update: Restart Required For Update To Be In Affect
                case "restart_view":
                    dialog_instance = (loader_windows["restart_view"] as ui.restart_view.window).open(dialog_instance, model);
                    break;

                // Update: Default Status
                case "status_view":
                    dialog_instance = (loader_windows["status_view"] as ui.status_view.window).open(dialog_instance, model);
                    break;

                // Update: Master Updater
                case "update_view":
                    dialog_instance = (loader_windows["update_view"] as ui.update_view.window).open(dialog_instance, model);
                    break;

                default:
                    Debug.Assert(false);
                    break;
            }

            return dialog_instance;
        }

        /// <summary>
        /// Occurs AFTER the dispatcher thread triggers an update.
        /// </summary>
        public dialog_instance update(int dialog_id, Dictionary<string, object> model)
        {
            // An id that is not in the open list returns null without calling any window.
            // Otherwise the result is whatever the window's update returns.
            dialog_instance dialog_instance = get_open_dialog(dialog_id);
            if (dialog_instance != null)
            {
                switch (dialog_instance.dialog_name)
                {
                    // Confirmation
                    case "confirm_window":
                        dialog_instance = (loader_windows["confirm_window"] as ui.confirm_window.window).update(dialog_instance, model);
                        break;

                    // Install: View Of Installation
                    case "install_view":
                        dialog_instance = (loader_windows["install_view"] as ui.install_view.window).update(dialog_instance, model);
                        break;

                    // Software Progress
                    case "progress_view":
                        dialog_instance = (loader_windows["progress_view"] as ui.progress_view.window).update(dialog_instance, model);
                        break;

                    // Update: Restart Required For Update To Be In Affect
                    case "restart_view":
                        dialog_instance = (loader_windows["restart_view"] as ui.restart_view.window).update(dialog_instance, model);
                        break;

                    // Update: Default Status
                    case "status_view":
                        dialog_instance = (loader_windows["status_view"] as ui.status_view.window).update(dialog_instance, model);
                        break;

                    // Update: Master Updater
                    case "update_view":
                        dialog_instance = (loader_windows["update_view"] as ui.update_view.window).update(dialog_instance, model);
                        break;

                    default:
                        Debug.Assert(false);
                        break;
                }
            }

            return dialog_instance;
        }

        /// <summary>
        /// Close the dialog.
        /// </summary>
        public void close(int dialog_id)
        {
            // Calls the window object's own view_close, not the per-instance delegate, and removes
            // nothing from open_dialogs itself. The entry stays until dialog_closed runs. An
            // unknown id does nothing.
            dialog_instance dialog_instance = get_open_dialog(dialog_id);
            if (dialog_instance != null)
            {
                switch (dialog_instance.dialog_name)
                {
                    // Confirmation
                    case "confirm_window":
                        (loader_windows["confirm_window"] as ui.confirm_window.window).view_close();
                        break;

                    // Install: View Of Installation
                    case "install_view":
                        (loader_windows["install_view"] as ui.install_view.window).view_close();
                        break;

                    // Software Progress
                    case "progress_view":
                        (loader_windows["progress_view"] as ui.progress_view.window).view_close();
                        break;

                    // Update: Restart Required For Update To Be In Affect
                    case "restart_view":
                        (loader_windows["restart_view"] as ui.restart_view.window).view_close();
                        break;

                    // Update: Default Status
                    case "status_view":
                        (loader_windows["status_view"] as ui.status_view.window).view_close();
                        break;

                    // Update: Master Updater
                    case "update_view":
                        (loader_windows["update_view"] as ui.update_view.window).view_close();
                        break;

                    default:
                        Debug.Assert(false);
                        break;
                }
            }
        }

        /// <summary>
        /// Close the dialog without exiting parent.
        /// </summary>
        public void close_no_exit(int dialog_id)
        {
            // Same routing as close, but through each window's view_close_no_exit. An id not in
            // the open list is ignored.
            dialog_instance dialog_instance = get_open_dialog(dialog_id);
            if (dialog_instance != null)
            {
                switch (dialog_instance.dialog_name)
                {
                    // Confirmation
                    case "confirm_window":
                        (loader_windows["confirm_window"] as ui.confirm_window.window).view_close_no_exit();
                        break;

                    // Install: View Of Installation
                    case "install_view":
                        (loader_windows["install_view"] as ui.install_view.window).view_close_no_exit();
                        break;

                    // Software Progress
                    case "progress_view":
                        (loader_windows["progress_view"] as ui.progress_view.window).view_close_no_exit();
                        break;

                    // Update: Restart Required For Update To Be In Affect
                    case "restart_view":
                        (loader_windows["restart_view"] as ui.restart_view.window).view_close_no_exit();
                        break;

                    // Update: Default Status
                    case "status_view":
                        (loader_windows["status_view"] as ui.status_view.window).view_close_no_exit();
                        break;

                    // Update: Master Updater
                    case "update_view":
                        (loader_windows["update_view"] as ui.update_view.window).view_close_no_exit();
                        break;

                    default:
                        Debug.Assert(false);
                        break;
                }
            }
        }
    }


    /// <summary>
    /// Base for view models that raise property-change notifications. The virtual methods are empty
    /// hooks for subclasses to override.
    /// </summary>
    public class view_model : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Empty by default, so an event key sent to a view model that does not override this
        /// method is ignored.
        /// </summary>
        public virtual void handle_event_notification(string event_key)
        {
        }
        /// <summary>
        /// Empty by default. A subclass overrides it to advance its animation state on each tick.
        /// </summary>
        public virtual void animation_tick()
        {
        }
        /// <summary>
        /// Raises PropertyChanged with this object as sender and the given property name.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            // With no subscribers the event is null and nothing is raised.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Empty by default. selected_item is passed through unchanged to an override.
        /// </summary>
        public virtual void handle_single_click_event(object selected_item)
        {
        }
    }
}
