/*
 * Fetches the daemon's list of failed sync items with a bearer-authorized GET to
 * /sync/v2/sync_failure and parses the JSON array. GetSyncFailure takes the cached token from
 * AccessToken and hands it to _GetSyncFailure, which sends the request and deserializes the reply.
 * On a 401 the token is read again from its file and the GET is sent a second time.
 */
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Web.Script.Serialization;

namespace Lanvanix.Util
{
    class SyncFailure
    {
        //////////////////////////////////////////////////////
        // GetSyncFailure
        public static ArrayList GetSyncFailure(string serverUrl)
        {
            Debug.Assert(serverUrl != null);
            string accessToken = AccessToken.getAccessToken(serverUrl);
            try
            {
                return _GetSyncFailure(serverUrl, accessToken);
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
                    return _GetSyncFailure(serverUrl, accessToken);
                }
                throw we;
            }
        }

        static ArrayList _GetSyncFailure(string serverUrl, string accessToken)
        {
            var result = SendGetSyncFailure(serverUrl, accessToken);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Lifts the default length limit so a long failure list does not fail to deserialize.
            serializer.MaxJsonLength = int.MaxValue;
            return (ArrayList)serializer.Deserialize(result, typeof(ArrayList));
        }

        static string SendGetSyncFailure(string serverUrl, string accessToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_failure");
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Method = "GET";

            // Error statuses surface as WebException from GetResponse; the using block disposes
            // the response after the body is read.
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
