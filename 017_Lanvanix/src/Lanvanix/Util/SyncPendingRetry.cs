/*
 * Requests an immediate retry of pending sync work for one local path by POSTing {"local.path":
 * path} to /sync/v2/sync_pending_retry. Retry reads the shared daemon token and calls _Retry,
 * which sends the request through SendPostSyncPendingRetry; on a 403 it returns false, on a 401 it
 * reloads the token and tries once more, and any other failure is rethrown.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace Lanvanix.Util
{
    class SyncPendingRetry
    {
        public static bool Retry(string serverUrl, string localPath)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);

            string accessToken = AccessToken.daemonAccessToken;

            try
            {
                return _Retry(serverUrl, accessToken, localPath);
            }
            catch (WebException e)
            {
                if (e.Response == null)
                    throw e;

                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
                    return false;
                // Only one repeat follows a 401: if it fails again, the new exception escapes the
                // catch block to the caller.
                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    AccessToken.reload();
                    accessToken = AccessToken.daemonAccessToken;
                    return _Retry(serverUrl, accessToken, localPath);
                }
                throw e;
            }
        }

        /// <summary>
        /// True means only that the POST raised no exception; the returned body is discarded.
        /// </summary>
        private static bool _Retry(string serverUrl, string accessToken, string localPath)
        {
            string responseString = SendPostSyncPendingRetry(serverUrl, accessToken, localPath);
            return true;
        }

        private static String SendPostSyncPendingRetry(string serverUrl, string accessToken, string localPath)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                
                var data = new Dictionary<string, object>
                {
                    { "local.path", localPath },
                };
                JavaScriptSerializer serializer2 = new JavaScriptSerializer();
                // Raising MaxJsonLength removes the serializer's default size limit on the
                // produced JSON.
                serializer2.MaxJsonLength = Int32.MaxValue;
                return client.UploadString(new Uri(serverUrl + "/sync/v2/sync_pending_retry"), serializer2.Serialize(data));
            }
        }
    }
}
