/*
 * Sets up the application's shared runtime and then opens the first window. initialize must run
 * before start: it configures and registers the logger and the windows_support service, registers
 * the view dispatcher, hands that dispatcher's delegate to the loader and reserves the session
 * window slot. start then creates the session window and passes the command line to the same
 * dispatcher.
 */
using drive_uninstaller.handlers;
using InstallerCommon;
using drive_uninstaller;
using drive_uninstaller.services;
using drive_uninstaller.ui;
using System.Collections.Generic;

namespace drive_uninstaller.controllers
{
    class control
    {
        public void initialize()
        {
            runtime r = App.runtime;

            {
                Dictionary<string, object> log_config = new Dictionary<string, object>();
                // The log path is relative, so the file is created in the process's current
                // working directory.
                log_config.Add("log.path", @".\welderix_uninstall.log");
                log_config.Add("operations.log.enabled", true);
                // Configuration is set on the Logger class before the Logger instance below is
                // created and registered.
                Logger.update_config(log_config);
                App.runtime.services["logger"] = new Logger();
            }
            {
                App.runtime.services["windows_support"] = new windows_support();
            }
            r.handlers["application.view_dispatch"] = new dispatch();
            {
                // The loader receives the delegate of the dispatcher instance just stored in
                // handlers, so both share one dispatch object.
                loader.Instance.initialize((r.handlers["application.view_dispatch"] as dispatch).view_dispatch_delegate);
            }
            r.windows["app.session.window"] = null;
        }
        /// <summary>
        /// The array from GetCommandLineArgs has the executable path as its first element, and it
        /// is passed whole to command_arg_dispatcher.
        /// </summary>
        public void start()
        {
            runtime r = App.runtime;
            //app.session.window lives for the length of the application runtime
            r.windows["app.session.window"] = new ui.app_session_window.app_session_window();
            //app.session.window usually spawns other windows as needed
            //the commnad line args determine the view or the first dialog to spawn
            string[] ARGS = System.Environment.GetCommandLineArgs();

            (r.handlers["application.view_dispatch"] as dispatch).command_arg_dispatcher(ARGS);
        }
        public void shutdown()
        {
            runtime r = App.runtime;
        }
    }

}
