/*
 * Renames a sync space item with a PUT to /sync/v2/sync_space_name/{Base64 of the UTF-8 source
 * path}. The body is {"name": newName}, and the reply is parsed as a JSON array. SpaceRename
 * supplies the token and wraps the worker: a 403 returns null, a 401 reloads the token and makes
 * one more attempt, and other errors rethrow.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Collections;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Serilog;

namespace Lanvanix.Util
{
    class SyncSpaceName
    {
        /// <summary>
        /// Returns null on 403 and an ArrayList otherwise. If the retry after a 401 also fails, it
        /// throws to the caller.
        /// </summary>
        public static ArrayList SpaceRename(string serverUrl, string sourcePath, string name)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(sourcePath != null);
            Debug.Assert(name != null);

            string accessToken = AccessToken.getAccessToken(serverUrl);
            try {
                return _SpaceRename(serverUrl, accessToken, sourcePath, name);
            }
            catch (WebException ex) {
                if (ex.Response == null) throw ex;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized) {

                    accessToken = AccessToken.reloadToken(serverUrl);

                    return _SpaceRename(serverUrl, accessToken, sourcePath, name);
                } else {
                    throw ex;
                }
            }
        }
        public static ArrayList _SpaceRename(string serverUrl, string accessToken, string sourcePath, string name)
        {
            string responseMsg = SendPutSpaceName(serverUrl, accessToken, sourcePath, name);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;

            // The cast requires a top-level JSON array in the reply.
            return (ArrayList)serializer.Deserialize(responseMsg, typeof(ArrayList));
        }

        static string SendPutSpaceName(string serverUrl, string accessToken, string sourcePath, string name)
        {
            using (WebClient client = new WebClient()) {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("name", name);

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = Int32.MaxValue;

                // For example, a sourcePath of "C:\a" goes out as .../sync_space_name/QzpcYQ==.
                var encoded_path = Utility.ToBase64String(sourcePath);
                // Passing "PUT" makes WebClient send that verb instead of POST, still with the
                // JSON body.
                return client.UploadString(new System.Uri(serverUrl + "/sync/v2/sync_space_name/" + encoded_path), "PUT", serializer.Serialize(dict));
            }
        }
    }
}
