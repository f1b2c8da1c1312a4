using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using verify_sentry.handlers;
using Xunit;

namespace VerifySentry.Tests
{
    /// <summary>
    /// The "Send Alert" job without its dialog: handlers.VerifySentry.verify_sentry reports through
    /// welderix.Util.Sentry, pointed at a listener on 127.0.0.1 that answers like Sentry's store.
    /// </summary>
    public class VerifySentryTests
    {
        static Dictionary<string, object> Config(bool enabled, int port)
        {
            return new Dictionary<string, object>
            {
                { "diagnostics.sentry.enabled", enabled },
                { "diagnostics.sentry.project.id", "1" },
                { "diagnostics.sentry.uri", $"http://key@127.0.0.1:{port}/1" },
            };
        }

        [Fact]
        public async Task Send_alert_posts_one_report_and_returns_its_event_id()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                Task<string> received = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    byte[] answer = Encoding.UTF8.GetBytes("{\"id\":\"5a1e7\"}");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                    return context.Request.Url.AbsolutePath + " " + body;
                });
                welderix.Util.Sentry.update_config(Config(true, port));

                Assert.True(verify_sentry.handlers.VerifySentry.verify_sentry(out string eventId));

                Assert.Equal("5a1e7", eventId);
                Assert.Same(received, await Task.WhenAny(received, Task.Delay(10000)));
                string request = await received;
                Assert.StartsWith("/api/1/store/ ", request);
                Assert.Contains("Verify Sentry test alert.", request);
            }
        }

        [Fact]
        public void Send_alert_fails_when_reporting_is_disabled()
        {
            welderix.Util.Sentry.update_config(Config(false, 1));

            Assert.False(verify_sentry.handlers.VerifySentry.verify_sentry(out string eventId));
            Assert.Null(eventId);
        }
    }
}
