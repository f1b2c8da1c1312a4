/*
 * Keeps one registry of dialog windows and of the dialogs open on them, shared through the static
 * Instance. initialize must run first: it creates a confirm_window.window and a
 * verify_view.window, stores them under their names and hands both the same dispatch handler.
 * open, update, close, close_no_exit, get_dialog_id and multiple_windows then switch on the window
 * name and forward to the matching window object. open records each new dialog_instance under a
 * fresh id in a lock-guarded list. dialog_closed and close_dialogs take entries out of that list.
 */
namespace verify_sentry.ui
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    public sealed class loader
    {

        /// <summary>
        /// Tracks one open dialog: the id from get_dialog_id, the window name that later calls are
        /// routed by, and completion flags. processing_completed is volatile, so a thread reading
        /// it sees the write made by dialog_closed on another thread.
        /// </summary>
        public class dialog_instance
        {
            public int dialog_id;
            public string dialog_name;
            public volatile bool processing_completed;
            public bool processing_successful;
            public int processing_status;

            public loader.view_close_delegate view_close;

            public loader.view_close_no_exit_delegate view_close_no_exit;

            public dialog_instance(int dialog_id, string dialog_name)
            {
                this.dialog_id = dialog_id;
                this.dialog_name = dialog_name;
                this.processing_completed = false;
                this.processing_successful = false;
                this.processing_status = 0;
                // view_close_no_exit is not assigned here and keeps its field default of null.
                this.view_close = null;
            }
        }

        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);

        public delegate bool view_close_delegate();

        public delegate bool view_close_no_exit_delegate();

        public loader.view_dispatch_delegate_handler view_dispatch_handler;

        /// <summary>
        /// Created once when the class is initialized; because the constructor is private, Instance
        /// is the only way to reach it.
        /// </summary>
        private static readonly loader instance = new loader();

        /// <summary>
        /// Holds the window objects under the keys "confirm_window" and "verify_view". It stays
        /// empty until initialize runs, so any routing call before that throws KeyNotFoundException
        /// from the indexer.
        /// </summary>
        private Dictionary<string, object> loader_windows = null;

        private List<loader.dialog_instance> open_dialogs = null;

        /// <summary>
        /// Every read and write of open_dialogs in this class takes this lock, including the
        /// accesses made through Instance in close_dialogs.
        /// </summary>
        private Object open_dialogs_lock = null;

        private loader()
        {
            this.open_dialogs = new List<loader.dialog_instance>();
            this.loader_windows = new Dictionary<string, object>();

            this.open_dialogs_lock = new Object();
        }

        ~loader()
        {
        }

        /// <summary>
        /// The counter is not guarded by the lock. Because of the pre-increment, the first id
        /// handed out is 1, then 2, 3 and so on.
        /// </summary>
        int dialog_id = 0;
        protected int get_dialog_id()
        {
            return ++this.dialog_id;
        }

        /// <summary>
        /// Scans by window name under the lock. open uses this to tell whether that window already
        /// has a dialog open.
        /// </summary>
        protected bool is_dialog_open(string dialog_name)
        {
            lock(this.open_dialogs_lock)
            {
                foreach (loader.dialog_instance dialog in this.open_dialogs)
                {
                    if (dialog.dialog_name == dialog_name)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        protected bool is_dialog_open(int dialog_id)
        {
            lock (this.open_dialogs_lock)
            {
                foreach (loader.dialog_instance dialog in this.open_dialogs)
                {
                    if (dialog.dialog_id == dialog_id)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the tracked object itself, so changes made by callers show in open_dialogs.
        /// Returns null when the id is not found.
        /// </summary>
        protected loader.dialog_instance get_open_dialog(int dialog_id)
        {
            lock (this.open_dialogs_lock)
            {
                foreach (loader.dialog_instance dialog in this.open_dialogs)
                {
                    if (dialog.dialog_id == dialog_id)
                    {
                        return dialog;
                    }
                }
            }

            return null;
        }

        public static loader Instance
        {
            get
            {
                return loader.instance;
            }
        }

        /// <summary>
        /// dialog_id is set to 0 first so the out value is assigned on every path. For an unknown
        /// window name it asserts in debug builds and returns false.
        /// </summary>
        public bool get_dialog_id(string window_name, string view_name, out int dialog_id)
        {
            dialog_id = 0;

            switch (window_name)
            {
                case "confirm_window":
                    confirm_window.window confirm_window_window = (confirm_window.window)this.loader_windows["confirm_window"];
                    return confirm_window_window.get_dialog_id(view_name, out dialog_id);
                case "verify_view":
                    verify_view.window verify_view_window = (verify_view.window)this.loader_windows["verify_view"];
                    return verify_view_window.get_dialog_id(view_name, out dialog_id);

                default:
                    Debug.Assert(false);
                    break;
            }

            return false;
        }

        /// <summary>
        /// The flag is set before the lock is taken, so it is set even when the id is no longer in
        /// the list. Removing inside the foreach works only because of the break that follows;
        /// letting the loop go on would throw InvalidOperationException.
        /// </summary>
        public void dialog_closed(dialog_instance closing_dialog_instance)
        {
            closing_dialog_instance.processing_completed = true;

            lock (this.open_dialogs_lock)
            {
                foreach (loader.dialog_instance dialog in this.open_dialogs)
                {
                    if (dialog.dialog_id == closing_dialog_instance.dialog_id)
                    {
                        this.open_dialogs.Remove(dialog);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the list under the lock and then calls each view_close outside it, so the list
        /// can change during the loop without breaking enumeration. Only dialogs whose view_close
        /// returns true are removed here. Remove does nothing when dialog_closed has already taken
        /// the entry out.
        /// </summary>
        public void close_dialogs()
        {
            loader.dialog_instance[] dialogs = null;

            lock (Instance.open_dialogs_lock)
            {
                dialogs = Instance.open_dialogs.ToArray();
            }

            if (dialogs.Length > 0)
            {

                foreach (loader.dialog_instance dialog in dialogs)
                {
                    if (dialog.view_close())
                    {
                        lock (Instance.open_dialogs_lock)
                        {
                            Instance.open_dialogs.Remove(dialog);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for an unknown window name, whereas the other routing methods assert in
        /// that case.
        /// </summary>
        public bool multiple_windows(string window, Dictionary<string, object> model)
        {
            var multiple = false;

            switch (window)
            {
                case "confirm_window":
                    var win1 = (confirm_window.window)this.loader_windows["confirm_window"];
                    multiple = win1.allow_multiple_windows(model);
                    break;
                case "verify_view":
                    var win2 = (verify_view.window)this.loader_windows["verify_view"];
                    multiple = win2.allow_multiple_windows(model);
                    break;

                default:
                    multiple = false;
                    break;
            }

            return multiple;
        }

        /// <summary>
        /// Must be called exactly once before any routing method. A second call throws
        /// ArgumentException, because Dictionary.Add rejects keys that already exist.
        /// </summary>
        public void initialize(loader.view_dispatch_delegate_handler view_dispatch_handler)
        {
            this.view_dispatch_handler = view_dispatch_handler;

            confirm_window.window window1 = new confirm_window.window(this.view_dispatch_handler);
            this.loader_windows.Add("confirm_window", window1);

            verify_view.window window2 = new verify_view.window(this.view_dispatch_handler);
            this.loader_windows.Add("verify_view", window2);

            return;
        }

        /// <summary>
        /// If the window already has an open dialog, a new one is allowed only when the window's
        /// allow_multiple_windows accepts the model. Otherwise null is returned and nothing is
        /// recorded. The new instance is added to open_dialogs before the window's open runs, so it
        /// is already tracked under its id at that point.
        /// </summary>
        public loader.dialog_instance open(string window, Dictionary<string, object> model)
        {
            if (is_dialog_open(window))
            {
                if (!multiple_windows(window, model))
                {
                    return null;
                }
            }

            loader.dialog_instance return_dialog_instance;
            loader.dialog_instance dialog_instance_open = new loader.dialog_instance(get_dialog_id(), window);

            lock (this.open_dialogs_lock)
            {
                this.open_dialogs.Add(dialog_instance_open);
            }

            switch (window)
            {
                case "confirm_window":
                    confirm_window.window window1 = (confirm_window.window)this.loader_windows["confirm_window"];
                    // The caller receives whatever the window returns, and that value is not
                    // compared with the instance recorded above.
                    return_dialog_instance = window1.open(dialog_instance_open, model);
                    break;
                case "verify_view":
                    verify_view.window window2 = (verify_view.window)this.loader_windows["verify_view"];
                    return_dialog_instance = window2.open(dialog_instance_open, model);
                    break;

                default:
                    Debug.Assert(false);
                    // In release builds Debug.Assert does nothing, so an unknown name is still
                    // tracked and its instance returned.
                    return_dialog_instance = dialog_instance_open;
                    break;
            }

            return return_dialog_instance;
        }

        /// <summary>
        /// Returns null for an unknown id. Otherwise the caller gets whatever the window's update
        /// returns, while open_dialogs keeps the object found by get_open_dialog.
        /// </summary>
        public loader.dialog_instance update(int dialog_id, Dictionary<string, object> model, bool clear_dialog_event_handled)
        {
            var dialog_instance_open = this.get_open_dialog(dialog_id);

            if (dialog_instance_open != null)
            {

                switch (dialog_instance_open.dialog_name)
                {
                    case "confirm_window":
                        var win1 = (confirm_window.window)this.loader_windows["confirm_window"];
                        dialog_instance_open = win1.update(dialog_instance_open, model, clear_dialog_event_handled);
                        break;
                    case "verify_view":
                        var win2 = (verify_view.window)this.loader_windows["verify_view"];
                        dialog_instance_open = win2.update(dialog_instance_open, model, clear_dialog_event_handled);
                        break;

                    default:
                        Debug.Assert(false);
                        break;
                }
            }

            return dialog_instance_open;
        }


        /// <summary>
        /// The lookup serves only to learn the window name. view_close is then called on the shared
        /// window object rather than through the dialog's view_close delegate, and the id is not
        /// passed along. An unknown id does nothing, and this method does not remove the entry from
        /// open_dialogs.
        /// </summary>
        public void close(int dialog_id)
        {
            var dialog_instance_open = this.get_open_dialog(dialog_id);

            if (dialog_instance_open != null)
            {
                switch (dialog_instance_open.dialog_name)
                {
                    case "confirm_window":
                        var win1 = (confirm_window.window)this.loader_windows["confirm_window"];
                        win1.view_close();
                        break;
                    case "verify_view":
                        var win2 = (verify_view.window)this.loader_windows["verify_view"];
                        win2.view_close();
                        break;

                    default:
                        Debug.Assert(false);
                        break;
                }
            }
        }

        /// <summary>
        /// Routes in the same way as close, but calls the window's view_close_no_exit.
        /// </summary>
        public void close_no_exit(int dialog_id)
        {
            var dialog_instance_open = this.get_open_dialog(dialog_id);

            if (dialog_instance_open != null)
            {
                switch (dialog_instance_open.dialog_name)
                {
                    case "confirm_window":
                        var win1 = (confirm_window.window)this.loader_windows["confirm_window"];
                        win1.view_close_no_exit();
                        break;
                    case "verify_view":
                        var win2 = (verify_view.window)this.loader_windows["verify_view"];
                        win2.view_close_no_exit();
                        break;

                    default:
                        Debug.Assert(false);
                        break;
                }
            }
        }
    }
}
