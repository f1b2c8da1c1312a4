/*
 * Lists, registers and removes remote storage entries for the signed-in user through the server's
 * /v1/storage endpoint. Each public method starts with the access token already in
 * Session.Instance, so a session must be loaded first. It delegates to an underscore method that
 * sends the request and parses the reply. A 403 becomes null or false, and a 401 is passed to
 * Session.handle_401 and retried once with the refreshed token. Other errors propagate.
 */
using System;
using System.Net;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Text;
using System.Diagnostics;

namespace Infinity.Util
{
    class Storage
    {
        /// <summary>
        /// Returns the server's storage list, which is parsed as a JSON array, or null on 403.
        /// Reading the token throws NullReferenceException if no user authorization is loaded.
        /// </summary>
        public static ArrayList ListStorage(string serverUrl)
        {
            Debug.Assert(serverUrl != null);
            string accessToken = Session.Instance.user_authorization.accessToken;
            try
            {
                return _ListStorage(serverUrl, accessToken);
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
                return _ListStorage(serverUrl, Session.Instance.user_authorization.accessToken);
            }
        }

        public static ArrayList _ListStorage(string serverUrl, string accessToken)
        {
            string result = SendGetStorage(serverUrl, accessToken);
            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = Int32.MaxValue;
            // The reply must be a JSON array for the ArrayList conversion to succeed.
            ArrayList dict = (ArrayList)js.Deserialize(result, typeof(ArrayList));
            return dict;
        }

        /// <summary>
        /// Registers a storage location with its remote path, server URL and credentials. The
        /// credentials dictionary is nested as a JSON object in the body. Returns the reply as a
        /// dictionary, or null on 403.
        /// </summary>
        public static Dictionary<string, object> RegisterStorage(string serverUrl, string storageRemotePath, string storageServerUrl, Dictionary<string, object> storageCredentials)
        {
            Debug.Assert(serverUrl != null);
            string accessToken = Session.Instance.user_authorization.accessToken;
            try
            {
                return _RegisterStorage(serverUrl, accessToken, storageRemotePath, storageServerUrl, storageCredentials);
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
                return _RegisterStorage(serverUrl, Session.Instance.user_authorization.accessToken, storageRemotePath, storageServerUrl, storageCredentials);
            }
        }

        public static Dictionary<string, object> _RegisterStorage(string serverUrl, string accessToken, string storageRemotePath, string storageServerUrl, Dictionary<string, object> storageCredentials)
        {
            string result = SendPostStorage(serverUrl, accessToken, storageRemotePath, storageServerUrl, storageCredentials);
            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = Int32.MaxValue;
            Dictionary<string, object> dict = (Dictionary<string, object>)js.Deserialize(result, typeof(Dictionary<string, object>));
            return dict;
        }

        /// <summary>
        /// Removes the storage entry at remotePath. Returns true when the DELETE completes and
        /// false on 403.
        /// </summary>
        public static bool ForgetStorage(string serverUrl, string remotePath)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(remotePath != null);
            string accessToken = Session.Instance.user_authorization.accessToken;
            try
            {

                return _ForgetStorage(serverUrl, accessToken, remotePath);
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
                return _ForgetStorage(serverUrl, Session.Instance.user_authorization.accessToken, remotePath);
            }
        }

        /// <summary>
        /// The reply is discarded, so true means only that the request did not throw.
        /// </summary>
        public static bool _ForgetStorage(string serverUrl, string accessToken, string remotePath)
        {
            SendDeleteStorage(serverUrl, accessToken, remotePath);
            return true;
        }

        private static string SendGetStorage(string serverUrl, string accessToken)
        {
            var request = (HttpWebRequest)WebRequest.Create(serverUrl + "/v1/storage");
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Method = "GET";

            // GetResponse throws WebException for error statuses, which is what lets ListStorage
            // inspect the status code.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                Stream stream = response.GetResponseStream();
                StreamReader sr = new StreamReader(stream);
                string content = sr.ReadToEnd();
                sr.Close();
                stream.Close();
                return content;
            }
        }

        private static string SendPostStorage(string serverUrl, string accessToken, string storageRemotePath, string storageServerUrl, Dictionary<string, object> storageCredentials)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                var vals = new Dictionary<string, object>
                {
                    { "path", storageRemotePath },
                    { "url", storageServerUrl },
                    { "credentials", storageCredentials }
                };
                JavaScriptSerializer js = new JavaScriptSerializer();
                js.MaxJsonLength = Int32.MaxValue;
                string body = js.Serialize(vals);
                string ret = wc.UploadString(new Uri(serverUrl + "/v1/storage"), body);
                return ret;
            }
        }

        private static void SendDeleteStorage(string serverUrl, string accessToken, string remotePath)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8; // utf-8 encoding support
                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                JavaScriptSerializer js = new JavaScriptSerializer();
                string json = js.Serialize(new Dictionary<string, object> {});
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                // The path is percent-encoded before it goes into the query, so "a b/c" is sent as
                // "a%20b%2Fc".
                wc.UploadString(new Uri(serverUrl + "/v1/storage?path=" + Uri.EscapeDataString(remotePath)), "DELETE", json);
            }
        }
    }
}
