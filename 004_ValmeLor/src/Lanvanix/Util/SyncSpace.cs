/*
 * Queries and deletes sync spaces at /sync/v2/sync_space. Both public methods get a token from
 * AccessToken and call an underscore worker. A 403 becomes null or false, a 401 reloads the token
 * and retries once, and other errors rethrow. Local paths go into the URL as a Base64 segment of
 * their UTF-8 bytes via Utility.ToBase64String. Listing parses the reply as a JSON array, while
 * deletion does not read the reply.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Collections;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Serilog;

namespace Lanvanix.Util
{
    class SyncSpace
    {
        /// <summary>
        /// With localPath null, the bare collection URL is queried; otherwise the path is appended
        /// as a Base64 segment. For example, "C:\a" becomes the UTF-8 bytes 43 3A 5C 61, which
        /// encode to "QzpcYQ==".
        /// </summary>
        public static ArrayList GetSyncSpace(string serverUrl, string localPath = null)
        {
            Debug.Assert(serverUrl != null);

            string accessToken = AccessToken.getAccessToken(serverUrl);
            try {
                return _GetSyncSpace(serverUrl, accessToken, localPath);
            }
            catch (WebException ex) {
                if (ex.Response == null) throw ex;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized) {

                    accessToken = AccessToken.reloadToken(serverUrl);

                    return _GetSyncSpace(serverUrl, accessToken, localPath);
                } else {
                    throw ex;
                }
            }
        }
        static ArrayList _GetSyncSpace(string serverUrl, string accessToken, string localPath)
        {
        
            string responseMsg = SendGetSyncSpace(serverUrl, accessToken, localPath);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;

            return (ArrayList)serializer.Deserialize(responseMsg, typeof(ArrayList));

        }

        /// <summary>
        /// Returns false on 403 and true once the DELETE completes; other failures throw rather
        /// than return false. mode is passed through unchanged as the mode query parameter.
        /// </summary>
        public static bool DeleteSpace(string serverUrl, string localPath, int mode)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);


            string accessToken = AccessToken.getAccessToken(serverUrl);
            try {
                return _DeleteSpace(serverUrl, accessToken, localPath, mode);
            }
            catch (WebException ex) {
                if (ex.Response == null) throw ex;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                    return false;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized) {

                    accessToken = AccessToken.reloadToken(serverUrl);

                    return _DeleteSpace(serverUrl, accessToken, localPath, mode);
                } else {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Returns true unconditionally, because any failing HTTP status has already surfaced as a
        /// WebException from SendDeleteSpace.
        /// </summary>
        public static bool _DeleteSpace(string serverUrl, string accessToken, string localPath, int mode)
        {
            SendDeleteSpace(serverUrl, accessToken, localPath, mode);

            return true;
        }
        static string SendGetSyncSpace(string serverUrl, string accessToken, string localPath)
        {
            string url = serverUrl + "/sync/v2/sync_space";
            // This block is skipped when localPath is null, which leaves the bare collection URL.
            if (localPath != null)
            {
                var encoded_path = Utility.ToBase64String(localPath);
                url +=  "/" + encoded_path;
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Method = "GET";
            
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                Stream stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(stream);
                string msg = reader.ReadToEnd();

                reader.Close();
                stream.Close();

                return msg;
            }
        }

        
        /// <summary>
        /// WebClient.UploadString with an explicit "DELETE" method still sends a body, here "{}"
        /// from the empty dictionary. The target path and mode live entirely in the URL, e.g.
        /// .../sync_space/QzpcYQ==?mode=1.
        /// </summary>
        static void SendDeleteSpace(string serverUrl, string accessToken, string localPath, int mode)
        {
            using (WebClient client = new WebClient()) {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                Dictionary<string, object> dict = new Dictionary<string, object>();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string jsonString = serializer.Serialize(dict);

                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                var encoded_path = Utility.ToBase64String(localPath);
                var response = client.UploadString(new System.Uri(serverUrl + "/sync/v2/sync_space/" + encoded_path + "?mode=" + mode.ToString()), "DELETE", jsonString);
            }
        }
    }
}
