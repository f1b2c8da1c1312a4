/*
 * Asks the daemon to retry one failed item by POSTing its local and remote paths to
 * /sync/v2/sync_failure_retry with the cached bearer token. Retry returns true once the POST
 * completes without error and false on 403. A 401 triggers one token reload from file and a second
 * POST; the reply body is never inspected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Lanvanix.Util
{
    class SyncFailureRetry
    {
        //////////////////////////////////////////////////////
        // Retry
        public static bool Retry(string serverUrl, string localPath, string remotePath)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);
            Debug.Assert(remotePath != null);
            string accessToken = AccessToken.getAccessToken(serverUrl);
            try
            {
                return _Retry(serverUrl, accessToken, localPath, remotePath);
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
                    return _Retry(serverUrl, accessToken, localPath, remotePath);
                }
                throw we;
            }
        }

        static bool _Retry(string serverUrl, string accessToken, string localPath, string remotePath)
        {
            // The result reflects only that the POST did not throw; the returned body is not
            // examined.
            var result = SendPostSyncFailureRetry(serverUrl, accessToken, localPath, remotePath);
            return true;
        }

        static string SendPostSyncFailureRetry(string serverUrl, string accessToken, string localPath, string remotePath)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = UTF8Encoding.UTF8;
                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                // Both paths go out in one JSON object; the dictionary keys become the JSON
                // property names exactly as written.
                var data = new Dictionary<string, object>
                    {
                        { "local.path", localPath },
                        { "remote.path", remotePath }
                    };
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = int.MaxValue;
                string json = serializer.Serialize(data);
                // POST is the default method of UploadString; the reply text is passed back to
                // _Retry.
                return wc.UploadString(new Uri(serverUrl + "/sync/v2/sync_failure_retry"), json);
            }
        }
    }
}
