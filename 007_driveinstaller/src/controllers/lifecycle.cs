using System;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;

namespace drive_installer.controllers
{
    public class lifecycle
    {
        private static readonly lifecycle instance = new lifecycle();
        /// <summary>
        /// Empty static constructor drops beforefieldinit, so the instance is built on first use of
        /// the class, not earlier.
        /// </summary>
        static lifecycle() {}
        private lifecycle() {}
        ~lifecycle() {}
        public static lifecycle Instance
        {
            get
            {
                return instance;
            }
        }
        /// <summary>
        /// Close runs through Invoke on the window's own UI thread, blocking the caller until done;
        /// calling it from another thread throws.
        /// </summary>
        public void request_exit()
        {
            // this method will attempt to exit out using
            // the application interface. This operation
            // can be prone to errors, such as unclosed objects
            // and may cause some delay on exit
            App.runtime.windows["app.session.window"].Dispatcher.Invoke(new Action(() => {
                // attempt to close window with session
                App.runtime.windows["app.session.window"].Close();
            }));
        }
        public void system_exit(int exit_code)
        {
            // this method will exit out using the built
            // in environment, this should avoid any errors
            // during exit
            Environment.Exit(exit_code);
        }
        public bool startup()
        {
            return true;
        }
    }
}
