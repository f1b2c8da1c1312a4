/*
 * Fetches the sync folder list from /sync/v2/sync_folder as a JSON array. GetSyncProgress gets a
 * token from AccessToken and calls the worker, which issues the GET and deserializes the body. A
 * 403 becomes null, a 401 reloads the token and retries once, and other failures rethrow.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Collections;
using System.Web.Script.Serialization;

namespace Lanvanix.Util
{
    class SyncProgress
    {
        /// <summary>
        /// The retry after a 401 sits outside the try block. If the reloaded token also fails, that
        /// WebException reaches the caller.
        /// </summary>
        public static ArrayList GetSyncProgress(string serverUrl)
        {
            Debug.Assert(serverUrl != null);

            string accessToken = AccessToken.getAccessToken(serverUrl);
            try
            {
                return _GetSyncProgress(serverUrl, accessToken);
            }
            catch (WebException ex)
            {
                // With no response object, the request never got an HTTP status, so it cannot be
                // classified.
                if (ex.Response == null) throw ex;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized)
                {

                    accessToken = AccessToken.reloadToken(serverUrl);

                    return _GetSyncProgress(serverUrl, accessToken);
                }
                else
                {
                    throw ex;
                }
            }
        }

        private static ArrayList _GetSyncProgress(string serverUrl, string accessToken)
        {
            string responseMsg = SendGetSyncProgress(serverUrl, accessToken);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;

            // Requires the body to be a top-level JSON array; an object would fail the ArrayList
            // cast.
            return (ArrayList)serializer.Deserialize(responseMsg, typeof(ArrayList));

        }

        private static string SendGetSyncProgress(string serverUrl, string accessToken)
        {
            // GetResponse throws WebException on error status codes, which feeds the caller's
            // status checks.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_folder");
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Method = "GET";

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                Stream stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(stream);
                string msg = reader.ReadToEnd();

                reader.Close();
                stream.Close();

                return msg;
            }
        }
    }
}
