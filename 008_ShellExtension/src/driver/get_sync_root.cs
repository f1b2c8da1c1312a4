using System;
using System.Collections.Generic;
using welderix.Util;

namespace ShellExtension.driver
{
    /// <summary>
    /// Background worker that waits until the sync daemon can list sync folders, then loads them
    /// into registerMount.
    /// </summary>
    static class get_sync_root
    {
        public class ModuleConfig
        {
            public string syncDaemonUrl;
        };

        static volatile bool stop_request = false;
        static System.Threading.Thread _worker_thread = null;

        public static void start()
        {
            // Starts a worker only if none is alive, so repeated start() calls do not start a
            // second worker.
            if (_worker_thread == null || !_worker_thread.IsAlive)
            {
                stop_request = false;
                _worker_thread = new System.Threading.Thread(_sync_roots_worker);
                _worker_thread.Start();
            }
        }

        public static void stop()
        {
            if (_worker_thread != null && _worker_thread.IsAlive)
            {
                // Only sets a flag; the worker notices it within one sleep step, at most 1 s in
                // the outer wait or 100 ms while retrying.
                stop_request = true;
            }
        }

        /// <summary>
        /// Set by other code to cut the 60 s back-off short and retry at once.
        /// </summary>
        public static volatile bool refresh_sync_roots = false;
        static ModuleConfig moduleConfig = new ModuleConfig();

        private static void _sync_roots_worker()
        {
            bool done_processing = false;
            while (done_processing == false && !stop_request)
            {
                // Cleared before the attempt so a request that arrives during it still cuts short
                // the next wait.
                refresh_sync_roots = false;

                if (_get_sync_roots())
                    done_processing = true;
                else
                {
                    // sleep in small intervals so we can respect the stop_request
                    // and be quick about it.
                    int step = 1000;
                    int total = 0;
                    // Waits up to 60 s in 1 s steps, ending early on stop or refresh request.
                    while (!stop_request && !refresh_sync_roots && total < 60000)
                    {
                        System.Threading.Thread.Sleep(step);
                        total += step;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true once the folder list was fetched. WebExceptions are treated as "not ready
        /// yet" and retried every 5 s; any other error returns false so the caller backs off 60 s.
        /// </summary>
        private static bool _get_sync_roots()
        {
            // !design this api is uses web exceptions during normal operation
            // until the file system and application is established. We would
            // rather this became well established api rather than waiting for exceptions.

            while (!stop_request)
            {
                try
                {
                    // currently have not heard back from sync team, this seems to
                    // throw webexceptions while some folders are in unknown.pending.
                    var sync_sentinal = Lanvanix.Util.SyncFolder.GetSyncFolders(moduleConfig.syncDaemonUrl);

                    if (sync_sentinal != null)
                    {
                        // Calls the daemon again through add_sync_mounts. Its bool result is
                        // ignored, so a failed load still counts as done.
                        controllers.registerMount.add_sync_mounts();
                    }

                    return true;
                }
                catch (System.Net.WebException)
                {
                    // use smaller intervals to recover faster
                    int step = 100;
                    int total = 0;
                    while (!stop_request && total < 5000)
                    {
                        System.Threading.Thread.Sleep(step);
                        total += step;
                    }
                }
                catch (Exception e)
                {
                    ((services.logger)App.runtime.services["logger"]).log("_get_sync_roots unexpected exception : " + e.Message);
                    Sentry.SendErrorToSentry(e, "_get_sync_roots");
                    return false;
                }
            }

            return false;
        }

        public static void update_config(Dictionary<string, object> config)
        {
            moduleConfig.syncDaemonUrl = (string)config["daemon.drive.url"];
        }
    }
}
