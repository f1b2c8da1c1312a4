using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lanvanix.Util;
using Xunit;

namespace Lanvanix.Tests
{
    /// Starts the sync daemon stand-in on a free port with its own token file, and points the
    /// Lanvanix access token at that file through AccessToken.update_config.
    public class DaemonFixture : IDisposable
    {
        public readonly string Url, TokenFile, Root;
        readonly Process daemon;

        public DaemonFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "lanvanix-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            TokenFile = Path.Combine(Root, "access.token");
            File.WriteAllText(TokenFile, "token-1");
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Url = "http://127.0.0.1:" + port;
            string exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(DaemonFixture).Assembly.CodeBase).LocalPath), "sync_daemon.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            string args = "--port " + port + " --token-file \"" + TokenFile + "\"";
            daemon = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + args : args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true });
            daemon.OutputDataReceived += (s, e) => { };
            daemon.BeginOutputReadLine();
            for (int i = 0; i < 100 && !InstallerCommon.Utils.PingDaemon(Url); i++) Thread.Sleep(100);
            if (daemon.HasExited) throw new Exception("sync_daemon exited: " + daemon.StandardError.ReadToEnd());
            AccessToken.update_config(new Dictionary<string, object> { { "daemon.sync.access.token.path", TokenFile } });
        }

        public string NewFolder(params string[] files)
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var f in files) File.WriteAllText(Path.Combine(dir, f), f);
            return dir;
        }

        public string NewSyncFolder(params string[] files)
        {
            string dir = NewFolder(files);
            string reason, status;
            Assert.NotNull(SyncFolder.CreateSyncFolder(Url, dir, "/" + Path.GetFileName(dir), false, true, true, 0, 15, out reason, out status));
            return dir;
        }

        public void Dispose()
        {
            if (!daemon.HasExited) daemon.Kill();
            daemon.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    public class SyncDaemonClientTests : IClassFixture<DaemonFixture>
    {
        readonly DaemonFixture d;
        public SyncDaemonClientTests(DaemonFixture fixture) { d = fixture; }

        static IEnumerable<string> Values(ArrayList items, string key)
        {
            return items.Cast<Dictionary<string, object>>().Select(i => i.ContainsKey(key) ? (string)i[key] : null);
        }

        [Fact]
        public void A_401_reloads_the_token_file_once_and_retries()
        {
            File.WriteAllText(d.TokenFile, "token-2");
            Assert.NotNull(SyncFolder.GetSyncFolders(d.Url));
            Assert.Equal("token-2", AccessToken.daemonAccessToken);
        }

        [Fact]
        public void Sync_folder_is_created_listed_and_deleted()
        {
            string dir = d.NewFolder();
            string reason, status;
            var created = SyncFolder.CreateSyncFolder(d.Url, dir, "/remote", false, true, true, 0, 15, out reason, out status);
            Assert.Equal(dir, created["sync.folder.local.path"]);
            Assert.Contains(dir, Values(SyncFolder.GetSyncFolders(d.Url), "sync.folder.local.path"));

            Assert.True(SyncFolder.DeleteFolder(d.Url, dir, "/remote"));
            Assert.DoesNotContain(dir, Values(SyncFolder.GetSyncFolders(d.Url), "sync.folder.local.path"));
        }

        [Fact]
        public void Gateway_is_registered_listed_and_deleted()
        {
            var auth = SyncGateway.GetSyncGatewayAuthMethod(d.Url);
            Assert.Equal("oauth", auth["gateway.auth.method"]);
            var credentials = new Dictionary<string, object> { { "gateway.auth.oauth.state", auth["gateway.auth.oauth.state"] } };

            var storage = SyncGateway.RegisterGateway(d.Url, "/Canopy", "http://127.0.0.1:1/gateway", credentials);
            Assert.Equal("/Canopy", storage["sync.gateway.mount.path"]);
            Assert.Contains("/Canopy", Values(SyncGateway.GetSyncGateways(d.Url), "sync.gateway.mount.path"));
            Assert.NotNull(SyncGatewayMetadataChildren.GatewayMetadataChildren(d.Url, "/Canopy"));

            Assert.True(SyncGateway.DeleteGateway(d.Url, "/Canopy"));
            Assert.DoesNotContain("/Canopy", Values(SyncGateway.GetSyncGateways(d.Url), "sync.gateway.mount.path"));
        }

        [Fact]
        public void Exclusion_is_registered_applied_and_deleted()
        {
            string dir = d.NewSyncFolder();
            string thumbs = Path.Combine(dir, "Thumbs.db");
            File.WriteAllText(thumbs, "x");

            Assert.NotNull(SyncExclusion.RegisterExclusion(d.Url, "*\\Thumbs.db*"));
            Assert.Contains("*\\Thumbs.db*", Values(SyncExclusion.ListExclusions(d.Url), "sync.exclusion.local.path"));
            Assert.Contains(thumbs, Values(SyncExcluded.GetExcluded(d.Url), "sync.excluded.local.path"));
            Assert.DoesNotContain(thumbs, Values(SyncPending.GetSyncPending(d.Url), "sync.pending.local.path"));

            Assert.True(SyncExclusion.DeleteExclusion(d.Url, "*\\Thumbs.db*"));
            Assert.DoesNotContain("*\\Thumbs.db*", Values(SyncExclusion.ListExclusions(d.Url), "sync.exclusion.local.path"));
        }

        [Fact]
        public void Pending_items_are_retried_and_discarded()
        {
            string dir = d.NewSyncFolder();
            string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.txt");
            File.WriteAllText(a, "a");
            File.WriteAllText(b, "b");
            var pending = SyncPending.GetSyncPending(d.Url).Cast<Dictionary<string, object>>().Where(p => ((string)p["sync.pending.local.path"]).StartsWith(dir)).ToList();
            Assert.Equal(2, pending.Count);
            Assert.All(pending, p => Assert.Equal("push", p["sync.pending.action"]));

            Assert.True(SyncPendingRetry.Retry(d.Url, a));
            Assert.True(SyncPendingDiscard.Discard(d.Url, b));
            Assert.DoesNotContain(Values(SyncPending.GetSyncPending(d.Url), "sync.pending.local.path"), p => p.StartsWith(dir));
        }

        [Fact]
        public void Badges_follow_sparse_and_download()
        {
            string dir = d.NewSyncFolder("doc.txt");
            string doc = Path.Combine(dir, "doc.txt");
            Func<string> badge = () => SyncBadge.GetSyncBadge(d.Url, dir).Cast<Dictionary<string, object>>()
                .Single(i => (string)i["sync.badge.local.path"] == doc)["sync.badge.type"] as string;
            Assert.Equal("sync", badge());
            SyncBadge.GetSyncBadgeChanges(d.Url);

            Assert.True(SyncSpaceSparse.MakeSparse(d.Url, doc));
            Assert.Equal("none", badge());
            Assert.Contains(doc, Values(SyncBadge.GetSyncBadgeChanges(d.Url), "sync.badge.local.path"));

            Assert.True(SyncSpaceDownload.SpaceDownload(d.Url, doc));
            Assert.Equal("sync", badge());
        }

        [Fact]
        public void Progress_counts_a_new_file_until_it_is_pushed()
        {
            string dir = d.NewSyncFolder();
            int before = Convert.ToInt32(SyncProgress.GetSyncProgress(d.Url)["sync.progress.remaining.count"]);
            string file = Path.Combine(dir, "new.txt");
            File.WriteAllText(file, "new");
            Assert.True(SyncSpaceRefresh.SpaceRefresh(d.Url, dir, true));

            Assert.Equal(before + 1, Convert.ToInt32(SyncProgress.GetSyncProgress(d.Url)["sync.progress.remaining.count"]));
            Assert.Contains(file, Values(SyncProgressTransfer.GetSyncProgressTransfer(d.Url), "sync.transfer.local.path"));
            Assert.True(SyncPendingRetry.Retry(d.Url, file));
            Assert.Equal(before, Convert.ToInt32(SyncProgress.GetSyncProgress(d.Url)["sync.progress.remaining.count"]));
        }

        [Fact]
        public void Webhook_is_registered_called_on_a_new_sync_folder_and_deleted()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            string hookUrl = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/v2/sync_folder_add";
            l.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(hookUrl + "/");
                listener.Start();
                Assert.NotNull(SyncWebhook.RegisterWebhook(d.Url, "sync.folder.event.add", hookUrl));
                Assert.Contains(hookUrl, Values(SyncWebhook.ListWebhooks(d.Url, "sync.folder.event.add"), "sync.webhook.subscriber.url"));

                var call = listener.GetContextAsync();
                string dir = d.NewSyncFolder();
                Assert.True(call.Wait(10000));
                string body = new StreamReader(call.Result.Request.InputStream).ReadToEnd();
                call.Result.Response.Close();
                Assert.Contains("sync.folder.local.path", body);

                Assert.True(SyncWebhook.DeleteWebhook(d.Url, "sync.folder.event.add", hookUrl));
                Assert.DoesNotContain(hookUrl, Values(SyncWebhook.ListWebhooks(d.Url, "sync.folder.event.add"), "sync.webhook.subscriber.url"));
            }
        }

        [Fact]
        public void Forbidden_answers_give_null_or_false()
        {
            string outside = d.NewFolder("x.txt");
            string reason, status;
            Assert.Null(SyncFolder.CreateSyncFolder(d.Url, Path.Combine(outside, "missing"), "/m", false, true, true, 0, 15, out reason, out status));
            Assert.NotNull(reason);
            Assert.Null(SyncBadge.GetSyncBadge(d.Url, outside));
            Assert.False(SyncSpaceDownload.SpaceDownload(d.Url, Path.Combine(outside, "x.txt")));
            Assert.Null(SyncGateway.RegisterGateway(d.Url, "/NoAuth", "http://127.0.0.1:1/gateway", new Dictionary<string, object>()));
            Assert.Null(SyncGatewayMetadataChildren.GatewayMetadataChildren(d.Url, "/NoAuth"));
        }
    }
}
