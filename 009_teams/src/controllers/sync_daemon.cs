using System.Collections;
using System.Collections.Generic;
using Lanvanix.Util;

namespace teams.controllers
{
    /// <summary>
    /// The sync daemon's webhooks: folder add and remove events are posted to the ValmeLor
    /// service and to the shell extension, as the launcher registers them.
    /// </summary>
    class sync_daemon
    {
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        public static void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                _config[key] = config[key];
            }
        }

        /// <summary>
        /// Registers each subscription the daemon does not list yet, so repeated sign-ins add no
        /// duplicates. True when one was missing.
        /// </summary>
        public static bool RegisterSyncFolderChangeWebhooks()
        {
            string daemonUrl = (string)_config["daemon.sync.http.url"];
            string query = "?name=welderix_sync_daemon&id=" + (string)_config["daemon.sync.process.id"];
            string[] subscribers = { (string)_config["util.mf.server.url"], (string)_config["shell_extension.server.http.url"] };
            Dictionary<string, string> events = new Dictionary<string, string> { { "sync.folder.event.add", "/v2/sync_folder_add" }, { "sync.folder.event.remove", "/v2/sync_folder_remove" } };

            bool created = false;
            foreach (string eventName in events.Keys)
            {
                ArrayList webhooks = SyncWebhook.ListWebhooks(daemonUrl, eventName);
                foreach (string subscriber in subscribers)
                {
                    string url = subscriber + events[eventName] + query;
                    bool exists = false;
                    if (webhooks != null)
                    {
                        foreach (Dictionary<string, object> webhook in webhooks)
                        {
                            if ((string)webhook["sync.webhook.subscriber.url"] == url) exists = true;
                        }
                    }
                    if (!exists)
                    {
                        SyncWebhook.RegisterWebhook(daemonUrl, eventName, url);
                        created = true;
                    }
                }
            }
            return created;
        }
    }
}
