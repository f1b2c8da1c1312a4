/*
 * Creates, lists and removes sync folder pairings on the daemon's /sync/v2/sync_folder endpoint.
 * Each public entry point (CreateSyncFolder, GetSyncFolders, DeleteFolder) reads the shared daemon
 * access token and calls an underscore-prefixed helper that performs one HTTP request through a
 * Send method and, where needed, parses the JSON reply. All three wrap this in the same recovery:
 * 403 becomes null or false, 401 reloads the token and repeats the request once, and every other
 * failure is rethrown. The same URL is used with GET to list, POST to create and DELETE with query
 * parameters to remove.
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
    class SyncFolder
    {
        /// <summary>
        /// Returns the daemon's JSON reply as a dictionary, or null on 403. xReason and xStatus
        /// start out null and are only filled from the X-Reason and X-Status headers of an HTTP
        /// error response; if a 401 is followed by a successful repeat, they still hold the values
        /// from that first 401 response.
        /// </summary>
        public static Dictionary<string, object> CreateSyncFolder(string serverUrl, string localPath, string remotePath, bool watch, bool sparse, bool progressive, int refreshIntervalMinutes, int trashTtlSeconds, out string xReason, out string xStatus)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);
            Debug.Assert(remotePath != null);

            xReason = null;
            xStatus = null;

            string accessToken = AccessToken.daemonAccessToken;

            try
            {
                return _CreateSyncFolder(serverUrl, accessToken, localPath, remotePath, watch, sparse, progressive, refreshIntervalMinutes, trashTtlSeconds);
            }
            catch (WebException e)
            {
                if (e.Response == null)
                    throw e;

                // The headers are read before the status checks so they are captured for every
                // status, including errors that are rethrown below; Headers.Get returns null when
                // a header is absent.
                xReason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
                xStatus = ((HttpWebResponse)e.Response).Headers.Get("X-Status");

                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;
                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    AccessToken.reload();
                    accessToken = AccessToken.daemonAccessToken;
                    return _CreateSyncFolder(serverUrl, accessToken, localPath, remotePath, watch, sparse, progressive, refreshIntervalMinutes, trashTtlSeconds);
                }
                throw e;
            }
        }

        /// <summary>
        /// Public helper that skips token recovery; a caller using it directly gets raw
        /// WebExceptions for 401 and 403.
        /// </summary>
        public static Dictionary<string, object> _CreateSyncFolder(string serverUrl, string accessToken, string localPath, string remotePath, bool watch, bool sparse, bool progressive, int refreshIntervalMinutes, int trashTtlSeconds)
        {
            string responseString = SendPostSyncFolder(serverUrl, accessToken, localPath, remotePath, watch, sparse, progressive, refreshIntervalMinutes, trashTtlSeconds);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;
            return (Dictionary<string, object>)serializer.Deserialize(responseString, typeof(Dictionary<string, object>));
        }


        /// <summary>
        /// Returns true on success and false only on 403; the result of the delete is not otherwise
        /// examined.
        /// </summary>
        public static bool DeleteFolder(string serverUrl, string localPath, string remotePath)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);
            Debug.Assert(remotePath != null);

            string accessToken = AccessToken.daemonAccessToken;

            try
            {
                return _DeleteFolder(serverUrl, accessToken, localPath, remotePath);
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
                    return _DeleteFolder(serverUrl, accessToken, localPath, remotePath);
                }
                throw e;
            }
        }

        /// <summary>
        /// Returns the folder list as an ArrayList deserialized from a JSON array, or null on 403.
        /// </summary>
        public static ArrayList GetSyncFolders(string serverUrl)
        {
            Debug.Assert(serverUrl != null);

            string accessToken = AccessToken.daemonAccessToken;

            try
            {
                return _GetSyncFolders(serverUrl, accessToken);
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
                    accessToken = AccessToken.daemonAccessToken;
                    return _GetSyncFolders(serverUrl, accessToken);
                }
                throw e;
            }
        }

        private static ArrayList _GetSyncFolders(string serverUrl, string accessToken)
        {
            string responseString = SendGetSyncFolder(serverUrl, accessToken);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;
            return (ArrayList)serializer.Deserialize(responseString, typeof(ArrayList));
        }

        /// <summary>
        /// Returns true whenever SendDeleteFolder completes; failures reach the caller only as
        /// exceptions.
        /// </summary>
        public static bool _DeleteFolder(string serverUrl, string accessToken, string localPath, string remotePath)
        {
            SendDeleteFolder(serverUrl, accessToken, localPath, remotePath);
            return true;
        }

        private static String SendGetSyncFolder(string serverUrl, string accessToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_folder");
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Method = "GET";

            // Disposing the response at the end of the using block releases it even if reading
            // throws; the explicit Close calls release the reader and stream before that point.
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

        private static String SendPostSyncFolder(string serverUrl, string accessToken, string localPath, string remotePath, bool watch, bool sparse, bool progressive, int refreshIntervalMinutes, int trashTtlSeconds)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                // Numbers and booleans keep their JSON types, so watch=true, sparse=false,
                // progressive=true, refreshIntervalMinutes=15 and trashTtlSeconds=86400 serialize
                // as
                // "watch":true,"sparse":false,"progressive":true,"refresh.interval.minutes":15,"trash.ttl.seconds":86400
                // next to the two path keys.
                var data = new Dictionary<string, object>
                {
                    { "local.path", localPath },
                    { "remote.path", remotePath },
                    { "watch", watch },
                    { "sparse", sparse },
                    { "progressive", progressive },
                    { "refresh.interval.minutes", refreshIntervalMinutes },
                    { "trash.ttl.seconds", trashTtlSeconds },
                };
                JavaScriptSerializer serializer2 = new JavaScriptSerializer();
                serializer2.MaxJsonLength = Int32.MaxValue;
                return client.UploadString(new Uri(serverUrl + "/sync/v2/sync_folder"), serializer2.Serialize(data));
            }
        }

        private static void SendDeleteFolder(string serverUrl, string accessToken, string localPath, string remotePath)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                var serializer2 = new JavaScriptSerializer();
                // The body is the empty JSON object {} because the folder to delete is carried in
                // the query string, not the body.
                var data = serializer2.Serialize(new Dictionary<string, object> { });

                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                // UrlEncode escapes separators and spaces so the paths survive as query values;
                // for example C:\My Docs becomes C%3a%5cMy+Docs.
                var local = HttpUtility.UrlEncode(localPath);
                var remote = HttpUtility.UrlEncode(remotePath);
                // The three-argument UploadString overload sends the body with the given method,
                // here DELETE.
                client.UploadString(new Uri(serverUrl + "/sync/v2/sync_folder?local=" + local + "&remote=" + remote), "DELETE", data);
            }
        }
    }
}
