using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Infinity.Util;
using Xunit;

namespace ValmeLor.Tests
{
    /// <summary>The service started as a process (mono ValmeLor.exe -test), through its HTTP API and the Infinity client.</summary>
    public class ServiceApiTests
    {
        static ServiceApiTests()
        {
            // the apps call with their signed-in session's token; the service does not check it
            Session.Instance.set_user_authorization("refresh", "token");
        }

        [Fact]
        public void Ping_answers_and_the_service_logs_to_its_log_folder()
        {
            using (var service = new Service().Start())
            {
                Assert.Empty(Ping.PingServer(service.url));
                Assert.True(Wait.Until(() => File.ReadAllText(Path.Combine(service.logs, "ops.log")).Contains("/v1/ping 200")));
                Assert.Contains("Lifecycle startup completed", File.ReadAllText(Path.Combine(service.logs, "startup.log")));
            }
        }

        [Fact]
        public void Service_stopped_by_SIGTERM_after_an_event_ends_without_errors()
        {
            using (var service = new Service().Start(mono_service: true))
            {
                string outside = Path.Combine(service.dir, "a.txt");
                Assert.Equal("0", service.ReplyTo(service.FeedCleanup(outside, "is_delete:false:is_directory:false:sparse:false:dest:")));
                Process.Start("kill", "-TERM " + service.proc.process.Id).WaitForExit();
                Assert.True(service.proc.process.WaitForExit(15000));
                Assert.Contains("Lifecycle shutdown", File.ReadAllText(Path.Combine(service.logs, "startup.log")));
                Assert.DoesNotContain(service.proc.lines.SkipWhile(l => !l.Contains("Lifecycle shutdown")), l => l.Contains("[error]"));
            }
        }

        [Fact]
        public void Daemon_register_update_unregister_persist_across_a_restart()
        {
            using (var service = new Service().Start())
            using (var daemon = new SyncDaemon(service.dir))
            using (var moved = new SyncDaemon(Path.Combine(service.dir, "moved")))
            {
                var item = Daemon.RegisterDaemon(service.url, "sync", "id-1", daemon.url, daemon.token_path);
                Assert.Equal(daemon.url, item["url"]);

                service.Stop();
                service.Start();
                // the restarted service knows the daemon: a folder added by it is accepted
                Assert.Equal(200, Http.Send("POST", service.url + "/v2/sync_folder_add?name=sync&id=id-1", "{\"sync.folder.local.path\":\"x\"}").Item1);

                var updated = Daemon.UpdateDaemon(service.url, daemon.url, moved.url);
                Assert.Equal(moved.url, updated["url"]);
                service.Stop();
                service.Start();
                Assert.True(Daemon.UnregisterDaemon(service.url, "sync", "id-1"));
                service.Stop();
                service.Start();
                Assert.Equal(400, Http.Send("POST", service.url + "/v2/sync_folder_add?name=sync&id=id-1", "{\"sync.folder.local.path\":\"x\"}").Item1);
            }
        }

        [Fact]
        public void Webhooks_register_list_unregister()
        {
            using (var service = new Service().Start())
            {
                Assert.NotNull(Webhook.RegisterWebhook(service.url, "/data/sync", "http://127.0.0.1:9/hook"));
                ArrayList hooks = Webhook.ListWebhooks(service.url);
                Assert.Equal(new[] { "ALERT", "DELETE", "DOWNLOAD", "UNKNOWNACCESS" },
                    hooks.Cast<Dictionary<string, object>>().Select(h => (string)h["event"]).OrderBy(e => e).ToArray());

                // registering without a bearer token is refused
                Assert.Equal(403, Http.Send("POST", service.url + "/v1/webhook", "{\"url\":\"u\",\"localPath\":\"p\"}").Item1);

                Assert.True(Webhook.DeleteWebhook(service.url, "/data/sync", "http://127.0.0.1:9/hook"));
                Assert.Empty(Webhook.ListWebhooks(service.url));
            }
        }

        [Fact]
        public void Diagnostic_request_writes_admin_logs_zip_with_the_service_logs()
        {
            using (var service = new Service().Start())
            {
                string result = Path.Combine(service.dir, "result");
                Assert.True(DiagnosticInfinityService.Diagnostic(service.url, result, "logs"));
                using (var zip = ZipFile.OpenRead(Path.Combine(result, "admin_logs.zip")))
                    Assert.Contains(zip.Entries, e => e.FullName.Replace('\\', '/') == "GalmeTix/startup.log");
                // a second request replaces the archive of the first
                File.WriteAllText(Path.Combine(result, "admin_logs.zip"), "old");
                Assert.True(DiagnosticInfinityService.Diagnostic(service.url, result, "logs"));
                using (var zip = ZipFile.OpenRead(Path.Combine(result, "admin_logs.zip")))
                    Assert.Contains(zip.Entries, e => e.FullName.Replace('\\', '/') == "GalmeTix/startup.log");
                // only "logs" is a known request
                Assert.False(DiagnosticInfinityService.Diagnostic(service.url, result, "dumps"));
            }
        }

        [Fact]
        public void Sync_folder_add_and_remove_change_the_watched_mounts()
        {
            using (var service = new Service().Start())
            using (var daemon = new SyncDaemon(service.dir))
            {
                string first = daemon.AddFolder("first");
                Daemon.RegisterDaemon(service.url, "sync", "id-1", daemon.url, daemon.token_path);
                Assert.True(Wait.Until(() => service.Paths().Contains(Service.Device(first))));

                string second = daemon.AddFolder("second");
                Assert.Equal(200, Http.Send("POST", service.url + "/v2/sync_folder_add?name=sync&id=id-1",
                    "{\"sync.folder.local.path\":" + Http.Json(second) + "}").Item1);
                Assert.True(Wait.Until(() => service.Paths().Contains(Service.Device(second))));

                Assert.True(Daemon.RemoveSyncFolder(service.url, "sync", "id-1", second));
                Assert.True(Wait.Until(() => !service.Paths().Contains(Service.Device(second)) && service.Paths().Contains(Service.Device(first))));
            }
        }

        [Fact]
        public void Bad_requests_are_answered_as_the_dispatcher_says()
        {
            using (var service = new Service().Start())
            {
                // a folder event from a daemon nobody registered
                Assert.Equal(400, Http.Send("POST", service.url + "/v2/sync_folder_add?name=nobody&id=0", "{\"sync.folder.local.path\":\"x\"}").Item1);
                // a registration without a body ends in the dispatcher's 500
                Assert.Equal(500, Http.Send("POST", service.url + "/v2/register", null, "Bearer x").Item1);
                // a missing field
                Assert.Equal(400, Http.Send("POST", service.url + "/v2/register", "{\"daemonName\":\"a\"}", "Bearer x").Item1);
                Assert.Equal(400, Http.Send("GET", service.url + "/v9/unknown", null).Item1);
            }
        }
    }
}
