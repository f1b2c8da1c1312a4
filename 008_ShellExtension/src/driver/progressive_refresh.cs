using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using welderix.Util;
using ShellExtension.models;
using static ShellExtension.services.windows_support;

namespace ShellExtension.driver
{
    /// <summary>
    /// Static throttled queue of folder refresh requests; one worker thread drains it and calls the
    /// sync daemon one folder at a time.
    /// </summary>
    static class progressive_refresh
    {
        // support account move
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        // A queue of refresh requests that need to be sent to drive. We also
        // have a lookup for each path in the queue that will allow us to
        // discard duplicate items. It creates a problem if we drop duplicate
        // events in the queuing and then have a busy thread popping items from
        // the queue and processing them we don't know if we got another request
        // or not on the item we are working on. This is the now issue, vs the
        // notification issue where we are already building a list of items so
        // key identity may be preserved at submit time in the worker thread.
        //
        // We already need a lock around building the queue, the thread getting
        // the queue and clearing it, this can be used to protect checking if
        // the lookup exists and adding it before we make any changes.
        static OrderedDictionary request_queue = new OrderedDictionary();
        /// <summary>
        /// Guards request_queue for both the per-path duplicate check in queue_refresh and the
        /// drain-and-clear in _process_refresh.
        /// </summary>
        private static object _request_queue_lock = new object();
        /// <summary>
        /// True when no worker is running; the worker sets it back in its finally block so the next
        /// queue_refresh can start a new one.
        /// </summary>
        static volatile bool processing_thread_required = true;

        // the list of folders we need to tell drive they should refresh. Drive
        // may decide not to resync, but we don't need to be opinionated about
        // how it deals with the notification once it gets the webhook. Keep a
        // timer on the last refresh event for each folder, we don't need to
        // send drived a request every time we see a notification.
        public static OrderedDictionary paths_refreshed_list = new OrderedDictionary();
        /// <summary>
        /// Milliseconds; a folder refreshed less than 1000 ms ago is skipped by process.
        /// </summary>
        public static ulong same_folder_refresh_delta = 1000;
        public static ulong refresh_expired_delta = 10000;

        /// <summary>
        /// Queues a refresh for path and makes sure a worker thread is running. Only the first
        /// request for a path is kept until the worker drains the queue, so the timestamp reflects
        /// the earliest event.
        /// </summary>
        public static void queue_refresh(string path)
        {
            var request = new Dictionary<string, object>
            {
                { "path", path },
                { "timestamp", to_epoch(System.DateTime.Now) }
            };
            lock (_request_queue_lock)
            {
                var exists = (Dictionary<string,object>)request_queue.get(path);
                // the first event wins
                if (exists == null)
                    request_queue.set(path, request);
            }
            // Called outside the lock; if a worker is already running it picks up the new entry on
            // its next loop pass.
            start_thread();
        }

        private static void start_thread()
        {
            // The check and the clear are done together under the lock, so only one caller
            // starts a worker.
            bool start_required;
            lock (_request_queue_lock)
            {
                start_required = processing_thread_required;
                processing_thread_required = false;
            }
            if (start_required)
            {
                try
                {
                    System.Threading.Thread _processing_thread = new System.Threading.Thread(new System.Threading.ThreadStart(_process_refresh));
                    _processing_thread.Start();
                }
                catch (System.Exception e)
                {
                    // Start failed, so clear the flag back so a later request can try again; the
                    // sleep then blocks the calling thread for 5 s.
                    processing_thread_required = true;
                    ((services.logger)App.runtime.services["logger"]).log("progressive_refresh start_thread() : " + e.Message);
                    ((services.logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);
                    Sentry.SendErrorToSentry(e, "progressive_refresh start_thread() Unexpected Exception");
                    System.Threading.Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Worker body: repeatedly takes a snapshot of the queue and processes it until the queue
        /// is found empty after a pass.
        /// </summary>
        public static void _process_refresh()
        {
            try
            {
                var more_remains = true;
                while (more_remains)
                {
                    // swap active queue for a new queue allowing more requests to queue.
                    // We don't suppress duplicate requests at this point.
                    var process_request_queue = new Dictionary<string, Dictionary<string, object>>();
                    // Copy and clear under the lock so new requests can be queued while the
                    // snapshot is processed without the lock held.
                    lock(_request_queue_lock)
                    {
                        foreach(Dictionary<string, object> request in request_queue)
                        {
                            // explicit check because a remove operation exists...
                            if(request != null)
                            {
                                // Keyed by path; the shared queue already holds one entry per
                                // path, so Add does not meet a duplicate here.
                                process_request_queue.Add((string)request["path"], request);
                            }
                        }
                        request_queue.removeAll();
                    }

                    foreach (Dictionary<string, object> request in process_request_queue.Values)
                    {
                        string path;
                        get_string_value(request, "path", out path);
                        ulong timestamp;
                        get_long_value(request, "timestamp", out timestamp);
                        // The result is ignored; failed refreshes are not queued again.
                        bool processed = process(path, timestamp);
                        // 50 ms gap between daemon calls spreads out a burst, e.g. 20 folders take
                        // at least 1 s.
                        System.Threading.Thread.Sleep(50);
                    }

                    // Checked under the lock and re-armed with it, so a request added just after
                    // this check starts a new worker.
                    lock (_request_queue_lock)
                    {
                        if (request_queue.count() == 0)
                        {
                            more_remains = false;
                            processing_thread_required = true;
                        }
                    }
                }

            }
            catch (System.Net.WebException e)
            {
                // An HTTP error ends the worker; entries already in the snapshot are dropped. 500
                // responses are logged but not reported.
                if (e.Response != null)
                {
                    var status_http = (int)((System.Net.HttpWebResponse)e.Response).StatusCode;
                    var status_message = e.Message;
                    if (status_http != 500)
                        Sentry.SendErrorToSentry(e, "progressive_refresh _process_refresh web exception");
                    ((services.logger)App.runtime.services["logger"]).log("progressive refresh [" + status_http + "] [" + e.Message + "]");
                    System.Threading.Thread.Sleep(5000);
                }
                else
                {
                    ((services.logger)App.runtime.services["logger"]).log("progressive refresh unable to connect to drived [" + e.Message + "]");
                    System.Threading.Thread.Sleep(5000);
                }
            }
            catch (TaskCanceledException)
            {
                // exit quick
            }
            catch (System.Exception e)
            {
                ((services.logger)App.runtime.services["logger"]).log("_process_refresh : " + e.Message);
                ((services.logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);
                Sentry.SendErrorToSentry(e, "_process_refresh Unexpected Exception");
                System.Threading.Thread.Sleep(5000);
            }
            finally
            {
                // Always runs, even after an exception, so a crashed worker never blocks future
                // requests.
                processing_thread_required = true;
            }
        }

        // smoother than true file system notifications
        public static bool process(string folder_path, ulong event_timestamp_epoch)
        {
            var total_time = new System.Diagnostics.Stopwatch();
            var log_msg = "";

            // now is the time here, events will both lag the actual command execution
            // (which is why we want local echo), and also be moved in time relative to
            // the event timestamp due to queuing on this side.
            var now_epoch = to_epoch(System.DateTime.Now);

            // -------------------------------------------------------------
            // see if and when we last refreshed this folder.
            // -------------------------------------------------------------
            ulong delta = 0;
            // Stores DateTime.Now values; to_epoch turns them into milliseconds to compare against
            // now_epoch.
            var last_refresh = paths_refreshed_list.get(folder_path);
            if (last_refresh != null)
            {
                var last_refreshed = to_epoch((DateTime)last_refresh);
                delta = now_epoch - last_refreshed;
                // Example: last refresh at 10 000 ms and now 10 600 ms gives delta 600, which is
                // under 1000, so the call is skipped.
                if (delta < same_folder_refresh_delta)
                {
                    stats.increment_skipped_refresh();
                    log_msg = services.logger.format_event_command_time(total_time, event_timestamp_epoch);
                    ((services.logger)App.runtime.services["logger"]).log(log_msg + "     skipped progressive refresh [" + folder_path + "]");
                    return false;
                }
            }

            try
            {
                total_time.Start();
                // Throws if "daemon.drive.url" was never set through update_config.
                var space_refresh_result = Lanvanix.Util.SyncSpaceRefresh.SpaceRefresh(
                    (string)_config["daemon.drive.url"],
                    folder_path, false);
                total_time.Stop();

                if (space_refresh_result == false)
                {
                    log_msg = services.logger.format_event_command_time(total_time, event_timestamp_epoch);
                    ((services.logger)App.runtime.services["logger"]).log(log_msg + " progressive refresh [403] [" + folder_path + "] Not Allowed");
                    // The 403 response from drive seems to happen for locations where the progressive refresh api
                    // is not required, but where we enumerate the users sync folders when we get an event
                    return false;
                }

                // Recorded only on success, so only accepted refreshes restart the 1000 ms
                // throttle window.
                paths_refreshed_list.set(folder_path, System.DateTime.Now);
                stats.increment_progressive_refresh();
                log_msg = services.logger.format_event_command_time(total_time, event_timestamp_epoch);
                ((services.logger)App.runtime.services["logger"]).log(log_msg + " progressive refresh [200] [" + folder_path + "] [" + (delta/1000) + "s since last refresh]");
                return true;
            }
            catch (System.Net.WebException e)
            {
                // No response means the daemon could not be reached; the error is logged only and
                // the caller's loop continues.
                if (e.Response == null)
                {
                    ((services.logger)App.runtime.services["logger"]).log("progressive_refresh::process unable to connect to sync daemon [" + e.Message + "]");
                    return false;
                }

                // rl = rate limited, we expect rate limited events to happen periodically
                // because sync here is likely running updates as well. show the messages
                // since below because we likely have a soft cap that needs lowering.
                if ((int)((System.Net.HttpWebResponse)e.Response).StatusCode == 429)
                {
                    ((services.logger)App.runtime.services["logger"]).log(string.Format("progressive_refresh 429 rate limit [{0}] [{1}]",
                        folder_path, e.Message));
                    return false;
                }

                var status_code = (int)((System.Net.HttpWebResponse)e.Response).StatusCode;
                ((services.logger)App.runtime.services["logger"]).log(string.Format("progressive_refresh::process error [{0}] [{1}] [{2}]",
                    status_code, folder_path, e.Message));
                return false;
            }
            catch (System.Exception e)
            {
                ((services.logger)App.runtime.services["logger"]).log("process : " + e.Message);
                ((services.logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);
                Sentry.SendErrorToSentry(e, "progressive_refresh::process Unexpected Exception");
                return false;
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a key that is already present, so this can only be called once
        /// per key.
        /// </summary>
        public static void update_config(Dictionary<string, object> config)
        {
            foreach (var key in config.Keys)
            {
                _config.Add(key, config[key]);
            }
        }
    }
}
