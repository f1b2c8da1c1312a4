/*
 * Lists, registers and deletes webhooks at /sync/v2/sync_webhook, each keyed by an event name and
 * a callback URL. Every public method gets a token from AccessToken and calls an underscore worker
 * that takes the token explicitly. On WebException, a 403 becomes null or false, a 401 reloads the
 * token and runs the worker once more, and other failures rethrow. Listing uses GET with the event
 * in the query string. Registration POSTs and deletion sends DELETE, both with the JSON body
 * {"event":..., "url":...}.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Collections;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Serilog;

namespace Lanvanix.Util {
    class SyncWebhook 
    {
        /// <summary>
        /// eventName is not asserted. A null value is concatenated as an empty string, so the query
        /// becomes "?event=" with no value.
        /// </summary>
        public static ArrayList ListWebhooks(string serverUrl, string eventName)
        {
            Debug.Assert(serverUrl != null);

            string accessToken = AccessToken.getAccessToken(serverUrl);

            try
            {
                return _ListWebhooks(serverUrl, accessToken, eventName);
            }
            catch (WebException ex)
            {
                // No HTTP response means no status code to classify, so the exception propagates.
                if (ex.Response == null) throw ex;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Only one reload happens; if the retried call also fails, its exception
                    // leaves this method.
                    accessToken = AccessToken.reloadToken(serverUrl);
                    return _ListWebhooks(serverUrl, accessToken, eventName);
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Expects the reply to be a top-level JSON array.
        /// </summary>
        public static ArrayList _ListWebhooks(string serverUrl, string accessToken, string eventName)
        {
            string responseMsg = SendGetSyncWebhook(serverUrl, accessToken, eventName);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;

            return (ArrayList)serializer.Deserialize(responseMsg, typeof(ArrayList));
        }
        /// <summary>
        /// Returns the server's JSON object reply as a dictionary, or null on 403. A 401 gets one
        /// retry with a reloaded token.
        /// </summary>
        public static Dictionary<string, object> RegisterWebhook(string serverUrl, string eventName, string url)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(eventName != null);
            Debug.Assert(url != null);

            string accessToken = AccessToken.getAccessToken(serverUrl);
            try
            {
                return _RegisterWebhook(serverUrl, accessToken, eventName, url);
            }
            catch (WebException ex)
            {
                if (ex.Response == null) throw ex;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized)
                {

                    accessToken = AccessToken.reloadToken(serverUrl);

                    return _RegisterWebhook(serverUrl, accessToken, eventName, url);
                }
                else
                {
                    throw ex;
                }
            }
        }
        public static Dictionary<string, object> _RegisterWebhook(string serverUrl, string accessToken, string eventName, string url)
        {
            string responseMsg = SendPostSyncWebhook(serverUrl, accessToken, eventName, url);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;

            // The cast requires a top-level JSON object, which JavaScriptSerializer can produce as
            // a Dictionary<string, object>.
            return (Dictionary<string, object>)serializer.Deserialize(responseMsg, typeof(Dictionary<string, object>));
        }

        /// <summary>
        /// This method takes (eventName, url), but the worker takes (url, eventName). The calls
        /// below pass the values in the worker's order. The method returns false on 403 and true
        /// once the DELETE completes.
        /// </summary>
        public static bool DeleteWebhook(string serverUrl, string eventName, string url)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(url != null);
            Debug.Assert(eventName != null);


            string accessToken = AccessToken.getAccessToken(serverUrl);
            try {
                return _DeleteWebhook(serverUrl, accessToken, url, eventName);
            }
            catch (WebException ex) {
                if (ex.Response == null) throw ex;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                    return false;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized) {

                    accessToken = AccessToken.reloadToken(serverUrl);

                    return _DeleteWebhook(serverUrl, accessToken, url, eventName);
                } else {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Returns true unconditionally, because a failing status has already thrown inside
        /// SendDeleteSyncWebhook.
        /// </summary>
        public static bool _DeleteWebhook(string serverUrl, string accessToken, string url, string eventName)
        {
            SendDeleteSyncWebhook(serverUrl, accessToken, url, eventName);

            return true;
        }
        private static string SendGetSyncWebhook(string serverUrl, string accessToken , string event_name)
        {
            // The event name is appended straight into the query string. For example, event "e1"
            // gives .../sync_webhook?event=e1.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_webhook?event=" + event_name);
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Method = "GET";

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                Stream stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(stream);
                string msg = reader.ReadToEnd();

                reader.Close();
                stream.Close();

                return msg;
            }
        }
        /// <summary>
        /// UploadString without a method argument sends POST. The body is
        /// {"event":"...","url":"..."}, and the raw reply is returned for the caller to
        /// deserialize.
        /// </summary>
        private static string SendPostSyncWebhook(string serverUrl, string accessToken, string eventName, string url)
        {
            using (WebClient client = new WebClient()) {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("event", eventName);
                dict.Add("url", url);

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = Int32.MaxValue;

                return client.UploadString(new System.Uri(serverUrl + "/sync/v2/sync_webhook"), serializer.Serialize(dict));
            }
        }
        /// <summary>
        /// Identifies the webhook to remove by the same event and url pair used at registration.
        /// That pair travels in a JSON body sent with the DELETE verb, not in the URL.
        /// </summary>
        private static void SendDeleteSyncWebhook(string serverUrl, string accessToken, string url, string eventName)
        {
            using (WebClient client = new WebClient()) {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("event", eventName);
                dict.Add("url", url);

                JavaScriptSerializer sr = new JavaScriptSerializer();
                sr.MaxJsonLength = Int32.MaxValue;

                var response = client.UploadString(new System.Uri(serverUrl + "/sync/v2/sync_webhook"), "DELETE" , sr.Serialize(dict));
            }
        }
    }
}
