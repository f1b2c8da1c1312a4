/*
 * Holds a process-wide singleton that closes the session window or ends the process, and the
 * runtime container whose three string-keyed dictionaries share services, handlers and windows
 * through App.runtime.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace drive_installer.controllers {
    public class lifecycle {
        /// <summary>
        /// Because an explicit static constructor is declared, this instance is created only when
        /// the type is first used.
        /// </summary>
        private static readonly lifecycle instance = new lifecycle();

        static lifecycle()
        {
        }

        private lifecycle() {
        }

        public static lifecycle Instance
        {
            get
            {
                return instance;
            }
        }

        ~lifecycle() {
        }

        public void request_exit() {
            // Dispatcher.Invoke runs Close synchronously on the thread that owns the window, so
            // callers on other threads can use this method.
            drive_installer.App.runtime.windows["app.session.window"].Dispatcher.Invoke((Action)(() =>
            {
                drive_installer.App.runtime.windows["app.session.window"].Close();
            }));
        }

        public void system_exit(int exit_code) {
            Environment.Exit(exit_code);
        }

        public bool startup() {
            return true;
        }
    }

    public class runtime {
        public Dictionary<string, object> services = new Dictionary<string, object>();
        public Dictionary<string, object> handlers = new Dictionary<string, object>();
        public Dictionary<string, System.Windows.Window> windows = new Dictionary<string, System.Windows.Window>();
    }
}
