/*
 * Sends a local path as JSON to the server's /v1/offload endpoint, authorised with the bearer
 * token of the current session, and returns the server's JSON array reply as an ArrayList. A 403
 * reply becomes null. Any other web failure propagates to the caller, and unlike the schedule
 * calls there is no retry through Session.handle_401.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Web.Script.Serialization;
using System.Diagnostics;

namespace Infinity.Util
{
    class Offload
    {
        public static ArrayList OffloadPath(string serverUrl, string localPath)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);

            // The token is read before the try, so a missing session authorisation throws here,
            // outside the WebException handling.
            var accessToken = Session.Instance.user_authorization.accessToken;

            try
            {
                var content = SendPostOffload(serverUrl, accessToken, localPath);

                var jsonSerializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                var responsejson = (ArrayList)jsonSerializer.Deserialize(content, typeof(ArrayList));

                return responsejson;
            }
            catch (WebException ex)
            {
                // A WebException with no Response means no HTTP reply arrived, for example a
                // connection failure, so there is no status code to inspect.
                if (ex.Response == null)
                    throw ex;

                var response = (HttpWebResponse)ex.Response;
                // Callers must tell null (forbidden) apart from an empty list (allowed, nothing
                // returned).
                if (response.StatusCode == HttpStatusCode.Forbidden)
                    return null;

                throw ex;
            }
        }

        private static string SendPostOffload(string serverUrl, string accessToken, string localPath)
        {
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                // For a path C:\a the body becomes {"path":"C:\\a"}.
                var requestValues = new Dictionary<string, dynamic>
                {
                    { "path", localPath }
                };

                var jsonSerializer = new JavaScriptSerializer {MaxJsonLength = int.MaxValue};
                var content = jsonSerializer.Serialize(requestValues);

                var uri = new Uri(serverUrl + "/v1/offload");
                // UploadString without a method argument posts the body and blocks until the
                // reply, throwing WebException on a non-success status.
                return wc.UploadString(uri, content);
            }
        }

    }
}
