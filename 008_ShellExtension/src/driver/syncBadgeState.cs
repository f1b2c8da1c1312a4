/*
 * Queues paths whose sync badge state is fetched from the sync daemon, one at a time on a
 * background thread, and passes the results to the badge controller. queue_badge_state stores each
 * path with its enqueue time and skips paths already pending. start_thread then launches
 * _sync_badge_state unless processing_thread_required shows a worker is running. The worker drains
 * the queue in batches through getSyncBadge until it finds the queue empty, and its finally block
 * re-arms the flag. getSyncBadge reads the daemon URL from _config, so update_config must run
 * first.
 */
using welderix;

using ShellExtension.models;
using ShellExtension.services;
using ShellExtension.util;

using System;
using System.Diagnostics;
using System.Web;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using Badge = ShellExtension.controllers.badge;

using System.Collections;

using System.Threading;
using System.Threading.Tasks;

namespace ShellExtension.driver
{
    internal static class syncBadgeState
    {
        /// <summary>
        /// Pending requests keyed by path, each a dictionary with "path" and "timestamp" entries;
        /// callers fill it and the worker drains it under _request_queue_lock.
        /// </summary>
        private static OrderedDictionary request_queue = new OrderedDictionary();
        private static Object _request_queue_lock = new Object();
        /// <summary>
        /// True when no worker is believed to be running; start_thread clears it and the worker's
        /// finally block sets it back.
        /// </summary>
        private static volatile bool processing_thread_required = true;

        public static Dictionary<string, object> _config = new Dictionary<string, object>();
        public static OrderedDictionary paths_refreshed_list = new OrderedDictionary();
        public static ulong same_folder_refresh_delta = 1000;
        public static ulong refresh_expired_delta = 10000;

        public static void queue_badge_state(string path)
        {
            Dictionary<string, object> refresh_data = new Dictionary<string, object>();
            refresh_data.Add("path", path);
            refresh_data.Add("timestamp", windows_support.to_epoch(DateTime.Now));
            lock (_request_queue_lock)
            {
                // check for and never add duplicate request path
                Dictionary<string, object> p = (Dictionary<string, object>)request_queue.get(path);
                // A pending path keeps its first entry: queuing it at epochs 100 and 150 before
                // the worker drains leaves one entry stamped 100.
                if (p == null) request_queue.set(path, refresh_data);
            }
            start_thread();
        }

        private static void start_thread()
        {
            if (processing_thread_required)
            {
                try
                {
                    // Cleared before the thread starts so later callers skip a second worker. The
                    // catch restores it if starting throws, and the catch's pause blocks the
                    // enqueuing caller for 5 seconds.
                    processing_thread_required = false;
                    Thread worker = new Thread(_sync_badge_state);
                    worker.Start();
                }
                catch(Exception ex)
                {
                    processing_thread_required = true;
                    ((logger)App.runtime.services["logger"]).log("syncBadgeState start_thread() : " + ex.Message);
                    ((logger)App.runtime.services["logger"]).log("Stack Trace : " + ex.StackTrace);
                    welderix.Util.Sentry.SendErrorToSentry(ex, "syncBadgeState start_thread() Unexpected Exception", SharpRaven.Data.ErrorLevel.Error);
                    Thread.Sleep(5000);
                }                
            }
        }

        public static void _sync_badge_state()
        {
            try
            {
                bool more_remains = true;
                while (more_remains)
                {
                    // make this operation really fast so other thread is not being blocked
                    Dictionary<string, Dictionary<string, object>> active_requests = new Dictionary<string, Dictionary<string, object>>();
                    lock (_request_queue_lock)
                    {
                        // Copies each entry and empties the queue, holding the lock only for the
                        // copy. Paths queued during the batch wait for the next pass, and if an
                        // exception leaves the loop below, the rest of the batch is not retried.
                        foreach (Dictionary<string, object> request in request_queue)
                        {
                            if (request != null) active_requests.Add((string)request["path"], request);
                        }
                        request_queue.removeAll();
                    }
                    foreach (Dictionary<string, object> request in active_requests.Values)
                    {
                        string path;
                        request.get_string_value("path", out path);
                        ulong timestamp;
                        request.get_long_value("timestamp", out timestamp);
                        // getSyncBadge catches its own exceptions, so one failing path does not
                        // end the batch.
                        getSyncBadge(path);

                        // With a 50 ms pause, 20 paths take at least one second beyond the
                        // requests themselves.
                        Thread.Sleep(50);
                    }
                    // Entries added during the batch become the next batch; the worker ends only
                    // when it finds the queue empty.
                    if (request_queue.count() == 0)
                    {
                        more_remains = false;
                    }
                }
            }
            catch(WebException webex)
            {
                if (webex.Response != null)
                {
                    int statusCode = (int)((HttpWebResponse)webex.Response).StatusCode;
                    string statusDescription = webex.Message;

                    // Status 500 is logged but not sent to Sentry.
                    if (statusCode != 500) welderix.Util.Sentry.SendErrorToSentry(webex, "_sync_badge_state web exception", SharpRaven.Data.ErrorLevel.Error);

                    ((logger)App.runtime.services["logger"]).log("_sync_badge_state [" + statusCode + "] [" + webex.Message + "]");
                    // The pause runs before finally re-arms the flag, so enqueues during it add
                    // entries without starting a worker.
                    Thread.Sleep(5000);
                }
                else
                {
                    ((logger)App.runtime.services["logger"]).log("progressive refresh unable to connect to drived [" + webex.Message + "]");
                    Thread.Sleep(5000);
                }
            }
            catch (TaskCanceledException)
            {
                // nothing to do; normally on system shutdown
            }
            catch (Exception ex)
            {
                ((logger)App.runtime.services["logger"]).log("_sync_badge_state : " + ex.Message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + ex.StackTrace);
                welderix.Util.Sentry.SendErrorToSentry(ex, "_sync_badge_state Unexpected Exception", SharpRaven.Data.ErrorLevel.Error);
                Thread.Sleep(5000);
            } finally
            {
                // Runs on every exit path, so a later enqueue can start a fresh worker.
                processing_thread_required = true;
            }
        }

        /// <summary>
        /// Fetches badge items for badge_path, maps each item's local path to its badge type, and
        /// applies the whole map in one Badge.update_sync_badges call; failures before that call
        /// are logged and apply nothing.
        /// </summary>
        public static void getSyncBadge(string badge_path)
        {
            try
            {
                ArrayList items = Lanvanix.Util.SyncBadge.GetSyncBadge((string)_config["daemon.drive.url"], badge_path);
                // A null list is logged as not allowed, and no badges are applied.
                if (items == null)
                {
                    // 403
                    ((logger)App.runtime.services["logger"]).log("/v2/sync_badge [403] [" + badge_path + "] Not Allowed");
                    return;
                }

                Dictionary<string, string> sync_badges = new Dictionary<string, string>();
                foreach (Dictionary<string, object> item in items)
                {
                    string badge_type;
                    bool has_type;
                    has_type = item.get_string_value("sync.badge.type", out badge_type);

                    string path;
                    bool success;
                    success = item.get_string_value("sync.badge.local.path", out path);
                    DebugAssert.Assert(success, "GET /sync/v2/sync_badge missing local path");

                    if (!has_type) badge_type = "none";

                    // Dictionary.Add throws on a path seen twice in one response; the general
                    // catch then logs it and reports it to Sentry, and no badge from this response
                    // is applied.
                    sync_badges.Add(path, badge_type);
                }

                // An empty response still passes an empty map.
                Badge.update_sync_badges(sync_badges);

            }
            catch (System.Net.WebException webex)
            {
                // No response means the daemon could not be reached; this case and the 400 and 429
                // cases below are logged with no Sentry report.
                if (webex.Response == null)
                {
                    ((logger)App.runtime.services["logger"]).log("sync_badge_state::getSyncBadge unable to connect to sync daemon [" + webex.Message + "]");
                    return;
                }

                HttpWebResponse httpw = (HttpWebResponse)webex.Response;
                if (httpw.StatusCode == HttpStatusCode.BadRequest)
                {
                    ((logger)App.runtime.services["logger"]).log("sync_badge_state::getSyncBadge 400 bad request [" + badge_path + "]");
                    return;
                }
                if ((int)httpw.StatusCode == 429)
                {
                    ((logger)App.runtime.services["logger"]).log("sync_badge_state::getSyncBadge 429 rate limit [" + badge_path + "]");
                    return;
                }

                ((logger)App.runtime.services["logger"]).log("getSyncBadge : " + webex.Message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + webex.StackTrace);
                // Any other status is logged with its stack trace and sent to Sentry.
                welderix.Util.Sentry.SendErrorToSentry(webex, "sync_badge_state::getSyncBadge Unexpected Webexception", SharpRaven.Data.ErrorLevel.Error);
            }
            catch(Exception ex)
            {
                ((logger)App.runtime.services["logger"]).log("getSyncBadge : " + ex.Message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + ex.StackTrace);
                welderix.Util.Sentry.SendErrorToSentry(ex, "sync_badge_state::getSyncBadge Unexpected Exception", SharpRaven.Data.ErrorLevel.Error);
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a key already present, so a second call that
        /// repeats a key stops there and keeps the keys added before it.
        /// </summary>
        public static void update_config(Dictionary<String, Object> config)
        {
            foreach (string name in config.Keys)
            {
                _config.Add(name, config[name]);
            }
        }
    }
}
