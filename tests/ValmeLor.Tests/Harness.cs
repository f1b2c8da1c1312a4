using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ValmeLor.Tests
{
    /// <summary>A process under test whose stdout lines are kept.</summary>
    public class Proc : IDisposable
    {
        public readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        public readonly Process process;

        public Proc(string exe, string args, string dir)
        {
            var psi = new ProcessStartInfo("mono", "--debug \"" + exe + "\" " + args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(psi);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public void Dispose()
        {
            try { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); } catch (Exception) { }
        }
    }

    public static class Wait
    {
        public static bool Until(Func<bool> condition, int ms = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                try { if (condition()) return true; } catch (Exception) { }
                Thread.Sleep(50);
            }
            return false;
        }
    }

    /// <summary>The sync daemon stand-in on a free port, with its token file.</summary>
    public class SyncDaemon : IDisposable
    {
        public readonly string url, token_path, dir;
        public readonly Proc proc;

        public SyncDaemon(string dir)
        {
            this.dir = dir;
            Directory.CreateDirectory(dir);
            int port = InstallerCommon.Utils.get_random_port();
            url = "http://127.0.0.1:" + port;
            token_path = Path.Combine(dir, "access.token");
            File.WriteAllText(token_path, "daemon-token");
            proc = new Proc(Path.Combine(Service.bin, "sync_daemon.exe"), "--port " + port + " --token-file \"" + token_path + "\"", dir);
            if (!Wait.Until(() => Http.Send("GET", url + "/sync/v2/ping", null).Item1 == 200))
                throw new Exception("sync daemon did not start: " + string.Join("\n", proc.lines));
        }

        /// <summary>Creates a real folder and makes it a sync folder of this daemon.</summary>
        public string AddFolder(string name)
        {
            string local = Path.Combine(dir, name);
            Directory.CreateDirectory(local);
            var r = Http.Send("POST", url + "/sync/v2/sync_folder",
                "{\"local.path\":" + Http.Json(local) + ",\"remote.path\":\"/" + name + "\"}", "Bearer daemon-token");
            if (r.Item1 != 200) throw new Exception("sync_folder: " + r.Item1 + " " + r.Item2);
            return local;
        }

        public bool Received(string start, string path)
        {
            return proc.lines.Any(l => l.StartsWith(start) && l.Contains(path.Replace("/", "\\/")) || l.StartsWith(start) && l.Contains(path));
        }

        public void Dispose() { proc.Dispose(); }
    }

    /// <summary>
    /// ValmeLor.exe -test in its own folder with the config.json a test writes: free HTTP port,
    /// its own registry key, log folder and syncmf port folder.
    /// </summary>
    public class Service : IDisposable
    {
        public static readonly string bin = Path.GetDirectoryName(new Uri(typeof(Service).Assembly.CodeBase).LocalPath);
        static int next_event_id = 0;

        public readonly string dir, url, port_folder, logs, filtering, passthrough;
        public readonly string app_key = "SOFTWARE\\ObbeVo\\GalmeTix\\test-" + Guid.NewGuid().ToString("N");
        public Proc proc;

        public Service()
        {
            dir = Path.Combine(Path.GetTempPath(), "valmelor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string f in new[] { "ValmeLor.exe", "ValmeLor.exe.config", "Infinity.dll", "InstallerCommon.dll", "Serilog.dll",
                "Serilog.Sinks.File.dll", "SharpRaven.dll", "syncmf.dll" })
                File.Copy(Path.Combine(bin, f), Path.Combine(dir, f));
            url = "http://127.0.0.1:" + InstallerCommon.Utils.get_random_port();
            port_folder = Path.Combine(dir, "syncmf");
            Directory.CreateDirectory(port_folder);
            logs = Path.Combine(dir, "logs");
            filtering = Path.Combine(dir, "filtering.json");
            passthrough = Path.Combine(dir, "passthrough_change_detection.json");
            var config = new Dictionary<string, object>
            {
                { "service.name", "ValmeLorTest" }, { "service.name.display", "ValmeLor Test" },
                { "log.path", logs }, { "userecl.path", Path.Combine(dir, "userecl.json") }, { "filtering.json.path", filtering },
                { "passthrough_change_detection.json.path", passthrough },
                { "passthrough_refresh.json.path", Path.Combine(dir, "passthrough_refresh.json") },
                { "passthrough_sparse.json.path", Path.Combine(dir, "passthrough_sparse.json") },
                { "operations.log.minifilter.enabled", true }, { "operations.log.service.enabled", true }, { "operations.log.service.level", "Normal" },
                { "operations.sync.daemon.path", "" }, { "operations.sync.daemon.data.path", Path.Combine(dir, "daemon-data") },
                { "operations.start.sync.daemon", false },
                { "galmetix.operation.sync.refresh.timeout", "0" }, { "galmetix.operation.sync.download.timeout", "60" },
                { "sync.daemon.http.url", "" }, { "syncmf.port_key", port_folder }, { "syncmf.name", "syncmf" },
                { "windows.registry.key.app", app_key }, { "galmetix.server.url", url }, { "diagnostics.sentry.enabled", false },
            };
            File.WriteAllText(Path.Combine(dir, "config.json"), new JavaScriptSerializer().Serialize(
                new Dictionary<string, object> { { "win.galmetix.service", config } }));
        }

        /// <summary>Starts ValmeLor.exe -test, or as a service under mono-service (in the foreground).</summary>
        public Service Start(bool mono_service = false)
        {
            string exe = Path.Combine(dir, "ValmeLor.exe");
            proc = mono_service ? new Proc("/usr/lib/mono/4.5/mono-service.exe", "-l:\"" + Path.Combine(dir, "lock") + "\" \"" + exe + "\"", dir)
                : new Proc(exe, "-test", dir);
            if (!Wait.Until(() => Http.Send("GET", url + "/v1/ping", null).Item1 == 200) ||
                !Wait.Until(() => proc.lines.Any(l => l.Contains("Receiving syncmf filter driver commands"))))
                throw new Exception("service did not start: " + string.Join("\n", proc.lines));
            return this;
        }

        public void Stop()
        {
            proc.Dispose();
        }

        /// <summary>Hands the driver stand-in one raw event line; returns its message id.</summary>
        public int Feed(string line)
        {
            string events = Path.Combine(port_folder, "events");
            lock (typeof(Service))
            {
                File.AppendAllText(events, line + "\n");
                return File.ReadAllLines(events).Length;
            }
        }

        /// <summary>A PreCleanup NewEvent for a local path, with the next event id.</summary>
        public int FeedCleanup(string local_path, string attributes, int pid = 4242)
        {
            int id = Interlocked.Increment(ref next_event_id);
            return Feed(id + "?NewEvent?PreCleanup?" + pid + "?" + Device(local_path) + "?" + attributes);
        }

        public static string Device(string local_path)
        {
            return @"\Device\HarddiskVolume1" + local_path.Replace('/', '\\');
        }

        /// <summary>The iocb status the service replied for a message, or null.</summary>
        public string ReplyTo(int message_id)
        {
            string replies = Path.Combine(port_folder, "replies");
            string line = null;
            Wait.Until(() => (line = File.ReadAllLines(replies).FirstOrDefault(l => l.StartsWith(message_id + " "))) != null);
            return line == null ? null : line.Split(' ')[1];
        }

        public string Paths()
        {
            string p = Path.Combine(port_folder, "paths");
            return File.Exists(p) ? File.ReadAllText(p) : "";
        }

        public void Dispose()
        {
            if (proc != null) proc.Dispose();
            try { Directory.Delete(dir, true); } catch (Exception) { }
            try { Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(app_key, false); } catch (Exception) { }
        }
    }

    public static class Http
    {
        public static string Json(object o) { return new JavaScriptSerializer().Serialize(o); }

        public static Tuple<int, string> Send(string method, string url, string body, string authorization = null)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = 10000;
            if (authorization != null) req.Headers["Authorization"] = authorization;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/json";
                req.ContentLength = bytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            else if (method != "GET")
                req.ContentLength = 0;
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) { if (e.Response == null) return Tuple.Create(0, e.Message); resp = (HttpWebResponse)e.Response; }
            using (resp)
            using (var r = new StreamReader(resp.GetResponseStream()))
                return Tuple.Create((int)resp.StatusCode, r.ReadToEnd());
        }
    }
}
