namespace teams.ui
{
    using System;
    using System.Collections.Generic;
    using System.Windows;

    /// <summary>Represents a class that manages and controls the detached views.</summary>
    sealed public partial class loader
    {
        /// <summary>Represents a dispatch delegate that routes the event from the UI to the system code.</summary>
        public view_dispatch_delegate_handler view_dispatch_handler;

        /// <summary>Delegate method that will be called when the view is about to close, presumably through some API call, but before the view has been closed and released.</summary>
        public delegate bool view_close_delegate(int dialog_id);

        /// <summary>Delegate method that will be called when the view is about to close, presumably through some API call, but before the view has been closed and released.</summary>
        public delegate bool view_close_no_exit_delegate(int dialog_id);

        /// <summary>Delegate method that will be called or dispatched when an event is received from the UI.</summary>
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, Object> parameters);

        /// <summary>Class. Represents a single instance of a dialog that currently exists in the system with all of its associated transactional information.</summary>
        public class dialog_instance
        {
            /// <summary>Values of processing_status while a view waits for input or for its controller.</summary>
            public enum DIALOG_INPUT_STATUS { READY = 0, PROCESSING = 1 }

            /// <summary>
            /// A new instance starts unfinished, unsuccessful, with status 0 and no close callback.
            /// The owning window fills in the results and callbacks.
            /// </summary>
            public dialog_instance(int dialog_id, string dialog_name)
            {
                this.dialog_id = dialog_id;
                this.dialog_name = dialog_name;
                // The two volatile flags may be read from other threads without taking a lock.
                this.processing_completed = false;
                this.processing_successful = false;
                this.processing_status = 0;
                this.view_close = null;
                this.operation_canceled_dialog_closed = false;
            }

            /// <summary>
            /// Key into open_dialogs, taken from loader.get_dialog_id and so starting at 1.
            /// </summary>
            public int dialog_id;

            /// <summary>
            /// Window type name. Every loader dispatch switches on it, so it must equal one of the
            /// loader_windows keys.
            /// </summary>
            public string dialog_name;

            /// <summary>Defines whether the controlling window has finished its activities.</summary>
            public volatile bool processing_completed;

            /// <summary>Defines whether the controlling window completed its activities successfully.</summary>
            public bool processing_successful;

            /// <summary>Defines the processing status code from the view.</summary>
            public int processing_status;

            /// <summary>Indicates whether the operation got canceled when the dialog/window was closed.</summary>
            public volatile bool operation_canceled_dialog_closed;

            /// <summary>The this view close.</summary>
            public view_close_delegate view_close;

            /// <summary>The this view close no exit.</summary>
            public view_close_no_exit_delegate view_close_no_exit;
        }
    }
}
