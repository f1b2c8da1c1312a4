/*
 * Checks a server by sending an unauthenticated GET to /v1/ping and returns the JSON object reply
 * as a string-keyed dictionary. Web failures are rethrown to the caller.
 */
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.IO;

namespace Infinity.Util
{
    class Ping
    {
        public static Dictionary<string, dynamic> PingServer(string serverUrl)
        {
            Debug.Assert(serverUrl != null);

            try
            {
                var content = SendGetPing(serverUrl);

                var jsonSerializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // Only WebException is caught, so a reply that cannot be read as a JSON object
                // reaches the caller as a different exception.
                var scanPathStatus = (Dictionary<string, dynamic>)jsonSerializer.Deserialize(content, typeof(Dictionary<string, dynamic>));
                return scanPathStatus;
            }
            catch (WebException ex)
            {
                throw ex;
            }
        }

        private static string SendGetPing(string serverUrl)
        {
            var url = serverUrl + "/v1/ping";
            // No Authorization header is set here, unlike the offload and schedule requests.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";

            // GetResponse throws WebException for a non-success status; the using block disposes
            // the response after the whole body has been read.
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                var stream = resp.GetResponseStream();
                var sr = new StreamReader(stream);
                var everything = sr.ReadToEnd();
                sr.Close();
                stream.Close();
                return everything;
            }
        }

    }
}
