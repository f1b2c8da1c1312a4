using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using drive_installer.handlers.view_handlers;
using Xunit;

namespace Installers.Tests
{
    /// The launcher's steps that run without WPF, against the sync daemon stand-in started on a
    /// free port with its own token file.
    public class LaunchTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "installers-tests-" + Guid.NewGuid().ToString("N"));
        readonly Process daemon;

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public LaunchTests()
        {
            Directory.CreateDirectory(root);
            string tokenFile = Path.Combine(root, "access.token");
            File.WriteAllText(tokenFile, "token-1");
            int port = FreePort();
            // CodeBase, not Location: the runner may run a shadow copy of this assembly.
            string exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(LaunchTests).Assembly.CodeBase).LocalPath), "sync_daemon.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            string args = "--port " + port + " --token-file \"" + tokenFile + "\"";
            daemon = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + args : args)
            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true });
            daemon.OutputDataReceived += (s, e) => { };
            daemon.BeginOutputReadLine();
            string url = "http://127.0.0.1:" + port;
            for (int i = 0; i < 100 && !InstallerCommon.Utils.PingDaemon(url); i++) Thread.Sleep(100);

            // What launch.exe's command_arg_dispatcher hands module_config, pointed at free ports.
            launch.module_config(new Dictionary<string, string>
            {
                { "app.partner.shell_extension.server.http.url", "http://127.0.0.1:" + FreePort() },
                { "app.partner.sync.app.http.url", "http://127.0.0.1:" + FreePort() },
                { "app.partner.daemon.sync.http.url", url },
                { "galmetix.server.url", "http://127.0.0.1:" + FreePort() },
            });
        }

        [Fact]
        public void Webhooks_are_registered_once_for_the_service_and_the_shell_extension()
        {
            int status;
            Assert.True(launch.RegisterSyncFolderChangeWebhooks(Path.Combine(root, "access.token"), "42", out status));
            Assert.Equal(200, status);

            var client = new WebClient();
            client.Headers.Add("Authorization", "Bearer token-1");
            string listed = client.DownloadString(launch.moduleConfig.syncDaemonHttpUrl + "/sync/v2/sync_webhook?event=sync.folder.event.add");
            var subscribers = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(listed)
                .Select(w => (string)w["sync.webhook.subscriber.url"]).ToList();
            Assert.Contains(launch.moduleConfig.galmeTixHttpUrl + "/v2/sync_folder_add?name=welderix_sync_daemon&id=42", subscribers);
            Assert.Contains(launch.moduleConfig.shellExtServerHttpUrl + "/v2/sync_folder_add?name=welderix_sync_daemon&id=42", subscribers);

            // A second launch finds all four and registers none.
            Assert.False(launch.RegisterSyncFolderChangeWebhooks(Path.Combine(root, "access.token"), "42", out status));
        }

        public void Dispose()
        {
            if (!daemon.HasExited) daemon.Kill();
            daemon.Dispose();
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
