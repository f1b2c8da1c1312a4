using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Infinity.Util;
using Xunit;

namespace ValmeLor.Tests
{
    /// <summary>
    /// One service with one registered daemon and sync folder; path rules deny deletes below
    /// "deny", the process "sleep" is on the change-detection passthrough list, and a webhook
    /// subscriber listens on the sync folder.
    /// </summary>
    public class EventFixture : IDisposable
    {
        public readonly Service service = new Service();
        public readonly SyncDaemon daemon;
        public readonly string folder, subscriber_url;
        public readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();
        readonly HttpListener subscriber = new HttpListener();

        public EventFixture()
        {
            daemon = new SyncDaemon(Path.Combine(service.dir, "daemon"));
            // what a folder holds when it is added counts as synced
            folder = Path.Combine(daemon.dir, "sync");
            Directory.CreateDirectory(Path.Combine(folder, "deny"));
            Directory.CreateDirectory(Path.Combine(folder, "pt"));
            foreach (string synced in new[] { "deny/keep.txt", "gone.txt", "hooked.txt", "rename_me.txt" })
                File.WriteAllText(Path.Combine(folder, synced), "x");
            daemon.AddFolder("sync");
            File.WriteAllText(service.filtering, "{\"filter_paths\":[{\"type\":\"sync\",\"description\":\"no deletes\",\"path\":" +
                Http.Json(Path.Combine(folder, "deny")) + ",\"deleteMode\":\"deny\",\"moveMode\":\"allow\",\"renameMode\":\"allow\"}]}");
            File.WriteAllText(service.passthrough, "{\"application_processes\":[{\"name\":\"sleep\",\"description\":\"test\"}]," +
                "\"antivirus_processes\":[],\"welderix_processes\":[],\"system_processes\":[]}");
            service.Start();

            subscriber_url = "http://127.0.0.1:" + InstallerCommon.Utils.get_random_port() + "/";
            subscriber.Prefixes.Add(subscriber_url);
            subscriber.Start();
            new Thread(() =>
            {
                while (subscriber.IsListening)
                {
                    try
                    {
                        var ctx = subscriber.GetContext();
                        received.Enqueue(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                        ctx.Response.StatusCode = 200;
                        ctx.Response.Close();
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();

            Session.Instance.set_user_authorization("refresh", "token");
            Daemon.RegisterDaemon(service.url, "sync", "id-1", daemon.url, daemon.token_path);
            Webhook.RegisterWebhook(service.url, folder, subscriber_url);
            if (!Wait.Until(() => service.Paths().Contains(Service.Device(folder))))
                throw new Exception("the sync folder is not watched");
        }

        public string NewFile(string relative)
        {
            string path = Path.Combine(folder, relative);
            File.WriteAllText(path, "x");
            return path;
        }

        public void Dispose()
        {
            subscriber.Close();
            daemon.Dispose();
            service.Dispose();
        }
    }

    public class EventTests : IClassFixture<EventFixture>
    {
        const string changed = "is_delete:false:is_directory:false:sparse:false:dest:";
        const string deleted = "is_delete:true:is_directory:false:sparse:false:dest:";
        readonly EventFixture f;

        public EventTests(EventFixture fixture) { f = fixture; }

        [Fact]
        public void File_change_in_a_sync_folder_refreshes_the_folder_and_is_answered()
        {
            string file = f.NewFile("changed.txt");
            int id = f.service.FeedCleanup(file, changed);
            Assert.Equal("0", f.service.ReplyTo(id));
            Assert.True(Wait.Until(() => f.daemon.Received("POST /sync/v2/sync_space_refresh {\"local.path\":\"" + f.folder + "\"", "")));
        }

        [Fact]
        public void Events_outside_the_sync_folders_or_from_passthrough_processes_are_answered_without_refresh()
        {
            string outside = Path.Combine(f.service.dir, "outside");
            Directory.CreateDirectory(outside);
            int outside_id = f.service.FeedCleanup(Path.Combine(outside, "a.txt"), changed);

            string pt_file = f.NewFile("pt/a.txt");
            using (var sleep = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                int pt_id = f.service.FeedCleanup(pt_file, changed, sleep.Id);
                Assert.Equal("0", f.service.ReplyTo(outside_id));
                Assert.Equal("0", f.service.ReplyTo(pt_id));
                sleep.Kill();
            }
            Thread.Sleep(1500);
            Assert.False(f.daemon.Received("POST /sync/v2/sync_space_refresh", outside));
            Assert.False(f.daemon.Received("POST /sync/v2/sync_space_refresh", Path.Combine(f.folder, "pt")));
        }

        [Fact]
        public void Path_rules_deny_or_allow_a_delete()
        {
            string denied = Path.Combine(f.folder, "deny/keep.txt");
            Assert.Equal(((int)EventDispatcher.IocbStatus.STATUS_ACCESS_DENIED).ToString(), f.service.ReplyTo(f.service.FeedCleanup(denied, deleted)));
            Assert.True(File.Exists(denied));

            string allowed = Path.Combine(f.folder, "gone.txt");
            Assert.Equal("0", f.service.ReplyTo(f.service.FeedCleanup(allowed, deleted)));
            // the daemon stand-in removes the file it was asked to delete
            Assert.False(File.Exists(allowed));
        }

        [Fact]
        public void Rename_then_move_inside_the_sync_folder_moves_the_item_at_the_daemon()
        {
            string source = Path.Combine(f.folder, "rename_me.txt"), renamed = Path.Combine(f.folder, "renamed.txt");
            string moved = Path.Combine(f.folder, "into", "renamed.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(moved));
            foreach (var step in new[] { Tuple.Create(source, renamed), Tuple.Create(renamed, moved) })
            {
                int id = f.service.FeedCleanup(step.Item1, "is_delete:false:is_directory:false:sparse:false:dest:" + Service.Device(step.Item2));
                Assert.Equal("0", f.service.ReplyTo(id));
                Assert.True(Wait.Until(() => File.Exists(step.Item2)));
            }
            Assert.False(File.Exists(source) || File.Exists(renamed));
            Assert.Equal(2, f.daemon.proc.lines.Count(l => l.StartsWith("PUT /sync/v2/sync_space_folder/") && l.EndsWith("-> 200")));
        }

        [Fact]
        public void Download_exclusions_are_kept_and_pass_sparse_files_of_their_process_through()
        {
            const string sparse = "is_delete:false:is_directory:false:sparse:true:dest:";
            Assert.True(DownloadExclusion.RegisterDownloadExclusion(f.service.url, "tail", "test"));
            Assert.Contains(DownloadExclusion.ListDownloadExclusions(f.service.url).Cast<Dictionary<string, object>>(), d => (string)d["name"] == "tail");

            string excluded = f.NewFile("excluded_sparse.txt"), other = f.NewFile("other_sparse.txt");
            using (var tail = Process.Start(new ProcessStartInfo("tail", "-f /dev/null") { UseShellExecute = false }))
            {
                Assert.Equal("0", f.service.ReplyTo(f.service.FeedCleanup(excluded, sparse, tail.Id)));
                tail.Kill();
            }
            Assert.Equal("0", f.service.ReplyTo(f.service.FeedCleanup(other, sparse)));
            Assert.True(Wait.Until(() => f.received.Any(b => b.Contains("\"event\":\"DOWNLOAD\"") && b.Contains("other_sparse.txt"))));
            Thread.Sleep(500);
            Assert.DoesNotContain(f.received, b => b.Contains("excluded_sparse.txt") && b.Contains("DOWNLOAD"));

            Assert.True(DownloadExclusion.ForgetDownloadExclusion(f.service.url, "tail"));
            Assert.Empty(DownloadExclusion.ListDownloadExclusions(f.service.url));
        }

        [Fact]
        public void Malformed_lines_get_STATUS_REQUEST_ABORTED()
        {
            string aborted = ((int)EventDispatcher.IocbStatus.STATUS_REQUEST_ABORTED).ToString();
            Assert.Equal(aborted, f.service.ReplyTo(f.service.Feed("not an event")));
            Assert.Equal(aborted, f.service.ReplyTo(f.service.Feed("7?Bogus?PreCleanup?1?\\Device\\x?a")));
        }

        [Fact]
        public void Webhook_subscriber_receives_the_delete_it_registered_for()
        {
            string file = Path.Combine(f.folder, "hooked.txt");
            f.service.ReplyTo(f.service.FeedCleanup(file, deleted));
            Assert.True(Wait.Until(() => f.received.Any(b => b.Contains("\"event\":\"DELETE\"") && b.Contains("hooked.txt"))));
        }
    }
}
