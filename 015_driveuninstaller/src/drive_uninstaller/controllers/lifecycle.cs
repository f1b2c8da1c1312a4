/*
 * Holds one shared lifecycle object that closes the session window on its UI thread, ends the
 * process with an exit code, or reports startup success.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Windows.Threading;
using System.ServiceProcess;
using System.Security.Principal;

namespace drive_uninstaller.controllers
{
    public class lifecycle
    {
        /* LifeCycle Routines */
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

        /* Singleton Instance Variable */
        public static lifecycle Instance
        {
            get {return instance;}
        }

        /* LifeCycle Methods */

        public void request_exit()
        {
            // Invoke runs the close synchronously on the window's own dispatcher, because a WPF
            // window may only be closed from the thread that owns it.
            App.runtime.windows["app.session.window"].Dispatcher.Invoke(() => {
                App.runtime.windows["app.session.window"].Close();
            });
        }

        public void system_exit(int exit_code)
        {
            // Ends the whole process at once with the given code.
            System.Environment.Exit(exit_code);
        }

        public bool startup()
        {
            // Always reports success.
            return true;
        }


    }
}
