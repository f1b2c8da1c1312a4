using System;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Diagnostics;

namespace Infinity.Util
{
    /// <summary>
    /// Token refresh against the sign-in server at Session.authUrl ("oxygen.auth.serverUrl").
    /// </summary>
    class Auth
    {
        /// <summary>
        /// POSTs {"refreshToken"} to authUrl and returns the reply, which holds the new
        /// refreshToken and accessToken. A refused refresh (any HTTP error status) gives null, so
        /// Session clears the session; a failure with no response propagates.
        /// </summary>
        public static Dictionary<string, object> RefreshAgent(string authUrl, string refreshToken)
        {
            Debug.Assert(authUrl != null);
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    js.MaxJsonLength = Int32.MaxValue;
                    string body = js.Serialize(new Dictionary<string, object> { { "refreshToken", refreshToken } });
                    string ret = wc.UploadString(new Uri(authUrl), body);
                    var d = (Dictionary<string, object>)js.Deserialize(ret, typeof(Dictionary<string, object>));
                    if (d == null || !d.ContainsKey("refreshToken") || !d.ContainsKey("accessToken"))
                        return null;
                    return d;
                }
            }
            catch (WebException e)
            {
                if (e.Response == null)
                    throw e;
                return null;
            }
        }
    }
}
