using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Animation;

namespace support_diagnostics.controllers
{
    // handles lifecycle of application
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

        /** destructor **/
        ~lifecycle() { }

        public static lifecycle Instance
        {
            get
            {
                return instance;
            }
        }

        // handles exit requests
        public void request_exit()
        {
          // close window...
          App.runtime.windows["app.session.window"].Dispatcher.Invoke(() =>
          {
              // Close must run on the window's own dispatcher thread; an unregistered
              // "app.session.window" key throws KeyNotFoundException.
              App.runtime.windows["app.session.window"].Close();
          });
        }

        // handles hard exit requests
        public void system_exit(int exit_code)
        {
          // Ends the process at once with exit_code, without closing windows first.
          Environment.Exit(exit_code);
        }

        // handles restart requests
        public void system_restart()
        {
          // Restarts the computer; Process.Start returns without waiting for it.
          Process.Start("ShutDown", "/r");
        }
    }
};
