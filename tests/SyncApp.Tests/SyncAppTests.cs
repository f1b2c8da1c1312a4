extern alias valmelor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace SyncApp.Tests
{
    /// The sync daemon stand-in on a free port with its own token file; the Lanvanix client reads
    /// that token through AccessToken, as control.initialize configures it.
    public class DaemonFixture : IDisposable
    {
        public readonly string Url, Root;
        readonly Process daemon;

        public DaemonFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "syncapp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            string tokenFile = Path.Combine(Root, "access.token");
            File.WriteAllText(tokenFile, "token-1");
            int port = InstallerCommon.Utils.get_random_port();
            Url = "http://127.0.0.1:" + port;
            string exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(DaemonFixture).Assembly.CodeBase).LocalPath), "sync_daemon.exe");
            daemon = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --port " + port + " --token-file \"" + tokenFile + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            daemon.OutputDataReceived += (s, e) => { };
            daemon.BeginOutputReadLine();
            for (int i = 0; i < 100 && !InstallerCommon.Utils.PingDaemon(Url); i++) Thread.Sleep(100);
            if (daemon.HasExited) throw new Exception("sync_daemon exited: " + daemon.StandardError.ReadToEnd());
            Lanvanix.Util.AccessToken.update_config(new Dictionary<string, object> { { "daemon.sync.access.token.path", tokenFile } });
        }

        public string Send(string method, string route, string body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = "Bearer token-1";
                return body == null ? client.DownloadString(Url + route) : client.UploadString(Url + route, method, body);
            }
        }

        public void Dispose()
        {
            if (!daemon.HasExited) daemon.Kill();
            daemon.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    public class SyncDaemonJobTests : IClassFixture<DaemonFixture>
    {
        readonly DaemonFixture d;
        public SyncDaemonJobTests(DaemonFixture fixture) { d = fixture; }

        [Fact]
        public void Sign_in_registers_the_folder_webhooks_for_the_service_and_the_shell_extension_once()
        {
            teams.controllers.sync_daemon.update_config(new Dictionary<string, object> {
                { "daemon.sync.http.url", d.Url }, { "daemon.sync.process.id", "4242" },
                { "util.mf.server.url", "http://127.0.0.1:9" }, { "shell_extension.server.http.url", "http://127.0.0.1:10" } });

            Assert.True(teams.controllers.sync_daemon.RegisterSyncFolderChangeWebhooks());
            Assert.False(teams.controllers.sync_daemon.RegisterSyncFolderChangeWebhooks());

            var hooks = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(d.Send("GET", "/sync/v2/sync_webhook", null));
            Assert.Equal(new[] {
                "sync.folder.event.add http://127.0.0.1:10/v2/sync_folder_add?name=welderix_sync_daemon&id=4242",
                "sync.folder.event.add http://127.0.0.1:9/v2/sync_folder_add?name=welderix_sync_daemon&id=4242",
                "sync.folder.event.remove http://127.0.0.1:10/v2/sync_folder_remove?name=welderix_sync_daemon&id=4242",
                "sync.folder.event.remove http://127.0.0.1:9/v2/sync_folder_remove?name=welderix_sync_daemon&id=4242" },
                hooks.Select(h => h["sync.webhook.event"] + " " + h["sync.webhook.subscriber.url"]).OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void Retry_all_failures_has_the_daemon_push_every_waiting_item()
        {
            string dir = Path.Combine(d.Root, "retry");
            Directory.CreateDirectory(dir);
            d.Send("POST", "/sync/v2/sync_folder", new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "local.path", dir }, { "remote.path", "/retry" } }));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "b");
            Func<IEnumerable<object>> pending = () => new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(d.Send("GET", "/sync/v2/sync_pending", null))
                .Select(p => p["sync.pending.local.path"]).Where(p => ((string)p).StartsWith(dir));
            Assert.NotEmpty(pending());

            teams.handlers.view_handlers.monitor.update_config(new Dictionary<string, object> { { "server.url", d.Url } });
            teams.handlers.view_handlers.monitor.retry_all_failures(false);

            Assert.Empty(pending());
        }
    }

    public class SyncAppTests
    {
        [Fact]
        public void Filter_rules_written_by_the_sync_app_are_read_back_by_ValmeLor()
        {
            string dir = Path.Combine(Path.GetTempPath(), "syncapp-filter-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "filtering.json");
            teams.controllers.FilterJson.update_config(new Dictionary<string, object> { { "filter.json.path", path } });
            teams.controllers.FilterJson.filter_paths_list.addFilterPath("folder", "sync folder", @"C:\Users\a\Larchfield", "deny", "allow", "deny");

            // What save_filters_json writes (the method itself reaches the WPF App in its error
            // path, so Mono cannot compile it): the rules serialized and pretty-printed.
            File.WriteAllText(path, teams.controllers.FilterJson.FormatOutput(new JavaScriptSerializer().Serialize(teams.controllers.FilterJson.filter_paths_list)));
            Assert.True(teams.controllers.FilterJson.filteringJsonExists());

            valmelor::ValmeLor.PathRuleController.update_config(new Dictionary<string, object> { { "filtering.json.path", path } });
            var rule = valmelor::ValmeLor.PathRuleController.filter_paths_list.getFilterPath(@"c:\users\a\larchfield");
            Assert.Equal("folder|sync folder|deny|allow|deny", string.Join("|", rule.type, rule.description, rule.deleteMode, rule.moveMode, rule.renameMode));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void A_second_start_forwards_its_arguments_and_the_running_app_parses_them()
        {
            string url = "http://127.0.0.1:" + InstallerCommon.Utils.get_random_port();
            var listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            var parsed = new List<Dictionary<string, object>>();
            Task server = Task.Run(() =>
            {
                for (int i = 0; i < 2; i++)
                {
                    HttpListenerContext context = listener.GetContext();
                    parsed.Add(teams.dispatch.dispatchHttp.GetRequestPostDict(context.Request));
                    context.Response.Close();
                }
            });

            welderix.Util.Teams.CommandArgs(url, new[] { "welderix_sync.exe", "startup", "showhidden" });
            new WebClient().DownloadString(url + "/v1/commandargs");   // no body: parsed as null, answered 400
            Assert.True(server.Wait(10000));
            listener.Close();

            Assert.Equal(new object[] { "welderix_sync.exe", "startup", "showhidden" }, ((ArrayList)parsed[0]["args"]).ToArray());
            Assert.Null(parsed[1]);
        }
    }
}
