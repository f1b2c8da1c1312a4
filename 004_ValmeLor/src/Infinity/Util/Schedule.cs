/*
 * Lists, registers and removes server-side schedules for paths through /v1/schedule, using GET,
 * POST and DELETE. Each public entry point reads the session token and calls its underscore
 * helper, which makes one request and parses the JSON reply. On a WebException that carries a
 * response, 403 gives null or false. Otherwise Session.handle_401 gets the failed token and the
 * exception: if it returns false the exception is rethrown, and if not, the helper runs once more
 * with the token read again from the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.IO;

namespace Infinity.Util
{
    class Schedule
    {
        public static ArrayList ListSchedule(string serverUrl)
        {
            Debug.Assert(serverUrl != null);
            // The token is captured before the call so handle_401 receives exactly the token that
            // was rejected.
            var accessToken = Session.Instance.user_authorization.accessToken;

            try {
                return _ListSchedule(serverUrl, accessToken);
            } catch (WebException ex) {
                if (ex.Response == null)
                    throw ex;

                var response = (HttpWebResponse)ex.Response;
                if (response.StatusCode == HttpStatusCode.Forbidden)
                    return null;

                // The retry below reads the token from the session again rather than reusing this
                // one. If the second attempt fails, its exception propagates with no further
                // retry.
                if (!Session.handle_401(accessToken, ex))
                    throw ex;

                // Try again once
                return _ListSchedule(serverUrl, Session.Instance.user_authorization.accessToken);
            }
        }

        /// <summary>
        /// No error handling here; the reply must be a JSON array, and an empty array gives an
        /// empty ArrayList.
        /// </summary>
        public static ArrayList _ListSchedule(string serverUrl, string accessToken)
        {
            var content = SendGetSchedule(serverUrl, accessToken);

            var jsonSerializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var responsejson = (ArrayList)jsonSerializer.Deserialize(content, typeof(ArrayList));

            return responsejson;
        }

        /// <summary>
        /// daysInactive, hour and minute are sent as given, with no range check in this code.
        /// </summary>
        public static Dictionary<string, dynamic> RegisterSchedule(string serverUrl, string path, int daysInactive, int hour, int minute)
        {
            Debug.Assert(serverUrl != null);
            var accessToken = Session.Instance.user_authorization.accessToken;

            try
            {
                return _RegisterSchedule(serverUrl, accessToken, path, daysInactive, hour, minute);
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                    throw ex;

                var response = (HttpWebResponse)ex.Response;
                if (response.StatusCode == HttpStatusCode.Forbidden)
                    return null;

                if (!Session.handle_401(accessToken, ex))
                    throw ex;

                // Try again once
                return _RegisterSchedule(serverUrl, Session.Instance.user_authorization.accessToken, path, daysInactive, hour, minute);
            }
        }

        /// <summary>
        /// Expects the reply to be a JSON object.
        /// </summary>
        public static Dictionary<string, dynamic> _RegisterSchedule(string serverUrl, string accessToken, string path, int daysInactive, int hour, int minute)
        {
            var content = SendPostSchedule(serverUrl, accessToken, path, daysInactive, hour, minute);

            var jsonSerializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var responsejson = (Dictionary<string, dynamic>)jsonSerializer.Deserialize(content, typeof(Dictionary<string, dynamic>));

            return responsejson;
        }

        /// <summary>
        /// Returns true after a successful delete and false on 403. Other failures throw, so false
        /// only ever means forbidden.
        /// </summary>
        public static bool ForgetSchedule(string serverUrl, string localPath)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);

            var accessToken = Session.Instance.user_authorization.accessToken;

            try
            {
                return _ForgetSchedule(serverUrl, accessToken, localPath);
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                    throw ex;

                var response = (HttpWebResponse)ex.Response;
                if (response.StatusCode == HttpStatusCode.Forbidden)
                    return false;

                if (!Session.handle_401(accessToken, ex))
                    throw ex;

                // Try again once
                return _ForgetSchedule(serverUrl, Session.Instance.user_authorization.accessToken, localPath);
            }
        }

        /// <summary>
        /// The true is unconditional because any failed request throws out of SendDeleteSchedule
        /// before it is reached.
        /// </summary>
        public static bool _ForgetSchedule(string serverUrl, string accessToken, string localPath)
        {
            SendDeleteSchedule(serverUrl, accessToken, localPath);
            return true;
        }

        private static string SendGetSchedule(string serverUrl, string accessToken)
        {
            // Unlike the ping request, this GET carries the bearer token.
            var req = (HttpWebRequest)WebRequest.Create(serverUrl + "/v1/schedule");
            req.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            req.Method = "GET";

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

        private static string SendPostSchedule(string serverUrl, string accessToken, string path, int daysInactive, int hour, int minute)
        {
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                // For path D:\data, 30 days, 2:15 the body holds "path":"D:\\data",
                // "daysInactive":30, "hour":2 and "minute":15.
                var requestValues = new Dictionary<string, dynamic>
                {
                    { "path", path },
                    { "daysInactive", daysInactive },
                    { "hour", hour },
                    { "minute", minute }
                };

                var jsonSerializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var content = jsonSerializer.Serialize(requestValues);

                var uri = new Uri(serverUrl + "/v1/schedule");
                return wc.UploadString(uri, content);
            }
        }

        private static void SendDeleteSchedule(string serverUrl, string accessToken, string localPath)
        {
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                var jsonSerializer = new JavaScriptSerializer();
                // The body is the empty object {}; the path travels in the query string instead.
                var content = jsonSerializer.Serialize(new Dictionary<string, dynamic>());
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                // EscapeDataString turns C:\a b into C%3A%5Ca%20b so the path survives as one
                // query value. Passing "DELETE" makes UploadString send that method with the body.
                wc.UploadString(new Uri(serverUrl + "/v1/schedule?path=" + Uri.EscapeDataString(localPath)), "DELETE", content);
            }
        }

    }
}
