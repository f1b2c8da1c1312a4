/*
 * Keeps a single shared registry of the two managed window objects, keyed by name, plus a
 * lock-guarded list of currently open dialogs. Callers go through Instance, must call initialize
 * first to create the windows, then use open, update and close. Each of those looks up the dialog
 * record and forwards the call to the window object named by the dialog's name. dialog_closed and
 * close_dialogs remove records from the open list, and the completion flag lets other threads see
 * that a dialog has finished.
 */
using System.Collections.Generic;
using System.Windows;
using System.Diagnostics;
using System.Windows.Threading;
using Microsoft.Win32;
using SharpRaven;

using support_diagnostics.ui.diagnostics_view;

namespace support_diagnostics.ui
{
    /// <summary>
    /// Exactly one object exists, created by the static field initializer; the private constructor
    /// stops any other code from constructing one.
    /// </summary>
    public sealed class loader
    {
        static readonly loader instance = new loader();
        /// <summary>
        /// An explicit static constructor makes the runtime run the static initializer lazily, on
        /// first use of the class.
        /// </summary>
        static loader() { }
        /// <summary>
        /// Singleton loader class controls the display of managed windows
        /// </summary>
        loader()
        {
            // All reads and writes of this list are wrapped in a lock on open_dialogs_lock.
            open_dialogs = new List<dialog_instance>();
            loader_windows = new Dictionary<string, object>();
            open_dialogs_lock = new object();
        }
        ~loader() { }


        /// Loader windows can be closed from different threads. This breaks UI access from the view models. The below enables
        /// view models to post a dispatch event to the loader so it can be changed on the UI thread
        public delegate bool view_close_delegate();
        public delegate bool view_close_no_exit_delegate();

        /// <summary>
        /// Per-dialog record passed to the window objects; their open and update return the record
        /// the loader hands back to callers.
        /// </summary>
        public class dialog_instance
        {
            public int dialog_id;
            public string dialog_name;
            /// <summary>
            /// Volatile so that a thread polling for completion sees the write made in
            /// dialog_closed.
            /// </summary>
            public volatile bool processing_completed;
            public bool processing_successful;
            public int processing_status;
            /// <summary>
            /// close_dialogs invokes this and drops the record only when it returns true; the
            /// constructor leaves it null.
            /// </summary>
            public view_close_delegate view_close;
            public view_close_no_exit_delegate view_close_no_exit;

            public dialog_instance(int dialog_id, string dialog_name)
            {
                this.dialog_id = dialog_id;
                this.dialog_name = dialog_name;
                processing_completed = false;
                processing_successful = false;
                processing_status = 0;
                view_close = null;
            }
        }

        /// <summary>
        /// Holds the "confirm_window" and "diagnostics_view" objects created in initialize; every
        /// routing method indexes it by those keys.
        /// </summary>
        private Dictionary<string, object> loader_windows = null;
        private List<dialog_instance> open_dialogs = null;
        private object open_dialogs_lock = null;
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name,
            Dictionary<string, object> parameters);
        public view_dispatch_delegate_handler view_dispatch_handler;
        /// <summary>
        /// Last id issued; 0 means none yet.
        /// </summary>
        private int dialog_id = 0;

        public static loader Instance
        {
            get
            {
                return instance;
            }
        }

        protected int get_dialog_id()
        {
            // Pre-increment, so ids start at 1: the first call returns 1 and the second returns 2,
            // and 0 is never handed out.
            return ++dialog_id;
        }

        /// <summary>
        /// Matches by window name; open uses this to see whether a window of the same kind is
        /// already showing.
        /// </summary>
        protected bool is_dialog_open(string dialog_name)
        {
            lock (open_dialogs_lock)
            {
                foreach (var open_dialog in open_dialogs)
                {
                    if (open_dialog.dialog_name == dialog_name)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        protected bool is_dialog_open(int dialog_id)
        {
            lock (open_dialogs_lock)
            {
                foreach (var open_dialog in open_dialogs)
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
        /// Returns null when no open dialog has the id; update, close and close_no_exit treat that
        /// as nothing to do.
        /// </summary>
        protected dialog_instance get_open_dialog(int dialog_id)
        {
            lock (open_dialogs_lock)
            {
                foreach (var open_dialog in open_dialogs)
                {
                    if (open_dialog.dialog_id == dialog_id)
                    {
                        return open_dialog;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Forwards the lookup to the named window object; unknown names leave dialog_id at 0 and
        /// return false after a debug assert.
        /// </summary>
        public bool get_dialog_id(string window_name, string view_name, out int dialog_id)
        {
            dialog_id = 0;
            switch(window_name)
            {
                case "confirm_window":
                    return ((confirm_window.window)loader_windows["confirm_window"]).get_dialog_id(view_name, out dialog_id);
                case "diagnostics_view":
                    return ((diagnostics_view.window)loader_windows["diagnostics_view"]).get_dialog_id(view_name, out dialog_id);
                default:
                    Debug.Assert(false);
                    return false;
            }
        }

        /// <summary>
        /// The flag is set before removal, so a waiting thread sees completion even if the record
        /// was already gone from the list. Removing inside the foreach is safe here only because
        /// the method returns at once, before the enumerator advances.
        /// </summary>
        public void dialog_closed(dialog_instance closing_dialog_instance)
        {
            closing_dialog_instance.processing_completed = true;
            lock (open_dialogs_lock)
            {
                foreach (var open_dialog in open_dialogs)
                {
                    if (open_dialog.dialog_id == closing_dialog_instance.dialog_id)
                    {
                        open_dialogs.Remove(open_dialog);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the list under the lock and calls each view_close outside it, so the delegates
        /// can change the list without breaking this loop. Records whose view_close returns false
        /// stay open.
        /// </summary>
        public void close_dialogs()
        {
            dialog_instance[] dialog_instance_ref = null;

            // loader.Instance and loader.instance are the same object as this.
            lock (loader.Instance.open_dialogs_lock)
            {
                dialog_instance_ref = loader.instance.open_dialogs.ToArray();
            }
            if (dialog_instance_ref.Length > 0)
            {
                foreach (var dialog in dialog_instance_ref)
                {
                    if (dialog.view_close())
                    {
                        lock (loader.Instance.open_dialogs_lock)
                        {
                            loader.instance.open_dialogs.Remove(dialog);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks the window object whether another copy may open with this model; unknown names
        /// answer false.
        /// </summary>
        public bool multiple_windows(string window, Dictionary<string, object> model)
        {
            bool retval = false;
            switch (window)
            {
                case "confirm_window":
                    retval = ((confirm_window.window)loader_windows["confirm_window"]).allow_multiple_windows(model);
                    break;
                case "diagnostics_view":
                    retval = ((diagnostics_view.window)loader_windows["diagnostics_view"]).allow_multiple_windows(model);
                    break;
                default:
                    retval = false;
                    break;
            }
            return retval;
        }

        /// <summary>
        /// Must run before open, update or close, because they index loader_windows; a second call
        /// throws, since Dictionary.Add rejects duplicate keys.
        /// </summary>
        public void initialize(view_dispatch_delegate_handler view_dispatch_handler)
        {
            this.view_dispatch_handler = view_dispatch_handler;
            
            confirm_window.window confirm_window = new ui.confirm_window.window(this.view_dispatch_handler);
            loader_windows.Add("confirm_window", confirm_window);

            diagnostics_view.window diagnostics_window = new ui.diagnostics_view.window(this.view_dispatch_handler);
            loader_windows.Add("diagnostics_view", diagnostics_window);
        }

        /// <summary>
        /// If a dialog of this name is open and the window refuses multiples, returns null without
        /// registering anything. Otherwise the new record is added to the open list before the
        /// window opens it, and the window's result is returned. An unknown name fails a debug
        /// assert but leaves the record registered.
        /// </summary>
        public dialog_instance open(string window, Dictionary < string,object > model)
        {
            if (is_dialog_open(window))
            {
                if (!multiple_windows(window, model))
                {
                    return null;
                }
            }
            dialog_instance dialog = new ui.loader.dialog_instance(get_dialog_id(), window);
            lock (open_dialogs_lock)
            {
                open_dialogs.Add(dialog);
            }
            switch (window)
            {
                case "confirm_window":
                    dialog = ((confirm_window.window)loader_windows["confirm_window"]).open(dialog, model);
                    break;
                case "diagnostics_view":
                    dialog = ((diagnostics_view.window)loader_windows["diagnostics_view"]).open(dialog, model);
                    break;
                default:
                    Debug.Assert(false);
                    break;
            }
            return dialog;
        }

        /// <summary>
        /// Returns null for an unknown id; otherwise returns whatever the matching window's update
        /// returns.
        /// </summary>
        public dialog_instance update(int dialog_id, Dictionary<string, object> model, bool clear_dialog_event_handled)
        {
            dialog_instance dialog = get_open_dialog(dialog_id);
            if (dialog != null)
            {
                switch (dialog.dialog_name)
                {
                    case "confirm_window":
                        dialog = ((confirm_window.window)loader_windows["confirm_window"]).update(dialog, model, clear_dialog_event_handled);
                        break;
                    case "diagnostics_view":
                        dialog = ((diagnostics_view.window)loader_windows["diagnostics_view"]).update(dialog, model, clear_dialog_event_handled);
                        break;
                    default:
                        Debug.Assert(false);
                        break;
                }
            }
            return dialog;
        }

        /// <summary>
        /// The id only selects which window object to call; view_close takes no argument, so the
        /// window itself decides what to close.
        /// </summary>
        public void close(int dialog_id)
        {
            dialog_instance dialog = get_open_dialog(dialog_id);
            if (dialog != null)
            {
                switch (dialog.dialog_name)
                {
                    case "confirm_window":
                        ((confirm_window.window)loader_windows["confirm_window"]).view_close();
                        break;
                    case "diagnostics_view":
                        ((diagnostics_view.window)loader_windows["diagnostics_view"]).view_close();
                        break;
                    default:
                        Debug.Assert(false);
                        break;
                }
            }
        }

        /// <summary>
        /// Same routing as close, but calls the window's no-exit close.
        /// </summary>
        public void close_no_exit(int dialog_id)
        {
            dialog_instance dialog = get_open_dialog(dialog_id);
            if (dialog != null)
            {
                switch (dialog.dialog_name)
                {
                    case "confirm_window":
                        ((confirm_window.window)loader_windows["confirm_window"]).view_close_no_exit();
                        break;
                    case "diagnostics_view":
                        ((diagnostics_view.window)loader_windows["diagnostics_view"]).view_close_no_exit();
                        break;
                    default:
                        Debug.Assert(false);
                        break;
                }
            }
        }
    }
}
