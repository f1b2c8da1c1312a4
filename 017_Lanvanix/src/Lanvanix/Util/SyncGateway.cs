/*
 * Manages sync gateways on the daemon: it reads the gateway authentication method, lists gateways,
 * registers a new one, replaces the credentials of an existing one and deletes one. Each public
 * method calls an underscore-prefixed helper, which sends one HTTP request through a Send method
 * and, for calls that return data, deserializes the JSON body. Every call except
 * GetSyncGatewayAuthMethod sends the shared daemon token as a bearer token and, on a 401, reloads
 * it and repeats the request once. Updates and deletes address a single gateway by appending a
 * path converted with Utility.ToBase64String to /sync/v2/sync_gateway/.
 */
using System;
using System.Collections;
using System.Net;
using System.Diagnostics;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.IO;
using System.Collections.Generic;

namespace Lanvanix.Util
{
    class SyncGateway
    {
        /// <summary>
        /// Unlike the other calls, this never reads AccessToken and has no 401 handling; only 403
        /// maps to null, and every other error, including 401, is rethrown.
        /// </summary>
        public static Dictionary<string, object> GetSyncGatewayAuthMethod(string serverUrl)
        {
            Debug.Assert(serverUrl != null);

            try
            {
                return _GetGatewayAuthMethod(serverUrl);
            }
            catch (WebException e)
            {
                // A WebException without a response means no HTTP status arrived, for example on a
                // DNS or connection failure, so it is rethrown unchanged.
                if (e.Response == null)
                    throw e;

                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;

                throw e;
            }
        }

        private static Dictionary<string, object> _GetGatewayAuthMethod(string serverUrl)
        {
            string responseString = SendGetGatewayAuthMethod(serverUrl);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;
            return (Dictionary<string, object>)serializer.Deserialize(responseString, typeof(Dictionary<string, object>));
        }

        /// <summary>
        /// Returns the gateway list parsed from a JSON array, or null on 403.
        /// </summary>
        public static ArrayList GetSyncGateways(string serverUrl)
        {
            Debug.Assert(serverUrl != null);

            string accessToken = AccessToken.daemonAccessToken;

            try
            {
                return _GetSyncGateways(serverUrl, accessToken);
            }
            catch (WebException e)
            {
                if (e.Response == null)
                    throw e;

                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;
                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    AccessToken.reload();
                    // The reloaded token is passed straight from AccessToken.daemonAccessToken
                    // rather than through the local variable, with the same effect.
                    return _GetSyncGateways(serverUrl, AccessToken.daemonAccessToken);
                }
                throw e;
            }
        }

        private static ArrayList _GetSyncGateways(string serverUrl, string accessToken)
        {
            string responseString = SendGetSyncGateway(serverUrl, accessToken);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;
            return (ArrayList)serializer.Deserialize(responseString, typeof(ArrayList));
        }

        /// <summary>
        /// Returns the daemon's JSON reply for the new gateway, or null on 403. Only serverUrl is
        /// asserted; the storage arguments are passed through as given.
        /// </summary>
        public static Dictionary<string, object> RegisterGateway(string serverUrl, string storageRemotePath, string storageServerUrl, Dictionary<string, object> storageCredentials)
        {
            Debug.Assert(serverUrl != null);

            string accessToken = AccessToken.daemonAccessToken;

            try
            {
                return _RegisterGateway(serverUrl, accessToken, storageRemotePath, storageServerUrl, storageCredentials);
            }
            catch (WebException e)
            {
                if (e.Response == null)
                    throw e;

                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;
                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    // If the repeated request also fails, its exception leaves the catch block and
                    // reaches the caller; there is no second reload.
                    AccessToken.reload();
                    accessToken = AccessToken.daemonAccessToken;
                    return _RegisterGateway(serverUrl, accessToken, storageRemotePath, storageServerUrl, storageCredentials);
                }
                throw e;
            }
        }

        /// <summary>
        /// Public helper with no token recovery; the deserialized reply is cast to a dictionary, so
        /// it expects the daemon to answer with a JSON object.
        /// </summary>
        public static Dictionary<string, object> _RegisterGateway(string serverUrl, string accessToken, string storageRemotePath, string storageServerUrl, Dictionary<string, object> storageCredentials)
        {
            string responseString = SendPostSyncGateway(serverUrl, accessToken, storageRemotePath, storageServerUrl, storageCredentials);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;
            return (Dictionary<string, object>)serializer.Deserialize(responseString, typeof(Dictionary<string, object>));
        }

        /// <summary>
        /// Replaces the credentials stored for the gateway identified by storageRemotePath. Unlike
        /// RegisterGateway there is no 403 branch, so a Forbidden response is rethrown rather than
        /// returned as null.
        /// </summary>
        public static Dictionary<string, object> ReauthorizeGateway(string serverUrl, string storageRemotePath, string storageServerUrl, Dictionary<string, object> storageCredentials)
        {
            Debug.Assert(serverUrl != null);

            string accessToken = AccessToken.daemonAccessToken;

            try
            {
                return _ReauthorizeGateway(serverUrl, accessToken, storageRemotePath, storageServerUrl, storageCredentials);
            }
            catch (WebException e)
            {
                if (e.Response == null)
                    throw e;

                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    AccessToken.reload();
                    accessToken = AccessToken.daemonAccessToken;
                    return _ReauthorizeGateway(serverUrl, accessToken, storageRemotePath, storageServerUrl, storageCredentials);
                }
                throw e;
            }
        }
        public static Dictionary<string, object> _ReauthorizeGateway(string serverUrl, string accessToken, string storageRemotePath, string storageServerUrl, Dictionary<string, object> storageCredentials)
        {
            // Arguments are passed in the order SendPutSyncGateway declares them, so
            // storageRemotePath arrives as its mountPath parameter and becomes the gateway's URL
            // segment.
            string responseString = SendPutSyncGateway(serverUrl, accessToken, storageServerUrl, storageRemotePath, storageCredentials);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;
            return (Dictionary<string, object>)serializer.Deserialize(responseString, typeof(Dictionary<string, object>));
        }

        /// <summary>
        /// Returns true on success and false only on 403; localPath selects the gateway to delete.
        /// </summary>
        public static bool DeleteGateway(string serverUrl, string localPath)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);

            string accessToken = AccessToken.daemonAccessToken;

            try
            {
                return _DeleteGateway(serverUrl, accessToken, localPath);
            }
            catch (WebException e)
            {
                if (e.Response == null)
                    throw e;

                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
                    return false;
                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    AccessToken.reload();
                    accessToken = AccessToken.daemonAccessToken;
                    return _DeleteGateway(serverUrl, accessToken, localPath);
                }
                throw e;
            }
        }

        /// <summary>
        /// Returns true whenever the DELETE completes without an exception.
        /// </summary>
        public static bool _DeleteGateway(string serverUrl, string accessToken, string localPath)
        {
            SendDeleteGateway(serverUrl, accessToken, localPath);
            return true;
        }

        private static String SendGetSyncGateway(string serverUrl, string accessToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_gateway");
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Method = "GET";

            // The response is disposed at the end of the using block even if reading the body
            // throws.
            using (WebResponse response = (HttpWebResponse)request.GetResponse())
            {
                Stream stream = response.GetResponseStream();

                StreamReader reader = new StreamReader(stream);

                string content = reader.ReadToEnd();

                reader.Close();
                stream.Close();

                return content;
            }
        }

        /// <summary>
        /// The only request here without an Authorization header, and its path starts at /v2 rather
        /// than /sync/v2.
        /// </summary>
        private static String SendGetGatewayAuthMethod(string serverUrl)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/v2/gateway_auth_method");
            request.Method = "GET";

            using (WebResponse response = (HttpWebResponse)request.GetResponse())
            {
                Stream stream = response.GetResponseStream();

                StreamReader reader = new StreamReader(stream);

                string content = reader.ReadToEnd();

                reader.Close();
                stream.Close();

                return content;
            }
        }

        private static String SendPostSyncGateway(string serverUrl, string accessToken, string storageRemotePath, string storageServerUrl, Dictionary<string, object> storageCredentials)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                // The credentials dictionary is nested as an object under "credentials", so a
                // dictionary with keys user=a and key=b serializes as
                // "credentials":{"user":"a","key":"b"} alongside "path" and "url".
                var data = new Dictionary<string, object>
                {
                    { "path", storageRemotePath },
                    { "url", storageServerUrl },
                    { "credentials", storageCredentials }
                };
                JavaScriptSerializer serializer2 = new JavaScriptSerializer();
                serializer2.MaxJsonLength = Int32.MaxValue;

                return client.UploadString(new Uri(serverUrl + "/sync/v2/sync_gateway"), serializer2.Serialize(data));
            }
        }

        /// <summary>
        /// Sends only the new credentials in the body; the gateway is chosen by the converted
        /// mountPath appended to the URL.
        /// </summary>
        private static String SendPutSyncGateway(string serverUrl, string accessToken, string storageServerUrl, string mountPath, Dictionary<string, object> storageCredentials)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                var data = new Dictionary<string, object>
                {
                    { "credentials", storageCredentials }
                };

                // The converted mountPath is appended directly after /sync/v2/sync_gateway/ with
                // no further URL escaping.
                string base64_mountPath = Utility.ToBase64String(mountPath);
                JavaScriptSerializer serializer2 = new JavaScriptSerializer();
                serializer2.MaxJsonLength = Int32.MaxValue;
                // This overload of UploadString sends the serialized body with the PUT method and
                // returns the response body for _ReauthorizeGateway to parse.
                return client.UploadString(new Uri(serverUrl + "/sync/v2/sync_gateway/" + base64_mountPath), "PUT", serializer2.Serialize(data));
            }
        }
        private static void SendDeleteGateway(string serverUrl, string accessToken, string localPath)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                var serializer2 = new JavaScriptSerializer();
                // The DELETE carries an empty JSON object {} as its body; the target gateway is
                // identified only by the URL.
                var data = serializer2.Serialize(new Dictionary<string, object> { });

                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                
                // Uses the same Utility.ToBase64String conversion and URL shape as
                // SendPutSyncGateway.
                var base64_localPath = Utility.ToBase64String(localPath);
                client.UploadString(new Uri(serverUrl + "/sync/v2/sync_gateway/" + base64_localPath), "DELETE", data);
            }
        }
    }
}
