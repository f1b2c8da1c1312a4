/*
 * Routes UI events to their handlers. The loader calls view_dispatcher through
 * view_dispatch_delegate with a window name, a view name and a parameter dictionary. The window
 * name selects a lifecycle action, dialog cleanup, or a per-window handler's dispatch, which
 * receives view_name and parameters unchanged. Exceptions from any handler end here: network
 * failures and other errors become confirm dialogs, and cancelled tasks are dropped silently.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;

using teams.controllers;
using teams.services;
using teams.handlers.view_handlers;
using teams.ui;
using teams.workers;
using System.Diagnostics;
using Microsoft.Win32;
using Product.Package;
using System.Threading.Tasks;

namespace teams.dispatch
{
    static class dispatchView
    {
        /// <summary>
        /// Holds view_dispatcher as a loader.view_dispatch_delegate_handler value, so anything that
        /// reads this field gets the same routing.
        /// </summary>
        static public loader.view_dispatch_delegate_handler view_dispatch_delegate = view_dispatcher;

        static public void view_dispatcher(String window_name, String view_name, Dictionary<string, object> parameters)
        {
            
            try
            {
                // Names are matched exactly and case-sensitively. An unlisted name trips the
                // assertion in debug builds and is otherwise ignored.
                switch (window_name)
                {
                    case "exit_application":
                        {
                            // exit_application ends the whole application, while exit below closes
                            // only the dialog that sent it.
                            teams.controllers.lifecycle.Instance.request_exit();
                        }
                        break;

                    case "exit":
                        {
                            // Find who sent the close event and clear their reference.
                            if (parameters.ContainsKey("dialogInstance"))
                            {
                                // The dialogInstance entry must be a loader.dialog_instance, or
                                // the cast throws into the general catch. close_no_exit closes
                                // that dialog by its id without requesting exit, and a missing
                                // entry does nothing.
                                loader.dialog_instance di = (loader.dialog_instance)parameters["dialogInstance"];
                                loader.Instance.close_no_exit(di.dialog_id);
                            }
                        }
                        break;

                    case "main_window":
                        {
                            teams.handlers.view_handlers.main.dispatch(view_name, parameters);
                        }
                        break;

                    case "monitor_window":
                        {
                            teams.handlers.view_handlers.monitor.dispatch(view_name, parameters);
                        }
                        break;

                    case "NOP":
                        {
                            // Find who sent the close event and clear their reference.
                            if (parameters.ContainsKey("dialogInstance"))
                            {
                                loader.dialog_instance di = (loader.dialog_instance)parameters["dialogInstance"];
                                // NOP only runs cleanup_on_close for the sender, which receives
                                // the whole instance rather than its id.
                                loader.Instance.cleanup_on_close(di);
                            }
                        }
                        break;

                    case "storage_mount":
                        {
                            teams.handlers.view_handlers.canopyMount.dispatch(view_name, parameters);
                        }
                        break;

                    case "sync_menu":
                        {
                            teams.handlers.view_handlers.sync_menu.dispatch(view_name, parameters);
                        }
                        break;

                    case "virtual_drive":
                        {
                            teams.handlers.view_handlers.virtualDrive.dispatch(view_name, parameters);
                        }
                        break;

                  


                    default:
                        Debug.Assert(false);
                        break;
                }
            }
            catch (System.Net.WebException e)
            {
                // A null Response means no server reply arrived, so a connectivity dialog is shown
                // and nothing is reported. When a response exists, the exception is logged and
                // reported before the generic dialog.
                if (e.Response == null)
                {
                    teams.ui.confirm_window.window.show_confirm_dialog_with_cancel("Network Error",
                                                                                    "Network Error",
                                                                                    "Cannot connect to Nimbara services.\r\n\r\nPlease check your internet connection and settings.",
                                                                                    false,
                                                                                    null,
                                                                                    "Exit",
                                                                                    true,
                                                                                    false);

                }
                else
                {
                    ((logger)App.runtime.services["logger"]).log("view_dispatcher : " + e.Message);
                    ((logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);
                    welderix.Util.Sentry.SendErrorToSentry(e, "view_dispatcher web exception", SharpRaven.Data.ErrorLevel.Error);

                    teams.ui.confirm_window.window.show_confirm_dialog_with_cancel("Unexpected Exception",
                                                                                    "",
                                                                                    "An unexpected exception has occured.",
                                                                                    false,
                                                                                    null,
                                                                                    "Exit",
                                                                                    true,
                                                                                    false);
                }

            }
            catch (TaskCanceledException)
            {
                // Dump and exit Task - request to cancel occurred.
            }
            catch (Exception e)
            {
                ((logger)App.runtime.services["logger"]).log("view_dispatcher : " + e.Message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);
                // Every other exception is logged, reported and shown in a dialog. Nothing is
                // rethrown, so a handler failure never reaches the loader.
                welderix.Util.Sentry.SendErrorToSentry(e, "view_dispatcher", SharpRaven.Data.ErrorLevel.Error);

                teams.ui.confirm_window.window.show_confirm_dialog_with_cancel("Unexpected Exception",
                                                                                "",
                                                                                "An unexpected exception has occured.",
                                                                                false,
                                                                                null,
                                                                                "Exit",
                                                                                true,
                                                                                false);
            }

        }


    } //class
} // namespace
