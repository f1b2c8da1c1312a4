/*
 * Asks the daemon to make one local path sparse by POSTing {"local.path": localPath} to
 * /sync/v2/sync_space_sparse with the cached bearer token. MakeSparse returns true once the POST
 * completes and false on 403. A 401 reloads the token from its file and sends the POST once more;
 * the reply body is read but never checked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Lanvanix.Util
{
    class SyncSpaceSparse
    {
        //////////////////////////////////////////////////////
        // MakeSparse
        public static bool MakeSparse(string serverUrl, string localPath)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);
            string accessToken = AccessToken.getAccessToken(serverUrl);
            try
            {
                return _MakeSparse(serverUrl, accessToken, localPath);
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
                    return _MakeSparse(serverUrl, accessToken, localPath);
                }
                throw we;
            }
        }

        static bool _MakeSparse(string serverUrl, string accessToken, string localPath)
        {
            // Any reply that arrives without an exception counts as success, so the result is true
            // regardless of the body.
            var result = SendPostSyncSpaceSparse(serverUrl, accessToken, localPath);
            return true;
        }

        static string SendPostSyncSpaceSparse(string serverUrl, string accessToken, string localPath)
        {
            using (WebClient wc = new WebClient())
            {
                // UTF-8 keeps non-ASCII characters in the local path intact in the JSON body.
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
                // UploadString sends POST when no method is given and returns the reply text.
                return wc.UploadString(new Uri(serverUrl + "/sync/v2/sync_space_sparse"), json);
            }
        }
    }
}
