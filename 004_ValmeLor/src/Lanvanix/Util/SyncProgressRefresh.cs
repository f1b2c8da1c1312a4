/*
 * Fetches refresh-level sync progress from the daemon with a bearer-authorized GET to
 * /sync/v2/sync_progress_refresh and parses the JSON array in the reply. GetSyncProgressRefresh
 * takes the cached token from AccessToken and calls _GetSyncProgressRefresh, which sends the
 * request and deserializes the text. A 401 causes one reload of the token from its file and a
 * second GET.
 */
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Web.Script.Serialization;

namespace Lanvanix.Util
{
    class SyncProgressRefresh
    {
        //////////////////////////////////////////////////////
        // GetSyncProgressRefresh
        public static ArrayList GetSyncProgressRefresh(string serverUrl)
        {
            Debug.Assert(serverUrl != null);
            string accessToken = AccessToken.getAccessToken(serverUrl);
            try
            {
                return _GetSyncProgressRefresh(serverUrl, accessToken);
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
                    return _GetSyncProgressRefresh(serverUrl, accessToken);
                }
                throw we;
            }
        }

        static ArrayList _GetSyncProgressRefresh(string serverUrl, string accessToken)
        {
            var result = SendGetSyncProgressRefresh(serverUrl, accessToken);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The limit is set to int.MaxValue so a large reply is not rejected for its length.
            serializer.MaxJsonLength = int.MaxValue;
            return (ArrayList)serializer.Deserialize(result, typeof(ArrayList));
        }

        static string SendGetSyncProgressRefresh(string serverUrl, string accessToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_progress_refresh");
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Method = "GET";

            // Error statuses arrive as WebException from GetResponse; disposing the response
            // closes the connection after the body is read.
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
