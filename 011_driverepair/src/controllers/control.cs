/*
 * Holds the program's shared registries and wires them up at launch. initialize sets the log
 * options, registers the logger, the Windows support service and the view dispatch handler under
 * fixed string keys, and hands that handler's delegate to the UI loader. start then creates the
 * session window and feeds the command line to the same handler. All parts meet through
 * App.runtime, so start relies on initialize having filled it first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using drive_repair.controllers;
using System.Windows.Threading;
using drive_repair.handlers;
using InstallerCommon;

namespace drive_repair.controllers
{
    /// <summary>
    /// String-keyed registries reached through App.runtime. Values are stored as object, so each
    /// reader must cast to the type that was registered, and reading a missing key throws
    /// KeyNotFoundException.
    /// </summary>
    public class runtime
    {
        public Dictionary<string, object> servers = new System.Collections.Generic.Dictionary<string, object>();
        public Dictionary<string, object> services = new System.Collections.Generic.Dictionary<string, object>();
        public Dictionary<string, object> controllers = new System.Collections.Generic.Dictionary<string, object>();
        public Dictionary<string, object> handlers = new System.Collections.Generic.Dictionary<string, object>();
        public Dictionary<string, object> workers = new System.Collections.Generic.Dictionary<string, object>();
        public Dictionary<string, object> models = new System.Collections.Generic.Dictionary<string, object>();
        public Dictionary<string, Window> windows = new System.Collections.Generic.Dictionary<string, System.Windows.Window>();
    }


    class control
    {
        public control()
        {
        }

        public void initialize()
        {

            var config = new System.Collections.Generic.Dictionary<string, object>();
            config.Add("log.path", ".\\welderix_sync_repair.log");
            config.Add("operations.log.enabled", true);
            Logger.update_config(config);


            App.runtime.services["logger"] = new Logger();

            App.runtime.services["windows_support"] = new drive_repair.services.windows_support();
            App.runtime.handlers["application.view_dispatch"] = new handlers.dispatch();
            ui.loader.Instance.initialize(
                ((handlers.dispatch)App.runtime.handlers["application.view_dispatch"]).view_dispatch_delegate);


            // Reserves the session window key with null; start replaces it with the real window.
            App.runtime.windows["app.session.window"] = null;
        }

        public void start()
        {
            var runtime = App.runtime;
            
            runtime.windows["app.session.window"] = new ui.app_session_window.app_session_window();            

            // Element 0 of this array is the program's own path, followed by the user's arguments.
            var arg = System.Environment.GetCommandLineArgs();
            ((handlers.dispatch)runtime.handlers["application.view_dispatch"]).command_arg_dispatcher(arg);

        }
        public void shutdown()
        {
            var runtime = App.runtime;           

        }
    }
}
