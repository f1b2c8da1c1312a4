/*
 * Manages the daemon's sync exclusion list through the single endpoint /sync/v2/sync_exclusion:
 * GET lists exclusions, POST adds a local path and DELETE removes one. Each public method takes
 * the cached token from AccessToken, calls its underscore helper, which sends the request and
 * parses any reply, and catches WebException to inspect the HTTP status. A 403 becomes null or
 * false, a 401 reloads the token from its file and runs the helper once more, and anything else,
 * including errors with no response, is rethrown. The underscore helpers are public but lack this
 * handling, so calling them directly exposes raw WebExceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Lanvanix.Util
{
    class SyncExclusion
    {
        //////////////////////////////////////////////////////
        // ListExclusions
        public static ArrayList ListExclusions(string serverUrl)
        {
            Debug.Assert(serverUrl != null);
            string accessToken = AccessToken.getAccessToken(serverUrl);
            try
            {
                return _ListExclusions( serverUrl, accessToken );
            }
            catch (WebException we)
            {
                if (we.Response == null)
                    throw we;

                if (((HttpWebResponse)we.Response).StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    return null;
                }
                else if (((HttpWebResponse)we.Response).StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    accessToken = AccessToken.reloadToken(serverUrl); // renew token
                    return _ListExclusions(serverUrl, accessToken);
                }
                throw we;
            }
        }

        /// <summary>
        /// No status handling here; ListExclusions adds the 403 and 401 handling around this call.
        /// </summary>
        public static ArrayList _ListExclusions(string serverUrl, string accessToken)
        {
            var result = SendGetSyncExclusion(serverUrl, accessToken);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            return (ArrayList)serializer.Deserialize( result, typeof(ArrayList) );
        }

        //////////////////////////////////////////////////////
        // RegisterExclusion
        public static Dictionary<string, object> RegisterExclusion(string serverUrl, string localPath)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);
            string accessToken = AccessToken.getAccessToken(serverUrl);
            try
            {
                return _RegisterExclusion(serverUrl, accessToken, localPath);
            }
            catch (WebException we)
            {
                if (we.Response == null)
                    throw we;

                if (((HttpWebResponse)we.Response).StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    return null;
                }
                else if (((HttpWebResponse)we.Response).StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    accessToken = AccessToken.reloadToken(serverUrl); // renew token
                    return _RegisterExclusion(serverUrl, accessToken, localPath);
                }
                throw we;
            }
        }

        public static Dictionary<string, object> _RegisterExclusion( string serverUrl, string accessToken, string localPath )
        {
            var result = SendPostSyncExclusion(serverUrl, accessToken, localPath);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The limit is raised to int.MaxValue so replies longer than the serializer's default
            // limit still parse.
            serializer.MaxJsonLength = int.MaxValue;
            return (Dictionary<string, object>)serializer.Deserialize( result, typeof(Dictionary<string, object>) );
        }

        //////////////////////////////////////////////////////
        // DeleteExclusion

        public static bool DeleteExclusion(string serverUrl, string localPath)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);
            string accessToken = AccessToken.getAccessToken(serverUrl);
            try
            {
                return _DeleteExclusion(serverUrl, accessToken, localPath);
            }
            catch (WebException we)
            {
                if (we.Response == null)
                    throw we;

                if (((HttpWebResponse)we.Response).StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    return false;
                }
                else if (((HttpWebResponse)we.Response).StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    accessToken = AccessToken.reloadToken(serverUrl); // renew token
                    return _DeleteExclusion(serverUrl, accessToken, localPath);
                }
                throw we;
            }
        }

        /// <summary>
        /// True whenever SendDeleteSyncExclusion returns without throwing.
        /// </summary>
        public static bool _DeleteExclusion(string serverUrl, string accessToken, string localPath)
        {
            SendDeleteSyncExclusion(serverUrl, accessToken, localPath);
            return true;
        }

        //////////////////////////////////////////////////////
        // Http interface

        static string SendGetSyncExclusion(string serverUrl, string accessToken)
        {
            // Listing, adding and removing all use this same URL; only the HTTP method selects the
            // operation.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_exclusion");
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Method = "GET";

            // A non-success status makes GetResponse throw WebException with Response set, which
            // the public wrappers check for 401 and 403.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var stream = response.GetResponseStream();
                var reader = new StreamReader(stream);

                // The raw body text is returned; parsing it as a JSON array is left to
                // _ListExclusions.
                var remoteObject = reader.ReadToEnd();

                reader.Close();
                stream.Close();

                return remoteObject;
            }
        }

        /// <summary>
        /// Sends {"local.path": localPath} as a POST and returns the reply text for
        /// _RegisterExclusion to parse.
        /// </summary>
        static string SendPostSyncExclusion(string serverUrl, string accessToken, string localPath)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = UTF8Encoding.UTF8;
                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                var data = new Dictionary<string, object>
                    {
                        { "local.path", localPath },
                    };
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = int.MaxValue;
                string json = serializer.Serialize(data);
                return wc.UploadString(new Uri(serverUrl + "/sync/v2/sync_exclusion"), json);
            }
        }

        /// <summary>
        /// The path travels in a JSON body rather than in the URL, so the request body is sent with
        /// an explicit DELETE method.
        /// </summary>
        static void SendDeleteSyncExclusion(string serverUrl, string accessToken, string localPath)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = UTF8Encoding.UTF8;
                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                var data = new Dictionary<string, object>
                    {
                        { "local.path", localPath },
                    };
                JavaScriptSerializer serializer_r = new JavaScriptSerializer();
                serializer_r.MaxJsonLength = int.MaxValue;
                string json = serializer_r.Serialize(data);
                // The overload that takes a method string replaces the default POST with DELETE;
                // the reply text is dropped.
                wc.UploadString(new Uri(serverUrl + "/sync/v2/sync_exclusion"), "DELETE", json);
            }
        }
    }
}
