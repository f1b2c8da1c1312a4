/*
 * Checks whether the daemon answers a plain GET on /sync/v2/ping, sent without any token, and
 * reports true only for status 200.
 */
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Lanvanix.Util
{
    class SyncPing
    {
        public static bool PingDaemon( string serverUrl )
        {
            Debug.Assert(serverUrl != null);
            try
            {
                return SendGetPingDaemon( serverUrl );
            }
            catch (WebException)
            {
                return false;
            }
        }

        static bool SendGetPingDaemon( string serverUrl )
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/ping");
            request.Method = "GET";

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // Another success code such as 204 falls through and yields false.
                if (response.StatusCode == HttpStatusCode.OK)
                    return true;
            }
            return false;
        }
    }
}
