/*
 * Fetches progress badge data from the daemon as a JSON array. GetSyncProgressBadge reads the
 * shared daemon token and calls _GetSyncProgressBadge, which has SendGetSyncProgressBadge perform
 * a bearer-authenticated GET on /sync/v2/sync_progress_badge and deserializes the body into an
 * ArrayList. A 403 returns null, a 401 reloads the token and repeats the request once, and other
 * errors propagate.
 */
using System;
using System.Collections;
using System.Net;
using System.Diagnostics;
using System.Web;
using System.Web.Script.Serialization;
using System.IO;

namespace Lanvanix.Util
{
    class SyncProgressBadge
    {
        /// <summary>
        /// Callers must handle a null result, which means the daemon answered 403 Forbidden.
        /// </summary>
        public static ArrayList GetSyncProgressBadge(string serverUrl)
        {
            Debug.Assert(serverUrl != null);

            string accessToken = AccessToken.daemonAccessToken;

            try
            {
                return _GetSyncProgressBadge(serverUrl, accessToken);
            }
            catch (WebException e)
            {
                if (e.Response == null)
                    throw e;

                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;
                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    AccessToken.reload();
                    accessToken = AccessToken.daemonAccessToken;
                    return _GetSyncProgressBadge(serverUrl, accessToken);
                }
                throw e;
            }
        }

        private static ArrayList _GetSyncProgressBadge(string serverUrl, string accessToken)
        {
            string responseString = SendGetSyncProgressBadge(serverUrl, accessToken);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;
            // The cast expects the body to be a JSON array; each element becomes whatever
            // JavaScriptSerializer produces for it, such as a Dictionary<string, object> for a
            // JSON object.
            return (ArrayList)serializer.Deserialize(responseString, typeof(ArrayList));
        }

        private static String SendGetSyncProgressBadge(string serverUrl, string accessToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_progress_badge");
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Method = "GET";

            using (WebResponse response = (HttpWebResponse)request.GetResponse())
            {
                Stream stream = response.GetResponseStream();

                // StreamReader defaults to UTF-8 and honours a byte order mark if one is present.
                StreamReader reader = new StreamReader(stream);

                string content = reader.ReadToEnd();

                reader.Close();
                stream.Close();

                return content;
            }
        }
    }
}
