/*
 * Sends daemon registration, update, removal and sync-folder removal requests to a server as JSON
 * over HTTP, and turns the replies into dictionaries or booleans. Each public method wraps an
 * underscore-prefixed method that does the request. The underscore method calls a private Send
 * method that builds the body and headers. The wrappers all handle HTTP failures the same way. A
 * response of 403 becomes null or false. A 401 goes to Session.handle_401, which may refresh the
 * shared session tokens, and then the request is retried once with the token held by
 * Session.Instance. Any other failure is rethrown.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Text;
using System.Diagnostics;

namespace Infinity.Util
{
    class Daemon
    {

        /// <summary>
        /// Registers a daemon and returns the server's JSON reply as a dictionary, or null on 403.
        /// The first attempt carries the local accessToken value set below. Only a retry after a
        /// 401 reads the token from the session.
        /// </summary>
        public static Dictionary<string, object> RegisterDaemon(string serverUrl, string daemonName, string daemonID, string daemonUrl, string accessTokenPath)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(daemonName != null);
            Debug.Assert(daemonID != null);
            Debug.Assert(daemonUrl != null);
            Debug.Assert(accessTokenPath != null);
            string accessToken = "";
            try
            {
                return _RegisterDaemon(serverUrl, accessToken, daemonName, daemonID, daemonUrl, accessTokenPath);
            }
            catch (WebException e)
            {
                // With no response there is no status code to inspect, so the exception goes back
                // to the caller. This check must run first because the casts below read
                // e.Response.
                if (e.Response == null) // no status code
                    throw e;
                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;
                // handle_401 returns true for a 401, whether it refreshed the tokens itself or
                // found them already changed on disk. It returns false for any other status, so
                // those are rethrown. The retry below is not wrapped in a try, so a second failure
                // reaches the caller.
                if (!Session.handle_401(accessToken, e))
                    throw e; // not status 401
                // refreshed
                return _RegisterDaemon(serverUrl, Session.Instance.user_authorization.accessToken, daemonName, daemonID, daemonUrl, accessTokenPath);
            }
        }

        /// <summary>
        /// Performs one registration attempt with no error handling, so a WebException reaches
        /// RegisterDaemon.
        /// </summary>
        public static Dictionary<string, object> _RegisterDaemon(string serverUrl, string accessToken, string daemonName, string daemonID, string daemonUrl, string accessTokenPath)
        {
            string result = SendPostRegisterDaemon(serverUrl, accessToken, daemonName, daemonID, daemonUrl, accessTokenPath);
            JavaScriptSerializer js = new JavaScriptSerializer();
            // Lifts the serializer's default length limit so that a large reply still
            // deserializes.
            js.MaxJsonLength = Int32.MaxValue;
            // The reply must be a JSON object for the cast to a dictionary to succeed.
            Dictionary<string, object> dict = (Dictionary<string, object>)js.Deserialize(result, typeof(Dictionary<string, object>));
            return dict;
        }

        /// <summary>
        /// Updates a registered daemon, located by daemonUrl. The optional name, id and token-path
        /// values are sent only when they are not null. Returns the reply as a dictionary, or null
        /// on 403.
        /// </summary>
        public static Dictionary<string, object> UpdateDaemon(string serverUrl, string daemonUrl, string updateDaemonUrl, string updateDaemonName = null, string updateDaemonId = null, string updateDaemonAccessTokenPath = null)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(daemonUrl != null);
            Debug.Assert(updateDaemonUrl != null);
            string accessToken = "";
            try
            {
                return _UpdateDaemon(serverUrl, accessToken, daemonUrl, updateDaemonUrl, updateDaemonName, updateDaemonId, updateDaemonAccessTokenPath);
            }
            catch (WebException e)
            {
                if (e.Response == null) // no status code
                    throw e;
                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;
                if (!Session.handle_401(accessToken, e))
                    throw e; // not status 401
                // refreshed
                return _UpdateDaemon(serverUrl, Session.Instance.user_authorization.accessToken, daemonUrl, updateDaemonUrl, updateDaemonName, updateDaemonId, updateDaemonAccessTokenPath);
            }
        }

        /// <summary>
        /// Performs a single PUT attempt and parses the reply the same way _RegisterDaemon does.
        /// </summary>
        public static Dictionary<string, object> _UpdateDaemon(string serverUrl, string accessToken, string daemonUrl, string updateDaemonUrl, string updateDaemonName, string updateDaemonId, string updateDaemonAccessTokenPath )
        {
            string result = SendPutRegisterDaemon(serverUrl, accessToken, daemonUrl, updateDaemonUrl, updateDaemonName, updateDaemonId, updateDaemonAccessTokenPath);
            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = Int32.MaxValue;
            Dictionary<string, object> dict = (Dictionary<string, object>)js.Deserialize(result, typeof(Dictionary<string, object>));
            return dict;
        }

        /// <summary>
        /// Removes a daemon registration. Returns true when the request completes and false on 403.
        /// Other failures throw, apart from a 401 that is handled and then retried.
        /// </summary>
        public static bool UnregisterDaemon(string serverUrl, string daemonName, string daemonID)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(daemonName != null);
            Debug.Assert(daemonID != null);
            string accessToken = "";
            try
            {
                return _UnregisterDaemon(serverUrl, accessToken, daemonName, daemonID);
            }
            catch (WebException e)
            {
                if (e.Response == null) // no status code
                    throw e; // no status code
                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
                    return false;
                if (!Session.handle_401(accessToken, e))
                    throw e; // not status 401
                // refreshed
                return _UnregisterDaemon(serverUrl, Session.Instance.user_authorization.accessToken, daemonName, daemonID);
            }
        }

        /// <summary>
        /// The server's reply is not read. Reaching the return means only that no exception was
        /// thrown, so the result is always true.
        /// </summary>
        public static bool _UnregisterDaemon(string serverUrl, string accessToken, string daemonName, string daemonID)
        {
            SendDeleteRegisterDaemon(serverUrl, accessToken, daemonName, daemonID);
            return true;
        }

        /// <summary>
        /// Asks the server to drop one local sync folder from the daemon named by daemonName and
        /// daemonID. Returns false on 403 and otherwise follows the same retry rules as the other
        /// wrappers.
        /// </summary>
        public static bool RemoveSyncFolder(string serverUrl, string daemonName, string daemonID, string syncFolder)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(daemonName != null);
            Debug.Assert(daemonID != null);
            Debug.Assert(syncFolder != null);
            string accessToken = "";
            try
            {
                return _RemoveSyncFolder(serverUrl, accessToken, daemonName, daemonID, syncFolder);
            }
            catch (WebException e)
            {
                if (e.Response == null) // no status code
                    throw e;
                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
                    return false;
                if (!Session.handle_401(accessToken, e))
                    throw e; // not status 401
                // refreshed
                return _RemoveSyncFolder(serverUrl, Session.Instance.user_authorization.accessToken, daemonName, daemonID, syncFolder);
            }
        }

        /// <summary>
        /// As with _UnregisterDaemon, the result is true whenever the request does not throw.
        /// </summary>
        public static bool _RemoveSyncFolder(string serverUrl, string accessToken, string daemonName, string daemonID, string syncFolder)
        {
            SendRemoveSyncFolder(serverUrl, accessToken, daemonName, daemonID, syncFolder);
            return true;
        }

        private static string SendPostRegisterDaemon(string serverUrl, string accessToken, string daemonName, string daemonID, string daemonUrl, string accessTokenPath)
        {
            // The WebClient is disposed after each call, so no headers carry over between
            // requests.
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                var vals = new Dictionary<string, object>
                {
                    { "daemonName", daemonName },
                    { "daemonID", daemonID },
                    { "daemonUrl", daemonUrl },
                    { "accessTokenPath", accessTokenPath }
                };
                JavaScriptSerializer js = new JavaScriptSerializer();
                js.MaxJsonLength = Int32.MaxValue;
                string body = js.Serialize(vals);
                // UploadString without a method argument sends a POST. The raw reply string is
                // returned for the caller to parse.
                string ret = wc.UploadString(new Uri(serverUrl + "/v2/register"), body);
                return ret;
            }
        }

        private static string SendPutRegisterDaemon(string serverUrl, string accessToken, string daemonUrl, string updateDaemonUrl, string updateDaemonName = null, string updateDaemonId = null, string updateDaemonAccessTokenPath = null)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                var vals = new Dictionary<string, object>
                {
                    { "daemonUrl", daemonUrl },
                    { "updateDaemonUrl", updateDaemonUrl }
                };
                // A null optional leaves its key out of the body entirely. For example, passing
                // only updateDaemonName gives a body with daemonUrl, updateDaemonUrl and
                // updateDaemonName.
                if (updateDaemonName != null)
                {
                    vals.Add("updateDaemonName", updateDaemonName);
                }
                if (updateDaemonId != null)
                {
                    vals.Add("updateDaemonId", updateDaemonId);
                }
                if (updateDaemonAccessTokenPath != null)
                {
                    vals.Add("updateDaemonAccessTokenPath", updateDaemonAccessTokenPath);
                }
                JavaScriptSerializer js = new JavaScriptSerializer();
                js.MaxJsonLength = Int32.MaxValue;
                string body = js.Serialize(vals);
                // Same endpoint as registration, but sent with the PUT method.
                string ret = wc.UploadString(new Uri(serverUrl + "/v2/register"), "PUT", body);
                return ret;
            }
        }

        private static void SendDeleteRegisterDaemon(string serverUrl, string accessToken, string daemonName, string daemonID)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8; // utf-8 encoding support
                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                JavaScriptSerializer js = new JavaScriptSerializer();
                // An empty dictionary serializes to "{}", so the DELETE still carries a JSON body
                // to match the content type.
                string json = js.Serialize(new Dictionary<string, object> { });
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                // The daemon is identified only by the query string, and both values are inserted
                // as given.
                wc.UploadString(new Uri(serverUrl + "/v2/register?daemonName=" + daemonName + "&daemonID=" + daemonID), "DELETE", json);
            }
        }

        private static void SendRemoveSyncFolder(string serverUrl, string accessToken, string daemonName, string daemonID, string syncFolder)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8; // utf-8 encoding support
                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                // The server receives the folder under the single dotted key shown, with no other
                // fields.
                var vals = new Dictionary<string, object>
                {
                    { "sync.folder.local.path", syncFolder }
                };
                JavaScriptSerializer js = new JavaScriptSerializer();
                js.MaxJsonLength = Int32.MaxValue;
                string body = js.Serialize(vals);
                // Explicit POST to the sync_folder_remove endpoint, with the daemon named in the
                // query string and the folder in the body.
                wc.UploadString(new Uri(serverUrl + "/v2/sync_folder_remove?name=" + daemonName + "&id=" + daemonID), "POST", body);
            }
        }
    }
}
