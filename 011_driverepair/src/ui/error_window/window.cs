/*
 * Adapts the error dialog to the loader. open stores a close callback on the loader's
 * dialog_instance, then builds and shows the dialog on the WPF UI thread from three model strings.
 * The dialog's events go back through view_dispatch to the handler the loader supplied at
 * construction. Only one dialog reference is kept, so view_close acts on the most recently opened
 * dialog.
 */
namespace drive_repair.ui.error_window
{
    using loader = drive_repair.ui.loader;

    using on_view_dispatch_delegate = drive_repair.ui.loader.view_dispatch_delegate_handler;

    class window
    {
        /// <summary>
        /// Null until open runs; each later open overwrites it.
        /// </summary>
        private error error_dialog;

        public delegate void view_dispatch_delegate_handler( string window_name , string view_name , System.Collections.Generic.Dictionary<string , object> parameters );
        public event view_dispatch_delegate_handler view_dispatch_event;

        public window( on_view_dispatch_delegate view_dispatch_handler )
        {
            this.error_dialog = null;
            this.initialize( view_dispatch_handler );
        }

        ~window() { }
      
        public void initialize( on_view_dispatch_delegate view_dispatch_handler )
        {
            // The constructor calls this, so the event has a subscriber by the time view_dispatch
            // raises it.
            this.view_dispatch_event += new view_dispatch_delegate_handler( view_dispatch_handler );
        }

        private void view_dispatch( string window_name , string view_name , System.Collections.Generic.Dictionary<string , object> parameters )
        {         
            // Forwards on a thread-pool task, so the dialog's thread returns at once instead of
            // waiting for the handler.
            System.Threading.Tasks.Task task = System.Threading.Tasks.Task.Run( () =>
            {
                view_dispatch_event( window_name , view_name , parameters );
            } );
        }

        public bool allow_multiple_windows( System.Collections.Generic.Dictionary<string , object> model )
        {
            return false;
        }
        
        public bool get_dialog_id( string view_name , out int dialog_id )
        {
            dialog_id = 0; 
            return false;
        }

        public bool view_close()
        {
            this.error_dialog.Close();
            return true;
        }

        public loader.dialog_instance open( loader.dialog_instance instance , System.Collections.Generic.Dictionary<string , object> model )
        {
            // Stored on the instance so the loader's close_dialogs can close this dialog without
            // knowing its window type.
            instance.view_close = new loader.view_close_delegate( view_close );

            // WPF windows are created and shown on the dispatcher thread. Invoke blocks until that
            // work finishes, so error_dialog is set before open returns.
            System.Windows.Application.Current.Dispatcher.Invoke( () =>
            {
                this.error_dialog = new drive_repair.ui.error_window.error( instance );
                this.error_dialog.view_dispatch_event += view_dispatch;
                // The model must hold string values under title, messageBody and errorDetail. A
                // missing key throws KeyNotFoundException and a non-string value throws
                // InvalidCastException.
                this.error_dialog.SetModel( (string)model[ "title" ], (string)model[ "messageBody" ], (string)model[ "errorDetail" ] );
                this.error_dialog.Show();
            } );

            return instance;
        }

        public loader.dialog_instance update( loader.dialog_instance instance, System.Collections.Generic.Dictionary<string, object> patch_model )
        {
            System.Diagnostics.Debug.Assert( false );

            return instance;
        }
    }
}
