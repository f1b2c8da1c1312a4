/*
 * Asks the daemon to act on a conflict at one local path by POSTing {"local.path": localPath} to
 * /sync/v2/sync_conflict_save with the cached bearer token. Save returns true once the POST
 * completes, false on 403, and on 401 reloads the token and posts once more. The reply body is
 * read by SendPostSyncConflictSave but never inspected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Lanvanix.Util
{
    class SyncConflictSave
    {
        /// <summary>
        /// Statuses other than 403 and 401, failures without a response, and a second 401 after the
        /// reload all escape as WebException.
        /// </summary>
        public static bool Save(string serverUrl, string localPath)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);
            string accessToken = AccessToken.getAccessToken(serverUrl);
            try
            {
                return _Save(serverUrl, accessToken, localPath );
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
                    return _Save(serverUrl, accessToken, localPath);
                }
                throw we;
            }
        }

        static bool _Save(string serverUrl, string accessToken, string localPath )
        {
            // Success means only that UploadString returned without throwing; whatever body came
            // back, the result is true.
            var result = SendPostSyncConflictSave(serverUrl, accessToken, localPath);
            return true;
        }

        static string SendPostSyncConflictSave(string serverUrl, string accessToken, string localPath)
        {
            using (WebClient wc = new WebClient())
            {
                // UTF-8 encoding keeps non-ASCII characters in the path intact in the request
                // body.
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
                // UploadString without a method argument sends POST.
                return wc.UploadString(new Uri(serverUrl + "/sync/v2/sync_conflict_save"), json);
            }
        }
    }
}
