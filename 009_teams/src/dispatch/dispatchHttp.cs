/*
 * Serves the local HTTP endpoint. http_dispatch is the completion callback for an HttpListener
 * context request and routes by URL path to the ping, shutdown, webhook and command-argument
 * handlers. Handlers read JSON bodies through GetRequestPostDict and reply through SendHttpResult,
 * which writes UTF-8 text and closes the output stream. The command-argument route repeats the
 * command-line flow of dispatchCommandArg for arguments posted over HTTP: it resets the display
 * entries in App.runtime.global_properties and then reopens the existing window on a background
 * thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;

using teams.handlers.view_handlers;
using teams.ui;
using teams.services;
using teams.workers;


namespace teams.dispatch
{
    static class dispatchHttp
    {
        /// <summary>
        /// Filled only by update_config. Add throws ArgumentException on a repeated key, so a
        /// second call with the same keys fails.
        /// </summary>
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        /// <summary>
        /// AsyncState must be the HttpListener itself, because it is cast back to call
        /// EndGetContext. context stays null until that call succeeds, which tells the catch blocks
        /// whether a response can still be sent.
        /// </summary>
        static public void http_dispatch(IAsyncResult result)
        {
            HttpListenerContext context = null;
            try
            {
                var listener = (HttpListener)result.AsyncState;
                context = listener.EndGetContext(result);
                var request = context.Request;

                // Matching uses AbsolutePath, so the query string is ignored, and string switch
                // comparison is exact and case-sensitive.
                switch (request.Url.AbsolutePath)
                {
                    case "/": // non v1 as this isn't leaked outside of the client
                        if (request.HttpMethod == "POST")
                            post_webhook(context);
                        break;

                    // Handler for odrGateway to send welderix link commandArgs
                    case "/v1/commandargs":
                        if (request.HttpMethod == "POST")
                            post_v1_commandargs(context);
                        break;

                    // Ping handler
                    case "/sync/v2/ping":
                        if (request.HttpMethod == "GET")
                            SendHttpResult(context.Response, "{}", 200, "application/json");
                        break;

                    // OS has requested the application to shutdown.
                    case "/v2/shutdown":
                        if (request.HttpMethod == "GET")
                        {
                            // The reply is written and closed before request_exit, so the caller
                            // gets its 200 even though shutdown follows.
                            SendHttpResult(context.Response, "{}", 200, "application/json");
                            ((logger)App.runtime.services["logger"]).log("Shutdown Requested. Stopping application.");
                            teams.controllers.lifecycle.Instance.request_exit();
                        }
                        break;

                    default:
                        // A null content type leaves the header unset for this HTML body.
                        SendHttpResult(context.Response, "<HTML><BODY>400 Bad Request</BODY></HTML>", 400, null);
                        break;
                }
            }
            catch (System.Net.HttpListenerException)
            { 
                // This exception comes from the listener or the connection, so the 500 is a
                // best-effort reply and any failure while sending it is ignored.
                if (context != null)
                {
                    try
                    {
                        SendHttpResult(context.Response, "<HTML><BODY>500 Unexpected Exception</BODY></HTML>", 500, null);
                    }
                    catch (Exception)
                    {
                        // the connection is already gone; nothing more can be sent
                    }
                }
            }
            catch (Exception e)
            {
                ((logger)App.runtime.services["logger"]).log("Http Dispatch Unexpected Error: " + e.Message);
                // The disposed-object message is the standard ObjectDisposedException text, as
                // seen when the listener has been closed. Such errors are logged but not reported.
                if (!e.Message.StartsWith("Cannot access a disposed object."))
                {
                    welderix.Util.Sentry.SendErrorToSentry(e, "HttpDispatcher() Unexpected Exception", SharpRaven.Data.ErrorLevel.Error);
                }
                if (context != null)
                {
                    // Sent only when EndGetContext succeeded and a context exists.
                    SendHttpResult(context.Response, "<HTML><BODY>500 Unexpected Exception</BODY></HTML>", 500, null);
                }
            }
        }

        /// <summary>
        /// Expects a body such as {"args":["app","startup","showsplashoff"]}, laid out like a
        /// command line with the app name first and the command second.
        /// </summary>
        static public void post_v1_commandargs(HttpListenerContext context)
        {
            Dictionary<string, object> requestDict = GetRequestPostDict(context.Request);

            if (requestDict == null || !requestDict.ContainsKey("args"))
            {
                SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>", 400, null);
                ((logger)App.runtime.services["logger"]).log("POST /v1/commandargs : 400 missing args");
                return;
            }

            // The code expects args to be an ArrayList of strings. A non-array value or a
            // non-string element throws InvalidCastException outside this method's try, so it
            // reaches http_dispatch and produces a 500.
            var args = new string[((ArrayList)requestDict["args"]).Count];
            string cmdargstring = "";
            for (int i = 0; i < ((ArrayList)requestDict["args"]).Count; i++)
            {
                args[i] = Utf8ToUtf16((String)((ArrayList)requestDict["args"])[i]);
                // The joined string, which ends with a space, is used only for the log line.
                cmdargstring = cmdargstring + args[i] + " ";
            }

            // The 200 goes out before the command runs, so the caller learns only that the request
            // parsed, not whether the command worked.
            SendHttpResult(context.Response, "<HTML><BODY>OK</BODY></HTML>", 200, null);
            ((logger)App.runtime.services["logger"]).log("POST /v1/commandargs [" + cmdargstring + "]");

            // command_args[0] is the name of the app
            // command_args[1] is the command
            // command_args[2..n+2] are the paramters being passed into the command
            String command = "startup";
            // Both entries are reset to "True" on every request, so flags from the launch or from
            // an earlier request do not carry over. operations.show.hidden is left untouched, and
            // showhidden is not recognized on this route.
            App.runtime.global_properties["operations.start.explorer"] = "True";
            App.runtime.global_properties["operations.show.splash"] = "True";

            if (args.Length > 1)
                command = args[1];

            List<String> command_params = new List<String>();
            for (int i = 2; i < args.Length; i++)
            {
                command_params.Add(args[i]);

                // Example: args ["app","startup","showexploreroff"] leave start.explorer "False"
                // and show.splash "True".
                if (args[i] == "showexploreroff")
                    App.runtime.global_properties["operations.start.explorer"] = "False";

                if (args[i] == "showsplashoff")
                    App.runtime.global_properties["operations.show.splash"] = "False";
            }

            try
            {
                switch (command)
                {
                    case "exit":
                        {
                            teams.handlers.commandargs.lifecycle.exit();
                        }
                        break;

                    case "startup":
                        {
                            #region Message for the User
                            // Open UI
                            // post to a new thread to open UI
                            System.Threading.ThreadStart startup_main_method = () =>
                            {
                                // The thread calls reopen, not startup, so a running instance only
                                // brings its existing main window forward and no second set of
                                // workers is started.
                                string product_id = Product.Package.BuildConfig.welderix_dist_build_product_id;
                                string msg = String.Format("\r\n\r\nDuplicate {0} opened. The duplicate will exit and this existing instance will show the UI if it is minimized.", product_id); ;
                                ((logger)App.runtime.services["logger"]).log(msg);

                                // show the main window when off - something later failing during startup
                                App.runtime.global_properties["operations.show.splash"] = "True";
                                // show.splash is forced to "True" just before reopen, so reopen's
                                // check always passes on this path, even when showsplashoff was
                                // sent. The sync_monitor flag is set before the window is shown.
                                teams.workers.sync_monitor.check_authorized_immediately = true;
                                teams.handlers.commandargs.lifecycle.reopen();
                            };

                            System.Threading.Thread startup_main = new System.Threading.Thread(startup_main_method);
                            startup_main.IsBackground = true;
                            startup_main.Start();
                            #endregion
                        }
                        break;

                    default:
                        // An unknown command is reported and logged, but the caller already has
                        // its 200 and no dialog is shown.
                        welderix.Util.Sentry.SendErrorToSentry(new Exception("POST /v1/commandarg unknow command request"), "HttpDispatcher()", SharpRaven.Data.ErrorLevel.Error);
                        ((logger)App.runtime.services["logger"]).log("Http Dispatch Unexpected Error POST /v1/commandarg unknow command request [" + command + "]");
                        break;
                }
            }
            catch (System.Net.WebException e)
            {
                // A WebException without a response becomes the network dialog; otherwise the
                // error is logged and a generic dialog is shown, as in the command-line
                // dispatcher.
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
                    ((logger)App.runtime.services["logger"]).log("post_v1_commandargs : " + e.Message);
                    ((logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);

                    teams.ui.confirm_window.window.show_confirm_dialog_with_cancel("welderix teams",
                                                                                    "Sorry. There was an unexpected error.",
                                                                                    "",
                                                                                    false,
                                                                                    null,
                                                                                    "Close",
                                                                                    true,
                                                                                    false);
                }

            }
            catch (Exception e)
            {
                ((logger)App.runtime.services["logger"]).log("post_v1_commandargs : " + e.Message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);

                teams.ui.confirm_window.window.show_confirm_dialog_with_cancel("welderix teams",
                                                                                "Sorry. There was an unexpected error.",
                                                                                "",
                                                                                false,
                                                                                null,
                                                                                "Close",
                                                                                true,
                                                                                false);
            }
        }


        /// <summary>
        /// Requires the eventName and id fields from the table above, logs only the id and answers
        /// 200. A missing field gets a 400, and nothing is logged.
        /// </summary>
        static public void post_webhook(HttpListenerContext context)
        {
            // Action | Resource       | Payload                                                    
            // ACCESS | user           | { eventName: "ACCESS", id: userId }                         
            // LOGIN  | user           | { eventName: "LOGIN", id: userId }                          
            // LOGOUT | user           | { eventName: "LOGOUT", id: userId }                         
            // DELETE | tree           | { eventName: "DELETE", id: treeId }                         
            // DELETE | entry          | { eventName: "DELETE", id: entryId }                        
            // DELETE | bookmark       | { eventName: "DELETE", id: bookmarkId }                     
            // UPDATE | entry          | { eventName: "UPDATE", id: treeId, parentPath: path }       
            // UPDATE | commit         | { eventName: "UPDATE", id: treeId, commitId: commitId }     
            // UPDATE | group          | { eventName: "UPDATE", id: groupId }                        
            // UPDATE | tree           | { eventName: "UPDATE", id: treeId }                         
            // UPDATE | bookmark       | { eventName: "UPDATE", id: bookmarkId }                     
            // UPDATE | groupInvite    | { eventName: "UPDATE", id: groupId }                        
            // UPDATE | treeInvite    | { eventName: "UPDATE", id: treeId }                         
            // UPDATE | budget         | { eventName: "UPDATE", id: treeId }                         
            // UPDATE | licenseUser    | { eventName: "UPDATE", id: treeId, licenseeId: licenseeId }
            // UPDATE | licenseDevice  | { eventName: "UPDATE", id: treeId, deviceId: deviceId }    
            // UPDATE | notifications  | { eventName: "UPDATE", id: userId }                        

            Dictionary<string, object> requestDict = GetRequestPostDict(context.Request);
            if (requestDict == null || !requestDict.ContainsKey("eventName") || !requestDict.ContainsKey("id"))
            {
                SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>", 400, null);
                return;
            }
            // id may be any JSON value; ToString gives its text form, such as "42" for a number.
            String id = requestDict["id"].ToString();

            ((logger)App.runtime.services["logger"]).log("webhook ["+id+"]");

            SendHttpResult(context.Response, "<HTML><BODY>200 ok</BODY></HTML>", 200, null);
        }

        /// <summary>
        /// Returns null for a request without a body, or for a body that is the JSON literal null.
        /// Malformed JSON makes Deserialize throw ArgumentException, which neither caller catches,
        /// so it reaches http_dispatch and becomes a 500.
        /// </summary>
        public static Dictionary<string, object> GetRequestPostDict(HttpListenerRequest request)
        {
            //reject request if it has no body
            if (!request.HasEntityBody)
            {
                return null;
            }
            //get request data from request 
            using (System.IO.Stream body = request.InputStream)
            {
                String content = null;
                using (System.IO.StreamReader reader = new System.IO.StreamReader(body, request.ContentEncoding))
                {
                    content = reader.ReadToEnd();
                }
                if (content == null) return null;
                JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                jsSerializer.MaxJsonLength = Int32.MaxValue;
                var postDict = jsSerializer.Deserialize<Dictionary<string, object>>(content);

                return postDict;
            }
        }

        /// <summary>
        /// Win32 MultiByteToWideChar. The input is marshaled as a null-terminated ANSI byte string,
        /// and the output buffer is read back as UTF-16.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int MultiByteToWideChar(
           UInt32 CodePage, UInt32 dwFlags,
           [MarshalAs(UnmanagedType.LPStr)] string lpMultiByteStr,
           int cbMultiByte,
           [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpWideCharStr,
           int cchWideChar);

        /// <summary>
        /// Reinterprets the argument's bytes, after ANSI marshaling, as UTF-8. The first call, with
        /// a null buffer and zero size, returns the length needed in UTF-16 units, including the
        /// terminating null because the input length is -1. The second call fills a buffer of that
        /// capacity. Example: "abc" needs 4 units and gives "abc". A result of 0 (failure) or 1
        /// (only the terminator) returns an empty string.
        /// </summary>
        static public string Utf8ToUtf16(string utf8String)
        {
            // Get the size of the UTF16 string
            int cchUTF16 = MultiByteToWideChar(Convert.ToUInt32(Encoding.UTF8.CodePage), 0, utf8String, -1, null, 0);

            if (cchUTF16 > 1) 
            {
                StringBuilder sbUTF16 = new StringBuilder(cchUTF16);
                MultiByteToWideChar(Convert.ToUInt32(Encoding.UTF8.CodePage), 0, utf8String, -1, sbUTF16, sbUTF16.Capacity);

                return sbUTF16.ToString();
            }
            else
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Status and Content-Length must be set before the first write, because the headers are
        /// sent with the body. Closing the output stream completes the response, so each context
        /// can be answered only once. Any non-null contentType produces an application/json header.
        /// </summary>
        static private void SendHttpResult(HttpListenerResponse response, String handlerResult, int httpStatus, String contentType)
        {
            response.StatusCode = httpStatus;
            if (contentType != null) response.ContentType = "application/json";

            byte[] buffer = Encoding.UTF8.GetBytes(handlerResult);
            response.ContentLength64 = buffer.Length;
            Stream stream = response.OutputStream;
            stream.Write(buffer, 0, buffer.Length);
            stream.Close();
        }

        /// <summary>
        /// Copies every key with Add, which throws ArgumentException if a key already exists.
        /// </summary>
        static public void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                _config.Add(key, config[key]);
            }
        }


    } // class
} // namespace
