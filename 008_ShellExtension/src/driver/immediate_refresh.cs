/*
 * Queues folder paths for a forced refresh and sends them one at a time to the sync daemon from a
 * background thread. queue_immediate_refresh stores each path with its enqueue time and skips
 * paths already pending. It then calls start_thread, which launches _process_immediate_refresh
 * unless processing_thread_required shows a worker is running. The worker drains the queue in
 * batches through process until it finds the queue empty, and its finally block re-arms the flag.
 * process reads the daemon URL from _config, so update_config must run first.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Collections.Generic;

using Serilog.Events;

using ShellExtension.models;
using ShellExtension.services;
using ShellExtension.util;

using welderix;
using System.Threading;
using System.Threading.Tasks;

namespace ShellExtension.driver
{
    internal static class immediate_refresh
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

        public static void queue_immediate_refresh(string path)
        {
            Dictionary<string, object> refresh_data = new Dictionary<string, object>();
            refresh_data.Add("path", path);
            refresh_data.Add("timestamp", windows_support.to_epoch(DateTime.Now));
            lock(_request_queue_lock)
            {
                // check for and never add duplicate request path
                Dictionary<string, object> p = (Dictionary<string, object>)request_queue.get(path);
                // A pending path keeps its first entry: queuing it at epochs 100 and 150 before
                // the worker drains leaves one entry stamped 100. After the worker drains it, the
                // path can be queued again.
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
                    // Cleared before the thread starts so that later callers skip starting a
                    // second worker; if starting throws, the catch sets it back so a later enqueue
                    // can try again.
                    processing_thread_required = false;
                    Thread worker = new Thread(_process_immediate_refresh);
                    worker.Start();
                }
                catch(Exception ex)
                {
                    processing_thread_required = true;
                    ((logger)App.runtime.services["logger"]).log("immediate_refresh start_thread() : " + ex.Message);
                    ((logger)App.runtime.services["logger"]).log("Stack Trace : " + ex.StackTrace);
                    welderix.Util.Sentry.SendErrorToSentry(ex, "immediate_refresh start_thread() Unexpected Exception", SharpRaven.Data.ErrorLevel.Error);
                    // This pause blocks the enqueuing caller for 5 seconds.
                    Thread.Sleep(5000);
                }
            }
        }

        public static void _process_immediate_refresh()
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
                        // Copies each entry into active_requests and empties the queue, holding
                        // the lock only for the copy; paths queued during the batch wait for the
                        // next pass.
                        foreach (Dictionary<string, object> request in request_queue)
                        {
                            if (request != null) active_requests.Add((string)request["path"], request);
                        }
                        request_queue.removeAll();
                    }
                    // If an exception leaves this loop, the rest of the batch has already been
                    // taken off the queue and is not retried.
                    foreach (Dictionary<string, object> request in active_requests.Values)
                    {
                        string path;
                        request.get_string_value("path", out path);
                        ulong timestamp;
                        request.get_long_value("timestamp", out timestamp);
                        // process catches its own exceptions and returns false, so one failing
                        // path does not end the batch.
                        bool result = process(path, timestamp);

                        // With a 50 ms pause, a batch of 20 paths takes at least one second beyond
                        // the requests themselves.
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
                    if (statusCode != 500) welderix.Util.Sentry.SendErrorToSentry(webex, "_process_immediate_refresh web exception", SharpRaven.Data.ErrorLevel.Error);

                    ((logger)App.runtime.services["logger"]).log("immediate refresh [" + statusCode + "] [" + webex.Message + "]");
                    // The pause runs before finally re-arms the flag, so enqueues during it add
                    // entries without starting a worker.
                    Thread.Sleep(5000);
                }
                else
                {
                    ((logger)App.runtime.services["logger"]).log("immediate refresh unable to connect to drived [" + webex.Message + "]");
                    Thread.Sleep(5000);
                }
            }
            catch(TaskCanceledException)
            {
                // nothing to do; normally on system shutdown
            }
            catch(Exception ex)
            {
                ((logger)App.runtime.services["logger"]).log("_process_immediate_refresh : " + ex.Message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + ex.StackTrace);
                welderix.Util.Sentry.SendErrorToSentry(ex, "_process_immediate_refresh Unexpected Exception", SharpRaven.Data.ErrorLevel.Error);
                Thread.Sleep(5000);
            }
            finally
            {
                // Runs on every exit path, so a later enqueue can start a fresh worker.
                processing_thread_required = true;
            }
        }

        /// <summary>
        /// Returns true only when SpaceRefresh returns true; a false result or any exception gives
        /// false. A missing "daemon.drive.url" key raises KeyNotFoundException, which the general
        /// catch handles.
        /// </summary>
        public static bool process(string folder_path, ulong event_timestamp_epoch)
        {
            Stopwatch sw = new Stopwatch();
            string timestampString = "";
            ulong event_processed_epoch = windows_support.to_epoch(DateTime.Now);

            try {
            
                // Times only the SpaceRefresh call; format_event_command_time pairs this duration
                // with the enqueue epoch to build the log prefix.
                sw.Start();

                var forcerefresh = true;
                var posted = Lanvanix.Util.SyncSpaceRefresh.SpaceRefresh((string)_config["daemon.drive.url"], folder_path, forcerefresh);

                sw.Stop();

                if (!posted)
                {
                    // 403
                    timestampString = logger.format_event_command_time(sw, event_timestamp_epoch);
                    ((logger)App.runtime.services["logger"]).log(timestampString + " immediate refresh [403] [" + folder_path + "] Not Allowed");
                    return false;
                }

                // Only successful refreshes reach the progressive refresh counters that stats logs
                // every five minutes.
                stats.increment_progressive_refresh();

                timestampString = logger.format_event_command_time(sw, event_timestamp_epoch);
                ((logger)App.runtime.services["logger"]).log(timestampString + " immediate refresh [200] [" + folder_path + "]");
                return true;

            }
            catch (System.Net.WebException webex)
            {
                // No response means the daemon could not be reached; this case is only logged.
                if (webex.Response == null)
                {
                    ((logger)App.runtime.services["logger"]).log("_process_immediate_refresh::process unable to connect to sync daemon [" + webex.Message + "]");
                    return false;
                }

                HttpWebResponse httpw = (HttpWebResponse)webex.Response;
                // 400 and 429 responses are logged with the folder path and are not sent to
                // Sentry.
                if (httpw.StatusCode == HttpStatusCode.BadRequest)
                {
                    ((logger)App.runtime.services["logger"]).log("_process_immediate_refresh 400 bad request [" + folder_path + "]");
                    return false;
                }
                if ((int)httpw.StatusCode == 429)
                {
                    ((logger)App.runtime.services["logger"]).log("_process_immediate_refresh 429 rate limit [" + folder_path + "]");
                    return false;
                }

                ((logger)App.runtime.services["logger"]).log("process : " + webex.Message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + webex.StackTrace);
                // Any other status is logged with its stack trace and sent to Sentry.
                welderix.Util.Sentry.SendErrorToSentry(webex, "_process_immediate_refresh Unexpected Webexception", SharpRaven.Data.ErrorLevel.Error);
                return false;
            }
            catch (System.Exception ex)
            {
                ((logger)App.runtime.services["logger"]).log("process : " + ex.Message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + ex.StackTrace);
                welderix.Util.Sentry.SendErrorToSentry(ex, "_process_immediate_refresh Unexpected Exception", SharpRaven.Data.ErrorLevel.Error);
                return false;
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
