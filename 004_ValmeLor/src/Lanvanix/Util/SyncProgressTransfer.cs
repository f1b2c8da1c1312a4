/*
 * Reads transfer progress from /sync/v2/sync_progress_transfer as a JSON array of entries. The
 * public method gets a token and the private worker issues a GET and deserializes the reply.
 * WebException statuses are mapped as follows: 403 to null, 401 to one retry with a reloaded
 * token, and everything else rethrown.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Collections;
using System.Web.Script.Serialization;
using Serilog;

namespace Lanvanix.Util
{
    class SyncProgressTransfer
    {
        /// <summary>
        /// Returns null on 403, while an empty JSON array deserializes to a zero-length ArrayList.
        /// Callers can therefore tell "forbidden" apart from "no entries".
        /// </summary>
        public static ArrayList GetSyncProgressTransfer(string serverUrl)
        {
            Debug.Assert(serverUrl != null);

            string accessToken = AccessToken.getAccessToken(serverUrl);
            try
            {
                return _GetSyncProgressTransfer(serverUrl, accessToken);
            }
            catch (WebException ex)
            {
                if (ex.Response == null) throw ex;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;

                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized)
                {

                    // Only a single reload is attempted, and the second call is not guarded by
                    // this catch.
                    accessToken = AccessToken.reloadToken(serverUrl);

                    return _GetSyncProgressTransfer(serverUrl, accessToken);
                }
                else
                {
                    throw ex;
                }
            }
        }

        private static ArrayList _GetSyncProgressTransfer(string serverUrl, string accessToken)
        {
            string responseMsg = SendGetSyncProgressTransfer(serverUrl, accessToken);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Raised so long progress lists are not rejected by the serializer's default size
            // limit.
            serializer.MaxJsonLength = Int32.MaxValue;

            return (ArrayList)serializer.Deserialize(responseMsg, typeof(ArrayList));

        }

        private static string SendGetSyncProgressTransfer(string serverUrl, string accessToken)
        {
            // Sends the Bearer token in the Authorization header. Non-success codes surface as
            // WebException from GetResponse.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_progress_transfer");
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
