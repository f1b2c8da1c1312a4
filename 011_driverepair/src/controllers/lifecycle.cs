/*
 * Provides one shared controller that ends the application, either by closing the session window
 * or by terminating the process with a given exit code.
 */
using System;

namespace drive_repair.controllers
{
    public class lifecycle
    {
        /// <summary>
        /// Built once at type initialization; the private constructor keeps it the only instance.
        /// </summary>
        static readonly lifecycle instance = new lifecycle();
        private lifecycle() { }
        ~lifecycle() { }
        public static lifecycle Instance
        {
            get
            {
                return instance;
            }
        }
        public void request_exit()
        {
            // Close goes through the window's Dispatcher so it runs on the thread that owns the
            // window.
            App.runtime.windows["app.session.window"].Dispatcher.Invoke(delegate { App.runtime.windows["app.session.window"].Close(); });
        }
        public void system_exit(int exit_code)
        {
            Environment.Exit(exit_code);
        }
        public bool startup()
        {
            return true;
        }
    }
}
