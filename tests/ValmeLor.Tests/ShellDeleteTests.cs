using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Infinity.Util;
using Xunit;

namespace ValmeLor.Tests
{
    /// <summary>
    /// The two Infinity.dll calls the shell extension app's Delete makes (008 handlers/Delete.cs
    /// delete_item), as it makes them, at the sync daemon stand-in.
    /// </summary>
    public class ShellDeleteTests
    {
        [Fact]
        public void Status_tells_a_known_synced_file_from_an_unknown_path_and_refresh_refreshes_the_folder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "shell-delete-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var daemon = new SyncDaemon(dir))
                {
                    string folder = Path.Combine(dir, "sync"), file = Path.Combine(folder, "a.txt");
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(file, "x");
                    daemon.AddFolder("sync");

                    var status = Status.GetStatus(daemon.url, file, false, false, false, true, true, 30000);
                    Assert.NotNull(status["local"]);
                    Assert.Equal("/sync/a.txt", ((Dictionary<string, object>)((ArrayList)status["remotes"])[0])["path"]);
                    Assert.Null(Status.GetStatus(daemon.url, Path.Combine(dir, "access.token"), false, false, false, true, true, 30000)["local"]);

                    File.Delete(file);
                    Assert.True(Refresh.RefreshDirectory(daemon.url, folder, false));
                    Assert.Contains(Http.Json(folder), Http.Send("GET", daemon.url + "/sync/v2/sync_progress_refresh", null, "Bearer daemon-token").Item2);
                }
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch (Exception) { }
            }
        }
    }
}
