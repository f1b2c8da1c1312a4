// Stand-in for the sync daemon: the separate program the apps start as velravio_daemon /
// welderix_sync_daemon.exe, whose source is not here. It serves only the /sync/v2/... routes and
// /v2/gateway_auth_method that the Lanvanix clients (017 and 004's copy) call, and the older
// /v1/status and /v1/refresh that the shell extension's Delete calls through Infinity.dll, over
// HTTP on 127.0.0.1 at --port N. Every route but ping, gateway_auth_method and the two /v1 calls
// (sent without a token) needs "Authorization: Bearer <token>" with the token read from
// --token-file F (401 otherwise).
// State lives in memory; sync folders are real local folders. It talks to no cloud: a "push" of a
// pending file only records that file as synced. Each request is written to stdout as one line
// "METHOD url body -> status", so a run or test can read what it received.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace sync_daemon
{
  class Fail : Exception
  {
    public int Code;
    public Fail(int code, string reason) : base(reason) { Code = code; }
  }

  static class Program
  {
    static string tokenFile;
    static readonly object stateLock = new object();
    static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    static readonly List<Dictionary<string, object>> folders = new List<Dictionary<string, object>>();
    static readonly Dictionary<string, Dictionary<string, object>> gateways = new Dictionary<string, Dictionary<string, object>>();
    static readonly List<string> exclusions = new List<string>();
    static readonly List<Dictionary<string, object>> webhooks = new List<Dictionary<string, object>>();
    static readonly List<Dictionary<string, object>> trash = new List<Dictionary<string, object>>();
    static readonly List<Dictionary<string, object>> refreshes = new List<Dictionary<string, object>>();
    // file path -> size:mtime stamp when last pushed / discarded; file path -> failure message
    static readonly Dictionary<string, string> synced = new Dictionary<string, string>();
    static readonly Dictionary<string, string> discarded = new Dictionary<string, string>();
    static readonly Dictionary<string, string> failures = new Dictionary<string, string>();
    static readonly HashSet<string> sparse = new HashSet<string>();
    static readonly Dictionary<string, string> lastBadges = new Dictionary<string, string>();
    static readonly Dictionary<string, long> lastRefresh = new Dictionary<string, long>();

    static readonly string[] pathRoutes = { "/sync/v2/sync_space/", "/sync/v2/sync_gateway/",
      "/sync/v2/sync_space_folder/", "/sync/v2/sync_space_name/", "/sync/v2/gateway_metadata_children/" };

    static void Main(string[] args)
    {
      int port = 0;
      for (int i = 0; i + 1 < args.Length; i++)
      {
        if (args[i] == "--port") port = int.Parse(args[i + 1]);
        if (args[i] == "--token-file") tokenFile = args[i + 1];
      }
      if (port == 0 || tokenFile == null)
      {
        Console.Error.WriteLine("usage: sync_daemon --port N --token-file F");
        Environment.Exit(2);
      }
      var listener = new HttpListener();
      listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
      listener.Start();
      Console.WriteLine("sync_daemon listening on http://127.0.0.1:" + port);
      while (true)
      {
        var ctx = listener.GetContext();
        ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
      }
    }

    static void Handle(HttpListenerContext ctx)
    {
      var req = ctx.Request;
      string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
      string raw = req.RawUrl;
      int q = raw.IndexOf('?');
      string path = q < 0 ? raw : raw.Substring(0, q);
      var query = HttpUtility.ParseQueryString(q < 0 ? "" : raw.Substring(q + 1));
      int code = 200;
      object result;
      try
      {
        if (path != "/sync/v2/ping" && path != "/v2/gateway_auth_method" && !path.StartsWith("/v1/") && !Authorized(req.Headers["Authorization"]))
          throw new Fail(401, "invalid access token");
        var data = body.Trim().Length > 0 ? json.Deserialize<Dictionary<string, object>>(body) : new Dictionary<string, object>();
        lock (stateLock)
          result = Route(req.HttpMethod, path, query, data, req.Url);
      }
      catch (Exception e)
      {
        code = e is Fail ? ((Fail)e).Code : 500;
        result = new Dictionary<string, object> { { "error", e.Message } };
        ctx.Response.Headers["X-Reason"] = e.Message;
        ctx.Response.Headers["X-Status"] = code == 400 ? "invalid" : code == 401 ? "unauthorized" : code == 403 ? "not_allowed" : code == 404 ? "unknown" : "error";
      }
      Console.WriteLine(req.HttpMethod + " " + raw + " " + body + " -> " + code);
      byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(result));
      ctx.Response.StatusCode = code;
      ctx.Response.ContentType = "application/json";
      ctx.Response.ContentLength64 = bytes.Length;
      ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
      ctx.Response.Close();
    }

    static bool Authorized(string header)
    {
      try { return header == "Bearer " + File.ReadAllText(tokenFile).Trim(); }
      catch (Exception) { return false; }
    }

    static object Route(string method, string path, NameValueCollection query, Dictionary<string, object> data, Uri url)
    {
      string arg = null;
      foreach (var prefix in pathRoutes)
        if (path.StartsWith(prefix) && path.Length > prefix.Length)
        {
          arg = Encoding.UTF8.GetString(Convert.FromBase64String(Uri.UnescapeDataString(path.Substring(prefix.Length))));
          path = prefix;
        }
      string local = arg ?? Str(data, "local.path");
      switch (method + " " + path)
      {
        case "GET /sync/v2/ping":
          return new Dictionary<string, object>();
        case "GET /v2/gateway_auth_method":
          // The sign-in page is not rebuilt: the OAuth url only carries the state back here.
          string state = Guid.NewGuid().ToString("N");
          return new Dictionary<string, object> { { "gateway.auth.method", "oauth" }, { "gateway.auth.oauth.state", state },
            { "gateway.auth.oauth.url", url.GetLeftPart(UriPartial.Authority) + "/v2/gateway_auth_method?state=" + state } };

        case "GET /sync/v2/sync_folder":
          return new ArrayList(folders);
        case "POST /sync/v2/sync_folder":
          return AddFolder(data);
        case "DELETE /sync/v2/sync_folder":
          var folder = folders.FirstOrDefault(f => Local(f) == Trim(query["local"] ?? "") && (string)f["sync.folder.remote.path"] == query["remote"]);
          if (folder == null) throw new Fail(400, "no such sync folder");
          folders.Remove(folder);
          Forget(Local(folder));
          Fire("sync.folder.event.remove", folder);
          return new Dictionary<string, object>();

        case "GET /sync/v2/sync_gateway":
          return new ArrayList(gateways.Values.ToList());
        case "POST /sync/v2/sync_gateway":
          string mount = Str(data, "path");
          if (mount == null) throw new Fail(400, "path is required");
          Authorize(data);
          return gateways[mount] = new Dictionary<string, object> { { "sync.gateway.mount.path", mount }, { "sync.gateway.url", Str(data, "url") } };
        case "PUT /sync/v2/sync_gateway/":
          if (!gateways.ContainsKey(arg)) throw new Fail(400, "no such gateway");
          Authorize(data);
          return gateways[arg];
        case "DELETE /sync/v2/sync_gateway/":
          if (!gateways.Remove(arg)) throw new Fail(400, "no such gateway");
          return new Dictionary<string, object>();
        case "GET /sync/v2/gateway_metadata_children/":
          return Children(arg);

        case "GET /sync/v2/sync_space":
          var all = new ArrayList();
          foreach (var f in folders)
            all.AddRange(Space(Local(f), true));
          return all;
        case "GET /sync/v2/sync_space/":
          FolderOf(local);
          return new ArrayList(Space(Trim(local), false));
        case "DELETE /sync/v2/sync_space/":
          return DeleteSpace(Trim(local), query["mode"]);
        case "PUT /sync/v2/sync_space_folder/":
          // folder.local.path is the item's path after the move (its only caller sends that)
          string target = Str(data, "folder.local.path");
          FolderOf(target);
          return Move(Trim(local), Trim(target));
        case "PUT /sync/v2/sync_space_name/":
          if (Str(data, "name") == null) throw new Fail(400, "name is required");
          return Move(Trim(local), Path.Combine(Path.GetDirectoryName(Trim(local)), Str(data, "name")));
        case "GET /v1/status":
          // "local" is null for a path it does not know; "remotes" holds the remote copy, if any
          string item_path = query["localPath"] == null ? null : Trim(query["localPath"]);
          bool known = item_path != null && folders.Any(f => Under(item_path, Local(f))) && (File.Exists(item_path) || Directory.Exists(item_path));
          var remotes = new ArrayList();
          if (known && (Directory.Exists(item_path) || synced.ContainsKey(item_path)))
            remotes.Add(new Dictionary<string, object> { { "path", Remote(item_path) } });
          return new Dictionary<string, object> { { "local", known ? new Dictionary<string, object> { { "path", item_path } } : null }, { "remotes", remotes } };
        case "POST /v1/refresh":
          local = Str(data, "localPath");
          goto case "POST /sync/v2/sync_space_refresh";
        case "POST /sync/v2/sync_space_refresh":
          var refreshed = FolderOf(Existing(local));
          lastRefresh[Local(refreshed)] = Now();
          refreshes.Add(new Dictionary<string, object> { { "sync.refresh.local.path", Trim(local) }, { "sync.refresh.recursive", data.ContainsKey("recursive") && (bool)data["recursive"] }, { "sync.refresh.time", Now() } });
          return new Dictionary<string, object>();
        case "POST /sync/v2/sync_space_download":
          foreach (var p in Files(Existing(local)))
            sparse.Remove(p);
          return new Dictionary<string, object>();
        case "POST /sync/v2/sync_space_sparse":
          // Only content the remote side holds can be offloaded.
          foreach (var p in Files(Existing(local)))
            if (State(p) == "synced") sparse.Add(p);
          return new Dictionary<string, object>();

        case "GET /sync/v2/sync_exclusion":
          return new ArrayList(exclusions.Select(x => new Dictionary<string, object> { { "sync.exclusion.local.path", x } }).ToList());
        case "POST /sync/v2/sync_exclusion":
          if (local == null) throw new Fail(400, "local.path is required");
          if (!exclusions.Contains(local)) exclusions.Add(local);
          return new Dictionary<string, object> { { "sync.exclusion.local.path", local } };
        case "DELETE /sync/v2/sync_exclusion":
          if (local == null || !exclusions.Remove(local)) throw new Fail(400, "no such exclusion");
          return new Dictionary<string, object>();
        case "GET /sync/v2/sync_excluded":
          return new ArrayList(AllFiles().Where(Excluded).Select(p => new Dictionary<string, object> { { "sync.excluded.local.path", p } }).ToList());

        case "GET /sync/v2/sync_pending":
          return new ArrayList(Pending().Select(p => new Dictionary<string, object> {
            { "sync.pending.local.path", p }, { "sync.pending.remote.path", Remote(p) },
            { "sync.pending.category", failures.ContainsKey(p) ? "failed" : "dirty" }, { "sync.pending.action", "push" },
            { "sync.pending.message", failures.ContainsKey(p) ? failures[p] : "" },
            { "sync.pending.transfer.size", new FileInfo(p).Length }, { "sync.pending.transfer.sent", 0 } }).ToList());
        case "POST /sync/v2/sync_pending_retry":
          Push(PendingItem(local));
          return new Dictionary<string, object>();
        case "POST /sync/v2/sync_pending_discard":
          string item = PendingItem(local);
          discarded[item] = Stamp(item);
          failures.Remove(item);
          return new Dictionary<string, object>();
        case "POST /sync/v2/sync_pending_dirty_retry":
          var dirty = Files(Existing(local)).Where(p => State(p) == "pending").ToList();
          if (dirty.Count == 0) throw new Fail(400, "nothing dirty at path");
          dirty.ForEach(Push);
          return new Dictionary<string, object>();
        case "GET /sync/v2/sync_failure":
          return new ArrayList(failures.Select(kv => new Dictionary<string, object> { { "sync.failure.local.path", kv.Key }, { "sync.failure.remote.path", Remote(kv.Key) }, { "sync.failure.message", kv.Value } }).ToList());
        case "POST /sync/v2/sync_failure_retry":
          if (local == null || !failures.ContainsKey(Trim(local))) throw new Fail(400, "no failure at path");
          Push(Trim(local));
          return new Dictionary<string, object>();
        case "GET /sync/v2/sync_conflict":
          // Conflicts need changes on the remote side, which has none here.
          return new ArrayList();
        case "POST /sync/v2/sync_conflict_save":
          throw new Fail(400, "no conflict at path");

        case "GET /sync/v2/sync_trash":
          trash.RemoveAll(t => (long)t["sync.trash.expires"] <= Now());
          return new ArrayList(trash);
        case "GET /sync/v2/schedule_trash":
          trash.RemoveAll(t => (long)t["sync.trash.expires"] <= Now());
          return new ArrayList(trash.Select(t => new Dictionary<string, object> { { "schedule.trash.local.path", t["sync.trash.local.path"] }, { "schedule.trash.time", t["sync.trash.expires"] } }).ToList());
        case "GET /sync/v2/schedule_sync":
          return new ArrayList(folders.Select(f => new Dictionary<string, object> { { "sync.folder.local.path", Local(f) },
            { "schedule.sync.last", lastRefresh[Local(f)] },
            { "schedule.sync.next", Minutes(f) > 0 ? (object)(lastRefresh[Local(f)] + Minutes(f) * 60) : null } }).ToList());

        case "GET /sync/v2/sync_badge":
          string dir = query["dir"];
          FolderOf(dir);
          if (!Directory.Exists(dir)) throw new Fail(400, "no such folder");
          return new ArrayList(Directory.GetFileSystemEntries(Trim(dir)).Select(BadgeEntry).ToList());
        case "POST /sync/v2/sync_badge":
          return BadgeChanges();
        case "GET /sync/v2/sync_progress":
          var pending = Pending();
          return new Dictionary<string, object> { { "sync.progress.remaining.count", pending.Count },
            { "sync.progress.failure.count", failures.Count }, { "sync.progress.sparse.count", sparse.Count } };
        case "GET /sync/v2/sync_progress_transfer":
          return new ArrayList(Pending().Where(p => !failures.ContainsKey(p)).Select(p => new Dictionary<string, object> {
            { "sync.transfer.local.path", p }, { "sync.transfer.remote.path", Remote(p) }, { "sync.transfer.action", "push" },
            { "sync.transfer.size", new FileInfo(p).Length }, { "sync.transfer.sent", 0 } }).ToList());
        case "GET /sync/v2/sync_progress_badge":
          return new ArrayList(Pending().Select(BadgeEntry).ToList());
        case "GET /sync/v2/sync_progress_path":
          return new ArrayList(Pending().Select(p => new Dictionary<string, object> { { "sync.progress.local.path", p } }).ToList());
        case "GET /sync/v2/sync_progress_refresh":
          return new ArrayList(refreshes);

        case "GET /sync/v2/sync_webhook":
          return new ArrayList(webhooks.Where(w => query["event"] == null || (string)w["sync.webhook.event"] == query["event"]).ToList());
        case "POST /sync/v2/sync_webhook":
          var hook = FindWebhook(data);
          if (hook == null)
          {
            if (Str(data, "event") == null || Str(data, "url") == null) throw new Fail(400, "event and url are required");
            webhooks.Add(hook = new Dictionary<string, object> { { "sync.webhook.event", Str(data, "event") }, { "sync.webhook.subscriber.url", Str(data, "url") } });
          }
          return hook;
        case "DELETE /sync/v2/sync_webhook":
          if (!webhooks.Remove(FindWebhook(data) ?? new Dictionary<string, object>())) throw new Fail(400, "no such webhook");
          return new Dictionary<string, object>();
      }
      throw new Fail(404, "unknown route " + method + " " + path);
    }

    static Dictionary<string, object> AddFolder(Dictionary<string, object> data)
    {
      string local = Str(data, "local.path"), remote = Str(data, "remote.path");
      if (local == null || remote == null) throw new Fail(400, "local.path and remote.path are required");
      local = Trim(local);
      if (!Directory.Exists(local)) throw new Fail(403, "local folder does not exist");
      foreach (var f in folders)
        if (Under(local, Local(f)) || Under(Local(f), local)) throw new Fail(403, "overlaps sync folder " + Local(f));
      var folder = new Dictionary<string, object> { { "sync.folder.local.path", local }, { "sync.folder.remote.path", remote } };
      foreach (var kv in data)
        if (kv.Key != "local.path" && kv.Key != "remote.path") folder["sync.folder." + kv.Key] = kv.Value;
      folders.Add(folder);
      // What the folder holds now is taken as what the remote side holds.
      foreach (var p in Files(local))
        synced[p] = Stamp(p);
      lastRefresh[local] = Now();
      Fire("sync.folder.event.add", folder);
      return folder;
    }

    static void Fire(string evt, Dictionary<string, object> entry)
    {
      string body = json.Serialize(entry);
      foreach (var w in webhooks.Where(w => (string)w["sync.webhook.event"] == evt).ToList())
      {
        string url = (string)w["sync.webhook.subscriber.url"];
        ThreadPool.QueueUserWorkItem(_ =>
        {
          try
          {
            using (var wc = new WebClient())
            {
              wc.Encoding = Encoding.UTF8;
              wc.Headers[HttpRequestHeader.ContentType] = "application/json";
              wc.UploadString(url, body);
            }
            Console.WriteLine("webhook " + evt + " " + url + " " + body + " -> sent");
          }
          catch (Exception e) { Console.WriteLine("webhook " + evt + " " + url + " " + body + " -> " + e.Message); }
        });
      }
    }

    static void Authorize(Dictionary<string, object> data)
    {
      var credentials = data.ContainsKey("credentials") ? data["credentials"] as Dictionary<string, object> : null;
      if (credentials == null || credentials.Count == 0) throw new Fail(403, "gateway credentials missing");
    }

    static ArrayList Children(string remote)
    {
      if (!gateways.Keys.Any(m => remote == m || remote.StartsWith(m.TrimEnd('/') + "/"))) throw new Fail(403, "gateway not authorized");
      foreach (var f in folders)
      {
        string r = ((string)f["sync.folder.remote.path"]).TrimEnd('/');
        if (remote != r && !remote.StartsWith(r + "/")) continue;
        string dir = Local(f) + remote.Substring(r.Length).Replace('/', Path.DirectorySeparatorChar);
        if (Directory.Exists(dir))
          return new ArrayList(Space(Trim(dir), false).Skip(1).ToList());
      }
      return new ArrayList();
    }

    /// The entries the remote side knows: folders, and files pushed at least once.
    static List<Dictionary<string, object>> Space(string path, bool deep)
    {
      var list = new List<Dictionary<string, object>>();
      if (!Directory.Exists(path) && !synced.ContainsKey(path)) return list;
      list.Add(SpaceEntry(path));
      if (Directory.Exists(path))
        foreach (var p in Directory.GetFileSystemEntries(path, "*", deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
          if (Directory.Exists(p) || synced.ContainsKey(p)) list.Add(SpaceEntry(p));
      return list;
    }

    static Dictionary<string, object> SpaceEntry(string p)
    {
      bool dir = Directory.Exists(p);
      return new Dictionary<string, object> { { "sync.space.local.path", p }, { "sync.space.remote.path", Remote(p) },
        { "sync.space.type", dir ? "folder" : "file" }, { "sync.space.size", dir ? 0 : new FileInfo(p).Length },
        { "sync.space.sparse", sparse.Contains(p) } };
    }

    static object DeleteSpace(string path, string mode)
    {
      var folder = FolderOf(path);
      if (path == Local(folder)) throw new Fail(403, "a sync folder root is removed through sync_folder");
      Existing(path);
      var entry = new Dictionary<string, object> { { "sync.trash.local.path", path }, { "sync.trash.remote.path", Remote(path) },
        { "sync.trash.deleted", Now() }, { "sync.trash.expires", Now() + (folder.ContainsKey("sync.folder.trash.ttl.seconds") ? Convert.ToInt64(folder["sync.folder.trash.ttl.seconds"]) : 0) },
        { "sync.trash.mode", mode } };
      if (Directory.Exists(path)) Directory.Delete(path, true);
      else File.Delete(path);
      Forget(path);
      trash.Add(entry);
      return new Dictionary<string, object>();
    }

    static ArrayList Move(string from, string to)
    {
      FolderOf(from);
      FolderOf(to);
      Existing(from);
      if (File.Exists(to) || Directory.Exists(to)) throw new Fail(400, "target exists");
      if (!Directory.Exists(Path.GetDirectoryName(to)) || Under(to, from)) throw new Fail(400, "no such target folder");
      if (Directory.Exists(from)) Directory.Move(from, to);
      else File.Move(from, to);
      foreach (var map in new[] { synced, discarded, failures })
        foreach (var key in map.Keys.Where(k => Under(k, from)).ToList())
        {
          map[to + key.Substring(from.Length)] = map[key];
          map.Remove(key);
        }
      foreach (var key in sparse.Where(k => Under(k, from)).ToList())
      {
        sparse.Remove(key);
        sparse.Add(to + key.Substring(from.Length));
      }
      return new ArrayList(Space(to, false));
    }

    /// Drops what is remembered about the files at or under path.
    static void Forget(string path)
    {
      foreach (var map in new[] { synced, discarded, failures })
        foreach (var key in map.Keys.Where(k => Under(k, path)).ToList())
          map.Remove(key);
      sparse.RemoveWhere(k => Under(k, path));
    }

    /// "excluded", "failed", "synced", "sparse", "discarded" or "pending" (changed since the last push).
    static string State(string p)
    {
      if (Excluded(p)) return "excluded";
      if (failures.ContainsKey(p)) return "failed";
      string stamp = Stamp(p), known;
      if (synced.TryGetValue(p, out known) && known == stamp) return sparse.Contains(p) ? "sparse" : "synced";
      if (discarded.TryGetValue(p, out known) && known == stamp) return "discarded";
      return "pending";
    }

    static List<string> Pending()
    {
      return AllFiles().Where(p => State(p) == "pending" || State(p) == "failed").ToList();
    }

    static string PendingItem(string path)
    {
      if (path == null || !File.Exists(Trim(path))) throw new Fail(400, "no such file");
      path = Trim(path);
      FolderOf(path);
      if (State(path) != "pending" && State(path) != "failed") throw new Fail(400, "not pending");
      return path;
    }

    /// No cloud: the push only checks the file can be read and records it as synced.
    static void Push(string p)
    {
      try
      {
        using (File.OpenRead(p)) { }
        synced[p] = Stamp(p);
        discarded.Remove(p);
        failures.Remove(p);
      }
      catch (Exception e) { failures[p] = e.Message; }
    }

    static string Badge(string p)
    {
      if (Excluded(p)) return "none";
      var states = Files(p).Select(State).ToList();
      if (states.Contains("failed")) return "error";
      if (states.Contains("pending")) return null; // in progress: no type
      return Directory.Exists(p) || states.Contains("synced") ? "sync" : "none";
    }

    static Dictionary<string, object> BadgeEntry(string p)
    {
      var entry = new Dictionary<string, object> { { "sync.badge.local.path", p } };
      string type = Badge(p);
      if (type != null) entry["sync.badge.type"] = type;
      return entry;
    }

    /// The badges changed since the previous POST; paths gone since then come back as "none".
    static ArrayList BadgeChanges()
    {
      var now = new Dictionary<string, string>();
      foreach (var f in folders)
      {
        now[Local(f)] = Badge(Local(f)) ?? "";
        foreach (var p in Directory.GetFileSystemEntries(Local(f), "*", SearchOption.AllDirectories))
          now[p] = Badge(p) ?? "";
      }
      var changes = new ArrayList();
      foreach (var kv in now)
      {
        string before;
        if (!lastBadges.TryGetValue(kv.Key, out before) || before != kv.Value) changes.Add(BadgeEntry(kv.Key));
      }
      foreach (var gone in lastBadges.Keys.Where(k => !now.ContainsKey(k)))
        changes.Add(new Dictionary<string, object> { { "sync.badge.local.path", gone }, { "sync.badge.type", "none" } });
      lastBadges.Clear();
      foreach (var kv in now) lastBadges[kv.Key] = kv.Value;
      return changes;
    }

    /// Exclusions are patterns such as *\.DS_Store, matched against the whole local path.
    static bool Excluded(string p)
    {
      string path = p.Replace('/', '\\');
      return exclusions.Any(x => Regex.IsMatch(path, "^" + Regex.Escape(x.Replace('/', '\\')).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
    }

    static Dictionary<string, object> FolderOf(string path)
    {
      if (path == null) throw new Fail(400, "local path is required");
      var folder = folders.FirstOrDefault(f => Under(Trim(path), Local(f)));
      if (folder == null) throw new Fail(403, "path is not in a sync folder");
      return folder;
    }

    static string Existing(string path)
    {
      FolderOf(path);
      if (!File.Exists(Trim(path)) && !Directory.Exists(Trim(path))) throw new Fail(400, "no such file or folder");
      return Trim(path);
    }

    static string Remote(string path)
    {
      var folder = FolderOf(path);
      string rel = Trim(path).Substring(Local(folder).Length).Replace('\\', '/');
      string root = ((string)folder["sync.folder.remote.path"]).TrimEnd('/');
      return root + rel == "" ? "/" : root + rel;
    }

    static IEnumerable<string> Files(string path)
    {
      if (Directory.Exists(path)) return Directory.GetFiles(path, "*", SearchOption.AllDirectories);
      return File.Exists(path) ? new[] { path } : new string[0];
    }

    static IEnumerable<string> AllFiles() { return folders.SelectMany(f => Files(Local(f))); }
    static string Local(Dictionary<string, object> folder) { return (string)folder["sync.folder.local.path"]; }
    static long Minutes(Dictionary<string, object> f)
    {
      object v;
      return f.TryGetValue("sync.folder.refresh.interval.minutes", out v) || f.TryGetValue("sync.folder.interval", out v) ? Convert.ToInt64(v) : 0;
    }
    static string Stamp(string p) { var info = new FileInfo(p); return info.Length + ":" + info.LastWriteTimeUtc.Ticks; }
    static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
    static string Trim(string p) { return p.Length > 1 ? p.TrimEnd('\\', '/') : p; }
    static bool Under(string path, string root) { return path == root || (path.StartsWith(root) && (path[root.Length] == '\\' || path[root.Length] == '/')); }
    static string Str(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) && v != null ? v.ToString() : null; }
    static Dictionary<string, object> FindWebhook(Dictionary<string, object> data)
    {
      return webhooks.FirstOrDefault(w => (string)w["sync.webhook.event"] == Str(data, "event") && (string)w["sync.webhook.subscriber.url"] == Str(data, "url"));
    }
  }
}
