using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Lanvanix.Util;
using teams.services;

namespace teams.handlers.view_handlers
{
    /// <summary>
    /// Events of the monitor rows in the main window: retry one failed item or all of them.
    /// </summary>
    class monitor
    {
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        public static void dispatch(string view_name, Dictionary<string, object> parameters)
        {
            switch (view_name)
            {
                case "retry_failure":
                    SyncPendingRetry.Retry((string)_config["server.url"], (string)parameters["localPath"]);
                    break;

                case "retry_all_failures":
                    retry_all_failures(true);
                    break;

                default:
                    Debug.Assert(false);
                    break;
            }
        }

        /// <summary>
        /// Asks the daemon to retry every pending item that failed ("failed" or "dirty"). With
        /// pace_requests the requests are a second apart, so a long list does not flood the
        /// daemon.
        /// </summary>
        public static void retry_all_failures(bool pace_requests)
        {
            ArrayList pendingItems = SyncPending.GetSyncPending((string)_config["server.url"]);
            if (pendingItems == null)
                return;

            foreach (Dictionary<string, object> item in pendingItems)
            {
                string category;
                windows_support.get_string_value(item, "sync.pending.category", out category);
                if (category != "failed" && category != "dirty")
                    continue;

                if (pace_requests)
                    Thread.Sleep(1000);

                SyncPendingRetry.Retry((string)_config["server.url"], item["sync.pending.local.path"].ToString());
            }
        }

        public static void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                _config[key] = config[key];
            }
        }
    }
}
