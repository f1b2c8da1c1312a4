/*
 * Lists and registers sync gateways through the server's /sync/v2/sync_gateway endpoint. Each
 * public method gets a token from AccessToken and calls its underscore-prefixed worker. On a
 * WebException it returns null for 403, reloads the token and retries once for 401, and rethrows
 * anything else, including failures with no response. A worker sends the HTTP request through a
 * Send helper that returns the raw body. It then deserializes that JSON with a
 * JavaScriptSerializer whose length cap is raised to Int32.MaxValue. GET goes through
 * HttpWebRequest and POST through WebClient.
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
    class SyncGateway 
    {
        /// <summary>
        /// Returns the deserialized gateway list, or null when the server answers 403. A 401 calls
        /// AccessToken.reloadToken and makes exactly one more attempt. That retry runs outside the
        /// try, so a second failure of any status reaches the caller.
        /// </summary>
        public static ArrayList GetSyncGateways(string serverUrl)
        {
            Debug.Assert(serverUrl != null);

            string accessToken = AccessToken.getAccessToken(serverUrl);
            try {
                return _GetSyncGateways(serverUrl, accessToken);
            }
            catch (WebException ex) {
                // A null Response means no HTTP reply arrived, for example when the connection
                // fails. There is then no status to inspect, so the exception is rethrown.
                if (ex.Response == null) throw ex;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized) {

                    accessToken = AccessToken.reloadToken(serverUrl);

                    return _GetSyncGateways(serverUrl, accessToken);
                } else {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Deserializes the body as a JSON array. The cast needs the top-level value to be an
        /// array; an object or other value throws instead of returning.
        /// </summary>
        private static ArrayList _GetSyncGateways(string serverUrl, string accessToken)
        {
            string responseMsg = SendGetSyncGateway(serverUrl, accessToken);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Without this raised limit, JavaScriptSerializer rejects bodies longer than its
            // default cap.
            serializer.MaxJsonLength = Int32.MaxValue;

            return (ArrayList)serializer.Deserialize(responseMsg, typeof(ArrayList));

        }
        /// <summary>
        /// Registers a storage location as a gateway and returns the server's JSON object reply as
        /// a dictionary. Status handling matches GetSyncGateways: 403 gives null, and 401 reloads
        /// the token and retries once.
        /// </summary>
        public static Dictionary<string, object> RegisterGateway(string serverUrl, string storageRemotePath, string storageServerUrl, Dictionary<string,object> storageCredentials)
        {
            Debug.Assert(serverUrl != null);


            string accessToken = AccessToken.getAccessToken(serverUrl);
            try {
                return _RegisterGateway(serverUrl, accessToken, storageRemotePath, storageServerUrl, storageCredentials);
            }
            catch (WebException ex) {
                if (ex.Response == null) throw ex;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized) {

                    accessToken = AccessToken.reloadToken(serverUrl);

                    return _RegisterGateway(serverUrl, accessToken, storageRemotePath, storageServerUrl, storageCredentials);
                } else {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// It is public and takes the token directly, so calling it skips the 403 and 401 handling
        /// done by RegisterGateway.
        /// </summary>
        public static Dictionary<string, object> _RegisterGateway(string serverUrl, string accessToken, string storageRemotePath, string storageServerUrl, Dictionary<string, object> storageCredentials)
        {
            string responseMsg = SendPostSyncGateway(serverUrl, accessToken, storageRemotePath, storageServerUrl, storageCredentials);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;

            return (Dictionary<string, object>)serializer.Deserialize(responseMsg, typeof(Dictionary<string, object>));
        }

        private static string SendGetSyncGateway(string serverUrl, string accessToken)
        {
            // The token travels as a Bearer Authorization header. GetResponse throws WebException
            // for non-success status codes, which is what the caller's catch relies on.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_gateway");
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Method = "GET";

            // Disposing the response releases the connection. The reader and stream are closed
            // explicitly before that happens.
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
        /// Builds a JSON body of the form {"path":..., "url":..., "credentials":{...}}, with the
        /// credentials dictionary serialized as a nested object. UploadString with no method
        /// argument sends POST and returns the response body as a string.
        /// </summary>
        private static string SendPostSyncGateway(string serverUrl, string accessToken, string storageRemotePath, string storageServerUrl, Dictionary<string,object> storageCredentials)
        {
            using (WebClient client = new WebClient()) {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("path", storageRemotePath);
                dict.Add("url", storageServerUrl);
                dict.Add("credentials", storageCredentials);

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = Int32.MaxValue;

                return client.UploadString(new System.Uri(serverUrl + "/sync/v2/sync_gateway") , serializer.Serialize(dict));
            }
        }
    }
}
