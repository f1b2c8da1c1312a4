/*
 * Fetches the daemon's list of sync conflicts with a bearer-authorized GET to
 * /sync/v2/sync_conflict and parses the JSON array it returns. GetSyncConflict takes the cached
 * token from AccessToken and calls _GetSyncConflict, which sends the request and deserializes the
 * reply. If the daemon answers 401, the token is reloaded from its file and the request is sent
 * once more.
 */
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Web.Script.Serialization;

namespace Lanvanix.Util
{
    class SyncConflict
    {
        //////////////////////////////////////////////////////
        // GetSyncConflict
        public static ArrayList GetSyncConflict(string serverUrl)
        {
            Debug.Assert(serverUrl != null);
            string accessToken = AccessToken.getAccessToken(serverUrl);
            try
            {
                return _GetSyncConflict(serverUrl, accessToken);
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
                    return _GetSyncConflict(serverUrl, accessToken);
                }
                throw we;
            }
        }

        static ArrayList _GetSyncConflict(string serverUrl, string accessToken)
        {
            var result = SendGetSyncConflict(serverUrl, accessToken);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The default length limit is lifted so a long conflict list still deserializes.
            serializer.MaxJsonLength = int.MaxValue;
            // JSON objects inside the array come back as Dictionary<string, object> elements, the
            // serializer's mapping for untyped objects.
            return (ArrayList)serializer.Deserialize(result, typeof(ArrayList));
        }

        static string SendGetSyncConflict(string serverUrl, string accessToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_conflict");
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Method = "GET";

            // GetResponse throws WebException on error statuses, with Response set, which is what
            // the caller's catch inspects; disposing the response frees the connection.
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
    }
}
