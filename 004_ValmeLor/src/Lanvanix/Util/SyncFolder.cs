/*
 * Creates sync folders on the daemon and lists the existing ones through /sync/v2/sync_folder: a
 * POST carrying the folder settings creates one, a GET lists them all. Both public methods take
 * the cached token from AccessToken, call an underscore helper that sends the request and
 * deserializes the JSON reply, and catch WebException. A 403 gives null, a 401 reloads the token
 * from its file and calls the helper once more, and every other failure is rethrown.
 * _CreateSyncFolder is public but has none of this handling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Lanvanix.Util
{
    class SyncFolder
    {
        //////////////////////////////////////////////////////
        // CreateSyncFolder
        public static Dictionary<string, object> CreateSyncFolder(string serverUrl, string localPath, string remotePath, 
                                                                  bool watch, bool sparse, bool progressive, bool recycle, int interval)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);
            Debug.Assert(remotePath != null);
            string accessToken = AccessToken.getAccessToken(serverUrl);
            try
            {
                return _CreateSyncFolder(serverUrl, accessToken, localPath, remotePath, watch, sparse, progressive, recycle, interval);
            }
            catch (WebException we)
            {
                if (we.Response == null)
                    throw we;

                if (((HttpWebResponse)we.Response).StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    return null;
                }
                else if (((HttpWebResponse)we.Response).StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    accessToken = AccessToken.reloadToken(serverUrl); // renew token
                    // The second attempt posts the same settings again, only with the reloaded
                    // token.
                    return _CreateSyncFolder(serverUrl, accessToken, localPath, remotePath, watch, sparse, progressive, recycle, interval);
                }
                throw we;
            }
        }

        /// <summary>
        /// No status handling here, so a direct caller sees raw WebExceptions for 401 and 403.
        /// </summary>
        public static Dictionary<string, object> _CreateSyncFolder(string serverUrl, string accessToken, string localPath, string remotePath, 
                            bool watch, bool sparse, bool progressive, bool recycle, int interval)
        {
            var result = SendPostSyncFolder(serverUrl, accessToken, localPath, remotePath, watch, sparse, progressive, recycle, interval);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            return (Dictionary<string, object>)serializer.Deserialize(result, typeof(Dictionary<string, object>));
        }

        //////////////////////////////////////////////////////
        // GetSyncFolders
        public static ArrayList GetSyncFolders(string serverUrl)
        {
            Debug.Assert(serverUrl != null);
            string accessToken = AccessToken.getAccessToken(serverUrl);
            try
            {
                return _GetSyncFolders(serverUrl, accessToken);
            }
            catch (WebException we)
            {
                if (we.Response == null)
                    throw we;

                if (((HttpWebResponse)we.Response).StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    return null;
                }
                else if (((HttpWebResponse)we.Response).StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    accessToken = AccessToken.reloadToken(serverUrl); // renew token
                    return _GetSyncFolders(serverUrl, accessToken);
                }
                throw we;
            }
        }

        static ArrayList _GetSyncFolders(string serverUrl, string accessToken)
        {
            var result = SendGetSyncFolder(serverUrl, accessToken);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            // JSON objects in the array come back as Dictionary<string, object> entries.
            return (ArrayList)serializer.Deserialize(result, typeof(ArrayList));
        }
        static string SendGetSyncFolder(string serverUrl, string accessToken)
        {
            // GET on the same URL that CreateSyncFolder POSTs to; the method decides between
            // listing and creating.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_folder");
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Method = "GET";

            // A non-success status makes GetResponse throw WebException with Response set, which
            // GetSyncFolders checks for 401 and 403.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var stream = response.GetResponseStream();
                var reader = new StreamReader(stream);

                var remoteObject = reader.ReadToEnd();

                reader.Close();
                stream.Close();

                return remoteObject;
            }
        }

        /// <summary>
        /// The seven settings become one JSON object, with bools as true or false and interval as a
        /// number. For example local C:\Sync, remote data, watch true, the other flags false and
        /// interval 60 serialize as
        /// {"local.path":"C:\\Sync","remote.path":"data","watch":true,"sparse":false,"progressive":false,"recycle":false,"interval":60}.
        /// </summary>
        static string SendPostSyncFolder(string serverUrl, string accessToken, string localPath, string remotePath, bool watch, bool sparse, bool progressive, bool recycle, int interval)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = UTF8Encoding.UTF8;
                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                var data = new Dictionary<string, object>()
                {
                    { "local.path", localPath },
                    { "remote.path", remotePath },
                    { "watch", watch },
                    { "sparse", sparse },
                    { "progressive", progressive },
                    { "recycle", recycle },
                    { "interval", interval }
                };
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = int.MaxValue;
                string json = serializer.Serialize(data);
                // POST by default; the reply text goes back to _CreateSyncFolder for parsing.
                return wc.UploadString(new Uri(serverUrl + "/sync/v2/sync_folder"), json);
            }
        }
    }
}
