/*
 * Asks the server to download a sync space to a local path by POSTing {"local.path": path} to
 * /sync/v2/sync_space_download. SpaceDownload gets a token, calls the worker, and handles
 * WebException like the other sync clients. A 403 returns false, a 401 reloads the token and
 * retries once, and anything else rethrows.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Serilog;


namespace Lanvanix.Util
{
    class SyncSpaceDownload
    {
        /// <summary>
        /// A result of true means only that the POST completed without an error status. The reply
        /// body is not inspected.
        /// </summary>
        public static bool SpaceDownload(string serverUrl, string localPath)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);


            string accessToken = AccessToken.getAccessToken(serverUrl);
            try {
                return _SpaceDownload(serverUrl, accessToken, localPath);
            }
            catch (WebException ex) {
                if (ex.Response == null) throw ex;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                    return false;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized) {

                    accessToken = AccessToken.reloadToken(serverUrl);

                    return _SpaceDownload(serverUrl, accessToken, localPath);
                } else {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Returns true whenever the POST completes. A failing status throws WebException out of
        /// SendPostSpaceDownload instead of returning.
        /// </summary>
        public static bool _SpaceDownload(string serverUrl, string accessToken, string localPath)
        {
            string responseMsg = SendPostSpaceDownload(serverUrl, accessToken, localPath);

            return true;
        }

        static string SendPostSpaceDownload(string serverUrl, string accessToken, string localPath)
        {
            using (WebClient client = new WebClient()) {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                Dictionary<string, object> dict = new Dictionary<string, object>();
                // The key contains a literal dot, so the JSON is {"local.path":"..."} with a flat
                // key, not a nested object.
                dict.Add("local.path", localPath);

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = Int32.MaxValue;

                return client.UploadString(new System.Uri(serverUrl + "/sync/v2/sync_space_download"), serializer.Serialize(dict));
            }
        }


    }
}
