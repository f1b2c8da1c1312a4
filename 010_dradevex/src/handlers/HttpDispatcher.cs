/*
 * Serves a small local HTTP control endpoint. Dispatch is the completion callback for an
 * HttpListener's asynchronous context wait: it routes on the URL path and method, writes the reply
 * through SendHttpResult and logs one line per request. A keep-alive path answers an empty JSON
 * object, a shutdown path answers and then asks the application lifecycle to exit, and any other
 * path gets a 400 page. Failures are logged, reported to Sentry unless the object was disposed,
 * and answered with a 500 page when a context was obtained. Helpers read a JSON request body into
 * a dictionary and convert strings through the Win32 UTF-8 code page.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using InstallerCommon;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using dradevex.controllers;
using welderix.Util;
using SharpRaven.Data;

namespace dradevex.handlers
{
    class HttpDispatcher
    {
        /// <summary>
        /// Win32 conversion used by Utf8ToUtf16; the input is marshalled as a narrow char string
        /// and the output is written into the StringBuilder buffer.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "MultiByteToWideChar")]
        private static extern int MultiByteToWideChar(uint CodePage, uint dwFlags,
            [MarshalAs(UnmanagedType.LPStr)] string lpMultiByteStr, int cbMultiByte,
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpWideCharStr, int cchWideChar);

        /// <summary>
        /// Counts Dispatch calls since start; it is incremented before anything can fail, so failed
        /// requests are counted too.
        /// </summary>
        private static int nbrRequests = 0;

        public static void Dispatch(IAsyncResult result)
        {
            nbrRequests += 1;

            HttpListenerContext context = null;

            // These placeholders keep the log and Sentry messages meaningful when EndGetContext or
            // URL access throws before the real values are known.
            string request = "[Request Unknown]";
            string status = "[Status Unknown]";

            try
            {
                // The listener must have been passed as the state object of BeginGetContext;
                // EndGetContext completes that wait and yields the request context.
                var listener = (HttpListener)result.AsyncState;

                context = listener.EndGetContext(result);
                var urlPath = context.Request;
                var path = urlPath.Url.AbsolutePath;
                request = string.Format("{0} {1}", urlPath.HttpMethod, path);
                // "[NA]" is what gets logged when a known path is requested with a method other
                // than GET, since no response branch runs then.
                status = "[NA]";

                switch (path)
                {

                    case "/sync/v2/ping": //keep alive
                        if (urlPath.HttpMethod == "GET")
                        {
                            SendHttpResult(context.Response, "{}", 200, "application/json");
                            status = "200 Ok";
                        }

                        break;
                    case "/v2/shutdown":
                        if (urlPath.HttpMethod == "GET")
                        {
                            // The reply is written and its stream closed before exit is requested,
                            // so the caller receives its 200 before the application stops.
                            SendHttpResult(context.Response, "{}", 200, "application/json");
                            ((Logger)App.runtime.services["logger"]).log("Shutdown Requested. Stopping application.");

                            lifecycle.Instance.request_exit();
                        }
                        break;
                    default:

                        // Matching is exact on the absolute path, so a trailing slash or different
                        // letter case lands here; the null content type leaves ContentType unset.
                        SendHttpResult(context.Response, "<HTML><BODY>400 Bad Request</BODY></HTML>", 400, null);
                        status = "400 Bad Request";

                        break;
                }

                ((Logger)App.runtime.services["logger"]).log(string.Format("{0} {1}", request, status));

            }
            catch (HttpListenerException hlex)
            {
                ((Logger)App.runtime.services["logger"]).log("Http Dispatch HttpListenerException: " + hlex.Message);

                // context is still null when EndGetContext itself failed, leaving no response to
                // write to.
                if (context != null)
                {
                    try
                    {
                        SendHttpResult(context.Response, "<HTML><BODY>500 Unexpected Exception</BODY></HTML>", 500, null);
                    }
                    catch (Exception)
                    {
                        // The response may already be started or closed; nothing more can be sent.
                    }
                }
            }
            catch (Exception ex)
            {
                var msg = string.Format("HttpDispatcher Unexpected Error {0} {1}", request, status);

                // Disposed-object errors, such as those raised once the listener has been closed,
                // are neither reported to Sentry nor logged.
                if (!ex.Message.StartsWith("Cannot access a disposed object."))
                {
                    Sentry.SendErrorToSentry(ex, "HttpDispatcher()", msg, null, ErrorLevel.Error);
                    ((Logger)App.runtime.services["logger"]).log(msg + ex.Message);
                }

                if (context != null)
                {
                    SendHttpResult(context.Response, "<HTML><BODY>500 Unexpected Exception</BODY></HTML>", 500, null);
                    ((Logger)App.runtime.services["logger"]).log(string.Format("{0} 500 Unexpected Exception [{1}]", request, status));
                }

            }

        }

        /// <summary>
        /// Sets the status code, sends the UTF-8 bytes of handlerResult with a matching
        /// Content-Length, and closes the output stream, which ends the response.
        /// </summary>
        public static void SendHttpResult(HttpListenerResponse response,
            string handlerResult,
            int httpStatus,
            string contentType)
        {
            response.StatusCode = httpStatus;
            if (contentType != null)
                response.ContentType = "application/json";
            // Content length is the UTF-8 byte count, not the character count: "é" is one
            // character but two bytes.
            var buffer = Encoding.UTF8.GetBytes(handlerResult);
            response.ContentLength64 = buffer.Length;
            var stream = response.OutputStream;
            stream.Write(buffer, 0, buffer.Length);
            stream.Close();
        }

        /// <summary>
        /// Returns null when the request has no body; otherwise it reads the whole body in the
        /// request's declared encoding and parses it as a JSON object with string keys.
        /// </summary>
        public static Dictionary<string, object> GetRequestPostDict(HttpListenerRequest request)
        {
            if (!request.HasEntityBody)
            {
                return null;
            }

            using (var body = request.InputStream)
            {
                string bodyText = null;
                using (var reader = new StreamReader(body, request.ContentEncoding))
                {
                    bodyText = reader.ReadToEnd();
                }

                if (bodyText == null) return null;

                var serializer = new JavaScriptSerializer();
                // Lifts the serializer's default length cap so large bodies can be parsed.
                serializer.MaxJsonLength = Int32.MaxValue;
                return serializer.Deserialize<Dictionary<string, object>>(bodyText);
            }
        }

        /// <summary>
        /// Passing -1 as the byte count treats the input as null-terminated, so the first call,
        /// with a null buffer and zero size, returns the needed UTF-16 length including the
        /// terminator. A result of 1 (only the terminator) or 0 (failure) gives an empty string.
        /// For example, "ab" needs 3, so a builder with capacity 3 is filled and "ab" is returned.
        /// </summary>
        public static string Utf8ToUtf16(string utf8String)
        {
            var characterCount = MultiByteToWideChar(Convert.ToUInt32(Encoding.UTF8.CodePage),
                0, utf8String, -1, null, 0);
            if (characterCount > 1)
            {
                var wideCharacter = new StringBuilder(characterCount);
                MultiByteToWideChar(Convert.ToUInt32(Encoding.UTF8.CodePage),
                    0, utf8String, -1, wideCharacter, wideCharacter.Capacity);
                return wideCharacter.ToString();
            }

            return string.Empty;
        }

        public static void update_config(Dictionary<string, object> config)
        {
        }
    }
}
