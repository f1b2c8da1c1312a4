/*
 * Asks the daemon to retry one failed sync, identified by its local and remote paths, by POSTing
 * them as JSON to /sync/v2/sync_failure_retry. Retry wraps _Retry with the same token handling as
 * the other sync calls: the shared daemon token is sent as a bearer token, a 403 maps to false, a
 * 401 reloads the token and repeats the request once, and other HTTP or transport errors are
 * rethrown.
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
    class SyncFailureRetry
    {
        public static bool Retry(string serverUrl, string localPath, string remotePath)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);
            Debug.Assert(remotePath != null);

            string accessToken = AccessToken.daemonAccessToken;

            try
            {
                return _Retry(serverUrl, accessToken, localPath, remotePath);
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
                    return _Retry(serverUrl, accessToken, localPath, remotePath);
                }
                throw e;
            }
        }

        /// <summary>
        /// Returns true whenever the POST completes without an exception; the response body is not
        /// inspected, so false only ever comes from the 403 branch in Retry.
        /// </summary>
        private static bool _Retry(string serverUrl, string accessToken, string localPath, string remotePath)
        {
            string responseString = SendPostSyncFailureRetry(serverUrl, accessToken, localPath, remotePath);
            return true;
        }

        private static String SendPostSyncFailureRetry(string serverUrl, string accessToken, string localPath, string remotePath)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                
                // JavaScriptSerializer writes these keys verbatim, dots included, so the body
                // looks like {"local.path":"/home/docs","remote.path":"/docs"}.
                var data = new Dictionary<string, object>
                {
                    { "local.path", localPath },
                    { "remote.path", remotePath }
                };
                JavaScriptSerializer serializer2 = new JavaScriptSerializer();
                serializer2.MaxJsonLength = Int32.MaxValue;
                // UploadString without a method argument sends a POST and returns the response
                // body.
                return client.UploadString(new Uri(serverUrl + "/sync/v2/sync_failure_retry"), serializer2.Serialize(data));
            }
        }
    }
}
