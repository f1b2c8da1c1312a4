/*
 * Requests a refresh of a sync space by POSTing {"local.path": path, "recursive": true|false} to
 * /sync/v2/sync_space_refresh. SpaceRefresh gets a token and calls the worker. A 403 returns
 * false, a 401 reloads the token and retries once, and other WebExceptions propagate.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Serilog;

namespace Lanvanix.Util
{
    class SyncSpaceRefresh
    {
        /// <summary>
        /// A result of true means only that the server accepted the request without an error
        /// status. The response content is not examined.
        /// </summary>
        public static bool SpaceRefresh(string serverUrl, string localPath , bool recursive)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);


            string accessToken = AccessToken.getAccessToken(serverUrl);
            try {
                return _SpaceRefresh(serverUrl, accessToken, localPath, recursive);
            }
            catch (WebException ex) {
                if (ex.Response == null) throw ex;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                    return false;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized) {

                    accessToken = AccessToken.reloadToken(serverUrl);

                    return _SpaceRefresh(serverUrl, accessToken, localPath, recursive);
                } else {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Returns true whenever the POST completes, since error statuses arrive as exceptions
        /// rather than return values.
        /// </summary>
        public static bool _SpaceRefresh(string serverUrl, string accessToken, string localPath , bool recursive)
        {
            string responseMsg = SendPostSpaceRefresh(serverUrl, accessToken, localPath, recursive);

            return true;
        }

        static string SendPostSpaceRefresh(string serverUrl, string accessToken, string localPath, bool recursive)
        {
            using (WebClient client = new WebClient()) {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("local.path", localPath);
                // JavaScriptSerializer writes a bool as the JSON literal true or false, not as a
                // string.
                dict.Add("recursive" , recursive);

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = Int32.MaxValue;

                return client.UploadString(new System.Uri(serverUrl + "/sync/v2/sync_space_refresh"), serializer.Serialize(dict));
            }
        }
    }
}
