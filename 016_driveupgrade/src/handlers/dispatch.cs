using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using InstallerCommon;
using drive_upgrade.controllers;

namespace drive_upgrade.handlers
{
    /// <summary>
    /// Routes the dialogs' (window, view) requests and the command line of upgrade.exe to the view
    /// handlers.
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
                    case "upgrade_window":
                        view_handlers.install.dispatch(view_name, parameters);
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

                ui.confirm_window.window.show_confirm_dialog_for_exception("Unexpected Exception", "/RunBoldUpdate Error/RunNormal", "An unexpected exception has occurred.");
            }
        }

        /// <summary>
        /// upgrade.exe "&lt;distPath&gt;" [--forcemajor]: the package path (by default the folder of
        /// upgrade.exe) and the forced major update go to check_product_installation, off the UI
        /// thread, as the dialogs' own dispatches do.
        /// </summary>
        public void command_arg_dispatcher(string[] command_args)
        {
            var parameters = new Dictionary<string, object>();
            parameters.Add("installPackagePath", command_args.Length > 1 ? command_args[1] : Path.GetDirectoryName(command_args[0]));
            parameters.Add("forceMajorUpdate", command_args.Skip(1).Contains("--forcemajor"));

            Task.Run(() => view_dispatcher("upgrade_window", "check_product_installation", parameters));
        }
    }
}
