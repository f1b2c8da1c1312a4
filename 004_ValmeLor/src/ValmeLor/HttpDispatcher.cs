/*
 * Routes requests from an HttpListener to handlers by URL path and HTTP method, and writes each
 * reply through SendHttpResult. Dispatch is the callback for an asynchronous accept: it completes
 * the pending context, switches on the absolute path and calls the handler for the method.
 * Handlers read JSON bodies through GetRequestPostDict or take query-string values, and check that
 * required fields are present. They then pass the work to the daemon, mount, webhook and
 * excluded-process controllers, and answer with JSON or a short HTML status page. Exceptions
 * thrown inside a handler reach Dispatch, which reports them and tries to send a 500.
 */
using ValmeLor;
using ValmeLor.support;
using SharpRaven.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ValmeLor.handlers;

namespace ValmeLor;

/**
 * API dispatcher logic
 */
class HttpDispatcher {
    /// <summary>
    /// Filled only by update_config. Dictionary.Add throws on a key that is already present, so
    /// each key can be supplied only once.
    /// </summary>
    private static Dictionary<string, object> _config = new Dictionary<string, object>();

    /// <summary>
    /// Incremented once per callback, including callbacks that end in an exception.
    /// </summary>
    private static int nbrRequests = 0;

    /// <summary>
    /// result.AsyncState must be the HttpListener that began the accept; EndGetContext completes
    /// that accept and gives the request context.
    /// </summary>
    public static void Dispatch(IAsyncResult result) {
        nbrRequests++;
        // Declared outside the try so the catch can still send a 500 once a context exists. If
        // EndGetContext itself throws, this stays null and no reply is sent.
        HttpListenerContext context = null;
        try {
            /* Get the server's context */
            var listener = (HttpListener)result.AsyncState;

            /* Process the result */
            context = listener.EndGetContext(result);

            /* Get access to the request object and stream */
            HttpListenerRequest request = context.Request;

            // Routing uses AbsolutePath, so a query string does not change which case matches. On
            // a path with several methods the checks run in turn, and at most one of them matches.
            switch (request.Url.AbsolutePath) {
                case "/v2/diagnostic":
                    if (request.HttpMethod == "POST")
                        post_v2_diagnostic(context);
                    break;
                case "/v1/ping":
                    if (request.HttpMethod == "GET")
                        get_v1_ping(context);
                    break;
                case "/v2/register":
                    if (request.HttpMethod == "POST")
                        post_v2_register(context);
                    if (request.HttpMethod == "PUT")
                        put_v2_register(context);
                    if (request.HttpMethod == "DELETE")
                        delete_v2_register(context);
                    break;
                case "/v2/process_download_excluded":
                    if (request.HttpMethod == "GET")
                        get_v2_process_download_excluded(context);
                    if (request.HttpMethod == "POST")
                        post_v2_process_download_excluded(context);
                    if (request.HttpMethod == "DELETE")
                        delete_v2_process_download_excluded(context);
                    break;
                case "/v2/sync_folder_add":
                    if (request.HttpMethod == "POST")
                        post_v2_sync_folder_add(context);
                    break;
                case "/v2/sync_folder_remove":
                    if (request.HttpMethod == "POST")
                        post_v2_sync_folder_remove(context);
                    break;
                case "/v1/webhook":
                    if (request.HttpMethod == "GET")
                        get_v1_webhook(context);
                    if (request.HttpMethod == "POST")
                        post_v1_webhook(context);
                    if (request.HttpMethod == "DELETE")
                        delete_v1_webhook(context);
                    break;
                default:
                    // Any path not listed gets an HTML 400 page with no content type set.
                    SendHttpResult(context.Response, "<HTML><BODY>400 Bad Request</BODY></HTML>", 400, null);
                    break;
            }
        } catch (ObjectDisposedException) {
            // thrown by EndGetContext() at service termination
        } catch (Exception e) {
            // An exception whose message contains "thread exit" is neither reported nor logged,
            // but it still gets the 500 below when a context exists.
            if (!e.Message.Contains("thread exit")) {
                support.sentry.SendErrorToSentry(e, "HttpDispatcher", "Http Dispatch Unexpected Error [1]",
                    null, ErrorLevel.Error);
                Logger.log_error("Http Dispatch Unexpected Error " + e.Message);
            }

            if (context != null)
                SendHttpResult(context.Response, "<HTML><BODY>500 Unexpected Exception</BODY></HTML>", 500, null);
        }
    }

    // GET /v1/ping
    // random service verification query
    // 200 OK -- if operational
    public static void get_v1_ping(HttpListenerContext context) {
        // Replies 200 with an empty JSON object without checking any other state; each ping is
        // logged.
        SendHttpResult(context.Response, "{}", 200, "application/json");
        Logger.log_ops("/v1/ping 200");
    }

    // GET /v1/webhook
    // return registered web hooks
    // 200
    public static void get_v1_webhook(HttpListenerContext context) {
        // get the ArrayList of WebhookItems
        ArrayList registered_webhooks = WebHook.getWebhooks();
        
        // Convert each WebhookItem to a regular Dictionary
        v1GetWebhookResult response;
        // The array is sized to the webhook list first, then filled index by index with each
        // item's dictionary form.
        response.result = new Dictionary<string, object>[registered_webhooks.Count];
        
        for (int i = 0; i < registered_webhooks.Count; i++) {
            WebHook.WebhookItem item = (WebHook.WebhookItem)registered_webhooks[i];
            Dictionary<string, object> itemDict = item.toDict();
            response.result[i] = itemDict;
        }
        
        // serialize msg to json
        JavaScriptSerializer jss = new JavaScriptSerializer();
        // Raised to Int32.MaxValue so large replies are not rejected by the serializer's default
        // length limit. The other handlers set the same value for the same reason.
        jss.MaxJsonLength = Int32.MaxValue;

        // Only the array is serialized, so the client receives a bare JSON array and not an object
        // holding a result field.
        string jsonMsg = jss.Serialize(response.result);

        SendHttpResult(context.Response, jsonMsg, 200, "application/json");
    }

    // POST /v1/webhook
    // register a new webhook
    public static void post_v1_webhook(HttpListenerContext context) {
        // The header must split into exactly two space-separated parts, the first being "Bearer".
        // The token value itself is not compared with anything here.
        string authorization = context.Request.Headers["Authorization"];
        // A missing header becomes an empty string, which splits into one part and fails the check
        // below.
        string[] tokens = (authorization ?? "").Split(' ');

        Dictionary<string, object> postDict = GetRequestPostDict(context.Request);

        if (tokens.Length != 2 || tokens[0] != "Bearer") {
            SendHttpResult(context.Response, "<HTML><BODY>401 Not Authorized</BODY></HTML>",
                403, null);
            return;
        }

        // Both url and localPath must be in the body. Their values are cast to string, so a
        // non-string JSON value throws and ends in the 500 path of Dispatch.
        if (!postDict.ContainsKey("url") || !postDict.ContainsKey("localPath")) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }

        // A false return from registerWebhooks becomes a 400 instead of a 200.
        var success = WebHook.registerWebhooks((string)postDict["url"], (string)postDict["localPath"] );
        if (!success) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad Request</BODY></HTML>", 
                400, null);
            return;
        }

        SendHttpResult(context.Response, "{}", 200, "application/json");
    }

    // DELETE /v1/webhook
    // unregister a webhook
    public static void delete_v1_webhook(HttpListenerContext context) {
        string authorization = context.Request.Headers["Authorization"];
        string[] tokens = authorization.Split(' ');

        // For deletion both values come from the query string, not a body; if either is missing
        // the reply is a 400.
        string localPath = context.Request.QueryString.Get("localPath");
        string url = context.Request.QueryString.Get("url");

        if (localPath == null || url == null) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }

        var success = WebHook.unregisterWebhooks(url, localPath);
        
        if (!success) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad Request</BODY></HTML>", 
                400, null);
            return;
        }

        SendHttpResult(context.Response, "{}", 200, "application/json");
    }

    // v2/diagnostic
    // process diagnostic request - for support requests
    // 200 OK -- diagnostics sent
    // 400 BAD REQUEST
    public static void post_v2_diagnostic(HttpListenerContext context) {
        Dictionary<string, object> postDict = GetRequestPostDict(context.Request);

        object value;
        // The body must hold resultPath and diagnosticRequest, and diagnosticRequest must equal
        // "logs"; any other case is answered 400.
        if (!postDict.TryGetValue("resultPath", out value)) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }

        string resultPath = value.ToString();

        if (!postDict.TryGetValue("diagnosticRequest", out value)) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }

        string daemonRequest = value.ToString();

        if (daemonRequest != "logs") {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }

        // A false return from send_logs gives 424 Failed Dependency, which sets a failed log
        // export apart from a malformed request.
        if (Diagnostics.send_logs(resultPath)) {
            SendHttpResult(context.Response, "<HTML><BODY>200 Ok</BODY></HTML>", 200, null);
            return;
        }

        SendHttpResult(context.Response, "<HTML><BODY>424 Failed dependency</BODY></HTML>", 
            424, null);
    }

    // POST v2/register
    // register a daemon instance
    // 200 OK
    public static void post_v2_register(HttpListenerContext context) {
        string authorization = context.Request.Headers["Authorization"];
        string[] tokens = authorization.Split(' ');

        Dictionary<string, object> postDict = GetRequestPostDict(context.Request);

        object value;
        // Four fields are required, checked in this order: daemonName, daemonID, daemonUrl,
        // accessTokenPath. The first missing one ends the request with 400. Values go through
        // ToString, so a JSON number is accepted as its text.
        if (!postDict.TryGetValue("daemonName", out value)) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }

        string daemonName = value.ToString();

        if (!postDict.TryGetValue("daemonID", out value)) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }

        string daemonId = value.ToString();

        if (!postDict.TryGetValue("daemonUrl", out value)) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }

        string daemonUrl = value.ToString();

        if (!postDict.TryGetValue("accessTokenPath", out value)) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }

        string accessTokenPath = value.ToString();

        // The daemon is registered first, and the url and token from the item it returns are
        // passed on to add_sync_mounts.
        DaemonController.DaemonItem result = DaemonController.registerDaemon(daemonName, daemonId, daemonUrl, accessTokenPath);
        bool success = MountController.add_sync_mounts(result.url, result.token);
        
        JavaScriptSerializer jss = new JavaScriptSerializer();
        jss.MaxJsonLength = Int32.MaxValue;

        // The reply body is the registered DaemonItem serialized as JSON.
        string jsonMsg = jss.Serialize(result);

        SendHttpResult(context.Response, jsonMsg, 200, "application/json");
    }

    // PUT v2/register
    // update a registered daemon instance
    // 200 OK
    public static void put_v2_register(HttpListenerContext context) {
        string authorization = context.Request.Headers["Authorization"];
        string[] tokens = authorization.Split(' ');

        Dictionary<string, object> postDict = GetRequestPostDict(context.Request);

        object value;
        // daemonUrl selects the existing registration and updateDaemonUrl gives its new URL; both
        // are required. Name, id and token path are optional and stay null when they are absent.
        if (!postDict.TryGetValue("daemonUrl", out value)) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }

        string daemonUrl = value.ToString();

        if (!postDict.TryGetValue("updateDaemonUrl", out value)) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }

        string updateDaemonUrl = value.ToString();

        string updateDaemonName = null;
        if (postDict.TryGetValue("updateDaemonName", out value)) {
            updateDaemonName = value.ToString();
        }

        string updateDaemonId = null;
        if (postDict.TryGetValue("updateDaemonId", out value)) {
            updateDaemonId = value.ToString();
        }

        string updateDaemonAccessTokenPath = null;
        if (postDict.TryGetValue("updateDaemonAccessTokenPath", out value)) {
            updateDaemonAccessTokenPath = value.ToString();
        }

        DaemonController.DaemonItem updateDaemon;
        // The daemon update and the mount URL update run one after the other on their own; each is
        // logged only when it reports a change.
        if (DaemonController.updateDaemon(daemonUrl, updateDaemonUrl,
            updateDaemonName, updateDaemonId, updateDaemonAccessTokenPath, out updateDaemon)) {
            Logger.log_ops($"Updated registered daemon [{daemonUrl}] ==> [{updateDaemonUrl} {updateDaemonName} {updateDaemonId}] put_v2_register");
        }

        if (MountController.updateDaemonUrl(daemonUrl, updateDaemonUrl)) {
            Logger.log_ops($"Updated registered mount [{daemonUrl}] ==> [{updateDaemonUrl}] put_v2_register");
        }

        JavaScriptSerializer jss = new JavaScriptSerializer();
        jss.MaxJsonLength = Int32.MaxValue;
        // The reply is whatever the out parameter holds after updateDaemon returns, serialized as
        // JSON.
        string jsonMsg = jss.Serialize(updateDaemon);

        SendHttpResult(context.Response, jsonMsg, 200, "application/json");
    }

    // DELETE v2/register
    // unregister a daemon instance
    // 200 OK
    public static void delete_v2_register(HttpListenerContext context) {
        string authorization = context.Request.Headers["Authorization"];
        string[] tokens = authorization.Split(' ');

        // Both daemonName and daemonID come from the query string; once both are present the reply
        // is 200.
        string daemonName = context.Request.QueryString.Get("daemonName");
        string daemonId = context.Request.QueryString.Get("daemonID");


        if (daemonName == null || daemonId == null) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }

        var success = DaemonController.unregisterDaemon(daemonName, daemonId);

        SendHttpResult(context.Response, "{}", 200, "application/json");
    }

    // GET v2/process_download_excluded
    // get all processes from the process excluded from download list
    // 200 OK
    public static void get_v2_process_download_excluded(HttpListenerContext context) {

        // The list is serialized exactly as the controller returns it.
        ArrayList downloadExcludedList = PassthroughSparseController.get_excluded_procesess();
        JavaScriptSerializer jss = new JavaScriptSerializer();
        jss.MaxJsonLength = Int32.MaxValue;

        string jsonMsg = jss.Serialize(downloadExcludedList);

        SendHttpResult(context.Response, jsonMsg, 200, "application/json");
    }

    // POST v2/process_download_excluded
    // Add a new process to the process that will be excluded from downloading syncing 
    // 200 OK
    // 400 BAD REQUEST
    public static void post_v2_process_download_excluded(HttpListenerContext context) {
        Dictionary<string, object> postDict = GetRequestPostDict(context.Request);

        // Both name and description are required, and their values are passed on through ToString.
        if (!postDict.ContainsKey("name") || !postDict.ContainsKey("description")) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }
        PassthroughSparseController.register_excluded_process(postDict["name"].ToString(), postDict["description"].ToString());
        SendHttpResult(context.Response, "{}", 200, "application/json");
        return;
    }

    // DELETE v2/process_download_excluded
    // Delete one process from the process that will be excluded form sync
    // 200 OK
    // 400 BAD REQUEST
    public static void delete_v2_process_download_excluded(HttpListenerContext context) {
        // The process to remove is named by the process query parameter.
        string process = context.Request.QueryString.Get("process");

        if (process == null) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }

        PassthroughSparseController.remove_excluded_process(process);
        SendHttpResult(context.Response, "{}", 200, "application/json");
    }

    // POST v2/sync_folder_add
    // add a new synchronized folder
    // (db entry for request sync folder)
    // 200 OK
    public static void post_v2_sync_folder_add(HttpListenerContext context) {
        Dictionary<string, object> postDict = GetRequestPostDict(context.Request);

        // The daemon is named by name and id in the query string, while the folder path comes from
        // the JSON body.
        string daemonName = context.Request.QueryString.Get("name");
        string daemonId = context.Request.QueryString.Get("id");

        DaemonController.DaemonItem mi = DaemonController.getRegisteredDaemon(daemonName, daemonId);
        // An unregistered daemon gets a 400, and the attempt is also sent to Sentry and to the
        // error log.
        if (mi is null) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>", 400, null);
            support.sentry.SendErrorToSentry(new Exception($"post_v2_sync_folder_add : daemon attempting to add folder for unregistered daemon [{daemonName}] [{daemonId}]"), "HttpDispatcher", "post_v2_sync_folder_add Unexpected Error", null, ErrorLevel.Error);
            Logger.log_error($"Http Dispatch SendHttpResult() Unexpected Error post_v2_sync_folder_add: daemon attempting to add folder for unregistered daemon[{daemonName}] [{daemonId}]");
            return;
        }
 
        object value;
        if (!postDict.TryGetValue("sync.folder.local.path", out value)) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }
        string localPath = value.ToString();

        // The 200 is sent before add_sync_mounts runs, so the client does not wait for mounting
        // and the response does not show the mount result.
        SendHttpResult(context.Response, "{}", 200, "application/json");

        bool success = MountController.add_sync_mounts(mi.url, mi.token);
    }

    // POST v2/sync_folder_remove
    // Remove a the sync from the relevant folder
    // (db erntry for remove sync folder)
    // 200 OK
    public static void post_v2_sync_folder_remove(HttpListenerContext context) {
        Dictionary<string, object> postDict = GetRequestPostDict(context.Request);

        string daemonName = context.Request.QueryString.Get("name");
        string daemonId = context.Request.QueryString.Get("id");

        DaemonController.DaemonItem mi = DaemonController.getRegisteredDaemon(daemonName, daemonId);
        // An unregistered daemon is treated as already removed and answered 200, so repeated
        // remove calls succeed.
        if (mi is null) {
            Logger.log_error($"API post_v2_sync_folder_remove: folder already removed [{daemonName}] [{daemonId}]");
            SendHttpResult(context.Response, "{}", 200, "application/json");
            return;
        }

        object value;
        if (!postDict.TryGetValue("sync.folder.local.path", out value)) {
            SendHttpResult(context.Response, "<HTML><BODY>400 Bad request</BODY></HTML>",
                400, null);
            return;
        }

        string localPath = value.ToString();

        // The response goes out before remove_sync_mount runs with the daemon's url and the posted
        // local path, so its result does not change the reply.
        SendHttpResult(context.Response, "{}", 200, "application/json");

        bool success = MountController.remove_sync_mount(mi.url, localPath);
    }

    /// <summary>
    /// Encodes the body as UTF-8 and sets ContentLength64 to the byte count, which counts multibyte
    /// characters correctly. Closing the output stream then ends the response. A write error is
    /// reported and logged rather than thrown, so callers go on as if the reply was sent.
    /// </summary>
    public static void SendHttpResult(HttpListenerResponse response, string handlerResult, int httpStatus, string contentType) {
        try {
            response.StatusCode = httpStatus;
            if (contentType != null)
                response.ContentType = "application/json";

            var buf = Encoding.UTF8.GetBytes(handlerResult);
            response.ContentLength64 = buf.Length;
            var output = response.OutputStream;
            output.Write(buf, 0, buf.Length);
            output.Close();
        } catch (Exception e) {
            support.sentry.SendErrorToSentry(e, "HttpDispatcher", "SendHttpResult Unexpected Error", null, ErrorLevel.Error);
            Logger.log_error("Http Dispatch SendHttpResult() Unexpected Error " + e.Message);
        }
    }

    /// <summary>
    /// Reads the whole body using the request's ContentEncoding and deserializes it into a
    /// string-keyed dictionary. If the text is not valid JSON the serializer throws; inside a
    /// handler that ends in the 500 path of Dispatch.
    /// </summary>
    public static Dictionary<string, object> GetRequestPostDict(HttpListenerRequest request) {
        // Return null if there is no body.
        if (!request.HasEntityBody) {
            return null;
        }

        using (System.IO.Stream body = request.InputStream) {
            string bodyText = null;
            using (System.IO.StreamReader reader = new System.IO.StreamReader(body, request.ContentEncoding)) {
                bodyText = reader.ReadToEnd();
            }

            if (bodyText == null)
                return null;

            JavaScriptSerializer jss = new JavaScriptSerializer();
            jss.MaxJsonLength = Int32.MaxValue;

            return jss.Deserialize<Dictionary<string, object>>(bodyText);
        }
    }

    /// <summary>
    /// Copies each entry of config into _config. A key that is already present makes Add throw, and
    /// the keys copied earlier in the same call stay added.
    /// </summary>
    public static void update_config(Dictionary<string, object> config) {
        foreach (var key in config.Keys) {
            _config.Add(key, config[key]);
        }
    }

    // what is returned by getWebhooks
    private struct v1GetWebhookResult
    {
        /// <summary>
        /// get_v1_webhook assigns this field on an uninitialized local, which C# allows for a
        /// struct once all of its fields are assigned.
        /// </summary>
        public Dictionary<string, object>[] result;
    }
}
