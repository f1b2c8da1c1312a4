// Stand-in for the SharpRaven error-report client (not served by any package registry here).
// Only the members the suite calls. It does the real work: the event becomes JSON and is POSTed
// to the store address derived from the DSN; the call returns the event id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using SharpRaven.Data;

namespace SharpRaven
{
    public class RavenClient
    {
        private readonly Uri storeUri;
        private readonly string publicKey;

        /// <summary>
        /// dsn: scheme://key@host[:port]/projectId. Events go to scheme://host:port/api/projectId/store/.
        /// </summary>
        public RavenClient(string dsn)
        {
            Uri uri = new Uri(dsn);
            publicKey = uri.UserInfo.Split(':')[0];
            string projectId = uri.AbsolutePath.Trim('/');
            storeUri = new Uri(string.Format("{0}://{1}:{2}/api/{3}/store/", uri.Scheme, uri.Host, uri.Port, projectId));
        }

        public string Capture(SentryEvent sentryEvent)
        {
            JsonPacket packet = new JsonPacket(null, sentryEvent.Exception);
            packet.Level = sentryEvent.Level;
            if (sentryEvent.Message != null)
                packet.Message = sentryEvent.Message;
            if (sentryEvent.Tags != null)
                packet.Tags = sentryEvent.Tags;
            packet.Extra = sentryEvent.Extra;
            return Send(packet);
        }

        /// <summary>
        /// Posts the packet and returns the id the server answers with (the packet's id when the
        /// answer has none). A failed request throws to the caller.
        /// </summary>
        public virtual string Send(JsonPacket packet)
        {
            byte[] body = Encoding.UTF8.GetBytes(packet.ToString());
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(storeUri);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.UserAgent = "SharpRaven-standin/1.0";
            request.Headers.Add("X-Sentry-Auth", string.Format(
                "Sentry sentry_version=7, sentry_client=SharpRaven-standin/1.0, sentry_timestamp={0}, sentry_key={1}",
                (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds, publicKey));
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string answer = reader.ReadToEnd();
                try
                {
                    var parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer);
                    if (parsed != null && parsed.ContainsKey("id") && parsed["id"] != null)
                        return parsed["id"].ToString();
                }
                catch (Exception) { }
                return packet.EventID;
            }
        }
    }
}
