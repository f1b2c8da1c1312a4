namespace drive_installer.ui
{

        using on_view_dispatch_delegate = drive_installer.ui.loader.view_dispatch_delegate_handler;

    /// <summary>
    /// Process-wide registry of open dialogs. Each dialog is tracked by a numeric id and by its
    /// window name. Window-specific work is handed to the controller stored under that name in
    /// loader_windows. Not sealed, and its constructor is protected, so that the programs sharing it
    /// (upgrade.exe, uninstall.exe) can name it in their own namespace by deriving.
    /// </summary>
    public class loader
    {
        /// <summary>
        /// One tracked dialog. dialog_name is the loader_windows key it was opened with. The
        /// view_close delegates are filled in by the window controller during open.
        /// </summary>
        public class dialog_instance
        {
            public int dialog_id;
            public string dialog_name;
            /// <summary>
            /// Volatile so that a thread polling this flag sees the write made in dialog_closed
            /// without taking open_dialogs_lock.
            /// </summary>
            public volatile bool processing_completed;
            public bool processing_successful;
            public int processing_status;
            public view_close_delegate view_close;
            public view_close_no_exit_delegate view_close_no_exit;

            public dialog_instance( int dialog_id , string dialog_name )
            {
                this.dialog_id = dialog_id;
                this.dialog_name = dialog_name;
                this.processing_completed = false;
                this.processing_successful = false;
                this.processing_status = 0;
                this.view_close = null;
            }
        }

        public delegate bool view_close_delegate();
        public delegate bool view_close_no_exit_delegate();

        public delegate void view_dispatch_delegate_handler( string window_name , string view_name , 
          System.Collections.Generic.Dictionary<string , object> parameters );
        public view_dispatch_delegate_handler view_dispatch_handler;

        private static readonly loader instance;

        /// <summary>
        /// The static constructor runs once before Instance is first read, so every caller shares
        /// this one loader.
        /// </summary>
        static loader() => instance = new loader();

        private System.Collections.Generic.Dictionary<string , object> loader_windows = null;
        private System.Collections.Generic.List<dialog_instance> open_dialogs = null;
        private object open_dialogs_lock = null;
        private int dialog_id = 0;

        protected loader()
        {
            this.open_dialogs = new System.Collections.Generic.List<dialog_instance>();
            this.loader_windows = new System.Collections.Generic.Dictionary<string , object>();
            this.open_dialogs_lock = new object();
        }

        ~loader() { }

        public static loader Instance { get { return instance; } }
        
        /// <summary>
        /// Ids start at 1 because the counter begins at 0 and is pre-incremented. An out dialog_id
        /// of 0 therefore never names a dialog issued here.
        /// </summary>
        protected int get_dialog_id()
        {
            int dialog_id = ++this.dialog_id;
            return dialog_id;
        }

        /// <summary>
        /// Matches by window name. open uses this to spot a second dialog of the same kind.
        /// </summary>
        protected bool is_dialog_open( string dialog_name )
        {
            lock( this.open_dialogs_lock )
            {
                foreach( var item in open_dialogs )
                {
                    if( item.dialog_name == dialog_name ) return true;
                }
            }
            return false;
        }

        protected bool is_dialog_open( int dialog_id )
        {
            lock( this.open_dialogs_lock )
            {
                foreach( var item in open_dialogs )
                {
                    if( item.dialog_id == dialog_id ) return true;
                }
            }
            return false;
        }

        protected dialog_instance get_open_dialog( int dialog_id )
        {
            lock( this.open_dialogs_lock )
            {
                foreach( var item in open_dialogs )
                {
                    if( item.dialog_id == dialog_id ) return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Only confirm_window can resolve a view to an id. Every other window name asserts in
        /// debug builds and returns false with dialog_id left at 0.
        /// </summary>
        public bool get_dialog_id( string window_name , string view_name , out int dialog_id )
        {
            dialog_id = 0;
             switch( window_name )
            {
                case "confirm_window":
                    return ( loader_windows[ "confirm_window" ] as drive_installer.ui.confirm_window.window ).get_dialog_id( view_name , out dialog_id );

                case "system_tray_window":
                    break;
            }
            System.Diagnostics.Debug.Assert( false );
            return false;
        }

        /// <summary>
        /// The completed flag is set before the lock is taken, so waiters see it even while removal
        /// is pending.
        /// </summary>
        public void dialog_closed( dialog_instance closing_dialog_instance )
        {
            closing_dialog_instance.processing_completed = true;
            lock( this.open_dialogs_lock )
            {
                foreach( var open_dialog in open_dialogs )
                {
                    if( open_dialog.dialog_id == closing_dialog_instance.dialog_id )
                    {
                        // The break must follow Remove at once. Continuing the foreach after
                        // changing the List would throw InvalidOperationException.
                        open_dialogs.Remove( open_dialog );
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the list under the lock, then runs the close callbacks outside it. This keeps the
        /// list from being enumerated while a callback changes it.
        /// </summary>
        public void close_dialogs()
        {
            dialog_instance[] open_dialogs;

            lock( instance.open_dialogs_lock )
            {
                open_dialogs = instance.open_dialogs.ToArray();
            }

            if( open_dialogs.Length > 0 )
            {
                foreach( var open_dialog in open_dialogs )
                {
                    // A dialog stays tracked when its close delegate returns false.
                    if( open_dialog.view_close() )
                    {
                        lock( instance.open_dialogs_lock )
                        {
                            instance.open_dialogs.Remove( open_dialog );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only confirm_window may decide for itself. Any other window name never allows a second
        /// open dialog.
        /// </summary>
        public bool multiple_windows( string window , System.Collections.Generic.Dictionary<string , object> model )
        {
            bool found = false;
            switch( window )
            {
                case "confirm_window":
                    found = ( loader_windows[ "confirm_window" ] as drive_installer.ui.confirm_window.window ).allow_multiple_windows( model );
                    break;

                default:
                    found = false;
                    break;
            }
            return found;
        }

        /// <summary>
        /// Must run once before open, update, close or multiple_windows, since those look up
        /// loader_windows by key. A second call throws ArgumentException from Dictionary.Add.
        /// </summary>
        public void initialize( view_dispatch_delegate_handler view_dispatch_handler )
        {
            this.view_dispatch_handler = view_dispatch_handler;
            this.loader_windows.Add( "confirm_window" , new drive_installer.ui.confirm_window.window( this.view_dispatch_handler ) );
        }
 
        /// <summary>
        /// Returns null when a dialog of this name is already open and the window refuses
        /// duplicates.
        /// </summary>
        public dialog_instance open( string window , System.Collections.Generic.Dictionary<string , object> model )
        {
            if( is_dialog_open( window ) )
            {
                if( !multiple_windows( window , model ) ) return null;
            }

            // This local hides the static singleton field of the same name.
            dialog_instance instance = new dialog_instance( get_dialog_id() , window );
   
            // Registered before the view is created, so a concurrent open of the same name already
            // sees it.
            lock( this.open_dialogs_lock )
            {
                open_dialogs.Add( instance );
            }
      
            switch( window )
            {
                case "confirm_window":
                    instance = (loader_windows["confirm_window"] as drive_installer.ui.confirm_window.window).open( instance, model );
                    break;
                default:
                    System.Diagnostics.Debug.Assert( false );
                    break;
            }
            return instance;
        }

        /// <summary>
        /// An unknown or already closed id yields null.
        /// </summary>
        public dialog_instance update( int dialog_id, System.Collections.Generic.Dictionary<string, object> model )
        {
            dialog_instance instance = get_open_dialog( dialog_id );

            if( instance != null )
            {
                switch( instance.dialog_name )
                {
                    case "confirm_window":
                        instance = ( loader_windows[ "confirm_window" ] as drive_installer.ui.confirm_window.window ).update( instance , model );
                        break;
                    default:
                        System.Diagnostics.Debug.Assert( false );
                        break;
                }
            }
            return instance;
        }
 
        /// <summary>
        /// Only asks the view to close. Removal from open_dialogs is left to dialog_closed.
        /// </summary>
        public void close( int dialog_id )
        {
            dialog_instance instance = get_open_dialog( dialog_id );

            if( instance != null )
            {
                switch( instance.dialog_name )
                {
                    case "confirm_window":
                        (loader_windows["confirm_window"] as drive_installer.ui.confirm_window.window).view_close();
                        break;
                    default:
                        System.Diagnostics.Debug.Assert( false );
                        break;
                }
            }
        }

        /// <summary>
        /// Same lookup as close, but calls the confirm window's no-exit close path.
        /// </summary>
        public void close_no_exit( int dialog_id )
        {
            dialog_instance instance = get_open_dialog( dialog_id );

            if( instance != null )
            {
                switch( instance.dialog_name  )
                {
                    case "confirm_window":
                        (loader_windows["confirm_window"] as drive_installer.ui.confirm_window.window).view_close_no_exit();
                        break;
                    default:
                        System.Diagnostics.Debug.Assert( false );
                        break;
                }
            }
        }
    }
}
