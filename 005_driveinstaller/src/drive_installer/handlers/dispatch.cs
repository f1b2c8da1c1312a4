using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using InstallerCommon;
using drive_installer.controllers;

namespace drive_installer.handlers
{
    /// <summary>
    /// Routes the dialogs' (window, view) requests and the command line of install.exe to the view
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
                    case "install_window":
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

                ui.confirm_window.window.show_confirm_dialog_for_exception("Unexpected Exception", "/RunBoldInstall Error/RunNormal", "An unexpected exception has occurred.");
            }
        }

        /// <summary>
        /// install.exe "&lt;distPath&gt;" [option]: the package path (by default the folder of
        /// install.exe) goes to check_product_installation. The view runs off the UI thread, as
        /// the dialogs' own dispatches do.
        /// </summary>
        public void command_arg_dispatcher(string[] command_args)
        {
            var parameters = new Dictionary<string, object>();
            parameters.Add("installPackagePath", command_args.Length > 1 ? command_args[1] : Path.GetDirectoryName(command_args[0]));

            Task.Run(() => view_dispatcher("install_window", "check_product_installation", parameters));
        }
    }
}
