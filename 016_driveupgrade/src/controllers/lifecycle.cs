/*
 * Provides one shared lifecycle object, via Instance, that closes the session window, ends the
 * process with an exit code, or reports startup success.
 */
using System;
using System.Windows;

namespace drive_upgrade.controllers
{
    public class lifecycle
    {
        private static readonly lifecycle instance = new lifecycle();

        // Explicit static constructor to tell C# compiler
        // not to mark type as beforefieldinit
        static lifecycle()
        {
        }

        private lifecycle()
        {
        }

        ~lifecycle()
        {
        }

        public static lifecycle Instance
        {
            get
            {
                return instance;
            }
        }

        public void request_exit()
        {
            // Invoke runs the close on the window's own dispatcher thread and waits for it, so
            // callers on other threads can use this.
            App.runtime.windows["app.session.window"].Dispatcher.Invoke(() =>
            {
                App.runtime.windows["app.session.window"].Close();
            });
        }

        public void system_exit(int exit_code)
        {
            Environment.Exit(exit_code);
        }

        public bool startup()
        {
            // Always reports success.
            return true;
        }
    }
}
