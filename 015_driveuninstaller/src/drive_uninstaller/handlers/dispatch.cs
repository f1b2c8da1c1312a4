using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using InstallerCommon;
using drive_uninstaller.controllers;

namespace drive_uninstaller.handlers
{
    /// <summary>
    /// Routes the dialogs' (window, view) requests and the start of uninstall.exe to the uninstall
    /// view handler.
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
                    case "uninstall_window":
                        view_handlers.uninstall.dispatch(view_name, parameters);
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

                drive_installer.ui.confirm_window.window.show_confirm_dialog_for_exception("Uninstall", "/RunBoldUninstall Error/RunNormal", "An unexpected exception has occurred.");
            }
        }

        /// <summary>
        /// uninstall.exe takes no arguments (install.exe and upgrade.exe start it bare): it runs the
        /// uninstall view off the UI thread, as the dialogs' own dispatches do.
        /// </summary>
        public void command_arg_dispatcher(string[] command_args)
        {
            Task.Run(() => view_dispatcher("uninstall_window", "uninstall", new Dictionary<string, object>()));
        }
    }
}
