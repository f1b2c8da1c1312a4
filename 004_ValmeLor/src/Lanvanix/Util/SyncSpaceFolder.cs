/*
 * Moves a sync space item into another folder with a PUT to /sync/v2/sync_space_folder/{Base64
 * source path}, carrying the body {"folder.local.path": target}. SpaceMove gets a token and calls
 * the worker, which parses the reply as a JSON array. A 403 yields null, a 401 reloads the token
 * and retries once, and other errors rethrow.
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
    class SyncSpaceFolder
    {
        /// <summary>
        /// Debug.Assert checks run only in debug builds. Otherwise a null sourcePath reaches
        /// Encoding.UTF8.GetBytes, which throws ArgumentNullException.
        /// </summary>
        public static ArrayList SpaceMove(string serverUrl, string sourcePath, string targetFolderPath)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(sourcePath != null);
            Debug.Assert(targetFolderPath != null);


            string accessToken = AccessToken.getAccessToken(serverUrl);
            try {
                return _SpaceMove(serverUrl, accessToken, sourcePath, targetFolderPath);
            }
            catch (WebException ex) {
                if (ex.Response == null) throw ex;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized) {

                    accessToken = AccessToken.reloadToken(serverUrl);

                    return _SpaceMove(serverUrl, accessToken, sourcePath, targetFolderPath);
                } else {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Takes the token directly, so calling it bypasses the status handling in SpaceMove.
        /// </summary>
        public static ArrayList _SpaceMove(string serverUrl, string accessToken, string sourcePath, string targetFolderPath)
        {
            string responseMsg = SendPutSpaceFolder(serverUrl, accessToken, sourcePath, targetFolderPath);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;

            return (ArrayList)serializer.Deserialize(responseMsg, typeof(ArrayList));
        }

        static string SendPutSpaceFolder(string serverUrl, string accessToken, string sourcePath, string targetFolderPath)
        {
            using (WebClient client = new WebClient()) {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                Dictionary<string, object> dict = new Dictionary<string, object>();
                // The URL segment identifies the source, and this body field names the destination
                // folder.
                dict.Add("folder.local.path", targetFolderPath);

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = Int32.MaxValue;

                var encoded_path = Utility.ToBase64String(sourcePath);
                // The explicit "PUT" argument overrides UploadString's default POST.
                return client.UploadString(new System.Uri(serverUrl + "/sync/v2/sync_space_folder/" + encoded_path), "PUT" , serializer.Serialize(dict));
            }
        }
    }
}
