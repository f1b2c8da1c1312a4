/*
 * Queues paths and hands each one to Lanvanix.Util.SyncSpaceSparse.MakeSparse against the sync
 * daemon, one at a time on a background thread. queue_offload stores each path with its enqueue
 * time and skips paths already pending. start_thread then reads and clears
 * processing_thread_required under the same lock, so only one caller starts _process_offload. The
 * worker drains the queue in batches, logs a failure for one path and moves on, and re-arms the
 * flag under the lock once it finds the queue empty. daemonUrl stays null until update_config
 * runs.
 */
using welderix;
using welderix.Util;

using ShellExtension.models;
using ShellExtension.services;
using ShellExtension.util;

using System;
using System.Diagnostics;
using System.Web;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using WinForms = System.Windows.Forms;

using Badge = ShellExtension.controllers.badge;

using System.Collections;

using System.Windows.Media.Animation;
using System.Windows.Controls;

using System.Threading;
using System.Threading.Tasks;

namespace ShellExtension.driver
{
    internal static class Offload
    {
        private static OrderedDictionary request_queue = new OrderedDictionary();
        private static Object _request_queue_lock = new Object();
        /// <summary>
        /// True when no worker is running; it is read and cleared together under
        /// _request_queue_lock.
        /// </summary>
        private static volatile bool processing_thread_required = true;

        private static string daemonUrl = null;

        public static void queue_offload(string path)
        {
            Dictionary<string, object> offload_data = new Dictionary<string, object>();
            offload_data.Add("path", path);
            offload_data.Add("timestamp", windows_support.to_epoch(DateTime.Now));
            lock (_request_queue_lock)
            {
                // check for and never add duplicate request path
                Dictionary<string, object> p = (Dictionary<string, object>)request_queue.get(path);
                // A pending path keeps its first entry and timestamp; after the worker drains it,
                // the path can be queued again.
                if (p == null) request_queue.set(path, offload_data);
            }
            start_thread();
        }

        private static void start_thread()
        {
            bool start_required;
            // Reading and clearing in one locked step means that, of several concurrent callers,
            // only the first sees true and starts a worker.
            lock (_request_queue_lock)
            {
                start_required = processing_thread_required;
                processing_thread_required = false;
            }
            if (start_required)
            {
                try
                {
                    Thread worker = new Thread(_process_offload);
                    worker.Start();
                }
                catch (Exception ex)
                {
                    // If creating or starting the thread fails, the flag is re-armed so a later
                    // enqueue retries; the pause below blocks that caller for 5 seconds.
                    processing_thread_required = true;
                    ((logger)App.runtime.services["logger"]).log("offload start_thread() : " + ex.Message);
                    ((logger)App.runtime.services["logger"]).log("Stack Trace : " + ex.StackTrace);
                    Sentry.SendErrorToSentry(ex, "offload start_thread() Unexpected Exception", SharpRaven.Data.ErrorLevel.Error);
                    Thread.Sleep(5000);
                }
            }
        }

        public static void _process_offload()
        {
            var sw = new Stopwatch();
            // Built once with a stopwatch that never starts, so every log line from this worker
            // run carries the same prefix.
            var timestampString = logger.format_event_command_time(sw, windows_support.to_epoch(DateTime.Now));

            try
            {
                bool more_remains = true;
                while (more_remains)
                {
                    // make this operation really fast so other thread is not being blocked
                    Dictionary<string, Dictionary<string, object>> active_requests = new Dictionary<string, Dictionary<string, object>>();
                    lock (_request_queue_lock)
                    {
                        // Copies the queue and empties it inside the lock; the requests themselves
                        // run outside it.
                        foreach (Dictionary<string, object> request in request_queue)
                            active_requests.Add((string)request["path"], request);
                        request_queue.removeAll();
                    }

                    foreach (Dictionary<string, object> request in active_requests.Values)
                    {
                        string path;
                        request.get_string_value("path", out path);

                        try
                        {
                            var success = Lanvanix.Util.SyncSpaceSparse.MakeSparse(daemonUrl, path);
                            // A false result logs a not-allowed line, and the "Offload queued"
                            // line below is logged for both outcomes.
                            if (!success)
                            {
                                // 403
                                var webexStatus = "Not allowed returned from POST /sync/v2/sync_space_sparse";
                                ((logger)App.runtime.services["logger"]).log($"{timestampString} WebException [{webexStatus}] [{path}] [403]");
                            }

                            ((logger)App.runtime.services["logger"]).log($"{timestampString} Offload queued [{path}]");
                        }

                        catch (System.Net.WebException webex)
                        {
                            if (webex.Response != null)
                            {
                                // The HTTP status from the response goes into the log line;
                                // per-path web failures are not reported to Sentry.
                                int statusCode = (int)((HttpWebResponse)webex.Response).StatusCode;
                                // these will be of the format "400 error on POST /sync/v2/sync_space_sparse"
                                string webexStatus = statusCode.ToString() + " error on POST /sync/v2/sync_space_sparse";
                                ((logger)App.runtime.services["logger"]).log($"{timestampString} WebException [{webexStatus}] [{webex.Message}] [{path}] [{statusCode}]");
                            }
                            else
                            {
                                string webexStatus = "Connection error on POST /sync/v2/sync_space_sparse";
                                ((logger)App.runtime.services["logger"]).log($"{timestampString} WebException [{webexStatus}] [{webex.Message}] [{path}]");
                            }

                            // A web failure affects only this path; the batch goes on, as it does for
                            // other per-path exceptions below.
                            continue;
                        }
                        catch (Exception ex) when (!(ex is TaskCanceledException))
                        {
                            ((logger)App.runtime.services["logger"]).log($"{timestampString} _process_offload [{path}] : " + ex.Message);
                            ((logger)App.runtime.services["logger"]).log("Stack Trace : " + ex.StackTrace);
                            continue;
                        }
                    }
                    // Checked under the lock and re-armed with it, so a path added just after this
                    // starts a new worker.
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
            catch (TaskCanceledException)
            {
                // nothing to do; normally on system shutdown
            }
            catch (Exception ex)
            {
                ((logger)App.runtime.services["logger"]).log("_process_offload : " + ex.Message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + ex.StackTrace);
                welderix.Util.Sentry.SendErrorToSentry(ex, "_process_offload Unexpected Exception", SharpRaven.Data.ErrorLevel.Error);
                // Anything that reaches here ends the run, and the unprocessed rest of the batch
                // is not retried; the 5-second pause delays the re-arm in finally.
                Thread.Sleep(5000);
            }
            finally
            {
                // Makes exits by exception re-arm the flag as well; on a normal finish it was
                // already set under the lock.
                processing_thread_required = true;
            }
        }

        public static void update_config(Dictionary<String, Object> config)
        {
            // Replaces daemonUrl on each call; a missing key throws KeyNotFoundException and a
            // null value throws NullReferenceException.
            daemonUrl = config["daemon.drive.url"].ToString();
        }
    }
}
