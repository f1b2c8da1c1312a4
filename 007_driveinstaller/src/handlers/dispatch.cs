using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using InstallerCommon;
using drive_installer.controllers;

namespace drive_installer.handlers
{
    /// <summary>
    /// Routes the dialogs' (window, view) requests and the command line of launch.exe to the
    /// launch view handler.
    /// </summary>
    class dispatch
    {
        public ui.loader.view_dispatch_delegate_handler view_dispatch_delegate = null;

        public dispatch()
        {
            view_dispatch_delegate = new ui.loader.view_dispatch_delegate_handler(view_dispatcher);
        }

        public void view_dispatcher(string window_name, string view_name, Dictionary<string, object> parameters)
        {
            try
            {
                switch (window_name)
                {
                    case "exit":
                    case "exception":
                        lifecycle.Instance.request_exit();
                        break;
                    case "launch_window":
                        view_handlers.launch.dispatch(view_name, parameters);
                        break;
                    default:
                        Debug.Assert(false);
                        break;
                }
            }
            catch (Exception ex)
            {
                ((Logger)App.runtime.services["logger"]).log("view_dispatcher : " + ex.Message);
                ((Logger)App.runtime.services["logger"]).log("Stack Trace : " + ex.StackTrace);

                ui.confirm_window.window.show_confirm_dialog_for_exception("Unexpected Exception", "/RunBoldLaunch Error/RunNormal", "An unexpected exception has occurred.");
            }
        }

        /// <summary>
        /// launch.exe [--autostartup] [--handoff] [--conflictport &lt;port&gt;]: seeds the launcher's
        /// module configuration from the build settings, then runs check_product_installation off
        /// the UI thread, as the dialogs' own dispatches do.
        /// </summary>
        public void command_arg_dispatcher(string[] command_args)
        {
            bool autostartup = false;
            bool handoff = false;
            int conflict_port = 0;
            for (int i = 1; i < command_args.Length; i++)
            {
                if (command_args[i] == "--autostartup") autostartup = true;
                else if (command_args[i] == "--handoff") handoff = true;
                else if (command_args[i] == "--conflictport" && i + 1 < command_args.Length) int.TryParse(command_args[++i], out conflict_port);
            }

            var config = new Dictionary<string, string>();
            config.Add(@"app.partner.shell_extension.server.http.url", Product.Package.BuildConfig.app_partner_shell_extension_server_http_url);
            config.Add(@"app.partner.sync.app.http.url", Product.Package.BuildConfig.app_partner_sync_app_http_url);
            config.Add(@"app.partner.daemon.sync.http.url", Product.Package.BuildConfig.app_partner_daemon_sync_http_url);
            config.Add(@"galmetix.server.url", Product.Package.BuildConfig.galmetix_server_url);
            view_handlers.launch.module_config(config);

            var parameters = new Dictionary<string, object>();
            parameters.Add("autostartup", autostartup);
            parameters.Add("handoff", handoff);
            parameters.Add("conflictport", conflict_port);

            Task.Run(() => view_dispatcher("launch_window", "check_product_installation", parameters));
        }
    }
}
