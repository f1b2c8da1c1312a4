/*
 * Wraps the server's webhook API for the signed-in user: listing, registering and deleting
 * webhooks at serverUrl + "/v1/webhook", and posting an event to serverUrl itself. Each public
 * method reads the bearer token from Session.Instance, calls its underscore-prefixed twin, and on
 * a WebException applies one shared retry rule. The underscore methods turn JSON replies into
 * ArrayList or Dictionary values with JavaScriptSerializer, and the private Send methods build the
 * HTTP requests. HttpWebRequest and WebClient throw WebExceptions for failing status codes, which
 * is what lets the public methods react to 403 and other responses.
 */
using Infinity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Infinity.Util
{
    class Webhook
    {
        /// <summary>
        /// Returns the parsed webhook list, or null when the server answers 403 Forbidden.
        /// </summary>
        public static ArrayList ListWebhooks(string serverUrl)
        {
            Debug.Assert(serverUrl != null);

            // The token is read before the call so that the same value can be handed to
            // Session.handle_401 if the request fails.
            string accessToken = Session.Instance.user_authorization.accessToken;

            try
            {
                return _ListWebhooks(serverUrl, accessToken);
            }
            catch (WebException e)
            {
                // With no response, as on a connection failure or timeout, there is no status code
                // to inspect, so the exception is rethrown.
                if (e.Response == null)
                    throw e;

                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;

                // For any other status, handle_401 decides whether to retry. When it returns true,
                // the call is repeated once and the token is read from the session again, so a
                // replaced token is used. A failure on that second attempt is not caught here.
                if (!Session.handle_401(accessToken, e))
                    throw e;

                return _ListWebhooks(serverUrl, Session.Instance.user_authorization.accessToken);
            }
        }

        /// <summary>
        /// Expects the GET reply to be a JSON array, which JavaScriptSerializer turns into an
        /// ArrayList whose element objects become Dictionary&lt;string, object&gt; values.
        /// MaxJsonLength is raised to Int32.MaxValue so that large lists are not rejected by the
        /// serializer's default length limit.
        /// </summary>
        public static ArrayList _ListWebhooks(string serverUrl, string accessToken)
        {
            string webhookListString = SendGetWebhook(serverUrl, accessToken);

            var serializer = new JavaScriptSerializer()
            {
                MaxJsonLength = Int32.MaxValue
            };

            return (ArrayList)serializer.Deserialize(webhookListString, typeof(ArrayList));
        }

        /// <summary>
        /// Uses the same 403 and retry handling as ListWebhooks, and returns the server's JSON
        /// reply as a dictionary, or null on 403.
        /// </summary>
        public static Dictionary<string,object> RegisterWebhook(string serverUrl, string localPath, string url)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(localPath != null);
            Debug.Assert(url != null);

            string accessToken = Session.Instance.user_authorization.accessToken;
            try
            {
                return _RegisterWebhook(serverUrl, accessToken, localPath, url);
            }
            catch (WebException e)
            {
                if (e.Response == null)
                    throw e;

                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
                    return null;

                if (!Session.handle_401(accessToken, e))
                    throw e;

                return _RegisterWebhook(serverUrl, Session.Instance.user_authorization.accessToken, localPath, url);
            }
        }

        public static Dictionary<string,object> _RegisterWebhook(string serverUrl, string accessToken, string localPath, string url)
        {
            string registerWebhookString = SendPostWebhook(serverUrl, accessToken, localPath, url);

            var serializer = new JavaScriptSerializer()
            {
                MaxJsonLength = Int32.MaxValue
            };

            return (Dictionary<string, object>)serializer.Deserialize(registerWebhookString, typeof(Dictionary<string, object>));
        }


        /// <summary>
        /// Returns false on 403 and true once the DELETE request completes; other failures surface
        /// as exceptions.
        /// </summary>
        public static bool DeleteWebhook(string serverUrl, string localPath, string url)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(url != null);
            Debug.Assert(localPath != null);

            string accessToken = Session.Instance.user_authorization.accessToken;
            try
            {
                // The private helpers take url before localPath, the reverse of this method's own
                // parameter order.
                return _DeleteWebhook(serverUrl, accessToken, url, localPath);
            }
            catch (WebException e)
            {
                if (e.Response == null)
                    throw e;

                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
                    return false;

                if (!Session.handle_401(accessToken, e))
                    throw e;

                return _DeleteWebhook(serverUrl, Session.Instance.user_authorization.accessToken, url, localPath);
            }
        }

        /// <summary>
        /// Always returns true, because any failure leaves SendDeleteWebhook as a thrown exception.
        /// </summary>
        public static bool _DeleteWebhook(string serverUrl, string accessToken, string url, string localPath)
        {
            SendDeleteWebhook(serverUrl, accessToken, url, localPath);
            return true;
        }

        /// <summary>
        /// Returns true after a successful post and false on 403; the server's reply text is
        /// discarded.
        /// </summary>
        public static bool WebhookEvent(string serverUrl, string eventName, string eventPath, Dictionary<string,object> eventData)
        {
            Debug.Assert(serverUrl != null);
            Debug.Assert(eventName != null);
            Debug.Assert(eventPath != null);

            string accessToken = Session.Instance.user_authorization.accessToken;
            try
            {
                _WebhookEvent(serverUrl, accessToken, eventName, eventPath, eventData);
                return true;
            }
            catch (WebException e)
            {
                if (e.Response == null)
                    throw e;

                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
                    return false;

                if (!Session.handle_401(accessToken, e))
                    throw e;

                _WebhookEvent(serverUrl, Session.Instance.user_authorization.accessToken, eventName, eventPath, eventData);
                return true;
            }
        }

        public static string _WebhookEvent(string serverUrl, string accessToken, string eventName, string eventPath, Dictionary<string,object> eventData)
        {
            return SendPostEvent(serverUrl, accessToken, eventName, eventPath, eventData);
        }


        private static string SendGetWebhook(string serverUrl, string accessToken)
        {
            // GetResponse throws a WebException for error status codes, and the public callers
            // inspect that exception.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/v1/webhook");

            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Method = "GET";

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                Stream dataStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(dataStream);

                string content = reader.ReadToEnd();
                reader.Close();
                dataStream.Close();

                return content;
            }

        }

        private static string SendPostWebhook(string serverUrl, string accessToken, string localPath, string url)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;

                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                // For example, localPath "docs" and url "hook" serialize to the body
                // {"localPath":"docs","url":"hook"}.
                var bodyDictionary = new Dictionary<string, object>
                {
                    {"localPath", localPath },
                    {"url", url },
                };

                var serializer = new JavaScriptSerializer()
                {
                    MaxJsonLength = Int32.MaxValue
                };

                return client.UploadString(new Uri(serverUrl + "/v1/webhook"), serializer.Serialize(bodyDictionary));
            }
        }

        private static void SendDeleteWebhook(string serverUrl, string accessToken, string url, string localPath)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;

                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                var serializer = new JavaScriptSerializer();
                
                // Serializing an empty dictionary gives {} as the request body.
                string dummyPostData = serializer.Serialize(new Dictionary<string, object>());

                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                // UploadString with "DELETE" sends both identifiers in the query string, each
                // escaped. For url "a b" and localPath "x&y", the address ends in
                // /v1/webhook?url=a%20b&localPath=x%26y. A null value becomes an empty parameter.
                client.UploadString(new Uri(serverUrl + "/v1/webhook?url=" + Uri.EscapeDataString(url ?? "") + "&localPath=" + Uri.EscapeDataString(localPath ?? "")), "DELETE", dummyPostData);
            }
        }

        private static string SendPostEvent(string serverUrl, string accessToken, string eventName, string eventPath, Dictionary<string,object> eventData)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;

                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                // eventData is nested under "data" and serialized together with the event name and
                // path.
                var bodyDictionary = new Dictionary<string, object>
                {
                    {"event", eventName },
                    {"path", eventPath },
                    {"data", eventData }
                };

                var serializer = new JavaScriptSerializer()
                {
                    MaxJsonLength = Int32.MaxValue
                };

                // Unlike the other requests, the event goes to serverUrl exactly as given, with no
                // path appended.
                return client.UploadString(new Uri(serverUrl), serializer.Serialize(bodyDictionary));
            }
        }
    }
}
