/*
 * Posts a diagnostic request and its result path to a server's /v2/diagnostic endpoint as JSON,
 * without an Authorization header. Diagnostic turns an HTTP error status into false, rethrows
 * errors that carry no response, and returns true once the post completes. The reply body is read
 * but not used.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Text;
using Serilog;

namespace Infinity.Util
{
    class DiagnosticInfinityService
    {
        /// <summary>
        /// Returns true once the post completes. It returns false when the server answered with any
        /// error status. A WebException without a response, or any other exception, reaches the
        /// caller.
        /// </summary>
        public static bool Diagnostic(string serverUrl, string resultPath, string diagnosticRequest)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(resultPath != null);
            Debug.Assert(diagnosticRequest != null);
            try
            {
                // The server's reply is kept in result but not examined, so success depends only
                // on no exception being thrown.
                string result = SendPostDiagnostic(serverUrl, resultPath, diagnosticRequest);
                return true;
            }
            catch (WebException e)
            {
                if (e.Response == null) // no status code
                    throw e;
                return false;
            }
        }

        private static string SendPostDiagnostic(string serverUrl, string resultPath, string diagnosticRequest)
        {
            // Unlike the daemon and storage calls, no bearer token is attached, so this request
            // does not depend on the session.
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                var vals = new Dictionary<string, object>
                {
                    { "resultPath", resultPath },
                    { "diagnosticRequest", diagnosticRequest }
                };
                JavaScriptSerializer js = new JavaScriptSerializer();
                js.MaxJsonLength = Int32.MaxValue;
                string body = js.Serialize(vals);
                string ret = wc.UploadString(new Uri(serverUrl + "/v2/diagnostic"), body);
                return ret;
            }
        }
    }
}
