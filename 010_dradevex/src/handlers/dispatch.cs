/*
 * Routes UI view requests and command-line arguments to application actions. The constructor wraps
 * view_dispatcher in a view_dispatch_delegate_handler so views can call back into it.
 * view_dispatcher acts on the window name, while command_arg_dispatcher picks a mode from the
 * arguments and runs the matching command_args routine. Both catch errors: view errors are logged
 * and shown in a confirmation dialog, and argument-handling errors are only logged.
 */
using System;
using static dradevex.ui.loader;
using System.Diagnostics;
using InstallerCommon;
using dradevex.controllers;
using dradevex.ui.confirm_window;

namespace dradevex.handlers
{
    class dispatch
    {
        /// <summary>
        /// Delegate bound to view_dispatcher by the constructor, for callers that take a
        /// view_dispatch_delegate_handler.
        /// </summary>
        public view_dispatch_delegate_handler view_dispatch_delegate = null;

        public dispatch()
        {
            view_dispatch_delegate = new view_dispatch_delegate_handler(view_dispatcher);
        }

        /// <summary>
        /// Only window_name is examined: "exit" asks the lifecycle to quit, "NOP" does nothing, and
        /// any other name trips a debug assertion, which is active only in debug builds.
        /// </summary>
        public void view_dispatcher(string window_name, string view_name, System.Collections.Generic.Dictionary<string, object> parameters)
        {
            try
            {
                switch (window_name)
                {
                    case "exit":
                        lifecycle.Instance.request_exit();
                        break;
                    case "NOP":
                        break;
                    default:
                        Debug.Assert(false);
                        break;
                }
            }
            catch (System.Net.WebException webex)
            {
                // A WebException without a Response means no HTTP reply arrived, so it is shown as
                // a connectivity problem and not logged; one that carries a response is logged
                // with its stack trace before the dialog.
                if (webex.Response == null)
                {
                    dradevex.ui.confirm_window.window.show_confirm_dialog_with_cancel("Network Error", "Network Error",
                        "Cannot connect to Skyvault services.\r\n\r\nPlease check your internet connection and settings.", false, null, true);

                }
                else
                {
                    ((Logger)App.runtime.services["logger"]).log("view_dispatcher : " + webex.Message);
                    ((Logger)App.runtime.services["logger"]).log("Stack Trace : " + webex.StackTrace);

                    dradevex.ui.confirm_window.window.show_confirm_dialog_with_cancel("Unexpected Exception", "Auto Update Error",
                        "An unexpected exception has occurred.", false,
                        null, true);
                }

            }
            catch (Exception ex)
            {

                // Cancelled tasks are dropped silently, with no log entry and no dialog.
                if (ex.Message.Contains("A task was canceled"))
                {
                    return;
                }

                ((Logger)App.runtime.services["logger"]).log("view_dispatcher : " + ex.Message);
                ((Logger)App.runtime.services["logger"]).log("Stack Trace : " + ex.StackTrace);

                dradevex.ui.confirm_window.window.show_confirm_dialog_with_cancel("Unexpected Exception", "Auto Update Error",
                    "An unexpected exception has occurred.", false,
                    null, true);
            }
        }

        public void command_arg_dispatcher(string[] command_args)
        {
            // "startup" is the default; the switch runs once, after the whole argument list has
            // been scanned.
            string arg_type = "startup";

            for (int i = 0; i < command_args.Length; i++)
            {
                // "--background" anywhere in the list selects background mode, e.g. {"--x",
                // "--background"} gives background; all other arguments are ignored.
                if (command_args[i] == "--background") arg_type = "background";
            }

            try
            {
                switch (arg_type)
                {
                    case "startup":
                        dradevex.handlers.command_args.startup();
                        break;
                    case "background":
                        dradevex.handlers.command_args.background();
                        break;
                    case "exit":
                        dradevex.handlers.command_args.exit();
                        break;
                    default:
                        Debug.Assert(false);
                        break;
                }
            }
            catch (System.Net.WebException webex)
            {
                // Network failures that carry no response are swallowed here without logging,
                // unlike failures that carry one.
                if (webex.Response == null)
                {

                }
                else
                {
                    ((Logger)App.runtime.services["logger"]).log("command_arg_dispatcher : " + webex.Message);
                    ((Logger)App.runtime.services["logger"]).log("Stack Trace : " + webex.StackTrace);
                }
            }
            catch (Exception ex)
            {
                ((Logger)App.runtime.services["logger"]).log("command_arg_dispatcher : " + ex.Message);
                ((Logger)App.runtime.services["logger"]).log("Stack Trace : " + ex.StackTrace);
            }
        }
    }
}
