/*
 * Routes the extension's requests to their handlers. tcp_dispatch switches on the "request" value
 * of a parameter dictionary and returns a reply dictionary. The reply has "status" 1 on success,
 * or 2 plus "error" for an unknown request or click event. view_dispatcher receives dialog actions
 * named by window and view, sends "delete_window" to Delete.dispatch, closes all dialogs on "exit"
 * and ignores "NOP". It logs and reports exceptions rather than letting them escape.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.ServiceProcess;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.IO;

using welderix.Util;

using static ShellExtension.ui.loader;
using ShellExtension.models;
using ShellExtension.services;
using SharpRaven.Data;


namespace ShellExtension.handlers
{
    class dispatch
    {
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        /// <summary>
        /// Bound to this instance's view_dispatcher by the constructor.
        /// </summary>
        public view_dispatch_delegate_handler view_dispatch_delegate = null;
        public dispatch()
        {
            view_dispatch_delegate = new view_dispatch_delegate_handler(view_dispatcher);
        }


        //-- view_dispatcher
        public void view_dispatcher(string window_name, string view_name, Dictionary<string, object> parameters)
        {
            try
            {
                switch (window_name)
                {

                    case "delete_window":
                    {
                        handlers.Delete.dispatch(view_name, parameters);
                    }
                    break;

                    case "exit":
                    {
                        ShellExtension.ui.loader.Instance.close_dialogs();
                    }
                    break;

                    case "NOP":
                    {
                        // no-operation
                    }
                    break;

                    default:
                    {
                        // Unknown window names trip an assertion in debug builds and are otherwise
                        // ignored.
                        Debug.Assert(false);
                    }
                    break;
                }
            }
            catch (WebException e)
            {
                // Without a Response no HTTP reply arrived, and nothing is logged or reported.
                if (e.Response == null)
                {
                    // no response
                }
                else
                {
                    int iHttpResponse;

                    iHttpResponse = (int)((HttpWebResponse)e.Response).StatusCode;

                    ((logger)App.runtime.services["logger"]).log("view_dispatcher : " + e.Message);
                    ((logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);

                    // HTTP 500 is logged above but not sent to Sentry; any other status, e.g. 404,
                    // is also reported.
                    switch (iHttpResponse)
                    {
                        case 500:
                        {
                            // do nothing. this is a IDS local error which is already handled
                        }
                        break;

                        default:
                        {
                            Sentry.SendErrorToSentry(e, "view_dispatcher web exception", ErrorLevel.Error);
                        }
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                ((logger)App.runtime.services["logger"]).log("view_dispatcher : " + e.Message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);

                // Exceptions thrown inside the background task that the "delete" view starts never
                // reach this handler, since that task runs after view_dispatcher has returned.
                Sentry.SendErrorToSentry(e, "view_dispatcher", ErrorLevel.Error);
            }
        }
        // -- view_dispatcher


        //-- command_dispatch
        public void command_arg_dispatcher(string[] command_args)
        {

        }
        // -- command_dispatch


        //-- tcp_dispatch
        public static Dictionary<string, object> tcp_dispatch(Dictionary<string, object> parameters)
        {
            // A missing key, or a value of another type in parameters, throws out of this method
            // to its caller; there is no catch here.
            Dictionary<string, object> returnParameters;

            returnParameters = new Dictionary<string, object>();
            returnParameters["status"] = 1;

            switch ((string)(parameters["request"]))
            {
                case "EXIT":
                {
                    // Ends the process at once with exit code 0, so no reply is returned for this
                    // request.
                    Environment.Exit(0);
                }
                break;

                case "CONTEXT_CLICK":
                {
                    ArrayList paths;
                    string sClickEvent;

                    paths = (ArrayList)(parameters["paths"]);

                    sClickEvent = (string)(parameters["clickEvent"]);

                    switch (sClickEvent)
                    {
                        case "Download":
                        {
                            Download.download(paths);
                        }
                        break;

                        case "Offload":
                        {
                            Offload.offload(paths);
                        }
                        break;

                        case "Refresh":
                        {
                            Refresh.refresh(paths);
                        }
                        break;

                        case "Delete":
                        {
                            // Shows the confirm dialog; the delete runs once the user confirms.
                            Delete.confirm_delete(paths);
                        }
                        break;

                        default:
                        {
                            // An unknown click event is still answered as a CONTEXT_CLICK, but
                            // with status 2.
                            returnParameters["status"] = 2;
                            returnParameters["error"] = "Invalid Context Request";

                            ((logger)App.runtime.services["logger"]).log("Invalid Context Request [" + sClickEvent + "]");
                        }
                        break;
                    }
                }
                break;

                case "GET_BADGE":
                {
                    string sPath = (string)(parameters["path"]);

                    // A file with this exact name gets "none" without asking Badge. The comparison
                    // is case-sensitive, so a name differing only in case is passed on.
                    if (Path.GetFileName(sPath) == "gateway_sync_shell_extension.log")
                    {
                        returnParameters["badge"] = "none";
                    }
                    else
                    {
                        returnParameters["badge"] = Badge.get_badge(sPath);
                        // A null badge is replaced with the string "none", so the reply always
                        // carries the key; the context menu below is treated the same way.
                        if (returnParameters["badge"] == null) returnParameters["badge"] = "none";
                    }
                }
                break;

                case "GET_ITEM_CONTEXT_MENU":
                {
                    ArrayList paths = (ArrayList)(parameters["paths"]);

                    returnParameters["contextMenu"] = ContextMenuGenerate.get_context_menu(paths);
                    if (returnParameters["contextMenu"] == null) returnParameters["contextMenu"] = "none";

                    string first_path = "";
                    if (paths.Count > 0) first_path = paths[0].ToString();
                }
                break;

                case "PING":
                {
                    ((logger)App.runtime.services["logger"]).log("Ping");
                }
                break;

                case "SHELL_REFRESH":
                {
                    ((logger)App.runtime.services["logger"]).log("SHELL_REFRESH (ValmeLor)");

                    ArrayList paths;

                    // This request carries its list under "path", not "paths" as CONTEXT_CLICK
                    // does.
                    paths = (ArrayList)(parameters["path"]);
                    ShellNotify.send_shell_request(paths);
                }
                break;

                default:
                {
                    returnParameters["status"] = 2;
                    returnParameters["error"] = "Invalid Request";

                    ((logger)App.runtime.services["logger"]).log("Invalid Request");
                }
                break;
            }

            return returnParameters;
        }
        //-- end tcp_dispatch


        //-- update_config
        public static void update_config(Dictionary<string, object> config)
        {
            // Add throws ArgumentException for a key already present, so calling update_config
            // again with the same keys throws partway through.
            foreach (string key in config.Keys)
            {
                _config.Add(key, config[key]);
            }
        }
        //-- end update_config
    }
}
