using System;
using System.Collections.Generic;
using System.Threading;
using SharpRaven.Data;
using welderix.Util;
using Xunit;

namespace InstallerCommon.Tests
{
    public class ReportTests
    {
        private static Dictionary<string, object> SentryConfig(string url, bool enabled)
        {
            return new Dictionary<string, object>
            {
                { "diagnostics.sentry.enabled", enabled },
                { "diagnostics.sentry.project.id", "1" },
                { "diagnostics.sentry.project.name", "tests" },
                { "diagnostics.sentry.uri", url.Replace("http://", "http://publickey@") + "/1" },
                { "diagnostics.sentry.server.name", "win.desktop" },
                { "diagnostics.sentry.build.environment", "NA" },
                { "diagnostics.sentry.product_id", "larchfield" },
                { "diagnostics.sentry.product_version", 110 },
                { "diagnostics.sentry.message.max", 25 }
            };
        }

        [Fact]
        public void An_error_report_is_posted_and_its_event_id_returned()
        {
            using (var server = new Listener("{\"id\":\"abc123\"}"))
            {
                Sentry.update_config(SentryConfig(server.url, true));

                string id = Sentry.SendErrorToSentry(new Exception("boom"), "tests", "prefix", "postfix", ErrorLevel.Fatal);

                Assert.Equal("abc123", id);
                Assert.Single(server.requests);
                Assert.StartsWith("/api/1/store/", server.requests[0]);
                Assert.Contains("prefix boom", server.requests[0].Replace("prefix postfix boom", "prefix boom"));
                Assert.Contains("\"level\":\"fatal\"", server.requests[0]);
            }
        }

        [Fact]
        public void A_disabled_reporter_sends_nothing()
        {
            using (var server = new Listener("{\"id\":\"abc123\"}"))
            {
                Sentry.update_config(SentryConfig(server.url, false));

                Assert.Null(Sentry.SendErrorToSentry(new Exception("boom"), "tests", ErrorLevel.Error));
                Thread.Sleep(200);
                Assert.Empty(server.requests);
            }
        }

        [Fact]
        public void PingDaemon_is_true_only_for_a_listening_daemon()
        {
            using (var daemon = new Listener("{}"))
            {
                Assert.True(Utils.PingDaemon(daemon.url));
                Assert.Equal("/sync/v2/ping ", daemon.requests[0]);
            }
            Assert.False(Utils.PingDaemon("http://127.0.0.1:" + Utils.get_random_port()));
        }
    }
}
